/*
 * Serializes Dictionary<TKey,TValue> as a packed item count, then a comparer mark, then the
 * key/value pairs, which are written through serializer references resolved from the context.
 * Reading takes two steps. CreateObject reads the count and the comparer and builds an empty
 * dictionary sized for the items. Deserialize then gets that same count by reference, reads the
 * pairs and adds them. Both sides must keep the same order: count, comparer, key serializer ref,
 * value serializer ref, then alternating keys and values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;

namespace Zenletia.Common.Serialization
{
    [Export(typeof(ISerializerDelegate))]
    class DictionarySerializer : GenericTypeSerializer
    {
        public DictionarySerializer()
            : base(typeof(Dictionary<,>))
        { }

        public override long Key
        {
            get { return 635731658487021455L; }
        }

        protected void Serialize<TKey, TValue>(Dictionary<TKey, TValue> obj, Type[] typeArgs, SerializerContext ctx)
        {
            var count = obj.Count;
            ctx.WritePacked((uint)count);

            // The comparer is written even for an empty dictionary, so a round trip keeps it.
            WriteComparer(obj.Comparer, ctx);

            // An empty dictionary writes no serializer refs; Deserialize returns early when count
            // is 0, so the two sides stay in step.
            if (count == 0)
                return;

            WriteData<TKey> keyData = default(WriteData<TKey>);
            WriteData<TValue> valueData = default(WriteData<TValue>);
            // The key and value serializers are resolved once per dictionary rather than once per
            // item, in key-then-value order, to match the ReadSerializerRef calls in Deserialize.
            var keyWriter = ctx.WriteSerializerRef(typeArgs[0], ref keyData);
            var valueWriter = ctx.WriteSerializerRef(typeArgs[1], ref valueData);

            foreach (var item in obj)
            {
                keyWriter.Write(item.Key, keyData, ctx);
                valueWriter.Write(item.Value, valueData, ctx);
            }
        }

        protected Dictionary<TKey, TValue> CreateObject<TKey, TValue>(Type[] typeArgs, SerializerContext ctx, out int count)
        {
            count = (int)ctx.ReadPacked();
            var comparer = ReadComparer<TKey>(ctx);

            // When count is nonzero it is used as the initial capacity, so adding the items does
            // not trigger a resize.
            return count == 0 ? new Dictionary<TKey, TValue>(comparer) : new Dictionary<TKey, TValue>(count, comparer);
        }

        protected void Deserialize<TKey, TValue>(Dictionary<TKey, TValue> obj, Type[] typeArgs, SerializerContext ctx, ref int count)
        {
            if (count == 0)
                return;

            ReadData<TKey> keyData = default(ReadData<TKey>);
            ReadData<TValue> valueData = default(ReadData<TValue>);
            var keyReader = ctx.ReadSerializerRef(typeArgs[0], ref keyData);
            var valueReader = ctx.ReadSerializerRef(typeArgs[1], ref valueData);

            TKey key = default(TKey);
            TValue value = default(TValue);

            // One key and one value variable are reused across all iterations. Dictionary.Add
            // throws if the stream holds the same key twice.
            while (count-- > 0)
            {
                keyReader.Read(ref key, keyData, ctx);
                valueReader.Read(ref value, valueData, ctx);
                obj.Add(key, value);
            }
        }

        public static void WriteComparer<T>(IEqualityComparer<T> comparer, SerializerContext ctx)
        {
            BinaryWriter writer = ctx.Writer;
            // The comparer is matched by reference against the default comparer and four
            // StringComparer singletons, and each of these is stored as a one-byte mark. Any other
            // comparer writes mark 5 followed by the comparer object itself, so the context must
            // be able to serialize that comparer.
            if (comparer == EqualityComparer<T>.Default)
                writer.Write((byte)0);
            else if (comparer == StringComparer.Ordinal)
                writer.Write((byte)1);
            else if (comparer == StringComparer.OrdinalIgnoreCase)
                writer.Write((byte)2);
            else if (comparer == StringComparer.InvariantCulture)
                writer.Write((byte)3);
            else if (comparer == StringComparer.InvariantCultureIgnoreCase)
                writer.Write((byte)4);
            else
            {
                writer.Write((byte)5);
                ctx.Write(comparer);
            }
        }

        public static IEqualityComparer<T> ReadComparer<T>(SerializerContext ctx)
        {
            var mark = ctx.Reader.ReadByte();
            switch (mark)
            {
                // Marks 1 to 4 are written only when the comparer was one of the StringComparer
                // singletons, so these casts assume a string-keyed dictionary. Any mark other than
                // 0 to 5 throws.
                case 0: return EqualityComparer<T>.Default;
                case 1: return (IEqualityComparer<T>)StringComparer.Ordinal;
                case 2: return (IEqualityComparer<T>)StringComparer.OrdinalIgnoreCase;
                case 3: return (IEqualityComparer<T>)StringComparer.InvariantCulture;
                case 4: return (IEqualityComparer<T>)StringComparer.InvariantCultureIgnoreCase;
                case 5: return (IEqualityComparer<T>)ctx.Read();
                default: throw new InvalidOperationException($"Invalid comparer mark: {mark}.");
            }
        }
    }

}
