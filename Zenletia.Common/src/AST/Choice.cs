/*
 * Holds one AST node of one of two or three types, with a kind giving the 1-based type parameter
 * it belongs to; 0 means empty. Typed constructors and the implicit conversions fix the kind
 * directly. Replace instead works it out from the node's runtime type with a test built by
 * Choice.GetKind and cached per generic instantiation. Serialization writes the kind byte and,
 * when it is non-zero, the node.
 */
using Zenletia.Common.Serialization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Zenletia.Common.AST;

public class Choice
{
	/// <summary>
	/// Kind is a type's 1-based position in the argument list. Types are sorted so derived types
	/// come before their bases, which makes the first instance match the most specific one.
	/// Example: for (Base, Derived), a Derived node tests Derived first and gets kind 2, and a
	/// plain Base node gets 1.
	/// </summary>
	internal static Func<IAst, byte> GetKind(params Type[] types)
	{
		var types2 = types.Select((t, i) => Tuple.Create(t, (byte)(i + 1))).ToArray();
		Array.Sort(types2, (a, b) =>
			a.Item1.IsAssignableFrom(b.Item1) ? 1
			: b.Item1.IsAssignableFrom(a.Item1) ? -1
			: 0);
		return ast =>
		{
			foreach (var kind in types2)
				if (kind.Item1.IsInstanceOfType(ast))
					return kind.Item2;
			var types = new StringBuilder();
			foreach (var kind in types2)
				types.Append(kind.Item1.Name).Append(", ");
			// Removes the trailing separator.
			types.Length -= 2;
			throw new InvalidOperationException($"{ast.GetType().Name} doesn't match any type [{types}]");
		};
	}

	/// <summary>
	/// Picks the first non-null argument; each branch converts through its implicit operator, so a
	/// null last argument ends in ArgumentNullException.
	/// </summary>
	public static Choice<T1, T2> Create<T1, T2>(T1 first, T2 second)
		where T1 : class, IAst
		where T2 : class, IAst
		=> first != null ? first : second;

	public static Choice<T1, T2, T3> Create<T1, T2, T3>(T1 first, T2 second, T3 third)
		where T1 : class, IAst
		where T2 : class, IAst
		where T3 : class, IAst
		=> first != null ? first : second != null ? second : third;
}

public struct Choice<T1, T2>
	where T1 : class, IAst
	where T2 : class, IAst
{
	public readonly IAst Value;
	public readonly byte Kind;

	private Choice(IAst value, byte kind)
	{
		// Every constructor requires a node, so only default has a null Value and kind 0.
		if ((Value = value) == null) throw new ArgumentNullException("value");
		Kind = kind;
	}

	private Choice(IAst value)
		: this(value, GetKind(value))
	{
	}
	public Choice(T1 value)
		: this(value, 1)
	{ }
	public Choice(T2 value)
		: this(value, 2)
	{ }
	private static Func<IAst, byte> getKind;
	private static byte GetKind(IAst value)
	{
		// Built lazily; racing threads may each build one, but only the first stored is kept.
		if (getKind == null) Interlocked.CompareExchange(ref getKind, Choice.GetKind(typeof(T1), typeof(T2)), null);
		return getKind(value);
	}

	/// <summary>
	/// Unsafe.As skips the type check and relies on Kind matching the type the node was stored
	/// under; any other kind yields null.
	/// </summary>
	public T1 Value1 { get { return Kind == 1 ? Unsafe.As<T1>(Value) : default(T1); } }
	public T2 Value2 { get { return Kind == 2 ? Unsafe.As<T2>(Value) : default(T2); } }

	public bool HasValue1 { get { return Kind == 1; } }
	public bool HasValue2 { get { return Kind == 2; } }

	/// <summary>
	/// Compares references: the same node keeps the current choice, and a different one has its
	/// kind worked out from its runtime type.
	/// </summary>
	internal Choice<T1, T2> Replace(IAst newValue) => newValue != Value ? new Choice<T1, T2>(newValue) : this;

	public void Serialize(SerializerContext ctx)
	{
		ctx.Writer.Write(Kind);
		// An empty choice is written as a lone zero byte and read back as default.
		if (Kind != 0)
			ctx.Write(Value);
	}

	public static Choice<T1, T2> Read(SerializerContext ctx)
	{
		var kind = ctx.Reader.ReadByte();
		// The kind is taken from the stream as written, with no runtime type test.
		return kind != 0 ? new Choice<T1, T2>((IAst)ctx.Read(), kind) : default;
	}

	public static implicit operator Choice<T1, T2>(T1 value)
	{
		return new Choice<T1, T2>(value);
	}
	public static implicit operator Choice<T1, T2>(T2 value)
	{
		return new Choice<T1, T2>(value);
	}
	/// <summary>
	/// Yields null when the choice holds another kind instead of throwing.
	/// </summary>
	public static implicit operator T1(Choice<T1, T2> value)
	{
		return value.Value1;
	}
	public static implicit operator T2(Choice<T1, T2> value)
	{
		return value.Value2;
	}

	/// <summary>
	/// Passes the held node whatever its kind.
	/// </summary>
	public int Fill(ref Slot slot) => slot.Fill(Value, SlotKind.Class);
}

public struct Choice<T1, T2, T3>
	where T1 : class, IAst
	where T2 : class, IAst
	where T3 : class, IAst
{
	public readonly IAst Value;
	public readonly byte Kind;

	private Choice(IAst value, byte kind)
	{
		if ((Value = value) == null) throw new ArgumentNullException("value");
		Kind = kind;
	}

	private Choice(IAst value)
		: this(value, GetKind(value))
	{
	}
	public Choice(T1 value)
		: this(value, 1)
	{ }
	public Choice(T2 value)
		: this(value, 2)
	{ }
	public Choice(T3 value)
		: this(value, 3)
	{ }
	private static Func<IAst, byte> getKind;
	private static byte GetKind(IAst value)
	{
		// Same lazy cache as the two-type form, kept separately for each type triple.
		if (getKind == null) Interlocked.CompareExchange(ref getKind, Choice.GetKind(typeof(T1), typeof(T2), typeof(T3)), null);
		return getKind(value);
	}

	public T1 Value1 { get { return Kind == 1 ? Unsafe.As<T1>(Value) : default(T1); } }
	public T2 Value2 { get { return Kind == 2 ? Unsafe.As<T2>(Value) : default(T2); } }
	public T3 Value3 { get { return Kind == 3 ? Unsafe.As<T3>(Value) : default(T3); } }

	public bool HasValue1 { get { return Kind == 1; } }
	public bool HasValue2 { get { return Kind == 2; } }
	public bool HasValue3 { get { return Kind == 3; } }

	internal Choice<T1, T2, T3> Replace(IAst newValue) => newValue != Value ? new Choice<T1, T2, T3>(newValue) : this;

	public void Serialize(SerializerContext ctx)
	{
		ctx.Writer.Write(Kind);
		if (Kind != 0)
			ctx.Write(Value);
	}

	public static Choice<T1, T2, T3> Read(SerializerContext ctx)
	{
		var kind = ctx.Reader.ReadByte();
		return kind != 0 ? new Choice<T1, T2, T3>((IAst)ctx.Read(), kind) : default;
	}

	public static implicit operator Choice<T1, T2, T3>(T1 value)
	{
		return new Choice<T1, T2, T3>(value);
	}
	public static implicit operator Choice<T1, T2, T3>(T2 value)
	{
		return new Choice<T1, T2, T3>(value);
	}
	public static implicit operator Choice<T1, T2, T3>(T3 value)
	{
		return new Choice<T1, T2, T3>(value);
	}
	public static implicit operator T1(Choice<T1, T2, T3> value)
	{
		return value.Value1;
	}
	public static implicit operator T2(Choice<T1, T2, T3> value)
	{
		return value.Value2;
	}
	public static implicit operator T3(Choice<T1, T2, T3> value)
	{
		return value.Value3;
	}

	public int Fill(ref Slot slot) => slot.Fill(Value, SlotKind.Class);
}
