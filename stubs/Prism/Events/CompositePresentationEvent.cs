// Stand-in for Prism 4's Microsoft.Practices.Prism.Events.CompositePresentationEvent<TPayload>.
// Subscribers are held by strong references and called synchronously on the publisher's thread.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.Prism.Events
{
    /// <summary>
    /// Delivers each published payload to every subscriber, in subscription order.
    /// </summary>
    public class CompositePresentationEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

        public void Subscribe(Action<TPayload> action)
        {
            lock (_subscribers)
                _subscribers.Add(action);
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            // A copy is taken so that subscribers may subscribe while the payload is delivered.
            lock (_subscribers)
                subscribers = _subscribers.ToArray();
            foreach (var subscriber in subscribers)
                subscriber(payload);
        }
    }
}
