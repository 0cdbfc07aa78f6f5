/*
 * Turns an enumerator into a singly linked list that is built as it is walked. Each element is
 * read from the source once, and the chain can then be walked any number of times. A node's
 * pending tail is a FakePair holding the live enumerator. Reading Tail advances the enumerator,
 * creates the next real node, and passes the FakePair on to that node. The Memoize helpers take
 * the first element and return null for an empty source. The overloads that take a collection
 * check Count before enumerating and record the count in a CPair.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime.Collections
{
    [System.Diagnostics.DebuggerStepThrough]
	public static class Pair
	{
		public static IPair<T> Memoize<T>(IEnumerable<T> collection)
		{
			IEnumerator<T> e = collection.GetEnumerator();
			return e.MoveNext() ? new Pair<T>(e) : null;
		}
		/// <summary>
		/// A Count of zero returns null without ever calling GetEnumerator.
		/// </summary>
		public static ICPair<T> Memoize<T>(ICollection<T> collection)
		{
			int count;
			if ((count = collection.Count) > 0)
            {
				IEnumerator<T> e = collection.GetEnumerator();
				if (e.MoveNext())
					return new CPair<T>(e, count);
            }
            return null;
		}
		public static IPair<object> Memoize(IEnumerable collection)
		{
			IEnumerator e = collection.GetEnumerator();
			// LegacyEnumeratorWrapper gives the non-generic enumerator the IEnumerator<T> shape
			// that Pair needs.
			return e.MoveNext() ? new Pair<object>(new MatchingData.LegacyEnumeratorWrapper(e)) : null;
		}
		public static ICPair<object> Memoize(ICollection collection)
		{
			int count;
			if ((count = collection.Count) > 0)
            {
				IEnumerator e = collection.GetEnumerator();
				if (e.MoveNext())
					return new CPair<object>(new MatchingData.LegacyEnumeratorWrapper(e), count);
            }
            return null;
		}
	}

    [System.Diagnostics.DebuggerStepThrough]
	public class Pair<T> : IPair<T>
	{
		private readonly T head;
		/// <summary>
		/// A real node, null at the end, or a FakePair whose next element has not been read yet.
		/// </summary>
		private IPair<T> tail;

        public Pair(IEnumerator<T> e)
		{
			head = e.Current;
			tail = new FakePair(e);
		}
		public Pair(T head, IPair<T> tail)
		{
			this.head = head;
			this.tail = tail;
		}

		public T Head
		{
			get { return head; }
		}
		public IPair<T> Tail
		{
			get {
				// For [a,b], reading a.Tail moves to b and builds node b, which keeps the
				// FakePair. Reading b.Tail then finds no element and becomes null.
				if (tail is FakePair) {
					tail = tail.Tail;
					if (tail != null)
						tail = new Pair<T>(tail.Head, tail);
				}
				return tail;
			}
		}

		public IEnumerator<T> GetEnumerator ()
        {
            return new Enumerator(this);
		}
		IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator ();
		}

        [System.Diagnostics.DebuggerStepThrough]
		class FakePair : IPair<T>
		{
			readonly IEnumerator<T> e;
			public FakePair(IEnumerator<T> e)
			{
				this.e = e;
			}
			public T Head
			{
				get { return e.Current; }
			}
			public IPair<T> Tail
			{
				// Returns itself while the enumerator advances, so the caller can read Head as the
				// new current element.
				get { return e.MoveNext () ? this : null; }
			}
			public IEnumerator<T> GetEnumerator()
			{
				throw new NotSupportedException();
			}
			IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator ();
			}
		}
        
        [System.Diagnostics.DebuggerStepThrough]
		class Enumerator : IEnumerator<T>
		{
			IPair<T> pair;
			IPair<T> root;

			public Enumerator(IPair<T> root)
			{
				this.root = root;
			}

			public void Dispose()
			{
			}
			
			/// <summary>
			/// The first call yields the root, and each later call follows Tail, which may read the
			/// source. Current is default before the first move.
			/// </summary>
			public bool MoveNext()
            {
                if (pair != null)
                    return (pair = pair.Tail) != null;
                
                pair = root;
                root = null;
                return pair != null;
            }
            public void Reset()
            {
                throw new NotSupportedException ();
            }
			
			object IEnumerator.Current
            {
                get { return Current; }
            }
			public T Current
			{
				get {
                    return pair is null ? default : pair.Head;
				}
			}
		}
	}
}
