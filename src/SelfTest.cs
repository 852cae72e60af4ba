/*
 * Runs an end-to-end check of model storage, download and the local HTTP API, then writes a JSON
 * report and returns 0 on success or 1 on the first failed check. Run hashes the weights file
 * given by --model. It drives Store through URL validation, downloads served by Exchange's
 * one-shot loopback server, digest verification and a settings round trip. It then starts Engine
 * and LocalApi on the saved settings and tests authentication, origin rejection, plain and
 * streamed chat completions, a model mismatch and an over-long conversation. Passed checks and
 * engine messages build up in one evidence list, which is written out whether the run succeeds or
 * fails.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Metis;

// Épreuve bout-en-bout.
public static class SelfTest
{
    public static async Task<int> Run(string[] args)
    {
        var evidence = new List<object>();
        var arguments = new Dictionary<string, string>();
        // Arguments are read as flag/value pairs. An unpaired trailing argument is ignored, and a
        // repeated flag keeps its last value.
        for (var i = 0; i + 1 < args.Length; i += 2) arguments[args[i]] = args[i + 1];
        var output = arguments.GetValueOrDefault("--output", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "metis-selftest.json"));

        // Throws with the check's title when it fails, so the run stops at the first failure and
        // the catch block reports that title.
        void Ok(bool success, string title)
        {
            if (!success) throw new Exception(title);
            evidence.Add(new { title, passed = true });
        }

        try
        {
            // A missing --data or --model throws here, inside the try, so it is reported as a
            // failure.
            Store.Data = arguments["--data"];
            System.IO.Directory.CreateDirectory(Store.Data);
            var source = arguments["--model"];
            using var weights = System.IO.File.OpenRead(source);
            // The digest comes from the same file that Exchange later serves, so the downloaded
            // copy must match it byte for byte.
            var sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(weights));
            var model = new Model("alpha-test", "Alpha · recette", "0.1.0",
                "/downloads/metis/models/alpha.gguf", new FileInfo(source).Length, sha, 1024, "", "experimental");
            Store.Validate(model);

            // TrustedUrl must throw for each of these: an absolute or protocol-relative address
            // elsewhere, and paths that climb out of the models prefix, plainly or
            // percent-encoded.
            foreach (var external in new[]
            {
                "https://evil.example/weights",
                "//evil.example/weights",
                "/downloads/metis/models/../secret",
                "/downloads/metis/models/%2e%2e/secret"
            })
            {
                var rejected = false;
                try { Store.TrustedUrl(external, "/downloads/metis/models/"); }
                catch { rejected = true; }
                Ok(rejected, $"Adresse externe/traversée refusée : {external}");
            }

            // Downloads the real weights to the model's path. The Verify calls below read that
            // file.
            await Exchange(model, source, null, request => Store.Download(request, Store.ModelPath(model), model.Size, sha, null));
            Ok(true, "");

            // A file with known text, targeted by a download of four bytes and a digest they do
            // not match. Store.Download must throw, and the file must keep its earlier text.
            var preserved = System.IO.Path.Combine(Store.Data, "last-good.bin");
            await System.IO.File.WriteAllTextAsync(preserved, "previous-version");
            var rejectedDownload = false;
            await Exchange(model, source, new byte[] { 1, 2, 3, 4 },
                async request =>
                {
                    try { await Store.Download(request, preserved, 4, new string('0', 64), null); }
                    catch { rejectedDownload = true; }
                });
            Ok(rejectedDownload && await System.IO.File.ReadAllTextAsync(preserved) == "previous-version", "");
            Ok(await Store.Verify(Store.ModelPath(model), model.Size, sha), "");
            Ok(!await Store.Verify(Store.ModelPath(model), model.Size, new string('0', 64)), "Empreinte incorrecte refusée");

            // Saving and reloading shows that the installed model and its digest survive
            // Store.Load. The same settings object then configures the engine and the API.
            var settings = new Settings { Selected = model.Id, ApiEnabled = true };
            settings.Installed[model.Id] = model;
            Store.Save(settings);
            Ok(Store.Load().Installed[model.Id].Sha256 == sha, "Modèle installé restauré depuis le disque");

            using var engine = new Engine(settings, text => evidence.Add(new { text }));
            using var api = new LocalApi(settings, engine, _ => { });
            api.Start();

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            const string baseUrl = "http://127.0.0.1:17864";
            // No Authorization header is set yet, so this request must get 401.
            using var denied = await http.GetAsync(baseUrl + "/v1/models");
            Ok(denied.StatusCode == HttpStatusCode.Unauthorized, "API refuse l’absence de clé");

            http.DefaultRequestHeaders.Authorization = new("Bearer", settings.ApiKey);
            using var models = await http.GetAsync(baseUrl + "/v1/models");
            Ok(models.IsSuccessStatusCode && (await models.Content.ReadAsStringAsync()).Contains(model.Id), "");
            // Even with a valid key, a request with a foreign Origin header must get 401.
            using var origin = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/v1/models");
            origin.Headers.Add("Origin", "https://evil.example");
            using var rejectedOrigin = await http.SendAsync(origin);
            Ok(rejectedOrigin.StatusCode == HttpStatusCode.Unauthorized, "Appels de navigateur externe refusés");
            using var completion = await http.PostAsJsonAsync(baseUrl + "/v1/chat/completions", new
            {
                model = model.Id,
                messages = new[] { new { role = "user", content = "Bonjour" } },
                max_tokens = 16
            });
            var completionBody = await completion.Content.ReadAsStringAsync();
            Ok(completion.IsSuccessStatusCode, "Génération réelle via API : " + (completion.IsSuccessStatusCode ? "200" : completionBody));
            // Only the role is asserted. The reply text is stored with the digest for reading
            // afterwards.
            using (var parsed = JsonDocument.Parse(completionBody))
            {
                Ok(parsed.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("role").GetString() == "assistant",
                    "Réponse compatible chat.completion");
                evidence.Add(new { text = parsed.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString(), sha });
            }

            using var streamed = await http.PostAsJsonAsync(baseUrl + "/v1/chat/completions", new
            {
                model = model.Id, messages = new[] { new { role = "user", content = "Bonjour" } },
                max_tokens = 4, stream = true
            });
            var body = await streamed.Content.ReadAsStringAsync();
            // Only lines starting with "data: {" are JSON events, and [6..] removes the
            // six-character "data: " prefix. The body must also contain the [DONE] line.
            foreach (var data in body.Split('\n').Where(x => x.StartsWith("data: {")).Select(x => x[6..]))
                using (var parsed = JsonDocument.Parse(data))
                    Ok(parsed.RootElement.GetProperty("object").GetString() == "chat.completion.chunk", "Événement SSE JSON valide");
            Ok(body.Contains("data: [DONE]"), "Terminaison du flux SSE");

            using var unsupported = await http.PostAsJsonAsync(baseUrl + "/v1/chat/completions", new
            {
                model = "non-actif",
                messages = new[] { new { role = "user", content = "Bonjour" } }
            });
            Ok(unsupported.StatusCode == HttpStatusCode.BadRequest, "Modèle différent du modèle actif refusé");

            // Conversation plus longue que le contexte du modèle, puis rappel d'un fait
            // énoncé en début de discussion.
            var longConversation = new List<object> { new { role = "user", content = "Bonjour !" },
                new { role = "assistant", content = "Bonjour, que puis-je faire pour toi ?" },
                new { role = "user", content = "Mon code de casier est 4817." },
                new { role = "assistant", content = "C'est noté." } };
            // The 22 rounds add 44 messages after the opening four, and the final question makes
            // 49. The early fact thus sits behind a long run of repeated text.
            for (var i = 0; i < 22; i++)
            {
                longConversation.Add(new { role = "user", content = $"Parlons d'autre chose, sujet numéro {i} : raconte-moi une petite histoire sur la mer et les bateaux." });
                longConversation.Add(new { role = "assistant", content = "Un petit bateau quittait le port chaque matin, porté par le vent, et revenait le soir chargé de poissons et d'histoires à raconter aux enfants du village." });
            }
            longConversation.Add(new { role = "user", content = "Quel est mon code de casier ?" });
            using var longCompletion = await http.PostAsJsonAsync(baseUrl + "/v1/chat/completions", new
            {
                model = model.Id, messages = longConversation, max_tokens = 32
            });
            var longBody = await longCompletion.Content.ReadAsStringAsync();
            // Only the status is asserted. The message count and the reply go into the evidence.
            Ok(longCompletion.IsSuccessStatusCode, "Conversation plus longue que le contexte acceptée : " + (longCompletion.IsSuccessStatusCode ? "200" : longBody));
            using (var longParsed = JsonDocument.Parse(longBody))
            {
                evidence.Add(new
                {
                    turns = longConversation.Count,
                    text = longParsed.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()
                });
            }

            await System.IO.File.WriteAllTextAsync(output,
                JsonSerializer.Serialize(new { ok = true, version = Store.Version, evidence }, Store.Json));
            return 0;
        }
        catch (Exception error)
        {
            await System.IO.File.WriteAllTextAsync(output,
                JsonSerializer.Serialize(new { ok = false, error = error.ToString(), evidence }, Store.Json));
            return 1;
        }
    }

    /// <summary>
    /// Answers one HTTP download from a loopback listener. Port 0 lets the system pick a free port,
    /// which is then read from LocalEndpoint. The server reads the request header byte by byte
    /// until the blank line (CR LF CR LF) or 16,384 bytes, then replies 200 and closes.
    /// </summary>
    private static async Task Exchange(Model model, string source, byte[]? replacement, Func<Uri, Task> request)
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var uri = new Uri($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/weights");
        var serve = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var header = new List<byte>();
            var one = new byte[1];
            while (header.Count < 16_384)
            {
                await stream.ReadExactlyAsync(one);
                header.Add(one[0]);
                if (header.Count >= 4 && header[^4] == 13 && header[^3] == 10 && header[^2] == 13 && header[^1] == 10)
                    break;
            }
            // Content-Length matches the bytes sent: 4 for the four-byte replacement, otherwise
            // model.Size, which Run took from the source file's length.
            var length = replacement?.Length ?? model.Size;
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Length: {length}\r\nConnection: close\r\n\r\n"));
            if (replacement is null)
                using (var input = System.IO.File.OpenRead(source)) await input.CopyToAsync(stream);
            else await stream.WriteAsync(replacement);
        });
        try
        {
            // The server task is awaited after the request so that its exceptions surface here.
            // The listener is stopped in every case.
            await request(uri);
            await serve;
        }
        finally { server.Stop(); }
    }
}
