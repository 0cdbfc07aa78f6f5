namespace Zenletia.XMapStudio.Infrastructure.Solution
{
    /// <summary>
    /// The solution a module works on.
    /// </summary>
    public class Solution
    {
    }
}
