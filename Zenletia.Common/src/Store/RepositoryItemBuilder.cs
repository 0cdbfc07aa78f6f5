using System;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store;

/// <summary>
/// Collects the changes to an item, new or started from an origin, and builds the item once. When
/// nothing changed, Build returns the origin itself.
/// </summary>
public abstract class RepositoryItemBuilder
{
    protected readonly RepositoryItem origin;
    protected readonly string name;
    private readonly SemaphoreSlim lockObj = new(1);
    private RepositoryItem result;

    protected RepositoryItemBuilder(string name) => this.name = name;

    protected RepositoryItemBuilder(RepositoryItem origin)
    {
        this.origin = origin;
        name = origin.GetItemName();
    }

    public RepositoryItem Origin => origin;

    public string Name => name;

    protected abstract bool IsModified();

    protected abstract RepositoryItem CreateNewItem();

    protected virtual Task<RepositoryItem> CreateNewItemAsync(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        => Task.FromResult(CreateNewItem());

    /// <summary>
    /// An async builder makes its item only through CreateNewItemAsync.
    /// </summary>
    protected virtual bool IsAsync => false;

    protected virtual bool Lock()
    {
        lockObj.Wait();
        return true;
    }

    protected virtual Task LockAsync(CancellationToken cancellationToken) => lockObj.WaitAsync(cancellationToken);

    protected virtual void UnLock() => lockObj.Release();

    /// <summary>
    /// A built builder takes no more changes.
    /// </summary>
    protected void CheckState()
    {
        if (result != null)
            throw new InvalidOperationException("The item has already been built.");
    }

    public RepositoryItem Build()
    {
        if (IsAsync)
            return BuildAsync().GetAwaiter().GetResult();
        Lock();
        try
        {
            return result ??= origin != null && !IsModified() ? origin : CreateNewItem();
        }
        finally
        {
            UnLock();
        }
    }

    public async Task<RepositoryItem> BuildAsync(ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    {
        await LockAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return result ??= origin != null && !IsModified() ? origin
                : await CreateNewItemAsync(exceptionHandler, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            UnLock();
        }
    }
}
