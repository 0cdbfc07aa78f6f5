namespace Zenletia.Common.Tools.PrettyPrinter;

/// <summary>
/// Compound template for a default slot.
/// </summary>
internal class DefaultCompoundTemplate : BaseCompoundTemplate
{
    /// <summary>
    /// A default compound has nothing to close, so leaving it writes nothing.
    /// </summary>
    internal override void Exit(IOperationsQueue oq)
    { }

    /// <summary>
    /// Every index maps to the shared default slot when useDefault is set; otherwise there is no
    /// slot and the result is null.
    /// </summary>
    internal override BaseSlotTemplate this[int index, bool useDefault] => useDefault ? BaseSlotTemplate.DefaultSlotTemplate.DefaultSlot : null;
}
