/*
 * Declares the contracts for syntax tree nodes and for the builders that edit them. Every node is
 * visitable and locatable, and AstKind splits nodes into atoms, comments and compounds. An atom
 * carries text and the comments attached on each side of it. A compound exposes its subtree
 * through its start and end atoms and through enumerations of its children and descendants.
 * Builders (ISequenceBuilder, IBuilderSlot, IAstBuilder) stand in for sequences and child slots
 * while a tree is edited, and BuildAst or Build turns them back into nodes.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Tools;
using Zenletia.Common.Tools.Parser;
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;
using Zenletia.Common.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

[CLSCompliant(true)]
public interface IAst : IVisitable<IAst>, ILocatable
{
    IAst GetStart();
    IAst GetEnd();

    bool SEquals(IAst other);

    int TypeId { get; }
    AstKind Kind { get; }

    IAst AppendComments(List<IComment> comments, CommentPos position, ICopyTrackerTokenSource copyTracker);

    ulong GetDispatchData();
}

/// <summary>
/// Each kind is its own bit, so kinds can be or-ed together; TagComment combines Comment | Atom,
/// giving 4 | 1 = 5. _Last equals the highest defined bit, 8.
/// </summary>
[Flags]
public enum AstKind
{
    Atom = 1,
    Compound = 1 << 1,
    Comment = 1 << 2,
    Error = 1 << 3,

    _Last = Error
}

[CLSCompliant(true)]
public interface IAtom : IAst, IVisitable<IAst>, ILocatable
{
    Atom Instance { get; }

    string Text { get; }

    /// <summary>
    /// Reads the comments on one side of the atom; GetComments returns all four sides in a single
    /// call.
    /// </summary>
    Sequence<IComment> this[CommentPos CommentPos] { get; }
    bool HasComments { get; }
    bool GetComments(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below);
}

internal interface IAtomContent
{
    byte Kind { get; }
    string Text { get; }

    Sequence<IComment> this[CommentPos pos] { get; }

    Sequence<IComment> GetAbove();
    Sequence<IComment> GetLeft();
    Sequence<IComment> GetRight();
    Sequence<IComment> GetBelow();
    void Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below);

    IAtomContent SetBelowComments(Sequence<IComment> below);

    void Serialize(bool writeText, SerializerContext ctx);
}

/// <summary>
/// BeginOfLine and EndOfLine are aliases of Left (1) and Right (2), so a switch on CommentPos
/// cannot have separate case labels for them.
/// </summary>
public enum CommentPos
{
    Above,
    Left,
    Right,
    Below,
    BeginOfLine = Left,
    EndOfLine = Right,
}

[CLSCompliant(true)]
public interface IComment : IAst, IVisitable<IAst>, ILocatable
{
    bool IsLineComment { get; }
}

[CLSCompliant(true)]
public interface ICompound : IAst, IVisitable<IAst>, ILocatable
{
    Compound Instance { get; }

    /// <summary>
    /// The new modifier hides IAst.GetStart and GetEnd with an Atom return type; a call made
    /// through an IAst reference reaches the IAst members, not these.
    /// </summary>
    new Atom GetStart();
    new Atom GetEnd();

    bool GetFullStart(AstLocatorToken locator, out Location location);
    bool GetFullEnd(AstLocatorToken locator, out Location location);

    IEnumerable<Compound> Children(bool rightToLeft = false);
    IEnumerable<Atom> DescendentAtoms(bool rightToLeft = false);
    IEnumerable<Compound> DescendentCompounds(bool rightToLeft = false);
    IEnumerable<IAst> Descendants(bool rightToLeft = false);

    LanguageServices Services { get; }

    bool IsError { get; }
    Sequence<PlainAtom> GetErrorText();
}

internal interface ISpecialSlot
{
    Atom GetStart();
    Atom GetEnd();
    bool GetErrors(bool testOnly, out Sequence<PlainAtom> errors);
}

/// <summary>
/// Lock takes a ref bool lockTaken, the same shape as Monitor.Enter; pair each lock that was taken
/// with Unlock, the form IInternalSequenceBuilder also uses.
/// </summary>
[CLSCompliant(true)]
public interface ISequenceBuilder<TItem> : IBuilderSlot
    where TItem : class, IAst
{
    TItem this[int itemIndex] { get; set; }
    int Count { get; }

    void Add(TItem item, object context = null);
    void Add<TItem2>(SequenceView<TItem2> view) where TItem2 : class, IAst, TItem;

    void AddRange(IEnumerable<TItem> moreItems, object indexContext = null);

    TBuilder AddWithBuilder<TBuilder>(TBuilder builder, ImmutableArray<object> keys = default)
        where TBuilder : BaseBuilder, IAstBuilder<TItem>;

    TBuilder AddWithFactory<T, TBuilder>(IBuilderFactory<T, TBuilder> factory, T node = default, ImmutableArray<object> keys = default)
        where T : class, TItem where TBuilder : BaseBuilder, IAstBuilder<T>;

    IAstBuilder<TItem> GetBuilder(int itemIndex);

    TBuilder GetBuilder<T, TBuilder>(int itemIndex, IBuilderFactory<T, TBuilder> factory, ImmutableArray<object> keys = default)
        where T : class, TItem where TBuilder : BaseBuilder, IAstBuilder<T>;

    void Insert(int itemIndex, TItem item, object indexContext = null);
    void Insert<TItem2>(int insertPos, SequenceView<TItem2> view) where TItem2 : class, IAst, TItem;

    void InsertWithBuilder<TBuilder>(int itemIndex, TBuilder builder, ImmutableArray<object> keys = default)
        where TBuilder : BaseBuilder, IAstBuilder<TItem>;

    TBuilder InsertWithFactory<T, TBuilder>(int itemIndex, IBuilderFactory<T, TBuilder> factory, ImmutableArray<object> keys = default)
        where T : class, TItem where TBuilder : BaseBuilder, IAstBuilder<T>;

    void Lock(ref bool lockTaken);
    void Remove(int itemIndex);
    void Set(int itemIndex, TItem value, object indexContext);

    void Unlock();
}

[CLSCompliant(true)]
public interface IBuilderSlot
{
    MemberKind Kind { get; }
    BaseBuilder Owner { get; }
}

/// <summary>
/// Tells IBuilderSlot.Kind whether a slot holds a single compound or a sequence.
/// </summary>
public enum MemberKind
{
    Compound,
    Sequence
}

/// <summary>
/// T is contravariant, so a slot typed for a base compound type can be used where a slot for a
/// derived type is expected; Value is set-only to fit that variance.
/// </summary>
[CLSCompliant(true)]
public interface IBuilderSlot<in T> : IBuilderSlot
    where T : ICompound
{
    T Value { set; }

    void SetBuilder<TBuilder>(TBuilder builder)
        where TBuilder : BaseBuilder, IAstBuilder<T>;

    TBuilder GetBuilder<TNode, TBuilder>(IBuilderFactory<TNode, TBuilder> factory)
        where TNode : class, T, IAst where TBuilder : BaseBuilder, IAstBuilder<TNode>;
}

[CLSCompliant(true)]
public interface IAstBuilder
{
    int TypeId { get; }
    ICompound BuildAst();
}

/// <summary>
/// Both default members cast this to BaseBuilder.IBaseBuilder or BaseBuilder, so an implementer
/// that does not derive from BaseBuilder gets an InvalidCastException when they are called.
/// </summary>
[CLSCompliant(true)]
public interface IAstBuilder<out T> : IBuilder<T>, IAstBuilder
{
    internal void AddComments(ref List<IComment> comments, bool atEnd) => ((BaseBuilder.IBaseBuilder)this).AddComments(ref comments, atEnd);
    internal void ReplaceOwner(BaseBuilder value) => ((BaseBuilder)this).ReplaceOwner(value);
}

[CLSCompliant(true)]
public interface IAtomWithKind<out T> where T : struct, Enum
{
    T Kind { get; }
}

/// <summary>
/// Being a static field of a generic class, NewSeparator exists once per closed TSeparator type; it
/// is null until code assigns it.
/// </summary>
[CLSCompliant(true)]
public static class SeparatorFactory<TSeparator>
{
    [CLSCompliant(false)]
    public static Func<TSeparator> NewSeparator;
}
