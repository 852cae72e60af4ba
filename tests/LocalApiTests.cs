/*
 * Speaks raw HTTP to LocalApi on its fixed loopback port. It shows that unauthorized, malformed or
 * oversized requests get their status without any model installed. The assembly attribute runs all
 * tests one at a time, because several of them bind this port and change static Store.Data or
 * process environment variables.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Metis.Tests;

public class LocalApiTests
{
    static async Task<string> Response(string head, byte[]? body = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, 17864);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (body is not null) await stream.WriteAsync(body);
        // ReadToEndAsync returns only once the server closes the connection, so each request
        // relies on the server hanging up after its reply.
        return await new StreamReader(stream).ReadToEndAsync();
    }

    /// <summary>
    /// Takes the second space-separated token of the status line, e.g. 401 from "HTTP/1.1 401 ...".
    /// </summary>
    static async Task<int> Status(string head, byte[]? body = null) => int.Parse((await Response(head, body)).Split(' ')[1]);

    [Fact]
    public async Task RefusalsComeBeforeTheEngine()
    {
        var settings = new Settings();
        // No model is installed on this engine, so every status below comes from the request
        // checks alone.
        using var engine = new Engine(settings, _ => { });
        using var api = new LocalApi(settings, engine, _ => { });
        api.Start();
        var key = $"Authorization: Bearer {settings.ApiKey}\r\n";
        const string host = "Host: 127.0.0.1:17864\r\n", post = "POST /v1/chat/completions HTTP/1.1\r\n";
        Assert.Equal(200, await Status("GET /v1/models HTTP/1.1\r\n" + host + key + "\r\n"));
        Assert.Equal(401, await Status("GET /v1/models HTTP/1.1\r\n" + host + "\r\n"));
        Assert.Equal(401, await Status("GET /v1/models HTTP/1.1\r\n" + host + "Authorization: Bearer wrong\r\n\r\n"));
        Assert.Equal(401, await Status("GET /v1/models HTTP/1.1\r\nHost: localhost:17864\r\n" + key + "\r\n"));
        Assert.Equal(401, await Status("GET /v1/models HTTP/1.1\r\n" + host + key + "Origin: https://evil.example\r\n\r\n"));
        // An Authorization header sent twice is rejected as malformed (400), not as unauthorized.
        Assert.Equal(400, await Status("GET /v1/models HTTP/1.1\r\n" + host + key + key + "\r\n"));
        Assert.Equal(404, await Status("GET /v1/chat/completions HTTP/1.1\r\n" + host + key + "\r\n"));
        // A POST with neither Content-Length nor chunked encoding is refused as too large, and so
        // is a declared length of 65537.
        Assert.Equal(413, await Status(post + host + key + "\r\n"));
        Assert.Equal(413, await Status(post + host + key + "Content-Length: 65537\r\n\r\n"));
        // Content-Length sent together with Transfer-Encoding is refused outright.
        Assert.Equal(400, await Status(post + host + key + "Content-Length: 1\r\nTransfer-Encoding: chunked\r\n\r\n"));
        foreach (var max in new[] { 0, 513 })
        {
            // The JSON is pure ASCII, so json.Length equals its byte count for Content-Length.
            var json = $"{{\"messages\":[{{\"role\":\"user\",\"content\":\"Bonjour\"}}],\"max_tokens\":{max}}}";
            Assert.Contains("max_tokens doit", await Response(post + host + key + $"Content-Length: {json.Length}\r\n\r\n" + json));
        }
        // 0x8000 then 0x8001 bytes come to 65537: refused before the second chunk is read.
        var first = Encoding.ASCII.GetBytes("8000\r\n").Concat(new byte[0x8000]).Concat(Encoding.ASCII.GetBytes("\r\n8001\r\n")).ToArray();
        // No data follows the second size line, so the 413 can only come from the declared sizes.
        Assert.Equal(413, await Status(post + host + key + "Transfer-Encoding: chunked\r\n\r\n", first));
    }
}
