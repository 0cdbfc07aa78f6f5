/*
 * Picks one of three stateless per-T singletons that write or read a T using what
 * WriteSerializerRef or ReadSerializerRef stored in WriteData/ReadData. Generic value types go
 * through the delegate's WriteGeneric and ReadGeneric. Other value types go through the cached
 * typed writer and reader, with no tag per value. Reference types go through the context's full
 * Write and Read, so each element carries its own tag and can be null or a back reference.
 */
using System;

namespace Zenletia.Common.Serialization;

internal class SerializerProxy
{
	/// <summary>
	/// The choice depends on the Type argument passed in, not on T itself.
	/// </summary>
	internal static ISerializerProxy<T> Get<T>(Type type)
	{
		if (type.IsValueType)
			return type.IsGenericType ? GenericSerializer<T>.Instance : ValueTypeSerializer<T>.Instance;
		return ClassSerializer<T>.Instance;
	}

	private class GenericSerializer<T> : ISerializerProxy<T>
	{
		public static readonly GenericSerializer<T> Instance = new GenericSerializer<T>();

		void ISerializerProxy<T>.Write(in T node, in WriteData<T> data, SerializerContext ctx)
			=> Write(in node, in data, ctx);

		void ISerializerProxy<T>.Read(ref T node, in ReadData<T> data, SerializerContext ctx)
			=> Read(ref node, in data, ctx);

		public void Write(in T node, in WriteData<T> data, SerializerContext ctx)
			=> data.serializer.WriteGeneric(node, ctx);

		/// <summary>
		/// -1 tells the delegate that no node slot was reserved.
		/// </summary>
		public void Read(ref T node, in ReadData<T> data, SerializerContext ctx)
			=> data.serializer.ReadGeneric(ref node, -1, ctx);
	}

	private class ValueTypeSerializer<T> : ISerializerProxy<T>
	{
		public static readonly ValueTypeSerializer<T> Instance = new ValueTypeSerializer<T>();

		void ISerializerProxy<T>.Write(in T node, in WriteData<T> data, SerializerContext ctx)
			=> Write(in node, in data, ctx);

		void ISerializerProxy<T>.Read(ref T node, in ReadData<T> data, SerializerContext ctx)
			=> Read(ref node, in data, ctx);

		public void Write(in T node, in WriteData<T> data, SerializerContext ctx)
			=> data.writer.Write(node, ctx);

		public void Read(ref T node, in ReadData<T> data, SerializerContext ctx)
			=> data.reader.Read(ref node, ctx);
	}

	private class ClassSerializer<T> : ISerializerProxy<T>
	{
		public static readonly ClassSerializer<T> Instance = new ClassSerializer<T>();

		void ISerializerProxy<T>.Write(in T node, in WriteData<T> data, SerializerContext ctx)
			=> Write(in node, in data, ctx);

		void ISerializerProxy<T>.Read(ref T node, in ReadData<T> data, SerializerContext ctx)
			=> Read(ref node, in data, ctx);

		public void Write(in T node, in WriteData<T> data, SerializerContext ctx)
			=> ctx.Write(node);

		public void Read(ref T node, in ReadData<T> data, SerializerContext ctx)
		{
			// The cast to T throws if the node read has an incompatible type.
			node = (T)ctx.Read();
		}
	}
}
