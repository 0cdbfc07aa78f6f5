using Zenletia.Common.AST;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Makes the atoms of <see cref="MiniLanguage"/>.
/// </summary>
public sealed class MiniEmit : Emit
{
    public static Ident Ident(string text, Comments comments = default)
        => new Ident(text, ref CreateEmitMetadata(MiniLanguage.Instance, comments, out EmitMetadata _));
}
