/*
 * Binds FormatterSerializer to BinaryFormatter, passing the formatter type as the context key and
 * a factory that creates a new formatter.
 */
#pragma warning disable SYSLIB0011 // BinaryFormatter is obsolete; kept for the types that still use it.
using System;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zenletia.Common.Serialization
{
    public abstract class BinaryFormatterSerializer<T> : FormatterSerializer<T>
        where T : class
    {
        protected BinaryFormatterSerializer(Int64 uniqueKey)
            : base(typeof(BinaryFormatter), () => new BinaryFormatter(), uniqueKey)
        {
        }
    }
}
