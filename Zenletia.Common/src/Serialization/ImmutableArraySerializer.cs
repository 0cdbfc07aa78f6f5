/*
 * Serializes ImmutableArray, a struct, through ref parameters, so the generic path passes the
 * array by reference rather than as object. The stored count is offset by one to keep default and
 * empty apart: default writes 0, an empty array writes 1, and three items write 4 followed by the
 * items.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;

namespace Zenletia.Common.Serialization
{
	[Export(typeof(ISerializerDelegate))]
	internal class ImmutableArraySerializer : GenericTypeSerializer
	{
		public ImmutableArraySerializer() : base(typeof(ImmutableArray<>), null)
		{ }

		public override long Key => 637180891615636007L;

		protected void Serialize<T>(ref ImmutableArray<T> obj, Type[] typeArgs, SerializerContext ctx)
		{
			if(!obj.IsDefault)
			{
				var count = obj.Length;

				// Write count + 1 so that 0 -> default and 1 -> empty
				int i = 0;
				ctx.WritePacked((uint)count + 1);

				// Write items
				var writeData = new WriteData<T>();
				var writer = ctx.WriteSerializerRef(typeArgs[0], ref writeData);
				while(i < count)
					writer.Write(obj[i++], writeData, ctx);
			}
			else
				// If default write 0
				ctx.WritePacked(0u);
		}

		/// <summary>
		/// CreateObject returns void, so the base class passes the target by ref and this method
		/// fills it. A stored 4 gives count 3 and three items read in order, while a stored 0 gives
		/// -1 and the default array.
		/// </summary>
		protected void CreateObject<T>(ref ImmutableArray<T> array, Type[] typeArgs, SerializerContext ctx)
		{
			int count = (int)ctx.ReadPacked() - 1;
			if(count < 0)
			{
				array = default;
			}
			else if(count == 0)
			{
				array = ImmutableArray<T>.Empty;
			}
			else
			{
				var result = ImmutableArray.CreateBuilder<T>();

				// Read items
				var readData = new ReadData<T>();
				var reader = ctx.ReadSerializerRef(typeArgs[0], ref readData);

				var value = default(T);
				while(count-- > 0)
				{
					reader.Read(ref value, readData, ctx);
					result.Add(value);
				}

				array = result.ToImmutable();
			}
		}
	}
}
