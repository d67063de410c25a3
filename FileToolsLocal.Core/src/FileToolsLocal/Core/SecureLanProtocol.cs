using System.Buffers.Binary;
using System.Text;
using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// Frames on the TLS stream: a 4-byte big-endian length followed by that many bytes of UTF-8
/// JSON. Frames over SecureLanConstants.MaxFrameBytes are refused on both sides.
/// </summary>
public static class SecureLanProtocol
{
    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token = default)
    {
        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.None));
        if (body.Length > SecureLanConstants.MaxFrameBytes)
            throw new InvalidDataException("The LAN message exceeds the frame limit.");
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// A stream that ends before the length prefix throws EndOfStreamException, which a server
    /// treats as the peer closing the session.
    /// </summary>
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token = default)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length is < 2 or > SecureLanConstants.MaxFrameBytes)
            throw new InvalidDataException("The LAN message has an invalid length.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body),
                   new JsonSerializerSettings { MaxDepth = 32 })
               ?? throw new InvalidDataException("The LAN message is empty.");
    }
}
