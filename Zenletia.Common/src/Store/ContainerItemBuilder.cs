/*
 * Extends the repository item builder so it can be updated from a related item's builder. The
 * explicit IItemContainerBuilder method forwards to a protected abstract UpdateAsync, so derived
 * classes implement the update without making it public.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
    public abstract class ContainerItemBuilder : RepositoryItemBuilder, IItemContainerBuilder
    {
        protected abstract Task UpdateAsync(uint refId, RepositoryItemBuilder itemInstance, ItemRelation relation, ExceptionHandler exceptionHandler, CancellationToken cancellationToken);
        protected ContainerItemBuilder(String name)
            : base(name)
        {
        }

        protected ContainerItemBuilder(RepositoryItem origin)
            : base(origin)
        {
        }

        Task IItemContainerBuilder.UpdateAsync(uint refId, RepositoryItemBuilder itemInstance, ItemRelation relation, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => UpdateAsync(refId, itemInstance, relation, exceptionHandler, cancellationToken);
    }
}
