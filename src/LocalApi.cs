/*
 * A loopback HTTP/1.1 server that handles one connection at a time and exposes a model list and a
 * chat-completion route shaped like the OpenAI API. Start opens the listener and launches Loop
 * without awaiting it. Loop accepts each client and runs Handle under a timeout linked to the
 * shared stop token, which Dispose cancels. Handle reads the headers, checks the bearer key and
 * Host, and reads a Content-Length or chunked body capped at 64 KiB. It then passes the messages
 * to Engine.Chat and writes the answer through Reply, either as one JSON object or as a short
 * event stream.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
namespace Metis;

public sealed class LocalApi : IDisposable
{
    private readonly Settings settings;
    private readonly Engine engine;
    private readonly Action<string> report;
    private TcpListener? listener;
    private readonly CancellationTokenSource stop = new();
    public LocalApi(Settings settings, Engine engine, Action<string> report)
    { this.settings = settings; this.engine = engine; this.report = report; }
    public void Start()
    {
        // The listener binds only to loopback, with a backlog of 8 pending connections. The Host
        // check in Handle expects this same port, so the two must change together.
        listener = new TcpListener(IPAddress.Loopback, 17864);
        listener.Start(8);
        // Start returns as soon as the listener is open, while Loop runs on in the background.
        _ = Loop();
    }
    private async Task Loop()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                using var client = await listener!.AcceptTcpClientAsync(stop.Token);
                // Each request gets its own token, which fires after three minutes or when Dispose
                // cancels stop. A timeout surfaces as OperationCanceledException, is swallowed,
                // and the loop accepts the next client.
                using var request = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                request.CancelAfter(TimeSpan.FromMinutes(3));
                // Any other failure is passed to report with its message. The client is disposed
                // at the end of the iteration either way.
                try { await Handle(client.GetStream(), request.Token); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { report("API locale : " + ex.Message); }
            }
        }
        catch (OperationCanceledException) { } catch (SocketException) when (stop.IsCancellationRequested) { }
    }
    /// <summary>
    /// Strings are sent as they are, and other values are serialized with Store.Json. Only status
    /// 200 gets the reason phrase OK. Content-Length counts UTF-8 bytes, so "é" counts as 2.
    /// </summary>
    private static async Task Reply(Stream stream, int status, object value, CancellationToken token,
        string type = "application/json; charset=utf-8")
    {
        byte[] body = Encoding.UTF8.GetBytes(value is string text ? text : JsonSerializer.Serialize(value, Store.Json));
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\n" +
            $"Content-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
            "Connection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n\r\n");
        await stream.WriteAsync(head, token); await stream.WriteAsync(body, token);
    }
    private async Task Handle(Stream stream, CancellationToken token)
    {
        await using var _ = stream;
        // Reads one byte at a time until CRLF and returns the line without it. It throws once 128
        // bytes pass with no terminator. It is used for chunk-size lines and chunk terminators.
        async Task<string> ReadHeaderLine()
        {
            var bytes = new List<byte>(); var one = new byte[1];
            while (bytes.Count < 128)
            {
                await stream.ReadExactlyAsync(one, token);
                bytes.Add(one[0]);
                if (bytes.Count >= 2 && bytes[^2] == 13 && bytes[^1] == 10)
                    return Encoding.ASCII.GetString(bytes.ToArray(), 0, bytes.Count - 2);
            }
            throw new IOException("En-tête de bloc trop long.");
        }
        var head = new List<byte>();
        var buffer = new byte[1];
        // Bytes are read one at a time, so reading stops at the blank line and never consumes body
        // bytes. If the client closes first, nothing is sent back.
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n')
            && head.Count < 16 * 1024)
        {
            if (await stream.ReadAsync(buffer, token) == 0) return;
            head.Add(buffer[0]);
        }
        if (head.Count >= 16 * 1024)
        {
            await Reply(stream, 431, new { error = "En-têtes trop grands" }, token); return;
        }
        // The trailing CRLFCRLF leaves empty entries, which the colon filter below skips along
        // with any other line that has no colon.
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var parts = lines[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1).Where(x => x.Contains(':')))
        {
            var item = line.Split(':', 2);
            // Header names are compared case-insensitively, so "Host" and "host" count as a
            // duplicate and get a 400.
            if (!headers.TryAdd(item[0].Trim(), item[1].Trim())) { await Reply(stream, 400, new { error = "En-tête dupliqué" }, token); return; }
        }
        var provided = Encoding.UTF8.GetBytes(headers.GetValueOrDefault("Authorization", ""));
        var expected = Encoding.UTF8.GetBytes("Bearer " + settings.ApiKey);
        bool browser = headers.ContainsKey("Origin") || headers.GetValueOrDefault("Host") != "127.0.0.1:17864";
        // FixedTimeEquals also returns false when the lengths differ.
        if (browser || !CryptographicOperations.FixedTimeEquals(provided, expected))
        { await Reply(stream, 401, new { error = "Clé API locale requise" }, token); return; }
        // The request line must split into exactly three space-separated parts.
        if (parts.Length != 3 || headers.ContainsKey("Transfer-Encoding") && headers.ContainsKey("Content-Length"))
        { await Reply(stream, 400, new { error = "Requête invalide" }, token); return; }
        if (parts[0] == "GET" && parts[1] == "/v1/models")
        {
            await Reply(stream, 200, new
            {
                @object = "list",
                data = settings.Installed.Values.Select(m => new { id = m.Id, @object = "model", owned_by = "metis" })
            }, token);
            return;
        }
        if (parts[0] != "POST" || parts[1] != "/v1/chat/completions")
        { await Reply(stream, 404, new { error = "Route inconnue" }, token); return; }
        byte[] raw;
        if (headers.TryGetValue("Transfer-Encoding", out var transfer) &&
            transfer.Equals("chunked", StringComparison.OrdinalIgnoreCase))
        {
            using var decoded = new MemoryStream();
            while (true)
            {
                // Each size line is parsed as hex, so "1a" means 26 bytes. A line with an
                // extension such as "1a;x=y" fails to parse and gets 413.
                var header = await ReadHeaderLine();
                // The 64 KiB cap applies to the running total of all chunks, not to each one.
                if (!int.TryParse(header, System.Globalization.NumberStyles.HexNumber, null, out int length) ||
                    length < 0 || decoded.Length + length > 64 * 1024)
                { await Reply(stream, 413, new { error = "Bloc invalide ou trop grand" }, token); return; }
                // A zero-size chunk ends the body and must be followed directly by an empty line.
                if (length == 0) { if (await ReadHeaderLine() != "") throw new IOException("Trailers non pris en charge."); break; }
                var chunk = new byte[length]; await stream.ReadExactlyAsync(chunk, token); decoded.Write(chunk);
                if (await ReadHeaderLine() != "") throw new IOException("Fin de bloc invalide.");
            }
            raw = decoded.ToArray();
        }
        else
        {
            // A Transfer-Encoding other than chunked lands here and is refused. Otherwise
            // Content-Length must be between 1 and 65536.
            if (headers.ContainsKey("Transfer-Encoding") ||
                !int.TryParse(headers.GetValueOrDefault("Content-Length"), out int length) || length < 1 || length > 64 * 1024)
            { await Reply(stream, 413, new { error = "Corps JSON requis, 64 Kio maximum" }, token); return; }
            raw = new byte[length]; await stream.ReadExactlyAsync(raw, token);
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // model is optional, but when present it must equal the selected model. A non-string
            // value throws and becomes a 400.
            if (root.TryGetProperty("model", out var model) && model.GetString() != settings.Selected)
                throw new Exception("Activez ce modèle dans l’application avant de l’utiliser.");
            // A missing messages property makes GetProperty throw, which the catch below turns
            // into a 400.
            var messages = JsonSerializer.Deserialize<Message[]>(root.GetProperty("messages"), Store.Json)
                ?? throw new Exception("Messages requis.");
            int max = root.TryGetProperty("max_tokens", out var m) ? m.GetInt32() : 128;
            if (max < 1 || max > 512) throw new Exception("max_tokens doit être compris entre 1 et 512.");
            // The web-search callback ignores its argument and returns the current setting every
            // time.
            var result = await engine.Chat(messages, max, token, b => Task.FromResult(settings.WebSearch));
            var id = "chatcmpl-" + Guid.NewGuid().ToString("N"); long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Every event built here shares the same id and created time.
            object Chunk(object delta, string? finish) => new
            { id, @object = "chat.completion.chunk", created, model = settings.Selected,
              choices = new[] { new { index = 0, delta, finish_reason = finish } } };
            // The whole text is produced first and then sent as one content event, followed by a
            // stop event and the [DONE] marker.
            if (root.TryGetProperty("stream", out var streamed) && streamed.GetBoolean())
            {
                var payload = new JsonSerializerOptions(JsonSerializerDefaults.Web);
                string body = "data: " + JsonSerializer.Serialize(Chunk(new { role = "assistant", content = result.Text }, null), payload) + "\n\n";
                body += "data: " + JsonSerializer.Serialize(Chunk(new { }, "stop"), payload) + "\n\ndata: [DONE]\n\n";
                await Reply(stream, 200, body.Replace("\r", ""), token, "text/event-stream; charset=utf-8");
            }
            else
                await Reply(stream, 200, new
                {
                    id, @object = "chat.completion", created, model = settings.Selected,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = result.Text }, finish_reason = "stop" } },
                    usage = new { completion_tokens = result.Tokens }
                }, token);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { await Reply(stream, 400, new { error = new { message = ex.Message, type = "invalid_request_error" } }, token); }
    }
    /// <summary>
    /// Cancelling stop ends a pending accept, and Loop swallows the resulting exception. Stopping
    /// the listener closes the socket.
    /// </summary>
    public void Dispose()
    { stop.Cancel(); listener?.Stop(); }
}
