/*
 * A repository item that may complete later: IsComplete reports its state,
 * RequestDeferredCompletion hands out a lock token, and CompleteAsync completes it with an
 * exception handler and cancellation; ICompletionLock exposes Release.
 */
namespace Zenletia.Common.Store;

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;

[CLSCompliant(true)]
public interface IAsyncItem : IRepositoryItem
{
    bool IsComplete { get; }

    CompletionLockToken RequestDeferredCompletion();
    Task CompleteAsync(ExceptionHandler exceptionHandler, CancellationToken cancellationToken);
}

internal interface ICompletionLock
{
    void Release();
}
