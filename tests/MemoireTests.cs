using System.Text.RegularExpressions;

namespace Metis.Tests;

public class MemoireTests
{
    // One token per word or punctuation mark, as the stand-in engine counts them.
    static Task<int> Count(string text) => Task.FromResult(Regex.Matches(text, @"\w+|[^\w\s]").Count);

    [Fact]
    public async Task EvictionKeepsTheNewestMessageAndTheMostInformativeStatement()
    {
        var system = new Message("system", "S");
        var history = new List<Message>
        {
            new("user", "Je m'appelle Alice et mon numéro est 42."), new("assistant", "Noté."),
            new("user", "Il fait beau aujourd'hui."),
            new("assistant", "Une longue réponse qui ne tient plus dans la place restante du contexte."),
            new("user", "Quel est mon numéro ?")
        };
        // A 40-token context leaves a statement budget of 15 tokens: the name and number (12) fit, both statements (20) don't.
        var (kept, evicted) = await Memoire.Build(system, history, "", Count, 40, 0);
        Assert.Equal(new[] { system, history[0], history[4] }, kept);
        Assert.Equal(1, evicted);

        var huge = new Message("user", string.Join(" ", Enumerable.Repeat("mot", 200)) + " ?");
        (kept, _) = await Memoire.Build(system, history.Append(huge).ToList(), "", Count, 40, 0);
        Assert.Equal(huge, kept[^1]);
    }
}
