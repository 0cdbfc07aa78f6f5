/*
 * Builds matcher trees from pattern ASTs. A sequence becomes a right-nested chain: each element is
 * paired with a matcher for the rest, and the chain ends in an empty-sequence matcher. Elements
 * recognised as special operators are handed to the subclass together with their position and the
 * whole sequence, so the subclass builds the remainder itself. Compounds are turned into matchers
 * through the functions table, indexed by type id, which a subclass must fill before preparing
 * anything. Atoms become text-equality AtomMatchers unless that step is overridden.
 */
using System;
using System.Collections.Generic;

using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Matching
{
    public abstract class BaseMatcherProcessor
    {
        /// <summary>
        /// Indexed by ICompound.TypeId, and each entry builds the matcher for one compound type. A
        /// TypeId outside the array throws IndexOutOfRangeException in PrepareTypeMatcher.
        /// </summary>
        protected Func<ICompound, IPrepareContext, IMatcher>[] functions;

        protected abstract bool IsSpecialSequencePatternOperator(ICompound p);

        protected abstract ISeqMatcher<ICompound> SpecialSequencePatternOperator(ICompound p, int currentPart, ISequence<ICompound> sequence, IPrepareContext ctxt);
        protected abstract ISeqMatcher<IAst> SpecialSequencePatternOperator(ICompound p, int currentPart, ISequence<IAst> sequence, IPrepareContext ctxt);

        /// <summary>
        /// The default rejects type-and-properties patterns, so only subclasses that override this
        /// support them.
        /// </summary>
        protected virtual IMatcher CreateTypeAndPropertiesMatcher(string p, Dictionary<string, IMatcher> dictionary)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// With no inner matcher the result reports Specified as false. isCompound is not used here
        /// and is available only to overrides.
        /// </summary>
        protected virtual OptionMatcher PrepareOptionTypeMatcher(bool isCompound, IMatcher matcher = null)
        {
            if (matcher == null)
                return new OptionMatcher();
            else
                return new OptionMatcher(matcher);
        }

        protected virtual ISeqMatcher<ICompound> PrepareCompoundSequenceTypeMatcher(ISequence<ICompound> sequence, IPrepareContext ctxt)
        {
            return PrepareCompoundSequenceMatcherParts(0, sequence, ctxt);
        }

        protected virtual ISeqMatcher<Atom> PrepareAtomSequenceTypeMatcher(ISequence<Atom> sequence, IPrepareContext ctxt)
        {
            return PrepareAtomSequenceMatcherParts(0, sequence, ctxt);
        }

        protected virtual ISeqMatcher<IAst> PrepareSequenceTypeMatcher(ISequence<IAst> sequence, IPrepareContext ctxt)
            => PrepareSequenceMatcherParts(0, sequence, ctxt);

        /// <summary>
        /// For the pattern [a, b] this returns SingleCompoundAndContinuation(a,
        /// SingleCompoundAndContinuation(b, Empty)). Recursion depth equals the sequence length,
        /// and a special operator ends the recursion at its position.
        /// </summary>
        protected ISeqMatcher<ICompound> PrepareCompoundSequenceMatcherParts(int currentPart, ISequence<ICompound> sequence, IPrepareContext ctxt)
        {
            if (sequence.Count == currentPart)
            {
                return new EmptySeqMatcher<ICompound>();
            }

            if (IsSpecialSequencePatternOperator(sequence[currentPart]))
            {
                return SpecialSequencePatternOperator(sequence[currentPart], currentPart, sequence, ctxt);
            }
            else
            {
                var innerMatcher = PrepareTypeMatcher(sequence[currentPart], ctxt);
                return new SingleCompoundAndContinuationMatcher(innerMatcher, PrepareCompoundSequenceMatcherParts(currentPart + 1, sequence, ctxt));
            }
        }

        /// <summary>
        /// Only atoms and compounds are accepted, and any other kind throws
        /// InvalidOperationException. Atoms never go through the special-operator check.
        /// </summary>
        protected ISeqMatcher<IAst> PrepareSequenceMatcherParts(int currentPart, ISequence<IAst> sequence, IPrepareContext ctxt)
        {
            if (sequence.Count == currentPart) return new EmptySeqMatcher<IAst>();
            var ast = sequence[currentPart];
            if (ast.Kind == AstKind.Atom) return new SingleAstAndContinuationMatcher(PrepareAtomValueMatcher((Atom)ast, ctxt), PrepareSequenceMatcherParts(currentPart + 1, sequence, ctxt));
            else if (ast.Kind == AstKind.Compound)
            {
                var compound = (ICompound)ast;
                if (IsSpecialSequencePatternOperator(compound)) return SpecialSequencePatternOperator(compound, currentPart, sequence, ctxt);
                else return new SingleAstAndContinuationMatcher(PrepareTypeMatcher(compound, ctxt), PrepareSequenceMatcherParts(currentPart + 1, sequence, ctxt));
            }
            else throw new InvalidOperationException($"Unexpected AST kind: {ast.Kind}.");
        }

        /// <summary>
        /// Atom sequences have no special operators, so every element becomes a value matcher.
        /// </summary>
        protected ISeqMatcher<Atom> PrepareAtomSequenceMatcherParts(int currentPart, ISequence<Atom> sequence, IPrepareContext ctxt)
        {
            if (sequence.Count == currentPart)
            {
                return new EmptySeqMatcher<Atom>();
            }
            var innerMatcher = PrepareAtomValueMatcher(sequence[currentPart], ctxt);
            return new SingleAtomAndContinuationMatcher(innerMatcher, PrepareAtomSequenceMatcherParts(currentPart + 1, sequence, ctxt));
        }

        protected virtual ChoiceMatcher PrepareChoiceTypeMatcher(int kind, IMatcher matcher)
        {
            return new ChoiceMatcher(kind, matcher);
        }

        /// <summary>
        /// The chosen builder receives the compound and the same context, so it can call back into
        /// these Prepare methods for nested parts.
        /// </summary>
        protected virtual IMatcher PrepareTypeMatcher(ICompound c, IPrepareContext ctxt)
        {
            var func = functions[c.TypeId];
            return func(c, ctxt);
        }

        protected virtual IMatcher PrepareAtomValueMatcher(Atom atom, IPrepareContext ctxt)
        {
            return new AtomMatcher(atom);
        }
    }
}
