/*
 * Exercises the runtime cursors. Each CursorFor… struct starts as default, is bound to a source by
 * MλAlloc(ref …), and is driven through its c field with MoveNext, Value and Index. The tests
 * cover Save and Rollback, reusing one cursor for a new source, slices and fragments cut from a
 * cursor, syncing a parent cursor to where a child stopped, fragments used as collections, and
 * memoized pairs that read their source once.
 */
using Zenletia.Matchine.Runtime;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Matchine.Runtime.Matcher;

namespace Zenletia.Tests;

public class MatchineCursorTests
{
    /// <summary>
    /// Yields 1 to n on demand, a source with no known length.
    /// </summary>
    static IEnumerable<int> Lazy(int n) { for (int i = 1; i <= n; i++) yield return i; }

    [Fact]
    public void SavedCursorAdvancedAndRolledBackReturnsToStart()
    {
        var cr = default(CursorForEnum<int>);
        Assert.True(Lazy(5).MλAlloc(ref cr));
        cr.c.MoveNext();
        // The save is taken at index 0 (value 1). The loop reads 2 to 5, and Rollback restores
        // index 0, so the next MoveNext gives 2 again.
        cr.c.Save();
        var read = new List<int>();
        while (cr.c.MoveNext())
            read.Add(cr.c.Value);
        cr.c.Rollback();
        Assert.Equal(new[] { 2, 3, 4, 5 }, read);
        Assert.Equal((0, 1), (cr.c.Index, cr.c.Value));
        Assert.True(cr.c.MoveNext());
        Assert.Equal(2, cr.c.Value);
        // Reset with -2 is rejected, here on a copy of the cursor.
        Assert.Throws<InvalidOperationException>(() => { var c = cr.c; c.Reset(-2); });
    }

    [Fact]
    public void StructListCursorIsReusedForANewSource()
    {
        var cr = default(CursorForList<int>);
        System.Collections.Immutable.ImmutableArray.Create(7, 8).MλAlloc<System.Collections.Immutable.ImmutableArray<int>, int>(ref cr);
        cr.c.MoveNext();
        // Binding [9] while the cursor is still on 7 restarts it: it yields 9 and then ends, with
        // nothing left of the old array.
        System.Collections.Immutable.ImmutableArray.Create(9).MλAlloc<System.Collections.Immutable.ImmutableArray<int>, int>(ref cr);
        Assert.True(cr.c.MoveNext());
        Assert.Equal(9, cr.c.Value);
        Assert.False(cr.c.MoveNext());
    }

    [Fact]
    public void SliceAndEnumeratorCursorsAreReusedForANewSource()
    {
        var slices = new Slice<int>[2];
        var arrays = new[] { new[] { 1, 2 }, new[] { 7, 8 } };
        for (int i = 0; i < 2; i++)
        {
            var ca = default(CursorForArray<int>);
            arrays[i].MλAlloc(ref ca);
            ca.c.MoveNext(); ca.c.MoveNext();
            // After two moves the cursor is on index 1, so the slice from 0 holds both items: [1,
            // 2] and then [7, 8].
            ca.c.CreateSlice(0, ref slices[i]);
        }
        var ce = default(CursorForEnum<int>);
        ((IList<int>)slices[0]).MλAlloc(ref ce);
        ce.c.MoveNext();
        ((IList<int>)slices[1]).MλAlloc(ref ce);
        // The enumerator cursor, partly read over the first slice, starts afresh on the second
        // slice and gives 7.
        Assert.True(ce.c.MoveNext());
        Assert.Equal(7, ce.c.Value);

        var cl = default(CursorForList<int>);
        System.Collections.Immutable.ImmutableArray.Create(4, 5).MλAlloc<System.Collections.Immutable.ImmutableArray<int>, int>(ref cl);
        slices[1].MλAlloc(ref cl);
        Assert.True(cl.c.MoveNext());
        Assert.Equal(7, cl.c.Value);

        // Lazy sources, generic and not, each read in part before another one.
        var cg = default(CursorForEnum<int>);
        Lazy(2).MλAlloc(ref cg);
        cg.c.MoveNext();
        new Stack<int>(new[] { 9 }).MλAlloc(ref cg);
        Assert.True(cg.c.MoveNext());
        Assert.Equal(9, cg.c.Value);
        // CursorForOldEnum takes the non-generic IEnumerable; after the single 9 it ends.
        var co = default(CursorForOldEnum);
        ((System.Collections.IEnumerable)Lazy(2)).MλAlloc(ref co);
        co.c.MoveNext();
        ((System.Collections.IEnumerable)new Stack<int>(new[] { 9 })).MλAlloc(ref co);
        Assert.True(co.c.MoveNext());
        Assert.Equal(9, co.c.Value);
        Assert.False(co.c.MoveNext());
    }

    // Consumes two items in a child cursor, one of them through a grandchild fragment synced back.
    static void TakeTwo(in Fragment<char> f)
    {
        var cf = default(CursorForFragment<char>);
        f.MλAlloc(ref cf);
        cf.c.MoveNext();
        var g = cf.c.CreateFragment();
        var cg = default(CursorForFragment<char>);
        g.MλAlloc(ref cg);
        cg.c.MoveNext();
        // The grandchild's position goes to the child, which takes it with Sync and passes it on
        // to the top cursor.
        cg.c.SyncParent();
        cf.c.Sync();
        cf.c.SyncParent();
    }

    [Fact]
    public void FragmentConsumedInChildSyncsParent()
    {
        var cr = default(CursorForString);
        "abcdef".MλAlloc(ref cr);
        cr.c.MoveNext();
        var f = cr.c.CreateFragment();
        // The fragment starts after the current 'a'. TakeTwo consumes 'b' and 'c', and after Sync
        // the top cursor is on 'c'.
        TakeTwo(in f);
        cr.c.Sync();
        Assert.Equal('c', cr.c.Value);

        f = cr.c.CreateFragment();
        // From 'c' the fragment starts at 'd', so its index 2 is 'f'.
        f.SyncParentAt(2);
        cr.c.Sync();
        Assert.Equal('f', cr.c.Value);
        // Index 3 is past the end of a two-item fragment.
        Assert.Throws<ArgumentException>(() => "ab".ToCharArray().ToFragment().SyncParentAt(3));
    }

    [Fact]
    public void ConvertedFragmentSyncsTopCursorParent()
    {
        var cr = default(CursorForArray<object>);
        new object[] { 1, "a", "b", 2 }.MλAlloc(ref cr);
        cr.c.MoveNext();
        var cf = default(CursorForFragment<string>);
        // The fragment after 1 is read as strings. Two moves reach "b", which is where the top
        // cursor lands after Sync.
        cr.c.CreateFragment<string>().MλAlloc(ref cf);
        cf.c.MoveNext(); cf.c.MoveNext();
        cf.c.SyncParent();
        cr.c.Sync();
        Assert.Equal("b", cr.c.Value);
    }

    [Fact]
    public void FragmentSyncParentAtEndMovesChildCursorParentToEnd()
    {
        var cr = default(CursorForFragment<int>);
        new[] { 1, 2, 3 }.ToFragment().MλAlloc(ref cr);
        cr.c.MoveNext();
        // From index 0 of three items, moving the parent to the fragment's end leaves it on index
        // 2, the last item, with nothing more to read.
        cr.c.CreateFragment().SyncParentAtEnd();
        cr.c.Sync();
        Assert.Equal(2, cr.c.Index);
        Assert.False(cr.c.MoveNext());

        // Open-ended data: the parent stops on the last item that exists.
        var cl = default(CursorForFragment<int>);
        Lazy(3).ToFragment().MλAlloc(ref cl);
        cl.c.MoveNext();
        cl.c.CreateFragment().SyncParentAtEnd();
        cl.c.Sync();
        Assert.Equal(2, cl.c.Index);
        var ct = default(CursorForString);
        "abc".MλAlloc(ref ct);
        ct.c.MoveNext();
        ct.c.CreateFragment().SyncParentAtEnd();
        ct.c.Sync();
        Assert.Equal(2, ct.c.Index);
        Assert.False(ct.c.MoveNext());
    }

    [Fact]
    public void FragmentsAndSlicesAsCollections()
    {
        Assert.Equal(new[] { 1, 2, 3 }, new List<int> { 1, 2, 3 }.ToFragment().ToArray());
        var lazy = Lazy(1000).ToFragment();
        // GetCount(2) stops counting at 2, while GetCount(0) counts all 1000 items.
        Assert.Equal(2, lazy.GetCount(2));
        Assert.Equal(1000, lazy.GetCount(0));
        Assert.Equal(new[] { 4, 5 }, System.Collections.Immutable.ImmutableArray.Create(4, 5).ToFragment().ToImmutableArray());
        Assert.True(new int[0].ToFragment().MλIsEmpty());
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Lazy(5).ToFragment().ToArray());
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Lazy(5).ToFragment().ToImmutableArray());
        var set = new HashSet<int> { 6, 5, 4, 3, 2, 1 };
        Assert.Equal(set, set.ToFragment().ToArray());

        var cr = default(CursorForArray<int>);
        new[] { 1, 2, 3, 4 }.MλAlloc(ref cr);
        cr.c.MoveNext(); cr.c.MoveNext(); cr.c.MoveNext();
        var slice = default(Slice<int>);
        // The cursor is on index 2 (value 3), so a slice from index 1 holds 2 and 3.
        cr.c.CreateSlice(1, ref slice);
        Assert.Equal(new[] { 2, 3 }, slice.ToArray());
        Assert.Equal(new[] { 2, 3 }, ((Fragment<int>)slice).ToList());
        // IndexOf counts from the start of the slice or fragment, as the indexer does.
        Assert.Equal((1, -1, 1), (slice.IndexOf(3), slice.IndexOf(4), ((Fragment<int>)slice).IndexOf(3)));
        var ce = default(CursorForEnum<int>);
        Lazy(9).MλAlloc(ref ce);
        ce.c.MoveNext(); ce.c.MoveNext();
        // The cursor is on 2, so the fragment holds 3 onward and 5 sits at index 2 in it.
        var rest = ce.c.CreateFragment();
        rest.GetCount(0);
        Assert.Equal(2, rest.IndexOf(5));
        rest.Cut(0); // drops the items before the fragment from the buffer
        // The index stays 2 after the cut, since it counts from the fragment's start.
        Assert.Equal(2, rest.IndexOf(5));
    }

    [Fact]
    public void MemoizedPairsEnumerateTheSourceOnce()
    {
        int pulls = 0;
        IEnumerable<int> Src() { foreach (var i in Lazy(3)) { pulls++; yield return i; } }
        var p = Pair.Memoize(Src());
        Assert.Equal("1,2,3", string.Join(",", p));
        Assert.Equal("1,2,3", string.Join(",", p));
        // Two enumerations cost only three pulls, because the items are read once and kept.
        Assert.Equal(3, pulls);

        ICPair<int> c = Pair.Memoize((ICollection<int>)new List<int> { 1, 2, 3 });
        var arr = new int[3];
        c.CopyTo(arr, 0);
        Assert.Equal((3, true), (c.Count, c.Contains(2)));
        Assert.Equal(new[] { 1, 2, 3 }, arr);
        // An empty collection gives null rather than a pair.
        Assert.Null(Pair.Memoize((ICollection<int>)new List<int>()));
    }
}
