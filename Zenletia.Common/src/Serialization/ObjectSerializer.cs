/*
 * Callback-based serializer limited to reference types; it passes the key and both callbacks
 * unchanged to SimpleSerializer.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Zenletia.Common.Serialization;

public class ObjectSerializer<T> : SimpleSerializer<T>
	where T : class
{
	public ObjectSerializer(long key, Action<T, SerializerContext> write, Func<SerializerContext, T> read)
		: base(key, write, read)
	{ }
}
