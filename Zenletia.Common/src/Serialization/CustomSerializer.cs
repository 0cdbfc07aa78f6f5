using System.IO;

namespace Zenletia.Common.Serialization
{
    /// <summary>
    /// Serializer that use the customs write and read delegates for serialization process
    /// </summary>
    public class CustomSerializer<T> : SerializerDelegate<T> where T : class
    {
        private readonly System.Action<T, SerializerContext> write;
        private readonly System.Func<SerializerContext, System.IO.Stream, T> read;
        private readonly long uniqueKey;
  
        public CustomSerializer(System.Action<T, SerializerContext> write, System.Func<SerializerContext, System.IO.Stream, T> read, long uniqueKey)
        {
            this.write = write;
            this.read = read;
            this.uniqueKey = uniqueKey;
        }

        public override long Key
        {
            get { return uniqueKey; }
        }

        /// <summary>
        /// Writes the specified  object which has been registered for serialization.  The implementation must have access to the data.
        /// </summary>
        /// <param name="node">An object containing the data to be serialized.</param>
        /// <param name="ctx">All the serialization and deserialization is accessed through the context.</param>
        protected override void Serialize(T node, SerializerContext ctx)
        {
            BinaryWriter writer = ctx.Writer;
            Stream baseStream = ctx.Writer.BaseStream;
            // The stored length counts from the start of the size field, so it includes those 4
            // bytes.
            long startPos = baseStream.Position;
            // write size of slice as placeholder
            writer.Write((uint)0);
            write(node, ctx);
            // Flushes so that Position covers everything the delegate wrote before the size is
            // measured.
            baseStream.Flush();
            var endPos = baseStream.Position;
            // The slice size must fit in the 32-bit size field.
            if (endPos - startPos > uint.MaxValue)
                throw new System.InvalidOperationException();
            // roll back and write size of slice
            baseStream.Position = startPos;
            // Overwrites the placeholder and then returns to the end, so later writes follow the
            // slice.
            writer.Write((uint)(endPos - startPos));
            writer.Flush();
            baseStream.Position = endPos;
        }

        /// <summary>
        /// Reads the serializated data, if any. Restores the previously serialized object in this method.
        /// </summary>
        /// <param name="ctx">All the serialization and deserialization is accessed through the context.</param>
        /// <returns>The deserialized object or `null` if the streamed object is `null`.</returns>
        protected override T CreateObject(SerializerContext ctx)
        {
            // The length was measured from before this field, so 4 is subtracted to find the end
            // of the slice.
            var length = ctx.Reader.ReadUInt32();
            Stream baseStream = ctx.Reader.BaseStream;
            long startPos = baseStream.Position;
            // the stored size includes the size field itself
            long endPos = startPos - sizeof(uint) + length;
            // The read delegate is limited to its slice, and the stream is moved to the slice end
            // afterward even if the delegate read less.
            var result = read(ctx, new StreamSlice(baseStream, startPos, endPos));
            baseStream.Position = endPos;
            return result;
        }

    }

}
