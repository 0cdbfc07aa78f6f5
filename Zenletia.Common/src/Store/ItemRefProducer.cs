using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Zenletia.Common.Store;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
    public abstract partial class ItemRefProducer : ICompletionLock
    {
        /// <summary>
        /// The owner must be set before being run and cannot be changed later.
        /// </summary>
        private IProducerOwner owner;

        /// <summary>
        /// Holds the actual references, grouped by relation set.
        /// </summary>
        private readonly Set[] sets;

        protected readonly string itemFile;

        protected readonly Encoding encoding;

        protected readonly ExceptionHandler exceptionHandler;

        protected readonly System.Threading.CancellationToken cancellationToken;

        /// <summary>
        /// Per-relation storage; Refs may be swapped for a larger array while Count grows, so
        /// readers take Count first and then Refs.
        /// </summary>
        public struct Set
        {
            /// <summary>
            /// This holds only the available refs at a given time. The <see cref="Count"/>
            /// member must be read before accessing this array. A new instance will be 
            /// allocated if more refs should be appended to this array during production.
            /// </summary>
            public IItemRef[] Refs;

            internal TaskCompletionSource<int> CountTask;

            internal TaskCompletionSource<(IItemRef[] refs, int count)> chunkTask;

            /// <summary>
            /// Used for thread synchronization during production.
            /// </summary>
            private object lockObj;

            /// <summary>
            /// The amount of valid item refs available in <see cref="Refs"/>.
            /// </summary>
            public int Count;

            /// <summary>
            /// If true, it will force item retrieval instead of just creating its representative instance.
            /// This is supposed to be picked up by the repository after <see cref="CompleteAsync"/> yields,
            /// since this will trigger item creation on-the-fly while production is in progress.
            /// </summary>
            internal bool ForceItems;

            /// <summary>
            /// The lock object is created lazily; CompareExchange makes sure racing callers all end
            /// up with one shared instance.
            /// </summary>
            internal object Lock
            {
                get
                {
                    object obj = this.lockObj;
                    if (obj is null)
                    {
                        if (!(Interlocked.CompareExchange(ref this.lockObj, new object(), null) is null))
                            return this.lockObj;
                        else
                            return this.lockObj;
                    }
                    return obj;
                }
            }
        }

        /// <summary>
        /// Records whether production has finished.
        /// </summary>
        private volatile bool isComplete;

        /// <summary>
        /// The task started by <see cref="ProduceAsync"/>, needed to avoid running production twice
        /// on this instance.
        /// </summary>
        private Task producerTask;

        private LoaderHost host;

        /// <summary>
        /// setCount fixes how many relation sets exist; set indexes from CreateItemRef and
        /// GetSetIndex must lie in 0..setCount-1.
        /// </summary>
        protected ItemRefProducer(string itemFile, Encoding encoding, LoaderHost host, int setCount, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            this.itemFile = itemFile;
            this.encoding = encoding;
            this.host = host;
            this.exceptionHandler = exceptionHandler;
            this.cancellationToken = cancellationToken;
            this.sets = new Set[setCount];
        }

        internal IProducerOwner Owner { set => this.owner = value; }

        /// <summary>
        /// Getting the relations/sets involved in the production.
        /// </summary>
        public Set[] Sets => this.sets;


        /// <summary>
        /// This task will complete after this instance has been initialized and started running.
        /// </summary>
        internal Task ProduceAsync()
        {

            /* We need to lock here to ensure atomicity between the check for null and
             * the assignment. We could hace two producers running at the same time otherwise. */
            if (this.producerTask is null)
            {
                // The sets array doubles as the producer-wide lock, also used by completion,
                // counting and enumerator wakeups.
                lock (this.sets)
                {
                    if (this.producerTask is null)
                    {
                        if (this.host is null)
                            /* Use a default no-op host. */
                            this.host = new LoaderHost(null, null);

                        /* This will make sure any relation is valid before actually 
                         * starting production, preventing the need for repository's
                         * options to be monitored for relation changes afterwards. */
                        this.InitializeTask();
                        // Production runs on a long-running task; whatever happens, SetComplete
                        // runs afterwards so waiting enumerators never block forever.
                        this.producerTask = Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                this.Produce();
                            }
                            catch (Exception ex)
                            {
                                // Production errors go to the handler only; without a handler they
                                // are dropped and production is just marked complete.
                                exceptionHandler?.Invoke(this, ex);
                            }
                            finally
                            {
                                this.SetComplete();
                            }

                            /* To ensure completion of this async, we need to wait for everything else to 
                             * be finished. */
                            return this.owner.OnCompleteAsync(this.GetDeferredCompletionTask(cancellationToken), this, exceptionHandler, cancellationToken);

                        }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
                    }
                }
            }

            /* This triggers production even if no further retrieval is performed at the
             * different enumerators. */
            return this.producerTask;
        }

        /// <summary>
        /// Calling this repeatedly is harmless, since ProduceAsync starts production only once.
        /// </summary>
        public virtual Task CompleteAsync() => ProduceAsync();


        /// <summary>
        /// Override to perform some additional steps before this is run.
        /// </summary>
        protected virtual void InitializeTask()
        {
        }


        /// <summary>
        /// Produces item refs and feeds the repository.
        /// </summary>
        protected abstract void Produce();

        /// <summary>
        /// Polling for the available amount of item refs in a given set. This will not force production.
        /// </summary>
        public int GetCurrentCount(int setIndex) => this.sets[setIndex].Count;

        public LoaderHost Host => this.host;

        /// <summary>
        /// Establishes that no item ref producing production will happen after this task finishes.
        /// </summary>
        internal CompletionLockToken RequestDeferredCompletion()
        {
            // Each token holds one count on the completion lock until it is released, delaying
            // deferred completion until then.
            this.AcquireCompletionLock();

            /* Token will hold a single instance of this producer. */
            return new CompletionLockToken(this);
        }

        void ICompletionLock.Release() => this.ReleaseCompletionLock();

        /// <summary>
        /// The returned Enumerators must be disposed, or the completion lock stays held and owner
        /// completion never finishes.
        /// </summary>
        public Enumerators GetEnumerators()
        {
            this.AcquireCompletionLock();
            return new Enumerators(this);
        }

        public readonly struct Enumerators : IDisposable
        {
            private readonly ItemRefProducer owner;

            internal Enumerators(ItemRefProducer owner)
            {
                this.owner = owner;
            }

            public Enumerator GetEnumerator(int setIndex) => new Enumerator(this.owner, setIndex);
            public MultisetEnumerator GetEnumerator<T>(ImmutableArray<T> relations) where T : ItemRelation
            {
                // A default or empty array is rejected here, since a multiset enumerator with no
                // relations would have nothing to cycle over.
                if (relations.IsDefaultOrEmpty)
                    throw new InvalidOperationException("Empty relations cannot be enumerated.");
                var result = new MultisetEnumerator(this.owner);
                result.Init(relations);
                return result;
            }
            public void Dispose() => this.owner.ReleaseCompletionLock();
        }

        public class ItemRef
        {
            private ItemRefProducer owner;

            private IItemRef itemRef;

            private int relationIndex;

            private int arrayIndex;

            /// <summary>
            /// Each ItemRef adds to the lock count, so completion waits until every handed-out ref
            /// is released.
            /// </summary>
            internal ItemRef(ItemRefProducer owner, IItemRef itemRef, int relationIndex, int arrayIndex)
            {
                this.owner = owner;
                this.itemRef = itemRef;
                this.relationIndex = relationIndex;
                this.arrayIndex = arrayIndex;
                owner.PinCompletionLock();
            }

            public IItemRef Ref => itemRef;

            public string Name => itemRef is INamedItemRef named ? named.Filename : null;

            public int RelationIndex => relationIndex;

            internal int ArrayIndex => arrayIndex;

            /// <summary>
            /// The delegate captures its own copy of the owner, so calling it more than once
            /// releases the lock only once; it is separate from Release() on this instance.
            /// </summary>
            public Action GetRelease()
            {
                var theOwner = owner;
                return () => Release(ref theOwner);
            }

            /// <summary>
            /// CompareExchange clears the owner so that racing or repeated releases decrement the
            /// lock count once.
            /// </summary>
            private static void Release(ref ItemRefProducer owner)
            {
                var cowner = owner;
                if (cowner is not null)
                    if (Interlocked.CompareExchange(ref owner, null, cowner) is not null)
                        cowner.ReleaseCompletionLock();
            }

            public void Release()
            {
                Release(ref this.owner);
            }
        }

        public class Enumerator
        {
            private readonly ItemRefProducer owner;
            private readonly int setIndex;
            private IItemRef[] chunk;
            private int index;
            private int count;

            public ItemRef Current;

            internal Enumerator(ItemRefProducer owner, int setIndex)
            {
                this.owner = owner;
                this.setIndex = setIndex;
                index = -1;
            }

            public bool MoveNext()
            {
                // When the buffered chunk runs out, this blocks in GetNextChunk until more refs
                // arrive or production completes.
                if ((++index < count && chunk != null) || owner.GetNextChunk(setIndex, true, ref chunk, ref count))
                {
                    Current = new ItemRef(owner, chunk[index], setIndex, -1);
                    return true;
                }
                else
                {
                    Current = null;
                    // index is stepped back so the next call retries the same position after more
                    // refs are stored.
                    --index;
                    return false;
                }
            }

            public async Task<bool> MoveNextAsync()
            {
                if (++index < count && chunk != null)
                {
                    Current = new ItemRef(owner, chunk[index], setIndex, -1);
                    return true;
                }
                else
                {
                    (chunk, count) = await owner.GetNextChunkAsync(setIndex, true, count, out _).ConfigureAwait(false);

                    if (index < count)
                    {
                        Current = new ItemRef(owner, chunk[index], setIndex, -1);
                        return true;
                    }
                    else
                    {
                        Current = null;
                        --index;
                        return false;
                    }
                }
            }
        }

        public class MultisetEnumerator
        {
            private readonly ItemRefProducer owner;
            private readonly object lck;
            private (IItemRef[], int index, int count, int setIndex)[] enums;
            private int relationCount;
            private int arrayIndex;
            private int globalCount;
            private WaitForVTS vts;

            public ItemRef Current;

            internal MultisetEnumerator(ItemRefProducer owner)
            {
                this.owner = owner;
                // Replaced by the relation count in Init; the enumerator cannot be used before
                // Init runs.
                this.relationCount = owner.sets.Length;
                this.lck = owner.GetEnumLock();
            }

            internal void Init<T>(ImmutableArray<T> relations) where T : ItemRelation
            {
                this.relationCount = relations.Length;
                this.enums = new (IItemRef[], int, int, int)[relationCount];
                for (int i = 0, l = relations.Length; i < l; i++)
                {
                    ItemRelation relation = relations[i];
                    this.enums[i].setIndex = owner.GetSetIndex(relation);
                    this.enums[i].index = -1;
                }
            }

            /* MoveNext is performed in a round robin among set chunks, which are polled in a loop. 
             * All sets must be polled before calling PulseGlobalEnums; otherwise, deadlock is possible. 
             * Infinite loop is avoided acquiring and releasingthe enum lock. */
            public bool MoveNext()
            {
                if (relationCount != 0)
                {
                    var prevArrayIndex = arrayIndex;

                    do
                    {
                        // Each full pass starts from a snapshot of the producer-wide stored total.
                        if (arrayIndex == prevArrayIndex)
                            globalCount = Volatile.Read(ref owner.globalCount);

                        ref var e = ref this.enums[arrayIndex];
                        // Non-blocking fetch, so an empty set does not hold up the other sets in
                        // the round robin.
                        if (++e.index < e.count && e.Item1 != null || owner.GetNextChunk(e.setIndex, false, ref e.Item1, ref e.count))
                        {
                            Current = new ItemRef(owner, e.Item1[e.index], e.setIndex, arrayIndex);
                            ++globalCount;
                            return true;
                        }
                        else
                        {
                            --e.index;
                            if (++arrayIndex == relationCount)
                                arrayIndex = 0;
                        }

                        /* We poll this check after the full array has been processed. */
                    } while (arrayIndex != prevArrayIndex || owner.WaitForItems(lck, globalCount));
                }

                Current = null;
                return false;
            }

            public async Task<bool> MoveNextAsync()
            {
                if (relationCount != 0)
                {
                    var prevArrayIndex = arrayIndex;

                    do
                    {
                        IItemRef[] chunk;
                        int count, index;

                        // Each full pass starts from a snapshot of the producer-wide stored total.
                        if (arrayIndex == prevArrayIndex)
                            globalCount = Volatile.Read(ref owner.globalCount);

                        // The index advances first and is undone below if no ref is available in
                        // this set.
                        index = ++enums[arrayIndex].index;

                        if (index < (count = enums[arrayIndex].count))
                        {
                            if ((chunk = enums[arrayIndex].Item1) != null)
                            {
                                Current = new ItemRef(owner, chunk[index], enums[arrayIndex].setIndex, arrayIndex);
                                ++globalCount;
                                return true;
                            }
                        }

                        // A count of -1 marks a finished set, which is skipped from then on.
                        if (count >= 0)
                        {
                            /* Count is -1 once the set is complete; otherwise the chunk
                             * is retrieved again. */
                            (chunk, count) = await owner.GetNextChunkAsync(enums[arrayIndex].setIndex, false, count, out bool isComplete).ConfigureAwait(false);

                            if (index < count)
                            {
                                enums[arrayIndex].Item1 = chunk;
                                enums[arrayIndex].count = count;
                                Current = new ItemRef(owner, chunk[index], enums[arrayIndex].setIndex, arrayIndex);
                                ++globalCount;
                                return true;
                            }
                            else if (isComplete)
                            {
                                /* This set is over. */
                                enums[arrayIndex].count = -1;
                            }
                        }

                        // Step the index back and move on to the next relation, wrapping around to
                        // 0.
                        --enums[arrayIndex].index;
                        if (++arrayIndex == relationCount)
                            arrayIndex = 0;

                    } while (arrayIndex != prevArrayIndex || await owner.WaitForItemsAsync(globalCount, ref vts).ConfigureAwait(false));
                }

                Current = null;
                return false;
            }
        }

        public abstract int GetSetIndex(ItemRelation relation);


        protected abstract IItemRef CreateItemRef(string filename, out int setIndex);

        protected void ProduceItemRef(string filename)
        {
            if (CreateItemRef(filename, out int setIndex) is IItemRef itemRef)
                StoreItemRef(setIndex, itemRef);
        }

        protected void StoreItemRef(int setIndex, IItemRef itemRef)
        {
            // Setting ForceItems whenever a ref is not fixed means the repository loads the item
            // instead of only building a placeholder.
            const bool loadItem = true;

            ref var set = ref this.sets[setIndex];
            if (!itemRef.IsFixed)
                set.ForceItems |= loadItem;

            // Starts at 8 slots and doubles when full, so adding refs one at a time costs
            // amortized constant time.
            if (set.Refs == null)
                set.Refs = new IItemRef[8];

            else
            {
                var currLength = set.Refs.Length;

                if (set.Count == currLength)
                    Array.Resize(ref set.Refs, currLength << 1);
            }

            // Readers use Count as the bound, so the ref goes into its slot before Count is
            // raised.
            set.Refs[set.Count] = itemRef;
            Volatile.Write(ref set.Count, set.Count + 1);

            /* After adding the item to the array, we need to advance the count for the 
             * volatile write (monotonic) to be on the last one. */

            lock (set.Lock)
            {
                // Any async waiter gets the current array and count, then the source is cleared so
                // later waiters create a new one.
                set.chunkTask?.SetResult((set.Refs, set.Count));
                set.chunkTask = null;
                Monitor.PulseAll(set.Lock);
            }

            // globalCount lets multiset enumerators spot progress in any set since their last
            // wait.
            ++globalCount;

            PulseGlobalEnums();
        }

        /// <summary>
        /// But we still need to wake all the enums in case someone is waiting for a next result.
        /// </summary>
        private void PulseGlobalEnums()
        {
            /* No thread can generate the array while another is accesing it. */
            lock (this.sets)
            {
                if (this.globalEnumLocks != null)
                {
                    foreach (var iter in this.globalEnumLocks)
                    {
                        lock (iter)
                            Monitor.Pulse(iter);
                    }
                }

                if (this.pendingWaitForVTS != null && this.pendingWaitForVTS.Count > 0)
                {
                    foreach (var vts in this.pendingWaitForVTS)
                    {
                        vts.SetResult();
                    }
                    pendingWaitForVTS.Clear();
                }
            }
        }

        /// <summary>
        /// Extra slots reserved when a chunk is not the last one, to reduce resizing on later
        /// appends.
        /// </summary>
        private const int SetBuffer = 4;

        /// <summary>
        /// Array chunk version of the function.
        /// </summary>
        protected void StoreItemRef(int setIndex, bool isLast, ICollection<IItemRef> itemRefs)
        {
            ref var set = ref this.sets[setIndex];

            var count = itemRefs.Count;

            if (set.Refs == null)
                /* The extra 1 - 4 elements we leave as slack are just for performance. */
                set.Refs = new IItemRef[count + (isLast ? 0 : SetBuffer)];

            else
            {
                var currLength = set.Refs.Length;

                int requiredLength = set.Count + count;
                // Example: Count 10, 5 new refs and a 12-slot array give 15 required, so the array
                // grows to 19.
                if (requiredLength > currLength)
                    Array.Resize(ref set.Refs, requiredLength + SetBuffer);
            }

            itemRefs.CopyTo(set.Refs, set.Count);

            /* After adding the items to the array, we need to advance the count for the 
             * volatile write (monotonic) to be on the last one. */
            set.Count += count;

            lock (set.Lock)
            {
                set.chunkTask?.SetResult((set.Refs, set.Count));
                set.chunkTask = null;
                Monitor.PulseAll(set.Lock);
            }

            globalCount += count;

            PulseGlobalEnums();
        }

        /// <summary>
        /// Allows a task to be awaited in order for completion resources to be available.
        /// Preferably, this should not be called before production have been requested through
        /// one of the enumerations or through the <see cref="ProduceAsync"/> method.
        /// </summary>
        private async Task GetDeferredCompletionTask(CancellationToken cancellationToken)
        {
            // A null lock means no enumerator or token ever acquired it, so completion has nothing
            // to wait for.
            var cl = this.completionLock;

            if (cl != null)
            {
                await cl.WaitAsync(cancellationToken).ConfigureAwait(false);
                /* If cancellation has been raised we'll leak a SemaphoreSlim instance. */
                if (!cancellationToken.IsCancellationRequested)
                    cl.Release();
            }
        }

        private SemaphoreSlim completionLock;

        private int lockCount;

        private void PinCompletionLock()
        {
            Interlocked.Increment(ref this.lockCount);
        }

        /// <summary>
        /// The first holder takes the semaphore; later holders only raise the count until it drops
        /// back to zero.
        /// </summary>
        private void AcquireCompletionLock()
        {
            if (this.completionLock == null)
                Interlocked.CompareExchange(ref this.completionLock, new SemaphoreSlim(1), null);

            if (Interlocked.Increment(ref this.lockCount) == 1)
            {
                this.completionLock.Wait();
            }
        }

        private void ReleaseCompletionLock()
        {
            if (Interlocked.Decrement(ref this.lockCount) == 0)
            {
                this.completionLock.Release();
            }
        }

        private void SetComplete()
        {
            // isComplete is set under the sets lock so waiters that check it while holding the
            // lock cannot miss the last wakeup.
            lock (this.sets)
            {
                this.isComplete = true;
                /* We wake all the enumerators here, since no more values will be produced. */
                for (int i = 0, l = this.sets.Length; i < l; ++i)
                {
                    ref var set = ref this.sets[i];
                    lock (set.Lock)
                    {
                        set.chunkTask?.SetResult((set.Refs, set.Count));
                        set.chunkTask = null;
                        /* NB: This call will only perform side-effect assignments when set.CountTask is 
                         * actually awaited, which is not necessarily the case. This is also true 
                         * in the case that no task is actually awaiting for count to be complete. */
                        set.CountTask?.SetResult(set.Count);
                        Monitor.PulseAll(set.Lock);
                    }
                }
                PulseGlobalEnums();
            }
        }

        /// <summary>
        /// A completed producer returns the final count at once; otherwise the task completes only
        /// when production finishes.
        /// </summary>
        internal Task<int> GetCountAsync(int setIndex)
        {
            lock (this.sets)
            {
                /* After being completed this method is still available, but shortcircuits. */
                if (this.isComplete)
                    return Task.FromResult(this.sets[setIndex].Count);

                /* but getting count for a new chunk depends on a CountTask property for the set */
                ref var set = ref this.sets[setIndex];
                lock (set.Lock)
                {
                    if (set.CountTask == null)
                        set.CountTask = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                return set.CountTask.Task;
            }
        }

        private object GetEnumLock()
        {
            var result = new object();
            /* We need the lock for thread safety. */
            lock (this.sets)
            {
                if (this.globalEnumLocks == null)
                    this.globalEnumLocks = new List<object>(1);

                this.globalEnumLocks.Add(result);
            }
            return result;
        }

        private List<object> globalEnumLocks;
        private List<WaitForVTS> pendingWaitForVTS;

        private int globalCount;

        private bool WaitForItems(object lck, int count)
        {
            /* This allows us to release the set lock while waiting. */
            var isLocked = false;
            // Monitor.Enter with the flag lets the sets lock be released before waiting on the
            // enumerator lock while finally still knows whether to exit.
            Monitor.Enter(this.sets, ref isLocked);
            try
            {
                // Sleeps only if nothing new was stored since the caller's last pass; otherwise it
                // returns true so the caller polls again.
                if (globalCount == count)
                {
                    if (this.isComplete)
                        /* This terminates iteration when all is over. Detects completion of parent task too. */
                        return false;

                    /* Parent task not complete, at least one relation has no item yet. */

                    /* Monitor.Wait requires exclusive response from object. */
                    lock (lck)
                    {
                        isLocked = false;
                        Monitor.Exit(this.sets);
                        Monitor.Wait(lck);
                    }
                }
            }
            finally
            {
                if (isLocked)
                    Monitor.Exit(this.sets);
            }

            return true;
        }

        /// <summary>
        /// Reuses one value-task source per enumerator; Reset bumps its version so an older
        /// ValueTask cannot be awaited again.
        /// </summary>
        private ValueTask<bool> WaitForItemsAsync(int count, ref WaitForVTS vts)
        {
            lock (this.sets)
            {
                if (globalCount == count)
                {
                    if (this.isComplete)
                        return new ValueTask<bool>(false);

                    if (this.pendingWaitForVTS == null)
                        this.pendingWaitForVTS = new List<WaitForVTS>(1);

                    if (vts is null)
                        vts = new WaitForVTS();
                    else
                        vts.Reset();

                    pendingWaitForVTS.Add(vts);

                    return new ValueTask<bool>(vts, vts.Version);
                }
            }
            return new ValueTask<bool>(true);
        }

        /// <summary>
        /// chunkSize is the count the caller already has; an equal count means nothing new, and a
        /// larger one returns the current array right away.
        /// </summary>
        private ValueTask<(IItemRef[] refs, int count)> GetNextChunkAsync(int setIndex, bool waitForRefs, int chunkSize, out bool isComplete)
        {
            isComplete = false;

            ref var set = ref this.sets[setIndex];
            var count = Volatile.Read(ref set.Count);

            /* We wait here if count is equal to the previous one and we're not complete. */
            if (chunkSize == count)
                if (this.isComplete)
                {
                    isComplete = true;

                    return new ValueTask<(IItemRef[] refs, int count)>((null, 0));
                }
                else if (waitForRefs == false)
                {
                    /* Work empty, not demanding asynchronous waiting. */
                    return new ValueTask<(IItemRef[] refs, int count)>((null, 0));
                }
                else
                {
                    /* We must wait for refs. */
                    lock (sets[setIndex].Lock)
                    {
                        if (this.isComplete)
                            return new ValueTask<(IItemRef[] refs, int count)>((set.Refs, set.Count));
                        if (set.chunkTask == null)
                            set.chunkTask = new TaskCompletionSource<(IItemRef[] refs, int count)>(TaskCreationOptions.RunContinuationsAsynchronously);
                        return new ValueTask<(IItemRef[] refs, int count)>(set.chunkTask.Task);
                    }
                }
            else
                return new ValueTask<(IItemRef[] refs, int count)>((Volatile.Read(ref set.Refs), count));
        }

        /// <summary>
        /// Continuations run asynchronously so SetResult, called while the sets lock is held, does
        /// not run enumerator code inline.
        /// </summary>
        private class WaitForVTS : IValueTaskSource<bool>
        {
            internal WaitForVTS() {
                core.RunContinuationsAsynchronously = true;
            }

            public short Version => core.Version;

            public void Reset()
            {
                core.Reset();
            }

            public void SetResult()
            {
                core.SetResult(true);
            }

            public ValueTaskSourceStatus GetStatus(short token) => core.GetStatus(token);

            public void OnCompleted(Action<object> continuation, object state, short token, ValueTaskSourceOnCompletedFlags flags) => core.OnCompleted(continuation, state, token, flags);

            public bool GetResult(short token) => core.GetResult(token);

            ManualResetValueTaskSourceCore<bool> core = new ManualResetValueTaskSourceCore<bool>();
        }
    }
}
