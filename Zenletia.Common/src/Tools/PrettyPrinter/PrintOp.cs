/*
 * A single printing instruction: an op code plus an integer whose meaning depends on the code,
 * such as a repeat count or an id. Shared static instances cover the parameterless ops and a count
 * of one, and the factories return those shared instances when the count is 1. The serializer
 * stores the code as a byte and the value as a 32-bit integer. Reading rebuilds ops through the
 * factories, which accepts only the newline and space codes.
 */
using System;
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;
using System.ComponentModel.Composition;
using System.Diagnostics;

namespace Zenletia.Common.Tools.PrettyPrinter;

[DebuggerDisplay("{Tag}.{Code}({Value})")]
public class PrintOp
{
    internal readonly PrintOpCode Code;
    internal readonly int Value;
    /// <summary>
    /// Label shown in the debugger display. It is mutable, so setting it on a shared instance
    /// affects every user of that instance.
    /// </summary>
    internal object Tag;

    internal PrintOp(PrintOpCode code, int value = 0)
    {
        Code = code;
        Value = value;
        Tag = "DEFAULT";
    }

    /// <summary>
    /// Value carries the uid instead of a count.
    /// </summary>
    public static PrintOp DelayedNewLine(int uid) => new PrintOp(PrintOpCode.DelayedNewLine, uid);
    /// <summary>
    /// A count of 1 returns the shared Space instance, so equal ops can be the same object; other
    /// counts allocate a new op.
    /// </summary>
    public static PrintOp Spaces(int count) => count == 1? Space : new PrintOp(PrintOpCode.Space, count);
    public static PrintOp OptSpaces(int count) => count == 1? OptSpace : new PrintOp(PrintOpCode.OptSpace, count);
    public static PrintOp NewLines(int count) => count == 1? NewLine : new PrintOp(PrintOpCode.NewLine, count);
    public static PrintOp OptNewLines(int count) => count == 1 ? OptNewLine : new PrintOp(PrintOpCode.OptNewLine, count);

    /// <summary>
    /// Element writer and reader passed to the serializer context when it stores or reads arrays of
    /// ops.
    /// </summary>
    internal static readonly Action<PrintOp, SerializerContext> Write = (po, ctx2) => ctx2.Write(po);
    internal static readonly Func<SerializerContext, PrintOp> Read = ctx2 => (PrintOp)ctx2.Read();

    public static readonly PrintOp Space = new PrintOp(PrintOpCode.Space, 1);
    public static readonly PrintOp OptSpace = new(PrintOpCode.OptSpace, 1);

    public static readonly PrintOp Anchor = new PrintOp(PrintOpCode.Anchor, 0);
    public static readonly PrintOp NewLine = new PrintOp(PrintOpCode.NewLine, 1);
    public static readonly PrintOp OptNewLine = new PrintOp(PrintOpCode.OptNewLine, 1);

    public static readonly PrintOp IncIndent = new PrintOp(PrintOpCode.IncIndent, 1);
    public static readonly PrintOp DecIndent = new PrintOp(PrintOpCode.DecIndent, 1);

    public static readonly PrintOp ResetMargin = new PrintOp(PrintOpCode.ResetMargin, 0);

    public static readonly PrintOp DisableMaxLineLength = new PrintOp(PrintOpCode.DisableMaxLineLength, 0);
    public static readonly PrintOp EnableMaxLineLength = new PrintOp(PrintOpCode.EnableMaxLineLength, 0);

    public static readonly PrintOp DisableNewLines = new PrintOp(PrintOpCode.DisableNewLines, 0);
    public static readonly PrintOp EnableNewLines = new PrintOp(PrintOpCode.EnableNewLines, 0);

    public static readonly PrintOp RestoreFlags = new PrintOp(PrintOpCode.RestoreFlags, 0);

    public static readonly PrintOp Indent = new PrintOp(PrintOpCode.Indent, 1);
    public static readonly PrintOp Unindent = new PrintOp(PrintOpCode.Unindent, 1);

    internal static readonly PrintOp SaveIndent = new PrintOp(PrintOpCode.SaveIndent, 0);
    internal static readonly PrintOp RestoreIndent = new PrintOp(PrintOpCode.RestoreIndent, 0);

    #region Serializer
    [Export(typeof(ISerializerDelegate))]
    internal class Serializer : SerializerDelegate<PrintOp>
    {
        const long uniqueKey = 635398976414612440L;
        public override long Key => uniqueKey;

        protected override void Serialize(PrintOp node, SerializerContext ctx)
        {
            var writer = ctx.Writer;
            // Only the low byte of the code is stored.
            writer.Write((byte)node.Code);
            writer.Write(node.Value);
        }

        protected override PrintOp CreateObject(SerializerContext ctx)
        {
            var reader = ctx.Reader;
            var code = (PrintOpCode) reader.ReadByte();
            var value = reader.ReadInt32();
            // Only NewLine, OptNewLine, OptSpace and Space can be read back; any other code,
            // including the indent, margin and flag ops, throws InvalidOperationException.
            switch (code)
            {
                case PrintOpCode.NewLine:
                    return NewLines(value);
                case PrintOpCode.OptNewLine:
                    return OptNewLines(value);
                case PrintOpCode.OptSpace:
                    return OptSpaces(value);
                case PrintOpCode.Space:
                    return Spaces(value);
                default:
                    throw new InvalidOperationException("Read of PrintOp not supported");
            }
        }
    }
    #endregion
}
