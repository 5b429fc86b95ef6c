/*
 * Reads and writes JSON messages framed by a Content-Length header over a pair of streams.
 * ReadAsync takes header lines from ReadLineAsync until a blank line, then reads exactly the
 * declared number of body bytes and parses them as a JSON object. WriteAsync serializes a message,
 * prefixes the header and writes both under a one-slot semaphore, so concurrent senders never
 * interleave frames.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SS.LanguageServer;

// Minimal Content-Length framed JSON-RPC connection.
internal sealed class ProtocolConnection
{
    private readonly Stream input;
    private readonly Stream output;
    private readonly SemaphoreSlim writeLock = new(1, 1);
    internal ProtocolConnection(Stream input, Stream output) { this.input = input; this.output = output; }
    internal async Task<JsonObject?> ReadAsync()
    {
        // -1 means no Content-Length header has been seen; other headers are ignored, and a
        // repeated Content-Length keeps the last value.
        int length = -1;
        while (true)
        {
            string? line = await ReadLineAsync().ConfigureAwait(false);
            // If the stream ends before the blank separator line, null is returned as the
            // end-of-input signal instead of an exception.
            if (line is null) return null;
            if (line.Length == 0) break;
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(line[15..].Trim(), System.Globalization.CultureInfo.InvariantCulture);
        }
        if (length < 0) throw new InvalidDataException("LSP message has no Content-Length header.");
        byte[] payload = new byte[length]; int read = 0;
        while (read < length)
        {
            // A read may return fewer bytes than asked for, so the offset advances until all bytes
            // arrive; zero means the peer closed mid-body.
            int n = await input.ReadAsync(payload.AsMemory(read, length - read)).ConfigureAwait(false);
            if (n == 0) throw new EndOfStreamException();
            read += n;
        }
        return JsonNode.Parse(payload)?.AsObject();
    }
    internal async Task WriteAsync(JsonObject message)
    {
        byte[] json = System.Text.Encoding.UTF8.GetBytes(message.ToJsonString());
        byte[] header = System.Text.Encoding.ASCII.GetBytes($"Content-Length: {json.Length}\r\n\r\n");
        await writeLock.WaitAsync().ConfigureAwait(false);
        try { await output.WriteAsync(header).ConfigureAwait(false); await output.WriteAsync(json).ConfigureAwait(false); await output.FlushAsync().ConfigureAwait(false); }
        finally { writeLock.Release(); }
    }
    /// <summary>
    /// Reads one byte at a time so nothing past the header's blank line is consumed; CR is dropped
    /// and LF ends the line, so both "\r\n" and "\n" endings work.
    /// </summary>
    private async Task<string?> ReadLineAsync()
    {
        var bytes = new List<byte>(); byte[] one = new byte[1];
        while (true)
        {
            int n = await input.ReadAsync(one).ConfigureAwait(false);
            // At end of stream, null is returned only when nothing was read; otherwise the partial
            // line is returned.
            if (n == 0) return bytes.Count == 0 ? null : System.Text.Encoding.ASCII.GetString(bytes.ToArray());
            if (one[0] == '\n') break; if (one[0] != '\r') bytes.Add(one[0]);
        }
        return System.Text.Encoding.ASCII.GetString(bytes.ToArray());
    }
}
