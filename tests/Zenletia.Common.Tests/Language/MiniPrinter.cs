/*
 * Pretty prints the test language from the Template text below, read into a template keyed by the
 * Block and Call type ids. Its delegate provider returns null for every key.
 */
using System.IO;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.PrettyPrinter;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Pretty printer of <see cref="MiniLanguage"/>: one call a line, its arguments after a space.
/// </summary>
public sealed class MiniPrinter() : PrettyPrinter(NoDelegates.Instance, MiniLanguage.Instance.GetPrettyPrinterTemplate())
{
    /// <summary>
    /// The constructor reads this text through MiniLanguage.GetPrettyPrinterTemplate, and
    /// MiniLanguage uses the same text for its own template, so a change here affects both.
    /// </summary>
    public const string Template = """
        // One statement a line; arguments follow the name, each after a space.
        Block = [ [Statements [Statement ^] []] ];
        Call = [ [Name] [Args [# Arg] []] ];
        """;

    public override string Language => "Mini";

    protected override void SetupContext(PrettyPrinterContext ctx) { }

    /// <summary>
    /// Uses the same names and type ids as MiniLanguage's compound map, so the template entries
    /// line up with the node types.
    /// </summary>
    internal static SingleLanguageTemplate ReadTemplate(string text)
        => new Reader().Read(new StringReader(text), typeof(MiniPrinter).Assembly.Location,
            new() { ["Block"] = MiniLanguage.BlockType, ["Call"] = MiniLanguage.CallType }, MiniLanguage.CallType + 1);

    internal sealed class Reader : TemplateReader
    {
        protected override Dictionary<string, int[]> Setup() => new();
    }

    private sealed class NoDelegates : IDelegateProvider<AstKey, PrettyPrinterDelegate>
    {
        public static readonly NoDelegates Instance = new();

        public PrettyPrinterDelegate GetDelegate(AstKey key) => null;
    }
}
