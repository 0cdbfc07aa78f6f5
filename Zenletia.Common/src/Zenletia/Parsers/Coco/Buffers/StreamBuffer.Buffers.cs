using System;
using System.IO;
using System.Text;

namespace Zenletia.Parsers.Coco.Buffers
{
    /// <summary>
    /// Buffers over a stream. Create picks the buffer for the encoding: the byte order mark wins,
    /// then the encoding given, then the one the services detect. Positions are byte offsets in the
    /// stream.
    /// </summary>
    public partial class StreamBuffer
    {
        /// <summary>
        /// Supplies the arrays the buffers use and the encoding of a stream without a byte order
        /// mark.
        /// </summary>
        public abstract class Services
        {
            public abstract byte[] AllocByteBuffer(int size);
            public abstract char[] AllocCharBuffer(int size, bool isSliceBuffer);
            public abstract void Release(byte[] buffer);
            public abstract void Release(char[] buffer, bool isSliceBuffer);

            /// <summary>
            /// Bytes already read are in buffer[0..bbLen); the method may read more and updates
            /// bbLen. Clearing getDefaultEncoding stops the buffer from switching encodings later.
            /// </summary>
            public abstract Encoding GetInitialEncoding<T>(Stream input, byte[] buffer, ref int bbLen,
                ref Func<T, Encoding> getDefaultEncoding, in T context);
        }

        /// <summary>
        /// getDefaultEncoding gives the encoding to switch to when the input turns out not to be in
        /// the encoding assumed; it is asked once, and only while everything read was ASCII.
        /// </summary>
        public static Buffer Create<T>(Stream input, Encoding encoding, int bufferSize, Services services,
            Func<T, Encoding> getDefaultEncoding, in T context)
        {
            var byteBuffer = services.AllocByteBuffer(bufferSize);
            int bbLen = 0, read;
            while (bbLen < 4 && (read = input.Read(byteBuffer, bbLen, 4 - bbLen)) > 0)
                bbLen += read;
            var bomEncoding = GetBomEncoding(byteBuffer, bbLen, out var start);
            if (bomEncoding != null || encoding != null)
            {
                // A byte order mark or an encoding given leaves nothing to switch to.
                encoding = bomEncoding ?? encoding;
                getDefaultEncoding = null;
            }
            else
                encoding = services.GetInitialEncoding(input, byteBuffer, ref bbLen, ref getDefaultEncoding, in context)
                    ?? throw new IOException("The stream could not be read.");
            return CreateBuffer(new InitData(input, services, byteBuffer, bbLen, encoding, start, 0, start), getDefaultEncoding, in context);
        }

        private static Encoding GetBomEncoding(byte[] b, int len, out int bomLength)
        {
            bomLength = 4;
            if (len >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0 && b[3] == 0)
                return new UTF32Encoding(false, true);
            if (len >= 4 && b[0] == 0 && b[1] == 0 && b[2] == 0xFE && b[3] == 0xFF)
                return new UTF32Encoding(true, true);
            bomLength = 3;
            if (len >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return new UTF8Encoding(true);
            bomLength = 2;
            if (len >= 2 && b[0] == 0xFF && b[1] == 0xFE)
                return new UnicodeEncoding(false, true);
            if (len >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return new UnicodeEncoding(true, true);
            bomLength = 0;
            return null;
        }

        private static Buffer CreateBuffer<T>(in InitData data, Func<T, Encoding> getDefaultEncoding, in T context)
        {
            switch (data.encoding.CodePage)
            {
                case 65001:
                    return new Utf8Buffer<T>(in data, getDefaultEncoding, in context);
                case 1200:
                case 1201:
                    return new Utf16Buffer(in data, null, 0);
                case 12000:
                case 12001:
                    return new Utf32Buffer(in data, null, 0);
                default:
                    return data.encoding.IsSingleByte
                        ? new SBCSBuffer<T>(in data, getDefaultEncoding, in context)
                        : new AsciiSupersetBuffer<T>(in data, getDefaultEncoding, in context);
            }
        }

        /// <summary>
        /// What a new buffer starts from: the stream, the bytes read so far and the read position
        /// in them.
        /// </summary>
        private readonly struct InitData(Stream stream, Services services, byte[] byteBuffer, int bbLen,
            Encoding encoding, int startPosition, int bbStart, int bbPos)
        {
            public readonly Stream stream = stream;
            public readonly Services services = services;
            public readonly byte[] byteBuffer = byteBuffer;
            public readonly int bbLen = bbLen;
            public readonly Encoding encoding = encoding;
            public readonly int startPosition = startPosition;
            public readonly int bbStart = bbStart;
            public readonly int bbPos = bbPos;
        }

        private struct DecodeParams
        {
            public int cbStart;
            public int cbLen;
            public int maxBytes;
            public int bytesUsed;
        }

        /// <summary>
        /// byteBuffer[0..bbLen) holds the stream bytes from bbStart on; bbPos is the read position
        /// in it.
        /// </summary>
        private abstract class Buffer<T> : Buffer
        {
            protected Stream stream;
            protected Services services;
            protected byte[] byteBuffer;
            protected int bbPos, bbStart, bbLen, startPosition;
            protected Encoding encoding;
            protected bool onlyAscii;
            private Func<T, Encoding> getDefaultEncoding;
            private readonly T context;

            protected Buffer(in InitData data, Func<T, Encoding> getDefaultEncoding, in T context)
            {
                stream = data.stream;
                services = data.services;
                byteBuffer = data.byteBuffer;
                bbLen = data.bbLen;
                bbStart = data.bbStart;
                bbPos = data.bbPos;
                encoding = data.encoding;
                startPosition = data.startPosition;
                this.getDefaultEncoding = getDefaultEncoding;
                this.context = context;
            }

            public override Encoding Encoding => encoding;

            public override void Reset(int position) => Pos = position;

            /// <summary>
            /// True while every char read was ASCII, so byte positions read so far mean the same
            /// in another ASCII-compatible encoding.
            /// </summary>
            protected virtual bool HasOnlyAscii => false;

            /// <summary>
            /// The first byte the buffer must keep when it reads the next chunk.
            /// </summary>
            protected virtual int FirstKeptByte => bbPos;

            protected abstract bool ChangeEncoding(Encoding newEncoding);

            /// <summary>
            /// Drops the bytes before FirstKeptByte, grows the array when it is full and appends
            /// up to count bytes from the stream. Returns the number of bytes read.
            /// </summary>
            protected int ReadNextStreamChunk(int count)
            {
                var keep = Math.Max(0, Math.Min(FirstKeptByte, bbLen));
                if (keep > 0)
                {
                    System.Buffer.BlockCopy(byteBuffer, keep, byteBuffer, 0, bbLen - keep);
                    bbStart += keep;
                    bbPos -= keep;
                    bbLen -= keep;
                }
                if (bbLen == byteBuffer.Length)
                {
                    var larger = services.AllocByteBuffer(byteBuffer.Length * 2);
                    System.Buffer.BlockCopy(byteBuffer, 0, larger, 0, bbLen);
                    services.Release(byteBuffer);
                    byteBuffer = larger;
                }
                var read = stream.Read(byteBuffer, bbLen, Math.Min(count, byteBuffer.Length - bbLen));
                bbLen += read;
                return read;
            }

            protected void ResetByteBuffer() => bbPos = bbLen = 0;

            /// <summary>
            /// Called when the input cannot be decoded: switches once to the default encoding, in
            /// place when the buffer can, otherwise to a new buffer that takes over the stream and
            /// the bytes, and that the owner reads from then on.
            /// </summary>
            protected bool TryChangeEncoding(out Buffer buffer)
            {
                buffer = null;
                if (getDefaultEncoding == null || !HasOnlyAscii)
                    return false;
                var newEncoding = getDefaultEncoding(context);
                getDefaultEncoding = null;
                if (newEncoding == null || newEncoding.CodePage == encoding.CodePage)
                    return false;
                if (ChangeEncoding(newEncoding))
                    buffer = this;
                else
                {
                    buffer = CreateBuffer<T>(new InitData(stream, services, byteBuffer, bbLen, newEncoding, startPosition, bbStart, bbPos), null, in context);
                    byteBuffer = null;
                    buffer.Owner = Owner;
                    if (Owner != null)
                        Owner.Buffer = buffer;
                }
                return true;
            }

            protected override void DisposeImpl(bool disposing)
            {
                if (disposing && byteBuffer != null)
                {
                    services.Release(byteBuffer);
                    byteBuffer = null;
                }
                base.DisposeImpl(disposing);
            }
        }

        private abstract partial class DecoderBuffer<T>
        {
            protected char[] charBuffer;
            protected char[] sliceBuffer;
            protected int cbPos, cbLen, cbStart, cbEnd;
            protected Decoder decoder;
            private short minDecodeWindow;
            private bool fallbackProxyEnabled;
            private short fallenBackBytes;
            private int decodePos, decodeLen;

            protected abstract void SetCharBufferPos(int bbPos);

            /// <summary>
            /// The bytes of the decoded block are kept, since moving back inside it decodes them
            /// again.
            /// </summary>
            protected override int FirstKeptByte => Math.Min(bbPos, cbStart - bbStart);

            /// <summary>
            /// Decoder buffers keep no locked region either; GetSlice reads back from the stream.
            /// </summary>
            public override void Lock() { }

            public override void Unlock() { }

            public override void Reset() => Pos = startPosition;

            private sealed partial class FallbackProxy
            {
                private readonly DecoderBuffer<T> buffer;
                private readonly DecoderFallback actualFallback;

                private sealed partial class FallbackBufferProxy
                {
                    private readonly FallbackProxy proxy;
                    private bool relaying;
                    private DecoderFallbackBuffer actualFallbackBuffer;
                }
            }
        }

        private sealed partial class Utf8Buffer<T>
        {
            private const int ExtraByteMark = 0x80;
            private const int SixByteMask = 0xFE;
            private int pendingWidth;
            private char lowSurrogate;

            /// <summary>
            /// Decodes by hand, so it cannot take another decoder; a new buffer is made instead.
            /// </summary>
            protected override bool ChangeEncoding(Encoding newEncoding) => false;
        }
    }
}
