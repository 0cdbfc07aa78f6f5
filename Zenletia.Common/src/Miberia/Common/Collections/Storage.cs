/*
 * Hands out uint keys for stored values and keeps the values in fixed chunks of 16 entries,
 * reached through an outer array that grows by doubling. A key is the slot index plus one, so Save
 * never returns zero. Released slots are chained through Next into a free list and reused before
 * fresh slots. With locking enabled, slot allocation and release take a lock, and fresh slots come
 * from an interlocked counter.
 */
using System;
using System.Threading;

namespace Miberia.Common.Collections;

public class Storage<T>
{
    private struct Data
    {
        public T Value;
        public int Next;
    }
    
    /// <summary>
    /// Slot index 37 splits into chunk 2 and position 5 (37 &gt;&gt; 4 and 37 &amp; 15), and its
    /// key is 38.
    /// </summary>
    private const int ShortIndexBits = 4;
    private const int ShortArraySize = 1 << ShortIndexBits;
    private const int ShortIndexMask = ShortArraySize - 1;
    
    /// <summary>
    /// Existing chunks are never replaced, so growing the outer array copies chunk references, and
    /// refs from GetRef keep pointing at the same entries.
    /// </summary>
    private Data[][] data;
    private readonly object lck;
    /// <summary>
    /// Index of the first free slot, or -1 when there is none; each free slot's Next holds the
    /// following one.
    /// </summary>
    private int freeList = -1;
    private int nextIndex = 0;

    public Storage()
        : this(initialCapacity: 64, useLocking: true)
    {
    }

    public Storage(bool useLocking)
        : this(initialCapacity: 64, useLocking)
    {
    }
    
    public Storage(int initialCapacity, bool useLocking)
    {
        if (initialCapacity <= 0)
            throw new ArgumentException("Initial capacity must be greather than zero.",
                nameof(initialCapacity));
        
        // An initial capacity of 64 gives an outer array of 5 entries (64 >> 4, plus one), but
        // only chunk 0 is allocated; later chunks are created on first use.
        this.data = new Data[SplitIndices(initialCapacity, out _) + 1][];
        this.data[0] = new Data[ShortArraySize];

        if (useLocking)
            this.lck = new object();
    }
    
    public uint Save(in T value)
    {
        this.GetKey(out var handle, out var index);
        ref var item = ref this.data[SplitIndices(index, out var shortIndex)][shortIndex];
        item.Value = value;
        item.Next = -1;
        
        return handle;
    }

    public uint Save(T value)
    {
        this.GetKey(out var handle, out var index);
        ref var item = ref this.data[SplitIndices(index, out var shortIndex)][shortIndex];
        item.Value = value;
        item.Next = -1;
        
        return handle;
    }

    private void GetKey(out uint key, out int indices)
    {
        if (this.lck == null) 
            this.GetKeyWithoutLocking(out key, out indices);
        else
            this.GetKeyWithLocking(out key, out indices);
    }

    private void GetKeyWithoutLocking(out uint key, out int indices)
    {
        if (this.freeList >= 0) {
            indices = this.freeList;
            this.freeList = this.data[SplitIndices(indices, out var shortIdx)][shortIdx].Next;

            if (indices >= 0) {
                key = (uint)(indices + 1);
                return;
            }
        }
        
        indices = this.nextIndex++;
        key = (uint)(indices + 1);
        var arrayIndex = SplitIndices(indices, out var idx);

        // Here the fresh index grows by one per call, so it reaches at most one chunk past the
        // end, and a single doubling is enough.
        if (arrayIndex >= this.data.Length) {
            var length = this.data.Length;
            if (arrayIndex >= length)
                Array.Resize(ref this.data, length * 2);
        }

        if (this.data[arrayIndex] == null)
            this.data[arrayIndex] = new Data[ShortArraySize];
    }

    private void GetKeyWithLocking(out uint key, out int indices)
    {
        if (this.freeList >= 0) {
            indices = -1;
            lock (this.lck) {
                // Checked again inside the lock, since another thread may have taken the last free
                // slot after the unlocked check.
                if (this.freeList >= 0) {
                    indices = this.freeList;
                    this.freeList = this.data[SplitIndices(indices, out var shortIdx)][shortIdx].Next;
                }
            }
            
            if (indices >= 0) {
                key = (uint)(indices + 1);
                return;
            }
        }
        
        // Interlocked.Increment returns the new value, so subtracting one gives each caller a
        // distinct fresh index.
        indices = Interlocked.Increment(ref this.nextIndex) - 1;
        key = (uint)(indices + 1);
        var arrayIndex = SplitIndices(indices, out var idx);

        if (arrayIndex >= this.data.Length) {
            lock (this.lck) {
                var length = this.data.Length;
                if (arrayIndex >= length)
                    Array.Resize(ref this.data, length * 2);
            }
        }

        if (this.data[arrayIndex] == null) {
            lock (this.lck) {
                if (this.data[arrayIndex] == null)
                    this.data[arrayIndex] = new Data[ShortArraySize];
            }
        }
    }

    private static int SplitIndices(int index, out int shortIndex)
    {
        var idx = index >> ShortIndexBits;
        shortIndex = index & ShortIndexMask;
        return idx;
    }

    public ref T GetRef(uint key)
    {
        // Key 0 gives index -1, whose chunk index is also -1, so the array access throws
        // IndexOutOfRangeException.
        var index = SplitIndices((int)key - 1, out var shortIndex);
        return ref this.data[index][shortIndex].Value;
    }
    
    public T Get(uint key)
    {
        var index = SplitIndices((int)key - 1, out var shortIndex);
        return this.data[index][shortIndex].Value;
    }

    public void Release(uint key)
    {
        var index = (int)key - 1;
        ref var item = ref this.data[SplitIndices(index, out var shortIndex)][shortIndex];
        item.Value = default;

        if (this.lck == null) {
            // Releasing the most recently issued fresh slot moves nextIndex back by one; any other
            // slot goes onto the free list.
            if (index == this.nextIndex - 1)
                this.nextIndex--;
            else {
                item.Next = this.freeList;
                this.freeList = index;
            }
        } else {
            lock (this.lck) {
                item.Next = this.freeList;
                this.freeList = index;
            }
        }
    }
}
