/*
 * An atom that marks an error, either empty at a location or carrying text. Its kind adds the
 * Error bit to Atom, and a nested exported serializer restores it.
 */
using Zenletia.Common.Serialization;
using System.ComponentModel.Composition;

namespace Zenletia.Common.AST
{
    public class ErrorAtom : PlainAtom
    {
        private ErrorAtom() { }

        internal ErrorAtom(ref LocationInfo location) => Init("", null, ref location);

        internal ErrorAtom(string text, ref AtomMetadata md) : base(text, ref md) { }

        /// <summary>
        /// The text counts as constant only when Text is the same instance as the empty literal,
        /// not merely an equal string.
        /// </summary>
        protected internal override Flag Flags => Flag.LocateAtEnd | (ReferenceEquals(Text, "") ? Flag.TextIsConstant : 0);

        protected override int AstType => AstTypes.ErrorAtom;

        internal override AstKind Kind => AstKind.Atom | AstKind.Error;

        [Export(typeof(ISerializerDelegate))]
        class Serializer : Atom.Serializer<ErrorAtom>
        {
            public override System.Type Delegator => typeof(ErrorAtom);
            public override long Key => 637075445043445542L;
            protected override ErrorAtom CreateObject(SerializerContext ctx) => new();
        }
    }
}
