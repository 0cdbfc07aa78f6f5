/*
 * Checks horizontal spacing made of spaces, tabs and indents: its width, its text form with one
 * symbol per element, the column it reaches from a start column, and how HSpacingFactory builds,
 * trims and adjusts it.
 */
using Miberia.Common.Text;
using Zenletia.Common.AST;
using static Zenletia.Common.AST.HSpace;

namespace Zenletia.Tests;

public class HSpacingTests
{
    [Fact]
    public void SpaceTabSpaceIsFiveWide()
    {
        var spacing = HSpacing.Create(Space1, Tab, Space1);
        // With tab stops every 4 columns, the first space reaches column 1, the tab reaches 4 and
        // the last space reaches 5.
        Assert.Equal(5, spacing.GetWidth(4, 4));
        Assert.Equal("∙→∙", spacing.ToString());
        Assert.Equal("→∙→∙", HSpacing.Create(Space1, Tab, Space1, Tab, Space1).RemovePreffix(HSpacing.Create(Space1)).ToString());
    }

    [Theory]
    [InlineData(new[] { Space2 }, 10, 0, 1, 12)]
    [InlineData(new[] { Space2, Tab }, 1, 0, 2, 5)]
    [InlineData(new[] { Indent2, Space1 }, 3, 0, 1, 12)]
    [InlineData(new[] { Space1, Tab, Space2 }, 1, 1, 1, 7)]
    [InlineData(new[] { Space1, Tab, Space1, Tab, Space1 }, 1, 1, 1, 6)]
    [InlineData(new[] { Space1, Tab, Space1, Tab, Space1, Tab, Space1 }, 1, 2, 2, 10)]
    [InlineData(new[] { Space1, Tab, Space1, Tab, Space1, Tab, Space1, Tab, Space1 }, 1, 0, 5, 18)]
    [InlineData(new[] { Space1, Tab, Space1, Tab, Space1, Tab, Space1, Tab, Space1 }, 1, 3, 2, 10)]
    public void ColumnFollowsTheGivenPairs(HSpace[] spaces, int column, int startPos, int len, int expected)
    {
        // In the first row, two spaces starting at column 10 end at column 12.
        Assert.Equal(expected, HSpacing.Create(spaces).GetColumn(column, 4, 4, startPos, len));
    }

    [Fact]
    public void FactoryKeepsTabsAndRestartsAfterALineBreak()
    {
        var factory = new HSpacingFactory();
        factory.AddSpaces(3);
        // The line break restarts the spacing, so the three spaces before it are dropped and the
        // two after it remain.
        factory.Append("\n  ", new EolFinder(true, true, '\n'));
        Assert.Equal("∙∙", factory.Create().ToString());

        factory.Reset();
        factory.AddTabs(3);
        // Unindenting by one from three tabs leaves two.
        factory.Unindent(1, 4);
        Assert.Equal("→→", factory.Create().ToString());

        factory.Reset();
        factory.Indent(2);
        factory.AddTabs(1);
        factory.Unindent(1, 4);
        factory.Unindent(1, 4);
        Assert.Equal("↔", factory.Create().ToString());

        // Three tabs cut back to eight columns keep two of them as tabs; one column keeps none.
        Assert.Equal("→→", HSpacingFactory.Adjust(HSpacing.Create(Space8), HSpacing.Create(Space4), HSpacing.Create(Tab3), factory, 2, 4).ToString());
        // Assert.Same checks that the shared Empty instance itself is returned.
        Assert.Same(HSpacingFactory.Empty, HSpacingFactory.Adjust(HSpacing.Create(Space9), HSpacing.Create(Space1), HSpacing.Create(Tab2, Space1), factory, 2, 4));
    }
}
