/*
 * Serializes arrays of reference-type elements, including multidimensional arrays and arrays whose
 * lower bounds are not zero. The stream holds the element type, then a shape header, then the
 * elements. Serialize writes the shape as a packed rank and, for each dimension, a 32-bit lower
 * bound and a packed length; the recursive Write then visits every index with the last dimension
 * varying fastest. CreateObject reads the element type back and uses readMethods to get the closed
 * Read<T> for it. Read<T> rebuilds the array from the same header and fills it in the same index
 * order.
 */
using System;
using System.ComponentModel.Composition;

namespace Zenletia.Common.Serialization
{
    /// <summary>
    /// Serializer for <see cref="Array"/>.
    /// </summary>
    [Export(typeof(ISerializerDelegate))]
    class ArraySerializer : SerializerDelegate<Array>
    {
        /// <summary>
        /// Caches one Read&lt;T&gt; delegate per element type; each is built the first time that
        /// type is requested.
        /// </summary>
        static readonly GenericDelegateOfOne<Func<SerializerContext, Array>> readMethods = InitReadMethods();
        
        static GenericDelegateOfOne<Func<SerializerContext, Array>> InitReadMethods()
        {
            // Finds the generic Read<T> by its name and its single SerializerContext parameter,
            // which the six-parameter Read overload does not match. Read<T> is private and static,
            // so these binding flags are required to find it.
            var readMethodInfo = typeof(ArraySerializer).GetMethod("Read", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(SerializerContext) }, null);
            return new GenericDelegateOfOne<Func<SerializerContext, Array>>(readMethodInfo);
        }

        public override long Key
        {
            get { return 635730612829323446L; }
        }

        protected override void Serialize(Array node, SerializerContext ctx)
        {
            var type = node.GetType().GetElementType();

            if (type.IsValueType)
                throw new InvalidOperationException("For ValueTypes a SimpleSerializer<T[]> must be used instead of default " + nameof(ArraySerializer));

            ctx.Write(type);
            Write(node, ctx, (obj, ctx2) => ctx2.Write(obj));
        }

        protected override Array CreateObject(SerializerContext ctx)
        {
            var type = (Type)ctx.Read();
            var reader = readMethods.Get(type);
            return reader(ctx);
        }

        static void Write(Array matrix, SerializerContext ctx, Action<object, SerializerContext> writer)
        {
            // Every real array has a rank of at least one, so rank 0 marks a null array, and
            // Read<T> returns null when it reads that rank.
            if (matrix == null)
            {
                ctx.WritePacked((uint)0);
                return;
            }
            var rank = matrix.Rank;
            ctx.WritePacked((uint)rank);
            var indexes = new int[rank];
            for (int i = 0; i < rank; i++)
            {
                ctx.Writer.Write(matrix.GetLowerBound(i));
                ctx.WritePacked((uint)matrix.GetLength(i));
            }
            // The recursion starts at dimension 0 and shares one index buffer. For a 2x3 array
            // with lower bounds 0, the elements go out as [0,0], [0,1], [0,2], [1,0], [1,1],
            // [1,2].
            Write(matrix, 0, rank - 1, indexes, ctx, writer);
        }

        static void Write(Array matrix, int rank, int maxRank, int[] indexes, SerializerContext ctx, Action<object, SerializerContext> writer)
        {
            int lower = matrix.GetLowerBound(rank);
            int upper = matrix.GetUpperBound(rank);
            // At the last dimension each element is written; at any other dimension each index
            // value recurses into the next dimension. For a dimension of length zero, upper is
            // lower - 1, so the loop is skipped and no elements are written.
            if (rank == maxRank)
            {
                for (int i = lower; i <= upper; i++)
                {
                    indexes[rank] = i;
                    writer(matrix.GetValue(indexes), ctx);
                }
            }
            else
            {
                for (int i = lower; i <= upper; i++)
                {
                    indexes[rank] = i;
                    Write(matrix, rank + 1, maxRank, indexes, ctx, writer);
                }
            }
        }

        static Array Read<T>(SerializerContext ctx)
        {
            int rank = (int)ctx.ReadPacked();
            if (rank == 0)
                return null;
            int[] lengths = new int[rank];
            int[] lowers = new int[rank];
            for (int i = 0; i < rank; i++)
            {
                lowers[i] = ctx.Reader.ReadInt32();
                lengths[i] = (int)ctx.ReadPacked();
            }
            // Array.CreateInstance restores the stored lower bounds, so an array indexed from 5
            // comes back indexed from 5.
            var result = Array.CreateInstance(typeof(T), lengths, lowers);
            
            // The lengths array serves as the index buffer because it is no longer needed after
            // CreateInstance; each level overwrites its own slot before using it.
            Read(result, 0, rank - 1, lengths, ctx, ctx2 => ctx2.Read());
            return result;
        }

        static void Read(Array matrix, int rank, int maxRank, int[] indexes, SerializerContext ctx, Func<SerializerContext, object> reader)
        {
            int lower = matrix.GetLowerBound(rank);
            int upper = matrix.GetUpperBound(rank);
            // Mirrors the write walk, so each value read lands at the index it was written from.
            if (rank == maxRank)
            {
                for (int i = lower; i <= upper; i++)
                {
                    indexes[rank] = i;
                    matrix.SetValue(reader(ctx), indexes);
                }
            }
            else
            {
                for (int i = lower; i <= upper; i++)
                {
                    indexes[rank] = i;
                    Read(matrix, rank + 1, maxRank, indexes, ctx, reader);
                }
            }
        }
    }

}
