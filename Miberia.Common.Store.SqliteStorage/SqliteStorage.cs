/*
 * Keeps versioned repository items in a SQLite database beside a folder of object files: the Items
 * table records each version's name, store key, version number, flags and the file, offset and
 * length of its serialized payload, and the Files table records each object file's flags and used
 * length. Initialize must run first. It creates the schema and queues every reusable file into the
 * pool, so that stores append to those files at their recorded length. Each operation borrows a
 * pooled connection and releases it in a finally block. Named entries read their version count and
 * version info from the same Items rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Zenletia.Common.Store;
using Zenletia.Common.Tools;

[assembly: Storage.Implementation(typeof(Miberia.Common.Store.SqliteStorage))]

namespace Miberia.Common.Store;

/// <summary>
/// Storage on SQLite: one database file, "store.db" in the storage folder, holds a row per stored
/// item version and a row per object file; the payloads go to the object files beside it.
/// </summary>
public sealed class SqliteStorage : SqlStorage<SqliteStorage.Connection>
{
    public const string DatabaseFilename = "store.db";

    /// <summary>
    /// Queries add Id after these five columns, so a row reads Name at 0, StoreKey at 1, Version at
    /// 2, LastWriteTime at 3, Flags at 4 and Id at 5, the layout ReadVersionInfo(r, 2) expects.
    /// </summary>
    private const string ItemColumns = "Name, StoreKey, Version, LastWriteTime, Flags";

    /// <summary>
    /// Created on first use by GetUnnamedEntry and then shared by every caller.
    /// </summary>
    private ItemEntry unnamedEntry;

    public SqliteStorage(CompositionContainer container, Dictionary<string, string> args)
        : base(container, args)
    {
    }

    /// <summary>
    /// Each Connection opens the database file at folder/store.db directly, since pooling is turned
    /// off.
    /// </summary>
    protected override Connection CreateConnection() => new(new SqliteConnectionStringBuilder
    {
        DataSource = Path.Combine(folder, DatabaseFilename),
        Pooling = false,
    }.ToString());

    protected override void Initialize(SqlConnection conn)
    {
        var c = (Connection)conn;
        c.Open();
        // AUTOINCREMENT numbers files from 1 and never reuses a deleted id, so a file id of 0 can
        // stand for "no row" in FindPayload and Discard. The ItemsByName index serves the lookups
        // by name and version.
        Execute(c, """
            CREATE TABLE IF NOT EXISTS Items (
                Id INTEGER PRIMARY KEY,
                Name TEXT,
                StoreKey TEXT,
                Version INTEGER NOT NULL,
                LastWriteTime INTEGER NOT NULL,
                Flags INTEGER NOT NULL,
                FileId INTEGER NOT NULL,
                Offset INTEGER NOT NULL,
                Length INTEGER NOT NULL,
                ContainerId INTEGER);
            CREATE INDEX IF NOT EXISTS ItemsByName ON Items (Name, Version);
            CREATE TABLE IF NOT EXISTS Files (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Flags INTEGER NOT NULL,
                Length INTEGER NOT NULL);
            """);
        // The object files written by earlier sessions are reused at their recorded length;
        // transient ones that reached their maximum size are left retired.
        Query(c, "SELECT Id, Flags, Length FROM Files WHERE Flags = 0 OR Length < $max;", reader =>
        {
            // A file with Flags 0 is always requeued; a transient file is requeued only while its
            // length is under TransientFileMaxSize.
            while (reader.Read())
            {
                // The ref makes the ??= store the new queue in the filePool element itself rather
                // than in a copy of it.
                ref var pool = ref filePool[GetPoolIndex((FileFlags)reader.GetInt32(1))];
                (pool.available ??= new()).Enqueue(((uint)reader.GetInt64(0), reader.GetInt64(2)));
            }
            return true;
        }, ("$max", TransientFileMaxSize));
    }

    #region Store

    /// <summary>
    /// The exception handler is not used, and a single item is stored without a container.
    /// </summary>
    protected override void StoreItem(ItemVersion itemVersion, IRepositoryItem item, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        => StoreItem(itemVersion, item, default, cancellationToken);

    /// <summary>
    /// If the token is already cancelled, Task.Run never starts the write.
    /// </summary>
    protected override Task StoreItemAsync(ItemVersion version, IRepositoryItem item, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        => Task.Run(() => StoreItem(version, item, default, cancellationToken), cancellationToken);

    /// <summary>
    /// Each part row gets the container's id in ContainerId.
    /// </summary>
    protected internal override void StoreItems(ItemVersion container, IEnumerable<ItemVersion> parts, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
    {
        // The parts are written first, so a stored container always finds its parts.
        foreach (var part in parts)
            StoreItem(part, part.GetCachedItemOrThrow<IRepositoryItem>(), container.Id, cancellationToken);
        StoreItem(container, container.GetCachedItemOrThrow<IRepositoryItem>(), default, cancellationToken);
    }

    protected internal override Task StoreItemsAsync(ItemVersion container, IEnumerable<ItemVersion> parts, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        => Task.Run(() => StoreItems(container, parts, exceptionHandler, cancellationToken), cancellationToken);

    /// <summary>
    /// Appends the payload to an object file of the item's pool, then records where it went. A
    /// cancelled write records nothing.
    /// </summary>
    private void StoreItem(ItemVersion itemVersion, IRepositoryItem item, UniqueId containerId, CancellationToken cancellationToken)
    {
        // Transient versions go to the transient pool, so they never share a file with other
        // versions.
        var flags = (itemVersion.Flags & ItemFlags.Transient) != 0 ? FileFlags.Transient : FileFlags.None;
        // Passing this as the state lets the factory lambda capture nothing; NewFile runs only
        // when the pool has no file to give.
        var file = GetFileId(flags, out var offset, this, (s, f) => s.NewFile(f));
        // Starts at the write position, so a cancelled or failing write hands the file back at its
        // old length.
        long endOffset = offset;
        try
        {
            // False means the write was cancelled; the finally block still returns the file to its
            // pool.
            if (!Serialize(item, file, ref offset, cancellationToken, out var length))
                return;
            // Uses offset as Serialize left it, since it was passed by ref.
            endOffset = offset + length;
            var key = itemVersion.ItemEntry.Key;
            var conn = GetConnection();
            try
            {
                // The item row and the file length change together or not at all.
                using var transaction = conn.sqlite.BeginTransaction();
                // INSERT OR REPLACE overwrites an existing row with the same Id. max() lets a
                // file's recorded length only grow: with Length 500 and $end 300 it stays 500.
                Execute(conn, """
                    INSERT OR REPLACE INTO Items (Id, Name, StoreKey, Version, LastWriteTime, Flags, FileId, Offset, Length, ContainerId)
                    VALUES ($id, $name, $storeKey, $version, $time, $flags, $fileId, $offset, $length, $container);
                    UPDATE Files SET Length = max(Length, $end) WHERE Id = $fileId;
                    """,
                    ("$id", itemVersion.Id), ("$name", key.Name), ("$storeKey", key.GetEncodedKey()),
                    ("$version", itemVersion.Version), ("$time", itemVersion.versionLastWriteTimeUtc.Ticks),
                    ("$flags", (int)itemVersion.Flags), ("$fileId", file.id), ("$offset", offset), ("$length", length),
                    ("$container", UniqueId.IsDefault(containerId) ? null : containerId), ("$end", endOffset));
                // Without Commit, disposing the transaction rolls back both statements.
                transaction.Commit();
            }
            finally
            {
                ReleaseConnection(ref conn);
            }
        }
        finally
        {
            // The pool continues from endOffset on the next write to this file.
            ReleaseFileId(file, flags, endOffset);
        }
    }

    private uint NewFile(FileFlags flags)
    {
        var conn = GetConnection();
        try
        {
            // ExecuteScalar yields the boxed long from last_insert_rowid on this connection, the
            // id of the row just inserted.
            return (uint)(long)Scalar(conn, "INSERT INTO Files (Flags, Length) VALUES ($flags, 0); SELECT last_insert_rowid();",
                ("$flags", (int)flags));
        }
        finally
        {
            ReleaseConnection(ref conn);
        }
    }

    #endregion

    #region Retrieve

    /// <summary>
    /// With no row for the id, the result is null and nothing is deserialized.
    /// </summary>
    protected internal override object Retrieve(ItemVersion itemVersion, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        => FindPayload(itemVersion.Id, out var name, out var fileId, out var offset, out _)
            ? Deserialize(name, fileId, offset, raiseInitContext, raiseDoneContext, exceptionHandler, cancellationToken)
            : null;

    /// <summary>
    /// Unlike the synchronous path, the async one also passes the recorded payload length.
    /// </summary>
    protected internal override async Task<object> RetrieveAsync(ItemVersion itemVersion, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        => FindPayload(itemVersion.Id, out var name, out var fileId, out var offset, out var length)
            ? await DeserializeAsync(name, fileId, offset, length, raiseInitContext, raiseDoneContext, exceptionHandler, cancellationToken).ConfigureAwait(false)
            : null;

    private bool FindPayload(UniqueId id, out string name, out uint fileId, out long offset, out uint length)
    {
        var conn = GetConnection();
        try
        {
            (name, fileId, offset, length) = Query(conn, "SELECT Name, FileId, Offset, Length FROM Items WHERE Id = $id",
                r => r.Read() ? (r.IsDBNull(0) ? null : r.GetString(0), (uint)r.GetInt64(1), r.GetInt64(2), (uint)r.GetInt64(3)) : default,
                ("$id", id));
            // With no row, Query returns the default tuple and fileId 0, which no Files row can
            // have.
            return fileId != 0;
        }
        finally
        {
            ReleaseConnection(ref conn);
        }
    }

    protected internal override bool Exists(UniqueId itemId)
    {
        var conn = GetConnection();
        try
        {
            // count(*) comes back as a boxed long.
            return Scalar(conn, "SELECT count(*) FROM Items WHERE Id = $id", ("$id", itemId)) is long n && n > 0;
        }
        finally
        {
            ReleaseConnection(ref conn);
        }
    }

    protected internal override bool GetItemInfo(UniqueId itemId, out ItemInfo itemInfo)
        => ReadItemInfo($"SELECT {ItemColumns}, Id FROM Items WHERE Id = $id", out itemInfo, ("$id", itemId));

    /// <summary>
    /// The latest version stored under the name; with loaded, the latest one loaded from a source.
    /// </summary>
    protected internal override bool GetItemInfo(string name, bool loaded, out ItemInfo itemInfo)
        => ReadItemInfo($"SELECT {ItemColumns}, Id FROM Items WHERE Name = $name AND ($loaded = 0 OR Flags & $loadedFlag <> 0) ORDER BY Version DESC LIMIT 1",
            out itemInfo, ("$name", name), ("$loaded", loaded), ("$loadedFlag", (int)ItemFlags.Loaded));

    /// <summary>
    /// No matching row gives (false, default), so the method returns false and itemInfo is default.
    /// </summary>
    private bool ReadItemInfo(string sql, out ItemInfo itemInfo, params (string, object)[] args)
    {
        var conn = GetConnection();
        try
        {
            (var found, itemInfo) = Query(conn, sql, r => r.Read()
                ? (true, new ItemInfo(r.IsDBNull(0) ? null : r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), ReadVersionInfo(r, 2)))
                : default, args);
            return found;
        }
        finally
        {
            ReleaseConnection(ref conn);
        }
    }

    /// <summary>
    /// Reads version, write time and flags from column first on, and the id after them.
    /// </summary>
    private static VersionInfo ReadVersionInfo(SqliteDataReader reader, int first)
        => new(UniqueId.Read(reader, first + 3), reader.GetInt32(first), new DateTime(reader.GetInt64(first + 1), DateTimeKind.Utc),
            (ItemFlags)reader.GetInt32(first + 2));

    #endregion

    #region Entries

    /// <summary>
    /// CompareExchange stores the new Entry only if the field is still null, and it returns the
    /// previous value: null for the thread that stored, so that thread reads the field back. A
    /// thread that loses the race drops its own Entry, and all callers end up with the same
    /// instance.
    /// </summary>
    protected internal override ItemEntry GetUnnamedEntry()
        => unnamedEntry ?? Interlocked.CompareExchange(ref unnamedEntry, new Entry(repo, this), null) ?? unnamedEntry;

    protected internal override ItemEntry CreateItemEntry() => new Entry(repo, this);

    /// <summary>
    /// versionCount is one past the highest stored version: versions 0 to 4 give 5, and a name with
    /// no rows gives coalesce(NULL + 1, 0) = 0.
    /// </summary>
    protected override void InitNamedEntry(ItemKey.Token key, ItemEntry entry)
    {
        var conn = GetConnection();
        int versionCount;
        try
        {
            versionCount = (int)(long)Scalar(conn, "SELECT coalesce(max(Version) + 1, 0) FROM Items WHERE Name = $name", ("$name", key.Name));
        }
        finally
        {
            ReleaseConnection(ref conn);
        }
        ((Entry)entry).Init(key, versionCount);
    }

    /// <summary>
    /// Removes the version's row; its object file is deleted once it is retired and no row uses it.
    /// </summary>
    public override void Discard(UniqueId id)
    {
        // The file id must be read before the row is deleted, because the delete removes it.
        var conn = GetConnection();
        long fileId;
        bool unused;
        try
        {
            fileId = Scalar(conn, "SELECT FileId FROM Items WHERE Id = $id", ("$id", id)) is long f ? f : 0;
            Execute(conn, "DELETE FROM Items WHERE Id = $id", ("$id", id));
            // The pattern matches a boxed long of zero, meaning no row still points into the file.
            unused = Scalar(conn, "SELECT count(*) FROM Items WHERE FileId = $fileId", ("$fileId", fileId)) is 0L;
        }
        finally
        {
            ReleaseConnection(ref conn);
        }
        // fileId 0 means no row had the id. A file that is not retired stays, since its pool can
        // still append to it.
        if (fileId != 0 && unused && IsRetired((uint)fileId))
            DeleteRetiredFile((uint)fileId);
    }

    /// <summary>
    /// An entry of a named item; its versions are read from the Items rows of that name.
    /// </summary>
    private sealed class Entry(Repository repo, SqliteStorage storage) : ItemEntry(repo)
    {
        /// <summary>
        /// A SemaphoreSlim can be awaited in LockAsync and released on a different thread, but a
        /// holder that locks again blocks on itself.
        /// </summary>
        private readonly SemaphoreSlim lockObj = new(1);

        /// <summary>
        /// Exposes the base Init to InitNamedEntry.
        /// </summary>
        internal new void Init(ItemKey.Token key, int versionCount) => base.Init(key, versionCount);

        public override Task LockAsync(CancellationToken cancellationToken) => lockObj.WaitAsync(cancellationToken);

        public override void Lock() => lockObj.Wait();

        public override void Unlock() => lockObj.Release();

        protected override bool GetVersionInfo(int version, out VersionInfo versionInfo)
        {
            versionInfo = default;
            // The unnamed entry has a default key, so no version can be looked up by name.
            if (Key.IsDefault)
                return false;
            var conn = storage.GetConnection();
            try
            {
                bool found;
                (found, versionInfo) = Query(conn, $"SELECT {ItemColumns}, Id FROM Items WHERE Name = $name AND Version = $version",
                    r => r.Read() ? (true, ReadVersionInfo(r, 2)) : default, ("$name", Key.Name), ("$version", version));
                return found;
            }
            finally
            {
                storage.ReleaseConnection(ref conn);
            }
        }
    }

    #endregion

    #region SQL

    /// <summary>
    /// Parameters are bound by name, so the order of args does not matter.
    /// </summary>
    private static SqliteCommand Command(Connection conn, string sql, (string name, object value)[] args)
    {
        var cmd = conn.sqlite.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            // A UniqueId binds itself through SetParam; any other null value is bound as DBNull so
            // the column receives NULL.
            if (value is UniqueId id)
                id.SetParam(p);
            else
                p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    private static void Execute(Connection conn, string sql, params (string, object)[] args)
    {
        using var cmd = Command(conn, sql, args);
        cmd.ExecuteNonQuery();
    }

    private static object Scalar(Connection conn, string sql, params (string, object)[] args)
    {
        using var cmd = Command(conn, sql, args);
        return cmd.ExecuteScalar();
    }

    private static T Query<T>(Connection conn, string sql, Func<SqliteDataReader, T> read, params (string, object)[] args)
    {
        using var cmd = Command(conn, sql, args);
        using var reader = cmd.ExecuteReader();
        // The reader is disposed on return, so read must consume every row it needs before it
        // returns.
        return read(reader);
    }

    #endregion

    /// <summary>
    /// The storage's connection over a SqliteConnection.
    /// </summary>
    public sealed class Connection(string connectionString) : SqlConnection
    {
        /// <summary>
        /// Also used directly, for example to begin transactions in StoreItem.
        /// </summary>
        internal readonly SqliteConnection sqlite = new(connectionString);

        public override void Open() => sqlite.Open();

        public override void Dispose() => sqlite.Dispose();
    }
}
