using System;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;
using System.IO;

namespace Zenletia.Common.Store;

public static class ContainerExt {

  public static async Task<IRepositoryItem> LoadContainerAsync(this Repository repo, string itemName, LoaderHost host, RetrieveFlags flags = RetrieveFlags.LatestSuitable, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default(CancellationToken)) {
    using var loaderHost = LoaderHost.Pin(host);

    // Creates an empty file when none exists, so that the retrieve call has something to open.
    // OpenOrCreate leaves a file that already exists in the repository file system untouched.
    if (!File.Exists(itemName)) {
      using (var stream = repo.FileSystem.OpenFileStream(itemName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)) { }
    }

    // The captured context is kept, so the caller continues on its original context.
    return await repo.RetrieveAsync(itemName, flags, host, exceptionHandler: exceptionHandler, cancellationToken: cancellationToken).ConfigureAwait(true);
  }

  public static async Task<IRepositoryItem> LoadContainerAsync(this Repository repo, UniqueId itemId, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default(CancellationToken)) {
    return await repo.RetrieveAsync(itemId, exceptionHandler: exceptionHandler, cancellationToken: cancellationToken).ConfigureAwait(false);
  }
}
