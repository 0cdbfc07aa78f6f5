using Zenletia.Common.AST;
using Zenletia.Common.Store;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// A text of <see cref="MiniLanguage"/>, parsed or built.
/// </summary>
public sealed class MiniSource : AstSource
{
    internal MiniSource(in AstSourceMetadata md) : base(in md) { }

    internal MiniSource(AstSourceBuilder builder) : base(builder) { }

    public override LanguageServices Services => MiniLanguage.Instance;

    public override string Language => "Mini";

    protected override RepositoryItemBuilder CreateBuilder() => new MiniSourceBuilder(this);
}
