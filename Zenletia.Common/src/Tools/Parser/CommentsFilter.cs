/*
 * Sits between the parser's scanner and its consumer and hands out tokens one at a time, keeping a
 * one-token lookahead. A ready token gets its comments only after the following token is known,
 * because the last token of a stream also takes every trailing comment. When requiresEolToken is
 * set, Next inserts a synthetic end-of-line token wherever the source line advances. A filter can
 * push a nested filter that takes over enumeration until popped, and ResetAfter and ResetBefore
 * rewind the scanner and restart at a given place. Subclasses supply token filtering, comment
 * binding and comment rendering.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Store;
using Zenletia.Parsers.Coco;
using Zenletia.Parsers.Coco.Buffers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using Miberia.Common.Collections;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Matchine.Runtime.MatchingData;
using System.Diagnostics.CodeAnalysis;

namespace Zenletia.Common.Tools.Parser
{
    public abstract partial class CommentsFilter
    {
        /// <summary>
        /// Token kind of the end-of-line tokens made by CreateEol; Next checks it so two of them
        /// are never returned in a row.
        /// </summary>
        public const int _EOL = Int32.MinValue;
        protected readonly BaseParser parser;

        /// <summary>
        /// readyToken is what the next call to Next returns; nextToken is the lookahead read ahead
        /// of it, or null once the input is exhausted or rejected.
        /// </summary>
        Token readyToken;
        Token nextToken;
        Token previousToken;
        /// <summary>
        /// Number of line breaks still to be skipped without an end-of-line token; each skipped
        /// break decrements it.
        /// </summary>
        int supressEol;
        /// <summary>
        /// Marks that the ready token already has its comments, so later calls with isLast false do
        /// nothing; a call with isLast true always binds again.
        /// </summary>
        bool isReadyTokenCommentsSet;
        readonly bool requiresEolToken;
        bool isNested;
        /// <summary>
        /// The filter whose Next the enumerator calls; it points to a pushed nested filter while
        /// one is active.
        /// </summary>
        CommentsFilter currentFilter;
        /// <summary>
        /// The filter that pushed this one; PushFilter and PopFilter walk this chain upward.
        /// </summary>
        CommentsFilter hostFilter;

        protected CommentsFilter(BaseParser parser, bool requiresEolToken = false)
        {
            this.parser = parser;
            this.requiresEolToken = requiresEolToken;
            currentFilter = this;
        }

        protected internal virtual void Init()
        {
            currentFilter = this;
            supressEol = 0;
            hostFilter = null;
            readyToken = nextToken = previousToken = null;
            isNested = isReadyTokenCommentsSet = false;
        }

        public TokenStream ScanAll() => new TokenStream(this);

        /// <summary>
        /// Yields this filter's tokens; GetEnumerator clears the stored filter, so that copy of the
        /// stream can be enumerated once only.
        /// </summary>
        public struct TokenStream : IMatchingSource<Token>, IEnumerable<Token>
        {
            CommentsFilter filter;

            internal TokenStream(CommentsFilter filter) => this.filter = filter;

            public IEnumerator<Token> GetEnumerator()
            {
                var filter = this.filter;
                if (filter is null) throw new InvalidOperationException("Scanning already started.");
                this.filter = null;
                // When Start finds no acceptable first token, an empty enumerator is returned.
                if (filter.Start())
                    return new Enumerator(filter);
                return ((IEnumerable<Token>)Array.Empty<Token>()).GetEnumerator();
            }

            void IMatchingSource<Token>.OnCut(in Slice<Token> s)
            {
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            private class Enumerator : IEnumerator<Token>
            {
                readonly CommentsFilter filter;
                Token tk;

                public Enumerator(CommentsFilter filter) => this.filter = filter;

                public Token Current => tk;

                object IEnumerator.Current => tk;

                void IDisposable.Dispose()
                {
                }

                void IEnumerator.Reset() => throw new NotSupportedException();

                /// <summary>
                /// Goes through currentFilter, so tokens come from whichever filter is active on
                /// each call.
                /// </summary>
                public bool MoveNext() => filter.currentFilter.Next(out tk);
            }
        }

        /// <summary>
        /// Reads the first token and its lookahead. If FilterTokens rejects the first token,
        /// nothing is ready and false is returned. Optional above and left comments are merged into
        /// the first token's atom.
        /// </summary>
        private bool Start(Sequence<IComment> above = null, Sequence<IComment> left = null)
        {
            var scanner = parser.Scanner;
            readyToken = nextToken = null;
            isReadyTokenCommentsSet = false;             // needed to avoid setting twice (see below) when last token has comments
            if (scanner.Next(out var tk))
            {
                if (FilterTokens(ref tk, parser.Scanner))
                {
                    SetReadyToken(tk);
                    // With no lookahead the ready token is the last one and binds all remaining
                    // comments.
                    if (!scanner.Next(out nextToken) || !FilterTokens(ref nextToken, scanner))
                    {
                        nextToken = null;
                        SetReadyTokenComments(true);
                    }
                    else
                        SetReadyTokenComments(false);
                    if (above is not null || left is not null)
                    {
                        if (tk.content is {} atom)
                        {
                            atom.Get(out var oa, out var ol, out var or, out var ob);
                            // Comments of a token rescanned by ResetBefore are handed back here,
                            // so the token must not already carry its own above or left comments.
                            if (oa is not null || ol is not null)
                                throw new InvalidOperationException("Above and/or left comments already set.");
                            tk.content = Atom.CreateAtomComments(tk.val, above, left, or, ob);
                        }
                        else
                            tk.content = Atom.CreateAtomComments(tk.val, above, left, null, null);
                    }
                    return true;
                }
                else
                    SetReadyToken(null);
            }
            return false;
        }

        /// <summary>
        /// Returns readyToken and advances the lookahead by one. With end-of-line tokens on, a line
        /// change emits the EOL without advancing, so the same ready token comes back on the
        /// following call.
        /// </summary>
        private bool Next(out Token tk)
        {
            tk = readyToken;
            if (requiresEolToken)
            {
                if (tk is not null)
                {
                    if (previousToken is not null && previousToken.kind != _EOL && tk.line > previousToken.line)
                    {
                        if (supressEol == 0)
                        {
                            tk = CreateEol(previousToken);
                            previousToken = tk;
                            return true;
                        }
                        else
                            supressEol--;
                    }
                }
                else if (previousToken is not null)
                {
                    // At the end of input one final EOL follows the last token; clearing
                    // previousToken makes the call after it return false.
                    if (supressEol == 0)
                    {
                        tk = CreateEol(previousToken);
                        previousToken = null;
                        return true;
                    }
                }
                previousToken = tk;
            }

            if (nextToken is not null)
            {
                SetReadyToken(nextToken);
                var scanner = parser.Scanner;
                if (!scanner.Next(out nextToken) || !FilterTokens(ref nextToken, scanner))
                {
                    SetReadyTokenComments(true);
                    nextToken = null;
                }
                else
                    SetReadyTokenComments(false);
            }
            else
                readyToken = null;
            return tk is not null;

        }

        /// <summary>
        /// The EOL sits right after the previous token: a token "foo" at column 7 gives column 10,
        /// on the same line and with the same serial.
        /// </summary>
        protected Token CreateEol(Token prevTk) => new ()
        {
            kind = _EOL,
            val = "␤",
            serial1 = prevTk.serial1,
            line = prevTk.line,
            col = prevTk.col + prevTk.val.Length
        };

        /// <summary>
        /// Redirects this filter and every filter above it to newFilter, so enumeration from the
        /// outermost filter reaches it.
        /// </summary>
        internal void PushFilter(CommentsFilter newFilter)
        {
            for (var hf = hostFilter; hf is not null; hf = hf.hostFilter)
            {
                hf.currentFilter = newFilter;
            }
            newFilter.hostFilter =  this;
            currentFilter = newFilter;
        }

        /// <summary>
        /// Points every filter above back to itself and this one back to itself, detaching the
        /// nested filter.
        /// </summary>
        internal void PopFilter()
        {
            for (var hf = hostFilter; hf is not null; hf = hf.hostFilter)
            {
                hf.currentFilter = hf;
            }
            currentFilter.hostFilter = null;
            currentFilter = this;
        }

        protected void SupressEol(uint count = 1) => supressEol += (int)count;

        void SetReadyToken(Token tk)
        {
            readyToken = tk;
            isReadyTokenCommentsSet = false;
        }

        protected void SetReadyTokenComments(bool isLast)
        {
            // A nested filter never passes isLast, so its last token keeps the trailing comments
            // outside its bottomCommentsBinder range.
            if (readyToken is not null && (isLast || !isReadyTokenCommentsSet))
                isReadyTokenCommentsSet = SetTokenComments(readyToken, isLast && !isNested);
        }

        protected abstract bool FilterTokens(ref Token tk, Scanner scanner);

        protected abstract bool SetTokenComments(Token tk, bool isLast);

        /// <summary>
        /// Makes this filter nested and restarts it, putting the given comments on its first token.
        /// </summary>
        internal void SetNested(Sequence<IComment> above, Sequence<IComment> left)
        {
            isNested = true;
            Start(above, left);
        }

        /// <summary>
        /// Rewinds the scanner to the end of loc, with the serial following loc's, and drops
        /// comments from that offset on. If no token follows, the first comment sequence from
        /// GetAllComments becomes endAtom's below comments.
        /// </summary>
        internal void ResetAfter(in FullLocation loc, Atom endAtom)
        {
            parser.Scanner.Reset(loc.Offset2, loc.Line2, loc.Column2, 0, HSpacingFactory.Empty, loc.Serial2 + 1);
            ResetComments(loc.Offset2);
            if (!Start())
                endAtom.SetBelowComments(GetAllComments()?[0]);
        }

        /// <summary>
        /// Rewinds to the start of tk with its spacing and serial, so tk is scanned again and gets
        /// back its above and left comments.
        /// </summary>
        internal void ResetBefore(Token tk)
        {
            parser.Scanner.Reset(tk.pos, tk.line, tk.col, tk.vspacing, tk.hspacing, tk.serial1);
            ResetComments(tk.pos);
            Start(tk.content?.GetAbove(), tk.content?.GetLeft());
        }

        public abstract Sequence<IComment>[] GetAllComments();

        /// <summary>
        /// Drops the comments kept from offset pos onward, since the scanner reads that text
        /// again; see ClearComments.
        /// </summary>
        protected internal abstract void ResetComments(int pos);

        protected bool SetComments(Token tk, ArrayList<IComment> comments, int start,
            bool isLast, Predicate<IComment> bottomCommentsBinder)
        {
            if (comments is not null && comments.Count is var count and > 0)
            {
                (int, int) aboveCmts = default;
                (int, int) leftCmts = default;
                (int, int) inlineCmts = default;
                (int, int) belowCmts = default;

                var tkLine = tk.line;
                var i = start;
                var locatorTk = parser.Scanner.GetLocatorToken();
                SetComments(ref aboveCmts, comments, ref i, count, locatorTk, tkLine,
                    (cmt, locator, line) => ((ILocatable)cmt).GetLocation(locator, out Location loc) && loc.Line < line);
                SetComments(ref leftCmts, comments, ref i, count, locatorTk, tk.pos,
                    (cmt, locator, pos) => ((ILocatable)cmt).GetLocation(locator, out Location loc) && loc.Offset1 < pos);
                SetComments(ref inlineCmts, comments, ref i, count, locatorTk, tkLine,
                    (cmt, locator, line) => ((ILocatable)cmt).GetLocation(locator, out Location loc) && loc.Line == line);
                if(isLast)
                    SetComments(ref belowCmts, comments, ref i, count, default, 0, (cmd, locator, x) => true);
                else if(i < count)
                {
                    // Searches backward over indexes i to count-1.
                    var eol = comments.FindLastIndex(count - 1, count - i , bottomCommentsBinder);
                    if (eol >= 0)
                        SetComments(ref belowCmts, comments, ref i, eol + 1, default, 0, (cmt, locator, x) => true);
                }

                tk.content = Atom.CreateAtomComments(tk.val, comments, aboveCmts, leftCmts, inlineCmts, belowCmts);

                // With the whole list consumed from index 0, Clear is used; otherwise only the
                // bound range is removed.
                if (i == count && start == 0)
                    comments.Clear();
                else
                    comments.RemoveRange(start, i - start);
                return tk.content is not null;
            }
            else
                return false;
        }

        /// <summary>
        /// Advances i while condition holds and stores the run as (first index, length); with no
        /// match c keeps its previous value.
        /// </summary>
        static private void SetComments<T>(ref (int, int) c, ArrayList<IComment> comments, ref int i, int count,
            AstLocatorToken locator, T data, Func<IComment, AstLocatorToken, T, bool> condition)
        {
            int j = i;
            while (i < count && condition(comments[i], locator, data))
                i++;
            if (i > j)
            {
                c.Item1 = j;
                c.Item2 = i - j;
            }
        }

        /// <summary>
        /// Merges tokens into a single token whose text holds each token with its spacing and
        /// comments. A null or empty sequence gives null; one token is returned as it is. The
        /// result is a clone of the first token that ends at the last token's pos2, with newKind if
        /// nonzero. Its atom takes the first token's above and left comments and the last token's
        /// right and below comments.
        /// </summary>
        public Token Concat(IEnumerable<Token> tokens, int newKind = 0)
        {
            if (tokens is null)
                return default;

            IEnumerator<Token> enumerator = tokens.GetEnumerator();
            if (!enumerator.MoveNext())
                return default;
            var tk = enumerator.Current;
            if (!enumerator.MoveNext())
                return tk;

            var output = new StringBuilder();
            var store = new TokenTextStore() {
                output = new StringBuilderSpacingOutput(output, "\t"),
                appendComment = AppendComment
            };

            Sequence<IComment> aa = null, al = null, ar = null, ab = null;
            tk.content?.Get(out aa, out al, out ar, out ab);
            // No spacing is written before the first token; its above and left comments stay
            // outside the text.
            Store(ref store, null, null, tk, ar, ab, false);

            Sequence<IComment> la, ll;
            var last = enumerator.Current;
            while (enumerator.MoveNext())
            {
                ab = ar = ll = la = null;
                last.content?.Get(out la, out ll, out ar, out ab);
                Store(ref store, la, ll, last, ar, ab, true);
                last = enumerator.Current;
            }

            ab = ar = ll = la = null;
            last.content?.Get(out la, out ll, out ar, out ab);
            Store(ref store, la, ll, last, ar, ab, true);
            
            tk = tk.MemberwiseClone();
            tk.pos2 = last.pos2;
            tk.val = output.ToString();
            if (newKind != 0)
                tk.kind = newKind;
            // Joins the locations of the first and last token's serials.
            parser.Scanner.GetLocator().Combine(tk.serial1, last.serial1);
            tk.content = Atom.CreateAtomComments(tk.val, aa, al, ar, ab);
            return tk;
        }

        /// <summary>
        /// Writes one token as above comments, left comments, optional spacing, text, right
        /// comments, then below comments.
        /// </summary>
        static private void Store(ref TokenTextStore store, Sequence<IComment> above, Sequence<IComment> left,
            Token tk, Sequence<IComment> right, Sequence<IComment> below, bool writeSpacing)
        {
            if (above is not null)
                store.Append(above);
            if (left is not null)
                store.Append(left);
            if (writeSpacing)
            {
                VSpacing.Write(tk.vspacing, store.output);
                tk.hspacing.Write(store.output);
            }
            store.Append(tk.val);
            if (right is not null)
                store.Append(right);
            if (below is not null)
                store.Append(below);
        }

        /// <summary>
        /// Renders one comment into store's output.
        /// </summary>
        protected abstract void AppendComment(TokenTextStore store, IComment comment);

        protected static LineComment CreateLineComment(string text, ref LocationInfo loc, uint index) => LineComment.Create(text, ref loc, index);

        protected static BlockComment CreateBlockComment(IEnumerable<(string, LocationInfo)> text, uint index) => BlockComment.Create(text, index);

        /// <summary>
        /// Truncates the list at the first comment starting at or after offset, so it relies on the
        /// list being in source order; comments whose location cannot be resolved are passed over.
        /// </summary>
        protected static void ClearComments(int offset, ArrayList<IComment> comments, AstLocatorToken locator)
        {
            for (int i = 0, count = comments.Count; i < count; i++)
            {
                if (((ILocatable)comments[i]).GetLocation(locator, out Location loc) && loc.Offset1 >= offset)
                {
                    comments.RemoveRange(i, count - i);
                    break;
                }
            }
        }

        protected LocationInfo CreateLocationInfo(Token tk, bool afterToken = false) => parser.CreateLocationInfo(tk, afterToken);

        protected internal ref LocationInfo CreateLocationInfo(Token tk, [UnscopedRef] out LocationInfo loc, bool afterToken = false)
            => ref parser.CreateLocationInfo(tk, out loc, afterToken);
        
        protected AstLocatorToken GetLocatorToken() => parser.Scanner.GetLocatorToken();

        /// <summary>
        /// Holds the shared output builder; copies passed to appendComment still write into the
        /// same StringBuilder.
        /// </summary>
        protected struct TokenTextStore
        {
            internal StringBuilderSpacingOutput output;
            internal Action<TokenTextStore, IComment> appendComment;

            internal TokenTextStore(StringBuilderSpacingOutput output, Action<TokenTextStore, IComment> appendComment)
            {
                this.output = output;
                this.appendComment = appendComment;
            }

            internal void Append(Sequence<IComment> cmts)
            {
                if (cmts is not null)
                {
                    for (int i = 0, count = cmts.Count; i < count; i++)
                        appendComment(this, cmts[i]);
                }
            }

            public void Append(in Location loc, string text)
            {
                Append(loc.VSpacing, loc.HSpacing);
                Append(text);
            }

            internal void Append(ushort vspacing, HSpacing hspacing)
            {
                AST.VSpacing.Write(vspacing, output);
                hspacing.Write(output);
            }
            internal void Append(string text)
                => output.StringBuilder.Append(text);
            /// <summary>
            /// Writes the spacing, then the atom's text surrounded by its comments in above, left,
            /// right, below order.
            /// </summary>
            public void Append(in Location loc, Atom atom)
            {
                Append(loc.VSpacing, loc.HSpacing);
                Sequence<IComment> cAboveComments = null, cLeftComments = null, cRightComments = null, cBelowComments = null;
                atom.GetContent()?.Get(out cAboveComments, out cLeftComments,
                    out cRightComments, out cBelowComments);
                Append(cAboveComments);
                Append(cLeftComments);
                Append(atom.Text);
                Append(cRightComments);
                Append(cBelowComments);
            }
        }
    }
}
