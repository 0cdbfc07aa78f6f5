/*
 * Reports a sequence empty when the first MoveNext of a fresh enumerator returns false. The
 * nullable overload reads Value, so a nullable with no value throws InvalidOperationException.
 */
using System.Collections;
using System.ComponentModel;

namespace Zenletia.Matchine.Runtime.EmptyTest
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class MatcherOpsEmptyTest
  {
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsEmpty<T>(this T referent)
      where T : IEnumerable => !referent.GetEnumerator().MoveNext();
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsEmpty<T>(this T? referent)
      where T : struct, IEnumerable => !referent.Value.GetEnumerator().MoveNext();
  }
}
