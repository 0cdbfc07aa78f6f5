using System.IO;
using System.Text;
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Parsers.Coco.Buffers;

namespace Zenletia.Common.Tests;

public class ParserTests
{
    private const string Text = "// greeting\nprint a b\nrun x /* now */\n";

    public static IEnumerable<object[]> Buffers()
    {
        yield return ["string", new Func<string, MiniParser, MiniSource>((t, p) => p.Parse("t.mini", new StringBuffer(t)))];
        yield return ["utf8 with bom", new Func<string, MiniParser, MiniSource>((t, p) => p.Parse("t.mini", new MemoryStream([.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(t)])))];
        yield return ["utf8 without bom", new Func<string, MiniParser, MiniSource>((t, p) => p.Parse("t.mini", new MemoryStream(Encoding.UTF8.GetBytes(t))))];
    }

    // Job 14: the tree, each atom's place through the locator token, and the comments on atoms.
    [Theory]
    [MemberData(nameof(Buffers))]
    public void ParsesStatementsWithLocationsAndComments(string _, Func<string, MiniParser, MiniSource> parse)
    {
        var parser = new MiniParser();
        var source = parse(Text, parser);

        var calls = source.Root.Children().Cast<Call>().ToArray();
        Assert.Equal(["print a b", "run x"], calls.Select(c => string.Join(" ", [c.Name.Text, .. c.Args.Cast<Ident>().Select(a => a.Text)])));
        Assert.Empty(source.Errors);
        var locator = parser.GetLocatorToken();
        Assert.Equal([(2, 1), (2, 7), (2, 9), (3, 1), (3, 5)], source.Root.DescendentAtoms().Select(a => a.GetLocation(locator, out Location loc) ? (loc.Line, loc.Column) : default));
        Assert.Equal(" greeting", ((LineComment)calls[0].Name[CommentPos.Above].First).Text);
        Assert.Equal(" now ", ((BlockComment)((Atom)calls[1].Args.Last)[CommentPos.Right].First)[0].Text);
    }

    // Job 14: a bad line gives errors with their places, and the next lines are still parsed.
    [Fact]
    public void SyntaxErrorIsReportedAndParsingGoesOn()
    {
        var source = new MiniParser().Parse("t.mini", new StringBuffer("print a 42\n7 x\nrun y\n"));

        // The line with a stray token keeps its call and gets a missing end of line; the stray
        // token and the next bad line become error calls.
        Assert.Equal([(MiniParser.MissingEol, 1, 9), (MiniParser.BadStatement, 1, 9), (MiniParser.BadStatement, 2, 1)],
            source.Errors.Select(e => (e.Code, e.Line, e.Column)));
        var calls = source.Root.Children().Cast<Call>().ToArray();
        Assert.Equal(["print", null, null, "run"], calls.Select(c => c.Name?.Text));
        Assert.Equal(["7", "x"], calls[2].GetErrorText().Select(a => a.Text));
    }

    // A bad line is skipped up to the end of line of the recovery's follow set, but not one inside
    // a nesting pair.
    [Theory]
    [InlineData("( x\ny ) z\nrun w", new[] { "(", "x", "y", ")", "z" })]
    [InlineData("4 (x (\n)\n) \nrun w", new[] { "4", "(", "x", "(", ")", ")" })]
    public void RecoverySkipsToTheEndOfLineOutsideParentheses(string text, string[] errorText)
    {
        var calls = new MiniParser().Parse("t.mini", new StringBuffer(text)).Root.Children().Cast<Call>().ToArray();

        Assert.Equal(errorText, calls[0].GetErrorText().Select(a => a.Text));
        Assert.Equal("run", calls[1].Name.Text);
    }
}
