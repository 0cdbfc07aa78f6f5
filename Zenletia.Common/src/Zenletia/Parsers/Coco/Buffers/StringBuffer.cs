/*
 * Serves the characters from offset to offset plus length in a string through the Buffer
 * interface; Read and Peek return EOF past that range, and Pos, Reset and GetSlice count positions
 * from its start.
 */
using System;
using System.Text;

namespace Zenletia.Parsers.Coco.Buffers
{
	public class StringBuffer : Buffer
	{
		private string buffer;
		private int bufPos;
		private int offset;
		private int endIndex;

		public StringBuffer(string buffer) : this(buffer, 0, buffer.Length) { }
		public StringBuffer(string buffer, int offset, int length)
		{
			SetSource(buffer, offset, length);
		}

		public string Source
		{
			get
			{
				return buffer;
			}
		}

		public void SetSource(string newBuffer, int newOffset, int newLength)
		{
			buffer = newBuffer;
			offset = bufPos = newOffset;
			endIndex = newOffset + newLength;
		}

		public override Encoding Encoding { get { return Encoding.UTF8; } }
		public override int Read() { return bufPos < endIndex ? buffer[bufPos++] : EOF; }
		public override int Peek() { return bufPos < endIndex ? buffer[bufPos] : EOF; }

		public override int Peek(int len, char[] peekedChars)
		{
			// Clamps the count to the characters left, so fewer than len may be copied; the actual
			// count is returned.
			len = System.Math.Min(endIndex - bufPos, len);
			buffer.CopyTo(bufPos, peekedChars, 0, len);

			return len;
		}

		public override int Pos
		{
			get { return bufPos - offset; }
			set { bufPos = offset + value; }
		}

		public override void Lock() { }
		public override void Unlock() { }

		public override void GetSlice(int beg, int end, StringBuilder sb)
		{
			int tmpEnd = end + offset;
			// Example: offset 5 and length 10 give endIndex 15; beg 2 and end 12 make tmpEnd 17,
			// so end drops to 10 and the eight characters from index 7 are appended.
			if (tmpEnd > endIndex)
				end -= tmpEnd - endIndex;

			sb.Append(buffer, offset + beg, end - beg);
		}

		public override void Reset(int position)
		{
			Pos = position;
		}
	}
}
