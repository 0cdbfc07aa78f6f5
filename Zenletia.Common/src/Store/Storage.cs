/*
 * Base for storage backends that persist and retrieve repository items. The constructor builds a
 * Serializer from the composition container, and Init(repo, fileSystem) must run before anything
 * that reads repo or fileSystem, after which it calls the subclass's own Init. Store and
 * StoreAsync take the cached item from an ItemVersion: an incomplete IAsyncItem is completed on a
 * background task the repository keeps through SavePendingTask, and everything else goes straight
 * to StoreItem or StoreItemAsync. The raiseInitContext and raiseDoneContext delegates are handed
 * to the serializer so subscribers of InitContext and DoneContext are invoked during
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using Miberia.Common.IO;
using System.Buffers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Zenletia.Common.Store
{
    public abstract class Storage : IDisposable
    {
        public const string FolderKey = "Folder";
        public const string RestoreFromKey = "RestoreFrom";
        public const string RestoreRunKey = "RestoreRun";
        /// <summary>
        /// Also the maximum array length of Pool and the buffer size for the file streams opened in
        /// SqlStorage.
        /// </summary>
        protected const int BufferSize = 4096;
        const int DefaultBufferCount = 512;

        protected readonly Serializer serializer;

        protected FileSystem fileSystem;
        protected Repository repo;

        protected readonly Action<SerializerContext> raiseInitContext;
        protected readonly Action<SerializerContext> raiseDoneContext;

        ILogger? logger;

        public event Action<SerializerContext> InitContext;
        public event Action<SerializerContext> DoneContext;

        /// <summary>
        /// Shared by every storage; holds arrays up to BufferSize bytes, with the per-bucket count
        /// taken from the BufferCount setting and DefaultBufferCount as the fallback passed to
        /// Config.GetValue.
        /// </summary>
        protected static readonly ArrayPool<byte> Pool = ArrayPool<byte>.Create(BufferSize, Config.GetValue<Storage>("BufferCount", DefaultBufferCount));
        /// <summary>
        /// Read once from configuration with false as the fallback; SqlStorage.Deserialize uses it
        /// to choose asynchronous file options.
        /// </summary>
        protected static readonly bool UseAsyncIO = Config.GetValue<Storage>(nameof(UseAsyncIO), false);

        protected Storage(CompositionContainer container, Dictionary<string, string> args)
        {
            serializer = new Serializer(container);
            // The repository is stored in each context before subscribers run; repo is read when
            // the delegate fires, so it sees the instance set later by Init.
            raiseInitContext = (ctx) =>
            {
                ctx.SetValue(repo);
                InitContext?.Invoke(ctx);
            };
            raiseDoneContext = (ctx) => { DoneContext?.Invoke(ctx); };
        }

        public FileSystem FileSystem => fileSystem;

        /// <summary>
        /// Needs repo set by Init; before that, reading repo.LoggerFactory throws
        /// NullReferenceException.
        /// </summary>
        internal protected ILoggerFactory? LoggerFactory => repo.LoggerFactory;

        /// <summary>
        /// Creates the logger lazily from the repository's factory; CompareExchange keeps the first
        /// logger stored when threads race, and every caller returns that stored one. Returns null
        /// while the repository has no LoggerFactory.
        /// </summary>
        internal protected ILogger? GetLogger()
        {
            var logFactory = repo.LoggerFactory;
            if (logger is null && logFactory != null)
                Interlocked.CompareExchange(ref logger, logFactory.CreateLogger(GetType()), null);
            return logger;
        }

        internal protected Func<object?, Exception, string>? ExceptionFormatter
            => repo.ExceptionFormatter;

        /// <summary>
        /// Binds repository and file system first, then runs the subclass Init, which can rely on
        /// both.
        /// </summary>
        internal void Init(Repository repo, FileSystem fileSystem)
        {
            this.repo = repo;
            this.fileSystem = fileSystem;
            Init();
        }

        protected abstract void Init();

        public virtual void Checkpoint(string snapshotFolder)
        {
        }

        /// <summary>
        /// Double-checked initialization: InitDone is tested first without the lock and again under
        /// entry.Lock, so a thread that waited for the lock does not initialize the entry a second
        /// time.
        /// </summary>
        internal void InitNamedEntry(ItemEntry entry, ItemKey.Token key)
        {
            if (!entry.InitDone)
            {
                entry.Lock();
                try
                {
                    if (!entry.InitDone)
                        InitNamedEntry(key, entry);
                }
                finally
                {
                    entry.Unlock();
                }
            }
        }

        protected int GetNextVersion(ItemEntry entry) => entry.GetNextVersion();

        public readonly struct VersionInfo
        {
            public readonly UniqueId id;
            public readonly int version;
            public readonly DateTime lastWriteTime;
            public readonly ItemFlags flags;

            public VersionInfo(UniqueId id, int version, DateTime lastWriteTime, ItemFlags flags)
            {
                this.id = id;
                this.version = version;
                this.lastWriteTime = lastWriteTime;
                this.flags = flags;
            }
        }

        public readonly struct ItemInfo
        {
            public readonly string name;
            public readonly string storeKey;
            public readonly VersionInfo versionInfo;

            public ItemInfo(string name, string storeKey, in VersionInfo versionInfo)
            {
                this.name = name;
                this.storeKey = storeKey;
                this.versionInfo = versionInfo;
            }
        }

        /// <summary>
        /// Virtual factories, so a subclass can override how each kind of ItemVersion is created.
        /// </summary>
        protected internal virtual ItemVersion CreateItemVersion(VersionInfo itemInfo, ItemEntry itemEntry)
            => new(itemInfo, itemEntry);

        protected internal virtual ItemVersion CreateItemVersion(Task<IRepositoryItem> task, int version,
            DateTime lastWriteTime, ItemEntry itemEntry)
            => new(task, version, lastWriteTime, itemEntry);

        protected internal virtual ItemVersion CreateItemVersion(DateTime lastWriteTime)
            => new(lastWriteTime);

        protected internal abstract void StoreItems(ItemVersion container, IEnumerable<ItemVersion> parts,
            ExceptionHandler exceptionHandler, CancellationToken cancellationToken);

        protected internal abstract Task StoreItemsAsync(ItemVersion container, IEnumerable<ItemVersion> parts,
            ExceptionHandler exceptionHandler, CancellationToken cancellationToken);

        /// <summary>
        /// For an incomplete IAsyncItem this returns before anything is written, leaving completion
        /// and the async store to a task tracked by the repository. If cancellation is requested
        /// after completion the store is skipped, and a token already cancelled keeps Task.Run from
        /// starting the task.
        /// </summary>
        internal void Store(ItemVersion version, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            var item = version.GetCachedItemOrThrow<IRepositoryItem>();
            if (item is IAsyncItem { IsComplete: false } asyncItem)
            {
                var task = Task.Run(async () =>
                {
                    await asyncItem.CompleteAsync(exceptionHandler, cancellationToken).ConfigureAwait(false);
                    if (!cancellationToken.IsCancellationRequested)
                        await StoreItemAsync(version, item, exceptionHandler, cancellationToken).ConfigureAwait(false);
                }, cancellationToken);
                repo.SavePendingTask(task);
            }
            else
            {
                StoreItem(version, item, exceptionHandler, cancellationToken);
            }
        }

        protected abstract void StoreItem(ItemVersion itemVersion, IRepositoryItem item,
            ExceptionHandler exceptionHandler, CancellationToken cancellationToken);

        /// <summary>
        /// Same split as Store, but a complete item is stored by awaiting StoreItemAsync; the
        /// incomplete case still returns once the background task is registered, without awaiting
        /// it.
        /// </summary>
        internal async Task StoreAsync(ItemVersion version, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            var item = version.GetCachedItemOrThrow<IRepositoryItem>();
            if (item is IAsyncItem { IsComplete: false } asyncItem)
            {
                var task = Task.Run(async () =>
                {
                    await asyncItem.CompleteAsync(exceptionHandler, cancellationToken).ConfigureAwait(false);
                    if (!cancellationToken.IsCancellationRequested)
                        await StoreItemAsync(version, item, exceptionHandler, cancellationToken).ConfigureAwait(false);
                }, cancellationToken);
                repo.SavePendingTask(task);
            }
            else
            {
                await StoreItemAsync(version, item, exceptionHandler, cancellationToken).ConfigureAwait(false);
            }
        }

        protected abstract Task StoreItemAsync(ItemVersion version, IRepositoryItem item, ExceptionHandler exceptionHandler, CancellationToken cancellationToken);

        protected internal abstract object? Retrieve(ItemVersion itemVersion, ExceptionHandler exceptionHandler, CancellationToken cancellationToken);

        protected internal abstract Task<object?> RetrieveAsync(ItemVersion itemVersion, ExceptionHandler exceptionHandler, CancellationToken cancellationToken);

        protected internal abstract bool Exists(UniqueId itemId);

        protected internal abstract bool GetItemInfo(UniqueId itemId, out ItemInfo itemInfo);

        protected internal abstract bool GetItemInfo(string name, bool loaded, out ItemInfo itemInfo);

        protected internal abstract ItemEntry GetUnnamedEntry();

        protected internal abstract ItemEntry CreateItemEntry();

        protected abstract void InitNamedEntry(ItemKey.Token key, ItemEntry entry);

        public abstract void Discard(UniqueId id);

        /// <summary>
        /// The finalizer passes false, which does nothing; DisposeImpl only runs through an
        /// explicit Dispose.
        /// </summary>
        ~Storage()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Parses a semicolon-separated key=value string. Keys and values are trimmed; a first
        /// entry with no '=' is stored untrimmed under defaultKey, and other entries without '=',
        /// or starting with it, are dropped. Null input, or one with no non-empty parts, gives
        /// null, and a repeated key makes Dictionary.Add throw. Example: "data;RestoreRun=3" with
        /// defaultKey "Folder" yields Folder=data and RestoreRun=3.
        /// </summary>
        internal static Dictionary<string, string>? GetArgs(string args, string defaultKey)
        {
            if (args is null) return null;
            var parms = args.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            int count = parms.Length;
            if (count == 0) return null;
            var dict = new Dictionary<string, string>(count);
            for (int i = 0; i < count; ++i)
            {
                string kv = parms[i];
                int p = kv.IndexOf('=');
                if (p > 0)
                {
                    dict.Add(kv.Substring(0, p).Trim(), kv.Substring(p + 1).Trim());
                }
                else if (i == 0 && defaultKey != null)
                {
                    dict.Add(defaultKey, kv);
                }
            }
            return dict;
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeImpl();
            }
        }

        protected abstract void DisposeImpl();

        /// <summary>
        /// Assembly-level attribute holding a Type in implementingType; at most one per assembly.
        /// </summary>
        [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
        public class ImplementationAttribute : Attribute
        {
            internal readonly Type implementingType;
            public ImplementationAttribute(Type implementingType) => this.implementingType = implementingType;
        }

        /// <summary>
        /// One cached completed task with a null result for each reference type T.
        /// </summary>
        protected internal static class Tasks<T> where T : class
        {
            public static readonly Task<T> CompletedTask = Task.FromResult<T>(null);
        }
    }
}
