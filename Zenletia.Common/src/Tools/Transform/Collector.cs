/*
 * Collects data from an AST by running one searcher per configured traversal over the same root.
 * The item being visited and a Traversing flag are written into the shared context for the whole
 * run.
 */
using Miberia.Common.Collections;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Visitor;
using System.ComponentModel.Composition.Hosting;
using System.Collections.Immutable;

namespace Zenletia.Common.Tools.Transform
{
	public class Collector<TContext>: IProviderDumper where TContext: ISearchContext, ICompositeAwareContext
	{
		private readonly ImmutableDictionary<Traversal, IDelegateProvider<IAst, IOrderableAstDelegate<TContext>>> providers;

		/// <summary>
		/// Builds one delegate provider for each traversal found under the contract;
		/// defaultTraversal is used for delegates that do not name one.
		/// </summary>
		public Collector(CompositionContainer container, string contractName = null, Traversal defaultTraversal = Traversal.PreOrderLeftRight)
			=> providers = container.CreateAllSeriesProviders<TContext>(contractName, defaultTraversal);

		public void Execute(AstSource item, TContext context)
		{
			// CurrentItem is taken by ref, so the source and flag are written into the context's
			// own item data, not into a copy.
			ref var itemData = ref context.CurrentItem;
			itemData.Source = item;
			itemData.Traversing = true;
			// Traversing is reset in finally, so an exception thrown by any searcher still leaves
			// the flag cleared.
			try
			{
				foreach (var pair in providers)
				{
					// Create and setup the visitor
					var visitor = new Searcher<TContext>((IDelegateProvider<IAst, IAstDelegate<TContext>>)pair.Value);
					// Then go visit the children
					visitor.Execute(item.Root, pair.Key, context);
				}
			}
			finally { itemData.Traversing = false; }
		}

		public void Execute(AstSourceBuilder itemInstance, TContext context)
		{
			ref var itemData = ref context.CurrentItem;
			itemData.SourceBuilder = itemInstance;
			itemData.Traversing = true;
			try
			{
				foreach (var pair in providers)
				{
					// Create and setup the visitor
					var visitor = new Searcher<TContext>((IDelegateProvider<IAst, IAstDelegate<TContext>>)pair.Value);
					// Then go visit the children
					visitor.Execute(itemInstance.Root, pair.Key, context);
				}
			}
			finally { itemData.Traversing = false; }
		}

		/// <summary>
		/// Forwards the name to every provider that can dump itself; providers without
		/// IProviderDumper are skipped.
		/// </summary>
		void IProviderDumper.Dump(string name)
		{
			foreach (var pair in providers)
				(pair.Value as IProviderDumper)?.Dump(name);
		}
	}
}
