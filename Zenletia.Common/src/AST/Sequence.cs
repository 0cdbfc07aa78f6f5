/*
 * Static factory overloads forward to the generic Sequence<T> and Sequence<TItem, TSep> Create
 * methods, turning arrays, List<T>, IList<T>, ArrayList<T> and ImmutableArray<T> inputs into the
 * argument shapes those methods take. Overloads without separators pass null for the separator
 * slots. Where both items and separators are given without an explicit flag, they infer a closing
 * separator from equal item and separator counts. The class also hands out builders and holds
 * internal helpers used elsewhere for null-aware AST equality, element-wise array equality and
 * copying a window of index and count out of several list types into a fresh array.
 */
namespace Zenletia.Common.AST;
using System.Collections.Immutable;
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;

#pragma warning disable CA1710, S4144, S3884, CS0693

public partial class Sequence
{
    public static Sequence<T> Create<T>(T item0, int count) where T : class, IAst => Sequence<T>.Create(item0, count);
    public static Sequence<T> Create<T>(T item0) where T : class, IAst => Sequence<T>.Create(item0);
    public static Sequence<T> Create<T>(T item0, T item1) where T : class, IAst => Sequence<T>.Create(item0, item1);
    public static Sequence<T> Create<T>(T item0, T item1, T item2) where T : class, IAst => Sequence<T>.Create(item0, item1, item2);
    public static Sequence<T> Create<T>(T item0, T item1, T item2, T item3) where T : class, IAst => Sequence<T>.Create(item0, item1, item2, item3);
    /// <summary>
    /// The cast makes the call bind to the IList&lt;T&gt; overload of Sequence&lt;T&gt;.Create
    /// rather than to any array-typed overload, so the params array is passed as a list.
    /// </summary>
    public static Sequence<T> Create<T>(params T[] items) where T : class, IAst => Sequence<T>.Create((IList<T>)items);
    /// <summary>
    /// No range check happens here; index and count go through exactly as given, like every other
    /// windowed overload in this class.
    /// </summary>
    public static Sequence<T> Create<T>(T[] items, int index, int count) where T : class,IAst => Sequence<T>.Create(items, index, count);
    public static Sequence<T> Create<T>(IList<T> items) where T : class, IAst => Sequence<T>.Create(items);
    public static Sequence<T> Create<T>(IList<T> items, int index, int count) where T : class,IAst => Sequence<T>.Create(items, index, count);
    public static Sequence<T> Create<T>(System.Collections.Generic.List<T> items) where T : class, IAst => Sequence<T>.Create(items);
    public static Sequence<T> Create<T>(System.Collections.Generic.List<T> items, int index, int count) where T : class, IAst => Sequence<T>.Create(items, index, count);
    public static Sequence<T> Create<T>(ArrayList<T> items) where T : class, IAst => Sequence<T>.Create(items);
    public static Sequence<T> Create<T>(ArrayList<T> items, int index, int count) where T : class, IAst => Sequence<T>.Create(items, index, count);
    public static Sequence<T> Create<T>(ImmutableArray<T> items) where T : class, IAst => Sequence<T>.Create(items);
    public static Sequence<T> Create<T>(ImmutableArray<T> items, int index, int count) where T : class, IAst => Sequence<T>.Create(items, index, count);

    #region Create with Separator Item
    #region TItem0
    /// <summary>
    /// A single item has no neighbour to separate, so no separator argument is passed at all.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem item0) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create(item0);
    #endregion TItem0

    #region TItems
    #region TItem2
    /// <summary>
    /// Passing null separators lets the typed Create supply default separators between items.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem item0, TItem item1) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create(item0, null!, item1);
    /// <summary>
    /// Arguments alternate item, separator, item, which is the order the typed Create expects for
    /// explicit separators.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem item0, TSep sep0, TItem item1) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create(item0, sep0, item1);
    #endregion TItem2

    #region TItem3
    /// <summary>
    /// Three items need two separator slots, so two nulls are interleaved between them.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem item0, TItem item1, TItem item2) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create(item0, null!, item1, null!, item2);
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem item0, TSep sep0, TItem item1, TSep sep1, TItem item2) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create(item0, sep0, item1, sep1, item2);
    #endregion TItem3

    #region TItem4
    /// <summary>
    /// Four items give three separator slots, each passed as null in the item, separator, item
    /// order.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem item0, TItem item1, TItem item2, TItem item3) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create(item0, null!, item1, null!, item2, null!, item3);
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem item0, TSep sep0, TItem item1, TSep sep1, TItem item2, TSep sep2, TItem item3) where TItem : class, IAst where TSep : Atom => Sequence<TItem, TSep>.Create(item0, sep0, item1, sep1, item2, sep2, item3);
    #endregion TItem4
    
    #region TItems
    /// <summary>
    /// No separators or default separator are given and there is no closing separator, so the
    /// separators are generated.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(params TItem[] items)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, 0, items.Length, null!, null!, false, false);

    /// <summary>
    /// Same generated-separator path as the plain params overload, but the caller decides whether a
    /// separator follows the last item.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(bool useClosingSeparator, params TItem[] items)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, 0, items.Length, null!, null!, useClosingSeparator, false);

    /// <summary>
    /// The single sep goes into the default-separator argument while the separator list stays null,
    /// so one separator value serves for every gap.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TSep sep, bool useClosingSeparator, params TItem[] items)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, 0, items.Length, null!, sep, useClosingSeparator, false);

    /// <summary>
    /// A closing separator is assumed when the separator array is exactly as long as the items
    /// array, for example 3 items and 3 separators. Two separators for three items mean no closing
    /// separator.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem[] items, TSep[] seps)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, 0, items.Length, seps, null!, ((seps is not null) && (items.Length == seps.Length)), false);

    /// <summary>
    /// Unlike the two-array overload, this windowed form does not infer a closing separator from
    /// lengths; it stays false unless the caller passes true.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(TItem[] items, TSep[] seps, int index, int count, bool useClosingSeparator = false)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, index, count, seps, null!, useClosingSeparator, false);

    /// <summary>
    /// The final argument is left out here, so the typed Create's own default for it applies,
    /// unlike the array overloads that pass false.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(IList<TItem> items, TSep? sep = null!, bool useClosingSeparator = false)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, 0, items.Count, null!, sep, useClosingSeparator);

    /// <summary>
    /// As with arrays, a separator count equal to the item count means a closing separator.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(IList<TItem> items, IList<TSep> seps)
        where TItem : class, IAst
        where TSep : Atom
    {
        // For example, 3 items with 3 separators sets the closing flag true, 3 items with 2 gives
        // false, and null seps gives false without reading Count.
        var count = items.Count;
        return Sequence<TItem, TSep>.Create(
            items, 0, count, seps, null!, ((seps is not null) && (seps.Count == count)));
    }

    /// <summary>
    /// The window is taken as given and the closing flag is not inferred, since seps may cover more
    /// than the selected range.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(IList<TItem> items, IList<TSep> seps, int index, int count, bool useClosingSeparator = false)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, index, count, seps, null!, useClosingSeparator);

    /// <summary>
    /// List&lt;T&gt; form of the single default separator overload, with the same omitted final
    /// argument as the IList version.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem,TSep>(System.Collections.Generic.List<TItem> items, TSep? sep = null!, bool useClosingSeparator = false)
        where TItem : class,IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, 0, items.Count, null!, sep, useClosingSeparator);

    /// <summary>
    /// Same inference as the IList version: equal counts mean a trailing separator after the last
    /// item.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(System.Collections.Generic.List<TItem> items, System.Collections.Generic.List<TSep> seps)
        where TItem : class, IAst
        where TSep : Atom
    {
        var count = items.Count;
        return Sequence<TItem, TSep>.Create(
            items, 0, count, seps, null!, ((seps is not null) && (seps.Count == count)));
    }

    /// <summary>
    /// Explicit window over both lists; the caller must state whether the window ends with a
    /// separator.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(System.Collections.Generic.List<TItem> items, System.Collections.Generic.List<TSep> seps, int index, int count, bool useClosingSeparator = false)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, index, count, seps, null!, useClosingSeparator);

    /// <summary>
    /// ArrayList&lt;T&gt; counterpart of the default-separator overload.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(ArrayList<TItem> items, TSep? sep = null!, bool useClosingSeparator = false)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, 0, items.Count, null!, sep, useClosingSeparator);

    /// <summary>
    /// Equal counts set the closing flag, for example 4 items and 4 separators; a null seps list
    /// short-circuits to false.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(ArrayList<TItem> items, ArrayList<TSep> seps)
        where TItem : class, IAst
        where TSep : Atom
    {
        var count = items.Count;
        return Sequence<TItem, TSep>.Create(
            items, 0, count, seps, null!, ((seps is not null) && (seps.Count == count)));
    }

    /// <summary>
    /// Windowed ArrayList&lt;T&gt; form; like the other windowed overloads, it takes the closing
    /// flag from the caller only.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(ArrayList<TItem> items, ArrayList<TSep> seps, int index, int count, bool useClosingSeparator = false)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, index, count, seps, null!, useClosingSeparator);

    /// <summary>
    /// Casting the struct to IList&lt;TItem&gt; boxes it, and the null is typed as
    /// IList&lt;TSep&gt; so overload resolution lands on the IList overload instead of being
    /// ambiguous.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(ImmutableArray<TItem> items, TSep? sep = null!, bool useClosingSeparator = false)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            (IList<TItem>)items, 0, items.Length, (IList<TSep>)null!, sep, useClosingSeparator);

    /// <summary>
    /// A default ImmutableArray counts as having no separators, so no closing separator is assumed.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(ImmutableArray<TItem> items, ImmutableArray<TSep> seps)
        where TItem : class, IAst
        where TSep : Atom
    {
        // The IsDefault test runs first because && short-circuits, so Length is never read on an
        // uninitialised array.
        var count = items.Length;
        return Sequence<TItem, TSep>.Create(
            items, 0, count, seps, null!, (!seps.IsDefault && seps.Length == count));
    }

    /// <summary>
    /// Windowed ImmutableArray form; seps may be default here and is passed through unchanged.
    /// </summary>
    public static Sequence<TItem, TSep> Create<TItem, TSep>(ImmutableArray<TItem> items, ImmutableArray<TSep> seps, int index, int count, bool useClosingSeparator = false)
        where TItem : class, IAst
        where TSep : Atom
        => Sequence<TItem, TSep>.Create(
            items, index, count, seps, null!, useClosingSeparator);
    #endregion
    #endregion
    #endregion

    #region Create Builder
    /// <summary>
    /// A capacity of 0 for the separator builder leaves seps unallocated until a separator is first
    /// needed.
    /// </summary>
    public static Builder<TItem> CreateBuilder<TItem>(int capacity = 0)
        where TItem : class, IAst
        => new Builder<TItem>(capacity);

    /// <summary>
    /// Builder for sequences that carry separators of type TSep alongside their items; capacity 0
    /// is the default.
    /// </summary>
    public static Builder<TItem, TSep> CreateBuilder<TItem, TSep>(int capacity = 0)
        where TItem : class, IAst
        where TSep : Atom
        => new Builder<TItem, TSep>(capacity);
    #endregion

    /// <summary>
    /// Both references being null counts as equal; exactly one being null does not.
    /// </summary>
    internal static bool SEquals(IAst ast1, IAst ast2)
        => ReferenceEquals(ast1, ast2) || (ast1 is not null && ast2 is not null && ast1.SEquals(ast2));

    /// <summary>
    /// Two null arrays, or the same array, count as equal. Exactly one null gives false.
    /// Elements are compared with the default equality of
    /// IAst, not SEquals.
    /// </summary>
    internal static bool Equals<T1, T2>(T1[] items1, T2[] items2)
        where T1 : IAst
        where T2 : IAst
    {
        // The comparer is over IAst, so elements of two different element types can be compared
        // through one equality.
        var comp = System.Collections.Generic.EqualityComparer<IAst>.Default;
        // When at least one side is null, ReferenceEquals is true only if both are null.
        if (items1 is null || items2 is null)
            return ReferenceEquals(items1, items2);
        // Passing the same array twice skips the element loop and falls through to true.
        if (!ReferenceEquals(items1, items2))
        {
            var count = items1.Length;
            // Arrays of different lengths are unequal without comparing any element.
            if (count == items2.Length)
            {
                for (var i = 0; i < count; ++i)
                    if (!comp.Equals(items1[i], items2[i]))
                        return false;
            }
            else
                return false;
        }
        // Reached when the arrays are the same instance or every pair matched, for example two
        // length-0 arrays.
        return true;
    }
    /// <summary>
    /// Returns a new array holding count elements starting at index; a count of 0 yields an empty
    /// array, and a range past the end makes Array.Copy throw.
    /// </summary>
    internal static T[] Copy<T>(T[] array, int index, int count)
    {
        var result = new T[count];
        System.Array.Copy(array, index, result, 0, count);
        return result;
    }

    /// <summary>
    /// List&lt;T&gt;.CopyTo with source index, destination, destination index and count copies the
    /// window in one call.
    /// </summary>
    internal static T[] ToArray<T>(System.Collections.Generic.List<T> list, int index, int count)
    {
        var result = new T[count];
        list.CopyTo(index, result, 0, count);
        return result;
    }

    /// <summary>
    /// List&lt;T&gt; uses its bulk copy; other lists are copied element by element starting at
    /// index.
    /// </summary>
    internal static T[] ToArray<T>(IList<T> list, int index, int count)
    {
        // A List<T> is routed to its bulk CopyTo path instead of the per-element loop below.
        if (list is System.Collections.Generic.List<T> l)
            return ToArray(l, index, count);
        else
        {
            var result = new T[count];
            // index is advanced per element, so index 2 and count 3 reads list[2], list[3] and
            // list[4] into result[0..2].
            for (var i = 0; i < count; ++i)
                result[i] = list[index++];
            return result;
        }
    }

    /// <summary>
    /// Mirrors the List&lt;T&gt; helper, copying the window with the collection's CopyTo into a
    /// fresh array of length count.
    /// </summary>
    internal static T[] ToArray<T>(ArrayList<T> list, int index, int count)
    {
        var result = new T[count];
        list.CopyTo(index, result, 0, count);
        return result;
    }

    /// <summary>
    /// ImmutableArray&lt;T&gt;.CopyTo with a source index copies the window without first
    /// converting the whole array.
    /// </summary>
    internal static T[] ToArray<T>(ImmutableArray<T> array, int index, int count)
    {
        var result = new T[count];
        array.CopyTo(index, result, 0, count);
        return result;
    }

}
#pragma warning restore CS0693, CA1710, S4144, S3884
