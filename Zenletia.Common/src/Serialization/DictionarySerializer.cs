using System;
using System.Collections.Generic;

namespace Zenletia.Common.Serialization
{
    [Obsolete]
    /// <summary>
    /// Serializer to <see cref="Dictionary{TKey,TValue}"/> and derived classes.
    /// The count of items is stored and preallocated in the target <typeparamref name="TDictionary"/> dictionary.
    /// </summary>
    /// <typeparam name="TKey">The type of the keys</typeparam>
    /// <typeparam name="TValue">The type of the values</typeparam>
    /// <typeparam name="TDictionary">The specific dictionary type</typeparam>
    public class DictionarySerializer<TKey, TValue, TDictionary> : SerializerDelegate<TDictionary> where TDictionary : class, IDictionary<TKey, TValue>
    {
        /// <summary>
        /// Key must be unique among the registered serializers.
        /// </summary>
        private readonly long key;
        private readonly Action<TKey, SerializerContext> writeKey;
        private readonly Action<TValue, SerializerContext> writeValue;
        private readonly Func<int, TDictionary> create;
        private readonly Func<SerializerContext, TKey> readKey;
        private readonly Func<SerializerContext, TValue> readValue;

        /// <summary>
        /// create receives the stored item count, so the target dictionary can be presized before
        /// items are added.
        /// </summary>
        public DictionarySerializer(long key, Action<TKey, SerializerContext> writeKey, Action<TValue, SerializerContext> writeValue, Func<int, TDictionary> create, Func<SerializerContext, TKey> readKey, Func<SerializerContext, TValue> readValue)
        {
            this.key = key;
            this.writeKey = writeKey;
            this.writeValue = writeValue;
            this.create = create;
            this.readKey = readKey;
            this.readValue = readValue;
        }

        public override long Key
        {
            get { return key; }
        }

        protected override void Serialize(TDictionary node, SerializerContext ctx)
        {
            ctx.Write(node, writeKey, writeValue);
        }

        protected override TDictionary CreateObject(SerializerContext ctx)
        {
            // Keys and values are read in the order the writer emitted them; duplicate keys would
            // throw on insert into a Dictionary.
            return ctx.ReadCollection(create, readKey, readValue);
        }
    }

    [Obsolete]
    /// <summary>
    /// Serializer for <see cref="Dictionary{TKey,TValue}"/>.
    /// </summary>
    /// <typeparam name="TKey">The type of the keys</typeparam>
    /// <typeparam name="TValue">The type of the values</typeparam>
    public class DictionarySerializer<TKey, TValue> : DictionarySerializer<TKey, TValue, Dictionary<TKey, TValue>>
    {
        public DictionarySerializer(long key, Action<TKey, SerializerContext> writeKey, Action<TValue, SerializerContext> writeValue, Func<SerializerContext, TKey> readKey, Func<SerializerContext, TValue> readValue)
            : base(key, writeKey, writeValue, (n => Create(n, null)), readKey, readValue)
        { }

        /// <summary>
        /// The comparer is not stored in the stream; readers must pass the same one the data was
        /// written with.
        /// </summary>
        public DictionarySerializer(long key, IEqualityComparer<TKey> comparer, Action<TKey, SerializerContext> writeKey, Action<TValue, SerializerContext> writeValue, Func<SerializerContext, TKey> readKey, Func<SerializerContext, TValue> readValue)
            : base(key, writeKey, writeValue, (n => Create(n, comparer)), readKey, readValue)
        { }

        private static Dictionary<TKey, TValue> Create(int n, IEqualityComparer<TKey> comparer)
        {
            // Capacity is 20% above the count, for example 10 items give a capacity of 12; a null
            // comparer selects the default comparer.
            return new Dictionary<TKey, TValue>((int)(n * 1.2), comparer);
        }
    }
}
