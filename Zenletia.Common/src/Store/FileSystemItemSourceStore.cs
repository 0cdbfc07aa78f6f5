/*
 * Provides one process-wide item source store backed by the local file system, which a repository
 * picks up as a tool. Its keys decide whether two item names denote the same file by comparing the
 * file and volume ids that the repository's FileSystem reports. Each key caches its last ids with
 * a time stamp. When cached ids disagree, the older side is looked up again, and the names are
 * declared different only after at least one side was refreshed during the same call.
 */
using Miberia.Common.IO;
using System;
using System.IO;
using Miberia.Common.Hash;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Zenletia.Common.Store;

public class FileSystemItemSourceStore : IItemSourceStore, IRepositoryTool {
  const ulong Uid = 638693552326588520uL;

  static FileSystemItemSourceStore instance;

  private FileSystemItemSourceStore() { }

  [Export(typeof(IRepositoryTool))]
  public static FileSystemItemSourceStore Instance {
    get {
      // Racing first calls may each construct an instance, but only one wins the exchange and
      // every caller returns the stored one.
      if (instance == null) Interlocked.CompareExchange(ref instance, new FileSystemItemSourceStore(), null);
      return instance;
    }
  }

  public static FileSystemItemSourceStore GetInstance(Repository repo) => repo.GetTool(Uid) as FileSystemItemSourceStore;

  ulong IRepositoryTool.Uid => Uid;

  /// <summary>
  /// The file system is stored on the shared singleton, so each repository's Init replaces it, and
  /// every key reads it through Instance.
  /// </summary>
  void IRepositoryTool.Init(Repository repo) => fs = repo.FileSystem;

  /// <summary>
  /// These two use System.IO.File directly with itemName as a path, not the repository's
  /// FileSystem.
  /// </summary>
  public bool Exists(string itemName) => File.Exists(itemName);

  public DateTime GetLastWriteTimeUtc(string itemName) => File.GetLastWriteTimeUtc(itemName);

  public ItemKey CreateKey(string itemName) => new Key(itemName);

  FileSystem fs;

  public sealed class Key : ItemKey {
    const int StampUnitShift = 9; // Stamp unit will be 2^StampUnitShift ticks, or 51.2 usec.
    const uint TicksPerMillisecond = 10000u;
    const uint RefreshWindowInMilliseconds = 5000u; // 5 sec.
    /// <summary>
    /// Works out to 50,000,000 &gt;&gt; 9 = 97656 stamp units.
    /// </summary>
    const uint RefreshWindowInStampUnit = RefreshWindowInMilliseconds * TicksPerMillisecond >> StampUnitShift;

    ulong fileId;
    uint volId;
    /// <summary>
    /// Zero means no cached identity. Truncation to 32 bits wraps about every 61 hours, which is
    /// why stamps are compared by signed difference.
    /// </summary>
    uint stamp; // Time point in ticks, arithmetic shifted right by StampUnitShift bits.

    internal Key(string name) : base(name) { }

    protected override ulong Class => Uid;

    /// <summary>
    /// The key carries no extra parts, so both part methods accept only empty spans.
    /// </summary>
    protected override int PartCount => 0;

    protected override void GetParts(Span<uint> parts) {
      if (parts.Length != 0) throw new InvalidOperationException($"No parts expected initializing key {GetType().FullName}.");
    }

    protected override void SetParts(Span<uint> parts) {
      if (parts.Length != 0) throw new InvalidOperationException($"No parts expected initializing key {GetType().FullName}.");
    }

    public override IItemSourceStore Store => Instance;

    protected override bool StorePartEquals(ItemKey other) {
      // Other is taken as a Key without a type check.
      var otherKey = Unsafe.As<Key>(other);
      var fs = Instance.fs;
      Func<FileSystem.Result, bool> fileNotFound = r => r.ErrorCode == FileSystem.Result.FileNotFoundError;
      var pair = (default(ulong), default(uint));
      FileSystem.Result fsResult;
      var now = -1L;

      ReadState(out var thisFileId, out var thisVolId, out var thisStamp);
      otherKey.ReadState(out var otherFileId, out var otherVolId, out var otherStamp);

      while (true) {
        if (thisStamp == 0) {
          // The clock is read once per call and reused, so every side refreshed in this call gets
          // the same stamp.
          var now1 = now >= 0L ? now : now = DateTime.UtcNow.Ticks;
          thisStamp = (uint)(now1 >> StampUnitShift);
          // A failed lookup makes the names compare unequal.
          if (!(fsResult = fs.GetUniqueFileId(name, out pair, fileNotFound)).Success) return false;
          (thisFileId, thisVolId) = pair;
        }

        if (otherStamp == 0) {
          var now1 = now >= 0L ? now : now = DateTime.UtcNow.Ticks;
          otherStamp = (uint)(now1 >> StampUnitShift);
          if (!(fsResult = fs.GetUniqueFileId(otherKey.name, out pair, fileNotFound)).Success) return false;
          (otherFileId, otherVolId) = pair;
        }

        if (thisFileId == otherFileId && thisVolId == otherVolId) {
          // On a match both keys keep the ids just compared, and WriteState ignores any that are
          // not newer than what is stored.
          WriteState(thisFileId, thisVolId, thisStamp);
          otherKey.WriteState(otherFileId, otherVolId, otherStamp);
          return true;
        }

        if (thisStamp == otherStamp) {
          // Equal stamps with a lookup already made in this call end the loop as unequal; equal
          // cached stamps instead clear both sides and look up again.
          if (now > 0L) return false;
          thisStamp = otherStamp = 0;
        } else if ((int)(thisStamp - otherStamp) > 0) {
          otherStamp = 0;
        } else thisStamp = 0;
      }
    }

    /// <summary>
    /// Same loop against a plain name, which has no cache: it is always looked up, and only this
    /// key's state is written back.
    /// </summary>
    protected override bool StorePartEquals(string other) {
      var fs = Instance.fs;
      Func<FileSystem.Result, bool> fileNotFound = r => r.ErrorCode == FileSystem.Result.FileNotFoundError;
      var pair = (default(ulong), default(uint));
      FileSystem.Result fsResult;
      var now = -1L;

      ReadState(out var thisFileId, out var thisVolId, out var thisStamp);
      uint otherStamp = 0;
      ulong otherFileId = 0ul;
      uint otherVolId = 0;

      while (true) {
        if (thisStamp == 0) {
          var now1 = now >= 0L ? now : now = DateTime.UtcNow.Ticks;
          thisStamp = (uint)(now1 >> StampUnitShift);
          if (!(fsResult = fs.GetUniqueFileId(name, out pair, fileNotFound)).Success) return false;
          (thisFileId, thisVolId) = pair;
        }

        if (otherStamp == 0) {
          var now1 = now >= 0L ? now : now = DateTime.UtcNow.Ticks;
          otherStamp = (uint)(now1 >> StampUnitShift);
          if (!(fsResult = fs.GetUniqueFileId(other, out pair, fileNotFound)).Success) return false;
          (otherFileId, otherVolId) = pair;
        }

        if (thisFileId == otherFileId && thisVolId == otherVolId) {
          WriteState(thisFileId, thisVolId, thisStamp);
          return true;
        }

        if (thisStamp == otherStamp) {
          if (now > 0L) return false;
          thisStamp = otherStamp = 0;
        } else if ((int)(thisStamp - otherStamp) > 0) {
          otherStamp = 0;
        } else thisStamp = 0;
      }
    }

    /// <summary>
    /// The lock keeps the three fields consistent with each other.
    /// </summary>
    private void ReadState(out ulong fileId, out uint volId, out uint stamp) {
      lock(this) { fileId = this.fileId; volId = this.volId; stamp = this.stamp; }
    }

    private void WriteState(ulong fileId, uint volId, uint stamp) {
      // Only a strictly newer stamp replaces the state, checked again under the lock, so an older
      // lookup never overwrites a newer one.
      if (stamp > this.stamp) lock(this) if (stamp > this.stamp) { this.fileId = fileId; this.volId = volId; this.stamp = stamp; }
    }
  }
}
