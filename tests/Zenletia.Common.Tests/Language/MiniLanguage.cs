using System.Collections.Immutable;
using Miberia.Common.Text;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.PrettyPrinter;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// A small language for the tests: blocks of statements, calls with a name and arguments, and
/// identifier atoms.
/// </summary>
public sealed class MiniLanguage : LanguageServices
{
    public const int BlockType = 1;
    public const int CallType = 2;

    public static readonly MiniLanguage Instance = Create();

    private MiniLanguage(ref LanguageSetup setup) : base(ref setup) { }

    private static MiniLanguage Create()
    {
        // Atom kinds are dispatched by their node index among the registered non-compound count.
        RegisterNonCompoundCount(16);
        // CompoundSets and CompoundNames are indexed by type id: entry 0 is empty, entry 1 is
        // Block and entry 2 is Call. LastNodeType equal to CallType therefore covers every entry.
        var setup = new LanguageSetup
        {
            LastNodeType = CallType,
            CompoundSets = new[] { new int[0], new[] { BlockType }, new[] { CallType } },
            CompoundNames = new[] { "", "Block", "Call" },
            CompoundMap = new() { ["Block"] = BlockType, ["Call"] = CallType },
            Prefix = "mini",
        };
        return new MiniLanguage(ref setup);
    }

    protected override string InitName => "Mini";

    protected override void OnLanguageSetUpdated() { }

    protected override ImmutableArray<string> InitLineCommentMarks() => ImmutableArray.Create("//");

    protected override ImmutableArray<(string open, string close)> InitBlockCommentMarks() => ImmutableArray.Create(("/*", "*/"));

    protected override (string open, string middle, string close) InitCommentedAstMarks() => ("/*", null, "*/");

    protected override EolFinder CreateEolFinder() => new EolFinder(true, false, '\r', '\n');

    /// <summary>
    /// Each read of this property creates a new MiniPrinter.
    /// </summary>
    public override IPrettyPrinter PrettyPrinter => new MiniPrinter();

    public override SingleLanguageTemplate GetPrettyPrinterTemplate() => MiniPrinter.ReadTemplate(MiniPrinter.Template);

    protected override TemplateReader GetTemplateReader() => new MiniPrinter.Reader();
}
