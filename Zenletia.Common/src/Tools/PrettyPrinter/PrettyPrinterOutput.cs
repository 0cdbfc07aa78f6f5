/*
 * Base output sink for the pretty printer: text writes funnel into two abstract WriteImpl
 * overloads, and newlines use the configured newline string. The horizontal spacing interface
 * writes spaces, tabs or repeated indent strings. The printer calls the internal Start, StartLine,
 * EndLine and Finish methods, which raise the matching public events for subscribers.
 */
using System;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.PrettyPrinter;

public abstract class PrettyPrinterOutput : IHSpacingOutput
{
    private readonly string indentStr;
    private readonly string newLineStr;

    protected PrettyPrinterOutput(string indentStr, string newLineStr)
    {
        this.indentStr = indentStr;
        this.newLineStr = newLineStr;
    }

    public void Write(string str)
    {
        WriteImpl(str, 0, str.Length);
    }

    public void Write(string str, int start, int length)
    {
        WriteImpl(str, start, length);
    }

    public void WriteLine(string str)
    {
        WriteImpl(str, 0, str.Length);
        WriteImpl(newLineStr, 0, newLineStr.Length);
    }

    public virtual void WriteLine()
    {
        WriteImpl(newLineStr, 0, newLineStr.Length);
    }

    protected abstract void WriteImpl(string str, int start, int length);
    protected abstract void WriteImpl(char ch, int count);

    internal void Start()
    {
        OnStartPrinting?.Invoke(this);
    }

    /// <summary>
    /// Overrides should call the base so that OnFinishPrinting still fires.
    /// </summary>
    protected internal virtual void Finish()
    {
        OnFinishPrinting?.Invoke(this);
    }

    public event Action<PrettyPrinterOutput> OnStartOfLine;

    internal void StartLine()
    {
        OnStartOfLine?.Invoke(this);
    }

    public event Action<PrettyPrinterOutput> OnEndOfLine;

    internal void EndLine()
    {
        OnEndOfLine?.Invoke(this);
    }

    public event Action<PrettyPrinterOutput> OnStartPrinting;

    public event Action<PrettyPrinterOutput> OnFinishPrinting;

    void IHSpacingOutput.Spaces(int count)
    {
        WriteImpl(' ', count);
    }

    void IHSpacingOutput.Tabs(int count)
    {
        WriteImpl('\t', count);
    }

    /// <summary>
    /// Writes indentStr count times; a zero or negative count writes nothing.
    /// </summary>
    void IHSpacingOutput.Indent(int count)
    {
        while (count-- > 0)
            WriteImpl(indentStr, 0, indentStr.Length);
    }
}
