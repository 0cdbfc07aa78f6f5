/*
 * Checks that a composite item built from parts is stored in a repository and gives back its parts
 * in order, also after the repository is reopened. Each test opens a Repository over its own
 * temporary folder, and Dispose deletes that folder. Most tests store the item in one session and
 * read it back in a second session on the same folder, so they check what was actually persisted.
 * PartSource and Leaf are minimal test types whose serializers are exported, so the container from
 * RepositoryTests.Container can find them when the repository reads parts back.
 */
using System.ComponentModel.Composition;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tests.Language;

namespace Zenletia.Common.Store.Tests;

public sealed class CompositeItemTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder and no test sees
    /// another's stored items.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("store-tests").FullName;

    /// <summary>
    /// Each call opens a new Repository on the same folder, so a test can close one session and
    /// reopen the store to see what survived.
    /// </summary>
    private Repository Open() => new(RepositoryTests.Container(), NullLoggerFactory.Instance, "Folder=" + folder);

    /// <summary>
    /// The recursive delete also removes the database and object files the repository wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task PartsAreEnumeratedAfterReopening()
    {
        using (var repo = Open())
        {
            var builder = new CompositeItem.Builder("whole", repo);
            await builder.AddPartAsync(new PartSource("p1"));
            await builder.AddPartAsync(new PartSource("p2"));
            // The built composite is stored under its name "whole", and the test looks it up by
            // that name after reopening.
            await repo.StoreAsync(await builder.BuildAsync());
        }
        using (var repo = Open())
        {
            var whole = (CompositeItem)repo.RetrieveStored("whole");
            // ListParts yields one task per part, and Task.WhenAll keeps their order, so the names
            // come back in insertion order.
            var parts = await Task.WhenAll(whole.ListParts());
            Assert.Equal(["p1", "p2"], parts.Select(p => p.GetItemName()));
            // GetCount must agree with the two parts that were listed; the out value is not needed
            // here.
            Assert.Equal(2, whole.GetCount(out _));
        }
    }

    [Fact]
    public async Task ABuilderFromACompositeStartsFromItsParts()
    {
        using var repo = Open();
        var builder = new CompositeItem.Builder("whole", repo);
        var p1 = await builder.AddPartAsync(new PartSource("p1"));
        await builder.AddPartAsync(new PartSource("p2"));
        await repo.StoreAsync(await builder.BuildAsync());
        // A builder made from the stored composite starts with p1 and p2, so adding p3 and
        // removing p1, by the ref AddPartAsync returned, must leave p2 then p3.
        var edit = new CompositeItem.Builder((CompositeItem)repo.RetrieveStored("whole"), repo);
        await edit.AddPartAsync(new PartSource("p3"));
        edit.RemovePart(p1);
        var parts = await Task.WhenAll(((CompositeItem)await edit.BuildAsync()).ListParts());
        Assert.Equal(["p2", "p3"], parts.Select(p => p.GetItemName()));
    }

    [Fact]
    public async Task PartsInsertedBeforeAnUpdatedOrRemovedPartAreKept()
    {
        using (var repo = Open())
        {
            var builder = new CompositeItem.Builder("whole", repo);
            // p2 is parsed from real text rather than made as a PartSource, so it can be turned
            // into a builder and edited further down.
            var p2 = new MiniParser().Parse("p2.mini", new MemoryStream("// note"u8.ToArray()));
            await builder.AddPartAsync(new PartSource("p1"));
            var p2Ref = await builder.AddPartAsync(p2);
            var p3Ref = await builder.AddPartAsync(new PartSource("p3"));
            // Inserting with a part's ref places the new part before it: x2 goes before p2 and x3
            // before p3.
            await builder.InsertPartAsync(p2Ref, new PartSource("x2"));
            await builder.InsertPartAsync(p3Ref, new PartSource("x3"));
            var edit = p2.ToBuilder();
            edit.Root = new Block();
            // The update targets p2 by its id and gives it an empty Block root; the part keeps its
            // name "p2.mini", as the assertion below shows.
            await builder.UpdatePartAsync(p2Ref.Id, edit);
            // Removing p3 after x3 was inserted before it must not take x3 with it; the expected
            // order p1, x2, p2.mini, x3 checks that.
            builder.RemovePart(p3Ref);
            await repo.StoreAsync(await builder.BuildAsync());
        }
        using (var repo = Open())
        {
            var whole = (CompositeItem)repo.RetrieveStored("whole");
            var parts = await Task.WhenAll(whole.ListParts());
            Assert.Equal(["p1", "x2", "p2.mini", "x3"], parts.Select(p => p.GetItemName()));
        }
    }

    [Fact]
    public async Task LatestRefsToAPartLoadItByItsId()
    {
        using var repo = Open();
        var builder = new CompositeItem.Builder("whole", repo);
        var p1 = await builder.AddPartAsync(new PartSource("p1"));
        var whole = (CompositeItem)await builder.BuildAsync();
        // Both refs address the first part of the built composite, one loaded synchronously and
        // one through the async IRefProxy path.
        var latest = new ItemRef(new LatestAccessor(whole, 0));
        latest.Load(repo, null, null, default);
        IRefProxy proxy = new ItemRef(new LatestAccessor(whole, 0));
        await ((ItemRef)proxy).LoadAsync(proxy, repo, null, null, default);
        // Both loading paths must resolve to the id of the part returned when p1 was added.
        Assert.Equal((p1.Id, p1.Id), (latest.Id, ((ItemRef)proxy).Id));
        Assert.Equal("p1", latest.GetItem<IAstSource>(null, default).GetItemName());
    }
}

/// <summary>
/// A source whose tree is one empty node of the test language.
/// </summary>
public sealed class PartSource : AstSource
{
    /// <summary>
    /// The serializer's CreateObject calls this constructor before it reads the rest of the object.
    /// </summary>
    private PartSource() { }

    /// <summary>
    /// Every instance has UTF-8 encoding, empty text and a Leaf as its whole tree.
    /// </summary>
    public PartSource(string name) : base(name, Encoding.UTF8, "", new Leaf()) { }

    public override LanguageServices Services => MiniLanguage.Instance;

    public override string Language => "Mini";

    /// <summary>
    /// Export makes the serializer visible to the test assembly's catalog in
    /// RepositoryTests.Container.
    /// </summary>
    [Export(typeof(ISerializerDelegate))]
    private sealed class Serializer : Serializer<PartSource>
    {
        /// <summary>
        /// The key names this serializer in stored data and must differ from every other
        /// serializer's key, Leaf's included.
        /// </summary>
        public override long Key => 639014455001000001L;

        protected override PartSource CreateObject(SerializerContext ctx) => new();

        /// <summary>
        /// PartSource declares no fields of its own, so these hooks write and read nothing beyond
        /// what the base serializer handles.
        /// </summary>
        protected override void SerializeSourceImpl(PartSource node, SerializerContext ctx) { }

        protected override void DeserializeSourceImpl(PartSource node, SerializerContext ctx) { }
    }
}

/// <summary>
/// A compound with no slots, used as the empty tree of a PartSource.
/// </summary>
public sealed class Leaf : Compound
{
    public Leaf() : base(0) { }

    public override LanguageServices Services => MiniLanguage.Instance;

    /// <summary>
    /// The node reports the test language's block type.
    /// </summary>
    protected override int AstType => MiniLanguage.BlockType;

    protected override int SlotCount => 0;

    /// <summary>
    /// With zero slots every index is out of range.
    /// </summary>
    protected internal override int GetSlot(int index, ref Slot slot) => throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>
    /// There are no children to replace, so the node returns itself unchanged.
    /// </summary>
    protected internal override Compound Replace(ReplacerContext ctx) => this;

    [Export(typeof(ISerializerDelegate))]
    private sealed class Serializer : CompoundSerializer<Leaf>
    {
        public override long Key => 639014455001000002L;

        /// <summary>
        /// A leaf has no children to write.
        /// </summary>
        protected override void WriteChildren(Leaf node, SerializerContext ctx) { }

        protected override Leaf CreateObject(SerializerContext ctx) => new();
    }
}
