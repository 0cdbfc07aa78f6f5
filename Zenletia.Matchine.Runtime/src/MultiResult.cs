/*
 * Carries a single result value and an optional sequence of values.
 */
using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime
{
    public struct MultiResult<TReturn>
    {
        public TReturn value;
        public IEnumerable<TReturn>? values;
    }
}
