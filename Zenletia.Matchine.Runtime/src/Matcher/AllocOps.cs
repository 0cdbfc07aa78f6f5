/*
 * Extension overloads named MλAlloc that forward to the matching MatcherOps allocator. Each one
 * passes the c field of the cursor wrapper by ref. The compiler picks an overload from the
 * collection's static type together with the wrapper type. The struct overloads take the
 * collection as a constrained generic, so a value type is not boxed at this call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Matchine.Runtime.MatchingData;


namespace Zenletia.Matchine.Runtime.Matcher
{
    [DebuggerStepThrough]
    public static class AllocOps
    {
        public static bool MλAlloc<T>(this IEnumerable<T> collection, ref CursorForEnum<T> cursor)
            => MatcherOps.AllocFromEnum(collection, ref cursor.c);

        public static bool MλAlloc<T>(this IMatchingSource<T> collection, ref CursorForMSEnum<T> cursor)
            => MatcherOps.AllocFromEnum(collection, ref cursor.c);

        public static bool MλAlloc(this string collection, ref CursorForString cursor)
            => MatcherOps.AllocFromString(collection, ref cursor.c);
        
        /// <summary>
        /// Shares CursorForEnum&lt;T&gt; with the IEnumerable&lt;T&gt; overload. A variable typed
        /// as a list picks this one, because IList&lt;T&gt; is the more specific conversion.
        /// </summary>
        public static bool MλAlloc<T>(this IList<T> collection, ref CursorForEnum<T> cursor)
            => MatcherOps.AllocFromList(collection, ref cursor.c);

        public static bool MλAlloc<T>(this T[] collection, ref CursorForArray<T> cursor)
            => MatcherOps.AllocFromArray(collection, ref cursor.c);
        public static bool MλAlloc(this IEnumerable collection, ref CursorForOldEnum cursor)
            => MatcherOps.AllocFromEnum(collection, ref cursor.c);

        public static bool MλAlloc<TEnum, T>(this TEnum collection, ref CursorForVTEnum<T> cursor)
            where TEnum : struct, IEnumerable<T>
            => MatcherOps.AllocFromStructEnum<TEnum, T>(collection, ref cursor.c);

        public static bool MλAlloc<TEnum, T>(this TEnum collection, ref CursorForVTMSEnum<T> cursor)
            where TEnum : struct, IEnumerable<T>, IMatchingSource<T>
            => MatcherOps.AllocFromMSStructEnum<TEnum, T>(collection, ref cursor.c);

        public static bool MλAlloc<TList, T>(this TList collection, ref CursorForList<T> cursor)
            where TList : struct, IList<T>
            => MatcherOps.AllocFromStructList<TList, T>(collection, ref cursor.c);

        public static bool MλAlloc<TEnum>(this TEnum collection, ref CursorForOldVTEnum cursor)
            where TEnum : struct, IEnumerable, IEquatable<TEnum>
            => MatcherOps.AllocFromStructEnum<TEnum>(collection, ref cursor.c);

        public static bool MλAlloc<TList>(this TList collection, ref CursorForOldList cursor)
            where TList : struct, IList, IEquatable<TList>
            => MatcherOps.AllocFromOldStructList<TList>(collection, ref cursor.c);
    }
}
