/*
 * Loads a composite item's parts through an IPartProducer and acts as its consumer. Each consumed
 * source is wrapped as the item reference in slot 0 and also stored in the repository.
 * CompleteAsync waits for those stores before the base completion runs.
 */
using Zenletia.Common.AST;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Common.Store
{
    /// <seealso cref="Zenletia.Common.Store.ItemRefProducer" />
    internal class CompositeItemPartProducer : ItemRefProducer, IPartConsumer<LoaderResult>
    {
        private readonly Repository repo;
        private readonly IPartProducer<LoaderResult> partProducer;
        
        private List<Task> tasks;

        internal CompositeItemPartProducer(string itemFile, Encoding encoding, Tools.ExceptionHandler exceptionHandler, CancellationToken cancellationToken, Repository repo, IPartProducer<LoaderResult> partProducer): base(itemFile, encoding, (RepositoryItem)null, 1, exceptionHandler, cancellationToken) {
            this.repo = repo;
            this.partProducer = partProducer;
        }

        /// <summary>
        /// The task list must exist before producing starts, because Consume adds to it.
        /// </summary>
        protected override void Produce() {
            this.tasks = new List<Task>();
            this.partProducer.Produce(this);
        }

        void IPartConsumer<LoaderResult>.Consume(LoaderResult result) {   
            var source = (IAstSource)result.Get(out var partItems);
            var sourceRef = new AstSourceRef(source);

            // Every consumed result writes slot 0; GetSetIndex also always reports slot 0.
            this.StoreItemRef(0, sourceRef);
            if (partItems != null) {
                // Part items from index 1 on are stored synchronously; the source itself is stored
                // asynchronously below.
                for (int i = 1, ct = partItems.Length; i < ct; i++) {
                    this.repo.Store(partItems[i], this.exceptionHandler, this.cancellationToken);
                }
            }
            this.tasks.Add(this.repo.StoreAsync((IRepositoryItem)source, this.exceptionHandler, this.cancellationToken));
        }

        /// <summary>
        /// Awaits every pending source store first, so a failed store surfaces before the base
        /// completion.
        /// </summary>
        public override async Task CompleteAsync() {
            if (this.tasks != null) {
                await Task.WhenAll(this.tasks).ConfigureAwait(false);
            }
            await base.CompleteAsync().ConfigureAwait(false);
        }


        /// <summary>
        /// File-based reference creation is not supported; references come only from consumed
        /// results.
        /// </summary>
        protected override IItemRef CreateItemRef(string filename, out int setIndex) =>
            throw new NotSupportedException();

        public override int GetSetIndex(ItemRelation relation) => 0;
    }
}
