/*
 * Serializes HashSet instances as the element comparer, a packed count, then each element in
 * enumeration order. CreateObject reads only the comparer and returns an empty set, which the base
 * class registers under its node index before Deserialize reads the count and adds the elements.
 * The write order, comparer then count, must therefore stay matched to that split.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Data.Common;

namespace Zenletia.Common.Serialization
{
	[Export(typeof(ISerializerDelegate))]
	internal class HashSetSerializer : GenericTypeSerializer
	{
		public HashSetSerializer() : base(typeof(HashSet<>), null)
		{ }

		public override long Key => 637184955277385617L;

		protected void Serialize<T>(HashSet<T> obj, Type[] typeArgs, SerializerContext ctx)
		{
			var count = obj.Count;
			DictionarySerializer.WriteComparer(obj.Comparer, ctx);
			ctx.WritePacked((uint)count);

			// If empty return
			if(count == 0)
				return;

			// Write values
			var valueWriteData = new WriteData<T>();
			var valueWriter = ctx.WriteSerializerRef(typeArgs[0], ref valueWriteData);

			foreach(var entry in obj)
				valueWriter.Write(entry, valueWriteData, ctx);
		}

		protected HashSet<T> CreateObject<T>(Type[] typeArgs, SerializerContext ctx)
		{
			// Read Comparer
			var comparer = DictionarySerializer.ReadComparer<T>(ctx);

			return new HashSet<T>(comparer);
		}

		protected void Deserialize<T>(HashSet<T> obj, Type[] typeArgs, SerializerContext ctx)
		{
			var count = ctx.ReadPacked();

			// If empty return
			if(count == 0)
				return;

			// Read values
			var valueReadData = new ReadData<T>();
			var valueReader = ctx.ReadSerializerRef(typeArgs[0], ref valueReadData);

			var value = default(T);
			// Loops exactly count times; Add ignores an element that the comparer already treats
			// as present.
			while(count-- != 0)
			{
				valueReader.Read(ref value, valueReadData, ctx);
				obj.Add(value);
			}
		}
	}
}
