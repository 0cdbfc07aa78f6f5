/*
 * Represents a block node of the test language as a compound whose single slot holds its statement
 * sequence. Traversal reads that slot through GetSlot, and rebuilding goes through Replace. A
 * nested serializer, exported for MEF composition, writes the statements and reads them back to
 * build a new Block.
 */
using System.ComponentModel.Composition;
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Tests.Language;

/// <summary>
/// A block holding a sequence of statements (calls or blocks).
/// </summary>
public sealed class Block : Compound
{
    public readonly Sequence<IAst> Statements;

    /// <summary>
    /// A null sequence is replaced by the empty one, so Statements is never null.
    /// </summary>
    public Block(Sequence<IAst> statements) : base(0) => Statements = statements ?? Sequence<IAst>.Empty;

    public Block(params IAst[] statements) : this(Sequence.Create(statements)) { }

    public override LanguageServices Services => MiniLanguage.Instance;

    protected override int AstType => MiniLanguage.BlockType;

    protected override int SlotCount => 1;

    /// <summary>
    /// Only index 0 is valid, matching SlotCount of 1; any other index throws.
    /// </summary>
    protected internal override int GetSlot(int index, ref Slot slot)
        => index == 0 ? Statements.Fill(ref slot) : throw new ArgumentOutOfRangeException(nameof(index));

    protected internal override Compound Replace(ReplacerContext ctx)
    {
        var statements = ctx.Get(Statements);
        // When the context reports no change, the same instance is returned, so an unchanged block
        // is shared rather than copied.
        return ctx.Changed ? new Block(statements) : this;
    }

    [Export(typeof(ISerializerDelegate))]
    private sealed class Serializer : CompoundSerializer<Block>
    {
        public override long Key => 639014455001000004L;

        protected override void WriteChildren(Block node, SerializerContext ctx) => Sequence<IAst>.Serialize(node.Statements, ctx);

        /// <summary>
        /// Reads the statements in the same form WriteChildren wrote them.
        /// </summary>
        protected override Block CreateObject(SerializerContext ctx) => new(Sequence<IAst>.Read(ctx));
    }
}
