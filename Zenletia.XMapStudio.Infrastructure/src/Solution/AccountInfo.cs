namespace Zenletia.XMapStudio.Infrastructure.Solution
{
    /// <summary>
    /// Licence account data of a module.
    /// </summary>
    public class AccountInfo
    {
    }
}
