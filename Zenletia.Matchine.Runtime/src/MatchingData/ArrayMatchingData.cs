/*
 * Serves matching reads from a fixed array whose elements are all present, so an index is a plain
 * array position and LoadAll has nothing to do. Reads are bounds-checked against length. IndexOf
 * and CopyTo pass straight to Array's helpers, and ToString uses the shared list formatter.
 */
using System;
using System.Diagnostics;

namespace Zenletia.Matchine.Runtime.MatchingData
{
  [DebuggerStepThrough]
  class ArrayMatchingData<T> : MatchingData<T>
  {
    protected T[] storage;
    protected int length = 0;

    protected ArrayMatchingData()
    {
    }

    internal ArrayMatchingData(T[] backingArray)
    {
      if (backingArray == null)
        throw new ArgumentNullException(nameof(backingArray));

      Init(backingArray);
    }

    /// <summary>
    /// Init replaces the array without the constructor's null check, and length is copied from the
    /// array at this moment.
    /// </summary>
    internal void Init(T[] backingArray)
    {
      storage = backingArray;
      length = backingArray.Length;
    }

    internal override void LoadAll()
    {
    }

    internal override bool TryGetValue(int index, out T value)
    {
      if (index >= 0 && index < length)
      {
        value = storage[index];
        return true;
      }
      else
      {
        value = default(T);
        return false;
      }
    }

    internal override int EndIndex
    {
      get { return length; }
    }

    /// <summary>
    /// Counts from startIndex to the array's end, clamped so that a start past the end gives 0.
    /// </summary>
    internal override int GetCount(int startIndex)
    {
      int count = storage.Length - startIndex;
      return count < 0 ? 0 : count;
    }

    internal override int IndexOf(T value, int startIndex, int count)
    {
      return Array.IndexOf(storage, value, startIndex, count);
    }

    internal override void CopyTo(T[] items, int itemsIdx, int startIndex, int count)
    {
      Array.Copy(storage, startIndex, items, itemsIdx, count);
    }

    internal override string ToString(int index, int count)
    {
      return ListMatchingData<T>.ToString<T[]>(index, count, storage, length);
    }
  }
}
