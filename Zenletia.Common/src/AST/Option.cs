namespace Zenletia.Common.AST;

using Zenletia.Common.Serialization;

#pragma warning disable CA1000, CA1724, S2743

public class Option
{
    private Option() { }
    public static Option<T> New<T>(T? value) where T : class, IAst => value is null ? Option<T>.Empty : new Option<T>(value);
    public static readonly Option Empty = new Option();
}

/// <summary>
/// Option - Represents an optional item in a grammar rule.
/// 
/// If you need to be able to "null" the option, let's say,
/// at the time of generating AST or in later AST transformations,
/// you must use the Option type as the type of the item.
/// </summary>
public struct Option<T> where T : class, IAst 
{
    /// <summary>
    /// The default-valued Option also has a null value, so Empty and default(Option&lt;T&gt;)
    /// behave the same.
    /// </summary>
    public static readonly Option<T> Empty = new Option<T>(null!);
		
    T? value;

    internal Option(T? value) => this.value = value;

    public T? Value => value;

    public bool HasValue => value != null;

    public void Serialize(SerializerContext ctx) => ctx.Write(value);

    public static Option<T> Read(SerializerContext ctx)
    {
        var v = ctx.Read();
        return v == null ? Empty : new Option<T>((T)v);
    }

    public static implicit operator T?(Option<T> option) => option.value;
    /// <summary>
    /// A null reference becomes Empty, so HasValue is false and no wrapper holds null explicitly.
    /// </summary>
    public static implicit operator Option<T>(T? value) => value is null ? Empty : new Option<T>(value);
    /// <summary>
    /// Lets the untyped Option.Empty be assigned to any Option&lt;T&gt;; whatever the argument, the
    /// result is always Empty.
    /// </summary>
    public static implicit operator Option<T>(Option value) => Empty;
    public static implicit operator bool(Option<T> option) => option.HasValue;

    /// <summary>
    /// Returns this unchanged when the new value is the same reference, so callers can tell by
    /// reference whether anything changed.
    /// </summary>
    internal Option<T> Clone(T? newValue) => newValue != this.value ? new Option<T>(newValue) : this;

    public int Fill(ref Slot slot) => slot.Fill(Value, SlotKind.One);
}
