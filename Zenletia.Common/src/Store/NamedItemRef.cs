using System;
using System.ComponentModel.Composition;

using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
    /// <summary>
    /// Implements a named reference to an item within a <see cref="Repository"/> context.
    /// The item will be loaded if accesed before has been loaded, and keeps loaded 
    /// in memory as long as this reference persist. After the item is serialized, the 
    /// reference will be invalidated and reset to its default state (not loaded).
    /// </summary>
    public abstract class NamedItemRef<T> : ItemRef<T>, INamedItemRef
        where T : class, IRepositoryItem
    {
        /// <summary>
        /// The name that has been used to retrieve this item.
        /// </summary>
        private String filename;

        /// <summary>
        /// Just used at deserialization.
        /// </summary>
        protected NamedItemRef()
        {
        }

        /// <summary>
        /// The name is turned into a full path, so relative names given from different working
        /// directories end up as different references.
        /// </summary>
        protected NamedItemRef(String itemName)
            : base(default(UniqueId))
        {
            this.filename = System.IO.Path.GetFullPath(itemName);
        }

        /// <summary>
        /// The name is taken from the item as it stands, with no full-path conversion, unlike the
        /// string constructor.
        /// </summary>
        protected NamedItemRef(T item)
            : base(item)
        {
            this.filename = item.Name;
        }

        public String Filename
        {
            get { return filename; }
        }

        /// <summary>
        /// Retrieval is by the stored filename, so a reference built with the parameterless
        /// constructor needs deserialization to set the name before it can load.
        /// </summary>
        protected override IRepositoryItem GetDefaultItem(Repository repo, ExceptionHandler exceptionHandler, System.Threading.CancellationToken cancellationToken, LoaderHost host)
            => repo.Retrieve(filename, LoaderResult.Exclusive_Loader, host: host, exceptionHandler: exceptionHandler, cancellationToken: cancellationToken);

        protected override System.Threading.Tasks.Task<IRepositoryItem> GetDefaultItemAsync(Repository repo, ExceptionHandler exceptionHandler, System.Threading.CancellationToken cancellationToken, LoaderHost host)
            => repo.RetrieveAsync(filename, LoaderResult.Exclusive_Loader, host: host, exceptionHandler: exceptionHandler, cancellationToken: cancellationToken);

        #region Serialization Support

        protected abstract class Serializer<TItem> : ItemRef<T>.Serializer<TItem>
            where TItem : NamedItemRef<T>
        {
            /// <summary>
            /// The filename is written after the base fields; Deserialize must read in the same
            /// order.
            /// </summary>
            protected override void Serialize(TItem node, SerializerContext ctx)
            {
                base.Serialize(node, ctx);
                ctx.Write(node.filename);
            }

            protected override void Deserialize(TItem node, SerializerContext ctx)
            {
                base.Deserialize(node, ctx);
                // The read must match the write in Serialize; a null name round-trips as null.
                node.filename = (String)ctx.Read();
            }
        }

        #endregion
    }

    /// <summary>
    /// Trivial non-generic version of the parent class.
    /// </summary>
    public class NamedItemRef : NamedItemRef<IRepositoryItem>
    {
        protected NamedItemRef()
        {
        }

        public NamedItemRef(String itemname)
            : base(itemname)
        {
        }

        public NamedItemRef(IRepositoryItem item)
            : base(item)
        {
        }

        protected override IRepositoryItem Cast(IRepositoryItem item) => item;

        #region Serialization Support
        [Export(typeof(ISerializerDelegate))]
        private class Serializer : Serializer<NamedItemRef>
        {
            /// <summary>
            /// This key identifies the serializer for stored data; changing it stops previously
            /// stored references from being read back.
            /// </summary>
            public override long Key => 637316312224339440L;
            protected override NamedItemRef CreateObject(SerializerContext ctx)
                => new NamedItemRef();
        }
        #endregion
    }
}
