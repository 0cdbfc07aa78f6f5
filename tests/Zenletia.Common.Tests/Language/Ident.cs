/*
 * Holds an identifier atom whose structural equality compares only the type and the text, so any
 * other data it carries plays no part in matching.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// An identifier atom; made through <see cref="MiniEmit"/>.
/// </summary>
public sealed class Ident : Atom
{
    private static readonly int nodeIndex = GetNodeIndex();

    internal Ident(string text, ref EmitMetadata md) : base(text, ref md) { }

    internal Ident(string text, ref AtomMetadata md) : base(text, ref md) { }

    protected override int AstType => 1;

    protected override int NodeIndex => nodeIndex;

    public override bool SEquals(IAst other) => other is Ident that && that.Text == Text;
}
