/*
 * A 32-bit item identifier held in one uint, where 0 means default or unset. New ids come from a
 * shared IdGenerator, text forms use Number with a fixed width of EncodedLength digits, and
 * database and serializer helpers read and write the raw key. As an IItemAccessor it stands for an
 * item known only by id: it reports itself loaded and completed, has no name or cached item,
 * FixItemVersion swaps it in an ItemRef for the repository's version, and item access members
 * throw NotSupportedException. CompareExchange and the volatile helpers let a shared field be set
 * while still 0 and read across threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using Miberia.Common.Text;
using Microsoft.Extensions.Logging;

namespace Zenletia.Common.Store
{
    [Serializable]
    [DebuggerDisplay("#[{Encode(), nq}]")]
    public struct UniqueId : IEquatable<UniqueId>, IItemAccessor
    {
        static readonly IdGenerator idGenerator = IdGeneratorFactory.Instance.Create(
            636885007102875241, 64, true);

        uint key;

        UniqueId(uint key) => this.key = key;

        internal static UniqueId NewId()
        {
            // A generated 0 is retried once because key 0 marks the default id; only the low 32
            // bits of the generated value are kept.
            ulong ret = idGenerator.GetId();
            if (ret == 0)
                ret = idGenerator.GetId();
            return new UniqueId((uint)ret);
        }

        public override int GetHashCode()
            => key.GetHashCode();

        public override bool Equals(object obj)
            => obj is UniqueId id && id.key == key;
        public bool Equals(UniqueId obj)
            => obj.key == key;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDefault(UniqueId id)
            => id.key == 0;

        static readonly Number.CharSet charset = Number.CharSet.AZ09_36;
        /// <summary>
        /// Width derived from uint.MaxValue and Number.GetMaxBase(charset); TryParse accepts only
        /// strings of exactly this length.
        /// </summary>
        public static readonly int EncodedLength = Number.GetDigitCount(uint.MaxValue, Number.GetMaxBase(charset));

        string Encode() => Number.ToText(key, 0, EncodedLength, Number.CharSet.az09_36);

        /// <summary>
        /// Writes the key as EncodedLength digits into buffer, so the caller must provide room for
        /// that many chars.
        /// </summary>
        unsafe public void StoreEncoded(char* buffer)
        {
            Number.ToText(key, buffer, 0, EncodedLength, charset);
        }

        public override string ToString() => "#[" + Encode() + "]";

        /// <summary>
        /// The name of an item that has no name of its own.
        /// </summary>
        public string GetItemName() => ToString();

        /// <summary>
        /// Atomically sets id1 to id2 only if id1 is still 0 and returns true when it did;
        /// Unsafe.As views the uint key as int to use the int overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool CompareExchange(ref UniqueId id1, UniqueId id2)
            => Interlocked.CompareExchange(ref Unsafe.As<uint, int>(ref id1.key), (int)id2.key, 0) == 0;

        /// <summary>
        /// Strings of the wrong length fail before any parsing; on success the parsed value becomes
        /// the key.
        /// </summary>
        public static bool TryParse(ReadOnlySpan<char> str, [NotNullWhen(true)] out UniqueId value)
        {
            if (str.Length == EncodedLength && TryParse(str, out uint v))
            {
                value = new UniqueId(v);
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Parses as ulong and keeps the low 32 bits.
        /// </summary>
        static bool TryParse(ReadOnlySpan<char> str, out uint value)
        {
            if (Number.TryParse(str, out ulong v, 0, charset))
            {
                value = (uint)v;
                return true;
            }
            value = 0;
            return false;
        }

        public readonly void SetParam(DbParameter p)
        {
            p.Value = key;
        }

        public static UniqueId Read(DbDataReader reader, int column)
        {
            // The column is read as a 64-bit integer; the checked cast throws OverflowException
            // for negative values or values above uint.MaxValue.
            return new UniqueId(checked((uint)reader.GetInt64(column)));
        }

        /// <summary>
        /// Only the read of source is volatile; the store into target is a plain write.
        /// </summary>
        internal static void VolatileRead(ref UniqueId target, ref UniqueId source)
        {
            target.key = Volatile.Read(ref source.key);
        }

        internal static void VolatileWrite(ref UniqueId target, UniqueId source)
        {
            Volatile.Write(ref target.key, source.key);
        }

        public static bool operator ==(UniqueId a, UniqueId b) => a.Equals(b);
        public static bool operator !=(UniqueId a, UniqueId b) => !a.Equals(b);

        UniqueId IItemAccessor.Id => this;
        string? IItemAccessor.Name => null;
        RefState IItemAccessor.State => RefState.Loaded|RefState.Completed;
        /// <summary>
        /// Returns Fixed only when requiredState includes the Fixed flag, and Any otherwise.
        /// </summary>
        RefState IItemAccessor.Pending(RefState requiredState)
            => (requiredState&RefState.Fixed) == 0 ? RefState.Any : RefState.Fixed;
        public ItemKey.Token Key => throw new NotSupportedException();

        /// <summary>
        /// Reports tick 0 in UTC, as a bare id has no known write time.
        /// </summary>
        DateTime IItemAccessor.LastWriteTimeUtc => new DateTime(0, DateTimeKind.Utc);
        T? IItemAccessor.GetCachedItem<T>() where T : class => null;
        void IItemAccessor.Load(ref ItemRef itemRef, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) { }
        Task IItemAccessor.LoadAsync<TLocation>(in TLocation refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Replaces this accessor inside itemRef with the version the repository resolves for the
        /// id.
        /// </summary>
        void IItemAccessor.FixItemVersion(ref ItemRef itemRef, Repository repo, ExceptionHandler exceptionHandler)
            => ItemRef.WriteAccessor(ref itemRef, repo.GetItemVersion(this, exceptionHandler));
        Task IItemAccessor.FixItemVersionAsync<TProxy>(TProxy refProxy, Repository repo, ExceptionHandler exceptionHandler)
        {
            ItemRef.WriteAccessor(ref refProxy.GetRef(), repo.GetItemVersion(this, exceptionHandler));
            return Task.CompletedTask;
        }
        void IItemAccessor.Complete() => throw new NotSupportedException();
        Task IItemAccessor.CompleteAsync() => throw new NotSupportedException();
        T IItemAccessor.GetItem<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
            => throw new NotSupportedException();
        Task<T> IItemAccessor.GetItemAsync<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
            => throw new NotSupportedException();

        internal readonly void Serialize(SerializerContext ctx)
            => ctx.WritePacked(key);

        internal static void Deserialize(SerializerContext ctx, ref UniqueId node)
            => node.key = ctx.ReadPacked();

        /// <summary>
        /// Exported through MEF as an ISerializerDelegate; a value is stored as its packed key.
        /// </summary>
        [Export(typeof(ISerializerDelegate))]
        sealed class Serializer : ValueSerializerDelegate<UniqueId>
        {
            public override long Key => 635572701536192216;
            protected override void Serialize(in UniqueId node, SerializerContext ctx)
                => node.Serialize(ctx);
            protected override void Deserialize(ref UniqueId node, SerializerContext ctx)
                => UniqueId.Deserialize(ctx, ref node);
        }

        /// <summary>
        /// Same equality as UniqueId itself, offered as one shared Instance since the constructor
        /// is private.
        /// </summary>
        public class Comparer : IEqualityComparer<UniqueId>
        {
            public bool Equals(UniqueId x, UniqueId y) => x.key == y.key;
            public int GetHashCode(UniqueId id) => id.key.GetHashCode();
            private Comparer() { }

            public static readonly Comparer Instance = new Comparer();
        }
    }
}
