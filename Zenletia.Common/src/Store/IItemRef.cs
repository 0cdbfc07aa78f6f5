using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
    /// <summary>
    /// Represents a reference to an item in the repository.
    /// </summary>
    /// <remarks>
    /// An Item reference is a lightweight object that points to a Item in the repository.
    /// It can be resolved (loaded or created) by the repository.
    /// Item references are useful for establishing relationships between
    /// items in a language-independent manner.
    /// In language-dependent scenario, item references are contained by other Item proxies.
    /// </remarks>
    public interface IItemRef
    {
        /// <summary>
        /// Unique identifier of the referenced Item.
        /// </summary>
        UniqueId Id { get; }
        /// <summary>
        /// The name corresponding to the referenced Item.
        /// This value might vary depending on the context.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Current resolution state of this reference.
        /// </summary>
        RefState State { get; }
        /// <summary>
        /// Inform the repository that this reference exists.
        /// </summary>
        /// <remarks>
        /// This method is called so the repository knows this proxy must be resolved.
        /// It may be called repeatedly with different repositories, in which case the proxy will be resolved in all those repositories.
        /// This also is what allows items to contain references to other items and if those items are saved through serialization.
        /// The order repository are passed is important, as the repository will be used to resolve the reference in the same order.
        /// Loading will require the a valid repository to be passed which will take precedence over the repository used to save the reference.
        /// </remarks>
        void Load(Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken);
        /// <summary>
        /// Asynchronously inform the repository that this reference exists.
        /// </summary>
        /// <remarks>
        /// This method is called so the repository knows this proxy must be resolved.
        /// It may be called repeatedly with different repositories, in which case the proxy will be resolved in all those repositories.
        /// This also is what allows items to contain references to other items and if those items are saved through serialization.
        /// The order repository are passed is important, as the repository will be used to resolve the reference in the same order.
        /// Loading will require the a valid repository to be passed which will take precedence over the repository used to save the reference.
        /// </remarks>
        Task LoadAsync<TProxy>(TProxy refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where TProxy : IRefProxy;
        /// <summary>
        /// Resolve any hierarchy needed by this Item reference.
        /// </summary>
        void Fix(Repository repo, ExceptionHandler exceptionHandler);
        /// <summary>
        /// Asynchronously resolve any hierarchy needed by this Item reference.
        /// </summary>
        Task FixAsync<TProxy>(TProxy proxy, Repository repo, ExceptionHandler exceptionHandler) where TProxy : IRefProxy;
        /// <summary>
        /// Called after Load and Fix to finish resolving the reference.
        /// </summary>
        void Complete();
        /// <summary>
        /// Asynchronous form of Complete.
        /// </summary>
        Task CompleteAsync();

        /// <summary>
        /// Item references are not designed to hold any other information other than unique identifiers.
        /// However, they have special cases that can be labeled as an accessor if the unique identifier is not available.
        /// A typical case is when the Id for the referenced Item is not yet known. One reason for this is that the system is in the process of creating or loading the referenced Item.
        /// The system uses a temporary identifier to store the reference. Once the referenced item is created, and its actual Id is generated, it must replace the temporary identifier in all references.
        /// </summary>
        /// <returns>Always returns <see langword="null"/>.</returns>
        public object? Accessor => null;
    }

}
