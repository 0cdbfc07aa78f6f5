/*
 * Keeps repository items indexed by unique version id and by name key. It stores new items, and
 * the parts nested inside them, through a pluggable Storage backend. It retrieves items either
 * from that storage or by loading source files through LoaderProvider instances exported from a
 * MEF CompositionContainer. Store paths work out flags and the source store from a previous
 * version, find or create the named ItemEntry, initialize an ItemVersion in the id index and pass
 * it, with its parts flattened, to storage. Retrieval paths build a RetrieveContext and ask the
 * ItemEntry for its latest suitable version. Concurrent loads are limited by a semaphore whose
 * nesting is tracked per async flow, and Dispose waits for tracked write tasks before it disposes
 * storage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Miberia.Common.Collections;
using Miberia.Common.IO;
using Zenletia.Common.Serialization;
using Zenletia.Common.Text;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store;

/// <summary>
/// Two indexes must stay consistent: byIdIndex maps each version id to its ItemVersion, and
/// byNameIndex maps a name key to the ItemEntry that holds that name's versions. Unnamed items
/// bypass byNameIndex and share the entry returned by storage.GetUnnamedEntry.
/// </summary>
public class Repository : IDisposable
{
    /// <summary>
    /// Used when the environment setting is absent, not an integer, or not positive.
    /// </summary>
    private const int DefaultMaxConcurrentItemLoads = 4;

    /// <summary>
    /// Upper clamp for a configured value; for example a setting of 200 yields 64.
    /// </summary>
    private const int MaxConfiguredConcurrentItemLoads = 64;

    /// <summary>
    /// Ticks corresponding to (1/1/1601 0:0:0Z), that is DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks
    /// </summary>
    public const long ItemNotFoundUtcTicks = 504911232000000000L;
    /// <summary>
    /// Sentinel meaning the caller supplied no last-write time. IsModified then compares against
    /// the source store's current time, or treats a key-less item as modified.
    /// </summary>
    public const long NoTimeProvidedUtcTicks = 0L;

    /// <summary>
    /// Shared, already-created tasks returned instead of allocating new ones. The internal
    /// StoreAsync also returns NullResultTask as a plain Task when nothing is written or when an
    /// error was swallowed.
    /// </summary>
    public static readonly Task<IRepositoryItem> NullResultTask = Storage.Tasks<IRepositoryItem>.CompletedTask;
    public static readonly Task<bool> TrueResultTask = Task.FromResult(true);
    public static readonly Task<bool> FalseResultTask = Task.FromResult(false);

    /// <summary>
    /// Candidates that CreateStorage tries in array order when no storage assembly is named. The
    /// first one that loads and declares an implementation wins.
    /// </summary>
    private static readonly string[] storageAssemblies = new string[]
    {
        "Miberia.Common.Store.SqliteStorage",
        "Miberia.Common.Store.FileSystemStorage",
    };

    /// <summary>
    /// Filled lazily by the store paths, CreateItemEntry, both id-based GetItemVersion overloads
    /// and UpdateIdIndex. GetOrAdd with itemVersionFactory means an id seen first through a weak
    /// reference and later stored reuses the same ItemVersion object.
    /// </summary>
    private readonly ConcurrentDictionary<UniqueId, ItemVersion> byIdIndex;
    /// <summary>
    /// Used as a set, and the byte value is ignored. Any id present here is skipped by
    /// DiscardSuperseded.
    /// </summary>
    private readonly ConcurrentDictionary<UniqueId, byte> pinnedVersions = new(UniqueId.Comparer.Instance);
    private readonly ConcurrentDictionary<ItemKey.Token, ItemEntry> byNameIndex;
    private volatile bool disposed;
    /// <summary>
    /// A provider with a flavor is registered twice, under (flavor, extension) and under (null,
    /// extension), so that lookups without a flavor still find it.
    /// </summary>
    private readonly MultiMap<LoaderKey, LoaderProvider> loaders;
    /// <summary>
    /// Stays null unless at least one tool is exported, which is why GetTool checks for null first.
    /// </summary>
    private Dictionary<ulong, IRepositoryTool> tools;

    public readonly Storage storage;
    private readonly FileSystem fileSystem;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger logger;

    /// <summary>
    /// Null when no formatter was passed. The ExceptionFormatter property substitutes the default
    /// formatter in that case.
    /// </summary>
    private readonly Func<object, Exception, string> exceptionFormatter;
    /// <summary>
    /// Both factories are built once so that each GetOrAdd call reuses one delegate. They read
    /// this.storage when invoked, so they only work after the constructor has assigned storage.
    /// </summary>
    private readonly Func<ItemKey.Token, ItemEntry> byNameEntryFactory;
    private readonly Func<UniqueId, ItemVersion> itemVersionFactory;
    /// <summary>
    /// Its initial count is the constructor's maxConcurrentItemLoads. WaitForItemLoadAsync acquires
    /// it, and EndItemLoad releases it only for scopes that own a slot.
    /// </summary>
    private readonly SemaphoreSlim itemLoadGate;

    /// <summary>
    /// Storage argument key read by the string-argument constructor. PreferStored becomes true only
    /// when its value is exactly "1".
    /// </summary>
    public const string PreferStoredKey = "PreferStored";

    /// <summary>
    /// unchecked is needed because 0x80000000 exceeds int.MaxValue; the constant becomes
    /// int.MinValue, which is the sign bit.
    /// </summary>
    private const int OptionFlag = unchecked((int)0x80000000);
    /// <summary>
    /// LatestFlag and LastFlag are both 1. LatestFlag is used shifted left by Shift, while LastFlag
    /// occupies bit 0.
    /// </summary>
    private const int LatestFlag = 1;
    private const int LastFlag = 1;
    /// <summary>
    /// Options start here.
    /// </summary>
    private const int Shift = 2;

    public const int ImageFlag = 32;
    public const int LoadIfMissingFlag = 8;
    public const int CheckSuitabilityFlag = 4;

    /// <summary>
    /// Evaluates to 0x80000000 | (1 &lt;&lt; 2) | 1 = 0x80000005, which is -2147483643 as an int.
    /// </summary>
    public const int Latest = OptionFlag | (LatestFlag << Shift) | LastFlag;
    /// <summary>
    /// Adds LoadIfMissingFlag (8) to Latest, giving 0x8000000D.
    /// </summary>
    public const int LatestSuitable = Latest | LoadIfMissingFlag;

    /// <summary>
    /// Write tasks still in flight, added by SavePendingTask, removed by their own continuation and
    /// drained by WaitPendingWriteTasks. Every access locks the set itself.
    /// </summary>
    private readonly HashSet<Task> tasks = new();
    /// <summary>
    /// Set to false only by WaitPendingWriteTasks once it sees the set empty under the lock. After
    /// that, SavePendingTask throws ObjectDisposedException.
    /// </summary>
    private bool acceptingPendingTasks = true;

    /// <summary>
    /// Only the storage-argument constructor can set this.
    /// </summary>
    public bool PreferStored { get; private set; }

    /// <summary>
    /// The default handler returns false, so the exception filters in this class do not match and
    /// errors propagate to the caller with their data attached.
    /// </summary>
    private ExceptionHandler defaultExceptionHandler = new((_, _) => false);

    /// <summary>
    /// A single counter shared by successful and failed loads. It only advances while Information
    /// logging is enabled.
    /// </summary>
    private int completedItemLoadCount;

    /// <summary>
    /// Holds the load nesting depth for the current async flow. A load started inside another load
    /// skips the gate, so it never waits for a slot that its outer load may be holding.
    /// </summary>
    private readonly AsyncLocal<int> itemLoadDepth = new();

    /// <summary>
    /// Builds storage from storageAssembly, or from the first candidate that works, before running
    /// the main constructor. It then reads the PreferStored option.
    /// </summary>
    public Repository(CompositionContainer container, ILoggerFactory loggerFactory, string storageArgs, string storageAssembly = null, FileSystem fileSystem = null) :
        this(container, loggerFactory, null, CreateStorage(storageAssembly, storageArgs, container), fileSystem)
    {
        // Parses storageArgs a second time with the same default key, "Folder", that
        // TryCreateStorage passes to the storage constructor.
        var args = Storage.GetArgs(storageArgs, "Folder");
        if (args != null && args.TryGetValue(PreferStoredKey, out string value) && value == "1")
        {
            PreferStored = true;
        }
    }

    /// <summary>
    /// Takes an already-built storage, uses no exception formatter and leaves PreferStored false.
    /// </summary>
    public Repository(CompositionContainer container, ILoggerFactory loggerFactory, Storage storage, FileSystem fileSystem = null) :
        this(container, loggerFactory, null, storage, fileSystem)
    {
    }

    /// <summary>
    /// The setter rejects null so that exceptionHandler ??= DefaultExceptionHandler never leaves a
    /// null handler.
    /// </summary>
    public ExceptionHandler DefaultExceptionHandler
    {
        get => defaultExceptionHandler;
        set => defaultExceptionHandler = value ?? throw new ArgumentNullException(nameof(value));
    }

    public FileSystem FileSystem => fileSystem;

    public ILoggerFactory LoggerFactory => loggerFactory;

    internal Func<object, Exception, string> ExceptionFormatter => exceptionFormatter ?? Zenletia.Common.Text.ExceptionFormatter.Default.Formatter;

    /// <summary>
    /// Reads the concurrency limit from the environment through GetMaxConcurrentItemLoads.
    /// </summary>
    public Repository(CompositionContainer container, ILoggerFactory loggerFactory, ExceptionFormatter exceptionFormatter, Storage storage, FileSystem fileSystem)
        : this(
            container,
            loggerFactory,
            exceptionFormatter,
            storage,
            fileSystem,
            GetMaxConcurrentItemLoads())
    {
    }

    /// <summary>
    /// Order matters here. LoadParts runs tool Init callbacks before this.storage, logger and the
    /// factories are assigned, so a tool's Init sees those fields as null. The InitContext handler
    /// is subscribed before storage.Init, so any InitContext raised during Init already receives
    /// this repository.
    /// </summary>
    internal Repository(
        CompositionContainer container,
        ILoggerFactory loggerFactory,
        ExceptionFormatter exceptionFormatter,
        Storage storage,
        FileSystem fileSystem,
        int maxConcurrentItemLoads)
    {
        // Throws for 0 or a negative value, which is why GetMaxConcurrentItemLoads always returns
        // at least 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            maxConcurrentItemLoads);

        this.loggerFactory = loggerFactory;
        // Falls back to the shared FileSystem instance, so the FileSystem property is never null
        // after construction.
        fileSystem ??= FileSystem.GetInstance();
        this.fileSystem = fileSystem;
        itemLoadGate = new(maxConcurrentItemLoads);

        loaders = new MultiMap<LoaderKey, LoaderProvider>(capacity: 4, LoaderKeyComparer.Instance);
        byIdIndex = new(UniqueId.Comparer.Instance);
        byNameIndex = new(ItemKey.Token.Comparer.Instance);
        LoadParts(container);
        storage.InitContext += ctx => ctx.SetValue(this);
        this.storage = storage;
        storage.Init(this, fileSystem);

        // Stays null when no logger factory is supplied. Every logging call in this class checks
        // for that first.
        logger = loggerFactory?.CreateLogger(GetType());
        this.exceptionFormatter = exceptionFormatter?.Formatter;

        // Every new named entry and every new version comes from storage. A new version is stamped
        // with the UTC time at which it was first indexed.
        byNameEntryFactory = _ => this.storage.CreateItemEntry();
        itemVersionFactory = _ => this.storage.CreateItemVersion(DateTime.UtcNow);
    }

    /// <summary>
    /// An explicitly named assembly must yield a Storage, otherwise ArgumentException is thrown.
    /// With no name, the candidates are tried in order and InvalidOperationException is thrown if
    /// none works.
    /// </summary>
    private static Storage CreateStorage(string storageAssembly, string arguments, CompositionContainer container)
    {
        if (storageAssembly != null)
        {
            if (!TryCreateStorage(storageAssembly, arguments, container, out var result))
            {
                throw new ArgumentException("Cannot create Storage implementation from " + storageAssembly + ".", nameof(storageAssembly));
            }
            return result;
        }
        else
        {
            foreach (var candidate in storageAssemblies)
            {
                if (TryCreateStorage(candidate, arguments, container, out var result))
                {
                    return result;
                }
            }
            throw new InvalidOperationException("Failed to create Storage implementation.");
        }
    }

    /// <summary>
    /// Loads the assembly by name, reads its Storage.ImplementationAttribute and instantiates
    /// implementingType with the container and the parsed arguments. A missing assembly
    /// (FileNotFoundException) or a missing attribute returns false. Any other failure propagates,
    /// including constructor errors that Activator wraps in TargetInvocationException.
    /// </summary>
    internal static bool TryCreateStorage(string assemblyName, string arguments, CompositionContainer container, out Storage result)
    {
        try
        {
            var assembly = Assembly.Load(assemblyName);
            var type = (assembly.GetCustomAttribute(typeof(Storage.ImplementationAttribute)) as Storage.ImplementationAttribute)?.implementingType;
            if (type != null)
            {
                result = (Storage)Activator.CreateInstance(type, container, Storage.GetArgs(arguments, "Folder"));
                return true;
            }
        }
        catch (FileNotFoundException)
        {
        }

        result = null;
        return false;
    }

    /// <summary>
    /// Adds the part's version to its entry only when itemVersion.Init succeeds, passing Init's
    /// completeInit through. The version is added with ItemFlags.None whatever flags were used to
    /// locate the entry.
    /// </summary>
    internal static unsafe bool InitNewPart(ItemVersion itemVersion, ItemEntry itemEntry, IRepositoryItem part)
    {
        if (itemVersion.Init(part, out var completeInit))
        {
            itemEntry.AddNewItem(itemVersion, ItemFlags.None, completeInit);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reuses one mutable LoaderKey struct for every registration. Distinct with ExtensionComparer
    /// makes a provider that lists equivalent extensions register once per extension. A provider
    /// with a null flavor is registered only once per extension.
    /// </summary>
    private void LoadParts(CompositionContainer cc)
    {
        LoaderKey key = default;

        foreach (var l in cc.GetExportedValues<LoaderProvider>())
        {
            var flavor = l.Flavor;
            foreach (string ext in l.SupportedExtensions.Distinct(ExtensionComparer.Instance))
            {
                key.flavor = flavor;
                key.extension = ext;
                loaders.Add(key, l);
                if (key.flavor != null)
                {
                    key.flavor = null;
                    loaders.Add(key, l);
                }
            }
        }
        // Dictionary.Add throws if two exported tools share a Uid.
        foreach (var t in cc.GetExportedValues<IRepositoryTool>())
        {
            (tools ??= new())
                .Add(t.Uid, t);
        }

        // Tools are initialized only after all of them are collected, so a tool's Init can call
        // GetTool for any other tool.
        if (tools != null)
        {
            foreach (var t in tools)
            {
                t.Value.Init(this);
            }
        }
    }

    public IRepositoryTool GetTool(ulong key)
    {
        return tools != null && tools.TryGetValue(key, out var t) ? t : null;
    }

    /// <summary>
    /// Returns true and attaches this repository only for items implementing
    /// IRepositoryAwareObject.
    /// </summary>
    public bool Connect(IRepositoryItem item)
    {
        if (item is IRepositoryAwareObject rao)
        {
            rao.SetRepository(this);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Finalization passes false, so Dispose(bool) leaves storage, pending tasks and the gate
    /// untouched and only sets disposed.
    /// </summary>
    ~Repository()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        // Pending writes are awaited before storage is disposed, because those tasks may still be
        // writing through it. The gate is disposed last.
        if (disposing)
        {
            WaitPendingWriteTasks();
            storage.Dispose();
            itemLoadGate.Dispose();
        }

        disposed = true;
    }

    /// <summary>
    /// Loops because waiting on one batch can let more writes register. Each batch is copied and
    /// cleared under the lock, then waited on outside it, so the tasks' continuations can take the
    /// lock to remove themselves. Failures inside the written tasks are swallowed here.
    /// </summary>
    private void WaitPendingWriteTasks()
    {
        while (true)
        {
            Task[] pending;
            lock (tasks)
            {
                if (tasks.Count == 0)
                {
                    // Closing intake while still holding the lock, and only when the set is empty,
                    // means no task can be added between the last check and shutdown.
                    acceptingPendingTasks = false;
                    return;
                }

                pending = tasks.ToArray();
                tasks.Clear();
            }

            try
            {
                Task.WaitAll(pending);
            }
            catch (AggregateException)
            {
            }
        }
    }

    /// <summary>
    /// Wraps data in a new RepositoryItem&lt;T&gt; with no previous version, flags 0 and no source
    /// store. The wrapper is returned even when storing was skipped or an error was swallowed.
    /// </summary>
    public RepositoryItem<T> Store<T>(string name, T data, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        var item = new RepositoryItem<T>(name, data);
        Store(default, item, 0, null, exceptionHandler, cancellationToken);
        return item;
    }

    public async Task<RepositoryItem<T>> StoreAsync<T>(string name, T data, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        var item = new RepositoryItem<T>(name, data);
        // The out key is discarded; only the wrapper is returned once the write task completes.
        await StoreAsync(default, item, ItemFlags.None, null, out _, exceptionHandler, cancellationToken).ConfigureAwait(false);
        return item;
    }

    public void Store(IRepositoryItem item, UniqueId prevId, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default) =>
        Store(prevId, item, 0, null, exceptionHandler, cancellationToken);

    /// <summary>
    /// Returns the key of the entry the item was added to, or default when the id is already in
    /// storage or a swallowed error occurred. A composite item and all its nested parts are stored
    /// together through StoreItems.
    /// </summary>
    internal unsafe ItemKey.Token Store(UniqueId prevId, IRepositoryItem item, ItemFlags flags, IItemSourceStore itemStore, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            // An id already in storage is not written again, and the item is not connected to this
            // repository either.
            if (storage.Exists(item.Id))
            {
                return default;
            }
            if (item is IRepositoryAwareObject rao)
            {
                rao.SetRepository(this);
            }
            // May fill the key and source store from the previous version, so the new version
            // joins the same entry as the one it replaces.
            var itemKey = GetKeyFlagsAndStore(prevId, ref flags, ref itemStore);
            // A part named by its id is in no source store, so when loaded its entry is made as
            // for a stored item.
            var itemEntry = GetOrCreateItemEntry(item.GetItemName(), flags, itemStore, ref itemKey)
                ?? GetOrCreateItemEntry(ref itemKey, ItemFlags.None);
            // Reuses an ItemVersion already indexed under this id, for example one created from a
            // weak reference.
            var itemVersion = byIdIndex.GetOrAdd(item.Id, itemVersionFactory);
            // If Init fails, nothing is added or written, but the resolved key is still returned.
            if (itemVersion.Init(item, out var completeInit))
            {
                itemEntry.AddNewItem(itemVersion, flags, completeInit);
                // Parts are initialized and added to their entries only as storage enumerates
                // EnumerateItemVersions, so storage must consume the whole sequence for every part
                // to be indexed.
                if (item is ICompositeRepositoryItem composite)
                {
                    storage.StoreItems(
                        itemVersion,
                        EnumerateItemVersions(
                            flags | ItemFlags.Part,
                            itemStore,
                            composite.GetEnumerator()),
                        exceptionHandler,
                        cancellationToken);
                }
                else
                {
                    storage.Store(itemVersion, exceptionHandler, cancellationToken);
                }
            }
            return itemKey;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the filtered catch, so the exception handler never
            // sees it.
            throw;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(Store), item.GetItemName(), default, RepositoryOperation.Listing)))
        {
            return default;
        }
    }

    /// <summary>
    /// Flattens a tree of parts depth-first, using an explicit stack of enumerators instead of
    /// recursion. Each part's version is yielded before its own parts. For example, parts B (with
    /// parts C and D) and E yield B, C, D, E. The root enumerator passed in is disposed here.
    /// </summary>
    private IEnumerable<ItemVersion> EnumerateItemVersions(
        ItemFlags partFlags,
        IItemSourceStore store,
        IEnumerator<IRepositoryItem> partEnumerator)
    {
        var pendingEnumerators =
            new Miberia.Common.Collections.ArrayList<
                IEnumerator<IRepositoryItem>>(isStack: true);
        var enumerator = partEnumerator;

        try
        {
            while (true)
            {
                // When a nested enumerator runs out, it is disposed and the parent enumerator
                // resumes where it left off.
                if (!enumerator.MoveNext())
                {
                    if (pendingEnumerators.Count > 0)
                    {
                        enumerator.Dispose();
                        pendingEnumerators.Pop(out enumerator);
                        continue;
                    }
                    break;
                }

                var part = enumerator.Current;
                // A part already in storage is skipped together with everything nested in it,
                // because the loop continues before reaching the descent below.
                if (storage.Exists(part.Id))
                {
                    continue;
                }

                // Each part starts from a default key, so its entry is looked up by the part's own
                // name rather than by the parent's key.
                ItemKey.Token key = default;
                var itemEntry = GetOrCreateItemEntry(
                    part.GetItemName(),
                    partFlags,
                    store,
                    ref key);
                if (part is IRepositoryAwareObject repositoryAware)
                {
                    repositoryAware.SetRepository(this);
                }

                var itemVersion = byIdIndex.GetOrAdd(
                    part.Id,
                    itemVersionFactory);
                // A part whose Init fails is also skipped along with its nested parts.
                if (!InitNewPart(itemVersion, itemEntry, part))
                {
                    continue;
                }
                yield return itemVersion;

                // A composite whose GetEnumerator returns null is yielded but not descended into.
                if (part is ICompositeRepositoryItem nested &&
                    nested.GetEnumerator() is
                        IEnumerator<IRepositoryItem>
                            nestedEnumerator)
                {
                    pendingEnumerators.Push(enumerator);
                    enumerator = nestedEnumerator;
                }
            }
        }
        finally
        {
            // Runs also when the consumer stops enumerating early, disposing the current
            // enumerator and every parent still on the stack.
            enumerator.Dispose();
            while (pendingEnumerators.Count > 0)
            {
                pendingEnumerators.Pop(out enumerator);
                enumerator.Dispose();
            }
        }
    }

    /// <summary>
    /// The key is produced synchronously through the out parameter and returned after the write
    /// task completes.
    /// </summary>
    public async Task<ItemKey.Token> StoreAsync(IRepositoryItem item, UniqueId prevId = default, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        await StoreAsync(prevId, item, ItemFlags.None, null, out var key, exceptionHandler, cancellationToken).ConfigureAwait(false);
        return key;
    }

    /// <summary>
    /// Stores the new version with ImageFlag, then tries to discard prevId. The discard runs only
    /// after the write has finished, so storage.Exists(newId) can see the new version.
    /// </summary>
    public async Task<ItemKey.Token> SupersedeAsync(IRepositoryItem item, UniqueId prevId, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        await StoreAsync(prevId, item, (ItemFlags)ImageFlag, null, out var key, exceptionHandler, cancellationToken).ConfigureAwait(false);
        DiscardSuperseded(prevId, item.Id);
        return key;
    }

    /// <summary>
    /// Protects <paramref name="id"/> from
    /// <see cref="SupersedeAsync(IRepositoryItem,UniqueId,ExceptionHandler,CancellationToken)"/>
    /// garbage collection. Call for every version a caller retains
    /// outside the index.
    /// </summary>
    public void Pin(UniqueId id)
    {
        // The default id is ignored. Pinning the same id twice has no further effect.
        if (!UniqueId.IsDefault(id))
            pinnedVersions.TryAdd(id, 0);
    }

    /// <summary>
    /// Discards a superseded version from storage unless it is pinned.
    /// </summary>
    private void DiscardSuperseded(UniqueId prevId, UniqueId newId)
    {
        // The previous version is kept whenever any check fails. For the discard to happen, both
        // versions must be indexed in the same ItemEntry and the new Version must be higher. The
        // previous version's flags must include Transient but not Unnamed; for example,
        // Transient|Unnamed masks to itself, which is not equal to Transient, so it is kept.
        if (UniqueId.IsDefault(prevId) || prevId.Equals(newId) ||
            pinnedVersions.ContainsKey(prevId))
            return;
        if (!storage.Exists(newId))
            return;
        if (byIdIndex.TryGetValue(prevId, out var pred) &&
            (pred.Flags & (ItemFlags.Unnamed | ItemFlags.Transient)) ==
                ItemFlags.Transient &&
            byIdIndex.TryGetValue(newId, out var successor) &&
            ReferenceEquals(successor.ItemEntry, pred.ItemEntry) &&
            successor.Version > pred.Version)
            storage.Discard(prevId);
    }

    /// <summary>
    /// Cannot be async because async methods may not have out parameters. The key is therefore set
    /// synchronously and the storage task is returned without being awaited.
    /// </summary>
    internal unsafe Task StoreAsync(UniqueId prevId, IRepositoryItem item, ItemFlags flags, IItemSourceStore itemStore, out ItemKey.Token key, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        // Reset first so that the early return and the swallowing catch both leave a default key.
        key = default;
        try
        {
            if (storage.Exists(item.Id))
            {
                return Task.CompletedTask;
            }
            if (item is IRepositoryAwareObject rao)
            {
                rao.SetRepository(this);
            }
            key = GetKeyFlagsAndStore(prevId, ref flags, ref itemStore);
            // A part named by its id is in no source store, so when loaded its entry is made as
            // for a stored item.
            var itemEntry = GetOrCreateItemEntry(item.GetItemName(), flags, itemStore, ref key)
                ?? GetOrCreateItemEntry(ref key, ItemFlags.None);
            var itemVersion = byIdIndex.GetOrAdd(item.Id, itemVersionFactory);
            if (itemVersion.Init(item, out var completeInit))
            {
                itemEntry.AddNewItem(itemVersion, flags, completeInit);
                // Only exceptions raised before the task is returned reach the filtered catch
                // below. Failures inside the storage task surface to whoever awaits it.
                return item is ICompositeRepositoryItem composite
                    ? storage.StoreItemsAsync(
                        itemVersion,
                        EnumerateItemVersions(
                            flags | ItemFlags.Part,
                            itemStore,
                            composite.GetEnumerator()),
                        exceptionHandler,
                        cancellationToken)
                    : storage.StoreAsync(itemVersion, exceptionHandler, cancellationToken);
            }
            // Returned when Init fails; nothing is written in that case.
            return NullResultTask;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(StoreAsync), item.GetItemName(), default, RepositoryOperation.Listing)))
        {
            return NullResultTask;
        }
    }

    /// <summary>
    /// Merges flags from the previous version and picks a source store, filling the key only when
    /// the previous version is indexed and the caller gave no store. With no previous id, or an
    /// unknown one, the abstract store is used and the key stays default. Part is cleared only when
    /// a previous id is given, so a former part's successor is stored as a top-level item.
    /// </summary>
    private ItemKey.Token GetKeyFlagsAndStore(UniqueId prevId, ref ItemFlags flags, ref IItemSourceStore itemStore)
    {
        ItemKey.Token key = default;
        if (UniqueId.IsDefault(prevId))
        {
            // Even if new source code, is assumed existing.
            // It is a design decision (maybe poor) that allows
            // searching a local index before consulting storage.
            itemStore ??= AbstractItemStore.Instance;
        }
        else
        {
            if (byIdIndex.TryGetValue(prevId, out var prevVersion))
            {
                flags |= prevVersion.Flags;
                if (itemStore == null)
                {
                    key = prevVersion.ItemEntry.Key;
                    // The new version inherits the previous entry's key, so the later entry lookup
                    // lands on the same ItemEntry.
                    itemStore = key.Store;
                }
            }
            else if (this.storage.GetItemInfo(prevId, out var itemInfo))
            {
                flags |= itemInfo.versionInfo.flags;
                itemStore ??= ItemKey.GetItemStore(this, itemInfo.storeKey);
            }
            else
            {
                itemStore ??= AbstractItemStore.Instance;
            }
            flags &= ~ItemFlags.Part;
        }
        return key;
    }

    /// <summary>
    /// Checks the index first, then storage's stored store key, and throws
    /// InvalidOperationException for an id found in neither.
    /// </summary>
    public IItemSourceStore GetItemSourceStore(UniqueId id)
    {
        if (byIdIndex.TryGetValue(id, out var result))
        {
            return result.ItemEntry.Key.Store;
        }
        else if (storage.GetItemInfo(id, out var info))
        {
            return ItemKey.GetItemStore(this, info.storeKey);
        }
        else
        {
            throw new InvalidOperationException($"There is no stored item with id {id}.");
        }
    }

    /// <summary>
    /// Returns true only when GetItemVersion returns null, which happens when
    /// DefaultExceptionHandler swallows the lookup failure. With the default handler, an unknown id
    /// throws instead.
    /// </summary>
    public bool IsModified(UniqueId itemId, long lastWriteTimeUtc = NoTimeProvidedUtcTicks)
    {
        var itemVersion = GetItemVersion(itemId, null);
        if (itemVersion == null)
        {
            return true;
        }
        var key = itemVersion.ItemEntry.Key;
        // An unnamed item counts as modified when no time is given or the times differ. A named
        // item compares its version time with the given time, or with the source store's current
        // time. For example, a version at T, a caller passing 0 and a store reporting T give
        // false.
        return key.IsDefault ?
            (lastWriteTimeUtc == NoTimeProvidedUtcTicks || itemVersion.versionLastWriteTimeUtc.Ticks != lastWriteTimeUtc) :
            itemVersion.versionLastWriteTimeUtc.Ticks != (lastWriteTimeUtc == NoTimeProvidedUtcTicks ? key.Store.GetLastWriteTimeUtc(key.Name).Ticks : lastWriteTimeUtc);
    }

    /// <summary>
    /// Looks up the entry with Loaded, so the key checks that the source store has the item. A null
    /// entry means the item is neither stored nor in the source, which counts as modified. When the
    /// handler swallows an error, the method reports not modified.
    /// </summary>
    public bool IsModified(string itemName, long lastWriteTimeUtc = NoTimeProvidedUtcTicks, IItemSourceStore sourceStore = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            ItemKey.Token key = default;
            var entry = GetOrCreateItemEntry(itemName, ItemFlags.Loaded, sourceStore, ref key);
            if (entry == null)
            {
                return true;
            }
            RetrieveContext ctx = new RetrieveContext {
                store = sourceStore,
                exceptionHandler = exceptionHandler,
                cancellationToken = cancellationToken
            };
            // Unsafe.As performs no type check, so GetLatestItem must return an ItemVersion or
            // null here.
            var itemVersion = Unsafe.As<ItemVersion>(entry.GetLatestItem(itemName, RetrieveFlags.IfModified, NoTimeProvidedUtcTicks, in ctx));
            return itemVersion == null || itemVersion.versionLastWriteTimeUtc.Ticks != lastWriteTimeUtc;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(IsModified), itemName, default, RepositoryOperation.Listing)))
        {
            return false;
        }
    }

    /// <summary>
    /// Same decision as the synchronous IsModified, but awaits GetLatestItemAsync.
    /// </summary>
    public async Task<bool> IsModifiedAsync(string itemName, long lastWriteTimeUtc = NoTimeProvidedUtcTicks, IItemSourceStore sourceStore = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            ItemKey.Token key = default;
            var entry = GetOrCreateItemEntry(itemName, ItemFlags.Loaded, sourceStore, ref key);
            if (entry == null)
            {
                return true;
            }
            RetrieveContext ctx = new RetrieveContext {
                store = sourceStore,
                exceptionHandler = exceptionHandler,
                cancellationToken = cancellationToken
            };
            var itemVersion = Unsafe.As<ItemVersion>(await entry.GetLatestItemAsync(itemName, RetrieveFlags.IfModified, NoTimeProvidedUtcTicks, ctx).ConfigureAwait(false));
            return itemVersion == null || itemVersion.versionLastWriteTimeUtc.Ticks != lastWriteTimeUtc;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(IsModifiedAsync), itemName, default, RepositoryOperation.Listing)))
        {
            return false;
        }
    }

    /// <summary>
    /// Falls back to the current UTC time only when the lookup failure was swallowed by
    /// DefaultExceptionHandler.
    /// </summary>
    public DateTime GetLastWriteTimeUtc(UniqueId itemId)
    {
        var itemVersion = GetItemVersion(itemId, null);
        return itemVersion != null ? itemVersion.versionLastWriteTimeUtc : DateTime.UtcNow;
    }

    /// <summary>
    /// Refuses a name that exists as a file on disk, checked through File.Exists rather than the
    /// FileSystem field. Without an explicit loader, a missing provider throws. No exception
    /// handler wraps this call; the handler is only passed into the LoadContext.
    /// </summary>
    public LoaderResult CreateItem(string itemName, object content, IRepoLoader loader = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        if (File.Exists(itemName))
        {
            throw new ArgumentException("'" + itemName + "' already exists.", nameof(itemName));
        }
        var cr = new Loader(loader ?? GetProvider(itemName, host, true).GetLoader(itemName, this, host));
        return cr.Load(itemName, new LoadContext(content, this, host, exceptionHandler ?? DefaultExceptionHandler, cancellationToken));
    }

    public Task<LoaderResult> CreateItemAsync(string itemName, object content, IRepoLoader loader = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        if (File.Exists(itemName))
        {
            throw new ArgumentException("'" + itemName + "' already exists.", nameof(itemName));
        }
        var cr = new Loader(loader ?? GetProvider(itemName, host, true).GetLoader(itemName, this, host));
        return cr.LoadAsync(itemName, new LoadContext(content, this, host, exceptionHandler ?? DefaultExceptionHandler, cancellationToken));
    }

    /// <summary>
    /// Resolving the loader happens inside the try, so a missing provider goes through the
    /// exception handler. The Loaded and Image retrieve flags are translated to the matching
    /// ItemFlags for entry creation, and a null entry returns null.
    /// </summary>
    public IRepositoryItem Retrieve(string itemName, RetrieveFlags flags = RetrieveFlags.LatestSuitable, IRepoLoader loader = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            loader ??= GetProvider(itemName, host, true).GetLoader(itemName, this, host);
            ItemKey.Token key = default;
            var entry = GetOrCreateItemEntry(itemName,
                    ((flags & RetrieveFlags.Loaded) != 0 ? ItemFlags.Loaded : ItemFlags.None) |
                    ((flags & RetrieveFlags.Image) != 0 ? ItemFlags.Image : ItemFlags.None),
                loader.SourceStore, ref key);
            if (entry == null)
            {
                return null;
            }
            IRepositoryItem item;
            RetrieveContext ctx = new()
            {
                host = host,
                loader = loader,
                exceptionHandler = exceptionHandler,
                cancellationToken = cancellationToken
            };
            using (LoaderHost.Pin(host))
            {
                // IfModified is always stripped for plain retrieval. The host stays pinned for the
                // whole lookup, and Unsafe.As relies on GetLatestItem returning an IRepositoryItem
                // or null.
                item = Unsafe.As<IRepositoryItem>(entry.GetLatestItem(itemName, flags & ~RetrieveFlags.IfModified, NoTimeProvidedUtcTicks, in ctx));
            }
            (item as IRepositoryAwareObject)?.SetRepository(this);
            return item;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(Retrieve), itemName, default, RepositoryOperation.Listing)))
        {
            return null;
        }
    }

    /// <summary>
    /// Takes host before loader, the reverse of the synchronous overload, so callers passing these
    /// by position must follow this order.
    /// </summary>
    public async Task<IRepositoryItem> RetrieveAsync(string itemName, RetrieveFlags flags = RetrieveFlags.LatestSuitable, LoaderHost host = null, IRepoLoader loader = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            loader ??= GetProvider(itemName, host, true).GetLoader(itemName, this, host);
            ItemKey.Token key = default;
            var entry = GetOrCreateItemEntry(itemName,
                    ((flags & RetrieveFlags.Loaded) != 0 ? ItemFlags.Loaded : ItemFlags.None) |
                    ((flags & RetrieveFlags.Image) != 0 ? ItemFlags.Image : ItemFlags.None),
                loader.SourceStore, ref key);
            if (entry == null)
            {
                return null;
            }
            RetrieveContext ctx = new()
            {
                host = host,
                loader = loader,
                exceptionHandler = exceptionHandler,
                cancellationToken = cancellationToken
            };
            // The pin is held across the await, so the host stays pinned until the asynchronous
            // load completes.
            using (LoaderHost.Pin(host))
            {
                var item = Unsafe.As<IRepositoryItem>(await entry.GetLatestItemAsync(itemName, flags & ~RetrieveFlags.IfModified, NoTimeProvidedUtcTicks, ctx).ConfigureAwait(false));
                (item as IRepositoryAwareObject)?.SetRepository(this);
                return item;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(RetrieveAsync), itemName, default, RepositoryOperation.Listing)))
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the version's cached item when it has one, and loads through GetItem otherwise. There
    /// is no separate cancellation clause here, so an OperationCanceledException also goes through
    /// the exception handler.
    /// </summary>
    public IRepositoryItem Retrieve(UniqueId itemId, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            IRepositoryItem result = null;
            var itemVersion = GetItemVersion(itemId, null);
            if (itemVersion != null)
            {
                result = itemVersion.GetCachedItem<IRepositoryItem>() ?? itemVersion.GetItem<IRepositoryItem>(exceptionHandler, cancellationToken);
                (result as IRepositoryAwareObject)?.SetRepository(this);
            }
            return result;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(Retrieve), null, itemId, RepositoryOperation.Listing)))
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the entry through the given id, then returns the newest stored item of that entry,
    /// which is not necessarily the given version.
    /// </summary>
    public IRepositoryItem RetrieveLatest(UniqueId itemId, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            var itemEntry = GetItemVersion(itemId, exceptionHandler)?.ItemEntry;
            if (itemEntry == null)
            {
                return null;
            }
            RetrieveContext ctx = new()
            {
                exceptionHandler = exceptionHandler,
                cancellationToken = cancellationToken
            };
            var result = Unsafe.As<IRepositoryItem>(itemEntry.GetLatestStoredItem(in ctx));
            (result as IRepositoryAwareObject)?.SetRepository(this);
            return result;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(RetrieveLatest), null, itemId, RepositoryOperation.Listing)))
        {
            return null;
        }
    }

    /// <summary>
    /// The abstract store with no Loaded flag builds a stored-only key, so source files are never
    /// consulted.
    /// </summary>
    public IRepositoryItem RetrieveStored(string itemName, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            ItemKey.Token key = default;
            var entry = GetOrCreateItemEntry(itemName, ItemFlags.None, AbstractItemStore.Instance, ref key);
            if (entry == null)
            {
                return null;
            }
            RetrieveContext ctx = new()
            {
                exceptionHandler = exceptionHandler,
                cancellationToken = cancellationToken
            };
            var result = Unsafe.As<IRepositoryItem>(entry.GetLatestStoredItem(in ctx));
            if (result is IRepositoryAwareObject repositoryAware)
            {
                repositoryAware.SetRepository(this);
            }
            return result;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(RetrieveStored), itemName, default, RepositoryOperation.Listing)))
        {
            return null;
        }
    }

    public async Task<IRepositoryItem> RetrieveAsync(UniqueId itemId, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            IRepositoryItem result = null;
            var itemVersion = GetItemVersion(itemId, null);
            if (itemVersion != null)
            {
                result = itemVersion.GetCachedItem<IRepositoryItem>() ?? await itemVersion.GetItemAsync<IRepositoryItem>(exceptionHandler, cancellationToken).ConfigureAwait(false);
                (result as IRepositoryAwareObject)?.SetRepository(this);
            }
            return result;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(RetrieveAsync), null, itemId, RepositoryOperation.Listing)))
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the context from the key's store and creates a loader only when a host is given.
    /// Returns null when the handler swallows an error, including the InvalidOperationException the
    /// private overload throws for a missing entry or an unresolved version.
    /// </summary>
    internal ItemVersion GetItemVersion(ItemKey.Token key, long lastWriteTimeUtc, LoaderHost host, ExceptionHandler exceptionHandler)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            var entry = GetOrCreateItemEntry(ref key, ItemFlags.Loaded);
            string itemName = key.Name;
            using (LoaderHost.Pin(host))
            {
                RetrieveContext ctx = new() {
                    host = host,
                    store = key.Store
                };
                if (host != null)
                {
                    ctx.loader = GetProvider(itemName, host, true).GetLoader(itemName, this, host);
                }
                ctx.exceptionHandler = exceptionHandler;
                return GetItemVersion(itemName, lastWriteTimeUtc, entry, in ctx);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(GetItemVersion), key.Name, default, RepositoryOperation.Listing)))
        {
        }
        return null;
    }

    /// <summary>
    /// A null store returns null without trying anything.
    /// </summary>
    internal ItemVersion GetItemVersion(string itemName, long lastWriteTimeUtc, LoaderHost host, IItemSourceStore store, ExceptionHandler exceptionHandler)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        if (store != null)
        {
            try
            {
                RetrieveContext ctx = new() {
                    host = host,
                    store = store
                };
                using (LoaderHost.Pin(host))
                {
                    if (host != null)
                    {
                        ctx.loader = GetProvider(itemName, host, true).GetLoader(itemName, this, host);
                    }
                    ctx.exceptionHandler = exceptionHandler;
                    ItemKey.Token key = default;
                    var entry = GetOrCreateItemEntry(itemName, ItemFlags.Loaded, ctx.store, ref key);
                    return GetItemVersion(itemName, lastWriteTimeUtc, entry, in ctx);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            when (exceptionHandler.Invoke(this, ex.SetData(nameof(GetItemVersion), itemName, default, RepositoryOperation.Listing)))
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Asks for a loaded, suitable version that is checked for modification against
    /// lastWriteTimeUtc. A null result throws unless cancellation was requested on the context's
    /// token.
    /// </summary>
    private ItemVersion GetItemVersion(string itemName, long lastWriteTimeUtc, ItemEntry entry, in RetrieveContext ctx)
    {
        if (entry == null)
        {
            throw new InvalidOperationException("Item '" + itemName + "' does not exist.");
        }

        using (LoaderHost.Pin(ctx.host))
        {
            var itemVersion = Unsafe.As<ItemVersion>(entry.GetLatestItem(itemName, RetrieveFlags.Loaded | RetrieveFlags.IfModified | RetrieveFlags.Suitable, lastWriteTimeUtc, in ctx));
            if (itemVersion == null && !ctx.cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException("Failed to fix version for '" + itemName + "'.");
            }
            return itemVersion;
        }
    }

    /// <summary>
    /// Exceptions thrown before the task is created go through the handler. When the handler
    /// swallows one, this returns a null Task reference, not a task whose result is null, so
    /// callers must check before awaiting. Failures inside the returned task are not seen here.
    /// </summary>
    internal Task<ItemVersion> GetItemVersionAsync(ItemKey.Token key, long lastWriteTimeUtc, LoaderHost host, ExceptionHandler exceptionHandler)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        try
        {
            string itemName = key.Name;
            using (LoaderHost.Pin(host))
            {
                RetrieveContext ctx = new() {
                    host = host,
                    store = key.Store
                };
                if (host != null)
                {
                    ctx.loader = GetProvider(itemName, host, true).GetLoader(itemName, this, host);
                }
                ctx.exceptionHandler = exceptionHandler;

                var entry = GetOrCreateItemEntry(ref key, ItemFlags.Loaded);
                return GetItemVersionAsync(itemName, lastWriteTimeUtc, entry, in ctx);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        when (exceptionHandler.Invoke(this, ex.SetData(nameof(GetItemVersionAsync), key.Name, default, RepositoryOperation.Listing)))
        {
        }
        return null;
    }

    /// <summary>
    /// A null store also yields a null Task reference.
    /// </summary>
    internal Task<ItemVersion> GetItemVersionAsync(string itemName, long lastWriteTimeUtc, LoaderHost host, IItemSourceStore store, ExceptionHandler exceptionHandler)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        if (store != null)
        {
            try
            {
                RetrieveContext ctx = new() {
                    host = host,
                    store = store
                };
                using (LoaderHost.Pin(host))
                {
                    if (host != null)
                    {
                        ctx.loader = GetProvider(itemName, host, true).GetLoader(itemName, this, host);
                    }
                    ctx.exceptionHandler = exceptionHandler;
                    ItemKey.Token key = default;
                    var entry = GetOrCreateItemEntry(itemName, ItemFlags.Loaded, ctx.store, ref key);
                    return GetItemVersionAsync(itemName, lastWriteTimeUtc, entry, in ctx);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            when (exceptionHandler.Invoke(this, ex.SetData(nameof(GetItemVersionAsync), itemName, default, RepositoryOperation.Listing)))
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Split from the async worker because async methods cannot take in parameters. The context is
    /// therefore copied by value into GetLatestItemVersionAsync.
    /// </summary>
    private Task<ItemVersion> GetItemVersionAsync(string itemName, long lastWriteTimeUtc, ItemEntry entry, in RetrieveContext ctx)
    {
        if (entry == null)
        {
            throw new InvalidOperationException("Item '" + itemName + "' does not exist.");
        }

        return GetLatestItemVersionAsync(itemName, lastWriteTimeUtc, entry, ctx);
    }

    /// <summary>
    /// Static, and uses only its arguments. The host stays pinned across the await until the
    /// version is resolved.
    /// </summary>
    private static async Task<ItemVersion> GetLatestItemVersionAsync(string itemName, long lastWriteTimeUtc, ItemEntry entry, RetrieveContext ctx)
    {
        using (LoaderHost.Pin(ctx.host))
        {
            var itemVersion = Unsafe.As<ItemVersion>(await entry.GetLatestItemAsync(itemName, RetrieveFlags.Loaded | RetrieveFlags.IfModified | RetrieveFlags.Suitable, lastWriteTimeUtc, ctx).ConfigureAwait(false));
            if (itemVersion == null && !ctx.cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException("Failed to fix version for '" + itemName + "'.");
            }
            return itemVersion;
        }
    }

    /// <summary>
    /// Returns a default ItemRef when the lookup fails and the handler swallows the error.
    /// </summary>
    public ItemRef GetItemRef(UniqueId id, ExceptionHandler exceptionHandler) =>
        GetItemVersion(id, exceptionHandler) is { } itemVersion ?
            new ItemRef(itemVersion) :
            default;

    /// <summary>
    /// Checks the index first. Otherwise it rebuilds the version from storage's info: an unnamed
    /// item goes to the shared unnamed entry, and a named one to the byNameIndex entry under
    /// storage's name and store key. An id unknown to storage throws, and the exception is then
    /// filtered through the handler.
    /// </summary>
    internal ItemVersion GetItemVersion(UniqueId itemId, ExceptionHandler exceptionHandler)
    {
        try
        {
            if (byIdIndex.TryGetValue(itemId, out var result))
            {
                return result;
            }

            if (!storage.GetItemInfo(itemId, out var itemInfo))
            {
                throw new InvalidOperationException($"Item with id {itemId} has not been stored.");
            }

            ItemEntry entry;
            if (itemInfo.name == null)
            {
                entry = storage.GetUnnamedEntry();
            }
            else
            {
                var key = new ItemKey.Token(itemInfo.name, itemInfo.storeKey, this);
                entry = byNameIndex.GetOrAdd(key, byNameEntryFactory);
                storage.InitNamedEntry(entry, key);
            }
            // The entry builds the ItemVersion from the stored version info and returns it.
            return entry.AddStoredItem(in itemInfo.versionInfo);
        }
        catch (Exception ex)
        when ((exceptionHandler ?? DefaultExceptionHandler).Invoke(this, ex.SetData(nameof(GetItemVersion), null, itemId, RepositoryOperation.Listing)))
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the indexed version if needed and initializes it from the weak reference, so later
    /// id lookups find it without asking storage.
    /// </summary>
    internal ItemVersion GetItemVersion(WeakAccessor itemRef, ExceptionHandler exceptionHandler)
    {
        var itemId = itemRef.Id;
        try
        {
            var itemVersion = byIdIndex.GetOrAdd(itemId, itemVersionFactory);
            itemVersion.Init(itemRef);
            return itemVersion;
        }
        catch (Exception ex)
        when ((exceptionHandler ?? DefaultExceptionHandler).Invoke(this, ex.SetData(nameof(GetItemVersion), null, itemId, RepositoryOperation.Listing)))
        {
            return null;
        }
    }

    /// <summary>
    /// Splits the names into one partition per processor and retrieves each partition sequentially
    /// on its own Task.Run. Calls to action are serialized by a lock, so action runs on one thread
    /// at a time, but the order of items is not deterministic. An item whose retrieval failed and
    /// was swallowed reaches action as null.
    /// </summary>
    public async Task ForEachAsync(Action<IRepositoryItem> action, IEnumerable<string> externalItems, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        var actionGate = new object();
        await Task.WhenAll(Partitioner.Create(externalItems).GetPartitions(Environment.ProcessorCount).Select(partition => Task.Run(async () =>
        {
            // Each partition enumerator is disposed when its worker finishes, including on
            // failure.
            using var _ = partition;
            while (partition.MoveNext())
            {
                var item = await RetrieveAsync(partition.Current, RetrieveFlags.LatestSuitable, host, null, exceptionHandler, cancellationToken).ConfigureAwait(false);
                lock (actionGate)
                {
                    action(item);
                }
            }
        }, cancellationToken))).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the matching files under directory as full paths joined from folder and file name,
    /// then processes them like external items.
    /// </summary>
    public Task ForEachAsync(Action<IRepositoryItem> action, string directory, string[] filePatterns, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        var files = fileSystem.ListFiles(directory, filePatterns, true, (in ReadOnlySpan<char> folder, in ReadOnlySpan<char> filename, FileAttributes fileAttributes, DateTime lastWriteTime) => SpanExt.PathCombine(folder, filename));
        return ForEachAsync(action, files, host, exceptionHandler, cancellationToken);
    }

    /// <summary>
    /// As an iterator, this does nothing until enumeration starts, including resolving the handler
    /// and creating the host. The host is disposed when enumeration ends, so the yielded tasks
    /// should be awaited before the enumeration finishes.
    /// </summary>
    public IEnumerable<Task<IRepositoryItem>> ListSources(string directory, string[] filePatterns, ItemMetadata metadata = default, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        exceptionHandler ??= DefaultExceptionHandler;
        var files = fileSystem.ListFiles(directory, filePatterns, true, (in ReadOnlySpan<char> folder, in ReadOnlySpan<char> filename, FileAttributes fileAttributes, DateTime lastWriteTime) => SpanExt.PathCombine(folder, filename));
        using LoaderHost host = new LoaderHost(metadata, null);
        InitializeHost(host, filePatterns);
        foreach (var file in files)
        {
            yield return RetrieveAsync(file, RetrieveFlags.LatestSuitable, host, null, exceptionHandler, cancellationToken);
        }
    }

    /// <summary>
    /// Looks up the provider by each pattern's extension; for example "*.cs" gives ".cs". Patterns
    /// without a provider are skipped instead of throwing.
    /// </summary>
    public void InitializeHost(LoaderHost host, params string[] filePatterns)
    {
        foreach (var pattern in filePatterns)
        {
            GetProvider(pattern, host, false)?.InitializeHost(host);
        }
    }

    /// <summary>
    /// A null or empty name resets the key and returns the shared unnamed entry. A default key is
    /// built from the name: a Loaded request with a store checks that the store has the item, while
    /// anything else looks in storage only. An indexed entry is initialized again on every hit.
    /// </summary>
    private ItemEntry GetOrCreateItemEntry(string itemName, ItemFlags flags, IItemSourceStore store, ref ItemKey.Token key)
    {
        if (string.IsNullOrEmpty(itemName))
        {
            key = default;
            return storage.GetUnnamedEntry();
        }

        bool loaded = (flags & ItemFlags.Loaded) != 0;
        if (key.IsDefault)
        {
            key = new ItemKey.Token(itemName, store, loaded && (store != null) ? ItemKeyFlags.CheckStoreExistence : ItemKeyFlags.StoredOnly);
            // A key that is still default after construction means the name could not be keyed,
            // which is an error.
            if (key.IsDefault)
            {
                throw new InvalidOperationException("Failed to create key for '" + itemName + "'.");
            }
        }

        if (byNameIndex.TryGetValue(key, out var entry))
        {
            storage.InitNamedEntry(entry, key);
            return entry;
        }
        return CreateItemEntry(itemName, store, loaded, ref key);
    }

    /// <summary>
    /// Creates an entry when storage has the item, when the request is not a load, or when the
    /// source store has the file. Otherwise it returns null. For example, a Loaded request for
    /// "a.cs" that is missing from both storage and the source store yields null.
    /// </summary>
    private ItemEntry CreateItemEntry(string itemName, IItemSourceStore sourceStore, bool loaded, ref ItemKey.Token key)
    {
        bool found = storage.GetItemInfo(itemName, loaded, out var itemInfo);
        if (found || !loaded || sourceStore?.Exists(itemName) == true)
        {
            if (found)
            {
                // A non-compound key whose stored store key is empty is in the default store, so
                // the store-match check is skipped for it.
                bool isDefaultStore = !key.IsCompound && string.IsNullOrEmpty(itemInfo.storeKey);
                if (!key.IsDefault && !isDefaultStore && !key.SameStore(itemInfo.storeKey))
                {
                    throw new InvalidOperationException($"Encoded key {itemInfo.storeKey} for item {itemName} does not match.");
                }
                // The key is replaced with storage's own name and store key, so the entry is
                // indexed under the stored form.
                key = new ItemKey.Token(itemInfo.name, itemInfo.storeKey, this);
            }
            var entry = byNameIndex.GetOrAdd(key, byNameEntryFactory);
            storage.InitNamedEntry(entry, key);
            if (found)
            {
                // Registers the stored version under its id. AddStoredItem runs even when the id
                // is already indexed, and the existing index value is kept in that case.
                _ = byIdIndex.GetOrAdd(itemInfo.versionInfo.id, entry.AddStoredItem(in itemInfo.versionInfo));
            }
            return entry;
        }
        return null;
    }

    /// <summary>
    /// A default key maps to the shared unnamed entry. Otherwise it mirrors the name-based
    /// overload, using the key's own name and store.
    /// </summary>
    private ItemEntry GetOrCreateItemEntry(ref ItemKey.Token key, ItemFlags flags)
    {
        if (key.IsDefault)
        {
            return storage.GetUnnamedEntry();
        }

        if (byNameIndex.TryGetValue(key, out var entry))
        {
            storage.InitNamedEntry(entry, key);
            return entry;
        }
        return CreateItemEntry(key.Name, key.Store, (flags & ItemFlags.Loaded) != 0, ref key);
    }

    /// <summary>
    /// Matches on the name's extension and the host's flavor, then falls back to the flavorless
    /// registration. With several matches, it logs them all and returns the first. A null name
    /// gives a null extension, which skips the lookup; it then throws or returns null according to
    /// throwIfMissing.
    /// </summary>
    public LoaderProvider GetProvider(string itemName, LoaderHost host, bool throwIfMissing)
    {
        LoaderKey key = default;
        key.extension = Path.GetExtension(itemName);
        key.flavor = Loader.GetFlavor(host, itemName);
        if (key.extension != null)
        {
            var e = loaders.TryGetValue(key, out bool found).GetEnumerator();
            if (!found && key.flavor != null)
            {
                key.flavor = null;
                e = loaders.TryGetValue(key, out found).GetEnumerator();
            }
            if (found && e.MoveNext())
            {
                var result = e.Current;
                if (logger != null && logger.IsEnabled(LogLevel.Warning) && e.MoveNext())
                {
                    StringBuilder msg = new StringBuilder();
                    msg.Append(result.GetType().FullName).Append(", ");
                    do
                    {
                        msg.Append(e.Current.GetType().FullName).Append(", ");
                    } while (e.MoveNext());
                    // Removes the trailing ", ". For example, providers P1 and P2 produce "P1,
                    // P2".
                    msg.Length -= 2;
                    logger.LogWarning($"Multiple providers ({msg}) for item {itemName} were found. Using first one.");
                }
                return result;
            }
        }
        if (throwIfMissing)
        {
            throw new InvalidOperationException($"There isn't {nameof(LoaderProvider)} for '{itemName}'.");
        }
        return null;
    }

    private static int GetMaxConcurrentItemLoads()
        => GetMaxConcurrentItemLoads(
            Environment.GetEnvironmentVariable(
                "MIBERIA_MAX_CONCURRENT_ITEM_LOADS"));

    /// <summary>
    /// For example, "8" gives 8, "100" is clamped to 64, and null, "0", "-3" or "abc" fall back to
    /// 4.
    /// </summary>
    internal static int GetMaxConcurrentItemLoads(string configured)
    {
        if (configured != null &&
            int.TryParse(configured, out var parsed) &&
            parsed > 0)
        {
            return Math.Min(parsed, MaxConfiguredConcurrentItemLoads);
        }

        return DefaultMaxConcurrentItemLoads;
    }

    /// <summary>
    /// Returns false without waiting when this async flow is already inside a load. True means a
    /// slot was taken, and the caller must pass true to BeginItemLoad so the slot is released. If
    /// the wait is cancelled, WaitAsync throws and no slot is taken.
    /// </summary>
    internal async ValueTask<bool> WaitForItemLoadAsync(
        CancellationToken cancellationToken)
    {
        if (itemLoadDepth.Value > 0)
        {
            return false;
        }

        await itemLoadGate
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Each scope must be disposed exactly once. Every Dispose lowers the depth, and releases a
    /// slot when the scope owns one.
    /// </summary>
    internal readonly struct ItemLoadScope : IDisposable
    {
        private readonly Repository repository;
        private readonly bool ownsSemaphore;

        internal ItemLoadScope(
            Repository repository,
            bool ownsSemaphore)
        {
            this.repository = repository;
            this.ownsSemaphore = ownsSemaphore;
        }

        public void Dispose() =>
            repository.EndItemLoad(ownsSemaphore);
    }

    /// <summary>
    /// Changes to an AsyncLocal made inside an async method do not flow back to its caller.
    /// BeginItemLoad and the scope's Dispose should therefore run in the same async method, so the
    /// depth returns to its earlier value.
    /// </summary>
    internal ItemLoadScope BeginItemLoad(bool ownsSemaphore)
    {
        itemLoadDepth.Value++;
        return new ItemLoadScope(this, ownsSemaphore);
    }

    private void EndItemLoad(bool ownsSemaphore)
    {
        itemLoadDepth.Value--;
        if (ownsSemaphore)
        {
            itemLoadGate.Release();
        }
    }

    /// <summary>
    /// The count is shared with failed loads. For example, a success after two failures logs 3.
    /// </summary>
    internal void LogItemLoaded(string itemName)
    {
        if (logger != null && logger.IsEnabled(LogLevel.Information))
        {
            var count = Interlocked.Increment(
                ref completedItemLoadCount);
            logger.LogInformation(
                "Parsed [{Count}] {FileName}",
                count,
                Path.GetFileName(itemName));
        }
    }

    internal void LogItemLoadFailed(string itemName)
    {
        if (logger != null && logger.IsEnabled(LogLevel.Information))
        {
            var count = Interlocked.Increment(
                ref completedItemLoadCount);
            logger.LogInformation(
                "Parse failed [{Count}] {FileName}",
                count,
                Path.GetFileName(itemName));
        }
    }

    /// <summary>
    /// Overwrites any existing mapping for the id and returns the version it stored.
    /// </summary>
    internal ItemVersion UpdateIdIndex(UniqueId id, ItemVersion itemVersion) => byIdIndex[id] = itemVersion;

    /// <summary>
    /// Already-completed tasks are not tracked. Once disposal has drained the set, new tasks are
    /// rejected with ObjectDisposedException.
    /// </summary>
    internal void SavePendingTask(Task task)
    {
        if (!task.IsCompleted)
        {
            lock (tasks)
            {
                if (!acceptingPendingTasks)
                {
                    throw new ObjectDisposedException(nameof(Repository));
                }
                tasks.Add(task);
            }
            // Passing this as state lets the lambda stay static. If the task has already finished,
            // the continuation runs at once and still removes it; if disposal already cleared the
            // set, Remove does nothing.
            task.ContinueWith(static (t, ctx) =>
            {
                t.Dispose();
                var repo = (Repository)ctx;
                lock (repo.tasks)
                {
                    repo.tasks.Remove(t);
                }
            }, this, TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    /// <summary>
    /// Compares flavors with ordinal string equality and extensions through ExtensionComparer. A
    /// null flavor hashes as 0 and equals only another null flavor.
    /// </summary>
    private class LoaderKeyComparer : IEqualityComparer<LoaderKey>
    {
        public readonly static LoaderKeyComparer Instance = new LoaderKeyComparer();

        public bool Equals(LoaderKey x, LoaderKey y)
        {
            return x.flavor == y.flavor && ExtensionComparer.Instance.Equals(x.extension, y.extension);
        }

        public int GetHashCode(LoaderKey obj)
        {
            return Miberia.Common.Hash.Hasher.SimpleCombine(obj.flavor == null ? 0 : obj.flavor.GetHashCode(), ExtensionComparer.Instance.GetHashCode(obj.extension));
        }
    }

    /// <summary>
    /// Passed by in to avoid copying. A field left at its default means the caller gave none, so a
    /// null loader means no loader was resolved for this retrieval.
    /// </summary>
    internal struct RetrieveContext
    {
        public LoaderHost host;
        public IRepoLoader loader;
        public IItemSourceStore store;
        public ExceptionHandler exceptionHandler;
        public CancellationToken cancellationToken;
    }

    /// <summary>
    /// A null flavor is the fallback key that every provider is also registered under.
    /// </summary>
    private struct LoaderKey
    {
        internal string flavor;
        internal string extension;
    }
}
