/*
 * Joins two character spans into one new string with the platform directory separator between
 * them, writing straight into a freshly allocated string through pointers.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Miberia.Common.IO;

public static class SpanExt
{
    public static unsafe string PathCombine(this ReadOnlySpan<char> str1, ReadOnlySpan<char> str2)
    {
        var len1 = str1.Length;
        var len2 = str2.Length;
        // The length is both parts plus one separator: for "a" and "bc" it is 4, giving "a",
        // separator, "bc".
        var res = new string('\x0000', len1 + len2 + 1);

        fixed (char* baseRes = res)
        fixed (char* base1 = &str1.GetPinnableReference())
        fixed (char* base2 = &str2.GetPinnableReference())
        {
            var ptr = (void*)baseRes;
            Unsafe.CopyBlock(ptr, (void*)base1, (uint)(len1 * sizeof(char)));

            // The separator goes at index len1, right after the first part, and the second part
            // starts at len1 + 1.
            ptr = baseRes + len1;
            *((char*)ptr) = Path.DirectorySeparatorChar;

            ptr = (char*)ptr + 1;
            Unsafe.CopyBlock(ptr, (void*)base2, (uint)(len2 * sizeof(char)));
        }

        return res;
    }
}
