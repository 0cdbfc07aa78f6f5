/*
 * Adds a bounded connection pool and object-file bookkeeping on top of SqlStorage for one concrete
 * connection type. Init creates the first connection, runs Initialize on it and parks it in the
 * queue. GetConnection then hands out queued connections, creates new ones up to the
 * EF_STORE_MAXPOOL cap, or blocks until ReleaseConnection returns one. Object files come from
 * filePool through GetFileId, are written by Serialize at the offset it yields, and go back
 * through ReleaseFileId, which requeues a file for reuse or retires an oversized transient one for
 * DeleteRetiredFile. Deserialize and DeserializeAsync read one item back from a file id and
 * offset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
    public abstract class SqlStorage<TConnection> : SqlStorage
        where TConnection : SqlStorage.SqlConnection
    {
        /// <summary>
        /// Read once per closed generic type from EF_STORE_MAXPOOL; caps how many connections
        /// GetConnection may ever create.
        /// </summary>
        static readonly int maxPoolSize;

        readonly Queue<TConnection> connPool;
        /// <summary>
        /// Counts connections created so far, including checked-out ones; GetConnection compares it
        /// with maxPoolSize before making another.
        /// </summary>
        int connPoolSize = 1; // This instance should be added to the pool

        static SqlStorage()
        {
            var size = Environment.GetEnvironmentVariable("EF_STORE_MAXPOOL");
            // Missing, unparsable or non-positive values give 1: "4" yields 4, while "0" or "abc"
            // yields 1, which leaves only the connection made by Init.
            maxPoolSize = size != null && int.TryParse(size, out var s) && s > 0 ? s : 1;
        }

        protected SqlStorage(CompositionContainer container, Dictionary<string, string> args)
            : base(container, args)
        {
            connPool = new Queue<TConnection>();
        }

        protected override void Init()
        {
            base.Init();
            // The first connection is built directly rather than through GetConnection, matching
            // the starting connPoolSize of 1.
            TConnection conn = CreateConnection();
            // If Initialize or the release throws, the filter disposes the connection and returns
            // false, so the exception propagates unchanged and the empty catch body never runs.
            try
            {
                Initialize(conn);
                ReleaseConnection(ref conn);
            }
            catch when (Dispose(conn))
            {
            }
        }

        protected override void DisposeImpl()
        {
            foreach (TConnection conn in connPool)
                conn.Dispose();
            base.DisposeImpl();
        }

        /// <summary>
        /// Picks a file to write into for the given flags and reports where writing starts. A
        /// released File from the used queue comes first, with offset -1 meaning append at the
        /// current end; otherwise an (id, length) pair from available is used with offset set to
        /// that length; if neither exists, getFileId(context, flags) supplies a new id and offset
        /// is -1. Example: available holding (7, 1024) yields file 7 with offset 1024.
        /// </summary>
        protected File GetFileId<T>(FileFlags flags, out long offset, T context, Func<T, FileFlags, uint> getFileId)
        {
            // An id still 0 after the lock means no available entry was taken.
            var (id, length) = default((uint, long));
            lock (filePool)
            {
                // Taken by ref so the lazy queue creation and the reset of available change the
                // pool entry itself, not a copy.
                ref var pool = ref filePool[GetPoolIndex(flags)];
                // The used queue is created here on first request; ReleaseFileId enqueues into it
                // without a null check, so it relies on an earlier GetFileId for the same flags.
                var used = pool.used ??= new Queue<File>();
                if (used.Count > 0)
                {
                    offset = -1;
                    return used.Dequeue();
                }
                if (pool.available != null)
                {
                    (id, length) = pool.available.Dequeue();
                    // An emptied available queue is dropped so later calls skip it.
                    if (pool.available.Count == 0)
                        pool.available = null;
                }
            }
            if (id == 0)
            {
                offset = -1;
                // The callback runs after the lock is released, so filePool is not held while a
                // new id is obtained.
                id = getFileId(context, flags);
            }
            else
                offset = length;
            // Ids taken from available or the callback get a fresh File whose object filename is
            // resolved for writing.
            return new File { id = id, objFilename = GetObjFilename(id, write: true) };
        }

        /// <summary>
        /// Returns a File after writing; endOffset is where its data now ends. A transient file
        /// that has reached TransientFileMaxSize goes into retiredFiles and is not reused, so
        /// IsRetired reports it and DeleteRetiredFile can remove it; every other file goes back on
        /// the used queue, where the next GetFileId for the same flags hands it out to append at
        /// its end.
        /// </summary>
        protected void ReleaseFileId(File file, FileFlags flags, long endOffset)
        {
            // A File whose objFilename was never set did not come from GetFileId and is rejected.
            if (String.IsNullOrEmpty(file.objFilename))
                throw new InvalidOperationException("Cannot release an unitialized file.");
            lock (filePool)
            {
                if (flags == FileFlags.Transient && endOffset >= TransientFileMaxSize)
                {
                    retiredFiles.Add(file.id);
                }
                else
                {
                    ref var pool = ref filePool[GetPoolIndex(flags)];
                    pool.used.Enqueue(file);
                }
            }
        }

        protected bool IsRetired(uint fileId)
        {
            lock (filePool)
            {
                return retiredFiles.Contains(fileId);
            }
        }

        /// <summary>
        /// Forgets a retired id in both retiredFiles and objFilenameCache, then deletes its object
        /// file.
        /// </summary>
        protected void DeleteRetiredFile(uint fileId)
        {
            // The path is resolved before the cache entry is removed below.
            string path = GetObjFilename(fileId, write: false);
            lock (filePool)
            {
                retiredFiles.Remove(fileId);
            }
            lock (objFilenameCache)
            {
                objFilenameCache.Remove(fileId);
            }
            // IO and permission failures are swallowed, so the file can stay on disk while the id
            // is no longer tracked as retired.
            try
            {
                System.IO.File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Writes one item into the file at offset and returns its byte length. A negative offset
        /// means append: it is replaced through ref with the file's current end, so the caller
        /// learns where the item starts. If the serializer reports false, or anything throws, the
        /// file is cut back to offset so no partial item remains; on false, length is 0.
        /// </summary>
        protected bool Serialize(IRepositoryItem item, File file, ref long offset, CancellationToken cancellationToken, out uint length)
        {
            // FileShare.Read lets readers open the same file while this writer holds it.
            using var stream = fileSystem.OpenFileStream(file.objFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, BufferSize, FileOptions.None);
            if (offset < 0)
                offset = stream.Seek(0, SeekOrigin.End);
            else
                stream.Seek(offset, SeekOrigin.Begin);
            try
            {
                if (serializer.Serialize(item, stream, cancellationToken, raiseInitContext, raiseDoneContext))
                {
                    stream.Flush();
                    // Bytes written since offset; the checked cast throws OverflowException above
                    // uint.MaxValue, which the catch below also handles by truncating. Example:
                    // offset 1024 and end position 1300 give 276.
                    length = checked((uint)(stream.Position - offset));
                    return true;
                }
                stream.SetLength(offset);
                length = 0;
                return false;
            }
            catch (Exception e)
            {
                try
                {
                    // Truncation errors are ignored so the original exception is the one rethrown.
                    stream.SetLength(offset);
                }
                catch {}
                // The item name and file name are attached to the exception's Data, then throw
                // keeps the original stack.
                e.Data["ItemName"] = item.GetItemName();
                e.Data["ObjFilename"] = file.objFilename;
                throw;
            }
        }

        /// <summary>
        /// Reads one item from fileId at offset. Cancellation always propagates; any other
        /// exception is tagged through SetData and passed to exceptionHandler, and if the handler
        /// returns true the method returns null instead of throwing.
        /// </summary>
        protected object? Deserialize(string itemName, uint fileId, long offset, Action<SerializerContext>? init, Action<SerializerContext>? done, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            // FileShare.ReadWrite allows a writer to keep the file open during the read;
            // asynchronous file options follow the UseAsyncIO setting.
            using var stream = fileSystem.OpenFileStream(GetObjFilename(fileId, write: false), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufferSize,
                (UseAsyncIO ? FileOptions.Asynchronous : FileOptions.None) | FileOptions.SequentialScan);
            stream.Position = offset;
            try
            {
                return serializer.Deserialize(stream, cancellationToken, init, done);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e) when (exceptionHandler(this, e.SetData("Deserialize", itemName, default, RepositoryOperation.Deserializing)))
            {
                return null;
            }
        }

        /// <summary>
        /// Async read of one item: the stream is positioned at offset and wrapped in a StreamBuffer
        /// limited to length bytes. Unlike Deserialize it has no exception filter, so failures
        /// reach the awaiting caller.
        /// </summary>
        protected async Task<object?> DeserializeAsync(string itemName, uint fileId, long offset, uint length, Action<SerializerContext>? init, Action<SerializerContext>? done, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            using var fileStream = fileSystem.OpenFileStream(GetObjFilename(fileId, write: false), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
            fileStream.Position = offset;
            var streamBuffer = StreamBuffer.FromStream(fileStream, length);
            return await serializer.DeserializeAsync(streamBuffer, cancellationToken, init, done).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a queued connection if there is one; otherwise reserves a slot by incrementing
        /// connPoolSize while below maxPoolSize, or waits on the connPool monitor until
        /// ReleaseConnection pulses. Creation and Open happen after the lock is released, and if
        /// Open throws the filter disposes the connection while the exception propagates.
        /// </summary>
        protected TConnection GetConnection()
        {
            lock (connPool)
            {
                // The loop re-checks the queue after each wake-up, since another thread may
                // already have taken the returned connection.
                while (true)
                {
                    if (connPool.Count > 0)
                        return connPool.Dequeue();
                    if (connPoolSize < maxPoolSize)
                    {
                        ++connPoolSize;
                        break;
                    }
                    Monitor.Wait(connPool);
                }
            }
            TConnection conn = CreateConnection();
            try
            {
                conn.Open();
            }
            catch when (Dispose(conn))
            {
            }
            return conn;
        }

        /// <summary>
        /// Disposes a connection, ignoring errors, and always returns false so it can sit in an
        /// exception filter without catching the exception.
        /// </summary>
        static bool Dispose(TConnection conn)
        {
            try
            {
                conn?.Dispose();
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Clears the caller's variable before queuing so the same reference is not used or
        /// released again through it; null is ignored. Pulse wakes one thread blocked in
        /// GetConnection.
        /// </summary>
        protected void ReleaseConnection(ref TConnection conn)
        {
            if (conn is null) return;
            var item = conn;
            conn = null!;
            lock (connPool)
            {
                connPool.Enqueue(item);
                Monitor.Pulse(connPool);
            }
        }

        protected abstract TConnection CreateConnection();
    }
}
