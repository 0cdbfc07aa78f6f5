/*
 * Checks the sequence, atom, conjunction, choice and option matchers: whether they match or reject
 * input, what they bind, how many ways multi-matching finds, and the pattern text each one writes.
 * FirstRestLast composes the sequence matchers into one pattern that most of the tests reuse.
 */
using System.Text;
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Common.Tools.Matching;
using static Zenletia.Common.Tests.SearchReplaceTests;

namespace Zenletia.Common.Tests;

public class MatchingTests
{
    // {a, rest..., c}
    private static ISeqMatcher<Atom> FirstRestLast() =>
        new SingleAtomAndContinuationMatcher(new AtomMatcher(Id("a")),
            new SimpleMultiBindingElementWildcardMatcher<Atom>("rest",
                new SingleAtomAndContinuationMatcher(new AtomMatcher(Id("c")), new EmptySeqMatcher<Atom>())));

    [Fact]
    public void Sequence_matchers_match_reject_and_bind()
    {
        var result = FirstRestLast().Match(0, Sequence.Create<Atom>(Id("a"), Id("b1"), Id("b2"), Id("c")));
        Assert.True(result.Success);
        Assert.Equal(new[] { "b1", "b2" }, ((IEnumerable<Atom>)result["rest"]).Select(a => a.Text));

        // This fails because the last atom is d, not c, and the next case fails because the first
        // atom is c, not a.
        Assert.False(FirstRestLast().Match(0, Sequence.Create<Atom>(Id("a"), Id("b"), Id("d"))).Success);
        Assert.False(FirstRestLast().Match(0, Sequence.Create<Atom>(Id("c"))).Success);

        // For "a c c" only one split works: "rest" takes the first c and the last c closes the
        // sequence.
        var all = FirstRestLast().MultiMatch(0, Sequence.Create<Atom>(Id("a"), Id("c"), Id("c")), MatchResult.EmptySuccess, null).ToList();
        Assert.Single(all);
        Assert.Equal(new[] { "c" }, ((IEnumerable<Atom>)all[0]["rest"]).Select(a => a.Text));

        // A matcher that reports no match as null fails the sequence.
        var calls = new SingleCompoundAndContinuationMatcher(new CallMatcher(), new EmptySeqMatcher<ICompound>());
        Assert.False(calls.Match(0, Sequence.Create<ICompound>(new Block())).Success);
    }

    private sealed class CallMatcher : BaseTypeMatcher
    {
        /// <summary>
        /// A failed match is reported as null rather than as a failed result.
        /// </summary>
        public override IMatchResult Match(ICompound c) => c is Call ? new MatchResult(true) : null;

        public override void GenerateMatchinePattern(StringBuilder builder) => builder.Append("call");
    }

    [Fact]
    public void Atom_and_conjunction_matchers_match_and_bind()
    {
        Assert.True(new AtomMatcher(Id("x")).MatchAtom(Id("x")).Success);
        Assert.False(new AtomMatcher(Id("x")).MatchAtom(Id("y")).Success);

        var call = new Call(Id("f"));
        // The first matcher binds "n" to the node and the second requires "n" to be that same
        // node, so there is exactly one result.
        var both = new ConjunctionMatcher(new SingleElementBindMatcher("n"), new SingleElementBoundMatcher("n"));
        var result = Assert.Single(both.MultiMatchCompound(call, MatchResult.EmptySuccess, null));
        Assert.Same(call, result["n"]);
        // Binding added a name only to the new result; the shared empty success still has no
        // bindings.
        Assert.Equal(0, MatchResult.EmptySuccess.BindingCount);
    }

    [Fact]
    public void Matchers_generate_their_patterns()
    {
        var sb = new StringBuilder();
        FirstRestLast().GenerateMatchinePattern(sb);
        new ChoiceMatcher(2, new SingleElementBindMatcher("v")).GenerateMatchinePattern(sb.Append(' '));
        new OptionMatcher(new AtomMatcher(Id("o"))).GenerateMatchinePattern(sb.Append(' '));
        // The pattern parts of all three matchers are appended to one builder, separated by
        // spaces.
        Assert.Equal("{@`_.Text == \"a\"`,rest... ,@`_.Text == \"c\"`} @`_.Value2` :v @`_.Value` : @`_.Text == \"o\"`", sb.ToString());
    }
}
