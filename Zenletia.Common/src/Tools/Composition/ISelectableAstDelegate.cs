/*
 * An orderable delegate whose Select answers per node and context, and also yields a uint local
 * context.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools.Composition;

public interface ISelectableAstDelegate<in TContext>
	: IOrderableAstDelegate<TContext>
{
	bool Select(IAst node, TContext context, out uint hLocalCtx);
}
