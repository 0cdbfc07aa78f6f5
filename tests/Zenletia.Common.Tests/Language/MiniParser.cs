/*
 * Parses the test language into a Block of Calls. ParseSource scans all tokens through the
 * comments filter and reads calls one after another with StatementRecovery. It then wraps the
 * resulting block in a MiniSource. ParseCall reads a name and then identifier arguments. A '<'
 * token starts a nested parser whose call becomes an argument. Every call expects an end-of-line
 * token, and ErrorCalls turns raw error text into calls.
 */
using System.Collections.Immutable;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Parser;
using Zenletia.Matchine.Runtime;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Parsers.Coco;
using Buffer = Zenletia.Parsers.Coco.Buffer;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Parser of <see cref="MiniLanguage"/>, one call a line: <c>name arg*</c>. A line that does not
/// start with a name becomes an error call, and parsing goes on at the next line.
/// </summary>
public sealed class MiniParser : BaseParser<MiniSource>
{
    public const int MissingEol = 1, BadStatement = 2;

    private static readonly ExpectedTokenSetup Eol = new(MissingEol, "end of line", CommentsFilter._EOL, "", []);

    /// <summary>
    /// A bad line ends at an end of line outside parentheses.
    /// </summary>
    internal static readonly RecoverySetup StatementRecovery = new(BadStatement, "statement",
        new StartSet.Builder { MiniScanner.Other, MiniScanner.LParen }, new FollowSet.Builder { { CommentsFilter._EOL, FollowKind.UnNested } },
        new NestingPairs.Builder { { MiniScanner.LParen, MiniScanner.RParen } }, consumeFollow: true);

    public MiniParser() : base(MiniScanner.Ident) { }

    protected override Scanner CreateScanner(Buffer buffer) => new MiniScanner(buffer);

    protected override CommentsFilter CreateCommentsFilter(Scanner scanner) => new MiniCommentsFilter(this);

    protected override bool IsIdent(Token tk) => false;

    protected override MiniSource ParseSource()
    {
        TopCursor<Token> top = default;
        MatcherOps.AllocFromStructEnum(CommentsFilter.ScanAll(), ref top);
        Seq<Call, MiniParser, Call>(this, top.CreateFragment(), (p, s) => p.ParseCall(s), StatementRecovery, ErrorCalls.Instance, out var calls);
        // When no call was read, calls is null and the root is an empty block.
        var root = new Block(Sequence.Create(calls?.ToArray<IAst>() ?? []));
        return new MiniSource(in CreateSourceMetadata(root, out _));
    }

    private Call ParseCall(Fragment<Token> s)
    {
        var c = s.GetCursor();
        // An empty fragment yields no call.
        if (!c.MoveNext())
            return null;
        if (!c.Current.MλMatch(MiniScanner.Ident, this, 0))
        {
            // A first token that is not an identifier is reported as a failed match, and the line
            // gives no call from here.
            MλFailed(c.Current);
            return null;
        }
        MλMatched(c.Current);
        var name = CreateIdent(c.Current);
        var args = new List<IAst>();
        while (c.MoveNext())
        {
            if (c.Current.kind != MiniScanner.Ident)
            {
                // Steps back so that StartsNested sees the non-identifier token as the first token
                // of its fragment.
                c.Reset(c.RootIndex - 1);
                // The rest of a line after '<' is a call of its own, read by a nested parser.
                if (Nest<MiniParser, MiniParser, int, Call>(ref c, this, 0, StartsNested, (p, in f, _) => p.ParseNested(f)) is not { } nested)
                    break;
                args.Add(nested);
                continue;
            }
            MλMatched(c.Current);
            args.Add(CreateIdent(c.Current));
        }
        // A call that is not followed by an end of line is reported with the MissingEol code.
        EXPECT(ref c, Eol);
        c.SyncParent();
        return new Call(name, Sequence.Create(args));
    }

    private static bool StartsNested(in Fragment<Token> s, MiniParser host, out MiniParser nested)
    {
        // Only a token whose text is exactly "<" starts a nested parser, and each one gets a new
        // MiniParser.
        nested = s[0].val == "<" ? new MiniParser() : null;
        return nested is not null;
    }

    private Call ParseNested(Fragment<Token> s)
    {
        var c = s.GetCursor();
        // Skips the '<' token so that ParseCall starts at the name; in "f a < g b", the call "g b"
        // becomes the last argument of f.
        c.MoveNext();
        var call = ParseCall(c.CreateFragment());
        c.Sync();
        c.SyncParent();
        return call;
    }

    private Ident CreateIdent(Token tk) => new(tk.val, ref CreateAtomMetadata(tk, out _));

    private sealed class ErrorCalls : Factory<Call>
    {
        public static readonly ErrorCalls Instance = new();

        protected internal override Call CreateErrorNode(ref LocationInfo location) => throw new NotSupportedException();

        /// <summary>
        /// Builds the error call from the text of the part that could not be parsed.
        /// </summary>
        protected internal override Call CreateErrorNode(Sequence<PlainAtom> text) => new(text);
    }
}
