/*
 * Marks failure for built-in primitive values with one sentinel constant per type and an MλIsFail
 * overload that compares against it. Because the test is equality, an input that genuinely holds
 * the sentinel counts as failed. Examples are int.MinValue, or zero for the unsigned types, whose
 * minimum is zero. float and double use NaN and test it with IsNaN, because NaN never compares
 * equal to anything.
 */
using System.ComponentModel;

namespace Zenletia.Matchine.Runtime.FailTest.Primitive
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class MatcherOpsPrimitiveFailTest
  {
    // Fails stores are different depending on the underlying type to ensure it's value is represented by it's minimum value, in general
    public const bool   BoolFail   = false;
    /// <summary>
    /// char differs from the other integral types here: its mark is its largest value, not its
    /// smallest.
    /// </summary>
    public const char   CharFail   = char.MaxValue;
    public const byte   ByteFail   = byte.MinValue;
    public const sbyte  SByteFail  = sbyte.MinValue;
    public const ushort UShortFail = ushort.MinValue;
    public const short  ShortFail  = short.MinValue;
    public const uint   UIntFail   = uint.MinValue;
    public const int    IntFail    = int.MinValue;
    /// <summary>
    /// Only the exact minimum fails; int.MinValue + 1 passes.
    /// </summary>
    public const ulong  ULongFail  = ulong.MinValue;
    public const long   LongFail   = long.MinValue;
    public const float  FloatFail  = float.NaN;
    public const double DoubleFail = double.NaN;
    /// <summary>
    /// decimal has no NaN, so its mark is its smallest value.
    /// </summary>
    public const decimal DecimalFail = decimal.MinValue;

    #region Handling unspecified case

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this char    referent) => referent == CharFail;
    /// <summary>
    /// Every false counts as failed, so only true passes this test.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this bool    referent) => referent == BoolFail;
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this byte    referent) => referent == ByteFail;
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this sbyte   referent) => referent == SByteFail;
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this ushort  referent) => referent == UShortFail;
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this short   referent) => referent == ShortFail;
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this uint    referent) => referent == UIntFail;
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this int     referent) => referent == IntFail;
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this ulong   referent) => referent == ULongFail;
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this long    referent) => referent == LongFail;
    /// <summary>
    /// float.NaN == float.NaN is false, so comparing with FloatFail would never report failure;
    /// IsNaN accepts every NaN.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this float   referent) => float.IsNaN(referent);
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this double  referent) => double.IsNaN(referent);
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail(this decimal referent) => referent == DecimalFail;
    #endregion
  }
}
