using SharpDocs.Models;
using SharpDocs.Services;

namespace SharpDocs.Tests;

/// <summary>
/// One host is shared by every test in SiteTests, so those tests must only read from it.
/// </summary>
public sealed class SiteFixture : IAsyncLifetime
{
    public DocsHost Host { get; private set; } = null!;
    public async Task InitializeAsync() => Host = await DocsHost.StartAsync(DocsHost.Site);
    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

public sealed class SiteTests(SiteFixture fixture) : IClassFixture<SiteFixture>
{
    private DocsHost Host => fixture.Host;

    [Fact]
    public async Task Health_answers_healthy()
    {
        var (status, body, _) = await Host.GetAsync("/health");
        Assert.Equal((200, "Healthy"), (status, body));
    }

    [Fact]
    public async Task Root_redirects_to_the_default_locale_or_the_cookie_locale()
    {
        Assert.Equal("/en", (await Host.GetAsync("/")).Location);
        Assert.Equal("/sv", (await Host.GetAsync("/", "sharpdocs_locale=sv")).Location);
        // A cookie naming an unknown locale is ignored, not followed.
        Assert.Equal("/en", (await Host.GetAsync("/", "sharpdocs_locale=de")).Location);
    }

    [Fact]
    public async Task Locale_root_renders_the_index_page()
    {
        var (status, body, _) = await Host.GetAsync("/en");
        Assert.Equal(200, status);
        Assert.Contains("Welcome home.", body);
    }

    [Fact]
    public async Task Page_renders_in_the_layout_with_sidebar_headings_and_locale_links()
    {
        var (status, body, _) = await Host.GetAsync("/en/getting-started/example");
        Assert.Equal(200, status);
        Assert.Contains("<h1>Example page</h1>", body);
        Assert.Contains("<strong>Docs</strong>", body);
        Assert.Contains("""<a href="https://example.com/repo">Source</a>""", body);
        Assert.Contains("""<a href="/en/getting-started/example" class="active" aria-current="page">Example</a>""", body);
        Assert.Contains("""<a href="/en/index">Home</a>""", body);
        Assert.Contains("""<a href="#install">Install</a>""", body);
        Assert.Contains("""<a href="#configure">Configure</a>""", body);
        Assert.Contains("""<a href="/en/index">home</a>""", body);
        // Placeholder links resolve to the locale base, and no raw placeholder may be left in the
        // output.
        Assert.Contains("""<a href="/en/">back</a>""", body);
        Assert.DoesNotContain(DocsParser.LocaleBasePlaceholder, body);
    }

    [Fact]
    public async Task Unknown_slug_is_404()
    {
        Assert.Equal(404, (await Host.GetAsync("/en/no-such-page")).Status);
    }

    [Fact]
    public async Task Unknown_locale_redirects_to_the_default_keeping_path_and_query()
    {
        var (status, _, location) = await Host.GetAsync("/de/getting-started/example?x=1");
        Assert.Equal((302, "/en/getting-started/example?x=1"), (status, location));
    }

    [Fact]
    public async Task Swedish_pages_use_variants_overlay_and_switcher_and_remember_the_locale()
    {
        // Goes through the client directly so the response headers can be read.
        using var response = await Host.Client.GetAsync("/sv");
        var body = await response.Content.ReadAsStringAsync();
        Assert.Contains("Välkommen hem", body);
        Assert.Contains("<strong>Dokument</strong>", body);
        Assert.Contains(">Hem</a>", body);
        Assert.Contains(">Start</h4>", body);
        Assert.Contains("""<a href="/en/index">English</a>""", body);
        Assert.Contains(">Svenska</a>", body);
        // Serving a locale sets the locale cookie exactly once.
        Assert.Contains("sharpdocs_locale=sv", Assert.Single(response.Headers.GetValues("Set-Cookie")));

        // A page without its own .sv.md is served in sv from the canonical file.
        var (status, page, _) = await Host.GetAsync("/sv/getting-started/example");
        Assert.Equal(200, status);
        Assert.Contains("""<a href="/sv/index">home</a>""", page);
    }

    [Theory]
    [InlineData("content/site.json")]
    [InlineData("content/getting-started/example.md")]
    public async Task A_broken_docs_root_degrades_the_project_but_the_host_starts(string removed)
    {
        // Removing either a single page or site.json is enough to make the whole project unusable.
        var files = DocsHost.Site.Where(f => f.Key != removed).ToDictionary();
        await using var host = await DocsHost.StartAsync(files);
        Assert.Equal(200, (await host.GetAsync("/health")).Status);
        // The host still starts and stays healthy, but the project's routes answer 404.
        Assert.Equal(404, (await host.GetAsync("/")).Status);
        Assert.Equal(404, (await host.GetAsync("/en")).Status);
    }
}

public sealed class ProjectRegistryRuleTests
{
    [Theory]
    [InlineData("page.sv.md", "page", "sv")]
    [InlineData("1.5-serpent-hills.md", "1.5-serpent-hills", null)]
    [InlineData("guide/index.md", "guide", null)]
    [InlineData("guide/index.sv.md", "guide", "sv")]
    public void ClassifyFile_reads_the_slug_and_a_known_locale_suffix(string file, string slug, string? locale)
    {
        // Made absolute so the file's path can be taken relative to the root. No files need to
        // exist.
        var root = Path.GetFullPath("docs");
        // A suffix counts as a locale only if it is in the given list. That is why
        // "1.5-serpent-hills" keeps its dot, and why index.md takes its folder's name.
        var (actualSlug, actualLocale, _) = ProjectRegistry.ClassifyFile(root, Path.Combine(root, file), ["en", "sv"]);
        Assert.Equal((slug, locale), (actualSlug, actualLocale));
    }

    [Fact]
    public void MergeContent_lets_a_non_empty_overlay_value_win()
    {
        var baseContent = new LocaleContent
        {
            Title = "Base",
            Description = "Base description",
            Sidebar = [new SidebarGroup { Label = "Group", Items = [new SidebarItem { Label = "One", Slug = "one" }] }],
        };
        var overlay = new LocaleContent
        {
            Title = "Overlay",
            Sidebar = [new SidebarGroup { Label = "", Items = [new SidebarItem { Label = "Ett" }] }],
        };

        var merged = ProjectRegistry.MergeContent(baseContent, overlay);

        Assert.Equal(("Overlay", "Base description"), (merged.Title, merged.Description));
        Assert.Equal("Group", merged.Sidebar[0].Label);
        Assert.Equal(("Ett", "one"), (merged.Sidebar[0].Items[0].Label, merged.Sidebar[0].Items[0].Slug));
        // Even with no overlay the result holds copies, so changing it never alters the base.
        Assert.NotSame(baseContent.Sidebar[0], ProjectRegistry.MergeContent(baseContent, null).Sidebar[0]);
    }

    [Fact]
    public void Invalid_front_matter_still_renders_the_body()
    {
        var pipeline = new Markdig.MarkdownPipelineBuilder().Build();
        // The front matter cannot be parsed, so the title is null, yet the body still renders.
        var parsed = DocsParser.Parse("---\ntitle: [unclosed\n---\nBody text", pipeline);
        Assert.Null(parsed.Title);
        Assert.Contains("Body text", parsed.Html);
    }
}
