/*
 * Carries parser diagnostics: ParseError holds a code, position, non-empty message parts and an
 * optional AST node, and registers a serializer that writes and reads those fields in one fixed
 * order; ParseException reports a failure at a file position.
 */
using System;
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;
using System.Collections.Immutable;
using System.ComponentModel.Composition;

namespace Zenletia.Common.Tools.Parser
{
    public struct ParseError
    {
        public readonly int Code;
        public readonly int Line;
        public readonly int Column;
        public readonly ImmutableArray<string> Message;
        public readonly ICompound? Node;

        public ParseError(int code, int line, int column, ImmutableArray<string> message, ICompound? node)
        {
            // A default or empty message array is rejected, which also applies to values rebuilt
            // by Deserialize.
            if (message.IsDefaultOrEmpty)
                throw new ArgumentException("Error message cannot be empty.", nameof(message));

            this.Code = code;
            this.Line = line;
            this.Column = column;
            this.Message = message;
            this.Node = node;
        }

        /// <summary>
        /// Returns a copy without the node, keeping every other field.
        /// </summary>
        internal ParseError ClearNode() => new ParseError(this.Code, this.Line, this.Column, this.Message, null);

        [Export(typeof(ISerializerDelegate))]
        private class Serializer : ValueSerializerDelegate<ParseError>
        {
            public override long Key => 636979406708333810;

            protected override void Serialize(in ParseError node, SerializerContext ctx)
            {
                ctx.WritePacked((uint)node.Code + 1);
                ctx.WritePacked((uint)node.Line + 1);
                ctx.WritePacked((uint)node.Column + 1);
                ctx.WriteValue(in node.Message);
                ctx.Write(node.Node);
            }

            protected override void Deserialize(ref ParseError node, SerializerContext ctx)
            {
                ImmutableArray<string> message = default;
                // C# evaluates arguments left to right, so the reads follow the order Serialize
                // wrote the fields.
                node = new ParseError((int)ctx.ReadPacked() - 1, (int)ctx.ReadPacked() - 1, (int)ctx.ReadPacked() - 1, ctx.ReadValue<ImmutableArray<string>>(ref message), (ICompound?)ctx.Read());
            }
        }
    }

    public class ParseException : Exception
    {
        public readonly string? Filename;
        public readonly int Line;
        public readonly int Column;
        public ParseException(string? filename, int line, int column, string message) : this(filename, line, column, message, null) { }
        public ParseException(string? filename, int line, int column, string message, Exception? innerException) : base(message, innerException)
        {
            this.Filename = filename;
            this.Line = line;
            this.Column = column;
        }
    }
}
