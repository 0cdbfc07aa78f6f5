/*
 * Compound template that holds exit operations and one slot template per child index. Its
 * serializer rebuilds it through the constructor because its fields are read-only.
 */
using System.ComponentModel.Composition;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    public class CompoundTemplate : BaseCompoundTemplate
    {
        private readonly PrintOp[] exit;
        private readonly BaseSlotTemplate[] slots;

        internal CompoundTemplate(PrintOp[] exit, BaseSlotTemplate[] slots)
        {
            this.exit = exit;
            this.slots = slots;
        }

        internal override void Exit(IOperationsQueue oq)
        {
            oq.Post(exit);
        }

        /// <summary>
        /// An index past the slots returns the no-op DefaultSlot when useDefault is true and null
        /// otherwise; with two slots, index 3 yields DefaultSlot or null.
        /// </summary>
        internal override BaseSlotTemplate this[int index, bool useDefault] =>
            index < slots.Length ? slots[index] :
            useDefault ? BaseSlotTemplate.DefaultSlotTemplate.DefaultSlot : null;

        #region Serializer
        [Export(typeof(ISerializerDelegate))]
        class Serializer : SerializerDelegate<CompoundTemplate>
        {
            const long uniqueKey = 637459547330782564L;
            public override long Key => uniqueKey;

            protected override void Serialize(CompoundTemplate node, SerializerContext ctx)
            {
                ctx.Write(node.exit, PrintOp.Write);
                ctx.Write(node.slots, (s, ctx2) => ctx2.Write(s));
            }

            /// <summary>
            /// Arguments are evaluated left to right, so exit is read before slots, which matches
            /// the write order in Serialize.
            /// </summary>
            protected override CompoundTemplate CreateObject(SerializerContext ctx) =>
                new CompoundTemplate(ctx.ReadArray(PrintOp.Read), ctx.ReadArray(ctx2 => (BaseSlotTemplate) ctx2.Read()));
        }
        #endregion
    }
}
