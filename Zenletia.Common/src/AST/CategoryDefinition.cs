/*
 * Describes how node categories are set up: a count of single categories plus optional
 * multi-category sets, each a run of category bytes. The nested Builder fills one byte array whose
 * front holds an offset-and-length pair per set and whose back holds the set contents. Converting
 * a Builder to CategoryDefinition trims the array to its used length.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace Zenletia.Common.AST
{
	public struct CategoryDefinition
	{
		[StructLayout(LayoutKind.Auto)]
		public struct Builder : System.Collections.IEnumerable
		{
			public Builder(byte singleDefinitionCount, byte multiDefinitionCount)
				: this(singleDefinitionCount, multiDefinitionCount, CategoryDefinitionOptions.None) { }
			public Builder(byte singleDefinitionCount, byte multiDefinitionCount, CategoryDefinitionOptions options)
			{
				this.singleDefinitionCount = singleDefinitionCount;
				// Kept doubled because it is the size of the header region, two bytes per set.
				this.multiDefinitionCount = (short)(multiDefinitionCount * 2);
				this.options = options;
				this.pos1 = 0;
				this.pos2 = (byte)this.multiDefinitionCount;
				// The header region plus room for two categories per set, which Prepare grows when
				// needed. Example: two sets give 4 header bytes and 8 bytes in all, with data
				// starting at index 4.
				this.values = new byte[this.multiDefinitionCount + multiDefinitionCount * 2];
			}

			private void Prepare(int n)
			{
				// Refuses more sets than declared, and grows the array to at least double the used
				// data length.
				if (pos1 + 1 > multiDefinitionCount) throw new InvalidOperationException("Set is already full.");
				if (pos2 + n > values.Length) Array.Resize(ref values, Math.Max(pos2 * 2, pos2 + n));
			}

			public void Add(byte category1, byte category2)
			{
				Prepare(2);
				// Header entry: this set's data offset, then its length. Continuing the example,
				// Add(1, 2) writes 4 and 2 at indexes 0 and 1, and 1 and 2 at indexes 4 and 5.
				values[pos1++] = (byte)pos2;
				values[pos1++] = 2;
				values[pos2++] = category1;
				values[pos2++] = category2;
			}

			public void Add(byte category1, byte category2, byte category3)
			{
				Prepare(3);
				values[pos1++] = (byte)pos2;
				values[pos1++] = 3;
				values[pos2++] = category1;
				values[pos2++] = category2;
				values[pos2++] = category3;
			}

			public void Add(byte category1, byte category2, byte category3, byte category4)
			{
				Prepare(4);
				values[pos1++] = (byte)pos2;
				values[pos1++] = 4;
				values[pos2++] = category1;
				values[pos2++] = category2;
				values[pos2++] = category3;
				values[pos2++] = category4;
			}

			public void Add(params byte[] categories)
			{
				int n = categories.Length;
				// A set needs at least two categories; single categories are only counted.
				if (n < 2) throw new InvalidOperationException("Set must contain at least 2 indexes.");
				Prepare(n);
				values[pos1++] = (byte)pos2;
				values[pos1++] = (byte)n;
				Array.Copy(categories, 0, values, pos2, n);
				pos2 += (short)n;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				throw new NotSupportedException();
			}

			public static implicit operator CategoryDefinition(Builder builder)
			{
				// Drops unused capacity; the header stays at the front, so the offsets still hold.
				Array.Resize(ref builder.values, builder.pos2);
				return new CategoryDefinition(builder.values,
					builder.singleDefinitionCount,
					(byte)(builder.multiDefinitionCount / 2),
					builder.options);
			}

			private byte[] values;
			private byte singleDefinitionCount;
			private short multiDefinitionCount;
			private CategoryDefinitionOptions options;
			private short pos1;
			private short pos2;
		}

		/// <summary>
		/// One single category, which every node falls in.
		/// </summary>
		public static readonly CategoryDefinition Default = 1;

		internal byte[] Values;
		internal byte SingleDefinitionCount;
		internal byte MultiDefinitionCount;
		internal CategoryDefinitionOptions Options;

		private CategoryDefinition(byte[] values, byte singleDefinitionCount, byte multiDefinitionCount, CategoryDefinitionOptions options)
		{
			Values = values;
			SingleDefinitionCount = singleDefinitionCount;
			MultiDefinitionCount = multiDefinitionCount;
			Options = options;
		}

		/// <summary>
		/// A plain number declares that many single categories with no sets, leaving Values null.
		/// </summary>
		public static implicit operator CategoryDefinition(int singleDefinitionCount)
			=> new CategoryDefinition(null, (byte)singleDefinitionCount, 0, CategoryDefinitionOptions.None);
	}
}
