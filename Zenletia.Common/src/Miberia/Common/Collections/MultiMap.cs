/*
 * Maps each key to an ordered list of values while exposing the single-value IDictionary surface.
 * Per key, the dictionary stores a 64-bit word whose high half is the index of the list's first
 * node and whose low half is the index of its last node. The nodes of all lists share one array
 * and link to each other through Previous and Next pointers that hold index plus one, with zero
 * meaning none. Freed nodes are chained into a free list through Next and reused before the array
 * grows, and every add or remove updates both the packed word and the node links.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Miberia.Common.Collections;

public class MultiMap<TKey, TValue> : IDictionary<TKey, TValue>
{
    /// <summary>
    /// Node of a value list; because the links hold index plus one, the zeros written by the
    /// constructor mark both ends as open.
    /// </summary>
    internal struct Data
    {
        public TValue Value;
        public uint Previous;
        public uint Next;
        
        public Data(TValue value)
        {
            this.Value = value;
            this.Previous = this.Next = 0;
        }
    }

    /// <summary>
    /// 32, the number of bits the start index is shifted up inside the packed word.
    /// </summary>
    private const int Shift = sizeof(uint) * 8;
    private Dictionary<TKey, UInt64> indices;
    private Data[] values;
    /// <summary>
    /// Head of the free node list as a pointer (index plus one); zero means no freed node is
    /// waiting.
    /// </summary>
    private uint freeList = 0;
    /// <summary>
    /// First array slot never handed out yet; every slot below it is either in some key's list or
    /// on the free list.
    /// </summary>
    private int nextIndex = 0;
    
    public MultiMap()
        : this(capacity: 8, comparer: null)
    {
    }
    
    public MultiMap(int capacity, IEqualityComparer<TKey> comparer)
    {
        this.indices = new Dictionary<TKey, UInt64>(capacity, comparer);
        this.values = new Data[Math.Max(capacity, 0)];
    }

    public TValue this[TKey key]
    {
        get {
            // Reads only the first value of the key's list, and a missing key yields default
            // instead of throwing.
            if (this.indices.TryGetValue(key, out var packed)) {
                GetIndicesFromPacked(packed, out var start, out var _);
                return this.values[start].Value;
            }
            
            return default;
        }
        set {
            // Assignment replaces the whole list: all existing nodes are freed first, then a
            // one-node list is started whose start and end are the same index.
            if (this.indices.ContainsKey(key))
                this.Remove(key);
            
            var idx = this.AddNew(key, value);
            this.indices[key] = GetPackedFromIndices(idx, idx);
        }
    }

    public ICollection<TKey> Keys => this.indices.Keys;

    /// <summary>
    /// Walks every pair and copies the values into a new array, so the result does not follow later
    /// changes.
    /// </summary>
    public ICollection<TValue> Values => this.Select(pair => pair.Value).ToArray();

    /// <summary>
    /// Counts keys, not values: a key holding three values adds one.
    /// </summary>
    public int Count => this.indices.Count;

    public bool IsReadOnly => false;

    public void Add(TKey key, IEnumerable<TValue> value)
    {
        // For an existing key each item is linked after the current end, and the packed word is
        // rewritten once with the last new index.
        if (this.indices.TryGetValue(key, out var packed)) {
            GetIndicesFromPacked(packed, out var start, out var end);
            foreach (var v in value)
                end = this.Append(v, end);
            
            this.indices[key] = GetPackedFromIndices(start, end);
        } else {
            var items = value.GetEnumerator();
            // For a new key an empty sequence adds nothing and leaves the key absent, because the
            // first node is only made when an item exists.
            if (items.MoveNext()) {
                var start = this.AddNew(key, items.Current);
                var end = start;
                
                while (items.MoveNext())
                    end = this.Append(items.Current, end);

                this.indices[key] = GetPackedFromIndices(start, end);
            }
        }
    }

    private void GetIndicesFromPacked(ulong packed, out int start, out int end)
    {
        // Example: packed 0x0000_0002_0000_0005 gives start 2 and end 5.
        start = (int)(packed >> Shift);
        end = (int)(packed & UInt32.MaxValue);
    }

    private ulong GetPackedFromIndices(int start, int end)
        => ((ulong)start << Shift) | (uint)end;

    /// <summary>
    /// Takes a slot and stores an unlinked node; the caller records the returned index in the key's
    /// packed word.
    /// </summary>
    private int AddNew(TKey key, TValue value)
    {
        var idx = this.GetIndex();
        this.values[idx] = new Data(value);
        
        return idx;
    }

    public void Add(TKey key, TValue value)
    {
        if (this.indices.TryGetValue(key, out var packed)) {
            GetIndicesFromPacked(packed, out var start, out var end);
            // Append returns the new node's index, which becomes the new end while start stays the
            // same.
            this.indices[key] = GetPackedFromIndices(start, this.Append(value, end));
        } else {
            var start = this.AddNew(key, value);
            this.indices[key] = GetPackedFromIndices(start, start);
        }
    }

    private int Append(TValue value, int endIndex)
    {
        var idx = this.GetIndex();
        // The old tail's Next and the new node's Previous are set to point at each other, making
        // the new node the tail.
        this.values[endIndex].Next = IndexToPointer(idx);
        this.values[idx] = new Data(value) {
            Previous = IndexToPointer(endIndex),
        };
        
        return idx;
    }

    private static uint IndexToPointer(int index) => (uint)(index + 1);
    private static int PointerToIndex(uint pointer) => (int)pointer - 1;
    
    private int GetIndex()
    {
        // Reuses the most recently freed slot first; that slot's Next holds the following free
        // pointer, which becomes the new head.
        if (this.freeList != 0) {
            var idx = PointerToIndex(this.freeList);
            this.freeList = this.values[idx].Next;
            return idx;
        }
        
        // With no unused slots left the array doubles, or becomes 4 long when it was empty; for
        // example, 8 grows to 16.
        if (this.nextIndex == this.values.Length)
            Array.Resize(ref this.values, Math.Max(this.nextIndex * 2, 4));
        
        return this.nextIndex++;
    }
        
    public void Add(KeyValuePair<TKey, TValue> item)
        => this.Add(item.Key, item.Value);

    public void Clear()
    {
        this.indices.Clear();
        // The node array keeps its length; only its contents and the two counters are reset.
        Array.Clear(this.values, 0, this.values.Length);
        this.freeList = 0;
        this.nextIndex = 0;
    }

    public bool Contains(KeyValuePair<TKey, TValue> item)
        => throw new NotSupportedException();

    public bool ContainsKey(TKey key)
        => this.indices.ContainsKey(key);

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        => throw new NotSupportedException();

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        foreach (var p in this.indices) {
            GetIndicesFromPacked(p.Value, out var start, out var _);
            
            // PointerToIndex turns a tail's zero Next into -1, which ends the walk for each key.
            while (start >= 0) {
                yield return new KeyValuePair<TKey, TValue>(p.Key, this.values[start].Value);
                start = PointerToIndex(this.values[start].Next);
            }
        }
    }

    public bool Remove(TKey key)
    {
        if (this.indices.TryGetValue(key, out var packed)) {
            // The key is dropped first, then each node from the head is freed in turn until the
            // returned neighbour index is -1.
            this.indices.Remove(key);
            GetIndicesFromPacked(packed, out var start, out var _);
            
            while (start >= 0)
                start = this.Remove(start, true);

            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Frees one end node of a list and returns the index of the neighbour that becomes the new end
    /// (Next when fromStart, else Previous), or -1 when the list had only that node. The
    /// neighbour's link back to the freed node is cleared, and the freed node is pushed onto the
    /// free list.
    /// </summary>
    private int Remove(int start, bool fromStart)
    {
        ref var value = ref this.values[start];
        // Clears the stored value so the array no longer holds a reference to it.
        value.Value = default;
        int startIdx;
        
        if (fromStart) {
            startIdx = PointerToIndex(value.Next);
            if (startIdx >= 0)
                this.values[startIdx].Previous = 0;
        } else {
            startIdx = PointerToIndex(value.Previous);
            if (startIdx >= 0)
                this.values[startIdx].Next = 0;
        }

        value.Previous = 0;
        value.Next = this.freeList;
        this.freeList = IndexToPointer(start);
        return startIdx;
    }
    
    public bool RemoveFirst(TKey key)
    {
        if (this.indices.TryGetValue(key, out var packed)) {
            GetIndicesFromPacked(packed, out var start, out var end);
            start = this.Remove(start, true);
            
            // A -1 means the only node was removed, so the key is dropped rather than left with a
            // packed word naming a freed slot.
            if (start < 0)
                this.indices.Remove(key);
            else
                this.indices[key] = GetPackedFromIndices(start, end);
            
            return true;
        }
        
        return false;
    }

    public bool RemoveLast(TKey key)
    {
        if (this.indices.TryGetValue(key, out var packed)) {
            GetIndicesFromPacked(packed, out var start, out var end);
            end = this.Remove(end, false);
            
            if (end < 0)
                this.indices.Remove(key);
            else
                this.indices[key] = GetPackedFromIndices(start, end);
            
            return true;
        }
        
        return false;
    }
    
    public bool Remove(KeyValuePair<TKey, TValue> item)
        => throw new NotSupportedException();

    /// <summary>
    /// Returns an <see cref="IEnumerable{TValue}"/> that can enumerate all values
    /// associated with the provided <paramref name="key"/>.
    /// <para>
    /// NOTE: Make sure not to remove values while enumerating over this value, as
    /// it will already have an enumerator for it, removing values would cause
    /// the enumeration to skip items.
    /// </para>
    /// </summary>
    public bool TryGetValue(TKey key, out IEnumerable<TValue> value)
    {
        if (this.indices.TryGetValue(key, out var packed)) {
            GetIndicesFromPacked(packed, out var start, out var _);
            // The iterator reads this.values at each step, so it follows the list as it stands
            // when enumeration happens, not as it stood when this method ran.
            value = GetEnumerator(start);
            return true;
        }
        
        value = null;
        return false;

        IEnumerable<TValue> GetEnumerator(int idx)
        {
            while (idx >= 0) {
                yield return this.values[idx].Value;
                idx = PointerToIndex(this.values[idx].Next);
            }
        }
    }
    
    /// <summary>
    /// Returns an <see cref="IEnumerable{TValue}"/> that can enumerate all values
    /// associated with the provided <paramref name="key"/>.
    /// <para>
    /// NOTE: Make sure not to remove values while enumerating over this value, as
    /// it will already have an enumerator for it, removing values would cause
    /// the enumeration to skip items.
    /// </para>
    /// <para>
    /// NOTE: This method is slightly more efficient as it returns a value type
    /// compared to <see cref="TryGetValue"/>, at the expense of not having a
    /// predetermined outcome. The <paramref name="found"/> output provides a
    /// mechanism to check whether the key was found.
    /// </para>
    /// <example>
    /// Usage:
    /// <code>
    /// foreach (var value in multiMap.TryGetValue(key, out var found))
    /// {
    ///     if (!found)
    ///         break;
    ///     
    ///     // ...
    /// }
    /// </code>
    /// </example>
    /// </summary>
    public Enumerable TryGetValue(TKey key, out bool found)
    {
        if (this.indices.TryGetValue(key, out var packed)) {
            GetIndicesFromPacked(packed, out var start, out var _);
            found = true;
            // The struct takes the current node array and the head as a pointer, so the head stays
            // in its plus-one form.
            return new Enumerable(this.values, IndexToPointer(start));
        }
        
        found = false;
        // A default Enumerable has start 0, so its first MoveNext returns false and the null array
        // is never read.
        return default;
    }

    public bool TryGetValue(TKey key, out TValue value)
        => this.TryGetValue(key, fromStart: true, out value);

    public bool TryGetValue(TKey key, bool fromStart, out TValue value)
    {
        if (this.indices.TryGetValue(key, out var packed)) {
            GetIndicesFromPacked(packed, out var start, out var end);
            // fromStart picks the value at the head or at the tail of the list.
            value = this.values[fromStart ? start : end].Value;
            return true;
        }

        value = default;
        return false;
    }

    public bool TakeFromStart(TKey key, out TValue value)
        => this.TakeFrom(key, fromStart: true, out value);

    public bool TakeFromEnd(TKey key, out TValue value)
        => this.TakeFrom(key, fromStart: false, out value);

    private bool TakeFrom(TKey key, bool fromStart, out TValue value)
    {
        if (this.indices.TryGetValue(key, out var packed)) {
            GetIndicesFromPacked(packed, out var start, out var end);
            // The value is read before the node is removed, because removal clears it; the remove
            // call looks the key up again and returns true here.
            value = this.values[fromStart ? start : end].Value;
            return fromStart ? this.RemoveFirst(key) : this.RemoveLast(key);
        }

        value = default;
        return false;
    }
    
    IEnumerator IEnumerable.GetEnumerator()
        => this.GetEnumerator();
    
    public struct Enumerable
    {
        private readonly Data[] values;
        private readonly uint start;

        internal Enumerable(Data[] values, uint start)
        {
            this.values = values;
            this.start = start;
        }
        
        public Enumerator GetEnumerator()
            => new(this.values, this.start);
    }

    public struct Enumerator
    {
        private readonly Data[] values;
        private readonly uint start;
        /// <summary>
        /// Zero means not yet started; otherwise it is the pointer of the node under the cursor.
        /// </summary>
        private uint current;

        internal Enumerator(Data[] values, uint start)
        {
            this.values = values;
            this.start = start;
            this.current = 0;
        }

        /// <summary>
        /// The first call loads start and later calls follow Next; the result is false once the
        /// pointer just read is zero.
        /// </summary>
        public bool MoveNext()
            => (this.current = this.current == 0 ? this.start
                : this.values[PointerToIndex(this.current)].Next) != 0;

        public void Reset() => this.current = 0;

        /// <summary>
        /// Yields default before the first MoveNext.
        /// </summary>
        public TValue Current => this.current != 0 ? this.values[PointerToIndex(this.current)].Value : default;

        public void Dispose()
        {
        }
    }
}
