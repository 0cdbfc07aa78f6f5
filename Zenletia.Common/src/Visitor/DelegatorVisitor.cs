/*
 * Walks a tree of visitable nodes recursively, fetching a delegate for each node from the provider
 * under a key built by the subclass's SetKey. Around each node it raises the start event and calls
 * EnterNode, then runs the delegate's Action before or after the children depending on pre- or
 * post-order. It then raises the end event and calls ExitNode, and the delegate's Cleanup runs in
 * a finally block. Children come from a settable function and are visited by calling Accept on
 * each. Stop and the skip methods set flags that every step checks through CanContinueProcessing,
 * so events and callbacks can cut the walk short.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenletia.Common.Visitor
{
    internal class DelegatorVisitor
    {
        /// <summary>
        /// Read from configuration under this name, falling back to 500.
        /// </summary>
        internal static readonly int MaxRecursionDepth = Config.GetValue<DelegatorVisitor>(nameof(MaxRecursionDepth), 500);
    }

    public abstract class DelegatorVisitor<TVisitable, TDelegate, TKey, TContext> : IDelegatorVisitor<TVisitable, TDelegate, TKey, TContext>, IDelegatorVisitorWithEvents<TVisitable, TContext>
        where TVisitable : class, IVisitable<TVisitable>
        where TDelegate : class, IVisitorDelegate<TVisitable, TContext>
    {
        private readonly IDelegateProvider<TKey, TDelegate> provider;
        protected TContext ctx;
        protected readonly Traversal traversal;

        /// <summary>
        /// Supplies each node's children for the traversal; without it GetChildren returns null and
        /// no children are visited.
        /// </summary>
        private System.Func<TVisitable, Traversal, IEnumerable<TVisitable>> getChildrenDelegate;

        private volatile bool traversing;
        /// <summary>
        /// skipCurrent and skipChildren apply to the node being visited and are reset in
        /// NodeCleanup; skipSiblings survives that reset and is consumed by the parent's
        /// ChildrenLoop.
        /// </summary>
        private bool skipCurrent;
        private bool skipChildren;
        private bool skipSiblings;

        private TKey nodeKey;

        private static readonly int MaxRecursionDepth = DelegatorVisitor.MaxRecursionDepth;
        private int recursionDepth;

        public DelegatorVisitor(IDelegateProvider<TKey, TDelegate> provider, Traversal traversal) : this(provider,default, traversal)
        {
        }

        private readonly System.Threading.CancellationToken cancellationToken = default;
        
        public DelegatorVisitor(IDelegateProvider<TKey, TDelegate> provider, TContext ctx, Traversal traversal)
        {
            this.provider = provider;
            this.ctx = ctx;
            if (!ValidTraversal(traversal))
                throw new ArgumentException(string.Format("{0} is invalid.", traversal), nameof(traversal));
            this.traversal = traversal;
            
        }

        /// <summary>
        /// Valid values are Manual, or exactly one of PreOrder and PostOrder together with exactly
        /// one of LeftRight and RightLeft; here ^ binds tighter than &amp;&amp;. PreOrder with
        /// LeftRight passes, while PreOrder with PostOrder and LeftRight fails.
        /// </summary>
        private static bool ValidTraversal(Traversal traversal) => traversal == Traversal.Manual ||
            ((traversal & Traversal.PreOrder) != 0) ^ (traversal & Traversal.PostOrder) != 0 &&
            ((traversal & Traversal.LeftRight) != 0) ^ (traversal & Traversal.RightLeft) != 0;

        public event VisitHandler<TVisitable, TContext> StartVisitEvent;
        public event VisitHandler<TVisitable, TContext> EndVisitEvent;
        public event VisitHandler<TVisitable, TContext> BeforeDelegateEvent;
        public event VisitHandler<TVisitable, TContext> AfterDelegateEvent;
        public event VisitHandler<TVisitable, TContext> BeforeChildrenEvent;
        public event VisitHandler<TVisitable, TContext> AfterChildrenEvent;

        public Traversal Traversal => traversal;

        public bool IsStopped => !traversing;

        public void Visit(TVisitable node)
        {
            // Every MaxRecursionDepth-th nesting level runs on a new long-running task that is
            // waited on synchronously, so deeper calls start on a fresh stack. With 500, the call
            // reaching depth 500 hands off. The task's Visit raises the depth to 501 and walks
            // normally, its finally brings it back to 500, and the line below brings it to 499.
            // The next hand-off happens at 1000.
            if (++recursionDepth % MaxRecursionDepth == 0)
            {
                var task = Task.Factory.StartNew(() => Visit(node), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // wait to finish before continue the recursion
                task.GetAwaiter().GetResult();
                recursionDepth--;
            }
            else
            {
                if (node == null)
                    throw new ArgumentNullException(nameof(node));

                traversing = true;
                DelegateData nodeDelegate = default;
                try
                {
                    InitDelegateData(node, ref nodeDelegate);
                    // If Stop ran while the key or delegate was being set up, the node is
                    // abandoned, but the finally block still cleans up.
                    if (IsStopped)
                        return;

                    if (StartVisit(node, ref nodeDelegate))
                    {
                        // Post-order visits the children here, before the delegate's Action, and a
                        // pending SkipChildren consumed here also counts as done. Pre-order skips
                        // this step and visits the children after Action below.
                        if (!IsPostOrder || MustSkipChildren() || VisitChildren(in nodeDelegate, node))
                        {
                            if (nodeDelegate.Delegate != null)
                            {
                                if (RaiseEvent(BeforeDelegateEvent, node))
                                {
                                    VisitDelegation(node, nodeDelegate);
                                    if (CanContinueProcessing() && 
                                        RaiseEvent(AfterDelegateEvent, node) &&
                                        (!IsPreOrder || VisitChildren(in nodeDelegate, node)))
                                    {
                                        EndVisit(node, in nodeDelegate);
                                    }
                                }
                            }
                            else
                            {
                                // A node with no delegate still has its children visited in
                                // pre-order and its end event raised.
                                if (!IsPreOrder || VisitChildren(in nodeDelegate, node))
                                {
                                    EndVisit(node, in nodeDelegate);
                                }
                            }

                        }
                    }
                }
                finally
                {
                    // Runs even when a callback throws, so the per-node skip flags are reset and
                    // the delegate's Cleanup is called.
                    NodeCleanup(node);
                    nodeDelegate.Delegate?.Cleanup(node, ctx, nodeDelegate.Handle);
                    --recursionDepth;
                }
            }
        }

        private void InitDelegateData(TVisitable node, ref DelegateData data)
        {
            if (provider != null)
            {
                SetKey(node, ref nodeKey);
                if ((data.Delegate = provider.GetDelegate(nodeKey)) != null)
                    SetupDelegateData(nodeKey, ref data);
            }
        }

        protected abstract void SetKey(TVisitable node, ref TKey nodeKey);

        protected struct DelegateData
        {
            public TDelegate Delegate;
            public uint Handle;
        }

        protected virtual void SetupDelegateData(TKey key, ref DelegateData data)
        {
        }

        protected virtual void VisitDelegation(TVisitable node, in DelegateData nodeDelegate)
        {
            nodeDelegate.Delegate.Action(node, ctx, nodeDelegate.Handle);
        }

        protected virtual bool StartVisit(TVisitable node, ref DelegateData nodeDelegate)
        {
            if (!RaiseEvent(StartVisitEvent, node))
                return false;
            if (nodeDelegate.Delegate != null)
            {
                // EnterNode may replace the local context handle, and every later callback for
                // this node receives the new handle.
                nodeDelegate.Handle = nodeDelegate.Delegate.EnterNode(node, ctx, nodeDelegate.Handle);
                return CanContinueProcessing();
            }
            return true;
        }

        protected virtual void EndVisit(TVisitable node, in DelegateData nodeDelegate)
        {
            if (RaiseEvent(EndVisitEvent, node))
                nodeDelegate.Delegate?.ExitNode(node, ctx, nodeDelegate.Handle);
        }
        protected virtual void NodeCleanup(TVisitable node)
        {
            skipCurrent = skipChildren = false;
        }
        /// <summary>
        /// Returns whether processing can continue after the handler ran, so a handler can cut the
        /// walk short by calling Stop or a skip method; with no handler it returns true.
        /// </summary>
        protected virtual bool RaiseEvent(VisitHandler<TVisitable, TContext> evt, TVisitable node)
        {
            if (evt != null)
            {
                evt(node, ctx);
                return CanContinueProcessing();
            }
            return true;
        }

        /// <summary>
        /// Returns false when the walk must not go on with this node. A pending SkipChildren only
        /// skips the loop, so BeforeChildren and AfterChildren still run.
        /// </summary>
        protected bool VisitChildren(in DelegateData nodeDelegate, TVisitable node)
        {
            if (BeforeChildren(node,nodeDelegate))
            {
                if (!MustSkipChildren())
                    ChildrenLoop(node);
                return CanContinueProcessing() && AfterChildren(node, nodeDelegate);
            }
            return false;
        }

        protected virtual bool BeforeChildren(TVisitable node, in DelegateData nodeDelegate)
        {
            if (BeforeChildrenEvent != null)
            {
                BeforeChildrenEvent(node, ctx);
                if (!CanContinueProcessing())
                    return false;
            }
            if (nodeDelegate.Delegate != null)
            {
                nodeDelegate.Delegate.BeforeChildren(node, ctx, nodeDelegate.Handle);
                return CanContinueProcessing();
            }
            return true;
        }

        protected bool CanContinueProcessing() => traversing && !skipCurrent;

        /// <summary>
        /// The delegate's hook runs before the event here, the reverse of BeforeChildren, so the
        /// two pairs nest around the children.
        /// </summary>
        protected virtual bool AfterChildren(TVisitable node, in DelegateData nodeDelegate)
        {
            if (nodeDelegate.Delegate != null)
            {
                nodeDelegate.Delegate.AfterChildren(node, ctx, nodeDelegate.Handle);
                if (!CanContinueProcessing())
                    return false;
            }

            if (AfterChildrenEvent != null)
            {
                AfterChildrenEvent(node, ctx);
                return CanContinueProcessing();
            }
            return true;
        }

        protected virtual void ChildrenLoop(TVisitable node)
        {
            var children = GetChildren(node);
            if (children != null)
            {
                // After each child, a pending SkipSiblings or a stop ends the loop. A skipCurrent
                // set during a child's Visit does not end it, since that Visit's NodeCleanup
                // resets the flag.
                foreach (var child in children)
                {
                    child.Accept(this);
                    if (MustSkipSiblings())
                    {
                        break;
                    }
                    if (!CanContinueProcessing())
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Both Must methods clear the flag they report, so each skip request is acted on once.
        /// </summary>
        protected bool MustSkipSiblings()
        {
            if (skipSiblings)
            {
                skipSiblings = false;
                return true;
            }
            return false;
        }

        protected bool MustSkipChildren()
        {
            if (skipChildren)
            {
                skipChildren = false;
                return true;
            }
            return false;
        }

        protected bool IsPreOrder => (traversal & Traversal.PreOrder) != 0;
        protected bool IsPostOrder => (traversal & Traversal.PostOrder) != 0;

        public Func<TVisitable, Traversal, IEnumerable<TVisitable>> GetChildrenDelegate
        { set => getChildrenDelegate = value; }

        protected virtual IEnumerable<TVisitable> GetChildren(TVisitable node)
        {
            if (getChildrenDelegate != null)
                return getChildrenDelegate(node, traversal);
            return null;
        }

        public IDelegateProvider<TKey, TDelegate> Provider => provider;

        public TContext Context { get => ctx; set => ctx = value; }

        /// <summary>
        /// Also sets skipCurrent, true by default, so the rest of the current node's steps are cut
        /// short too; the walk then unwinds because CanContinueProcessing is false at every level.
        /// </summary>
        public void Stop(bool skipCurrent = true)
        {
            this.traversing = false;
            this.skipCurrent = skipCurrent;
        }

        /// <summary>
        /// With the default skipCurrent of true, CanContinueProcessing turns false, so the rest of
        /// this node's steps stop along with its children; passing false keeps the node's other
        /// steps.
        /// </summary>
        public void SkipChildren(bool skipCurrent = true)
        {
            this.skipChildren = true;
            this.skipCurrent = skipCurrent;
        }
        public void SkipSiblings(bool skipCurrent = false)
        {
            this.skipSiblings = true;
            this.skipCurrent = skipCurrent;
        }

        public void SkipCurrent() => skipCurrent = true;
        
    }
}
