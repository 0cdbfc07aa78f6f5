/*
 * Attaches values of one type to nodes under a long key. A finished AstSource only reads them,
 * while an AstSourceBuilder reads and saves them. The indexer gives default when a node has no
 * value.
 */
using Zenletia.Common.Store;

namespace Zenletia.Common.AST
{
    public abstract class Decoration<T>
    {
        public abstract bool TryGetValue(ICompound node, out T value);
        public T this[ICompound node] { get { TryGetValue(node, out T result); return result; } }
    }

    class ReadableDecoration<TValue> : Decoration<TValue>
    {
        private readonly AstSource source;
        private readonly long decorationKey;

        internal ReadableDecoration(AstSource source, long decorationKey)
        {
            this.source = source;
            this.decorationKey = decorationKey;
        }

        public override bool TryGetValue(ICompound node, out TValue value)
        {
            if (source.TryGetDecorationValue(node, decorationKey, out object v))
            {
                // The stored object is cast, so a value of another type throws
                // InvalidCastException.
                value = (TValue)v;
                return true;
            }

            value = default;
            return false;
        }
    }

    public class WritableDecoration<TValue> : Decoration<TValue>
    {
        private readonly AstSourceBuilder source;
        private readonly long decorationKey;

        internal WritableDecoration(AstSourceBuilder source, long decorationKey)
        {
            this.source = source;
            this.decorationKey = decorationKey;
        }

        public void Clear() => source.ClearDecoration(decorationKey);

        public override bool TryGetValue(ICompound node, out TValue value)
        {
            if (source.TryGetDecorationValue(node, decorationKey, out object v))
            {
                value = (TValue)v;
                return true;
            }

            value = default;
            return false;
        }

        public void Save(ICompound node, TValue value) => source.SaveDecorationValue(node, decorationKey, value);

        /// <summary>
        /// Hides the base indexer to add a setter that saves the value; reading still gives default
        /// for nodes without one.
        /// </summary>
        public new TValue this[ICompound node] { get => base[node]; set => Save(node, value); }
    }
}
