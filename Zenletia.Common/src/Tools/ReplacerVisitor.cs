using Zenletia.Common.AST;
using Zenletia.Common.Tools.Search;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools
{
    /// <summary>
    /// Visitor derivation for enabling nodes substitution after node has been delegated
    /// </summary>
    public class ReplacerVisitor<TDelegate, TContext> :
                    DelegatorVisitor<IAst, TDelegate, IAst, TContext>, IReplacerVisitor
        where TDelegate : class, IVisitorDelegate<IAst, TContext>
            where TContext : IReplaceState
    {
        private int currentIndex;
        private LanguageServices services;
        /// <summary>
        /// -1 means no level is skipped; a value of zero or more suppresses delegation while the
        /// state depth is below it.
        /// </summary>
        private int levelsToSkip = -1;

        public ReplacerVisitor(IDelegateProvider<IAst, TDelegate> provider,
            TContext context, Traversal traversal)
            : base(provider, context, traversal)
        {
        }

        protected override void SetKey(IAst node, ref IAst nodeKey)
        {
            // The node serves as its own key.
            nodeKey = nodeKey = node;
        }

        int IReplacerVisitor.LevelsToSkip
        {
            get { return levelsToSkip; }
            set { levelsToSkip = value; }
        }

        int IReplacerVisitor.CurrentIndex
        {
            get { return currentIndex; }
        }

        /// <summary>
        /// Overrided to compute replacement in the node and the delegate before doing
        /// the delegation, so the node can be removed from the parent tree and
        /// processed from the delegate. 
        /// </summary>
        /// <param name="node"></param>
        /// <param name="nodeDelegate"></param>
        protected override void VisitDelegation(IAst node, in DelegateData nodeDelegate)
        {
            var         state = ctx.ReplaceState;

            // Nodes shallower than levelsToSkip are still walked but are neither replaced nor
            // delegated.
            if( levelsToSkip < 0 || !(state.Deep < levelsToSkip) )
            {
                // The replacement is taken before delegation, so the delegate works on the
                // substitute and it is the one saved as surrogate.
                node = state.GetReplacement(node);
                base.VisitDelegation(node, nodeDelegate);

                // Save the surrogate
                state.SaveSurrogate(node);
            }
        }

        // The child iteration
        protected override void ChildrenLoop(IAst node)
        {
            // Each compound restarts the child index, so the parent's index is saved here and
            // restored after the children.
            int         position = currentIndex;
            var         state    = this.ctx.ReplaceState;

            if( (node.Kind & AstKind.Compound) != 0 )
            {
                var                     container = (Compound)node;
                int                     len = container.GetSlotCount();

                if( len > 0 )
                {
                    // Right-to-left starts near int.MinValue so its indexes cannot collide with
                    // the non-negative left-to-right ones.
                    currentIndex = (traversal & Traversal.LeftRight) != 0 ? 0 : int.MinValue + 1;
                    // The push and pop are paired on len > 0 only; an empty compound never touches
                    // the parent stack.
                    state.PushParent(container);
                }
                // Here we're on the node where we must replace the parent replacements
                if( (traversal & Traversal.LeftRight) != 0 )
                    LoopLeftToRight(container, len);
                else
                    LoopRightToLeft(container, len);

                if( len > 0 )
                {
                    state.PopParent();
                    int                 final = currentIndex;

                    // Resume "old global perspective"
                    currentIndex = position;

                    // Pending replacements are applied only after the index is restored and the
                    // parent popped, using the final child index of this container.
                    state.DoPendingReplacements(container, final);
                }
            }
        }

        #region LoopLeftToRight/LoopRightToLeft

        /// <summary>
        /// Override to preserve the current node in the node
        /// and lookup for the new replacement for it
        /// </summary>
        /// <param name="container"></param>
        /// <param name="slothCount"></param>
        private void LoopLeftToRight(Compound container, int slothCount)
        {
            Slot            slot = new Slot();

            for( int sl = 0, sl_max = slothCount; sl < sl_max; sl++ )
            {
                int         h;

                // A positive count means the slot holds a list with Node as its first element and
                // Nodes from index 1 upwards; zero or less means a single optional node.
                if( (h = container.GetSlot(sl, ref slot)) > 0 )
                {
                    // Do it for the first element because it could hold replacements
                    this.services = container.Services;
                    slot.Node.Accept(this);

                    // Only list elements advance currentIndex; a single-node slot does not count.
                    currentIndex++;

                    // Or skip if the visit is canceled in any way
                    if( MustSkipSiblings() || !CanContinueProcessing() )
                        return;

                    for( var unshifted = 1; unshifted < h; unshifted++ )
                    {
                        this.services = container.Services;
                        slot.Nodes[unshifted].Accept(this);

                        currentIndex++;

                        // Or skip if the visit is canceled in any way
                        if( MustSkipSiblings() || !CanContinueProcessing() )
                            return;
                    }
                }
                else if( slot.Node != null )
                {
                    this.services = container.Services;
                    slot.Node.Accept(this);

                    // Or skip if the visit is canceled in any way
                    if( MustSkipSiblings() || !CanContinueProcessing() )
                        return;
                }
            }
        }

        private void LoopRightToLeft(Compound container, int slothCount )
        {
            Slot                slot = new Slot();
            var                 sl = slothCount - 1;

            for( ; sl >= 0; sl-- )
            {
                int             count = container.GetSlot(sl, ref slot);

                // Do the rest
                if( count-- > 0 )
                {
                    // Elements are visited from the last down to index 1, then Node last,
                    // mirroring the left-to-right order.
                    for( ; count > 0; count-- )
                    {
                        this.services = container.Services;
                        slot.Nodes[count].Accept(this);

                        currentIndex++;

                        // Or skip if the visit is canceled in any way
                        if( MustSkipSiblings() || !CanContinueProcessing() )
                            break;
                    }

                    // Do the last, if the visit was allowed
                    if( count == 0 )
                    {
                        this.services = container.Services;
                        slot.Node.Accept(this);

                        currentIndex++;

                        // Or skip if the visit is canceled in any way
                        if( MustSkipSiblings() || !CanContinueProcessing() )
                            break;
                    }
                    else
                    {
                        // After an early stop, the elements not visited are still added so the
                        // final index reflects the whole slot.
                        currentIndex += count;
                        break;
                    }
                }
                else if( slot.Node != null )
                {
                    this.services = container.Services;
                    slot.Node.Accept(this);

                    if( MustSkipSiblings() || !CanContinueProcessing() )
                        return;
                }
            }

            // Recount remaining siblings (going leftwards)
            if( sl > 0 )
            while( --sl >= 0 )
                currentIndex += container.GetSlot(sl, ref slot);
        }

        #endregion

        /// <summary>
        /// Check for replaced nodes before doing the BeforeChildren hook and
        /// the delegation suppression,
        /// Replacement hook is in the LoopLeftToRight and LoopRightToLeft sibling
        /// iteration methods.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="nodeDelegate"></param>
        /// <returns></returns>
        protected override bool BeforeChildren(IAst node, in DelegateData nodeDelegate)
        {
            // A null replacement means the node was removed, so its hook is skipped and only the
            // cancel state is reported.
            if ((node = ctx.ReplaceState.GetReplacement(node)) != null)
                return base.BeforeChildren(node, nodeDelegate);
            return CanContinueProcessing();
        }

        /// <summary>
        /// Check for replaced nodes before doing the AfterChildren hook
        /// </summary>
        /// <param name="node"></param>
        /// <param name="nodeDelegate"></param>
        /// <returns></returns>
        protected override bool AfterChildren(IAst node, in DelegateData nodeDelegate)
        {
            if( (node = ctx.ReplaceState.GetReplacement(node)) != null )
                return base.AfterChildren(node, nodeDelegate);
            return CanContinueProcessing();
        }

        /// <summary>
        /// Replacement point are in slot iteration functions. Here we
        /// only compute the replacement.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="nodeDelegate"></param>
        protected override void EndVisit(IAst node, in DelegateData nodeDelegate)
        {
            IAst                replacement = ctx.ReplaceState.GetReplacement(node);

            if( replacement != null )
                base.EndVisit(replacement, nodeDelegate);
        }

        /// <summary>
        /// Do the removal of the node from the replacement mapping when the
        /// descent in the node is done
        /// </summary>
        /// <param name="node"></param>
        protected override void NodeCleanup(IAst node)
        {
            base.NodeCleanup(node);
            // The initial replacement is not needed anymore
            ctx.ReplaceState.RemoveReplacement(node);
        }
    }
}
