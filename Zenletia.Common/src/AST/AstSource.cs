/*
 * Writes and reads the AST-specific part of a stored source item in a fixed order: tree id,
 * locator, root, the subclass's own data, errors, then decorations. Both sides must keep this
 * order, since each read consumes exactly what the matching write produced. Decorations are saved
 * only for nodes that pass through the context while the root and subclass data are written, which
 * keeps the saved table in step with the saved tree.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Zenletia.Common.Serialization;
using Zenletia.Common.Store;

namespace Zenletia.Common.AST
{
    public abstract partial class AstSource : TextItem, IAstSource
    {
        /// <summary>A AST saver type and deserializer.</summary>
        protected abstract class Serializer<T> : TextItem.Serializer<T> where T : AstSource
        {
            protected abstract void SerializeSourceImpl(T node, SerializerContext ctx);
            protected abstract void DeserializeSourceImpl(T node, SerializerContext ctx);

            protected sealed override void SerializeItem(T node, SerializerContext ctx)
            {
                base.SerializeItem(node, ctx);

                ctx.Writer.Write(node.treeId);
                // Passed by ref because a HardRef locator may be swapped for an OnDemand during
                // the write.
                AstLocator.Serialize(ref node.locator, ctx);
                System.Collections.Generic.Dictionary<ICompound, System.Collections.Generic.Dictionary<long, object>> decorationsToSave = null;

                var decorations = node.decorations;

                System.Action<object> saveDecoration = null;

                if (decorations != null)
                {
                    // Runs for each node the context writes; it records a node's decoration
                    // dictionary the first time that node is seen and ignores nodes without one.
                    saveDecoration = (obj) =>
                    {
                        if (obj is not ICompound co || !decorations.TryGetValue(co, out var dict))
                            return;
                        if (decorationsToSave == null)
                            decorationsToSave = new();
                        else if (decorationsToSave.ContainsKey(co))
                            return;
                        decorationsToSave.Add(co, dict);
                    };
                    ctx.NodeWritten += saveDecoration;
                }
                try
                {
                    ctx.Write(node.root);
                    SerializeSourceImpl(node, ctx);
                }
                finally
                {
                    // Unsubscribing in finally keeps the handler off the context even if writing
                    // the root or subclass data throws.
                    ctx.NodeWritten -= saveDecoration;
                }

                // Errors are written after the subclass data, so DeserializeItem must read them
                // after DeserializeSourceImpl.
                ctx.Write(node.errors, (e, d) => d.WriteValue(in e));

                SerializeDecorations(ctx, decorationsToSave);
            }

            private void SerializeDecorations(SerializerContext ctx, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<ICompound, System.Collections.Generic.Dictionary<long, object>>> decorations)
            {
                if (decorations != null)
                {
                    var cache = new System.Collections.Generic.Dictionary<long, uint>();
                    foreach (var pair in decorations)
                    {
                        ctx.Write(pair.Key);
                        // One key cache is shared by all dictionaries in this write, and
                        // DeserializeDecorations shares one list cache the same way.
                        ctx.Write(pair.Value, (key, ctx2) => ctx2.Writer.Write(key), (value, ctx2) => ctx2.Write(value), cache);
                    }

                }
                // A null node ends the decoration list; it is written even when there are none, so
                // the reader always finds a terminator.
                ctx.Write((ICompound)null);
            }

            protected sealed override void DeserializeItem(T node, SerializerContext ctx)
            {
                base.DeserializeItem(node, ctx);

                node.treeId = ctx.Reader.ReadUInt32();
                node.locator = AstLocator.Deserialize(ctx);
                node.root = (Compound)ctx.Read();

                DeserializeSourceImpl(node, ctx);

                node.errors = ctx.ReadImmutableArray(ctx2 => { Zenletia.Common.Tools.Parser.ParseError error = default; ctx2.ReadValue(ref error); return error; });

                DeserializeDecorations(node, ctx);
            }

            private void DeserializeDecorations(T node, SerializerContext ctx)
            {
                ConditionalWeakTable<ICompound, System.Collections.Generic.Dictionary<long, object>> result = null;
                ICompound item;
                var cache = new System.Collections.Generic.List<long>();
                // Reads node and dictionary pairs until the null node written by
                // SerializeDecorations.
                while ((item = (ICompound)ctx.Read()) != null)
                {
                    var dict = ctx.ReadCollection(count => new System.Collections.Generic.Dictionary<long, object>(count),
                            ctx2 => ctx2.Reader.ReadInt64(),
                            ctx2 => ctx2.Read(),
                            cache);
                    if (result == null)
                        result = new();
                    result.Add(item, dict);
                }

                // Stays null when nothing was saved, matching a source that never had decorations.
                node.decorations = result;
            }
        }

    }
}
