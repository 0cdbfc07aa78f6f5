using Zenletia.Common.AST;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// A parsed text of <see cref="MiniLanguage"/>.
/// </summary>
public sealed class MiniSource : AstSource
{
    internal MiniSource(in AstSourceMetadata md) : base(in md) { }

    public override LanguageServices Services => MiniLanguage.Instance;

    public override string Language => "Mini";
}
