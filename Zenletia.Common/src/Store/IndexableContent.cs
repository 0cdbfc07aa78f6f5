using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using static Zenletia.Common.Store.ConsumerContainer;

namespace Zenletia.Common.Store
{
    /// <summary>
    /// Content of a repository, composed of items with proxies and keys for indexed, amenable access.
    /// </summary>
    /// <typeparam name="TEntry">Type of objects stored</typeparam>
    /// <typeparam name="TProxy">Type of proxies for stored objects</typeparam>
    public abstract partial class IndexableContent<TEntry, TProxy> : Content
        where TEntry : IIndexableEntry
        where TProxy : IRefProxy, IEntryProxy<TEntry>
    {
        /// <summary>
        /// Index to access and check items by name.
        /// </summary>
        private Dictionary<ItemKey.Token, uint> index;
        /// <summary>
        /// Returns the stored entry by reference, so callers can change it in place without copying
        /// it.
        /// </summary>
        public abstract ref TEntry this[uint idx] { get; }
        protected abstract ref TEntry GetEntry(uint idx, out TProxy proxy);
        protected abstract TProxy GetProxy(uint idx);
        public abstract Builder ToBuilder();

        protected abstract int Count { get; }
        public abstract IItemSourceStore SourceStore { get; }

        protected abstract ItemKey.Token GetKey(uint idx);
        protected abstract Array CloneData(int increase);

        protected IndexableContent() { }

        protected IndexableContent(Dictionary<ItemKey.Token, uint> index, Repository repo)
            : base(repo) => this.index = index;

        /// <summary>
        /// Try to get the entry for the item with the given name.
        /// </summary>
        public ref TEntry TryGetEntry(string name, out bool found)
            => ref TryGetEntry(new ItemKey.Token(name, null, ItemKeyFlags.Abstract), out found);

        public ref TEntry TryGetEntry(ItemKey.Token key, out bool found)
        {
            if (found = GetIndex().TryGetValue(key, out uint idx))
                return ref this[idx];
            return ref System.Runtime.CompilerServices.Unsafe.NullRef<TEntry>();
        }

        /// <summary>
        /// Try to get the proxy for the item with the given name.
        /// </summary>
        /// <param name="key">Key of the item to get.</param>
        /// <param name="proxy">Returned proxy.</param>
        /// <returns><see langword="true"/>, if item found, <see langword="false"/> otherwise.</returns>
        /// <remarks>
        /// This method does not require any lock as it is atomic. Even if you add a new item to the store, that would change item index. Because the index is copied when modified and this method only use the current root index.
        /// </remarks>
        public bool TryGetProxy(ItemKey.Token key, [MaybeNullWhen(false), UnscopedRef] out TProxy proxy)
        {
            // The index can be built lazily or grown here before the lookup, so the first call
            // after items were added costs a full scan.
            if (GetIndex().TryGetValue(key, out uint idx))
            {
                proxy = GetProxy(idx);
                return true;
            }
            proxy = default;
            return false;
        }

        public bool TryGetProxy(string name, out TProxy proxy)
            => TryGetProxy(new ItemKey.Token(name, null, ItemKeyFlags.Abstract), out proxy);

        /// <summary>
        /// Returns the index of the store, creating it when missing or completing it when items were added.
        /// </summary>
        private Dictionary<ItemKey.Token, uint> GetIndex()
        {
            // Concurrent first callers may each build a dictionary; CompareExchange keeps one, and
            // the losers' work is thrown away.
            if (index == null)
                Interlocked.CompareExchange(ref index, FillIndex(new Dictionary<ItemKey.Token, uint>(ItemKey.Token.Comparer.Instance)), null);
            else if (index.Count < Count)
            {
                Dictionary<ItemKey.Token, uint> current = index;
                Interlocked.CompareExchange(ref index, FillIndex(new Dictionary<ItemKey.Token, uint>(current, ItemKey.Token.Comparer.Instance)), current);
            }
            // Reads the field again, so a caller that lost the CompareExchange race still gets the
            // published dictionary.
            return index;
        }

        private Dictionary<ItemKey.Token, uint> FillIndex(Dictionary<ItemKey.Token, uint> index)
        {
            int count = Count;
            for (uint i = 0; i < count; i++)
            {
                ItemKey.Token key = GetKey(i);
                // TryAdd keeps the first index for a repeated key, so lower positions win on
                // duplicates and refilling is idempotent.
                index.TryAdd(key, i);
                // When the key has an alternate form, the same position is registered under it as
                // well.
                if(key.SetAlternateKey())
                    index.TryAdd(key, i);
            }
            return index;
        }

        protected static Dictionary<TKey, uint> CreateIndex<TKey, TContent>(int count, TContent content,
                                IEqualityComparer<TKey> comparer, Func<TContent, uint, TKey> keySelector)
        {
            Dictionary<TKey, uint> index = new Dictionary<TKey, uint>(count, comparer);
            // Duplicate keys keep their first position; later ones are silently dropped.
            for(int i = 0; i < count; i++)
                index.TryAdd(keySelector(content, (uint)i), (uint)i);
            return index;
        }

        /// <summary>
        /// Creates a builder to modify stored content.
        /// </summary>
        /// <remarks>
        /// The builder is not thread safe allowing modifications at the risk of direct memory coruption.
        /// </remarks>
        public struct Builder
        {
            // Origin store to create internal array values from.
            private IndexableContent<TEntry, TProxy> origin;
            /// <summary>Index of item keys in this builder state.</summary>
            private Dictionary<ItemKey.Token, uint> index;
            /// <summary>Item entries to manage in this builder state.</summary>
            private TEntry[] data;
            /// <summary>Number of items in this builder state.</summary>
            private int count;
            /// <summary>If existing, a 1:1 mapping between the indexes of this builder and the origin set to true when an item will be deleted.</summary>
            private BitArray deleted;

            /// <summary>
            /// Constructor of a builder given the origin store or null to start from scratch.
            /// </summary>
            public Builder(IndexableContent<TEntry, TProxy> origin)
            {
                // Nothing is copied until the first Add or Remove; count -1 marks this
                // not-yet-cloned state.
                index = default;
                data = default;
                deleted = default;
                this.origin = origin;
                this.count = -1;
            }

            /// <summary>
            /// Adds a new item to the current state.
            /// </summary>
            public ref TEntry Add(ItemKey.Token key)
            {
                // Copies the origin's index and data on first change, so the origin store is never
                // touched by the builder.
                CloneContent();

                if (index.ContainsKey(key))
                    throw new InvalidOperationException($"Key {key} already exists.");

                // Grows by only two slots each time it fills, so many adds cost repeated copies.
                if (data == null)
                    Array.Resize(ref data, 2);
                else if (count == data.Length)
                    Array.Resize(ref data, count + 2);
                // The new position equals count, so a freshly built store keeps keys and positions
                // lined up.
                index.Add(key, (uint)count);
                return ref data[count++];
            }

            /// <summary>
            /// Removes an item from the current state.
            /// </summary>
            public bool Remove(int idx)
            {
                CloneContent();

                // Negative indexes are not checked here; the data access below will throw for
                // them.
                if (idx < count)
                {
                    ref TEntry value = ref data[idx];
                    // The entry stays in data and is only flagged; it is dropped later in Build.
                    index.Remove(value.GetKey<TEntry, TProxy>(origin));

                    // Allocate deleted flags on demand.
                    (deleted ??= new BitArray(count))[idx] = true;
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// Removes an item from the current state.
            /// </summary>
            public bool Remove(ItemKey.Token key)
            {
                CloneContent();

                if (index != null && index.Remove(key, out uint idx))
                {
                    // Assignment returns true, which becomes the method's return value.
                    return (deleted ??= new BitArray(count))[(int)idx] = true;
                }
                else
                    return false;
            }

            public TContent Build<TContent>(Func<Content, TEntry[], Dictionary<ItemKey.Token, uint>, TContent> builder)
            {
                // Throws on an empty result, and on a never-changed builder because count would be
                // -1.
                if (count == 0)
                    throw new NotImplementedException();
                if (deleted != null)
                {
                    deleted.Length = count;
                    uint[] moved = new uint[count];
                    uint kept = 0;
                    for (int i = 0; i < count; i++)
                    {
                        moved[i] = kept;
                        if (!deleted[i])
                            kept++;
                    }
                    foreach (ItemKey.Token key in new List<ItemKey.Token>(index.Keys))
                        index[key] = moved[index[key]];
                    // Backward iteration so removals do not shift the entries still to be checked.
                    for (int i = count - 1; i >= 0; i--)
                    {
                        if (deleted[i])
                        {
                            // Entries after a removed one slide down; the index already holds
                            // their new positions.
                            Array.Copy(data, i + 1, data, i, count - i - 1);
                            count--;
                        }
                    }
                }
                // Trims the spare capacity so the array length matches the item count given to the
                // builder callback.
                Array.Resize(ref data, count);
                return builder(origin, data, index);
            }

            private void CloneContent()
            {
                if (count == -1)
                {
                    if (origin != null)
                    {
                        // Clone data from origin
                        index = origin.GetIndex(); // May have more items than listed by Count. Use Existing comparison to verify.
                        // The origin index may have grown past Count while another thread filled
                        // it, so it is only copied when the sizes match; otherwise a fresh index
                        // is built from the first Count entries.
                        index = index.Count == origin.Count ? new Dictionary<ItemKey.Token, uint>(index, ItemKey.Token.Comparer.Instance) : origin.FillIndex(new Dictionary<ItemKey.Token, uint>(ItemKey.Token.Comparer.Instance));

                        // Two spare slots are requested up front so the first Add needs no resize.
                        data = (TEntry[])origin.CloneData(2); // Optimization: Copy extra position needed!
                        count = origin.Count;
                    }
                    else
                    {
                        index = new Dictionary<ItemKey.Token, uint>(ItemKey.Token.Comparer.Instance);
                        count = 0;
                    }
                }
            }
        }
    }
}
