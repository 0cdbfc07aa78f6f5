// Stand-in for Prism 4's Microsoft.Practices.Prism.Events.EventBase.
namespace Microsoft.Practices.Prism.Events
{
    /// <summary>
    /// Base of the events handed out by the event aggregator.
    /// </summary>
    public abstract class EventBase
    {
    }
}
