using System.Text.RegularExpressions;

namespace Metis;

public sealed partial class Engine
{
    /// <summary>
    /// The tag SystemPrompt tells the model to write; group 1 is the query.
    /// </summary>
    static readonly Regex RequestedSearch = new("<recherche>(.*?)</recherche>", RegexOptions.Singleline);
    /// <summary>
    /// A line opening a turn as Render writes it: the model has started speaking for someone else.
    /// </summary>
    static readonly Regex TurnHeader = new(@"^### (User|Assistant|System)\b", RegexOptions.Multiline);

    /// <summary>
    /// Cuts the generated text where the model starts a turn of its own and trims it; a cut is
    /// reported through log when one is given.
    /// </summary>
    static string Censor(string text, Action<string>? log = null)
    {
        var header = TurnHeader.Match(text);
        if (!header.Success) return text.Trim();
        log?.Invoke($"Generated text cut at an invented turn ({header.Value}), {text.Length - header.Index} characters dropped");
        return text[..header.Index].Trim();
    }
}
