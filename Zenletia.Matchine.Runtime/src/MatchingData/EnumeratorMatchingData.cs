/*
 * Buffers items pulled from an enumerator so the matcher can read them by absolute index and back
 * up over them. Buffered items sit in storage from absolute index arrayOffset onward, and reads
 * past the end pull further items one at a time. Cursors report positions they may return to
 * through SignalSavedIndex, and only the smallest is kept. When the buffer fills, everything
 * before that position is dropped, or the whole buffer if none is saved. Cut drops input for good,
 * so later reads before the new offset throw; Release discards buffered items from an index
 * onward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zenletia.Matchine.Runtime.MatchingData
{
  [DebuggerStepThrough]
  abstract class EnumeratorMatchingData<T> : ArrayMatchingData<T>
  {
    /// <summary>
    /// Set to null by the base exhaustion handler; the source variants override that handler and
    /// keep it set.
    /// </summary>
    protected IEnumerator<T> enumerator;
    /// <summary>
    /// Absolute index held in storage[0], so a buffer position is the absolute index minus
    /// arrayOffset; it grows each time input is cut.
    /// </summary>
    protected int arrayOffset;
    /// <summary>
    /// int.MaxValue means no position is saved, which lets LoadNext drop the whole buffer when it
    /// fills.
    /// </summary>
    protected int savedIndex; // Always update the savedIndex if another SavedIndex with smaller index is observed
    /// <summary>
    /// Owner of savedIndex, compared by reference; only this owner can clear the saved position.
    /// </summary>
    protected object savedIndexOwner;
    /// <summary>
    /// Set by an explicit Cut; from then on, reads before arrayOffset throw instead of returning
    /// false.
    /// </summary>
    private bool cutDone;

    protected EnumeratorMatchingData()
    {
      Init();
    }

    /// <summary>
    /// Clears the saved position. It runs at construction, after each collection Init and after
    /// Cut.
    /// </summary>
    protected void Init()
    {
      savedIndex = int.MaxValue;
      savedIndexOwner = null;
    }

    /// <summary>
    /// Drains the rest of the enumerator into the buffer, doubling the buffer when full and never
    /// cutting, so every remaining item is kept. The exhaustion handler is not run here; the next
    /// LoadNext finds MoveNext false and runs it.
    /// </summary>
    internal override void LoadAll()
    {
      if (enumerator != null)
      {
        var cEnumerator = enumerator;
        var cStorage = storage;
        int length = this.length;
        if (cStorage == null)
          cStorage = new T[Collections.Cursor.InitialBufferSize];

        while (cEnumerator.MoveNext())
        {
          if (length == cStorage.Length)
          {
            T[] temp = new T[length << 1];
            Array.Copy(cStorage, temp, length);
            cStorage = temp;
          }

          cStorage[length++] = cEnumerator.Current;
        }

        storage = cStorage;
        this.length = length;
      }
    }

    protected virtual void OnEnumeratorExhausted()
    {
      enumerator = null;
    }

    /// <summary>
    /// Maps the absolute index to a buffer slot. Below the buffer it returns false, or throws after
    /// an explicit Cut. Beyond the buffer it loads items until it reaches the index or the input
    /// ends. Example: offset 10 and length 5 cover indexes 10 to 14; index 17 loads 15, 16 and 17
    /// and returns storage[7].
    /// </summary>
    internal override bool TryGetValue(int index, out T value)
    {
      int i = index - arrayOffset;
      if (i < 0)
      {
        if (cutDone)
          throw BacktrackingCutException(index);

        value = default(T);
        return false;
      }

      if (i >= length)
      {
        int currIndex;
        // Stops at the first loaded index not below index, or when LoadNext returns false with
        // currIndex -1.
        while (LoadNext(out currIndex) && currIndex < index) { }

        if (index != currIndex)
        {
          value = default(T);
          return false;
        }
        else
        {
          // Recomputed rather than using i, because LoadNext may have cut the buffer and moved
          // arrayOffset while loading.
          value = storage[index - arrayOffset];
        }
      }
      else
        value = storage[i];

      return true;
    }

    /// <summary>
    /// Builds the exception rather than throwing it, so callers write throw themselves. The message
    /// says explicitly if a Cut has happened and implicitly otherwise.
    /// </summary>
    private Exception BacktrackingCutException(int index)
    {
      string cutType = cutDone ? "explicitly" : "implicitly";
      return new InvalidOperationException($"Index {index} is out of range, the backtracking was {cutType} cut at index {arrayOffset}.");
    }

    /// <summary>
    /// Pulls one item, stores it at the buffer end and returns its absolute index. A full buffer is
    /// handled first: with no saved position it is emptied, and with a saved position above
    /// arrayOffset the part before that position is dropped. If the saved position equals
    /// arrayOffset the buffer doubles, and if it is below arrayOffset the call throws. Exhausted
    /// input runs OnEnumeratorExhausted and returns false with -1.
    /// </summary>
    private bool LoadNext(out int currentIndex)
    {
      if (enumerator != null)
      {
        if (enumerator.MoveNext())
        {
          var cStorage = storage;
          if (cStorage == null)
            cStorage = new T[Collections.Cursor.InitialBufferSize];
          else if (length == storage.Length)
          {
            int index = savedIndex;
            if (index == int.MaxValue)
            {
              // No position is saved, so nothing needs keeping; the buffer empties and the new
              // item goes to slot 0.
              CutInput(false, length);
            }
            else if (index > arrayOffset)
            {
              // Example: offset 0, four slots full, savedIndex 2. CutInput(false, 2) moves items 2
              // and 3 to slots 0 and 1 and sets offset 2 and length 2; the new item then lands in
              // slot 2 as absolute index 4.
              CutInput(false, index - arrayOffset);
            }
            else if (index == arrayOffset)
            {
              // The saved position is the first buffered item, so nothing can be dropped and the
              // buffer grows instead, for example from 4 slots to 8.
              var temp = new T[length << 1];
              Array.Copy(cStorage, temp, length);
              cStorage = temp;
            }
            else
            {
              // A saved position below arrayOffset is already gone from the buffer, so the call
              // throws.
              storage = cStorage;
              throw new InvalidOperationException();
            }
          }

          // currentIndex first takes the buffer slot and is then turned into an absolute index.
          cStorage[currentIndex = length++] = enumerator.Current;
          currentIndex = currentIndex + arrayOffset;
          storage = cStorage;
          return true;
        }

        OnEnumeratorExhausted();
      }

      currentIndex = -1;
      return false;
    }

    /// <summary>
    /// One past the last buffered absolute index. It grows as items load and equals the input's
    /// full length only once the input has ended.
    /// </summary>
    internal override int EndIndex
    {
      get
      {
        return length + arrayOffset;
      }
    }

    /// <summary>
    /// Counts only buffered items from startIndex and loads nothing. Example: offset 4, length 6
    /// and start 7 give 3.
    /// </summary>
    internal override int GetCount(int startIndex)
    {
      int count;
      if (startIndex >= arrayOffset)
      {
        count = length + arrayOffset - startIndex;
      }
      else
        throw BacktrackingCutException(startIndex);

      return count;
    }

    internal override int IndexOf(T value, int startIndex, int count)
    {
      if (startIndex < arrayOffset)
        throw BacktrackingCutException(startIndex);

      // The absolute start is turned into a buffer position; the base works on the buffer, and its
      // result is turned back into an absolute index.
      var index = base.IndexOf(value, startIndex - arrayOffset, count);
      return index < 0 ? index : index + arrayOffset;
    }

    /// <summary>
    /// Uses the same translation as IndexOf; the base copies from the buffer position.
    /// </summary>
    internal override void CopyTo(T[] items, int itemsIdx, int startIndex, int count)
    {
      if (startIndex < arrayOffset)
        throw BacktrackingCutException(startIndex);

      base.CopyTo(items, itemsIdx, startIndex - arrayOffset, count);
    }

    /// <summary>
    /// Keeps only the smallest saved position. A smaller index replaces it together with its owner.
    /// Otherwise, if oldOwner holds the current position, ownership passes to newOwner and the
    /// index stays. Example: 8 is saved by A; signal(5, A, B) saves 5 owned by B, and then
    /// signal(9, B, C) keeps 5, now owned by C.
    /// </summary>
    internal override void SignalSavedIndex(int index, object oldOwner, object newOwner)
    {
      if (index < savedIndex)
      {
        savedIndex = index;
        savedIndexOwner = newOwner;
      }
      else if (oldOwner == savedIndexOwner)
      {
        savedIndexOwner = newOwner;
      }
    }

    /// <summary>
    /// Only the current owner can clear the position, and the cast to object makes this a reference
    /// comparison. Positions signalled earlier are not restored, so nothing is saved until a new
    /// signal arrives.
    /// </summary>
    internal override void SignalUnsavedIndex<TOwner>(TOwner owner)
    {
      if ((object)owner == savedIndexOwner)
      {
        savedIndex = int.MaxValue;
        savedIndexOwner = null;
      }
    }

    /// <summary>
    /// Indexes below arrayOffset are ignored. Otherwise everything before index is dropped, the
    /// saved position is forgotten, and cutDone makes later reads before the new offset throw.
    /// </summary>
    internal sealed override void Cut(int index)
    {
      index = index - arrayOffset;
      if (index < 0)
        return;

      CutInput(true, index);
      Init();
      cutDone = true;
    }

    /// <summary>
    /// Shifts the items from buffer position index to the front and clears the vacated tail so
    /// dropped items are no longer referenced, then adds index to arrayOffset. Example: with length
    /// 6 and index 4, items 4 and 5 move to slots 0 and 1, slots 2 to 5 are cleared, and length
    /// becomes 2.
    /// </summary>
    private protected virtual void CutInput(bool isExplicit, int index)
    {
      Debug.Assert(0 <= index, "cIndex shoulnd't be negative");

      int count = length - index;
      Array.Copy(storage, index, storage, 0, count);
      Array.Clear(storage, count, index);
      arrayOffset += index;
      length = count;
    }

    /// <summary>
    /// Discards buffered items from the absolute index onward; the next items pulled from the
    /// enumerator then take those indexes. It throws once the base exhaustion handler has set the
    /// enumerator to null, and ignores indexes below arrayOffset.
    /// </summary>
    internal sealed override void Release(int index)
    {
      if (enumerator == null)
        throw new InvalidOperationException("Data from exhausted source can't be released.");

      index = index - arrayOffset;
      if (index < 0)
        return;

      ReleaseInput(index);
    }

    private protected virtual void ReleaseInput(int index)
    {
      Debug.Assert(0 <= index, "cIndex shoulnd't be negative");

      Array.Clear(storage, index, length - index);
      length = index;
    }

    private protected struct SavedIndex
    {
      public int Index;
      public int Count;
    }
  }

  [DebuggerStepThrough]
  sealed class GenericEnumeratorMatchingData<T> : EnumeratorMatchingData<T>
  {
    internal GenericEnumeratorMatchingData(IEnumerable<T> collection)
    {
      Init(collection);
    }

    internal void Init(IEnumerable<T> collection)
    {
      // Re-initialising always starts a fresh enumerator of the given collection at offset 0, so
      // nothing read from an earlier collection is returned for this one.
      enumerator = collection.GetEnumerator();
      arrayOffset = 0;
      length = 0;

      Init();
    }
  }

  /// <summary>
  /// Works like the plain generic version, but reports each cut and release to its source through
  /// OnCut. It keeps the enumerator after exhaustion, so Release still works then.
  /// </summary>
  [DebuggerStepThrough]
  sealed class GenericEnumeratorMatchingDataWithSource<T> : EnumeratorMatchingData<T>
  {
    private IMatchingSource<T> source;

    internal GenericEnumeratorMatchingDataWithSource(IMatchingSource<T> collection)
    {
      Init(collection);
    }

    internal void Init(IMatchingSource<T> collection)
    {
      source = collection;

      enumerator = collection.GetEnumerator();
      arrayOffset = 0;
      length = 0;

      Init();
    }

    protected override void OnEnumeratorExhausted()
    {
    }

    private protected override void CutInput(bool isExplicit, int index)
    {
      // The slice is built from arrayOffset and length before the base call changes them, so this
      // order matters.
      source.OnCut(new Collections.Slice<T>(this, index + arrayOffset, length - index + arrayOffset));
      base.CutInput(isExplicit, index);
    }

    private protected override void ReleaseInput(int index)
    {
      // Built before the base call shortens length.
      source.OnCut(new Collections.Slice<T>(this, index + arrayOffset, length - index + arrayOffset));
      base.ReleaseInput(index);
    }
  }

  /// <summary>
  /// Takes a struct collection through a constrained type parameter, so getting its enumerator does
  /// not box the struct; the enumerator is held as IEnumerator&lt;T&gt;.
  /// </summary>
  [DebuggerStepThrough]
  sealed class StructEnumMatchingData<T, TStruct> : EnumeratorMatchingData<T>
    where TStruct : struct, IEnumerable<T>
  {
    internal StructEnumMatchingData(TStruct collection)
    {
      Init(collection);
    }

    internal void Init(TStruct collection)
    {
      enumerator = collection.GetEnumerator();
      arrayOffset = 0;
      length = 0;

      Init();
    }
  }

  /// <summary>
  /// source is a copy of the struct passed in, so OnCut reaches that copy, not the caller's
  /// variable.
  /// </summary>
  [DebuggerStepThrough]
  sealed class StructEnumMatchingDataWithSource<T, TStruct> : EnumeratorMatchingData<T>
    where TStruct : struct, IEnumerable<T>, IMatchingSource<T>
  {
    private TStruct source;

    internal StructEnumMatchingDataWithSource(TStruct collection)
    {
      Init(collection);
    }

    internal void Init(TStruct collection)
    {
      source = collection;

      enumerator = collection.GetEnumerator();
      arrayOffset = 0;
      length = 0;

      Init();
    }

    protected override void OnEnumeratorExhausted()
    {
    }

    private protected override void CutInput(bool isExplicit, int index)
    {
      source.OnCut(new Collections.Slice<T>(this, index + arrayOffset, length - index + arrayOffset));
      base.CutInput(isExplicit, index);
    }

    private protected override void ReleaseInput(int index)
    {
      source.OnCut(new Collections.Slice<T>(this, index + arrayOffset, length - index + arrayOffset));
      base.ReleaseInput(index);
    }
  }

  /// <summary>
  /// Non-generic struct sequences, whose items are exposed as object through
  /// LegacyEnumeratorWrapper.
  /// </summary>
  [DebuggerStepThrough]
  sealed class StructEnumMatchingData<TStruct> : EnumeratorMatchingData<object>
    where TStruct : struct, System.Collections.IEnumerable
  {
    internal StructEnumMatchingData(TStruct collection)
    {
      Init(collection);
    }

    internal void Init(TStruct collection)
    {
      enumerator = new LegacyEnumeratorWrapper(collection.GetEnumerator());
      arrayOffset = 0;
      length = 0;

      Init();
    }
  }

  /// <summary>
  /// Non-generic sequences of any type, whose items are exposed as object.
  /// </summary>
  [DebuggerStepThrough]
  sealed class EnumMatchingData : EnumeratorMatchingData<object>
  {
    internal EnumMatchingData(System.Collections.IEnumerable collection)
    {
      Init(collection);
    }

    internal void Init(System.Collections.IEnumerable collection)
    {
      enumerator = new LegacyEnumeratorWrapper(collection.GetEnumerator());
      arrayOffset = 0;
      length = 0;

      Init();
    }
  }

  /// <summary>
  /// Each GetEnumerator call wraps a new enumerator taken from the wrapped sequence.
  /// </summary>
  [DebuggerStepThrough]
  class LegacyEnumerableWrapper : IEnumerable<object>
  {
    private readonly System.Collections.IEnumerable enumerable;

    public LegacyEnumerableWrapper(System.Collections.IEnumerable enumerable)
    {
      this.enumerable = enumerable;
    }

    public IEnumerator<object> GetEnumerator()
    {
      return new LegacyEnumeratorWrapper(enumerable.GetEnumerator());
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }
  }

  /// <summary>
  /// Adapts a non-generic enumerator to IEnumerator&lt;object&gt;. Both Current members return the
  /// same item, and MoveNext and Reset pass through.
  /// </summary>
  [DebuggerStepThrough]
  class LegacyEnumeratorWrapper : IEnumerator<object>
  {
    private readonly System.Collections.IEnumerator enumerator;

    public LegacyEnumeratorWrapper(System.Collections.IEnumerator enumerator)
    {
      this.enumerator = enumerator;
    }

    public object Current
    {
      get { return enumerator.Current; }
    }

    object System.Collections.IEnumerator.Current
    {
      get { return enumerator.Current; }
    }

    /// <summary>
    /// Non-generic enumerators need not be disposable, so disposal is forwarded only when the
    /// wrapped one implements IDisposable.
    /// </summary>
    public void Dispose()
    {
      var disposable = enumerator as IDisposable;
      if (disposable != null)
        disposable.Dispose();
    }

    public bool MoveNext()
    {
      return enumerator.MoveNext();
    }

    public void Reset()
    {
      enumerator.Reset();
    }
  }
}
