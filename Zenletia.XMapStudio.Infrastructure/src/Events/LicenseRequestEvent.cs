using Microsoft.Practices.Prism.Events;

namespace Zenletia.XMapStudio.Infrastructure.Events
{
    /// <summary>
    /// Raised when a licence has to be requested, for example after an invalid fingerprint.
    /// </summary>
    public class LicenseRequestEvent : CompositePresentationEvent<LicenseRequestEvent.LicenseRequestInfo>
    {
        public class LicenseRequestInfo
        {
            public LicenseEventType EventType { get; set; }

            public enum LicenseEventType
            {
                Invalid
            }
        }
    }
}
