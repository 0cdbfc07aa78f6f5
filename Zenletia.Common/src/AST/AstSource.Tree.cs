/*
 * Holds a parsed tree's root, its parse errors, the tree id and the locator for a stored source
 * item, and offers node lookups and decorations over that tree. The constructors fill these from a
 * bare root, from a builder that may copy errors, locator and tree id from an origin source, or
 * from parser metadata; the first two check the root with ValidateRoot. The node-number index is
 * built on first use by either indexer and then shared, and decoration values are read through a
 * weak table keyed by node.
 */
using System.Runtime.CompilerServices;
using Zenletia.Common.Store;

namespace Zenletia.Common.AST
{
    /// <summary>A stored source item holding a parsed AST.</summary>
    public abstract partial class AstSource : TextItem, IAstSource, IDecorated, IContextSource
    {
        /// <summary>Decoration values attached to AST nodes.</summary>
        internal ConditionalWeakTable<ICompound, System.Collections.Generic.Dictionary<long, object>> decorations;

        /// <summary>
        /// Built lazily by InitIndex unless a builder supplies one.
        /// </summary>
        private CompoundIndex index;

        private System.Collections.Immutable.ImmutableArray<Zenletia.Common.Tools.Parser.ParseError> errors;

        private uint treeId;

        private AstLocator locator;

        private Compound root;

        protected AstSource() {}

        protected AstSource(string itemName, System.Text.Encoding encoding, string indent, Compound root) : base(itemName, encoding, indent)
        {
            ValidateRoot(root);
            this.root = root;
        }

        protected AstSource(AstSourceBuilder builder) : base(builder.Name, builder.Encoding, builder.IndentString)
        {
            index = builder.Index;
            decorations = builder.Decorations;
            var origin = builder.Origin;

            // Only a builder with an origin carries over that source's errors, locator and tree
            // id; otherwise they stay at their defaults until Set or deserialization fills them.
            if (origin != null)
            {
                errors = origin.errors;
                locator = origin.locator;
                treeId = origin.treeId;
                locator = origin.locator;
            }

            ValidateRoot(builder.Root);

            root = builder.Root;
        }

        protected AstSource(in AstSourceMetadata md) : base(md.parser.Filename, md.parser.Scanner.Buffer.Encoding, md.indentString)
        {
            errors = md.parser.GetErrors();
            treeId = md.parser.TreeId;
            root = md.root;
            locator = md.locator;
        }

        /// <summary>A AST node acting as the root of this node's tree.</summary>
        public Compound Root => root;

        /// <summary>A collection of errors pertaining to the AST.</summary>
        public System.Collections.Immutable.ImmutableArray<Zenletia.Common.Tools.Parser.ParseError> Errors => errors = errors.IsDefault ? System.Collections.Immutable.ImmutableArray<Zenletia.Common.Tools.Parser.ParseError>.Empty : errors;

        /// <summary>The language services for the AST's language.</summary>
        public abstract LanguageServices Services { get; }

        /// <summary>Converts the source to an ast builder.</summary>
        public AstSourceBuilder ToBuilder() => (AstSourceBuilder)CreateBuilder();

        internal int this[Compound node]
        {
            get 
            {
                InitIndex();
                // Throws KeyNotFoundException when the node is not part of this tree, as a
                // Dictionary indexer does.
                return index.indexes[node];
            }
        }

        /// <summary>Returns an AST node associated with the specified index, as enumerated in depth-first order.</summary>
        public Compound this[int idx]
        {
            get
            {
                InitIndex();
                return index.nodes[idx];
            }
        }

        internal void ValidateRoot(Compound root)
        {
            // A CommentedRoot node is rejected before the subclass's IsValidRoot is consulted.
            if (root.TypeId == AstTypes.CommentedRoot || !IsValidRoot(root))
                throw new System.ArgumentException($"{root.GetType().Name} is not a valid root for {GetType().Name}.");
        }

        protected virtual bool IsValidRoot(Compound root) => true;

        public AstLocatorToken GetLocatorToken() => new AstLocatorToken(locator);

        private void InitIndex()
        {
            // Concurrent first callers may each build an index, but CompareExchange stores only
            // the first, so all readers then share the same one.
            if (index == null)
                System.Threading.Interlocked.CompareExchange(ref index, new CompoundIndex(Root), null);
        }

        internal bool TryGetDecorationValue(ICompound node, long decorationKey, out object value)
        {
            value = null;
            // False when no decoration table exists, the node has no entry, or the key is absent;
            // value is then null.
            return decorations != null && decorations.TryGetValue(node, out var decoration) && decoration.TryGetValue(decorationKey, out value);
        }

        public Decoration<T> GetDecoration<T>(long decorationKey)
        {
            return new ReadableDecoration<T>(this, decorationKey);
        }

        internal void Set(uint treeId, AstLocator locator)
        {
            this.treeId = treeId;
            this.locator = locator;
        }

        public Summary ComputeSummary<T>(T categorizer) where T : INodeCategorizer => new Summarizer<T>(categorizer, GetLocatorToken()).ComputeSummary(Root);
    }
}
