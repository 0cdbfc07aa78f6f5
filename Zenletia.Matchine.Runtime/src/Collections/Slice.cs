// Slice.cs

using Zenletia.Matchine.Runtime.MatchingData;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;

namespace Zenletia.Matchine.Runtime.Collections;

/// <summary>
/// Represents a logical slice over an existing MatchingData instance.
/// Does not copy or materialize elements unless explicitly requested.
/// </summary>
[DebuggerStepThrough]
public readonly struct Slice<T> : IList<T>, IReadOnlyList<T>, ICollection, IEquatable<Slice<T>>
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool MλAlloc(ref CursorForList<T> en) {
        // Reuses the caller's cursor when it already holds slice data, reinitialising it with this
        // slice instead of allocating a new one; the result is always true.
        if(en.c.MatchingData is not StructEnumMatchingData<T, Slice<T>> md) en.c = new TopCursor<T>(new StructEnumMatchingData<T, Slice<T>>(this));
        else { md.Init(this); en.c.Init(); }
        return true;
    }

    /// <summary>
    /// Asks GetCount for only one element, so an open-ended slice loads at most its first item
    /// rather than everything; the slice is empty when even that item is missing.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool MλIsEmpty() => GetCount(1) < 1;

	#region private part
	/// <summary>
	/// startIndex must lie within 0..EndIndex of the data; endIndex is either int.MaxValue, which
	/// marks the slice as open-ended, or lies in the same range.
	/// </summary>
	internal Slice(MatchingData<T> matchingData, int startIndex, int endIndex) {
        var ei = matchingData.EndIndex;
        if(startIndex < 0 || startIndex > ei) throw new ArgumentOutOfRangeException(nameof(startIndex));
        if(endIndex < 0 || endIndex != int.MaxValue && endIndex > ei)
            throw new ArgumentOutOfRangeException(nameof(endIndex));
        MatchingData = matchingData;
        StartIndex = startIndex;
        this.endIndex = endIndex;
    }

    internal readonly MatchingData<T> MatchingData;
    public readonly int StartIndex;
    /// <summary>
    /// Exclusive upper bound in absolute data indices: an item at absolute position p belongs to
    /// the slice only when p &lt; endIndex.
    /// </summary>
    private readonly int endIndex;
	#endregion

	#region Supported by "using" cursor syntax

	/// <summary>
	/// The returned cursor starts at StartIndex, but its own end is int.MaxValue, so endIndex does
	/// not limit it.
	/// </summary>
	public readonly TopCursor<T> GetCursor() => new(MatchingData, StartIndex);

	#endregion

	#region Indexers

	/// <summary>
	/// index is relative to StartIndex: with StartIndex 3 and endIndex 6, indices 0..2 read
	/// absolute items 3..5, and anything at or past the bound, or not available from the data,
	/// throws.
	/// </summary>
	public T this[int index] {
        get {
            if(StartIndex + index < endIndex && MatchingData.TryGetValue(StartIndex + index, out var item)) return item;
            throw new IndexOutOfRangeException();
        }
        // Slices are read-only views, so writes are rejected.
        set => throw new NotSupportedException();
    }

    public void CopyTo(T[] array, int arrayIndex) {
        if(array is null) throw new ArgumentNullException(nameof(array));
        if(arrayIndex < 0) throw new ArgumentOutOfRangeException();

        // Count is read once so that the capacity check and the copied length agree.
        var count = Count;
        if(count > array.Length - arrayIndex) throw new ArgumentException();

        MatchingData.CopyTo(array, arrayIndex, StartIndex, count);
    }
	#endregion

	#region Count & GetCount()

	public int Count {
        get {
            var start = StartIndex;
            var len = MatchingData.GetCount(start);
            // A bounded slice reports endIndex - start once the data has anything from start:
            // start 3 and endIndex 7 give 4. With no data from start it reports 0, and an
            // open-ended slice reports whatever count the data gives from start.
            return len != 0 && endIndex != int.MaxValue ? endIndex - start : len;
        }
    }

    /// <summary>
    /// Returns the total number of elements of this slice.
    /// If the underlying data is incomplete, will force reading of the missing parts.
    /// </summary>
    public int GetCount(int desiredCount) {
        // For an open-ended slice with start 2 and desiredCount 5, having fewer than 5 known items
        // triggers a probe of absolute item 6; if that item exists the method returns 5 without
        // loading further. A desiredCount of zero or less loads all data first, and a failed probe
        // falls through to a recount of what is available.
        var start = StartIndex;
        var length = MatchingData.GetCount(start);
        if(endIndex != int.MaxValue) return length > 0 ? endIndex - start : 0;

        if(desiredCount > 0) {
            if(length >= desiredCount) return length;
            if(MatchingData.TryGetValue(start + desiredCount - 1, out _)) return desiredCount;
        } else {
            MatchingData.LoadAll();
        }
        return MatchingData.GetCount(start);
    }
	#endregion

	#region Useful extensions

	/// <summary>
	/// The null-conditional call makes a default slice, whose MatchingData is null, return null
	/// instead of throwing, because Count is then never evaluated.
	/// </summary>
	public override string? ToString() => MatchingData?.ToString(StartIndex, Count);

    /// <summary>
    /// Reads items one by one through the bounds-checked indexer, whereas ToArray copies the whole
    /// range in one call.
    /// </summary>
    public List<T> ToList() {
        List<T> list = new(Count);
        for(int i = 0, count = Count; i < count; i++) list.Add(this[i]);
        return list;
    }

    public T[] ToArray() {
        var count = Count;
        T[] data = new T[count];
        MatchingData.CopyTo(data, 0, StartIndex, count);
        return data;
    }

    /// <summary>
    /// The factory receives the element count so the target can be presized; add receives each
    /// slice-relative index together with its item.
    /// </summary>
    public TCollection ToCollection<TCollection>(Func<int, TCollection> factory, Action<TCollection, int, T> add) {
        var count = Count;
        var target = factory(count);
        for(var i = 0; i < count; i++) add(target, i, this[i]);
        return target;
    }

	#endregion

	#region not supported IList<T> methods

	/// <summary>
	/// The data's search result is shifted by StartIndex to a slice-relative position, and Math.Max
	/// folds every negative result into -1: found at absolute 10 with StartIndex 4 gives 6, while a
	/// not-found -1 minus StartIndex stays -1.
	/// </summary>
	public int IndexOf(T item) => Math.Max(-1, MatchingData.IndexOf(item, StartIndex, Count) - StartIndex);

    /// <summary>
    /// The mutating members all throw, consistent with IsReadOnly returning true.
    /// </summary>
    public void Insert(int index, T item) => throw new NotImplementedException();

    public void RemoveAt(int index) => throw new NotImplementedException();

    public void Add(T item) => throw new NotImplementedException();

    public void Clear() => throw new NotImplementedException();

    public bool Contains(T item) => IndexOf(item) >= 0;

    public bool Remove(T item) => throw new NotImplementedException();

    public bool IsReadOnly => true;

	#endregion

	#region Enumerator

	/// <summary>
	/// Unlike GetCursor, this enumerator honours endIndex.
	/// </summary>
	public Enumerator GetEnumerator() => new(MatchingData, StartIndex, endIndex);

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public struct Enumerator : IEnumerator<T>
    {
        #region IEnumerator<T>

        public T Current => current;

        /// <summary>
        /// When the next position is past endIndex or missing, the increment is undone so index
        /// stays on the last item and further calls keep returning false.
        /// </summary>
        public bool MoveNext() {
            ref var i = ref index;
            if(++i < endIndex && matchingData.TryGetValue(index, out current)) return true;
            --i;
            return false;
        }

        public void Reset() => index = startIndex - 1;

        #endregion
        #region IEnumerator

        object IEnumerator.Current => current;

        #endregion
        #region IDisposable

        public void Dispose() { }

        #endregion
        #region Private part

        /// <summary>
        /// Indices are absolute; index begins one before startIndex, so the first MoveNext lands on
        /// startIndex.
        /// </summary>
        internal Enumerator(MatchingData<T> matchingData, int startIndex, int endIndex) {
            this.matchingData = matchingData ?? throw new ArgumentNullException(nameof(matchingData));
            this.startIndex = startIndex >= 0 ? startIndex : throw new ArgumentException("Negative startIndex");
            this.endIndex = endIndex >= 0 ? endIndex : throw new ArgumentException("Negative endIndex");
            index = startIndex - 1;
            current = default;
        }

        private readonly MatchingData<T> matchingData;
        private readonly int startIndex;
        private int index;
        private readonly int endIndex;
        private T? current;

        #endregion
    }

	#endregion

	#region ICollection implementation

    /// <summary>
    /// Only the typed CopyTo is supported; SyncRoot is null and IsSynchronized is false.
    /// </summary>
    public void CopyTo(Array array, int index) => throw new NotImplementedException();

    public object SyncRoot => null!;

    public bool IsSynchronized => false;

	#endregion


	#region ToImmutableFoo() Methods

	public ImmutableArray<T> ToImmutableArray() {
        // MoveToImmutable requires the builder to be filled exactly to its capacity, which holds
        // because both the capacity and the loop use Count.
        var builder = ImmutableArray.CreateBuilder<T>(Count);
        for(int i = 0, count = Count; i < count; i++) builder.Add(this[i]);
        return builder.MoveToImmutable();
    }

    public ImmutableList<T> ToImmutableList() {
        var builder = ImmutableList.CreateBuilder<T>();
        for(int i = 0, count = Count; i < count; i++) builder.Add(this[i]);
        return builder.ToImmutable();
    }

    /// <summary>
    /// Fills a mutable intermediate created by factory, then converts it with toImmutable as the
    /// last step.
    /// </summary>
    public TCollection ToCollection<TCollection, TFactory>(Func<int, TFactory> factory, Action<TFactory, int, T> add, Func<TFactory, TCollection> toImmutable) {
        var count = Count;
        var target = factory(count);
        for(var i = 0; i < count; i++) add(target, i, this[i]);
        return toImmutable(target);
    }

	#endregion

	#region Equality
	/// <summary>
	/// Two slices are equal only when they view the same MatchingData instance with identical
	/// bounds; equal contents held in different data never compare equal.
	/// </summary>
	public bool Equals(Slice<T> other) =>
        ReferenceEquals(MatchingData, other.MatchingData) &&
        StartIndex == other.StartIndex &&
        endIndex == other.endIndex
    ;
	#endregion
}

/// <summary>
/// Auxiliar class with extension methods for Slice devired from IEnumerable
/// </summary>
public static class SliceExt
{
    /// <summary>
    /// Returns the total number of elements of the given enumerable if it is a slice,
    /// or -1 otherwise. If the underlying data is incomplete, will force reading of the
    /// missing parts.
    /// </summary>
    public static int GetCount<T>(this IEnumerable<T> enumerable, int desiredCount = 0) =>
        enumerable is Slice<T> slice ? slice.GetCount(desiredCount) : -1;
}
