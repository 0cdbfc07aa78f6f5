/*
 * Checks how rule packs are composed and run. Each nested rule class is exported under the
 * contract "mini" as an IExtensibleAstDelegate, and Visitors puts a chosen set of them in a MEF
 * container. TransformationVisitors then hands out a replacer, collector, bottom-up or top-down
 * transformer for one context type. Each test runs that visitor over the tree from Sample(), whose
 * atoms read "f a g b h c k", and checks which rules ran, in what order of Priority and
 * registration, and what tree they built, read back through Atoms or Shape.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Common.Tools;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Transform;
using Zenletia.Common.Visitor;
using static Zenletia.Common.Tests.SearchReplaceTests;

namespace Zenletia.Common.Tests;

public class RulePackTests
{
    /// <summary>
    /// Replaces each Ident "h" with "z". Its RequiredTraversal metadata is what the post-order
    /// selector provider in Providers_compose_the_rules_of_a_node_type finds, while the pre-order
    /// lookup there finds nothing.
    /// </summary>
    [Export("mini", typeof(IExtensibleAstDelegate))]
    [ExportMetadata("RequiredTraversal", Traversal.PostOrderLeftRight)]
    public sealed class RenameH : ReplaceAstDelegate<Ident, Ident, ReplaceContext>
    {
        public override int Priority => 0;
        protected override bool IsApplicable(Ident node, ReplaceContext context) => node.Text == "h";
        protected override bool Replace(Ident node, ReplaceContext ctx, out Ident result)
        {
            result = Id("z");
            return true;
        }
    }

    /// <summary>
    /// Returns an array of calls in place of the matched one; the empty array removes every call
    /// named "k", as the replacer test shows.
    /// </summary>
    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class DropK : ReplaceAstDelegate<Call, Call, ReplaceContext>
    {
        public override int Priority => 0;
        protected override bool IsApplicable(Call node, ReplaceContext context) => node.Name.Text == "k";
        protected override bool Replace(Call node, ReplaceContext ctx, out Call[] result)
        {
            result = new Call[0];
            return true;
        }
    }

    /// <summary>
    /// Records in visit order the text each search rule adds, so a test can read the order in which
    /// the rules ran.
    /// </summary>
    public sealed class NamesContext : SearchContext
    {
        public NamesContext() : base(null) { }
        public readonly List<string> Names = new();
    }

    /// <summary>
    /// Low, High and LowTwin all visit each Call and differ only in priority and in how they mark
    /// the name (plain, upper case, trailing quote), so the collected list shows which rule ran
    /// first at each node.
    /// </summary>
    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class Low : SearchAstDelegate<Call, NamesContext>
    {
        public override int Priority => 1;
        protected override void Visit(Call node, NamesContext ctx) => ctx.Names.Add(node.Name.Text);
    }

    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class High : SearchAstDelegate<Call, NamesContext>
    {
        public override int Priority => 2;
        protected override void Visit(Call node, NamesContext ctx) => ctx.Names.Add(node.Name.Text.ToUpperInvariant());
    }

    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class LowTwin : SearchAstDelegate<Call, NamesContext>
    {
        public override int Priority => 1;
        protected override void Visit(Call node, NamesContext ctx) => ctx.Names.Add(node.Name.Text + "'");
    }

    /// <summary>
    /// Has the same target and priority as RenameH, so only the order in which the two are
    /// registered decides which rewrite of "h" wins.
    /// </summary>
    [Export("mini", typeof(IExtensibleAstDelegate))]
    [ExportMetadata("RequiredTraversal", Traversal.PostOrderLeftRight)]
    public sealed class RenameHToY : ReplaceAstDelegate<Ident, Ident, ReplaceContext>
    {
        public override int Priority => 0;
        protected override bool IsApplicable(Ident node, ReplaceContext context) => node.Text == "h";
        protected override bool Replace(Ident node, ReplaceContext ctx, out Ident result)
        {
            result = Id("y");
            return true;
        }
    }

    /// <summary>
    /// RenameHToA (priority 2) and RenameHToB (priority 1) both match "h"; the higher one wins, so
    /// "h" becomes "a2".
    /// </summary>
    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class RenameHToA : ReplaceAstDelegate<Ident, Ident, ReplaceContext>
    {
        public override int Priority => 2;
        protected override bool IsApplicable(Ident node, ReplaceContext context) => node.Text == "h";
        protected override bool Replace(Ident node, ReplaceContext ctx, out Ident result)
        {
            result = Id("a2");
            return true;
        }
    }

    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class RenameHToB : ReplaceAstDelegate<Ident, Ident, ReplaceContext>
    {
        public override int Priority => 1;
        protected override bool IsApplicable(Ident node, ReplaceContext context) => node.Text == "h";
        protected override bool Replace(Ident node, ReplaceContext ctx, out Ident result)
        {
            result = Id("b1");
            return true;
        }
    }

    /// <summary>
    /// Has the highest priority and a SelectionKey but matches only "x", which the sample tree does
    /// not hold; it checks that a keyed rule leaves the order of the two unkeyed rules alone.
    /// </summary>
    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class KeyedRenameX : ReplaceAstDelegate<Ident, Ident, ReplaceContext>
    {
        public override int Priority => 3;
        protected override object SelectionKey => "x";
        protected override bool IsApplicable(Ident node, ReplaceContext context) => node.Text == "x";
        protected override bool Replace(Ident node, ReplaceContext ctx, out Ident result)
        {
            result = Id("c3");
            return true;
        }
    }

    /// <summary>
    /// Rebuilds each Call with its name upper-cased and its arguments taken from its children's
    /// results. An Ident has no rule and gives no result, so "f" becomes F() with no arguments.
    /// </summary>
    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class UpperCalls : PostfixTransformAstDelegate<Call, PostfixTransformContext>
    {
        public override int Priority => 0;
        protected override ICompound DefaultValue => new Call(Id("?"));
        protected override bool Transform(Call node, ref PostfixResult children, PostfixTransformContext context, out ICompound result)
        {
            result = new Call(Id(node.Name.Text.ToUpperInvariant()), Results(ref children));
            return true;
        }
    }

    /// <summary>
    /// Rebuilds each Block from its statements' results, so a nested block survives, as in
    /// {G(H())}.
    /// </summary>
    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class Blocks : PostfixTransformAstDelegate<Block, PostfixTransformContext>
    {
        public override int Priority => 0;
        protected override ICompound DefaultValue => new Block();
        protected override bool Transform(Block node, ref PostfixResult children, PostfixTransformContext context, out ICompound result)
        {
            result = new Block(Results(ref children));
            return true;
        }
    }

    /// <summary>
    /// Builds a block from the targets its statements are transformed into.
    /// </summary>
    public sealed class TargetsBlockBuilder : CompoundBuilder<Block>
    {
        /// <summary>
        /// One empty target per statement; TopDownBlocks binds each one to its statement, and the
        /// transformer fills it when it reaches that statement.
        /// </summary>
        public readonly Target<Compound>[] Targets;
        public TargetsBlockBuilder(int count) : base(null) => Targets = Enumerable.Range(0, count).Select(_ => new Target<Compound>()).ToArray();
        public override int TypeId => MiniLanguage.BlockType;
        protected override Block BuildImpl() => new Block(Targets.Select(t => (IAst)t.Build()).ToArray());
    }

    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class TopDownBlocks : PrefixTransformAstDelegate<Block, PrefixTransformContext>
    {
        public override int Priority => 0;
        protected override void Transform(Block node, IBuilderSlot target, PrefixTransformContext ctx)
        {
            // Each statement is bound to the target at the same index, and the block's slot gets
            // the builder, which builds the block from those targets in statement order.
            var builder = new TargetsBlockBuilder(node.Statements.Count);
            for (int i = 0; i < builder.Targets.Length; i++)
                ctx.SetTarget(node.Statements[i], builder.Targets[i], null);
            ((IBuilderSlot<Block>)target).SetBuilder(builder);
        }
    }

    [Export("mini", typeof(IExtensibleAstDelegate))]
    public sealed class TopDownCalls : PrefixTransformAstDelegate<Call, PrefixTransformContext>
    {
        public override int Priority => 0;
        /// <summary>
        /// Sets the slot's value at once and keeps node.Args unchanged, so calls inside the
        /// arguments are not rewritten. In the top-down test "h" stays lower case while F, G and K
        /// are upper-cased.
        /// </summary>
        protected override void Transform(Call node, IBuilderSlot target, PrefixTransformContext ctx)
            => ((IBuilderSlot<Call>)target).Value = new Call(Id(node.Name.Text.ToUpperInvariant()), node.Args);
    }

    /// <summary>
    /// Copies the Count results of a PostfixResult into an array by index.
    /// </summary>
    private static IAst[] Results(ref PostfixResult children)
    {
        var items = new IAst[children.Count];
        for (int i = 0; i < items.Length; i++)
            items[i] = children[i];
        return items;
    }

    /// <summary>
    /// Renders a Block as {s1; s2} and a Call as name(args); anything else must be an Ident, or the
    /// cast throws.
    /// </summary>
    private static string Shape(IAst node) => node switch
    {
        Block b => "{" + string.Join("; ", b.Statements.Select(Shape)) + "}",
        Call c => c.Name.Text + "(" + string.Join(", ", c.Args.Select(Shape)) + ")",
        _ => ((Ident)node).Text,
    };

    /// <summary>
    /// Composes only the given rule types, so each test sees just the rules it names.
    /// </summary>
    private static TransformationVisitors Visitors(params Type[] rules) => new(new CompositionContainer(new TypeCatalog(rules)));

    [Fact]
    public void Replacer_runs_the_replace_rules_of_a_pack()
    {
        var source = new MiniSourceBuilder(Sample()).ToSource();
        var replacer = Visitors(typeof(RenameH), typeof(DropK), typeof(Low)).GetReplacer<ReplaceContext>("mini");
        var ctx = new ReplaceContext(null);

        Assert.True(replacer.Execute(source, ctx, true));
        // The rewritten tree is in the context's current item: "h" became "z" and "k" is gone,
        // while the source keeps its atoms. Low, a search rule, has no effect here.
        Assert.Equal(("f a g b z c", "f a g b h c k"), (Atoms(ctx.CurrentItem.SourceBuilder.Root), Atoms(source.Root)));
        // The rewritten tree has no "h" or "k" left, so running again reports false.
        Assert.False(replacer.Execute(ctx.CurrentItem.SourceBuilder, new ReplaceContext(null), true));
    }

    [Fact]
    public void Collector_runs_composed_rules_in_priority_order()
    {
        var ctx = new NamesContext();
        // High (priority 2) runs before Low (priority 1) at each call, which gives "F f" and so
        // on. RenameH is a replace rule and adds no names.
        Visitors(typeof(Low), typeof(High), typeof(RenameH)).GetCollector<NamesContext>("mini").Execute(new MiniSourceBuilder(Sample()), ctx);
        Assert.Equal("F f G g H h K k", string.Join(" ", ctx.Names));
    }

    [Fact]
    public void Rules_of_equal_priority_keep_their_registration_order()
    {
        var ctx = new NamesContext();
        // Low and LowTwin share priority 1, so at each call they run in the order they were
        // listed.
        Visitors(typeof(Low), typeof(LowTwin)).GetCollector<NamesContext>("mini").Execute(new MiniSourceBuilder(Sample()), ctx);
        Assert.Equal("f f' g g' h h' k k'", string.Join(" ", ctx.Names));

        var replaced = new ReplaceContext(null);
        // The first listed of the two priority-0 rules wins, so "h" becomes "z", not "y".
        Assert.True(Visitors(typeof(RenameH), typeof(RenameHToY)).GetReplacer<ReplaceContext>("mini").Execute(new MiniSourceBuilder(Sample()).ToSource(), replaced, true));
        Assert.Equal("f a g b z c k", Atoms(replaced.CurrentItem.SourceBuilder.Root));
    }

    [Fact]
    public void A_keyed_rule_of_higher_priority_keeps_the_other_two_in_their_order()
    {
        var replaced = new ReplaceContext(null);
        Assert.True(Visitors(typeof(RenameHToA), typeof(RenameHToB), typeof(KeyedRenameX)).GetReplacer<ReplaceContext>("mini").Execute(new MiniSourceBuilder(Sample()).ToSource(), replaced, true));
        Assert.Equal("f a g b a2 c k", Atoms(replaced.CurrentItem.SourceBuilder.Root));

        // A keyed selector composed without mutation stays keyed.
        var keyed = new SelectorOfNWithKeyDelegate<ReplaceContext>([new RenameHToA(), new KeyedRenameX(), null, null, null, null], 2);
        // The array holds two rules and four null slots. Composing RenameHToB with false still
        // gives the keyed selector type.
        Assert.IsType<SelectorOfNWithKeyDelegate<ReplaceContext>>(keyed.Compose(new RenameHToB(), false));
    }

    [Fact]
    public void TransformationVisitors_keep_a_transformer_and_a_collector_of_one_context_apart()
    {
        var visitors = Visitors(typeof(TopDownBlocks), typeof(TopDownCalls));
        // One context type is asked for both a top-down transformer and a collector, and each
        // request gets its own kind of visitor.
        Assert.IsType<TopDownTransformer<PrefixTransformContext>>(visitors.GetTopDownTransformer<PrefixTransformContext>("mini"));
        Assert.IsType<Collector<PrefixTransformContext>>(visitors.GetCollector<PrefixTransformContext>("mini"));
    }

    [Fact]
    public void BottomUpTransformer_builds_a_new_tree_from_the_children_results()
    {
        var ctx = new PostfixTransformContext(null);
        Visitors(typeof(UpperCalls), typeof(Blocks)).GetBottomUpTransformer<PostfixTransformContext>("mini").Execute(new MiniSourceBuilder(Sample()), ctx);
        // With a Block rule present, the whole tree comes back as the single item of ctx.Result.
        Assert.Equal(1, ctx.Result.Count);
        Assert.Equal("{F(); {G(H())}; K()}", Shape(ctx.Result[0]));
    }

    [Fact]
    public void BottomUpTransformer_hands_the_results_under_a_node_without_rule_to_its_parent()
    {
        var ctx = new PostfixTransformContext(null);
        Visitors(typeof(UpperCalls)).GetBottomUpTransformer<PostfixTransformContext>("mini").Execute(new MiniSourceBuilder(Sample()), ctx);
        // Without a Block rule the call results are not wrapped and pass up through the blocks.
        // The top level holds F, G and K, with H still inside G.
        Assert.Equal("F G K", string.Join(" ", Results(ref ctx.Result).Select(c => ((Call)c).Name.Text)));
    }

    [Fact]
    public void TopDownTransformer_fills_the_targets_set_by_the_parents()
    {
        var root = new Target<Compound>();
        var ctx = new PrefixTransformContext(null);
        // The root target is bound to the context before Execute and holds the built tree
        // afterwards.
        ctx.Init(root);
        Visitors(typeof(TopDownBlocks), typeof(TopDownCalls)).GetTopDownTransformer<PrefixTransformContext>("mini").Execute(new MiniSourceBuilder(Sample()), ctx);
        Assert.Equal("F a G b h c K", Atoms(root.Build()));
    }

    [Fact]
    public void Providers_compose_the_rules_of_a_node_type()
    {
        var container = new CompositionContainer(new TypeCatalog(typeof(Low), typeof(High), typeof(RenameH)));
        var call = new Call(Id("f"));
        // The series provider for NamesContext composes Low and High for a Call. It has nothing
        // for an Ident, because no search rule targets one.
        Assert.NotNull(container.CreateSeriesProvider<NamesContext>("mini").GetDelegate(call));
        Assert.Null(container.CreateSeriesProvider<NamesContext>("mini").GetDelegate(Id("h")));
        // The post-order selector for an Ident holds RenameH, so it selects "h" and not "x".
        var selector = container.CreateSelectorProvider<ReplaceContext>("mini", Traversal.PostOrderLeftRight).GetDelegate(Id("h"));
        Assert.True(selector.Select(Id("h"), new ReplaceContext(null), out _));
        Assert.False(selector.Select(Id("x"), new ReplaceContext(null), out _));
        // No rule in this container asks for pre-order traversal, so no provider is keyed by it.
        Assert.Empty(container.CreateAllSelectorProviders<ReplaceContext>("mini", Traversal.PreOrderLeftRight)
            .Where(p => p.Key == Traversal.PreOrderLeftRight));
    }
}
