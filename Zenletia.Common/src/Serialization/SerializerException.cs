/*
 * Defines an exception that carries only a message; its internal constructor means only this
 * assembly can create one, while any caller may catch it.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition.Hosting;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zenletia.Common.Serialization
{
    public class SerializerException : Exception
    {
        internal SerializerException(string message)
            : base(message)
        {
        }
    }
}
