/*
 * Contracts for a stream serializer built from per-type delegates keyed by a long. ISerializer
 * writes or reads a whole object, calling init and done with the SerializerContext around the
 * work. ISerializerDelegate reads and writes one type, with generic paths for value or generic
 * types. ISerializerProxy, ReadData and WriteData pair a delegate with a typed reader or writer.
 */
namespace Zenletia.Common.Serialization;

using Zenletia.Common.Tools;
using System;
using System.IO;
using System.Threading;

public interface ISerializer
{
    bool Serialize(object obj, Stream output, CancellationToken cancellationToken, Action<SerializerContext> init, Action<SerializerContext> done);
    /// <summary>
    /// The struct constraint lets a value type be passed without boxing.
    /// </summary>
    bool Serialize<T>(T obj, Stream output, CancellationToken cancellationToken, Action<SerializerContext> init, Action<SerializerContext> done) where T : struct;
    object Deserialize(Stream input, CancellationToken cancellationToken, Action<SerializerContext> init, Action<SerializerContext> done);
}

/// <summary>
/// Implementations are exported through MEF under this interface, as TagComment's serializer is,
/// and are told apart by Key.
/// </summary>
public interface ISerializerDelegate : IWellKnownDelegate
{
    long Key { get; }

    void Write(object obj, SerializerContext ctx);
    object Read(int nodeIndex, SerializerContext ctx);

    bool IsGeneric { get; }
    bool IsValueType { get; }

    void WriteGeneric<T>(in T obj, SerializerContext ctx);
    /// <summary>
    /// The node is passed by ref so the read fills it in place.
    /// </summary>
    void ReadGeneric<T>(ref T node, int nodeIndex, SerializerContext ctx);
}

public interface ISerializerProxy<T>
{
    /// <summary>
    /// The in parameters pass the node and data by read-only reference instead of copying them.
    /// </summary>
    void Write(in T node, in WriteData<T> data, SerializerContext ctx);
    void Read(ref T node, in ReadData<T> data, SerializerContext ctx);
}

internal interface IValueReader<T>
{
    void Read(ref T node, SerializerContext ctx);
}

internal interface IValueWriter<T>
{
    void Write(in T value, SerializerContext ctx);
}

public struct ReadData<T>
{
    internal ISerializerDelegate serializer;
    internal IValueReader<T> reader;
}

public struct WriteData<T>
{
    internal ISerializerDelegate serializer;
    internal IValueWriter<T> writer;
}
