/*
 * Writes spacing into a shared StringBuilder: spaces and tabs as repeated characters, indentation
 * as count copies of the indent string, and line breaks through AppendLine.
 */
using System.Text;

namespace Zenletia.Common.AST
{
    public class StringBuilderSpacingOutput : IHSpacingOutput, IVSpacingOutput
    {
        internal readonly StringBuilder StringBuilder;
        private readonly string indentStr;

        public StringBuilderSpacingOutput(StringBuilder sb, string indentStr)
        {
            StringBuilder = sb;
            this.indentStr = indentStr;
        }

        public void Spaces(int count) => StringBuilder.Append(' ', count);
        public void Tabs(int count) => StringBuilder.Append('\t', count);

        /// <summary>
        /// A count of zero or less appends nothing here and in NewLine.
        /// </summary>
        public void Indent(int count)
        {
            while (count-- > 0) StringBuilder.Append(indentStr);
        }

        public void NewLine(int count)
        {
            while (count-- > 0) StringBuilder.AppendLine();
        }
    }
}
