/*
 * Forms the base of every transformer. It resolves a selector-based delegate provider and an
 * optional event aggregator from the composition container once, in its constructor. Each Execute
 * call records the source or source builder in the context's current item, marks it as traversing,
 * and builds a Searcher that obtains visitors through the overridable CreateVisitor. It then calls
 * Init, raises the started event, runs the search and raises the finished event. The finally block
 * always clears the traversing flag and calls Done. The nested Visitor drops any delegate whose
 * Select rejects a node, so later steps see that node as having no delegate.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using Miberia.Common.Events;

namespace Zenletia.Common.Tools.Transform
{
    public abstract class Transformer<TContext>
        where TContext : ISearchContext, ICompositeAwareContext
    {
        private readonly string? contractName;
        private readonly Traversal traversal;
        private readonly IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider;
        private readonly EventAggregator? events;
        private readonly EventPublisher<TransformerStarted>? transformerStarted;
        private readonly EventPublisher<TransformerFinished>? transformerFinished;

        internal Transformer(
            CompositionContainer container,
            string? contractName,
            Traversal traversal,
            IEqualityComparer<object>? keyComparer)
        {
            this.contractName = contractName;
            this.traversal = traversal;
            // Built once per transformer and shared by every Execute call.
            provider = container.CreateSelectorProvider<TContext>(
                contractName, traversal, keyComparer);

            // GetExportedValueOrDefault yields null when no EventAggregator is exported; the
            // publishers then stay null and no events are raised.
            events = container.GetExportedValueOrDefault<EventAggregator>();
            var type = GetType();
            // Both publishers are obtained for this transformer's runtime type and contract, so
            // subclasses publish under their own type.
            events?.Publish(out transformerStarted, type, contractName);
            events?.Publish(out transformerFinished, type, contractName);
        }

        public void Execute(AstSource item, TContext context)
        {
            context.Events = events;
            // A ref local, so the assignments below write straight into the context's current item
            // rather than into a copy.
            ref ItemData itemData = ref context.CurrentItem;
            itemData.Source = item;
            itemData.Traversing = true;
            Searcher? searcher = null;
            try
            {
                searcher = new Searcher(provider, CreateVisitor);
                var root = item.Root;
                Init(searcher, root, context);
                var d = transformerStarted;
                d?.Handler?.Invoke(this, new(contractName, traversal, context, root));
                // The finished event is raised only when the search returns normally.
                searcher.Execute(root, traversal, context);
                var f = transformerFinished;
                f?.Handler?.Invoke(this, new(contractName, traversal, context, root));
            }
            finally
            {
                // Traversing is cleared and Done is called even when Init, a handler or the search
                // throws.
                itemData.Traversing = false;
                Done(searcher!, context);
            }
        }

        /// <summary>
        /// Mirrors the AstSource overload, but records a builder and walks the builder's root.
        /// </summary>
        public void Execute(AstSourceBuilder itemBuilder, TContext context)
        {
            context.Events = events;
            ref ItemData itemData = ref context.CurrentItem;
            itemData.SourceBuilder = itemBuilder;
            itemData.Traversing = true;
            Searcher? searcher = null;
            try
            {
                searcher = new Searcher(provider, CreateVisitor);
                var root = itemBuilder.Root;
                Init(searcher, root, context);
                var d = transformerStarted;
                d?.Handler?.Invoke(this, new(contractName, traversal, context, root));
                searcher.Execute(root, traversal, context);
                var f = transformerFinished;
                f?.Handler?.Invoke(this, new(contractName, traversal, context, root));
            }
            finally
            {
                itemData.Traversing = false;
                Done(searcher!, context);
            }
        }

        /// <summary>
        /// Overrides must call this base version, as TopDownTransformer does, or parent tracking
        /// stays off.
        /// </summary>
        private protected virtual void Init(Searcher searcher, ICompound root, TContext context)
            => context.SearchState.EnableParentTracking();

        private protected virtual void Done(Searcher searcher, TContext context)
        {
        }

        private protected virtual Visitor CreateVisitor(
            IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider,
            TContext context,
            Traversal traversal)
            => new Visitor(provider, context, traversal);

        private protected class Searcher : Tools.Searcher<Visitor, ISelectableAstDelegate<TContext>, TContext>
        {
            private readonly Func<IDelegateProvider<IAst, ISelectableAstDelegate<TContext>>, TContext, Traversal, Visitor> createVisitor;
            public Searcher(
                IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider,
                Func<IDelegateProvider<IAst, ISelectableAstDelegate<TContext>>,
                    TContext, Traversal, Visitor> createVisitor)
                : base(provider)
                => this.createVisitor = createVisitor;

            /// <summary>
            /// Routes visitor creation back to the transformer's CreateVisitor, so a subclass
            /// override picks the visitor type.
            /// </summary>
            protected override Visitor CreateVisitorImpl(Traversal traversal, TContext state)
                => createVisitor(GetProvider(), state, traversal);
        }

        private protected class Visitor : AstVisitor<ISelectableAstDelegate<TContext>, TContext>
        {
            internal Visitor(
                IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider,
                TContext ctx, Traversal traversal)
                : base(provider, ctx, traversal)
            {
            }
            protected override void SetupDelegateData(
                IAst node, ref DelegateData data)
            {
                // Select may store a handle for later hooks; if Select returns false, the delegate
                // is cleared and the node is visited with no delegate.
                if (!data.Delegate.Select(
                         node, Context, out data.Handle))
                    data.Delegate = null;
            }
        }
    }
}
