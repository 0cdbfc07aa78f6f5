/*
 * Exercises the AST library with the Mini test language. Covered here: builders that copy a node
 * with one slot changed, tree navigation forwards and backwards, structural equality, comments
 * attached to atoms, choice builders, category summaries driven by categorizers, separated
 * sequences and sequence builders that keep index keys. Id, Atoms and Sample come from
 * SearchReplaceTests through the static using.
 */
using System.Collections.Immutable;
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Parsers.Coco.Buffers;
using static Zenletia.Common.Tests.SearchReplaceTests;

namespace Zenletia.Common.Tests;

public class AstTests
{
    [Fact]
    public void Builders_copy_with_one_slot_changed_and_trees_navigate()
    {
        // The tree is the call f with arguments a and the call g; it is reused below as the first
        // statement.
        var call = new CallBuilder { Name = Id("f") }.Arg(Id("a")).Arg(new Call(Id("g"))).Build();
        var copy = new CallBuilder(call) { Name = Id("h") }.Build();
        var root = new Block(call, new Block(copy));

        Assert.Equal(("f", "h"), (call.Name.Text, copy.Name.Text));
        // A copy that changes only the name shares the original's argument sequence rather than
        // rebuilding it.
        Assert.Same(call.Args, copy.Args);
        // A builder made from a node and built without edits returns the original instance.
        Assert.Same(call, new CallBuilder(call).Build());
        Assert.Equal("f a g h a g", Atoms(root));
        // Passing true walks the tree in reverse, so the atoms come out in the opposite order to
        // the forward walk.
        Assert.Equal("g a h g a f", string.Join(" ", root.DescendentAtoms(true).Select(a => a.Text)));
        Assert.Equal(new[] { "Call", "Block" }, root.Children().Select(c => c.GetType().Name));
        Assert.Equal(new[] { "Block", "Call" }, root.Children(true).Select(c => c.GetType().Name));
        // The compounds are the outer block, call f, its inner call g, the nested block, call h
        // and its inner call g: six in all.
        Assert.Equal(6, root.DescendentCompounds().Count());
        Assert.Same(root, root.DescendentCompounds().First());
        // The reverse walk ends at the root, while the forward walk starts there.
        Assert.Same(root, root.DescendentCompounds(true).Last());
        Assert.Equal(11, root.Descendants().Count());
        // SEquals compares structure, so a new block around the same copy equals the second
        // statement even though it is a different instance.
        Assert.True(new Block(copy).SEquals(root.Statements[1]));
        Assert.False(call.SEquals(copy));
    }

    [Fact]
    public void Comments_are_added_and_read_back_from_the_atoms()
    {
        var builder = new CallBuilder { Name = Id("f") }.Arg(Id("a"));
        // The two comments are attached above the first atom of the built call, its name, as the
        // read-back below shows.
        builder.AddCommentsAbove(MiniLanguage.Instance, "one", "two");
        var call = builder.Build();

        Assert.True(call.Name.GetComments(out var above, out _, out _, out _));
        Assert.Equal(2, above.Count);
        // The end atom has no comments, so only the first atom was given them.
        Assert.False(call.GetEnd().HasComments);
        var commented = MiniEmit.Ident("x", new Comments().Add("x", below: above));
        Assert.Equal(2, commented[CommentPos.Below].Count);
    }

    [Fact]
    public void Comments_appended_above_an_atom_leave_its_below_comments()
    {
        var below = Sequence.Create<IComment>(LineComment.Emit("below", MiniLanguage.Instance));
        IAst atom = MiniEmit.Ident("x", new Comments().Add("x", below: below));
        var appended = (Ident)atom.AppendComments([LineComment.Emit("above", MiniLanguage.Instance)], CommentPos.Above, null);
        // Appending one comment above must leave the one comment below in place, giving one in
        // each position.
        Assert.Equal((1, 1), (appended[CommentPos.Above].Count, appended[CommentPos.Below].Count));
    }

    /// <summary>
    /// This factory lets the choice builder create the CallBuilder for its first slot.
    /// </summary>
    private sealed class CallFactory : IBuilderFactory<Call, CallBuilder>
    {
        public CallBuilder CreateBuilder(Call node = null) => new(node);
    }

    [Fact]
    public void A_choice_builder_rebuilds_with_the_later_edits_of_its_slot_builder()
    {
        // The choice keeps the live slot builder, so editing the name after the first Build shows
        // up in the next Build.
        var choice = new ChoiceBuilder<Call, Block>(default);
        var call = choice.GetBuilder1(new CallFactory());
        call.Name = Id("f");
        Assert.Equal("f", ((Call)choice.Build().Value).Name.Text);

        call.Name = Id("g");
        Assert.Equal("g", ((Call)choice.Build().Value).Name.Text);
    }

    /// <summary>
    /// Blocks go to category 0 and all other nodes to category 1, in a definition of two
    /// categories.
    /// </summary>
    private struct KindCategorizer : INodeCategorizer
    {
        public CategoryDefinition CategoryDefinition => 2;
        public void Categorize(ICompound node, ref CompoundCategory category) => category.CategoryIndex = (byte)(node is Block ? 0 : 1);
        public void Categorize(in AmbiguousLineInfo lineInfo, out LineCategory category) => category = new LineCategory(0, true);
    }

    [Fact]
    public void Summary_counts_the_nodes_in_the_categories_of_the_definition()
    {
        var summary = new MiniSourceBuilder(Sample()).ComputeSummary(new KindCategorizer());
        // The sample has six nodes, and this categorizer splits them into two blocks and four
        // other nodes.
        Assert.Equal((6u, 2), (summary.NodeCount, (int)summary.CategoryCount));
        Assert.Equal((2u, 4u), (summary.GetCategory(0).Count, summary.GetCategory(1).Count));

        // The default categorizer puts the whole tree in its one category.
        Assert.Equal(6u, new MiniSourceBuilder(Sample()).ComputeSummary(new Compound.DefaultNodeCategorizer()).GetCategory(0).Count);
    }

    // Only call f hands category 1 to its children, and it has none; the other calls keep the
    // category 0 they inherit.
    [Fact]
    public void Summary_gives_each_node_the_children_category_of_its_own_parent()
    {
        var summary = new MiniSourceBuilder(Sample()).ComputeSummary(new ChildrenCategorizer());
        Assert.Equal((6u, 0u), (summary.GetCategory(0).Count, summary.GetCategory(1).Count));
    }

    private struct ChildrenCategorizer : INodeCategorizer
    {
        public CategoryDefinition CategoryDefinition => 2;
        public void Categorize(ICompound node, ref CompoundCategory category)
        {
            // A block sets its own category; a call other than f sets nothing and so keeps the
            // category it inherits. The cast assumes every node that is not a block is a call.
            if (node is Block)
                category.CategoryIndex = 0;
            else if (((Call)node).Name.Text == "f")
                category.ChildrenCategoryIndex = 1;
        }
        public void Categorize(in AmbiguousLineInfo lineInfo, out LineCategory category) => category = new LineCategory(0, true);
    }

    /// <summary>
    /// The options given to the constructor go into the category definition and decide whether
    /// error nodes are saved.
    /// </summary>
    private struct SavingCategorizer(CategoryDefinitionOptions options) : INodeCategorizer
    {
        public CategoryDefinition CategoryDefinition => new CategoryDefinition.Builder(2, 0, options);
        public void Categorize(ICompound node, ref CompoundCategory category)
        {
            category.CategoryIndex = (byte)(node is Block ? 0 : 1);
            // Only calls are marked to be saved, so the saved items are exactly the calls that
            // pass the options.
            category.Options = node is Call ? CompoundCategoryOptions.Save : CompoundCategoryOptions.None;
        }
        public void Categorize(in AmbiguousLineInfo lineInfo, out LineCategory category) => category = new LineCategory(0, true);
    }

    // The two bad lines of the text become error calls, saved only when the options say so.
    [Theory]
    [InlineData(CategoryDefinitionOptions.CategorizeAndSaveErrors, new[] { "print", null, null, "run" })]
    [InlineData(CategoryDefinitionOptions.CategorizeErrors, new[] { "print", "run" })]
    public void Summary_saves_error_nodes_only_when_the_options_ask(CategoryDefinitionOptions options, string[] names)
    {
        var source = new MiniParser().Parse("t.mini", new StringBuffer("print a 42\n7 x\nrun y\n"));
        var summary = source.ComputeSummary(new SavingCategorizer(options));
        // Error calls have no name, so their entries show as null in the expected list.
        Assert.Equal(names, summary.Items.Select(i => ((Call)i.Node).Name?.Text));
    }

    /// <summary>
    /// Separators are items of the sequence here, so they appear in the text between the words.
    /// </summary>
    private static string Text(ISequence seq) => string.Join(" ", Enumerable.Range(0, seq.Count).Select(i => ((Atom)seq[i])?.Text));

    [Fact]
    public void Separated_sequences_keep_one_separator_between_items()
    {
        // The factory is static and is set only if no other test has set it yet; builders use it
        // when they need a new separator.
        SeparatorFactory<Ident>.NewSeparator ??= () => Id(",");
        var abc = new[] { Id("a"), Id("b"), Id("c") }.ToSeq<Ident, Ident>();

        var builder = abc.ToBuilder();
        // Removing the last item also drops the separator before it, leaving "a , b".
        builder.RemoveAt(2);
        Assert.Equal("a , b", Text(builder.Build()));

        builder = Sequence.CreateBuilder<Ident, Ident>(0);
        // Adding items to an empty builder puts one separator between each pair of neighbours.
        builder.AddRange(abc);
        Assert.Equal("a , b , c", Text(builder.Build()));

        builder = new[] { Id("a"), Id("d") }.ToSeq<Ident, Ident>().ToBuilder();
        // Inserting two items in the middle adds the separators on both sides of them.
        builder.Insert(1, new[] { Id("b"), Id("c") });
        Assert.Equal("a , b , c , d", Text(builder.Build()));

        // An item that maps to null is dropped together with its separator.
        Assert.Equal("a , b", Text(abc.Map(x => x.Text == "c" ? null : x)));
        Assert.Equal("a , b , c", Text(new[] { Id("a"), Id("b"), Id("c") }.ToSeq(new[] { Id(","), Id(",") })));
        Assert.Equal("a ; b", Text(new[] { "a", "b" }.ToSeq(Id(";"), 0, (_, t) => Id(t))));

        // A slot filled from a separated sequence carries the kind the sequence reports.
        var slot = new Slot();
        abc.Fill(ref slot);
        Assert.Equal(SlotKind.Sequence2, slot.Kind);
    }

    [Fact]
    public void Sequence_builders_keep_keys_and_nested_builders_with_their_items()
    {
        var builder = new SequenceBuilder<Ident>(Sequence.Create(new[] { Id("a1"), Id("x"), Id("b1") }));
        // Only two-letter texts get a key, their first letter, so "x" is not indexed at all.
        builder.CreateIndex(null, (id, _) => id.Text.Length == 2 ? ImmutableArray.Create<object>(id.Text[..1]) : default);
        var other = new SequenceBuilder<Ident>(Sequence.Create(Id("c1"), Id("c2")));
        other.CreateIndex(null, (id, _) => ImmutableArray.Create<object>(id.Text[..1]));
        // The items under key "c" carry that key with them into this builder.
        builder.Insert(1, other["c"]);
        builder.Insert(0, Id("y"));
        Assert.Equal(("b1", "c2"), (builder["b"].First.Item.Text, builder["c"].Last.Item.Text));

        // Sorting is descending by ordinal, so "a1" now comes after every other "a" entry and "c1"
        // after "c2", and the keys follow the items.
        builder.Sort((x, y) => string.CompareOrdinal(y.Text, x.Text));
        Assert.Equal(("a1", "c1"), (builder["a"].First.Item.Text, builder["c"].Last.Item.Text));
        Assert.Equal("y x c2 c1 b1 a1", string.Join(" ", builder.Build().Select(i => i.Text)));

        var calls = new SequenceBuilder<Call>();
        // The nested builder's item is sorted together with the plain item, and both are built in
        // the order f, g.
        calls.AddWithBuilder(new CallBuilder { Name = Id("g") });
        calls.Add(new Call(Id("f")));
        calls.Sort((x, y) => string.CompareOrdinal(x.Name.Text, y.Name.Text));
        Assert.Equal("f g", string.Join(" ", calls.Build().Select(c => c.Name.Text)));
    }
}
