using System.Buffers.Binary;

namespace GrandeurLink.Core;

/// <summary>
/// Each message is a 4-byte big-endian length followed by that many bytes. Cancelling a read or a
/// write closes the stream, since .NET Framework's socket streams ignore the token once it is pending.
/// </summary>
public static class WireFraming
{
    public static async Task<byte[]> ReadAsync(Stream stream, int maxLength, CancellationToken cancellationToken)
    {
        var length = BinaryPrimitives.ReadUInt32BigEndian(await ReadExactlyAsync(stream, 4, cancellationToken).ConfigureAwait(false));
        if (length == 0 || length > maxLength) throw new ProtocolException("Invalid message length.");
        return await ReadExactlyAsync(stream, (int)length, cancellationToken).ConfigureAwait(false);
    }

    public static async Task WriteAsync(Stream stream, byte[] bytes, CancellationToken cancellationToken)
    {
        var frame = new byte[4 + bytes.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)bytes.Length);
        bytes.CopyTo(frame, 4);
        using (cancellationToken.Register(stream.Dispose))
            await stream.WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken cancellationToken)
    {
        var buffer = new byte[count];
        using var cancellation = cancellationToken.Register(stream.Dispose);
        for (var read = 0; read < count;)
        {
            var got = await stream.ReadAsync(buffer, read, count - read, cancellationToken).ConfigureAwait(false);
            if (got == 0) throw new EndOfStreamException();
            read += got;
        }
        return buffer;
    }
}
