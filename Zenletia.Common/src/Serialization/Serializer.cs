/*
 * Converts an object graph to a binary stream and back, using serializer delegates gathered from a
 * MEF container. Each stream begins with a fixed byte mark and an Identity string, and reading
 * rejects data whose mark or Identity differs. Init builds, once and under a lock, a
 * key-to-delegate index for reading and a type-based provider for writing. SerializerContext does
 * the traversal, running the init callback before it and the done callback after.
 */
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;
using Miberia.Common.Hash;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading;

namespace Zenletia.Common.Serialization
{
	public class Serializer : ISerializer
    {
        public const string ContractName = "Zenletia.Common.Serialization.ISerializerDelegate";
        /// <summary>
        /// provider doubles as the initialized flag. Init assigns it last, after delegateIndex is
        /// full, and because the field is volatile, a thread that sees it non-null also sees the
        /// finished index.
        /// </summary>
        private volatile IDelegateProvider<System.Type, ISerializerDelegate> provider;
		Dictionary<long, ISerializerDelegate> delegateIndex;
		readonly object lck = new byte[0];

		static readonly byte[] mark = InitMark();

		/// <summary>
		/// Runs at type load and checks that ContractName still equals ISerializerDelegate's full
		/// name, which GetExports&lt;ISerializerDelegate&gt;() uses as its contract. On a mismatch
		/// the type initializer throws.
		/// </summary>
		static byte[] InitMark()
		{
			if (typeof(ISerializerDelegate).FullName != ContractName)
				throw new InvalidOperationException(string.Format("{0} constant value is out of sync", nameof(ContractName)));

			return new byte[] { 1, 6, 240, 196, 213 };
		}

		public Serializer(CompositionContainer cc)
        {
            this.knownSerializers = cc.GetExports<ISerializerDelegate>();
		}
		IEnumerable<System.Lazy<ISerializerDelegate>> knownSerializers;
		
		public bool Serialize(object obj, Stream output, CancellationToken cancellationToken, Action<SerializerContext> init, Action<SerializerContext> done)
		{
			return Serialize(obj, CreateContext(output, cancellationToken, true), init, done);
		}

		/// <summary>
		/// A cancellation from the context's own token returns false. Any other exception
		/// propagates, including cancellation from another token. The finally flushes the writer in
		/// every case, so partly written output reaches the stream.
		/// </summary>
		public bool Serialize(object obj, SerializerContext ctx, Action<SerializerContext> init, Action<SerializerContext> done)
		{
			var w = ctx.Writer;
			try
			{
				w.Write(mark);
				w.Write(Identity);
				ctx.Init(init);
				ctx.Write(obj);
				ctx.Done(done);
				return true;
			}
			catch (OperationCanceledException oce) when (oce.CancellationToken == ctx.CancellationToken)
			{
				return false;
			}
			finally
			{
				w.Flush();
			}
		}
		/// <summary>
		/// The only generic overload that takes a context takes a ref, so this call binds to the
		/// object overload and obj is boxed.
		/// </summary>
		public bool Serialize<T>(T obj, Stream output, CancellationToken cancellationToken, Action<SerializerContext> init, Action<SerializerContext> done) where T : struct
		{
			return Serialize(obj, CreateContext(output, cancellationToken, true), init, done);
		}

		public bool Serialize<T>(ref T obj, Stream output, CancellationToken cancellationToken, Action<SerializerContext> init, Action<SerializerContext> done) where T : struct
		{
			return Serialize(ref obj, CreateContext(output, cancellationToken, true), init, done);
		}

		public bool Serialize<T>(ref T obj, SerializerContext ctx, Action<SerializerContext> init, Action<SerializerContext> done) where T : struct
		{
			var w = ctx.Writer;
			try
			{
				w.Write(mark);
				w.Write(Identity);
				ctx.Init(init);
				ctx.WriteValue(in obj);
				ctx.Done(done);
				return true;
			}
			catch (OperationCanceledException oce) when (oce.CancellationToken == ctx.CancellationToken)
			{
				return false;
			}
			finally
			{
				w.Flush();
			}
		}

		/// <summary>
		/// Output contexts get the type-keyed provider and input contexts get the key-indexed
		/// dictionary, so Init must run first to build both.
		/// </summary>
		public SerializerContext CreateContext(Stream stream, CancellationToken cancellationToken, bool forOutput)
		{
			Init();
			return forOutput ? new SerializerContext(provider, new BinaryWriter(stream), cancellationToken) 
			                 : new SerializerContext(delegateIndex, new BinaryReader(stream), cancellationToken);
		}

		public object Deserialize(Stream input, CancellationToken cancellationToken, Action<SerializerContext> init, Action<SerializerContext> done)
		{
			return Deserialize(CreateContext(input, cancellationToken, false), init, done);
		}

		/// <summary>
		/// The bytes are read asynchronously first, then deserialized from memory.
		/// </summary>
		public async Task<object> DeserializeAsync(StreamBuffer input, CancellationToken cancellationToken, Action<SerializerContext> init, Action<SerializerContext> done)
		{
			using var stream = await input.ReadAsync(cancellationToken).ConfigureAwait(false);
			return Deserialize(stream, cancellationToken, init, done);
		}

		/// <summary>
		/// The mark and Identity are checked before the try, so a header mismatch throws rather
		/// than returning null. Only cancellation by the context's token yields null.
		/// </summary>
		public object Deserialize(SerializerContext ctx, Action<SerializerContext> init, Action<SerializerContext> done)
		{
			Init();
			var r = ctx.Reader;
			ReadMark(r);
			if (r.ReadString() != this.Identity)
				throw new InvalidOperationException("Incompatible binary data");
			try
			{
				ctx.Init(init);
				var res = ctx.Read();
				ctx.Done(done);
				return res;
			}
			catch (OperationCanceledException oce) when (oce.CancellationToken == ctx.CancellationToken)
			{
				return null;
			}
		}

		/// <summary>
		/// There is no return value, so cancellation by the context's token just ends the call
		/// quietly.
		/// </summary>
		public void Deserialize<T>(ref T node, SerializerContext ctx, Action<SerializerContext> init, Action<SerializerContext> done) where T : struct
		{
			Init();
			var r = ctx.Reader;
			ReadMark(r);
			if (r.ReadString() != this.Identity)
				throw new InvalidOperationException("Incompatible binary data");
			try
			{
				ctx.Init(init);
				ctx.ReadValue(ref node);
				ctx.Done(done);
			}
			catch (OperationCanceledException oce) when (oce.CancellationToken == ctx.CancellationToken)
			{
			}
		}

        private static void ReadMark(BinaryReader reader)
		{
			var l = mark.Length;
			var b = reader.ReadBytes(l);
			for (int i = 0; i < l; i++) if (mark[i] != b[i])
					throw new SerializerException("Mark mismatch");
		}

		/// <summary>
		/// If Add throws on a duplicate key, it is reported with both delegators' type names.
		/// Because provider is still null at that point, a later call rebuilds the index from
		/// scratch.
		/// </summary>
		public void Init()
		{
			if (provider == null) lock (lck) if (provider == null)
					{
						delegateIndex = new Dictionary<long, ISerializerDelegate>();
						foreach (var a in knownSerializers)
						{
							var s = a.Value;
							try { delegateIndex.Add(s.Key, s); } catch (ArgumentException)
							{
								throw new InvalidOperationException(string	.Format("Serializer key {0} used by {1} and {2}", s.Key
																							, s.Delegator.FullName
																							, delegateIndex[s.Key].Delegator.FullName));
							}
						}
						provider = new TypeDelegateProvider<ISerializerDelegate>(delegateIndex.Values);
					    // Init never reads the lazy exports again once provider is set, so they
					    // are dropped here.
					    knownSerializers = null;
					}
		}
		/// <summary>
		/// Hashes every delegate key in ascending order, so export order does not matter: keys 7
		/// and 3 are always written as 3, then 7. In strict mode it also hashes the last-write
		/// ticks of the assembly that defines each delegate's type.
		/// </summary>
		public void GetStamp(ref Hasher hasher, bool strict)
		{
			Init();
			var keys = new ArrayList<ISerializerDelegate>(delegateIndex.Count, false);
			keys.AddRange(delegateIndex.Values);
			keys.Sort((a, b) => a.Key.CompareTo(b.Key));
		    var stmp = strict ? new Dictionary<Assembly, DateTime>() : null;
			foreach (var i in keys)
			{
			    hasher.Write(i.Key);
			    if (stmp != null)
			        hasher.Write(GetLastWriteTime(i.GetType().Assembly, stmp).Ticks);
            }
		}

		/// <summary>
		/// map caches times per assembly, so within one GetStamp call each assembly's file is
		/// queried only once.
		/// </summary>
		internal static DateTime GetLastWriteTime(Assembly a, Dictionary<Assembly, DateTime> map)
		{
		    DateTime dt;
		    if (map.TryGetValue(a, out dt))
		        return dt;
		    dt = File.GetLastWriteTime(a.Location);
            map.Add(a, dt);
		    return dt;
		}

		protected string Identity
        {
            // Serialize writes this tick string and Deserialize requires an exact match, so data
            // written with a different ThisAssembly.DateTime is rejected.
            get { return ThisAssembly.DateTime.Ticks.ToString();  }
        }
    }
}
