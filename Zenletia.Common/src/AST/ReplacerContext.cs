using System.Collections.Generic;

namespace Zenletia.Common.AST;

/// <summary>
/// Hands a compound the replacements a replace search recorded for its children, so
/// <see cref="Compound.Replace(ReplacerContext)"/> can build the new node. The children are
/// numbered in the order <see cref="Compound.GetSlot(int, ref Slot)"/> gives them (each node of a
/// list slot counts once, a null node not at all), so Replace reads its slots in slot order through
/// the Get overloads. Each returns the child itself when nothing replaced it, and
/// <see cref="Changed"/> tells whether any of them differs.
/// </summary>
/// <example>
/// <code>
/// protected internal override Compound Replace(ReplacerContext ctx)
/// {
///     var name = ctx.Get(Name);
///     var args = ctx.Get(Args);
///     return ctx.Changed ? new Call(name, args) : this;
/// }
/// </code>
/// </example>
public sealed class ReplacerContext
{
    /// <summary>
    /// Sorted by child index. An empty array removes the child.
    /// </summary>
    private readonly List<(int index, IAst old, IAst[] nodes)> entries;
    private int position;
    private int next;

    internal ReplacerContext(List<(int index, IAst old, IAst[] nodes)> entries) => this.entries = entries;

    /// <summary>
    /// True once a Get call returned something other than what it was given.
    /// </summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// A slot holding one node. Null when the node was removed; a slot of one node cannot take
    /// several.
    /// </summary>
    public T Get<T>(T node) where T : class, IAst
    {
        if (node == null || !Take(node, out IAst[] nodes))
            return node;
        if (nodes.Length > 1)
            throw new InvalidOperationException(node.GetType().Name + " can't be replaced by " + nodes.Length + " nodes");
        return nodes.Length == 0 ? null : Cast<T>(nodes[0]);
    }

    public Option<T> Get<T>(Option<T> option) where T : class, IAst => option.Clone(Get(option.Value));

    public Choice<T1, T2> Get<T1, T2>(Choice<T1, T2> choice) where T1 : class, IAst where T2 : class, IAst
        => choice.Value == null ? choice : choice.Replace(Get(choice.Value));

    public Choice<T1, T2, T3> Get<T1, T2, T3>(Choice<T1, T2, T3> choice) where T1 : class, IAst where T2 : class, IAst where T3 : class, IAst
        => choice.Value == null ? choice : choice.Replace(Get(choice.Value));

    /// <summary>
    /// A list slot: its nodes may be replaced, removed or expanded into several.
    /// </summary>
    public Sequence<T> Get<T>(Sequence<T> sequence) where T : class, IAst
    {
        if (sequence == null)
            return null;
        List<T> items = null;
        for (int i = 0, count = sequence.Count; i < count; i++)
        {
            var item = sequence[i];
            if (Take(item, out IAst[] nodes))
            {
                if (items == null)
                {
                    items = new List<T>(count + nodes.Length);
                    for (int j = 0; j < i; j++)
                        items.Add(sequence[j]);
                }
                foreach (var n in nodes)
                    items.Add(Cast<T>(n));
            }
            else
                items?.Add(item);
        }
        return items == null ? sequence : Sequence<T>.Create(items);
    }

    /// <summary>
    /// Moves to the next child; true when a replacement was recorded for it.
    /// </summary>
    private bool Take(IAst node, out IAst[] nodes)
    {
        int index = position++;
        while (next < entries.Count && entries[next].index < index)
            next++;
        // The recorded node must be the one asked for; a compound that hands the context to another
        // node's Replace gets nothing it does not own.
        for (int i = next; i < entries.Count && entries[i].index == index; i++)
            if (ReferenceEquals(entries[i].old, node))
            {
                nodes = entries[i].nodes ?? System.Array.Empty<IAst>();
                next = i + 1;
                Changed = true;
                return true;
            }
        nodes = null;
        return false;
    }

    private static T Cast<T>(IAst node) where T : class, IAst
        => node as T ?? throw new InvalidOperationException("Node of type " + node.GetType().FullName +
            " can't replace node of type " + typeof(T).FullName);
}
