/*
 * Ties the test language's source type to its services, its builder and its binary serializer. The
 * nested serializer is exported for discovery and adds no data of its own to what the base type
 * stores.
 */
using System.ComponentModel.Composition;
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;
using Zenletia.Common.Store;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// A text of <see cref="MiniLanguage"/>, parsed or built.
/// </summary>
public sealed class MiniSource : AstSource
{
    /// <summary>
    /// Used only by the serializer's CreateObject, which then fills the object.
    /// </summary>
    private MiniSource() { }

    internal MiniSource(in AstSourceMetadata md) : base(in md) { }

    internal MiniSource(AstSourceBuilder builder) : base(builder) { }

    public override LanguageServices Services => MiniLanguage.Instance;

    public override string Language => "Mini";

    protected override RepositoryItemBuilder CreateBuilder() => new MiniSourceBuilder(this);

    /// <summary>
    /// Exported through MEF so a composition container can find it as an ISerializerDelegate.
    /// </summary>
    [Export(typeof(ISerializerDelegate))]
    private sealed class Serializer : Serializer<MiniSource>
    {
        public override long Key => 639014455001000003L;

        protected override MiniSource CreateObject(SerializerContext ctx) => new();

        /// <summary>
        /// Both hooks are empty: this type has no state beyond its base.
        /// </summary>
        protected override void SerializeSourceImpl(MiniSource node, SerializerContext ctx) { }

        protected override void DeserializeSourceImpl(MiniSource node, SerializerContext ctx) { }
    }
}
