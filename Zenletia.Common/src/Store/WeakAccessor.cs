/*
 * Refers to an item through a weak reference while keeping its UniqueId strongly, so the id
 * survives after the item is collected. It reports the Loaded state, takes its name from the
 * target only while the target is alive and returns null after collection, and like UniqueId
 * resolves to a repository version through FixItemVersion while item access throws
 * NotSupportedException.
 */
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Common.Store
{
    class WeakAccessor : WeakReference, IItemAccessor
    {
        internal UniqueId id;
        public WeakAccessor(IRepositoryItem target, UniqueId id)
            : base(target)
            => this.id = id;

        public UniqueId Id => id;
        string IItemAccessor.Name => Target is IRepositoryItem item ? item.GetItemName() : null;
        RefState IItemAccessor.State => RefState.Loaded;
        /// <summary>
        /// Compares enum values numerically: any requiredState at or above Fixed yields Fixed,
        /// anything lower yields Any.
        /// </summary>
        RefState IItemAccessor.Pending(RefState requiredState)
            => requiredState >= RefState.Fixed ? RefState.Fixed : RefState.Any;
        DateTime IItemAccessor.LastWriteTimeUtc => new DateTime(0, DateTimeKind.Utc);
        ItemKey.Token IItemAccessor.Key => throw new NotSupportedException();
        /// <summary>
        /// A direct cast of Target: null once the item is collected, and InvalidCastException if
        /// the live target is not a T.
        /// </summary>
        T? IItemAccessor.GetCachedItem<T>() where T : class => (T?)Target;

        void IItemAccessor.Load(ref ItemRef itemRef, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) { }
        Task IItemAccessor.LoadAsync<TLocation>(in TLocation refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => Task.CompletedTask;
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

        /// <summary>
        /// Target is read once, so the returned item and the result agree even if collection
        /// happens in between.
        /// </summary>
        public bool TryGetTarget(out object item) => (item = Target) != null;
    }
}
