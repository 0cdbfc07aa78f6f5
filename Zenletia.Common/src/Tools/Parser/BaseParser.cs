/*
 * Shared machinery for token parsers built on a scanner and a comments filter that subclasses
 * create. Init, or IPartProducer.Initialize which wraps it, must run before Scanner,
 * CommentsFilter, the locator or Produce are used. Reset clears the per-run state but keeps the
 * scanner and comments filter, which the next run rebinds to its new buffer. Nest runs a second
 * parser over the host's buffer and locator and then merges that parser's errors into the host.
 * TryRecover, EXPECT and the error-handling sequence data turn failed matches into error nodes or
 * synthetic tokens and record ParseError values through AddError, whose messages draw on the last
 * matched and last tested tokens. The Seq overloads choose among several cursor-driven workers for
 * separated or plain item lists, bounded or unbounded, with or without recovery, and Produce
 * splits a large input into named parts that it hands to ParsePart.
 */
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using Zenletia.Common.AST;
using Zenletia.Common.Tools;
using Zenletia.Parsers.Coco.Buffers;

using Buffer = Zenletia.Parsers.Coco.Buffer;
using Token = Zenletia.Parsers.Coco.Token;
using Matcher = Zenletia.Matchine.Runtime.Matcher;
using System;
using System.Collections;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Matchine.Runtime;
using Zenletia.Common.Store;

namespace Zenletia.Common.Tools.Parser;

public abstract partial class BaseParser : IPartProducer<LoaderResult>
{
    /// <summary>
    /// Only bit 30 is set, so the value is 1 &lt;&lt; 30 = 1,073,741,824. It stays below the sign
    /// bit, so OR-ing it into a non-negative int keeps the result non-negative.
    /// </summary>
    public const int OptionalFlag = 0b0100_0000_0000_0000_0000_0000_0000_0000;

    /// <summary>
    /// The token kind that the base Match accepts, and only when IsIdent also agrees for the token.
    /// The subclass constructor fixes it.
    /// </summary>
    private readonly int identKind;

    /// <summary>
    /// The first Init0 call creates it, and it is kept across runs: later runs only swap its
    /// Buffer, and Reset does not clear it.
    /// </summary>
    private Scanner? scanner;
    /// <summary>
    /// Built from the scanner on first use and re-initialised in place afterwards. Nest pushes a
    /// nested parser's filter onto the host's filter and pops it again on every exit path.
    /// </summary>
    private CommentsFilter? commentsFilter;
    /// <summary>
    /// Null until Init0 runs, and null again after Reset. Produce and InitNestedParser dereference
    /// it with the null-forgiving operator, so they need an initialised parser.
    /// </summary>
    private string? filename;
    /// <summary>
    /// Captured at init. Produce checks it before each part, and nested parsers copy the host's
    /// value.
    /// </summary>
    private CancellationToken cancellationToken;

    /// <summary>
    /// MλMatched and MλFailed write these two fields. GetErrorMessage, AdvanceSeq and the
    /// recovering sequence data read them to place and describe errors, and Reset clears both.
    /// </summary>
    protected Token? lastMatchedToken;
    protected Token? lastTestedToken;

    /// <summary>
    /// Set through the out parameter of Atom.InitSerial in Init and cleared to zero by Reset.
    /// InitNestedParser never sets it.
    /// </summary>
    private protected uint treeId;
    /// <summary>
    /// A writable map from token and node serials to locations. Init creates a fresh one. A nested
    /// parser shares the host's instance, so locations recorded by either parser land in the same
    /// map.
    /// </summary>
    private AstLocator.Writable? locator;
    /// <summary>
    /// Assigned by CreateSourceMetadata when it builds the finished locator, and dropped by Reset.
    /// </summary>
    private protected LocationStoreItem? locationStore;

    private protected BaseParser(int identKind)
    {
        this.identKind = identKind;
    }

    /// <summary>
    /// Needs Init or InitNestedParser to have set the locator. Nest passes the host's token to
    /// GetFullEnd when it resets comments after a nested result.
    /// </summary>
    public AstLocatorToken GetLocatorToken() => new(locator!);

    /// <summary>
    /// Called once per parser instance, on the first Init0; later runs reuse the scanner it
    /// returned.
    /// </summary>
    protected abstract Scanner CreateScanner(Buffer buffer);

    /// <summary>
    /// Called right after CreateScanner on the first Init0, with the newly created scanner.
    /// </summary>
    protected abstract CommentsFilter CreateCommentsFilter(Scanner scanner);

    /// <summary>
    /// The base Match consults it only for tokens requested under identKind.
    /// </summary>
    protected abstract bool IsIdent(Token tk);

    /// <summary>
    /// Throws until the first Init0 has created the scanner.
    /// </summary>
    protected internal Scanner Scanner
        => scanner ?? throw new InvalidOperationException("Parser has not been initialized.");

    /// <summary>
    /// Follows the same rule as Scanner, because the filter is created together with the scanner.
    /// </summary>
    protected internal CommentsFilter CommentsFilter
        => commentsFilter ?? throw new InvalidOperationException("Parser has not been initialized.");

    protected internal string? Filename
        => filename;

    protected CancellationToken CancellationToken
        => cancellationToken;

    internal uint TreeId => treeId;

    /// <summary>
    /// Holds the part shared by top-level and nested initialisation. It stores the filename and
    /// cancellation token, then either creates the scanner and filter or rebinds the existing
    /// scanner to the new buffer and re-initialises the filter. It leaves treeId, the locator and
    /// the scanner's serial setup to its callers.
    /// </summary>
    private void Init0(string filename, Buffer buffer, CancellationToken cancellationToken)
    {
        this.filename = filename;
        this.cancellationToken = cancellationToken;
        // The filter is only ever created alongside the scanner, so a non-null scanner implies a
        // non-null filter on the else branch.
        if(scanner is null)
            commentsFilter = CreateCommentsFilter(scanner = CreateScanner(buffer));
        else
        {
            scanner.Buffer = buffer;
            commentsFilter!.Init();
        }
    }

    /// <summary>
    /// Top-level initialisation. Init0 must run first, so that the scanner exists before
    /// scanner.Init receives the new serial and locator.
    /// </summary>
    protected void Init(string filename, Buffer buffer, CancellationToken cancellationToken)
    {
        Init0(filename, buffer, cancellationToken);
        // The serial that Atom.InitSerial returns keys the new locator and the scanner; its out
        // parameter fills the treeId field.
        uint treeId = Atom.InitSerial(out this.treeId);
        locator = new AstLocator.Writable(treeId);
        scanner!.Init(treeId, locator);
    }

    /// <summary>
    /// Prepares this parser to continue inside the host's token stream at startTk. It scans the
    /// host's own buffer from that token's position and shares the host's filename, cancellation
    /// token and locator. Its comments filter is layered on top of the host's filter.
    /// </summary>
    private void InitNestedParser(BaseParser hostParser, Token startTk)
    {
        var hostBuffer = hostParser.scanner!.Buffer;
        // Rewinding the shared buffer makes the nested scanner read the text from the start
        // token's position rather than from wherever the host scanner had already read.
        hostBuffer.Reset(startTk.pos);

        Init0(hostParser.filename!, hostBuffer, hostParser.cancellationToken);
        // Sharing the host locator keeps the serials and locations of nested tokens in the host's
        // map. Nest later relies on this when it resolves the full end of the nested result
        // through the host.
        scanner!.InitNested(hostParser.scanner, startTk, locator = hostParser.locator);
        // Host comments from the start token's position on are reset before the nested filter is
        // pushed on top of the host filter. Both Nest and HandleError pop that filter again.
        hostParser.commentsFilter!.ResetComments(startTk.pos);
        hostParser.commentsFilter.PushFilter(commentsFilter);
        // Seeds the nested filter with the comments above and to the left of the start token. A
        // token without content passes null for both.
        commentsFilter!.SetNested(startTk.content?.GetAbove(), startTk.content?.GetLeft());
    }

    /// <summary>
    /// Both GetLocation overloads look the serial up in the current locator and return whether it
    /// was found. They need an initialised locator.
    /// </summary>
    protected bool GetLocation(Token tk, out Location loc)
        => locator!.GetLocation(tk.serial1, out loc, false);

    protected bool GetLocation(Atom node, out Location loc)
        => locator!.GetLocation(node.Serial, out loc, false);

    /// <summary>
    /// The base implementation accepts a token only for the identifier kind and only when IsIdent
    /// agrees. Every other kind returns false unless a subclass overrides this method.
    /// </summary>
    protected internal virtual bool Match(Token tk, int kind)
        => kind == identKind && IsIdent(tk);

    /// <summary>
    /// Clears the per-run state so the instance can be reused, and leaves the scanner, comments
    /// filter and locator field in place. Nest calls this on the nested parser only after copying
    /// that parser's errors into the host, because ClearErrors empties them.
    /// </summary>
    protected virtual void Reset()
    {
        filename = null;
        cancellationToken = default;
        lastMatchedToken = lastTestedToken = null;
        ClearErrors();
        treeId = 0;
        locationStore = null;
    }

    /// <summary>
    /// A start sequence with no tokens: its Length is 0, its last index is -1 and PrependTo adds
    /// nothing. Recovery with it therefore begins at the cursor's current position.
    /// </summary>
    private static readonly AtomicStartSequence EmptySequence = new(null);

    /// <summary>
    /// Tries to hand the tokens after the cursor to a nested parser. If a next token exists and
    /// testStart accepts, the nested parser is initialised at that token and parseFunc runs. A
    /// non-null result commits the cursor, pops the nested filter and resets host comments after
    /// the result's full end. A null result or an exception rolls back through HandleError.
    /// Whenever the nested parser ran, its errors are merged into the host and the nested parser is
    /// reset.
    /// </summary>
    protected static TResult? Nest<THostParser, TNestedParser, TContext, TResult>(
        ref Cursor<Token> cursor,
        THostParser hostParser,
        TContext context,
        TestStartSequenceCallback<THostParser, TNestedParser> testStart,
        ParseCallback<TResult, TNestedParser, TContext> parseFunc)
        where THostParser : BaseParser
        where TNestedParser : BaseParser
        where TResult : Compound
    {
        cursor.Save();
        Fragment<Token> hostSequence = cursor.CreateFragment();
        // The && keeps testStart from running when the cursor is already at the end of input.
        // nestedParser is only meaningful when testStart returns true.
        if(cursor.MoveNext() && testStart(in hostSequence, hostParser, out TNestedParser nestedParser))
        {
            CommentsFilter hostFilter = hostParser.commentsFilter!;
            Token startTk = cursor.Value!;
            // Records that HandleError already ran on the null-result path. If HandleError itself
            // throws, the exception filter below then skips a second HandleError call.
            bool innerException = false;
            try
            {
                nestedParser.InitNestedParser(hostParser, startTk);
                cursor.Release(0);
                // parseFunc receives the host fragment saved before the start token, not a
                // fragment built by the nested parser.
                TResult? result = parseFunc(nestedParser, in hostSequence, context);
                if(result is not null)
                {
                    // Sync, Commit and Release(1) keep the tokens that the nested parser consumed.
                    // The nested filter is popped before host comments are reset.
                    cursor.Sync();
                    cursor.Commit();
                    cursor.Release(1);
                    hostFilter.PopFilter();
                    // GetFullEnd is resolved through the host's locator token. Because the nested
                    // parser shares that locator, the serials of the nested result are found
                    // there.
                    var resultEnd = result.GetEnd();
                    resultEnd.GetFullEnd(hostParser.GetLocatorToken(), out var fullLoc);

                    // Reset comments filter after the end of the result
                    hostFilter.ResetAfter(fullLoc, resultEnd);
                }
                else
                {
                    innerException = true;
                    HandleError<THostParser, TNestedParser, TContext, TResult>(ref cursor, hostFilter, startTk);
                }
                return result;
            }
            catch when (!innerException)
            {
                HandleError<THostParser, TNestedParser, TContext, TResult>(ref cursor, hostFilter, startTk);
                throw;
            }
            finally
            {
                // Runs on success, on failure and on exception alike. Errors are copied before
                // Reset because Reset clears the nested error builder, and DoneNested is then
                // called on the nested scanner.
                hostParser.AddErrors(nestedParser.errors);
                nestedParser.Reset();
                nestedParser.scanner!.DoneNested();
            }
        }

        // Reached when no token follows or testStart rejects. The cursor returns to the saved
        // point and nothing is consumed.
        cursor.Rollback();
        return default;
    }

    /// <summary>
    /// Undoes a nested attempt. It rolls the cursor back, releases it at level 1, pops the nested
    /// comments filter from the host filter, and resets host comments to before the start token.
    /// </summary>
    internal static void HandleError<THostParser, TNestedParser, TContext, TResult>(
        ref Cursor<Token> cursor,
        CommentsFilter hostFilter,
        Token startTk)
        where THostParser : BaseParser
        where TNestedParser : BaseParser
        where TResult : Compound
    {
        cursor.Rollback();
        cursor.Release(1);
        hostFilter.PopFilter();
        hostFilter.ResetBefore(startTk);
    }

    /// <summary>
    /// Computes the indentation string used by CreateSourceMetadata, returning null for a null
    /// unit. Otherwise it walks every location in the locator. Among locations with vertical
    /// spacing and non-empty horizontal spacing, it keeps the smallest spaces count from the first
    /// horizontal entry. Example: spacing counts 8, 4 and 12 give a minColumn of 4, so the result
    /// is four spaces.
    /// </summary>
    private string? GetIndent(ICompound? unit)
    {
        if(unit is not null)
        {
            // Get the minimum column index of all tokens is line 0
            // because this is the one supposed to start at an upper level.
            ushort minColumn = 0;
            ushort col = 0;
            ushort spaces = 0;
            // foreach by ref reads each location in place inside the locator, without copying it.
            foreach(ref var loc in locator!)
            {
                if(loc.vspacing > 0 && loc.hspacing != HSpacingFactory.Empty)
                {
                    loc.hspacing.Get(0, out col, out spaces);
                    // Any column value above short.MaxValue (32767) ends the scan at once with a
                    // tab string instead of spaces.
                    if(col > short.MaxValue)
                        return "\t";
                    if(minColumn == 0 || spaces < minColumn)
                        minColumn = spaces;
                }
            }
            // With no qualifying location, minColumn stays 0 and the result is an empty string,
            // not null.
            return new string(' ', minColumn);
        }
        return null;
    }

    /// <summary>
    /// These hooks run on every successful or failed token test in this class; the base versions
    /// just remember the token. An override that skips the base call leaves lastMatchedToken or
    /// lastTestedToken unchanged, which alters error messages and recovery.
    /// </summary>
    protected virtual void MλMatched(Token tk) => lastMatchedToken = tk;

    protected virtual void MλFailed(Token tk) => lastTestedToken = tk;

    // BLOCK MATCHER HELPERS

    public LineComment CreateLineComment(Token tk, uint index)
    {
        // The location is built from the token's serial only. The discarded out variable is the
        // storage that the returned reference points to.
        return LineComment.Create(
            tk.val,
            ref CreateLocationInfo(tk, out var loc),
            index);
    }

    protected BlockComment CreateBlockComment(IEnumerable<(string, LocationInfo)> lines, uint index)
        => BlockComment.Create(lines, index);

    /// <summary>
    /// Uses the first entry of the filter's collected comments, or an empty sequence when the
    /// filter returns none. The filter must already exist.
    /// </summary>
    protected CommentedRoot CreateCommentedRoot()
    {
        return CommentedRoot.Create(
            commentsFilter!.GetAllComments()?[0] ?? Sequence<IComment>.Empty);
    }

    /// <summary>
    /// Returns a copy of the location record, unlike the ref-returning overloads below.
    /// </summary>
    protected internal LocationInfo CreateLocationInfo(Token tk, bool atEnd)
    {
        return CreateLocationInfo(tk.serial1, atEnd, out var loc);
    }

    /// <summary>
    /// UnscopedRef lets the method return a reference to the caller's out variable. Callers can
    /// then pass the result straight into APIs that take the location by ref, as CreateLineComment
    /// and CreateAtomMetadata do.
    /// </summary>
    protected internal ref LocationInfo CreateLocationInfo(Token tk, [UnscopedRef] out LocationInfo loc, bool atEnd = false)
    {
        return ref CreateLocationInfo(tk.serial1, atEnd, out loc);
    }

    protected internal ref LocationInfo CreateLocationInfo(Atom node, [UnscopedRef] out LocationInfo loc, bool atEnd = false)
    {
        return ref CreateLocationInfo(node.Serial, atEnd, out loc);
    }

    /// <summary>
    /// The serial is the locator key; the location itself stays in the locator.
    /// </summary>
    private ref LocationInfo CreateLocationInfo(uint serial, bool atEnd, [UnscopedRef] out LocationInfo loc)
    {
        // Only the serial and the at-end flag are filled, and every other field keeps its default.
        // The actual position is resolved later through the locator.
        loc = default;
        loc.Serial1 = serial;
        loc.AtEnd = atEnd;
        return ref loc;
    }

    /// <summary>
    /// Pairs the token's content with its location. A token whose kind is int.MinValue is always
    /// located at its end, whatever atEnd says.
    /// </summary>
    protected internal ref AtomMetadata CreateAtomMetadata(Token tk, [UnscopedRef] out AtomMetadata md, bool atEnd = false)
    {
        md = default;
        md.Content = tk.content;
        CreateLocationInfo(tk, out md.Location, atEnd || tk.kind == int.MinValue);
        return ref md;
    }

    /// <summary>
    /// Assembles the metadata for a finished tree: this parser, the indent string from GetIndent,
    /// the root, and a locator over a fresh location store from the scanner. The store is also kept
    /// in locationStore until Reset. Scanner throws if the parser was never initialised.
    /// </summary>
    protected internal ref AstSourceMetadata CreateSourceMetadata(Compound root, [UnscopedRef] out AstSourceMetadata md)
    {
        md = default;
        md.parser = this;
        md.indentString = GetIndent(root);
        md.root = root;
        md.locator = AstLocator.Create(locationStore = Scanner.CreateLocationStoreItem());
        return ref md;
    }

    //--------------------------

    protected static T DeepRecursionPatch<T, TParser>(
        in Fragment<Token> s,
        Fragment<Token>.DeepRecursiveRule<T, TParser> rule,
        TParser parser,
        CancellationToken cancellationToken,
        ref int recursionDepth)
    {
        // The caller's recursionDepth drops by one only after the fragment's DeepRecursionPatch
        // returns normally; an exception leaves it unchanged.
        T parsed = s.DeepRecursionPatch(rule, parser, cancellationToken);
        recursionDepth--;
        return parsed;
    }

    /// <summary>
    /// Lengths above 16,384 get a 16 KiB buffer and everything else gets 4 KiB. Example: a
    /// 20,000-byte stream gets 0x4000, while a 3,000-byte or zero-length stream gets 0x1000.
    /// </summary>
    private protected static int GetBufferSize(long len) => len > 0x4000L ? 0x4000 : 0x1000;

    //-----------------------------

    private ImmutableArray<ParseError>.Builder? errors;

    /// <summary>
    /// Hands out the collected errors and leaves the builder empty. When the builder is exactly
    /// full, MoveToImmutable transfers its array without copying and resets the builder; otherwise
    /// ToImmutable copies and Clear empties it. A parser that never recorded an error returns an
    /// empty array, because AddError and AddErrors create the builder lazily.
    /// </summary>
    internal ImmutableArray<ParseError> GetErrors()
    {
        ImmutableArray<ParseError> errors = [];
        if(this.errors is not null)
            if(this.errors.Capacity == this.errors.Count)
                errors = this.errors.MoveToImmutable();
            else
            {
                errors = this.errors.ToImmutable();
                this.errors.Clear();
            }
        return errors;
    }

    private void ClearErrors() => errors?.Clear();

    /// <summary>
    /// Appends an error, first trimming overlaps. When the new error carries a compound node, the
    /// method finds the most recent earlier error that still has a node. If the new node starts
    /// before that node ends, the earlier error keeps its entry but loses its node. Example: the
    /// earlier node ends at offset 120 and the new node starts at offset 100, so the earlier node
    /// is cleared.
    /// </summary>
    protected void AddError(in ParseError error)
    {
        errors ??= ImmutableArray.CreateBuilder<ParseError>();

        if(error.Node is ICompound unit)
        {
            int i = errors.Count - 1;
            // Walks back past errors without nodes, such as those from EXPECT. i ends at -1 when
            // no earlier error has a node.
            for(; i >= 0 && errors[i].Node is null; i--) ;

            if(i >= 0)
            {
                var prev = errors[i].Node!;
                var start = unit.GetStart();
                var end = prev.GetEnd();
                // If either endpoint is null or either location is not found in the locator,
                // nothing is cleared.
                if(start is not null
                    && end is not null
                    && GetLocation(end, out var endLoc)
                    && GetLocation(start, out var startLoc)
                    && startLoc.Offset1 < endLoc.Offset2)
                {
                    errors[i] = errors[i].ClearNode();
                }
            }
        }

        errors.Add(error);
    }

    /// <summary>
    /// Merges another parser's errors, as Nest does with a nested parser's list. A null collection
    /// adds nothing.
    /// </summary>
    private void AddErrors(IEnumerable<ParseError>? collection)
    {
        if(collection is not null)
            (errors ??= ImmutableArray.CreateBuilder<ParseError>()).AddRange(collection);
    }

    //--------------------------

    /// <summary>
    /// Try to recover from a parsing error.
    /// </summary>
    /// <typeparam name="T">The abstract representation of the parseable grammar expression for which error recovery is attempted.</typeparam>
    /// <param name="parsingSequence">The cursor at the point where the error was found. (It is supposed to have failed by an immediately pending <see cref="ParseCallback{TResult, TParser, TContext}"/> that parses an structure of type <typeparamref name="T"/>.)</param>
    /// <param name="recovery">The glue that knits all previous tokens, the expected token(s) and the ones that follow.</param>
    /// <returns>If succesful, the representation of an empty parsing derivation that is the link that repairs the hole.</returns>
    /// <remarks>If recovery succeeds then the recovery cursor position will be synced with <paramref name="parsingSequence"/>.<see href="ListSk.GetParentToken()"/> to which the cursor movement operations that take it as an argument will be sequentially applied in order to move it to the immediately upper token in the parsing derivation, thus, covering the tokens consumed by the lower level parse.<br/><br/>If sucessful the produced error node must be properly assigned in its upper level the same way any other AST node is.<br/><br/>If no recovery is attempted since the previous tests did not succeed nothing will be consumed in <paramref name="parsingSequence"/> which MUST be synced its setup part @.<br/><br/><b>Rationale:</b> The returned value of a higher level parser may be the product of different lower level invocations. The lower level span exceeding the upper level result must be synced in order to avoid the reconsumption of the lower one by subsequent higher parses.</remarks>
    public T? TryRecover<T>(in Fragment<Token> parsingSequence, RecoverySetup recovery, Factory<T> factory)
            where T : class, ICompound
    {
        // No leading tokens are attached, so recovery begins at the fragment's current position.
        return TryRecover<T, AtomicStartSequence>(EmptySequence, in parsingSequence, recovery, factory);
    }

    /// <param name="parsingSequence">At the point when the recovery is requested.</param>
    /// <param name="startPosition">The position of the single token that should be consumed by the error recovery node.</param>
    /// <param name="recovery">(Ibid)</param>
    /// <returns>(Ibid)</returns>
    public T? TryRecover<T>(in Fragment<Token> parsingSequence, int startPosition, RecoverySetup recovery, Factory<T> factory)
        where T : class, ICompound
    {
        // The leading tokens run from startPosition up to the fragment's current index, or are
        // just the token at startPosition when the two coincide; see CreateSlice.
        return TryRecover<T, SlicedStartSequence>(CreateSlice(in parsingSequence, startPosition), in parsingSequence, recovery, factory);
    }

    /// <param name="parsingSequence">At the point when the recovery is requested.</param>
    /// <param name="start">The only token that should be consumed by the error recovery node.</param>
    /// <param name="recovery">(Ibid)</param>
    /// <returns>(Ibid)</returns>
    public T? TryRecover<T>(Token start, in Fragment<Token> parsingSequence, RecoverySetup recovery, Factory<T> factory)
            where T : class, ICompound
    {
        // The single given token becomes the first atom of the error node.
        return TryRecover<T, AtomicStartSequence>(new AtomicStartSequence(start), in parsingSequence, recovery, factory);
    }

    /// <param name="parsingSequence">At the point when the recovery is requested.</param>
    /// <param name="start">Tokens that should be consumed by the error recovery node.</param>
    /// <param name="recovery">(Ibid)</param>
    /// <returns>(Ibid)</returns>
    public T? TryRecover<T>(Token[] start, in Fragment<Token> parsingSequence, RecoverySetup recovery, Factory<T> factory)
        where T : class, ICompound
    {
        // Every token of the array is prepended, in order, ahead of the skipped tokens.
        return TryRecover<T, ArrayStartSequence>(new ArrayStartSequence(start), in parsingSequence, recovery, factory);
    }

    /// <param name="parsingSequence">At the point when the recovery is requested.</param>
    /// <param name="start">A slice a the last consumed tokens.</param>
    /// <param name="recovery">(Ibid)</param>
    /// <returns>(Ibid)</returns>
    public T? TryRecover<T>(in Slice<Token> start, in Fragment<Token> parsingSequence, RecoverySetup recovery, Factory<T> factory)
        where T : class, ICompound
    {
        // The slice's tokens are prepended in order, and skipping resumes after the slice's last
        // index.
        return TryRecover<T, SlicedStartSequence>(new SlicedStartSequence(in start), in parsingSequence, recovery, factory);
    }

    /// <summary>
    /// The common recovery path. It proceeds only when there are leading tokens or at least one
    /// token ahead, and when recovery.Start matches them, which yields lastTk. AdvanceTokens then
    /// skips tokens up to the follow set. A non-null result becomes an error node from the factory,
    /// and a ParseError at lastTk's line and column is recorded. Otherwise default is returned and
    /// nothing is recorded.
    /// </summary>
    private TCompound? TryRecover<TCompound, TStart>(
        TStart start,
        in Fragment<Token> parsingSequence,
        RecoverySetup recovery,
        Factory<TCompound> factory)
        where TCompound : class, ICompound
        where TStart : struct, IStartSequence
    {

        if((start.Length > 0 || parsingSequence.GetCount(1) > 0)
            && recovery.Start.Match(start, in parsingSequence, out var lastTk))
        {
            Sequence<PlainAtom>? consumedSeq;

            // Applies when there are no leading tokens, the start set is non-empty and lastTk
            // opens a nesting pair. The skip is then anchored at lastTk itself, so the nesting it
            // opens is tracked while tokens are skipped.
            if(start.Length == 0 && !recovery.Start.IsEmpty && recovery.Nesting.IsOpen(lastTk.kind))
            {
                consumedSeq = AdvanceTokens(
                    new LeadingTokenStartSequence(lastTk),
                    in parsingSequence,
                    recovery.Follow,
                    recovery.Nesting,
                    recovery.Start.IsEmpty,
                    recovery.ConsumeFollow);
            }
            else
            {
                consumedSeq = AdvanceTokens(start, in parsingSequence, recovery.Follow, recovery.Nesting, recovery.Start.IsEmpty, recovery.ConsumeFollow);
            }

            if(consumedSeq is not null)
            {
                // The error node wraps every skipped atom, leading tokens included.
                TCompound nodeErr = factory.CreateErrorNode(consumedSeq);

                ParseError error = new(recovery.Code, lastTk.line, lastTk.col,
                    GetErrorMessage(recovery.Code, recovery.ExprKind, lastTk.line, lastTk.col, lastTk),
                    nodeErr);
                AddError(in error);

                return nodeErr;
            }
        }

        return default;
    }

    /// <summary>
    /// Builds a one-line message in one of three forms. The detailed form, naming both the last
    /// valid token and the failed one, needs both set, as different tokens, with the matched one
    /// not after the tested one. With only a matched token, the failed part is left out. Otherwise
    /// the unexpected start token and its kind are reported. Example: last matched '(' at (3, 5)
    /// and last tested 'x' at (3, 9) give the first form.
    /// </summary>
    protected virtual ImmutableArray<string> GetErrorMessage(int code, string exprKind, int line, int col, Token start)
    {
        string message;
        if(lastTestedToken is not null && lastMatchedToken is not null && !ReferenceEquals(lastTestedToken, lastMatchedToken) && lastMatchedToken.pos <= lastTestedToken.pos)
        {

            message = $"Unrecognized or invalid {exprKind} @({line}, {col}). Last valid token was '{lastMatchedToken.val}' @({lastMatchedToken.line}, {lastMatchedToken.col}), failed token '{lastTestedToken.val}' @({lastTestedToken.line}, {lastTestedToken.col})";
        }
        else if(lastMatchedToken is not null)
        {
            message = $"Unrecognized or invalid {exprKind} @({line}, {col}). Last valid token was '{lastMatchedToken.val}' @({lastMatchedToken.line}, {lastMatchedToken.col})";
        }
        else
        {
            message = $"Unrecognized or invalid {exprKind} at ({line}, {col}). Unexpected token '{start.val}'({start.kind})";
        }

        return [message];
    }

    /// <summary>
    /// Skips tokens for recovery and returns them as error atoms, leading tokens first, or null
    /// when nothing could be skipped. An empty follow set swallows everything left in the fragment.
    /// Otherwise skipping starts after the start sequence's last index and stops at the follow set.
    /// </summary>
    private Sequence<PlainAtom>? AdvanceTokens<TStart>(
        TStart start,
        in Fragment<Token> parsingSequence,
        FollowSet follow,
        NestingPairs nestingPairs,
        bool startIsEmpty,
        bool consumeFollow = false)
        where TStart : struct, IStartSequence
    {
        Sequence.Builder<PlainAtom>? advanced;
        if(follow.IsEmpty)
            advanced = AdvanceAll(in parsingSequence);
        else
            advanced = AdvanceSeq(in parsingSequence, start.GetLastIndex(in parsingSequence));

        // PrependTo inserts the leading tokens ahead of the skipped ones, so the atoms keep source
        // order.
        if(advanced is not null)
            start.PrependTo(advanced, this);

        return advanced?.Build();

        // Skips until a token matches the follow set, with nesting tracked. nestingControl holds
        // the kinds of open tokens above a base 0, and i counts the fragment positions advanced.
        // matchedCount is how many tokens the follow set matched, and skipNestingTokens covers
        // closers made of several tokens. When the recovery start set is non-empty, forceAdvance
        // makes at least one token be consumed, unless leading tokens were already passed.
        Sequence.Builder<PlainAtom>? AdvanceSeq(in Fragment<Token> parsingSequence, int lastIndex)
        {
            Cursor<Token> cursor = parsingSequence.GetCursor();
            Stack<int> nestingControl = new();
            nestingControl.Push(0);
            Token? tk = null;
            int i = 0;
            int matchedCount = 0;
            int skipNestingTokens = 0;
            bool forceAdvance = !startIsEmpty;

            if(lastIndex >= 0)
            {
                forceAdvance = false;
                // Example: fragment index -1 at 10 and lastIndex at 12 means two tokens are
                // skipped without testing the follow set, and i becomes 2.
                for(int len = lastIndex - parsingSequence.GetIndex(-1); len-- > 0;)
                {
                    // advance the cursor to the last token; its nesting is still tracked, so the
                    // partner of an opening start token is balanced.
                    cursor.MoveNext();
                    Matches(cursor.Current.kind, in parsingSequence, out _);
                    i++;
                }
            }

            Sequence.Builder<PlainAtom>? consumed = null;
            // When the last failed token lies before the fragment's first token, it becomes the
            // first skipped atom, unless its kind is int.MinValue. That token is outside the
            // fragment, so i does not advance for it.
            if(lastTestedToken is not null
                && parsingSequence.GetCount(1) > 0
                && lastTestedToken.pos < parsingSequence[0].pos)
            {
                consumed = Sequence.CreateBuilder<PlainAtom>();
                // First Token of the sequence is being parsed now.
                if(lastTestedToken.kind != int.MinValue)
                    consumed.Add(CreateErrorAtom(lastTestedToken));
            }

            // The single | evaluates Matches even when forceAdvance is true, so the nesting stack
            // still sees the first token. Because && binds looser, the test reads MoveNext && (no
            // follow match | forceAdvance). The loop then adds tokens until one matches the follow
            // set or the input ends.
            if(cursor.MoveNext() && !Matches((tk = cursor.Current).kind, in parsingSequence, out matchedCount) | forceAdvance)
            {
                consumed ??= Sequence.CreateBuilder<PlainAtom>();
                do
                {
                    // Tokens of kind int.MinValue are passed over without becoming atoms, but they
                    // still count in i.
                    if(tk!.kind != int.MinValue)
                        consumed.Add(CreateErrorAtom(tk));
                    i++;
                } while(cursor.MoveNext() && !Matches((tk = cursor.Current).kind, in parsingSequence, out matchedCount));
            }

            // A follow match of one token is left for the caller unless consumeFollow is set. A
            // longer match is always added as atoms, but i only moves past it when consumeFollow
            // is set.
            int followCount = matchedCount;
            if(followCount > 0 && (consumeFollow || followCount > 1))
            {
                consumed ??= Sequence.CreateBuilder<PlainAtom>();
                for(int j = 0; j < followCount; j++)
                {
                    // The first follow token is already current from the loop above. Later ones
                    // are read here, stopping early if the input ends.
                    if(j > 0)
                    {
                        if(!cursor.MoveNext())
                            break;
                        tk = cursor.Current;
                    }
                    if(tk!.kind != int.MinValue)
                        consumed.Add(CreateErrorAtom(tk));
                    if(consumeFollow)
                        i++;
                }
            }
            // Applies when the follow match was not consumed but the token just before it is the
            // last tested token. i then moves past the whole follow match; for example, i = 3 with
            // a two-token match becomes 5.
            if(!consumeFollow && followCount > 1 && i > 0
                && lastTestedToken is not null && parsingSequence[i - 1].pos == lastTestedToken.pos)
            {
                // It was done a Test
                i += followCount;
            }

            // i - 1 is the last fragment index covered, and syncing the parent there lets the
            // caller's cursor resume after the skipped tokens. Any advance guarantees a builder,
            // even an empty one, so recovery still succeeds. With i = 0 and no earlier atom, the
            // method returns null.
            if(i > 0)
            {
                parsingSequence.SyncParentAt(i - 1);
                consumed ??= Sequence.CreateBuilder<PlainAtom>();
            }

            return consumed;

            // Updates nesting for tokenKind, then asks the follow set whether a match starts at i,
            // passing whether the level seen before the update was 0. Pending tokens of a
            // multi-token closer are skipped first; next, a closer for the innermost open kind
            // pops it; otherwise an opener pushes its kind. Example: with '(' open, a closing
            // token pops the stack but is itself tested at the inner level, and the next token is
            // tested at level 0.
            bool Matches(int tokenKind, in Fragment<Token> parsingSequence, out int matchedCount)
            {
                int nestLevel = nestingControl.Peek();
                if(skipNestingTokens > 0)
                    skipNestingTokens--;
                else if(nestLevel > 0 && nestingPairs.TryMatchClose(nestLevel, in parsingSequence, i, out int count))
                {
                    // single open and close tokens require manual handling even before BalanceTokens call.
                    nestingControl.Pop();
                    // A closer spanning count tokens makes the next count - 1 tokens leave the
                    // stack untouched. For example, count 3 skips the nesting checks for two more
                    // tokens.
                    if(count > 1)
                        skipNestingTokens = count - 1;
                }
                else if(nestingPairs.IsOpen(tokenKind))
                {
                    nestingControl.Push(tokenKind);
                }

                return follow.Match(tokenKind, nestLevel == 0, in parsingSequence, i, out matchedCount);
            }
        }

        // No follow context is present: we advance till we found the end of the sequence
        Sequence.Builder<PlainAtom>? AdvanceAll(in Fragment<Token> parsingSequence)
        {
            // Every token becomes an atom, int.MinValue kinds included. An empty fragment returns
            // null, and recovery then fails.
            Cursor<Token> cursor = parsingSequence.GetCursor();
            if(cursor.MoveNext())
            {
                // We check length before advance 
                Sequence.Builder<PlainAtom> consumed = Sequence.CreateBuilder<PlainAtom>();
                do
                {
                    consumed.Add(CreateErrorAtom(cursor.Value!));
                } while(cursor.MoveNext());
                // Parent token should match the end of this fragment to abide correct parent ops
                parsingSequence.SyncParentAt(consumed.Count - 1);
                return consumed;
            }
            return null;
        }
    }

    /// <summary>
    /// Turns a start position into a slice of leading tokens; GetSlice's end is exclusive, as the
    /// one-token case shows. Example: with current index 7, startPosition 4 gives tokens 4, 5 and
    /// 6, startPosition 7 gives just token 7, and startPosition 9 gives a default slice.
    /// </summary>
    private SlicedStartSequence CreateSlice(in Fragment<Token> parsingSequence, int startPosition)
    {
        int index = parsingSequence.GetIndex(0);
        if(index == startPosition)
            return new SlicedStartSequence(parsingSequence.GetSlice(startPosition, startPosition + 1));

        if(index <= startPosition)
            return default;

        return new SlicedStartSequence(parsingSequence.GetSlice(startPosition, index));
    }

    /// <summary>
    /// Records the position just past the cursor's current root index and returns a non-null
    /// marker, so the call can sit inside a matching expression. Example: RootIndex 9 stores 10.
    /// HasAdvanced is then true once RootIndex reaches 10, that is, after one more token is
    /// consumed.
    /// </summary>
    protected object POSITION(ref Cursor<Token> cursor, out int position)
    {
        position = cursor.RootIndex + 1;
        return "";
    }

    protected bool HasAdvanced(ref Cursor<Token> cursor, int position) => cursor.RootIndex >= position;

    /// <summary>
    /// Gives a non-null marker when the cursor has moved past the recorded position and null
    /// otherwise, for use as a condition inside a matching expression.
    /// </summary>
    protected object? IFADVANCED(ref Cursor<Token> cursor, int position) => HasAdvanced(ref cursor, position) ? "" : null;

    /// <summary>
    /// Yields a token except at the end of input, where it returns null and records nothing. A
    /// match returns the real token. A surrogate kind returns a clone of the expected token tagged
    /// with a block comment Δ and counts as matched. Any other token rewinds the cursor so that
    /// token stays unconsumed, returns a clone tagged ε, and records an error without a node.
    /// </summary>
    protected Token? EXPECT(ref Cursor<Token> cursor, ExpectedTokenSetup expectedToken)
    {
        int position = cursor.RootIndex;
        if(!cursor.MoveNext())
            return null;

        Token tk = cursor.Current;
        if(tk.MλMatch<byte>(expectedToken.Kind, this, 0))
            MλMatched(tk);
        else if(expectedToken.Surrogates.Contains(tk.kind))
        {
            tk = expectedToken.Clone(tk);
            tk.content = Atom.CreateAtomComments(tk.val, null, null,
                SequenceExt.ToSeq<IComment>(new BlockComment[] { BlockComment.Create(0, new[] { "Δ" }) }),
                null);
            MλMatched(tk);
        }
        else
        {
            MλFailed(tk);
            // Rewinding to the saved root index leaves the unexpected token for the next rule to
            // read.
            cursor.Reset(position);
            tk = expectedToken.Clone(tk);
            tk.content = Atom.CreateAtomComments(tk.val, null, null,
                SequenceExt.ToSeq<IComment>(new BlockComment[] { BlockComment.Create(0, new[] { "ε" }) }),
                null);
            ParseError error = new(expectedToken.Code, tk.line, tk.col,
                GetErrorMessage(expectedToken.Code, expectedToken.ExprKind, tk.line, tk.col, tk),
                null);
            AddError(in error);
        }
        return tk;
    }

    //--------------------------

    private PlainAtom CreateErrorAtom(Token tk)
    {
        // Error atoms keep the token's text, content and location; see CreateAtomMetadata for the
        // int.MinValue rule.
        return new ErrorAtom(tk.val, ref CreateAtomMetadata(tk, out var md));
    }

    /// <summary>
    /// The size of one part in KiB, since Produce shifts it left by 10. A stored 0 means the
    /// configured or built-in default. Example: 250 gives parts of 256,000 bytes before
    /// PartitionInfo evens them out.
    /// </summary>
    public uint PartitionSize
    {
        private get => partitionSize == 0 ? GetDefaultPartitionSize() : partitionSize;
        set => partitionSize = value;
    }
    private uint partitionSize;
    /// <summary>
    /// The built-in fallback used when the configuration entry is absent, unparsable or zero.
    /// </summary>
    public const uint DefaultPartitionSize = 250;

    /// <summary>
    /// The stream length captured by Initialize. Produce keeps asking for parts until the buffer
    /// position reaches it.
    /// </summary>
    private long length;
    /// <summary>
    /// A process-wide cache of the default size. Once it is non-zero, the configuration is not read
    /// again.
    /// </summary>
    private static uint defaultPartitionSize;

    /// <summary>
    /// Reads input.Length, so the stream must report its length; Stream.Length throws
    /// NotSupportedException otherwise. The buffer size comes from GetBufferSize and the
    /// cancellation token from the load context, and Init does the rest.
    /// </summary>
    void IPartProducer<LoaderResult>.Initialize(string filename, Encoding encoding, Stream input, in LoadContext context)
    {
        length = input.Length;
        Init(filename,
            StreamBuffer.Create(input, encoding,
            GetBufferSize(length),
            StreamBufferServices.Instance,
            host => Loader.GetDefaultEncoding(host),
            in context.host),
            context.cancellationToken);
    }

    /// <summary>
    /// Parses one part of a partitioned input, from the tokens of fragment on, until
    /// partitionInfo says the part is complete. Only parsers that split their input override it.
    /// </summary>
    protected virtual LoaderResult ParsePart(string name, in Fragment<Token> fragment, ref PartitionInfo partitionInfo)
        => throw new NotSupportedException($"{GetType().Name} does not parse by parts.");

    /// <summary>
    /// Cuts the input into parts. One top cursor exposes all filtered tokens. Each iteration gives
    /// ParsePart a fragment from that cursor and a part name, syncs the cursor past what the part
    /// used, and passes the result to the consumer. Names follow base/partN.ext, using the
    /// platform's directory separator: data.txt yields data/part0.txt, data/part1.txt and so on.
    /// Requires prior initialisation and an override of ParsePart.
    /// </summary>
    void IPartProducer<LoaderResult>.Produce(IPartConsumer<LoaderResult> consumer)
    {
        TopCursor<Token> commentsFilterCursor = default;
        MatcherOps.AllocFromStructEnum(commentsFilter!.ScanAll(), ref commentsFilterCursor);
        Buffer buffer = scanner!.Buffer;
        // The partition size in KiB becomes bytes here, with a 10% tolerance. See PartitionInfo
        // for how the share is evened out.
        PartitionInfo partitionInfo = new(length, (int)PartitionSize << 10, .1, buffer);

        StringBuilder sb = new(filename!.Length + 8);
        string extension = Path.GetExtension(filename!);
        sb.Append(Path.GetFileNameWithoutExtension(filename!))
            .Append(Path.DirectorySeparatorChar)
            .Append("part");
        // The length of the fixed prefix. Each iteration appends the index and extension, then
        // truncates back to this length.
        int baseLen = sb.Length;

        int partIndex = 0;
        while(buffer.Pos < length)
        {
            // Cancellation is checked before each part, so a cancelled load stops between parts.
            CancellationToken.ThrowIfCancellationRequested();
            sb.Append(partIndex++).Append(extension);
            Fragment<Token> fragment = commentsFilterCursor.CreateFragment();
            LoaderResult result = ParsePart(sb.ToString(), in fragment, ref partitionInfo);
            // An empty result stops production, and the exception names the index of the part that
            // produced it. partIndex was already incremented, hence the - 1.
            if(result.IsEmpty)
                throw new InvalidOperationException($"Missing part #{partIndex - 1} parsing {filename}.");
            // Moves the top cursor past the tokens ParsePart consumed, so the next fragment begins
            // after them.
            commentsFilterCursor.Sync();
            consumer.Consume(result);

            sb.Length = baseLen;
            // IsPartComplete measures each part from Mark, so the mark moves to where this part
            // ended in the buffer.
            partitionInfo.Mark = buffer.Pos;
        }
    }

    /// <summary>
    /// Reads the KiB size from the configuration key made of the full type name plus
    /// .DefaultPartitionSizeInKb. An absent, unparsable or zero value falls back to 250, which is
    /// then cached like a configured value.
    /// </summary>
    private static uint GetDefaultPartitionSize()
    {
        if(defaultPartitionSize == 0
            && (!uint.TryParse(Config.Settings?[typeof(BaseParser).FullName + ".DefaultPartitionSizeInKb"], out defaultPartitionSize) 
                || defaultPartitionSize == 0))
            defaultPartitionSize = DefaultPartitionSize;
        return defaultPartitionSize;
    }

    //-----------------------

    ///<summary>Parses a comma-separated Part sequence.</summary>
    ///<param name="s">The Fragment of the Source sequence beginning with Part.</param>
    ///<param name="item">The <see cref="Token.kind"/> of the Part.</param>
    ///<param name="separator">The <see cref="Token.kind"/> of the separator.</param>
    ///<param name="itemList">The sequence of Parts _read_.</param>
    ///<param name="sepList">The sequence of separators.</param>
    ///<param name="minCount">The minimum number of Parts accepted.</param>
    ///<param name="maxCount">The maximum number of Part accepted.</param>
    ///<returns><i>true</i> if the Testing yielded a valid Part sequence; otherwise, <i>false</i>.</returns>
    protected bool? Seq(in Fragment<Token> s,
        int item, int separator,
        out IList<Token>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
    {
        // Default bounds select the unbounded worker, for which an empty list still counts as
        // success. Any explicit bound selects the bounded worker, which returns null when the
        // first item is absent or fewer than minCount items are found. Here the separator is a
        // token kind and no parser instance is needed, hence the null.
        var data = new SeqData<BaseParser>(null!, item, separator, null, allowDanglingSeparator, minCount, maxCount);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUS(in s, ref data, out itemList, out sepList)
            : SeqBS(in s, ref data, out itemList, out sepList);
    }

    ///<summary>Parses a comma-separated Part sequence.</summary>
    ///<param name="s">The Fragment of the Source sequence beginning with Part.</param>
    ///<param name="item">The <see cref="Token.kind"/> of the Part.</param>
    ///<param name="itemList">The sequence of Parts _read_.</param>
    ///<param name="sepList">The sequence of <see cref="Token.kind"/> separators.</param>
    ///<param name="minCount">The minimum number of Parts accepted.</param>
    ///<param name="maxCount">The maximum number of Part accepted.</param>
    ///<returns><i>true</i> if the Testing yielded a valid Part sequence; otherwise, <i>false</i>.</returns>
    protected bool? Seq<TParser>(TParser parser, in Fragment<Token> s,
        int item, SequenceSeparatorParser<TParser> parseSeparator,
        out IList<Token>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
    {
        // Separator tokens come from parseSeparator, which may consume several tokens. The -1
        // fills the kind slot that is not used.
        var data = new SeqData<TParser>(parser, item, -1, parseSeparator, allowDanglingSeparator, minCount, maxCount);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUS2(in s, ref data, out itemList, out sepList)
            : SeqBS2(in s, ref data, out itemList, out sepList);
    }

    ///<summary>Parses a comma-separated Part sequence.</summary>
    ///<typeparam name="T">The AST class that represents the parsing of a <see cref="Atom.Text"/> <see cref="Token.kind"/> sequence. It is the product of the function parameter <paramref name="parseItem"/>.</typeparam>
    ///<param name="s">The Fragment of the Source sequence beginning with Part.</param>
    ///<param name="parseItem">The function to parse the item. If it returns a not null value (the item representation class) its value is added to the end of list statement parameter <paramref name="itemList"/>, which is instatiated if <i>null</i>.</param>
    ///<param name="separator">The <see cref="Token.kind"/> of the separator.</param>
    ///<param name="itemList">The sequence of items _read_.</param>
    ///<param name="sepList">The sequence of <see cref="Token.kind"/> separators.</param>
    ///<param name="minCount">The minimum number of Parts accepted.</param>
    ///<param name="maxCount">The maximum number of Part accepted.</param>
    ///<returns><i>true</i> if the Testing yielded a valid Part sequence; otherwise, <i>false</i>.</returns>
    protected bool? Seq<T, TParser>(TParser parser, in Fragment<Token> s,
        SequenceElementParser<T, TParser> parseItem, int separator,
        out IList<T>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
        where T : class, ICompound
    {
        // Items come from parseItem and may span many tokens, while the separator is a single
        // token kind.
        var data = new SeqDataS<T, TParser>(parser, parseItem, separator, null, allowDanglingSeparator, minCount, maxCount);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUS(in s, ref data, out itemList, out sepList)
            : SeqBS(in s, ref data, out itemList, out sepList);
    }

    ///<summary>Parses a comma-separated Part sequence.</summary>
    ///<typeparam name="T">The AST class that represents the parsing of a <see cref="Atom.Text"/> <see cref="Token.kind"/> sequence. It is the product of the function parameter <paramref name="parseItem"/>.</typeparam>
    ///<param name="s">The Fragment of the Source sequence beginning with Part.</param>
    ///<param name="parseItem">The function to parse the item. If it returns a not null value (the item representation class) its value is added to the end of list statement parameter <paramref name="itemList"/>, which is instatiated if <i>null</i>.</param>
    ///<param name="parseSeparator">The function to parse the separator.</param>
    ///<param name="itemList">The sequence of items _read_.</param>
    ///<param name="sepList">The sequence of <see cref="Token.kind"/> separators.</param>
    ///<param name="allowDanglingSeparator">Accept an extra trailing separator at the end of the sequence.</param>
    ///<param name="minCount">The minimum number of Parts accepted.</param>
    ///<param name="maxCount">The maximum number of Part accepted.</param>
    ///<returns><i>true</i> if the Testing yielded a valid Part sequence; otherwise, <i>false</i>.</returns>
    protected bool? Seq<T, TParser>(TParser parser, in Fragment<Token> s,
        SequenceElementParser<T, TParser> parseItem,
        SequenceSeparatorParser<TParser> parseSeparator,
        out IList<T>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
        where T : class, ICompound
    {
        // Both the items and the separators come from delegates.
        var data = new SeqDataS<T, TParser>(parser, parseItem, -1, parseSeparator, allowDanglingSeparator, minCount, maxCount);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUS2(in s, ref data, out itemList, out sepList)
            : SeqBS2(in s, ref data, out itemList, out sepList);
    }

    /// <summary>
    /// Works like the kind-separator overload, with the caller's data passed to every parseItem
    /// call.
    /// </summary>
    protected bool? Seq<T, TParser, TData>(TParser parser, in Fragment<Token> s, TData data,
        SequenceElementParser<T, TParser, TData> parseItem, int separator,
        out IList<T>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
        where T : class, ICompound
    {
        var data_ = new SeqDataSD<T, TParser, TData>(parser, data, parseItem, separator, null, allowDanglingSeparator, minCount, maxCount);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUS(in s, ref data_, out itemList, out sepList)
            : SeqBS(in s, ref data_, out itemList, out sepList);
    }

    /// <summary>
    /// The caller's data reaches both the item delegate and the separator delegate.
    /// </summary>
    protected bool? Seq<T, TParser, TData>(TParser parser, in Fragment<Token> s, TData data,
        SequenceElementParser<T, TParser, TData> parseItem,
        SequenceSeparatorParser<TParser, TData> parseSeparator,
        out IList<T>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
        where T : class, ICompound
    {
        var data_ = new SeqDataSD<T, TParser, TData>(parser, data, parseItem, -1, parseSeparator, allowDanglingSeparator, minCount, maxCount);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUS2(in s, ref data_, out itemList, out sepList)
            : SeqBS2(in s, ref data_, out itemList, out sepList);
    }

    /// <summary>
    /// Parses an item list without separators. When an item fails and the recovery start set is
    /// non-empty, TryRecover may supply an error node that counts as an item. The bounded form
    /// enforces maxCount inside MatchItem.
    /// </summary>
    protected bool? Seq<T, TParser, TError>(TParser parser, in Fragment<Token> s,
        SequenceElementParser<T, TParser> parseItem,
            RecoverySetup recovery, Factory<TError> factory,
            out IList<T>? itemList,
            int minCount = 0, int maxCount = int.MaxValue)
            where T : class, ICompound
            where TParser : BaseParser
            where TError : class, T
    {
        var data = new SeqDataEH<T, TParser, TError>(parser, parseItem, minCount, maxCount, recovery, factory);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUEH(in s, ref data, out itemList)
            : SeqBEH(in s, ref data, out itemList);
    }

    /// <summary>
    /// Works like the previous overload, with the caller's data passed to parseItem.
    /// </summary>
    protected bool? Seq<T, TParser, TData, TError>(TParser parser, in Fragment<Token> s, TData data,
        SequenceElementParser<T, TParser, TData> parseItem,
        RecoverySetup recovery, Factory<TError> factory,
        out IList<T>? itemList,
        int minCount = 0, int maxCount = int.MaxValue)
        where T : class, ICompound
        where TParser : BaseParser
        where TError : class, T
    {
        var data_ = new SeqDataEHD<T, TParser, TData, TError>(parser, data, parseItem, minCount, maxCount, recovery, factory);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUEH(in s, ref data_, out itemList)
            : SeqBEH(in s, ref data_, out itemList);
    }

    /// <summary>
    /// Parses a separated list with recovery. A failed item after a separator, or a separator where
    /// the first item should be, may yield an error node instead of ending the list; see
    /// SeqDataSEH.MatchItem.
    /// </summary>
    protected bool? Seq<T, TParser, TError>(TParser parser, in Fragment<Token> s,
        SequenceElementParser<T, TParser> parseItem,
        int separator,
        RecoverySetup recovery, Factory<TError> factory,
        out IList<T>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
        where T : class, ICompound
        where TParser : BaseParser
        where TError : class, T
    {
        var data = new SeqDataSEH<T, TParser, TError>(parser, parseItem, separator, null, allowDanglingSeparator, minCount, maxCount, recovery, factory);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUSEH(in s, ref data, out itemList, out sepList)
            : SeqBSEH(in s, ref data, out itemList, out sepList);
    }

    /// <summary>
    /// Works like the previous overload, with separators parsed by a delegate.
    /// </summary>
    protected bool? Seq<T, TParser, TError>(TParser parser, in Fragment<Token> s,
        SequenceElementParser<T, TParser> parseItem,
        SequenceSeparatorParser<TParser> separator,
        RecoverySetup recovery, Factory<TError> factory,
        out IList<T>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
        where T : class, ICompound
        where TParser : BaseParser
        where TError : class, T
    {
        var data = new SeqDataSEH<T, TParser, TError>(parser, parseItem, -1, separator, allowDanglingSeparator, minCount, maxCount, recovery, factory);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUS2EH(in s, ref data, out itemList, out sepList)
            : SeqBS2EH(in s, ref data, out itemList, out sepList);
    }

    /// <summary>
    /// Parses a kind-separated list with recovery, with the caller's data passed to parseItem.
    /// </summary>
    protected bool? Seq<T, TParser, TData, TError>(TParser parser, in Fragment<Token> s, TData data,
        SequenceElementParser<T, TParser, TData> parseItem,
        int separator,
        RecoverySetup recovery, Factory<TError> factory,
        out IList<T>? itemList, out IList<Token>? sepList,
        bool allowDanglingSeparator = false,
        int minCount = 0, int maxCount = int.MaxValue)
        where T : class, ICompound
        where TParser : BaseParser
        where TError : class, T
    {
        var data_ = new SeqDataSEHD<T, TParser, TData, TError>(parser, data, parseItem, separator, null, allowDanglingSeparator, minCount, maxCount, recovery, factory);
        return
            (minCount == 0 && maxCount == int.MaxValue)
            ? SeqUSEH(in s, ref data_, out itemList, out sepList)
            : SeqBSEH(in s, ref data_, out itemList, out sepList);
    }

    #region Seq

    /// <summary>
    /// A null token, as at the end of input, never matches; otherwise the token's own MλMatch
    /// decides.
    /// </summary>
    private bool MatchKind(Token? tk, int kind)
        => tk is not null && tk.MλMatch<Matcher.DObjectType>(kind, this, null);

    /// <summary>
    /// Parses a bounded list of single tokens of kind data.Item separated by single tokens of kind
    /// data.Separator, and the first item is mandatory. Each pass saves the cursor, takes a
    /// separator and an item, and commits only the pair. If either fails or maxCount is reached,
    /// the lists are cut back to the last whole pair and the cursor is rolled back. Below minCount,
    /// the cursor returns to the start and null is returned.
    /// </summary>
    private bool? SeqBS<TParser>(in Fragment<Token> s,
        ref SeqData<TParser> data,
        out IList<Token>? itemList, out IList<Token>? sepList
        )
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        Slice<Token> orig = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                if(!cursor.c.MoveNext())
                    break;
                if(!MatchKind(cursor.c.Value, data.Item))
                {
                    MλFailed(cursor.c.Value!);
                    break;
                }

                MλMatched(cursor.c.Value!);
                MatcherOps.AddBinding(ref itemList, cursor.c.Value!);

                // Count starts at 0, so this break fires only if the increment wraps past
                // int.MaxValue.
                if(++data.Count <= 0)
                    break;

                int i = cursor.c.RootIndex + 1;
                int lastItemCount = 0, lastSepCount = 0;
                while(true)
                {
                    cursor.c.Save();
                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);

                    // The max check comes after the separator matches but before it is bound. With
                    // maxCount 2 and input a , b , c, the second separator is refused, and the
                    // result is a and b with one separator.
                    if(!data.CheckMaxCount())
                        break;

                    MatcherOps.AddBinding(ref sepList, cursor.c.Value!);

                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Item))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);
                    MatcherOps.AddBinding(ref itemList, cursor.c.Value!);

                    if(++data.Count <= 0)
                        break;

                    cursor.c.Commit();
                }

                // Cut back to the counts saved at the start of the failed pass, so a trailing
                // separator without an item is dropped.
                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                // Rollback returns to the save made before the failed pass, just after the last
                // whole pair.
                cursor.c.Rollback();
                cursor.c.CreateSlice(i, ref orig);

                if(!data.CheckMinCount())
                    break;

                // A fresh save point lets Restore undo the look-ahead used for the
                // dangling-separator check.
                cursor.c.Save();
                if(!cursor.c.MoveNext())
                {
                    cursor.c.SyncParent();
                    return true;
                }

                len = sepList?.Count ?? 0;

                // A separator right after the last item is kept only when dangling separators are
                // allowed. Otherwise Restore returns to the saved point and the separator stays
                // unconsumed.
                if(data.AllowDanglingSeparator && itemList is not null)
                {
                    if(MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλMatched(cursor.c.Value!);
                        MatcherOps.AddBinding(ref sepList, cursor.c.Value!);
                        cursor.c.SyncParent();
                        return true;
                    }
                    MλFailed(cursor.c.Value!);
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            // On this failure path nothing is consumed, and null tells the caller that no valid
            // list exists.
            cursor.c.Reset(pos);
            return null;
        }

        // When the fragment provides no cursor, the method reports success with both lists null.
        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The bounded variant whose separators come from data.ParseSeparator and may span several
    /// tokens. A separator that parses is synced and committed before the max check. When the
    /// following item is absent, the lists are cut back to the last whole pair.
    /// </summary>
    private bool? SeqBS2<TParser>(in Fragment<Token> s,
        ref SeqData<TParser> data,
        out IList<Token>? itemList, out IList<Token>? sepList
        )
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        Slice<Token> orig = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                if(!cursor.c.MoveNext())
                    break;
                if(!MatchKind(cursor.c.Value, data.Item))
                {
                    MλFailed(cursor.c.Value!);
                    break;
                }

                MλMatched(cursor.c.Value!);
                MatcherOps.AddBinding(ref itemList, cursor.c.Value!);

                if(++data.Count <= 0)
                    break;

                int i = cursor.c.RootIndex + 1;
                int lastItemCount = itemList?.Count ?? 0, lastSepCount = sepList?.Count ?? 0;
                Token? sep;
                while(true)
                {
                    cursor.c.Save();
                    // Separator parsing gets its own fragment at the cursor, and a null result
                    // rolls back only that attempt.
                    sep = data.ParseSeparator!(data.Parser, cursor.c.CreateFragment());
                    if(sep is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    if(!data.CheckMaxCount())
                        break;

                    MatcherOps.AddBinding(ref sepList, sep);

                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Item))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);
                    MatcherOps.AddBinding(ref itemList, cursor.c.Value!);

                    if(++data.Count <= 0)
                        break;

                    cursor.c.CreateSlice(i, ref orig);

                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                if(!data.CheckMinCount())
                    break;

                cursor.c.Save();

                len = sepList?.Count ?? 0;

                // Test turns the flag into a non-null marker, so this condition is equivalent to
                // the flag itself.
                if(Test(data.AllowDanglingSeparator && itemList is not null) is not null)
                {
                    cursor.c.Save();
                    sep = data.ParseSeparator!(data.Parser, cursor.c.CreateFragment());
                    if(sep is null)
                        cursor.c.Rollback();
                    else
                    {
                        cursor.c.Sync();
                        cursor.c.Commit();
                        MatcherOps.AddBinding(ref sepList, sep);
                        cursor.c.SyncParent();
                        return true;
                    }
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            return null;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The unbounded token list. Unlike the bounded form, an absent first item is not a failure:
    /// the cursor goes back to the start and true is returned with null lists, so an empty list is
    /// accepted. Pairs of separator and item are taken until one fails, and only whole pairs are
    /// kept.
    /// </summary>
    private bool? SeqUS<TParser>(in Fragment<Token> s,
        ref SeqData<TParser> data,
        out IList<Token>? itemList, out IList<Token>? sepList
        )
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                if(!cursor.c.MoveNext())
                    break;
                if(!MatchKind(cursor.c.Value, data.Item))
                {
                    MλFailed(cursor.c.Value!);
                    break;
                }

                MλMatched(cursor.c.Value!);
                MatcherOps.AddBinding(ref itemList, cursor.c.Value!);

                int lastItemCount = 0, lastSepCount = 0;
                while(true)
                {
                    cursor.c.Save();
                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);
                    MatcherOps.AddBinding(ref sepList, cursor.c.Value!);

                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Item))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);
                    MatcherOps.AddBinding(ref itemList, cursor.c.Value!);

                    cursor.c.Commit();
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                cursor.c.Rollback();
                cursor.c.Save();
                // Reaching the end of input right after the last item ends the list without a
                // dangling-separator check.
                if(!cursor.c.MoveNext())
                {
                    cursor.c.SyncParent();
                    return true;
                }

                len = sepList?.Count ?? 0;
                if(data.AllowDanglingSeparator && itemList is not null)
                {
                    if(MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλMatched(cursor.c.Value!);
                        MatcherOps.AddBinding(ref sepList, cursor.c.Value!);
                        cursor.c.SyncParent();
                        return true;
                    }
                    MλFailed(cursor.c.Value!);
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            // Zero items is a valid unbounded list, hence true.
            cursor.c.Reset(pos);
            itemList = null;
            sepList = null;
            return true;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The unbounded list with delegate separators. lastItemCount and lastSepCount are refreshed
    /// only after a whole pair, so a separator without a following item is trimmed away.
    /// </summary>
    private bool? SeqUS2<TParser>(in Fragment<Token> s,
        ref SeqData<TParser> data,
        out IList<Token>? itemList, out IList<Token>? sepList
        )
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                if(!cursor.c.MoveNext())
                    break;
                if(!MatchKind(cursor.c.Value, data.Item))
                {
                    MλFailed(cursor.c.Value!);
                    break;
                }

                MλMatched(cursor.c.Value!);
                MatcherOps.AddBinding(ref itemList, cursor.c.Value!);

                Token? sep;
                int lastItemCount = itemList?.Count ?? 0, lastSepCount = sepList?.Count ?? 0;
                while(true)
                {
                    cursor.c.Save();
                    sep = data.ParseSeparator!(data.Parser, cursor.c.CreateFragment());
                    if(sep is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref sepList, sep);

                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Item))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);
                    MatcherOps.AddBinding(ref itemList, cursor.c.Value!);

                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                cursor.c.Save();

                len = sepList?.Count ?? 0;

                if(Test(data.AllowDanglingSeparator && itemList is not null) is not null)
                {
                    cursor.c.Save();
                    sep = data.ParseSeparator!(data.Parser, cursor.c.CreateFragment());
                    if(sep is null)
                        cursor.c.Rollback();
                    else
                    {
                        cursor.c.Sync();
                        cursor.c.Commit();
                        MatcherOps.AddBinding(ref sepList, sep);
                        cursor.c.SyncParent();
                        return true;
                    }
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            itemList = null;
            sepList = null;
            return true;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The unbounded separated list whose items come from data.MatchItem, which can substitute
    /// error nodes. The first call passes no separator; later calls pass the separator just
    /// matched, so recovery can place an error after it. Separators are single tokens of kind
    /// data.Separator.
    /// </summary>
    private bool? SeqUSEH<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList, out IList<Token>? sepList
        )
        where T : class, ICompound
        where TData : struct, ISeqDataWithSeparatorAndEH<T>
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                T? item;

                cursor.c.Save();
                // null tells MatchItem this is the first position, where a separator in place of
                // an item triggers its dangling-separator recovery.
                item = data.MatchItem(cursor.c.CreateFragment(), null);
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                int lastItemCount = 0, lastSepCount = 0;
                while(true)
                {
                    cursor.c.Save();
                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);
                    Token sep = cursor.c.Value!;
                    MatcherOps.AddBinding(ref sepList, sep);

                    cursor.c.Save();
                    // The separator just bound is passed along, so a failed item can be replaced
                    // by an error node placed after it.
                    item = data.MatchItem(cursor.c.CreateFragment(), sep);
                    if(item is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref itemList, item);

                    cursor.c.Commit();
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                cursor.c.Rollback();
                cursor.c.Save();
                if(!cursor.c.MoveNext())
                {
                    cursor.c.SyncParent();
                    return true;
                }

                len = sepList?.Count ?? 0;

                if(data.AllowDanglingSeparator && itemList is not null)
                {
                    if(MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλMatched(cursor.c.Value!);
                        MatcherOps.AddBinding(ref sepList, cursor.c.Value!);
                        cursor.c.SyncParent();
                        return true;
                    }
                    MλFailed(cursor.c.Value!);
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            itemList = null;
            sepList = null;
            return true;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// Works like SeqUSEH, but separators come from data.MatchSeparator and are committed before
    /// the next item is tried.
    /// </summary>
    private bool? SeqUS2EH<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList, out IList<Token>? sepList
        )
        where T : class, ICompound
        where TData : struct, ISeqDataWithSeparatorAndEH<T>
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                T? item;

                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment(), null);
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                Token? sep;
                int lastItemCount = itemList?.Count ?? 0, lastSepCount = sepList?.Count ?? 0;
                while(true)
                {
                    cursor.c.Save();
                    sep = data.MatchSeparator(cursor.c.CreateFragment());
                    if(sep is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref sepList, sep);

                    cursor.c.Save();
                    item = data.MatchItem(cursor.c.CreateFragment(), sep);
                    if(item is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref itemList, item);

                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                cursor.c.Save();

                len = sepList?.Count ?? 0;

                if(Test(data.AllowDanglingSeparator && itemList is not null) is not null)
                {
                    cursor.c.Save();
                    sep = data.MatchSeparator(cursor.c.CreateFragment());
                    if(sep is null)
                        cursor.c.Rollback();
                    else
                    {
                        cursor.c.Sync();
                        cursor.c.Commit();
                        MatcherOps.AddBinding(ref sepList, sep);
                        cursor.c.SyncParent();
                        return true;
                    }
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            itemList = null;
            sepList = null;
            return true;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The bounded form of SeqUSEH. maxCount is checked after each separator matches, and minCount
    /// after the loop; too few items returns null with nothing consumed. Error nodes from MatchItem
    /// count toward both limits.
    /// </summary>
    private bool? SeqBSEH<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList, out IList<Token>? sepList
        )
        where T : class, ICompound
        where TData : struct, ISeqDataWithSeparatorAndEH<T>
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        Slice<Token> orig = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                T? item;

                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment(), null);
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                int i = cursor.c.RootIndex + 1;
                int lastItemCount = 0, lastSepCount = 0;
                while(true)
                {
                    cursor.c.Save();
                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);
                    Token sep = cursor.c.Value!;

                    if(!data.CheckMaxCount())
                        break;

                    MatcherOps.AddBinding(ref sepList, sep);

                    cursor.c.Save();
                    item = data.MatchItem(cursor.c.CreateFragment(), sep);
                    if(item is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref itemList, item);

                    cursor.c.Commit();
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                cursor.c.Rollback();
                cursor.c.CreateSlice(i, ref orig);

                if(!data.CheckMinCount())
                    break;

                cursor.c.Save();
                if(!cursor.c.MoveNext())
                {
                    cursor.c.SyncParent();
                    return true;
                }

                len = sepList?.Count ?? 0;

                if(data.AllowDanglingSeparator && itemList is not null)
                {
                    if(MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλMatched(cursor.c.Value!);
                        MatcherOps.AddBinding(ref sepList, cursor.c.Value!);
                        cursor.c.SyncParent();
                        return true;
                    }
                    MλFailed(cursor.c.Value!);
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            return null;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The bounded form with delegate separators and recovering items. The separator is committed
    /// before the max check.
    /// </summary>
    private bool? SeqBS2EH<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList, out IList<Token>? sepList
        )
        where T : class, ICompound
        where TData : struct, ISeqDataWithSeparatorAndEH<T>
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        Slice<Token> orig = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                T? item;

                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment(), null);
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                int i = cursor.c.RootIndex + 1;
                Token? sep;
                int lastItemCount = itemList?.Count ?? 0, lastSepCount = sepList?.Count ?? 0;
                while(true)
                {
                    cursor.c.Save();
                    sep = data.MatchSeparator(cursor.c.CreateFragment());
                    if(sep is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    if(!data.CheckMaxCount())
                        break;

                    MatcherOps.AddBinding(ref sepList, sep);

                    cursor.c.Save();
                    item = data.MatchItem(cursor.c.CreateFragment(), sep);
                    if(item is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref itemList, item);

                    cursor.c.CreateSlice(i, ref orig);

                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                if(!data.CheckMinCount())
                    break;

                cursor.c.Save();

                len = sepList?.Count ?? 0;

                if(Test(data.AllowDanglingSeparator && itemList is not null) is not null)
                {
                    cursor.c.Save();
                    sep = data.MatchSeparator(cursor.c.CreateFragment());
                    if(sep is null)
                        cursor.c.Rollback();
                    else
                    {
                        cursor.c.Sync();
                        cursor.c.Commit();
                        MatcherOps.AddBinding(ref sepList, sep);
                        cursor.c.SyncParent();
                        return true;
                    }
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            return null;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// Maps true to a non-null marker and false to null.
    /// </summary>
    private static object? Test(bool f)
    {
        return f ? "" : null;
    }

    /// <summary>
    /// The unbounded list of parsed items with single-token separators. Each item is tried on its
    /// own saved fragment and synced into the cursor only when it parses.
    /// </summary>
    private bool? SeqUS<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList, out IList<Token>? sepList
        )
        where T : class, ICompound
        where TData : struct, ISeqDataWithSeparator<T>
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                T? item;

                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment());
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                // Sync moves the outer cursor past the tokens the item consumed, and Commit drops
                // the save point.
                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                int lastItemCount = 0, lastSepCount = 0;
                while(true)
                {
                    cursor.c.Save();
                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);
                    MatcherOps.AddBinding(ref sepList, cursor.c.Value!);

                    cursor.c.Save();
                    item = data.MatchItem(cursor.c.CreateFragment());
                    if(item is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref itemList, item);

                    cursor.c.Commit();
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                cursor.c.Rollback();
                cursor.c.Save();
                if(!cursor.c.MoveNext())
                {
                    cursor.c.SyncParent();
                    return true;
                }

                len = sepList?.Count ?? 0;

                if(data.AllowDanglingSeparator && itemList is not null)
                {
                    if(MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλMatched(cursor.c.Value!);
                        MatcherOps.AddBinding(ref sepList, cursor.c.Value!);
                        cursor.c.SyncParent();
                        return true;
                    }
                    MλFailed(cursor.c.Value!);
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            itemList = null;
            sepList = null;
            return true;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The unbounded list in which both the items and the separators come from delegates.
    /// </summary>
    private bool? SeqUS2<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList, out IList<Token>? sepList
        )
        where T : class, ICompound
        where TData : struct, ISeqDataWithSeparator<T>
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                T? item;

                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment());
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                Token? sep;
                int lastItemCount = itemList?.Count ?? 0, lastSepCount = sepList?.Count ?? 0;
                while(true)
                {
                    cursor.c.Save();
                    sep = data.MatchSeparator(cursor.c.CreateFragment());
                    if(sep is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref sepList, sep);

                    cursor.c.Save();
                    item = data.MatchItem(cursor.c.CreateFragment());
                    if(item is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref itemList, item);

                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                cursor.c.Save();

                len = sepList?.Count ?? 0;

                if(Test(data.AllowDanglingSeparator && itemList is not null) is not null)
                {
                    cursor.c.Save();
                    sep = data.MatchSeparator(cursor.c.CreateFragment());
                    if(sep is null)
                        cursor.c.Rollback();
                    else
                    {
                        cursor.c.Sync();
                        cursor.c.Commit();
                        MatcherOps.AddBinding(ref sepList, sep);
                        cursor.c.SyncParent();
                        return true;
                    }
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            itemList = null;
            sepList = null;
            return true;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The bounded list of parsed items with single-token separators. The data struct's MatchItem
    /// keeps the count, so CheckMaxCount before each separator sees every item parsed so far.
    /// </summary>
    private bool? SeqBS<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList, out IList<Token>? sepList
        )
        where T : class, ICompound
        where TData : struct, ISeqDataWithSeparator<T>
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        Slice<Token> orig = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                T? item;

                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment());
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                int i = cursor.c.RootIndex + 1;
                int lastItemCount = 0, lastSepCount = 0;
                while(true)
                {
                    cursor.c.Save();
                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                    if(!cursor.c.MoveNext())
                        break;
                    if(!MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλFailed(cursor.c.Value!);
                        break;
                    }

                    MλMatched(cursor.c.Value!);

                    if(!data.CheckMaxCount())
                        break;

                    MatcherOps.AddBinding(ref sepList, cursor.c.Value!);

                    cursor.c.Save();
                    item = data.MatchItem(cursor.c.CreateFragment());
                    if(item is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref itemList, item);

                    cursor.c.Commit();
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                cursor.c.Rollback();
                cursor.c.CreateSlice(i, ref orig);

                if(!data.CheckMinCount())
                    break;

                cursor.c.Save();
                if(!cursor.c.MoveNext())
                {
                    cursor.c.SyncParent();
                    return true;
                }

                len = sepList?.Count ?? 0;

                if(data.AllowDanglingSeparator && itemList is not null)
                {
                    if(MatchKind(cursor.c.Value, data.Separator))
                    {
                        MλMatched(cursor.c.Value!);
                        MatcherOps.AddBinding(ref sepList, cursor.c.Value!);
                        cursor.c.SyncParent();
                        return true;
                    }
                    MλFailed(cursor.c.Value!);
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            return null;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// The bounded list with delegate items and separators. It returns null when the first item is
    /// absent or minCount is not reached.
    /// </summary>
    private bool? SeqBS2<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList, out IList<Token>? sepList
        )
        where T : class, ICompound
        where TData : struct, ISeqDataWithSeparator<T>
    {
        itemList = null;
        sepList = null;
        CursorForFragment<Token> cursor = default;
        Slice<Token> orig = default;
        int len = 0;

        if(s.MλAlloc(ref cursor))
        {
            int pos = cursor.c.RootIndex;
            do
            {
                T? item;

                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment());
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                int i = cursor.c.RootIndex + 1;
                Token? sep;
                int lastItemCount = itemList?.Count ?? 0, lastSepCount = sepList?.Count ?? 0;
                while(true)
                {
                    cursor.c.Save();
                    sep = data.MatchSeparator(cursor.c.CreateFragment());
                    if(sep is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    if(!data.CheckMaxCount())
                        break;

                    MatcherOps.AddBinding(ref sepList, sep);

                    cursor.c.Save();
                    item = data.MatchItem(cursor.c.CreateFragment());
                    if(item is null)
                    {
                        cursor.c.Rollback();
                        break;
                    }

                    cursor.c.Sync();
                    cursor.c.Commit();

                    MatcherOps.AddBinding(ref itemList, item);

                    cursor.c.CreateSlice(i, ref orig);

                    lastItemCount = itemList?.Count ?? 0;
                    lastSepCount = sepList?.Count ?? 0;
                }

                MatcherOps.SetLength(itemList, lastItemCount);
                MatcherOps.SetLength(sepList, lastSepCount);

                if(!data.CheckMinCount())
                    break;

                cursor.c.Save();

                len = sepList?.Count ?? 0;

                if(Test(data.AllowDanglingSeparator && itemList is not null) is not null)
                {
                    cursor.c.Save();
                    sep = data.MatchSeparator(cursor.c.CreateFragment());
                    if(sep is null)
                        cursor.c.Rollback();
                    else
                    {
                        cursor.c.Sync();
                        cursor.c.Commit();
                        MatcherOps.AddBinding(ref sepList, sep);
                        cursor.c.SyncParent();
                        return true;
                    }
                }

                cursor.c.Restore();
                MatcherOps.SetLength(sepList, len);
                cursor.c.SyncParent();
                return true;
            } while(false);

            cursor.c.Reset(pos);
            return null;
        }

        cursor.c.Restore();
        MatcherOps.SetLength(sepList, len);
        cursor.c.SyncParent();
        return true;
    }

    /// <summary>
    /// Parses a plain list without separators. Items are parsed until MatchItem yields null, and
    /// the list, even an empty one, is always accepted. With SeqDataEH, an item may be an error
    /// node from recovery.
    /// </summary>
    private bool? SeqUEH<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList
        )
            where T : class, ICompound
            where TData : struct, ISeqData<T>
    {
        itemList = null;
        CursorForFragment<Token> cursor = default;
        int pos = 0;

        if(s.MλAlloc(ref cursor))
        {
            pos = cursor.c.RootIndex;
            T? item;
            // itemList is still null here, so len starts at 0, and it is refreshed after every
            // accepted item.
            int len = itemList?.Count ?? 0;
            while(true)
            {
                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment());
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                len = itemList?.Count ?? 0;
            }

            MatcherOps.SetLength(itemList, len);

            cursor.c.SyncParent();
            return true;
        }

        // Reached when no cursor could be allocated; the result is then true with a null list.
        cursor.c.Reset(pos);
        itemList = null;
        return true;
    }

    /// <summary>
    /// The bounded plain list. MatchItem enforces maxCount by refusing further items once the count
    /// reaches it. minCount is checked after the loop, and falling short rewinds the cursor and
    /// returns null.
    /// </summary>
    private bool? SeqBEH<T, TData>(in Fragment<Token> s,
        ref TData data,
        out IList<T>? itemList
        )
            where T : class, ICompound
            where TData : struct, ISeqData<T>
    {
        itemList = null;
        CursorForFragment<Token> cursor = default;
        int pos = 0;

        if(s.MλAlloc(ref cursor))
        {
            pos = cursor.c.RootIndex;
            int i = cursor.c.RootIndex + 1;
            Slice<Token> orig = default;
            T? item;
            int len = itemList?.Count ?? 0;
            while(true)
            {
                cursor.c.Save();
                item = data.MatchItem(cursor.c.CreateFragment());
                if(item is null)
                {
                    cursor.c.Rollback();
                    break;
                }

                cursor.c.Sync();
                cursor.c.Commit();

                MatcherOps.AddBinding(ref itemList, item);

                cursor.c.CreateSlice(i, ref orig);

                len = itemList?.Count ?? 0;
            }

            MatcherOps.SetLength(itemList, len);

            if(data.CheckMinCount())
            {
                cursor.c.SyncParent();
                return true;
            }
        }

        cursor.c.Reset(pos);
        return null;
    }
    #endregion Seq

    /// <summary>
    /// A start sequence made of the token that just opened a nesting pair. Its last index is the
    /// fragment's index 0 rather than -1. AdvanceSeq therefore passes the fragment's tokens up to
    /// index 0 through Matches before it tests the follow set.
    /// </summary>
    private struct LeadingTokenStartSequence(Token? start) : IStartSequence
    {
        public Token? this[int index] => index == 0 ? start : null;

        public int Length => start is null ? 0 : 1;

        public int GetLastIndex(in Fragment<Token> s) => start is null ? -1 : s.GetIndex(0);

        public void PrependTo(Sequence.Builder<PlainAtom> seq, BaseParser parser)
        {
            // A null start prepends nothing.
            if(start is not null)
                seq.Insert(0, parser.CreateErrorAtom(start));
        }

        int IStartSequence.GetLastIndex(in Fragment<Token> s) => GetLastIndex(in s);
    }

    /// <summary>
    /// Holds zero or one leading token. Its last index is the fragment's index -1, so AdvanceSeq
    /// passes no fragment tokens beforehand and starts testing at the fragment's first token.
    /// </summary>
    private struct AtomicStartSequence(Token? start) : IStartSequence
    {
        public readonly Token? this[int index] => index == 0 ? start : null;

        public readonly int Length => start is null ? 0 : 1;

        public readonly int GetLastIndex(in Fragment<Token> s) => start is null ? -1 : s.GetIndex(-1);

        public readonly void PrependTo(Sequence.Builder<PlainAtom> seq, BaseParser parser)
        {
            if(start is not null)
                seq.Insert(0, parser.CreateErrorAtom(start));
        }

        int IStartSequence.GetLastIndex(in Fragment<Token> s) => GetLastIndex(in s);
    }

    /// <summary>
    /// Leading tokens given as an array. Its last index is always the fragment's index -1, even for
    /// an empty array, so no fragment tokens are passed beforehand.
    /// </summary>
    private struct ArrayStartSequence(Token[] start) : IStartSequence
    {
        public readonly Token? this[int index] => start.Length > index ? start[index] : null;

        public readonly int Length => start.Length;

        public readonly int GetLastIndex(in Fragment<Token> s) => s.GetIndex(-1);

        public readonly void PrependTo(Sequence.Builder<PlainAtom> seq, BaseParser parser)
        {
            // Opens Length empty slots at the front and fills them in array order. For three
            // tokens, slots 0 to 2 receive them and the skipped atoms follow from slot 3.
            var Length = start.Length;
            seq.InsertEmptyItems(0, Length);
            for(int i = 0; i < Length; i++)
                seq[i] = parser.CreateErrorAtom(start[i]);
        }

        int IStartSequence.GetLastIndex(in Fragment<Token> s) => GetLastIndex(in s);
    }

    /// <summary>
    /// Leading tokens taken from the fragment itself, with skipping resumed after the slice.
    /// Example: StartIndex 4 and Count 3 give last index 6, so AdvanceSeq passes fragment positions
    /// up to 6 before it tests the follow set.
    /// </summary>
    private struct SlicedStartSequence(in Slice<Token> tokens) : IStartSequence
    {
        private Slice<Token> tokens = tokens;

        public readonly Token? this[int index] => tokens[index];

        public readonly int Length => tokens.Count;

        public readonly int GetLastIndex(in Fragment<Token> s) => tokens.StartIndex + tokens.Count - 1;

        public readonly void PrependTo(Sequence.Builder<PlainAtom> seq, BaseParser parser)
        {
            var Length = tokens.Count;
            seq.InsertEmptyItems(0, Length);
            for(int i = 0; i < Length; i++)
                seq[i] = parser.CreateErrorAtom(tokens[i]);
        }

        int IStartSequence.GetLastIndex(in Fragment<Token> s) => GetLastIndex(in s);
    }

    /// <summary>
    /// Decides when a part of a partitioned input is large enough. The total size is split into
    /// equal shares, and a tolerance lets a part count as complete slightly before its full share
    /// is read.
    /// </summary>
    protected struct PartitionInfo
    {
        private readonly int partitionSize;
        private readonly int toleranceSize;
        private readonly Buffer buffer;
        internal int Mark;

        internal PartitionInfo(long nonPartitionedSize, int partitionSize, double tolerancePercent, Buffer buffer)
        {
            // partitionSize must be positive, and tolerancePercent must be a fraction in (0, 1].
            if(partitionSize <= 0)
                throw new ArgumentException("partitionSize must greater than 0.");
            if(tolerancePercent > 1d || tolerancePercent <= 0d)
                throw new ArgumentException("Percent of tolerance must be between 1 and 100", nameof(tolerancePercent));

            // Ceiling division, never below 1. Example: 1,000,000 bytes with 256,000-byte parts
            // gives 3 with remainder 232,000, so 4 parts.
            long partCount = Math.Max(1L, nonPartitionedSize / partitionSize + (nonPartitionedSize % partitionSize == 0L ? 0 : 1));
            if(partCount == 1L)
            {
                // A single part covers everything and gets no tolerance, so a zero-length input
                // completes as soon as any byte is read.
                this.partitionSize = (int)nonPartitionedSize;
                toleranceSize = 0;
            }
            else
            {
                // The requested size is replaced by an even share. In the example, 1,000,000 / 4
                // gives 250,000 bytes per part and, at 0.1, a tolerance of 25,000.
                this.partitionSize = partitionSize = (int)(nonPartitionedSize / partCount);
                toleranceSize = (int)(partitionSize * tolerancePercent);
            }
            this.buffer = buffer;
            Mark = 0;
        }

        /// <summary>
        /// A part is complete once the bytes read since Mark plus the tolerance exceed the share.
        /// In the example, that means more than 225,000 bytes past Mark.
        /// </summary>
        public bool IsPartComplete() => buffer.Pos - Mark + toleranceSize > partitionSize;
    }

    /// <summary>
    /// Settings and a running count for the token-kind workers. It is passed by ref, so increments
    /// of Count survive between the checks. Parser is null for kind-only sequences, and Separator
    /// is -1 when a delegate parses separators.
    /// </summary>
    private struct SeqData<TParser>
    {
        public readonly TParser Parser;
        public readonly int Item;
        public readonly int Separator;
        public readonly SequenceSeparatorParser<TParser>? ParseSeparator;
        public readonly bool AllowDanglingSeparator;
        public readonly int MinCount;
        public readonly int MaxCount;

        public int Count;

        public SeqData(TParser parser,
            int item, int separator,
            SequenceSeparatorParser<TParser>? parseSeparator,
            bool allowDanglingSeparator,
            int minCount, int maxCount)
        {
            Parser = parser;
            // minCount must be non-negative and not above maxCount. A violation throws before any
            // parsing starts.
            if(minCount < 0)
                throw new ArgumentException("Value must be positive.", nameof(minCount));
            if(minCount > maxCount)
                throw new ArgumentException($"Value must be >= {minCount}.", nameof(maxCount));
            Item = item;
            Separator = separator;
            ParseSeparator = parseSeparator;
            AllowDanglingSeparator = allowDanglingSeparator;
            MinCount = minCount;
            MaxCount = maxCount;
            Count = 0;
        }

        /// <summary>
        /// CheckMaxCount allows another item while Count is below MaxCount, and CheckMinCount
        /// accepts once Count reaches MinCount.
        /// </summary>
        public bool CheckMaxCount() => Count < MaxCount;
        public bool CheckMinCount() => Count >= MinCount;
    }

    /// <summary>
    /// The adapter for parsed items. MatchItem runs parseItem and counts each non-null result, so
    /// the count tracks accepted items without the workers touching it. Only the delegate-separator
    /// workers reach MatchSeparator, and those are chosen only when a separator delegate was given.
    /// </summary>
    private struct SeqDataS<TItem, TParser> : ISeqDataWithSeparator<TItem> where TItem : class
    {
        private readonly TParser parser;

        private readonly SequenceElementParser<TItem, TParser> parseItem;
        private readonly int separator;
        private readonly SequenceSeparatorParser<TParser>? ParseSeparator;

        private readonly bool allowDanglingSeparator;
        private readonly int minCount;
        private readonly int maxCount;

        private int count;

        public SeqDataS(TParser parser, SequenceElementParser<TItem, TParser> parseItem,
            int separator, SequenceSeparatorParser<TParser>? parseSeparator,
            bool allowDanglingSeparator,
            int minCount, int maxCount)
        {
            if(minCount < 0)
                throw new ArgumentException("Value must be positive.", nameof(minCount));
            if(minCount > maxCount)
                throw new ArgumentException($"Value must be >= {minCount}.", nameof(maxCount));
            this.parseItem = parseItem;
            this.separator = separator;
            ParseSeparator = parseSeparator;
            this.parser = parser;
            this.allowDanglingSeparator = allowDanglingSeparator;
            this.minCount = minCount;
            this.maxCount = maxCount;
            count = 0;
        }

        public int Separator => separator;

        public bool AllowDanglingSeparator => allowDanglingSeparator;

        public TItem? MatchItem(in Fragment<Token> input)
        {
            var item = parseItem(parser, input);
            if(item is not null) count++;
            return item;
        }

        public Token? MatchSeparator(in Fragment<Token> input)
        {
            return ParseSeparator!(parser, input);
        }

        public bool CheckMaxCount() => count < maxCount;

        public bool CheckMinCount() => count >= minCount;

        Token? ISeqDataWithSeparator<TItem>.MatchSeparator(in Fragment<Token> input)
            => MatchSeparator(in input);

        TItem? ISeqDataWithSeparator<TItem>.MatchItem(in Fragment<Token> input) => MatchItem(in input);
    }

    /// <summary>
    /// Works like SeqDataS, with the caller's data passed to every item call and separator call.
    /// </summary>
    private struct SeqDataSD<TItem, TParser, TData> : ISeqDataWithSeparator<TItem> where TItem : class
    {
        private readonly TParser parser;
        private readonly TData data;
        private readonly SequenceElementParser<TItem, TParser, TData> parseItem;
        private readonly int separator;
        private readonly SequenceSeparatorParser<TParser, TData>? parseSeparator;

        private readonly bool allowDanglingSeparator;
        private readonly int minCount;
        private readonly int maxCount;

        private int count;

        public SeqDataSD(TParser parser, TData data,
            SequenceElementParser<TItem, TParser, TData> parseItem,
            int separator, SequenceSeparatorParser<TParser, TData>? parseSeparator,
            bool allowDanglingSeparator,
            int minCount, int maxCount)
        {
            if(minCount < 0)
                throw new ArgumentException("Value must be positive.", nameof(minCount));
            if(minCount > maxCount)
                throw new ArgumentException($"Value must be >= {minCount}.", nameof(maxCount));
            this.parser = parser;
            this.data = data;
            this.parseItem = parseItem;
            this.separator = separator;
            this.parseSeparator = parseSeparator;
            this.allowDanglingSeparator = allowDanglingSeparator;
            this.minCount = minCount;
            this.maxCount = maxCount;
            count = 0;
        }

        public bool CheckMaxCount() => count < maxCount;

        public bool CheckMinCount() => count >= minCount;

        public int Separator => separator;

        public bool AllowDanglingSeparator => allowDanglingSeparator;

        public TItem? MatchItem(in Fragment<Token> input)
        {
            var item = parseItem(parser, input, data);
            if(item is not null) count++;
            return item;
        }

        public Token? MatchSeparator(in Fragment<Token> input)
        {
            return parseSeparator!(parser, input, data);
        }

        Token? ISeqDataWithSeparator<TItem>.MatchSeparator(in Fragment<Token> input)
            => MatchSeparator(in input);

        TItem? ISeqDataWithSeparator<TItem>.MatchItem(in Fragment<Token> input) => MatchItem(in input);
    }

    /// <summary>
    /// An item adapter that can substitute error nodes. A recovered or synthesised error node
    /// counts as an item, so it counts toward minCount and maxCount and ends up in the item list.
    /// </summary>
    private struct SeqDataSEH<TItem, TParser, TError>
        : ISeqDataWithSeparatorAndEH<TItem>
        where TItem : class, ICompound
        where TParser : BaseParser
        where TError : class, TItem
    {
        private readonly SequenceElementParser<TItem, TParser> parseItem;
        private readonly int separator;
        private readonly SequenceSeparatorParser<TParser>? parseSeparator;

        private readonly TParser parser;

        private readonly bool allowDanglingSeparator;
        private readonly int minCount;
        private readonly int maxCount;

        private readonly RecoverySetup recovery;
        private readonly Factory<TError> factory;

        private int count;

        public SeqDataSEH(TParser parser, SequenceElementParser<TItem, TParser> parseItem,
            int separator, SequenceSeparatorParser<TParser>? parseSeparator,
            bool allowDanglingSeparator,
            int minCount, int maxCount,
            RecoverySetup recovery,
            Factory<TError> factory)
        {
            if(minCount < 0)
                throw new ArgumentException("Value must be positive.", nameof(minCount));
            if(minCount > maxCount)
                throw new ArgumentException($"Value must be >= {minCount}.", nameof(maxCount));
            this.parser = parser;
            this.parseItem = parseItem;
            this.separator = separator;
            this.parseSeparator = parseSeparator;
            this.allowDanglingSeparator = allowDanglingSeparator;
            this.minCount = minCount;
            this.maxCount = maxCount;
            this.recovery = recovery;
            this.factory = factory;
            count = 0;
        }

        /// <summary>
        /// prev is read before parseItem runs, so it is the last token matched before this item was
        /// attempted. A parsed item is counted and returned. After a separator, a failed item is
        /// recovered unless dangling separators are allowed with an empty start set: TryRecover
        /// comes first, then an empty error node right after the separator when the follow set
        /// matches at top level. At the first position, a separator in place of an item yields an
        /// error node located at prev.
        /// </summary>
        public TItem? MatchItem(in Fragment<Token> input, Token? matchedSeparator)
        {
            var prev = parser.lastMatchedToken;
            var item = parseItem(parser, input);
            if(item is not null)
            {
                count++;
                return item;
            }
            if(matchedSeparator is not null)
            {
                // With dangling separators allowed and an empty start set, an absent item after a
                // separator simply ends the list.
                if(!allowDanglingSeparator || !recovery.Start.IsEmpty)
                {
                    if((item = (TItem?)parser.TryRecover(in input, recovery, factory)) is not null)
                        count++;
                    else if(input.GetCount(1) >= 1
                        && recovery.Follow.Match(input[0].kind, true, in input, 0))
                    {
                        // This err skips the token and may be false positive because
                        // the rest of the sequence may rely in this separator being not dangling;
                        // this is done at this stage because parser goes immediately on and create a copy of parsing source.

                        item = (TItem?)factory.CreateErrorNode(ref parser.CreateLocationInfo(matchedSeparator, out var _, atEnd: true));
                        count++;
                        // The error column points just past the separator: a ',' at column 10
                        // gives column 11.
                        int col = matchedSeparator.col + matchedSeparator.val.Length;
                        ParseError error = new(recovery.Code, matchedSeparator.line, col,
                            parser.GetErrorMessage(recovery.Code, recovery.ExprKind, matchedSeparator.line, col, matchedSeparator),
                            item);
                        parser.AddError(in error);
                    }
                }
            }
            else
            {
                // recovering from a missing item because of a dangling separator
                if(input.GetCount(1) >= 1
                    && input[0] is Token tk
                    && tk.kind == separator)
                {
                    // The node is placed at the end of the previous matched token, or at the start
                    // of the separator itself when nothing was matched yet.
                    bool atEnd = true;
                    if(prev is null)
                    {
                        prev = input[0];
                        atEnd = false;
                    }
                    item = (TItem?)factory.CreateErrorNode(ref parser.CreateLocationInfo(prev, out var _, atEnd));
                    count++;
                    
                    ParseError error = new(recovery.Code, tk.line, tk.col,
                        parser.GetErrorMessage(recovery.Code, recovery.ExprKind, tk.line, tk.col, tk),
                        item);
                    parser.AddError(in error);
                }
            }

            return item;
        }

        public Token? MatchSeparator(in Fragment<Token> input)
        {
            return parseSeparator!(parser, input);
        }

        public bool CheckMaxCount() => count < maxCount;

        public bool CheckMinCount() => count >= minCount;

        public int Separator => separator;

        public bool AllowDanglingSeparator => allowDanglingSeparator;

        TItem? ISeqDataWithSeparatorAndEH<TItem>.MatchItem(in Fragment<Token> input, Token? matchedSeparator)
            => MatchItem(input, matchedSeparator);

        Token? ISeqDataWithSeparatorAndEH<TItem>.MatchSeparator(in Fragment<Token> input)
            => MatchSeparator(in input);
    }

    /// <summary>
    /// Works like SeqDataSEH, with the caller's data passed to parseItem and to the separator
    /// delegate.
    /// </summary>
    private struct SeqDataSEHD<TItem, TParser, TData, TError>
        : ISeqDataWithSeparatorAndEH<TItem>
        where TItem : class, ICompound
        where TParser : BaseParser
        where TError : class, TItem
    {
        private readonly TParser parser;
        private readonly TData data;
        private readonly SequenceElementParser<TItem, TParser, TData> parseItem;
        private readonly int separator;
        private readonly SequenceSeparatorParser<TParser, TData>? parseSeparator;

        private readonly bool allowDanglingSeparator;
        private readonly int minCount;
        private readonly int maxCount;

        private readonly RecoverySetup recovery;
        private readonly Factory<TError> factory;

        private int count;

        public SeqDataSEHD(TParser parser, TData data,
            SequenceElementParser<TItem, TParser, TData> parseItem,
            int separator, SequenceSeparatorParser<TParser, TData>? parseSeparator,
            bool allowDanglingSeparator,
            int minCount, int maxCount,
            RecoverySetup recovery,
            Factory<TError> factory)
        {
            if(minCount < 0)
                throw new ArgumentException("Value must be positive.", nameof(minCount));
            if(minCount > maxCount)
                throw new ArgumentException($"Value must be >= {minCount}.", nameof(maxCount));
            this.parser = parser;
            this.data = data;
            this.parseItem = parseItem;
            this.separator = separator;
            this.parseSeparator = parseSeparator;
            this.allowDanglingSeparator = allowDanglingSeparator;
            this.minCount = minCount;
            this.maxCount = maxCount;
            this.recovery = recovery;
            this.factory = factory;
            count = 0;
        }

        /// <summary>
        /// Follows the same recovery rules as SeqDataSEH.MatchItem; only the item call differs, by
        /// passing data.
        /// </summary>
        public TItem? MatchItem(in Fragment<Token> input, Token? matchedSeparator)
        {
            var prev = parser.lastMatchedToken;
            var item = parseItem(parser, input, data);
            if(item is not null)
            {
                count++;
                return item;
            }

            if(matchedSeparator is not null)
            {
                if(!allowDanglingSeparator || !recovery.Start.IsEmpty)
                {
                    if((item = (TItem?)parser.TryRecover(in input, recovery, factory)) is not null)
                        count++;
                    else if(input.GetCount(1) >= 1
                        && recovery.Follow.Match(input[0].kind, true, in input, 0))
                    {
                        // This err skips the token and may be false positive because
                        // the rest of the sequence may rely in this separator being not dangling;
                        // this is done at this stage because parser goes immediately on and create a copy of parsing source.

                        item = (TItem?)factory.CreateErrorNode(ref parser.CreateLocationInfo(matchedSeparator, out var _, atEnd: true));
                        count++;
                        int col = matchedSeparator.col + matchedSeparator.val.Length;
                        ParseError error = new(recovery.Code, matchedSeparator.line, col,
                            parser.GetErrorMessage(recovery.Code, recovery.ExprKind, matchedSeparator.line, col, matchedSeparator),
                            item);
                        parser.AddError(in error);
                    }
                }
            }
            else
            {
                // recovering from a missing item because of a dangling separator
                if(input.GetCount(1) >= 1
                    && input[0] is Token tk
                    && tk.kind == separator)
                {
                    bool atEnd = true;
                    if(prev is null)
                    {
                        prev = input[0];
                        atEnd = false;
                    }
                    item = (TItem?)factory.CreateErrorNode(ref parser.CreateLocationInfo(prev, out var _, atEnd));
                    count++;
                    
                    ParseError error = new(recovery.Code, tk.line, tk.col,
                        parser.GetErrorMessage(recovery.Code, recovery.ExprKind, tk.line, tk.col, tk),
                        item);
                    parser.AddError(error);
                }
            }

            return item;
        }

        public Token? MatchSeparator(in Fragment<Token> input)
        {
            return parseSeparator!(parser, input, data);
        }

        public bool CheckMaxCount() => count < maxCount;

        public bool CheckMinCount() => count >= minCount;

        public int Separator => separator;

        public bool AllowDanglingSeparator => allowDanglingSeparator;

        TItem? ISeqDataWithSeparatorAndEH<TItem>.MatchItem(in Fragment<Token> input, Token? matchedSeparator)
            => MatchItem(input, matchedSeparator);

        Token? ISeqDataWithSeparatorAndEH<TItem>.MatchSeparator(in Fragment<Token> input)
            => MatchSeparator(in input);
    }

    /// <summary>
    /// An item adapter for separator-less lists with recovery.
    /// </summary>
    private struct SeqDataEH<TItem, TParser, TError> : ISeqData<TItem>
        where TItem : class, ICompound
        where TParser : BaseParser
        where TError : class, TItem
    {
        private readonly TParser parser;

        private readonly SequenceElementParser<TItem, TParser> parseItem;

        private readonly int minCount;
        private readonly int maxCount;

        private readonly RecoverySetup recovery;
        private readonly Factory<TError> factory;

        private int count;

        public SeqDataEH(
            TParser parser,
            SequenceElementParser<TItem, TParser> parseItem,
            int minCount, int maxCount,
            RecoverySetup recovery,
            Factory<TError> factory)
        {
            if(minCount < 0)
                throw new ArgumentException("Value must be positive.", nameof(minCount));
            if(minCount > maxCount)
                throw new ArgumentException($"Value must be >= {minCount}.", nameof(maxCount));
            this.parser = parser;
            this.parseItem = parseItem;
            this.minCount = minCount;
            this.maxCount = maxCount;
            this.recovery = recovery;
            this.factory = factory;
            count = 0;
        }

        /// <summary>
        /// Refuses further items once count equals maxCount, which is how SeqBEH bounds its list. A
        /// failed item is replaced through TryRecover only when the recovery start set is
        /// non-empty, and any non-null result is counted.
        /// </summary>
        public TItem? MatchItem(in Fragment<Token> input)
        {
            if(count == maxCount)
                return null;
            var item = parseItem(parser, input);
            if(item is not null
                || (!recovery.Start.IsEmpty
                    && (item = (TItem?)parser.TryRecover(in input, recovery, factory)) is not null))
                count++;
            return item;
        }

        public bool CheckMinCount() => count >= minCount;

        /// <summary>
        /// SeqUEH and SeqBEH never call this, because MatchItem enforces maxCount instead.
        /// </summary>
        public bool CheckMaxCount() => throw new NotSupportedException();

        TItem? ISeqData<TItem>.MatchItem(in Fragment<Token> input) => MatchItem(in input);
    }

    /// <summary>
    /// Works like SeqDataEH, with the caller's data passed to parseItem.
    /// </summary>
    private struct SeqDataEHD<TItem, TParser, TData, TError> : ISeqData<TItem>
        where TItem : class, ICompound
        where TParser : BaseParser
        where TError : class, TItem
    {
        private readonly TParser parser;
        private readonly TData data;

        private readonly SequenceElementParser<TItem, TParser, TData> parseItem;

        private readonly int minCount;
        private readonly int maxCount;

        private readonly RecoverySetup recovery;
        private readonly Factory<TError> factory;

        private int count;

        public SeqDataEHD(
            TParser parser,
            TData data,
            SequenceElementParser<TItem, TParser, TData> parseItem,
            int minCount, int maxCount,
            RecoverySetup recovery,
            Factory<TError> factory)
        {
            if(minCount < 0)
                throw new ArgumentException("Value must be positive.", nameof(minCount));
            if(minCount > maxCount)
                throw new ArgumentException($"Value must be >= {minCount}.", nameof(maxCount));
            this.parser = parser;
            this.data = data;
            this.parseItem = parseItem;
            this.minCount = minCount;
            this.maxCount = maxCount;
            this.recovery = recovery;
            this.factory = factory;
            count = 0;
        }

        public TItem? MatchItem(in Fragment<Token> input)
        {
            if(count == maxCount)
                return null;
            var item = parseItem(parser, input, data);
            if(item is not null
                || (!recovery.Start.IsEmpty
                    && (item = (TItem?)parser.TryRecover(in input, recovery, factory)) is not null))
                count++;
            return item;
        }

        public bool CheckMinCount() => count >= minCount;

        public bool CheckMaxCount() => throw new NotSupportedException();

        TItem? ISeqData<TItem>.MatchItem(in Fragment<Token> input) => MatchItem(in input);
    }

    /// <summary>
    /// The contract for the recovering separated workers. MatchItem also receives the separator
    /// just matched, or null for the first item.
    /// </summary>
    private interface ISeqDataWithSeparatorAndEH<TItem>
        where TItem : class
    {
        int Separator { get; }
        bool AllowDanglingSeparator { get; }
        TItem? MatchItem(in Fragment<Token> input, Token? matchedSeparator);
        Token? MatchSeparator(in Fragment<Token> input);
        bool CheckMaxCount();
        bool CheckMinCount();
    }

    /// <summary>
    /// The contract for the non-recovering separated workers over parsed items.
    /// </summary>
    private interface ISeqDataWithSeparator<TItem>
        where TItem : class
    {
        int Separator { get; }
        Token? MatchSeparator(in Fragment<Token> input);
        bool AllowDanglingSeparator { get; }
        TItem? MatchItem(in Fragment<Token> input);
        bool CheckMaxCount();
        bool CheckMinCount();
    }

    /// <summary>
    /// The contract for separator-less lists, whose workers call only MatchItem and CheckMinCount.
    /// </summary>
    private interface ISeqData<TItem>
        where TItem : class
    {
        TItem? MatchItem(in Fragment<Token> input);
        bool CheckMaxCount();
        bool CheckMinCount();
    }

    /// <summary>
    /// Runs the nested parser over the host fragment. A null result makes Nest roll back through
    /// HandleError.
    /// </summary>
    protected delegate TResult ParseCallback<out TResult, in TParser, in TContext>(TParser nestedParser, in Fragment<Token> s, TContext context);

    /// <summary>
    /// An item parser that returns the item, or null when none parses at the start of the fragment.
    /// </summary>
    protected delegate T SequenceElementParser<T, TParser>(TParser parser, Fragment<Token> s) where T : class;

    protected delegate T SequenceElementParser<T, TParser, TData>(TParser parser, Fragment<Token> s, TData data) where T : class;

    /// <summary>
    /// A separator parser that returns the separator token or null. It may consume several tokens
    /// of the fragment.
    /// </summary>
    protected delegate Token SequenceSeparatorParser<TParser>(TParser parser, Fragment<Token> s);

    protected delegate Token SequenceSeparatorParser<TParser, TData>(TParser parser, Fragment<Token> s, TData data);

    /// <summary>
    /// Decides from the host fragment whether a nested parse starts here and, if so, supplies the
    /// nested parser through the out parameter.
    /// </summary>
    protected delegate bool TestStartSequenceCallback<in THostParser, TNestedParser>(in Fragment<Token> parsingSequence, THostParser hostParser, out TNestedParser nestedParser)
        where THostParser : BaseParser
        where TNestedParser : BaseParser;
}
