using Zenletia.Common.AST;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// Builds a <see cref="Call"/>, from scratch or from a call whose parts it changes.
/// </summary>
public sealed class CallBuilder : CompoundBuilder<Call>
{
    private Ident name;
    private readonly List<IAst> args = new();

    public CallBuilder(Call origin = null) : base(origin)
    {
        if (origin != null)
        {
            name = origin.Name;
            args.AddRange(origin.Args);
        }
    }

    public Ident Name { set { name = value; SetModified(); } }

    public CallBuilder Arg(IAst arg)
    {
        args.Add(arg);
        SetModified();
        return this;
    }

    public override int TypeId => MiniLanguage.CallType;

    protected override Call BuildImpl() => new Call(name, Sequence.Create(args));
}
