/*
 * Holds arrays of print operations and posts them onto an operations queue at each printing stage
 * of a slot: Pre, Enter and Exit for a plain slot. AstTemplate leaves the four item and separator
 * hooks empty, while SequenceTemplate posts its own arrays for them. A slot can also carry a
 * Template, which SetupOverrides registers under the slot's AST type. Each class has a nested
 * serializer that writes its arrays in a fixed order and reads them back in that same order, and
 * the derived serializer handles the base fields first.
 */
using Zenletia.Common.AST;
using System;
using System.ComponentModel.Composition;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    /// <summary>
    /// Slot template for a single AST; any of its arrays may be null, and each hook passes its
    /// array to the queue as stored.
    /// </summary>
    public class AstTemplate : BaseSlotTemplate
    {
        PrintOp[] pre;
        PrintOp[] enter;
        PrintOp[] exit;

        /// <summary>
        /// Template registered as an override for the slot's AST type; null means no override is
        /// registered.
        /// </summary>
        Template slotTemplate;

        internal Template SlotOverrideTemplate
        {
            set { slotTemplate = value; }
        }

        /// <summary>
        /// Parameterless constructor used by the serializer's CreateObject; Deserialize fills the
        /// fields afterwards.
        /// </summary>
        private protected AstTemplate() { }

        public AstTemplate(PrintOp[] pre = null, PrintOp[] enter = null, PrintOp[] exit = null)
        {
            this.pre = pre;
            this.enter = enter;
            this.exit = exit;
        }

        /// <summary>
        /// Appends ops after the existing pre operations: with a pre of length 2 and ops of length
        /// 3, the result has 5 entries, with the old 2 first. When pre is null, the given array
        /// itself is stored, not a copy.
        /// </summary>
        internal void AddPre(PrintOp[] ops)
        {
            if (pre == null)
                pre = ops;
            else
            {
                var olen = ops.Length;
                var plen = pre.Length;
                var combined = new PrintOp[olen + plen];
                Array.Copy(pre, combined, plen);
                Array.Copy(ops, 0, combined, plen, olen);
                pre = combined;
            }
        }

        internal override void Pre(IOperationsQueue oq)
        {
            oq.Post(pre);
        }

        internal override void Enter(IOperationsQueue oq)
        {
            oq.Post(enter);
        }

        internal override void Exit(IOperationsQueue oq)
        {
            oq.Post(exit);
        }

        internal override void EnterItem(IOperationsQueue oq) { }
        internal override void ExitItem(IOperationsQueue oq) { }
        internal override void EnterSep(IOperationsQueue oq) { }
        internal override void ExitSep(IOperationsQueue oq) { }

        /// <summary>
        /// Records slotTemplate under the AST's TypeId. The ref parameter is needed because
        /// TemplateOverrides is a struct whose dictionary is created on its first set.
        /// </summary>
        internal override void SetupOverrides(IAst ast, ref TemplateOverrides overrides)
        {
            if (slotTemplate != null)
                overrides[ast.TypeId] = slotTemplate;
        }

        #region Serializer

        [Export(typeof(ISerializerDelegate))]
        class Serializer : Serializer<AstTemplate>
        {
            const long uniqueKey = 637459542761230679L;
            public override long Key => uniqueKey;

            protected override AstTemplate CreateObject(SerializerContext ctx) => new AstTemplate();
        }

        protected abstract class Serializer<T> : SerializerDelegate<T> where T : AstTemplate
        {
            protected override void Serialize(T node, SerializerContext ctx)
            {
                // The write order pre, enter, exit, slotTemplate must match the read order in
                // Deserialize.
                ctx.Write(node.pre, PrintOp.Write);
                ctx.Write(node.enter, PrintOp.Write);
                ctx.Write(node.exit, PrintOp.Write);
                ctx.Write(node.slotTemplate);
            }

            protected override void Deserialize(T node, SerializerContext ctx)
            {
                node.pre = ctx.ReadArray(PrintOp.Read);
                node.enter = ctx.ReadArray(PrintOp.Read);
                node.exit = ctx.ReadArray(PrintOp.Read);
                node.slotTemplate = (Template)ctx.Read();
            }
        }
        #endregion
    }

    /// <summary>
    /// Slot for a sequence AST that also posts operations around each item and around each
    /// separator.
    /// </summary>
    public class SequenceTemplate : AstTemplate
    {
        PrintOp[] enterItem;
        PrintOp[] exitItem;
        PrintOp[] enterSep;
        PrintOp[] exitSep;

        private SequenceTemplate() { }

        internal SequenceTemplate(PrintOp[] pre, PrintOp[] enter, PrintOp[] exit,
            PrintOp[] enterItem, PrintOp[] exitItem, PrintOp[] enterSep, PrintOp[] exitSep) : base(pre, enter, exit)
        {
            this.enterItem = enterItem;
            this.exitItem = exitItem;
            this.enterSep = enterSep;
            this.exitSep = exitSep;
        }

        internal override void EnterItem(IOperationsQueue oq)
        {
            oq.Post(enterItem);
        }

        internal override void ExitItem(IOperationsQueue oq)
        {
            oq.Post(exitItem);
        }

        internal override void EnterSep(IOperationsQueue oq)
        {
            oq.Post(enterSep);
        }

        internal override void ExitSep(IOperationsQueue oq)
        {
            oq.Post(exitSep);
        }

        #region Serializer
        [Export(typeof(ISerializerDelegate))]
        class Serializer : Serializer<SequenceTemplate>
        {
            const long uniqueKey = 637459543558480485L;
            public override long Key => uniqueKey;
            protected override SequenceTemplate CreateObject(SerializerContext ctx) => new SequenceTemplate();

            protected override void Serialize(SequenceTemplate node, SerializerContext ctx)
            {
                // Base fields are written first, so Deserialize must also call the base before it
                // reads the four item and separator arrays.
                base.Serialize(node, ctx);
                ctx.Write(node.enterItem, PrintOp.Write);
                ctx.Write(node.exitItem, PrintOp.Write);
                ctx.Write(node.enterSep, PrintOp.Write);
                ctx.Write(node.exitSep, PrintOp.Write);
            }

            protected override void Deserialize(SequenceTemplate node, SerializerContext ctx)
            {
                base.Deserialize(node, ctx);
                node.enterItem = ctx.ReadArray(PrintOp.Read);
                node.exitItem = ctx.ReadArray(PrintOp.Read);
                node.enterSep = ctx.ReadArray(PrintOp.Read);
                node.exitSep = ctx.ReadArray(PrintOp.Read);
            }
        }

        #endregion
    }
}
