using System.Text;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Parser;

namespace Zenletia.Parsers.Coco;

/// <summary>
/// A scanned token. The scanner fills kind, pos, pos2, line, col and val; the base scanner adds
/// the serial and the spacing before it.
/// </summary>
public class Token
{
    public int kind;    // token kind
    public int pos;     // token position in bytes in the source text (starting at 0)
    public int pos2;    // position just after the token
    public int line;    // token line (starting at 1)
    public int col;     // token column (starting at 1)
    public string val;  // token value
    public uint serial1;
    public ushort vspacing;
    public HSpacing hspacing;
    internal IAtomContent content;

    public ushort VSpacing => vspacing;

    internal new Token MemberwiseClone() => (Token)base.MemberwiseClone();

    /// <summary>
    /// Tests the kind first; a kind that does not match as is is left to the parser, which knows
    /// its identifiers. The optional flag is not part of the kind.
    /// </summary>
    public bool MλMatch<TMarker>(int kind, BaseParser parser, TMarker marker)
    {
        kind &= ~BaseParser.OptionalFlag;
        return this.kind == kind || parser.Match(this, kind);
    }

    /// <summary>
    /// The combined token starts where the first one starts, ends where the last one ends and
    /// keeps the first one's serial, spacing and comments.
    /// </summary>
    public static Token Combine(Token tk1, Token tk2, int newKind) => Combine(newKind, tk1, tk2);

    public static Token Combine(Token tk1, Token tk2, Token tk3, int newKind) => Combine(newKind, tk1, tk2, tk3);

    public static Token Combine(int newKind, params Token[] tks)
    {
        var result = tks[0].MemberwiseClone();
        var sb = new StringBuilder(result.val);
        for (int i = 1; i < tks.Length; i++)
            sb.Append(tks[i].val);
        result.val = sb.ToString();
        result.pos2 = tks[^1].pos2;
        result.kind = newKind;
        return result;
    }

    public override string ToString() => val;
}
