/*
 * Output that appends all pretty-printed text to a StringBuilder supplied by the caller, who reads
 * the result from it.
 */
using System.Text;

namespace Zenletia.Common.Tools.PrettyPrinter;

public class StringBuilderOutput : PrettyPrinterOutput
{
    private readonly StringBuilder sb;

    public StringBuilderOutput(string indentStr, string newLineStr, StringBuilder sb) : base(indentStr, newLineStr)
    {
        this.sb = sb;
    }

    protected override void WriteImpl(char ch, int count)
    {
        sb.Append(ch, count);
    }

    protected override void WriteImpl(string str, int start, int count)
    {
        sb.Append(str, start, count);
    }
}
