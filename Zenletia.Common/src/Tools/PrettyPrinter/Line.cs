/*
 * Builds one output line from Text parts and tracks its width in columns, so the caller can Break
 * an overlong line and carry the tail parts onward as pending text. Write prints the parts to
 * PrettyPrinterOutput and inserts comment open, middle and close marks at the part indexes that
 * StartComment and EndComment recorded. It then clears the per-line state. The prefix field
 * survives that reset, so a comment still open at the end of a line has its middle mark written at
 * the start of the lines that follow, until EndComment closes it.
 */
namespace Zenletia.Common.Tools.PrettyPrinter;

using System;
using System.Collections.Generic;
using Miberia.Common.Collections;
using static PrettyPrinterContext;

/// <summary>
/// Used as a line builder, and responsible for breaking lines that are too long.
/// </summary>
public class Line
{
    private readonly PrettyPrinterContext owner;
    /// <summary>
    /// Mark written after the base margin at the start of an output line, and after line ends
    /// embedded in a value. It is null outside a comment, holds the open mark while the comment
    /// starts, and holds the middle mark inside it.
    /// </summary>
    private string prefix;
    private List<Anchor> anchors;
    /// <summary>
    /// Column of the last character so far, as computed by UpdateLength; Append returns it so the
    /// caller can compare it with the line width.
    /// </summary>
    private int length;
    private Action delayedNewLineAct;

    /// <summary>
    /// Stack of pending comments, topped by commentIdx. A slot whose CommentStart and CommentEnd
    /// are both -1 is free. The array grows by one slot when a comment starts while the current
    /// slot is in use.
    /// </summary>
    private CommentData[] comments;
    private int commentIdx;

    private readonly ArrayList<Text> text = [];
    private readonly Zenletia.Common.AST.HSpacingFactory spacingFactory;
    private readonly Stack<int> anchorsStack = [];
    /// <summary>
    /// Index of the part where a break is preferred, or -1 when none is set.
    /// </summary>
    private int delayedNewLinePos = -1;

    /// <summary>
    /// Incremented by Reset, so it changes after every Write.
    /// </summary>
    internal int LineId;

    internal Line(PrettyPrinterContext owner)
    {
        this.owner = owner;
        spacingFactory = new Zenletia.Common.AST.HSpacingFactory();
        comments = new CommentData[1];
        comments[commentIdx = 0].Clear();
    }

    internal void StartComment(string openMark,
                               string middleMark,
                               string closeMark,
                               System.Collections.Immutable.ImmutableArray<string> message1,
                               System.Collections.Immutable.ImmutableArray<string> message2)
    {
        ref CommentData commentData = ref comments[commentIdx];
        // A slot that already has a start or an end belongs to another comment, such as one
        // started and ended earlier on this line, so the new comment takes the next slot.
        if (commentData.CommentStart >= 0 || commentData.CommentEnd >= 0)
        {
            // Already in a comment, save state in a new commentData
            if (++commentIdx == comments.Length)
                Array.Resize(ref comments, commentIdx + 1);

            commentData = ref comments[commentIdx];
            commentData.Clear();
        }

        // Index of the first part inside the comment; the parts before it are printed before the
        // open mark.
        commentData.CommentStart = text.Count;
        commentData.OpenMark = openMark;
        commentData.MiddleMark = middleMark;
        commentData.CloseMark = closeMark;

        // With no first message, the second one is moved into the first slot, so WriteMessage
        // prints it right after the open mark.
        if (message1.IsDefaultOrEmpty)
        {
            commentData.CommentMessage1 = message2;
        }
        else
        {
            commentData.CommentMessage1 = message1;
            commentData.CommentMessage2 = message2;
        }
    }

    /// <summary>
    /// Records the index of the first part after the comment; the comment in the current slot
    /// closes there.
    /// </summary>
    internal void EndComment() => comments[commentIdx].CommentEnd = text.Count;

    /// <summary>
    /// Writes itself and any pending lines to the output.
    /// </summary>
    /// <param name="output">PrettyPrinter's output.</param>
    /// <param name="startNewLine">Indicator of a new line must be created or not to write next lines.</param>
    internal void Write(PrettyPrinterOutput output, bool startNewLine)
    {
        output.StartLine();
        int n = text.Count;
        if (n > 0)
        {
            int i = 0;
            StartOfLine(output);
            spacingFactory.Reset();
            // Slots are processed in order. Each one prints the parts that come before its marks,
            // advancing i, and is cleared afterwards.
            for (int commentsIdx = 0; commentsIdx <= commentIdx; commentsIdx++)
            {
                ref CommentData commentData = ref comments[commentsIdx];
                if (commentData.CommentEnd > n)
                {
                    // This should never happen!
                    throw new System.InvalidOperationException(
                        $"CommentEnd is out of sequence. Count is {n} and CommentEnd is {commentData.CommentEnd}."
                    );
                }

                // A comment that starts after the last part has nothing on this line. It is moved
                // to slot 0 with start 0, so it opens at the beginning of the next line instead.
                if (commentsIdx == commentIdx && commentData.CommentStart == n)
                {
                    if (commentIdx > 0)
                    {
                        // Start over
                        comments[0] = commentData;
                        commentData.Clear();
                    }
                    comments[0].CommentStart = 0;
                    break;
                }

                if (commentData.CommentStart >= 0)
                {
                    // Start comment
                    BeforeStartComment(output, ref i, ref commentData);
                }

                if (commentData.CommentEnd >= 0)
                {
                    BeforeEndComment(output, ref i, ref commentData);
                }
                commentData.Clear();
            }

            // Trailing parts with empty values are left out: with values "a", "", "" the count n
            // ends at 1 and only "a" is printed.
            while (--n >= 0 && text.GetRef(n).Value.Length == 0) { }
            n++;
            // Write the rest of the text
            while (i < n) Print(output, ref text.GetRef(i++));
            commentIdx = 0;
        }
        EndOfLine(output, startNewLine);
        Reset();
    }

    private void BeforeStartComment(PrettyPrinterOutput output, ref int i, ref CommentData commentData)
    {
        // Write the beginning of the comment mark
        for (int n = commentData.CommentStart; i < n; i++)
        {
            var t = text[i];
            ComputeSpacingAndPrint(output, ref t);
        }

        // Putting the open mark in prefix lets StartNewLine write the margin and the mark at the
        // start of the new line.
        prefix = commentData.OpenMark;
        if (i > 0)
            // Make sure that open/close mark is on its own line
            StartNewLine(output);
        else
            output.Write(prefix);

        // From here on, each new line inside the comment begins with the middle mark.
        prefix = commentData.MiddleMark;
        WriteMessage(output, commentData.CommentMessage1);
        WriteMessage(output, commentData.CommentMessage2);

        // Next HRepeat will start from the right indentation
        spacingFactory.Create().Write(output);
    }

    private void WriteMessage(PrettyPrinterOutput output, System.Collections.Immutable.ImmutableArray<string> message)
    {
        if (!message.IsDefaultOrEmpty)
        {
            var eolFinder = owner.EolFinder;
            foreach (var msg in message)
            {
                // NB. se asume que todas las lineas ya estan identadas de forma correspondiente.
                Zenletia.Common.AST.HSpacingFactory.Single.Write(output);
                int start = 0;
                int index;
                int delimLength;
                // Line ends found inside a message are written as the visible ␤ character, so the
                // message takes one output line. StartNewLine then starts the next line with the
                // margin and the middle mark.
                while ((index = eolFinder.Search(msg, start, out delimLength)) > 0)
                {
                    output.Write(msg, start, index - start);
                    output.Write("␤");
                    start = index + delimLength;
                }

                output.Write(msg, start, msg.Length - start);
                StartNewLine(output);
            }
        }
    }

    private void BeforeEndComment(PrettyPrinterOutput output, ref int i, ref CommentData commentData)
    {
        // Write up to comment end
        for (int n = commentData.CommentEnd; i < n; i++)
        {
            var t = text[i];
            ComputeSpacingAndPrint(output, ref t);
        }
        if (!string.IsNullOrEmpty(commentData.CloseMark))
            output.Write(commentData.CloseMark);

        // Clearing prefix closes the comment, so later lines begin with the base margin only.
        prefix = null;
        // When parts remain after the close mark, they go on a new line. The spacing accumulated
        // so far is written first, so they keep the column they had.
        if (i < text.Count)
        {
            // Make sure that open/close mark is on its own line
            StartNewLine(output);

            // Time to resume spaces computing
            spacingFactory.Create().Write(output);
        }
    }

    private void ComputeSpacingAndPrint(PrettyPrinterOutput output, ref Text t)
    {
        // Adds the width of each printed part to spacingFactory. BeforeStartComment and
        // BeforeEndComment write this accumulated spacing after forcing a new line.
        spacingFactory.Append(t.HSpacing);
        spacingFactory.Append(t.Value, owner.EolFinder);
        Print(output, ref t);
    }

    /// <summary>
    /// Builds a margin given a "virtual" line.
    /// </summary>
    /// <param name="sp">HSpacing to apply when building current line.</param>
    /// <returns>The current margin, to be reproduced on a new line.</returns>
    internal Zenletia.Common.AST.HSpacing GetCurrentSpacing(Zenletia.Common.AST.HSpacing sp)
    {
        // Shares spacingFactory with Write and resets it. The returned spacing covers the base
        // margin, sp and every part so far, which is the column where the next part would start,
        // for use as the margin of a continuation line.
        spacingFactory.Reset();
        var baseMargin = owner.BaseMargin;
        if (baseMargin != null)
            spacingFactory.Append(baseMargin);
        spacingFactory.Append(sp);
        for (int i = 0, n = text.Count; i < n; i++)
        {
            ref var t = ref text.GetRef(i);
            spacingFactory.Append(t.HSpacing);
            spacingFactory.Append(t.Value, owner.EolFinder);
        }

        return spacingFactory.Create();
    }

    private void Print(PrettyPrinterOutput output, ref Text t)
    {
        t.HSpacing.Write(output);
        // StripNewLines takes precedence. Otherwise, inside a comment, a multi-line value gets the
        // prefix after each line end so that its continuation lines stay marked.
        if (t.StripNewLines)
            WriteWithoutNewLines(output, t.Value);
        else if (prefix != null && t.MayHaveNewLines)
            WriteWithPrefix(output, t.Value);
        else
            output.Write(t.Value);
    }

    private void StartOfLine(PrettyPrinterOutput output)
    {
        owner.BaseMargin?.Write(output);
        if (prefix != null)
            output.Write(prefix);
    }

    private void EndOfLine(PrettyPrinterOutput output, bool startNewLine)
    {
        output.EndLine();
        if (startNewLine)
            output.WriteLine();
    }

    private void StartNewLine(PrettyPrinterOutput output)
    {
        EndOfLine(output, true);
        StartOfLine(output);
    }

    /// <summary>
    /// Writes a string, stripping new lines (LineSeparator and carriage return).
    /// </summary>
    /// <param name="text">Text to write.</param>
    internal void WriteWithoutNewLines(PrettyPrinterOutput output, string text)
    {
        var eolFinder = owner.EolFinder;
        int pos = 0;
        int length = text.Length;
        int fnd, delimLength;
        // Example: "ab\r\ncd" is written as "ab" then "cd" when the finder reports "\r\n" as one
        // line end; delimLength lets a multi-character line end be skipped whole.
        while (pos < length && (fnd = eolFinder.Search(text, pos, length - pos, out delimLength)) >= 0)
        {
            int newlength = fnd - pos;
            if (newlength > 0)
                output.Write(text, pos, newlength);
            // No new line: just jump
            pos = fnd + delimLength;
        }
        if (pos < length)
            output.Write(text, pos, length - pos);
    }

    private void WriteWithPrefix(PrettyPrinterOutput output, string text)
    {
        var eolFinder = owner.EolFinder;
        int pos = 0;
        int length = text.Length;
        int fnd, delimLength;
        while (pos < length && (fnd = eolFinder.Search(text, pos, length - pos, out delimLength)) >= 0)
        {
            // The delimiter is kept here: if the finder reports "\n" as a line end, "ab\ncd" with
            // prefix "* " is written as "ab\n* cd".
            int newlength = fnd - pos + delimLength;
            if (newlength > 0)
                output.Write(text, pos, newlength);
            output.Write(prefix);
            pos = fnd + delimLength;
        }
        if (pos < length)
            output.Write(text, pos, length - pos);
    }

    private void Reset()
    {
        // Clears only per-line state; prefix and the pending comment slots survive, so an open
        // comment continues on the next line.
        text.Clear();
        length = 0;
        anchors?.Clear();
        anchorsStack.Clear();
        delayedNewLinePos = -1;
        delayedNewLineAct = null;
        LineId++;
    }

    internal void AddAnchor()
    {
        anchors ??= [];
    }

    internal void SetDelayedNewLine(Action delayedNewLineAction)
    {
        // Only the first request on a line is kept, and its position is the index of the next part
        // to be appended.
        if (delayedNewLinePos < 0)
        {
            delayedNewLinePos = text.Count;
            delayedNewLineAct = delayedNewLineAction;
        }
    }

    /// <summary>
    /// Pushes the current anchor count. RestoreAnchors pops it and truncates back, so with 3 saved
    /// and 5 present the last 2 are removed; a restore on an empty stack does nothing.
    /// </summary>
    internal void SaveAnchors() => anchorsStack.Push(anchors == null ? 0 : anchors.Count);

    internal void RestoreAnchors()
    {
        if (anchorsStack.Count > 0)
        {
            var sz = anchorsStack.Pop();
            int cnt;
            if (anchors != null && sz < (cnt = anchors.Count))
                anchors.RemoveRange(sz, cnt - sz);
        }
    }

    internal bool IsEmpty => text.Count == 0;

    internal bool HasDelayedNewLine => delayedNewLinePos >= 0;

    internal int Append(Zenletia.Common.AST.HSpacing hspacing, string value, int textid, PrintOp[] operations, Flags flags)
    {
        var l = text.Count;
        // Inserting an empty item and initialising it through a ref fills the struct in place.
        text.InsertEmptyItems(l, 1);
        text.GetRef(l).Init(hspacing, value, textid, operations, flags);
        UpdateLength(l, textid, hspacing, value.Length);
        return length;
    }

    internal void Append(in Text part)
    {
        int pos = text.Count;
        text.Add(in part);
        UpdateLength(pos, part.Id, part.HSpacing, part.Value.Length);
    }

    private void UpdateLength(int partIdx, int partId, Zenletia.Common.AST.HSpacing hspacing, int partLength)
    {
        // A part with a negative id that lands exactly at the delayed position cancels the delayed
        // break.
        if (partIdx == delayedNewLinePos && partId < 0)
        {
            delayedNewLinePos = -1;
            delayedNewLineAct = null;
        }
        // If the spacing puts the part's first character at column c, length becomes c +
        // partLength - 1; for c = 12 and a 5-character part, length is 16.
        length = hspacing.GetColumn(length + 1, owner.GetColsPerIndent(out int tabSize), tabSize) + partLength - 1;
    }

    internal bool Break(out Text[] pendingText)
    {
        var position = GetBreakPosition();
        if (position >= 0)
        {
            // Parts from position to the end move to pendingText: 6 parts broken at 4 leave 4 on
            // this line and move 2.
            var count = text.Count - position;
            pendingText = new Text[count];
            // Move rest to pending text.
            text.CopyTo(position, pendingText, 0, count);
            text.RemoveRange(position, count);
            return true;
        }

        pendingText = null;
        return false;
    }

    private int GetBreakPosition()
    {
        // Try to take a position before and after the center
        var count = text.Count;
        int pos;
        if (delayedNewLinePos >= 0)
        {
            // The delayed action runs before the search, whether or not a breakable part is then
            // found.
            delayedNewLineAct.Invoke();
            pos = delayedNewLinePos;
        }
        else
            pos = Math.Min(count / 2 + 1, count - 1);
        int start = pos;
        while (pos >= 0 && pos < count)
        {
            if (text.GetRef(pos).IsBreakable)
                return pos;
            // The search moves forward first; the parts before the start position are tried
            // next.
            pos++;
        }

        // The backward scan stops above index 0, so it never returns the first part.
        for (pos = Math.Min(start, count) - 1; pos > 0; pos--)
        {
            if (text.GetRef(pos).IsBreakable)
                return pos;
        }

        // Line can not be broken: should really be exceptional...
        return -1;
    }

    /// <summary>
    /// Part position paired with the margin to reproduce at that position.
    /// </summary>
    private struct Anchor(ushort position, Zenletia.Common.AST.HSpacing margin)
    {
        public readonly ushort Position = position;
        public readonly Zenletia.Common.AST.HSpacing Margin = margin;
    }

    private struct CommentData
    {
        /// <summary>
        /// Part indexes where the comment opens and closes; -1 means not set.
        /// </summary>
        public int CommentStart, CommentEnd;
        public string OpenMark, MiddleMark, CloseMark;
        public System.Collections.Immutable.ImmutableArray<string> CommentMessage1, CommentMessage2;

        public void Clear()
        {
            CommentStart = CommentEnd = -1;
            OpenMark = MiddleMark = CloseMark = null;
            CommentMessage1 = CommentMessage2 = default;
        }
    }
}
