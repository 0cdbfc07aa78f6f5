using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Zenletia.Common.Store;
using System.Threading.Tasks;
using System.Threading;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
    public class RepositoryWorkingSet<TItemName, TItem>
        where TItem : class, IRepositoryItem
    {
        /// <summary>
        /// IF this optional array is provided, it will be released (set to null) after the initial
        /// working set has been built (after the first call to ForEach).
        /// </summary>
        private TItemName[] inputItems;

        /// <summary>
        /// If iput items are specified, this keeps track of the refs, which can be used to later retrieve item from the repository.
        /// If no item is available on store, the first entry is produced and stored anyway.
        /// </summary>
        private UniqueId[] workingSet;

        /// <summary>
        /// This function retrieves item from the source paths or by other means if cannot be loaded from the repository.
        /// </summary>
        private readonly Func<TItemName, Task<TItem>> loadItem;

        /*
        The design for this type allows the following scenarios:
        1. Work out items from a collection source IEnumerable<TItemName> and a 
           function to retrieve item by name: TItem=IRepositoryItem.
        2. Same as in scenario 1, but using a more specific type that will be 
           load from the store via the use of the loadItem function.

        TItem is the type returned from the repository, but the working set can be created 
        from instances that are not yet stored in the repository.
        */

        public RepositoryWorkingSet(IEnumerable<TItemName> inputItems, Func<TItemName, Task<TItem>> loadItem)
        {
            // With null input items the working set stays null and ForEachAsync fails on its
            // length.
            if (inputItems != null)
            {
                this.inputItems = inputItems.ToArray();
                this.workingSet = new UniqueId[this.inputItems.Length];
            }
            this.loadItem = loadItem;
        }

        /// <summary>
        /// Processes each item of the working set, loading it when needed and storing the
        /// updated item built by <paramref name="work"/>.
        /// </summary>
        /// <param name="exceptionHandler">If provided, is called when a non-critical exception is produced during processing.</param>
        /// <param name="cancellationToken"></param>
        /// <param name="work">Delegate invoked to process each item.</param>
        public async Task ForEachAsync(Repository repo, ExceptionHandler exceptionHandler, CancellationToken cancellationToken, Func<TItem, Task<RepositoryItemBuilder>> work)
        {
            var releaseInputItems = true;
            // Entries are handled in order; cancellation stops before the next entry and keeps the
            // input names.
            for (int i = 0; !cancellationToken.IsCancellationRequested && i < workingSet.Length; ++i)
            {
                var id = workingSet[i];
                TItem storedItem = default;
                if (UniqueId.IsDefault(id))
                {
                    // With no id yet, the item is loaded by name through the load function.
                    storedItem = await loadItem(inputItems != null ? inputItems[i] : default).ConfigureAwait(false);
                }
                else
                {
                    var ret = await repo.RetrieveAsync(id, exceptionHandler, cancellationToken).ConfigureAwait(false);
                    if (ret != null)
                    {
                        storedItem = ret as TItem;
                        // A stored item of another type is an error rather than a skip, since
                        // writing back would replace it.
                        if (storedItem == null)
                            throw new InvalidOperationException("Repository item '" + ret.GetItemName() + "' is not of the requested type: " + typeof(TItem).Name + ".");
                    }
                }

                if (storedItem != null)
                {
                    if (UniqueId.IsDefault(id))
                        workingSet[i] = storedItem.Id;
                    var item = await work(storedItem).ConfigureAwait(false);
                    if(item != null)
                    {
                        var updated = item.Build();
                        // The id is always updated, since a rebuilt item may carry a new id.
                        workingSet[i] = updated.Id;
                        if(updated != storedItem)
                            await repo.StoreAsync(updated).ConfigureAwait(false);
                        continue;
                    }
                }

                // Input names are kept when any entry got no item or produced no builder, so a
                // later call can load them again.
                releaseInputItems = false;
            }

            if (releaseInputItems)
            {
                inputItems = null;
            }
        }
    }

    public class RepositoryWorkingSet<TItemName> : RepositoryWorkingSet<TItemName, IRepositoryItem>
    {
        public RepositoryWorkingSet(IEnumerable<TItemName> inputItems, Func<TItemName, Task<IRepositoryItem>> loadItem) : base(inputItems, loadItem)
        {
        }
    }
}
