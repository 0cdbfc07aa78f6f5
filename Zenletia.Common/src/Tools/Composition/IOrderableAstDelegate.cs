/*
 * Adds an int Priority to an AST delegate over a TContext.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools.Composition;

public interface IOrderableAstDelegate<in TContext>
	: IAstDelegate<TContext>
{
	int Priority { get; }
}
