/*
 * Runs the Wikipedia search against a Python server from the stubs folder. It checks which pages
 * Recherche.Search keeps, how Recherche.Block formats and bounds them, and how answers from
 * Engine.Chat and LocalApi carry their sources. The Wikipedia fixture is created once for the
 * class and publishes its address in an environment variable, so the variable is set before any
 * Search runs and is cleared on disposal.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace Metis.Tests;

/// <summary>
/// Starts stubs/wikipedia/server.py on a free loopback port and points Recherche at it.
/// </summary>
public sealed class Wikipedia : IDisposable
{
    readonly Process server;
    public Wikipedia()
    {
        // Binding port 0 lets the system pick a free port; the listener is then stopped so the
        // Python server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(root, "stubs", "wikipedia", "server.py"), port.ToString() } })!;
        Environment.SetEnvironmentVariable("METIS_WIKIPEDIA_API", $"http://127.0.0.1:{port}/w/api.php");
        // Polls up to 100 times, 100 ms apart (about ten seconds), and returns on the first
        // connection that succeeds.
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("Le serveur Wikipédia de substitution n’a pas démarré.");
    }
    /// <summary>
    /// Clears the variable so it does not outlive the server, then stops the process.
    /// </summary>
    public void Dispose() { Environment.SetEnvironmentVariable("METIS_WIKIPEDIA_API", null); server.Kill(); server.Dispose(); }
}

public class RechercheTests : IClassFixture<Wikipedia>
{
    const string Eiffel = "Quelle est la hauteur de la tour Eiffel ?";
    /// <summary>
    /// Reduces a search to its hit titles, using the same arguments as Block below.
    /// </summary>
    static async Task<IEnumerable<string>> Titles(string query, string question) => (await Recherche.Search(query, question, 3, CancellationToken.None)).Select(h => h.Title);

    [Fact]
    public void SearchBlockNumbersWhatThePagesAnswer()
    {
        // As Program.cs makes the calls for --search-block.
        string Block(string requete, string question) => Recherche.Block(Recherche.Search(requete, question, 3, CancellationToken.None).GetAwaiter().GetResult(), 520);
        // Each hit becomes a numbered entry: [n], the title, an em dash, then the extract.
        Assert.StartsWith("### Résultats\n[1] Tour Eiffel — La tour Eiffel est une tour de fer puddlé de 330 mètres de hauteur", Block("tour Eiffel", Eiffel));
        // When no hit is kept, the block still has its heading, followed by a fixed line and a
        // blank line.
        Assert.Equal("### Résultats\nAucun résultat pertinent.\n\n", Block("xylophone zébré", "Qu’est-ce qu’un xylophone zébré ?"));
    }

    [Fact]
    public async Task AnchorsDropOffTopicHits()
    {
        // The stand-in also ranks the pages that only share "la"; of those only the baguette holds an anchor.
        Assert.Equal(new[] { "Baguette" }, await Titles("la baguette", "la baguette"));
    }

    [Fact]
    public async Task EveryHitHoldsTheQuestionsProperNames()
    {
        Assert.Contains("Tour de France", await Titles("tour", "C’est quoi une tour ?"));
        // The Eiffel question names Eiffel, so Tour de France, kept for the generic question
        // above, is dropped.
        Assert.Equal(new[] { "Tour Eiffel" }, await Titles("tour", Eiffel));
    }

    [Fact]
    public void BlockStopsAtItsBudgetButKeepsTheFirstHit()
    {
        var hits = new[] { new SearchHit("Un", new string('a', 100) + " (note) fin.", ""), new SearchHit("Deux", "Court.", "") };
        // At a budget of 150 the first entry uses up the room. Its parenthetical is removed, the
        // source host is appended, and the second hit is left out.
        var block = Recherche.Block(hits, 150);
        Assert.Contains($"[1] Un — {new string('a', 100)} fin. (fr.wikipedia.org)", block);
        Assert.DoesNotContain("[2]", block);
        Assert.Contains("[2] Deux", Recherche.Block(hits, 520));
        // Even a budget of 10, smaller than the first entry, still keeps that entry.
        Assert.Contains("[1] Un", Recherche.Block(hits, 10));
        // With the default budget, a 300-character extract is cut to 260 characters followed by an
        // ellipsis.
        Assert.Contains(new string('b', 260) + "… (fr", Recherche.Block(new[] { new SearchHit("Long", new string('b', 300), "") }));
    }

    [Fact]
    public async Task AllowedSearchFeedsTheAnswerAndItsSources()
    {
        var settings = new Settings();
        using var engine = await ChatTests.Activated(settings);
        var asked = new List<string>();
        // The callback approves every query and records it; the only query asked turns out to be
        // the question itself.
        var result = await engine.Chat(new Message[] { new("user", Eiffel) }, 160, CancellationToken.None, query => { asked.Add(query); return Task.FromResult(true); });
        Assert.Equal(new[] { Eiffel }, asked);
        Assert.Equal(new[] { Eiffel }, result.Queries);
        Assert.Equal(new[] { "https://fr.wikipedia.org/wiki/Tour_Eiffel" }, result.Sources.Select(s => s.Url));
        Assert.StartsWith("D'après [1] (Tour Eiffel) : La tour Eiffel est une tour de fer puddlé de 330 mètres", result.Text);
        // Full is the answer, a blank line, then the block rebuilt from the answer's sources with
        // Block's default budget.
        Assert.Equal(result.Text + "\n\n" + Recherche.Block(result.Sources), result.Full);
    }

    [Fact]
    public async Task LocalApiSearchesWhenTheSettingAllowsIt()
    {
        // With WebSearch set, LocalApi searches without any per-query callback. The request below
        // leaves max_tokens out.
        var settings = new Settings { WebSearch = true };
        using var engine = await ChatTests.Activated(settings);
        using var api = new LocalApi(settings, engine, _ => { });
        api.Start();
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", settings.ApiKey);
        using var response = await http.PostAsJsonAsync("http://127.0.0.1:17864/v1/chat/completions", new { messages = new[] { new { role = "user", content = Eiffel } } });
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        using var answer = JsonDocument.Parse(body);
        Assert.StartsWith("D'après [1] (Tour Eiffel)", answer.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString());
    }
}
