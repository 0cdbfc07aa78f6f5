/*
 * Splits text for the test language into tokens: kind 0 at end of input, then names, line
 * comments, block comments, single parentheses, and runs of any other characters. The constructor
 * primes the first char, so each NextToken call finds the current char in ch, skips white space,
 * stamps the token's start place and then reads on. NextCh keeps pos, line and col in step with
 * each char read, and the On...Core hooks run at the points a generated scanner would call them.
 */
using System.Text;
using Zenletia.Common.Tools.Parser;
using Zenletia.Parsers.Coco;
using Buffer = Zenletia.Parsers.Coco.Buffer;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Scanner of <see cref="MiniLanguage"/>, written in the shape a generator gives: identifiers,
/// line and block comments, and runs of any other characters.
/// </summary>
public sealed class MiniScanner : Scanner
{
    /// <summary>
    /// Kind 0 is not listed here: NextToken gives it at end of input.
    /// </summary>
    public const int Ident = 1, Other = 2, LineCmt = 3, BlockCmt = 4, LParen = 5, RParen = 6;
    private const int EOL = '\n';

    public MiniScanner(Buffer buffer) : base(buffer)
    {
        // pos starts before the input and col at 0, so the first NextCh puts the first char at
        // column 1.
        pos = -1;
        line = 1;
        col = 0;
        OnInitCore();
        NextCh();
    }

    protected override void InitLiterals() { }

    protected override void NextCh()
    {
        // The position is taken before the read, so pos is always the offset of the char now in
        // ch.
        pos = buffer.Pos;
        ch = buffer.Read();
        col++;
        // A lone '\r' ends a line; in "\r\n" only the '\n' does, so the pair counts as one line.
        if (ch == '\r' && buffer.Peek() != '\n')
            ch = EOL;
        if (ch == EOL)
        {
            line++;
            col = 0;
            OnNewLineCore();
        }
        else
            OnCharReadCore();
    }

    private bool IsSpace => ch is ' ' or '\t' or '\r' or EOL;

    private bool IsLetter => ch != Buffer.EOF && char.IsLetter((char)ch);

    protected override Token NextToken()
    {
        while (IsSpace)
            NextCh();
        // The token's place is that of its first char, taken after white space is skipped.
        t = NewToken();
        t.pos = pos;
        t.col = col;
        t.line = line;
        OnNewTokenCore();
        var text = new StringBuilder();
        if (ch == Buffer.EOF)
            t.kind = 0;
        else if (IsLetter)
        {
            // The text of a name is taken back from the buffer, by its positions.
            t.kind = Ident;
            // Digits may follow the first letter, so "s12" is one name, while "42" falls to the
            // Other case.
            while (IsLetter || ch != Buffer.EOF && char.IsDigit((char)ch))
                NextCh();
            // pos is now past the name, so the slice from t.pos to pos is the whole name.
            buffer.GetSlice(t.pos, pos, text);
        }
        else if (ch == '/' && buffer.Peek() == '/')
        {
            t.kind = LineCmt;
            // This call and the loop's first call step over both slashes, so the text leaves out
            // "//".
            NextCh();
            for (NextCh(); ch is not (Buffer.EOF or EOL or '\r'); NextCh())
                text.Append((char)ch);
        }
        else if (ch == '/' && buffer.Peek() == '*')
        {
            t.kind = BlockCmt;
            NextCh();
            for (NextCh(); ch != Buffer.EOF && !(ch == '*' && buffer.Peek() == '/'); NextCh())
                text.Append((char)ch);
            NextCh();
            NextCh();
            OnAddChCore();
        }
        else if (ch is '(' or ')')
        {
            t.kind = ch == '(' ? LParen : RParen;
            text.Append((char)ch);
            NextCh();
        }
        else
        {
            // The run stops before a slash, parenthesis, space or letter, so "42\n" gives "42".
            t.kind = Other;
            do
            {
                text.Append((char)ch);
                NextCh();
            } while (ch is not (Buffer.EOF or '/' or '(' or ')') && !IsSpace && !IsLetter);
        }
        t.val = text.ToString();
        OnNextTokenCore();
        return t;
    }
}
