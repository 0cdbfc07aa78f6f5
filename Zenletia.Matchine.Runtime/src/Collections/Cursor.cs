/*
 * Lets a matcher walk a window [startIndex, endIndex) of a MatchingData and backtrack within it.
 * The static Cursor class holds shared helpers: an encoding for sync positions and a run-length
 * stack of saved positions. The Cursor<T> struct starts one step before its window and loads Value
 * on each successful move. Save, Commit and Rollback push and pop positions on the stack, and they
 * signal the matching data when saving starts, when the stack array is replaced and when the last
 * saved position is dropped. CreateFragment gives a child fragment the address of this cursor's
 * syncIndex, so the child can write back where it stopped, and Sync then moves this cursor there.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Zenletia.Matchine.Runtime.Collections
{
	public class Cursor
	{
		public static int InitialBufferSize = 128;
		/// <summary>
		/// Marker pointer, distinct from null, meaning the parent's sync slot is
		/// MatchingData.SyncIndex rather than another cursor's field.
		/// </summary>
		internal unsafe static readonly void* MatchingDataSyncIndex = (void*) -1;

		/// <summary>
		/// An endIndex equal to this marks an open-ended window whose last item is found only by
		/// reading.
		/// </summary>
		internal const int INFINITE = Int32.MaxValue;
		/// <summary>
		/// Sync slots encode their meaning this way: a value of zero or more is a position to move
		/// to, Int32.MinValue means move to the end, and -1 means nothing to do.
		/// </summary>
		internal static void Reset(ref int syncIndex, int position)
		{
			syncIndex = position;
		}
		internal static void MoveEnd(ref int syncIndex)
		{
			syncIndex = Int32.MinValue;
		}
		internal static bool IsMoveEnd(int syncIndex) => syncIndex == Int32.MinValue;
		
		/// <summary>
		/// One run of equal saved positions. Saving 5 twice and then 7 gives [(5,2),(7,1)] with top
		/// 1.
		/// </summary>
		internal struct Entry
		{
			public int Index;
			public int Count;
		}
		/// <summary>
		/// A top of -1 means empty. The array is made lazily with 4 entries, and slots above top
		/// always have Count 0, so the increment below starts a fresh entry at 1.
		/// </summary>
		internal static void Push(int index, ref Entry[] stack, ref int top)
		{
			int newTop = top;
			if (newTop < 0) {
				newTop = top = 0;
		 		if (stack == null)
		 			stack = new Entry[4];
			}
			else {
				ref Entry entry = ref stack[newTop];
				// Saving the same position again lengthens the top run instead of using a new
				// slot.
				if (entry.Index == index) {
					entry.Count++;
					return;
				}
				// Doubles when full. With length 4 and top 3, newTop becomes 4 and the array grows
				// to 8.
				if (++newTop == stack.Length)
					Array.Resize(ref stack, newTop * 2);
			}
			ref Entry e = ref stack[newTop];
			e.Index = index;
			e.Count++;
			top = newTop;
		}
		/// <summary>
		/// Returns the top run's position and shortens it; the entry is dropped only when its count
		/// reaches zero. Needs top of 0 or more.
		/// </summary>
		internal static int Pop(Entry[] stack, ref int top)
		{
			ref Entry entry = ref stack[top];
			int index = entry.Index;
			ref int refCount = ref entry.Count;
			int count = refCount-1;
			refCount = count;
			if (count == 0)	--top;
			return index;
		}

		/// <summary>
		/// Zeroes the used slots so a later Push counts from zero again. With top at -1 the array
		/// is not read, so a null stack passes through.
		/// </summary>
		internal static void Clear(Entry[] stack, ref int top)
		{
			if (top == 0)
				stack[top] = default;
			else if (top > 0)
				Array.Clear(stack, 0, top+1);
			top = -1;
		}
	}

    /// <summary>
    /// A mutable struct. Copies keep their own index and top but share the same stack array
    /// reference.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    [System.Diagnostics.DebuggerDisplay("Current = {Value}")]
    [System.Diagnostics.DebuggerStepThrough]
    public struct Cursor<T> : ICursor<T>
    {
		private readonly MatchingData.MatchingData<T> matchingData;
		private readonly int startIndex;
		/// <summary>
		/// Absolute position of the current item; startIndex-1 means before the first item.
		/// </summary>
		private int index;
		/// <summary>
		/// Exclusive end, or Cursor.INFINITE for an open-ended window.
		/// </summary>
		private readonly int endIndex;
		/// <summary>
		/// Slot whose address is given to child fragments; the encoding is the one used by
		/// Cursor.Reset and Cursor.MoveEnd.
		/// </summary>
		private int syncIndex;
		/// <summary>
		/// Null, Cursor.MatchingDataSyncIndex, or the address of a parent cursor's syncIndex.
		/// Writes through it reach the storage the address was taken from, not later copies of that
		/// cursor.
		/// </summary>
		private readonly unsafe void* parentSyncIndex;
		private int top;
		private Cursor.Entry[] stack;

		internal unsafe Cursor(MatchingData.MatchingData<T> matchingData, int startIndex, int endIndex, void* parentSyncIndex)
		{
			if (matchingData == null)
				throw new ArgumentNullException("matchingData");
			if (startIndex < 0)
				throw new ArgumentException("Negative startIndex");
			if (endIndex < 0)
				throw new ArgumentException("Negative endIndex");
            
			this.matchingData = matchingData;
			this.startIndex = startIndex;
			this.endIndex = endIndex;
			// Placed one before the start, so the first MoveNext lands on startIndex.
			index = startIndex-1;
			this.parentSyncIndex = parentSyncIndex;
			Value = default;
			syncIndex = -1;
			stack = null;
			top = -1;
		}

		/// <summary>
		/// Rewinds and empties the save stack while keeping its array, so a cursor can be reused
		/// without allocating.
		/// </summary>
		internal void Init()
		{
			Reset(startIndex-1);
			Cursor.Clear(stack, ref top);
		}
        public int Index
        {
            // Relative to the window, so it is -1 before the first item.
            get => index - startIndex;
        }
		public int RootIndex
		{
			get => index;
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public T Value;
        internal MatchingData.MatchingData<T> MatchingData
        {
            get => matchingData;
        }
        public bool IsNull
        {
            get => matchingData == null;
        }

        public T Current => Value;

        public bool MoveNext()
        {
            // If the move fails, the index is stepped back so the cursor stays on the last item it
            // reached.
            int newIndex = ++index;
            if (newIndex < endIndex && matchingData.TryGetValue(index, out Value))
                return true;

            --index;
            return false;
        }
        public void MoveEnd()
        {
            // Puts the cursor on the last item of its range, so Value is cleared rather than
            // loaded. An open-ended range has to step through the data to find its last item.
            if (endIndex == Cursor.INFINITE) {
                while (MoveNext()) { }
            }
            else
                index = endIndex - 1;
            Value = default;
        }
        /// <summary>
        /// The offset applies to the absolute index, and the lower bound is 0, not startIndex. With
        /// index 5 and offset -2, item 3 is read even when the window starts at 4.
        /// </summary>
        internal bool GetRelativeItem(int relativeOffset, out T item)
		{
            int newIndex = index + relativeOffset;
            if (newIndex >= 0 && newIndex < endIndex)
                return matchingData.TryGetValue(newIndex, out item);

            item = default;
            return false;
		}
        public void Reset() => Reset(startIndex-1);
		public bool Reset(int newIndex)
		{
			// Moving to startIndex-1 clears Value without reading. Any target below that throws.
			// Other targets step to the item before and call MoveNext to load Value, and if that
			// fails the old index comes back and false is returned.
			if (newIndex == index)
				return true;

			if (newIndex == startIndex-1) {
				index = newIndex;
 				Value = default;
			}
			else {
				if (newIndex < startIndex)
					throw new InvalidOperationException($"Cursor starts at {startIndex}, cannot set position to {newIndex}.");
				int oldIndex = index;
				index = newIndex - 1;
				if (!MoveNext()) {
					index = oldIndex;
					return false;
				}
			}
			return true;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
        public void CreateSlice(int startIndex, ref Slice<T> slice)
        {
            if (startIndex < this.startIndex)
                throw new ArgumentException($"must be greather or equal to {this.startIndex}.", nameof(startIndex));
            
            slice = new Slice<T>(matchingData, startIndex, index+1);
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
        public unsafe Fragment<T> CreateFragment()
        {
            // Records the current position first, so that if the child never reports back, a later
            // Sync returns here. The child starts at the next item and shares this endIndex.
            syncIndex = index;
            return new Fragment<T>(matchingData, index+1, endIndex, parentSyncIndex: Unsafe.AsPointer(in syncIndex));
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
        public unsafe Fragment<TNew> CreateFragment<TNew>() where TNew : T
        {
            // Same as the fragment above, but it reads the data through a converter typed as TNew.
            syncIndex = index;
            return new Fragment<TNew>(new MatchingData.MatchingDataConverter<T, TNew>(matchingData), index+1, endIndex, parentSyncIndex: Unsafe.AsPointer(in syncIndex));
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
        public void Save()
        {
            // The old reference is kept so a Push that reallocated the array can be detected.
            Cursor.Entry[] prevStack = stack;
            Cursor.Push(index, ref stack, ref top);
            // First save on an empty stack: the data is told the position to keep, with the
            // before-start position mapped to startIndex. A later save that replaced the array
            // passes Int32.MaxValue along with the old and new arrays.
            if (top == 0 && stack[top].Count == 1) {
            	matchingData.SignalSavedIndex(index == startIndex-1 ? startIndex : index, prevStack, stack);
            }
            else if (!(prevStack == stack)) {
                matchingData.SignalSavedIndex(Int32.MaxValue, prevStack, stack);
            }
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
        public void Restore() => Reset(stack[top].Index);
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Commit()
        {
            // Drops one saved position without moving. Once the stack is empty, the data is told
            // saving has ended.
            Cursor.Pop(stack, ref top);
            if (top < 0) {
				matchingData.SignalUnsavedIndex(stack);
            }
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
        public void Rollback()
        {
            // Pops the most recent saved position and moves back to it.
            Reset(Cursor.Pop(stack, ref top));
            if (top < 0) {
				matchingData.SignalUnsavedIndex(stack);
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Rollback(int index)
        {
            Reset(index);
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
        public void Cut() => matchingData.Cut(index);
		[EditorBrowsable(EditorBrowsableState.Never)]
        public void Sync()
        {
			if (syncIndex >= 0)
				Reset(syncIndex);
			else if (Cursor.IsMoveEnd(syncIndex))
				MoveEnd();
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
        public unsafe void SyncParent()
        {
			// Writes this cursor's position into the parent's sync slot; a TopCursor parent keeps
			// its slot in the matching data.
			if (parentSyncIndex == Cursor.MatchingDataSyncIndex)
				matchingData.SyncIndex = index;
			else if (parentSyncIndex != null)
				*(int*)parentSyncIndex = index;
        }

        
        /// <summary>
        /// The sum is computed in long and clamped at 0. A cursor before a start of 0 has index -1,
        /// so with offset 0 it releases 0.
        /// </summary>
        public void Release(uint offset = 0)
        {
            int releasedIndex = (int) ((long) index + offset);
			matchingData.Release(releasedIndex < 0 ? 0 : releasedIndex);
        }
    }
}
