/*
 * Delegate metadata in which the required traversal defaults to 0 and Flags defaults to
 * int.MaxValue.
 */
using System.ComponentModel;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools.Composition;

public interface IExtensibleAstDelegateMetadata
{
	[DefaultValue(0)]
	Traversal RequiredTraversal { get; }

	[DefaultValue(int.MaxValue)]
	int Flags { get; }
}
