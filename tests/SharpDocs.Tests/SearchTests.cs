namespace SharpDocs.Tests;

public sealed class SearchTests
{
    private static Dictionary<string, string> Files() => new(DocsHost.Site)
    {
        ["content/getting-started/example.md"] = "---\ntitle: Example page\n---\nA page about install steps.\n\n## Install\n\nMore text.",
        ["content/install.md"] = "---\ntitle: Install guide\n---\nHow to install the library.",
        ["content/other.md"] = "Nothing related here.",
    };

    [Fact]
    public async Task Query_lists_matching_pages_best_first_with_a_snippet()
    {
        await using var host = await DocsHost.StartAsync(Files());
        var (status, body, _) = await host.GetAsync("/en/search?q=install+steps");
        Assert.Equal(200, status);
        Assert.Contains("""<a href="/en/getting-started/example">Example page</a>""", body);
        // Install guide holds "install" but not "steps", so a page must match every word.
        Assert.DoesNotContain("Install guide", body);

        (_, body, _) = await host.GetAsync("/en/search?q=Install");
        var title = body.IndexOf(">Install guide</a>", StringComparison.Ordinal);
        var heading = body.IndexOf(">Example page</a>", StringComparison.Ordinal);
        // Both pages contain "Install", so only the rank decides their order.
        Assert.True(title > 0 && heading > title, "a title match ranks above a heading match");
        Assert.Contains("How to install the library.", body);
        Assert.DoesNotContain(">other</a>", body);
    }

    [Fact]
    public async Task Empty_query_unknown_word_and_per_locale_search()
    {
        await using var host = await DocsHost.StartAsync(Files());

        var (status, body, _) = await host.GetAsync("/en/search?q=");
        Assert.Equal(200, status);
        Assert.Contains("name=\"q\"", body);
        // An empty query shows just the form, with neither results nor the no-match message.
        Assert.DoesNotContain("class=\"results\"", body);
        Assert.DoesNotContain("No pages match", body);

        Assert.Contains("No pages match", (await host.GetAsync("/en/search?q=zyzzyva")).Body);
        // The query is UTF-8 percent-encoded. The word is only in the Swedish index page, so each
        // locale searches only its own pages.
        Assert.Contains("""<a href="/sv/index">""", (await host.GetAsync("/sv/search?q=sm%C3%B6rg%C3%A5sbord")).Body);
        Assert.Contains("No pages match", (await host.GetAsync("/en/search?q=sm%C3%B6rg%C3%A5sbord")).Body);
        Assert.Equal("/en/search?q=x", (await host.GetAsync("/de/search?q=x")).Location);
    }
}
