/*
 * Abstract compound template that posts exit operations and returns the slot template for a child
 * index.
 */
using Zenletia.Common.AST;
using System.ComponentModel.Composition;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    public abstract class BaseCompoundTemplate
    {
        internal abstract void Exit(IOperationsQueue oq);
        internal abstract BaseSlotTemplate this[int index, bool useDefault] { get; }
    }
}
