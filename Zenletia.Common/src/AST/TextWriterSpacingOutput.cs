namespace Zenletia.Common.AST;

using System.IO;

/// <summary>
/// Writes spacing to a TextWriter: each count repeats a space, a tab, the indent string or a line
/// break, and a zero or negative count writes nothing.
/// </summary>
public class TextWriterSpacingOutput : IHSpacingOutput, IVSpacingOutput
{
    readonly TextWriter tw;
    readonly string indentStr;
    public Action<TextWriter> OnNewLine;

    public TextWriterSpacingOutput(TextWriter tw, string indentStr)
    {
        this.tw = tw;
        this.indentStr = indentStr;
    }

    public void Spaces(int count)
    {
        while (count-- > 0)
            tw.Write(' ');
    }

    public void Tabs(int count)
    {
        while (count-- > 0)
            tw.Write('\t');
    }

    public void Indent(int count)
    {
        while (count-- > 0)
            tw.Write(indentStr);
    }

    /// <summary>
    /// OnNewLine runs after each line break, so NewLine(3) calls it three times; when it is null
    /// only the line breaks are written.
    /// </summary>
    public void NewLine(int count)
    {
        while (count-- > 0)
        {
            tw.WriteLine();
            OnNewLine?.Invoke(tw);
        }
    }
}
