/*
 * Collects the entries of an AST sequence, where each slot holds either a finished item or a
 * nested builder whose result is filled in at build time. The parallel lists items and builders
 * are kept index-aligned by the add, insert, set, remove and range paths, and an optional key
 * index is updated with the same position after each change. Public members wrap private NoLock
 * helpers and virtual Impl hooks in an optional monitor lock; derived builders extend the hooks.
 * Comments arriving while the list is empty wait in seqComments and move to the first entry added.
 * Building resolves nested builders from back to front, drops empty slots, then calls the derived
 * BuildSequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using Zenletia.Matchine.Runtime;
using Miberia.Common.Collections;

namespace Zenletia.Common.AST;

/// <summary>
/// Holds items in parallel with optional nested builders; slot i is either a built item or a
/// builder whose result replaces it at build time. All public members take the optional lock.
/// </summary>
public abstract class SequenceBuilderBase<TItem, TSequence>: BaseBuilder<TSequence>, IInternalSequenceBuilder<TItem>, ISequenceBuilder<TItem>
    where TItem : class, IAst 
{
    /// <summary>
    /// Built items by position; a slot is null while a builder in the same position stands in for
    /// it.
    /// </summary>
    protected readonly ArrayList<TItem> items;
    /// <summary>
    /// Nested builders by position, null where the slot holds a plain item; its Count must always
    /// equal that of items.
    /// </summary>
    private protected readonly ArrayList<IAstBuilder<TItem>> builders;
    /// <summary>
    /// Monitor object that stays null until UseLock, which leaves Lock and Unlock as no-ops when no
    /// lock is set.
    /// </summary>
    private object? lck;
    /// <summary>
    /// Optional key index, set once by CreateIndex and kept in step with item positions by every
    /// mutating member.
    /// </summary>
    private SequenceIndex<TItem>? index;
    /// <summary>
    /// Comments received while the sequence had no entries; they are handed to the first entry
    /// added or inserted at the end.
    /// </summary>
    protected List<IComment>? seqComments;
    
    /// <summary>
    /// Turns the resolved items into the final sequence; it runs after BuildItems, so no slot is
    /// null by then.
    /// </summary>
    private protected abstract TSequence BuildSequence();

    /// <summary>
    /// When items is given, the builder reuses that list and adds to it instead of starting empty.
    /// </summary>
    protected SequenceBuilderBase(TSequence origin, ArrayList<TItem>? items)
        : base(origin)
    {
        this.items = items ?? new ArrayList<TItem>();
        // Builders start as all nulls, one per existing item, so both lists stay index-aligned.
        builders = new(this.items.Capacity, false) { Count = this.items.Count };
    }

    public MemberKind Kind => MemberKind.Sequence;
    
    /// <summary>
    /// Takes ownership of the caller's comments: on return the reference is null or the list is
    /// empty, so the caller cannot attach them twice.
    /// </summary>
    internal override void AddComments(ref List<IComment>? comments, bool atEnd)
    {
        var lockTaken = false;
        Lock(ref lockTaken);
        try
        {
            // Comments attach to the last entry; on an empty list they are kept until the first
            // item is added.
            var idx = builders.Count - 1;
            // builders.Count minus one is the last slot because both lists have the same length.
            if (idx >= 0)
                SetComments(idx, ref comments, atEnd);
            else
            {
                // The first pending batch is adopted as the stored list itself; later batches are
                // copied into it and the caller's list is cleared.
                if (seqComments is null)
                {
                    seqComments = comments;
                    comments= null;
                }
                else
                {
                    seqComments.AddRange(comments);
                    comments.Clear();
                }
            }
        }
        finally
        {
            SetModified();
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Tries the slot's item first and falls back to its nested builder, so comments land on
    /// whatever will produce that slot.
    /// </summary>
    private void SetComments(int idx, ref List<IComment>? comments, bool atEnd)
    {
        AppendCommentsToItem(ref comments, idx, atEnd);
        // Comments not taken by the item, for example when only a builder fills the slot, go to
        // that nested builder.
        if (comments is not null and { Count: >0 })
        {
            var builder = builders[idx];
            if (builder is not null)
                builder.AddComments(ref comments, atEnd);
        }
    }

    /// <summary>
    /// The item's AppendComments result is stored back in the slot; atEnd picks end-of-line
    /// placement, otherwise begin-of-line. An empty slot leaves comments untouched so the caller
    /// can pass them on.
    /// </summary>
    protected virtual void AppendCommentsToItem(
        ref List<IComment>? comments, int idx, bool atEnd)
    {
        TItem? item = items[idx];
        if (item is not null)
        {
            items[idx] = (TItem)item.AppendComments(comments, atEnd ? CommentPos.EndOfLine : CommentPos.BeginOfLine, CopyTrackerToken);
            comments = null;
        }
    }

    /// <summary>
    /// Only the first index is kept; later calls build an index that is discarded.
    /// </summary>
    public void CreateIndex(object context, Func<TItem, object, ImmutableArray<object>> indexer)
        => Interlocked.CompareExchange(ref index, new(items, context, indexer), null);
    
    public SequenceIndex<TItem>? Index => index;

    public void UseLock()
    {
        // Once set the lock object is never cleared, so Lock and Unlock always see the same
        // object.
        if (lck is null)
            Interlocked.CompareExchange(ref lck, new byte[0], null);
    }

    /// <summary>
    /// Counts slots, including those still filled only by a builder.
    /// </summary>
    public virtual int Count => items.Count;

    /// <summary>
    /// Adds a plain item with no builder; the context is passed to the index so it can compute keys
    /// for the item.
    /// </summary>
    public void Add(TItem item, object? context = null)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            AddNoLock(item, null, context);
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// The index is told the new last position, items.Count minus one, only when a real item was
    /// added.
    /// </summary>
    private void AddNoLock(TItem item, IAstBuilder<TItem>? builder, object? context)
    {
        AddImpl(item, builder);
        SetModified();
        if (item is not null)
            index?.AddToIndex(items.Count - 1, item, context);
    }

    /// <summary>
    /// Uses the Monitor.Enter overload with a lockTaken flag, so callers release the lock only if
    /// it was actually acquired.
    /// </summary>
    public void Lock(ref bool lockTaken)
    {
        var lck = this.lck;
        if (lck is not null)
            Monitor.Enter(lck, ref lockTaken);
        else
            lockTaken = false;
    }

    /// <summary>
    /// Callers guard this with lockTaken, because without a lock object there is nothing to exit.
    /// </summary>
    public void Unlock()
    {
        var lck = this.lck;
        if (lck is not null)
            Monitor.Exit(lck);
    }

    /// <summary>
    /// Both lists grow by one together; with pending seqComments, the new slot receives them as
    /// begin-of-line comments.
    /// </summary>
    protected virtual void AddImpl(TItem item, IAstBuilder<TItem>? builder)
    {
        items.Add(item);
        builders.Add(builder);
        // Comments gathered while the list was empty move onto the first added item.
        if (seqComments is not null and { Count: >0 })
            SetComments(items.Count -1, ref seqComments, false);
    }

    /// <summary>
    /// Returns the same builder so the caller can keep filling it after it has been placed in the
    /// sequence.
    /// </summary>
    public TBuilder AddWithBuilder<TBuilder>(TBuilder builder, ImmutableArray<object> keys = default) 
        where TBuilder : BaseBuilder, IAstBuilder<TItem>
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            AddWithBuilderNoLock(builder, keys);
            return builder;
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// The builder's Owner is set before it enters the list, and the index gets explicit keys
    /// because no item exists yet to compute them from.
    /// </summary>
    private void AddWithBuilderNoLock<TBuilder>(TBuilder builder, ImmutableArray<object> keys)
        where TBuilder : BaseBuilder, IAstBuilder<TItem>
    {
        var position = items.Count;
        builder.Owner = this;
        // The item slot stays null until BuildItems fills it from the builder.
        AddImpl(default, builder);
        SetModified();
        index?.AddToIndex(position, keys);
    }

    /// <summary>
    /// Creates a builder from the factory, seeded with node when given, and adds it as a builder
    /// slot through the locked path.
    /// </summary>
    public TBuilder AddWithFactory<T, TBuilder>(IBuilderFactory<T, TBuilder> factory, T? node = null, ImmutableArray<object> keys = default)
        where T : class, TItem where TBuilder : BaseBuilder, IAstBuilder<T> 
            => AddWithBuilder(factory.CreateBuilder(node), keys);

    /// <summary>
    /// Appends every entry of the view; Insert takes the same lock again, which Monitor allows on
    /// the owning thread.
    /// </summary>
    public void Add<TItem2>(SequenceView<TItem2> view)
        where TItem2 : class, IAst, TItem
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            Insert(items.Count, view);
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    public void Insert(int itemIndex, TItem item, object? indexContext = null)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            InsertNoLock(itemIndex, item, indexContext);
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// The index is shifted after the lists so it sees the new position of the item.
    /// </summary>
    private void InsertNoLock(int itemIndex, TItem item, object? indexContext)
    {
        InsertImpl(itemIndex, item);
        SetModified();
        index?.InsertToIndex(itemIndex, item, indexContext);
    }

    /// <summary>
    /// Pending seqComments move to the new item only when it is appended at the end.
    /// </summary>
    protected virtual void InsertImpl(int itemIndex, TItem item)
    {
        var appending = itemIndex == items.Count;
        items.Insert(itemIndex, item);
        builders.Insert(itemIndex, null);
        if (appending && seqComments is not null and { Count: > 0 })
            SetComments(items.Count - 1, ref seqComments, false);
    }

    /// <summary>
    /// Places the builder in slot itemIndex and leaves the item slot empty until build time.
    /// </summary>
    public void InsertWithBuilder<TBuilder>(int itemIndex, TBuilder builder, ImmutableArray<object> keys = default)
        where TBuilder : BaseBuilder, IAstBuilder<TItem>
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            InsertWithBuilderNoLock(itemIndex, builder, keys);
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    private void InsertWithBuilderNoLock<TBuilder>(int itemIndex, TBuilder builder, ImmutableArray<object> keys)
        where TBuilder : BaseBuilder, IAstBuilder<TItem>
    {
        builder.Owner = this;
        InsertWithBuilderImpl(itemIndex, builder);
        SetModified();
        index?.InsertToIndex(itemIndex, keys);
    }

    /// <summary>
    /// Same alignment rule as InsertImpl: an empty item slot paired with the builder, and pending
    /// comments only on an append.
    /// </summary>
    protected virtual void InsertWithBuilderImpl<TBuilder>(int itemIndex, TBuilder builder)
        where TBuilder : IAstBuilder<TItem>
    {
        var appending = itemIndex == items.Count;
        items.Insert(itemIndex, default);
        builders.Insert(itemIndex, builder);
        if (appending && seqComments is not null and { Count: > 0 })
            SetComments(items.Count - 1, ref seqComments, false);
    }

    /// <summary>
    /// The factory gets no seed node, so the inserted slot starts from an empty builder.
    /// </summary>
    public TBuilder InsertWithFactory<T, TBuilder>(int itemIndex, IBuilderFactory<T, TBuilder> factory, ImmutableArray<object> keys = default)
        where T : class, TItem where TBuilder : BaseBuilder, IAstBuilder<T>
    {
        var builder = factory.CreateBuilder(null);
        InsertWithBuilder(itemIndex, builder, keys);
        return builder;
    }

    /// <summary>
    /// Copies the view's items and builders into this builder at insertPos, taking this builder's
    /// lock first and then the view owner's lock.
    /// </summary>
    public void Insert<TItem2>(int insertPos, SequenceView<TItem2> view)
        where TItem2 : class, IAst, TItem
    {
        // Avoids locking the same builder twice and copying into itself while it is read.
        if (this == view.Owner) return; // Inserting itself?
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            var viewLockTaken = false;
            try
            {
                view.Owner.Lock(ref viewLockTaken);
                // The count is read only after both locks are held, so the view cannot change size
                // during the copy.
                var count = view.ItemSet.Count;
                // Capacity is grown first; the derived builder also uses this hook to add
                // separators for the count entries.
                PrepareSpace(count);
                // Opens a gap of count slots in both lists at insertPos, which the loop below
                // fills.
                items.InsertEmptyItems(insertPos, count);
                builders.InsertEmptyItems(insertPos, count);

                SequenceView<TItem2>.InternalRow row = default;
                // Fills the gap from the back, so pos ends just before insertPos.
                var pos = insertPos + count - 1;
                while (--count >= 0)
                {
                    // Example: insertPos 1 and count 3 open slots 1 to 3; view rows 2, 1, 0 fill
                    // slots 3, 2, 1, and pos ends at 0.
                    view.Get(count, ref row);
                    items[pos] = row.Item;
                    builders[pos] = row.Builder;
                    // Each row's keys are passed to the index at insertPos as the gap is filled
                    // from the back.
                    index?.InsertToIndex(insertPos, row.Keys);
                    --pos;
                }

                // Pending sequence comments go to the first inserted item.
                if (view.ItemSet.Count > 0 && seqComments is not null and { Count: >0 })
                    SetComments(pos + 1, ref seqComments, false);

                SetModified();
            }
            finally
            {
                if (viewLockTaken)
                    view.Owner.Unlock();
            }
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Example: with 3 items and count 4, both lists are raised to capacity 7; capacity is never
    /// reduced here.
    /// </summary>
    protected virtual void PrepareSpace(int count)
    {
        var newCapacity = items.Count + count; 
        if (items.Capacity < newCapacity)
            items.Capacity = newCapacity;
        if (builders.Capacity < newCapacity)
            builders.Capacity = newCapacity;
    }

    /// <summary>
    /// The index is updated only after all items are in place, with positions counted up from the
    /// old item count.
    /// </summary>
    public void AddRange(IEnumerable<TItem> moreItems, object? indexContext = null)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            var position = items.Count;
            AddRangeImpl(moreItems);
            SetModified();
            // The sequence is enumerated a second time to index it, so it must yield the same
            // items again.
            if (index is not null)
            {
                foreach (var item in moreItems)
                    index.AddToIndex(position++, item, indexContext);
            }
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Example: with 2 items before and a range that yields 3, the list count rises to 5 and three
    /// null builders are added to keep alignment.
    /// </summary>
    protected virtual void AddRangeImpl(IEnumerable<TItem> moreItems)
    {
        var itemCount = items.Count;
        items.AddRange(moreItems);
        itemCount = items.Count - itemCount;
        while (itemCount-- > 0)
            builders.Add(null);
    }

    /// <summary>
    /// The getter returns the stored slot, which is null while a builder still fills that position.
    /// </summary>
    public TItem this[int itemIndex]
    {
        get
        {
            var lockTaken = false;
            try
            {
                Lock(ref lockTaken);
                return items[itemIndex];
            }
            finally
            {
                if (lockTaken)
                    Unlock();
            }
        }
        set => Set(itemIndex, value, null);
    }

    /// <summary>
    /// Replaces the slot with a plain item and drops any builder that held it, so only value is
    /// used when building.
    /// </summary>
    public void Set(int itemIndex, TItem? value, object? indexContext)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            items[itemIndex] = value;
            builders[itemIndex] = null;
            SetModified();
            index?.UpdateIndex(itemIndex, value, indexContext);
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Slot itemIndex becomes builder-backed: the item is cleared and the builder takes ownership
    /// under this builder.
    /// </summary>
    public void Set<TBuilder>(int itemIndex, TBuilder builder, ImmutableArray<object> keys = default)
        where TBuilder : BaseBuilder, IAstBuilder<TItem>
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            items[itemIndex] = default;
            builders[itemIndex] = builder;
            builder.Owner = this;
            SetModified();
            index?.UpdateIndex(itemIndex, keys);
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Requires an index from CreateIndex; the returned view covers the positions the index holds
    /// for the key.
    /// </summary>
    public SequenceView<TItem> this[object key]
    {
        get
        {
            var lockTaken = false;
            try
            {
                Lock(ref lockTaken);
                return new SequenceView<TItem>(this, index![key]);
            }
            finally
            {
                if (lockTaken)
                    Unlock();
            }
        }
    }

    /// <summary>
    /// Returns false when no index exists rather than treating that as an error.
    /// </summary>
    public bool ContainsKey(object key)
    {   
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            return index is not null && index.ContainsKey(key);
        }
        finally
         {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// On a miss, value is the default view and the method returns false.
    /// </summary>
    public bool TryGetValue(object key, out SequenceView<TItem> value)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);

            if (index is not null && index.TryGetValue(key, out var view))
            {
                value = new(this, view);
                return true;
            }

            value = default;
            return false;
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Shortcut for the generic overload with a null context.
    /// </summary>
    public SequenceView<TItem> GetOrCreate(object key, Action<ISequenceBuilder<TItem>, object?> create)
        => GetOrCreate<object?>(key, create, null);

    /// <summary>
    /// Looks the key up in the index and runs create only on a miss, then looks up again; create
    /// runs under the lock and gets this builder, so it can add entries through the public members.
    /// </summary>
    public SequenceView<TItem> GetOrCreate<T>(object key, Action<ISequenceBuilder<TItem>, T?> create, T? createContext)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);

            if (index is not null)
            {
                if (index.TryGetValue(key, out var view))
                    return new SequenceView<TItem>(this, view);

                // Example: if create adds two items whose keys include key, the second lookup
                // returns a view of those two positions.
                create(this, createContext);
                if (index.TryGetValue(key, out view))
                    return new(this, view);
            }

            // Returns a default view when there is no index or create added nothing under the key.
            return default;
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Returns the slot's builder when it already has the requested type; otherwise the current
    /// item is wrapped in a new builder.
    /// </summary>
    public TBuilder GetBuilder<T, TBuilder>(int itemIndex, IBuilderFactory<T, TBuilder> factory, ImmutableArray<object> keys = default)
        where T: class, TItem where TBuilder : BaseBuilder, IAstBuilder<T>
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);

            // Must call for item ownership validity
            if (builders[itemIndex] is not TBuilder builder)
            {
                // The item is cast to T, so an item of another type reaches the factory as null.
                builders[itemIndex] = builder = factory.CreateBuilder(items[itemIndex] as T);
                builder.Owner = this;
                items[itemIndex] = default;
                index?.UpdateIndex(itemIndex, keys);
            }
            return builder;
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Gives null for plain-item slots.
    /// </summary>
    public IAstBuilder<TItem>? GetBuilder(int itemIndex)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            return builders[itemIndex];
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Walks items and builders in step without taking the lock.
    /// </summary>
    public SequenceBuilderEnumerator<TItem> GetEnumerator()
        => new(items.GetEnumerator(), builders.GetEnumerator()); 

    /// <summary>
    /// Removes the slot in both lists and then shifts the index so positions stay aligned.
    /// </summary>
    public void Remove(int itemIndex)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            RemoveNoLock(itemIndex);
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    private void RemoveNoLock(int itemIndex)
    {
        RemoveImpl(itemIndex);
        SetModified();
        index?.RemoveFromIndex(itemIndex);
    }

    /// <summary>
    /// The removed builder loses its owner, so it no longer refers to this builder.
    /// </summary>
    protected virtual void RemoveImpl(int itemIndex)
    {
        items.RemoveAt(itemIndex);
        var builder = builders[itemIndex];
        builders.RemoveAt(itemIndex);
        builder?.ReplaceOwner(null);
    }

    /// <summary>
    /// After sorting, every slot holds a plain item, since builders are built, detached and cleared
    /// first.
    /// </summary>
    public void Sort(Comparison<TItem> comparison, object? key = null)
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            // Sorting by key needs an index, so this fails before anything is changed.
            if (key is not null && index is null)
                throw new InvalidOperationException("SequenceBuilder has not index");

            // Builders are built first so that the comparison sees real items.
            BuildItems();
            // Leaving builders in place would pair them with the wrong items once the items move.
            for (var i = 0; i < builders.Count; i++)
            {
                builders[i]?.ReplaceOwner(null);
                builders[i] = null;
            }
            // With an index, the index carries out the sort so its positions follow the items; a
            // key limits it to that key's entries.
            if (index is null)
                items.Sort(comparison);
            else if (key is not null)
                index.Sort(comparison, items, index[key]);
            else
                index.Sort(comparison, items);

            SetModified();
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Builds under the lock so the nested builds and the final sequence see one consistent state.
    /// </summary>
    protected override TSequence BuildImpl()
    {
        var lockTaken = false;
        try
        {
            Lock(ref lockTaken);
            BuildItems();
            // By this point nested builders have been resolved into items and empty slots removed.
            return BuildSequence();
        }
        finally
        {
            if (lockTaken)
                Unlock();
        }
    }

    /// <summary>
    /// Example: items [A, null, null] with builders [null, b1 returning null unmodified, b2
    /// modified returning X] ends as [A, X].
    /// </summary>
    private void BuildItems()
    {
        // Build from last to first because
        // removing an iten is faster at end of items
        var idx = items.Count;
        // Walks backwards so removing an entry does not shift the indexes still to be visited.
        while (--idx >= 0)
        {
            var builder = builders[idx];
            if (builder is not null)
            {
                // A modified builder must yield an item; a null result throws instead of silently
                // dropping the slot.
                if (builder.IsModified)
                    items[idx] = builder.Build() ?? throw new NullReferenceException("Sequence elements can not be null.");
                else
                {
                    // An unmodified builder may return null, and then the slot is treated as
                    // empty.
                    var item = builder.Build();
                    if (item is not null)
                    {
                        items[idx] = item;
                        continue;
                    }
                }
            }
            // Empty slots are removed through RemoveNoLock, so the derived removal logic and the
            // index are updated too.
            if (items[idx] is null)
                RemoveNoLock(idx);
        }
        // Trims spare capacity once building is done.
        items.Capacity = items.Count;
    }

    /// <summary>
    /// These explicit members give internal callers direct access to the lists and index without
    /// the lock.
    /// </summary>
    SequenceIndex<TItem>? IInternalSequenceBuilder<TItem>.Index => index;
    ArrayList<TItem> IInternalSequenceBuilder<TItem>.Items => items;
    ArrayList<IAstBuilder<TItem>> IInternalSequenceBuilder<TItem>.Builders => builders;

    void IInternalSequenceBuilder<TItem>.RemoveNoLock(int itemIndex) => RemoveNoLock(itemIndex);

    TBuilder IInternalSequenceBuilder<TItem>.GetBuilder<T, TBuilder>(int itemIndex, IBuilderFactory<T, TBuilder> factory, ImmutableArray<object> keys)
        => GetBuilder(itemIndex, factory, keys);

    /// <summary>
    /// Unlike the other internal members, the indexer goes through the locked public indexer.
    /// </summary>
    TItem IInternalSequenceBuilder<TItem>.this[int itemIndex]
    {
        get => this[itemIndex];
        set => this[itemIndex] = value;
    }

    /// <summary>
    /// Wraps pending seqComments in an EmptyAtom so a sequence built with only comments still
    /// carries them.
    /// </summary>
    private protected EmptyAtom BuildEmptyAtom()
        => new(Comment.AppendComments(Sequence.CreateBuilder<IComment>(0), seqComments, true).Build());
}
