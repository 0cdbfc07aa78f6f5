/*
 * Provides a read-only view over a byte range of another stream, and serializer delegates exported
 * for strings, horizontal spacing values and runtime types. Each delegate writes its value to the
 * context's writer in Serialize and rebuilds it from the reader in CreateObject, so the two
 * methods must handle the same fields in the same order. The two spacing types with singletons
 * write nothing and return their Singleton on read.
 */
using Zenletia.Common.AST;
using System;
using System.ComponentModel.Composition;
using System.IO;

namespace Zenletia.Common.Serialization
{

    /// <summary>
    /// Positions seen by callers are relative to offset1, and reads stop at offset2 of the
    /// underlying stream.
    /// </summary>
    public class StreamSlice : Stream
    {
        private readonly Stream baseStream;
        private readonly long offset1;
        private readonly long offset2;

        public StreamSlice(Stream baseStream, long offset1, long offset2)
        {
            this.baseStream = baseStream;
            this.offset2 = offset2;
            this.offset1 = offset1;
        }

        public override void Flush() => baseStream.Flush();

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Example with offset1 100 and offset2 200: Seek(10, Begin) moves the base stream to
            // 110 and returns 10. Current is taken from the base position and End from the base
            // stream's Length, and any result outside 100 to 200 throws.
            long newPos = -1;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    newPos = offset1 + offset;
                    break;
                case SeekOrigin.Current:
                    newPos = baseStream.Position + offset;
                    break;
                case SeekOrigin.End:
                    newPos = baseStream.Length + offset;
                    break;
            }
            CheckPosition(newPos);
            return baseStream.Seek(newPos, SeekOrigin.Begin) - offset1;
        }

        private void CheckPosition(long newPos)
        {
            if (newPos < this.offset1 || newPos > this.offset2)
                throw new InvalidOperationException();
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            long rem = offset2 - baseStream.Position;
            // Clamps the count to the bytes left before offset2, so with the base at 190 and
            // offset2 at 200 at most 10 bytes are read; at or past offset2 it returns 0.
            return rem <= 0 ? 0 : baseStream.Read(buffer, offset, Math.Min((int)rem, count));
        }

        public override int ReadByte()
        {
            long rem = offset2 - baseStream.Position;
            return rem <= 0 ? -1 : baseStream.ReadByte();
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override bool CanRead => baseStream.CanRead;

        public override bool CanSeek => baseStream.CanSeek;

        public override bool CanWrite => false;

        /// <summary>
        /// Reports the whole base stream's length, not the size of the slice.
        /// </summary>
        public override long Length => baseStream.Length;

        public override long Position
        {
            get => baseStream.Position - offset1;
            set
            {
                // Relative to offset1; the same bounds check as Seek applies.
                long newPos = offset1 + value;
                CheckPosition(newPos);
                baseStream.Position = newPos;
            }
        }

    }


    [Export(typeof(ISerializerDelegate))]
    public class StringSerializer : SerializerDelegate<string>
    {
        const long uniqueKey = 635398966664191471L;

        public override long Key { get => uniqueKey; }

        protected override void Serialize(string node, SerializerContext ctx)
        {
            // BinaryWriter writes the string with a length prefix, which ReadString reads back.
            ctx.Writer.Write(node);
        }

        protected override string CreateObject(SerializerContext ctx)
        {
            return ctx.Reader.ReadString();
        }

    }

    [Export(typeof(ISerializerDelegate))]
    internal class EmptyHSpacingSerializer : SerializerDelegate<EmptyHSpacing>
    {
        const long uniqueKey = 635398970593509669L;

        public override long Key => uniqueKey;

        protected override void Serialize(EmptyHSpacing node, SerializerContext ctx)
        {
            //nothing to do 
        }

        protected override EmptyHSpacing CreateObject(SerializerContext ctx)
        {
            return EmptyHSpacing.Singleton;
        }
    }

    [Export(typeof(ISerializerDelegate))]
    internal class HSpacingSerializer : SerializerDelegate<HSpacing>
    {
        const long uniqueKey = 635398970985063950L;

        public override long Key => uniqueKey;

        protected override void Serialize(HSpacing node, SerializerContext ctx)
        {
            // Layout: the count as a 16-bit value, then one pair of spacing and special spacing
            // values per entry.
            int spaces = node.Count;
            BinaryWriter w = ctx.Writer;
            w.Write((short)spaces);
            for (int i = 0; i < spaces; i++)
            {
                node.Get(i, out ushort space, out ushort specSpace);
                w.Write(space);
                w.Write(specSpace);
            }
        }

        protected override HSpacing CreateObject(SerializerContext ctx)
        {
            BinaryReader r = ctx.Reader;
            // The count is read back as signed; both arrays are sized to it and filled pair by
            // pair before HSpacingFactory builds the value.
            short spaces = r.ReadInt16();
            ushort[] spacing = new ushort[spaces];
            ushort[] specialSpacing = new ushort[spaces];

            for (int i = 0; i < spaces; i++)
            {
                spacing[i] = r.ReadUInt16();
                specialSpacing[i] = r.ReadUInt16();
            }
            return HSpacingFactory.Create(spaces, spacing, specialSpacing);
        }
    }

    [Export(typeof(ISerializerDelegate))]
    internal class SingleHSpacingSerializer : SerializerDelegate<SingleHSpacing>
    {
        const long uniqueKey = 635398971510864245L;

        public override long Key => uniqueKey;

        protected override void Serialize(SingleHSpacing node, SerializerContext ctx)
        {
            //nothing to do 
        }

        protected override SingleHSpacing CreateObject(SerializerContext ctx)
        {
            return SingleHSpacing.Singleton;
        }
    }

    [Export(typeof(ISerializerDelegate))]
    internal class TypeSerializer : SerializerDelegate<Type>
    {
        public override long Key => 635730628138391832L;

        public TypeSerializer()
        {

        }

        protected override void Serialize(Type node, SerializerContext ctx)
        {
            BinaryWriter w = ctx.Writer;
            // Each Type is written as a kind byte followed by its parts, recursing through
            // ctx.Write for element, definition and argument types.
            if (node.IsArray)
            {
                w.Write((byte)typeKind.array);
                //Serialize element Type
                ctx.Write(node.GetElementType());
                //Serialize Rank
                ctx.Writer.Write((byte)node.GetArrayRank());
            }
            else if (node.IsGenericType && !node.IsGenericTypeDefinition)
            {
                // Only closed generics take this branch; an open definition falls through to the
                // regular case and is stored by assembly and full name.
                w.Write((byte)typeKind.closedGeneric);
                ctx.Write(node.GetGenericTypeDefinition());
                ctx.Write(node.GetGenericArguments(), (type, ctx2) => ctx2.Write(type));
            }
            else
            {
                w.Write((byte)typeKind.regular);
                ctx.Write(node.Assembly);
                // CreateObject passes this name to Assembly.GetType on the read-back assembly,
                // which returns null if the name is not found.
                w.Write(node.FullName);
            }
        }

        protected override Type CreateObject(SerializerContext ctx)
        {
            typeKind kind = (typeKind)ctx.Reader.ReadByte();
            if (kind == typeKind.array)
            {
                Type elem = (Type)ctx.Read();
                int rank = ctx.Reader.ReadByte();
                // Rank 1 uses MakeArrayType() to get a single-dimension array type such as int[];
                // other ranks give multidimensional types such as int[,].
                return rank == 1 ? elem.MakeArrayType() : elem.MakeArrayType(rank);
            }
            else if (kind == typeKind.closedGeneric)
            {
                Type generic = (Type)ctx.Read();
                // Arguments are read in the order they were written, matching GetGenericArguments.
                Type[] args = ctx.ReadCollection(n => new Type[n], (i, coll, ctx2) => coll[i] = (Type)ctx2.Read());
                return generic.MakeGenericType(args);
            }
            else if (kind == typeKind.regular)
            {
                var assembly = (System.Reflection.Assembly)ctx.Read();
                string tname = ctx.Reader.ReadString();
                return assembly.GetType(tname);
            }

            // Any byte other than the three kinds throws.
            throw new InvalidOperationException("Bad Type code");

        }

        private enum typeKind : byte
        {
            array = 0, closedGeneric = 1, regular = 2
        }
    }
}
