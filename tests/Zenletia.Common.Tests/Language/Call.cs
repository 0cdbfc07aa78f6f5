/*
 * Represents a call node with two slots: the name identifier first, then the argument sequence.
 * Replace builds a new call only when the context reports a change. The internal constructor makes
 * an error call from raw text.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// A call with a name and arguments (identifiers or calls).
/// </summary>
public sealed class Call : Compound
{
    public readonly Ident Name;
    public readonly Sequence<IAst> Args;

    public Call(Ident name, Sequence<IAst> args) : base(0)
    {
        Name = name;
        // Null arguments become the empty sequence, so Args is never null.
        Args = args ?? Sequence<IAst>.Empty;
    }

    public Call(Ident name, params IAst[] args) : this(name, Sequence.Create(args)) { }

    /// <summary>
    /// MiniParser's error factory uses this constructor for a line that failed to parse; Name stays
    /// null and Args is empty.
    /// </summary>
    internal Call(Sequence<PlainAtom> errorText) : base(errorText) => Args = Sequence<IAst>.Empty;

    public override LanguageServices Services => MiniLanguage.Instance;

    protected override int AstType => MiniLanguage.CallType;

    protected override int SlotCount => 2;

    protected internal override int GetSlot(int index, ref Slot slot) => index switch
    {
        0 => slot.Fill(Name),
        1 => Args.Fill(ref slot),
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    protected internal override Compound Replace(ReplacerContext ctx)
    {
        var name = ctx.Get(Name);
        var args = ctx.Get(Args);
        // The original call is kept when neither the name nor the arguments changed.
        return ctx.Changed ? new Call(name, args) : this;
    }
}
