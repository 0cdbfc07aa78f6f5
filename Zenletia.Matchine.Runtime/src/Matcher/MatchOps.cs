/*
 * Equality checks chosen by overload. DStructType, DObjectType, RStructType and RObjectType have
 * private constructors, so code outside them can only pass null of these types, which serves as a
 * tag. The D and R forms run the same bodies, and the TContext forms ignore the context. MλMatched
 * and MλFailed are empty hooks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Zenletia.Matchine.Runtime.Collections;

namespace Zenletia.Matchine.Runtime.Matcher
{
    public sealed class DStructType
    {
        DStructType() { }
    }
    public sealed class DObjectType
    {
        DObjectType() { }
    }
    public sealed class RStructType
    {
        RStructType() { }
    }
    public sealed class RObjectType
    {
        RObjectType() { }
    }

    /// <summary>
    /// The struct overloads call IEquatable&lt;T&gt;.Equals directly without boxing. In the object
    /// overloads, a null referent matches only a null other; otherwise the referent's virtual
    /// Equals decides.
    /// </summary>
    [DebuggerStepThrough]
    public static class MatchOps
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch<T>(this T referent, T other, DStructType type)
            where T : IEquatable<T>
                    => referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch<T, TContext>(this T referent, T other, TContext context, DStructType type)
            where T : IEquatable<T>
                    => referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch<T>(this T referent, T other, RStructType type)
            where T : IEquatable<T>
                    => referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch<T, TContext>(this T referent, T other, TContext context, RStructType type)
            where T : IEquatable<T>
                    => referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch(this object referent, object other, DObjectType type)
                    => referent == null ? other == null : referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch<TContext>(this object referent, object other, TContext context, DObjectType type)
                    => referent == null ? other == null : referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch(this object referent, object other, RObjectType type)
                    => referent == null ? other == null : referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch<TContext>(this object referent, object other, TContext context, RObjectType type)
                    => referent == null ? other == null : referent.Equals(other);

        /// <summary>
        /// For string arguments these are picked over the object overloads, and
        /// string.Equals(string) compares ordinally, so case and culture are not ignored.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch(this string referent, string other, DObjectType type)
                    => referent == null ? other == null : referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch<TContext>(this string referent, string other, TContext context, DObjectType type)
                    => referent == null ? other == null : referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch(this string referent, string other, RObjectType type)
                    => referent == null ? other == null : referent.Equals(other);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool MλMatch<TContext>(this string referent, string other, TContext context, RObjectType type)
                    => referent == null ? other == null : referent.Equals(other);

        /// <summary>
        /// Both hooks have empty bodies and run no code when called.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void MλMatched<TObj, TReferent>(this TObj obj, TReferent referent)
        { }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void MλFailed<TObj, TReferent>(this TObj obj, TReferent referent)
        { }
    }
}
