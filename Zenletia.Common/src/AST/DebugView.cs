/*
 * Builds the debugger text for a compound: its type name, then a pretty-printed rendering between
 * brackets. A writer cuts the rendering short by dropping writes once the buffer passes a length
 * limit.
 */
using System.Text;
using System.IO;
using Zenletia.Common.Tools;

namespace Zenletia.Common.AST
{
    public class DebugView
    {
        public static string Display(Compound node)
        {
            if (node is null) return "null";

            var sb = new StringBuilder();

            sb.Append(node.GetType().Name).Append("[ ");

            // The limit applies to the whole buffer, so 150 is added to the prefix length.
            var writer = new Writer(sb, 150 + sb.Length);

            node.Services.PrettyPrinter.Print(node, writer, options);

            sb.Append(" ]");

            return sb.ToString();
        }

        public const string PrettyPrint = "{Zenletia.Common.AST.DebugView.Display(this),nq}";

        static readonly Tools.PrettyPrinter.PrettyPrinterOptions options =
            Tools.PrettyPrinter.PrettyPrinterOptions.Spaced(2, 2, "↵", true);

        class Writer : StringWriter
        {
            bool truncated;
            readonly int maxLen = 150;

            public Writer(StringBuilder sb, int maxLen) : base(sb) => this.maxLen = maxLen;

            public override void Write(string value)
            {
                if (CanWrite())
                    base.Write(value);
            }

            /// <summary>
            /// The check runs before each write, so a single write can cross the limit. Example:
            /// with a limit of 160 and 155 characters written, a 20-character write still lands and
            /// every later write is dropped.
            /// </summary>
            private bool CanWrite() =>
                !truncated &&
                        (truncated = GetStringBuilder().Length > maxLen) == false;

            public override void Write(char value)
            {
                if (CanWrite())
                    base.Write(value);
            }

            public override void Write(char[] buffer)
            {
                if (CanWrite())
                    base.Write(buffer);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                if (CanWrite())
                    base.Write(buffer, index, count);
            }
        }
    }
}
