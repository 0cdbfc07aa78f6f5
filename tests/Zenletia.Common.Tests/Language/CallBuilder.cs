using Zenletia.Common.AST;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Builds a <see cref="Call"/>, from scratch or from a call whose parts it changes.
/// </summary>
public sealed class CallBuilder : CompoundBuilder<Call>
{
    private Ident name;
    private Sequence<IAst> args = Sequence<IAst>.Empty;

    public CallBuilder(Call origin = null) : base(origin)
    {
        if (origin != null)
            (name, args) = (origin.Name, origin.Args);
    }

    public Ident Name { set { name = value; SetModified(); } }

    public CallBuilder Arg(IAst arg)
    {
        args = Sequence.Create(args.Append(arg).ToArray());
        SetModified();
        return this;
    }

    public override int TypeId => MiniLanguage.CallType;

    protected override Call BuildImpl() => new Call(name, args);
}
