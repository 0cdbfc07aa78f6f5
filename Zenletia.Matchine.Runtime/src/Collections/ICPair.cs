using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime.Collections
{
    /// <summary>
    /// A pair list that also knows its length and can be read as a collection.
    /// </summary>
    public interface ICPair<T> : IPair<T>, ICollection<T>
    {
    }
}
