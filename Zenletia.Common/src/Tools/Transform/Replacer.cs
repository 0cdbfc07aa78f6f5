/*
 * Runs one replace pass over an item's syntax tree, using delegates taken from a MEF composition
 * container under a contract name. Execute fills in the context's current ItemData, marks it as
 * traversing, runs the searcher, and on success stores the new root in either the source builder
 * or a separate target builder. Started and finished events bracket the run when the container
 * exports an EventAggregator. Traversing is reset in finally, so builders are cloned lazily only
 * during a run.
 */
using System;
using Zenletia.Common.AST;
using Zenletia.Common.Store;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Zenletia.Common.Tools.Transform
{
	public class Replacer<TContext> : IProviderDumper where TContext : IReplaceContext, ISearchState, ICompositeAwareContext
	{
		private readonly string contractName;
		private readonly SelectorReplaceSearcher replacer;
		private readonly EventAggregator events;
		private readonly Traversal traversal;
		private readonly EventPublisher<ReplacerStarted> replacerStarted;
		private readonly EventPublisher<ReplacerFinished> replacerFinished;

		public Replacer(CompositionContainer container, string contractName, Traversal traversal = Traversal.PostOrderLeftRight, IEqualityComparer<object> keyComparer = null)
		{
			this.contractName = contractName;
			replacer = new SelectorReplaceSearcher(container.CreateSelectorProvider<TContext>(contractName, traversal, keyComparer));

			// If no aggregator is exported, both publishers stay null and every event call is
			// skipped.
			events = container.GetExportedValueOrDefault<EventAggregator>();
			this.traversal = traversal;

			var type = GetType();

			events?.Publish(out replacerStarted, type, contractName);
			events?.Publish(out replacerFinished, type, contractName);
		}

		[Obsolete("Use Execute(AstSource, TContext, bool) instead.")]
		public RepositoryItemBuilder Execute(AstSource item, TContext context) => Execute(item, context, true) ? context.CurrentItem.SourceBuilder : null;

		public bool Execute(AstSource item, TContext context, bool updateSource)
		{
			// Subscribe to common events.
			context.Events = events;

			// Setup ItemData.
			ref var currentItem = ref context.CurrentItem;

			// This throws if the context's current item already holds a different source from an
			// earlier run.
			currentItem.Source = item;
			// Must follow Source, because the builder getters clone the source only while
			// Traversing is true.
			currentItem.Traversing = true;

			try
			{
				var node = item.Root;

				replacerStarted?.Handler?.Invoke(this, new(contractName, context, node));

				// On success, the first access to the chosen builder clones the item, and its Root
				// is then replaced. With updateSource false, the result goes only to
				// TargetBuilder.
				if (replacer.Execute(ref node, traversal, context))
				{
					(updateSource ? currentItem.SourceBuilder : currentItem.TargetBuilder).Root = node;
					replacerFinished?.Handler?.Invoke(this, new(contractName, context, item.Root, node));

					return true;
				}

				// A null new root in the finished event signals that nothing was replaced.
				replacerFinished?.Handler?.Invoke(this, new(contractName, context, item.Root, null));
				return false;
			}
			finally
			{
				currentItem.Traversing = false;
			}
		}

		[Obsolete("Use Execute(AstSourceInstance, TContext, bool")]
		public bool Execute(AstSourceBuilder itemInstance, TContext context) => Execute(itemInstance, context, true);

		public bool Execute(AstSourceBuilder itemInstance, TContext context, bool updateSource)
		{
			// Subscribe to common events.
			context.Events = events;

			// Setup ItemData.
			ref var currentItem = ref context.CurrentItem;

			// Setting the builder also sets Source to the builder's Origin. This is done before
			// Traversing is set, so the already-set check in the setter does not fire.
			currentItem.SourceBuilder = itemInstance;
			currentItem.Traversing = true;

			try
			{
				var node = itemInstance.Root;

				replacerStarted?.Handler?.Invoke(this, new(contractName, context, node));

				// Keeps the original root, because node is replaced by ref and the finished event
				// reports both roots.
				var compound = node;

				if (replacer.Execute(ref node, traversal, context))
				{
					(updateSource ? itemInstance : currentItem.TargetBuilder).Root = node;
					replacerFinished?.Handler?.Invoke(this, new(contractName, context, compound, node));

					return true;
				}

				replacerFinished?.Handler?.Invoke(this, new(contractName, context, compound, null));
				return false;
			}
			finally
			{
				currentItem.Traversing = false;
			}
		}

		void IProviderDumper.Dump(string name) => ((IProviderDumper)replacer).Dump(name);

		private class SelectorReplaceSearcher : ReplaceSearcher<Visitor, ISelectableAstDelegate<TContext>, TContext>, IProviderDumper
		{
			public SelectorReplaceSearcher(IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider) : base(provider)
			{
			}

			protected override Visitor CreateVisitorImpl(Traversal traversal, TContext ctx) => new Visitor(GetProvider(), ctx, traversal);

			void IProviderDumper.Dump(string name)
			{
				(GetProvider() as IProviderDumper)?.Dump(name);
			}
		}

		private class Visitor : ReplacerVisitor<ISelectableAstDelegate<TContext>, TContext>
		{
			public Visitor(IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider, TContext context, Traversal traversal) : base(provider, context, traversal)
			{
			}

			/// <summary>
			/// Select also fills in data.Handle; when it rejects the node, the delegate is cleared
			/// so it is not invoked.
			/// </summary>
			protected override void SetupDelegateData(IAst nodeKey, ref DelegateData data)
			{
				// Clean delegate if no longer valid.
				if (!data.Delegate.Select(nodeKey, Context, out data.Handle))
					data.Delegate = null;
			}
		}
	}
}
