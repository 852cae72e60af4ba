/*
 * Checks the catalog rules in Store: TrustedUrl accepts only paths under a given prefix, and
 * Validate refuses a model record when any single field breaks a rule.
 */
namespace Metis.Tests;

public class StoreTests
{
    static readonly Model Good = new("alpha", "Alpha", "1.2.3", "/downloads/metis/models/alpha.gguf", 1024, new string('a', 64), 2048);

    [Fact]
    public void TrustedUrlKeepsDownloadsUnderThePrefix()
    {
        // A relative path under the prefix resolves to an absolute https URL on the catalog host.
        Assert.Equal("https://vendor.example/downloads/metis/models/alpha.gguf", Store.TrustedUrl(Good.Url, "/downloads/metis/models/").ToString());
        // Each of these leaves or hides an escape from the prefix: another host, a scheme-relative
        // URL, a sibling folder, dot segments plain or percent-encoded, a backslash, a query or a
        // fragment.
        foreach (var bad in new[] { "https://evil.example/downloads/metis/models/a", "//evil.example/downloads/metis/models/a", "/downloads/metis/installers/a",
            "/downloads/metis/models/../a", "/downloads/metis/models/a\\b", "/downloads/metis/models/%2e%2e/a", "/downloads/metis/models/a?x=1", "/downloads/metis/models/a#x" })
            Assert.Throws<Exception>(() => Store.TrustedUrl(bad, "/downloads/metis/models/"));
    }

    [Fact]
    public void ValidateRefusesEachBadField()
    {
        Store.Validate(Good);
        // Each bad record differs from Good in exactly one field, so each refusal is tied to that
        // field's rule.
        foreach (var bad in new[] { Good with { Id = "Alpha" }, Good with { Version = "1.2" }, Good with { Sha256 = new string('A', 64) }, Good with { Size = 3 },
            Good with { Size = 8589934593 }, Good with { ContextLength = 255 }, Good with { ContextLength = 32769 }, Good with { Url = "/downloads/metis/other/alpha.gguf" } })
            Assert.Throws<Exception>(() => Store.Validate(bad));
    }
}
