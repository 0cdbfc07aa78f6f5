/*
 * A container builder takes an update made of the previous item's id and a new item builder, run
 * asynchronously with an exception handler and cancellation.
 */
namespace Zenletia.Common.Store;

using Zenletia.Common.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

[CLSCompliant(true)]
public interface IItemContainerBuilder
{
    /// <summary>
    /// The public modifier on an interface member is allowed and changes nothing.
    /// </summary>
    public Task UpdateAsync(UniqueId prevId, RepositoryItemBuilder newItem, ExceptionHandler exceptionHandler, CancellationToken cancellationToken);
}
