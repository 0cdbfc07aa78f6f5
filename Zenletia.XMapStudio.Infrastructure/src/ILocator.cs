/*
 * Exposes a settable Prism EventAggregator for publishing and subscribing to events.
 */
using Microsoft.Practices.Prism.Events;

namespace Zenletia.XMapStudio.Infrastructure
{
    public interface ILocator
    {
        EventAggregator EventAggregator { get; set; }
    }
}
