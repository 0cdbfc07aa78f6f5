/*
 * Converts unsigned 64-bit integers to and from text in any base up to the limit of one of five
 * digit alphabets. Every public entry point first runs CheckBase, which turns base 0 into the
 * alphabet's maximum and rejects bases above it, then calls a pointer-based core. Formatting
 * writes digits right to left into a fixed width, defaulting to the exact digit count, pads the
 * left with the alphabet's zero digit and throws if the value does not fit. Parsing reads right to
 * left and returns false for foreign characters or values beyond ulong. Power-of-two bases use
 * shifts and masks; the rest use division and multiplication.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;

namespace Miberia.Common.Text;

public class Number
{
    /// <summary>
    /// Alphabet sizes: 36 lowercase or uppercase alphanumerics, 64 in AZaz0sc_64, 94 printable
    /// ASCII from '!' to '~', and 64 consecutive characters from '?' to '~' in Fast64.
    /// </summary>
    public enum CharSet
    {
        az09_36 = 0,
        AZ09_36,
        AZaz0sc_64,
        Printable94,
        Fast64
    }

    /// <summary>
    /// string.Create writes the digits straight into the new string's memory through the pointer
    /// core, with the width as the string length.
    /// </summary>
    public static unsafe string ToText(ulong number, byte @base = 10, int textWidth = 0, CharSet charSet = CharSet.az09_36)
    {
        CheckBase(ref @base, charSet);

        if (textWidth <= 0)
            textWidth = GetDigitCount(number, @base);

        return string.Create(textWidth, (number, @base, charSet),
            (Span<char> sp, (ulong number, byte @base, CharSet charSet) st) =>
            {
                fixed (char* pt = &sp.GetPinnableReference())
                    ToText(st.number, pt, st.@base, sp.Length, st.charSet);
            });
    }

    /// <summary>
    /// Appends the number right-aligned in textWidth characters to the end of buffer, or to a new
    /// builder when buffer is null. Example: 255 in base 16 with width 4 appends "00ff".
    /// </summary>
    public static StringBuilder ToText(ulong number, StringBuilder buffer, byte @base = 10, int textWidth = 0, CharSet charSet = CharSet.az09_36)
    {
        CheckBase(ref @base, charSet);

        if (textWidth <= 0)
            textWidth = GetDigitCount(number, @base);

        if (buffer == null)
            buffer = new StringBuilder(textWidth);
        else
            buffer.EnsureCapacity(buffer.Length + textWidth);

        var offset = buffer.Length;
        // Pre-filling with the charset's zero digit supplies the left padding.
        buffer.Append(ToChar(0, charSet), textWidth);

        // Index of the rightmost appended character; digits are written from here toward offset.
        var idx = offset + textWidth - 1;
        var shift = GetShift(@base);

        if (shift == 0)
        {
            while (number > 0 && !(idx < offset))
            {
                buffer[idx--] = ToChar((int)(number % @base), charSet);
                number /= @base;
            }
        }
        else
        {
            // For base 16 the mask is 15 and the shift 4, so each step takes the low nibble as one
            // digit.
            var mask = (ulong)(@base - 1);
            while (number > 0 && !(idx < offset))
            {
                buffer[idx--] = ToChar((int)(number & mask), charSet);
                number >>= shift;
            }
        }

        if (number != 0)
            throw new ArgumentException("textWidth too small.");

        return buffer;
    }

    /// <summary>
    /// A bufferLength of -1 means all of the array after bufferStart. Returns the number of
    /// characters written, which is textWidth.
    /// </summary>
    public static unsafe int ToText(ulong number, char[] buffer, int bufferStart, int bufferLength = -1, byte @base = 10, int textWidth = 0, CharSet charSet = CharSet.az09_36)
    {
        CheckBase(ref @base, charSet);

        if (textWidth <= 0)
            textWidth = GetDigitCount(number, @base);

        if (bufferLength == -1)
            bufferLength = buffer.Length - bufferStart;

        if (bufferLength < textWidth)
            throw new ArgumentException("buffer too small.");

        fixed (char* pt = buffer)
            ToText(number, @base, pt + bufferStart, textWidth, charSet);

        return textWidth;
    }

    /// <summary>
    /// Counts digits by repeated division; 0 gives 1 and 255 in base 16 gives 2.
    /// </summary>
    public static int GetDigitCount(ulong number, byte @base)
    {
        int count = 1;
        while (@base > 1 && number >= @base)
        {
            number /= @base;
            count++;
        }
        return count;
    }

    public static unsafe void ToText(ulong number, Span<char> span, byte @base = 10, int textWidth = 0, CharSet charSet = CharSet.az09_36)
    {
        CheckBase(ref @base, charSet);

        if (textWidth <= 0)
            textWidth = GetDigitCount(number, @base);

        if (span.Length < textWidth)
            throw new ArgumentException("buffer too small.");

        fixed (char* b = &span.GetPinnableReference())
            ToText(number, @base, b, textWidth, charSet);
    }

    /// <summary>
    /// Unlike the public overloads, textWidth is used as given and not replaced by the digit count,
    /// so the caller must pass the exact width it has reserved.
    /// </summary>
    internal static unsafe void ToText(ulong number, char* buffer, byte @base = 10, int textWidth = 0, CharSet charSet = CharSet.az09_36)
    {
        CheckBase(ref @base, charSet);
        ToText(number, @base, buffer, textWidth, charSet);
    }

    /// <summary>
    /// Fills buffer[0..textWidth) from the right, least significant digit first, then pads whatever
    /// is left on the left.
    /// </summary>
    private static unsafe void ToText(ulong number, byte @base, char* buffer, int textWidth, CharSet charSet)
    {
        var shift = GetShift(@base);
        var ptr = buffer + textWidth - 1;

        if (shift == 0)
        {
            while (number > 0 && !(ptr < buffer))
            {
                *ptr = ToChar((int)(number % @base), charSet);
                number /= @base;
                ptr--;
            }
        }
        else
        {
            var mask = (ulong)(@base - 1);
            while (number > 0 && !(ptr < buffer))
            {
                *ptr = ToChar((int)(number & mask), charSet);
                number >>= shift;
                ptr--;
            }
        }

        if (number != 0)
            throw new ArgumentException("textWidth too small.");

        // The pointer still inside the buffer means unused leading positions remain.
        if (!(ptr < buffer))
            LeftPad(buffer, ptr, charSet);
    }

    /// <summary>
    /// Each pad character equals ToChar(0) for its alphabet, so padding reads as leading zeros and
    /// parses back to the same value.
    /// </summary>
    private static unsafe void LeftPad(char* buffer, char* ptr, CharSet charSet)
    {
        char pad = charSet switch
        {
            CharSet.az09_36 or CharSet.AZ09_36 or CharSet.AZaz0sc_64 => '0',
            CharSet.Printable94 => '!',
            CharSet.Fast64 => '?',
            _ => throw new ArgumentOutOfRangeException(nameof(charSet))
        };

        while (!(ptr < buffer))
            *ptr-- = pad;
    }

    /// <summary>
    /// Returns 0 for an unknown charset, which CheckBase treats as incompatible.
    /// </summary>
    public static byte GetMaxBase(CharSet charSet) => charSet switch
    {
        CharSet.az09_36 => 36,
        CharSet.AZ09_36 => 36,
        CharSet.AZaz0sc_64 => 64,
        CharSet.Printable94 => 94,
        CharSet.Fast64 => 64,
        _ => 0
    };

    /// <summary>
    /// An empty span parses successfully as 0.
    /// </summary>
    public static unsafe bool TryParse(ReadOnlySpan<char> value, out ulong number, byte @base = 10, CharSet charSet = CharSet.az09_36)
    {
        CheckBase(ref @base, charSet);

        fixed (char* pt = &value.GetPinnableReference())
            return TryParse(pt, value.Length, @base, charSet, out number);
    }

    public static unsafe bool TryParse(char[] value, int start, int length, out ulong number, byte @base = 10, CharSet charSet = CharSet.az09_36)
    {
        CheckBase(ref @base, charSet);

        fixed (char* pt = value)
            return TryParse(pt + start, length, @base, charSet, out number);
    }

    public static unsafe bool TryParse(char* value, int len, out ulong number, byte @base = 10, CharSet charSet = CharSet.az09_36)
    {
        CheckBase(ref @base, charSet);
        return TryParse(value, len, @base, charSet, out number);
    }

    /// <summary>
    /// Walks from the last character to the first, so the place value grows as the pointer moves
    /// left.
    /// </summary>
    private static unsafe bool TryParse(char* value, int len, byte @base, CharSet charSet, out ulong number)
    {
        number = 0;

        if (len == 0)
            return true;

        var shift = GetShift(@base);
        var ptr = value + len - 1;
        int digit;

        if (shift == 0)
        {
            // Values beyond the 64-bit range make the parse fail; leading zeros are accepted.
            ulong factor = 1;
            bool factorOverflow = false;
            while (!(ptr < value))
            {
                digit = ToNum(*ptr--, charSet);

                if (digit < 0 || !(digit < @base))
                    return false;

                if (digit != 0 && (factorOverflow || (ulong)digit > (ulong.MaxValue - number) / factor))
                    return false;

                number += (ulong)digit * factor;
                // Once the next power of the base would exceed ulong, the flag is set and only
                // zero digits are accepted further left; e.g. base 10 "18446744073709551615"
                // parses, "18446744073709551616" does not.
                if (factor > ulong.MaxValue / @base)
                    factorOverflow = true;
                else
                    factor *= @base;
            }
        }
        else
        {
            // pos is the bit offset of the current digit. Example base 16: the sixteenth digit
            // from the right sits at pos 60 and may be at most ulong.MaxValue >> 60, i.e. 15; a
            // seventeenth nonzero digit has pos 64 and fails.
            int pos = 0;
            while (!(ptr < value))
            {
                digit = ToNum(*ptr--, charSet);

                if (digit < 0 || !(digit < @base))
                    return false;

                if (digit != 0 && (pos >= 64 || (ulong)digit > (ulong.MaxValue >> pos)))
                    return false;

                number += (ulong)digit << pos;
                // pos stops growing once it reaches 64, which keeps it from overflowing on long
                // runs of leading zeros.
                if (pos < 64)
                    pos += shift;
            }
        }

        return true;
    }

    /// <summary>
    /// Bits per digit for power-of-two bases; 0 selects the division path.
    /// </summary>
    private static int GetShift(byte @base) => @base switch
    {
        2 => 1,
        4 => 2,
        8 => 3,
        16 => 4,
        32 => 5,
        64 => 6,
        _ => 0
    };

    /// <summary>
    /// Base 0 means the charset's largest base, e.g. 94 for Printable94.
    /// </summary>
    private static void CheckBase(ref byte @base, CharSet charSet)
    {
        int maxBase = GetMaxBase(charSet);

        if (maxBase == 0 || @base > maxBase)
            throw new ArgumentException($"Charset {charSet} and base {@base} are not compatible.");

        if (@base == 0)
            @base = (byte)maxBase;
    }

    /// <summary>
    /// AZaz0sc_64 maps 0–11 to '0' through ';', 12–37 to 'A'–'Z' and 38–63 to 'a'–'z'.
    /// </summary>
    private static char ToChar(int digit, CharSet charSet) => charSet switch
    {
        CharSet.az09_36 => (char)(digit <= 9 ? '0' + digit : 'a' + digit - 10),
        CharSet.AZ09_36 => (char)(digit <= 9 ? '0' + digit : 'A' + digit - 10),
        CharSet.AZaz0sc_64 => (char)(digit <= 11 ? '0' + digit : digit <= 37 ? 'A' + digit - 12 : 'a' + digit - 38),
        CharSet.Printable94 => (char)('!' + digit),
        CharSet.Fast64 => (char)('?' + digit),
        _ => throw new ArgumentOutOfRangeException(nameof(charSet), $"Unknown {nameof(charSet)}: {charSet}")
    };

    /// <summary>
    /// Inverse of ToChar; matching is case-sensitive, so 'A' gives -1 under az09_36. Returns -1 for
    /// characters outside the alphabet.
    /// </summary>
    private static int ToNum(char digit, CharSet charSet) => charSet switch
    {
        CharSet.az09_36 => (digit < '0' || digit > '9') ? (digit < 'a' || digit > 'z') ? -1 : digit - 'a' + 10 : digit - '0',
        CharSet.AZ09_36 => (digit < '0' || digit > '9') ? (digit < 'A' || digit > 'Z') ? -1 : digit - 'A' + 10 : digit - '0',
        CharSet.AZaz0sc_64 => (digit < '0' || digit > ';') ? (digit < 'A' || digit > 'Z') ? (digit < 'a' || digit > 'z') ? -1 : digit - 'a' + 12 + 26 : digit - 'A' + 12 : digit - '0',
        CharSet.Printable94 => (digit < '!' || digit > '~') ? -1 : digit - '!',
        CharSet.Fast64 => (digit < '?' || digit > '~') ? -1 : digit - '?',
        _ => -1
    };
}
