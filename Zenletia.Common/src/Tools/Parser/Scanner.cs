using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading;
using Zenletia.Common.AST;
using Zenletia.Parsers.Coco;
using Buffer = Zenletia.Parsers.Coco.Buffer;

namespace Zenletia.Common.Tools.Parser;

/// <summary>
/// Base class for scanners.
/// </summary>
public abstract class Scanner : IBufferOwner
{
    /// <summary>
    /// Buffer shared with a nested scanner; setting it through IBufferOwner also updates the host
    /// scanner.
    /// </summary>
    protected Buffer buffer; // input buffer

    protected int ch;     // current input character
    protected int line;        // current line number
    protected int col;      // current column number
    protected int pos;      // byte position of current character

    protected int oldEols;
    protected Token t;        // current token
    protected Token tokens;   // list of tokens already peeked (first token is a dummy)

    // Lexical state for auto-skip comments and custom stacking
    private int scanState;
    private Stack<int> states;

    protected int previousLine;
    private uint serial = 0;

    private AstLocator.Writable locator;
    private Scanner hostScanner;

    /// <summary>
    /// Scan-state flags sit above the state number; Start is AutoSkip and Normal together.
    /// </summary>
    protected const int AutoSkip = 0x40000000;
    protected const int Normal = 0x20000000;
    protected const int Start = 0x60000000;
    protected const int NextFlag = 0x10000000;

    protected abstract void NextCh();
    protected abstract Token NextToken();
    protected abstract void InitLiterals();

    protected readonly HSpacingFactory spacingFactory = new HSpacingFactory();

    protected Scanner(Buffer buffer) => this.buffer = buffer;

    public Buffer Buffer
    {
        get => buffer;
        // Reinitialises position to before the first character, then NextCh reads it, so the order
        // of these steps matters.
        internal set
        {
            buffer = value;
            buffer.Owner = this;
            // A newly assigned buffer belongs to a top-level scan, so any previous host link is
            // dropped.
            hostScanner = null;

            this.pos = -1;
            this.line = 1;
            this.col = 0;
            this.spacingFactory.Set(HSpacingFactory.Empty);
            this.OnInitCore();
            this.oldEols = 0;
            NextCh();
            ResetCustomState();
        }
    }

    protected virtual void ResetCustomState()
    {
        // override to reset custom state
    }

    internal void Init(uint serial, AstLocator.Writable locator)
    {
        this.serial = serial;
        this.previousLine = 0;
        // A new locator is created from the serial when none is supplied, so tokens are always
        // recorded somewhere.
        this.locator = locator ?? new AstLocator.Writable(serial);
        scanState = Start;
        states?.Clear();
        buffer.Owner = this;
    }

    /// <summary>
    /// A nested scanner continues from the token's position: serial, line and column are taken over
    /// so locations stay continuous with the host.
    /// </summary>
    internal void InitNested(Scanner hostScanner, Token tk, AstLocator.Writable locator)
    {
        this.serial = tk.serial1;
        this.line = tk.line;
        // Column is one less than the token's, since reading the next character advances it.
        this.col = tk.col - 1;
        this.previousLine = line - tk.VSpacing;
        this.spacingFactory.Set(tk.hspacing);
        this.locator = locator;
        scanState = Start;
        states?.Clear();
        this.hostScanner = hostScanner;
        // The start token is read again from its first character.
        buffer.Reset(tk.pos);
        NextCh();
    }

    /// <summary>
    /// Hands ownership of the shared buffer back to the host once nested scanning ends.
    /// </summary>
    internal void DoneNested() => buffer.Owner = hostScanner;

    Buffer IBufferOwner.Buffer { set { buffer = value; if (hostScanner != null) hostScanner.buffer = value; } }

    internal AstLocator.Writable GetLocator() => locator;

    public AstLocatorToken GetLocatorToken() => new AstLocatorToken(locator);

    internal LocationStoreItem CreateLocationStoreItem()
        => LocationStoreItem.Create(in locator.GetData());


    [MethodImpl(MethodImplOptions.AggressiveInlining)] protected static Token NewToken() => new Token();

    protected void Locate(int pLine, int pCol, ushort vspacing, HSpacing hspacing)
    {
        this.line = pLine;
        this.col = pCol - 1;
        this.previousLine = pLine - vspacing;
        this.spacingFactory.Set(hspacing);
        this.oldEols = 0;
        NextCh();
    }

    protected int ScanState { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => scanState; }

    protected void PushState(int newState)
    {
        (states ??= new Stack<int>()).Push(scanState);
        scanState = newState;
    }

    /// <summary>
    /// Throws if no state was pushed, because the stack is created only by PushState.
    /// </summary>
    protected int PopState() => scanState = states.Pop();


    protected bool IsAutoSkip { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (scanState & AutoSkip) != 0; }

    public bool Next(out Token tk)
    {
        try
        {
            tk = NextToken();
            // Kind 0 marks end of input; such a token gets no serial and no saved location, and
            // Next returns false.
            if (tk.kind != 0)
            {
                tk.serial1 = this.serial++;
                this.locator.SaveLocation(tk, previousLine, col);
                return true;
            }
        }
        catch (System.Exception ex) when (Fill(ex)) { throw; }
        return false;
    }

    private bool Fill(System.Exception ex)
    {
        OnNextTokenCore();
        var data = ex.Data;
        data["Line"] = line;
        data["Column"] = col + 1;
        // Records the encoding and byte offset so input errors can be traced to the source file.
        data["Encoding"] = buffer?.Encoding.EncodingName + $"(CodePage={buffer?.Encoding.CodePage})";
        data["Offset"] = buffer?.Pos;
        return false;
    }

    protected void Reset()
    {
        this.pos = -1;
        this.line = 1;
        this.col = 0;
        this.previousLine = 0;
        this.oldEols = 0;
        buffer.Reset();
        NextCh();
    }

    internal void Reset(int pos, int line, int col, ushort vspacing, HSpacing hspacing, uint serial)
    {
        this.line = line;
        this.col = col - 1;
        previousLine = line - vspacing;
        spacingFactory.Set(hspacing);
        buffer.Reset(pos); // set char pointer and line counter
        this.serial = serial;
        NextCh(); // get first char
    }

    public int Column => this.col;
    public int Line => this.line;

    protected void OnInitCore() => InitLiterals();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void OnCharReadCore()
    {
        switch (ch)
        {
            case ' ': spacingFactory.AddSpaces(1); break;
            case '\t': spacingFactory.AddTabs(1); break;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void OnNewLineCore() => spacingFactory.Reset();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void OnNewTokenCore()
    {
        // Vertical spacing is the number of lines since the previous token; for example a token on
        // line 7 after one on line 5 gets 2.
        t.vspacing = (ushort)(line - previousLine);
        previousLine = line;
        t.hspacing = spacingFactory.Create();
        spacingFactory.Reset();
        // Locks the buffer while a token is being read; OnNextTokenCore unlocks it, so the two
        // calls must stay paired.
        buffer.Lock();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void OnNextTokenCore()
    {
        t.pos2 = this.pos;
        buffer.Unlock();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void OnAddChCore() => previousLine = line;

    protected virtual void SetupLiterals(ImmutableDictionary<string, int>.Builder literalKinds) { }

    /// <summary>
    /// Splits the given token at the specified position, returning two new tokens representing the
    /// split parts.
    /// </summary>
    /// <remarks>The original token is not modified. The two resulting tokens are independent of the
    /// original token and of each other, and retain appropriate metadata such as position and line
    /// information.</remarks>
    /// <param name="originalToken">The token to be split. Must not be null and must have a valid value representing a
    /// splittable portion.</param>
    /// <param name="endPos">The zero-based index at which to split the token's value. Must be greater than 0 and less than the
    /// length of the token's value.</param>
    /// <param name="tk1Kind">The kind or category to assign to the first part of the split token.</param>
    /// <param name="tk2Kind">The kind or category to assign to the second part of the split token.</param>
    /// <returns>A tuple containing the two tokens resulting from the split: the first token contains the substring from the
    /// start of the original token up to the specified position, and the second token contains the remainder.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="endPos"/> is less than or equal to 0 or greater than or equal to the length of
    /// the token's value.</exception>
    public (Token tk1, Token tk2) SplitToken(Token originalToken, int endPos, int tk1Kind, int tk2Kind)
    {
        if (endPos <= 0 || endPos >= originalToken.val.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endPos),
                endPos,
                "End position must be greater than 0 and less than the length of the original token value.");
        }

        var tk1 = NewToken();
        // The first part keeps the original serial so its saved location replaces the original's.
        tk1.serial1 = originalToken.serial1;
        tk1.val = originalToken.val.Substring(0, endPos);
        tk1.col = originalToken.col;
        tk1.line = originalToken.line;
        tk1.pos = originalToken.pos;
        tk1.pos2 = originalToken.pos + endPos;
        tk1.kind = tk1Kind;
        locator.SaveLocation(tk1, tk1.line, tk1.col);

        var tk2 = NewToken();
        // The second part takes a fresh serial. For example, splitting ">>" at 1 gives ">" at col
        // c and ">" at col c+1.
        tk2.serial1 = serial++;
        tk2.val = originalToken.val.Substring(endPos);
        tk2.col = originalToken.col + endPos;
        tk2.pos = originalToken.pos + endPos;
        tk2.pos2 = originalToken.pos2;
        tk2.line = originalToken.line;
        tk2.kind = tk2Kind;
        locator.SaveLocation(tk2, tk2.line, tk2.col);

        return (tk1, tk2);
    }

    public Token Combine(Token tk1, Token tk2, int newKind)
    {
        var result = Token.Combine(tk1, tk2, newKind);
        // The locator merges the range from the first to the last serial, so the tokens must be
        // given in source order.
        locator.Combine(tk1.serial1, tk2.serial1);
        return result;
    }

    public Token Combine(Token tk1, Token tk2, Token tk3, int newKind)
    {
        var result = Token.Combine(tk1, tk2, tk3, newKind);
        locator.Combine(tk1.serial1, tk3.serial1);
        return result;
    }

    public Token Combine(int newKind, params Token[] tks)
    {
        var result = Token.Combine(newKind, tks);
        // Throws IndexOutOfRangeException when tks is empty.
        locator.Combine(tks[0].serial1, tks[^1].serial1);
        return result;
    }
}
