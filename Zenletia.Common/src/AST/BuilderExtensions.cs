/*
 * Builders for choice nodes with two or three alternatives. For each alternative, a builder holds
 * either a finished value or a nested builder, and Build returns the first slot that is set, in
 * the order 1, 2, 3. Setting a ValueN property clears every slot before it stores the value.
 * GetBuilderN clears every other slot before it hands the ref pair for its own slot to the base
 * GetBuilder. AddComments passes comments to the nested builder of the active slot and adds
 * nothing when a finished value is active.
 */
namespace Zenletia.Common.AST;

public class ChoiceBuilder<T1, T2> : ChoiceBuilder2<T1, T2, Choice<T1, T2>> 
                            where T1 : class, IAst
                            where T2 : class, IAst
{
    public ChoiceBuilder(Choice<T1, T2> origin)
        : base(origin)
    {
        // The origin's alternatives are copied only when it holds one. For kind None, every slot
        // stays null until a setter or GetBuilderN fills one.
        if (origin.Kind != ChoiceKind.None)
        { 
            this.value1 = origin.Value1;
            this.value2 = origin.Value2;
        }
    }

    protected override Choice<T1, T2> BuildImpl()
    {
        // A pending builder is built on each call, so later edits made through it are kept. If
        // none of value1, value1Builder or value2 is set, value2Builder is dereferenced as is.
        return value1 is not null
            ? value1
            : (value1Builder is not null
                ? value1Builder.Build()
                : value2 ?? value2Builder!.Build());
    }
}

public class ChoiceBuilder<T1, T2, T3>: ChoiceBuilder3<T1, T2, T3, Choice<T1, T2, T3>> 
                            where T1 : class, IAst
                            where T2 : class, IAst
                            where T3 : class, IAst
{
    public ChoiceBuilder(Choice<T1, T2, T3> origin)
        : base(origin)
    {
        if (origin.Kind != ChoiceKind.None)
        {
            this.value1 = origin.Value1;
            this.value2 = origin.Value2;
            this.value3 = origin.Value3;
        }
    }

    protected override Choice<T1, T2, T3> BuildImpl()
    {          
        // Slots are tested in the same order as the two-way case: value then builder for slot 1,
        // then slot 2, then slot 3. The last builder is dereferenced without a check when nothing
        // else is set.
        return value1 is not null
            ? value1
            : (value1Builder is not null
                ? value1Builder.Build()
                : value2 is not null
                    ? value2
                    : (value2Builder is not null
                        ? value2Builder.Build()
                        : value3 ?? value3Builder!.Build()));
    }

    /// <summary>
    /// Slots 1 to 3 are walked in the same order as BuildImpl, without calling the ChoiceBuilder3
    /// override, so comments go to the builder of the alternative that gets built. A finished value
    /// takes none.
    /// </summary>
    internal override void AddComments(ref List<IComment>? comments, bool atEnd)
    {
        if (value1 is not null)
            return;
        else if (value1Builder is not null)
            value1Builder.AddComments(ref comments, atEnd);
        else if (value2 is not null)
            return;
        else if (value2Builder is not null)
            value2Builder.AddComments(ref comments, atEnd);
        else if (value3 is not null)
            return;
        else if (value3Builder is not null)
            value3Builder.AddComments(ref comments, atEnd);
    }
}

public abstract class ChoiceBuilder2<T1, T2, TChoice> : BaseBuilder<TChoice> 
                            where T1 : class, IAst
                            where T2 : class, IAst
{
    protected T1? value1;
    protected BaseBuilder<T1>? value1Builder;

    protected T2? value2;
    protected BaseBuilder<T2>? value2Builder;

    protected ChoiceBuilder2(TChoice origin) : base(origin)
    {
    }

    /// <summary>
    /// keep names the one slot to leave alone, and 0 matches no slot, so every slot is cleared.
    /// Example: Clear(2) nulls slot 1 and keeps slot 2, and the ChoiceBuilder3 override also nulls
    /// slot 3.
    /// </summary>
    protected virtual void Clear(int keep)
    {
        if (keep != 1)
        {
            value1 = null;
            value1Builder = null;
        }
        if (keep != 2)
        {
            value2 = null;
            value2Builder = null;
        }
    }

    public T1? Value1
    {
        get => value1;
        set
        {
            Clear(0);
            value1 = value;
            SetModified();
        }
    }

    public TBuilder GetBuilder1<TBuilder>(IBuilderFactory<T1, TBuilder> factory) 
        where TBuilder : BaseBuilder<T1>, IBuilder<T1>
    {
        // The other slots are cleared first, so no earlier slot can win over this one in
        // BuildImpl.
        Clear(1);
        return GetBuilder<T1, T1, TBuilder, BaseBuilder<T1>>(
            factory, ref value1, ref value1Builder);
    }

    public T2? Value2
    {
        get => value2;
        set
        {
            Clear(0);
            value2 = value;
            SetModified();
        }
    }

    public TBuilder GetBuilder2<TBuilder>(IBuilderFactory<T2, TBuilder> factory)
        where TBuilder : BaseBuilder<T2>, IBuilder<T2>
    {
        Clear(2);
        return GetBuilder<T2, T2, TBuilder, BaseBuilder<T2>>(
            factory, ref value2, ref value2Builder);
    }

    /// <summary>
    /// Slots are tested in build order, so comments reach the same alternative that BuildImpl
    /// returns.
    /// </summary>
    internal override void AddComments(ref List<IComment>? comments, bool atEnd)
    {
        if (value1 is not null)
            return;
        else if (value1Builder is not null)
            value1Builder.AddComments(ref comments, atEnd);
        else if (value2 is not null)
            return;
        else if (value2Builder is not null)
            value2Builder.AddComments(ref comments, atEnd);
    }
}

public abstract class ChoiceBuilder3<T1, T2, T3, TChoice> : ChoiceBuilder2<T1, T2, TChoice>
                            where T1 : class, IAst
                            where T2 : class, IAst
                            where T3 : class, IAst
{
    protected T3? value3;
    protected BaseBuilder<T3>? value3Builder;

    protected ChoiceBuilder3(TChoice origin) : base(origin)
    {
    }

    /// <summary>
    /// The two-slot clearing runs first, then the same keep rule is applied to slot 3.
    /// </summary>
    protected override void Clear(int keep)
    {
        base.Clear(keep);
        if (keep != 3)
        {
            value3 = null;
            value3Builder = null;
        }
    }

    public T3? Value3
    {
        get => value3;
        set
        {
            Clear(0);
            value3 = value;
            SetModified();
        }
    }

    public TBuilder GetBuilder3<TBuilder>(IBuilderFactory<T3, TBuilder> factory)
        where TBuilder : BaseBuilder<T3>, IBuilder<T3>
    {
        Clear(3);
        return GetBuilder<T3, T3, TBuilder, BaseBuilder<T3>>(
            factory, ref value3, ref value3Builder);
    }

    internal override void AddComments(ref List<IComment>? comments, bool atEnd)
    {
        // Slot 3 is checked first. When it holds neither a value nor a builder, the two-slot logic
        // handles slots 1 and 2.
        if (value3 is not null)
            return;
        else if (value3Builder is not null)
            value3Builder.AddComments(ref comments, atEnd);
        else
            base.AddComments(ref comments, atEnd);
    }
}
