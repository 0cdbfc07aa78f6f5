/*
 * A read-only, covariant linked pair: a head item plus an optional tail.
 */
using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime.Collections
{
    public interface IPair<out T> : IEnumerable<T>
    {
        T Head { get; }

        IPair<T>? Tail { get; }
    }
}
