/*
 * Fetches and checks a catalog of downloadable models, keeps settings as JSON under a per-user
 * data folder, and unpacks an engine archive embedded in the assembly. CatalogAsync passes each
 * entry through Validate, which uses TrustedUrl to check the entry's URL. Download streams a file
 * to a temporary part file, checks it with Verify and only then moves it to its destination, which
 * for models comes from ModelPath. All members share the static Http client, the Json options and
 * the Data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Metis;

/// <summary>
/// One catalog entry: Size is in bytes and Sha256 must be 64 lowercase hex characters, as Validate
/// requires.
/// </summary>
public record Model(string Id, string Name, string Version, string Url, long Size, string Sha256, int ContextLength, string Description = "", string Status = "experimental")
{
    /// <summary>
    /// Shows the size in mebibytes, so a Size of 5242880 prints as "5.0 Mio".
    /// </summary>
    public override string ToString() => $"{Name} · {Version} · {Size / 1048576.0:F1} Mio";
}

public record Catalog(string Schema, Model[] Models);

public record Release(string Version, string Url, long Size, string Sha256);
public record Message(string Role, string Content);

public class Settings
{
    public string? Selected { get; set; }
    public bool ApiEnabled { get; set; }
    public bool WebSearch { get; set; }
    public bool AutomaticUpdates { get; set; } = true;
    /// <summary>
    /// Each new Settings gets 32 random bytes as 64 lowercase hex characters; a key stored in
    /// settings.json replaces this value on load.
    /// </summary>
    public string ApiKey { get; set; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    public Dictionary<string, Model> Installed { get; set; } = new();
}

public record ChatResult(string Text, int Tokens, string Full, IReadOnlyList<Metis.SearchHit> Sources, IReadOnlyList<string> Queries);

public static class Store
{
    public const string Origin = "https://vendor.example";
    public static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Metis");
    /// <summary>
    /// Data is a mutable static, so every path below uses its value at the time of the call.
    /// </summary>
    public static string Data = Path.Combine(Home, "data");
    /// <summary>
    /// ToString(3) keeps three parts, for example "1.4.0", and this value names the engine folder.
    /// </summary>
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Redirects are turned off, so a redirect response fails EnsureSuccessStatusCode instead of
    /// being followed.
    /// </summary>
    public static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(20) };

    /// <summary>
    /// The hash is part of the file name, so each version and hash gets its own file.
    /// </summary>
    public static string ModelPath(Model m) => Path.Combine(Data, "models", $"{m.Id}-{m.Version}-{m.Sha256}.gguf");
    public static void Save(Settings s)
    {
        Directory.CreateDirectory(Data);
        // Writing to a uniquely named temp file and then moving it over settings.json keeps the
        // old file whole if writing fails.
        var temp = Path.Combine(Data, "settings-" + Guid.NewGuid() + ".tmp");
        File.WriteAllText(temp, JsonSerializer.Serialize(s, Json));
        File.Move(temp, Path.Combine(Data, "settings.json"), true);
    }
    public static Settings Load()
    {
        // A missing file, a parse error or JSON null all give default Settings.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Data, "settings.json")), Json) ?? new(); }
        catch { return new(); }
    }
    public static Uri TrustedUrl(string relative, string prefix)
    {
        // Before resolving, rejects paths outside the prefix and any path with "..", a backslash,
        // percent-encoding, a query or a fragment.
        if (!relative.StartsWith(prefix, StringComparison.Ordinal) || relative.Contains("..") || relative.Contains('\\') || relative.Contains('%') || relative.Contains('?') || relative.Contains('#'))
            throw new Exception("Adresse de téléchargement invalide.");
        var u = new Uri(new Uri(Origin), relative);
        // The resolved URI is checked again for scheme, host and port 443.
        if (u.Scheme != Uri.UriSchemeHttps || u.Host != "vendor.example" || u.Port != 443) throw new Exception("Serveur de téléchargement invalide.");
        return u;
    }
    public static void Validate(Model m)
    {
        // The id is 1 to 71 characters from a-z, 0-9 and hyphen and cannot start with a hyphen;
        // the version looks like 1.0.2; the size runs from 4 bytes to 8 GiB; the context length
        // runs from 256 to 32768.
        if (!Regex.IsMatch(m.Id, "^[a-z0-9][a-z0-9-]{0,70}$") || !Regex.IsMatch(m.Version, @"^\d+\.\d+\.\d+$") || !Regex.IsMatch(m.Sha256, "^[a-f0-9]{64}$") || m.Size < 4 || m.Size > 8589934592 || m.ContextLength < 256 || m.ContextLength > 32768)
            throw new Exception("Métadonnées du modèle invalides.");
        TrustedUrl(m.Url, "/downloads/metis/models/");
    }
    public static async System.Threading.Tasks.Task<Catalog> CatalogAsync(System.Threading.CancellationToken token)
    {
        using var response = await Http.GetAsync("https://vendor.example/downloads/metis/catalog.json", token);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(token);
        // The limit counts characters of the decoded string, not bytes.
        if (json.Length > 131072) throw new Exception("Catalogue trop volumineux.");
        var catalog = JsonSerializer.Deserialize<Catalog>(json, Json) ?? throw new Exception("Catalogue absent.");
        // Models can be null after deserialization, so it is checked before its length is read.
        if (catalog.Schema != "metis.distribution/1" || catalog.Models == null || catalog.Models.Length > 32) throw new Exception("Catalogue incompatible.");
        foreach (var m in catalog.Models) Validate(m);
        // The count of distinct ids must equal the number of entries, so any repeated id is
        // rejected.
        if (catalog.Models.Select(m => m.Id).Distinct().Count() != catalog.Models.Length) throw new Exception("Identifiants dupliqués.");
        return catalog;
    }
    public static async System.Threading.Tasks.Task<bool> Verify(string path, long size, string sha, System.Threading.CancellationToken token = default)
    {
        // A size mismatch returns false without hashing the file.
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexStringLower(hash) == sha;
    }
    public static async System.Threading.Tasks.Task Download(Uri uri, string destination, long size, string sha, IProgress<string>? progress, System.Threading.CancellationToken token = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A unique part file sits beside the destination, and the finally block deletes it unless
        // it was already moved.
        var tmp = destination + "." + Guid.NewGuid() + ".part";
        try
        {
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // Accepts only status 200 with a Content-Length equal to size; a missing
            // Content-Length also fails.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength != size) throw new Exception("Taille reçue différente du catalogue.");
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            {
                var buffer = new byte[131072];
                long total = 0; var watch = Stopwatch.StartNew();
                while (true)
                {
                    var n = await source.ReadAsync(buffer, token);
                    if (n == 0) break;
                    total += n;
                    if (total > size) throw new Exception("Téléchargement plus grand que prévu.");
                    await output.WriteAsync(buffer.AsMemory(0, n), token);
                    // Reports at most every 250 ms; 52428800 of 104857600 bytes gives "50 % (50.0
                    // / 100.0 Mio)".
                    if (watch.ElapsedMilliseconds >= 250) { progress?.Report($"Téléchargement : {100 * total / size} % ({total / 1048576.0:F1} / {size / 1048576.0:F1} Mio)"); watch.Restart(); }
                }
                await output.FlushAsync(token);
            }
            progress?.Report("Vérification SHA-256…");
            // The part file is hashed before the move, so the destination is only replaced by
            // content that matches.
            if (!await Verify(tmp, size, sha, token)) throw new Exception("Empreinte incorrecte : la version actuelle est conservée.");
            File.Move(tmp, destination, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    public static string ExtractEngine()
    {
        using var archive = Assembly.GetExecutingAssembly().GetManifestResourceStream("engine.zip") ?? throw new Exception("Le moteur n’a pas été inclus dans cette construction.");
        // Hashing reads the stream to its end, so Position is reset before extraction.
        var hash = Convert.ToHexStringLower(SHA256.HashData(archive))[..12]; archive.Position = 0;
        var destination = Path.Combine(Data, "engine-" + Version + "-" + hash);
        // The ready marker is written after extraction, so a folder without it is extracted again.
        if (File.Exists(Path.Combine(destination, "ready"))) return Path.Combine(destination, "llama-server.exe");
        var temp = destination + "-" + Guid.NewGuid(); Directory.CreateDirectory(temp);
        ZipFile.ExtractToDirectory(archive, temp);
        File.WriteAllText(Path.Combine(temp, "ready"), Version);
        // Removes any earlier incomplete folder so Directory.Move can create the destination.
        if (Directory.Exists(destination)) Directory.Delete(destination, true);
        Directory.Move(temp, destination);
        return Path.Combine(destination, "llama-server.exe");
    }
}
