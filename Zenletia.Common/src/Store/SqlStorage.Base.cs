using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using Miberia.Common.Text;

namespace Zenletia.Common.Store
{
    /// <summary>
    /// The SQL half of a storage: item metadata lives in a database reached through SqlConnection,
    /// item payloads in object files under the storage folder, handed out per pool of FileFlags.
    /// </summary>
    public abstract class SqlStorage : Storage
    {
        /// <summary>
        /// A transient file that has grown past this size is retired instead of reused.
        /// </summary>
        protected static readonly long TransientFileMaxSize = Config.GetValue<SqlStorage>(nameof(TransientFileMaxSize), 64 << 20);

        protected readonly string folder;

        private protected readonly Pool[] filePool = new Pool[2];
        private protected readonly HashSet<uint> retiredFiles = new();
        private protected readonly Dictionary<uint, string> objFilenameCache = new();

        protected SqlStorage(CompositionContainer container, Dictionary<string, string> args)
            : base(container, args)
        {
            folder = Path.GetFullPath(args != null && args.TryGetValue(FolderKey, out var f) ? f : ".");
        }

        protected override void Init() => Directory.CreateDirectory(folder);

        protected override void DisposeImpl()
        {
            lock (objFilenameCache)
                objFilenameCache.Clear();
        }

        /// <summary>
        /// Makes the schema, if missing, on a new connection.
        /// </summary>
        protected abstract void Initialize(SqlConnection conn);

        private protected static int GetPoolIndex(FileFlags flags) => (int)(flags & FileFlags.Transient);

        /// <summary>
        /// Object files are named by id in base 36; a retired file is never written again.
        /// </summary>
        protected string GetObjFilename(uint id, bool write)
        {
            lock (filePool)
                if (write && retiredFiles.Contains(id))
                    throw new InvalidOperationException($"Object file {id} is retired.");
            lock (objFilenameCache)
            {
                if (!objFilenameCache.TryGetValue(id, out var name))
                    objFilenameCache.Add(id, name = Path.Combine(folder, Number.ToText(id, 36) + ".obj"));
                return name;
            }
        }

        [Flags]
        public enum FileFlags
        {
            None = 0,
            /// <summary>
            /// Items that are soon superseded; their files are retired once large.
            /// </summary>
            Transient = 1,
        }

        public struct File
        {
            public uint id;
            public string objFilename;
        }

        private protected struct Pool
        {
            /// <summary>
            /// Files released after a write, reused by appending.
            /// </summary>
            public Queue<File> used;
            /// <summary>
            /// Known files with their lengths, reused at that offset.
            /// </summary>
            public Queue<(uint id, long length)> available;
        }

        /// <summary>
        /// A connection to the metadata database of one provider.
        /// </summary>
        public abstract class SqlConnection : IDisposable
        {
            public abstract void Open();

            public abstract void Dispose();
        }
    }
}
