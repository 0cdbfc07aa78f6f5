using System.Text;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Holds a tree of <see cref="MiniLanguage"/> for the rule-pack runners, which read and set its root.
/// </summary>
public sealed class MiniSourceBuilder : AstSourceBuilder
{
    public MiniSourceBuilder(Compound root) : base("mini", Encoding.UTF8) => Root = root;

    // The runners only read and set the root; the tests never build a source from it.
    protected override AstSource CreateSource() => throw new NotSupportedException();
}
