/*
 * Declares license checks for a given map module: reading license details as string pairs,
 * validating the license, getting account information and checking a fingerprint string against
 * the module.
 */
using System.Collections.Generic;
using Zenletia.XMapStudio.Infrastructure.Solution;

namespace Zenletia.XMapStudio.Infrastructure
{
    public interface ILicenseManager
    {
        IDictionary<string, string> GetLicenceInfo(IMapModule mapModule);
        bool ValidateLicense(IMapModule mapModule);
        AccountInfo GetAccountInfo(IMapModule mapModule);
        bool ValidateFingerPrint(IMapModule mapModule, string fingerPrint);
    }
}
