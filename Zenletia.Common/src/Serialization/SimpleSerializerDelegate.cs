/*
 * Adapts a fixed key and a pair of plain write/read callbacks into an ISerializerDelegate.
 * ValueSerializer adds the typed IValueWriter/IValueReader interfaces that SerializerContext casts
 * to for non-generic value writes and reads. Both directions clear localData for the call and
 * restore it afterwards.
 */
using System;
using Zenletia.Common.Tools;

// ReSharper disable once CheckNamespace
namespace Zenletia.Common.Serialization;

public abstract class SimpleSerializer<TNode> : ISerializerDelegate, IWellKnownDelegate
{
	private static readonly Type TType = typeof(TNode);

	private readonly long key;
	protected readonly Action<TNode, SerializerContext> write;
	protected readonly Func<SerializerContext, TNode> read;

	protected SimpleSerializer(
		long key,
		Action<TNode, SerializerContext> write,
		Func<SerializerContext, TNode> read)
	{
		this.key = key;
		this.write = write;
		this.read = read;
	}

	Type IWellKnownDelegate.Delegator => TType;
	long ISerializerDelegate.Key => key;
	/// <summary>
	/// Follows TNode, so for a value type ReadHeader reserves no node slot.
	/// </summary>
	bool ISerializerDelegate.IsValueType => TType.IsValueType;
	bool ISerializerDelegate.IsGeneric => false;

	void ISerializerDelegate.Write(object obj, SerializerContext ctx)
	{
		var save = ctx.localData;
		ctx.localData = null;
		try { write((TNode)obj, ctx); } finally { ctx.localData = save; }
	}

	/// <summary>
	/// The node slot is filled only after read returns, so data inside the object cannot refer back
	/// to it: a back reference to a pending slot makes ReadHeader throw.
	/// </summary>
	object ISerializerDelegate.Read(int nodeIndex, SerializerContext ctx)
	{
		var save = ctx.localData;
		ctx.localData = null;

		try
		{
			var obj = read(ctx);
			if (nodeIndex >= 0)
				ctx.UpdateReadNodes(nodeIndex, obj);
			return obj;
		}
		finally { ctx.localData = save; }
	}

	void ISerializerDelegate.WriteGeneric<T>(in T obj, SerializerContext ctx)
		=> throw new NotSupportedException();

	void ISerializerDelegate.ReadGeneric<T>(ref T node, int nodeIndex, SerializerContext ctx)
		=> throw new NotSupportedException();
}

/// <summary>
/// Restricted to structs so the typed calls pass values straight to the callbacks.
/// </summary>
public class ValueSerializer<T> : SimpleSerializer<T>, IValueWriter<T>, IValueReader<T>
	where T : struct
{
	public ValueSerializer(long key, Action<T, SerializerContext> write, Func<SerializerContext, T> read)
		: base(key, write, read)
	{ }

	void IValueWriter<T>.Write(in T value, SerializerContext ctx)
		=> write(value, ctx);

	void IValueReader<T>.Read(ref T node, SerializerContext ctx)
		=> node = read(ctx);
}
