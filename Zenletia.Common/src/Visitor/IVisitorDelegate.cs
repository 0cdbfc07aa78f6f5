/*
 * Extends a delegate's Action with hooks before and after the children, on node entry and exit,
 * and for cleanup. EnterNode returns a uint, and every hook takes an optional uint.
 */
namespace Zenletia.Common.Visitor;

public interface IVisitorDelegate<in TVisitable, in TContext>
	: IDelegate<TVisitable, TContext>
{
	void BeforeChildren(TVisitable obj, TContext ctx, uint hLocalCtx = default);
	void AfterChildren(TVisitable obj, TContext ctx, uint hLocalCtx = default);

	uint EnterNode(TVisitable obj, TContext ctx, uint hLocalCtx = default);
	void ExitNode(TVisitable obj, TContext ctx, uint hLocalCtx = default);
	void Cleanup(TVisitable obj, TContext ctx, uint hLocalCtx = default);
}
