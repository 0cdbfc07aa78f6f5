/*
 * Parses a source into an AST root of type T from a file path, a stream, a scanner buffer, or
 * through the repository loader interface. Every entry point calls Init with a name, a buffer and
 * a cancellation token before the abstract ParseSource, which reads the state Init sets up. A
 * cancellation raised by the caller's own token becomes an empty result instead of an exception,
 * while any other exception propagates.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Common.Tools.Parser
{
    using Zenletia.Common.Store;
    using Zenletia.Parsers.Coco;

    public abstract class BaseParser<T> : BaseParser, IRepoLoader where T : AST.AstSource
    {
        protected abstract T ParseSource();

        protected BaseParser(int identKind) : base(identKind)
        {
        }

        #region Parse Methods

        /// <summary>
        /// The file is opened read-only and disposed when this method returns, after the stream
        /// overload has finished parsing it.
        /// </summary>
        public T Parse(string name, Encoding encoding = null, 
            Func<Encoding> getDefaultEncoding = null, CancellationToken cancellationToken = default)
        {
            using var file = new FileStream(name, FileMode.Open, FileAccess.Read);
            return Parse(name, file, encoding, getDefaultEncoding, cancellationToken);
        }

        public T Parse(string name, Stream input, Encoding encoding = null,
            Func<Encoding> getDefaultEncoding = null, CancellationToken cancellationToken = default)
        {
            // The default-encoding delegate is passed by in as state to a non-capturing lambda
            // that invokes it; when no delegate is given, no callback is passed at all.
            using var buffer = Parsers.Coco.Buffers.StreamBuffer.Create(input, encoding, GetBufferSize(input.Length),
                StreamBufferServices.Instance, getDefaultEncoding != null ? d => d() : null, in getDefaultEncoding);
            return Parse(name, buffer, cancellationToken);
        }

        public T Parse(string name, Buffer buffer, CancellationToken cancellationToken = default)
        {
            Init(name, buffer, cancellationToken);
            // Only cancellation through this call's own token is caught, and it yields default
            // (null for T); an OperationCanceledException from any other token propagates.
            try
            {
                return ParseSource();
            }
            catch (OperationCanceledException e) when(e.CancellationToken == cancellationToken)
            {
            }
            return default;
        }
        #endregion

        #region IRepoLoader implementation

        /// <summary>
        /// Overridable; the default serves items from the file system.
        /// </summary>
        public virtual IItemSourceStore SourceStore => FileSystemItemSourceStore.Instance;

        /// <summary>
        /// Chooses a buffer by the runtime type of context.content: null reads the item from the
        /// repository's file system, a Stream is read directly, and a string goes into a string
        /// buffer. Any other type throws InvalidOperationException, which is not caught here. A
        /// cancelled load still returns true, with a result that holds a null item.
        /// </summary>
        bool IRepoLoader.Load(string itemName, in LoadContext context, out LoaderResult result)
        {
            T astSource = default;
            try
            {
                if (context.content is null)
                {
                    using var file = context.repo.FileSystem.OpenFileStream(itemName, FileMode.Open, FileAccess.Read, FileShare.Read,
                        1, FileOptions.SequentialScan, false);
                    using var buffer = Parsers.Coco.Buffers.StreamBuffer.Create(file, Loader.GetEncoding(context.host, itemName),
                        GetBufferSize(file.Length), StreamBufferServices.Instance,
                        host => Loader.GetDefaultEncoding(host), in context.host);
                    Init(itemName, buffer, context.cancellationToken);
                    astSource = ParseSource();
                }
                else if (context.content is Stream stream)
                {
                    using var buffer = Parsers.Coco.Buffers.StreamBuffer.Create(stream, Loader.GetEncoding(context.host, itemName),
                        GetBufferSize(stream.Length), StreamBufferServices.Instance,
                        host => Loader.GetDefaultEncoding(host), in context.host);
                    Init(itemName, buffer, context.cancellationToken);
                    astSource = ParseSource();
                }
                else if (context.content is string text)
                {
                    using var textBuffer = new Parsers.Coco.Buffers.StringBuffer(text);
                    Init(itemName, textBuffer, context.cancellationToken);
                    astSource = ParseSource();
                }
                else
                    throw new InvalidOperationException(context.content.GetType().FullName + " is not a known content type.");

                // When the parse left a location store, the result carries it along with the AST.
                result = locationStore is not null 
                    ? new LoaderResult(astSource, locationStore) 
                    : new LoaderResult(astSource);
            }
            catch (OperationCanceledException e) when(e.CancellationToken == context.cancellationToken)
            {
                result = new LoaderResult((IRepositoryItem)null);
            }
            // Reset runs after both the success path and the cancellation path.
            Reset();
            return true;
        }

        Task<LoaderResult> IRepoLoader.LoadAsync(string itemName, in LoadContext context) => null;

        #endregion

    }
}
