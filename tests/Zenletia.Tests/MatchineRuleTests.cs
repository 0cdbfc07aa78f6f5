/*
 * Covers rule application, the fail/empty/match hooks, and schematizing in the Matchine runtime.
 * The nested Rules class serves as both a single and a multi rule dispatcher. Match returns the
 * bindings for a rule, or an empty array when the rule does not apply. RuleApplier.Apply with the
 * single dispatcher returns the first matching rule's body. The multi form lazily yields one or
 * more results for every binding of every rule. The Schematizer tests flatten values into items,
 * then use CloneAndReplace to rebuild a copy that carries edited items.
 */
using Zenletia.Matchine.Runtime;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Matchine.Runtime.EmptyTest;
using Zenletia.Matchine.Runtime.Matcher;
using FailOps = Zenletia.Matchine.Runtime.FailTest.AnyTypeButStructMatch.MatcherOps;
using StructFailOps = Zenletia.Matchine.Runtime.FailTest.AnyTypeButStructFail.MatcherOps;
using NullableFailOps = Zenletia.Matchine.Runtime.FailTest.Nullable.MatcherOps;
using PrimitiveFailOps = Zenletia.Matchine.Runtime.FailTest.Primitive.MatcherOpsPrimitiveFailTest;

namespace Zenletia.Tests;

public class MatchineRuleTests
{
    // Rule 0: negative; rule 1: positive even, binds p and p+1; rule 2: positive.
    class Rules : IRuleDispatcher<string, int, int>, IMultiRuleDispatcher<string, int, int>
    {
        public int RuleCount => 3;
        public IEnumerable<int> Match(int rule, ref int p)
        {
            // A rule that applies returns p as its only binding; an empty array means the rule
            // does not apply.
            if (rule == 0 && p < 0 || rule == 2 && p > 0) return new[] { p };
            return rule == 1 && p > 0 && p % 2 == 0 ? new[] { p, p + 1 } : new int[0];
        }
        public string Body(int rule, ref int p, ref int b) => $"{rule}:{b}";
        public void Body(int rule, ref int p, ref int b, ref MultiResult<string> r)
        {
            // Binding 4 of rule 1 sets the values array to give two results; every other binding
            // gives one value.
            if (rule == 1 && b == 4) r.values = new[] { "x", "y" };
            else r.value = $"{rule}:{b}";
        }
    }

    [Theory]
    [InlineData(-1, "0:-1")]
    [InlineData(4, "1:4")]
    [InlineData(3, "2:3")]
    [InlineData(0, null)]
    public void FirstMatchingRuleWins(int p, string expected)
        => Assert.Equal(expected, RuleApplier.Apply((IRuleDispatcher<string, int, int>)new Rules(), p));

    [Fact]
    public void MultiDispatchYieldsEveryBindingLazily()
    {
        // For 4, rule 1 binds 4, giving "x" and "y", then binds 5, giving "1:5"; rule 2 binds 4,
        // giving "2:4"; rule 0 gives nothing.
        Assert.Equal(new[] { "x", "y", "1:5", "2:4" }, RuleApplier.Apply((IMultiRuleDispatcher<string, int, int>)new Rules(), 4));
        // The multi form is lazy, so a null dispatcher only throws when the result is enumerated;
        // the single form throws at once.
        var lazy = RuleApplier.Apply((IMultiRuleDispatcher<string, int, int>)null, 0);
        Assert.Throws<ArgumentNullException>(() => lazy.ToList());
        Assert.Throws<ArgumentNullException>(() => RuleApplier.Apply((IRuleDispatcher<string, int, int>)null, 0));
    }

    [Fact]
    public void FailEmptyAndMatchHooks()
    {
        Assert.True(FailOps.MλIsFail((string)null));
        Assert.False(FailOps.MλIsFail(0));
        // With the struct-fail ops, a default struct value such as 0 counts as a failure, unlike
        // the ops above.
        Assert.True(StructFailOps.MλIsFail(0));
        Assert.True(NullableFailOps.MλIsFail((int?)null));
        Assert.True(PrimitiveFailOps.MλIsFail(int.MinValue));
        Assert.True(PrimitiveFailOps.MλIsFail(double.NaN));
        // For primitives, int.MinValue and NaN mark failure, while '\0' does not.
        Assert.False(PrimitiveFailOps.MλIsFail('\0'));
        Assert.True(new int[0].MλIsEmpty());
        Assert.False("a".MλIsEmpty());
        Assert.True(3.MλMatch(3, (RStructType)null));
        Assert.True(((object)null).MλMatch(null, (RObjectType)null));
        Assert.False("a".MλMatch("b", 0, (RObjectType)null));
    }

    [Fact]
    public void SchematizeStringYieldsLengthThenCharacters()
    {
        var items = new Schematizer().Schematize<object>("ab").Cast<SchItem<object, int>>().ToList();
        // The first item carries the string length with data -1; each character's data is its
        // index.
        Assert.Equal(new object[] { 2, 'a', 'b' }, items.Select(i => i.value));
        Assert.Equal(new[] { -1, 0, 1 }, items.Select(i => i.data));
    }

    [Fact]
    public void SchematizeListRecursesIntoItemsAndCloneReplaces()
    {
        var items = new Schematizer().Schematize<char>(new List<string> { "ab", "c" }).ToList();
        Assert.Equal("abc", new string(items.Select(i => i.value).ToArray()));
        items[1].value = 'x';
        // The edited item is the second character, at index 1, so replacing it in "ab" gives "ax".
        Assert.Equal("ax", ((ISchematizer)new Schematizer2()).CloneAndReplace("ab", items[1]));

        // The items passed back start with the count header, which is skipped.
        var numbers = new List<int> { 5, 6 };
        var numberItems = new Schematizer().Schematize<int>(numbers).ToList();
        // Item 0 is the count of 2, so item 2 is the second element, 6.
        numberItems[2].value = 7;
        Assert.Equal(new[] { 5, 7 }, (List<int>)new Schematizer1<int>().CloneAndReplace(numbers, numberItems));
        // CloneAndReplace returns a new list and leaves the source list unchanged.
        Assert.Equal(new[] { 5, 6 }, numbers);
    }
}
