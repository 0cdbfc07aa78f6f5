/*
 * An atom that compares equal by text alone, serves as its own start and end slot, and reports
 * errors from its Error kind flag.
 */
namespace Zenletia.Common.AST;


#pragma warning disable CA1000, S2743

public abstract class PlainAtom : Atom, ISpecialSlot
{
    private protected PlainAtom() { }
    private protected PlainAtom(string text, ref AtomMetadata md) : base(text, ref md) { }

    public override bool SEquals(IAst? other)
        => other is PlainAtom that && 
			that.Text == Text;

    Atom ISpecialSlot.GetStart() => this;
    Atom ISpecialSlot.GetEnd() => this;

    bool ISpecialSlot.GetErrors(bool testOnly, out Sequence<PlainAtom> errors)
    {
        var err = (Kind & AstKind.Error) != 0;
        // Errors is set only when testOnly is false and the atom is flagged, and then it is empty.
        errors = testOnly || !err ? null : Sequence<PlainAtom>.Empty;
        return err;
    }
}
