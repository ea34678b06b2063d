/*
 * MemoryStream whose async reads each wait 10 ms and return at most 32,768 bytes. With disconnect
 * set, any read starting at or past the midpoint throws IOException.
 */
namespace Obsabex.Garnotia.Desktop.App;

internal sealed class OnlineAuditStream(byte[] bytes, bool disconnect = false) : MemoryStream(bytes)
{
    public override async ValueTask<int> ReadAsync(
        Memory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        await Task.Delay(10, cancellationToken);
        if (disconnect && Position >= Length / 2)
            throw new IOException("Synthetic connection interrupted mid-stream");
        return await base.ReadAsync(buffer[..Math.Min(buffer.Length, 32_768)], cancellationToken);
    }
}
