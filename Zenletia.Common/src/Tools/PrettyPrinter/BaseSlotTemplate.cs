/*
 * Declares the hooks a slot template implements, each posting print operations to a queue at one
 * stage of printing a child, plus a hook that registers template overrides. DefaultSlotTemplate
 * implements every hook as a no-op and is used through one shared static instance.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;
using System.ComponentModel.Composition;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    public abstract class BaseSlotTemplate
    {
        internal abstract void Pre(IOperationsQueue oq);
        internal abstract void Enter(IOperationsQueue oq);
        internal abstract void Exit(IOperationsQueue oq);
        internal abstract void EnterItem(IOperationsQueue oq);
        internal abstract void ExitItem(IOperationsQueue oq);
        internal abstract void EnterSep(IOperationsQueue oq);
        internal abstract void ExitSep(IOperationsQueue oq);
        internal abstract void SetupOverrides(IAst ast, ref TemplateOverrides overrides);

        /// <summary>
        /// Slot that prints nothing extra around its child.
        /// </summary>
        internal class DefaultSlotTemplate : BaseSlotTemplate
        {
            private DefaultSlotTemplate() { }

            /// <summary>
            /// Shared instance returned for child indexes beyond a compound template's slots when a
            /// default is requested.
            /// </summary>
            public static readonly DefaultSlotTemplate DefaultSlot = new DefaultSlotTemplate();

            #region Serializer
            [Export(typeof(ISerializerDelegate))]
            class Serializer : SerializerDelegate<DefaultSlotTemplate>
            {
                const long uniqueKey = 637459531310910234L;
                public override long Key => uniqueKey;

                protected override void Serialize(DefaultSlotTemplate node, SerializerContext ctx) { }

                /// <summary>
                /// Serialize writes nothing, and reading returns this same shared instance instead
                /// of constructing a new one.
                /// </summary>
                protected override DefaultSlotTemplate CreateObject(SerializerContext ctx) => DefaultSlot;
            }
            #endregion


            internal override void Pre(IOperationsQueue oq) { }
            internal override void Enter(IOperationsQueue oq) { }
            internal override void Exit(IOperationsQueue oq) { }
            internal override void EnterItem(IOperationsQueue oq) { }
            internal override void ExitItem(IOperationsQueue oq) { }
            internal override void EnterSep(IOperationsQueue oq) { }
            internal override void ExitSep(IOperationsQueue oq) { }
            internal override void SetupOverrides(IAst ast, ref TemplateOverrides overrides) { }
        }
    }
}
