/*
 * Adapts the untyped delegate interfaces to typed hooks. Delegate casts each node to TDelegator
 * and looks up its local context by handle. VisitorDelegate forwards each visitor callback to an
 * overridable method, but only when its request flags include that step.
 */
using System;

namespace Zenletia.Common.Visitor
{
    public abstract class Delegate<TVisitable, TDelegator, TContext, TLocalContext> : IDelegate<TVisitable, TContext> where TDelegator : class, TVisitable
    {
        protected abstract void Action(TDelegator node, TContext ctx, in TLocalContext lCtx);

        /// <summary>
        /// The cast throws InvalidCastException if the node is not a TDelegator. The handle selects
        /// the local context saved for the node in LocalContext&lt;TLocalContext&gt;.Values.
        /// </summary>
        public void Action(TVisitable obj, TContext ctx, uint hLocalCtx)
        {
            Action((TDelegator) obj, ctx, in Zenletia.Common.Tools.Composition.LocalContext<TLocalContext>.Values.GetRef(hLocalCtx));
        }
    }

    public abstract class VisitorDelegate<TVisitable, TContext, TDelegator> : IVisitorDelegate<TVisitable, TContext> where TVisitable : class where TDelegator : class, TVisitable
    {
        /// <summary>
        /// The last node cast to TDelegator, kept so that repeated callbacks for the same node skip
        /// the cast; Cleanup clears it.
        /// </summary>
        private TDelegator last;
        internal readonly VisitorRequest Request;
        protected VisitorDelegate(VisitorRequest request)
        {
            this.Request = request;
        }
        void IDelegate<TVisitable, TContext>.Action(TVisitable node, TContext ctx, uint hLocalCtx)
        {
            // Request is a flag set and each callback checks its own bit, so a Request of Visit
            // alone makes the four other hook callbacks do nothing.
            if ((Request & VisitorRequest.Visit) != 0)
                Visit(GetNode(node), ctx);
        }
        void IVisitorDelegate<TVisitable, TContext>.BeforeChildren(TVisitable node, TContext ctx, uint hLocalCtx)
        {
            if ((Request & VisitorRequest.BeforeChildren) != 0)
                BeforeChildren(GetNode(node), ctx);
        }
        void IVisitorDelegate<TVisitable, TContext>.AfterChildren(TVisitable node, TContext ctx, uint hLocalCtx)
        {
            if ((Request & VisitorRequest.AfterChildren) != 0)
                AfterChildren(GetNode(node), ctx);
        }
        uint IVisitorDelegate<TVisitable, TContext>.EnterNode(TVisitable node, TContext ctx, uint hLocalCtx)
        {
            if ((Request & VisitorRequest.EnterNode) != 0)
                EnterNode(GetNode(node), ctx);
            // The local context handle is passed back unchanged, since this class ignores local
            // context.
            return hLocalCtx;
        }
        void IVisitorDelegate<TVisitable, TContext>.ExitNode(TVisitable node, TContext ctx, uint hLocalCtx)
        {
            if ((Request & VisitorRequest.ExitNode) != 0)
                ExitNode(GetNode(node), ctx);
        }
        void IVisitorDelegate<TVisitable, TContext>.Cleanup(TVisitable node, TContext ctx, uint hLocalCtx)
        {
            // Drops the reference to the finished node so the delegate no longer holds it after
            // the node's visit.
            last = default;
        }
        private TDelegator GetNode(TVisitable node)
        {
            TDelegator tp = last;
            // Compares references. The same node as last time is returned as is; any other node is
            // cast and then remembered, and the cast throws InvalidCastException if the node is
            // not a TDelegator.
            if (tp != node)
                last = tp = (TDelegator)node;
            return tp;

        }
        protected virtual void Visit(TDelegator node, TContext ctx)
        {
        }
        protected virtual void BeforeChildren(TDelegator node, TContext ctx)
        {
        }
        protected virtual void AfterChildren(TDelegator node, TContext ctx)
        {
        }
        protected virtual void EnterNode(TDelegator node, TContext ctx)
        {
        }
        protected virtual void ExitNode(TDelegator node, TContext ctx)
        {
        }
    }
}
