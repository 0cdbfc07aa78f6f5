/*
 * Identifies a stored item by a 64-bit class, a name and a store-specific set of 32-bit parts, and
 * turns that identity into a fixed-width text key and back. Token holds either a bare name or a
 * concrete ItemKey built by a store. Encode writes the class, name hash, name length and parts
 * into equal-width base-64 fields. The deserializing Token constructor reverses this: it reads the
 * class to find the store in the repository, asks the store to create the key, then loads the
 * parts from the remaining fields.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Miberia.Common.Hash;
using Miberia.Common.Text;

using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
    public abstract partial class ItemKey
    {
        protected static readonly Number.CharSet PartCharSet = Number.CharSet.AZaz0sc_64;
        protected static readonly byte PartBase = 64;
        /// <summary>
        /// Digits needed to write uint.MaxValue in PartBase, so every encoded field has the same
        /// width and a field starts at a multiple of PartWidth.
        /// </summary>
        protected static readonly int PartWidth = Number.GetDigitCount(uint.MaxValue, PartBase);
        private const int FNVPrime = 16_777_619;

        /// <summary>
        /// Concrete keys hash their names ignoring case, while bare-name tokens hash ordinally;
        /// each matches the comparison used for that kind.
        /// </summary>
        private static readonly StringComparer concreteItemComparer = StringComparer.OrdinalIgnoreCase;
        private static readonly StringComparer abstractItemComparer = StringComparer.Ordinal;

        /// <summary>
        /// The four leading fields of every encoded key: class high word, class low word, name hash
        /// and name length.
        /// </summary>
        private const int DefaultPartCount = 4;

        protected readonly string name;

        protected abstract ulong Class { get; }
        public abstract IItemSourceStore Store { get; }

        /// <summary>
        /// Store-specific comparison, reached only after the class and name comparisons have
        /// already produced NameComparerResult.Equal.
        /// </summary>
        protected abstract bool StorePartEquals(ItemKey other);
        protected abstract bool StorePartEquals(string other);

        protected abstract int PartCount { get; }
        /// <summary>
        /// Both spans have exactly PartCount slots; GetParts fills them for encoding and SetParts
        /// consumes them after decoding.
        /// </summary>
        protected abstract void GetParts(Span<uint> parts);
        protected abstract void SetParts(Span<uint> parts);

        protected ItemKey(string name) => this.name = name;

        /// <summary>
        /// The class is compared first, so keys from different stores never match even with equal
        /// names and parts.
        /// </summary>
        private bool Equals(ItemKey other)
        {
            bool result;
            if (Class == other.Class)
            {
                // A Canonical name result counts as equal without consulting the store parts; only
                // an Equal result defers to StorePartEquals.
                result = CompareNames(other.name) switch
                {
                    NameComparerResult.Equal => StorePartEquals(other),
                    NameComparerResult.Canonical => true,
                    _ => false,
                };
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Same rules as the key overload, minus the class check, since a bare name carries no
        /// class.
        /// </summary>
        private bool Equals(string itemName)
        {
            return CompareNames(itemName) switch
            {
                NameComparerResult.Equal => StorePartEquals(itemName),
                NameComparerResult.Canonical => true,
                _ => false,
            };
        }

        /// <summary>
        /// Only the name is hashed, ignoring case, so keys that differ in class or parts share a
        /// hash and Equals separates them. Case-insensitive hashing keeps names that compare equal
        /// in the same bucket.
        /// </summary>
        public sealed override int GetHashCode()
        {
            return Hasher.SimpleCombine(concreteItemComparer.GetHashCode(name), FNVPrime);
        }

        /// <summary>
        /// Holds null for a default token, a string for an abstract (name-only) item, or an ItemKey
        /// for a concrete item; members rely on exactly these three shapes.
        /// </summary>
        public struct Token
        {
            private object value;

            public Token(string name, IItemSourceStore store, ItemKeyFlags flags)
            {
                // Flags are compared with ==, so a combination of flags reaches the final branch
                // and throws. The Abstract path never touches the store.
                if (flags == ItemKeyFlags.Abstract)
                {
                    value = name;
                }
                else if (flags == ItemKeyFlags.Existent || (flags == ItemKeyFlags.Check && store.Exists(name)))
                {
                    // Existent builds the key without asking the store; Check builds it only when
                    // store.Exists confirms the name, otherwise it falls back to the bare name.
                    value = store.CreateKey(name);
                }
                else if (flags == ItemKeyFlags.Check)
                {
                    value = name;
                }
                else
                {
                    throw new ArgumentException($"Unknown flag {flags}.", "flags");
                }
            }

            // Used by the deserializer. Only valid within the deserialization context.
            internal Token(string itemName, string encodedKey, Repository repo)
            {
                // A null encoded key marks an abstract item written by the serializer.
                if (encodedKey is null)
                {
                    value = itemName;
                }
                else
                {
                    // The class fields select the store, and the parts fields after the fourth
                    // field fill the new key. The encoded name hash and length are not checked
                    // here.
                    var itemStore = GetItemStore(repo, encodedKey);
                    var key = itemStore.CreateKey(itemName);
                    SetEncodedKeyParts(key, encodedKey);
                    value = key;
                }
            }

            /// <summary>
            /// Unsafe.As skips the type check; it is correct only because value is never anything
            /// other than null, string or ItemKey.
            /// </summary>
            public string Name => value is null ? null : value is string name ? name : Unsafe.As<ItemKey>(value).name;
            public bool IsDefault => value is null;
            /// <summary>
            /// Any non-string counts as compound, so a default token also reports true.
            /// </summary>
            public bool IsCompound => !(value is string);
            public IItemSourceStore Store => value is string ? null : Unsafe.As<ItemKey>(value)?.Store;

            /// <summary>
            /// Turns a concrete token into an abstract one carrying the same name; it returns false
            /// when there is no key to drop.
            /// </summary>
            internal bool SetAlternateKey()
            {
                if (value is null || value is string)
                {
                    return false;
                }
                else
                {
                    value = Unsafe.As<ItemKey>(value).name;
                    return true;
                }
            }

            /// <summary>
            /// Default and abstract tokens have no encoded form and yield null.
            /// </summary>
            public string GetEncodedKey() => value is null || value is string ? null : Unsafe.As<ItemKey>(value).Encode();

            public bool SameConcreteItem(string itemName) => value is ItemKey item && item.Equals(itemName);
            /// <summary>
            /// Compares this key's class with the class parsed from an encoded key. Parsing happens
            /// only for concrete tokens, and a malformed encoded key then throws FormatException.
            /// </summary>
            public bool SameStore(string encodedKey) => value != null && !(value is string) && Unsafe.As<ItemKey>(value).Class == GetEncodedClass(encodedKey);

            public class Comparer : IEqualityComparer<Token>
            {
                public static readonly Comparer Instance = new Comparer();

                private Comparer() { }

                bool IEqualityComparer<Token>.Equals(Token x, Token y)
                {
                    bool result;
                    // Reference-equal values, including two default tokens, are equal without
                    // further checks.
                    if (x.value != y.value)
                    {
                        if (!(x.value is string xStr))
                        {
                            // Two concrete keys compare through ItemKey.Equals. A concrete key
                            // against a string or null is unequal.
                            result = x.value is ItemKey xKey && y.value is ItemKey yKey && xKey.Equals(yKey);
                        }
                        else if (!(y.value is string yStr))
                        {
                            result = false;
                        }
                        else
                        {
                            // Abstract names compare case-sensitively, unlike concrete keys.
                            result = xStr.Equals(yStr, StringComparison.Ordinal);
                        }
                    }
                    else
                    {
                        result = true;
                    }
                    return result;
                }

                int IEqualityComparer<Token>.GetHashCode(Token obj) => obj.value switch
                {
                    string s => abstractItemComparer.GetHashCode(s),
                    _ => obj.value.GetHashCode()
                };

            }
        }

        /// <summary>
        /// Output length is (PartCount + 4) * PartWidth; with a PartWidth of 6 and two parts, the
        /// key is 36 characters.
        /// </summary>
        private string Encode()
        {
            return string.Create((PartCount + DefaultPartCount) * PartWidth, this,
                (buffer, key) =>
                {
                    //Class
                    Number.ToText(key.Class >> 32, buffer, PartBase, PartWidth, PartCharSet);
                    int next;
                    // The low 32 bits of the class go into the second field; next tracks the
                    // running offset for the fields that follow.
                    Number.ToText(key.Class & (uint.MaxValue), buffer.Slice(next = PartWidth), PartBase, PartWidth, PartCharSet);

                    //Name
                    Number.ToText(unchecked((uint)key.GetNameHash()), buffer.Slice(next += PartWidth), PartBase, PartWidth, PartCharSet);
                    // The length is stored beside the hash, so names whose hashes collide still
                    // differ when their lengths differ.
                    Number.ToText((uint)key.name.Length, buffer.Slice(next += PartWidth), PartBase, PartWidth, PartCharSet);

                    //Parts
                    EncodeKeyParts(key, buffer.Slice(next + PartWidth));
                }
                );
        }

        /// <summary>
        /// The buffer must hold PartCount * PartWidth chars; part i goes into field i.
        /// </summary>
        private static void EncodeKeyParts(ItemKey key, Span<char> buffer)
        {
            var partCount = key.PartCount;
            Span<uint> parts = stackalloc uint[partCount];
            key.GetParts(parts);
            for (int i = 0; i < partCount; i++)
            {
                Number.ToText(parts[i], buffer.Slice(i * PartWidth, PartWidth), PartBase, PartWidth, PartCharSet);
            }
        }

        /// <summary>
        /// Expects the full encoded key and skips its four leading fields; the remainder must be
        /// exactly PartCount fields.
        /// </summary>
        private static void SetEncodedKeyParts(ItemKey key, string encodedKey)
        {
            var encodedParts = encodedKey.AsSpan(DefaultPartCount * PartWidth);
            var partCount = key.PartCount;
            if (encodedParts.Length != partCount * PartWidth)
            {
                throw new ArgumentException($"Encoded parts length mismatch. Expected {partCount * PartWidth} and got {encodedParts.Length}.", nameof(encodedParts));
            }
            Span<uint> parts = stackalloc uint[partCount];
            for (int i = 0; i < partCount; i++)
            {
                var cStr = encodedParts.Slice(i * PartWidth, PartWidth);
                if (!Number.TryParse(cStr, out ulong value, PartBase, PartCharSet))
                {
                    throw new FormatException($"Invalid key part format: ({i}:'{cStr.ToString()}').");
                }
                // Parsed as ulong and truncated to uint, matching the 32-bit parts written by
                // EncodeKeyParts.
                parts[i] = (uint)value;
            }
            key.SetParts(parts);
        }

        /// <summary>
        /// Case-folded djb2 hash of the name, so names differing only in case give the same value.
        /// </summary>
        private unsafe int GetNameHash()
        {
            int nameHash = Hasher.StartDjb2Hash();

            fixed (char* ptr = name)
            {
                char* subPtr = ptr;
                for (int i = 0, length = name.Length; i < length; i++, subPtr++)
                {
                    var currentChar = *subPtr;
                    // ASCII capitals are lowered and non-ASCII chars are uppercased invariantly;
                    // ASCII lowercase passes unchanged. For example, "Ab" and "aB" both feed
                    // 'a','b'.
                    if ('A' <= currentChar && currentChar <= 'Z')
                    {
                        currentChar = unchecked((char)(currentChar + ('a' - 'A')));
                    }
                    else if (currentChar > (char)0x007F)
                    {
                        currentChar = char.ToUpperInvariant(currentChar);
                    }
                    nameHash = Hasher.ContinueDjb2Hash2(nameHash, currentChar);
                }
            }

            return nameHash;
        }

        private static ulong GetEncodedClass(string encodedKey)
        {
            var span = encodedKey.AsSpan();
            // Needs at least the four leading fields; the first two parse as the high and low 32
            // bits of the class.
            if (span.Length >= (DefaultPartCount * PartWidth) &&
                Number.TryParse(span.Slice(0, PartWidth), out ulong A, PartBase, PartCharSet) &&
                Number.TryParse(span.Slice(PartWidth, PartWidth), out ulong B, PartBase, PartCharSet))
            {
                return (A << 32) | B;
            }
            else
            {
                throw new FormatException("Invalid encoded key: " + encodedKey + ".");
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the class names no tool, or a tool that is not an
        /// item store.
        /// </summary>
        public static IItemSourceStore GetItemStore(Repository repo, string encodedKey)
        {
            return repo.GetTool(GetEncodedClass(encodedKey)) as IItemSourceStore
                ?? throw new InvalidOperationException("Unknown class in key " + encodedKey + ".");
        }
    }
}
