/*
 * Guesses the text encoding of a stream from its first bytes. On Windows the shared Instance asks
 * the system IsTextUnicode routine whether the bytes look like UTF-16 in either byte order or
 * clearly not ASCII. On other platforms it only reports that UTF-8 may be tried. Callers pass a
 * buffer and the count of bytes already in it, and detection reads more into that buffer and
 * raises the count, so those bytes still have to be decoded afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenletia.Common.Text;

public abstract class EncodingDetector
{
	public enum DetectionResult
	{
		Failed,
		MayTryUTF8,
		Default,
		Succeded,
	}
	/// <summary>
	/// Chosen once, in the static constructor, from the current operating system.
	/// </summary>
	public static readonly EncodingDetector Instance;

	/// <summary>
	/// These encodings write no byte-order mark, and a successful detection returns these same
	/// shared instances.
	/// </summary>
	public static readonly UTF8Encoding UTF8WithoutBOM = new(false);
	public static readonly Encoding UTF16LEWithoutBOM = new UnicodeEncoding(false, false);
	public static readonly Encoding UTF16BEWithoutBOM = new UnicodeEncoding(true, false);

	static EncodingDetector()
	{
		Instance = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new WinEncodingDetector() : new DefaultEncodingDetector();
	}

	/// <remarks>
	/// The returned encoding is a singleton! Don't mutate it!
	/// </remarks>
	public abstract DetectionResult Detect<T>(Stream stream, byte[] buffer, ref int bufLen, Func<T, Encoding?>? getDefaultEncoding, in T context, out Encoding? encoding);

	private sealed class WinEncodingDetector : EncodingDetector
	{
		[Flags]
		enum IsTextUnicodeFlags
		{
			IS_TEXT_UNICODE_ASCII16 = 0x0001,
			IS_TEXT_UNICODE_REVERSE_ASCII16 = 0x0010,

			IS_TEXT_UNICODE_STATISTICS = 0x0002,
			IS_TEXT_UNICODE_REVERSE_STATISTICS = 0x0020,

			IS_TEXT_UNICODE_CONTROLS = 0x0004,
			IS_TEXT_UNICODE_REVERSE_CONTROLS = 0x0040,

			IS_TEXT_UNICODE_SIGNATURE = 0x0008,
			IS_TEXT_UNICODE_REVERSE_SIGNATURE = 0x0080,

			IS_TEXT_UNICODE_ILLEGAL_CHARS = 0x0100,
			IS_TEXT_UNICODE_ODD_LENGTH = 0x0200,
			IS_TEXT_UNICODE_DBCS_LEADBYTE = 0x0400,
			IS_TEXT_UNICODE_NULL_BYTES = 0x1000,

			IS_TEXT_UNICODE_UNICODE_MASK = 0x000F,
			IS_TEXT_UNICODE_REVERSE_MASK = 0x00F0,
			IS_TEXT_UNICODE_NOT_UNICODE_MASK = 0x0F00,
			IS_TEXT_UNICODE_NOT_ASCII_MASK = 0xF000,
		}

		[DllImport("Advapi32", EntryPoint = "IsTextUnicode")]
		private static extern bool IsTextUnicode(byte[] buf, int len, ref IsTextUnicodeFlags opt);

		public override DetectionResult Detect<T>(Stream stream, byte[] buffer, ref int bufLen, Func<T, Encoding?>? getDefaultEncoding, in T context, out Encoding? encoding)
		{
			// Fills the buffer up to at most 64 bytes, or its own length if shorter: with bufLen
			// 10 and a 4096-byte buffer it asks for 54 bytes at offset 10.
			var read = stream.Read(buffer, bufLen, Math.Min(64, buffer.Length) - bufLen);
			if (read > 0)
			{
				var flags = IsTextUnicodeFlags.IS_TEXT_UNICODE_UNICODE_MASK
						  | IsTextUnicodeFlags.IS_TEXT_UNICODE_REVERSE_MASK
						  | IsTextUnicodeFlags.IS_TEXT_UNICODE_NOT_ASCII_MASK;

				// bufLen is advanced before the call so the test covers both the old and the new
				// bytes; flags is in and out, selecting the tests and keeping only those that
				// passed.
				IsTextUnicode(buffer, bufLen += read, ref flags);

				// Little-endian results take precedence when both byte orders pass.
				if ((flags & IsTextUnicodeFlags.IS_TEXT_UNICODE_UNICODE_MASK) != 0)
				{
					encoding = EncodingDetector.UTF16LEWithoutBOM;

					return DetectionResult.Succeded;
				}
				else if ((flags & IsTextUnicodeFlags.IS_TEXT_UNICODE_REVERSE_MASK) != 0)
				{
					encoding = EncodingDetector.UTF16BEWithoutBOM;

					return DetectionResult.Succeded;
				}
				else if ((flags & IsTextUnicodeFlags.IS_TEXT_UNICODE_NOT_ASCII_MASK) != 0 && getDefaultEncoding is not null)
				{
					// This mean that can't be UTF-8
					encoding = getDefaultEncoding(context) ?? Encoding.Default;

					return DetectionResult.Default;
				}
			}

			// Reached when nothing was read or no test was conclusive.
			encoding = null;
			return DetectionResult.MayTryUTF8;
		}
	}

	private sealed class DefaultEncodingDetector : EncodingDetector
	{
		/// <summary>
		/// Reads nothing and leaves bufLen unchanged.
		/// </summary>
		public override DetectionResult Detect<T>(Stream stream, byte[] buffer, ref int bufLen, Func<T, Encoding?>? getDefaultEncoding, in T context, out Encoding? encoding)
		{
			encoding = null;
			return DetectionResult.MayTryUTF8;
		}
	}
}
