using System;
using System.Buffers;
using System.IO;
using System.Text;

using Zenletia.Parsers.Coco.Buffers;
using Zenletia.Common.Text;

namespace Zenletia.Common.Tools.Parser;

/// <summary>
/// The default Coco/R C# backend uses <see cref="Encoding.ASCII"/> on the lowest instantiation
/// level of its <see cref="StreamBuffer"/> class, as their initial encoding. Use this singleton
/// instance to create the <see cref="ProgramSource"/> instance for the parser to use to read
/// a file. This instance will make its initial instantiation level to detect the encoding and
/// create the appropiate decoders.
/// </summary>
internal sealed class StreamBufferServices : StreamBuffer.Services
{
    /// <summary>
    /// Shared singleton; it holds no per-stream state, so one instance serves every parser input.
    /// </summary>
    public static readonly StreamBufferServices Instance = new StreamBufferServices();

    /// <summary>
    /// Rented arrays may be longer than size, so callers must track the used length themselves.
    /// </summary>
    public override byte[] AllocByteBuffer(int size) => ArrayPool<byte>.Shared.Rent(size);
    public override char[] AllocCharBuffer(int size, bool isSliceBuffer) => ArrayPool<char>.Shared.Rent(size);
    public override void Release(byte[] buffer) => ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
    /// <summary>
    /// Buffers are returned uncleared, so the next renter may see stale characters beyond its own
    /// length.
    /// </summary>
    public override void Release(char[] buffer, bool isSliceBuffer) => ArrayPool<char>.Shared.Return(buffer, clearArray: false);

    /// <summary>
    /// Called once at the start of a stream; bbLen is updated to the number of bytes the detector
    /// consumed into buffer.
    /// </summary>
    public override Encoding GetInitialEncoding<T>(
        Stream input,
        byte[] buffer,
        ref int bbLen,
        ref Func<T, Encoding> getDefaultEncoding,
        in T context)
    {
        var result = EncodingDetector.Instance.Detect(input, buffer, ref bbLen, getDefaultEncoding, in context, out Encoding? detected);
        switch (result)
        {
            // The detected encoding is committed and the default-encoding delegate is dropped, so
            // it is never consulted later.
            case EncodingDetector.DetectionResult.Default:
                // If we've already UTF-8-decoded the BOM, our only hope is that we dont find the
                // UTF-32 BOM (thus indicating an UTF-32 encoding so we can start anew), otherwise
                // we'll use UTF-8 as the assumed encoding. We opt-out support for UTF-7 BOM.
                // With out the `getDefaultEncoding` delegate being called, we're not "losing" any
                // possible encoding with this behavior, since if the UTF-8 BOM was not found,
                // runtime is going to ignore all other encodings and use UTF-8 (without BOM), so
                // lets save a step on this by going with that decision.
                getDefaultEncoding = null; // Discard reference to the delegate method.
                return detected!;

            // Falls back to UTF-8 without a byte order mark instead of the ASCII default of the
            // base buffer.
            case EncodingDetector.DetectionResult.MayTryUTF8:
                return EncodingDetector.UTF8WithoutBOM;

            case EncodingDetector.DetectionResult.Succeded:
                return detected!;

            // A null encoding is handed back to the buffer to signal that the stream could not be
            // read.
            case EncodingDetector.DetectionResult.Failed:
                return null!;

            // Any result added to the detector must get a case here, or reading will throw.
            default:
                throw new InvalidOperationException($"Unknown {nameof(EncodingDetector)} result: {result}.");
        }
    }
}
