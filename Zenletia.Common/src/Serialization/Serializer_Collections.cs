using Miberia.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Zenletia.Common.Serialization
{
    public class CollectionSerializer
    {
        public CollectionSerializer()
        {
            
        }

        /// <summary>
        /// An exported field lets MEF pick up a ready-made serializer for int[] without a separate
        /// class; elements are raw Int32 values.
        /// </summary>
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        private static ISerializerDelegate array = new ObjectSerializer<int[]>(635731769944350403L, (array, ctx) => ctx.Write(array, (i, ctx2) => ctx2.Writer.Write(i)), ctx => ctx.ReadArray(ctx2 => ctx2.Reader.ReadInt32()));
    }

    [Obsolete]
    /// <summary>
    /// Serializer for <see cref="List{T}"/>.
    /// </summary>
    /// <remarks>
    /// Designed for update capability, so <typeparamref name="T"/> must not be a value type.
    /// </remarks>
    /// <typeparam name="T">Type contained in the list</typeparam>
    public class ListSerializer<T> : CollectionSerializer<T, List<T>>
    {
        /// <summary>
        /// The count read from the stream presizes the list.
        /// </summary>
        public ListSerializer(long key, Action<T, SerializerContext> write, Func<SerializerContext, T> read)
            : base(key, write, (n => new List<T>(n)), read)
        {
        }
    }

    [Obsolete]
    /// <summary>
    /// Serializer for <see cref="HashSet{T}"/>.
    /// </summary>
    /// <remarks>
    /// Designed for update capability, so <typeparamref name="T"/> must not be a value type.
    /// </remarks>
    public class HashSetSerializer<T> : CollectionSerializer<T, HashSet<T>>
    {
        /// <summary>
        /// The count is ignored here, so the set starts empty and grows as items are added.
        /// </summary>
        public HashSetSerializer(long key, Action<T, SerializerContext> write, Func<SerializerContext, T> read)
            : base(key, write, (n => new HashSet<T>()), read)
        {
        }

        /// <summary>
        /// The comparer is not part of the stream, so the same comparer must be supplied when
        /// reading as when writing.
        /// </summary>
        public HashSetSerializer(long key, IEqualityComparer<T> comparer, Action<T, SerializerContext> write, Func<SerializerContext, T> read)
            : base(key, write, (n => new HashSet<T>(comparer)), read)
        {
        }
    }

    [Obsolete]
    /// <summary>
    /// Serializer for <see cref="ICollection{T}"/>.
    /// </summary>
    /// <remarks>
    /// Designed for update capability, so <typeparamref name="TItem"/> must not be a value type.
    /// </remarks>
    /// <typeparam name="TItem">Type contained in the list</typeparam>
    /// <typeparam name="TCollection">The collection implementation</typeparam>
    public class CollectionSerializer<TItem, TCollection> : SerializerDelegate<TCollection>
        where TCollection : class, ICollection<TItem>
    {
        readonly long key;
        readonly Action<TItem, SerializerContext> write;
        readonly Func<int, TCollection> create;
        readonly Func<SerializerContext, TItem> read;

        /// <summary>
        /// Key must be unique among serializers, as it identifies this serializer in the stream.
        /// </summary>
        public CollectionSerializer(long key, Action<TItem, SerializerContext> write, Func<int, TCollection> create, Func<SerializerContext, TItem> read)
        {
            this.key = key;
            this.write = write;
            this.create = create;
            this.read = read;
        }

        public override long Key
        {
            get { return key; }
        }

        protected override void Serialize(TCollection node, SerializerContext ctx)
        {
            ctx.Write(node, write);
        }

        protected override TCollection CreateObject(SerializerContext ctx)
        {
            // Items are added in the order they were read, so reading follows the write order.
            return ctx.ReadCollection(create, (n, list, ctx2) => list.Add(read(ctx2)));
        }
    }
}
