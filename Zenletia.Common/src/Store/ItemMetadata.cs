/*
 * Immutable per-item metadata, mapping a Key (a numeric id plus an optional name) to arbitrary
 * values. The shared Comparer matches names ignoring case. Each Add returns a new instance, or
 * this same instance when nothing would change. Builder collects entries mutably and converts
 * back, with an empty builder mapping to the shared Empty dictionary. Key and Comparer each carry
 * a serializer delegate, so dictionaries written with this comparer read back using the same
 * singleton.
 */
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;

using System;
using System.ComponentModel.Composition;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;

using Miberia.Common.Hash;

namespace Zenletia.Common.Store
{
    public struct ItemMetadata
    {
        /// <summary>
        /// Lazily initialized. CompareExchange lets concurrent first readers settle on one
        /// dictionary, and each caller receives a copy of the struct holding it.
        /// </summary>
        private static ItemMetadata empty;
        public static ItemMetadata Empty
        {
            get
            {
                if (empty.values is null)
                {
                    Interlocked.CompareExchange(ref empty.values,
                                                ImmutableDictionary.Create<Key, object>(Comparer.Instance), null);
                }
                return empty;
            }
        }

        private ImmutableDictionary<Key, object> values;
        public bool IsDefault => values is null;

        internal ImmutableDictionary<Key, object> Values => values;

        private ItemMetadata(ImmutableDictionary<Key, object> values) => this.values = values;

        public ItemMetadata Add(Key key, object value)
        {
            // Skips the rebuild when the key already holds an equal value, using Equals, or both
            // values are null, so repeated sets allocate nothing.
            if (values.TryGetValue(key, out object v) && (v is object ? v.Equals(value) : value is null)) { return this; }

            var builder = values.ToBuilder();

            // If key have existing value, overrides them.
            builder[key] = value;

            return new ItemMetadata(builder.ToImmutable());
        }

        public ItemMetadata Add((Key key, object value) pair) => Add(pair.key, pair.value);

        /// <summary>
        /// Pairs are applied in order, so a later duplicate key overrides an earlier one.
        /// </summary>
        public ItemMetadata Add(params (Key key, object value)[] pairs)
        {
            ImmutableDictionary<Key, object>.Builder builder = null;

            int index = 0;
            int count = pairs.Length;

            // A default instance has no dictionary to compare against, so every pair is written to
            // a fresh builder.
            if (values is null)
            {
                builder = ImmutableDictionary.CreateBuilder<Key, object>(Comparer.Instance);
            }
            else
            {
                // Skips the leading pairs that would change nothing. The first pair that differs
                // starts the builder, and index still points at it so the loop below writes it.
                while (index < count)
                {
                    var (key, value) = pairs[index];
                    if (values.TryGetValue(key, out object v) && (v is object ? v.Equals(value) : value is null)) { index++; continue; }

                    builder = values.ToBuilder();
                    break;
                }

                // Every pair matched an existing value, so the current instance is returned
                // without allocating.
                if (builder is null) { return this; }
            }

            while (index < count)
            {
                var (key, value) = pairs[index++];

                // If key have existing value, overrides them.
                builder[key] = value;
            }

            return new ItemMetadata(builder.ToImmutable());
        }

        /// <summary>
        /// Builds a Key from the id and name; a null name gives an id-only key, which is distinct
        /// from any named key with the same id.
        /// </summary>
        public ItemMetadata Add(long key, string itemName, object value)
        {
            Key mKey = key;
            mKey.name = itemName;

            return Add(mKey, value);
        }

        /// <summary>
        /// A default instance contains nothing.
        /// </summary>
        public bool Contains(long key, string itemName = null)
        {
            if (values is null) { return false; }

            Key mKey = key;
            mKey.name = itemName;

            return values.ContainsKey(mKey);
        }

        /// <summary>
        /// A default instance yields an empty builder with the same case-insensitive comparer.
        /// </summary>
        public Builder ToBuilder() => new Builder(values?.ToBuilder() ?? ImmutableDictionary.CreateBuilder<Key, object>(Comparer.Instance));

        public struct Builder : IEnumerable
        {
            private ImmutableDictionary<Key, object>.Builder builder;

            public int Count => builder?.Count ?? 0;

            internal Builder(ImmutableDictionary<Key, object>.Builder builder) => this.builder = builder;

            IEnumerator IEnumerable.GetEnumerator() => null;

            /// <summary>
            /// A default Builder creates its dictionary on first Add; the ??= stores it in this
            /// struct, so later Adds reuse it.
            /// </summary>
            public void Add(Key key, object value) => (builder ??= ImmutableDictionary.CreateBuilder<Key, object>(Comparer.Instance))[key] = value;

            public void Add((Key key, object value) pair) => Add(pair.key, pair.value);

            public void Add(long key, string itemName, object value)
            {
                Key mKey = key;
                mKey.name = itemName;

                Add(mKey, value);
            }

            public static implicit operator ItemMetadata(Builder builder) => builder.ToItemMetadata();

            /// <summary>
            /// An untouched builder returns the shared Empty dictionary rather than allocating a
            /// new one.
            /// </summary>
            public ItemMetadata ToItemMetadata() => new ItemMetadata(builder?.ToImmutable() ?? Empty.values);
        }

        public struct Key
        {
            internal string name;
            internal long id;

            /// <summary>
            /// An id converts directly into a Key with no name.
            /// </summary>
            public static implicit operator Key(long id) => new Key { id = id };
            public static implicit operator Key((long id, string name) key) => new Key { id = key.id, name = key.name };
            [Export(typeof(ISerializerDelegate))]
            private class Serializer : ValueSerializerDelegate<Key>
            {
                public override long Key =>637287121958982479L;

                /// <summary>
                /// The name is written before the id, and Deserialize must read them in the same
                /// order.
                /// </summary>
                protected override void Serialize(in Key node, SerializerContext ctx)
                {
                    var writer = ctx.Writer;
                    writer.Write(node.name);
                    writer.Write(node.id);
                }

                protected override void Deserialize(ref Key node, SerializerContext ctx) => node = new Key
                                                                                                    {
                                                                                                        name = ctx.Reader.ReadString(),
                                                                                                        id = ctx.Reader.ReadInt64()
                                                                                                    };
            }
        }

        internal class Comparer : IEqualityComparer<Key>
        {
            internal static readonly Comparer Instance = new Comparer();

            private Comparer() { }

            /// <summary>
            /// Equal when the ids match and the names are both null, or equal ignoring case. A null
            /// name never matches a non-null one.
            /// </summary>
            public bool Equals(Key x, Key y)
            {
                return x.id == y.id
                    && (ReferenceEquals(x.name, y.name)
                        || (x.name is object && y.name is object && x.name.Equals(y.name, StringComparison.OrdinalIgnoreCase)));
            }

            /// <summary>
            /// Combines the id hash with a case-insensitive name hash, with 0 for a null name,
            /// consistent with Equals.
            /// </summary>
            public int GetHashCode(Key obj) => Hasher.SimpleCombine(obj.id.GetHashCode(), obj.name is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.name));

            /// <summary>
            /// Nothing is written; reading yields the singleton, so deserialized dictionaries share
            /// the one comparer.
            /// </summary>
            [Export(typeof(ISerializerDelegate))]
            private class Serializer : SerializerDelegate<Comparer>
            {
                public override long Key => 637287118892006080L;
                protected override void Serialize(Comparer node, SerializerContext ctx) { }
                protected override Comparer CreateObject(SerializerContext ctx) => Comparer.Instance;
            }
        }
    }
}
