/*
 * Gives derived emitters a helper that zeroes an EmitMetadata, sets its services and comments, and
 * returns a ref to the caller's variable.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zenletia.Common.AST
{

	public abstract class Emit
	{
		protected static ref EmitMetadata CreateEmitMetadata(LanguageServices services, Comments comments,
			[UnscopedRef] out EmitMetadata md)
		{
			md = default;
			md.Comments = comments;
			md.Services = services;
			return ref md;
		}
	}
}
