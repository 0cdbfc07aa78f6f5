using Microsoft.Practices.Prism.Events;

namespace Zenletia.XMapStudio.Infrastructure.Events
{
    /// <summary>
    /// Publishes errors and warnings on the ErrorWarningIssueEvent of the given aggregator.
    /// </summary>
    public static class EWIReporter
    {
        public static void Publish(EWI ewi, IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<ErrorWarningIssueEvent>().Publish(ewi);
        }
    }
}
