/*
 * Gives loaders access to an item's metadata and to a keyed table of shared objects. A nested host
 * can share that table with the host it was created from. Metadata lookups fall back from the full
 * item name to its extension and then to an entry with no name. A host starts with one reference:
 * Pin adds one and returns a Disposable that gives it back, and only the last Dispose releases the
 * shared objects. Each SharedObject keeps its own usage count.
 */
using Zenletia.Common.AST;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zenletia.Common.Store
{
	/// <summary>
	/// Provides item metadata and shared batch objects for loaders.
	/// </summary>
	public class LoaderHost : IDisposable
	{
		private readonly ContainerItem container;
		private ItemMetadata metadata;
		/// <summary>
		/// Created lazily by GetBatchObjects and possibly shared with other hosts. Entries are read
		/// and changed only under a lock on the dictionary itself.
		/// </summary>
		private Dictionary<ItemMetadata.Key, SharedObject> batchObjects;

		private volatile bool disposed;
		/// <summary>
		/// Starts at one for the creator. Pin increments it and Dispose decrements it, and cleanup
		/// happens at zero.
		/// </summary>
		private int referenceCount = 1;

		private LoaderHost(ContainerItem container, ItemMetadata metadata, Dictionary<ItemMetadata.Key, SharedObject> batchObjects)
		{
			this.container = container;
			// A default metadata value is replaced by Empty, so Metadata never returns the default
			// value.
			this.metadata = metadata.IsDefault ? ItemMetadata.Empty : metadata;
			this.batchObjects = batchObjects;
		}

		/// <summary>
		/// When a parent is given, its table is created if needed, so this host and the parent use
		/// the same one.
		/// </summary>
		public LoaderHost(ItemMetadata metadata, LoaderHost host = null)
			: this(null, metadata, host?.GetBatchObjects())
		{ }

		/// <summary>
		/// Unlike the other constructor, this reads the parent's field directly. If the parent has
		/// no table yet, this host later creates its own instead of sharing.
		/// </summary>
		public LoaderHost(ContainerItem container, ItemMetadata metadata, LoaderHost host = null)
			: this(container, metadata, host?.batchObjects)
		{ }

		/// <summary>
		/// Gets the container item.
		/// </summary>
		public ContainerItem Container => container;

		public ItemMetadata Metadata => metadata;

		/// <summary>
		/// Increments <see cref="LoaderHost"/> dispose counter.
		/// </summary>
		public static Disposable Pin(LoaderHost host)
		{
			if (host != null)
			{
				Interlocked.Increment(ref host.referenceCount);
				return host;
			}
			return default(Disposable);
		}

		public static Disposable Pin(LoaderHost outerHost, LoaderHost newHost, out LoaderHost innerHost)
		{
			// innerHost is newHost, or outerHost when newHost is null. When it is outerHost, outer is
			// pinned so disposing the result keeps it alive; otherwise the result disposes newHost.
			return (innerHost = newHost ?? outerHost) == outerHost ? Pin(outerHost) : newHost;
		}

		/// <summary>
		/// Gets the metadata value associated with the specified key.
		/// </summary>
		public object GetValue(long key)
		{
			// Only the entry whose name is null can match here, and a missing entry yields null.
			var values = metadata.Values;
			return values == null ? null : values.GetValueOrDefault(new ItemMetadata.Key { id = key });
		}

		/// <summary>
		/// Gets the metadata value associated with the specified key and name key.
		/// </summary>
		public object GetValue(string itemName, long key)
		{
			// For itemName "a.txt" the lookups are ("a.txt", key), then (".txt", key), then (null,
			// key), and the first hit wins.
			var values = metadata.Values ?? System.Collections.Immutable.ImmutableDictionary<ItemMetadata.Key, object>.Empty;

			var mKey = new ItemMetadata.Key { name = itemName, id = key };

			if (values.TryGetValue(mKey, out var value))
				return value;

			if (itemName != null)
			{
				mKey.name = GetExtension(itemName);
				if (values.TryGetValue(mKey, out value))
					return value;

				// When the name has no extension, the lookup above already used a null name, so
				// the last lookup is skipped.
				if (mKey.name != null)
				{
					mKey.name = null;
					if (values.TryGetValue(mKey, out value))
						return value;
				}
			}
			return null;
		}

		protected internal virtual bool IsSuitable(IRepositoryItem item) => true;

		/// <summary>
		/// Gets shared object with the specified key.
		/// </summary>
		/// <param name="init">Factory delegate that is executed if the value does not exist.</param>
		public SharedObject GetBatchObject<T>(long key, T data, Func<T, SharedObject> init)
		{
			if (disposed) throw new ObjectDisposedException(nameof(LoaderHost));

			var batchObjects = GetBatchObjects();
			var mKey = new ItemMetadata.Key { id = key };

			lock (batchObjects)
			{
				// An existing entry is reused only if it can still be pinned. One whose usage
				// count already reached zero is replaced by a new object from init, or null is
				// returned when init is null.
				if (batchObjects.TryGetValue(mKey, out var obj) && obj.Pin())
					return obj;

				// The new object is stored and returned with its initial usage count of one, with
				// no extra Pin.
				if (init != null)
					return batchObjects[mKey] = init(data);
			}

			return null;
		}

		/// <summary>
		/// Gets batch object with the specified key.
		/// </summary>
		public SharedObject GetBatchObject(long key)
		{
			if (disposed) throw new ObjectDisposedException(nameof(LoaderHost));

			var batchObjects = GetBatchObjects();
			var mKey = new ItemMetadata.Key { id = key };

			lock (batchObjects)
			{
				if (batchObjects.TryGetValue(mKey, out var obj) && obj.Pin())
					return obj;
			}
			return null;
		}

		/// <summary>
		/// Lazy creation without a lock. If another thread stores a table first, CompareExchange
		/// returns that table. If this call wins, it returns null and the freshly stored field is
		/// read instead.
		/// </summary>
		private Dictionary<ItemMetadata.Key, SharedObject> GetBatchObjects()
			=> batchObjects ?? Interlocked.CompareExchange(ref batchObjects, new Dictionary<ItemMetadata.Key, SharedObject>(ItemMetadata.Comparer.Instance), null) ?? batchObjects;

		/// <summary>
		/// The finalizer only runs the virtual Dispose(false), so shared objects are not released
		/// from here.
		/// </summary>
		~LoaderHost() => Dispose(false);

		public void Dispose()
		{
			// Only the call that brings the count to zero does the cleanup; earlier calls just
			// give back a reference.
			if (!disposed && Interlocked.Decrement(ref referenceCount) == 0)
			{
				disposed = true;
				GC.SuppressFinalize(this);

				List<Exception> ex = null;

				// Shared objects are released before the subclass cleanup, under the same lock
				// that GetBatchObject takes.
				if (batchObjects is Dictionary<ItemMetadata.Key, SharedObject> bo)
				{
					lock (bo)
						DisposeSharedObjects(bo, ref ex);
				}

				try
				{
					Dispose(true);
				}
				catch (Exception e)
				{
					(ex ?? (ex = new List<Exception>())).Add(e);
				}

				// Exceptions from shared objects and from Dispose(true) are collected first so
				// every step runs. A single one is rethrown as is, and several are wrapped in an
				// AggregateException.
				if (ex != null) throw ex.Count == 1 ? ex[0] : new AggregateException(ex);
			}
		}

		private static void DisposeSharedObjects(Dictionary<ItemMetadata.Key, SharedObject> batchObjects, ref List<Exception> exceptions)
		{
			List<ItemMetadata.Key> disposed = null;

			foreach (var (key, obj) in batchObjects)
			{
				// An object whose Dispose throws is removed from the table as well, and its
				// exception is recorded.
				try
				{
					obj.Dispose();

					// Each object is released once here. One still pinned by another holder stays
					// in the table.
					if (obj.IsDisposed)
						(disposed ?? (disposed = new List<ItemMetadata.Key>())).Add(key);
				}
				catch (Exception e)
				{
					(exceptions ?? (exceptions = new List<Exception>())).Add(e);

					(disposed ?? (disposed = new List<ItemMetadata.Key>())).Add(key);
				}
			}

			// Keys are removed after the loop because a Dictionary cannot be changed while it is
			// being enumerated.
			if (disposed != null)
			{
				foreach (var key in disposed)
					batchObjects.Remove(key);
			}
		}

		protected virtual void Dispose(bool disposing)
		{ }

		/// <summary>
		/// Scans backwards for the last '.' and returns the extension including the dot. For
		/// "a.txt" the dot is found at index 1 and the result is the 4 chars ".txt". A name with no
		/// dot, or whose last dot is at index 0 as in ".txt", gives null.
		/// </summary>
		internal unsafe static string GetExtension(string path)
		{
			int lg = path.Length;
			fixed (char* ptr = path)
			{
				char* cptr = ptr + lg - 1;

				while (lg-- > 0)
					if (*cptr-- == '.')
						return lg == 0 ? null : new string(cptr + 1, 0, path.Length - lg);
			}
			return null;
		}

		public struct Disposable : IDisposable
		{
			LoaderHost host;

			/// <summary>
			/// A default Disposable holds no host, so disposing it does nothing.
			/// </summary>
			public void Dispose() => host?.Dispose();

			public static implicit operator Disposable(LoaderHost host) => new Disposable { host = host };
		}

		public abstract class SharedObject : IDisposable
		{
			private volatile bool disposed;
			/// <summary>
			/// Starts at one for the creator; zero means the object is fully released.
			/// </summary>
			private int usageCount = 1;

			internal bool Pin()
			{
				// From 1 the count goes to 2 and the pin succeeds. If it was 0, the object is
				// already released: the count goes 0 → 1 and is put back to 0, and false is
				// returned.
				if (Interlocked.Increment(ref usageCount) > 1)
					return true;

				Volatile.Write(ref usageCount, 0);

				return false;
			}

			internal bool IsDisposed => disposed;

			public void Dispose()
			{
				// Only the release that brings the count to zero marks the object disposed and
				// runs Dispose(true).
				if (!disposed && Interlocked.Decrement(ref usageCount) == 0)
				{
					disposed = true;

					GC.SuppressFinalize(this);

					Dispose(true);
				}
			}

			protected virtual void Dispose(bool disposing)
			{ }

			~SharedObject() => Dispose(false);
		}
	}
}
