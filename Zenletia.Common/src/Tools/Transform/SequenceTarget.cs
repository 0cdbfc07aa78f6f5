/*
 * Acts as a builder slot bound to a single position of a shared sequence builder. The first write
 * of any kind appends an element and remembers its index in idx. Later writes replace the element
 * at that index. Each member holds the sequence builder's lock for the whole read-Count-then-add
 * step, so two targets appending at the same time cannot both claim the same index.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Transform
{
    internal class SequenceTarget<T, TSequence> : IBuilderSlot<T>
        where T : Compound
    {
        SequenceBuilderBase<T, TSequence> sequenceBuilder;
        /// <summary>
        /// -1 means this target has not yet claimed a position in the sequence.
        /// </summary>
        int idx = -1;

        public SequenceTarget(SequenceBuilderBase<T, TSequence> sequenceBuilder)
            => this.sequenceBuilder = sequenceBuilder;

        public MemberKind Kind => MemberKind.Compound;

        /// <summary>
        /// The owner is the sequence builder's owner, because this slot has no owner of its own.
        /// </summary>
        public BaseBuilder? Owner => sequenceBuilder.Owner;

        public T Value
        {
            set
            {
                // Lock sets the flag by reference, so the finally block unlocks only if the lock
                // was actually taken, even if Lock itself throws.
                var locked = false;
                try
                {
                    sequenceBuilder.Lock(ref locked);
                    if (idx < 0)
                    {
                        // Count is read before the add, so idx is the new element's position; for
                        // example, with 3 elements idx becomes 3 and the value lands at index 3.
                        idx = sequenceBuilder.Count;
                        sequenceBuilder.Add(value);
                    }
                    else
                        sequenceBuilder[idx] = value;
                }
                finally
                {
                    if (locked)
                        sequenceBuilder.Unlock();
                }
            }
        }

        /// <summary>
        /// A builder takes the place of a finished node at this position, following the same
        /// append-or-replace rule as Value.
        /// </summary>
        public void SetBuilder<TBuilder>(TBuilder builder)
                    where TBuilder : BaseBuilder, IAstBuilder<T>
        {
            var locked = false;
            try
            {
                sequenceBuilder.Lock(ref locked);
                if (idx < 0)
                {
                    idx = sequenceBuilder.Count;
                    sequenceBuilder.AddWithBuilder(builder);
                }
                else
                    sequenceBuilder.Set(idx, builder);
            }
            finally
            {
                if (locked)
                    sequenceBuilder.Unlock();
            }
        }

        /// <summary>
        /// On the first call a new builder is appended through the factory; on later calls the
        /// builder at the remembered index is requested from the sequence builder.
        /// </summary>
        TBuilder IBuilderSlot<T>.GetBuilder<TNode, TBuilder>(IBuilderFactory<TNode, TBuilder> factory)
        {
            var locked = false;
            try
            {
                sequenceBuilder.Lock(ref locked);
                if (idx < 0)
                {
                    idx = sequenceBuilder.Count;
                    return sequenceBuilder.AddWithFactory(factory);
                }

                return sequenceBuilder.GetBuilder(idx, factory);
            }
            finally
            {
                if (locked)
                    sequenceBuilder.Unlock();
            }
        }
    }
}
