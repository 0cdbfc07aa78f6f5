using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition.Hosting;

namespace Zenletia.Common.Tools
{
	public static class AstDelegateProviderExt
	{
		/// <summary>
		/// Creates an ast series <see cref="IDelegateProvider{NodeKey, Delegate}"/> based on the delegates 
		/// registered on a <see cref="CompositionContainer"/> under a certain contract name.
		/// </summary>
		/// <typeparam name="TContext">The most generic type that may be used as context for any of the 
		/// delegates included in the provider.</typeparam>
		/// <param name="container">A MEF composition container containing parts with the delegates, under the contract name</param>
		/// <param name="contractName">A reference to a certain pack of rules. If null, the default pack is used.</param>
		/// <param name="traversal">The default traversal mode for the rules</param>
		/// <returns>An ast series delegate provider that uses the delegate candidates from the container.</returns>
		public static IDelegateProvider<IAst, IOrderableAstDelegate<TContext>> CreateSeriesProvider<TContext>(this CompositionContainer container, string contractName = null, Traversal traversal = Traversal.PreOrderLeftRight)
			where TContext : ICompositeAwareContext
			=> new AstSeriesDelegateProvider<TContext>(EnumerateDelegates<IOrderableAstDelegate<TContext>, TContext>(container, contractName, traversal));

		/// <summary>
		/// Creates an ast series <see cref="IDelegateProvider{NodeKey, Delegate}"/> for each traversal mode, based on the delegates 
		/// registered on a <see cref="CompositionContainer"/> under a certain contract name.
		/// </summary>
		/// <typeparam name="TContext">The most generic type that may be used as context for any of the 
		/// delegates included in the providers.</typeparam>
		/// <param name="container">A MEF composition container containing parts with the delegates, under the contract name</param>
		/// <param name="contractName">A reference to a certain pack of rules. If null, the default pack is used.</param>
		/// <param name="defaultTraversal">The default traversal mode for the rules</param>
		/// <returns>An immutable dictionary with each traversal mode associated with an ast series delegate provider using 
		/// the candidates from the container registered for that traversal mode.</returns>
		public static ImmutableDictionary<Traversal, IDelegateProvider<IAst, IOrderableAstDelegate<TContext>>> CreateAllSeriesProviders<TContext>(this CompositionContainer container, string contractName = null, Traversal defaultTraversal = Traversal.PreOrderLeftRight)
			where TContext : ICompositeAwareContext
		{
			// The int argument of 0 is placeholder data that the series factory ignores.
			return CreateAllProviders<IDelegateProvider<IAst, IOrderableAstDelegate<TContext>>, IOrderableAstDelegate<TContext>, TContext, int>(
				container, contractName, defaultTraversal, 0, (key, delegates, data) => new AstSeriesDelegateProvider<TContext>(delegates));
		}

		/// <summary>
		/// Creates an ast selector <see cref="IDelegateProvider{NodeKey, Delegate}"/> based on the delegates 
		/// registered on a <see cref="CompositionContainer"/> under a certain contract name.
		/// </summary>
		/// <typeparam name="TContext">The most generic type that may be used as context for any of the 
		/// delegates included in the provider.</typeparam>
		/// <param name="container">A MEF composition container containing parts with the delegates, under the contract name</param>
		/// <param name="contractName">A reference to a certain pack of rules. If null, the default pack is used.</param>
		/// <returns>An ast selector delegate provider that uses the delegate candidates from the container.</returns>
		/// <remarks>To use identity-based comparison of keys, an <see cref="IEqualityComparer{Object}"/> singleton can be passed via 
		/// <paramref name="keyComparer"/>. Regular <see cref="IEqualityComparer{IAst}"/> can also be used.<para>
		/// <b>Note</b>: When using <see cref="IEqualityComparer{IAst}"/>, the analysis hosted on the ast series delegates may lead to 
		/// infinite loop exceptions due to node kind filtering mismatches in the case of <see cref="Attribute"/> nodes.</para></remarks>
		public static IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> CreateSelectorProvider<TContext>(this CompositionContainer container, string contractName, Traversal traversal = Traversal.PreOrderLeftRight, IEqualityComparer<object> keyComparer = null)
			where TContext : ICompositeAwareContext
			=> new AstSelectorDelegateProvider<TContext>(EnumerateDelegates<ISelectableAstDelegate<TContext>, TContext>(container, contractName, traversal), keyComparer);

		/// <summary>
		/// Creates an ast selector <see cref="IDelegateProvider{NodeKey, Delegate}"/> for each traversal mode, based on the delegates 
		/// registered on a <see cref="CompositionContainer"/> under a certain contract name.
		/// </summary>
		/// <typeparam name="TContext">The most generic type that may be used as context for any of the 
		/// delegates included in the providers.</typeparam>
		/// <param name="container">A MEF composition container containing parts with the delegates, under the contract name</param>
		/// <param name="contractName">A reference to a certain pack of rules. If null, the default pack is used.</param>
		/// <param name="defaultTraversal">The default traversal mode for the rules</param>
		/// <param name="comparerAccessor">A function to provide different <see cref="IEqualityComparer{Object}"/>s for each traversal mode.</param>
		/// <returns>An immutable dictionary with each traversal mode associated with an ast selector delegate provider using 
		/// the candidates from the container registered for that traversal mode.</returns>
		/// <remarks>The keys for the dictionary are <see cref="Traversal"/> enumeration values. Composite flag values are not supported</remarks>
		public static ImmutableDictionary<Traversal, IDelegateProvider<IAst, ISelectableAstDelegate<TContext>>> CreateAllSelectorProviders<TContext>(this CompositionContainer container, string contractName = null, Traversal defaultTraversal = Traversal.PreOrderLeftRight, Func<Traversal, IEqualityComparer<object>> comparerAccessor = null)
			where TContext : ICompositeAwareContext
		{
			// The comparer accessor is called once per traversal key. When the accessor is null,
			// each provider gets a null comparer.
			return CreateAllProviders<IDelegateProvider<IAst, ISelectableAstDelegate<TContext>>, ISelectableAstDelegate<TContext>, TContext, Func<Traversal, IEqualityComparer<object>>>(
				container, contractName, defaultTraversal, comparerAccessor, (key, delegates, ca) => new AstSelectorDelegateProvider<TContext>(delegates, ca?.Invoke(key)));
		}


		/// <summary>
		/// Yields only the parts whose required traversal is a subset of the requested mode and
		/// whose context type can accept TContext. Exports are produced lazily, so parts are
		/// instantiated only as the sequence is consumed.
		/// </summary>
		private static IEnumerable<TDelegate> EnumerateDelegates<TDelegate, TContext>(CompositionContainer container, string contractName, Traversal requestedTraversal)
		{
			var requestedContextType = typeof(TContext);
			// With a null contract name, the exports are requested without a name, which falls
			// back to MEF's default contract for the type.
			var parts = contractName is null
				? container.GetExports<IExtensibleAstDelegate, IExtensibleAstDelegateMetadata>()
				: container.GetExports<IExtensibleAstDelegate, IExtensibleAstDelegateMetadata>(contractName);

			foreach (var part in parts)
			{
				// RequiredTraversal comes from the export metadata, so it can be read without
				// looking at the delegate's own members.
				var rt = part.Metadata.RequiredTraversal;
				// Subset test on the flags: a part that requires PreOrderLeftRight passes when it
				// is asked for PreOrderLeftRight, but a part that requires two modes fails when it
				// is asked for just one of them. A part whose RequiredTraversal is zero passes
				// every request.
				if ((rt & requestedTraversal) == rt && part.Value.ContextType.IsAssignableFrom(requestedContextType))
					yield return (TDelegate)part.Value;
			}
		}

		/// <summary>
		/// Groups the delegates by traversal key, then builds one provider per key. Traversal modes
		/// that no delegate maps to get no entry, so callers must handle a missing key.
		/// </summary>
		private static ImmutableDictionary<Traversal, TProvider> CreateAllProviders<TProvider, TDelegate, TContext, TData>(CompositionContainer container, string contractName, Traversal defaultTraversal, TData data, Func<Traversal, IEnumerable<TDelegate>, TData, TProvider> factory)
			where TContext : ICompositeAwareContext
		{
			var dictionary = new Dictionary<Traversal, List<TDelegate>>();
			// Unlike the filtering overload, this one does no traversal filtering. Every part with
			// a compatible context is grouped under a key derived from its required traversal.
			foreach (var (ast, traversal) in EnumerateDelegates<TDelegate, TContext>(container, contractName))
			{
				// If a delegate can be used for multiple traversal modes, use the default one
				var key = (traversal & defaultTraversal) == traversal ? defaultTraversal : traversal;
				// The list is stored in the dictionary when it is created, so later delegates with
				// the same key append to that same list.
				if (!dictionary.TryGetValue(key, out var list))
					dictionary.Add(key, list = new List<TDelegate>());
				list.Add(ast);
			}

			// A factory runs only after all grouping has finished, so each provider receives its
			// complete list of delegates.
			var builder = ImmutableDictionary.CreateBuilder<Traversal, TProvider>();
			foreach (var entry in dictionary)
				builder.Add(entry.Key, factory(entry.Key, entry.Value, data));

			return builder.ToImmutable();
		}

		/// <summary>
		/// Pairs each compatible delegate with its raw RequiredTraversal so that CreateAllProviders
		/// can choose the key.
		/// </summary>
		private static IEnumerable<(TDelegate, Traversal)> EnumerateDelegates<TDelegate, TContext>(CompositionContainer container, string contractName)
		{
			var requestedContextType = typeof(TContext);
			var parts = contractName is null
				? container.GetExports<IExtensibleAstDelegate, IExtensibleAstDelegateMetadata>()
				: container.GetExports<IExtensibleAstDelegate, IExtensibleAstDelegateMetadata>(contractName);

			foreach (var part in parts)
				if (part.Value.ContextType.IsAssignableFrom(requestedContextType))
					yield return ((TDelegate)part.Value, part.Metadata.RequiredTraversal);
		}
	}
}
