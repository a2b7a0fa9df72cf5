using SharpDocs.Models;

namespace SharpDocs.Services;

/// <summary>
/// One locale's docs search, built once from that locale's pages: each query word is
/// looked up in the page title, its headings and its text.
/// </summary>
public sealed class SearchIndex
{
    private const int SnippetLength = 160;

    private readonly List<(DocPage Page, string Headings)> _pages;

    public SearchIndex(DocsIndex docs)
    {
        _pages = docs.AllPages.Select(p => (p, string.Join(" ", p.Headings.Select(h => h.Text)))).ToList();
    }

    /// <summary>
    /// The pages holding every word of <paramref name="query"/>, best first: a word in the
    /// title ranks above one in a heading, which ranks above one in the text.
    /// </summary>
    public IReadOnlyList<SearchResult> Query(string? query)
    {
        var words = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];

        var scored = new List<(SearchResult Result, int Score)>();
        foreach (var (page, headings) in _pages)
        {
            var score = 0;
            foreach (var word in words)
            {
                var wordScore = Has(page.Title, word) ? 100 : Has(headings, word) ? 10 : Has(page.RawText, word) ? 1 : 0;
                if (wordScore == 0) { score = 0; break; }
                score += wordScore;
            }
            if (score > 0)
                scored.Add((new SearchResult(page, Snippet(page.RawText, words)), score));
        }

        return scored
            .OrderByDescending(s => s.Score)
            .ThenBy(s => s.Result.Page.Title, StringComparer.OrdinalIgnoreCase)
            .Select(s => s.Result)
            .ToList();
    }

    private static bool Has(string text, string word) => text.Contains(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>Text around the first match of any word, or the start of the text when only the title matched.</summary>
    private static string Snippet(string text, string[] words)
    {
        var first = words.Select(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase))
            .Where(i => i >= 0)
            .DefaultIfEmpty(0)
            .Min();
        var start = Math.Max(0, first - SnippetLength / 3);
        var length = Math.Min(SnippetLength, text.Length - start);
        var snippet = text.Substring(start, length).Trim();
        return (start > 0 ? "…" : "") + snippet + (start + length < text.Length ? "…" : "");
    }
}

/// <summary>One matching page and a short piece of its text.</summary>
public sealed record SearchResult(DocPage Page, string Snippet);
