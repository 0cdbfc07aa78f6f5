/*
 * Tracks one stored version of a repository item: a weakly held copy of the item, its id, version
 * number, flags and last write time, plus the task of any load in flight. An instance is built in
 * one of three ways. From stored version info, the id is known and the item is fetched later from
 * the entry's repository storage. From a load task, the id arrives when loading finishes. From a
 * timestamp alone, an Init overload must install the weak accessor first. GetItem and GetItemAsync
 * return the cached target, fetch it through storage, or wait on the pending task, while
 * UpdateAndStore runs a loader, records the outcome and writes the item and its parts back.
 * versionRef doubles as the lock guarding versionTask, versionFlags and the accessor's id and
 * target.
 */
using System.Diagnostics;
using System.Threading;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using static Zenletia.Common.Store.Storage;

namespace Zenletia.Common.Store
{
  public class ItemVersion : IItemAccessor
  {
    ItemEntry itemEntry;
    public readonly DateTime versionLastWriteTimeUtc;
    /// <summary>
    /// Weak holder of the item plus its id, and also the lock object for this instance's mutable
    /// state, so it must be set before any method that locks it runs.
    /// </summary>
    WeakAccessor versionRef;
    /// <summary>
    /// The pending load: either the task given to the load-task constructor or the
    /// completion-source task handed out by GetCachedItem; SetItem clears it.
    /// </summary>
    Task versionTask;
    int version;
    Caster caster;
    ItemFlags versionFlags;

    /// <summary>
    /// Leaves versionRef null, so an Init overload has to supply it before the item or its id can
    /// be read.
    /// </summary>
    protected internal ItemVersion (DateTime lastWriteTimeUtc) => versionLastWriteTimeUtc = lastWriteTimeUtc;

    protected internal ItemVersion (in VersionInfo versionInfo, ItemEntry itemEntry)
		{
      // With no load task on this path, a default id would make GetCachedItem find versionTask
      // null and throw.
      if (UniqueId.IsDefault (versionInfo.id))
        throw new ArgumentException ("null item id.", "versionInfo.id.");
      this.version = versionInfo.version;
			versionLastWriteTimeUtc = versionInfo.lastWriteTime;
      versionFlags = versionInfo.flags;
      this.itemEntry = itemEntry;
      // No target yet: the first GetItem call sees the id set and fetches the item from storage.
      versionRef = new WeakAccessor (null, versionInfo.id);
		}

    protected internal ItemVersion (Task versionTask, int version, DateTime lastWriteTimeUtc, ItemEntry itemEntry)
    {
      this.versionTask = versionTask;
      this.version = version;
      versionLastWriteTimeUtc = lastWriteTimeUtc;
      // The id stays default until SetItem records it after loading, so readers wait on
      // versionTask until then.
      versionFlags = ItemFlags.Loaded | ItemFlags.Image;
      this.itemEntry = itemEntry;
      versionRef = new WeakAccessor (null, default);
    }

    public ItemEntry ItemEntry => itemEntry;

    public int Version => version;

    public ItemFlags Flags => versionFlags;

    public ItemKey.Token Key => itemEntry.Key;

    /// <summary>
    /// Installs the accessor with the item and its id if none exists, and hands back a pointer to
    /// CompleteInitialization, which the caller invokes to fill in version, flags and entry. If an
    /// accessor already exists, the item must match it (CheckItem throws otherwise). The pointer is
    /// then returned only while itemEntry is still null; otherwise the result is false and the
    /// pointer null.
    /// </summary>
    internal unsafe bool Init(IRepositoryItem item, out delegate*<ItemVersion, int, ItemFlags, ItemEntry, void> completeInit)
    {
      // Compare-exchange lets exactly one concurrent caller win the installation; a loser falls
      // through to the match check.
      if (versionRef == null && Interlocked.CompareExchange(ref versionRef, new WeakAccessor (item, item.Id), null) == null)
      {
        completeInit = &CompleteInitialization;
        return true;
      }
      CheckItem (item, item.Id, nameof (item));
      // A null itemEntry seen under the lock means initialization has not been completed, so this
      // caller may still complete it.
      lock (versionRef)
      {
        if (itemEntry == null)
        {
          completeInit = &CompleteInitialization;
          return true;
        }
      }
      completeInit = null;
      return false;

      static void CompleteInitialization(ItemVersion iv, int version, ItemFlags flags, ItemEntry itemEntry)
      {
        iv.version = version;
        iv.versionFlags = flags;
        iv.itemEntry = itemEntry;
      }
    }

    /// <summary>
    /// Same installation race for an accessor built elsewhere: the winner's accessor is used as is,
    /// and if one already exists the given one's id and target must agree with it.
    /// </summary>
    internal void Init(WeakAccessor itemRef)
    {
      if (itemRef == null) throw new ArgumentNullException(nameof (itemRef));
      if (versionRef != null || Interlocked.CompareExchange (ref versionRef, itemRef, null) != null)
        CheckItem (itemRef.Target, itemRef.id, nameof (itemRef));
    }

    private void CheckItem(object? item, UniqueId id, string paramName)
    {
      // Ids must be equal, and targets are compared only when both are alive, so a collected weak
      // target never causes a mismatch. For example, the same id with the stored target collected
      // passes, while two different live objects under one id throw.
      if (id != versionRef.id || item != null && versionRef.Target is object target && item != target)
        throw new ArgumentException ("Item mismatch initializing ItemVersion.", paramName);
    }

    UniqueId IItemAccessor.Id => versionRef.id;

    string IItemAccessor.Name => itemEntry.Key.Name;

    /// <summary>
    /// Combines Loading with Completed once the id is known, or with Any while it is still default.
    /// </summary>
    RefState IItemAccessor.State =>
      (RefState)((byte)RefState.Loading | (byte)
      (!UniqueId.IsDefault (versionRef.id) ? RefState.Completed : RefState.Any));

    /// <summary>
    /// Completed is reported as pending only when the caller needs at least Loaded and the id is
    /// not yet known.
    /// </summary>
    RefState IItemAccessor.Pending(RefState requiredState) =>
      requiredState >= RefState.Loaded && UniqueId.IsDefault (versionRef.id) ? RefState.Completed : RefState.Any;

    public UniqueId Id => versionRef.id;

    DateTime IItemAccessor.LastWriteTimeUtc => versionLastWriteTimeUtc;

    /// <summary>
    /// Returns the cached result directly (null when Removed). Otherwise, when handed a completion
    /// source, it performs the storage retrieval itself; if not, it blocks on the pending load
    /// task's Result.
    /// </summary>
    public T GetItem<T> (ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
      where T : class?
    {
      if (GetCachedItem (out T? item, out TaskCompletionSource<T>? tcs, out Task<T>? loadTask))
        return item;
      if (tcs != null)
      {
        try
        {
          item = caster.SafeCast<T> (itemEntry.repo.storage.Retrieve (this, exceptionHandler, cancellationToken));

          (item as IRepositoryAwareObject)?.SetRepository (itemEntry.repo);
          // The source is completed first so others waiting on its task get the item; SetItem with
          // loading false then only stores the target and clears versionTask, leaving id and flags
          // alone.
          tcs.SetResult (item);

          SetItem (default, item, false);
          return item;
        }
        catch (Exception ex)
        {
          // Faults the task for other waiters without throwing if it already finished; the
          // original exception is rethrown to this caller.
          tcs.TrySetException (ex);
          throw;
        }
      }
      // Blocks until the other load finishes; a fault surfaces wrapped in an AggregateException,
      // as Task.Result does.
      return loadTask.Result;
    }

    /// <summary>
    /// Asynchronous twin of GetItem with the same three outcomes: the retrieval and the pending
    /// load are awaited instead of blocked on.
    /// </summary>
    internal async Task<T> GetItemAsync<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
      where T: class?
    {
      if (GetCachedItem (out T? item, out TaskCompletionSource<T>? tcs, out Task<T>? loadTask))
        return item;
      if (tcs != null)
      {
        try
        {
          var asyncItem = await itemEntry.repo.storage.RetrieveAsync (this, exceptionHandler, cancellationToken)
            .ConfigureAwait(false);

          ((item = caster.SafeCast<T> (asyncItem)) as IRepositoryAwareObject)?.SetRepository (itemEntry.repo);
          tcs.SetResult (item);

          SetItem (default, item, false);
          return item;
        }
        catch (Exception ex)
        {
          tcs.TrySetException (ex);
          throw;
        }
      }
      return await loadTask.ConfigureAwait (false);
    }

    /// <summary>
    /// Reads only the weak target, with no loading: null when no accessor is installed or its
    /// target has been collected.
    /// </summary>
    public T? GetCachedItem<T> () where T: class?
    {
      return versionRef != null && versionRef.TryGetTarget (out var genericItem)
             ? caster.Cast<T> (genericItem) : null;
    }

    public T GetCachedItemOrThrow<T>() where T: class?
    {
      if (versionRef == null || !versionRef.TryGetTarget (out var genericItem))
        throw new NullReferenceException ("Item must already been cached.");
      return caster.Cast<T> (genericItem);
    }

    /// <summary>
    /// Returns true with a final item, either the cached target or null for a removed version.
    /// Returns false with exactly one of loadTask or tcs set. loadTask is set when the id is still
    /// unknown and a load is running. tcs is set, and its task also becomes loadTask and
    /// versionTask, when the caller must fetch from storage.
    /// </summary>
    private bool GetCachedItem<T> (out T? item, out TaskCompletionSource<T>? tcs, out Task<T>? loadTask) where T : class?
    {
      tcs = null;
      loadTask = null;
      item = default;
      if ((versionFlags & ItemFlags.Removed) != 0)
        return true;

      // Lock-free fast path; the checks repeat under the lock because another thread may have set
      // the target or Removed meanwhile.
      if (versionRef.TryGetTarget (out object genericItem))
      {
        item = caster.Cast<T> (genericItem);
        return true;
      }
      lock (versionRef)
      {
        if ((versionFlags & ItemFlags.Removed) != 0)
          return true;

        if (versionRef.TryGetTarget (out genericItem))
        {
          item = caster.Cast<T> (genericItem);
          return true;
        }
        if (UniqueId.IsDefault (versionRef.id))
        {
          if (versionTask == null)
            throw new InvalidOperationException ("ID must already be set.");
          // A task with another result type is adapted through Cast, which awaits it and reads its
          // result as object.
          loadTask = versionTask as Task<T> ?? Cast<T> (versionTask);
        }
        else
        {
          // RunContinuationsAsynchronously keeps awaiters' continuations from running inline
          // inside SetResult on the fetching thread.
          tcs = new TaskCompletionSource<T> (TaskCreationOptions.RunContinuationsAsynchronously);
          versionTask = loadTask = tcs.Task;
        }
      }
      return false;
    }

    /// <summary>
    /// Records the outcome of a fetch or load under the lock by clearing versionTask and storing
    /// the target. Only with loading true does it touch identity: a null item marks the version
    /// Removed, and a non-null one sets the accessor id.
    /// </summary>
    private void SetItem (UniqueId id, object? item, bool loading)
    {
      lock (versionRef)
      {
        versionTask = null;
        if (loading)
         if (item == null)
          versionFlags |= ItemFlags.Removed;
         else
          versionRef.id = id;
        versionRef.Target = item;
      }
      if (item == null)
        DebuggerExt.BreakOrWaitAttach ("BreakOnNullItem");
    }

    /// <summary>
    /// Runs the loader for itemName, publishes the item to tcs and records it, or marks the version
    /// Removed when the result is null. A non-null item is then indexed by id, its extra parts are
    /// stored, and finally this version is stored through the repository storage. An empty loader
    /// result throws in Loader.Load before anything here changes.
    /// </summary>
    internal IRepositoryItem? UpdateAndStore(string itemName, TaskCompletionSource<IRepositoryItem>? tcs, in Repository.RetrieveContext ctx)
    {
      var repo = itemEntry.repo;
      LoadContext context = new (null, repo, ctx.host, ctx.exceptionHandler, ctx.cancellationToken);
      Loader loader = new (ctx.loader);
      LoaderResult loaderResult = loader.Load (itemName, in context);
      IRepositoryItem? item = loaderResult.Get (out IRepositoryItem[]? parts);
      (item as IRepositoryAwareObject)?.SetRepository (repo);
      // tcs is completed and the item recorded before any part is stored, so if storing a part
      // throws, waiters already hold the item.
      tcs?.SetResult (item);
      if (item == null) SetItem (default, null, true);
      else
      {
        SetItem (item.Id, item, true);
        repo.UpdateIdIndex (item.Id, this);
        if (parts != null)
        {
          // Parts start at index 1, so the entry at index 0 is not stored here. Each part is
          // stored with this version's flags plus Part, into ctx.store or, when that is null, the
          // loader's source store.
          for (int i = 1, count = parts.Length; i < count; i++)
          {
            IRepositoryItem part = parts[i];
            if (part is IAsyncItem) throw new InvalidOperationException ("Item parts can't be asynchronous.");
            repo.Store (default, part, versionFlags | ItemFlags.Part, ctx.store ?? ctx.loader.SourceStore, ctx.exceptionHandler, ctx.cancellationToken);
          }
        }
        repo.storage.Store (this, ctx.exceptionHandler, ctx.cancellationToken);
      }
      return item;
    }

    /// <summary>
    /// Asynchronous twin of UpdateAndStore in the same order, awaiting the load, each part store
    /// and the final storage store one at a time.
    /// </summary>
    internal async Task<IRepositoryItem?> UpdateAndStoreAsync(string itemName, TaskCompletionSource<IRepositoryItem>? tcs, Repository.RetrieveContext ctx)
    {
      var repo = itemEntry.repo;
      Loader loader = new (ctx.loader);
      LoadContext context = new (null, repo, ctx.host, ctx.exceptionHandler, ctx.cancellationToken);
      var result =await loader.LoadAsync (itemName, in context)
        .ConfigureAwait (false);
      IRepositoryItem? item = result.Get (out IRepositoryItem[]? parts);
      (item as IRepositoryAwareObject)?.SetRepository (repo);
      tcs?.SetResult (item);
      if (item == null) SetItem (default, null, true);
      else
      {
        SetItem (item.Id, item, true);
        repo.UpdateIdIndex (item.Id, this);
        if (parts != null)
        {
          for (int i = 1, count = parts.Length; i < count; i++)
          {
            IRepositoryItem part = parts[i];
            if (part is IAsyncItem) throw new InvalidOperationException ("Item's subpart can't be asynchronous.");
            await repo.StoreAsync (default, part, versionFlags | ItemFlags.Part, ctx.store ?? ctx.loader.SourceStore, out _, ctx.exceptionHandler, ctx.cancellationToken)
              .ConfigureAwait (false);
          }
        }
        await repo.storage.StoreAsync (this, ctx.exceptionHandler, ctx.cancellationToken)
          .ConfigureAwait(false);
      }
      return item;
    }

    /// <summary>
    /// Load and FixItemVersion do nothing here, since this object already is a resolved version.
    /// </summary>
    void IItemAccessor.Load (ref ItemRef itemRef, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) { }
    Task IItemAccessor.LoadAsync<TLocation>(in TLocation refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => Task.CompletedTask;

    void IItemAccessor.FixItemVersion (ref ItemRef itemRef, Repository repo, ExceptionHandler exceptionHandler) { }

    Task IItemAccessor.FixItemVersionAsync<TProxy>(TProxy refProxy, Repository repo, ExceptionHandler exceptionHandler) => Task.CompletedTask;

    /// <summary>
    /// Blocks the calling thread until CompleteAsync's task finishes.
    /// </summary>
    void IItemAccessor.Complete() => ((IItemAccessor) this).CompleteAsync ().Wait ();

    /// <summary>
    /// Snapshots the pending task, id and flags under the lock. It returns the pending task only
    /// while the id is unknown and the version is not removed; otherwise the work is already done.
    /// </summary>
    Task IItemAccessor.CompleteAsync()
    {
      Task? versionTask;
      UniqueId id;
      ItemFlags flags;
      lock (versionRef)
      {
        versionTask = this.versionTask;
        id = versionRef.id;
        flags = versionFlags;
      }
      // An unknown id with no Removed flag and no pending task cannot ever finish, so it throws.
      if (UniqueId.IsDefault (id) && (flags & ItemFlags.Removed) == 0)
        return versionTask ??
          throw new InvalidOperationException ("ItemVersion has no task.");

      return Task.CompletedTask;
    }

    Task<T> IItemAccessor.GetItemAsync<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => GetItemAsync<T>(exceptionHandler, cancellationToken);
    /// <summary>
    /// Awaits a non-generic task and reads its result as object through getResult before casting to
    /// T.
    /// </summary>
    async Task<T> Cast<T>(Task task)
      where T: class?
    {
      await task.ConfigureAwait (false);
      return caster.Cast<T> (getResult (task));
    }

    /// <summary>
    /// Builds a delegate that loads its Task argument and calls the Task&lt;object&gt;.Result
    /// getter on it directly, with no type check on the argument; the final true lets the method
    /// skip visibility checks.
    /// </summary>
    static Func<Task, object> CreateGetResultMethod()
    {
      var taskType = typeof (Task<object>);
      
      var dynamicMethod = new DynamicMethod ("GetResultFunc", typeof(object), [typeof (Task)], true);

      // get the iLGenerator for the dynamic method
      var iLGenerator = dynamicMethod.GetILGenerator ();

      iLGenerator.Emit (OpCodes.Ldarg_0);
      iLGenerator.EmitCall (OpCodes.Call, taskType.GetProperty ("Result").GetMethod, null);
      iLGenerator.Emit (OpCodes.Ret);

      return dynamicMethod.CreateDelegate<Func<Task,object>>();
    }

    /// <summary>
    /// Built once during type initialization and shared by every Cast call.
    /// </summary>
    static readonly Func<Task, object?> getResult = CreateGetResultMethod();
    const byte NullResult = 0x80;
  }

}
