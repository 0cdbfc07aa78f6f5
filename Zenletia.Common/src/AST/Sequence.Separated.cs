/*
 * Holds an immutable list of AST items with separator atoms between them, in one of several closed
 * forms: a shared empty instance, fixed-field forms for one to four items, an array form for
 * longer lists or lists that end with a separator, and an empty form that carries an atom. The
 * static Create overloads and CreateFromBuilder choose the form from the item count and whether a
 * closing separator is wanted. Serialization writes an object id, a kind byte and the form's own
 * fields, and Read switches on that byte to the matching Deserialize. Item access, equality,
 * search and the separator lookup are implemented per form, while mapping, copying, LINQ-style
 * helpers and the flat item-separator view are written once on the base class through the indexers
 * or the builder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zenletia.Common.Serialization;
using Zenletia.Matchine.Runtime;
using Zenletia.Matchine.Runtime.Collections;
using Miberia.Common.Collections;

namespace Zenletia.Common.AST
{
    /// <summary>
    /// Two views exist side by side: the item view, with Count and this[index], and the flat view
    /// used by ISequence and Fill, where even positions are items and odd positions are separators.
    /// Every derived form must keep the two consistent through Count, SeparatorCount and the
    /// separator indexer, because the base members combine them.
    /// </summary>
    public abstract class Sequence<TItem, TSeparator> 
        : ISequence<TItem, TSeparator>, ISequence2, ISequence, ISequence<TItem>,
          IEquatable<Sequence<TItem, TSeparator>>, IList<TItem>, ISequenceWithKind
        where TItem : class, IAst
        where TSeparator : Atom
    {
        /// <summary>
        /// The private constructor means only the nested forms below can derive from this class.
        /// </summary>
        private Sequence() { }

        /// <summary>
        /// Writes only the fields of the concrete form. The static Serialize below has already
        /// written the object id and the kind byte, so a form must not write them again, and its
        /// Deserialize must read back exactly what this writes, in the same order.
        /// </summary>
        protected abstract void Serialize(SerializerContext ctx);
        /// <summary>
        /// The tag the static Serialize writes ahead of the fields; each form returns a fixed
        /// value, and Read uses it to choose which Deserialize to call.
        /// </summary>
        private protected abstract SeqKind SequenceKind { get; }

        /// <summary>
        /// Only the array form overrides this, because the fixed-field forms have no slot after
        /// their last item in which a closing separator could be kept.
        /// </summary>
        public virtual bool HasClosingSeparator => false;

        /// <summary>
        /// The write order is object id, kind byte, then the form's fields, and Read undoes it in
        /// exactly that order. node must not be null, since its kind is read right after the id is
        /// written.
        /// </summary>
        public static void Serialize(Sequence<TItem, TSeparator> node, SerializerContext ctx)
        {
            ctx.WriteSerializableObjId();
            // The kind byte comes first so Read can pick the form before reading its fields; the
            // SeqKind values are stored data and must not be renumbered.
            ctx.Writer.Write((byte)node.SequenceKind);
            node.Serialize(ctx);
        }

        /// <summary>
        /// Rebuilds the form that was written. Fixed and array forms get new objects, while the
        /// empty kind gives back the shared instance.
        /// </summary>
        public static Sequence<TItem, TSeparator> Read(SerializerContext ctx)
        {
            // A false result from the id read means the written reference was null, so null is
            // returned before any kind byte is read.
            if (!ctx.ReadSerializableObjId()) return null;

            switch ((SeqKind)ctx.Reader.ReadByte())
            {
                // Returning the shared instance rather than a new object keeps IsEmpty and
                // SeqOf0.Equals true for data read back, because both of them compare by
                // reference.
                case SeqKind.Of0: return SeqOf0.Instance;
                case SeqKind.Of1: return SeqOf1.Deserialize(ctx);
                case SeqKind.Of2: return SeqOf2.Deserialize(ctx);
                case SeqKind.Of3: return SeqOf3.Deserialize(ctx);
                case SeqKind.Of4: return SeqOf4.Deserialize(ctx);
                case SeqKind.OfN: return SeqOfN.Deserialize(ctx);
                case SeqKind.WithComment: return WithComment.Deserialize(ctx);
                // A byte outside the SeqKind values cannot be mapped to a form, so reading stops
                // with an exception rather than guessing how many fields follow.
                default: throw new InvalidOperationException("Unknown sequence kind.");
            }
        }
        
        /// <summary>
        /// The single empty sequence for each closed generic type. Create, Map and Deserialize
        /// return it whenever they produce zero items, and IsEmpty compares against it by
        /// reference.
        /// </summary>
        public static readonly Sequence<TItem, TSeparator> Empty = SeqOf0.Instance;

        /// <summary>
        /// Each form writes its own tag byte; Read maps it back to the form.
        /// </summary>
        private protected enum SeqKind : byte
        {
            /// <summary>
            /// Adding a form means adding a new value here, a case in Read, and a SequenceKind
            /// override that returns it.
            /// </summary>
            Of0 = 0, Of1 = 1, Of2 = 2, Of3 = 3, Of4 = 4, OfN = 5, WithComment = 6,
        }

        /// <summary>
        /// The empty form has a private constructor, so Instance is its only object and reference
        /// comparison is enough to recognise it.
        /// </summary>
        private sealed class SeqOf0 : Sequence<TItem, TSeparator>
        {
            private SeqOf0() {}

            internal static readonly SeqOf0 Instance = new SeqOf0();

            private protected override SeqKind SequenceKind => SeqKind.Of0;
            /// <summary>
            /// Nothing follows the kind byte, because the form has no fields; Read returns Instance
            /// without reading any further.
            /// </summary>
            protected override void Serialize(SerializerContext ctx) { }

            /// <summary>
            /// There is no valid index, so every index throws, including 0.
            /// </summary>
            public override TItem this[int index] => throw new IndexOutOfRangeException();
            public override int Count => 0;
            protected override int SeparatorCount => 0;
            public override TItem First => null;
            public override TItem Last => null;
            public override TSeparator this[int index, bool isAfter] => throw new IndexOutOfRangeException();
            /// <summary>
            /// Only the single shared instance is equal to it; any other empty sequence, such as
            /// one holding a comment atom, is not.
            /// </summary>
            public override bool Equals(Sequence<TItem, TSeparator> other) => other == this;

            /// <summary>
            /// Empty sequences of other element types are equal by reference with their own shared
            /// Empty.
            /// </summary>
            public override bool Equals<TItem2, TSep2>(Sequence<TItem2, TSep2> other) => other == Sequence<TItem2, TSep2>.Empty;
            public override bool Contains(TItem item, IEqualityComparer<TItem> comparer) => false;
            /// <summary>
            /// All is true and Any is false on no items, the same results LINQ gives for an empty
            /// source.
            /// </summary>
            public override bool All(Func<TItem, bool> predicate) => true;
            public override bool Any(Func<TItem, bool> predicate) => false;
            public override TItem FirstOrDefault(Func<TItem, bool> predicate) => null;
            public override int IndexOf(TItem item) => -1;
            public override void CopyTo(TItem[] array, int arrayIndex) { }
            internal override void AddTo(ArrayList<TItem> items) { }
            internal override void AddTo(ArrayList<TSeparator> seps) { }
        }

        /// <summary>
        /// Holds one item and no separator. SeparatorCount comes from the base as Count - 1, which
        /// is 0, so the flat view has length 1.
        /// </summary>
        private sealed class SeqOf1 : Sequence<TItem, TSeparator>
        {
            internal SeqOf1(TItem item0) { this.item0 = item0; }
            private TItem item0;

            private protected override SeqKind SequenceKind => SeqKind.Of1;
            protected override void Serialize(SerializerContext ctx) => ctx.Write(item0);
            /// <summary>
            /// Reads the single value that Serialize wrote and casts it back to the item type.
            /// </summary>
            internal static SeqOf1 Deserialize(SerializerContext ctx) => new SeqOf1((TItem)ctx.Read());

            public override TItem this[int index]
            {
                get
                {
                    if (index != 0) throw new IndexOutOfRangeException();
                    return item0;
                }
            }

            public override int Count => 1;
            public override TItem First => item0;
            public override TItem Last => item0;
            public override TSeparator this[int index, bool isAfter] 
            {
                get
                {
                    if (index != 0) throw new IndexOutOfRangeException();
                    // A single item has no neighbours, so both separator slots are null.
                    return null;
                }
            }

            public override bool Equals(Sequence<TItem, TSeparator> other)
            {
                // Only items are compared; separators do not count toward equality.
                return other.Count == 1 && EqualityComparer<TItem>.Default.Equals(item0, other.First);
            }

            public override bool Equals<TItem2, TSep2>(Sequence<TItem2, TSep2> other)
            {
                // Uses the IAst comparer, so an item can equal one of a different static item type
                // when the items' own Equals says so.
                return other.Count == 1 && EqualityComparer<IAst>.Default.Equals(item0, other.First);
            }

            public override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
            {
                // The caller's comparer decides equality; the item under search is passed first.
                return comparer.Equals(item, item0);
            }

            public override bool All(Func<TItem, bool> predicate)
            {
                return predicate(item0);
            }

            public override bool Any(Func<TItem, bool> predicate)
            {
                return predicate(item0);
            }

            public override TItem FirstOrDefault(Func<TItem, bool> predicate)
            {
                return predicate(item0) ? item0 : null;
            }

            public override int IndexOf(TItem item)
            {
                return EqualityComparer<TItem>.Default.Equals(item, item0) ? 0 : -1;
            }

            public override void CopyTo(TItem[] array, int arrayIndex)
            {
                // Writes one slot at arrayIndex; the target array must have room for it.
                array[arrayIndex] = item0;
            }

            internal override void AddTo(ArrayList<TItem> items)
            {
                items.Add(item0);
            }

            /// <summary>
            /// Left empty on purpose: a single item has no separator to add, which matches its
            /// SeparatorCount of 0.
            /// </summary>
            internal override void AddTo(ArrayList<TSeparator> seps)
            {

            }
        }

        /// <summary>
        /// Two items with one separator between them; the base SeparatorCount gives 1 and the flat
        /// view has length 3.
        /// </summary>
        private sealed class SeqOf2 : Sequence<TItem, TSeparator>
        {
            internal SeqOf2(TItem item0, TSeparator sep0, TItem item1)
            { this.item0 = item0; this.sep0 = sep0; this.item1 = item1; }
            private TItem item0;
            private TSeparator sep0;
            private TItem item1;

            private protected override SeqKind SequenceKind => SeqKind.Of2;
            protected override void Serialize(SerializerContext ctx)
            {
                ctx.Write(item0);
                ctx.Write(sep0);
                ctx.Write(item1);
            }
            /// <summary>
            /// C# evaluates arguments left to right, so the three reads happen in the order item,
            /// separator, item, which is the order Serialize wrote them in.
            /// </summary>
            internal static SeqOf2 Deserialize(SerializerContext ctx)
                => new SeqOf2((TItem)ctx.Read(), (TSeparator)ctx.Read(), (TItem)ctx.Read());

            public override TItem this[int index]
            { 
                get 
                {
                    switch (index)
                    {
                        case 0: return item0;
                        case 1: return item1;
                    }
                    throw new IndexOutOfRangeException();
                }
            }

            public override int Count => 2;
            public override TItem First => item0;
            public override TItem Last => item1;
            public override TSeparator this[int index, bool isAfter] 
            {
                get
                {
                    // sep0 serves two roles: it is the after-separator of item 0 and the
                    // before-separator of item 1.
                    switch (index)
                    {
                        // Before the first item and after the last item there is no separator.
                        case 0: return isAfter ? sep0 : null;
                        case 1: return isAfter ? null : sep0;
                    }
                    throw new IndexOutOfRangeException();
                }
            }

            public override bool Equals(Sequence<TItem, TSeparator> other)
            {
                // Only Count and items are compared, so the other sequence can be of any form with
                // two items. First and Last cover both positions when there are exactly two.
                if (other.Count != 2) return false;
                var cmp = EqualityComparer<TItem>.Default;
                return cmp.Equals(item0, other.First) && cmp.Equals(item1, other.Last);
            }

            public override bool Equals<TItem2, TSep2>(Sequence<TItem2, TSep2> other)
            {
                if (other.Count != 2) return false;
                var cmp = EqualityComparer<IAst>.Default;
                return cmp.Equals(item0, other.First) && cmp.Equals(item1, other.Last);
            }

            public override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
            {
                return comparer.Equals(item, item0) || comparer.Equals(item, item1);
            }

            public override bool All(Func<TItem, bool> predicate)
            {
                return predicate(item0) && predicate(item1);
            }

            public override bool Any(Func<TItem, bool> predicate)
            {
                // The || short-circuits: when item0 matches, the predicate is never called for
                // item1.
                return predicate(item0) || predicate(item1);
            }

            public override TItem FirstOrDefault(Func<TItem, bool> predicate)
            {
                // Returns the earliest match; null means that neither item matched.
                return predicate(item0) ? item0 :
                    predicate(item1) ? item1 : null;
            }

            public override int IndexOf(TItem item)
            {
                var cmp = EqualityComparer<TItem>.Default;
                // The first match wins, so a list holding the same item twice gives 0.
                return cmp.Equals(item, item0) ? 0 : cmp.Equals(item, item1) ? 1 : -1;
            }

            public override void CopyTo(TItem[] array, int arrayIndex)
            {
                array[arrayIndex] = item0;
                array[arrayIndex + 1] = item1;
            }

            internal override void AddTo(ArrayList<TItem> items)
            {
                items.Add(item0);
                items.Add(item1);
            }

            internal override void AddTo(ArrayList<TSeparator> seps)
                => seps.Add(sep0);
        }

        /// <summary>
        /// Three items with two separators, sep0 between items 0 and 1 and sep1 between items 1 and
        /// 2.
        /// </summary>
        private sealed class SeqOf3 : Sequence<TItem, TSeparator>
        {
            internal SeqOf3(TItem item0, TSeparator sep0, TItem item1, TSeparator sep1, TItem item2)
            {
                this.item0 = item0; this.sep0 = sep0; this.item1 = item1;
                this.sep1 = sep1; this.item2 = item2;
            }
            private TItem item0;
            private TSeparator sep0;
            private TItem item1;
            private TSeparator sep1;
            private TItem item2;

            private protected override SeqKind SequenceKind => SeqKind.Of3;
            protected override void Serialize(SerializerContext ctx)
            {
                ctx.Write(item0);
                ctx.Write(sep0);
                ctx.Write(item1);
                ctx.Write(sep1);
                ctx.Write(item2);
            }
            internal static SeqOf3 Deserialize(SerializerContext ctx) 
                => new SeqOf3((TItem)ctx.Read(), (TSeparator)ctx.Read(), (TItem)ctx.Read(), 
                    (TSeparator)ctx.Read(), (TItem)ctx.Read());

            public override TItem this[int index]
            {
                get
                {
                    switch (index)
                    {
                        case 0: return item0;
                        case 1: return item1;
                        case 2: return item2;
                    }
                    throw new IndexOutOfRangeException();
                }
            }

            public override int Count => 3;
            public override TItem First => item0;
            public override TItem Last => item2;
            public override TSeparator this[int index, bool isAfter]
            {
                get
                {
                    // Item k has sep k after it and sep k - 1 before it. For example, item 1 gives
                    // sep0 before and sep1 after, and the ends give null.
                    switch (index)
                    {
                        case 0: return isAfter ? sep0 : null;
                        case 1: return isAfter ? sep1 : sep0;
                        case 2: return isAfter ? null : sep1;
                    }
                    throw new IndexOutOfRangeException();
                }
            }

            public override bool Equals(Sequence<TItem, TSeparator> other)
            {
                // The other sequence is read through its own indexer, which works for any form,
                // including an array form of three items with a closing separator.
                if (other.Count != 3) return false;
                var cmp = EqualityComparer<TItem>.Default;
                return cmp.Equals(item0, other[0]) && cmp.Equals(item1, other[1]) && cmp.Equals(item2, other[2]);
            }

            public override bool Equals<TItem2, TSep2>(Sequence<TItem2, TSep2> other)
            {
                if (other.Count != 3) return false;
                var cmp = EqualityComparer<IAst>.Default;
                return cmp.Equals(item0, other[0]) && cmp.Equals(item1, other[1]) && cmp.Equals(item2, other[2]);
            }

            public override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
            {
                return comparer.Equals(item, item0) || comparer.Equals(item, item1)
                        || comparer.Equals(item, item2);
            }

            public override bool All(Func<TItem, bool> predicate)
            {
                return predicate(item0) && predicate(item1) && predicate(item2);
            }

            public override bool Any(Func<TItem, bool> predicate)
            {
                return predicate(item0) || predicate(item1) || predicate(item2);
            }

            public override TItem FirstOrDefault(Func<TItem, bool> predicate)
            {
                return predicate(item0) ? item0 :
                    predicate(item1) ? item1 :
                        predicate(item2) ? item2 : null;
            }

            public override int IndexOf(TItem item)
            {
                var cmp = EqualityComparer<TItem>.Default;
                return cmp.Equals(item, item0) ? 0 : cmp.Equals(item, item1) ? 1
                    : cmp.Equals(item, item2) ? 2 : -1;
            }

            public override void CopyTo(TItem[] array, int arrayIndex)
            {
                array[arrayIndex] = item0;
                array[arrayIndex + 1] = item1;
                array[arrayIndex + 2] = item2;
            }

            internal override void AddTo(ArrayList<TItem> items)
            {
                items.Add(item0);
                items.Add(item1);
                items.Add(item2);
            }

            internal override void AddTo(ArrayList<TSeparator> seps)
            {
                seps.Add(sep0);
                seps.Add(sep1);
            }
        }

        /// <summary>
        /// Four items with three separators, the largest fixed form. Five or more items, or any
        /// list with a closing separator, use the array form.
        /// </summary>
        private sealed class SeqOf4 : Sequence<TItem, TSeparator>
        {
            internal SeqOf4(TItem item0, TSeparator sep0, TItem item1, TSeparator sep1, 
                TItem item2, TSeparator sep2, TItem item3)
            {
                this.item0 = item0; this.sep0 = sep0; this.item1 = item1;
                this.sep1 = sep1; this.item2 = item2; this.sep2 = sep2;
                this.item3 = item3;
            }
            private TItem item0;
            private TSeparator sep0;
            private TItem item1;
            private TSeparator sep1;
            private TItem item2;
            private TSeparator sep2;
            private TItem item3;

            private protected override SeqKind SequenceKind => SeqKind.Of4;
            protected override void Serialize(SerializerContext ctx)
            {
                ctx.Write(item0);
                ctx.Write(sep0);
                ctx.Write(item1);
                ctx.Write(sep1);
                ctx.Write(item2);
                ctx.Write(sep2);
                ctx.Write(item3);
            }
            /// <summary>
            /// The seven reads happen left to right, interleaving items and separators exactly as
            /// Serialize wrote them.
            /// </summary>
            internal static SeqOf4 Deserialize(SerializerContext ctx)
                => new SeqOf4((TItem)ctx.Read(), (TSeparator)ctx.Read(), (TItem)ctx.Read(),
                    (TSeparator)ctx.Read(), (TItem)ctx.Read(), (TSeparator)ctx.Read(),
                        (TItem)ctx.Read());

            public override TItem this[int index]
            {
                get
                {
                    switch (index)
                    {
                        case 0: return item0;
                        case 1: return item1;
                        case 2: return item2;
                        case 3: return item3;
                    }
                    throw new IndexOutOfRangeException();
                }
            }

            public override int Count => 4;
            public override TItem First => item0;
            public override TItem Last => item3;
            public override TSeparator this[int index, bool isAfter]
            {
                get
                {
                    // This follows the same pattern as the three-item form: item 2 returns sep1
                    // before it and sep2 after it, and item 3 has nothing after it.
                    switch (index)
                    {
                        case 0: return isAfter ? sep0 : null;
                        case 1: return isAfter ? sep1 : sep0;
                        case 2: return isAfter ? sep2 : sep1;
                        case 3: return isAfter ? null : sep2;
                    }
                    throw new IndexOutOfRangeException();
                }
            }

            public override bool Equals(Sequence<TItem, TSeparator> other)
            {
                // The count check comes first, so a mismatch in length returns before any item is
                // compared.
                if (other.Count != 4) return false;
                var cmp = EqualityComparer<TItem>.Default;
                return cmp.Equals(item0, other[0]) && cmp.Equals(item1, other[1]) 
                    && cmp.Equals(item2, other[2]) && cmp.Equals(item3, other[3]);
            }

            public override bool Equals<TItem2, TSep2>(Sequence<TItem2, TSep2> other)
            {
                if (other.Count != 4) return false;
                var cmp = EqualityComparer<IAst>.Default;
                return cmp.Equals(item0, other[0]) && cmp.Equals(item1, other[1])
                    && cmp.Equals(item2, other[2]) && cmp.Equals(item3, other[3]);
            }

            public override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
            {
                return comparer.Equals(item, item0) || comparer.Equals(item, item1)
                        || comparer.Equals(item, item2) || comparer.Equals(item, item3);
            }

            public override bool All(Func<TItem, bool> predicate)
            {
                return predicate(item0) && predicate(item1) 
                    && predicate(item2) && predicate(item3);
            }

            public override bool Any(Func<TItem, bool> predicate)
            {
                return predicate(item0) || predicate(item1)
                    || predicate(item2) || predicate(item3);
            }

            public override TItem FirstOrDefault(Func<TItem, bool> predicate)
            {
                return predicate(item0) ? item0 :
                    predicate(item1) ? item1 :
                        predicate(item2) ? item2 :
                            predicate(item3) ? item3 : null;
            }

            public override int IndexOf(TItem item)
            {
                // Items are tested in order, so the lowest matching index is returned and -1 means
                // no match.
                var cmp = EqualityComparer<TItem>.Default;
                return cmp.Equals(item, item0) ? 0 : cmp.Equals(item, item1) ? 1
                    : cmp.Equals(item, item2) ? 2 : cmp.Equals(item, item3) ? 3 : -1;
            }

            public override void CopyTo(TItem[] array, int arrayIndex)
            {
                array[arrayIndex] = item0;
                array[arrayIndex + 1] = item1;
                array[arrayIndex + 2] = item2;
                array[arrayIndex + 3] = item3;
            }

            internal override void AddTo(ArrayList<TItem> items)
            {
                items.Add(item0);
                items.Add(item1);
                items.Add(item2);
                items.Add(item3);
            }

            internal override void AddTo(ArrayList<TSeparator> seps)
            {
                seps.Add(sep0);
                seps.Add(sep1);
                seps.Add(sep2);
            }
        }

        /// <summary>
        /// The only form able to hold five or more items or a closing separator. Its arrays may be
        /// shared with the caller when Create was given safeArrays, so they must not be written
        /// after construction.
        /// </summary>
        private sealed class SeqOfN : Sequence<TItem, TSeparator>
        {
            /// <summary>
            /// Rules for this form: items is non-null and non-empty, and there are either one
            /// separator fewer than items or as many as items, the second case meaning a closing
            /// separator.
            /// </summary>
            internal SeqOfN(TItem[] items, TSeparator[] seps)
            { 
                if (items == null) throw new ArgumentNullException(nameof(items));
                if (seps == null) throw new ArgumentNullException(nameof(seps));
                int c = items.Length;
                // An empty array would break First, Last and the serialized split; Empty stands
                // for the empty case instead.
                if (c == 0) throw new ArgumentException("empty items");
                // After this subtraction, c is items minus separators. For example, 5 items with 4
                // separators gives 1, and 5 with 5 gives 0 (a closing separator); 5 with 3 gives 2
                // and is rejected.
                c = c - seps.Length;
                if (c != 0 && c != 1) throw new ArgumentException(nameof(seps));
                this.items = items; this.seps = seps;
            }
            private readonly TItem[] items;
            private readonly TSeparator[] seps;


            private protected override SeqKind SequenceKind => SeqKind.OfN;
            /// <summary>
            /// Both AddTo overloads append whole arrays, so the separator list includes a closing
            /// separator when there is one.
            /// </summary>
            internal override void AddTo(ArrayList<TItem> items) => items.AddRange(this.items);
            internal override void AddTo(ArrayList<TSeparator> seps) => seps.AddRange(this.seps);
            /// <summary>
            /// Equal lengths can only happen when a closing separator was kept, since the
            /// constructor allows no other case with equal counts.
            /// </summary>
            public override bool HasClosingSeparator => items.Length == seps.Length;
            protected override void Serialize(SerializerContext ctx)
            {
                var itms = this.items;
                var seps = this.seps;
                // The constructor forbids empty items, so c is at least 1 here and the branch
                // below runs for every array-form sequence.
                int c = itms.Length + seps.Length;
                // The total is written packed, and Deserialize reads it with ReadPacked before it
                // splits the total back into items and separators.
                ctx.WritePacked((uint)c);
                if(c > 0)
                {
                    // Items and separators alternate starting with an item, so items take the
                    // larger half of the total: 5 gives 3 items and 2 separators, and 4 with a
                    // closing separator gives 2 and 2.
                    int itemCount = (c + 1) >> 1; // 5->3, 4->2, 3->2, 2->1, 1->1, 0->0, 
                    for (int i = 0; i < itemCount; i++) ctx.Write(itms[i]);
                    // Whatever the items did not take is the separator count; with 4 entries and 2
                    // items that leaves 2 separators, meaning the list ends with a closing
                    // separator.
                    c = c - itemCount; // 5->2, 4->2, 3->1, 2->1, 1->0
                    for (int i = 0; i < c; i++) ctx.Write(seps[i]);
                }
            }
            internal static Sequence<TItem, TSeparator> Deserialize(SerializerContext ctx)
            { 
                // The cast to int assumes the stored total fits in an int; it was written from the
                // length of two arrays.
                int count = (int)ctx.ReadPacked();
                // A zero count returns the shared Empty instance because SeqOfN does not allow
                // zero items.
                if (count == 0) return Sequence<TItem, TSeparator>.Empty;
                // This must use the same split as Serialize or items and separators will be read
                // into the wrong arrays; the order of reads must match the order of writes.
                int itemCount = (count + 1) >> 1; // 5->3, 4->2, 3->2, 2->1, 1->1, 0->0, 
                TItem[] items = new TItem[itemCount];
                for (int i = 0; i < itemCount; i++) items[i] = (TItem)ctx.Read();
                TSeparator[] seps = null;
                // Any remaining entries are separators; with none left an empty array is passed
                // instead, because the constructor rejects a null separator array.
                count = count - itemCount; // 5->2, 4->2, 3->1, 2->1, 1->0
                if (count > 0)
                {
                    seps = new TSeparator[count];
                    for (int i = 0; i < count; i++) seps[i] = (TSeparator)ctx.Read();
                }
                return new SeqOfN(items, seps ?? Array.Empty<TSeparator>());
            }

            /// <summary>
            /// Uses the array's own bounds check, so an index outside the items throws
            /// IndexOutOfRangeException, the same exception type the fixed forms throw.
            /// </summary>
            public override TItem this[int index] => items[index];
            public override int Count => items.Length;
            /// <summary>
            /// Equals Count when there is a closing separator and Count - 1 otherwise, and the flat
            /// view's length follows from it.
            /// </summary>
            protected override int SeparatorCount => seps.Length;
            public override TItem First => items[0];
            public override TItem Last => items[items.Length - 1];
            public override TSeparator this[int index, bool isAfter] 
            {
                get
                {
                    // A separator before item i sits at i - 1 and the one after it at i; index -1
                    // (before the first item) and index seps.Length (after the last item with no
                    // closing separator) give null.
                    var i = index + (isAfter ? 0 : -1);
                    // With 5 items and 4 separators, item 4 after gives i = 4, which equals
                    // seps.Length, so null. With a closing separator there are 5 separators, so
                    // the same call returns seps[4].
                    return i == -1 || i == seps.Length ? null : seps[i];
                }
            }

            /// <summary>
            /// Hands the backing array to the matcher instead of this sequence, which is what the
            /// base MλAlloc passes.
            /// </summary>
            public override bool MλAlloc(ref TopCursor<TItem> cursor) => MatcherOps.AllocFromArray(items, ref cursor);

            public override bool Equals(Sequence<TItem, TSeparator> other)
            {
                // The array form is only equal to another array form. Counts 1 to 4 are always
                // built in fixed forms, except with a closing separator, so same-content lists do
                // not cross forms.
                return other is SeqOfN seq && Sequence.Equals<IAst, IAst>(items, seq.items);
            }

            public override bool Equals<TItem2, TSep2>(Sequence<TItem2, TSep2> other)
            {
                // As in the same-type overload, only another array form can be equal, here
                // compared item by item through IAst.
                return other is SeqOfN seq && Sequence.Equals<IAst, IAst>(items, seq.items);
            }

            public override bool Contains(TItem item, IEqualityComparer<TItem> comparer)
            {
                // The field is copied to a local before the loop, and the loop stops at the first
                // item the comparer accepts.
                var items = this.items;
                for (int i = 0, n = items.Length; i < n; i++)
                    if (comparer.Equals(items[i], item))
                        return true;
                return false;
            }

            public override bool All(Func<TItem, bool> predicate)
            {
                var items = this.items;
                // Stops at the first item the predicate rejects, so later items are not tested.
                for (int i = 0, n = items.Length; i < n; i++)
                    if (!predicate(items[i]))
                        return false;
                return true;
            }

            public override bool Any(Func<TItem, bool> predicate)
            {
                var items = this.items;
                for (int i = 0, n = items.Length; i < n; i++)
                    if (predicate(items[i]))
                        return true;
                return false;
            }

            public override TItem FirstOrDefault(Func<TItem, bool> predicate)
            {
                var items = this.items;
                for (int i = 0, n = items.Length; i < n; i++)
                {
                    var item = items[i];
                    if (predicate(item)) return item;
                }
                return null;
            }

            public override int IndexOf(TItem item)
            {
                // Array.IndexOf uses default equality and returns the first matching index, or -1.
                return Array.IndexOf(items, item);
            }

            public override void CopyTo(TItem[] array, int arrayIndex)
            {
                // Copies items.Length entries starting at index 0 of the backing array; separators
                // are not copied.
                Array.Copy(items, 0, array, arrayIndex, items.Length);
            }
        }

        /// <summary>
        /// An empty sequence that still carries an atom for the slot view; it is equal only to
        /// itself.
        /// </summary>
        private sealed class WithComment : Sequence<TItem, TSeparator>
        {
            /// <summary>
            /// The atom is kept only to be returned through EmptyAtom and written by Serialize; the
            /// item and separator members treat this form as empty.
            /// </summary>
            internal WithComment(EmptyAtom emptyAtom) => this.emptyAtom = emptyAtom;
            private EmptyAtom emptyAtom;

            private protected override SeqKind SequenceKind => SeqKind.WithComment;
            /// <summary>
            /// Writes only the atom; Deserialize reads it back and casts it to EmptyAtom.
            /// </summary>
            protected override void Serialize(SerializerContext ctx) => ctx.Write(emptyAtom);
            internal static WithComment Deserialize(SerializerContext ctx)
                => new WithComment((EmptyAtom)ctx.Read());

            /// <summary>
            /// This is the only form that returns a non-null atom here, and Fill passes it on to
            /// the slot.
            /// </summary>
            protected override EmptyAtom EmptyAtom => emptyAtom;

            public override TItem this[int index] => throw new IndexOutOfRangeException();
            public override int Count => 0;
            protected override int SeparatorCount => 0;
            public override TItem First => null;
            public override TItem Last => null;
            public override TSeparator this[int index, bool isAfter] => throw new IndexOutOfRangeException();
            /// <summary>
            /// Two WithComment objects holding the same atom are still unequal, because only
            /// reference equality counts.
            /// </summary>
            public override bool Equals(Sequence<TItem, TSeparator> other) => other == this;

            /// <summary>
            /// Never equal to a sequence of other type arguments, not even another empty one.
            /// </summary>
            public override bool Equals<TItem2, TSep2>(Sequence<TItem2, TSep2> other) => false;
            public override bool Contains(TItem item, IEqualityComparer<TItem> comparer) => false;
            public override bool All(Func<TItem, bool> predicate) => true;
            public override bool Any(Func<TItem, bool> predicate) => false;
            public override TItem FirstOrDefault(Func<TItem, bool> predicate) => null;
            public override int IndexOf(TItem item) => -1;
            public override void CopyTo(TItem[] array, int arrayIndex) { }
            internal override void AddTo(ArrayList<TItem> items) { }
            internal override void AddTo(ArrayList<TSeparator> seps) { }
        }

        /// <summary>
        /// The builder starts from this sequence's contents; changes to it affect only the sequence
        /// that its Build returns.
        /// </summary>
        public Sequence.Builder<TItem, TSeparator> ToBuilder() => new Sequence.Builder<TItem, TSeparator>(this);

        [Obsolete("Use ToBuilder method.")]
        public Sequence.Builder<TItem, TSeparator> GetInstance() => new Sequence.Builder<TItem, TSeparator>(this);

        public Sequence<TItem, TSeparator> Apply(Action<Sequence.Builder<TItem, TSeparator>> filter)
        {
            var items = ToBuilder();
            // The filter changes a builder copy; this sequence is never changed.
            filter(items); return items.Build();
        }

        public Sequence<TItem, TSeparator> Copy(Func<TItem, TItem> filter)
            => Copy((TItem item, int i) => filter(item));

        public Sequence<TItem, TSeparator> Copy(Func<TItem, TItem[]> filter)
            => Copy((TItem item, int i) => filter(item));

        public Sequence<TItem, TSeparator> Copy(Func<TItem, int, TItem> filter)
        {
            // Runs the filter through the builder's Apply over a copy of the items, then Build
            // picks the form for the result.
            var items = ToBuilder();
            items.Apply(filter);
            return items.Build();
        }

        public Sequence<TItem, TSeparator> Copy(Func<TItem, int, TItem[]> filter)
        {
            var items = ToBuilder();
            items.Apply(filter);
            return items.Build();
        }

        public Sequence<TNewItem, TSeparator> Map<TNewItem>(Func<TItem, TNewItem> mapper)
        where TNewItem : class, IAst
        {
            // An empty source returns the shared Empty of the new item type without calling the
            // mapper.
            int count = Count;

            if (count == 0) return Sequence<TNewItem, TSeparator>.Empty;

            var builder = Sequence.CreateBuilder<TNewItem, TSeparator>(count);
            TNewItem eitem;
            TSeparator sep;

            // AddNonNull
            sep = default;
            // count becomes the last index, so the loop covers every item but the last. The last
            // item's after-separator is never read, which means a closing separator is not carried
            // into the result.
            count--;
            for (int i = 0; i < count; i++)
            {
                eitem = mapper(this[i]);
                // Items mapped to null are dropped, but sep still moves forward, so the next item
                // kept takes the separator that followed the dropped one.
                if (!(eitem is null)) builder.Add(sep!, eitem);
                // Example with items a, b, c and separators s0, s1, where b maps to null: a is
                // added with null, b is skipped while sep becomes s1, and c is added with s1,
                // giving a, s1, c.
                sep = this[i, true]!;
            }
            // The last item is skipped when it maps to null, as in the overload with an index.
            eitem = mapper(this[count]);
            if (!(eitem is null)) builder.Add(sep!, eitem);

            // and Build
            return builder.Build();
        }

        public Sequence<TNewItem, TSeparator> Map<TNewItem>(Func<TItem, int, TNewItem> mapper)
        where TNewItem : class, IAst
        {
            // This does the same work as the overload above, but the mapper also gets the item's
            // index in the source, not its position in the result.
            int count = Count;

            if (count == 0) return Sequence<TNewItem, TSeparator>.Empty;

            var builder = Sequence.CreateBuilder<TNewItem, TSeparator>(count);
            TNewItem eitem;
            TSeparator sep;

            // AddNonNull
            sep = default;
            count--;
            for (int i = 0; i < count; i++)
            {
                eitem = mapper(this[i], i);
                if (!(eitem is null)) builder.Add(sep!, eitem!);
                sep = this[i, true]!;
            }
            eitem = mapper(this[count], count);
            if (!(eitem is null)) builder.Add(sep!, eitem!);

            // and Build
            return builder.Build();
        }

        public Sequence<TNewItem, TNewSeparator> Map<TNewItem, TNewSeparator>(Func<TItem, TNewItem> mapper)
        where TNewItem : class, IAst where TNewSeparator : Atom
        {
            int count = Count;
            // An empty source returns Empty of the new types without calling the mapper.
            if (count == 0) return Sequence<TNewItem, TNewSeparator>.Empty;

            var builder = Sequence.CreateBuilder<TNewItem, TNewSeparator>(count);
            for (int i = 0; i < count; i++)
            {
                var item = mapper(this[i]);
                // The old separators cannot carry over to a new separator type, so items are added
                // without them and the builder decides what goes between.
                if (!(item is null)) builder.Add(item);
            }
            return builder.Build();
        }

        public Sequence<TNewItem, TNewSeparator> Map<TNewItem, TNewSeparator>(Func<TItem, int, TNewItem> mapper) 
        where TNewItem: class, IAst where TNewSeparator: Atom, new()
        {
            var count = Count;
            if (count == 0) return Sequence<TNewItem, TNewSeparator>.Empty;

            var builder = Sequence.CreateBuilder<TNewItem, TNewSeparator>(count);
            for (int i = 0; i < count; i++)
            {
                var item = mapper(this[i], i);
                if (!(item is null)) builder.Add(item);
            }
            return builder.Build();
        }

        public void ForEach(Action<TItem, TSeparator, int> action)
        {
            // The last item is handled outside the loop. For it this[last, true] is null unless
            // there is a closing separator.
            var last = Count - 1;
            // An empty sequence returns without calling the action.
            if (last < 0) return;
            for (int i = 0; i < last; i++)
                action(this[i], this[i, true], i);
            // Example with three items and no closing separator: the calls are (a, s0, 0), (b, s1,
            // 1) and (c, null, 2).
            action(this[last], this[last, true], last);
        }

        public static implicit operator Sequence<TItem, TSeparator>(List<TItem> items)
            => Create(items, default(TSeparator));

        public static implicit operator Sequence<TItem, TSeparator>(ArrayList<TItem> items)
            => Create(items, default(TSeparator));

        public static implicit operator Sequence<TItem, TSeparator>(TItem[] items)
            => Create((IList<TItem>)items, default(TSeparator));

        #region IEquatable
        /// <summary>
        /// Compares only items, position by position, through Sequence.SEquals; separators and the
        /// form do not matter here.
        /// </summary>
        public bool SEquals<T>(Sequence<T> other) where T : class, IAst
        {
            if (ReferenceEquals(this, other)) return true;
            var count = Count;
            if (count != other.Count) return false;
            for (int i = 0; i < count; i++)
                if (!Sequence.SEquals((IAst)this[i], (IAst)other[i]))
                    return false;
            return true;
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a sequence of the same type arguments is unequal; otherwise the
            // comparison goes to the form's own Equals.
            return obj is Sequence<TItem, TSeparator> seq && Equals(seq);
        }

        public bool SEquals<T>(T other) where T: IEnumerable<IAst>
        {
            // Items and separators are compared interleaved: even positions are items and odd
            // positions are separators, so position 3 is the separator after item 1.
            var count = Count + SeparatorCount;
            // A non-collection has no count up front, so the lengths are checked only while
            // enumerating, and the final MoveNext call catches extra elements.
            var countX = other is System.Collections.ICollection ic ? ic.Count : count;

            int i = 0;
            if (count == countX)
            {
                var enumX = other.GetEnumerator();
                // The loop stops at the first mismatch, when the other side runs out, or when
                // every position has matched.
                while (i < count && enumX.MoveNext()
                    && Sequence.SEquals((i & 1) != 0 ? (IAst)this[i >> 1, true] : (IAst)this[i >> 1], enumX.Current))
                {
                    i++;
                }
                // Success needs every position to match and nothing left over on the other side.
                return i == count && !enumX.MoveNext();
            }
            return false;
        }

        public bool SEquals<TItem2, TSep2>(Sequence<TItem2, TSep2> other)
        where TItem2: class, IAst where TSep2: Atom
        {
            if (ReferenceEquals(this, other)) return true;
            var count = Count;
            // Matching separator counts means a closing separator on one side only makes the lists
            // unequal.
            if (count != other.Count || SeparatorCount != other.SeparatorCount)
                return false;
            // With equal Count and equal SeparatorCount, the last item's after-separators are both
            // null or are both closing separators, so they compare like the rest.
            for (int i = 0; i < count; i++)
                if (!Sequence.SEquals((IAst)this[i], (IAst)other[i])
                    || !Sequence.SEquals((IAst)this[i, true], (IAst)other[i, true]))
                    return false;
            return true;
        }
        #endregion // IEquatable

        #region ISlotProvider
        /// <summary>
        /// Passes the flat length, which for 3 items without a closing separator is 3 + 2 = 5,
        /// along with the empty atom and the Sequence2 and Node kind flags combined.
        /// </summary>
        public int Fill(ref Slot slot) => slot.Fill(this, Count + SeparatorCount, EmptyAtom, 
            (SlotKind)((byte)SlotKind.Sequence2 | (byte)SlotKind.Node));

        /// <summary>
        /// Null for every form except WithComment, which overrides it to return its stored atom.
        /// </summary>
        protected virtual EmptyAtom EmptyAtom => null;
        #endregion // ISlotProvider

        #region IsEmpty
        /// <summary>
        /// Compares by reference with the single Empty instance, so a WithComment sequence is not
        /// empty here even though its Count is 0.
        /// </summary>
        public bool IsEmpty => this == Empty;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool MλIsEmpty() => IsEmpty;
        #endregion // IsEmpty

        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual bool MλAlloc(ref TopCursor<TItem> cursor) => MatcherOps.AllocFromList(this, ref cursor);

        #region IList<TItem>
        /// <summary>
        /// Reports read-only, so callers that check it know the mutating IList members below throw
        /// NotSupportedException.
        /// </summary>
        bool ICollection<TItem>.IsReadOnly => true;
        TItem IList<TItem>.this[int index]
        {
            get => this[index];
            // Setting an item is refused because sequences are immutable; a changed copy is made
            // with ToBuilder or Copy.
            set => throw new NotSupportedException();
        }
        /// <summary>
        /// Uses default equality; the abstract overload accepts any comparer.
        /// </summary>
        public bool Contains(TItem item) => Contains(item, EqualityComparer<TItem>.Default);
        /// <summary>
        /// Returns the struct enumerator, so foreach over a Sequence variable binds to it without
        /// boxing; the interface versions below box it.
        /// </summary>
        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<TItem> IEnumerable<TItem>.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Follows IsEmpty, so a WithComment sequence reports true even though it has no items.
        /// </summary>
        public bool Any() => !IsEmpty;

        #region LINQ
        /// <summary>
        /// These LINQ-style methods are lazy iterators: the selector runs only while the result is
        /// enumerated, and Count is read when enumeration starts.
        /// </summary>
        public IEnumerable<TResult> Select<TResult>(Func<TItem, TResult> selector)
        {
            for (int i = 0, count = Count; i < count; i++)
                yield return selector(this[i]);
        }

        public IEnumerable<TResult> Select<TResult>(Func<TItem, int, TResult> selector)
        {
            for (int i = 0, count = Count; i < count; i++)
                yield return selector(this[i], i);
        }

        public IEnumerable<TResult> SelectMany<TResult>(Func<TItem, IEnumerable<TResult>> selector)
        {
            // Each item's inner collection is fully yielded before the next item is read, so the
            // result keeps item order.
            for (int i = 0, count = Count; i < count; i++)
                foreach (var item in selector(this[i]))
                    yield return item;
        }

        public IEnumerable<TResult> SelectMany<TResult>(Func<TItem, int, IEnumerable<TResult>> selector)
        {
            for (int i = 0, count = Count; i < count; i++)
                foreach (var item in selector(this[i], i))
                    yield return item;
        }

        public IEnumerable<TResult> SelectMany<TCollection, TResult>(
            Func<TItem, IEnumerable<TCollection>> collectionSelector, Func<TItem, TCollection, TResult> resultSelector)
        {
            for (int i = 0, count = Count; i < count; i++)
            {
                var item = this[i];
                foreach (var subitem in collectionSelector(item))
                    yield return resultSelector(item, subitem);
            }
        }

        public IEnumerable<TResult> SelectMany<TCollection, TResult>(
            Func<TItem, int, IEnumerable<TCollection>> collectionSelector, Func<TItem, TCollection, TResult> resultSelector)
        {
            for (int i = 0, count = Count; i < count; i++)
            {
                foreach (var subitem in collectionSelector(this[i], i))
                    yield return resultSelector(this[i], subitem);
            }
        }

        public IEnumerable<TItem> SkipWhile(Func<TItem, bool> predicate)
        {
            // Example with items 1, 2, 5, 1 and predicate x < 3: the first loop stops at index 2,
            // and the result yields 5 and 1, so later items are not re-tested.
            int i = 0, count = Count;
            while (i < count && predicate(this[i])) i++;
            while (i < count) yield return this[i++];
        }

        public IEnumerable<TItem> SkipWhile(Func<TItem, int, bool> predicate)
        {
            int i = 0, count = Count;
            while (i < count && predicate(this[i], i)) i++;
            while (i < count) yield return this[i++];
        }

        public IEnumerable<TItem> Where(Func<TItem, bool> predicate)
        {
            // Items are yielded in order, and the predicate runs once per item as enumeration
            // reaches it.
            for (int i = 0, count = Count; i < count; i++)
            {
                var item = this[i];
                if (predicate(item)) yield return item;
            }
        }

        public IEnumerable<TItem> Where(Func<TItem, int, bool> predicate)
        {
            for (int i = 0, count = Count; i < count; i++)
            {
                var item = this[i];
                if (predicate(item, i)) yield return item;
            }
        }
        #endregion // LINQ

        public List<TItem> ToList()
        {
            // The list is sized to Count up front, and the items are filled through the struct
            // enumerator.
            List<TItem> items = new List<TItem>(Count);
            foreach (var item in this) items.Add(item);
            return items;
        }

        public ArrayList<TItem> ToArrayList()
        {
            // Built the same way as ToList, sized to Count and filled through the enumerator.
            ArrayList<TItem> items = new ArrayList<TItem>(Count, false);
            foreach (var item in this) items.Add(item);
            return items;
        }

        /// <summary>
        /// This and the members below throw, keeping every sequence immutable through the IList
        /// interfaces.
        /// </summary>
        void IList<TItem>.Insert(int index, TItem item) => throw new NotSupportedException();
        void IList<TItem>.RemoveAt(int index) => throw new NotSupportedException();
        void ICollection<TItem>.Add(TItem item) => throw new NotSupportedException();
        void ICollection<TItem>.Clear() => throw new NotSupportedException();
        bool ICollection<TItem>.Remove(TItem item) => throw new NotSupportedException();
        System.Collections.IEnumerator 
            System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        #endregion // IList<TItem>

        /// <summary>
        /// A struct cursor over one sequence: index is the next position to read, and current holds
        /// the last item returned.
        /// </summary>
        public struct Enumerator: IEnumerator<TItem>
        {
            private Sequence<TItem, TSeparator> items;
            private TItem current;
            private int index;
            internal Enumerator(Sequence<TItem, TSeparator> items)
            { this.items = items; this.current = default; this.index = 0; }
            /// <summary>
            /// Count is read again on each step; the sequences are immutable, so it cannot change
            /// during enumeration.
            /// </summary>
            public bool MoveNext()
            {
                if (index < items.Count)
                {
                    current = items[index];
                    index++;
                    return true;
                }
                // Once the end is passed, Current is set back to null, so reading it after the
                // final MoveNext gives null.
                current = default;
                return false;
            }

            public TItem Current => current;
            /// <summary>
            /// Reset does nothing, so enumeration is not restarted by it.
            /// </summary>
            void System.Collections.IEnumerator.Reset() {}
            object System.Collections.IEnumerator.Current => current;
            /// <summary>
            /// Nothing is held that needs releasing, so Dispose does nothing.
            /// </summary>
            void IDisposable.Dispose() {}
        }

        /// <summary>
        /// Without a closing separator there is one separator between each pair of items; empty and
        /// closing-separator forms override this.
        /// </summary>
        protected virtual int SeparatorCount => Count - 1;

        /// <summary>
        /// Exposes the typed separator indexer through the atom-typed interface.
        /// </summary>
        Atom ISequence2.this[int index, bool isAfter] => this[index, isAfter];
        IAst ISequence.this[int index]
        {
            get
            {
                IAst ist;
                // The flat view alternates item, separator, item: odd positions map to the
                // separator after item index/2, even positions to the item at index/2.
                if ((index & 1) != 0)
                    ist = this[index >> 1, isAfter: true];
                else ist = this[index >> 1];
                return ist;
            }
        }
        /// <summary>
        /// The flat length counts items and separators. With 4 items and a closing separator it is
        /// 8, and position 7 is the closing separator after item 3.
        /// </summary>
        int ISequence.Count => Count + SeparatorCount;
        /// <summary>
        /// The item-only interface reports just the items, without separators.
        /// </summary>
        int ISequence<TItem>.Count => Count;
        /// <summary>
        /// A fixed kind; Fill combines the same Sequence2 flag with Node.
        /// </summary>
        SlotKind ISequenceWithKind.Kind => SlotKind.Sequence2;
        #region Methods that need to be implemented
        /// <summary>
        /// Each form supplies these from its own storage; the fixed forms throw
        /// IndexOutOfRangeException for an index with no item.
        /// </summary>
        public abstract TItem this[int index] { get; }
        public abstract int Count { get; }
        public abstract TItem First { get; }
        public abstract TItem Last { get; }
        /// <summary>
        /// The separator before or after an item, or null at an open end where no separator exists.
        /// </summary>
        public abstract TSeparator this[int index, bool isAfter] { get; }
        public abstract bool Equals(Sequence<TItem, TSeparator> other);
        public abstract bool Equals<TItem2, TSep2>(Sequence<TItem2, TSep2> other)
            where TItem2 : class, IAst
            where TSep2 : Atom;
        public abstract bool Contains(TItem item, IEqualityComparer<TItem> comparer);
        public abstract bool All(Func<TItem, bool> predicate);
        public abstract bool Any(Func<TItem, bool> predicate);
        public abstract TItem FirstOrDefault(Func<TItem, bool> predicate);
        public abstract int IndexOf(TItem item);
        public abstract void CopyTo(TItem[] array, int arrayIndex);
        internal abstract void AddTo(ArrayList<TItem> items);
        internal abstract void AddTo(ArrayList<TSeparator> seps);
        #endregion Methods that need to be implemented

        #region Utils
        /// <summary>
        /// Sized to Count, then filled by the form's AddTo, which adds items in order.
        /// </summary>
        internal ArrayList<TItem> GetItems()
        {
            ArrayList<TItem> items = new ArrayList<TItem>(Count, false);
            AddTo(items);
            return items;
        }

        internal ArrayList<TSeparator> GetSeparators()
        {
            // SeparatorCount decides both the size and whether anything is returned at all.
            var count = SeparatorCount;
            // Returns null rather than an empty list when there are no separators, so callers must
            // check for null.
            if (count == 0) return null;
            var seps = new ArrayList<TSeparator>(count, false);
            AddTo(seps);
            return seps;
        }

        internal static Sequence<TItem, TSeparator> Create(TItem item0) 
            => new SeqOf1(item0);

        internal static Sequence<TItem, TSeparator> Create(TItem item0, TSeparator sep0, TItem item1) 
            => new SeqOf2(item0, sep0 ?? SeparatorFactory<TSeparator>.NewSeparator(), item1);

        internal static Sequence<TItem, TSeparator> Create(TItem item0, TSeparator sep0, 
            TItem item1, TSeparator sep1, TItem item2)
        {
            if (sep0 is null) sep0 = SeparatorFactory<TSeparator>.NewSeparator();
            // A missing later separator reuses the first one, so a single separator may appear in
            // several slots.
            return new SeqOf3(item0, sep0, item1, sep1 ?? sep0, item2);
        }

        internal static Sequence<TItem, TSeparator> Create(TItem item0, TSeparator sep0,
            TItem item1, TSeparator sep1, TItem item2, TSeparator sep2, TItem item3)
        {
            if (sep0 is null) sep0 = SeparatorFactory<TSeparator>.NewSeparator();
            // Both later separator slots fall back to sep0 when not given.
            return new SeqOf4(item0, sep0, item1, sep1 ?? sep0, item2, sep2 ?? sep0, item3);
        }

        internal static Sequence<TItem, TSeparator> Create(TItem[] items, TSeparator[] seps, bool safeArrays)
            => items != null ? Create(items, 0, items.Length, seps, null, seps != null && items.Length == seps.Length, safeArrays) : Empty;

        internal static Sequence<TItem, TSeparator> Create(TItem[] items, int index, int count,
            TSeparator[] seps, TSeparator sep, bool useClosingSeparator, bool safeArrays)
        {
            // A count of zero gives Empty before any array is read, whatever index is.
            if (count == 0) return Empty;
            // The fixed-size forms cannot hold a closing separator, so such lists, and any list
            // longer than four, always take the array form.
            if (!useClosingSeparator && count <= 4)
            {
                // Adjust sep and seps
                if (sep is null && seps is null)
                    sep = SeparatorFactory<TSeparator>.NewSeparator();

                if (count == 1) return new SeqOf1(items[index]);
                if (count == 2)
                    return new SeqOf2(items[index], sep ?? seps[index],
                        items[++index]);
                if (count == 3)
                    return new SeqOf3(items[index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index]);
                if (count == 4)
                    return new SeqOf4(items[index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index]);
            }
            // A closing separator means one separator per item; without it, one fewer.
            int sepCount = count - (useClosingSeparator ? 0 : 1);
            // With safeArrays the caller's arrays are kept as they are, which holds only as long
            // as the caller never changes them; otherwise the range is copied.
            var newItems = safeArrays ? items : Sequence.Copy(items, index, count);
            // Without a separator array, GetSeparators fills sepCount slots with sep, or with one
            // new separator when sep is null.
            var newSeps = seps != null
                ? (safeArrays ? seps : Sequence.Copy(seps, index, sepCount))
                : GetSeparators(sepCount, sep);
            return new SeqOfN(newItems, newSeps);
        }

        /// <summary>
        /// Builds a sequence that repeats one item count times, choosing the form by count as the
        /// other Create overloads do.
        /// </summary>
        internal static Sequence<TItem, TSeparator> Create(TItem item, int count, TSeparator sep)
        {
            if (count == 0) return Empty;
            if (count == 1) return new SeqOf1(item);
            if (count == 2)
                return new SeqOf2(item, sep ?? SeparatorFactory<TSeparator>.NewSeparator(), item);
            if (count == 3)
            {
                if (sep is null) sep = SeparatorFactory<TSeparator>.NewSeparator();
                return new SeqOf3(item, sep, item, sep, item);
            }
            if (count == 4)
            {
                if (sep is null) sep = SeparatorFactory<TSeparator>.NewSeparator();
                return new SeqOf4(item, sep, item, sep, item, sep, item);
            }
            var items = new TItem[count];
            for (int i = 0; i < count; i++) items[i] = item;
            // The n - 1 separators all share one instance, made when sep is null.
            return new SeqOfN(items, GetSeparators(count - 1, sep));
        }

        /// <summary>
        /// The only way to build the atom-carrying empty form; its Count is 0, but it is not the
        /// shared Empty.
        /// </summary>
        internal static Sequence<TItem, TSeparator> Create(EmptyAtom emptyAtom) => new WithComment(emptyAtom);

        internal static Sequence<TItem, TSeparator> Create(List<TItem> items, TSeparator sep)
            => items != null ? Create(items, 0, items.Count, (List<TSeparator>)null, sep, false) : Empty;

        internal static Sequence<TItem, TSeparator> Create(List<TItem> items, List<TSeparator> seps)
            => items != null ? Create(items, 0, items.Count, seps, null, seps != null && seps.Count == items.Count) : Empty;

        internal static Sequence<TItem, TSeparator> Create(List<TItem> items, int index, 
            int count, List<TSeparator> seps, TSeparator sep, bool useClosingSeparator)
        {
            // An index past the end of the list gives Empty and does not throw; a count that runs
            // past the end still throws when an item is read.
            if (items is null || count == 0 || index >= items.Count) return Empty;
            if (!useClosingSeparator && count <= 4)
            {
                // Adjust sep and seps
                if (sep is null && seps is null)
                    sep = SeparatorFactory<TSeparator>.NewSeparator();

                if (count == 1) return new SeqOf1(items[index]);
                if (count == 2)
                    return new SeqOf2(items[index], sep ?? seps[index],
                        items[++index]);
                if (count == 3)
                    return new SeqOf3(items[index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index]);
                if (count == 4)
                    return new SeqOf4(items[index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index]);
            }
            int sepCount = count - (useClosingSeparator ? 0 : 1);
            // The array form gets arrays built from the requested range of the lists.
            var newItems = Sequence.ToArray(items, index, count);
            var newSeps = seps != null ? Sequence.ToArray(seps, index, sepCount)  
                : GetSeparators(sepCount, sep);
            return new SeqOfN(newItems, newSeps);
        }

        internal static Sequence<TItem, TSeparator> Create(IList<TItem> items, TSeparator sep)
            => items != null ? Create(items, 0, items.Count, (IList<TSeparator>)null, sep, false) : Empty;

        internal static Sequence<TItem, TSeparator> Create(IList<TItem> items, IList<TSeparator> seps)
            => items != null ? Create(items, 0, items.Count, seps, null, seps != null && seps.Count == items.Count) : Empty;

        internal static Sequence<TItem, TSeparator> Create(IList<TItem> items, int index,
            int count, IList<TSeparator> seps, TSeparator sep, bool useClosingSeparator)
        {
            // The same form choice and separator rules as the List overload apply, reading through
            // the IList indexer.
            if (items is null || count == 0 || index >= items.Count) return Empty;
            if (!useClosingSeparator && count <= 4)
            {
                // Adjust sep and seps
                if (sep is null && seps is null)
                    sep = SeparatorFactory<TSeparator>.NewSeparator();

                if (count == 1) return new SeqOf1(items[index]);
                if (count == 2)
                    return new SeqOf2(items[index], sep ?? seps[index],
                        items[++index]);
                if (count == 3)
                    return new SeqOf3(items[index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index]);
                if (count == 4)
                    return new SeqOf4(items[index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index]);
            }
            int sepCount = count - (useClosingSeparator ? 0 : 1);
            var newItems = Sequence.ToArray(items, index, count);
            var newSeps = seps != null ? Sequence.ToArray(seps, index, sepCount)
                : GetSeparators(sepCount, sep);
            return new SeqOfN(newItems, newSeps);
        }

        internal static Sequence<TItem, TSeparator> Create(ArrayList<TItem> items, TSeparator sep)
            => items != null ? Create(items, 0, items.Count, (ArrayList<TSeparator>)null, sep, false) : Empty;

        internal static Sequence<TItem, TSeparator> Create(ArrayList<TItem> items, ArrayList<TSeparator> seps)
            => items != null ? Create(items, 0, items.Count, seps, null, seps != null && seps.Count == items.Count) : Empty;

        internal static Sequence<TItem, TSeparator> Create(ArrayList<TItem> items, int index, 
            int count, ArrayList<TSeparator> seps, TSeparator sep, bool useClosingSeparator)
        {
            // The same form choice and separator rules as the List overload apply, reading through
            // the ArrayList indexer.
            if (items is null || count == 0 || index >= items.Count) return Empty;
            if (!useClosingSeparator && count <= 4)
            {
                // Adjust sep and seps
                if (sep is null && seps is null)
                    sep = SeparatorFactory<TSeparator>.NewSeparator();

                if (count == 1) return new SeqOf1(items[index]);
                if (count == 2)
                    return new SeqOf2(items[index], sep ?? seps[index],
                        items[++index]);
                if (count == 3)
                    return new SeqOf3(items[index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index]);
                if (count == 4)
                    return new SeqOf4(items[index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index], sep ?? seps[index],
                        items[++index]);
            }
            int sepCount = count - (useClosingSeparator ? 0 : 1);
            var newItems = Sequence.ToArray(items, index, count);
            var newSeps = seps != null ? Sequence.ToArray(seps, index, sepCount)
                : GetSeparators(sepCount, sep);
            return new SeqOfN(newItems, newSeps);
        }

        internal static Sequence<TItem, TSeparator> Create(
            System.Collections.Immutable.ImmutableArray<TItem> array, TSeparator sep)
            => array.IsDefaultOrEmpty ? Empty : Create((IList<TItem>)array, 0, array.Length, (IList<TSeparator>)null, sep, false);

        /// <summary>
        /// Turns the builder's lists into a form. A seps list is either one shorter than items or
        /// the same length, the second case being a closing separator.
        /// </summary>
        internal static Sequence<TItem, TSeparator> CreateFromBuilder(
            ArrayList<TItem> items, ArrayList<TSeparator> seps)
        {
            int count = items.Count;
            TSeparator sep;
            // Lists of more than four, and any list with a closing separator, go straight to the
            // array form; the builder's arrays are taken over by MoveToArray, not copied.
            if (count > 4 || (seps != null && seps.Count == count))
            {
                TSeparator[] a_seps;
                if (seps is null)
                {
                    // count drops to the number of separators here and is not used for the items
                    // after this, because the item array comes from items.MoveToArray().
                    a_seps = new TSeparator[count -= 1];
                    sep = SeparatorFactory<TSeparator>.NewSeparator();
                    for (int i = 0; i < count; i++)
                        a_seps[i] = sep;
                }
                else a_seps = seps.MoveToArray();
                return new SeqOfN(items.MoveToArray(), a_seps);
            }
            // With a separator list a null sep makes every slot read from seps; without one, all
            // slots share one new separator.
            sep = seps is null ? SeparatorFactory<TSeparator>.NewSeparator() : null;
            // Only counts of zero to four reach this switch, and for them seps, when present,
            // holds count - 1 entries.
            switch (items.Count)
            {
                case 0: return Empty;
                case 1: return new SeqOf1(items[0]);
                case 2: return new SeqOf2(items[0], sep ?? seps[0], items[1]);
                case 3: return new SeqOf3(items[0], sep ?? seps[0],items[1], sep ?? seps[1],
                    items[2]);
                case 4: return new SeqOf4(items[0], sep ?? seps[0], items[1], sep ?? seps[1],
                    items[2], sep ?? seps[2], items[3]);
            }
            // Only counts of zero to four get this far, so every case above returns first.
            return null;
        }

        private static TSeparator[] GetSeparators(int count, TSeparator sep)
        {
            // All count slots share one separator instance; a count of zero gives an empty array,
            // which the array-form constructor accepts.
            if (sep is null) sep = SeparatorFactory<TSeparator>.NewSeparator();
            var seps = new TSeparator[count];
            for (int i = 0; i < count; i++) seps[i] = sep;
            return seps;
        }
        #endregion // Utils
    }
}
