/*
 * Builds a separator-free sequence from the collected items or, when sequence-level comments are
 * pending, a sequence holding only an empty atom.
 */
using Miberia.Common.Collections;

namespace Zenletia.Common.AST;

public class SequenceBuilder<T>: SequenceBuilderBase<T, Sequence<T>>
    where T : class, IAst
{
    public SequenceBuilder(Sequence<T>? origin = null)
        : base(origin, origin?.GetItems()) { }

    private protected override Sequence<T> BuildSequence()
        => seqComments is not null and { Count: >0 } ? Sequence<T>.Create(BuildEmptyAtom()) : Sequence<T>.CreateFromBuilder(items);
}
