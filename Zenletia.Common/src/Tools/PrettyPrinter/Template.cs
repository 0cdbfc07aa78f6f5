/*
 * Named group of case templates, plus factories that build compound and slot templates.
 */
namespace Zenletia.Common.Tools.PrettyPrinter;

public class Template
{
    internal readonly BaseCompoundTemplate[] cases;
    private readonly string name;

    internal Template(string name, BaseCompoundTemplate[] cases)
    {
        this.name = name;
        this.cases = cases;
    }

    /// <summary>
    /// The name also keys the selector that picks among several cases.
    /// </summary>
    protected internal string Name => name;

    protected internal int CaseCount => cases.Length;
    protected internal BaseCompoundTemplate this[int index] => cases[index];

    public static CompoundTemplate New(PrintOp[] enter = null, PrintOp[] exit = null, params AstTemplate[] slots)
    {
        // With enter ops and no slots, a single slot is made whose pre is enter. Otherwise enter
        // is appended to the first slot's pre, which changes that caller-supplied slot.
        if (enter != null)
            if (slots == null || slots.Length == 0)
                slots = new AstTemplate[] { new AstTemplate(enter, null, null) };
            else
                slots[0].AddPre(enter);
        return new CompoundTemplate(exit, slots);
    }

    public static AstTemplate NewSlot(
        PrintOp[] pre = null, PrintOp[] enter = null, PrintOp[] exit = null,
        PrintOp[] enterItem = null, PrintOp[] exitItem = null,
        PrintOp[] enterSep = null, PrintOp[] exitSep = null)
    {
        // Any item or separator array produces a SequenceTemplate; with none, a plain AstTemplate
        // is returned.
        return enterItem != null || exitItem != null || enterSep != null || exitSep != null ?
            new SequenceTemplate(pre, enter, exit, enterItem, exitItem, enterSep, exitSep) :
            new AstTemplate(pre, enter, exit);
    }
}
