/*
 * Runs a transformer that always includes pre-order visiting and keeps a prefix-transform context
 * in step with the walk. The context is initialised with the root after the base enables parent
 * tracking. Before each compound node that no delegate selected, the visitor either hands the
 * node's slot to its single compound child or asks the context to check for a missing
 * transformation. After each node's children, the context's Release is called.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Visitor;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;

namespace Zenletia.Common.Tools.Transform
{
    public class TopDownTransformer<TContext> : Transformer<TContext>
       where TContext: IPrefixTransformContext, ICompositeAwareContext
    {
        public TopDownTransformer(
           CompositionContainer container,
           string? contractName = null,
           Traversal traversal = Traversal.PreOrderLeftRight,
           IEqualityComparer<object>? keyComparer = null)
            : base(container, contractName,
                  (traversal & ~Traversal.PostOrder) | Traversal.PreOrder,
                  keyComparer)
        {
        }

        private protected override void Init(Searcher searcher, ICompound root, TContext context)
        {
            // The base call runs first, so parent tracking is already enabled when the prefix
            // context sees the root.
            base.Init(searcher, root, context);
            context.PrefixTransformContext.Init(root);
        }

        private protected override Visitor CreateVisitor(IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider, TContext context, Traversal traversal)
            => new TopDownVisitor(provider, context, traversal);

        private class TopDownVisitor : Visitor
        {
            internal TopDownVisitor(
               IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider,
               TContext ctx, Traversal traversal)
               : base(provider, ctx, traversal)
            {
            }
            protected override bool StartVisit(
                IAst node,
                ref DelegateData nodeDelegate)
            {
                // A null Delegate means no delegate's Select accepted this node, because
                // SetupDelegateData in the base visitor clears it on rejection.
                if (nodeDelegate.Delegate == null
                        && (node.Kind & AstKind.Compound) != 0)
                {
                    var compoundParent = (Compound)node;
                    // Only an unambiguous single compound child receives the slot; with zero or
                    // several candidates, the node is checked instead.
                    if (FindSingleCompoundContainerSlot(compoundParent) is IAst child)
                        Context.PrefixTransformContext.TransferSlot(node, child);
                    else
                        Context.PrefixTransformContext.CheckMissingTransformation(compoundParent);
                }
                return base.StartVisit(node, ref nodeDelegate);
            }

            protected override bool AfterChildren(
                IAst node,
                in DelegateData nodeDelegate)
            {
                // Release runs whether base.AfterChildren returns normally or throws.
                try
                {
                    return base.AfterChildren(node, nodeDelegate);
                }
                finally
                {
                    Context.PrefixTransformContext.Release();
                }
            }

            /// <summary>
            /// Returns the one compound node found in a slot for which GetSlot returns 1 and whose
            /// kind is neither Sequence1 nor Sequence2. It returns null when there is no such slot
            /// or more than one; for example, one compound single slot plus a compound in a
            /// Sequence1 slot yields that single child, while two compound single slots yield null.
            /// </summary>
            internal static IAst? FindSingleCompoundContainerSlot(Compound parent)
            {
                IAst? child = null;
                Slot slot = default;
                for (int i = 0, n = parent.GetSlotCount(); i < n; i++)
                {
                    if (parent.GetSlot(i, ref slot) == 1
                        && (slot.Node.Kind & AstKind.Compound) != 0
                        && slot.Kind != SlotKind.Sequence1
                        && slot.Kind != SlotKind.Sequence2)
                    {
                        if (child != null)
                            return null;
                        child = slot.Node;
                    }
                }
                return child;
            }
        }
    }
}
