// Stand-in for the Studio shell's ILicenseManager implementation, which is not in the repository.
// It holds no key and refuses every check: no licence, account or fingerprint is ever valid.
using System.Collections.Generic;
using Zenletia.XMapStudio.Infrastructure;
using Zenletia.XMapStudio.Infrastructure.Solution;

namespace Zenletia.Licensing.Stub
{
    public class RefusingLicenseManager : ILicenseManager
    {
        public IDictionary<string, string> GetLicenceInfo(IMapModule mapModule)
        {
            return new Dictionary<string, string>();
        }

        public bool ValidateLicense(IMapModule mapModule)
        {
            return false;
        }

        public AccountInfo GetAccountInfo(IMapModule mapModule)
        {
            return null;
        }

        public bool ValidateFingerPrint(IMapModule mapModule, string fingerPrint)
        {
            return false;
        }
    }
}
