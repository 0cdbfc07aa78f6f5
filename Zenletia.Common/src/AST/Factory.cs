/*
 * Abstract factories for a node type: they create error nodes at a location or from error text,
 * and the second form also makes builders from existing nodes.
 */
using Zenletia.Common.Serialization;
using Zenletia.Common.Store;

namespace Zenletia.Common.AST
{
    public abstract class Factory<TNode> where TNode : class, ICompound
    {
        protected internal abstract TNode CreateErrorNode(ref LocationInfo location);
        protected internal abstract TNode CreateErrorNode(Sequence<PlainAtom> text);
    }

    public abstract class Factory<TNode, TBuilder> : Factory<TNode>, IBuilderFactory<TNode, TBuilder>
        where TNode : class, ICompound where TBuilder : IBuilder<TNode>
    {
        public abstract TBuilder CreateBuilder(TNode node);
    }
}
