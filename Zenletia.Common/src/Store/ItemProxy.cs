/*
 * Keeps what is needed to resolve an item reference later: the reference, repository, loader host
 * and relation. GetAsync resolves the item through the reference. When a release callback was
 * supplied, the callback runs after that retrieval ends.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using Zenletia.Common.Store;
using System.Threading.Tasks;
using System.Threading;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
    #region Proxy support

    /// <summary>
    /// A temporary reference to a Repository item.
    /// </summary>
    public class ItemProxy
    {
        private readonly IItemRef itemRef;
        private readonly Repository repo;
        private readonly LoaderHost host;
        public readonly ItemRelation Relation;
        /// <summary>
        /// A callback to be invoked when the <see cref="GetAsync"/> method is called on this instance.
        /// </summary>
        private readonly Action release;

        internal ItemProxy(IItemRef itemRef, Repository repo, LoaderHost host, ItemRelation relation, Action release)
        {
            this.itemRef = itemRef;
            this.repo = repo;
            this.host = host;
            this.Relation = relation;
            this.release = release;
        }

        public UInt32 RefId => this.itemRef.RefId;

        /// <summary>
        /// With no release callback, the reference's own task is returned directly and no wrapping
        /// async method is involved.
        /// </summary>
        public Task<IRepositoryItem> GetAsync(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
            => release != null ? WithRelease(exceptionHandler, cancellationToken) : this.itemRef.GetItemAsync(repo, exceptionHandler, cancellationToken, host);

        private async Task<IRepositoryItem> WithRelease(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            try
            {
                // Because of ConfigureAwait(false), the release callback may run on a thread-pool
                // thread rather than in the caller's context.
                return await this.itemRef.GetItemAsync(repo, exceptionHandler, cancellationToken, host).ConfigureAwait(false);
            }
            finally
            {
                // Placed in finally so the callback also runs when retrieval throws or is
                // cancelled.
                release();
            }
        }
    }
    #endregion
}
