using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Common.Serialization;

/// <summary>
/// A range of a stream, read into memory ahead of deserialization so that no read blocks.
/// </summary>
public sealed class StreamBuffer
{
	private readonly Stream stream;
	private readonly uint length;

	private StreamBuffer(Stream stream, uint length)
	{
		this.stream = stream;
		this.length = length;
	}

	/// <summary>
	/// The range starts at the stream's current position.
	/// </summary>
	public static StreamBuffer FromStream(Stream stream, uint length) => new(stream, length);

	internal async Task<MemoryStream> ReadAsync(CancellationToken cancellationToken)
	{
		var data = new byte[length];
		await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);
		return new MemoryStream(data, false);
	}
}
