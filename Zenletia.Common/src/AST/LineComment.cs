/*
 * Represents one single-line comment in the tree: its text without delimiters, a delimiter index
 * and a serial number used to find its source location. Comments built by the parser keep the
 * serial of their token. Emit first checks new text against the language's EolFinder and then
 * creates a comment with index and serial 0. The delimiter is looked up only when sizes are
 * needed, through LanguageServices.GetLineCommentMark, and the nested Serializer writes and reads
 * the three fields.
 */
using System;
using System.ComponentModel.Composition;
using System.Text;
using Zenletia.Common.Serialization;
using Miberia.Common.Text;

namespace Zenletia.Common.AST
{
    /// <summary>A single-line comment.</summary>
    public class LineComment : Comment
    {
        private readonly string text;
        private readonly uint index;
        private readonly uint serial;
        /// <summary>
        /// A line comment is a single node, so it is both its own first and last node.
        /// </summary>
        protected override IAst Start => this;
        protected override IAst End => this;
        /// <summary>
        /// Used by the deserializer, which restores all three fields directly.
        /// </summary>
        private LineComment(string text, uint index, uint serial)
        {
            this.text = text;
            this.index = index;
            this.serial = serial;
        }
        /// <summary>
        /// Takes the serial of the comment's first token, so location lookups point at where the
        /// comment was parsed.
        /// </summary>
        private LineComment(string text, ref LocationInfo loc, uint index)
        {
            this.text = text;
            this.index = index;
            this.serial = loc.Serial1;
        }
        internal static LineComment Create(string text, ref LocationInfo loc, uint index) => new LineComment(text, ref loc, index);
        /// <summary>
        /// Rejects text that contains a line break, since the comment must fit on one line. Serial
        /// 0 lies below the start of any Writable location store, which can't be zero.
        /// </summary>
        public static LineComment Emit(string text, LanguageServices services)
        {
            Check(text, services);
            return new LineComment(text, 0, 0);
        }

        /// <summary>Throws exception if text has invalid characters.</summary>
        internal static void Check(string text, LanguageServices services)
        {
            int charsLen;
            int i;
            // Search returns the position of the first end-of-line sequence and its length; a
            // two-unit sequence is reported with both code units in hex.
            if ((i = services.EolFinder.Search(text, out charsLen)) >= 0)
                throw new ArgumentException(charsLen == 1 ? $"Character '\\u{(uint)text[i]:X4}' is not valid."
                : $"Character sequence '\\u{(uint)text[i]:X4}\\u{(uint)text[i + 1]:X4}' is not valid.");
        }

        /// <returns>The comment's string without its initial and possibly a final new-line character.</returns>
        public string Text => this.text;
        internal string GetText(EolFinder eolFinder) => GetText(this.text, eolFinder);
        /// <summary>
        /// Removes every end-of-line sequence. For "ab\ncd" with a one-character match at 2, it
        /// appends "ab", resumes at 3 and appends "cd". With no match the builder is never created
        /// and the original string is returned unchanged.
        /// </summary>
        internal static string GetText(string text, EolFinder eolFinder)
        {
            StringBuilder sb = null;
            int start = 0, i;
            while ((i = eolFinder.Search(text, start, out var length)) >= 0)
            {
                if (sb == null)
                    sb = new StringBuilder(text.Length);
                sb.Append(text, start, i - start);
                start = i + length;
            }
            return (sb != null ? sb.Append(text, start, text.Length - start).ToString() : null) ?? text;
        }
        /// <summary>
        /// Selects which of the language's line comment marks delimits this comment.
        /// </summary>
        public uint Index => this.index;
            public override bool IsLineComment => true;

        #region Inherited from IAst 
        public override bool GetLocation(AstLocatorToken locator, out Location loc) => locator.GetLocation(serial, out loc);
        public override bool GetLocation(AstLocatorToken locator, out FullLocation loc) => locator.GetLocation(serial, out loc);
        protected override int PartCount => 1;
        protected override void GetPartInfo(int i, LanguageServices services, AstLocatorToken locator, ref (int line, uint length) info)
        {
            // The width includes the delimiter: text " note" (5) with mark "//" (2) gives 7. An
            // index past the defined marks falls back to the first mark, and the line is 0 when
            // the locator has no entry.
            info.length = (uint)(this.text.Length + services.GetLineCommentMark(Index).Length);
            info.line = locator.GetLocation(serial, out Location loc) ? loc.Line : 0;
        }
        /// <summary>
        /// Equality ignores the delimiter index and the serial, and compares only the text.
        /// </summary>
        public override bool SEquals(IAst other) => other is LineComment other2 && other2.text == this.text;
        #endregion

        /// <summary>Provides binary serialization support.</summary>
        #region Serializer
        protected override int AstType => AstTypes.LineComment;

        /// <summary>
        /// Exported through MEF, so serializer discovery finds it without explicit registration.
        /// </summary>
        [Export(typeof(ISerializerDelegate))]
        private class Serializer : SerializerDelegate<LineComment>
        {
            public override long Key => 637108995478996149L;

            protected override void Serialize(LineComment node, SerializerContext ctx)
            {
                ctx.Write<string>(node.text);
                ctx.WritePacked(node.index);
                ctx.Writer.Write(node.serial);
            }

            /// <summary>
            /// Arguments are evaluated left to right, matching the order Serialize used: text,
            /// packed index, then the raw 32-bit serial.
            /// </summary>
            protected override LineComment CreateObject(SerializerContext ctx) => new LineComment((string)ctx.Read(), ctx.ReadPacked(), ctx.Reader.ReadUInt32());

            /// <summary>
            /// Nothing is left to read, because CreateObject has already consumed every field.
            /// </summary>
            protected override void Deserialize(LineComment node, SerializerContext ctx)
            {
            }
        }
        #endregion

        /// <summary>
        /// When the token has no locator, loc is left as it was.
        /// </summary>
        internal void GetLocation(AstLocatorToken locator, ref PrettyPrinterLocation loc) => locator.GetLocation(serial, ref loc);
    }
}
