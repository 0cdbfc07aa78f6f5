/*
 * Gives a compound child member a slot that holds either a finished value or a builder, building
 * the member only on demand. BuilderAlias wraps such a slot as a builder: it starts from the
 * slot's current value, is marked modified at once, and on Build returns that value or what the
 * slot's builder produces.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Zenletia.Common.AST;

namespace Zenletia.Common.AST;

/// <summary>
/// Abstract base class for compound (child persisted item) members.
/// Holds the ownership relation and defers holding the data until Build().
/// </summary>
/// <typeparam name="TAst">The compound AST type.</typeparam>
public abstract class MemberProxy<TAst>: 
    IBuilderSlot<TAst>
    where TAst: class, ICompound // restrict allowed child types
{
    public abstract BaseBuilder      Owner { get; }

    public MemberKind Kind => MemberKind.Compound;

    public abstract bool IsSet { get; }

    public abstract TAst? Value { internal get; set; }
 
    public abstract void SetBuilder<TBuilder>(TBuilder builder) where TBuilder : BaseBuilder, IAstBuilder<TAst>;

    internal abstract IAstBuilder<TAst> Builder { get; }

    /// <summary>
    /// private protected limits subclasses to derived types within this assembly.
    /// </summary>
    private protected MemberProxy()
    {

    }

    private protected abstract TBuilder GetBuilder<TNode, TBuilder>(IBuilderFactory<TNode, TBuilder> factory)
        where TNode : class, TAst, IAst
        where TBuilder : BaseBuilder, IAstBuilder<TNode>;

    /// <summary>
    /// The interface method forwards to the private protected overload, so subclasses supply
    /// builders without exposing that method publicly.
    /// </summary>
    TBuilder IBuilderSlot<TAst>.GetBuilder<TNode, TBuilder>(IBuilderFactory<TNode, TBuilder> factory)
        => GetBuilder(factory);

    public BuilderAlias<TAst> GetAlias() => new BuilderAlias<TAst>(this);
}

public class BuilderAlias<T>: BaseBuilder<T>
    where T: class, ICompound
{
    internal BuilderAlias(MemberProxy<T> member): base(member.Value) 
    {
        this.member = member;
        SetModified();
    }
    public int TypeId => throw new InvalidOperationException();

    private MemberProxy<T> member;

    public ICompound BuildAst() => (ICompound)Build();
    /// <summary>
    /// Prefers the value set on the member, then the member's builder, and throws if both give
    /// null.
    /// </summary>
    protected override T BuildImpl()
    {
        return member.Value ?? member.Builder.Build() ?? 
            throw new InvalidOperationException($"Member instance of {member.GetType().FullName} has not been set.");
    }
    internal override void AddComments(ref List<IComment>? comments, bool atEnd) {}
}
