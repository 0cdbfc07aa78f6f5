/*
 * Defines relations identified by an integer index, with a shared Default instance at index 0.
 */
using System;
using System.Collections.Immutable;

namespace Zenletia.Common.Store
{
    public abstract class ItemRelation
    {
        public class Default : ItemRelation, IEquatable<Default>
        {
            /// <summary>
            /// Created to bias this type in lookup for singletons.
            /// </summary>
            public static readonly Default Instance = new Default();

            public override int Index => 0;

            /// <summary>
            /// Only the static Instance counts as equal, so another Default object is unequal even
            /// to itself.
            /// </summary>
            public bool Equals(Default other) => object.ReferenceEquals(other, Instance);
        }

        protected ItemRelation()
        {
        }

        public abstract int Index { get; }
    }
}
