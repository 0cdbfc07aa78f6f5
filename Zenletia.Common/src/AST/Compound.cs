/*
 * Base type for compound AST nodes. Subclasses expose their children through numbered slots, and
 * every traversal here is built on that slot protocol: start and end atoms, child and descendant
 * enumeration, and structural equality. An optional special slot replaces normal content with an
 * empty or error atom carrying a location, or with non-empty error text; GetStart and GetEnd
 * consult it first, and it alone decides IsError. Each node gets a lazily assigned non-zero id,
 * which the nested CompoundSerializer writes after the subclass's children, followed by the
 * special slot.
 */
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Zenletia.Common.AST
{
    [DebuggerDisplay(DebugView.PrettyPrint)]
    public abstract class Compound : ICompound, ISpecialSlot
    {
        /// <summary>
        /// A single generator is shared by all compound types, so ids from every node type come
        /// from one sequence.
        /// </summary>
        private static readonly IdGenerator ids = IdGeneratorFactory.Instance.Create(637774292778805323L, 3072u, true);

        #region Slot Bag

        /// <summary>
        /// Null for an ordinary node; otherwise it holds an EmptyAtom, an ErrorAtom, a PlainAtom or
        /// a non-empty error-text sequence.
        /// </summary>
        private protected ISpecialSlot specialSlot;
        private uint id;
        /// <summary>
        /// Leaves the special slot null, so the node's content comes only from its slots; the
        /// argument is ignored.
        /// </summary>
        protected Compound(int filler) { }
        /// <summary>
        /// Gives a node with no content but a source position, because GetStart and GetEnd can
        /// return the stored atom; isError chooses an ErrorAtom instead of an EmptyAtom.
        /// </summary>
        protected Compound(ref LocationInfo location, bool isError) => this.specialSlot = isError ? new ErrorAtom(ref location) : new EmptyAtom(ref location);
        protected Compound(Sequence<PlainAtom> errorText)
        {
            if (errorText.Count == 0)
                throw new ArgumentException("Error text cannot be empty.", nameof(errorText));

            this.specialSlot = errorText;
        }
        protected Compound(PlainAtom node) => this.specialSlot = node;

        Compound ICompound.Instance => this;

        public abstract LanguageServices Services { get; }

        /// <summary>
        /// Zero in the id field means "unassigned", so the loop discards any generated value that
        /// truncates to zero. CompareExchange stores only while the field is still zero, so when
        /// threads race the first store wins, and every caller returns the value read back from the
        /// field.
        /// </summary>
        internal uint GetId()
        {
            if (this.id == 0)
            {
                long newId;
                do
                {
                    newId = (uint)ids.GetId();
                } while (newId == 0);

                // Unsafe.As lets Interlocked, which works on int, update the uint field; the cast
                // to int keeps the bits, so ids above int.MaxValue are stored unchanged.
                Interlocked.CompareExchange(ref Unsafe.As<uint, int>(ref id), (int)newId, 0);
            }

            return this.id;
        }

        /// <summary>
        /// Returns the leftmost atom, or null. Slots are scanned left to right, and only each
        /// slot's first node is inspected. Atoms are returned at once and non-compound nodes are
        /// skipped. The first compound met is entered without recursion by saving the parent's
        /// position in one frame and restarting the outer loop, and while that frame is held,
        /// deeper compounds are searched recursively. When the entered child yields nothing, the
        /// parent's scan resumes at the next slot.
        /// </summary>
        public Atom GetStart()
        {
            Slot slot = default;

            Compound node = this;
            int savedIndex = -1;
            int savedCount = -1;
            Compound savedNode = null;
            for (; ; )
            {
                Atom result = node.specialSlot?.GetStart();
                if (result != null) return result;

                int i = -1;
                int count = node.SlotCount;
                for (; ; )
                {
                    while (++i < count)
                    {
                        if (node.GetSlot(i, ref slot) <= 0) continue;

                        if (slot.Node.Kind == AstKind.Atom)
                            return Unsafe.As<Atom>(slot.Node);

                        if ((slot.Node.Kind & AstKind.Compound) == 0) continue; // skip lists

                        if (savedNode == null)
                        {
                            savedNode = node;
                            savedCount = count;
                            savedIndex = i;
                            node = Unsafe.As<Compound>(slot.Node);
                            goto outer;
                        }

                        result = Unsafe.As<Compound>(slot.Node).GetStart();
                        if (result != null)
                            return result;
                    }

                    if (savedNode == null)
                        return null;

                    // Restoring savedIndex makes ++i continue after the entered child, and
                    // clearing savedNode lets the next compound sibling be entered iteratively as
                    // well.
                    node = savedNode;
                    i = savedIndex;
                    count = savedCount;
                    savedNode = null;
                }

            outer:;
            }
        }

        /// <summary>
        /// Mirror of GetStart that returns the rightmost atom, scanning slots from last to first
        /// and using a multi-node slot's last element. Example with three slots: slot 2 is empty
        /// and the compound in slot 1 has no atom, so the scan enters slot 1, restores count = 1,
        /// and count-- then moves on to slot 0.
        /// </summary>
        public Atom GetEnd()
        {
            Slot slot = default;

            Compound node = this;
            int savedIndex = -1;
            Compound savedNode = null;
            for (; ; )
            {
                Atom result = node.specialSlot?.GetEnd();
                if (result != null) return result;

                int count = node.SlotCount;
                for (; ; )
                {
                    while (count-- > 0)
                    {
                        IAst w;
                        // The return value is the slot's node count: 1 uses Node, more uses
                        // Nodes[n - 1], and zero or less skips the slot.
                        switch (node.GetSlot(count, ref slot))
                        {
                            case 1: w = slot.Node; break;
                            case var n when n > 1: w = slot.Nodes[n - 1]; break;
                            default: continue;
                        }

                        if (w.Kind == AstKind.Atom)
                            return Unsafe.As<Atom>(w);

                        if ((w.Kind & AstKind.Compound) == 0) continue; // skip lists

                        if (savedNode == null)
                        {
                            savedNode = node;
                            savedIndex = count;
                            node = Unsafe.As<Compound>(w);
                            goto outer;
                        }

                        result = Unsafe.As<Compound>(w).GetEnd();
                        if (result != null)
                            return result;
                    }

                    if (savedNode == null)
                        return null;

                    node = savedNode;
                    count = savedIndex;
                    savedNode = null;
                }

            outer:;
            }
        }

        IAst IAst.GetStart() => GetStart();
        IAst IAst.GetEnd() => GetEnd();

        #endregion

        #region Markers

        /// <summary>
        /// The marker attributes below store none of their constructor arguments and are not
        /// inherited.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
        public class FirstAttribute : Attribute { }

        [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
        public class LastAttribute : Attribute { }

        [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
        public class AfterAttribute : Attribute { public AfterAttribute(string fieldName) { } }

        [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
        public class UnfixedAttribute : Attribute { public UnfixedAttribute(params string[] names) { } }

        #endregion

        #region Compound Interface

        /// <summary>
        /// GetSlot fills the Slot and returns how many nodes it holds, zero or less when empty;
        /// Node is the first element and Nodes[1..n-1] hold the rest.
        /// </summary>
        protected abstract int SlotCount { get; }
        protected internal abstract int GetSlot(int index, ref Slot slot);
        protected internal abstract Compound Replace(ReplacerContext ctx);

        public AstKind Kind => AstKind;
        /// <summary>
        /// Traversals test the Compound bit to tell child nodes from lists; the Error bit is added
        /// while the special slot reports errors.
        /// </summary>
        protected virtual AstKind AstKind => AstKind.Compound | (IsError ? AstKind.Error : 0);
        internal int GetSlotCount() => this.IsError ? 0 : this.SlotCount;

        protected abstract int AstType { get; }

        /// <summary>
        /// Yields direct children that carry the Compound bit, skipping atoms and lists.
        /// Right-to-left order also reverses the elements within multi-node slots, and error nodes
        /// yield nothing because GetSlotCount is 0 for them.
        /// </summary>
        public IEnumerable<Compound> Children(bool rightToLeft = false)
        {
            Slot slot = default;

            if (rightToLeft)
            {
                for (int i = this.GetSlotCount() - 1; i >= 0; i--)
                {
                    int n = this.GetSlot(i, ref slot);
                    if (n == 1)
                    {
                        IAst node = slot.Node;
                        if ((node.Kind & AstKind.Compound) != 0)
                            yield return (Compound)node;
                    }
                    else if (n > 1)
                    {
                        while (--n >= 0)
                        {
                            IAst node = slot.Nodes[n];
                            if ((node.Kind & AstKind.Compound) != 0)
                                yield return (Compound)node;
                        }
                    }
                }
            }
            else
            {
                int count = this.GetSlotCount();
                for (int i = 0; i < count; i++)
                {
                    int n = this.GetSlot(i, ref slot);
                    if (n > 0)
                    {
                        IAst node = slot.Node;
                        if ((node.Kind & AstKind.Compound) != 0)
                            yield return (Compound)node;

                        int j = 0;
                        while (++j < n)
                        {
                            node = slot.Nodes[j];
                            if ((node.Kind & AstKind.Compound) != 0)
                                yield return (Compound)node;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the subtree with NextNLR going forward or NextRLN going in reverse, matching atom
        /// and error kinds.
        /// </summary>
        public IEnumerable<Atom> DescendentAtoms(bool rightToLeft = false)
        {
            Navigator<int> nav = default;

            if (rightToLeft)
            {
                nav.Reset(this, false, AstKind.Atom | AstKind.Error);
                while (nav.NextRLN(out IAst node, AstKind.Atom | AstKind.Error) >= 0)
                    yield return (Atom)node;
            }
            else
            {
                nav.Reset(this, true, AstKind.Atom | AstKind.Error);
                while (nav.NextNLR(out IAst node, AstKind.Atom | AstKind.Error) >= 0)
                    yield return (Atom)node;
            }
        }

        public IEnumerable<IAst> Descendants(bool rightToLeft = false)
        {
            Navigator<Zenletia.Common.Nil> nav = default;
            var searchFor = AstKind.Atom | AstKind.Compound;

            if (rightToLeft)
            {
                nav.Reset(this, false, searchFor);
                while (nav.NextRLN(out IAst node, searchFor) >= 0)
                    yield return node;
            }
            else
            {
                nav.Reset(this, true, searchFor);
                while (nav.NextNLR(out IAst node, searchFor) >= 0)
                    yield return node;
            }
        }

        /// <summary>
        /// The node itself comes first going forward and last in reverse.
        /// </summary>
        public IEnumerable<Compound> DescendentCompounds(bool rightToLeft = false)
        {
            Navigator<Zenletia.Common.Nil> nav = default;

            if (rightToLeft)
            {
                nav.Reset(this, false, AstKind.Compound);
                while (nav.NextRLN(out IAst node, AstKind.Compound) >= 0)
                    yield return (Compound)node;
                yield return this;
            }
            else
            {
                nav.Reset(this, true, AstKind.Compound);
                yield return this;
                while (nav.NextNLR(out IAst node, AstKind.Compound) >= 0)
                    yield return (Compound)node;
            }
        }

        public bool GetLocation(AstLocatorToken locator, out Location location)
            => GetStart().GetLocation(locator, out location);

        /// <summary>
        /// An empty locator yields false; otherwise the result is true and the span runs from the
        /// start atom to the end atom.
        /// </summary>
        public bool GetLocation(AstLocatorToken locator, out FullLocation location)
        {
            if (locator.IsEmpty)
            {
                location = default;
                return false;
            }

            GetStart().GetLocation(locator, GetEnd(), out location);
            return true;
        }

        /// <summary>
        /// Two error nodes are equal exactly when their runtime types match, and their error text
        /// is not compared. Other compounds need the same SlotCount and a match for every slot
        /// pair; the loop stops at the first mismatch, so i == count1 only when all slots matched.
        /// </summary>
        public virtual bool SEquals(IAst other)
        {
            if (ReferenceEquals(other, this)) return true;

            if (other is Compound node)
            {
                if (node.IsError && IsError) return node.GetType() == GetType();

                int count1;
                if (node.SlotCount == (count1 = SlotCount))
                {
                    int i = 0;
                    Slot slot1 = default;
                    Slot slot2 = default;
                    // C# evaluates the arguments left to right, so both GetSlot calls fill slot1
                    // and slot2 before they are compared.
                    while (i < count1 && SEquals(node.GetSlot(i, ref slot1), ref slot1, GetSlot(i, ref slot2), ref slot2))
                        i++;

                    return i == count1;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts must match, and two empty slots are equal. Example: for count 3, Node, Nodes[1]
        /// and Nodes[2] must all match for i to reach 3; if Node differs, i stays 0.
        /// </summary>
        static bool SEquals(int count1, ref Slot ast1, int count2, ref Slot ast2)
        {
            if (count1 == count2)
            {
                int i = 0;
                if (count1 > 0 &&
                    SEquals(ast1.Node, ast2.Node))
                {
                    while (++i < count1 && SEquals(ast1.Nodes[i], ast2.Nodes[i])) ;
                }

                return count1 <= 0 || i == count1;
            }

            return false;
        }

        static bool SEquals(IAst ast1, IAst ast2) => ReferenceEquals(ast1, ast2) || (ast1 != null && ast2 != null && ast1.SEquals(ast2));

        /// <summary>
        /// Follows GetStart downward until a node returns itself or null, then asks that node for
        /// its location.
        /// </summary>
        public bool GetFullStart(AstLocatorToken locator, out Location location)
        {
            IAst node = this;
            for (; ; )
            {
                IAst prev = node.GetStart();
                if (ReferenceEquals(prev, node) || prev == null) break;
                node = prev;
            }

            return ((ILocatable)node).GetLocation(locator, out location);
        }

        /// <summary>
        /// Collapses the span from CompoundExtensions.GetFullEnd, which can end at a block
        /// comment's last line with a non-zero serial, to its end point: line, column and offset
        /// all come from the span's second position.
        /// </summary>
        public bool GetFullEnd(AstLocatorToken locator, out Location location)
        {
            if (CompoundExtensions.GetFullEnd(this, locator, out FullLocation fullLocation))
            {
                location = new Location(fullLocation.Line2, fullLocation.Column2, fullLocation.Offset2, fullLocation.Offset2, 0, HSpacingFactory.Empty);
                return true;
            }
            else
            {
                location = default;
                return false;
            }
        }

        public virtual void Accept(IVisitor<IAst> visitor) => visitor.Visit(this);

        #endregion

        protected void InvalidParameters() => throw new ArgumentException("Invalid parameters for " + GetType().Name);

        public int TypeId => this.AstType;

        /// <summary>
        /// A null token source makes this a no-op.
        /// </summary>
        protected virtual void TrackCopy(Compound newNode, ICopyTrackerTokenSource trackerTokenSource)
            => trackerTokenSource?.Token.Raise(this, newNode, false);

        #region Dispatch

        /// <summary>
        /// Packs the services id, this node's AstType and the services' node count into one value.
        /// </summary>
        ulong IAst.GetDispatchData()
        {
            LanguageServices services = Services;
            return DispatchData.Encode(services.Id, AstType, services.AstNodeCount);
        }

        #endregion

        #region Comments

        /// <summary>
        /// Exactly one of the above, right or below arguments receives the list; any other position
        /// throws.
        /// </summary>
        IAst IAst.AppendComments(List<IComment> comments, CommentPos position, ICopyTrackerTokenSource copyTracker) =>
            Comment.AppendComments(this, position switch
            {
                CommentPos.Above => comments,
                CommentPos.Right => null,
                CommentPos.Below => null,
                _ => throw new ArgumentException("Left position is invalid.", nameof(position))
            },
            position == CommentPos.Right ? comments : null,
            position == CommentPos.Below ? comments : null, copyTracker);

        #endregion

        #region Error API

        bool ISpecialSlot.GetErrors(bool testOnly, out Sequence<PlainAtom> errors)
        {
            errors = null;
            return false;
        }

        /// <summary>
        /// A null special slot compares unequal to true, so ordinary nodes are never errors.
        /// </summary>
        public bool IsError => this.specialSlot?.GetErrors(true, out _) == true;
        public Sequence<PlainAtom> GetErrorText() => (this.specialSlot?.GetErrors(false, out Sequence<PlainAtom> errors) == true) ? errors : null;

        #endregion

        public struct DefaultNodeCategorizer : INodeCategorizer
        {
            public CategoryDefinition CategoryDefinition => CategoryDefinition.Default;

            /// <summary>
            /// The root takes category 0 and hands it to all its descendants.
            /// </summary>
            public void Categorize(ICompound node, ref CompoundCategory category)
            {
                category.CategoryIndex = category.ChildrenCategoryIndex = 0;
                category.OverrideChildrenCategory = true;
            }

            public void Categorize(in AmbiguousLineInfo lineInfo, out LineCategory category)
            {
                category = new LineCategory(0, true);
            }

            void INodeCategorizer.Categorize(in AmbiguousLineInfo lineInfo, out LineCategory category) => Categorize(in lineInfo, out category);
        }

        /// <summary>
        /// Exported for MEF composition; it writes error-text sequences and rebuilds them with
        /// Sequence&lt;PlainAtom&gt;.Read.
        /// </summary>
        [Export(typeof(ISerializerDelegate))]
        private class ErrorSequenceSerializer : SerializerDelegate<Sequence<PlainAtom>>
        {
            public override long Key => 637768848645076191L;

            protected override void Serialize(Sequence<PlainAtom> node, SerializerContext ctx) => SequenceExt.Serialize(node, ctx);

            protected override Sequence<PlainAtom> CreateObject(SerializerContext ctx) => Sequence<PlainAtom>.Read(ctx);
        }

        /// <summary>
        /// Serialize calls GetId, so an id is assigned before writing. Deserialize reads the id and
        /// the special slot in the order Serialize wrote them after the children.
        /// </summary>
        public abstract class CompoundSerializer<T> : SerializerDelegate<T> where T : Compound
        {
            protected abstract void WriteChildren(T node, SerializerContext ctx);

            protected sealed override void Serialize(T node, SerializerContext ctx)
            {
                WriteChildren(node, ctx);
                ctx.Writer.Write(node.GetId());
                ctx.Write(node.specialSlot);
            }

            protected sealed override void Deserialize(T node, SerializerContext ctx)
            {
                node.id = ctx.Reader.ReadUInt32();
                node.specialSlot = (ISpecialSlot)ctx.Read();
            }
        }
    }
}
