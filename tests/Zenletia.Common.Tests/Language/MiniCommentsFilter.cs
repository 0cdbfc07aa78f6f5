using Miberia.Common.Collections;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Parser;
using Zenletia.Parsers.Coco;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Takes the comment tokens out of the stream and hangs them on the tokens around them; it also
/// yields an end-of-line token after each line.
/// </summary>
public sealed class MiniCommentsFilter(BaseParser parser) : CommentsFilter(parser, requiresEolToken: true)
{
    private readonly ArrayList<IComment> comments = new();

    protected internal override void Init()
    {
        base.Init();
        comments.Clear();
    }

    protected override bool FilterTokens(ref Token tk, Scanner scanner)
    {
        while (tk.kind is MiniScanner.LineCmt or MiniScanner.BlockCmt)
        {
            comments.Add(tk.kind == MiniScanner.LineCmt
                ? CreateLineComment(tk.val, ref CreateLocationInfo(tk, out _), 0)
                : CreateBlockComment([(tk.val, CreateLocationInfo(tk))], 0));
            if (!scanner.Next(out tk))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Comments on the lines after a token go to the next token.
    /// </summary>
    protected override bool SetTokenComments(Token tk, bool isLast) => SetComments(tk, comments, 0, isLast, _ => false);

    public override Sequence<IComment>[] GetAllComments() => comments.Count == 0 ? null : [Sequence.Create(comments.ToArray())];

    protected internal override void ResetComments(int pos) => ClearComments(pos, comments, GetLocatorToken());

    protected override void AppendComment(TokenTextStore store, IComment comment) => store.Append(comment.ToString());
}
