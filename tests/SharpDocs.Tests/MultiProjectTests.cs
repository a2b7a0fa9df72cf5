namespace SharpDocs.Tests;

public sealed class MultiProjectTests
{
    /// <summary>
    /// Both locales exist in every project and only the default differs. The root-relative link in
    /// the page checks that links are rewritten into the project's and locale's base.
    /// </summary>
    private static Dictionary<string, string> Project(string dir, string defaultLocale, string page) => new()
    {
        [$"content/{dir}/sharpdocs.json"] = $$"""{ "locales": ["en", "sv"], "defaultLocale": "{{defaultLocale}}" }""",
        [$"content/{dir}/site.json"] = $$"""{ "title": "{{dir}} docs", "sidebar": [ { "label": "{{dir}} group", "items": [ { "label": "{{dir}} page", "slug": "{{page}}" } ] } ] }""",
        [$"content/{dir}/{page}.md"] = $"{dir} text, see [home](/{page}).",
    };

    private static Task<DocsHost> StartAsync(string projects, params Dictionary<string, string>[] folders)
    {
        // ToDictionary throws on a repeated path, so the folders must not share files.
        var files = folders.SelectMany(f => f).ToDictionary();
        files["content/sharpdocs.json"] = $$"""{ "title": "All projects", "projects": [ {{projects}} ] }""";
        return DocsHost.StartAsync(files);
    }

    [Fact]
    public async Task Picker_project_redirect_and_pages_each_in_their_own_project()
    {
        await using var host = await StartAsync(
            """{ "id": "alpha", "path": "alpha" }, { "id": "beta", "path": "beta" }, { "id": "broken", "path": "missing" }""",
            Project("alpha", "en", "guide/intro"), Project("beta", "sv", "index"));

        var (_, picker, _) = await host.GetAsync("/");
        Assert.Contains("""<a href="/docs/alpha">alpha</a>""", picker);
        Assert.Contains("""<a href="/docs/beta">beta</a>""", picker);
        // A project whose path is missing stays listed as plain text with no link, and its routes
        // answer 404.
        Assert.Contains("<span>broken</span>", picker);
        Assert.DoesNotContain("/docs/broken\"", picker);

        Assert.Equal("/docs/alpha/en", (await host.GetAsync("/docs/alpha")).Location);
        Assert.Equal("/docs/beta/sv", (await host.GetAsync("/docs/beta")).Location);
        // The locale cookie overrides the project's own default locale.
        Assert.Equal("/docs/beta/en", (await host.GetAsync("/docs/beta", "sharpdocs_locale=en")).Location);
        Assert.Equal(404, (await host.GetAsync("/docs/broken")).Status);
        Assert.Equal(404, (await host.GetAsync("/docs/broken/en/index")).Status);
        Assert.Equal(404, (await host.GetAsync("/docs/nope")).Status);

        var (status, page, _) = await host.GetAsync("/docs/alpha/sv/guide/intro");
        Assert.Equal(200, status);
        Assert.Contains("<strong>alpha docs</strong>", page);
        Assert.Contains("""<a href="/docs/alpha/sv/guide/intro" class="active" aria-current="page">alpha page</a>""", page);
        Assert.Contains("""<a href="/docs/alpha/sv/guide/intro">home</a>""", page);
        Assert.Contains("""<a href="/docs/alpha/en/guide/intro">English</a>""", page);
        // Nothing from the other project may show up in this page.
        Assert.DoesNotContain("beta", page);
        // An unknown locale falls back to this project's default and keeps the rest of the path
        // and the query.
        Assert.Equal("/docs/alpha/en/guide/intro?x=1", (await host.GetAsync("/docs/alpha/de/guide/intro?x=1")).Location);
    }

    [Fact]
    public async Task One_usable_project_makes_the_root_redirect_to_it()
    {
        await using var host = await StartAsync("""{ "id": "alpha", "path": "alpha" }""", Project("alpha", "en", "index"));
        // With a single project the picker is skipped.
        Assert.Equal("/docs/alpha/en", (await host.GetAsync("/")).Location);
    }

    [Fact]
    public async Task Project_ids_are_sanitized_reserved_deduplicated_and_rejected_when_empty()
    {
        // "My Proj!" and "MYPROJ" both become "myproj", and the first one keeps it. "!!!" becomes
        // empty and is dropped. "search" is listed with its error.
        await using var host = await StartAsync(
            """
            { "id": "My Proj!", "path": "alpha" }, { "id": "search", "path": "alpha" },
            { "id": "MYPROJ", "path": "beta" }, { "id": "!!!", "path": "beta" }, { "id": "beta", "path": "beta" }
            """,
            Project("alpha", "en", "index"), Project("beta", "en", "index"));

        var (_, picker, _) = await host.GetAsync("/");
        Assert.Contains("""<a href="/docs/myproj">myproj</a>""", picker);
        Assert.Contains("<span>search</span> <em>Project id &#x27;search&#x27; is reserved.</em>", picker);
        // Counts the list items: myproj, search and beta. The duplicate and the empty id add none.
        Assert.Equal(3, picker.Split("<li>").Length - 1);
        // The first claimant of "myproj" points at alpha.
        Assert.Contains("alpha text", (await host.GetAsync("/docs/myproj/en")).Body);
        Assert.Contains("beta text", (await host.GetAsync("/docs/beta/en")).Body);
    }
}
