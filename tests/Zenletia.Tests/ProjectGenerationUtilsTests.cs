/*
 * Checks that XmlEscape turns an ampersand into its entity.
 */
using Zenletia.Common.VisualStudio.SolutionGeneration;

namespace Zenletia.Tests;

public class ProjectGenerationUtilsTests
{
    [Fact]
    public void XmlEscapeEscapesAmpersands()
    {
        Assert.Equal("a&amp;b", ProjectGenerationUtils.XmlEscape("a&b"));
    }
}
