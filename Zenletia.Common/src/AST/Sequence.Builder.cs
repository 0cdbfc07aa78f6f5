/*
 * Provides mutable builders that collect items, plus a separator list for separated sequences, and
 * turn them into sequences with Build. BuilderBase keeps the item list, an optional source
 * sequence and a modified flag that edits set. Build returns the source sequence when nothing was
 * edited and otherwise creates a new sequence from the lists. The separator builder aligns seps[i]
 * with the separator after items[i], so there is one separator fewer than items, or as many when a
 * closing separator ends the sequence. Build nulls the lists, so each builder yields one sequence.
 */
namespace Zenletia.Common.AST;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;

#pragma warning disable CA1034, CA1063, CA1710, CS0693, S3884

public partial class Sequence
{
    public class Builder<TItem> : BuilderBase<TItem, Sequence<TItem>> where TItem : class, IAst
    {
        /// <summary>
        /// The base constructor sets modified, so Build creates a new sequence even when no item is
        /// ever added.
        /// </summary>
        internal Builder(int capacity) : base(capacity) { }
        /// <summary>
        /// Starts from the sequence's item list with modified false, so Build returns that same
        /// sequence unless some edit runs.
        /// </summary>
        internal Builder(Sequence<TItem> seq) : base(seq, seq.GetItems()) { }

        public override Sequence<TItem> Build()
        {
            var s = modified ? Sequence<TItem>.CreateFromBuilder(items) : seq;
            // Later calls that touch items fail, so the builder is not reused after Build.
            items = null!;
            return s;
        }
    }

    public class Builder<TItem, TSep> : BuilderBase<TItem, Sequence<TItem, TSep>> where TItem : class, IAst where TSep : Atom
    {
        /// <summary>
        /// Separator after each item; stays null until Separators is first read, or when the source
        /// sequence had none.
        /// </summary>
        ArrayList<TSep>? seps;

        /// <summary>
        /// Separator capacity equals the item capacity, enough for a closing separator.
        /// </summary>
        internal Builder(int capacity) : base(capacity)
        {
            if (capacity > 0)
                seps = new(capacity, false);
        }
        internal Builder(Sequence<TItem, TSep> seq) : base(seq, seq.GetItems()) =>
            seps = seq.GetSeparators();

        /// <summary>
        /// Only the setter is overridden; the getter still reports the item capacity.
        /// </summary>
        public override int Capacity
        {
            set
            {
                base.Capacity = value;
                // Without a closing separator, n items need n-1 separators. For example, a value
                // of 5 sizes the separator list to 4.
                if (!HasClosingSeparator)
                    value--;
                if (value > 0)
                    Separators.Capacity = value;
            }
        }

        ArrayList<TSep> Separators => seps ??= [];

        /// <summary>
        /// A null separator makes Add(sep, item) use a factory separator or keep an existing
        /// closing one.
        /// </summary>
        public override void Add(TItem item) => Add(null!, item);

        public void Add(TSep sep, TItem item)
        {
            // The closing separator after the old last item becomes the separator between it and
            // the new item. It is replaced first when sep is given. For example, [a] with closing
            // s plus item b gives [a, b] with s between them and no closing separator.
            if (HasClosingSeparator)
            {
                if (sep != null)
                    this[Count - 1, true] = sep;
                base.Add(item);
            }
            else
            {
                // The first item gets no separator; later items get one in front of them.
                if (Count > 0)
                    Separators.Add(sep ?? SeparatorFactory<TSep>.NewSeparator());
                base.Add(item);
            }
        }

        public override void Add(IEnumerable<TItem> itemsp)
        {
            base.Add(itemsp);
            CompleteSeparators();
        }

        /// <summary>
        /// Pads the separator list to one fewer than the item count after a bulk add, using one
        /// shared factory instance. For example, 5 items and 2 separators give missing 2. When seps
        /// is null, missing is null and the lifted comparison is false, so nothing is added.
        /// </summary>
        private void CompleteSeparators()
        {
            int? missing, count = items.Count;
            var sepCount = seps?.Count;
            var needsSeparators = (missing = sepCount is null ? null : count - sepCount.GetValueOrDefault() - 1) > 0;

            if (needsSeparators)
            {
                var s = SeparatorFactory<TSep>.NewSeparator();
                var seps = Separators;
                for (var i = 0; i < missing.GetValueOrDefault(); i++)
                    seps.Add(s);
            }
        }

        public override void Add(params TItem[] itemsp)
        {
            base.Add(itemsp);
            CompleteSeparators();
        }

        public override void Add(Sequence<TItem> seq)
        {
            base.Add(seq);
            CompleteSeparators();
        }

        /// <summary>
        /// Joins another separated sequence onto this one. A new separator goes between the two
        /// parts only when both are non-empty and this builder has no closing separator, which
        /// would otherwise serve as the join. seq.AddTo is then handed the item list and the
        /// separator list in turn.
        /// </summary>
        public void AddRange(Sequence<TItem, TSep> seq)
        {
            const bool CONDITION = true;
            if (!HasClosingSeparator && items.Count > 0 && seq.Count > 0)
                Separators.Add(SeparatorFactory<TSep>.NewSeparator());
            seq.AddTo(items);
            seq.AddTo(Separators);
            modified |= CONDITION;
        }

        public override Sequence<TItem, TSep> Build()
        {
            // Seps may be null here and is passed through as is.
            var s = modified ? Sequence<TItem, TSep>.CreateFromBuilder(items, seps) : seq;
            items = null!;
            seps = null;
            return s;
        }

        /// <summary>
        /// isAfter selects the separator after the item at index; otherwise it selects the
        /// separator before it, found at index-1. For example, with 3 items and 2 separators,
        /// [2,false] gives seps[1] and [2,true] gives null because no closing separator exists.
        /// </summary>
        public TSep this[int index, bool isAfter]
        {
            get
            {
                index += isAfter ? 0 : -1;
                if (index == -1 || (index == 0 && seps is null) || index == seps!.Count)
                    return null!;
                return seps![index];
            }

            set
            {
                index += isAfter ? 0 : -1;
                var count = seps is null ? 0 : seps.Count;

                // A non-null value at the position right after the last item, with exactly one
                // more item than separators, appends a closing separator. Any other position
                // replaces an existing separator.
                if (value is not null)
                    if (index == count && items.Count - count == 1)
                        Separators.Add(value);
                    else
                        Separators[index] = value;
                else if (seps is not null && index == count - 1 && count == items.Count)
                    seps.RemoveAt(index);
                else if (index != -1)
                    throw new IndexOutOfRangeException(nameof(index));
            }
        }

        internal override void InsertEmptyItems(int index, int count)
        {
            // Captures the pre-insert state so PostInsert can add the right number of separators
            // for the placeholders.
            PreInsert(index, out var hcs, out var count2, out var atEnd);
            base.InsertEmptyItems(index, count);
            PostInsert(index, hcs, count2, atEnd);
        }

        public override void Insert(int index, TItem item) => Insert(index, null!, item);

        public void Insert(int index, TSep sep, TItem item)
        {
            // Read before the insert, because adding an item changes the HasClosingSeparator
            // result.
            var hcs = HasClosingSeparator;
            base.Insert(index, item);
            var seps = Separators;
            // A single item needs no separator.
            if (items.Count > 1)
            {
                sep ??= SeparatorFactory<TSep>.NewSeparator();
                // Inserting at index puts the new separator after the new item. Only an append
                // without a closing separator has index beyond the list. For example, [a, b] with
                // [s1] and an insert at 2 appends, so the separator lands between b and the new
                // item.
                if (hcs || index <= seps.Count)
                    seps.Insert(index, sep);
                else
                    seps.Add(sep);
            }
        }

        public override void Insert(int index, IEnumerable<TItem> moreItems)
        {
            PreInsert(index, out var hcs, out var count, out var atEnd);
            base.Insert(index, moreItems);
            PostInsert(index, hcs, count, atEnd);
        }

        private void PreInsert(int index, out bool hcs, out int count, out bool atEnd)
        {
            hcs = HasClosingSeparator;
            count = items.Count;
            atEnd = index == count;
        }

        /// <summary>
        /// Here count ends up as the number of inserted items, less one when appending without a
        /// closing separator. That many separators are inserted, sharing one instance.
        /// </summary>
        private void PostInsert(int index, bool hcs, int count, bool atEnd)
        {
            var seps = Separators;
            count = items.Count - count;
            if (!hcs && atEnd)
                count--;
            if (count > 0)
            {
                // On an append without a closing separator, index is one past the separator list
                // and is clamped to its end.
                if (index > seps.Count)
                    index = seps.Count;
                seps.InsertEmptyItems(index, count);
                var s = SeparatorFactory<TSep>.NewSeparator();
                while (count-- > 0)
                    seps[index + count] = s;
            }
        }

        /// <summary>
        /// Removing the item at index also removes the separator that follows it. For the last item
        /// without a closing separator there is none, so the separator before it is removed.
        /// </summary>
        public override void RemoveAt(int index)
        {
            // Example: items [a, b, c] with separators [s1, s2]. RemoveAt(1) drops s2, leaving s1
            // between a and c. RemoveAt(2) finds index equal to the separator count and drops s2
            // as well.
            base.RemoveAt(index);
            if (seps is not null && index < seps.Count)
                seps.RemoveAt(index);
            else if (seps is not null && index > 0 && index == seps.Count)
                seps.RemoveAt(index - 1);
        }

        public void RemoveClosingSeparator()
        {
            const bool CONDITION = true;
            if (HasClosingSeparator)
            {
                // The closing separator sits at the last item's index.
                seps!.RemoveAt(items.Count - 1);
                modified |= CONDITION;
            }
        }

        /// <summary>
        /// Goes through RemoveAt, not the base Remove, so the matching separator is removed as
        /// well.
        /// </summary>
        public override bool Remove(TItem item)
        {
            var pos = IndexOf(item);
            if (pos >= 0)
            {
                RemoveAt(pos);
                return true;
            }
            return false;
        }

        #region Builder - override indexer and HasCS
        public override TItem this[int index]
        {
            get => base[index];
            set => base[index] = value;
        }

        /// <summary>
        /// True only when there are items and as many separators as items; an empty builder never
        /// has one.
        /// </summary>
        public bool HasClosingSeparator
        {
            get
            {
                var len = items.Count;
                return len > 0 && seps is not null && seps.Count == len;
            }
        }
        #endregion
    }

    public abstract class BuilderBase<TItem, TSequence> :
        IList<TItem>
        where TItem : class, IAst
    {
        /// <summary>
        /// Default when the builder was created from a capacity; Build then always creates a new
        /// sequence because modified starts true.
        /// </summary>
        readonly protected TSequence seq;
        protected ArrayList<TItem> items;
        /// <summary>
        /// Build uses this flag to choose between returning seq and creating a new sequence.
        /// </summary>
        protected bool modified;

        public abstract TSequence Build();

        /// <summary>
        /// With no source sequence to fall back on, the builder counts as modified from the start.
        /// </summary>
        private protected BuilderBase(int capacity)
        {
            modified = true;
            items = new(capacity, false);
        }

        private protected BuilderBase(TSequence seq, ArrayList<TItem> items)
        {
            this.seq = seq;
            this.items = items;
        }

        /// <summary>
        /// The sequence capacity.
        /// </summary>
        public virtual int Capacity
        {
            get => items.Capacity;
            set => items.Capacity = value;
        }

        /// <summary>
        /// foreach over the builder binds to this method; interface callers go through the explicit
        /// implementations.
        /// </summary>
        public ArrayList<TItem>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<TItem> IEnumerable<TItem>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Items must be non-null; the null check runs before anything is added.
        /// </summary>
        public virtual void Add(TItem item)
        {
            const bool CONDITION = true;
            if (item is null)
                throw new ArgumentNullException(nameof(item));
            items.Add(item);
            modified |= CONDITION;
        }

        /// <summary>
        /// Nulls are detected only after the range is appended. On failure the new items stay in
        /// the list and modified is left unchanged.
        /// </summary>
        public virtual void Add(IEnumerable<TItem> itemsp)
        {
            const bool CONDITION = true;
            var items = this.items;
            var start = items.Count;
            items.AddRange(itemsp);
            CheckNotNull(start);
            modified |= CONDITION;
        }

        /// <summary>
        /// Scans from start to the current end, checking only the newly added items.
        /// </summary>
        void CheckNotNull(int start)
        {
            for (var i = items.Count; start < i; start++)
                if (items[start] is null)
                    throw new InvalidOperationException("null value not allowed in sequences");
        }

        public virtual void Add(params TItem[] itemsp)
        {
            const bool CONDITION = true;
            var start = items.Count;
            items.AddRange(itemsp);
            CheckNotNull(start);
            modified |= CONDITION;
        }

        /// <summary>
        /// A null or empty sequence is ignored and does not mark the builder modified.
        /// </summary>
        public virtual void Add(Sequence<TItem> seq)
        {
            const bool CONDITION = true;
            if (seq is not null && seq.Count > 0)
            {
                seq.AddTo(items);
                modified |= CONDITION;
            }
        }

        public virtual void Clear()
        {
            const bool CONDITION = true;
            items.Clear();
            modified |= CONDITION;
        }

        public bool Contains(TItem item) => items.Contains(item);

        public void CopyTo(TItem[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

        public void CopyTo(int index, TItem[] array, int arrayIndex, int count) => items.CopyTo(index, array, arrayIndex, count);

        /// <summary>
        /// Marks the builder modified only when an item was actually removed.
        /// </summary>
        public virtual bool Remove(TItem item)
        {
            var rmv = items.Remove(item);
            modified |= rmv;
            return rmv;
        }

        public virtual int Count => items.Count;

        public bool IsReadOnly => false;

        public int IndexOf(TItem item) => items.IndexOf(item);

        /// <summary>
        /// Does not set modified by itself.
        /// </summary>
        internal virtual void InsertEmptyItems(int index, int count) => items.InsertEmptyItems(index, count);

        public virtual void Insert(int index, TItem item)
        {
            const bool CONDITION = true;
            if (item is null)
                throw new ArgumentNullException(nameof(item));
            items.Insert(index, item);
            modified |= CONDITION;
        }

        /// <summary>
        /// Unlike the Add overloads, an inserted range is not scanned for null.
        /// </summary>
        public virtual void Insert(int index, IEnumerable<TItem> moreItems)
        {
            const bool CONDITION = true;
            items.InsertRange(index, moreItems);
            modified |= CONDITION;
        }

        public virtual void RemoveAt(int index)
        {
            const bool CONDITION = true;
            items.RemoveAt(index);
            modified |= CONDITION;
        }

        public virtual TItem this[int index]
        {
            get => items[index];
            set
            {
                const bool CONDITION = true;
                items[index] = value;
                modified |= CONDITION;
            }
        }

        [Obsolete("Use Build method instead.")]
        public TSequence ToSeq() => Build();

        /// <summary>
        /// The function returns the item to keep it, a new item to replace it, or null to remove
        /// it. Removal and replacement go through the virtual members, so a separator builder keeps
        /// its separators in step. After a removal the same index is visited again. For example,
        /// with [a, b, c] and null returned for a, b is then called with index 0, not its original
        /// 1.
        /// </summary>
        public BuilderBase<TItem, TSequence> Apply(Func<TItem, int, TItem> func)
        {
            var items = this.items;
            var count = Count;
            for (var i = 0; i < count; ++i)
            {
                var item = items[i];
                var r = func(item, i);
                if (item != r)
                {
                    if (r is null)
                    {
                        RemoveAt(i);
                        i--;
                        count--;
                    }
                    else
                        this[i] = r;
                }
            }
            return this;
        }

        /// <summary>
        /// A null, empty or single-null result removes the item. Otherwise r[0] replaces it and the
        /// rest are inserted right after it and skipped. For example, item 1 mapped to [x, y, z]
        /// inserts y at 2 and z at 3, and the loop resumes at 4 with the old item 2. Null entries
        /// after the first make Insert throw.
        /// </summary>
        public BuilderBase<TItem, TSequence> Apply(Func<TItem, int, TItem[]> func)
        {
            var items = this.items;
            var count = Count;
            for (var i = 0; i < count; ++i)
            {
                var item = items[i];
                var r = func(item, i);
                if (r is null || r.Length == 0 || r.Length == 1 && r[0] is null)
                {
                    RemoveAt(i);
                    i--;
                    count--;
                }
                else
                {
                    this[i] = r[0];
                    var rl = r.Length;
                    for (var k = 1; k < rl; ++k)
                        Insert(k + i, r[k]);
                    count += rl - 1;
                    i += rl - 1;
                }
            }
            return this;
        }

        /// <summary>
        /// Runs the searcher over each top-level item, forwards when the LeftRight flag is set and
        /// otherwise from the last item back. It stops once the visitor reports stopped. Items are
        /// passed by value, so the list and the modified flag are not changed here. An empty
        /// builder creates no visitor.
        /// </summary>
        public BuilderBase<TItem, TSequence> Apply(Searcher searcher, Traversal traversal)
        {
            var items = this.items;
            var count = items.Count;
            if (count > 0)
            {
                var visitor = searcher.CreateVisitor(traversal, new SearchState());
                try
                {
                    if ((traversal & Traversal.LeftRight) != 0)
                    {
                        for (var i = 0; i < count; ++i)
                        {
                            searcher.Execute(items[i], visitor);
                            if (visitor.IsStopped)
                                break;
                        }
                    }
                    else while (--count >= 0)
                        {
                            searcher.Execute(items[count], visitor);
                            if (visitor.IsStopped)
                                break;
                        }
                }
                finally
                {
                    // Runs even when Execute throws, so the visitor is always released.
                    searcher.OnVisitorUnset(visitor);
                }
            }
            return this;
        }

        public BuilderBase<TItem, TSequence> Apply<TState>(Searcher<TState> searcher, Traversal traversal)
            where TState : ISearchState
            => Apply(searcher, traversal, default);

        public BuilderBase<TItem, TSequence> Apply<TState>(Searcher<TState> searcher, Traversal traversal, TState state)
            where TState : ISearchState
        {
            var items = this.items;
            var count = items.Count;
            if (count > 0)
            {
                var visitor = searcher.CreateVisitor(traversal, state ?? searcher.CreateDefaultState());
                try
                {
                    if ((traversal & Traversal.LeftRight) != 0)
                    {
                        for (var i = 0; i < count; ++i)
                        {
                            searcher.Execute(items[i], visitor);
                            if (visitor.IsStopped)
                                break;
                        }
                    }
                    else while (--count >= 0)
                        {
                            searcher.Execute(items[count], visitor);
                            if (visitor.IsStopped)
                                break;
                        }
                }
                finally
                {
                    searcher.OnVisitorUnset(visitor);
                }
            }
            return this;
        }

        /// <summary>
        /// Execute returns true when it changed the item through the ref. A null result removes the
        /// item and anything else replaces it, both through the virtual members. Walking backwards
        /// needs no index fix after a removal, because only later positions shift.
        /// </summary>
        public BuilderBase<TItem, TSequence> Apply<TVisitor, TState>(ReplaceSearcher<TVisitor, TState> replacer, Traversal traversal, TState state)
            where TVisitor : ReplacerVisitor<IAstDelegate<TState>, TState>
            where TState : IReplaceState
        {
            var items = this.items;
            var count = Count;
            if (count > 0)
            {
                var visitor = replacer.CreateVisitor(traversal, state ?? replacer.CreateDefaultState());
                if ((traversal & Traversal.LeftRight) != 0)
                {
                    for (var i = 0; i < count; ++i)
                    {
                        var item = items[i];
                        if (replacer.Execute(ref item, replacer.InitState(item, visitor)))
                            if (item is null)
                            {
                                RemoveAt(i);
                                i--;
                                // Stepping back revisits the same index, which now holds the next
                                // item.
                                count--;
                            }
                            else
                                this[i] = item;
                        if (visitor.IsStopped)
                            break;
                    }
                }
                else while (--count >= 0)
                    {
                        var item = items[count];
                        if (replacer.Execute(ref item, replacer.InitState(item, visitor)))
                            if (item is null)
                                RemoveAt(count);
                            else
                                this[count] = item;
                        if (visitor.IsStopped)
                            break;
                    }
            }
            return this;
        }

        /// <summary>
        /// The predicate sees every item at its original index before anything is removed. Removals
        /// then run from the end, so earlier indexes stay valid. For example, keeping odd indexes
        /// of [a, b, c] removes c and then a.
        /// </summary>
        public BuilderBase<TItem, TSequence> Keep(Func<TItem, int, bool> predicate)
        {
            var items = this.items;
            var count = items.Count;
            var exclude = new bool[count];
            for (var j = 0; j < count; ++j)
                exclude[j] = !predicate(items[j], j);
            for (var j = count - 1; j >= 0; --j)
                if (exclude[j])
                    RemoveAt(j);
            return this;
        }

        /// <summary>
        /// Mirror of Keep: items for which the predicate is true are removed, again after every
        /// item has been tested.
        /// </summary>
        public BuilderBase<TItem, TSequence> Remove(Func<TItem, int, bool> predicate)
        {
            var items = this.items;
            var count = items.Count;
            var exclude = new bool[count];
            for (var j = 0; j < count; ++j)
                exclude[j] = predicate(items[j], j);
            for (var j = count - 1; j >= 0; j--)
                if (exclude[j])
                    RemoveAt(j);
            return this;
        }

        /// <summary>
        /// The conversion calls Build, so it consumes the builder just as Build does.
        /// </summary>
        public static implicit operator TSequence(BuilderBase<TItem, TSequence> seq) => seq.Build();
    }
}
#pragma warning restore CA1034, CA1063, CA1710, CS0693
