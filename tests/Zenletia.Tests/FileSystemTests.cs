/*
 * Exercises the FileSystem singleton against real temporary files. A file's unique id must be the
 * same whether it is looked up by path or through an open handle. Handle-based setters must change
 * write time and attributes as the standard File and FileInfo APIs then report them. Failed
 * lookups must either throw or, when a predicate accepts the error, return a failed result.
 * Listing must filter by pattern, drop directories through a callback, and recurse only when
 * asked. Every test cleans up in finally blocks, so a failed assertion does not leave files
 * behind.
 */
using Miberia.Common.IO;

namespace Zenletia.Tests;

public class FileSystemTests
{
    /// <summary>
    /// One shared instance serves all tests, so the tests must not depend on per-instance state.
    /// </summary>
    private static readonly FileSystem Fs = FileSystem.GetInstance();

    [Fact]
    public void TempFileKeepsItsIdAndTakesWriteTimeAndReadOnly()
    {
        // GetTempFileName creates the empty files on disk, so both paths can be opened and must be
        // deleted at the end.
        var path = Path.GetTempFileName();
        var other = Path.GetTempFileName();
        // The milliseconds are set so that the comparison also proves sub-second precision
        // survives the handle-based setter.
        var when = new DateTime(2001, 2, 3, 4, 5, 6, 700, DateTimeKind.Utc);
        try
        {
            Fs.GetUniqueFileId(path, out var byName, null);
            Fs.GetUniqueFileId(other, out var otherId, null);
            using (var stream = Fs.OpenFileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                // The id read through the handle must equal the one read by path, so callers can
                // use either form interchangeably.
                Fs.GetUniqueFileId(stream.SafeFileHandle, out var byHandle, null);
                Assert.Equal(byName, byHandle);
                Fs.SetLastWriteTime(stream.SafeFileHandle, when);
                Fs.SetReadonlyAttribute(stream.SafeFileHandle);
            }
            // The checks run after the using block, so they see the file once the handle is
            // closed.
            Assert.NotEqual(0UL, byName.Item1);
            Assert.NotEqual(byName, otherId);
            Assert.Equal(when, File.GetLastWriteTimeUtc(path));
            Assert.True(new FileInfo(path).IsReadOnly);

            using (var stream = Fs.OpenFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                Fs.ResetFileAttributes(stream.SafeFileHandle);
            Assert.False(new FileInfo(path).IsReadOnly);
        }
        finally
        {
            // The read-only flag is cleared first, because deleting a read-only file throws if the
            // test stops before the reset above.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            File.Delete(other);
        }
    }

    [Fact]
    public void MissingFileIsReportedAsNotFound()
    {
        // The random folder name guarantees that the parent directory does not exist either.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "none.txt");
        // The predicate accepts FileNotFoundError, so the call returns a failed result with the id
        // left at default instead of throwing.
        var result = Fs.GetUniqueFileId(path, out var id, r => r.ErrorCode == FileSystem.Result.FileNotFoundError);
        Assert.Equal((false, FileSystem.Result.FileNotFoundError, default((ulong, uint))), (result.Success, result.ErrorCode, id));
        // With a null predicate, the same error surfaces as an IOException.
        Assert.Throws<IOException>(() => Fs.GetUniqueFileId(path, out _, null));
    }

    [Fact]
    public void SharedFileIsWritableByEveryoneOffWindows()
    {
        // Unix permission bits exist only off Windows, so the test passes trivially there.
        if (OperatingSystem.IsWindows()) return;
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            // The final true argument is the one under test: it must leave the other-write bit set
            // on a newly created file.
            using (Fs.OpenFileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None, true)) { }
            Assert.Equal(UnixFileMode.OtherWrite, File.GetUnixFileMode(path) & UnixFileMode.OtherWrite);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("*.txt", "a.txt,c.TXT")]
    [InlineData("b*", "b.log")]
    [InlineData("", "a.txt,b.log,c.TXT")]
    public void ListFilesFiltersByPattern(string pattern, string expected)
    {
        // Each case gets its own folder, so the three theory cases never see each other's files.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            foreach (var name in new[] { "a.txt", "b.log", "c.TXT" })
                File.WriteAllText(Path.Combine(dir, name), name);
            // The subfolder and the file inside it check that the flat listing neither returns the
            // folder nor recurses.
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "d.txt"), "d");

            // The second callback keeps only non-directories, which is why "sub" never appears in
            // the results.
            var names = Fs.ListFiles(dir, pattern, (in ReadOnlySpan<char> n, FileAttributes a, DateTime t) => n.ToString(),
                (in ReadOnlySpan<char> n, FileAttributes a) => (a & FileAttributes.Directory) == 0);
            // Sorting makes the order of the listing irrelevant; "*.txt" matching c.TXT shows that
            // the pattern ignores case, and the empty pattern lists every file.
            Assert.Equal(expected, string.Join(",", names.Order()));

            // The overload with a pattern array and true recurses, so d.txt from the subfolder is
            // found.
            var deep = Fs.ListFiles(dir, new[] { "*.txt" }, true,
                (in ReadOnlySpan<char> folder, in ReadOnlySpan<char> n, FileAttributes a, DateTime t) => n.ToString());
            Assert.Contains("d.txt", deep);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
