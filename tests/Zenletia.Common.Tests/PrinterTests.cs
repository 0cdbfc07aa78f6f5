using System.IO;
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Common.Tools.PrettyPrinter;
using Zenletia.Parsers.Coco.Buffers;

namespace Zenletia.Common.Tests;

public class PrinterTests
{
    private static readonly PrettyPrinterOptions Options = PrettyPrinterOptions.Spaced(4, 4, "\n");

    private static string Print(Action<MiniPrinter, TextWriter> print)
    {
        var output = new StringWriter();
        print((MiniPrinter)MiniLanguage.Instance.PrettyPrinter, output);
        return output.ToString();
    }

    // A parsed text prints back as it was, spacing and comments included (the printer
    // ends the last line without a line break).
    [Theory]
    [InlineData("print a b\nrun x")]
    [InlineData("// greeting\nprint   a\tb // tail\n\n  run x /* now */")]
    [InlineData("\tgo  far\n\n\n  back // home\nrest")]
    public void ParsedTextPrintsBackUnchanged(string text)
    {
        var source = new MiniParser().Parse("t.mini", new StringBuffer(text));

        Assert.Equal(text, Print((p, w) => p.Print(source, w, Options)));
    }

    // A tree made with builders prints with the template's layout.
    [Fact]
    public void BuiltTreePrintsWithTemplateLayout()
    {
        var call = new CallBuilder { Name = MiniEmit.Ident("go") }.Arg(MiniEmit.Ident("a")).Arg(MiniEmit.Ident("b")).Build();
        var block = new Block(call, new Call(MiniEmit.Ident("stop")));

        Assert.Equal("go a b\nstop", Print((p, w) => p.Print(block, w, Options)));
    }

    // Indent ops of a template set the margin of the lines inside a node, and the margin comes
    // back when the node ends.
    [Theory]
    [InlineData("Call = [ [Name] > [Args [^ Arg] []] < ];", 4, "go\n    alpha\n    beta\nstop")]
    [InlineData("Call = [ [Name] + [Args [^ Arg] []] - ];", 2, "go\n  alpha\n  beta\nstop")]
    public void IndentOpsSetTheMargin(string callTemplate, byte indent, string expected)
    {
        var printer = new TemplatePrinter("Block = [ [Statements [Statement ^] []] ];\n" + callTemplate);

        Assert.Equal(expected, Print((_, w) => printer.Print(Sample("alpha", "beta"), w, PrettyPrinterOptions.Spaced(indent, 4, "\n"))));
    }

    // Text past the maximum line length goes on to a new line, words kept in order.
    [Fact]
    public void LongLinesAreBroken()
    {
        var text = Print((p, w) => p.Print(Sample("alpha", "beta", "gamma", "delta"), w, PrettyPrinterOptions.Spaced(4, 4, "\n", maxLineLength: 12)));

        Assert.All(text.Split('\n'), line => Assert.InRange(line.Length, 1, 12));
        Assert.Equal("go alpha beta gamma delta stop", string.Join(" ", text.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries)));
    }

    // A comment is never broken, so a long line that can break only before its middle breaks
    // there.
    [Fact]
    public void LongLinesAreBrokenBeforeTheMiddle()
    {
        var source = new MiniParser().Parse("t.mini", new StringBuffer("go alpha beta /* a long remark here */"));
        var lines = Print((p, w) => p.Print(source.Root, w, PrettyPrinterOptions.Spaced(4, 4, "\n", maxLineLength: 16))).Split('\n');

        Assert.Equal(("go alpha", 2), (lines[0], lines.Length));
    }

    private static Block Sample(params string[] args)
        => new(new Call(MiniEmit.Ident("go"), args.Select(a => (IAst)MiniEmit.Ident(a)).ToArray()), new Call(MiniEmit.Ident("stop")));

    private sealed class TemplatePrinter(string template) : PrettyPrinter(null, MiniPrinter.ReadTemplate(template))
    {
        public override string Language => "Mini";

        protected override void SetupContext(PrettyPrinterContext ctx) { }
    }

    [Fact]
    public void ChangedTreeKeepsSourceLayoutAndAddsTemplateLayout()
    {
        var source = new MiniParser().Parse("t.mini", new StringBuffer("print   a\n  run x"));
        var calls = source.Root.Children().Cast<Call>().ToArray();
        var changed = new Block(new CallBuilder(calls[0]).Arg(MiniEmit.Ident("c")).Build(), calls[1]);

        Assert.Equal("print   a c\n  run x", Print((p, w) => p.Print(changed, w, Options, null, source.GetLocatorToken())));
    }
}
