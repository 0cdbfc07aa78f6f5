/*
 * Defines serializer delegates for primitive types, found through MEF. Each static field is an
 * ISerializerDelegate exported under the serializer contract name, so Serializer's
 * CompositionContainer collects them with GetExports and indexes them by their long key. Each
 * delegate pairs two lambdas. The write lambda puts the value on the context's BinaryWriter. The
 * read lambda reads the same bytes back, in the same order, from the context's BinaryReader.
 */
using Zenletia.Common.AST;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace Zenletia.Common.Serialization
{
    /// <summary>
    /// The fields are private and are never read in this class. They are reached only through their
    /// Export attributes, so a field without the attribute is never registered.
    /// </summary>
    public class PrimitiveSerializers
    {
        /// <summary>
        /// The first constructor argument is the delegate's key, and every exported delegate needs
        /// a distinct one. Serializer.Init throws InvalidOperationException on a duplicate. Reading
        /// contexts look delegates up by this key, and GetStamp hashes it, so changing a key also
        /// changes the stamp.
        /// </summary>
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate BoolSerializer =
            new ValueSerializer<bool>(635398972585588018, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadBoolean());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate ByteSerializer =
            new ValueSerializer<byte>(635398972935159724, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadByte());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate SByteSerializer =
            new ValueSerializer<sbyte>(637021033190791894, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadSByte());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate CharSerializer =
            new ValueSerializer<char>(637021033417830712, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadChar());
        /// <summary>
        /// The numeric types rely on matching BinaryWriter.Write overloads and BinaryReader Read
        /// methods. These use fixed little-endian sizes, for example four bytes for int and eight
        /// for long.
        /// </summary>
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate IntSerializer =
            new ValueSerializer<int>(635398973182979140, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadInt32());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate UIntSerializer =
            new ValueSerializer<uint>(637021035079258759, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadUInt32());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate ShortSerializer =
            new ValueSerializer<short>(635398973462967063, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadInt16());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate UShortSerializer =
            new ValueSerializer<ushort>(637021037656668067, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadUInt16());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate LongSerializer =
            new ValueSerializer<long>(635398973743817374, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadInt64());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate ULongSerializer =
            new ValueSerializer<ulong>(637021039388462854, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadUInt64());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate FloatSerializer =
            new ValueSerializer<float>(635398974023419159, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadSingle());
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate DoubleSerializer =
            new ValueSerializer<double>(635398974784719707, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadDouble());
        /// <summary>
        /// BinaryWriter writes a decimal as sixteen bytes, and ReadDecimal reads it back.
        /// </summary>
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate DecimalSerializer =
            new ValueSerializer<decimal>(635398975019652471, (item, ctx) => ctx.Writer.Write(item)
                                    , ctx => ctx.Reader.ReadDecimal());
		/// <summary>
		/// Only Ticks is stored, as eight bytes, and new DateTime(long) rebuilds the value.
		/// DateTimeKind is therefore not kept, and every value read back has Kind Unspecified.
		/// </summary>
		[Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate DateTimeSerializer =
            new ValueSerializer<DateTime>(637021039548157648, (item, ctx) => ctx.Writer.Write(item.Ticks)
                                    , ctx => new DateTime(ctx.Reader.ReadInt64()));
        /// <summary>
        /// Assemblies use ObjectSerializer rather than ValueSerializer and are stored as their
        /// FullName string. Reading calls Assembly.Load on that name, so the assembly must be
        /// loadable in the reading process or Load throws.
        /// </summary>
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate assemblySerializer =
            new ObjectSerializer<Assembly>(635731501612192128, (item, ctx) => ctx.Writer.Write(item.FullName)
                , ctx => Assembly.Load(ctx.Reader.ReadString()));
        /// <summary>
        /// CommentPos is cast to a byte on write and cast back on read, so it takes one byte in the
        /// stream.
        /// </summary>
        [Export("Zenletia.Common.Serialization.ISerializerDelegate")]
        static readonly ISerializerDelegate commentPosSerializer =
            new ValueSerializer<CommentPos>(637576124039266540, (item, ctx) => ctx.Writer.Write((byte)item)
                                    , ctx => (CommentPos)ctx.Reader.ReadByte());
	}
}
