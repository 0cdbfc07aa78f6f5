/*
 * Walks a MatchingData forward from a start index with no upper bound, caching the current item in
 * Value, and keeps a stack of saved positions for backtracking. Save pushes the current position
 * and tells the data about it; Restore returns to the top entry; Rollback pops it and returns
 * there; Commit pops it and stays put. Once the stack empties, the data is told that no positions
 * remain saved. CreateFragment writes the current position into the data's syncIndex, which Sync
 * later reads to reposition the cursor.
 */
using Zenletia.Matchine.Runtime.MatchingData;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zenletia.Matchine.Runtime.Collections
{
    /// <summary>
    /// "Current" is a pointer to the current item (readonly).
    /// "Index" is a zero based index (readonly) to the current item indicating how many calls have been made to MoveNext() since reset.
    /// "Reset()" restets the cursor to the position just before its start index.
    /// "Save/Commit/Rollback" allows to save multiple states and commit or rollback.
    /// </summary>
    [StructLayout(LayoutKind.Auto), DebuggerStepThrough, DebuggerDisplay("Current = {Value}")]
    public struct TopCursor<T> : ICursor<T>
    {

        /// <summary>
        /// Position relative to startIndex: with startIndex 5 and index 7 this gives 2, and -1
        /// means the cursor is before the first item.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int Index => index - startIndex;
        public int RootIndex => index;

        public bool IsNull => MatchingData is null;

        public T Current => Value;

        /// <summary>
        /// On failure the increment is undone, so the cursor stays on its last item; because
        /// EndIndex is int.MaxValue, index also cannot overflow.
        /// </summary>
        public bool MoveNext() {
            ref var i = ref index;
            if(++i < EndIndex && MatchingData.TryGetValue(index, out Value)) return true;
            --i;
            return false;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void MoveEnd() {
            // EndIndex is int.MaxValue, so this steps through the data to the last item and clears
            // Value.
            while(MoveNext()) { }
            Value = default;
        }

        /// <summary>
        /// Reads the item at an offset from the current absolute index without moving the cursor; a
        /// negative target yields default and false.
        /// </summary>
        internal bool GetRelativeItem(int relativeOffset, out T item) {
            var i = index + relativeOffset;
            if(i >= 0 && i < EndIndex) return MatchingData.TryGetValue(i, out item);
            item = default!;
            return false;
        }

        public void Reset() => Reset(startIndex - 1);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool Reset(int newIndex) {
            if(newIndex == index) return true;
            if(newIndex == startIndex - 1) {
                index = newIndex;
                Value = default;
            } else {
                if(newIndex < startIndex) throw new InvalidOperationException($"Cursor starts at {startIndex}, cannot set position to {newIndex}.");
                var backup = index;
                index = newIndex - 1;
                if(!MoveNext()) {
                    index = backup;
                    return false;
                }
            }
            return true;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void CreateSlice(int startIndex, ref Slice<T> slice) {
            if(startIndex < this.startIndex)
                throw new ArgumentException($"must be greather or equal to {this.startIndex}.", nameof(startIndex));
            // The slice ends right after the current item: with startIndex 2 and the cursor at 5,
            // it covers absolute items 2..5, four elements.
            slice = new(MatchingData, startIndex, index + 1);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public unsafe Fragment<T> CreateFragment() {
            MatchingData.syncIndex = index;
            return new(this.MatchingData, index + 1, EndIndex, Cursor.MatchingDataSyncIndex);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public unsafe Fragment<TNew> CreateFragment<TNew>() where TNew : T {
            MatchingData.syncIndex = index;
            return new(new MatchingDataConverter<T, TNew>(this.MatchingData), index + 1, EndIndex, Cursor.MatchingDataSyncIndex);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Save() {
            Cursor.Entry[]? lastStack = stack;
            Cursor.Push(index, ref stack, ref top);
            this.MatchingData.SignalSavedIndex(index == startIndex - 1 ? startIndex : index, lastStack, stack);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Restore() => Reset(stack![top].Index);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Commit() {
            Cursor.Pop(stack, ref top);
            if(top < 0) this.MatchingData.SignalUnsavedIndex(stack);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Rollback() {
            Reset(Cursor.Pop(stack, ref top));
            if(top < 0) this.MatchingData.SignalUnsavedIndex(stack);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Cut() => this.MatchingData.Cut(index);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Sync() {
            var si = this.MatchingData.syncIndex;
            if(si >= 0) Reset(si);
            else if(Cursor.IsMoveEnd(si)) MoveEnd();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SyncParent() { }

        public void Release(uint offset = 0) {
            // The sum is computed in long so a large offset does not overflow before the cast. A
            // negative result, such as index -1 before the first item, is clamped to 0; index 4
            // with offset 2 passes 6.
            var i = (int)(index + (long)offset);
            this.MatchingData.Release(i < 0 ? 0 : i);
        }

        /// <summary>
        /// The cursor has no upper bound and runs until the data has no further item.
        /// </summary>
        private const  int EndIndex = int.MaxValue;

        internal readonly MatchingData<T> MatchingData;
        private readonly int startIndex;
        /// <summary>
        /// Absolute position in MatchingData; startIndex - 1 means before the first item.
        /// </summary>
        private int index;
        private Cursor.Entry[]? stack;
        /// <summary>
        /// Index of the top saved entry in stack; -1 when nothing is saved.
        /// </summary>
        private int top;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public T Value;

        internal TopCursor(MatchingData<T> matchingData) : this(matchingData, 0) { }

        /// <summary>
        /// Rejects null data and a negative startIndex, then positions the cursor just before
        /// startIndex with an empty save stack.
        /// </summary>
        internal TopCursor(MatchingData<T> matchingData, int startIndex) {
            if(ReferenceEquals(matchingData, null)) throw new ArgumentNullException(nameof(matchingData));
            this.MatchingData = matchingData;
            if(startIndex < 0) throw new ArgumentOutOfRangeException(nameof(startIndex));
            this.startIndex = startIndex;
            index = startIndex - 1;
            Value = default!;
            stack = null;
            top = -1;
        }

        /// <summary>
        /// Returns the cursor to its just-constructed position and empties the save stack so it can
        /// be reused.
        /// </summary>
        internal void Init() {
            Reset(startIndex - 1);
            Cursor.Clear(stack, ref top);
        }
    }
}
