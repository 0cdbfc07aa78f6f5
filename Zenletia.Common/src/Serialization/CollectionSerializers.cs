/*
 * Serializes ImmutableDictionary and List instances as a packed element count followed by each
 * element, using element writers and readers fetched once per call from the context for the key,
 * value or item type. Each class is found through its ISerializerDelegate export. Each supplies
 * the Serialize and CreateObject methods, plus Deserialize for lists, that the base class finds by
 * name and closes over the node type's generic arguments. Reading has to consume fields in exactly
 * the order writing produced them.
 */
using Zenletia.Common.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Data.Common;

namespace Zenletia.Common.Serialization
{
	[Export(typeof(ISerializerDelegate))]
	internal class ImmutableDictionarySerializer : GenericTypeSerializer
	{
		public ImmutableDictionarySerializer() : base(typeof(ImmutableDictionary<,>))
		{ }

		public override long Key => 637184960392156512L;

		/// <summary>
		/// Layout is a packed count, the key comparer, the value comparer, then count key/value
		/// pairs in enumeration order. CreateObject reads the same fields in the same order, so
		/// neither side can be reordered alone.
		/// </summary>
		protected void Serialize<TKey, TValue>(ImmutableDictionary<TKey, TValue> obj, Type[] typeArgs, SerializerContext ctx)
		{
			var count = obj.Count;
			ctx.WritePacked((uint)count);

			// Write Comparer
			DictionarySerializer.WriteComparer(obj.KeyComparer, ctx);
			DictionarySerializer.WriteComparer(obj.ValueComparer, ctx);

			// If empty stop
			if(count == 0)
				return;

			// Write keys and values
			var keyWriteData = new WriteData<TKey>();
			var valueWriteData = new WriteData<TValue>();

			var keyWriter = ctx.WriteSerializerRef(typeArgs[0], ref keyWriteData);
			var valueWriter = ctx.WriteSerializerRef(typeArgs[1], ref valueWriteData);

			foreach(var entry in obj)
			{
				keyWriter.Write(entry.Key, keyWriteData, ctx);
				valueWriter.Write(entry.Value, valueWriteData, ctx);
			}
		}

		/// <summary>
		/// The whole dictionary, entries included, is built here and there is no Deserialize. The
		/// base class therefore registers the result under its node index only after every entry
		/// has been read.
		/// </summary>
		protected ImmutableDictionary<TKey, TValue> CreateObject<TKey, TValue>(Type[] typeArgs, SerializerContext ctx)
		{
			// A stored count above int.MaxValue casts to a negative number. That number is not
			// zero, so the read loop below runs no times and yields an empty dictionary with the
			// read comparers.
			var count = (int)ctx.ReadPacked();

			// Comparers are read before the empty check because the writer always emits them. For
			// an empty map, two default comparers give the shared Empty instance, and any other
			// comparer gets a new empty dictionary that keeps it.
			var keyComparer = DictionarySerializer.ReadComparer<TKey>(ctx);
			var valueComparer = DictionarySerializer.ReadComparer<TValue>(ctx);

			// If empty return
			if(count == 0)
				return keyComparer == EqualityComparer<TKey>.Default && valueComparer == EqualityComparer<TValue>.Default
					? ImmutableDictionary<TKey, TValue>.Empty : ImmutableDictionary.Create<TKey, TValue>(keyComparer, valueComparer);

			var result = ImmutableDictionary.CreateBuilder<TKey, TValue>(keyComparer, valueComparer);

			// Read keys and values
			var keyReadData = new ReadData<TKey>();
			var valueReadData = new ReadData<TValue>();

			var keyReader = ctx.ReadSerializerRef(typeArgs[0], ref keyReadData);
			var valueReader = ctx.ReadSerializerRef(typeArgs[1], ref valueReadData);

			var key = default(TKey);
			var value = default(TValue);
			while(count-- > 0)
			{
				keyReader.Read(ref key, keyReadData, ctx);
				valueReader.Read(ref value, valueReadData, ctx);
				result.Add(key, value);
			}
			return result.ToImmutable();
		}
	}

	[Export(typeof(ISerializerDelegate))]
	internal class ListSerializer : GenericTypeSerializer
	{
		public ListSerializer() : base(typeof(List<>))
		{ }

		public override long Key => 635730622266960572L;

		/// <summary>
		/// A list is stored as a packed count followed by each item. The count is read back in
		/// CreateObject and handed to Deserialize through its ref parameter.
		/// </summary>
		protected void Serialize<T>(List<T> obj, Type[] typeArgs, SerializerContext ctx)
		{
			var count = obj.Count;

			// Write count
			ctx.WritePacked((uint)count);

			// If empty return
			if(count == 0)
				return;

			// Write items
			var writeData = new WriteData<T>();
			var writer = ctx.WriteSerializerRef(typeArgs[0], ref writeData);
			for(int i = 0; i < count; i++)
				writer.Write(obj[i], writeData, ctx);
		}

		/// <summary>
		/// Returns an empty list before any item is read, so the base class can register it under
		/// its node index before Deserialize fills it. The out count becomes the extra argument
		/// that Deserialize receives by ref.
		/// </summary>
		protected List<T> CreateObject<T>(Type[] typeArgs, SerializerContext ctx, out int count)
		{
			count = (int)ctx.ReadPacked();
			return new List<T>();
		}

		protected void Deserialize<T>(List<T> obj, Type[] typeArgs, SerializerContext ctx, ref int count)
		{
			if(count == 0)
				return;

			var readData = new ReadData<T>();
			var reader = ctx.ReadSerializerRef(typeArgs[0], ref readData);

			var value = default(T);
			// The ref count is decremented to zero while items are added in stored order; a
			// negative count from an oversized stored value adds nothing.
			while(count-- > 0)
			{
				reader.Read(ref value, readData, ctx);
				obj.Add(value);
			}
		}
	}
}
