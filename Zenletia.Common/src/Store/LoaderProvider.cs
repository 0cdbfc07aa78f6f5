using System.Collections.Generic;
namespace Zenletia.Common.Store
{
	/// <summary>
	/// Defines a base class for loading services.
	/// </summary>
	public abstract class LoaderProvider
	{
		/// <summary>
		/// Gets the supported extensions.
		/// </summary>
		protected internal abstract IEnumerable<string> SupportedExtensions { get; }

		/// <summary>
		/// Creates the loader for the specific repository.
		/// </summary>
		protected abstract IRepoLoader CreateLoader(string itemName, Repository repo, LoaderHost host);

		/// <summary>
		/// Returns null unless a provider overrides it.
		/// </summary>
		protected internal virtual string Flavor => null;

		/// <summary>
		/// Items come from the file system unless a provider overrides this.
		/// </summary>
		public virtual IItemSourceStore SourceStore => FileSystemItemSourceStore.Instance;

		/// <summary>
		/// Prepares loaders for the specified repository.
		/// </summary>
		/// <returns>A loader for the specified repository.</returns>
		internal IRepoLoader GetLoader(string itemName, Repository repo, LoaderHost host) => CreateLoader(itemName, repo, host);

		/// <summary>
		/// Hook for providers to prepare a host; it does nothing by default.
		/// </summary>
		protected internal virtual void InitializeHost(LoaderHost host) { }
	}
}
