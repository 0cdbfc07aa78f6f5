/*
 * Wraps caller-supplied actions as SearchDelegate subclasses, so a search can run plain delegates
 * on each matching node instead of needing a hand-written delegate class. Each pair of types
 * differs in whether the action receives the traversal context (ActionSearchDelegate and its Full
 * variant) or only the node (the WoState variants). The simple types override only Visit and ask
 * the base for VisitorRequest.Visit. The Full types also forward BeforeChildren, AfterChildren,
 * EnterNode and ExitNode, and pass the base the request that GetRequest computes from all five
 * actions.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using System;

namespace Zenletia.Common.Tools.Search
{
    internal class ActionSearchDelegate<T, TContext>
        : SearchDelegate<T, TContext>
        where T : class, IAst
    {
        /// <summary>
        /// Invoked with both the node and the context for every node the base dispatches to Visit.
        /// </summary>
        private readonly Action<T, TContext> visitAction;

        internal ActionSearchDelegate(Action<T, TContext> visitAction)
            : this(visitAction, VisitorRequest.Visit)
        {
            this.visitAction = visitAction;
        }

        /// <summary>
        /// Lets subclasses choose the VisitorRequest; the public path always requests only Visit.
        /// </summary>
        protected ActionSearchDelegate(Action<T, TContext> visitAction, VisitorRequest request)
            : base(request)
        {
            this.visitAction = visitAction;
        }

        protected override void Visit(T node, TContext ctx)
        {
            // Called without a null check, so the action must be non-null whenever the base calls
            // Visit.
            visitAction(node, ctx);
        }
    }

    /// <summary>
    /// Same shape as ActionSearchDelegate, but the actions take only the node and the context
    /// argument is dropped.
    /// </summary>
    internal class ActionWoStateSearchDelegate<T, TContext>
        : SearchDelegate<T, TContext>
        where T : class, IAst
    {
        private readonly Action<T> visitAction;

        internal ActionWoStateSearchDelegate(Action<T> visitAction)
            : this(visitAction, VisitorRequest.Visit)
        {
            this.visitAction = visitAction;
        }

        protected ActionWoStateSearchDelegate(Action<T> visitAction, VisitorRequest request)
            : base(request)
        {
            this.visitAction = visitAction;
        }

        protected override void Visit(T node, TContext ctx)
        {
            // The context is received but not passed on, because the stored action takes only the
            // node.
            visitAction(node);
        }
    }


    /// <summary>
    /// Adds the four child and node hooks to ActionSearchDelegate; each hook calls its own stored
    /// action.
    /// </summary>
    internal class FullActionSearchDelegate<T, TContext>
        : ActionSearchDelegate<T, TContext>
        where T : class, IAst
    {
        private readonly Action<T, TContext> beforeChildrenAction;
        private readonly Action<T, TContext> afterChildrenAction;
        private readonly Action<T, TContext> enterNodeAction;
        private readonly Action<T, TContext> exitNodeAction;

        /// <summary>
        /// The request handed to the base is computed by GetRequest from all five actions before
        /// any field here is assigned, so it depends only on the arguments.
        /// </summary>
        internal FullActionSearchDelegate(
            Action<T, TContext> visitAction,
            Action<T, TContext> beforeChildrenAction,
            Action<T, TContext> afterChildrenAction,
            Action<T, TContext> enterNodeAction,
            Action<T, TContext> exitNodeAction)
            : base(visitAction, GetRequest(visitAction,
                        beforeChildrenAction, afterChildrenAction,
                        enterNodeAction, exitNodeAction))
        {
            this.beforeChildrenAction = beforeChildrenAction;
            this.afterChildrenAction = afterChildrenAction;
            this.enterNodeAction = enterNodeAction;
            this.exitNodeAction = exitNodeAction;
        }

        protected override void BeforeChildren(T node, TContext ctx)
        {
            // Like Visit, each hook calls its action without a null check, so that action must be
            // non-null whenever the base calls the hook.
            beforeChildrenAction(node, ctx);
        }

        protected override void AfterChildren(T node, TContext ctx)
        {
            afterChildrenAction(node, ctx);
        }

        protected override void EnterNode(T node, TContext ctx)
        {
            enterNodeAction(node, ctx);
        }

        protected override void ExitNode(T node, TContext ctx)
        {
            exitNodeAction(node, ctx);
        }
    }

    /// <summary>
    /// Stateless counterpart of FullActionSearchDelegate: the same five hooks, but each action
    /// receives only the node.
    /// </summary>
    internal class FullActionWoStateSearchDelegate<T, TContext>
        : ActionWoStateSearchDelegate<T, TContext>
        where T : class, IAst
    {
        private readonly Action<T> beforeChildrenAction;
        private readonly Action<T> afterChildrenAction;
        private readonly Action<T> enterNodeAction;
        private readonly Action<T> exitNodeAction;

        internal FullActionWoStateSearchDelegate(
            Action<T> visitAction,
            Action<T> beforeChildrenAction,
            Action<T> afterChildrenAction,
            Action<T> enterNodeAction,
            Action<T> exitNodeAction)
            : base(visitAction, GetRequest(visitAction,
                        beforeChildrenAction, afterChildrenAction,
                        enterNodeAction, exitNodeAction))
        {
            this.beforeChildrenAction = beforeChildrenAction;
            this.afterChildrenAction = afterChildrenAction;
            this.enterNodeAction = enterNodeAction;
            this.exitNodeAction = exitNodeAction;
        }

        protected override void BeforeChildren(T node, TContext ctx)
        {
            // The context argument is dropped here and in the three hooks below.
            beforeChildrenAction(node);
        }

        protected override void AfterChildren(T node, TContext ctx)
        {
            afterChildrenAction(node);
        }

        protected override void EnterNode(T node, TContext ctx)
        {
            enterNodeAction(node);
        }

        protected override void ExitNode(T node, TContext ctx)
        {
            exitNodeAction(node);
        }
    }
}
