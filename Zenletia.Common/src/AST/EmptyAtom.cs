/*
 * An atom with empty text that stands in for missing content while still carrying a location or
 * comments. It asks to be located at its end, and its exported serializer recreates it through the
 * parameterless constructor.
 */
using Zenletia.Common.Serialization;
using System.ComponentModel.Composition;

namespace Zenletia.Common.AST
{
    public class EmptyAtom : PlainAtom
    {
        private EmptyAtom() { }

        internal EmptyAtom(ref LocationInfo location)
            => Init("", null, ref location);

        /// <summary>
        /// Holds only comments and uses a default location.
        /// </summary>
        internal EmptyAtom(Sequence<IComment> comments)
        {
            LocationInfo loc = default;
            Init("", CreateAtomComments("", comments, null, null, null), ref loc);
        }

        protected override int AstType => AstTypes.EmptyAtom;

        protected internal override Flag Flags => Flag.LocateAtEnd;

        [Export(typeof(ISerializerDelegate))]
        class Serializer : Atom.Serializer<EmptyAtom>
        {
            public override System.Type Delegator => typeof(EmptyAtom);
            public override long Key => 637075445043445549L;
            protected override EmptyAtom CreateObject(SerializerContext ctx) => new();
        }
    }
}
