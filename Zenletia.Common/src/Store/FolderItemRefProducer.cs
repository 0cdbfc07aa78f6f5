/*
 * Turns a list file into a stream of item paths, handed one by one to the subclass's ProduceItem.
 * When the file starts with the marker line, its remaining lines are the list. When it is empty,
 * or neither the marker nor ProduceFromCustomFile recognises it, the folder holding it is scanned
 * with childPatterns. While scanning, the file is rewritten as a marker list, so the next read can
 * skip the scan.
 */
using Zenletia.Common.AST;
using Miberia.Common.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zenletia.Common.Store
{
    public abstract class FolderItemRefProducer : ConsumerContainer.Producer
    {
        /// <summary>
        /// Must match the first line exactly: no trimming, and compared case-sensitively.
        /// </summary>
        private const string Mark = "##plain-list-of-relative-files";
        private readonly string[] childPatterns;
        private readonly FileSystem fileSystem;
        private readonly bool recurseFolders;

        protected FolderItemRefProducer(string itemName, Encoding encoding, in LoadContext ctx,
                                        string[] childPatterns, bool recurseFolders)
            : base(itemName, encoding, in ctx)
        {
            this.fileSystem = ctx.repo.FileSystem;
            this.childPatterns = childPatterns;
            this.recurseFolders = recurseFolders;
        }

        /// <summary>
        /// Receives an absolute or rooted path; every call in this class passes false for isLast.
        /// </summary>
        protected abstract void ProduceItem(string itemName, bool isLast);

        protected override void Produce()
        {
            // An empty list file goes straight to the folder scan without being opened for
            // reading.
            if (new FileInfo(itemFile).Length == 0 || !ProduceFromFile())
                ProduceFromDirectory();
        }

        protected bool ProduceFromFile()
        {
            using (FileStream stream = fileSystem.OpenFileStream(itemFile, FileMode.Open,
                                        FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
            using (StreamReader reader = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 2048, true))
            {
                // Relative entries are resolved against the list file's own folder; a list file
                // "d/list" with entry "x/a.cs" yields "d/x/a.cs".
                string directory = Path.GetDirectoryName(itemFile) ?? itemFile;
                string line = reader.ReadLine();
                if (line == Mark)
                {
                    while (!cancellationToken.IsCancellationRequested
                            && (line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // Blank lines and lines starting with '#' are skipped, so comments are
                        // allowed in the list.
                        if (line.Length > 0 && line[0] != '#')
                        {
                            ProduceItem(Path.IsPathRooted(line) ? line : Path.Combine(directory, line), false);
                        }
                    }
                    // Returns true even when cancelled part way, so a cancelled read does not fall
                    // back to scanning.
                    return true;
                }
                else
                {
                    // Rewinds because the reader has already consumed the first line (and more,
                    // through its buffer); the subclass parser sees the whole file.
                    stream.Position = 0;
                    return ProduceFromCustomFile(stream);
                }
            }
        }

        /// <summary>
        /// Returning false sends Produce to the folder scan; subclasses return true once they have
        /// produced items from their own format.
        /// </summary>
        protected virtual bool ProduceFromCustomFile(Stream stream) => false;

        private void ProduceFromDirectory()
        {
            // The folder is taken from the full path, so the relative paths written below are
            // relative to an absolute root.
            string rootDir = Path.GetDirectoryName(Path.GetFullPath(itemFile));
            if (rootDir == null)
                return;
            TextWriter? writer = null;
            bool complete = false;
            try
            {
                try
                {
                    writer = new StreamWriter(fileSystem.OpenFileStream(itemFile, FileMode.Truncate,
                            FileAccess.Write, FileShare.None, 1, FileOptions.None), encoding ?? Encoding.UTF8);
                    writer.WriteLine(Mark);
                }
                catch (IOException)
                {
                    // If the list file cannot be opened for rewriting, items are still produced;
                    // only the cached list is lost.
                    writer = null;
                }

                // The extra 1 drops the separator: root "C:\a" (length 4) gives 5, so
                // "C:\a\b\c.txt" is written as "b\c.txt".
                int rootLength = rootDir.Length + 1;
                IEnumerable<string> files = fileSystem.ListFiles<string>(rootDir, childPatterns, recurseFolders,
                        (in ReadOnlySpan<char> folder, in ReadOnlySpan<char> filename, FileAttributes attributes, DateTime lastWriteDateTime)
                            => SpanExt.PathCombine(folder, filename));
                foreach (string file in files)
                {
                    // On cancellation the list file is emptied, so later reads scan the folder
                    // again instead of taking a partial list as complete.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    ProduceItem(file, false);
                    if(writer != null)
                        writer.WriteLine(file.Substring(rootLength));
                }
                // Stays false if ProduceItem or the listing throws, so a failed scan also leaves
                // an empty list file.
                complete = !cancellationToken.IsCancellationRequested;
            }
            finally
            {
                if (writer != null)
                {
                    try
                    {
                        if (!complete)
                        {
                            // Flushing before truncating keeps buffered lines from being written
                            // back by Close after SetLength has emptied the file.
                            writer.Flush();
                            ((StreamWriter)writer).BaseStream.SetLength(0);
                        }
                    }
                    catch (IOException) { }
                    // Close errors are swallowed so they cannot hide an exception already leaving
                    // the try block.
                    try { writer.Close(); } catch (IOException) { }
                }
            }
        }
    }
}
