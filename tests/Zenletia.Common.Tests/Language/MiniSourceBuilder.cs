using System.Text;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Builds a <see cref="MiniSource"/>, new or from one whose root it changes.
/// </summary>
public sealed class MiniSourceBuilder : AstSourceBuilder
{
    public MiniSourceBuilder(Compound root) : base("mini", Encoding.UTF8) => Root = root;

    internal MiniSourceBuilder(MiniSource origin) : base(origin) { }

    protected override AstSource CreateSource() => new MiniSource(this);
}
