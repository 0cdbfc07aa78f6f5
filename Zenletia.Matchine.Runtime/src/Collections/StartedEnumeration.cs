/*
 * Wraps an enumerable together with an enumerator already advanced onto an item, so the first
 * enumeration continues from that item instead of restarting. Any later enumeration gets a fresh
 * enumerator from the enumerable.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

#nullable enable

namespace Zenletia.Matchine.Runtime.Collections
{
    [DebuggerStepThrough]
    internal class StartedEnumeration<T> : IEnumerable<T>
    {
        public StartedEnumeration(IEnumerable<T> enumerable, IEnumerator<T> enumerator)
        {
            this.enumerable = enumerable;
            this.enumerator = enumerator;
        }

        private readonly IEnumerable<T> enumerable;
        private IEnumerator<T>? enumerator;

        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        [DebuggerStepThrough]
        class Enumerator : IEnumerator<T>
        {
            public Enumerator(StartedEnumeration<T> se)
            {
                // The stored enumerator goes to one Enumerator only and is then cleared;
                // firstLoaded is true exactly when it was reused.
                enumerator = se.enumerator ?? se.enumerable.GetEnumerator();
                firstLoaded = ReferenceEquals(enumerator, se.enumerator);
                se.enumerator = null;
            }

            private readonly IEnumerator<T> enumerator;
            private bool firstLoaded;

            public void Dispose()
            {
                enumerator.Dispose();
            }

            public bool MoveNext()
            {
                // The first MoveNext on a reused enumerator reports the item it already points at
                // without advancing, so that enumerator must be positioned on an item.
                if (firstLoaded)
                {
                    firstLoaded = false;
                    return true;
                }

                return enumerator.MoveNext();
            }

            public void Reset()
            {
                enumerator.Reset();
            }

            object IEnumerator.Current => Current;

            public T Current => enumerator.Current;
        }
    }
}
