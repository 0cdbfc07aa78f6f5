/*
 * A delegate's Action runs on a visitable with a context and an optional uint local handle.
 */
using System;

namespace Zenletia.Common.Visitor;

public interface IDelegate<in TVisitable, in TContext>
{
	void Action(TVisitable obj, TContext ctx, uint hLocalCtx = default);
}
