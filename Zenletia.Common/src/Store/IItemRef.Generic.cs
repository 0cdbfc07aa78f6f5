/*
 * Typed reference to a repository item, where T must be a class implementing IRepositoryItem; it
 * offers an Item property plus blocking and async getters that take an exception handler and
 * cancellation.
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
public interface IItemRef<T> : IItemRef where T : class, IRepositoryItem
{
    T Item { get; }
    T GetItem(ExceptionHandler exceptionHandler, CancellationToken cancellationToken);
    Task<T> GetItemAsync(ExceptionHandler exceptionHandler, CancellationToken cancellationToken);
}
