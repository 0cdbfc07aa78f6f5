/*
 * Bundles the content being loaded with the repository, loader host, exception handler and
 * cancellation token, so loaders receive them as one read-only value. Only code in this assembly
 * can construct it.
 */
using Zenletia.Common.Tools;
using System.Threading;

namespace Zenletia.Common.Store
{
	public readonly struct LoadContext
	{
		public readonly LoaderHost host;
		public readonly Repository repo;
		public readonly ExceptionHandler exceptionHandler;
		public readonly CancellationToken cancellationToken;
		public readonly object content;

		internal LoadContext(object content, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
		{
			this.content = content;
			this.repo = repo;
			this.host = host;
			this.exceptionHandler = exceptionHandler;
			this.cancellationToken = cancellationToken;
		}
	}
}
