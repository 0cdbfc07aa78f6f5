/*
 * Defines the MatchingData contract over matched input: bounds-checked reads by index, counts,
 * search, copying and display. It implements that contract over IList<T>, strings and struct
 * lists, plus a converter that presents the elements as a type derived from theirs. These fully
 * present sources return false for out-of-range reads and leave LoadAll, Cut and Release doing
 * nothing. The static ToString<TList> formatter is shared by the list, array and struct-list
 * versions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Zenletia.Matchine.Runtime.MatchingData
{
  [DebuggerStepThrough]
  class ListMatchingData<T> : MatchingData<T>
  {
    protected IList<T> storage;

    internal ListMatchingData(IList<T> storage)
    {
      if (storage == null)
        throw new ArgumentNullException("storage");

      this.storage = storage;
    }

    /// <summary>
    /// Init swaps the list without the constructor's null check.
    /// </summary>
    internal void Init(IList<T> storage)
    {
      this.storage = storage;
    }

    internal override void LoadAll()
    {
    }

    /// <summary>
    /// Bounds come from Count on each call, so reads follow a list that changes size.
    /// </summary>
    internal override bool TryGetValue(int index, out T value)
    {
      if (index >= 0 && index < storage.Count)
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
      get { return storage.Count; }
    }

    /// <summary>
    /// A start past the end gives 0 rather than a negative count.
    /// </summary>
    internal override int GetCount(int startIndex)
    {
      int count = storage.Count - startIndex;
      return count < 0 ? 0 : count;
    }

    /// <summary>
    /// Scans count items from startIndex with the default equality comparer and returns the
    /// matching index or -1. Indexes are not checked, so the range must lie inside the list.
    /// </summary>
    internal override int IndexOf(T item, int startIndex, int count)
    {
      var comparer = EqualityComparer<T>.Default;
      for (; count-- > 0; startIndex++)
        if (comparer.Equals(storage[startIndex], item))
          return startIndex;

      return -1;
    }

    /// <summary>
    /// List&lt;T&gt; copies the range directly. For other lists, a count equal to the whole Count
    /// copies the list from its start through IList CopyTo; otherwise items are copied one at a
    /// time.
    /// </summary>
    internal override void CopyTo(T[] items, int itemsIdx, int startIndex, int count)
    {
      if (storage is List<T> list)
        list.CopyTo(startIndex, items, itemsIdx, count);
      else if (storage.Count == count)
        storage.CopyTo(items, itemsIdx);
      else
        while(count-- > 0)
          items[itemsIdx++] = storage[startIndex++];
    }

    internal override string ToString(int index, int count)
    {
      return ToString<IList<T>>(index, count, storage, storage.Count);
    }

    internal static string ToString<TList>(int index, int count, TList list, int length)
      where TList : IList<T>
    {
      StringBuilder str = new StringBuilder();

      str.Append('[');
      if (count > 0)
      {
        // A count of int.MaxValue means to the end, and then at most ten items are written; any
        // other count writes every item in range.
        int limit = count == int.MaxValue ? Math.Min(count, 10) : int.MaxValue;
        // The sum is taken in long because index + int.MaxValue would overflow int, and it is then
        // clamped to length.
        length = (int)Math.Min((long)index + count, length);
        for (int i = index; i < length; i++)
        {
          var actual = list[i];
          str.Append(actual == null ? "null" : actual.ToString());
          str.Append(',');

          if (--limit == 0) 
          {
            break;
          }
        }

        // Example: count int.MaxValue over [1,2,3] writes 1,2,3, and leaves limit at 7, so the
        // final comma is trimmed to give [1,2,3]. Over twelve items it stops after the tenth and
        // ends with ...∞]. The marker is added whenever the tenth item is written.
        if (limit == 0)
          str.Append("...∞");
        else
          str.Length--;
      }

      str.Append(']');
      return str.ToString();
    }
  }

  /// <summary>
  /// Abstract view of matched input addressed by absolute index. The implementations here give
  /// EndIndex as one past the last available index, GetCount as the number of items from a start to
  /// EndIndex, and IndexOf as an index or -1. The signal, Cut and Release hooks do nothing unless a
  /// buffered source overrides them.
  /// </summary>
  [DebuggerStepThrough]
  abstract class MatchingData<T>
  {
    /// <summary>
    /// Sync slot of a TopCursor over this data; its fragments' cursors write their position here.
    /// </summary>
    internal int syncIndex;

    /// <summary>
    /// The slot itself; a converter gives the one of the data it wraps, which its TopCursor reads.
    /// </summary>
    internal virtual ref int SyncIndex => ref syncIndex;

    internal abstract void LoadAll();

    /// <summary>
    /// Returns false with a default value for an index it cannot serve; a buffered source may load
    /// more input first.
    /// </summary>
    internal abstract bool TryGetValue(int index, out T value);

    internal abstract int EndIndex { get; }

    internal abstract int GetCount(int startIndex);

    internal abstract int IndexOf(T item, int startIndex, int count);

    internal abstract void CopyTo(T[] items, int itemsIdx, int startIndex, int count);

    internal abstract string ToString(int index, int count);

    /// <summary>
    /// Hooks for cursors: report a position they may return to, pass it to a new owner, or withdraw
    /// it.
    /// </summary>
    internal virtual void SignalSavedIndex(int index, object oldOwner, object newOwner)
    {
    }

    internal virtual void SignalUnsavedIndex<TOwner>(TOwner owner)
      where TOwner : class
    {
    }

    /// <summary>
    /// Cut drops input before index for good, while Release discards buffered items from index
    /// onward.
    /// </summary>
    internal virtual void Cut(int index)
    {
    }

    internal virtual void Release(int index)
    {
    }
  }

  /// <summary>
  /// Presents MatchingData&lt;TBaseType&gt; as MatchingData&lt;T&gt; for a T that is assignable to
  /// TBaseType, casting each item read down to T. Every other call, the sync slot included, passes
  /// straight to the wrapped data.
  /// </summary>
  [DebuggerStepThrough]
  class MatchingDataConverter<TBaseType, T> : MatchingData<T>
  {
    private MatchingData<TBaseType> matchingData;

    internal MatchingDataConverter(MatchingData<TBaseType> matchingData)
    {
      // Checked once at construction; Init can later swap the wrapped data without repeating the
      // check.
      Type typeT = typeof(T);
      Type typeTBase = typeof(TBaseType);
      if (!typeTBase.IsAssignableFrom(typeT))
        throw new InvalidOperationException(typeT.Name + " don't extend " + typeTBase.Name);

      Init(matchingData);
    }

    internal void Init(MatchingData<TBaseType> matchingData)
    {
      this.matchingData = matchingData;
    }

    internal override ref int SyncIndex => ref matchingData.SyncIndex;

    internal override void LoadAll()
    {
      matchingData.LoadAll();
    }

    internal override bool TryGetValue(int index, out T value)
    {
      TBaseType actual;
      if (matchingData.TryGetValue(index, out actual))
      {
        try
        {
          // The cast goes through object, so it is checked at run time. A failing item is reported
          // as InvalidOperationException naming its type, or null.
          value = (T)(object)actual;
        }
        catch (InvalidCastException)
        {
          throw new InvalidOperationException("Can't convert value " + (object.Equals(actual, null) ? "null" : "of type " + actual.GetType().Name) + " to type " + typeof(T).Name);
        }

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
      get { return matchingData.EndIndex; }
    }

    internal override int GetCount(int startIndex)
    {
      return matchingData.GetCount(startIndex);
    }

    internal override int IndexOf(T item, int startIndex, int count)
    {
      // The search item is widened to the base type, which the constructor checked T is assignable
      // to.
      return matchingData.IndexOf((TBaseType)(object)item, startIndex, count);
    }

    /// <summary>
    /// Copies into a temporary base-typed array of size count, then Array.Copy converts each
    /// element into items.
    /// </summary>
    internal override void CopyTo(T[] items, int itemsIdx, int startIndex, int count)
    {
      TBaseType[] actual = new TBaseType[count];
      matchingData.CopyTo(actual, 0, startIndex, count);
      Array.Copy(actual, 0, items, itemsIdx, count);
    }

    internal override void SignalSavedIndex(int index, object oldOwner, object newOwner)
    {
      matchingData.SignalSavedIndex(index, oldOwner, newOwner);
    }

    internal override void SignalUnsavedIndex<TOwner>(TOwner owner)
    {
      matchingData.SignalUnsavedIndex(owner);
    }

    internal override void Cut(int index)
    {
      matchingData.Cut(index);
    }

    internal override string ToString(int index, int count)
    {
      return matchingData.ToString(index, count);
    }

    internal override void Release(int index)
    {
      matchingData.Release(index);
    }
  }

  /// <summary>
  /// Reads the characters of a string, so positions are string indexes and EndIndex is the string's
  /// length; a miss yields char.MinValue.
  /// </summary>
  [DebuggerStepThrough]
  class StringMatchingData : MatchingData<char>
  {
    private string str;

    internal StringMatchingData(string str)
    {
      this.str = str;
    }

    internal void Init(string value)
    {
      str = value;
    }

    internal override void LoadAll()
    {
    }

    internal override bool TryGetValue(int index, out char value)
    {
      if (index >= 0 && index < str.Length)
      {
        value = str[index];
        return true;
      }
      else
      {
        value = char.MinValue;
        return false;
      }
    }

    internal override int EndIndex
    {
      get { return str.Length; }
    }

    internal override int GetCount(int startIndex)
    {
      int length = str.Length - startIndex;
      return length < 0 ? 0 : length;
    }

    /// <summary>
    /// string.IndexOf searches count characters from startIndex and returns -1 when the character
    /// is absent.
    /// </summary>
    internal override int IndexOf(char item, int startIndex, int count)
    {
      return str.IndexOf(item, startIndex, count);
    }

    internal override void CopyTo(char[] items, int itemsIdx, int startIndex, int count)
    {
      str.CopyTo(startIndex, items, itemsIdx, count);
    }

    internal override string ToString(int index, int count)
    {
      // int.MaxValue means to the end; any other count takes exactly count characters.
      return count == int.MaxValue ? str.Substring(index) : str.Substring(index, count);
    }
  }

  /// <summary>
  /// Applies the ListMatchingData logic to a struct held by value. Calls through the constrained
  /// type parameter reach the struct's members without boxing it.
  /// </summary>
  class StructListMatchingData<T, TStruct> : MatchingData<T>
    where TStruct : struct, IList<T>
  {
    protected TStruct storage;

    internal StructListMatchingData(TStruct storage)
    {
      Init(storage);
    }

    internal void Init(TStruct storage)
    {
      this.storage = storage;
    }

    internal override void LoadAll()
    {
    }

    internal override bool TryGetValue(int index, out T value)
    {
      if (index >= 0 && index < storage.Count)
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
      get { return this.storage.Count; }
    }

    internal override int GetCount(int startIndex)
    {
      int count = this.storage.Count - startIndex;
      return count < 0 ? 0 : count;
    }

    internal override int IndexOf(T item, int startIndex, int count)
    {
      var comparer = EqualityComparer<T>.Default;
      for (; count-- > 0; startIndex++)
        if (comparer.Equals(this.storage[startIndex], item))
          return startIndex;

      return -1;
    }

    /// <summary>
    /// There is no List&lt;T&gt; path here; a full-length count uses the struct's CopyTo from its
    /// start.
    /// </summary>
    internal override void CopyTo(T[] items, int itemsIdx, int startIndex, int count)
    {
      if (this.storage.Count == count)
        this.storage.CopyTo(items, itemsIdx);
      else
        while (count-- > 0)
          items[itemsIdx++] = this.storage[startIndex++];
    }

    internal override string ToString(int index, int count)
    {
      return ListMatchingData<T>.ToString<TStruct>(index, count, this.storage, this.storage.Count);
    }
  }
}
