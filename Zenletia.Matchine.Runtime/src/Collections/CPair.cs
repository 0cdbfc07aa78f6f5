/*
 * Gives the lazily built pair chain a fixed element count so it can act as a read-only collection.
 * The count comes from the constructor, and CopyTo uses it to check that the destination has room,
 * while Contains and CopyTo walk the chain through Tail. Add, Clear and Remove throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
namespace Zenletia.Matchine.Runtime.Collections
{
    [System.Diagnostics.DebuggerStepThrough]
	public class CPair<T> : Pair<T>, ICPair<T>
	{
		/// <summary>
		/// Taken as the caller gives it; Count returns it without walking the chain.
		/// </summary>
		private readonly int count;

		public CPair(IEnumerator<T> e, int count)
            : base(e)
        {
			this.count = count;
		}
		public CPair(T head, IPair<T> tail, int count)
            : base(head, tail)
        {
			this.count = count;
		}

		public void Add (T item) { throw new NotSupportedException(); }
		public void Clear () { throw new NotSupportedException(); }

		public bool Contains (T item)
		{
            // A null item stops the walk at the first null Head, and any other item stops it at
            // the first Head the default comparer calls equal. Running off the end leaves t null,
            // which means not found.
            IPair<T> t = this;
            if (item == null) {
				while (t != null && t.Head != null)
                    t = t.Tail;
            }
            else {
				EqualityComparer<T> c = EqualityComparer<T>.Default;
				while (t != null && !c.Equals(item, t.Head))
                    t = t.Tail;
            }
			return t != null;
		}

		public void CopyTo (T[] array, int arrayIndex)
		{
			if (array == null)
				throw new NullReferenceException("array");
			if (arrayIndex < 0)
				throw new ArgumentOutOfRangeException("arrayIndex", "negative");
			int length = array.Length;
			if (length - arrayIndex < this.count)
				throw new ArgumentException ("arrayIndex");

			// Each Tail read can pull the next element from the underlying enumerator, so copying
			// may finish loading the chain.
			IPair<T> t = this;
			while (t != null) {
				array [arrayIndex++] = t.Head;
				t = t.Tail;
			}
		}
		public bool Remove (T item) { throw new NotSupportedException(); }

		public int Count
		{
			get { return count; }
		}
		public bool IsReadOnly
		{
			get { return true; }
		}
	}
}
