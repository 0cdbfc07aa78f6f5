/*
 * Extension methods that build Sequence values from lists and arrays, optionally converting each
 * element and interleaving separators, plus helpers for structural comparison and serialization.
 * The plain overloads forward straight to Sequence.Create. The converting and separator overloads
 * allocate new node and separator arrays, fill them, and pass them to Create with a final true
 * argument. In those overloads, null or empty item input returns the Empty sequence without
 * allocating. Overloads that take separator lists reject fewer than one separator per gap between
 * nodes; when there are as many separators as nodes, the last one follows the last node.
 */
using System;
using System.Collections.Generic;
using Zenletia.Common.Serialization;
using Miberia.Common.Collections;

namespace Zenletia.Common.AST
{
    public static class SequenceExt
    {
        public static Sequence<T> ToSeq<T>(this List<T> list, int index, int count) where T : class, IAst => Sequence<T>.Create(list, index, count);
        public static Sequence<T> ToSeq<T>(this List<T> list) where T : class, IAst => Sequence<T>.Create(list);
        public static Sequence<T> ToSeq<T>(this IList<T> list) where T : class, IAst => Sequence<T>.Create(list);
        public static Sequence<T> ToSeq<T>(this IList<T> list, int index, int count) where T : class, IAst => Sequence<T>.Create(list, index, count);
        public static Sequence<T> ToCmtSeq<T>(this List<T> list, int index, int count) where T : class, IComment => Sequence<T>.Create(list, index, count);
        public static Sequence<T> ToCmtSeq<T>(this ArrayList<T> array, int index, int count) where T : class, IComment => Sequence<T>.Create(array, index, count);

        /// <summary>
        /// Converts every element in order into a new array of the same length; a null or empty
        /// list yields Empty.
        /// </summary>
        [Obsolete] public static Sequence<T2> ToSeq<T1, T2>(this IList<T1> list, Func<T1, T2> convert) where T2 : class, IAst
        {
            if (list == null) return Sequence<T2>.Empty;
            var count = list.Count;
            if (count == 0) return Sequence<T2>.Empty;
            var arr = new T2[count];
            for (var i = 0; i < count; i++) arr[i] = convert(list[i]);
            return Sequence<T2>.Create(arr, 0, count);
        }

        /// <summary>
        /// Same as the overload above, but passes the caller's context to each conversion so the
        /// converter needs no captured state.
        /// </summary>
        public static Sequence<T2> ToSeq<T1, T2, TContext>(this IList<T1> list, TContext context, Func<TContext, T1, T2> convert) where T2 : class, IAst
        {
            if (list == null) return Sequence<T2>.Empty;
            var count = list.Count;
            if (count == 0) return Sequence<T2>.Empty;
            var arr = new T2[count];
            for (var i = 0; i < count; i++) arr[i] = convert(context, list[i]);
            return Sequence<T2>.Create(arr, 0, count);
        }

        /// <summary>
        /// Passes a null separator to Create, since default of an Atom-derived class is null.
        /// </summary>
        public static Sequence<TItem, TSep> ToSeq<TItem, TSep>(this TItem[] items) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create((IList<TItem>)items, default(TSep));
        public static Sequence<TItem, TSep> ToSeq<TItem, TSep>(this IList<TItem> items) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create(items, default(TSep));
        [Obsolete] public static Sequence<TItem2, TSep> ToSeq<TItem1, TItem2, TSep>(this IList<TItem1> items, TSep sep, Func<TItem1, TItem2> convert) where TItem2 : class, IAst where TSep : Atom
        {
            if (items == null) return Sequence<TItem2, TSep>.Empty;
            var count = items.Count;
            if (count == 0) return Sequence<TItem2, TSep>.Empty;
            // Sizing with count-- gives nodes the full length and leaves count as the number of
            // gaps: with three items, nodes has 3 slots and seps has 2, the loop fills pairs 0 and
            // 1, and node 2 is written after it.
            var nodes = new TItem2[count--];
            var seps = count == 0 ? Array.Empty<TSep>() : new TSep[count];
            // A null sep is replaced by one new separator object, and that same object is placed
            // in every gap.
            if (sep == null) sep = SeparatorFactory<TSep>.NewSeparator();
            for (var i = 0; i < count; i++)
            {
                nodes[i] = convert(items[i]);
                seps[i] = sep;
            }
            nodes[count] = convert(items[count]);
            return Sequence<TItem2, TSep>.Create(nodes, seps, true);
        }

        /// <summary>
        /// Context-passing form of the overload above; here the separator array is sized before
        /// count is lowered.
        /// </summary>
        public static Sequence<TItem2, TSep> ToSeq<TItem1, TItem2, TSep, TContext>(this IList<TItem1> items, TSep sep, TContext context, Func<TContext, TItem1, TItem2> convert) where TItem2 : class, IAst where TSep : Atom
        {
            if (items == null) return Sequence<TItem2, TSep>.Empty;
            var count = items.Count;
            if (count == 0) return Sequence<TItem2, TSep>.Empty;
            var nodes = new TItem2[count];
            // The separator array is one shorter than the node array, with one slot per gap
            // between nodes.
            var seps = count == 1 ? Array.Empty<TSep>() : new TSep[count - 1];
            if (sep == null) sep = SeparatorFactory<TSep>.NewSeparator();
            // From here on, count is the index of the last node, which gets no separator after it.
            count--;
            for (var i = 0; i < count; i++)
            {
                nodes[i] = convert(context, items[i]);
                seps[i] = sep;
            }
            nodes[count] = convert(context, items[count]);
            return Sequence<TItem2, TSep>.Create(nodes, seps, true);
        }

        [Obsolete] public static Sequence<TItem2, TSep2> ToSeq<TItem1, TSep1, TItem2, TSep2>(this IList<TItem1> items, int index1, int count1, IList<TSep1> seps, int index2, int count2, Func<TItem1, TItem2> convert1, Func<TSep1, TSep2> convert2)
            where TItem2 : class, IAst where TSep2 : Atom
        {
            // There may not be fewer separators than gaps between items; this check runs before
            // the null test, so it also applies to a null list.
            if (count1 - count2 > 1) throw new ArgumentException($"Invalid {nameof(count2)}");
            if (items == null || count1 == 0) return Sequence<TItem2, TSep2>.Empty;
            var nodes = new TItem2[count1--];
            var sps = count2 == 0 ? Array.Empty<TSep2>() : new TSep2[count2];
            var i = 0;
            for (; i < count1; i++)
            {
                nodes[i] = convert1(items[index1++]);
                sps[i] = convert2(seps[index2++]);
            }
            nodes[i] = convert1(items[index1]);
            // A separator is left over only when count2 equals count1, and it trails the last
            // node; for example, three items with three separators fill sps[2] here, while three
            // items with two separators stop at the node.
            if (i < count2) sps[i] = convert2(seps[index2]);
            return Sequence<TItem2, TSep2>.Create(nodes, sps, true);
        }

        /// <summary>
        /// Keeps the items unchanged through an identity converter and converts only the
        /// separators.
        /// </summary>
        public static Sequence<TItem, TSep2> ToSeq<TItem, TSep1, TSep2, TContext>(this IList<TItem> items, IList<TSep1> seps, TContext ctx, Func<TContext, TSep1, TSep2> convert2, 
            int index1 = 0, int count1 = -1, int index2 = 0, int count2 = -1)
            where TItem : class, IAst where TSep2 : Atom => ToSeq<TItem, TSep1, TItem, TSep2, TContext>
            (items, seps, ctx, (_, x) => x, convert2, index1, count1, index2, count2);

        public static Sequence<TItem2, TSep2> ToSeq<TItem1, TSep1, TItem2, TSep2, TContext>(this IList<TItem1> items, IList<TSep1> seps, TContext ctx, Func<TContext, TItem1, TItem2> convert1, Func<TContext, TSep1, TSep2> convert2,
            int index1 = 0, int count1 = -1, int index2 = 0, int count2 = -1)
            where TItem2 : class, IAst where TSep2 : Atom
        {
            // A negative count means the whole list, and a null list counts as empty, so the
            // default arguments take everything from index 0.
            if (count1 < 0) count1 = items == null ? 0 : items.Count;
            if (count2 < 0) count2 = seps == null ? 0 : seps.Count;
            if (count1 - count2 > 1) throw new ArgumentException($"Invalid {nameof(count2)}");
            if (items == null || count1 == 0) return Sequence<TItem2, TSep2>.Empty;
            var nodes = new TItem2[count1--];
            var sps = count2 == 0 ? Array.Empty<TSep2>() : new TSep2[count2];
            var i = 0;
            for (; i < count1; i++)
            {
                nodes[i] = convert1(ctx, items[index1++]);
                sps[i] = convert2(ctx, seps[index2++]);
            }
            nodes[i] = convert1(ctx, items[index1]);
            if (i < count2) sps[i] = convert2(ctx, seps[index2]);
            return Sequence<TItem2, TSep2>.Create(nodes, sps, true);
        }


        /// <summary>
        /// Copies items and separators into new arrays without conversion; itemsIdx and sepsIdx
        /// choose where reading starts in each list.
        /// </summary>
        public static Sequence<TItem, TSep> ToSeq<TItem, TSep>(this IList<TItem> items, IList<TSep> seps, 
            int itemsIdx = 0, int itemsCount = -1, int sepsIdx = 0, int sepsCount = -1)
            where TItem : class, IAst where TSep : Atom
        {
            // A negative itemsCount means the whole list, which is the default.
            if (itemsCount < 0) itemsCount = items == null ? 0 : items.Count;
            if (sepsCount < 0) sepsCount = seps == null ? 0 : seps.Count;
            if (itemsCount - sepsCount > 1) throw new ArgumentException("Invalid count2");
            if (items == null || itemsCount == 0) return Sequence<TItem, TSep>.Empty;
            var nodes = new TItem[itemsCount];
            var sps = sepsCount == 0 ? Array.Empty<TSep>() : new TSep[sepsCount];
            // When both inputs are List<T>, a bulk copy is used. It takes sepsIdx as given.
            if (items is List<TItem> list && seps is List<TSep> sepsList)
            {
                // List.CopyTo throws ArgumentException when fewer than the requested number of
                // elements remain after the start index.
                list.CopyTo(itemsIdx, nodes, 0, itemsCount);
                sepsList.CopyTo(sepsIdx, sps, 0, sepsCount);
            }
            else
            {
                var i = 0;
                // Lowering itemsCount lets the loop pair each node with the separator after it and
                // stop before the last node, whose trailing separator is optional.
                --itemsCount;
                for (; i < itemsCount; i++)
                {
                    nodes[i] = items[itemsIdx++];
                    sps[i] = seps[sepsIdx++];
                }
                nodes[i] = items[itemsIdx];
                if (i < sepsCount) sps[i] = seps[sepsIdx];
            }
            return Sequence<TItem, TSep>.Create(nodes, sps, true);
        }


        /// <summary>
        /// Compares two node sequences pairwise with each node's SEquals; they are equal only if
        /// they have the same length and every pair matches, so [a, b] against [a] is false.
        /// </summary>
        public static bool SEquals<TEnum1, TEnum2>(this TEnum1 items1, TEnum2 items2)
            where TEnum1 : IEnumerable<IAst> where TEnum2 : IEnumerable<IAst>
        {
            var enum1 = items1.GetEnumerator();
            var enum2 = items2.GetEnumerator();
            while(true)
            {
                // When the first sequence ends, the result is true only if the second ends at the
                // same step.
                if (!enum1.MoveNext()) return !enum2.MoveNext();
                if (!enum2.MoveNext()) return false;
                if (!enum1.Current.SEquals(enum2.Current)) return false;
            }
        }

        /// <summary>
        /// Compares a separated sequence with any node sequence through the generic enumerable
        /// overload above.
        /// </summary>
        public static bool SEquals<TItem, TSep, TEnum>(this Sequence<TItem, TSep> left, IEnumerable<IAst> right)
            where TItem : class, IAst where TSep : Atom where TEnum : ISequence => left.SEquals<IEnumerable<IAst>>(right);

        /// <summary>
        /// Same comparison, with the sequence as the first operand, so its elements are the
        /// receivers of each node SEquals call.
        /// </summary>
        public static bool SEquals<TEnum, TItem, TSep>(this IEnumerable<IAst> left, Sequence<TItem, TSep> right)
            where TEnum : ISequence where TItem : class, IAst where TSep : Atom => right.SEquals<IEnumerable<IAst>>(left);

        /// <summary>
        /// A null sequence goes to ctx.Write instead of the static Serialize; the separated
        /// overload below does the same.
        /// </summary>
        public static void Serialize<T>(this Sequence<T> seq, SerializerContext ctx) where T : class, IAst
        {
            if (seq == null) ctx.Write(seq);
            else Sequence<T>.Serialize(seq, ctx);
        }

        public static void Serialize<TItem, TSep>(this Sequence<TItem, TSep> seq, SerializerContext ctx) 
            where TItem : class, IAst where TSep : Atom
        {
            if (seq == null) ctx.Write(seq);
            else Sequence<TItem, TSep>.Serialize(seq, ctx);
        }
    }
}
