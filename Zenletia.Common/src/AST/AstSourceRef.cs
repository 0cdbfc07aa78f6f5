/*
 * Provides references to AST sources in generic and non-generic forms. Both can be built from a
 * file name, which the base class turns into a full path, or from an existing source. They inherit
 * name-based retrieval from NamedItemRef<T>. The non-generic form casts repository items to
 * IAstSource and exports a serializer that creates an empty instance for the base serializers to
 * fill.
 */
using System;
using System.ComponentModel.Composition;

using Zenletia.Common.Serialization;
using Zenletia.Common.Store;

namespace Zenletia.Common.AST
{
    public abstract class AstSourceRef<T> : NamedItemRef<T>
        where T : class, IAstSource
    {
        protected AstSourceRef()
            : base()
        {
        }

        protected AstSourceRef(String filename)
            : base(filename)
        {
        }

        protected AstSourceRef(T source)
            : base(source)
        {
        }
    }

    /// <summary>
    /// Public version of the previous type.
    /// </summary>
    public class AstSourceRef : AstSourceRef<IAstSource>
    {
        protected AstSourceRef()
            : base()
        {
        }

        public AstSourceRef(IAstSource source)
            : base(source)
        {
        }

        public AstSourceRef(String filename)
            : base(filename)
        {
        }

        /// <summary>
        /// The explicit cast throws InvalidCastException when the repository returns an item that
        /// is not an IAstSource.
        /// </summary>
        protected override IAstSource Cast(IRepositoryItem source)
            => (IAstSource)source;

        #region Serialization Support

        [Export(typeof(ISerializerDelegate))]
        private class Serializer : Serializer<AstSourceRef>
        {
            public override Int64 Key => 636763973152283387L;

            protected override AstSourceRef CreateObject(SerializerContext ctx)
                => new AstSourceRef();
        }

        #endregion
    }
}
