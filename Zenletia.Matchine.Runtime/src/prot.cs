/*
 * Lazily yields a string, then its length, then each of its characters, all as objects.
 */
using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime
{
  class prot
  {
    private IEnumerable<object> ff (string s)
    {
      yield return s;
      yield return s.Length;

      foreach (char c in s)
        yield return c;
    }

  }
}
