/*
 * Read-only view of a MatchingData window [startIndex, endIndex), where an endIndex of
 * Int32.MaxValue means open-ended and the data is loaded only as it is read. It hands out
 * Cursor<T>s carrying its parentSyncIndex. Through that pointer, the cursor's SyncParent or the
 * fragment's SyncParentAt and SyncParentAtEnd tell the creating cursor where matching stopped.
 * Count and GetCount ask the data and, for open-ended windows, can force loading. FragmentExt
 * builds fragments from common collection types, and DeepRecursionPatch reruns a rule on a
 * long-running task.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Matchine.Runtime.Collections
{
	[System.Diagnostics.DebuggerStepThrough]
	public readonly ref partial struct Fragment<T>
	{
		/// <summary>
		/// The fragment is passed with in because a ref struct cannot be boxed or stored in a field
		/// of a class.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public delegate TResult DeepRecursiveRule<TResult, TContext> (in Fragment<T> s, TContext context);

		internal readonly MatchingData.MatchingData<T> matchingData;
		private readonly int startIndex;
		private readonly int endIndex;
		private readonly unsafe void* parentSyncIndex;

		internal unsafe Fragment(MatchingData.MatchingData<T> matchingData, int startIndex, int endIndex)
			: this(matchingData, startIndex, endIndex, null)
		{
		}
        internal unsafe Fragment(MatchingData.MatchingData<T> matchingData, int startIndex, int endIndex, void* parentSyncIndex)
        {
            // Bounds are checked against the data's EndIndex, and a start equal to it is an empty
            // window. With EndIndex 10, start 10 passes, start 11 throws, end 12 throws and
            // Int32.MaxValue passes.
            int count = matchingData.EndIndex;
            if (startIndex < 0 || startIndex > count)
                throw new ArgumentOutOfRangeException(nameof(startIndex));
            if (endIndex < 0 || endIndex != Int32.MaxValue && endIndex > count)
                throw new ArgumentOutOfRangeException(nameof(endIndex));

			this.matchingData = matchingData;
            this.startIndex = startIndex;
            this.endIndex = endIndex;
			this.parentSyncIndex = parentSyncIndex;
        }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool MλAlloc(ref CursorForFragment<T> en)
        {
			// Builds a cursor on first use and afterwards only rewinds it; the return value is
			// always true.
			if (en.c.IsNull)
            	en.c = GetCursor();
			else
				en.c.Init();
        	return true;
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
        public bool MλIsEmpty() => GetCount(desiredCount: 1) < 1;
        
		/// <summary>
		/// Converts the data's absolute result to a relative index. If the data reports -1 and the
		/// start is 3, the value -4 is clamped to -1.
		/// </summary>
		public int IndexOf(T item) => Math.Max(-1, matchingData.IndexOf(item, startIndex, Count) - startIndex);

		public T this[int index]
        {
            get
            {
                // For an open-ended window the bound is huge, so the data alone decides whether
                // the item exists.
                if (index < endIndex - startIndex && matchingData.TryGetValue(startIndex + index, out T retVal))
					return retVal;
				
				throw new IndexOutOfRangeException();
             }
            set => throw new NotSupportedException();
        }
    
		public void CopyTo(T[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));
            if (arrayIndex < 0)
                throw new ArgumentOutOfRangeException();

            int count = Count;
            if (count > array.Length - arrayIndex)
                throw new ArgumentException();

            matchingData.CopyTo(array, arrayIndex, startIndex, count);
        }


        /// <summary>
        /// If the data has nothing from start, the result is 0. If the window is open-ended, the
        /// result is whatever count the data reports from start. Otherwise it is the window length
        /// end - start.
        /// </summary>
        public int Count
		{
			get
			{
				int start, end;
				int datacount = matchingData.GetCount(start = startIndex);
                return datacount == 0 || (end = endIndex) == Int32.MaxValue ? datacount : end - start;
			}
		}
		/// <summary>
		/// For an open-ended window, a positive desiredCount is met from what is loaded or by
		/// probing item desiredCount-1, which returns exactly desiredCount. A count of zero or less
		/// loads everything. Otherwise the result is the data's count. For example, desiredCount 1
		/// on an empty source fails the probe and returns 0.
		/// </summary>
		public int GetCount(int desiredCount)
		{
			int start, end;
			int datacount = matchingData.GetCount(start = startIndex);
			if ((end = endIndex) == Int32.MaxValue) {
				if (desiredCount > 0) {
					if (datacount >= desiredCount)
						return datacount;
					if (matchingData.TryGetValue(start + (desiredCount-1), out _))
						return desiredCount;
				}
				else
					matchingData.LoadAll();
				return matchingData.GetCount(start);
			}
			else
				 return datacount > 0 ? end-start : 0;
		}

		public void Cut(int index) => matchingData.Cut(startIndex);

		/// <summary>
		/// Each cursor starts before the first item and reports through this fragment's
		/// parentSyncIndex.
		/// </summary>
		public unsafe Cursor<T> GetCursor() => new Cursor<T>(matchingData, startIndex, endIndex, parentSyncIndex);
		[EditorBrowsable(EditorBrowsableState.Never)]
		public Cursor<T> GetEnumerator() => GetCursor();

        /// <summary>
        /// Gives null for a default fragment that has no data.
        /// </summary>
        public override string ToString() => matchingData?.ToString(startIndex, Count);

		public List<T> ToList()
		{
			List<T> list = new List<T>(Count);

			foreach (var x in this)
				list.Add(x);

			return list;
		}
        public T[] ToArray()
        {
			// GetCount(0) loads everything first, so the array is sized exactly.
			int count = GetCount(0);
			T[] array = new T[count];
			matchingData.CopyTo(array, itemsIdx: 0, startIndex, count);
			return array;
        }
		public TCollection ToCollection<TCollection>(Func<int,TCollection> factory, Action<TCollection,int,T> add)
		{
			int count = Count;
			TCollection collection = factory(count);
			int i=0;

			foreach (var x in this)
				add(collection, i++, x);

			return collection;
		}
        public ImmutableArray<T> ToImmutableArray()
        {
            // The capacity must equal the number of items added, because MoveToImmutable throws
            // when count and capacity differ.
            var b = ImmutableArray.CreateBuilder<T>(GetCount(0));
            foreach (var x in this)
				b.Add(x);
			return b.MoveToImmutable();
        }
        public ImmutableList<T> ToImmutableList()
        {
            var b = ImmutableList.CreateBuilder<T>();
            foreach (var x in this)
				b.Add(x);
			return b.ToImmutable();
        }

		public TCollection ToCollection<TCollection,TFactory>(Func<int,TFactory> factory, Action<TFactory,int,T> add, Func<TFactory,TCollection> toImmutable)
		{
			int count = Count;
			TFactory builder = factory(count);
			int i=0;

			foreach (var x in this)
				add(builder, i++, x);

			return toImmutable(builder);
		}

        /// <summary>
        /// Stores Int32.MinValue in the parent's slot, and the parent's Sync turns that into
        /// MoveEnd.
        /// </summary>
        public unsafe void SyncParentAtEnd()
		{
			if (parentSyncIndex != null)
				Cursor.MoveEnd(ref GetParentSyncIndex());
		}
        /// <summary>
        /// The position is relative and may equal the window length. In a fragment starting at 4,
        /// position 2 makes the parent's Sync move to 6. The checks still throw when there is no
        /// parent slot.
        /// </summary>
        public unsafe void SyncParentAt(int position)
		{
			if (position < 0)
				throw new ArgumentException("Position can't be negative");

			int idx = startIndex + position;
			
			if (idx > endIndex)
				throw new ArgumentException("Can't set position beyond the end of the fragment");
			
            if (parentSyncIndex != null)
    			Cursor.Reset(ref GetParentSyncIndex(), idx);
		}
		/// <summary>
		/// A fragment made by a TopCursor holds the marker pointer; its parent's slot is in the
		/// matching data.
		/// </summary>
		private unsafe ref int GetParentSyncIndex()
		{
			if (parentSyncIndex == Cursor.MatchingDataSyncIndex)
				return ref matchingData.SyncIndex;
			return ref *(int*)parentSyncIndex;
		}
		/// <summary>
		/// Turns a relative position into an absolute index in the data.
		/// </summary>
		public int GetIndex(int position) => startIndex + position;
        
        /// <summary>
        /// Start and end are absolute data indices and are not offset by this fragment's start.
        /// </summary>
        public Slice<T> GetSlice(int start, int end)
        {
            if (start < 0)
                throw new ArgumentOutOfRangeException($"Slice start cannot be {start}.", nameof(start));
            if (end < start)
                throw new ArgumentOutOfRangeException($"Slice boundaries cannot be [{start}, {end}].", nameof(end));

            return new Slice<T>(matchingData, start, end);
        }


		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe TResult DeepRecursionPatch<TResult, TContext>(DeepRecursiveRule<TResult,TContext> rule, TContext context, CancellationToken cancellationToken)
		{
			var state = new FragmentData<TResult,TContext>{
	            matchingData = matchingData,
		        startIndex = startIndex,
		        endIndex = endIndex,
		        parentSyncIndex = parentSyncIndex,

                rule = rule,
                context = context
			};
			Task<TResult> t = Task.Factory.StartNew(static state => {
				var info = (FragmentData<TResult,TContext>)state;
				var fragment = new Fragment<T>(info.matchingData, info.startIndex, info.endIndex, info.parentSyncIndex);
				return info.rule(fragment, info.context);
			}, state, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			return t.GetAwaiter().GetResult();
		}

        /// <summary>
        /// The slice's end is its start plus its count.
        /// </summary>
        public static implicit operator Fragment<T>(Slice<T> slice)
            => new Fragment<T>(slice.MatchingData, slice.StartIndex, slice.Count+slice.StartIndex);


		/// <summary>
		/// Plain copy of the fragment's fields and the rule, so they can travel as the task's
		/// object state.
		/// </summary>
		private struct FragmentData<TResult,TContext>
		{
            public MatchingData.MatchingData<T> matchingData;
	        public int startIndex;
	        public int endIndex;
            public unsafe void* parentSyncIndex;

			public DeepRecursiveRule<TResult,TContext> rule;
			public TContext context;
		}
	}
}

namespace Zenletia.Matchine.Runtime.Collections
{
	public static class FragmentExt
	{
		/// <summary>
		/// Open-ended: items are pulled from the enumerator only when read.
		/// </summary>
		public static Fragment<T> ToFragment<T>(this IEnumerable<T> enumerable)
			=> new Fragment<T>(new MatchingData.GenericEnumeratorMatchingData<T>(enumerable), 0, Int32.MaxValue);
		/// <summary>
		/// Bounded by the array length.
		/// </summary>
		public static Fragment<T> ToFragment<T>(this T[] array)
			=> new Fragment<T>(new MatchingData.ArrayMatchingData<T>(array), 0, array.Length);
		/// <summary>
		/// Loads the collection now and bounds by its Count; items added later fall outside the fragment.
		/// </summary>
		public static Fragment<T> ToFragment<T>(this ICollection<T> collection)
		{
			var data = new MatchingData.GenericEnumeratorMatchingData<T>(collection);
			data.LoadAll();
			return new Fragment<T>(data, 0, collection.Count);
		}
		/// <summary>
		/// Bounded by the list's count at the time of the call.
		/// </summary>
		public static Fragment<T> ToFragment<T>(this IList<T> list)
			=> new Fragment<T>(new MatchingData.ListMatchingData<T>(list), 0, list.Count);
		public static Fragment<T> ToFragment<T>(this ImmutableArray<T> array)
			=> new Fragment<T>(new MatchingData.StructListMatchingData<T,ImmutableArray<T>>(array), 0, array.Length);
	}
}
