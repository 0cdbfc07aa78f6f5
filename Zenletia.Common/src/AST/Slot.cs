/*
 * Holds one child of a node: either a single node or a sequence whose first element, or the given
 * empty atom when it has none, is kept in Node, tagged by kind. Every Fill overload returns how
 * many nodes the slot now covers.
 */
namespace Zenletia.Common.AST
{
    public struct Slot
    {
        internal IAst Node;
        internal ISequence Nodes;
        internal SlotKind Kind;

        public int Fill(ICompound node)
        {
            Node = node;
            Kind = SlotKind.Compound;
            Nodes = null;
            return 1;
        }

        public int Fill(Atom node)
        {
            Node = node;
            Kind = SlotKind.Atom;
            Nodes = null;
            return 1;
        }

        internal int Fill(IAst ast, SlotKind kind)
        {
            Node = ast;
            Nodes = null;
            Kind = kind;
            return ast == null ? 0 : 1;
        }

        /// <summary>
        /// When len is zero or less, Node becomes the empty atom, nodes is still kept, and len is
        /// returned unchanged.
        /// </summary>
        internal int Fill(ISequence nodes, int len, Atom empty, SlotKind kind)
        {
            Nodes = nodes;
            Kind = kind;
            Node = len <= 0 ? (IAst)empty : nodes[0];
            return len;
        }

        internal void Clear()
        {
            Node = null;
            Nodes = null;
            Kind = SlotKind.Empty;
        }
    }
}
