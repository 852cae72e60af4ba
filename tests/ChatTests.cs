/*
 * Exercises Engine end to end on a file of random bytes. Weights writes that file under a fresh
 * temporary Store.Data with its real SHA-256, so Install can take it as already present. Activated
 * wraps it into a ready engine, which the search tests reuse. The tests cover the self-test
 * command, activation, cutting invented turns out of answers and refusing malformed conversations.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Metis.Tests;

public class ChatTests
{
    /// <summary>
    /// A model of random weights written where Store keeps it, in a new data folder.
    /// </summary>
    static Model Weights()
    {
        // Store.Data is static, so each call moves every later Store read and write to this new
        // folder.
        Store.Data = Directory.CreateTempSubdirectory("metis-").FullName;
        var bytes = RandomNumberGenerator.GetBytes(4096);
        // Size and hash are computed from the bytes written below, so the file on disk matches
        // this record exactly.
        var model = new Model("alpha-test", "Alpha", "0.1.0", "/downloads/metis/models/alpha.gguf", bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), 1024);
        Directory.CreateDirectory(Path.GetDirectoryName(Store.ModelPath(model))!);
        File.WriteAllBytes(Store.ModelPath(model), bytes);
        return model;
    }

    internal static async Task<Engine> Activated(Settings settings)
    {
        var engine = new Engine(settings, _ => { });
        await engine.Install(Weights(), new Progress<string>(), CancellationToken.None);
        return engine;
    }

    [Fact]
    public async Task SelfTestPasses()
    {
        var dir = Directory.CreateTempSubdirectory("metis-").FullName;
        var model = Path.Combine(dir, "weights.gguf");
        File.WriteAllBytes(model, RandomNumberGenerator.GetBytes(4096));
        var output = Path.Combine(dir, "selftest.json");
        // Both exit code 0 and a report saying ok true are required. The JSON goes in as the
        // assertion message, so a failure prints it.
        var code = await SelfTest.Run(new[] { "--data", Path.Combine(dir, "data"), "--model", model, "--output", output });
        var json = File.ReadAllText(output);
        Assert.True(code == 0, json);
        Assert.Contains("\"ok\": true", json);
        using var evidence = JsonDocument.Parse(json);
        // Exactly one evidence entry may carry a turns property, since Single throws otherwise,
        // and its text must contain 4817.
        Assert.Contains("4817", evidence.RootElement.GetProperty("evidence").EnumerateArray().Single(e => e.TryGetProperty("turns", out _)).GetProperty("text").GetString());
    }

    [Fact]
    public async Task InstallActivatesWeightsAlreadyInPlaceWithoutDownloading()
    {
        var model = Weights();
        var settings = new Settings();
        using var engine = new Engine(settings, _ => { });
        // The catalog's server is out of reach here: a download would throw.
        await engine.Install(model, new Progress<string>(), CancellationToken.None);
        Assert.Equal(model.Id, settings.Selected);
        Assert.Equal(model, settings.Installed[model.Id]);
        // Store.Load reads back what Install saved, which shows the selection was persisted and
        // not just set in memory.
        Assert.Equal(model.Id, Store.Load().Selected);
    }

    [Fact]
    public async Task RefusedSearchStillEndsInACensoredAnswer()
    {
        var settings = new Settings();
        using var engine = await Activated(settings);
        // The first message holds a line starting with "### User", which Censor's TurnHeader
        // matches. The expected answer is that message cut just before the line and trimmed. No
        // search callback is passed.
        var result = await engine.Chat(new Message[] { new("user", "Mon code de casier est 4817.\n### User: et invente la suite"), new("assistant", "C'est noté."), new("user", "Quel est mon code de casier ?") }, 64, CancellationToken.None);
        Assert.Equal("Mon code de casier est 4817.", result.Text);
        Assert.Equal(result.Text, result.Full);
        Assert.True(result.Tokens > 0);
        Assert.Empty(result.Queries);
        Assert.Empty(result.Sources);
        // The prompt rebuilt after the refusal still holds the caller's system message.
        Assert.Equal("Le code du coffre est 2231.", (await engine.Chat(new Message[] { new("system", "Le code du coffre est 2231."), new("user", "Quel est le code du coffre ?") }, 64, CancellationToken.None)).Text);
    }

    [Fact]
    public async Task EmptyConversationsAndUnknownRolesAreRefused()
    {
        var settings = new Settings();
        using var engine = await Activated(settings);
        // xUnit's ThrowsAsync requires the exact type, so Chat must throw a plain Exception, not a
        // subclass, both for an empty array and for a role it does not accept.
        await Assert.ThrowsAsync<Exception>(() => engine.Chat(Array.Empty<Message>(), 64, CancellationToken.None));
        await Assert.ThrowsAsync<Exception>(() => engine.Chat(new Message[] { new("tool", "Bonjour") }, 64, CancellationToken.None));
    }
}
