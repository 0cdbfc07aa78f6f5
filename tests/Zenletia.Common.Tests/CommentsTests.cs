/*
 * Tests CommentsManager: extracting comments from a tree by position, pruning them into a new
 * tree, setting and binding comments on atoms, and reducing comment text to one line. Commented
 * builds a block in which f(a) carries one comment above and one below, and k() carries none.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;
using static Zenletia.Common.Tests.SearchReplaceTests;

namespace Zenletia.Common.Tests;

public class CommentsTests
{
    private static Block Commented()
    {
        var builder = new CallBuilder { Name = Id("f") }.Arg(Id("a"));
        builder.AddCommentsAbove(MiniLanguage.Instance, "above");
        builder.AddCommentsBelow(MiniLanguage.Instance, "below");
        return new Block(builder.Build(), new Call(Id("k")));
    }

    /// <summary>
    /// ExtractComments creates the list only when it finds a comment, so a null list counts as
    /// zero.
    /// </summary>
    private static int Count(Compound node, ExtractOptions options)
    {
        List<IComment> comments = null;
        CommentsManager.ExtractComments(node, options, ref comments);
        return comments?.Count ?? 0;
    }

    [Fact]
    public void CommentsManager_extracts_and_prunes_comments()
    {
        var root = Commented();
        Assert.Equal(2, Count(root, ExtractOptions.All));

        // Pruning returns a new tree and leaves the original's comments in place. The uncommented
        // k statement is shared, not copied.
        var pruned = CommentsManager.PruneComments(root);
        Assert.Equal(0, Count(pruned, ExtractOptions.All));
        Assert.Equal(2, Count(root, ExtractOptions.All));
        Assert.Same(root.Statements[1], pruned.Statements[1]);
        Assert.Equal("f a k", Atoms(pruned));
    }

    /// <summary>
    /// The below comment of f(a) lies inside the block, so Inside finds it and Below, for the root,
    /// finds nothing.
    /// </summary>
    [Theory]
    [InlineData(ExtractOptions.Above, 1)]
    [InlineData(ExtractOptions.Inside, 1)]
    [InlineData(ExtractOptions.Below, 0)]
    [InlineData(ExtractOptions.None, 0)]
    public void ExtractComments_takes_only_the_asked_parts(ExtractOptions options, int expected)
        => Assert.Equal(expected, Count(Commented(), options));

    [Fact]
    public void PruneComments_keeps_the_comments_the_condition_rejects()
    {
        // The condition picks the comments to remove; only the below comment matches, so the above
        // one survives and nothing is left inside.
        var pruned = CommentsManager.PruneComments(Commented(), (parent, atom, comment, pos) => pos == CommentPos.Below);
        Assert.Equal(1, Count(pruned, ExtractOptions.Above));
        Assert.Equal(0, Count(pruned, ExtractOptions.Inside));
    }

    private static LineComment Line(string text) => LineComment.Emit(text, MiniLanguage.Instance);

    [Fact]
    public void SetComments_puts_above_and_below_comments_on_a_node_of_one_atom()
    {
        var node = CommentsManager.SetComments(new Call(Id("k")), default, [Line("above")], [Line("below")], null);
        Assert.Equal((1, 1), (Count(node, ExtractOptions.Above), Count(node, ExtractOptions.Below)));
    }

    [Fact]
    public void BindComments_keeps_the_comments_of_the_side_it_does_not_bind()
    {
        var atom = MiniEmit.Ident("x", new Comments().Add("x", below: Sequence.Create<IComment>(Line("below"))));
        // The new comment is bound above the atom, and the existing below comment stays.
        var bound = CommentsManager.BindComments(atom, [Line("new")], Traversal.PreOrderLeftRight, false, default);
        Assert.Equal((1, 1), (bound[CommentPos.Above].Count, bound[CommentPos.Below]?.Count ?? 0));
    }

    /// <summary>
    /// The line break found by the language's EolFinder is removed, and "b" is kept.
    /// </summary>
    [Fact]
    public void Comment_text_loses_its_line_breaks_but_not_the_text_after_them()
        => Assert.Equal("ab", LineComment.GetText("a\nb", MiniLanguage.Instance.EolFinder));
}
