/*
 * Stands alone as a builder slot with no owner. It holds either a finished node or a builder, and
 * whichever was assigned last wins. Build returns the node if one is set, otherwise the builder's
 * result, or null when neither is set.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Transform
{
     /// <summary>
    /// Represents a slot reference that enables transformations and can be assigned
    /// to any builder
    /// </summary>
    public class Target<T> : IBuilderSlot<T>
        where T : class, ICompound
    {
        private T? value;
        private IAstBuilder<T>? builder;

        public MemberKind Kind => MemberKind.Compound;

        /// <summary>
        /// There is no owning builder, because the slot is not part of any builder.
        /// </summary>
        public BaseBuilder? Owner => null;

        public T? Value
        {
            get => value;
            set
            {
                this.value = value;
                // Setting a value clears the builder, so Build cannot return a stale built result.
                builder = null;
            }
        }

        public void SetBuilder<TBuilder>(TBuilder builder) where TBuilder : BaseBuilder, IAstBuilder<T>
        {
            value = default;
            this.builder = builder;
        }

        public TBuilder GetBuilder<TNode, TBuilder>(IBuilderFactory<TNode, TBuilder> factory)
                where TNode: class, T, IAst
                where TBuilder: BaseBuilder, IAstBuilder<TNode>
        {
            var b = factory.CreateBuilder();
            // The cast throws InvalidCastException if the created builder is not also an
            // IAstBuilder<T>.
            builder = (IAstBuilder<T>)b;
            value = default;
            return b;
        }

        public IAstBuilder<T>? Builder => builder;

        /// <summary>
        /// A stored value takes precedence over the builder, and with neither set the result is
        /// null.
        /// </summary>
        public T? Build()
            => value ?? builder?.Build();
    }
}
