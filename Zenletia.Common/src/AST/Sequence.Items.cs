/*
 * Holds an immutable, ordered run of AST nodes in one of several nested subclasses chosen by item
 * count: fields for zero to four items, an array for five or more, and a separate empty variant
 * that carries an atom. The base class declares the per-shape accessors, and the shared helpers
 * (enumeration, Map, Copy, the LINQ-like methods, ForEach and SEquals) are written only against
 * Count and the indexer, so they work on every shape. The Create factories and CreateFromBuilder
 * map a count to the matching subclass; Apply and Copy go through Sequence.Builder and come back
 * through Build. Serialization writes an object-id marker, a kind byte and then the subclass
 * payload, and Read reverses that order by switching on the kind byte.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Zenletia.Common.Serialization;
using Miberia.Common.Collections;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Matchine.Runtime;

namespace Zenletia.Common.AST
{
	/// <summary>
	/// Represents an immutable ordered collection of <typeparamref name="TItem"/> nodes.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The concrete items are stored in one of several specialised subtypes chosen by the count
	/// at construction time:
	/// </para>
	/// <list type="table">
	///   <listheader><term>Subtype</term><description>Item count</description></listheader>
	///   <item><term><c>SeqOf0</c></term><description>0 items — shared singleton via <see cref="Empty"/>.</description></item>
	///   <item><term><c>SeqOf1</c></term><description>1 item.</description></item>
	///   <item><term><c>SeqOf2</c></term><description>2 items.</description></item>
	///   <item><term><c>SeqOf3</c></term><description>3 items.</description></item>
	///   <item><term><c>SeqOf4</c></term><description>4 items.</description></item>
	///   <item><term><c>SeqOfN</c></term><description>5 or more items backed by a plain <c>TItem[]</c>.</description></item>
	///   <item><term><c>WithComment</c></term><description>0 items carrying an empty atom.</description></item>
	/// </list>
	/// <para>
	/// <b>Iteration</b> — use the C# <c>foreach</c> statement, which iterates via the pattern-based
	/// <see cref="GetEnumerator"/> struct enumerator, or use the LINQ-like methods defined on the sequence:
	/// </para>
	/// <code>
	/// foreach (var item in sequence) { ... }
	/// </code>
	/// <para>
	/// <b>Implicit conversions</b> from <c>List&lt;T&gt;</c>, <c>ArrayList&lt;T&gt;</c>, and
	/// <c>T[]</c> are provided for caller convenience; null inputs produce
	/// <see cref="Empty"/>.
	/// </para>
	/// </remarks>
	public abstract partial class Sequence<TItem> : ISequence<TItem>, IEquatable<Sequence<TItem>>
		, ISequenceWithKind, ISpecialSlot
		where TItem : class, IAst
	{
		/// <summary>
		/// A shared, immutable empty sequence.
		/// </summary>
		public static readonly Sequence<TItem> Empty = SeqOf0.Instance;

		/// <summary>
		/// The private constructor means only classes nested here can derive, so the switch in Read
		/// can list every concrete shape.
		/// </summary>
		private Sequence()
		{
		}

		/// <summary>
		/// Each subclass returns its own kind. The static Serialize writes it as a byte, and Read
		/// switches on that byte to choose the matching Deserialize.
		/// </summary>
		internal abstract SeqKind SequenceKind { get; }
		/// <summary>
		/// Writes only the subclass payload. The object-id marker and the kind byte are written
		/// before it by the static Serialize.
		/// </summary>
		protected abstract void Serialize(SerializerContext ctx);
		public abstract TItem First { get; }
		public abstract TItem Last { get; }
		public abstract bool Contains(TItem item, IEqualityComparer<TItem> comparer);
		public abstract void CopyTo(TItem[] array, int arrayIndex);
		public abstract int Count { get; }
		/// <summary>
		/// The subclasses compare in different ways here: SeqOf1 and SeqOfN test reference
		/// identity, SeqOf2 to SeqOf4 use the default equality comparer, and the empty shapes
		/// always return -1.
		/// </summary>
		public abstract int IndexOf(TItem item);
		public abstract TItem this[int index] { get; }
		public abstract bool Equals(Sequence<TItem> other);
		public abstract bool Equals<T>(Sequence<T> other) where T : class, IAst;
		/// <summary>
		/// Appends the items to the given list in index order. GetItems uses this to fill a list it
		/// has pre-sized.
		/// </summary>
		internal abstract void AddTo(ArrayList<TItem> items);
		public abstract bool All(Func<TItem, bool> predicate);
		public abstract bool Any(Func<TItem, bool> predicate);
		public abstract TItem FirstOrDefault(Func<TItem, bool> predicate);
		public abstract List<TItem> ToList();
		public abstract ArrayList<TItem> ToArrayList();

		/// <summary>
		/// Reports the same slot kind for every shape, including the empty ones.
		/// </summary>
		SlotKind ISequenceWithKind.Kind => SlotKind.Sequence1;

		/// <summary>
		/// The write order is marker, then kind byte, then payload. Read consumes them in that same
		/// order, so any change here must be mirrored there.
		/// </summary>
		public static void Serialize(Sequence<TItem> node, SerializerContext ctx)
		{
			ctx.WriteSerializableObjId();
			ctx.Writer.Write((byte)node.SequenceKind);
			node.Serialize(ctx);
		}

		public static Sequence<TItem> Read(SerializerContext ctx)
		{
			// When the marker read fails, Read returns null instead of Empty. Callers must
			// therefore handle null here, unlike the Create factories, which never return null.
			if (!ctx.ReadSerializableObjId()) return null;
			// A byte that matches no listed kind ends in the InvalidOperationException of the
			// default arm below.
			var kind = (SeqKind)ctx.Reader.ReadByte();
			// Of0 maps back to the shared Instance, so a deserialized empty sequence is the same
			// reference as Empty, which SeqOf0.Equals depends on.
			return kind switch
			{
				SeqKind.Of0 => SeqOf0.Instance,
				SeqKind.Of1 => SeqOf1.Deserialize(ctx),
				SeqKind.Of2 => SeqOf2.Deserialize(ctx),
				SeqKind.Of3 => SeqOf3.Deserialize(ctx),
				SeqKind.Of4 => SeqOf4.Deserialize(ctx),
				SeqKind.OfN => SeqOfN.Deserialize(ctx),
				SeqKind.WithComment => WithComment.Deserialize(ctx),
				_ => throw new InvalidOperationException("Unknown sequence kind."),
			};
		}

		/// <summary>
		/// foreach binds to this public struct-returning method rather than the explicit
		/// IEnumerable implementation, so looping over a sequence typed as Sequence allocates no
		/// iterator object.
		/// </summary>
		public Enumerator GetEnumerator() => new Enumerator(this);

		/// <summary>
		/// Enumerator used by pattern-based <c>foreach</c> support.  Iterates the sequence without
		/// any heap allocation by advancing an integer cursor over the backing <see cref="Sequence{TItem}"/>.
		/// </summary>
		public struct Enumerator : IEnumerator<TItem>
		{
			/// <summary>
			/// The sequence being walked. Each step goes through its abstract Count and indexer, so
			/// the enumerator works for every shape.
			/// </summary>
			private readonly Sequence<TItem> items;
			/// <summary>
			/// The position of the next item to read, starting at 0.
			/// </summary>
			private int index;
			/// <summary>
			/// The value Current reports. It holds the item from the last successful MoveNext and
			/// is default after the end is reached.
			/// </summary>
			private TItem current;

			internal Enumerator(Sequence<TItem> items)
			{
				this.items = items;
				this.index = 0;
				this.current = default(TItem);
			}

			/// <summary>
			/// Advances the enumerator to the next item in the sequence.
			/// Returns <see langword="false"/> when the end is reached, at which point
			/// <see cref="Current"/> is reset to <see langword="default"/>.
			/// </summary>
			public bool MoveNext()
			{
				// Count is read on every call. For a two-item sequence the calls go: true with
				// index 0→1, true with 1→2, then false, and Current becomes default.
				if (index < items.Count)
				{
					current = items[index++];
					return true;
				}
				current = default(TItem);
				return false;
			}

			/// <inheritdoc select="summary"/>
			public TItem Current => current;
			/// <summary>
			/// Reset does nothing, so the cursor is not rewound; a new enumerator is needed to
			/// iterate again.
			/// </summary>
			void System.Collections.IEnumerator.Reset() { }
			object System.Collections.IEnumerator.Current => current;
			void IDisposable.Dispose() { }
		}
	}

	// -------------------------------------------------------------------------
	// ISequence<TItem> implementation.
	// -------------------------------------------------------------------------

	partial class Sequence<TItem>
	{
		/// <summary>
		/// Both empty shapes, Empty and WithComment, report Count 0, so both count as empty here.
		/// </summary>
		public bool IsEmpty => Count == 0;
		public bool Contains(TItem item) => Contains(item, EqualityComparer<TItem>.Default);

		/// <summary>
		/// Lets the non-generic ISequence view index the items, returning them typed as IAst.
		/// </summary>
		IAst ISequence.this[int index] => this[index];

		/// <summary>
		/// Each call starts a new builder seeded from this sequence. This sequence itself is never
		/// changed.
		/// </summary>
		public Sequence.Builder<TItem> ToBuilder() => new Sequence.Builder<TItem>(this);
		
		[Obsolete("Use ToBuilder method.")]
		public Sequence.Builder<TItem> GetInstance() => ToBuilder();

		/// <summary>
		/// The action edits a builder seeded with the current items, and Build produces a new
		/// sequence. The original stays as it was.
		/// </summary>
		public Sequence<TItem> Apply(Action<Sequence.Builder<TItem>> transformAction)
		{
			var builder = ToBuilder();
			transformAction(builder);
			return builder.Build();
		}
		/// <summary>
		/// Applies the filter to the seeded builder through Builder.Apply and builds the result.
		/// What happens to each item is decided in Builder.Apply.
		/// </summary>
		public Sequence<TItem> Copy(Func<TItem, int, TItem> filter)
		{
			var builder = ToBuilder();
			builder.Apply(filter);
			return builder.Build();
		}
		public Sequence<TItem> Copy(Func<TItem, int, TItem[]> filter)
		{
			var builder = ToBuilder();
			builder.Apply(filter);
			return builder.Build();
		}
		/// <summary>
		/// Adapts the index-free filter to the indexed overload and ignores the position.
		/// </summary>
		public Sequence<TItem> Copy(Func<TItem, TItem> filter)
			=> Copy((item, i) => filter(item));
		public Sequence<TItem> Copy(Func<TItem, TItem[]> filter)
			=> Copy((item, i) => filter(item));

		/// <summary>
		/// Results that map to null are dropped, so the output can be shorter. For example, three
		/// items whose middle one maps to null give a sequence of count 2.
		/// </summary>
		public Sequence<TNewItem> Map<TNewItem>(Func<TItem, TNewItem> mapper)
			where TNewItem : class, IAst
		{
			int count;
			// Count is read once. An empty source returns the target's Empty without creating a
			// builder.
			if ((count = Count) == 0)
				return Sequence<TNewItem>.Empty;

			var builder = new SequenceBuilder<TNewItem>();
			for (int i = 0; i < count; ++i)
			{
				var x = mapper(this[i]);
				if (x != null) builder.Add(x);
			}
			return builder.Build();
		}

		/// <summary>
		/// Same as the other Map, except the mapper also gets each item's position in this
		/// sequence, not its position in the result.
		/// </summary>
		public Sequence<TNewItem> Map<TNewItem>(Func<TItem, int, TNewItem> mapper)
			where TNewItem : class, IAst
		{
			int count;
			if ((count = Count) == 0)
				return Sequence<TNewItem>.Empty;

			var builder = new SequenceBuilder<TNewItem>();
			for (int i = 0; i < count; ++i)
			{
				var x = mapper(this[i], i);
				if (x != null) builder.Add(x);
			}
			return builder.Build();
		}

		/// <summary>
		/// Calls the action for each item in index order, passing the item's position. Count is
		/// captured before the loop starts.
		/// </summary>
		public void ForEach(System.Action<TItem, int> action)
		{
			for (int i = 0, count = Count; i < count; ++i)
				action(this[i], i);
		}
	}

	// -------------------------------------------------------------------------
	// Constructors
	// -------------------------------------------------------------------------

	partial class Sequence<TItem>
	{
		/// <summary>
		/// Creates a <see cref="Sequence{TItem}"/> holding the items of the given
		/// <see cref="List{T}"/>.
		/// If <paramref name="items"/> is <c>null</c> or empty the shared
		/// <see cref="Empty"/> singleton is returned.
		/// </summary>
		public static implicit operator Sequence<TItem>(List<TItem> items)
			=> Create(items);

		/// <summary>
		/// Creates a <see cref="Sequence{TItem}"/> holding the items of the given
		/// <see cref="ArrayList{T}"/>, copying the contents.
		/// If <paramref name="items"/> is <c>null</c> or empty the shared
		/// <see cref="Empty"/> singleton is returned.
		/// </summary>
		public static implicit operator Sequence<TItem>(ArrayList<TItem> items)
			=> Create(items);

		/// <summary>
		/// Creates a <see cref="Sequence{TItem}"/> holding the items of the given array.
		/// If <paramref name="items"/> is <c>null</c> or empty the shared
		/// <see cref="Empty"/> singleton is returned.
		/// </summary>
		public static implicit operator Sequence<TItem>(TItem[] items)
			=> Create((IList<TItem>)items);

		/// <summary>
		/// Hands this sequence, its count, the atom from EmptyAtom and the fixed slot kind to
		/// Slot.Fill, and returns whatever Fill returns.
		/// </summary>
		public int Fill(ref Slot slot)
			=> slot.Fill(this, Count, EmptyAtom, SlotKind.Sequence1);

		/// <summary>
		/// Null in the base class. It is virtual so a subclass can supply the atom passed by Fill.
		/// </summary>
		protected virtual Atom EmptyAtom => null;
	}

	// -------------------------------------------------------------------------
	// Equality
	// -------------------------------------------------------------------------

	partial class Sequence<TItem>
	{
		/// <summary>
		/// Returns <c>true</c> if <paramref name="obj"/> is a <see cref="Sequence{TItem}"/>
		/// with the same value (element-wise equality via <see cref="Equals(Sequence{TItem})"/>).
		/// </summary>
		public override bool Equals(object obj)
			=> obj is Sequence<TItem> s && Equals(s);

		/// <summary>
		/// Returns a new list with capacity Count, filled by AddTo. Changing that list never
		/// affects this sequence.
		/// </summary>
		internal ArrayList<TItem> GetItems()
		{
			var items = new ArrayList<TItem>(Count);
			AddTo(items);
			return items;
		}
	}

	// ----------------------------------------------------------------------
	// Common List<TItem> methods.
	// ----------------------------------------------------------------------
	partial class Sequence<TItem> : IList<TItem>
	{
		/// <summary>
		/// The sequence reports itself read-only, and every mutating IList and ICollection member
		/// below throws NotSupportedException.
		/// </summary>
		bool ICollection<TItem>.IsReadOnly => true;
		TItem IList<TItem>.this[int index]
		{
			get => this[index];
			set => throw new NotSupportedException();
		}
		void IList<TItem>.Insert(int index, TItem item) => throw new NotSupportedException();
		void IList<TItem>.RemoveAt(int index) => throw new NotSupportedException();
		void ICollection<TItem>.Add(TItem item) => throw new NotSupportedException();
		void ICollection<TItem>.Clear() => throw new NotSupportedException();
		bool ICollection<TItem>.Remove(TItem item) => throw new NotSupportedException();
		/// <summary>
		/// Used when the sequence is seen as IEnumerable&lt;TItem&gt;, for example by LINQ. Unlike
		/// the struct enumerator, this one allocates a compiler-built iterator.
		/// </summary>
		IEnumerator<TItem> IEnumerable<TItem>.GetEnumerator()
		{
			for (int i = 0, count = Count; i < count; ++i)
				yield return this[i];
		}
		/// <summary>
		/// The non-generic enumerator delegates to the generic one above.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			=> ((IEnumerable<TItem>)this).GetEnumerator();
	}

	// ----------------------------------------------------------------------
	// ISpecialSlot implementation.
	// ----------------------------------------------------------------------
	partial class Sequence<TItem>
	{
		/// <summary>
		/// Unsafe.As reinterprets First as an Atom without a runtime type check. On the empty
		/// shapes First is default, so the start is null.
		/// </summary>
		Atom ISpecialSlot.GetStart() => Unsafe.As<Atom>(First);

		/// <summary>
		/// Same as GetStart, but reinterprets Last.
		/// </summary>
		Atom ISpecialSlot.GetEnd() => Unsafe.As<Atom>(Last);

		/// <summary>
		/// Always returns true. With testOnly set, errors is null; otherwise errors is this same
		/// object, reinterpreted as Sequence&lt;PlainAtom&gt; without a type check.
		/// </summary>
		bool ISpecialSlot.GetErrors(bool testOnly, out Sequence<PlainAtom> errors)
		{
			errors = testOnly ? null : Unsafe.As<Sequence<PlainAtom>>(this);
			return true;
		}
	}

	// ----------------------------------------------------------------------
	// LINQ-like access methods
	// ----------------------------------------------------------------------
	partial class Sequence<TItem>
	{
		/// <summary>
		/// The parameterless Any just negates IsEmpty. The predicate overloads are implemented by
		/// each shape.
		/// </summary>
		public bool Any() => !IsEmpty;

		/// <summary>
		/// Runs lazily: nothing executes and Count is not read until the first MoveNext on the
		/// result.
		/// </summary>
		public System.Collections.Generic.IEnumerable<TResult> Select<TResult>(System.Func<TItem, TResult> selector)
		{
			for (int i = 0, count = Count; i < count; ++i)
				yield return selector(this[i]);
		}

		public System.Collections.Generic.IEnumerable<TResult> Select<TResult>(System.Func<TItem, int, TResult> selector)
		{
			for (int i = 0, count = Count; i < count; ++i)
				yield return selector(this[i], i);
		}

		/// <summary>
		/// Flattens the inner enumerables in item order; each inner one is fully drained before the
		/// next item is read.
		/// </summary>
		public System.Collections.Generic.IEnumerable<TResult> SelectMany<TResult>(System.Func<TItem, System.Collections.Generic.IEnumerable<TResult>> selector)
		{
			for (int i = 0, count = Count; i < count; ++i)
				foreach (var x in selector(this[i]))
					yield return x;
		}

		public System.Collections.Generic.IEnumerable<TResult> SelectMany<TResult>(System.Func<TItem, int, System.Collections.Generic.IEnumerable<TResult>> selector)
		{
			for (int i = 0, count = Count; i < count; ++i)
				foreach (var x in selector(this[i], i))
					yield return x;
		}

		/// <summary>
		/// The item is read once per outer step and paired with each element of its inner
		/// collection.
		/// </summary>
		public System.Collections.Generic.IEnumerable<TResult> SelectMany<TCollection, TResult>(
			System.Func<TItem, System.Collections.Generic.IEnumerable<TCollection>> collectionSelector,
			System.Func<TItem, TCollection, TResult> resultSelector)
		{
			for (int i = 0, count = Count; i < count; ++i)
			{
				var item = this[i];
				foreach (var x in collectionSelector(item))
					yield return resultSelector(item, x);
			}
		}

		/// <summary>
		/// Here this[i] is read again for every result. Because the sequence is immutable, it is
		/// the same item that was passed to collectionSelector.
		/// </summary>
		public System.Collections.Generic.IEnumerable<TResult> SelectMany<TCollection, TResult>(
			System.Func<TItem, int, System.Collections.Generic.IEnumerable<TCollection>> collectionSelector,
			System.Func<TItem, TCollection, TResult> resultSelector)
		{
			for (int i = 0, count = Count; i < count; ++i)
				foreach (var x in collectionSelector(this[i], i))
					yield return resultSelector(this[i], x);
		}

		/// <summary>
		/// The predicate stops being called at the first false. For items [a, b, c] where it holds
		/// only for a, the result is b, c, and c is never tested.
		/// </summary>
		public System.Collections.Generic.IEnumerable<TItem> SkipWhile(System.Func<TItem, bool> predicate)
		{
			int i = 0, count = Count;
			while (i < count && predicate(this[i])) ++i;
			while (i < count) { yield return this[i]; ++i; }
		}

		/// <summary>
		/// Same as the other SkipWhile, but the predicate also receives the item's position.
		/// </summary>
		public System.Collections.Generic.IEnumerable<TItem> SkipWhile(System.Func<TItem, int, bool> predicate)
		{
			int i = 0, count = Count;
			while (i < count && predicate(this[i], i)) ++i;
			while (i < count) { yield return this[i]; ++i; }
		}

		/// <summary>
		/// Lazy filter that keeps source order. Each item is read once and passed to the predicate
		/// once.
		/// </summary>
		public System.Collections.Generic.IEnumerable<TItem> Where(System.Func<TItem, bool> predicate)
		{
			for (int i = 0, count = Count; i < count; ++i)
			{
				var item = this[i];
				if (predicate(item))
					yield return item;
			}
		}

		public System.Collections.Generic.IEnumerable<TItem> Where(System.Func<TItem, int, bool> predicate)
		{
			for (int i = 0, count = Count; i < count; ++i)
			{
				var item = this[i];
				if (predicate(item, i))
					yield return item;
			}
		}
	}

	// -------------------------------------------------------------------------
	// Internal factory methods
	// -------------------------------------------------------------------------

	partial class Sequence<TItem>
	{
		/// <summary>
		/// These fixed-arity factories store their arguments as given, with no null check, so null
		/// items can end up in a sequence.
		/// </summary>
		internal static Sequence<TItem> Create(TItem item0)
			=> new SeqOf1(item0);

		internal static Sequence<TItem> Create(TItem item0, TItem item1)
			=> new SeqOf2(item0, item1);

		internal static Sequence<TItem> Create(TItem item0, TItem item1, TItem item2)
			=> new SeqOf3(item0, item1, item2);

		internal static Sequence<TItem> Create(TItem item0, TItem item1, TItem item2, TItem item3)
			=> new SeqOf4(item0, item1, item2, item3);

		/// <summary>
		/// A count of 0 returns Empty without reading the array. Counts 1 to 4 read the fields
		/// straight from index. Larger counts wrap the array that Sequence.Copy returns for the
		/// range.
		/// </summary>
		internal static Sequence<TItem> Create(TItem[] items, int index, int count)
		{
			return
				count switch
				{
					0 => Empty,
					1 => new SeqOf1(items[index]),
					2 => new SeqOf2(items[index], items[index + 1]),
					3 => new SeqOf3(items[index], items[index + 1], items[index + 2]),
					4 => new SeqOf4(items[index], items[index + 1], items[index + 2], items[index + 3]),
					_ => new SeqOfN(Sequence.Copy(items, index, count)),
				};
		}

		/// <summary>
		/// The same reference fills every position. With a count of 6, for example, a six-element
		/// array holds one item six times. A negative count reaches the array allocation, and in C#
		/// allocating an array with a negative length throws OverflowException.
		/// </summary>
		internal static Sequence<TItem> Create(TItem item, int count)
		{
			if (count == 0) return Empty;
			else if (count == 1) return new SeqOf1(item);
			else if (count == 2) return new SeqOf2(item, item);
			else if (count == 3) return new SeqOf3(item, item, item);
			else if (count == 4) return new SeqOf4(item, item, item, item);
			else
			{
				var array = new TItem[count];
				for (int i = 0; i < count; ++i)
					array[i] = item;
				return new SeqOfN(array);
			}
		}

		/// <summary>
		/// Builds the empty shape that carries the given atom. It is never shared, unlike Empty.
		/// </summary>
		internal static Sequence<TItem> Create(PlainAtom emptyAtom)
			=> new WithComment(emptyAtom);

		/// <summary>
		/// A null list gives Empty. Otherwise the whole list goes to the ranged overload.
		/// </summary>
		internal static Sequence<TItem> Create(List<TItem> items)
			=> items == null
				? Empty
				: Create(items, 0, items.Count);

		internal static Sequence<TItem> Create(List<TItem> items, int index, int count)
		{
			// A null list, a zero count or a start past the end all give Empty. The code does not
			// check that index + count fits, so for counts 1 to 4 an overlong range makes the List
			// indexer throw. With index 2 and count 3, for example, items[2] through items[4] are
			// read.
			if (items == null || count == 0 || index >= items.Count) return Empty;
			return count switch
			{
				1 => new SeqOf1(items[index]),
				2 => new SeqOf2(items[index], items[index + 1]),
				3 => new SeqOf3(items[index], items[index + 1], items[index + 2]),
				4 => new SeqOf4(items[index], items[index + 1], items[index + 2], items[index + 3]),
				_ => new SeqOfN(Sequence.ToArray(items, index, count)),
			};
		}

		/// <summary>
		/// The implicit conversion from an array routes here through the IList cast, so arrays
		/// follow the same rules as lists.
		/// </summary>
		internal static Sequence<TItem> Create(IList<TItem> items)
			=> items == null
				? Empty
				: Create(items, 0, items.Count);

		internal static Sequence<TItem> Create(IList<TItem> items, int index, int count)
		{
			// Same rules as the List overload, but items are read through the IList indexer, and
			// counts of five or more go to Sequence.ToArray.
			if (items == null || count == 0 || index >= items.Count) return Empty;
			return count switch
			{
				1 => new SeqOf1(items[index]),
				2 => new SeqOf2(items[index], items[index + 1]),
				3 => new SeqOf3(items[index], items[index + 1], items[index + 2]),
				4 => new SeqOf4(items[index], items[index + 1], items[index + 2], items[index + 3]),
				_ => new SeqOfN(Sequence.ToArray(items, index, count)),
			};
		}

		internal static Sequence<TItem> Create(ArrayList<TItem> items)
		{
			int count;
			// Count is captured only for a non-null, non-empty list; otherwise the result is
			// Empty.
			return (items != null && (count = items.Count) != 0)
				? Create(items, 0, count)
				: Empty;
		}

		internal static Sequence<TItem> Create(ArrayList<TItem> items, int index, int count)
		{
			// Same rules as the List overload, applied to ArrayList.
			if (items == null || count == 0 || index >= items.Count) return Empty;
			return count switch
			{
				1 => new SeqOf1(items[index]),
				2 => new SeqOf2(items[index], items[index + 1]),
				3 => new SeqOf3(items[index], items[index + 1], items[index + 2]),
				4 => new SeqOf4(items[index], items[index + 1], items[index + 2], items[index + 3]),
				_ => new SeqOfN(Sequence.ToArray(items, index, count)),
			};
		}

		/// <summary>
		/// A default ImmutableArray and an empty one both give Empty, so its uninitialised state
		/// never reaches the ranged overload.
		/// </summary>
		internal static Sequence<TItem> Create(System.Collections.Immutable.ImmutableArray<TItem> items)
			=> items.IsDefaultOrEmpty
				? Empty
				: Create(items, 0, items.Length);

		/// <summary>
		/// Meant for a builder's list, which must not be null. Count 0 gives Empty, so a built
		/// sequence is never a WithComment. For five or more items, the array that MoveToArray
		/// returns is wrapped directly.
		/// </summary>
		internal static Sequence<TItem> CreateFromBuilder(ArrayList<TItem> items)
		{
			var count = items.Count;
			return count switch
			{
				0 => Empty,
				1 => new SeqOf1(items[0]),
				2 => new SeqOf2(items[0], items[1]),
				3 => new SeqOf3(items[0], items[1], items[2]),
				4 => new SeqOf4(items[0], items[1], items[2], items[3]),
				_ => new SeqOfN(items.MoveToArray()),
			};
		}
	}

	// -------------------------------------------------------------------------
	// MatcherOps helpers — EditorBrowsable(Never) convenience
	// wrappers exposed directly on Sequence<T>.
	// -------------------------------------------------------------------------

	partial class Sequence<TItem>
	{
		/// <summary>
		/// Returns <c>true</c> when this sequence has no elements.  Hidden from the editor;
		/// prefer the <see cref="IsEmpty"/> property for normal property access.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool MλIsEmpty() => IsEmpty;

		/// <summary>
		/// Allocates and populates <paramref name="cursor"/> over this sequence using
		/// the shared <see cref="MatcherOps"/> allocation logic.
		/// Hidden from the editor; normal callers should use the matcher methods directly.
		/// </summary>
		/// <param name="cursor">
		/// On entry, must carry the grammar term and result flags.
		/// On exit, the cursor is populated if a match is found; otherwise it is cleared.
		/// </param>
		/// <returns><c>true</c> when a matching candidate was found.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public virtual bool MλAlloc(ref TopCursor<TItem> cursor)
			=> MatcherOps.AllocFromList<TItem>(this, ref cursor);
	}

	// -------------------------------------------------------------------------
	// Specialised sequence implementations
	// -------------------------------------------------------------------------

	partial class Sequence<TItem>
	{
		/// <summary>
		/// A null-object representing an empty sequence. All accessors return defaults.
		/// </summary>
		private sealed class SeqOf0 : Sequence<TItem>
		{
			/// <summary>
			/// The private constructor leaves Instance as the only SeqOf0 for each TItem, which is
			/// why reference comparison works as equality here.
			/// </summary>
			private SeqOf0()
			{
			}

			/// <summary>
			/// Exposed as Sequence&lt;TItem&gt;.Empty and returned by Read for the Of0 kind.
			/// </summary>
			internal static readonly SeqOf0 Instance = new SeqOf0();

			internal override SeqKind SequenceKind => SeqKind.Of0;

			/// <summary>
			/// Writes no payload; the kind byte alone lets Read restore Instance.
			/// </summary>
			protected override void Serialize(SerializerContext ctx)
			{
			}

			public override TItem First => default;
			public override TItem Last => default;
			public override bool Contains(TItem item, IEqualityComparer<TItem> comparer) => false;
			public override void CopyTo(TItem[] array, int arrayIndex) { }
			public override int Count => 0;
			public override int IndexOf(TItem item) => -1;
			/// <summary>
			/// Every index is out of range when the count is 0.
			/// </summary>
			public override TItem this[int index] => throw new IndexOutOfRangeException();
			/// <summary>
			/// Only Instance equals itself here. A WithComment is not equal to it, even though both
			/// have count 0.
			/// </summary>
			public override bool Equals(Sequence<TItem> other) => other == this;
			/// <summary>
			/// Each closed generic type has its own Instance, so for a type argument other than
			/// TItem this returns false even when both sides are empty.
			/// </summary>
			public override bool Equals<T>(Sequence<T> other) => (object)other == this;
			internal override void AddTo(ArrayList<TItem> items) { }
			/// <summary>
			/// With no items, All holds vacuously, and Any and FirstOrDefault find nothing.
			/// </summary>
			public override bool All(Func<TItem, bool> predicate) => true;
			public override bool Any(Func<TItem, bool> predicate) => false;
			public override TItem FirstOrDefault(Func<TItem, bool> predicate) => default;
			public override List<TItem> ToList() => new List<TItem>(0);
			public override ArrayList<TItem> ToArrayList() => new ArrayList<TItem>(0);
		}

		/// <summary>
		/// A single-item sequence. Stores the item in a dedicated field, avoiding array allocation.
		/// </summary>
		internal class SeqOf1 : Sequence<TItem>
		{
			/// <summary>
			/// The only stored item, fixed at construction.
			/// </summary>
			private protected readonly TItem item0;
			internal SeqOf1(TItem item0) => this.item0 = item0;
			/// <summary>
			/// Lets a derived class copy the item from an existing instance.
			/// </summary>
			protected SeqOf1(SeqOf1 items) => this.item0 = items.item0;
			internal sealed override SeqKind SequenceKind => SeqKind.Of1;
			/// <summary>
			/// Writes exactly one item. Deserialize reads exactly one back, so the two must stay in
			/// step.
			/// </summary>
			protected sealed override void Serialize(SerializerContext ctx) => ctx.Write(item0);
			/// <summary>
			/// The value read is cast to TItem. A non-null object of another type throws
			/// InvalidCastException, while null passes through.
			/// </summary>
			internal static SeqOf1 Deserialize(SerializerContext ctx) => new SeqOf1((TItem)ctx.Read());

			public sealed override TItem First => item0;
			public sealed override TItem Last => item0;
			public sealed override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
				=> comparer.Equals(item0, item);
			public sealed override void CopyTo(TItem[] array, int arrayIndex) { array[arrayIndex] = item0; }
			public sealed override int Count => 1;
			/// <summary>
			/// Uses reference identity, so an equal but distinct node gives -1.
			/// </summary>
			public sealed override int IndexOf(TItem item)
				=> ReferenceEquals(item, item0) ? 0 : -1;

			public sealed override TItem this[int index]
			{
				get
				{
					// Any index other than 0 throws the same exception type as the other shapes.
					if (index != 0) throw new IndexOutOfRangeException();
					return item0;
				}
			}
			/// <summary>
			/// Compares through Count and First, so this matches any shape holding one equal item.
			/// other must not be null, because other.Count is read first.
			/// </summary>
			public sealed override bool Equals(Sequence<TItem> other)
				=> other.Count == 1 && EqualityComparer<TItem>.Default.Equals(item0, other.First);
			/// <summary>
			/// Uses the IAst comparer, so items of different static item types can still compare
			/// equal.
			/// </summary>
			public sealed override bool Equals<T>(Sequence<T> other)
				=> other.Count == 1 && EqualityComparer<IAst>.Default.Equals(item0, other.First);
			internal sealed override void AddTo(ArrayList<TItem> items)
				=> items.Add(item0);
			public sealed override bool All(Func<TItem, bool> predicate) => predicate(item0);
			public sealed override bool Any(Func<TItem, bool> predicate) => predicate(item0);
			public override TItem FirstOrDefault(Func<TItem, bool> predicate) => predicate(item0) ? item0 : default;
			public sealed override List<TItem> ToList() => new List<TItem>(1) { item0 };
			public sealed override ArrayList<TItem> ToArrayList() => new ArrayList<TItem>(1) { item0 };
		}

		/// <summary>
		/// A two-item sequence. Stores items in dedicated fields, avoiding array allocation.
		/// </summary>
		internal class SeqOf2 : Sequence<TItem>
		{
			/// <summary>
			/// Both items are fixed at construction; item0 is First and item1 is Last.
			/// </summary>
			private protected readonly TItem item0;
			private protected readonly TItem item1;
			internal SeqOf2(TItem item0, TItem item1)
			{
				this.item0 = item0;
				this.item1 = item1;
			}
			protected SeqOf2(SeqOf2 items)
			{
				this.item0 = items.item0;
				this.item1 = items.item1;
			}
			internal sealed override SeqKind SequenceKind => SeqKind.Of2;
			protected sealed override void Serialize(SerializerContext ctx)
			{
				ctx.Write(item0);
				ctx.Write(item1);
			}
			/// <summary>
			/// C# evaluates arguments left to right, so the first item read becomes item0, matching
			/// the order Serialize writes.
			/// </summary>
			internal static SeqOf2 Deserialize(SerializerContext ctx)
				=> new SeqOf2((TItem)ctx.Read(), (TItem)ctx.Read());

			public sealed override TItem First => item0;
			public sealed override TItem Last => item1;
			public sealed override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
				=> comparer.Equals(item, item0) || comparer.Equals(item, item1);
			public sealed override void CopyTo(TItem[] array, int arrayIndex)
			{
				array[arrayIndex] = item0;
				array[arrayIndex + 1] = item1;
			}
			public sealed override int Count => 2;
			/// <summary>
			/// Checks item0 first, so if both fields hold equal items the result is 0.
			/// </summary>
			public sealed override int IndexOf(TItem item)
			{
				var comparer = EqualityComparer<TItem>.Default;
				return comparer.Equals(item, item0) ? 0 : (comparer.Equals(item, item1) ? 1 : -1);
			}
			public sealed override TItem this[int index]
				=> index switch { 0 => item0, 1 => item1, _ => throw new IndexOutOfRangeException() };
			/// <summary>
			/// Compares through Count, First and Last, so any two-item shape can match. As with
			/// SeqOf1, other must not be null.
			/// </summary>
			public sealed override bool Equals(Sequence<TItem> other)
				=> other.Count == 2
					&& EqualityComparer<TItem>.Default.Equals(item0, other.First)
					&& EqualityComparer<TItem>.Default.Equals(item1, other.Last);
			public sealed override bool Equals<T>(Sequence<T> other)
				=> other.Count == 2
					&& EqualityComparer<IAst>.Default.Equals(item0, other.First)
					&& EqualityComparer<IAst>.Default.Equals(item1, other.Last);
			internal sealed override void AddTo(ArrayList<TItem> items) { items.Add(item0); items.Add(item1); }
			public sealed override bool All(Func<TItem, bool> predicate) => predicate(item0) && predicate(item1);
			public sealed override bool Any(Func<TItem, bool> predicate) => predicate(item0) || predicate(item1);
			/// <summary>
			/// item1 is tested only when item0 fails the predicate.
			/// </summary>
			public override TItem FirstOrDefault(Func<TItem, bool> predicate)
				=> predicate(item0) ? item0 : predicate(item1) ? item1 : default;
			public sealed override List<TItem> ToList() => new List<TItem>(2) { item0, item1 };
			public sealed override ArrayList<TItem> ToArrayList() => new ArrayList<TItem>(2) { item0, item1 };
		}

		/// <summary>
		/// A three-item sequence. Stores items in dedicated fields, avoiding array allocation.
		/// </summary>
		internal class SeqOf3 : Sequence<TItem>
		{
			/// <summary>
			/// The three items, fixed at construction, in index order.
			/// </summary>
			private protected readonly TItem item0;
			private protected readonly TItem item1;
			private protected readonly TItem item2;
			internal SeqOf3(TItem item0, TItem item1, TItem item2)
			{
				this.item0 = item0;
				this.item1 = item1;
				this.item2 = item2;
			}
			protected SeqOf3(SeqOf3 items)
			{
				this.item0 = items.item0;
				this.item1 = items.item1;
				this.item2 = items.item2;
			}
			internal override SeqKind SequenceKind => SeqKind.Of3;
			protected sealed override void Serialize(SerializerContext ctx)
			{
				ctx.Write(item0);
				ctx.Write(item1);
				ctx.Write(item2);
			}
			/// <summary>
			/// Left-to-right argument evaluation reads the items back in the order Serialize wrote
			/// them.
			/// </summary>
			internal static SeqOf3 Deserialize(SerializerContext ctx)
				=> new SeqOf3((TItem)ctx.Read(), (TItem)ctx.Read(), (TItem)ctx.Read());

			public sealed override TItem First => item0;
			public sealed override TItem Last => item2;
			public sealed override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
				=> comparer.Equals(item, item0) || comparer.Equals(item, item1) || comparer.Equals(item, item2);
			public sealed override void CopyTo(TItem[] array, int arrayIndex)
			{
				array[arrayIndex] = item0;
				array[arrayIndex + 1] = item1;
				array[arrayIndex + 2] = item2;
			}
			public sealed override int Count => 3;
			public sealed override int IndexOf(TItem item)
			{
				var comparer = EqualityComparer<TItem>.Default;
				return comparer.Equals(item, item0) ? 0
					: (comparer.Equals(item, item1) ? 1
					: (comparer.Equals(item, item2) ? 2 : -1));
			}
			public sealed override TItem this[int index]
				=> index switch { 0 => item0, 1 => item1, 2 => item2, _ => throw new IndexOutOfRangeException() };
			/// <summary>
			/// Compares field by field only with SeqOf3 instances. Any other runtime type,
			/// including null, gives false.
			/// </summary>
			public sealed override bool Equals(Sequence<TItem> other)
			{
				if (other is SeqOf3 o)
				{
					var comparer = EqualityComparer<TItem>.Default;
					return comparer.Equals(item0, o.item0)
						&& comparer.Equals(item1, o.item1)
						&& comparer.Equals(item2, o.item2);
				}
				else return false;
			}
			/// <summary>
			/// The object cast allows a type test across item types. Sequence&lt;T&gt;.SeqOf3 is a
			/// different type from this one unless T is TItem, so other item types give false.
			/// </summary>
			public sealed override bool Equals<T>(Sequence<T> other)
			{
				if ((object)other is SeqOf3 o)
				{
					var comparer = EqualityComparer<IAst>.Default;
					return comparer.Equals(item0, o.item0)
						&& comparer.Equals(item1, o.item1)
						&& comparer.Equals(item2, o.item2);
				}
				else return false;
			}
			internal sealed override void AddTo(ArrayList<TItem> items)
			{
				items.Add(item0);
				items.Add(item1);
				items.Add(item2);
			}
			public sealed override bool All(Func<TItem, bool> predicate)
				=> predicate(item0) && predicate(item1) && predicate(item2);
			public sealed override bool Any(Func<TItem, bool> predicate)
				=> predicate(item0) || predicate(item1) || predicate(item2);
			public override TItem FirstOrDefault(Func<TItem, bool> predicate)
				=> predicate(item0) ? item0 : (predicate(item1) ? item1 : (predicate(item2) ? item2 : default));
			public sealed override List<TItem> ToList() => new List<TItem>(3) { item0, item1, item2 };
			public sealed override ArrayList<TItem> ToArrayList() => new ArrayList<TItem>(3) { item0, item1, item2 };
		}

		/// <summary>
		/// A four-item sequence. Stores items in dedicated fields, avoiding array allocation.
		/// </summary>
		internal class SeqOf4 : Sequence<TItem>
		{
			/// <summary>
			/// The four items, fixed at construction, in index order.
			/// </summary>
			private protected readonly TItem item0;
			private protected readonly TItem item1;
			private protected readonly TItem item2;
			private protected readonly TItem item3;
			internal SeqOf4(TItem item0, TItem item1, TItem item2, TItem item3)
			{
				this.item0 = item0;
				this.item1 = item1;
				this.item2 = item2;
				this.item3 = item3;
			}
			protected SeqOf4(SeqOf4 items)
			{
				this.item0 = items.item0;
				this.item1 = items.item1;
				this.item2 = items.item2;
				this.item3 = items.item3;
			}
			internal sealed override SeqKind SequenceKind => SeqKind.Of4;
			protected sealed override void Serialize(SerializerContext ctx)
			{
				ctx.Write(item0);
				ctx.Write(item1);
				ctx.Write(item2);
				ctx.Write(item3);
			}
			/// <summary>
			/// As with the smaller shapes, left-to-right evaluation fills item0 to item3 in the
			/// order they were written.
			/// </summary>
			internal static SeqOf4 Deserialize(SerializerContext ctx)
				=> new SeqOf4((TItem)ctx.Read(), (TItem)ctx.Read(), (TItem)ctx.Read(), (TItem)ctx.Read());

			public sealed override TItem First => item0;
			public sealed override TItem Last => item3;
			public sealed override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
				=> comparer.Equals(item, item0) || comparer.Equals(item, item1)
					|| comparer.Equals(item, item2) || comparer.Equals(item, item3);
			public sealed override void CopyTo(TItem[] array, int arrayIndex)
			{
				array[arrayIndex] = item0;
				array[arrayIndex + 1] = item1;
				array[arrayIndex + 2] = item2;
				array[arrayIndex + 3] = item3;
			}
			public sealed override int Count => 4;
			/// <summary>
			/// The first match wins, checked from item0 to item3; -1 means no field matched.
			/// </summary>
			public sealed override int IndexOf(TItem item)
			{
				var comparer = EqualityComparer<TItem>.Default;
				return comparer.Equals(item, item0) ? 0
					: (comparer.Equals(item, item1) ? 1
					: (comparer.Equals(item, item2) ? 2
					: (comparer.Equals(item, item3) ? 3 : -1)));
			}
			public sealed override TItem this[int index]
				=> index switch { 0 => item0, 1 => item1, 2 => item2, 3 => item3, _ => throw new IndexOutOfRangeException() };
			/// <summary>
			/// As in SeqOf3, only another SeqOf4 can compare equal, and null gives false.
			/// </summary>
			public sealed override bool Equals(Sequence<TItem> other)
			{
				if (other is SeqOf4 o)
				{
					var comparer = EqualityComparer<TItem>.Default;
					return comparer.Equals(item0, o.item0)
						&& comparer.Equals(item1, o.item1)
						&& comparer.Equals(item2, o.item2)
						&& comparer.Equals(item3, o.item3);
				}
				else return false;
			}
			/// <summary>
			/// Succeeds only when T is TItem and other is a SeqOf4; field comparisons use the IAst
			/// comparer.
			/// </summary>
			public sealed override bool Equals<T>(Sequence<T> other)
			{
				if ((object)other is SeqOf4 o)
				{
					var comparer = EqualityComparer<IAst>.Default;
					return comparer.Equals(item0, o.item0)
						&& comparer.Equals(item1, o.item1)
						&& comparer.Equals(item2, o.item2)
						&& comparer.Equals(item3, o.item3);
				}
				else return false;
			}
			internal sealed override void AddTo(ArrayList<TItem> items)
			{
				items.Add(item0);
				items.Add(item1);
				items.Add(item2);
				items.Add(item3);
			}
			/// <summary>
			/// Uses short-circuit evaluation, so the predicate is called only until the result is
			/// decided.
			/// </summary>
			public sealed override bool All(Func<TItem, bool> predicate)
				=> predicate(item0) && predicate(item1) && predicate(item2) && predicate(item3);
			public sealed override bool Any(Func<TItem, bool> predicate)
				=> predicate(item0) || predicate(item1) || predicate(item2) || predicate(item3);
			public override TItem FirstOrDefault(Func<TItem, bool> predicate)
				=> predicate(item0) ? item0
				: (predicate(item1) ? item1
				: (predicate(item2) ? item2
				: (predicate(item3) ? item3 : default)));
			public sealed override List<TItem> ToList() => new List<TItem>(3) { item0, item1, item2, item3 };
			public sealed override ArrayList<TItem> ToArrayList() => new ArrayList<TItem>(4) { item0, item1, item2, item3 };
		}

		/// <summary>
		/// A general N-item sequence backed by a plain array. Used when count exceeds what the
		/// specialised SeqOf1–4 subtypes can represent, or when the caller has already materialised
		/// an array (avoiding an extra copy).
		/// </summary>
		internal class SeqOfN : Sequence<TItem>
		{
			/// <summary>
			/// Never null or empty, as enforced by the constructor and by DeserializeItems.
			/// </summary>
			private protected readonly TItem[] items;
			/// <summary>
			/// Stores the array reference it is given without copying, so changing that array later
			/// would change this sequence.
			/// </summary>
			internal SeqOfN(TItem[] items)
			{
				if (items == null) throw new ArgumentNullException(nameof(items));
				if (items.Length == 0) throw new ArgumentException("empty items");
				this.items = items;
			}
			/// <summary>
			/// The new instance shares the other's array rather than copying it.
			/// </summary>
			protected SeqOfN(SeqOfN other)
			{
				this.items = other.items;
			}
			public sealed override TItem First => items.Length == 0 ? default : items[0];
			public sealed override TItem Last => items.Length == 0 ? default : items[items.Length - 1];

			/// <summary>
			/// A linear scan that stops at the first element the comparer accepts.
			/// </summary>
			public sealed override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
			{
				foreach (TItem this_item in items)
					if (comparer.Equals(this_item, item))
						return true;
				return false;
			}

			/// <summary>
			/// Array.Copy throws when the destination cannot take all Count items from arrayIndex
			/// on.
			/// </summary>
			public sealed override void CopyTo(TItem[] array, int arrayIndex)
				=> Array.Copy(items, 0, array, arrayIndex, items.Length);

			public sealed override int Count => items.Length;

			/// <summary>
			/// Reference identity, as in SeqOf1. FindIndex returns -1 when nothing matches.
			/// </summary>
			public sealed override int IndexOf(TItem item)
				=> Array.FindIndex(items, x => ReferenceEquals(x, item));

			/// <summary>
			/// The array's own bounds check throws IndexOutOfRangeException, the same type the
			/// field-based shapes throw.
			/// </summary>
			public sealed override TItem this[int index] => items[index];

			internal sealed override SeqKind SequenceKind => SeqKind.OfN;

			/// <summary>
			/// Writes a packed count and then each item. Six items, for example, write 6 followed
			/// by six item records.
			/// </summary>
			protected sealed override void Serialize(SerializerContext ctx)
			{
				var items = this.items;
				// The count is converted to uint for WritePacked.
				var count = (uint)items.Length;
				ctx.WritePacked(count);
				for (int i = 0; i < count; ++i)
					ctx.Write(items[i]);
			}

			internal static SeqOfN Deserialize(SerializerContext ctx)
				=> new SeqOfN(DeserializeItems(ctx));

			/// <summary>
			/// Mirrors Serialize: a packed count, then that many items. A count of 0 is rejected,
			/// which keeps the constructor's non-empty rule.
			/// </summary>
			protected static TItem[] DeserializeItems(SerializerContext ctx)
			{
				var count = ctx.ReadPacked();

				if (count == 0) throw new InvalidOperationException("Sequence can't be empty.");

				var items = new TItem[count];
				for (int i = 0; i < count; ++i)
					items[i] = (TItem)ctx.Read();
				return items;
			}

			/// <summary>
			/// Only another SeqOfN can compare equal; the element comparison happens in
			/// Sequence.Equals.
			/// </summary>
			public sealed override bool Equals(Sequence<TItem> other)
				=> other is SeqOfN o && Sequence.Equals<TItem, TItem>(items, o.items);

			/// <summary>
			/// The object cast permits the type test. For an item type other than TItem, the nested
			/// type differs and the result is false.
			/// </summary>
			public sealed override bool Equals<T>(Sequence<T> other)
				=> (object)other is SeqOfN o && Sequence.Equals<TItem, TItem>(items, o.items);

			/// <summary>
			/// The parameter shadows the field, so this.items is the source and items is the
			/// destination list.
			/// </summary>
			internal sealed override void AddTo(ArrayList<TItem> items)
				=> items.AddRange(this.items);

			/// <summary>
			/// Stops at the first item that fails the predicate.
			/// </summary>
			public sealed override bool All(Func<TItem, bool> predicate)
			{
				foreach (var item in items)
					if (!predicate(item))
						return false;
				return true;
			}

			/// <summary>
			/// Stops at the first item that passes the predicate.
			/// </summary>
			public sealed override bool Any(Func<TItem, bool> predicate)
			{
				foreach (var item in items)
					if (predicate(item))
						return true;
				return false;
			}

			/// <summary>
			/// Returns the first item that passes the predicate, or default when none does.
			/// </summary>
			public override TItem FirstOrDefault(Func<TItem, bool> predicate)
			{
				foreach (var item in items)
					if (predicate(item))
						return item;
				return default;
			}

			/// <summary>
			/// The List constructor copies the elements, so the returned list is independent of
			/// this sequence.
			/// </summary>
			public sealed override List<TItem> ToList() => new List<TItem>(items);

			/// <summary>
			/// Pre-sizes the list to the item count and then copies all items into it.
			/// </summary>
			public sealed override ArrayList<TItem> ToArrayList()
			{
				var list = new ArrayList<TItem>(items.Length);
				list.AddRange(items);
				return list;
			}

			/// <summary>
			/// <see cref="SeqOfN"/> override that delegates to
			/// <see cref="MatcherOps.AllocFromArray{T}"/> — bypasses the
			/// <see cref="System.Collections.IList"/> dispatch in the default
			/// <see cref="Sequence{TItem}.MλAlloc"/> implementation.
			/// </summary>
			/// <param name="cursor">Cursor with grammar term and result level set.</param>
			/// <returns><c>true</c> when a matching candidate was found.</returns>
			public sealed override bool MλAlloc(ref TopCursor<TItem> cursor)
				=> MatcherOps.AllocFromArray<TItem>(items, ref cursor);
		}

		/// <summary>
		/// The empty sequence with a non-empty <see cref="PlainAtom"/> that can be used to mark a
		/// comment overlay on top of this sequence, without affecting other empty sequences.
		/// </summary>
		private class WithComment : Sequence<TItem>
		{
			/// <summary>
			/// The atom this empty sequence carries. It is written by Serialize and read back by
			/// Deserialize.
			/// </summary>
			private readonly PlainAtom emptyAtom;
			internal WithComment(PlainAtom emptyAtom)
			{
				this.emptyAtom = emptyAtom;
			}

			/// <summary>
			/// Gives WithComment its own kind byte, so Read restores this class and not the shared
			/// Empty.
			/// </summary>
			internal override SeqKind SequenceKind => SeqKind.WithComment;

			/// <summary>
			/// The payload is just the atom; there are no items to write.
			/// </summary>
			protected override void Serialize(SerializerContext ctx) => ctx.Write(emptyAtom);

			/// <summary>
			/// The value read is cast to PlainAtom; a non-null object of another type throws
			/// InvalidCastException.
			/// </summary>
			internal static WithComment Deserialize(SerializerContext ctx) => new((PlainAtom)ctx.Read());
			public override TItem First => default;
			public override TItem Last => default;
			/// <summary>
			/// A count of 0 makes IsEmpty true and gives every enumeration and LINQ-like helper
			/// nothing to visit.
			/// </summary>
			public override int Count => 0;
			public override TItem this[int index] => throw new IndexOutOfRangeException();
			public override bool Contains(TItem item, IEqualityComparer<TItem> comparer) => false;
			public override void CopyTo(TItem[] array, int arrayIndex) { }
			public override int IndexOf(TItem item) => -1;
			/// <summary>
			/// Reference equality only. Two WithComment instances with the same atom are unequal,
			/// and neither equals Empty.
			/// </summary>
			public override bool Equals(Sequence<TItem> other) => other == this;
			/// <summary>
			/// Always false, even when other is this same instance.
			/// </summary>
			public override bool Equals<T>(Sequence<T> other) => false;
			internal override void AddTo(ArrayList<TItem> items) { }
			/// <summary>
			/// Returns true on no items, like SeqOf0, whose All returns true.
			/// </summary>
			public override bool All(Func<TItem, bool> predicate) => true;
			/// <summary>
			/// With no items, nothing can satisfy the predicate.
			/// </summary>
			public override bool Any(Func<TItem, bool> predicate) => false;
			public override TItem FirstOrDefault(Func<TItem, bool> predicate) => default;
			public override List<TItem> ToList() => new List<TItem>(0);
			public override ArrayList<TItem> ToArrayList() => new ArrayList<TItem>(0);
		}
	}

	// -------------------------------------------------------------------------
	// Semantic sugar names
	// -------------------------------------------------------------------------

	partial class Sequence<TItem>
	{
		/// <summary>
		/// Structural equality: returns <c>true</c> if <paramref name="other"/> has the same
		/// count and each pair of elements is structurally equal.
		/// Has short-circuit optimisations for reference equality and count mismatch.
		/// </summary>
		/// <param name="other">Sequence to compare with; must not be <c>null</c>.</param>
		public bool SEquals<T>(Sequence<T> other)
			where T : class, IAst
		{
			// The same reference counts as equal without looking at items. Otherwise other.Count
			// is read, so a null other throws.
			if ((object)this == other) return true;
			// Differing counts return false before any element is compared; equal counts compare
			// pairs in index order through Sequence.SEquals.
			var count = Count;
			if (count == other.Count)
			{
				for (int i = 0; i < count; ++i)
					if (!Sequence.SEquals(this[i], other[i]))
						return false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Structural equality against any <see cref="IEnumerable{T}"/> of <see cref="IAst"/>,
		/// enabling comparison with <see cref="List{T}"/>, arrays, and other sequences whose
		/// element type may differ from <typeparamref name="TItem"/>.
		/// Returns <c>false</c> immediately when the count of <paramref name="other"/> is known
		/// to differ (when it implements <see cref="System.Collections.ICollection"/>).
		/// </summary>
		/// <param name="other">Enumerable to compare with; must not be <c>null</c>.</param>
		public bool SEquals<T>(T other)
			where T : IEnumerable<IAst>
		{
			// A length is known only when other implements the non-generic ICollection, as arrays
			// and List<T> do. Otherwise counts are assumed equal and enumeration settles it.
			int count = Count;
			int otherCount = other is System.Collections.ICollection col ? col.Count : count;
			int i = 0;
			if (count == otherCount)
			{
				var enumerator = other.GetEnumerator();
				// Stops at the first unequal pair or when either side runs out. For three items
				// against a two-element non-collection, for example, it stops with i at 2.
				while (i < count && enumerator.MoveNext() && Sequence.SEquals(this[i], enumerator.Current))
					i++;
				// Requires all items to have matched and other to have no extra element. With
				// three items against four, the final MoveNext succeeds, so the result is false.
				return i == count && !enumerator.MoveNext();
			}
			return false;
		}

		/// <summary>
		/// Structural equality against a <see cref="Sequence{TItem2, TSep2}"/>.
		/// Always returns <c>false</c>: a separated sequence is never structurally equal
		/// to this sequence.
		/// </summary>
		public bool SEquals<TItem2, TSep2>(Sequence<TItem2, TSep2> other)
			where TItem2 : class, IAst
			where TSep2 : Atom
		{
			// Always false: a sequence with separators is never structurally equal to this kind,
			// whatever its contents.
			return false; // It is not the same type of list
		}
	}
}
