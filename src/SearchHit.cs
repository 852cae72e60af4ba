/*
 * Holds one search result: title, trimmed extract, and link or empty.
 */
namespace Metis;

public record SearchHit(string Title, string Extract, string Url);
