/*
 * Base classes for hand-written serializers that plug into SerializerContext through
 * ISerializerDelegate. The reference-type base creates the object, registers it in the context's
 * node table and only then fills it, so data inside the object may refer back to it. It also
 * clears localData around each call and restores it afterwards. The value-type base routes both
 * the boxed entry points and the typed IValueWriter/IValueReader entry points to one pair of
 * Serialize/Deserialize methods, and it takes no node slot.
 */
using System;
using System.Runtime.CompilerServices;
using Zenletia.Common.Tools;

// ReSharper disable once CheckNamespace
namespace Zenletia.Common.Serialization;

/// <summary>
/// Uses one type for both writing and reading.
/// </summary>
public abstract class SerializerDelegate<T> : SerializerDelegate<T, T> where T : class { }

// ReSharper disable once UnusedTypeParameter
public abstract class ValueSerializerDelegate<TNode> :
	ISerializerDelegate, IWellKnownDelegate, IValueWriter<TNode>, IValueReader<TNode>
	where TNode : struct
{
	private static readonly Type TType = typeof(TNode);

	public abstract long Key { get; }

	protected abstract void Serialize(in TNode node, SerializerContext ctx);

	protected abstract void Deserialize(ref TNode node, SerializerContext ctx);

	bool ISerializerDelegate.IsGeneric => false;
	bool ISerializerDelegate.IsValueType => true;
	Type IWellKnownDelegate.Delegator => TType;

	void ISerializerDelegate.Write(object obj, SerializerContext ctx)
		=> Serialize(Unsafe.Unbox<TNode>(obj), ctx);

	/// <summary>
	/// nodeIndex is ignored because value types have no node slot; the result is boxed on return.
	/// </summary>
	object ISerializerDelegate.Read(int nodeIndex, SerializerContext ctx)
	{
		TNode node = default;
		Deserialize(ref node, ctx);
		return node;
	}

	void ISerializerDelegate.WriteGeneric<T>(in T obj, SerializerContext ctx)
		=> throw new NotImplementedException();

	void ISerializerDelegate.ReadGeneric<T>(ref T node, int nodeIndex, SerializerContext ctx)
		=> throw new NotImplementedException();

	void IValueWriter<TNode>.Write(in TNode value, SerializerContext ctx)
		=> Serialize(value, ctx);

	void IValueReader<TNode>.Read(ref TNode node, SerializerContext ctx)
		=> Deserialize(ref node, ctx);
}

public abstract class SerializerDelegate<TWrite, TRead> : ISerializerDelegate, IWellKnownDelegate
	where TWrite : class
	where TRead : class
{
	protected static readonly Type TWriteType = typeof(TWrite);

	protected abstract TRead CreateObject(SerializerContext ctx);

	public abstract long Key { get; }

	bool ISerializerDelegate.IsGeneric => false;
	bool ISerializerDelegate.IsValueType => false;

	/// <summary>
	/// localData is cleared for this node and restored in finally, even when Serialize throws.
	/// </summary>
	public void Write(object node, SerializerContext ctx)
	{
		var save = ctx.localData;
		ctx.localData = null;
		try { Serialize((TWrite)node, ctx); } finally { ctx.localData = save; }
	}

	public object Read(int nodeIndex, SerializerContext ctx)
	{
		var save = ctx.localData;
		ctx.localData = null;
		try { return Deserialize(nodeIndex, ctx); } finally { ctx.localData = save; }
	}

	/// <summary>
	/// Registering the new object before Deserialize fills it lets a nested back reference to it
	/// resolve instead of throwing in ReadHeader.
	/// </summary>
	private TRead Deserialize(int nodeIndex, SerializerContext ctx)
	{
		ctx.DeserializeFlags = 0;

		var node = CreateObject(ctx);
		ctx.UpdateReadNodes(nodeIndex, node);
		Deserialize(node, ctx);
		return node;
	}

	protected virtual void Serialize(TWrite node, SerializerContext ctx)
		=> throw new NotImplementedException();

	protected virtual void Deserialize(TRead node, SerializerContext ctx) { }

	public virtual Type Delegator => TWriteType;

	void ISerializerDelegate.WriteGeneric<T>(in T obj, SerializerContext ctx)
		=> throw new NotSupportedException("Serializer is not generic.");

	void ISerializerDelegate.ReadGeneric<T>(ref T node, int nodeIndex, SerializerContext ctx)
		=> throw new NotSupportedException("Serializer is not generic.");
}
