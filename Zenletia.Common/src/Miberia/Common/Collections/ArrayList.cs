using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Miberia.Common.Collections; 

/// <summary> Represents a strongly typed list of objects that can be accessed by index. As many of the methods in the
/// .NET <see cref="List{T}"/> do, it can have better performance in some operations. Additionally, a large chunk 
/// of functionality was added. </summary>
[DebuggerDisplay("Count = {" + nameof(Count) + "}")]
public class ArrayList<T>: IList<T> {
	/// <summary>
	/// One shared empty array per T, so empty lists allocate nothing until the first insert.
	/// </summary>
	private static readonly T[] empty = System.Array.Empty<T>();

	private T[] data;
	private int count;
	private short version;
	/// <summary>
	/// In stack mode storage stays bottom-to-top, but every public index counts from the top: index
	/// 0 is the last item pushed.
	/// </summary>
	private readonly bool isStack;

	#region Constructors
	/// <summary> Initializes a new instance of the ArrayList{T} class that is empty and has the default initial capacity.
	/// </summary>
	public ArrayList() : this(0, false) { }

	public ArrayList(bool isStack) : this(0, isStack) {  }

	/// <summary> Initializes a new instance of the ArrayList{T} class that is empty and has the specified initial capacity.
	/// </summary>
	/// <param name="capacity">The number of elements that the new list can initially store.</param>
	public ArrayList(int capacity, bool isStack = false) {
		this.isStack = isStack;
		data = capacity == 0 ? empty : new T[capacity];
	}
	#endregion

	public struct Enumerator: IEnumerator<T> {
		private readonly ArrayList<T> array;
		private int index;
		private readonly short version;
		private bool isValid;

		internal Enumerator(ArrayList<T> array) {
			this.array = array;
			// A stack enumerates from count down to 0, yielding the newest item first.
			index = array.isStack ? array.count : -1;
			version = array.version;
			isValid = false;
		}

		public T Current => isValid ? array.data[index] : default!;
		object IEnumerator.Current => Current!;

		public void Dispose() { }

		public bool MoveNext() {
			if(version != array.version)
				throw new InvalidOperationException("Concurrent modification.");

			int tmpIdx = index;
			// On failure the index is restored, so repeated MoveNext calls past the end keep
			// returning false.
			bool result = (isValid = array.isStack ? --index >= 0 : ++index < array.count);
			if(result)
				return true;

			index = tmpIdx;
			return false;
		}

		void IEnumerator.Reset() {
			index = array.isStack ? array.count : -1;
		}
	}

	#region IList<T>

	#region Collection for-each via GetArray
	/// <summary> Represents a read-only list of objects that can be accessed by index. </summary>
	public readonly struct Array {
		private readonly ArrayList<T> array;
		internal Array(ArrayList<T> array) => this.array = array;
		/// <summary> Gets the value at the given index. This index is not relative when <see cref="Array"/>
		/// is enumerated by <see cref="GetEnumerator"/>. </summary>
		public T this[int index] {
			get {
				var array = this.array;
				
				int idx = array.count;
				// With count 5 in a stack, index 0 maps to slot 4; negative indexes are not
				// checked here and fall to the array's own bounds check.
				if(array.isStack)
					index = idx - index - 1;

				if(index >= idx)
					throw new IndexOutOfRangeException();

				return array.data[index];
			}
		}
		/// <summary> Gets the number of elements in the collection. </summary>
		public int Count => array.count;
		/// <summary> Returns the first item, or default if the collection is empty. </summary>
		public T FirstOrDefault() => Count <= 0 ? default! : this[0];
		/// <summary> Enumerator over this list. </summary>
		public Enumerator GetEnumerator() => new Enumerator(array);
		public struct Enumerator {
			private readonly ArrayList<T> array;
			private readonly int count;
			private readonly int version;
			private int index;

			internal Enumerator(ArrayList<T> array) {
				this.array = array;
				version = array.version;
				if(array.isStack)
					count = -(index = array.count);
				else {
					index = -1;
					count = array.count;
				}
			}

			public bool MoveNext() {
				if(version != array.version)
					throw new InvalidOperationException("Concurrent modification.");

				return count >= 0 ? ++index < count : --index >= 0;
			}
		}
	}

	/// <summary> Gets a read-only list of items in this list. Reads will be faster when performing a
	/// foreach (as compared to a foreach over <see cref="ArrayList{T}"/> directly.) </summary>
	public Array GetArray() => new Array(this);
	#endregion

	IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	/// <summary> Enumerator over this list. </summary>
	public Enumerator GetEnumerator() => new Enumerator(this);

	public void Add(T value) {
		EnsureCapacity(count + 1, count);
		data[count++] = value;
		version++;
	}

	public void Add(in T value) {
		EnsureCapacity(count + 1, count);
		data[count++] = value;
		version++;
	}

	public void Push(T value) => Add(value);
	public void Push(in T value) => Add(in value);

	public T Peek() {
		CheckNotEmpty();
		return data[count - 1];
	}

	public void Pop() {
		CheckNotEmpty();
		// Clears the vacated slot so the array keeps no reference to the popped item; Pop and Push
		// do not bump version.
		data[--count] = default!;
	}

	public void Pop(out T value) {
		CheckNotEmpty();
		ref T item = ref data[--count];
		value = item;
		item = default!;
	}
	private void CheckNotEmpty() {
		if(count == 0)
			throw new InvalidOperationException("There are no elements.");
	}

	public void Clear() {
		System.Array.Clear(data, 0, count);
		count = 0;
		version++;
	}

	public bool Contains(T item) => IndexOf(item) >= 0;

	public void CopyTo(T[] array, int arrayIndex) {
		System.Array.Copy(data, 0, array, arrayIndex, count);
		// Storage is bottom-to-top, so a stack is reversed after copying to match the top-first
		// order of its indexer.
		if(isStack)
			System.Array.Reverse(array, arrayIndex, count);
	}
	public void CopyTo(System.Array array, int arrayIndex) {
		System.Array.Copy(data, 0, array, arrayIndex, count);
		if(isStack)
			System.Array.Reverse(array, arrayIndex, count);
	}

	public void CopyTo(int index, T[] destArray, int arrayIndex, int copyCount) {
		if(isStack)
			index = count - index - copyCount;

		System.Array.Copy(data, index, destArray, arrayIndex, copyCount);
		if(isStack)
			System.Array.Reverse(destArray, arrayIndex, copyCount);
	}
	public void CopyTo(int index, System.Array destArray, int arrayIndex, int copyCount) {
		if(isStack)
			index = count - index - copyCount;

		System.Array.Copy(data, index, destArray, arrayIndex, copyCount);
		if(isStack)
			System.Array.Reverse(destArray, arrayIndex, copyCount);
	}

	public void Sort() => Sort(0, count, null);
	public void Sort(IComparer<T>? comparer) => Sort(0, count, comparer);
	public void Sort(int index, int count, IComparer<T>? comparer) {
		if(index < 0 || count < 0 || this.count - index < count)
			throw new IndexOutOfRangeException();

		if(isStack)
			index = this.count - index - count;

		System.Array.Sort(data, index, count, comparer);
		version++;
	}
	public void Sort(Comparison<T> comparison) {
		if(comparison == null)
			throw new ArgumentNullException(nameof(comparison));

		if(count > 0)
			System.Array.Sort(data, 0, count, Comparer<T>.Create(comparison));
	}

	public bool Remove(T item) {
		int index = IndexOf(item);
		if(index >= 0) {
			version++;
			RemoveAt(index);
			return true;
		}
		else
			return false;
	}

	/// <summary>
	/// Gets or sets the number of items in the list.  Setting the <see cref="Count"/> to a value less than the current will cause the items in the list
	/// to be removed, leaving the capacity unchanged. </summary>
	public int Count {
		get => count;
		set {
			// Growing fills the new tail slots with default; shrinking clears the removed tail so
			// no references stay behind.
			EnsureCapacity(value, count);
			if(count > value) {
				System.Array.Clear(data, value, count - value);
				version++;
			}
			count = value;
		}
	}

	public bool IsReadOnly => false;

	public int IndexOf(T item) {
		EqualityComparer<T> comparer = EqualityComparer<T>.Default;
		int len = count;
		if(isStack) {
			// Scans from the top down so a stack returns the match nearest the top, converted back
			// to a top-relative index.
			while(--len >= 0)
				if(comparer.Equals(data[len], item))
					return ConvertIndex(len);
		}
		else {
			for(int i = 0; i < len; i++)
				if(comparer.Equals(data[i], item))
					return i;
		}
		return -1;
	}

	public void Insert(int index, T value) {
		CreateInsertSpace(ref index, 1);

		data[index] = value;
		version++;
	}
	public void RemoveAt(int index) {
		if(index >= count)
			throw new IndexOutOfRangeException();

		if(isStack)
			index = ConvertIndex(index);

		count--;
		// Closes the gap left by the removed item; the freed last slot is cleared below.
		if(index < count)
			System.Array.Copy(data, index + 1, data, index, count - index);

		data[count] = default!;
		version++;
	}
	#endregion

	public void RemoveRange(int index, int removeCount) {
		if(removeCount == 1)
			RemoveAt(index);
		else if(removeCount != 0) {
			if(index >= count)
				throw new IndexOutOfRangeException();

			if(isStack)
				index = count - index - removeCount;

			// Checked only after the subtraction, so a range running past the end throws with
			// count already reduced.
			count -= removeCount;
			if(count < 0)
				throw new IndexOutOfRangeException();

			if(index < count)
				System.Array.Copy(data, index + removeCount, data, index, count - index);

			System.Array.Clear(data, count, removeCount);
			version++;
		}
	}

	public T this[int index] {
		get {
			if(isStack) index = ConvertIndex(index);
			if(index >= count)
				throw new IndexOutOfRangeException();
			return data[index];
		}
		set {
			if(isStack) index = ConvertIndex(index);
			if(index >= count)
				throw new IndexOutOfRangeException();
			data[index] = value;
			version++;
		}
	}
	/// <summary> Returns read-write reference to an item inside the list. </summary>
	public ref T GetRef(int index) {
		if(isStack)
			index = ConvertIndex(index);
		if(index >= count)
			throw new IndexOutOfRangeException();
		return ref data[index];
	}
	private int ConvertIndex(int index) => count - index - 1;

	public int FindIndex(int startIndex, int findCount, Predicate<T> match) {
		if(startIndex + findCount > count)
			throw new IndexOutOfRangeException();

		if(isStack)
			startIndex = ConvertIndex(startIndex);

		int ret = isStack ? System.Array.FindLastIndex(data, startIndex, findCount, match) : System.Array.FindIndex(data, startIndex, findCount, match);
		if(ret >= 0 && isStack)
			ret = count - ret - 1;

		return ret;
	}
	public int FindLastIndex(int startIndex, int findCount, Predicate<T> match) {
		if(startIndex > count || startIndex + 1 - findCount < 0)
			throw new IndexOutOfRangeException();

		if(isStack)
			startIndex = ConvertIndex(startIndex);

		int ret = isStack ? System.Array.FindIndex(data, startIndex, findCount, match) : System.Array.FindLastIndex(data, startIndex, findCount, match);
		if(ret >= 0 && isStack)
			ret = count - ret - 1;

		return ret;
	}

	public void AddRange(T[] array) => InsertRange(count, array, array.Length);
	public void AddRange(ArrayList<T> array) => InsertRange(count, array.data, array.count);
	public void AddRange(ICollection<T> collection) => InsertRange(count, collection);
	public void AddRange(IEnumerable<T> collection) => InsertRange(count, collection);

	public void InsertRange(int index, T[] array, int arrayCount) {
		CreateInsertSpace(ref index, arrayCount);
		System.Array.Copy(array, 0, data, index, arrayCount);
		if(isStack)
			System.Array.Reverse(data, index, arrayCount);
		version++;
	}

	public void InsertRange(int index, ICollection<T> collection) {
		int count = collection.Count;
		int insertIndex = index;
		CreateInsertSpace(ref insertIndex, count);
		collection.CopyTo(data, insertIndex);
		if(isStack)
			System.Array.Reverse(data, insertIndex, collection.Count);
		version++;
	}

	public void InsertRange(int index, IEnumerable<T> collection) {
		if(collection is T[] tArray)
			InsertRange(index, tArray, tArray.Length);
		else if(collection is ArrayList<T>  arrayList)
			InsertRange(index, arrayList.data, arrayList.count);
		else if(collection is ICollection<T> _collection)
			InsertRange(index, _collection);
		else {
			if(isStack)
				index = count - index;
			int i = index;
			foreach(T item in collection)
				Insert(isStack ? count - i++ : i++, item);
			
			if(isStack)
				System.Array.Reverse(data, index, i - index);
			version++;
		}
	}

	public void InsertEmptyItems(int index, int len) {
		CreateInsertSpace(ref index, len);
		version++;
	}
	private void CreateInsertSpace(ref int index, int len) {
		if(isStack) index = count - index;
		EnsureCapacity(count + len, index);
		count += len;
	}

	private void EnsureCapacity(int min, int insertIdx) {
		int oldLen = data.Length;
		// Returns early when the array is big enough and the insert is at the end; when min is
		// below count nothing moves either.
		if(oldLen >= min && insertIdx == count || min < count)
			return;

		int emptyWidth = min - count;
		if(oldLen >= min) {
			// In place: the tail from insertIdx is shifted right by the gap width and the gap is
			// cleared.
			System.Array.Copy(data, insertIdx, data, insertIdx + emptyWidth, count - insertIdx);
			System.Array.Clear(data, insertIdx, emptyWidth);
		}
		else {
			// Doubles the length, starting at 4 from empty; a larger request such as min 20 from
			// length 4 is used as is.
			int newLen = oldLen == 0 ? 4 : oldLen * 2;
			if(newLen < min)
				newLen = min;

			T[] copy = new T[newLen];
			// Copying into the new array already opens the gap, so new slots stay default without
			// a separate clear.
			System.Array.Copy(data, 0, copy, 0, insertIdx);
			System.Array.Copy(data, insertIdx, copy, insertIdx + emptyWidth, count - insertIdx);
			data = copy;
		}
	}

	public int Capacity {
		get => data.Length;
		set => System.Array.Resize(ref data, value);
	}

	public T[] ToArray() {
		T[] copy = new T[count];
		System.Array.Copy(data, 0, copy, 0, count);
		return copy;
	}

	public T[] MoveToArray() {
		// Hands back the internal array itself when it is exactly full, avoiding a copy; the list
		// is then left empty.
		T[] copy = (data.Length == count ? data : ToArray());
		if(isStack)
			System.Array.Reverse(copy);

		data = empty;
		count = 0;
		return copy;
	}

	public delegate bool ConditionWithContextValue<TContext> (ref TContext context, T item) where TContext: struct;
	public delegate bool ConditionWithContext<TContext>(TContext context, T item) where TContext : class;
}
