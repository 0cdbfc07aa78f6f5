/*
 * A Prism aggregator event whose subscribers each receive an EWI payload.
 */
using Microsoft.Practices.Prism.Events;

namespace Zenletia.XMapStudio.Infrastructure.Events
{
    public class ErrorWarningIssueEvent : CompositePresentationEvent<EWI>
    { }
}
