/*
 * Queries the French Wikipedia search API, keeps only the page extracts that relate to the user's
 * question, and formats them as a short numbered results block. Search fetches and parses the
 * pages and sorts them by their index field. It then keeps hits whose folded title and extract
 * contain a prefix of an anchor word and, when the question holds capitalized names, a prefix of
 * one of those too. Fold is the shared normalization: stop words, anchors, names and hit text are
 * all compared in its lowercased, accent-stripped form. Block renders a hit list within a
 * character budget.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Metis;

public static class Recherche
{
    public const string Domain = "fr.wikipedia.org";

    /// <summary>
    /// One client serves every call. Redirects are not followed, so a 3xx answer fails the success
    /// check in Search instead of leading to another host.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Metis/" + Store.Version + " (+https://docu.velmetia.com/metis-desktop)");
        return client;
    }

    /// <summary>
    /// Lowercases, decomposes with NFKD and drops non-spacing marks, so accents vanish: "Élève"
    /// becomes "eleve". Every comparison in this class runs on folded text.
    /// </summary>
    public static string Fold(string text)
    {
        var decomposed = text.ToLowerInvariant().Normalize(NormalizationForm.FormKD);
        var builder = new System.Text.StringBuilder(decomposed.Length);

        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Entries are folded, so accented and plain spellings collapse to one entry. Any token must be
    /// folded before it is looked up with Contains.
    /// </summary>
    private static readonly HashSet<string> StopWords = ("a à au aux avec ce ces cet cette comme dans de des du elle en est et être il ils je la le les leur lui ma mais me même mes moi mon ne nos notre nous on ou où par pas pour qu que quel quelle quelles quels qui sa se ses son sont sur ta te tes toi ton tu un une vos votre vous y l d s n c j m t qu est-ce\n" +
        "quoi comment pourquoi combien quand quelle quelles lequel laquelle dont c'est peux peut pouvez dis dites sais savez connais veux voudrais aimerais\n" +
        "fais faites écris écrivez rédige rédigez explique expliquez donne donnez cherche cherchez trouve trouvez montre montrez aide aidez parle parlez\n" +
        "analyse présentation services site page informations information résumé résume question réponse merci bonjour salut svp stp")
        .Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(Fold)
        .ToHashSet();

    /// <summary>
    /// Example: "Quand est né Hugo en 1802 ?" folds to "quand est ne hugo en 1802 ?". "quand" and
    /// "est" are stop words and "ne" and "en" are too short, which leaves ["hugo", "1802"]. Numbers
    /// survive only with exactly four digits.
    /// </summary>
    public static List<string> Anchors(string subject)
    {
        // Libellé de marque d'un domaine: même repère qu'un nom cité dans la question.
        subject = Regex.Replace(subject, @"\.(com|fr|org|net|io|dev|eu)\b", " ");

        return Regex.Matches(Fold(subject).Replace('’', ' ').Replace('\'', ' '), @"[\w-]+")
            .Select(m => m.Value)
            .Distinct()
            .Where(m => (m.Length >= 3 && !StopWords.Contains(m) && !m.All(char.IsDigit)) || (m.Length == 4 && m.All(char.IsDigit)))
            .ToList();
    }

    // Noms propres de la question: un pronom comme "toi/elle" reste trop général pour contraindre seul.
    public static List<string> ProperNames(string question) => Regex.Matches((question ?? "").Replace('’', '\''), @"\w[\w-]*")
        .Select(m => m.Value)
        .Skip(1)
        .Where(m => char.IsUpper(m[0]) && m.Length >= 3 && !StopWords.Contains(Fold(m)))
        .Distinct()
        .ToList();

    /// <summary>
    /// Matches a prefix of a term at a word start. The prefix drops two trailing letters but keeps
    /// at least five: "bateaux" (7) is sought as "batea", "chateaubriand" (13) as "chateaubria",
    /// and a term of three to five letters is kept whole. An empty term list accepts every hit.
    /// </summary>
    private static bool Relevant(SearchHit hit, IReadOnlyList<string> terms)
    {
        if (terms.Count == 0)
            return true;

        var folded = Fold(hit.Title + " " + hit.Extract);
        return terms.Any(t => Regex.IsMatch(folded, @"\b" + Regex.Escape(t[..Math.Min(t.Length, Math.Max(5, t.Length - 2))])));
    }

    /// <summary>
    /// Throws HttpRequestException on a non-success status or on a body over one million
    /// characters. The token cancels both the request and the body read. It returns at most n hits.
    /// </summary>
    public static async Task<List<SearchHit>> Search(string query, string question, int n, CancellationToken token)
    {
        // METIS_WIKIPEDIA_API, when set, points the search at another endpoint (a stand-in on this machine).
        var url = $"{Environment.GetEnvironmentVariable("METIS_WIKIPEDIA_API") ?? $"https://{Domain}/w/api.php"}?action=query&format=json&utf8=1&generator=search&gsrlimit=4&prop=extracts%7Cinfo&exintro=1&explaintext=1&exsentences=3&inprop=url&gsrsearch={Uri.EscapeDataString(query)}";
        using var response = await Http.GetAsync(url, token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Wikipédia a répondu {(int)response.StatusCode}.");

        var body = await response.Content.ReadAsStringAsync(token);
        if (body.Length > 1_000_000)
            throw new HttpRequestException("Réponse de Wikipédia trop volumineuse.");

        using var document = JsonDocument.Parse(body);
        var hits = new List<(int Index, SearchHit Hit)>();

        if (document.RootElement.TryGetProperty("query", out var q) && q.TryGetProperty("pages", out var pages))
        {
            foreach (var page in pages.EnumerateObject().Select(x => x.Value))
            {
                var extract = page.TryGetProperty("extract", out var e) ? Regex.Replace(e.GetString() ?? "", @"\s+", " ").Trim() : "";
                if (extract.Length == 0)
                    continue;
                var fullUrl = page.TryGetProperty("fullurl", out var f) ? f.GetString() ?? "" : "";
                // A link outside the expected domain is blanked but the hit is kept, so the hit
                // appears without a URL.
                if (!fullUrl.StartsWith($"https://{Domain}/", StringComparison.Ordinal))
                    fullUrl = "";

                // A page without an index field gets 99 and sorts after the indexed ones. Extracts
                // are capped at 400 characters.
                hits.Add((page.TryGetProperty("index", out var index) ? index.GetInt32() : 99,
                    new SearchHit(page.GetProperty("title").GetString() ?? "", extract[..Math.Min(400, extract.Length)], fullUrl)));
            }
        }

        // When the question contains capitalized names, a hit must also match one of them. A page
        // that shares only common words with the question is then dropped.
        var terms = Anchors(question + " " + query);
        var required = ProperNames(question ?? "").Select(Fold).ToList();
        return hits.OrderBy(h => h.Index)
            .Select(h => h.Hit)
            .Where(h => Relevant(h, terms) && (required.Count == 0 || Relevant(h, required)))
            .Take(n)
            .ToList();
    }

    /// <summary>
    /// budget caps the summed line lengths, and the joining newlines are not counted. The first
    /// line is always kept: with lines of 300 and 250 characters and the default 520, only [1] is
    /// emitted.
    /// </summary>
    public static string Block(IReadOnlyList<SearchHit> hits, int budget = 520)
    {
        if (hits.Count == 0)
            return "### Résultats\nAucun résultat pertinent.\n\n";

        var lines = new List<string>();
        var total = 0;
        for (var i = 0; i < hits.Count; i++)
        {
            // The pattern runs twice because it only matches parentheses with none inside: "a (b
            // (c) d) e" loses "(c)" on the first pass and "(b d)" on the second, which gives "a
            // e".
            var clean = Regex.Replace(Regex.Replace(hits[i].Extract, @"\s*\([^()]*\)", ""), @"\s*\([^()]*\)", "");
            clean = Regex.Replace(clean, @"\s+([,.;:])", "$1").Trim();
            // Text is cut at 260 characters and backed off to the last space so no word is split,
            // then an ellipsis is added.
            if (clean.Length > 260)
            {
                clean = clean[..260];
                var breakIndex = clean.LastIndexOf(' ');
                if (breakIndex > 0)
                    clean = clean[..breakIndex];
                clean += "…";
            }
            var line = $"[{i + 1}] {hits[i].Title} — {clean} ({Domain})";
            if (total + line.Length > budget && lines.Count > 0)
                break;
            lines.Add(line);
            total += line.Length;
        }

        return "### Résultats\n" + string.Join("\n", lines) + "\n\n";
    }
}
