// Stand-in for Prism 4's Microsoft.Practices.Prism.Events.IEventAggregator (only the members the code calls).
namespace Microsoft.Practices.Prism.Events
{
    /// <summary>
    /// Hands out one event instance per event type.
    /// </summary>
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }
}
