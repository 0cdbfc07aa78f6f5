/*
 * Maintains a key index over the positions of an item list that can be appended to, inserted into,
 * removed from and reordered. Each item owns an indirect slot whose entry in indirectToActual is
 * the item's current position. Key lists store slots rather than positions, so shifting items
 * after an insert or removal rewrites one int per slot instead of every key list. actualToIndirect
 * maps a position back to its slot, indirectToKey keeps each slot's keys for later updates, and
 * freed slots are recycled through a free list threaded through indirectToActual. Set exposes one
 * key's slots in position order. SequenceView wraps a Set with row access whose reads, writes,
 * removals and sorting take the owning builder's lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Miberia.Common.Collections;

namespace Zenletia.Common.AST
{
    public abstract class SequenceIndex
    {
        /// <summary>
        /// Keys per indirect slot as last given to AddToIndex, InsertToIndex or UpdateIndex, with
        /// default keys stored as Empty; the entry is removed when the slot is freed.
        /// </summary>
        protected readonly Dictionary<int, ImmutableArray<object>> indirectToKey = new Dictionary<int, ImmutableArray<object>>();
        /// <summary>
        /// Actual position per indirect slot. A free slot instead holds the free-list link: either
        /// int.MinValue or the next free slot encoded as -(slot + 1).
        /// </summary>
        protected readonly List<int> indirectToActual = new List<int>();
        protected SequenceIndex() { }
        /// <summary>
        /// View of one key's slot list, which is kept ordered by current position; it holds the
        /// live list, so the positions it returns reflect later inserts, removals and sorts.
        /// </summary>
        public readonly struct Set
        {
            private readonly List<int> orderedIndices;
            private readonly SequenceIndex owner;
            internal Set(SequenceIndex owner, List<int> orderedIndices)
            {
                this.owner = owner;
                this.orderedIndices = orderedIndices;
            }

            /// <summary>
            /// Each lookup goes from entry index to slot through orderedIndices, then from slot to
            /// current position through indirectToActual.
            /// </summary>
            internal int First => owner.indirectToActual[orderedIndices[0]];
            internal int Last => owner.indirectToActual[orderedIndices[orderedIndices.Count - 1]];
            internal int this[int entryIndex] => owner.indirectToActual[orderedIndices[entryIndex]];
            internal int Count => orderedIndices.Count;
            internal ImmutableArray<object> GetKeys(int index) => owner.indirectToKey[orderedIndices[index]];
        }
    }

    public class SequenceIndex<TItem>: SequenceIndex
    {
        /// <summary>
        /// Computes an item's keys from the item and the caller's context object.
        /// </summary>
        private readonly Func<TItem, object, ImmutableArray<object>> indexer;
        /// <summary>
        /// Orders slot numbers by their current positions and keeps every key's list sorted.
        /// </summary>
        private readonly IComparer<int> comparer;

        // matching keys to indirect indices that point to actual indices
        private readonly Dictionary<object, List<int>> keyToIndirect = new Dictionary<object, List<int>>();
        // matching actual indices to indirect indices to enable fast updates and removes
        private readonly List<int> actualToIndirect = new List<int>();
        // int.MinValue if no indirect slot is free, otherwise -(indirect index + 1) of the next free slot
        private int indirectFreeLst = int.MinValue;

        /// <summary>
        /// The comparer is created before any key is added because AddKeys searches with it; items
        /// are indexed in order so item i gets position i and passes the append check.
        /// </summary>
        internal SequenceIndex(ArrayList<TItem> items, object indexContext, Func<TItem, object, ImmutableArray<object>> indexer)
        {
            this.indexer = indexer;
            comparer = new Comparer(indirectToActual);

            for (int i = 0, cnt = items.Count; i < cnt; ++i)
                AddToIndex(i, indexer(items[i], indexContext));
        }

        /// <summary>
        /// Sorts the whole list, using position i as entry i.
        /// </summary>
        internal void Sort(Comparison<TItem> comparison, ArrayList<TItem> items)
            => Sort(comparison, items, items.Count, i => i);

        /// <summary>
        /// Sorts only the items listed under one key, among the positions they already occupy; all
        /// other items keep their places.
        /// </summary>
        internal void Sort(Comparison<TItem> comparison, ArrayList<TItem> items, Set entry)
            => Sort(comparison, items, entry.Count, i => entry[i]);

        /// <summary>
        /// Items taken from the given positions are sorted together with their original positions
        /// and then written back to the same set of positions in sorted order. For example,
        /// positions 2, 5 and 7 holding c, a and b sort to a, b and c with origins 5, 7 and 2. Then
        /// a goes to position 2 and its slot is rebound to 2, b goes to 5, and c goes to 7.
        /// </summary>
        private void Sort(Comparison<TItem> comparison, ArrayList<TItem> items, int count, Func<int, int> getActualIndex)
        {
            // get array of entries
            var itemsToSort = new TItem[count];
            var actIndicesToSort = new int[count];
            for (int i = 0; i < count; i++)
                itemsToSort[i] = items[actIndicesToSort[i] = getActualIndex(i)];
            // The positions array is sorted alongside the items as the paired array, so it records
            // where each sorted item came from.
            Array.Sort(itemsToSort, actIndicesToSort, new ItemComparer(comparison));

            // sync entries and indices
            var positions = new int[count];
            var movedIndirect = new int[count];
            // Target positions and moved slots are read before anything changes; for a Set they
            // come from the key's list, which is still in ascending position order.
            for (int i = 0; i < count; i++)
            {
                positions[i] = getActualIndex(i);
                movedIndirect[i] = actualToIndirect[actIndicesToSort[i]];
            }
            for (int i = 0; i < count; i++)
            {
                var prevActIdx = positions[i];
                var newActIdx = actIndicesToSort[i];
                // An item that stays in place needs no write.
                if (prevActIdx == newActIdx) continue;
                items[prevActIdx] = itemsToSort[i];
                indirectToActual[movedIndirect[i]] = prevActIdx;
                actualToIndirect[prevActIdx] = movedIndirect[i];
            }

            // reorder entries matching keys
            var sortedKeys = new HashSet<object>();
            // Slot positions changed, so each key of the affected items gets its list re-sorted
            // once; sortedKeys stops a key shared by several items from being sorted again.
            for (int i = 0; i < count; i++)
            {
                foreach (var key in indirectToKey[actualToIndirect[positions[i]]])
                {
                    if (!sortedKeys.Contains(key))
                    {
                        sortedKeys.Add(key);
                        keyToIndirect[key].Sort(comparer);
                    }
                }
            }
        }

        internal void AddToIndex(int actualIndex, TItem item, object indexContext) =>
            AddToIndex(actualIndex, indexer(item, indexContext));

        /// <summary>
        /// Appends only: actualIndex must equal the number of indexed items, otherwise it throws.
        /// </summary>
        internal void AddToIndex(int actualIndex, ImmutableArray<object> keys)
        {
            // Items without keys still get a slot with an empty key list, so positions stay in sync.
            if (keys.IsDefault) keys = ImmutableArray<object>.Empty;
            var indirectIndex = GetIndirectIndex();
            indirectToActual[indirectIndex] = actualIndex;
            if (actualIndex != actualToIndirect.Count)
                throw new InvalidOperationException("Index out of sync");
            actualToIndirect.Add(indirectIndex);
            AddKeys(actualIndex, indirectIndex, keys);
            indirectToKey.Add(indirectIndex, keys);
        }

        internal void InsertToIndex(int actualIndex, TItem item, object indexContext) =>
            InsertToIndex(actualIndex, indexer(item, indexContext));

        /// <summary>
        /// Gives the new item a slot at actualIndex after shifting every later position up by one.
        /// The shift runs while the new slot still holds a negative free-list value, which the
        /// shift skips.
        /// </summary>
        internal void InsertToIndex(int actualIndex, ImmutableArray<object> keys)
        {
            if (keys.IsDefault) keys = ImmutableArray<object>.Empty;
            var indirectEntryIndex = GetIndirectIndex();
            UpdateActualIndices(actualIndex, 1);
            indirectToActual[indirectEntryIndex] = actualIndex;
            actualToIndirect.Insert(actualIndex, indirectEntryIndex);
            // Keys are added after the slot has its position, because the comparer uses that
            // position to place the slot in each key list.
            AddKeys(actualIndex, indirectEntryIndex, keys);
            indirectToKey.Add(indirectEntryIndex, keys);
        }


        private int GetIndirectIndex()
        {
            int indirectIndex;
            // Reuses the most recently freed slot when there is one, otherwise grows the list.
            // Free slots are stored as -(slot + 1), so every link is negative, including slot 0.
            if (indirectFreeLst == int.MinValue)
            {
                indirectIndex = indirectToActual.Count;
                indirectToActual.Add(int.MinValue);
            }
            else
            {
                // For example, a link of -4 yields slot 3, and the value stored there, which is
                // the next link, becomes the new head.
                indirectIndex = -indirectFreeLst - 1;
                indirectFreeLst = indirectToActual[indirectIndex];
            }

            return indirectIndex;
        }

        /// <summary>
        /// Adds value to every stored position at or after actualIndex. Free slots hold negative
        /// links, which are below any position, so they are left untouched. The loop visits every
        /// slot, live or free.
        /// </summary>
        private void UpdateActualIndices(int actualIndex, int value)
        {
            var list = indirectToActual;
            for (int i = 0, cnt = list.Count; i < cnt; ++i)
            {
                var ai = list[i];
                if (ai < actualIndex) continue;
                list[i] = ai + value;
            }
        }

        /// <summary>
        /// Inserts the slot into each key's list at the place its current position dictates,
        /// creating the list when the key is new. A binary-search hit means a slot with the same
        /// position is already listed under that key, such as when keys repeats an entry, and the
        /// method throws.
        /// </summary>
        private void AddKeys(int itemIndex, int indirectIndex, ImmutableArray<object> keys)
        {
            foreach (var key in keys)
            {
                if (keyToIndirect.TryGetValue(key, out var indices))
                {
                    var idx = indices.BinarySearch(indirectIndex, comparer);
                    if (idx >= 0)
                    {
                        indirectToActual.RemoveAt(indirectIndex);
                        throw new InvalidOperationException($"Key {keys} already added for item with index {itemIndex}");
                    }
                    indices.Insert(~idx, indirectIndex);
                }
                else keyToIndirect.Add(key, new List<int> { indirectIndex });
            }
        }


        internal void UpdateIndex(int actualIndex, TItem item, object indexContext) =>
            UpdateIndex(actualIndex, indexer(item, indexContext));

        /// <summary>
        /// Re-keys the item at actualIndex when its new keys differ from the old ones in content or
        /// order; default or empty new keys return without any change. The slot and position stay
        /// the same.
        /// </summary>
        internal void UpdateIndex(int actualIndex, ImmutableArray<object> newKeys)
        {
            if (newKeys.IsDefaultOrEmpty) return;
            var indirectIndex = actualToIndirect[actualIndex];
            var oldKeys = indirectToKey[indirectIndex];
            if (!oldKeys.SequenceEqual(newKeys))
            {
                // Old keys are removed before new ones are added, so a key present in both is
                // taken out and reinserted instead of being reported as a duplicate.
                RemoveKeys(actualIndex, indirectIndex, oldKeys);
                AddKeys(actualIndex, indirectIndex, newKeys);
                indirectToKey[indirectIndex] = newKeys;
            }
        }

        /// <summary>
        /// Frees the item's slot and shifts every later position down by one.
        /// </summary>
        internal void RemoveFromIndex(int actualIndex)
        {
            var indirectIndex = actualToIndirect[actualIndex];
            if (indirectToKey.TryGetValue(indirectIndex, out var keys))
            {
                // Keys are removed first, while positions are still distinct; after the shift, the
                // freed slot would share a position with the item before it, and the binary search
                // could land on the wrong slot.
                RemoveKeys(actualIndex, indirectIndex, keys);
                indirectToKey.Remove(indirectIndex);

                // The shift also lowers this slot's own position, which the free-list link written
                // below overwrites.
                UpdateActualIndices(actualIndex, -1);
                actualToIndirect.RemoveAt(actualIndex);

                // Pushes the slot onto the free list encoded as -(slot + 1).
                indirectToActual[indirectIndex] = indirectFreeLst;
                indirectFreeLst = -indirectIndex - 1;
            }
        }

        /// <summary>
        /// Finds the slot in each key's list by position and removes it; a key whose list becomes
        /// empty is dropped, so ContainsKey and TryGetValue report only keys that still have items.
        /// A slot missing from a list throws.
        /// </summary>
        private void RemoveKeys(int actualIndex, int indirectIndex, ImmutableArray<object> keys)
        {
            foreach (var key in keys)
            {
                var indices = keyToIndirect[key];
                var idx = indices.BinarySearch(indirectIndex, comparer);
                if (idx < 0) throw new InvalidOperationException($"Missing index {actualIndex}");

                indices.RemoveAt(idx);
                if (indices.Count == 0) keyToIndirect.Remove(key);
            }
        }

        /// <summary>
        /// An unknown key throws KeyNotFoundException from the dictionary; TryGetValue is the form
        /// that does not throw.
        /// </summary>
        internal Set this[object key] => new Set(this, keyToIndirect[key]);
        internal bool ContainsKey(object key) => keyToIndirect.ContainsKey(key);
        internal bool TryGetValue(object key, out Set entry)
        {
            if (keyToIndirect.TryGetValue(key, out var indices))
            {
                entry = new Set(this, indices);
                return true;
            }
            entry = default;
            return false;
        }
        
        /// <summary>
        /// Adapts a Comparison delegate to the IComparer overload of Array.Sort.
        /// </summary>
        private class ItemComparer: IComparer<TItem>
        {
            private readonly Comparison<TItem> comparison;
            public ItemComparer(Comparison<TItem> comparison) => this.comparison = comparison;
            public int Compare(TItem x, TItem y) => comparison(x, y);
        }

        /// <summary>
        /// Shares the index's own position list, so every comparison sees current positions.
        /// </summary>
        private class Comparer : IComparer<int>
        {
            private readonly List<int> indirectToActual;
            public Comparer(List<int> indirectToActual) => this.indirectToActual = indirectToActual;
            public int Compare(int indirectIndex1, int indirectIndex2)
                => indirectToActual[indirectIndex1] - indirectToActual[indirectIndex2];
        }
    }

    /// <summary>
    /// Handle over the items listed under one key in a builder; a default instance has no owner,
    /// and IsDefault reports that.
    /// </summary>
    public readonly struct SequenceView<TItem> where TItem : IAst
    {
        internal readonly IInternalSequenceBuilder<TItem> Owner;
        internal readonly SequenceIndex.Set ItemSet;

        internal SequenceView(IInternalSequenceBuilder<TItem> owner, SequenceIndex.Set itemSet)
        {
            Owner = owner;
            ItemSet = itemSet;
        }

        public bool IsDefault => Owner == null;
        public Row First => new Row(Owner, ItemSet, 0);
        /// <summary>
        /// int.MaxValue marks the last row and is resolved each time the row is accessed, so Last
        /// follows whichever entry is last at that moment.
        /// </summary>
        public Row Last => new Row(Owner, ItemSet, int.MaxValue);
        public Row this[int index] => new Row(Owner, ItemSet, index);

        /// <summary>
        /// Each row is fetched under the lock, but action runs after the lock is released, and
        /// Count is checked again at every step, so entries the action adds or removes change how
        /// far the loop runs.
        /// </summary>
        public void ForEach(Action<Row> action)
        {
            var idx = 0;
            var row = default(Row);
            while (GetRow(ref idx, ref row)) action(row);
        }

        /// <summary>
        /// Removes from the last entry down to the first. Set reads the key's live list, so going
        /// backwards keeps entries not yet visited at their indices even if each removal shortens
        /// that list.
        /// </summary>
        public void Remove()
        {
            var lockTaken = false;
            try
            {
                Owner.Lock(ref lockTaken);
                for (var i = ItemSet.Count; --i >= 0;) Owner.RemoveNoLock(ItemSet[i]);
            }
            finally
            {
                if (lockTaken) Owner.Unlock();
            }
        }

        /// <summary>
        /// Yields a row for idx and advances it while idx is below the current entry count.
        /// </summary>
        private bool GetRow(ref int idx, ref Row row)
        {
            var lockTaken = false;
            try
            {
                Owner.Lock(ref lockTaken);
                if (idx < ItemSet.Count)
                {
                    row = new Row(Owner, ItemSet, idx++);
                    return true;
                }
                else return false;
            }
            finally
            {
                if (lockTaken) Owner.Unlock();
            }
        }

        /// <summary>
        /// Copies the item, builder and keys of entry idx into row, then removes that item from the
        /// owner; unlike the public members, it takes no lock.
        /// </summary>
        internal void Get(int idx, ref InternalRow row)
        {
            var actIdx = ItemSet[idx];
            row.Item = Owner.Items[actIdx];
            row.Builder = Owner.Builders[actIdx];
            row.Keys = ItemSet.GetKeys(idx);
            Owner.RemoveNoLock(actIdx);
        }

        /// <summary>
        /// Reorders this entry's items among the positions they already occupy, through
        /// SequenceIndex.Sort under the owner's lock.
        /// </summary>
        public void Sort(Comparison<TItem> comparison)
        {
            var lockTaken = false;
            try
            {
                Owner.Lock(ref lockTaken);
                Owner.Index.Sort(comparison, Owner.Items, ItemSet);
            }
            finally
            {
                if (lockTaken) Owner.Unlock();
            }
        }

        /// <summary>
        /// Stores an entry number rather than a position, and every access resolves it under the
        /// lock, so a row can refer to a different item after the entry list changes.
        /// </summary>
        public readonly struct Row
        {
            private readonly IInternalSequenceBuilder<TItem> owner;
            private readonly SequenceIndex.Set itemSet;
            private readonly int index;
            internal Row(IInternalSequenceBuilder<TItem> owner, SequenceIndex.Set itemSet, int index)
            {
                this.owner = owner;
                this.itemSet = itemSet;
                this.index = index;
            }

            /// <summary>
            /// With three entries, int.MaxValue resolves to index 2.
            /// </summary>
            private int Index => index != int.MaxValue ? index : (itemSet.Count - 1);
            
            public TItem Item
            {
                get
                {
                    var lockTaken = false;
                    try
                    {
                        owner.Lock(ref lockTaken);
                        return owner[itemSet[Index]];
                    }
                    finally
                    {
                        if (lockTaken) owner.Unlock();
                    }
                }
                set
                {
                    var lockTaken = false;
                    try
                    {
                        owner.Lock(ref lockTaken);
                        owner[itemSet[Index]] = value;
                    }
                    finally
                    {
                        if (lockTaken) owner.Unlock();
                    }
                }
            }

            /// <summary>
            /// Returns true only when an item is stored at this row; the builder is returned either
            /// way.
            /// </summary>
            public bool GetItemOrBuilder(out TItem item, out IAstBuilder<TItem> builder)
            {
                var lockTaken = false;
                try
                {
                    owner.Lock(ref lockTaken);
                    var actIdx = itemSet[Index];
                    item = owner.Items[actIdx];
                    builder = owner.Builders[actIdx];
                    return item != null;
                }
                finally
                {
                    if (lockTaken) owner.Unlock();
                }
            }

            public ImmutableArray<object> Keys
            {
                get
                {
                    bool lockTaken = false;
                    try
                    {
                        owner.Lock(ref lockTaken);
                        return itemSet.GetKeys(Index);
                    }
                    finally
                    {
                        if (lockTaken) owner.Unlock();
                    }
                }
            }

            /// <summary>
            /// Resolves the row to its current position and passes the factory and keys on to the
            /// owner.
            /// </summary>
            public TBuilder GetBuilder<T, TBuilder>(IBuilderFactory<T, TBuilder> factory, ImmutableArray<object> keys = default)
                where T : class, TItem where TBuilder : BaseBuilder, IAstBuilder<T>
            {
                var lockTaken = false;
                try
                {
                    owner.Lock(ref lockTaken);
                    return owner.GetBuilder(itemSet[Index], factory, keys);
                }
                finally
                {
                    if (lockTaken) owner.Unlock();
                }
            }

            public IAstBuilder<TItem> GetBuilder()
            {
                var lockTaken = false;
                try
                {
                    owner.Lock(ref lockTaken);
                    return owner.Builders[itemSet[Index]];
                }
                finally
                {
                    if (lockTaken) owner.Unlock();
                }
            }
            
            public void Remove()
            {
                var lockTaken = false;
                try
                {
                    owner.Lock(ref lockTaken);
                    owner.RemoveNoLock(itemSet[Index]);
                }
                finally
                {
                    if (lockTaken) owner.Unlock();
                }
            }

        }

        /// <summary>
        /// Mutable holder that Get fills with one entry's item, builder and keys.
        /// </summary>
        internal struct InternalRow
        {
            public TItem Item;
            public IAstBuilder<TItem> Builder;
            public ImmutableArray<object> Keys;
        }
    }
}
