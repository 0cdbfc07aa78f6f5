/*
 * An enumerable source of items that receives OnCut with a slice of its data.
 */
using Zenletia.Matchine.Runtime.Collections;

using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime.MatchingData
{
    public interface IMatchingSource<T> : IEnumerable<T>
    {
        void OnCut(in Slice<T> s);
    }
}
