/*
 * Tests Searcher and ReplaceSearcher walks driven by Spec and RSpec delegates. The tests cover
 * traversal order, stopping and skipping children, cancellation tokens, reuse of state after a
 * failure, copy tracking, and how replacement rebuilds only the ancestors of a change. They also
 * cover DelegateProviderBase, which builds delegates from attributed methods, and
 * TypeDelegateProvider's lookup by type. The class also supplies the helpers Id, Sample and Atoms,
 * which the other test classes import through a static using.
 */
using System.Collections.Immutable;
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tests;

public class SearchReplaceTests
{
    internal static Ident Id(string text) => MiniEmit.Ident(text);

    // { f(a); { g(b, h(c)); } k(); }
    internal static Block Sample() => new Block(
        new Call(Id("f"), Id("a")),
        new Block(new Call(Id("g"), Id("b"), new Call(Id("h"), Id("c")))),
        new Call(Id("k")));

    /// <summary>
    /// Lists the atom texts in pre-order, left to right.
    /// </summary>
    internal static string Atoms(Compound node) => string.Join(" ", node.DescendentAtoms().Select(a => a.Text));

    private static Block Statement(Block b, int i) => (Block)b.Statements[i];

    [Fact]
    public void Searcher_counts_the_nodes_of_a_kind()
    {
        int calls = 0, idents = 0;
        // The | combines specs for several node types. Sample holds 4 calls and 7 idents: f a g b
        // h c k.
        new Searcher { Spec = Spec.New<Call>(c => calls++) | Spec.New<Ident>(i => idents++) }
            .Execute(Sample(), Traversal.PreOrderLeftRight);
        Assert.Equal((4, 7), (calls, idents));
    }

    [Fact]
    public void ReplaceSearcher_replaces_deep_inside_and_rebuilds_only_the_ancestors()
    {
        Block original = Sample(), root = original;
        // Returning the ident unchanged counts as no replacement, so only h is rewritten.
        var replacer = new ReplaceSearcher { Spec = RSpec<ReplaceState>.New((Ident i) => i.Text == "h" ? Id("z") : i) };

        Assert.True(replacer.Execute(ref root));
        Assert.Equal("f a g b z c k", Atoms(root));
        Assert.Equal("f a g b h c k", Atoms(original));
        // The statements outside the changed path are the very same instances, and even the
        // unchanged argument b is shared by the rebuilt g.
        Assert.Same(original.Statements[0], root.Statements[0]);
        Assert.Same(original.Statements[2], root.Statements[2]);
        var call = (Call)Statement(root, 1).Statements[0];
        Assert.Same(((Call)Statement(original, 1).Statements[0]).Args[0], call.Args[0]);
        Assert.NotSame(Statement(original, 1), Statement(root, 1));
    }

    [Fact]
    public void ReplaceSearcher_reports_the_rebuilt_compounds_to_the_copy_tracker()
    {
        Block original = Sample(), root = original;
        var copies = new List<(ICompound old, ICompound copy)>();
        // The tracker reports each rebuilt compound innermost first: h, g, the inner block and
        // finally the root, four in all.
        CompoundCopyTracker.Register(root, (r, o, n, isClone) => copies.Add((o, n)));
        new ReplaceSearcher { Spec = RSpec<ReplaceState>.New((Ident i) => i.Text == "c" ? Id("x") : i) }.Execute(ref root);
        Assert.Equal(new[] { "h", "g" }, copies.Take(2).Select(c => ((Call)c.copy).Name.Text));
        Assert.Equal((original, root), ((Block)copies[3].old, (Block)copies[3].copy));
        Assert.Equal(4, copies.Count);
    }

    [Fact]
    public void ReplaceSearcher_rebuilds_a_commented_node_around_its_new_node()
    {
        // The commented wrapper is rebuilt around the new call and keeps its message.
        Compound root = new Block(CommentedNode.Create(new Call(Id("f"), Id("a")), ImmutableArray.Create("note")));
        Assert.True(new ReplaceSearcher { Spec = RSpec<ReplaceState>.New((Ident i) => i.Text == "a" ? Id("b") : i) }.Execute(ref root));
        var commented = (CommentedNode)((Block)root).Statements[0];
        Assert.Equal(("f b", "note"), (Atoms(commented), commented.Message[0]));
    }

    [Fact]
    public void ReplaceSearcher_returns_false_when_nothing_changes()
    {
        Block original = Sample(), root = original;
        // An identity replacement changes nothing, so Execute returns false and leaves the root
        // reference alone.
        var replacer = new ReplaceSearcher { Spec = RSpec<ReplaceState>.New((Call c) => c) };
        Assert.False(replacer.Execute(ref root));
        Assert.Same(original, root);
    }

    [Theory]
    [InlineData(Traversal.PreOrderLeftRight)]
    [InlineData(Traversal.PostOrderLeftRight)]
    [InlineData(Traversal.PreOrderRightLeft)]
    [InlineData(Traversal.PostOrderRightLeft)]
    public void ReplaceSearcher_removes_and_expands_statements(Traversal traversal)
    {
        Block root = Sample();
        // An empty array removes a statement and several calls expand in place. In every traversal
        // the result is f, f2 and the inner block, with h(c) becoming h1 and h2 inside g.
        var replacer = new ReplaceSearcher
        {
            Spec = RSpec<ReplaceState>.New((Call c) => c.Name.Text switch
            {
                "k" => new Call[0],
                "f" => new[] { c, new Call(Id("f2")) },
                "h" => new[] { new Call(Id("h1")), new Call(Id("h2")) },
                _ => new[] { c },
            })
        };

        Assert.True(replacer.Execute(ref root, traversal));
        Assert.Equal("f a f2 g b h1 h2", Atoms(root));
        Assert.Equal(3, root.Statements.Count);
    }

    [Fact]
    public void ReplaceSearcher_replaces_and_removes_the_root()
    {
        Compound root = Sample();
        // The root is typed Compound because a block may be replaced by a call. The inner block
        // would map to null, but the result r shows it is not reached once the root is replaced.
        var replacer = new ReplaceSearcher { Spec = RSpec<ReplaceState>.New((Block b) => b.Statements.Count == 3 ? new Call(Id("r")) : null) };
        Assert.True(replacer.Execute(ref root));
        Assert.Equal("r", Atoms(root));

        Block block = Sample();
        // Replacing the root with null sets the reference to null.
        Assert.True(new ReplaceSearcher { Spec = RSpec<ReplaceState>.New((Block b) => (Block)null) }.Execute(ref block));
        Assert.Null(block);
    }

    [Fact]
    public void ReplaceSearcher_rebuilds_replaced_children_when_its_own_node_is_kept_post_order()
    {
        // In post-order the delegate of the block sees the block rebuilt with its new children.
        Block root = Sample();
        // ??= keeps the first block seen, which in post-order is the inner block, already holding
        // x.
        string seen = null;
        var replacer = new ReplaceSearcher<ReplaceState>
        {
            Spec = RSpec<ReplaceState>.New((Ident i) => i.Text == "c" ? Id("x") : i)
                | RSpec<ReplaceState>.New((Block b) => { seen ??= Atoms(b); return b; })
        };
        Assert.True(replacer.Execute(ref root, Traversal.PostOrderLeftRight));
        Assert.Equal("g b h x", seen);
        Assert.Equal("f a g b h x k", Atoms(root));
    }

    [Theory]
    [InlineData(Traversal.PreOrderLeftRight, "B C f a B C g b C h c C k")]
    [InlineData(Traversal.PostOrderLeftRight, "f a C g b h c C C B k C B")]
    [InlineData(Traversal.PreOrderRightLeft, "B C k B C C c h b g C a f")]
    [InlineData(Traversal.PostOrderRightLeft, "k C c h C b g C B a f C B")]
    public void Searcher_walks_in_the_traversal_order(Traversal traversal, string expected)
    {
        var seen = new List<string>();
        new Searcher { Spec = Spec.New<Block>(b => seen.Add("B")) | Spec.New<Call>(c => seen.Add("C")) | Spec.New<Ident>(i => seen.Add(i.Text)) }
            .Execute(Sample(), traversal);
        Assert.Equal(expected, string.Join(" ", seen));
    }

    [Fact]
    public void Searcher_stops_and_skips_children()
    {
        var seen = new List<string>();
        new Searcher<SearchState>
        {
            // Skipping g's children hides b, h and c. Stopping at k ends the walk before the outer
            // call m.
            Spec = Spec.New<Call, SearchState>((c, s) => { if (c.Name.Text == "g") s.Visitor.SkipChildren(true); })
                | Spec.New<Ident, SearchState>((i, s) => { seen.Add(i.Text); if (i.Text == "k") s.Visitor.Stop(); })
        }.Execute(new Block(Sample(), new Call(Id("m"))), Traversal.PreOrderLeftRight);
        Assert.Equal("f a k", string.Join(" ", seen));
    }

    [Fact]
    public void SearchState_takes_a_token_cancelled_before_or_after_the_walk()
    {
        using var cts = new CancellationTokenSource();
        var idents = 0;
        var searcher = new Searcher<SearchState> { Spec = Spec.New<Ident, SearchState>((i, s) => idents++) };
        // The token is not yet cancelled, so all 7 idents are counted; the second walk, with an
        // already cancelled token, is expected to return without throwing.
        searcher.Execute(Sample(), Traversal.PreOrderLeftRight, new SearchState { CancellationToken = cts.Token });
        cts.Cancel();
        Assert.Equal(7, idents);
        searcher.Execute(Sample(), Traversal.PreOrderLeftRight, new SearchState { CancellationToken = cts.Token });
    }

    [Fact]
    public void ReplaceState_gives_parents_and_serves_again_after_a_failed_walk()
    {
        var state = new ReplaceState();
        var depths = new List<int>();
        var fail = true;
        var replacer = new ReplaceSearcher<ReplaceState>
        {
            Spec = RSpec<ReplaceState>.New((Ident i, ReplaceState s) =>
            {
                // Parent counts are 2 for f and a, 3 for g and b, and 4 for h and c; the throw at
                // c comes after six entries.
                depths.Add(s.GetParents().Count);
                if (fail && i.Text == "c") throw new InvalidOperationException();
            })
        };
        Block root = Sample();
        Assert.Throws<InvalidOperationException>(() => replacer.Execute(ref root, Traversal.PreOrderLeftRight, state));
        Assert.Equal(new[] { 2, 2, 3, 3, 4, 4 }, depths);
        fail = false;
        // The same state serves again, and the seven visits bring the count to 13. The delegate
        // returns nothing, so nothing changes and Execute returns false.
        Assert.False(replacer.Execute(ref root, Traversal.PreOrderLeftRight, state));
        Assert.Equal(13, depths.Count);
    }

    private sealed class TypedDelegate : Delegate<IAst, Ident, object, string>
    {
        public string Seen;
        protected override void Action(Ident node, object ctx, in string local) => Seen = node.Text + local;
    }

    [Fact]
    public void Delegate_hands_the_typed_node_and_its_local_context()
    {
        var handle = Tools.Composition.LocalContext<string>.Values.Save("!");
        var d = new TypedDelegate();
        // The value "!" saved in LocalContext arrives in Action as the local argument.
        d.Action(Id("a"), null, handle);
        Assert.Equal("a!", d.Seen);
    }

    [DelegateProviderRoot(0, MiniLanguage.CallType + 1)]
    public abstract class MiniProvider : DelegateProviderBase<SearchState>
    {
        protected MiniProvider() : base(MiniLanguage.Instance) { }
    }

    /// <summary>
    /// Each DelegateRequest method names a node kind and a request, and CreateDelegate is called
    /// once for each of them.
    /// </summary>
    public sealed class RequestsProvider : MiniProvider
    {
        public readonly List<string> Seen = new();

        [DelegateRequest(0, MiniLanguage.CallType, VisitorRequest.Visit)]
        private void OnCall() { }

        [DelegateRequest(0, MiniLanguage.BlockType, VisitorRequest.AfterChildren)]
        private void OnBlock() { }

        protected override IAstDelegate<SearchState> CreateDelegate(int extent, int astKind, VisitorRequest request) => astKind switch
        {
            MiniLanguage.CallType when request == VisitorRequest.Visit => Spec.New<Call>(c => Seen.Add(c.Name.Text)),
            MiniLanguage.BlockType when request == VisitorRequest.AfterChildren => Spec.New<Block>(null, null, b => Seen.Add("}")),
            _ => throw new InvalidOperationException(),
        };
    }

    [Fact]
    public void DelegateProviderBase_makes_the_delegates_its_methods_request()
    {
        var provider = new RequestsProvider();
        new Searcher(provider.Provider).Execute(Sample(), Traversal.PreOrderLeftRight);
        Assert.Equal("f g h } k }", string.Join(" ", provider.Seen));
    }

    [DelegateProviderRoot(0, MiniLanguage.CallType + 1)]
    public sealed class OwnRootProvider : DelegateProviderBase<SearchState>
    {
        public OwnRootProvider() : base(MiniLanguage.Instance) { }
        public readonly List<string> Seen = new();

        [DelegateRequest(0, MiniLanguage.CallType, VisitorRequest.Visit)]
        private void OnCall() { }

        protected override IAstDelegate<SearchState> CreateDelegate(int extent, int astKind, VisitorRequest request) => Spec.New<Call>(c => Seen.Add(c.Name.Text));
    }

    [Fact]
    public void DelegateProviderBase_makes_the_delegates_of_a_provider_that_is_its_own_root()
    {
        var provider = new OwnRootProvider();
        new Searcher(provider.Provider).Execute(Sample(), Traversal.PreOrderLeftRight);
        Assert.Equal("f g h k", string.Join(" ", provider.Seen));
    }

    public sealed class Named(Type delegator) : IWellKnownDelegate
    {
        public Type Delegator { get; } = delegator;
    }

    [Fact]
    public void TypeDelegateProvider_finds_delegates_of_generic_definitions_and_open_generic_interfaces()
    {
        // List<int> matches through the generic definition List<> and keeps matching on repeated
        // lookups. Version matches through the open interface IComparable<>.
        Named list = new(typeof(List<>)), enumerable = new(typeof(System.Collections.IEnumerable)), comparable = new(typeof(IComparable<>));
        var provider = new TypeDelegateProvider<Named>(new[] { list, enumerable, comparable });

        Assert.Same(list, provider.GetDelegate(typeof(List<int>)));
        Assert.Same(list, provider.GetDelegate(typeof(List<int>)));
        Assert.Same(list, provider.GetDelegate(typeof(List<string>)));
        Assert.Same(comparable, provider.GetDelegate(typeof(Version)));
    }
}
