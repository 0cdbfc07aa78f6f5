/*
 * Checks how Repository opens its storage, persists items by name and id across sessions, and
 * loads items from files through an exported loader. Container builds a composition container from
 * the Repository assembly and this test assembly, so the loaders and serializers exported by the
 * tests are found; CompositeItemTests uses it too. Each test gets its own temporary folder,
 * removed on Dispose. The other tests cover reloading a source only after it changes, falling back
 * to the host's default encoding for text that is not UTF-8, and item keys that still compare
 * equal after a linked file is replaced.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Miberia.Common.Store;
using Zenletia.Common.Store;
using Zenletia.Common.Tests.Language;

namespace Zenletia.Common.Store.Tests;

public sealed class RepositoryTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("store-tests").FullName;

    /// <summary>
    /// Both assemblies are needed: the store's own parts come from the Repository assembly, and
    /// TextLoaderProvider, PartSource and Leaf come from the test assembly.
    /// </summary>
    internal static CompositionContainer Container() => new(new AggregateCatalog(
        new AssemblyCatalog(typeof(Repository).Assembly), new AssemblyCatalog(typeof(RepositoryTests).Assembly)));

    private Repository Open() => new(Container(), NullLoggerFactory.Instance, "Folder=" + folder);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void OpenFindsTheSqliteStorageByAssemblyName()
    {
        using var repo = Open();
        // The storage field is read directly to check which storage the repository picked while
        // opening.
        Assert.IsType<SqliteStorage>(repo.storage);
        Assert.True(File.Exists(Path.Combine(folder, SqliteStorage.DatabaseFilename)));
    }

    [Fact]
    public void StoredItemsComeBackByNameAndIdAfterReopening()
    {
        UniqueId a, b;
        using (var repo = Open())
        {
            // Store returns the new item, whose Id is kept for look-ups in later sessions.
            a = repo.Store("a", 42).Id;
            b = repo.Store("b", "text").Id;
            Assert.Equal(42, ((RepositoryItem<int>)repo.RetrieveStored("a")).Data);
            Assert.Equal("text", ((RepositoryItem<string>)repo.Retrieve(b)).Data);
        }
        using (var repo = Open())
        {
            Assert.Equal(42, ((RepositoryItem<int>)repo.Retrieve(a)).Data);
            Assert.Equal("text", ((RepositoryItem<string>)repo.RetrieveStored("b")).Data);
            Assert.Equal(b, repo.RetrieveStored("b").Id);
            // A name that was never stored gives null, not an exception.
            Assert.Null(repo.RetrieveStored("never"));
            // A later session appends to the object file written before instead of starting one.
            repo.Store("c", 3);
            Assert.Single(Directory.GetFiles(folder, "*.obj"));
        }
        // A third session must still see the item from the first session as well as the one
        // appended in the second.
        using (var repo = Open())
        {
            Assert.Equal(42, ((RepositoryItem<int>)repo.Retrieve(a)).Data);
            Assert.Equal(3, ((RepositoryItem<int>)repo.RetrieveStored("c")).Data);
        }
    }

    [Fact]
    public void ItemCastsAreCheckedAgainAfterAFailedCast()
    {
        var caster = new Zenletia.Common.Tools.Caster();
        // The same failing cast is tried twice, so a failed cast must not leave a result behind
        // that lets a second try succeed.
        Assert.Throws<InvalidCastException>(() => caster.Cast<string>(42));
        Assert.Throws<InvalidCastException>(() => caster.Cast<string>(42));
        var safe = new Zenletia.Common.Tools.Caster();
        // After a failed SafeCast, a plain Cast on the same Caster instance must still throw.
        Assert.Throws<InvalidCastException>(() => safe.SafeCast<string>(42));
        Assert.Throws<InvalidCastException>(() => safe.Cast<string>(42));
    }

    [Fact]
    public async Task AsyncStoreAndRetrieveGoThroughStorage()
    {
        // The files are written into the test folder so they are removed with it; their extensions
        // route them to TextLoaderProvider.
        var path = Path.Combine(folder, "note.txt");
        File.WriteAllText(path, "one");
        string[] sources = [Path.Combine(folder, "a.mini"), Path.Combine(folder, "b.mini")];
        foreach (var source in sources)
            File.WriteAllText(source, "// note");
        UniqueId id, parsed;
        using (var repo = Open())
        {
            id = (await repo.StoreAsync("a", 7)).Id;
            Assert.Equal("one", ((RepositoryItem<string>)await repo.RetrieveAsync(path)).Data);
            // A parsed source is stored with its location store as a part.
            parsed = Assert.IsType<MiniSource>(repo.Retrieve(sources[0])).Id;
            Assert.IsType<MiniSource>(await repo.RetrieveAsync(sources[1]));
        }
        using (var repo = Open())
        {
            Assert.Equal(7, ((RepositoryItem<int>)await repo.RetrieveAsync(id)).Data);
            Assert.Equal("one", ((RepositoryItem<string>)await repo.RetrieveAsync(path)).Data);
            // Looking up the same path after reopening must give the id the parsed source had in
            // the first session.
            Assert.Equal(parsed, repo.Retrieve(sources[0]).Id);
        }
    }

    [Fact]
    public void SourceIsReloadedOnlyAfterItChanges()
    {
        var path = Path.Combine(folder, "note.txt");
        File.WriteAllText(path, "one");
        using var repo = Open();
        var first = (RepositoryItem<string>)repo.Retrieve(path);
        // While the file is unchanged, a second retrieve must return the very same instance.
        Assert.Same(first, repo.Retrieve(path));
        File.WriteAllText(path, "two");
        // The write time is moved one minute ahead so that the change is visible even when both
        // writes fall within the file system's timestamp resolution.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        var second = (RepositoryItem<string>)repo.Retrieve(path);
        Assert.Equal(("one", "two"), (first.Data, second.Data));
        // The reloaded item is a new item with its own id, and the first item keeps its old text.
        Assert.NotEqual(first.Id, second.Id);
    }

    // The host's default encoding is taken only for a source that is not UTF-8.
    [Fact]
    public void SourceFallsBackToTheHostsDefaultEncoding()
    {
        string utf8 = Path.Combine(folder, "utf8.mini"), latin1 = Path.Combine(folder, "latin1.mini");
        File.WriteAllBytes(utf8, Encoding.UTF8.GetBytes("// café"));
        File.WriteAllBytes(latin1, Encoding.Latin1.GetBytes("// café"));
        using var repo = Open();
        // The host supplies Latin-1 as the default encoding through its metadata.
        using var host = new LoaderHost(ItemMetadata.Empty.Add(new Loader.DefaultEncoding(Encoding.Latin1)));
        var sources = new[] { utf8, latin1 }.Select(path => (MiniSource)repo.Retrieve(path, host: host));
        // The UTF-8 file is read as utf-8, while the Latin-1 bytes of "é" are not valid UTF-8 and
        // fall back to the host's encoding.
        Assert.Equal(["utf-8", "iso-8859-1"], sources.Select(source => source.Encoding.WebName));
    }

    [Fact]
    public void KeysOfAReplacedFileAreRefreshedAndStillMatch()
    {
        var path = Path.Combine(folder, "Note.txt");
        // The link's name differs from its target's only in case, so the keys must match by the
        // file itself and not by name alone.
        var link = Path.Combine(folder, "NOTE.txt");
        File.WriteAllText(path, "one");
        File.CreateSymbolicLink(link, path);
        using var repo = Open();
        var store = FileSystemItemSourceStore.Instance;
        IEqualityComparer<ItemKey.Token> comparer = ItemKey.Token.Comparer.Instance;
        ItemKey.Token key = new(path, store, ItemKeyFlags.Existent), linkKey = new(link, store, ItemKeyFlags.Existent);
        Assert.True(comparer.Equals(key, linkKey));
        // The identities cached above are older than the next look-ups, which see a new file.
        Thread.Sleep(1);
        File.WriteAllText(path + ".new", "two");
        // Moving a new file over the path gives it a new file identity behind the same name.
        File.Move(path + ".new", path, true);
        // The comparison runs on a task with a ten-second limit, so a hang fails the test rather
        // than blocking it.
        var compare = Task.Run(() => key.SameConcreteItem(link) && comparer.Equals(linkKey, new(path, store, ItemKeyFlags.Existent)));
        Assert.True(compare.Wait(TimeSpan.FromSeconds(10)) && compare.Result);
    }
}

/// <summary>
/// A loader for ".txt" files, as a caller exports one: the item holds the file's text. ".mini"
/// files are parsed by the test language's parser.
/// </summary>
[Export(typeof(LoaderProvider))]
public sealed class TextLoaderProvider : LoaderProvider, IRepoLoader
{
    /// <summary>
    /// The repository routes these two extensions to this provider.
    /// </summary>
    protected internal override IEnumerable<string> SupportedExtensions => [".txt", ".mini"];

    /// <summary>
    /// A ".mini" name gets a new MiniParser for each load, and any other supported name is loaded
    /// by the provider itself.
    /// </summary>
    protected override IRepoLoader CreateLoader(string itemName, Repository repo, LoaderHost host)
        => itemName.EndsWith(".mini") ? new MiniParser() : this;

    public bool Load(string itemName, in LoadContext context, out LoaderResult result)
    {
        // The whole file is read synchronously, and the item takes the file's path as its name.
        result = new LoaderResult(new RepositoryItem<string>(itemName, File.ReadAllText(itemName)));
        return true;
    }

    public Task<LoaderResult> LoadAsync(string itemName, in LoadContext context) => null;
}
