#pragma warning disable SYSLIB0011 // BinaryFormatter is obsolete; kept for the types that still use it.
using System;
using System.Runtime.Serialization;

namespace Zenletia.Common.Serialization
{
    /// <summary>
    /// Takes a Formatter instance to perform serialization.
    /// </summary>
    /// <typeparam name="T">The type that this instance applies to.</typeparam>
    public abstract class FormatterSerializer<T> : CustomSerializer<T>
        where T : class
    {
        /// <summary>
        /// The formatter is made once per context under key and shared by both directions; it works
        /// on the writer's underlying stream directly.
        /// </summary>
        protected FormatterSerializer(Object key, Func<IFormatter> creator, Int64 uniqueKey)
            : base(
                (obj, ctx) => ctx.GetValue(key, creator).Serialize(ctx.Writer.BaseStream, obj),
                (ctx, input) => (T)ctx.GetValue(key, creator).Deserialize(input), uniqueKey)
        {
        }
    }
}
