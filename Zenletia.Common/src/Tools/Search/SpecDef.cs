namespace Zenletia.Common.Tools.Search;

using System.Collections.Generic;

/// <summary>
/// Ordered list of the delegates of a search specification, built with the | operator of
/// <see cref="SearchDelegate{T, TContext}"/>.
/// </summary>
/// <typeparam name="TContext">Context of the walk</typeparam>
public class SpecDef<TContext>
{
    private readonly List<IAstDelegate<TContext>> delegates = new List<IAstDelegate<TContext>>();

    private SpecDef()
    { }

    /// <summary>
    /// Starts a specification with <paramref name="first"/> followed by the delegates of
    /// <paramref name="rest"/>, when given.
    /// </summary>
    internal static SpecDef<TContext> Create(IAstDelegate<TContext> first, SpecDef<TContext> rest)
    {
        var spec = new SpecDef<TContext>();
        spec.Append(first);
        if (rest != null)
            spec.delegates.AddRange(rest.delegates);
        return spec;
    }

    internal void Append(IAstDelegate<TContext> d) => delegates.Add(d);

    /// <summary>
    /// The delegates in the order they were added.
    /// </summary>
    internal IEnumerable<IAstDelegate<TContext>> Delegates => delegates;
}
