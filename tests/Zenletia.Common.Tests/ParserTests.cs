using System.IO;
using System.Text;
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Common.Tools.Parser;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Parsers.Coco;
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

    // The tree, each atom's place through the locator token, and the comments on atoms.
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

    // A bad line gives errors with their places, and the next lines are still parsed.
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

    // A nested parser reads the part of the text after '<' on the shared buffer and locator; the
    // host goes on after it.
    [Fact]
    public void NestedParserReadsPartOfTheText()
    {
        var parser = new MiniParser();
        var source = parser.Parse("t.mini", new StringBuffer("print a < inner b // note\nrun x"));

        var calls = source.Root.Children().Cast<Call>().ToArray();
        var inner = Assert.IsType<Call>(calls[0].Args[1]);
        Assert.Equal("inner", inner.Name.Text);
        Assert.Equal("run", calls[1].Name.Text);
        Assert.Empty(source.Errors);
        var locator = parser.GetLocatorToken();
        Assert.Equal([(1, 1), (1, 7), (1, 11), (1, 17), (2, 1), (2, 5)], source.Root.DescendentAtoms().Select(a => a.GetLocation(locator, out Location loc) ? (loc.Line, loc.Column) : default));
        Assert.Equal(" note", ((LineComment)((Atom)inner.Args[0])[CommentPos.Right].First).Text);
    }

    // The parser's writable location store enumerates every stored location, the last one too.
    [Fact]
    public void WritableLocationStoreEnumeratesEveryEntry()
    {
        var store = new LocationStore.Writable(5);
        for (uint serial = 5; serial <= 7; serial++)
        {
            bool exists = false;
            store.GetRef(serial, ref exists).line = (int)serial;
        }
        var lines = new List<int>();
        foreach (ref var loc in store)
            lines.Add(loc.line);
        Assert.Equal([5, 6, 7], lines);
    }

    // A selector picks the parse method by the first token kind, then by the kinds after it; an
    // optional leading kind keys the case under the next kind too.
    [Theory]
    [InlineData(new[] { 1 }, "one")]
    [InlineData(new[] { 2, 3 }, "pair")]
    [InlineData(new[] { 2, 9 }, "default")]
    [InlineData(new[] { 4, 5 }, "skip")]
    [InlineData(new[] { 5 }, "skip")]
    [InlineData(new[] { 7 }, "default")]
    public void SelectorPicksTheMethodByTokenKinds(int[] kinds, string method)
        => Assert.Equal(method, Rules.Selector.Parse(new Rules(), kinds.Select(k => new Token { kind = k }).ToArray().ToFragment()));

    [Fact]
    public void StartSetWithADefaultSetAddedMatchesEveryToken()
    {
        var builder = new StartSet.Builder { 1 };
        builder.Add(default(StartSet));
        Assert.True(((StartSet)builder).IsEmpty);
    }

    private sealed class Rules
    {
        public static readonly ParseSelector<Rules, string> Selector = new ParseSelectorFactory<Rules, string>("Default")
        {
            { "One", 1 },
            { "Pair", 2, 3 },
            { "Skip", SelectorCode.Opt | 4, 5 },
        };

        private string One(in Fragment<Token> s) => "one";

        private string Pair(in Fragment<Token> s) => "pair";

        private string Skip(in Fragment<Token> s) => "skip";

        private string Default(in Fragment<Token> s) => "default";
    }
}
