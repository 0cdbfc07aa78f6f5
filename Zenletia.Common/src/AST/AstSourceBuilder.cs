using Zenletia.Common;
using Zenletia.Common.Store;
using Zenletia.Common.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
namespace Zenletia.Common.AST
{
	/// <summary>
	/// Provides a mechanism for building a new <see cref="AstSource"/>
	/// before the source is made permanent.
	/// </summary>
	public abstract class AstSourceBuilder : RepositoryItemBuilder, IDecorable, IDecorated, IContextSource
	{
		protected readonly Encoding encoding;
		readonly ConditionalWeakTable<ICompound, Dictionary<long, object>> oldDecorations;
		protected ConditionalWeakTable<ICompound, Dictionary<long, object>> decorations;
		List<CompoundRef> pendingRefs;
		protected CompoundIndex compoundIndex;
		Compound root;

		/// <inheritdoc />
		protected abstract AstSource CreateSource();

		/// <summary>
		/// Initializes a new builder instance given its name and the encoding.
		/// </summary>
		/// <param name="name">Represents the identifier of the AST build.</param>
		/// <param name="encoding">Represents the <see cref="System.Text.Encoding"/>
		/// of the AST build.</param>
		protected AstSourceBuilder(string name, Encoding encoding) :
			base(name)
		{
			this.encoding = encoding;
		}

		/// <summary>
		/// Initializes a new builder instance given its origin.
		/// </summary>
		/// <param name="origin">Represents the <see cref="AstSource"/> used as reference when building the AST.</param>
		protected AstSourceBuilder(AstSource origin) :
			base(origin)
		{
			encoding = origin.Encoding;
			oldDecorations = origin.decorations;
			IndentString = origin.IndentString;
			root = origin.Root;

			if (root != null) CompoundCopyTracker.Register(root, CopyHandler);
		}

		/// <inheritdoc />
		protected virtual void CopyHandler(ICompound root, ICompound oldNode, ICompound newNode, bool isClone)
		{
			CheckState();

			Dictionary<long, object>? decorationMap;
			// A node that is already decorated in this build shares the same map instance with its
			// copy. A node decorated only in the origin gets a fresh copy in the new table
			// instead.
			if (decorations is not null && decorations.TryGetValue(oldNode, out decorationMap))
				decorations.Add(newNode, decorationMap);
			else if (oldDecorations is not null && oldDecorations.TryGetValue(oldNode, out decorationMap))
				AddDecoration(newNode, decorationMap);
		}

		/// <summary>
		/// Returns the AST instance used as reference when building this instance, if any.
		/// </summary>
		public new AstSource? Origin
		{
			get { return (AstSource?)origin; }
		}

		/// <summary>
		/// Returns the <see cref="System.Text.Encoding"/> of
		/// the AST built by this object.
		/// </summary>
		/// <returns>Returns the <see cref="System.Text.Encoding"/> used for encoding the build.</returns>
		public Encoding Encoding
		{
			get { return encoding; }
		}

		/// <summary>
		/// Returns or modifies the string used for indenting the nodes that will come from it.
		/// </summary>
		public string IndentString { get; set; }

		/// <summary>
		/// Gets or sets the root compound object.
		/// </summary>
		/// <value>Returns the root <see cref="Compound"/> object of the AST.</value>
		public Compound? Root
		{
			get { return root; }
			set
			{
				CheckState();

				if (value is null)
					throw new ArgumentNullException(nameof(value));

				var oldRoot = root;

				if (oldRoot != value)
				{
					// A replacement root is first checked against the origin, if there is one.
					Origin?.ValidateRoot(value);

					// The copy handler follows the root, so clones of nodes in the new tree
					// inherit their decorations.
					CompoundCopyTracker.Unregister(oldRoot, CopyHandler);
					root = value;
					CompoundCopyTracker.Register(value, CopyHandler);

					// The index was built from the old root, so it is dropped here and rebuilt on
					// next use.
					compoundIndex = null;
				}
			}
		}

		/// <summary>
		/// Provides access to the index associated with this build instance.
		/// </summary>
		internal CompoundIndex Index
		{
			get { return compoundIndex; }
		}

		internal ConditionalWeakTable<ICompound, Dictionary<long, object>>? Decorations
		{
			get { return decorations; }
		}

		/// <summary>
		/// Computes a summary of the nodes contained in this AST object.
		/// </summary>
		/// <returns>Returns the summarized information in a <see cref="Summary"/> structure.</returns>
		public Summary ComputeSummary<T>(T categorizer) where T : INodeCategorizer
		{
			// Without an origin, the summary uses the default locator token.
			return new Summarizer<T>(categorizer, Origin?.GetLocatorToken() ?? default).ComputeSummary(Root);
		}

		/// <inheritdoc />
		Compound? IContextSource.Root
		{
			// Through IContextSource, the root is the origin's root, not the root being built
			// here. It is null when there is no origin.
			get { return Origin?.Root; }
		}

		/// <summary>
		/// Finishes the build instance and returns the built AST.
		/// </summary>
		/// <returns>Returns the new <see cref="AstSource"/> object.</returns>
		public AstSource ToSource()
		{
			return (AstSource)Build();
		}

		CompoundIndex GetCompoundIndex()
		{
			if (compoundIndex == null)
				compoundIndex = new CompoundIndex(Root);

			return compoundIndex;
		}

		/// <inheritdoc />
		protected override bool IsModified()
		{
			// The build counts as modified once any decoration was written or the root differs
			// from the origin's root.
			return decorations != null || Root != (origin == null ? null : Origin.Root);
		}

		/// <inheritdoc />
		protected override RepositoryItem CreateNewItem()
		{
			// The handler is removed so that later copies of the tree no longer touch this
			// builder.
			CompoundCopyTracker.Unregister(Root, CopyHandler);

			if (decorations != null)
			{
				if (oldDecorations != null)
				{
					// Before the new source is created, nodes reachable from the current root that
					// carry only old decorations are copied into the new table. The built source
					// then holds their values too.
					compoundIndex = GetCompoundIndex();

					foreach (var comp in compoundIndex.nodes)
					{
						Dictionary<long, object>? decorationMap;
						if (oldDecorations.TryGetValue(comp, out decorationMap) &&
							!decorations.TryGetValue(comp, out _))
							decorations.Add(comp, decorationMap);
					}
				}
			}
			else
				decorations = oldDecorations;

			var artifact = CreateSource();

			// Pending references are finished only after the source exists, and in the order they
			// were registered.
			FinishPendingRef();

			return artifact;
		}

		internal void ClearDecoration(long decorationKey)
		{
			CheckState();

			var index = GetCompoundIndex();

			foreach (var comp in index.nodes)
			{
				Dictionary<long, object>? decorationMap;

				if (decorations is not null &&
					decorations.TryGetValue(comp, out decorationMap))
					decorationMap.Remove(decorationKey);
				else if (oldDecorations is not null &&
					oldDecorations.TryGetValue(comp, out decorationMap) &&
					decorationMap.ContainsKey(decorationKey))
				{
					// Old maps are never edited in place. The entry is copied into a new map
					// first, and the key is removed from that copy.
					lock (decorationMap = AddDecoration(comp, decorationMap))
						decorationMap.Remove(decorationKey);
				}
			}
		}

		Dictionary<long, object>? AddDecoration(ICompound comp, Dictionary<long, object>? initValues)
		{
			if (decorations == null)
				Interlocked.CompareExchange(ref decorations, new ConditionalWeakTable<ICompound, Dictionary<long, object>>(), null);

			int capacity = initValues == null ? 0 : initValues.Count;

			// GetValue creates the map at most once per node. The capacity is sized to the number
			// of values about to be copied in.
			var decMap = decorations.GetValue(comp, key => new Dictionary<long, object>(capacity));

			if (initValues != null)
			{
				lock (decMap)
				{
					foreach (var pair in initValues)
						decMap.Add(pair.Key, pair.Value);
				}
			}

			return decMap;
		}

		internal bool TryGetDecorationValue(ICompound node, long decorationKey, out object value)
		{
			CheckState();

			// The value stays null whenever false is returned.
			value = null!;
			Dictionary<long, object>? decorationMap;
			if (decorations != null && decorations.TryGetValue(node, out decorationMap))
			{
				lock (decorationMap)
					return decorationMap.TryGetValue(decorationKey, out value);
			}
			else if (oldDecorations != null && oldDecorations.TryGetValue(node, out decorationMap))
				return decorationMap.TryGetValue(decorationKey, out value);
			else
				return false;
		}

		internal void SaveDecorationValue(ICompound node, long decorationKey, object value)
		{
			CheckState();

			Dictionary<long, object>? decorationMap;
			// The first write to a node copies its old decorations, if any, so earlier values are
			// kept.
			if (decorations == null || !decorations.TryGetValue(node, out decorationMap))
				decorationMap = AddDecoration(node, oldDecorations != null && oldDecorations.TryGetValue(node, out decorationMap) ? decorationMap : null);

			lock (decorationMap)
				decorationMap[decorationKey] = value;
		}

		/// <inheritdoc/>
		Decoration<T> IDecorated.GetDecoration<T>(long decorationKey)
		{
			return GetDecoration<T>(decorationKey);
		}

		/// <summary>
		/// Provides access to the decoration identified by the given key.
		/// </summary>
		/// <typeparam name="T">Represents the type of the decoration.</typeparam>
		/// <param name="decorationKey">Represents the key of the decoration.</param>
		public WritableDecoration<T> GetDecoration<T>(long decorationKey)
		{
			return new WritableDecoration<T>(this, decorationKey);
		}

		/// <summary>
		/// Copies the decorations associated with a source node to a target node.
		/// </summary>
		/// <param name="target">The node that will get the decoration values.</param>
		/// <param name="source">The node from which the decoration values will be copied from.</param>
		/// <param name="overwrite">If <c>true</c>, overwrites the existing values on <paramref name="target"/>
		/// with the values from the <paramref name="source"/>, if any.
		/// Otherwise, it copies only decoration values not previously set for <paramref name="target"/> node.</param>
		/// <remarks>
		/// <para>This method is a specialized case of merging the decorations on two
		/// nodes, where the values of the first node can potentially be overwritten
		/// by the values from the second node, if any.</para>
		/// <para>This operation is especially useful when we move decorated nodes
		/// to a different position within the tree of nodes.</para>
		/// </remarks>
		public void CopyDecorations(ICompound target, ICompound source, bool overwrite = true)
		{
			if (target is null)
				throw new ArgumentNullException(nameof(target));
			if (source is null)
				throw new ArgumentNullException(nameof(source));
			// Copying a node onto itself changes nothing. Returning early here also avoids locking
			// the same map twice.
			if (target == source)
				return;

			CheckState();

			Dictionary<long, object?>? sourceMap = null, targetMap = null;
			var useNewMap = false;

			if (decorations != null)
			{
				useNewMap = decorations.TryGetValue(source, out sourceMap);
				decorations.TryGetValue(target, out targetMap);
			}

			if(oldDecorations != null)
			{
				// A target that has decorations only in the old table is first copied into the new
				// table. That way the merge below writes to this builder's own map and leaves the
				// origin's map unchanged.
				if ((sourceMap != null || oldDecorations.TryGetValue(source, out sourceMap)) &&
					targetMap == null)
				{
					if (oldDecorations.TryGetValue(target, out targetMap))
						targetMap = AddDecoration(target, targetMap);
				}
			}

			if (sourceMap != null)
			{
				if (targetMap == null)
					AddDecoration(target, sourceMap);
				else
				{
					try
					{
						// When both maps live in the new table, they are locked in an order set by
						// their hash codes, so two opposite copies run at once cannot deadlock.
						// When the source map comes only from the old table, only the target is
						// locked, because this builder never writes to the old maps.
						if (!useNewMap)
							Monitor.Enter(targetMap);
						else if (sourceMap.GetHashCode() > targetMap.GetHashCode())
						{
							Monitor.Enter(sourceMap);
							Monitor.Enter(targetMap);
						}
						else
						{
							Monitor.Enter(targetMap);
							Monitor.Enter(sourceMap);
						}

						foreach (var entry in sourceMap)
							if (overwrite || !targetMap.ContainsKey(entry.Key))
								targetMap[entry.Key] = entry.Value;
					}
					finally
					{
						// The locks are released in the reverse order of the enter branch above.
						// That branch is chosen by the same test, so each Exit pairs with an
						// Enter.
						if (!useNewMap)
							Monitor.Exit(targetMap);
						else if (sourceMap.GetHashCode() > targetMap.GetHashCode())
						{
							Monitor.Exit(targetMap);
							Monitor.Exit(sourceMap);
						}
						else
						{
							Monitor.Exit(sourceMap);
							Monitor.Exit(targetMap);
						}
					}
				}
			}
		}

		internal void RegisterPendingRef(CompoundRef cref)
		{
			// The list is created only once a reference is registered. With none registered,
			// finishing does nothing.
			pendingRefs ??= new List<CompoundRef>();
			pendingRefs.Add(cref);
		}

		void FinishPendingRef()
		{
			if (pendingRefs is not null)
			{
				foreach (var item in pendingRefs)
					item.Finish();
			}
		}
	}
}
