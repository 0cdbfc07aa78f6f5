/*
 * Turns a byte stream into the chars a scanner reads, while Pos stays a byte offset into the
 * stream. DecoderBuffer decodes blocks of the shared byte buffer into a char buffer with a .NET
 * Decoder. Its subclasses differ in how each Read advances the byte position (bbPos) beside the
 * char index (cbPos), and in how a byte offset maps back to a char index. Utf8Buffer has no char
 * buffer: it decodes bytes by hand and returns supplementary code points as two surrogate halves.
 * When decoding throws DecoderFallbackException and TryChangeEncoding supplies a replacement
 * buffer, Read and Peek repeat the call on that buffer.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Zenletia.Parsers.Coco.Buffers
{
    public partial class StreamBuffer
    {
        /// <summary>
        /// Serves encodings that keep bytes 0–127 as single ASCII chars. Those chars move bbPos by
        /// one, and any other char moves it by its encoded byte count. onlyAscii stays true until a
        /// char above 127 is read.
        /// </summary>
        private sealed class AsciiSupersetBuffer<T> : DecoderBuffer<T>
        {
            public AsciiSupersetBuffer(in InitData data, Func<T, Encoding> getDefaultEncoding, in T context) : base(in data, getDefaultEncoding, in context)
            {
                onlyAscii = true;
            }

            public override int Read()
            {
                int next;
                // Buffered chars are served first. Otherwise the char buffer is refilled from at
                // most twice its length in bytes.
                if (cbPos < cbLen)
                    next = charBuffer[cbPos];
                else
                {
                    try
                    {
                        next = LoadCharBuffer(2);
                    }
                    catch(DecoderFallbackException) when (TryChangeEncoding(out var buffer))
                    {
                        return buffer.Read();
                    }
                }
                if (next <= 127)
                    bbPos++;
                else
                {
                    if (next == EOF)
                        return next;
                    onlyAscii = false;

                    // A high surrogate adds nothing, and the low surrogate after it counts the
                    // bytes of the whole pair (cbPos - 1 and cbPos). A code point encoded in 4
                    // bytes therefore adds 0 and then 4.
                    if (!char.IsHighSurrogate((char)next))
                        bbPos += char.IsLowSurrogate((char)next) ? encoding.GetByteCount(charBuffer, cbPos - 1, 2) : encoding.GetByteCount(charBuffer, cbPos, 1);
                }
                cbPos++;
                return next;
            }

            public override int Peek()
            {
                // Peeking never moves cbPos or bbPos. A refill only replaces the buffered chars
                // and returns the first one.
                if (cbPos < cbLen)
                    return charBuffer[cbPos];
                try
                {
                    return LoadCharBuffer(2);
                }
                catch (DecoderFallbackException) when (TryChangeEncoding(out var buffer))
                {
                    return buffer.Peek();
                }
            }

            /// <summary>
            /// Maps a byte offset inside the byte buffer to cbPos, reading this.bbPos as the old
            /// position, so the Pos setter calls it before storing the new bbPos. Moving forward
            /// adds the chars decoded from the bytes in between. Moving back recounts from the byte
            /// where the char block began (cbStart - bbStart), and offset 0 maps straight to char
            /// 0.
            /// </summary>
            protected override void SetCharBufferPos(int bbPos)
            {
                int oldBbPos = this.bbPos;
                if (bbPos > oldBbPos)
                    cbPos += decoder.GetCharCount(byteBuffer, oldBbPos, bbPos - oldBbPos);
                else
                {
                    var start = cbStart - bbStart;
                    cbPos = bbPos == 0 ? 0 : decoder.GetCharCount(byteBuffer, start, bbPos - start);
                }
            }

            protected override bool HasOnlyAscii => onlyAscii;

            /// <summary>
            /// Any encoding is accepted, because Read asks the current encoding for each non-ASCII
            /// char's byte count.
            /// </summary>
            protected override bool ChangeEncodingImpl(Encoding newEncoding)
            {
                encoding = newEncoding;
                return true;
            }
        }
        private abstract partial class DecoderBuffer<T> : Buffer<T>
        {
            /// <summary>
            /// The char buffer holds a quarter as many chars as the byte buffer has bytes, so 4096
            /// bytes give 1024 chars. minDecodeWindow is the widest single-char byte count but at
            /// least 8. It decides how near the end of a block an invalid sequence must be for the
            /// proxy to hold it back instead of throwing.
            /// </summary>
            protected DecoderBuffer(in InitData data, Func<T, Encoding> getDefaultEncoding, in T context) : base(in data, getDefaultEncoding, in context)
            {
                charBuffer = data.services.AllocCharBuffer(byteBuffer.Length >> 2, false);
                cbStart = startPosition;
                decoder = encoding.GetDecoder();
                decoder.Fallback = new FallbackProxy(this, DecoderFallback.ExceptionFallback);
                minDecodeWindow = (short)Math.Max(encoding.GetMaxByteCount(1), 8);
            }

            // == Methods

            protected sealed override bool ChangeEncoding(Encoding newEncoding)
            {
                // The subclass first decides whether the encoding fits, and only then is the
                // decoder replaced, again wrapped in a FallbackProxy. On refusal the old decoder
                // stays and false is returned.
                if (ChangeEncodingImpl(newEncoding))
                {
                    decoder = newEncoding.GetDecoder();
                    decoder.Fallback = new FallbackProxy(this, DecoderFallback.ExceptionFallback);
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// By default no switch is allowed, and Utf16Buffer and Utf32Buffer keep this default.
            /// </summary>
            protected virtual bool ChangeEncodingImpl(Encoding newEncoding) => false;

            /// <summary>
            /// Fills peekedChars with up to len upcoming chars without moving any position. It
            /// first copies what the char buffer still holds, then decodes straight into
            /// peekedChars from cbEnd or, with no block, from Pos. With 3 chars buffered and len
            /// 10, 3 are copied, up to 7 more are decoded, and the sum is returned. With no bytes
            /// left, only the copied count comes back.
            /// </summary>
            public override unsafe int Peek(int len, char[] peekedChars)
            {
                var available = Math.Min(cbLen - cbPos, len);
                if (available > 0)
                {
                    Array.Copy(charBuffer, cbPos, peekedChars, 0, available);
                    if (available == len)
                        return len;
                }
                var start = cbEnd == 0 ? bbStart + bbPos : cbEnd;
                if (!LoadByteBuffer(start))
                    return available;
                var p = default(DecodeParams);
                p.cbStart = start;
                p.cbLen = len - available;
                p.maxBytes = int.MaxValue;
                try
                {
                    fixed (char* target = &peekedChars[available])
                    {
                        DecodeBlock(target, ref p, true);
                    }
                    return p.cbLen + available;
                }
                catch (DecoderFallbackException) when (TryChangeEncoding(out var buffer))
                {
                    return buffer.Peek(len, peekedChars);
                }
            }

            // == Properties

            public override int Pos
            {
                get => bbStart + bbPos;
                // Inside the byte buffer, cbPos is remapped when the target lies in the bytes the
                // char block came from ([cbStart, cbEnd)). Otherwise the char buffer is dropped so
                // the next Read decodes from the new byte. A target outside the byte buffer,
                // including one exactly at its end, needs a seekable stream, and both buffers then
                // restart at that offset.
                set
                {
                    var relative = value - bbStart;
                    if (bbPos == relative)
                        return;
                    if (relative >= 0 && relative < bbLen)
                    {
                        if (value >= cbStart && value < cbEnd)
                            SetCharBufferPos(relative);
                        else
                            ResetCharBuffer();
                        bbPos = relative;
                    }
                    else if (stream.CanSeek)
                    {
                        stream.Position = bbStart = value;
                        ResetCharBuffer();
                        ResetByteBuffer();
                    }
                    else
                        throw new InvalidOperationException("The stream is not seekable.");
                }
            }

            // == Methods

            public override void GetSlice(int begin, int end, StringBuilder sb)
            {
                // Appends the text of byte range [begin, end) to sb. A range wholly inside the
                // byte buffer is decoded in one pass. Otherwise the buffered part is decoded
                // first. The loop then seeks to each following byte, loads a chunk and decodes it,
                // stopping at end of stream or when nothing decodes. Pos is restored afterwards.
                if (end < begin)
                    throw new ArgumentException("Invalid parameters for GetSlice");
                if (sliceBuffer == null)
                    sliceBuffer = services.AllocCharBuffer(64, true);
                var len = end - begin;
                if (begin >= bbStart && end <= bbStart + bbLen)
                    DecodeSlice(this, begin, len, sb);
                else if (stream.CanSeek)
                {
                    var oldPos = Pos;
                    if (begin >= bbStart && begin < bbStart + bbLen)
                    {
                        var decoded = DecodeSlice(this, begin, bbLen - (begin - bbStart), sb);
                        begin += decoded;
                        len -= decoded;
                    }
                    while (true)
                    {
                        Pos = begin;
                        if (!LoadByteBuffer(begin))
                            break;
                        var decoded = DecodeSlice(this, begin, len, sb);
                        if (decoded == 0)
                            break;
                        len -= decoded;
                        begin += decoded;
                    }
                    Pos = oldPos;
                }
                else
                    throw new InvalidOperationException("Can't get buffer slice outside of buffer based on nonseekable streams");
                // DecodeSlice decodes without flushing, so the decoder may still hold a partial
                // sequence. Resetting keeps that state out of later reads.
                decoder.Reset();
            }

            /// <summary>
            /// Ensures bytes are loaded from the given byte offset. When the current position has
            /// used up the buffer, a chunk is read, and false means the stream gave nothing. If
            /// fewer than minDecodeWindow bytes lie past the offset, more are read so a sequence is
            /// not cut. For example, bbLen 4096 with the offset 4090 bytes in leaves 6, which is
            /// less than 8.
            /// </summary>
            private bool LoadByteBuffer(int cbStart)
            {
                if (bbPos >= bbLen)
                {
                    if (ReadNextStreamChunk(byteBuffer.Length) == 0)
                        return false;
                }
                else if (bbLen - (cbStart - bbStart) < minDecodeWindow)
                    ReadNextStreamChunk(byteBuffer.Length);
                return true;
            }

            private void ResetCharBuffer() => cbPos = cbLen = cbEnd = 0;

            /// <summary>
            /// Refills the char buffer starting at the byte after the last decoded block, so
            /// consecutive refills cover the stream without gaps. It returns the first char without
            /// advancing cbPos, or EOF when no bytes load or none decode. factor caps the bytes per
            /// refill at charBuffer.Length × factor: 1024 chars with factor 2 read at most 2048
            /// bytes.
            /// </summary>
            protected unsafe int LoadCharBuffer(int factor)
            {
                cbStart = cbEnd == 0 ? bbStart + bbPos : cbEnd;
                if (!LoadByteBuffer(cbStart))
                    return EOF;
                var p = default(DecodeParams);
                p.cbStart = cbStart;
                p.maxBytes = (p.cbLen = charBuffer.Length) * factor;
                // Runs only after cbStart was taken from cbEnd, which this sets to 0.
                ResetCharBuffer();
                fixed (char* chars = &charBuffer[0])
                {
                    DecodeBlock(chars, ref p, true);
                    if (p.cbLen == 0)
                        return EOF;
                    // bytesUsed already excludes held-back bytes, so cbEnd points at a cut-off
                    // sequence and the next refill decodes it again with more bytes behind it.
                    cbEnd = p.cbStart + p.bytesUsed;
                    cbLen = p.cbLen;
                    return *chars;
                }
            }

            /// <summary>
            /// Decodes from byte offset p.cbStart into readBuffer, limited by p.maxBytes and
            /// p.cbLen. It then writes back the bytes used, the chars produced and the byte budget
            /// left. With flush, the decoder starts clean and treats the block end as final, so a
            /// sequence cut by the end reaches the fallback. fallbackProxyEnabled lets the proxy
            /// hold those bytes back. decodePos and decodeLen are stored for the proxy to read.
            /// </summary>
            private unsafe void DecodeBlock(char* readBuffer, ref DecodeParams p, bool flush)
            {
                fallbackProxyEnabled = flush;
                if (flush)
                    decoder.Reset();
                fallenBackBytes = 0;
                fixed (byte* bytes = &byteBuffer[0])
                {
                    decodePos = p.cbStart - bbStart;
                    decodeLen = Math.Min(bbLen - decodePos, p.maxBytes);
                    decoder.Convert(bytes + decodePos, decodeLen, readBuffer, p.cbLen, flush, out p.bytesUsed, out var charsUsed, out _);
                    p.bytesUsed -= fallenBackBytes;
                    p.cbLen = charsUsed;
                    p.maxBytes -= p.bytesUsed;
                }
            }

            /// <summary>
            /// Each pooled array returns to services with the flag it was allocated with. Nulling
            /// the fields makes a second dispose release nothing.
            /// </summary>
            protected override void DisposeImpl(bool disposing)
            {
                base.DisposeImpl(disposing);
                if (disposing)
                {
                    if (charBuffer != null)
                    {
                        services.Release(charBuffer, false);
                        charBuffer = null;
                    }
                    if (sliceBuffer != null)
                    {
                        services.Release(sliceBuffer, true);
                        sliceBuffer = null;
                    }
                }
            }

            /// <summary>
            /// Decodes len bytes from byte offset start into sb through the slice buffer, each pass
            /// starting where the previous pass's used bytes end. Without flush the proxy is
            /// disabled, so invalid bytes reach the exception fallback, while partial sequences
            /// carry over in the decoder. It returns the bytes consumed and stops when a pass
            /// yields no chars.
            /// </summary>
            internal static unsafe int DecodeSlice(DecoderBuffer<T> instance, int start, int len, StringBuilder sb)
            {
                var slice = instance.sliceBuffer;
                var p = default(DecodeParams);
                p.cbStart = start;
                var decoded = 0;
                fixed (char* chars = &slice[0])
                {
                    while (len > 0)
                    {
                        p.cbStart += p.bytesUsed;
                        p.cbLen = slice.Length;
                        p.maxBytes = len;
                        instance.DecodeBlock(chars, ref p, false);
                        if (p.cbLen == 0)
                            break;
                        sb.Append(chars, p.cbLen);
                        decoded += p.bytesUsed;
                        len -= p.bytesUsed;
                    }
                }
                return decoded;
            }

            private sealed partial class FallbackProxy : DecoderFallback
            {
                /// <summary>
                /// Sits between the decoder and the real fallback. The buffer it creates decides,
                /// per invalid sequence, whether to relay to the real fallback or hold the bytes
                /// back.
                /// </summary>
                public FallbackProxy(DecoderBuffer<T> buffer, DecoderFallback actualFallback)
                {
                    this.buffer = buffer;
                    this.actualFallback = actualFallback;
                }

                // == Methods

                public override DecoderFallbackBuffer CreateFallbackBuffer() => new FallbackBufferProxy(this);

                // == Properties

                public override int MaxCharCount => actualFallback.MaxCharCount;

                // == Class

                private sealed partial class FallbackBufferProxy : DecoderFallbackBuffer
                {
                    public FallbackBufferProxy(FallbackProxy proxy) => this.proxy = proxy;

                    // == Methods

                    public override void Reset()
                    {
                        base.Reset();
                        // relaying records whether the current sequence went to the real fallback
                        // buffer. Only then do GetNextChar, MovePrevious and Remaining read from
                        // that buffer; otherwise they report no replacement chars.
                        relaying = false;
                        actualFallbackBuffer?.Reset();
                    }

                    /// <summary>
                    /// Bytes are relayed when the proxy is disabled or the distance computed from
                    /// decodeLen, decodePos and index exceeds minDecodeWindow. With the exception
                    /// fallback, relaying throws. Otherwise the bytes are counted in
                    /// fallenBackBytes and false means no replacement chars.
                    /// </summary>
                    public override bool Fallback(byte[] bytesUnknown, int index)
                    {
                        var buffer = proxy.buffer;
                        if (!buffer.fallbackProxyEnabled || (buffer.decodeLen - buffer.decodePos - index - 1) > buffer.minDecodeWindow)
                        {
                            relaying = true;
                            return (actualFallbackBuffer ?? (actualFallbackBuffer = proxy.actualFallback.CreateFallbackBuffer())).Fallback(bytesUnknown, index);
                        }
                        else
                        {
                            buffer.fallenBackBytes += (short)bytesUnknown.Length;
                            return relaying = false;
                        }
                    }

                    public override char GetNextChar() => relaying ? actualFallbackBuffer.GetNextChar() : '\0';

                    public override bool MovePrevious() => relaying && actualFallbackBuffer.MovePrevious();

                    // == Properties

                    public override int Remaining => relaying ? actualFallbackBuffer.Remaining : 0;
                }
            }
        }
        /// <summary>
        /// Each byte is one char, so bbPos and cbPos move together and a refill reads at most one
        /// byte per char slot.
        /// </summary>
        private sealed class SBCSBuffer<T> : DecoderBuffer<T>
        {
            public SBCSBuffer(in InitData data, Func<T, Encoding> getDefaultEncoding, in T context) : base(in data, getDefaultEncoding, in context)
            {
                onlyAscii = true;
            }

            public override int Read()
            {
                var next = cbPos < cbLen ? charBuffer[cbPos] : LoadCharBuffer(1);
                if (next == EOF)
                    return next;
                if (next >= 128)
                    onlyAscii = false;
                cbPos++;
                bbPos++;
                return next;
            }

            public override int Peek() => cbPos < cbLen ? charBuffer[cbPos] : LoadCharBuffer(1);

            /// <summary>
            /// The index is the absolute byte offset minus the block's first byte. For example,
            /// bbStart 1000, bbPos 20 and cbStart 1010 give cbPos 10.
            /// </summary>
            protected override void SetCharBufferPos(int bbPos) => cbPos = this.bbStart + bbPos - cbStart;

            protected override bool HasOnlyAscii => onlyAscii;

            /// <summary>
            /// Only single-byte encodings keep the one-byte-per-char mapping this class relies on.
            /// </summary>
            protected override bool ChangeEncodingImpl(Encoding newEncoding)
            {
                if (newEncoding.IsSingleByte)
                {
                    encoding = newEncoding;
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Each UTF-16 unit is two bytes. A high surrogate adds nothing and its low surrogate adds
        /// 4, so bbPos stays on the first byte of a whole code point.
        /// </summary>
        private sealed class Utf16Buffer : DecoderBuffer<int>
        {
            public Utf16Buffer(in InitData data, Func<int, Encoding> getDefaultEncoding, in int context) : base(in data, getDefaultEncoding, in context)
            {
            }

            public override int Read()
            {
                var next = cbPos < cbLen ? charBuffer[cbPos] : LoadCharBuffer(2);
                if (next != EOF)
                {
                    if (char.IsLowSurrogate((char)next))
                        bbPos += 4;
                    else if (!char.IsHighSurrogate((char)next))
                        bbPos += 2;
                    cbPos++;
                }
                return next;
            }

            public override int Peek() => cbPos < cbLen ? charBuffer[cbPos] : LoadCharBuffer(2);

            /// <summary>
            /// Precedence makes this (bbStart + bbPos - cbStart) &gt;&gt; 1, which halves the byte
            /// distance. For example, bbStart 0, bbPos 10 and cbStart 4 give cbPos 3.
            /// </summary>
            protected override void SetCharBufferPos(int bbPos) => cbPos = this.bbStart + bbPos - cbStart >> 1;
        }
        /// <summary>
        /// Each code point is four bytes. When it decodes to a surrogate pair, the high half adds
        /// nothing and the low half adds 4.
        /// </summary>
        private sealed class Utf32Buffer : DecoderBuffer<int>
        {
            public Utf32Buffer(in InitData data, Func<int, Encoding> getDefaultEncoding, in int context) : base(in data, getDefaultEncoding, in context)
            {
            }

            public override int Read()
            {
                var next = cbPos < cbLen ? charBuffer[cbPos] : LoadCharBuffer(4);
                if (next != EOF)
                {
                    cbPos++;
                    if (!char.IsHighSurrogate((char)next))
                        bbPos += 4;
                }
                return next;
            }

            public override int Peek() => cbPos < cbLen ? charBuffer[cbPos] : LoadCharBuffer(4);

            /// <summary>
            /// Four bytes may yield one or two chars, so the decoder counts the index, forward from
            /// the old position or afresh from the block's first byte.
            /// </summary>
            protected override void SetCharBufferPos(int bbPos)
            {
                int oldBbPos = this.bbPos;
                if (bbPos > oldBbPos)
                    cbPos += decoder.GetCharCount(byteBuffer, oldBbPos, bbPos - oldBbPos);
                else
                {
                    var start = cbStart - bbStart;
                    cbPos = bbPos == 0 ? 0 : decoder.GetCharCount(byteBuffer, start, bbPos - start);
                }
            }
        }

        private sealed partial class Utf8Buffer<T> : Buffer<T>
        {
            // == Constructors

            public Utf8Buffer(in InitData data, Func<T, Encoding> getDefaultEncoding, in T context) : base(in data, getDefaultEncoding, in context)
            {
                // Decodes UTF-8 by hand straight from the byte buffer. onlyAscii stays true until
                // a multibyte sequence is decoded.
                onlyAscii = true;
            }

            // == Properties
            public override int Pos
            {
                get => bbStart + bbPos;
                // Moving discards a pending low surrogate. A target outside the buffer, including
                // its end, seeks a seekable stream and empties the buffer, so the next Read loads
                // a chunk from there.
                set
                {
                    var relative = value - bbStart;
                    if (bbPos == relative)
                        return;
                    pendingWidth = 0;
                    if (relative >= 0 && relative < bbLen)
                        bbPos = relative;
                    else if (stream.CanSeek)
                    {
                        stream.Position = bbStart = value;
                        bbLen = bbPos = 0;
                    }
                    else
                        throw new InvalidOperationException("The stream is not seekable.");
                }
            }

            // == Methods
            public override int Read()
            {
                // A pending low surrogate is the second half of a code point already returned as
                // its high half. Only now does bbPos pass the whole sequence, so Pos between the
                // halves points at its first byte. A chunk is read when 6 or fewer bytes remain,
                // and EOF comes only when nothing arrives and nothing is left.
                if (pendingWidth > 0)
                {
                    bbPos += pendingWidth;
                    pendingWidth = 0;
                    return lowSurrogate;
                }
                else if (bbPos + 6 >= bbLen && ReadNextStreamChunk(byteBuffer.Length) == 0 && bbPos >= bbLen)
                    return EOF;
                try
                {
                    return GetChar();
                }
                catch (DecoderFallbackException) when (TryChangeEncoding(out var buffer))
                {
                    return buffer.Read();
                }
            }

            // == Properties
            protected override bool HasOnlyAscii => onlyAscii;

            /// <summary>
            /// Decodes one sequence at bbPos by its lead byte: 110xxxxx starts 2 bytes, 1110xxxx 3,
            /// 11110xxx 4, 111110xx 5, and the SixByteMask pattern 6. Continuation bytes must match
            /// ExtraByteMark in their top two bits. A sequence past bbLen, or any other lead byte,
            /// throws. For example, C3 A9 gives (0x03 &lt;&lt; 6) | 0x29 = 0xE9.
            /// </summary>
            private unsafe int GetChar()
            {
                fixed (byte* buffer = &byteBuffer[bbPos])
                {
                    int c = *buffer;
                    if (c < ExtraByteMark)
                        bbPos++;
                    else
                    {
                        byte* bufPtr = buffer;
                        var _1 = (byte)c;
                        byte _2, _3, _4, _5, _6;
                        if ((_1 & 0xE0) == 0xC0)
                        {
                            if ((bbPos + 1 >= bbLen))
                                throw GetException(_1);
                            if (((_2 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2);

                            c = ((_1 & 0x1F) << 6) | (_2 & 0x3F);
                            bbPos += 2;
                        }
                        else if ((_1 & 0xF0) == 0xE0)
                        {
                            if ((bbPos + 2) > bbLen)
                                throw GetException(_1);
                            if (((_2 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2);
                            if (((_3 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3);

                            c = ((_1 & 0x0F) << 12) | ((_2 & 0x3F) << 6) | (_3 & 0x3F);
                            bbPos += 3;
                        }
                        else if ((_1 & 0xF8) == 0xF0)
                        {
                            if ((bbPos + 3) > bbLen)
                                throw GetException(_1);
                            if (((_2 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2);
                            if (((_3 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3);
                            if (((_4 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3, _4);

                            c = ((_1 & 0x07) << 18) | ((_2 & 0x3F) << 12)
                                | ((_3 & 0x3F) << 6) | (_4 & 0x3F);
                            // Above 0xFFFF the high surrogate is returned, the low one goes to
                            // lowSurrogate, and the width goes to pendingWidth, while bbPos stays
                            // put. For example, F0 9F 98 80 gives 0x1F600, whose low surrogate is
                            // 0x200 + 0xDC00 = 0xDE00.
                            if (c > 0xffff)
                            {
                                if (c > 0x10FFFF)
                                    throw GetException(_1, _2, _3, _4);

                                pendingWidth = 4;
                                lowSurrogate = (char)((c & 0x3FF) + 0xDC00);
                                c = ((c - EOF) >> 10) + 0xD800;
                            }
                            else
                                bbPos += 4;
                        }
                        else if ((_1 & 0xFC) == 0xF8)
                        {
                            if ((bbPos + 4) > bbLen)
                                throw GetException(_1);
                            if (((_2 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2);
                            if (((_3 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3);
                            if (((_4 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3, _4);
                            if (((_5 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3, _4, _5);

                            c = ((_1 & 0x07) << 24) | ((_2 & 0x3F) << 18)
                                | ((_3 & 0x3F) << 12) | ((_4 & 0x3F) << 6) | (_5 & 0x3F);
                            if (c > 0xffff)
                            {
                                if (c > 0x10FFFF)
                                    throw GetException(_1, _2, _3, _4, _5);
                                pendingWidth = 5;
                                lowSurrogate = (char)((c & 0x3FF) + 0xDC00);
                                c = ((c - EOF) >> 10) + 0xD800;
                            }
                            else
                                bbPos += 5;
                        }
                        else if ((_1 & SixByteMask) == 0xFC)
                        {
                            if ((bbPos + 5) > bbLen)
                                throw GetException(_1);

                            if (((_2 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2);
                            if (((_3 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3);
                            if (((_4 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3, _4);
                            if (((_5 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3, _4, _5);
                            if (((_6 = *(++bufPtr)) & 0xC0) != ExtraByteMark)
                                throw GetException(_1, _2, _3, _4, _5, _6);

                            c = ((_1 & 0x07) << 30) | ((_2 & 0x3F) << 24)
                                | ((_3 & 0x3F) << 18) | ((_4 & 0x3F) << 12)
                                | ((_5 & 0x3F) << 6) | (_5 & 0x3F);
                            if (c > 0xffff)
                            {
                                if (c > 0x10FFFF)
                                    throw GetException(_1, _2, _3, _4, _5, _6);
                                pendingWidth = 5;
                                lowSurrogate = (char)((c & 0x3FF) + 0xDC00);
                                c = ((c - EOF) >> 10) + 0xD800;
                            }
                            else
                                bbPos += 6;
                        }
                        else
                            throw GetException(_1);
                        onlyAscii = false;
                    }
                    return c;
                }
            }

            /// <summary>
            /// Builds the exception rather than throwing it, so call sites use throw
            /// GetException(...). Each byte appears as [XX] hex. bbPos has not yet passed the
            /// sequence, so Pos is its starting offset.
            /// </summary>
            private Exception GetException(params byte[] bytesUnknown)
            {
                var bytes = new StringBuilder(bytesUnknown.Length * 3);
                for (int i = 0; i < bytesUnknown.Length; i++)
                {
                    bytes.Append('[');
                    bytes.Append(bytesUnknown[i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                    bytes.Append(']');
                }
                return new DecoderFallbackException($"Unknown bytes {bytes} at {Pos} index.", bytesUnknown, Pos);
            }

            /// <summary>
            /// GetChar runs, then bbPos is restored and pendingWidth cleared, so nothing is
            /// consumed and a supplementary char peeks as its high half.
            /// </summary>
            public override int Peek()
            {
                if (pendingWidth > 0)
                    return lowSurrogate;
                else if (bbPos + 6 >= bbLen && ReadNextStreamChunk(byteBuffer.Length) == 0 && bbPos >= bbLen)
                    return EOF;
                try
                {
                    var storePos = bbPos;
                    var next = GetChar();
                    bbPos = storePos;
                    pendingWidth = 0;
                    return next;
                }
                catch (DecoderFallbackException) when (TryChangeEncoding(out var buffer))
                {
                    return buffer.Peek();
                }
            }

            public override int Peek(int len, char[] peekedChars)
            {
                // Lets check if we start on a high surrogate pair, unflag that 
                // but not do the rest since read should take care of that.
                var pendingHighSurrogate = pendingWidth > 0;
                // Pos is restored at the end, so the look-ahead consumes nothing. Each pass writes
                // one char and, when room remains, the low half of a pair.
                var store = Pos;
                var count = 0;
                var noMore = false;
                if (pendingHighSurrogate && len > 0)
                {
                    peekedChars[count++] = lowSurrogate;
                    bbPos += pendingWidth;
                    pendingWidth = 0;
                    len--;
                }
                while (len-- > 0)
                {
                    // On a non-seekable stream, noMore allows only one refill per call.
                    if (bbPos + 6 >= bbLen && !noMore)
                    {
                        noMore = !stream.CanSeek;
                        if (ReadNextStreamChunk(byteBuffer.Length) == 0 && bbPos >= bbLen) break;
                    }
                    try
                    {
                        var nextChar = GetChar();
                        if (nextChar == EOF) break;
                        peekedChars[count++] = (char)nextChar;
                        // The low half takes another slot from len. With no room left, only the
                        // high half is written, and the pending width is dropped below.
                        if (pendingWidth > 0 && len-- > 0)
                        {
                            peekedChars[count++] = lowSurrogate;
                            bbPos += pendingWidth;
                            pendingWidth = 0;
                        }
                    }
                    catch (DecoderFallbackException) when (TryChangeEncoding(out var buffer))
                    {
                        return buffer.Peek(len, peekedChars);
                    }
                }
                // Restoring Pos puts bbPos back at the sequence start when peeking began between
                // halves, and it clears pendingWidth. Read then re-decodes that sequence,
                // returning the high half and re-arming the low one, which recreates the state
                // before the call.
                pendingWidth = 0;
                Pos = store;
                if (pendingHighSurrogate) Read();
                return count;
            }

            public override void Lock()
            {
            }

            public override void Unlock()
            {
            }

            /// <summary>
            /// Appends the text of byte range [begin, end) by decoding from begin and subtracting
            /// each char's byte width. A pair appends both halves and subtracts the full width. For
            /// example, bytes 61 C3 A9 62 over [100, 104) append "aéb", with len going 4, 3, 1, 0.
            /// Pos and any pending low surrogate are restored as in Peek.
            /// </summary>
            public override void GetSlice(int begin, int end, StringBuilder sb)
            {
                if (end < begin)
                    throw new ArgumentException("Invalid parameters for GetSlice");
                if (begin < bbStart && end > bbStart + bbLen && !stream.CanSeek)
                    throw new InvalidOperationException("Can't get buffer slice outside of buffer based on nonseekable streams");
                int len = end - begin, oldBbPos = Pos;
                var pendingHighSurrogate = pendingWidth > 0;
                Pos = begin;
                while (len > 0)
                {
                    if (bbPos + 6 >= bbLen && ReadNextStreamChunk(byteBuffer.Length) == 0 && bbPos >= bbLen)
                        break;
                    int ps = bbPos;
                    var ch = (char)GetChar();
                    if (pendingWidth > 0)
                    {
                        sb.Append(ch);
                        ch = lowSurrogate;
                        bbPos += pendingWidth;
                        pendingWidth = 0;
                    }
                    int d = bbPos - ps;
                    sb.Append(ch);
                    len -= d;
                }
                pendingWidth = 0;
                Pos = oldBbPos;
                if (pendingHighSurrogate) Read();
            }

            public override void Reset() => Pos = startPosition;

            public override void Reset(int position) => Pos = position;
        }
    }
}
