/*
 * Keeps every known version of one repository item in a list, sources, where a version's slot is
 * its number minus offset. Versions absent from the list are fetched from storage on demand
 * through the subclass's GetVersionInfo. GetLatestItem and its async twin hold the entry lock,
 * walk versions from newest to oldest, and return the first that meets the loaded, write-time and
 * suitability conditions. When none does, a new version backed by a pending task is added under
 * the lock, then loaded and stored after the lock is released. All changes to sources and offset
 * are made between Lock and Unlock, which subclasses implement.
 */
using System.Diagnostics;
using Zenletia.Common.Tools;
using Miberia.Common.Collections;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Common.Store
{
    /// <summary>
    /// Manages different versions of a store item.
    /// Stores information about its different versions and if needed, stores the one in use.
    /// </summary>
    public abstract class ItemEntry
    {
        /// <summary>
        /// The owning repository; supplies the PreferStored mode, the storage that creates
        /// ItemVersion objects, and the id index.
        /// </summary>
        public readonly Repository repo;

        /// <summary>Item unique key.</summary>
        private ItemKey.Token key;
        /// <summary>
        /// A list of versions of this item. This stores the reference to item sources, that is, data can be already loaded, but wait to be delivered or being loaded in  a separate thread.
        /// </summary>
        private ArrayList<ItemVersion> sources;
        /// <summary>Starting version in the list of sources. Increase when lower version needed. Negative offset indicates a first version bigger than 1.</summary>
        private int offset;
        /// <summary>Total versions created for this item. It is possible that even if a version has been created, the actual item has not been loaded. In that case, its version will be in the sources list.</summary>
        private int versionCount;

        protected ItemEntry(Repository repo) => this.repo = repo;

        public ItemKey.Token Key => key;
        /// <summary>
        /// Before Init, sources is null: GetLatestItem throws, GetLatestStoredItem returns null,
        /// and AddStoredItem creates versions without recording them.
        /// </summary>
        internal bool InitDone => sources != null;

        /// <summary>
        /// Must run before any versioned lookup. An offset of -1 marks that no slot has been placed
        /// yet; the first GetIndex call anchors offset to that version.
        /// </summary>
        protected void Init(ItemKey.Token key, int versionCount)
        {
            this.key = key;
            this.versionCount = versionCount;
            this.offset = -1;
            this.sources = new ArrayList<ItemVersion>(1, false);
        }


        /// <summary>
        /// Lock this item.
        /// </summary>
        public abstract Task LockAsync(CancellationToken cancellationToken);
        public abstract void Lock();

        /// <summary>
        /// Unlock this item.
        /// </summary>
        public abstract void Unlock();

        /// <summary>
        /// Gets the next stored version number.
        /// Use only if additional stored item added.
        /// </summary>
        internal int GetNextVersion() => Interlocked.Increment(ref versionCount) - 1;

        /// <summary>
        /// Gets the info to create a version or null if version not found.
        /// </summary>
        protected abstract bool GetVersionInfo(int version, out Storage.VersionInfo versionInfo);

        /// <summary>
        /// Gets the version of the item at the index.
        /// </summary>
        internal ItemVersion GetItemVersion(int version)
        {
            // Only the cache lookup runs under the lock; a storage load below happens after
            // Unlock, so LoadFromStorage is told the lock is not held and AddStoredItem takes it
            // itself.
            Lock();
            try
            {
                // With offset still -1, version 0 maps to index 1; a version below offset gives a
                // negative index, which is then loaded from storage.
                int index = version - offset;
                if (index >= 0 && index < sources.Count && sources[index] != null)
                {
                    return sources[index];
                }
            }
            finally
            {
                Unlock();
            }
            return LoadFromStorage(version, false);
        }

        /// <summary>
        /// Decides whether a cached version is still current. Without PreferStored, a version
        /// written at 10:00 matches only a source time of exactly 10:00. With no known source time,
        /// every version matches.
        /// </summary>
        private bool MatchesStoredWriteTime(bool noLastWriteTime, ItemVersion itemVersion,
                                      DateTime itemSourceLastWriteTimeUtc)
        {
            // Spirit: stored elements should always prevail until explicitly cleaned.
            if (repo.PreferStored)
            {
                return true;
            }
            return noLastWriteTime || itemVersion.versionLastWriteTimeUtc == itemSourceLastWriteTimeUtc;
        }

        /// <summary>
        /// Gate for creating a new version when no existing one fits; requires the LoadIfMissing
        /// flag unless the repository prefers stored items.
        /// </summary>
        private bool CanLoadWhenMissing(RetrieveFlags flags)
        {
            // Stored-only mode should never materialize missing versions from source.
            if (repo.PreferStored)
            {
                return false;
            }
            return (flags & RetrieveFlags.LoadIfMissing) != 0;
        }

        internal object? GetLatestItem(string itemName, RetrieveFlags flags, long lastWriteTimeUtc,
                                        in Repository.RetrieveContext ctx)
        {
            // Callers must have run Init first.
            if (sources == null)
                throw new NotSupportedException();
            // The public flags share bits with the private set, so the same value can be tested
            // for the ItemVersion request.
            RetrievePFlags pflags = (RetrievePFlags)flags;

            IRepositoryItem itemInstance;
            TaskCompletionSource<IRepositoryItem>? taskCompletionSource = null;

            bool mustBeLoaded = (flags & RetrieveFlags.Loaded) != 0;
            // Suitability is only checked when a host exists to judge it; without one the flag is
            // ignored.
            bool mustBeCompatible = (flags & RetrieveFlags.CheckSuitability) != 0 && ctx.host != null;

            ItemVersion itemVersion;
            try
            {
                // Resolved before taking the lock, so store queries do not run while other callers
                // wait on this entry.
                DateTime itemSourceLastWriteTimeUtc = GetItemSourceLastWriteTimeUtc(
                                                        itemName, lastWriteTimeUtc, in ctx, out var noLastWriteTime);

                Lock();
                try
                {
                    // Newest first: with versionCount 3 the loop checks versions 2, 1, then 0.
                    int v = versionCount;
                    while (v-- > 0)
                    {
                        if (ctx.cancellationToken.IsCancellationRequested)
                            return null;

                        // The lock is already held here, so a storage load reuses it rather than
                        // taking it again.
                        itemVersion = GetOrLoadVersion(v);

                        // CheckCompatible
                        if (itemVersion != null
                                && (!mustBeLoaded || (itemVersion.Flags & ItemFlags.Loaded) != 0)
                                && MatchesStoredWriteTime(
                                    noLastWriteTime,
                                    itemVersion,
                                    itemSourceLastWriteTimeUtc))
                        {
                            // An unsuitable version is not returned; the loop goes on to older
                            // versions.
                            if (mustBeCompatible)
                            {
                                itemInstance = itemVersion.GetCachedItem<IRepositoryItem>()
                                    // This can start loading the item because IsCompatible explicitly asks for an instance of the item.
                                    // However, this still doesn't guarantee the item is loaded because of the inner and outer repository states.
                                    ?? itemVersion.GetItem<IRepositoryItem>(ctx.exceptionHandler, ctx.cancellationToken);
                                if (ctx.host.IsSuitable(itemInstance))
                                {
                                    return pflags.HasFlag(RetrievePFlags.ItemVersion) ? itemVersion : itemInstance;
                                }
                            }
                            else
                                return pflags.HasFlag(RetrievePFlags.ItemVersion) ? itemVersion
                                        // In raw case, we could already be loading it.
                                        : itemVersion.GetCachedItem<IRepositoryItem>()
                                            ?? itemVersion.GetItem<IRepositoryItem>(ctx.exceptionHandler, ctx.cancellationToken);
                        }
                    }

                    // New version
                    if (!CanLoadWhenMissing(flags))
                        return null;

                    // Hands back a version whose load is started in the background by
                    // GetItemVersion, instead of loading it on this thread.
                    if (pflags.HasFlag(RetrievePFlags.ItemVersion))
                        return GetItemVersion(itemName, ctx, itemSourceLastWriteTimeUtc);


                    // The pending version is registered under the lock so concurrent callers find
                    // it and wait on its task rather than adding a duplicate. Continuations run
                    // asynchronously so completing the task does not run waiters inline.
                    Task<IRepositoryItem>? newItemTask =
                        (taskCompletionSource =
                            new TaskCompletionSource<IRepositoryItem>(
                                TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                    itemVersion = AddItem(newItemTask, GetNextVersion(), itemSourceLastWriteTimeUtc);
                }
                finally
                {
                    Unlock();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without going through the exception handler.
                throw;
            }
            catch (Exception e) when (ctx.exceptionHandler(this, e.SetData("GetLatestItem", itemName, default(UniqueId), RepositoryOperation.Listing)))
            {
                // Reached only when the handler accepts the exception; the caller then sees no
                // item.
                return null;
            }

            try
            {
                // Loading happens after Unlock, so other retrievals on this entry are not blocked
                // during it. taskCompletionSource is always set here, because every other path
                // through the locked block returns earlier.
                itemInstance = itemVersion.UpdateAndStore(itemName, taskCompletionSource, in ctx);
            }
            catch (Exception e)
            {
                e.SetData("GetLatestItem", itemName, default(UniqueId), RepositoryOperation.Listing);
                // Faults the pending task so callers that found the new version and are waiting on
                // it see the failure too.
                taskCompletionSource.TrySetException(e);
                throw;
            }
            return itemInstance;
        }

        /// <summary>
        /// Async form of GetLatestItem: the entry lock is taken with LockAsync, and versions are
        /// read and loaded asynchronously.
        /// </summary>
        internal async Task<object?> GetLatestItemAsync(string itemName, RetrieveFlags flags, long lastWriteTimeUtc,
                                        Repository.RetrieveContext ctx)
        {
            if (sources == null)
                throw new NotSupportedException();
            RetrievePFlags pflags = (RetrievePFlags)flags;
            bool mustBeLoaded = (flags & RetrieveFlags.Loaded) != 0;
            bool mustBeCompatible = (flags & RetrieveFlags.CheckSuitability) != 0 && ctx.host != null;
            TaskCompletionSource<IRepositoryItem>? taskCompletionSource;
            ItemVersion itemVersion;
            try
            {
                DateTime itemSourceLastWriteTimeUtc = GetItemSourceLastWriteTimeUtc(
                                                        itemName, lastWriteTimeUtc, in ctx, out var noLastWriteTime);
                // The lock is held across the awaits below and released in the finally block even
                // if one of them throws.
                await LockAsync(ctx.cancellationToken).ConfigureAwait(false);
                try
                {
                    int v = versionCount;
                    while (v-- > 0)
                    {
                        if (ctx.cancellationToken.IsCancellationRequested)
                            return null;
                        itemVersion = GetOrLoadVersion(v);
                        if (itemVersion != null
                                && (!mustBeLoaded || (itemVersion.Flags & ItemFlags.Loaded) != 0)
                                && MatchesStoredWriteTime(noLastWriteTime, itemVersion, itemSourceLastWriteTimeUtc))
                        {
                            if (!mustBeCompatible)
                                return pflags.HasFlag(RetrievePFlags.ItemVersion) ? itemVersion
                                    : itemVersion.GetCachedItem<IRepositoryItem>()
                                        ?? await itemVersion.GetItemAsync<IRepositoryItem>(ctx.exceptionHandler, ctx.cancellationToken).ConfigureAwait(false);
                            var itemInstance = itemVersion.GetCachedItem<IRepositoryItem>()
                                ?? await itemVersion.GetItemAsync<IRepositoryItem>(ctx.exceptionHandler, ctx.cancellationToken).ConfigureAwait(false);
                            if (ctx.host.IsSuitable(itemInstance))
                                return pflags.HasFlag(RetrievePFlags.ItemVersion) ? itemVersion : itemInstance;
                        }
                    }

                    if (!CanLoadWhenMissing(flags))
                        return null;
                    if (pflags.HasFlag(RetrievePFlags.ItemVersion))
                        return GetItemVersion(itemName, ctx, itemSourceLastWriteTimeUtc);
                    taskCompletionSource = new TaskCompletionSource<IRepositoryItem>(TaskCreationOptions.RunContinuationsAsynchronously);
                    itemVersion = AddItem(taskCompletionSource.Task, GetNextVersion(), itemSourceLastWriteTimeUtc);
                }
                finally
                {
                    Unlock();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e) when (ctx.exceptionHandler(this, e.SetData("GetLatestItemAsync", itemName, default(UniqueId), RepositoryOperation.Listing)))
            {
                return null;
            }

            try
            {
                // As in the sync path, the load runs outside the lock and a failure faults the
                // pending task.
                return await itemVersion.UpdateAndStoreAsync(itemName, taskCompletionSource, ctx).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                e.SetData("GetLatestItemAsync", itemName, default(UniqueId), RepositoryOperation.Listing);
                taskCompletionSource.TrySetException(e);
                throw;
            }
        }

        /// <summary>
        /// Gives a new item its version number in this entry and records it; the callback from
        /// ItemVersion.Init then fills in version, flags and entry.
        /// </summary>
        internal unsafe void AddNewItem(ItemVersion itemVersion, ItemFlags flags,
                                        delegate*<ItemVersion, int, ItemFlags, ItemEntry, void> completeInit)
        {
            // The version number is assigned and the slot filled under one lock, so concurrent
            // additions get distinct numbers and slots.
            Lock();
            try
            {
                int version = GetNextVersion();
                // Before Init, no slot is kept; the callback still records the version on the
                // item.
                if (sources != null)
                    sources[GetIndex(version)] = itemVersion;
                completeInit(itemVersion, version, flags, this);
            }
            finally
            {
                Unlock();
            }
        }

        /// <summary>
        /// Returns the newest version that exists, with no loaded, write-time or suitability check;
        /// null when none exists or on cancellation.
        /// </summary>
        internal object? GetLatestStoredItem(in Repository.RetrieveContext ctx)
        {
            if (sources == null)
                return null;
            Lock();
            try
            {
                int v = versionCount;
                while (v-- > 0)
                {
                    if (ctx.cancellationToken.IsCancellationRequested)
                        return null;

                    ItemVersion itemVersion = GetOrLoadVersion(v);
                    if (itemVersion != null)
                    {
                        return itemVersion.GetCachedItem<IRepositoryItem>() ??
                            itemVersion.GetItem<IRepositoryItem>(ctx.exceptionHandler, ctx.cancellationToken);
                    }
                }
                return null;
            }
            finally
            {
                Unlock();
            }
        }

        /// <summary>
        /// Source time precedence: explicit ticks, then the context store, then the loader's source
        /// store. Otherwise it uses the current time and sets noLastWriteTime, which makes every
        /// stored version match.
        /// </summary>
        private static DateTime GetItemSourceLastWriteTimeUtc(string itemName, long lastWriteTimeUtc,
                                                              in Repository.RetrieveContext ctx, out bool noLastWriteTime)
        {
            DateTime itemSourceLastWriteTimeUtc;
            if (lastWriteTimeUtc != 0)
            {
                // A nonzero value is taken as UTC ticks.
                itemSourceLastWriteTimeUtc = new DateTime(lastWriteTimeUtc, DateTimeKind.Utc);
            }
            else if (ctx.store != null)
            {
                itemSourceLastWriteTimeUtc = ctx.store.GetLastWriteTimeUtc(itemName);
            }
            else if (ctx.loader.SourceStore != null)
            {
                itemSourceLastWriteTimeUtc = ctx.loader.SourceStore.GetLastWriteTimeUtc(itemName);
            }
            else
            {
                noLastWriteTime = true;
                return DateTime.UtcNow;
            }
            noLastWriteTime = false;
            return itemSourceLastWriteTimeUtc;
        }

        /// <summary>
        /// Adds a version whose item is loaded by a background task, returning the version at once.
        /// </summary>
        private ItemVersion GetItemVersion(string itemName, Repository.RetrieveContext ctx, DateTime lastWriteTimeUtc)
        {
            ItemVersion? itemVersion = null;
            // The task captures itemVersion, which is still null until AddItem returns. This gate
            // keeps the task from using it until SetResult below.
            TaskCompletionSource startLoading =
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Task<IRepositoryItem> itemTask = WaitAndUpdateStorage();
            itemVersion = AddItem(itemTask, GetNextVersion(), lastWriteTimeUtc);
            // The repository keeps the task so it can be tracked while it runs.
            repo.SavePendingTask(itemTask);
            // Pin the host after open to avoid the item being unloaded while loading
            LoaderHost.Pin(ctx.host);
            startLoading.SetResult();
            return itemVersion;

            async Task<IRepositoryItem> WaitAndUpdateStorage()
            {
                await startLoading.Task.ConfigureAwait(false);

                IRepositoryItem? item = null;
                try
                {
                    // The returned flag says whether this load holds the repository's load
                    // semaphore; BeginItemLoad gets it so the release matches.
                    bool ownsSemaphore = await repo.WaitForItemLoadAsync(ctx.cancellationToken).ConfigureAwait(false);
                    using (repo.BeginItemLoad(ownsSemaphore))
                    {
                        item = itemVersion.UpdateAndStore(itemName, null, in ctx);
                        repo.LogItemLoaded(itemName);
                    }
                }
                catch (OperationCanceledException) when (ctx.cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception e)
                {
                    repo.LogItemLoadFailed(itemName);
                    ctx.exceptionHandler?.Invoke(this, e.SetData("GetLatestItem", itemName, default(UniqueId), RepositoryOperation.Listing));
                    DebuggerExt.BreakOrWaitAttach("GetItemVersion_Task");
                }
                finally
                {
                    // Release host after item loaded (or exception)
                    ctx.host?.Dispose();
                }

                // Null when loading failed, since failures are reported instead of thrown.
                return item!;
            }
        }

        /// <summary>
        /// Without Init, the created version is not cached, so each call builds a fresh one.
        /// </summary>
        internal ItemVersion AddStoredItem(in Storage.VersionInfo versionInfo)
            => sources == null ? repo.storage.CreateItemVersion(versionInfo, this) : AddStoredItem(in versionInfo, false);

        /// <summary>
        /// lockTaken tells whether the caller already holds the entry lock, avoiding a second Lock.
        /// </summary>
        private ItemVersion AddStoredItem(in Storage.VersionInfo versionInfo, bool lockTaken)
        {
            if (!lockTaken)
            {
                Lock();
            }
            try
            {
                int index = GetIndex(versionInfo.version);
                ItemVersion itemVersion = sources[index];
                if (itemVersion != null)
                {
                    // A filled slot is reused only if it has the same version number and either no
                    // id yet or the same id. Otherwise two different versions compete for one
                    // slot.
                    if (itemVersion.Version != versionInfo.version ||
                        (!UniqueId.IsDefault(itemVersion.Id) && !itemVersion.Id.Equals(versionInfo.id)))
                    {
                        throw new InvalidOperationException("Duplicate item version.");
                    }
                    return itemVersion;
                }
                return sources[index] = repo.storage.CreateItemVersion(versionInfo, this);
            }
            finally
            {
                if (!lockTaken)
                {
                    Unlock();
                }
            }
        }

        /// <summary>
        /// Callers must hold the lock; a storage load reuses it.
        /// </summary>
        private ItemVersion? GetOrLoadVersion(int version)
        {
            int index = version - offset;
            // Like GetItemVersion, this checks for a negative index and loads from storage in
            // that case.
            if (index >= 0 && index < sources.Count && sources[index] != null)
            {
                return sources[index];
            }
            return LoadFromStorage(version, true);
        }

        /// <summary>
        /// Null when storage has no info for the version. Otherwise the new version is recorded
        /// under its id in the repository index.
        /// </summary>
        private ItemVersion? LoadFromStorage(int version, bool lockTaken)
        {
            if (GetVersionInfo(version, out var versionInfo))
            {
                return repo.UpdateIdIndex(versionInfo.id, AddStoredItem(in versionInfo, lockTaken));
            }
            return null;
        }

        /// <summary>
        /// Callers hold the lock. Unlike AddStoredItem, an existing slot is always an error here,
        /// even for an identical version.
        /// </summary>
        private ItemVersion AddItem(Task<IRepositoryItem> itemTask, int version, DateTime lastWriteTime)
        {
            int index = GetIndex(version);

            // Rare situation, when version has already been set and reading from the store again
            ItemVersion currentItemVersion = sources[index];
            if (currentItemVersion != null)
            {
                throw new InvalidOperationException("Duplicate item version.");
            }
            return sources[index] = repo.storage.CreateItemVersion(itemTask, version, lastWriteTime, this);
        }
        private int GetIndex(int version)
        {
            // With offset 3, version 1 inserts 2 empty slots at the front and sets offset to 1, so
            // version 1 is slot 0 and version 3 moves to slot 2.
            if (version < offset)
            {
                // Grow at the start
                sources.InsertEmptyItems(0, offset - version);
                offset = version;
            }
            else if (offset == -1)
            {
                // First placement: with offset -1, version 5 sets offset to 5 and lands in slot 0.
                offset = version;
            }

            int index = version - offset;

            // after the inserted empty values for negative indexing above - this must be corrected
            if (index >= sources.Count)
            {
                // Grows the list so the slot exists; with offset 5, version 7 sets Count to 3,
                // leaving slot 1 empty until version 6 is placed.
                sources.Count = index + 1;
            }
            return index;
        }
    }
}
