using System.IO.Compression;
using System.Text.Json;

namespace SharpDocs.Tests;

public sealed class FeedTests
{
    /// <summary>
    /// Starts from a copy of DocsHost.Site so callers can add or overwrite entries without touching
    /// the shared set. Each metadata string is stored as the file's text and named by its text up
    /// to the last space, so "Acme.Tools 2.0.0 tools" becomes "artifacts/Acme.Tools.2.0.0.nupkg". A
    /// repeated name overwrites the earlier entry.
    /// </summary>
    public static Dictionary<string, string> Packages(string folder, params string[] packages)
    {
        var files = new Dictionary<string, string>(DocsHost.Site);
        foreach (var metadata in packages)
            files[$"{folder}/{metadata.Replace(' ', '.')[..metadata.LastIndexOf(' ')]}.nupkg"] = metadata;
        return files;
    }

    /// <summary>
    /// Checks for 200 before parsing, so a failing route reports its status instead of a JSON parse
    /// error.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(DocsHost host, string path)
    {
        var (status, body, _) = await host.GetAsync(path);
        Assert.Equal(200, status);
        return JsonDocument.Parse(body).RootElement;
    }

    [Fact]
    public async Task Feed_serves_the_artifacts_folder_over_NuGet_V3()
    {
        await using var host = await DocsHost.StartAsync(
            Packages("artifacts", "Acme.Core 1.0.0 core one", "Acme.Core 1.1.0 core two", "Acme.Tools 2.0.0 tools"));

        var index = await JsonAsync(host, "/v3/index.json");
        Assert.Equal("3.0.0", index.GetProperty("version").GetString());
        Assert.Contains(index.GetProperty("resources").EnumerateArray(), r =>
            r.GetProperty("@type").GetString() == "PackageBaseAddress/3.0.0"
            && r.GetProperty("@id").GetString() == host.Url + "/v3/flatcontainer/");

        var versions = await JsonAsync(host, "/v3/flatcontainer/acme.core/index.json");
        Assert.Equal(["1.0.0", "1.1.0"], versions.GetProperty("versions").EnumerateArray().Select(v => v.GetString()));
        Assert.Equal(404, (await host.GetAsync("/v3/flatcontainer/nope/index.json")).Status);

        var bytes = await host.Client.GetByteArrayAsync("/v3/flatcontainer/acme.core/1.1.0/acme.core.1.1.0.nupkg");
        // Only the nuspec is packed, and it keeps the id's original casing even though the route
        // is lowercase.
        using (var zip = new ZipArchive(new MemoryStream(bytes)))
            Assert.Equal("Acme.Core.nuspec", Assert.Single(zip.Entries).FullName);
        Assert.Equal(404, (await host.GetAsync("/v3/flatcontainer/acme.core/9.0.0/acme.core.9.0.0.nupkg")).Status);
        Assert.Contains("<description>core two</description>", (await host.GetAsync("/v3/flatcontainer/acme.core/1.1.0/acme.core.nuspec")).Body);

        var page = (await JsonAsync(host, "/v3/registration/acme.core/index.json")).GetProperty("items")[0];
        // Both versions fall in one page, with lower and upper as its ends.
        Assert.Equal(("1.0.0", "1.1.0", 2), (page.GetProperty("lower").GetString(), page.GetProperty("upper").GetString(), page.GetProperty("count").GetInt32()));
        // Leaves run in ascending version order, so index 1 is 1.1.0.
        var entry = page.GetProperty("items")[1].GetProperty("catalogEntry");
        Assert.Equal("core two", entry.GetProperty("description").GetString());
        var dependency = entry.GetProperty("dependencyGroups")[0];
        Assert.Equal("net10.0", dependency.GetProperty("targetFramework").GetString());
        Assert.Equal("[1.0.0, )", dependency.GetProperty("dependencies")[0].GetProperty("range").GetString());
        Assert.Equal(404, (await host.GetAsync("/v3/registration/nope/index.json")).Status);

        var search = await JsonAsync(host, "/v3/search?q=tools");
        var hit = Assert.Single(search.GetProperty("data").EnumerateArray());
        Assert.Equal(("Acme.Tools", "2.0.0"), (hit.GetProperty("id").GetString(), hit.GetProperty("version").GetString()));
        var paged = await JsonAsync(host, "/v3/search?q=acme&skip=1&take=1");
        // totalHits counts every match before skip and take: two ids match "acme", but only one
        // row comes back.
        Assert.Equal((1, 2), (paged.GetProperty("data").GetArrayLength(), paged.GetProperty("totalHits").GetInt32()));

        var autocomplete = await JsonAsync(host, "/v3/autocomplete?q=acme&take=1");
        // With take=1 only the first id is left.
        Assert.Equal(["Acme.Core"], autocomplete.GetProperty("data").EnumerateArray().Select(v => v.GetString()));
    }

    [Fact]
    public async Task Manifest_lists_each_projects_own_packages()
    {
        var files = Packages("content/alpha/artifacts", "Alpha.Lib 1.0.0 a", "Alpha.Lib 1.10.0 a", "Alpha.Lib 1.2.0 a");
        // Only the .nupkg entries are copied. The site files from this second Packages call would
        // land under the content root, not under beta.
        foreach (var (path, text) in Packages("content/beta/out", "Beta.Lib 3.0.0 b").Where(f => f.Key.EndsWith(".nupkg")))
            files[path] = text;
        // Beta's text starts with a comma so it can be spliced after defaultLocale. Alpha gets
        // nothing and uses its default artifacts folder.
        foreach (var (dir, artifacts) in new[] { ("alpha", ""), ("beta", """, "artifacts": "out" """) })
        {
            files[$"content/{dir}/sharpdocs.json"] = $$"""{ "locales": ["en"], "defaultLocale": "en"{{artifacts}} }""";
            files[$"content/{dir}/site.json"] = """{ "sidebar": [] }""";
            files[$"content/{dir}/index.md"] = "Home";
        }
        files["content/sharpdocs.json"] = """{ "projects": [ { "id": "alpha", "path": "alpha" }, { "id": "beta", "path": "beta" } ] }""";
        await using var host = await DocsHost.StartAsync(files);

        // The packages are given as 1.0.0, 1.10.0, 1.2.0, so a text sort would put 1.10.0 second.
        Assert.Equal("""[{"id":"Alpha.Lib","versions":["1.0.0","1.2.0","1.10.0"]}]""", (await host.GetAsync("/docs/alpha/packages")).Body);
        // Versions order by number, not as text, in the feed too.
        Assert.Equal("1.10.0", (await JsonAsync(host, "/v3/search?q=alpha")).GetProperty("data")[0].GetProperty("version").GetString());
        Assert.Equal("""{"versions":["1.0.0","1.2.0","1.10.0"]}""", (await host.GetAsync("/v3/flatcontainer/alpha.lib/index.json")).Body);
        Assert.Equal("1.10.0", (await JsonAsync(host, "/v3/registration/alpha.lib/index.json")).GetProperty("items")[0].GetProperty("upper").GetString());
        Assert.Equal("""[{"id":"Beta.Lib","versions":["3.0.0"]}]""", (await host.GetAsync("/docs/beta/packages")).Body);
        Assert.Equal(404, (await host.GetAsync("/docs/nope/packages")).Status);
        // With no query the feed lists every project's packages together: Alpha.Lib and Beta.Lib.
        Assert.Equal(2, (await JsonAsync(host, "/v3/search")).GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task Single_project_manifest_and_no_feed_without_packages()
    {
        await using (var host = await DocsHost.StartAsync(Packages("artifacts", "Acme.Core 1.0.0 core")))
            Assert.Equal("""[{"id":"Acme.Core","versions":["1.0.0"]}]""", (await host.GetAsync("/packages")).Body);

        // sharpdocs.json's artifacts is relative to the docs root, not the content root.
        var files = Packages("content/pkgs", "Acme.Core 2.0.0 core");
        // Every " }" gets the property, so this relies on the site's config holding exactly one.
        files["content/sharpdocs.json"] = files["content/sharpdocs.json"].Replace(" }", """, "artifacts": "pkgs" }""");
        await using (var host = await DocsHost.StartAsync(files))
            Assert.Equal("""[{"id":"Acme.Core","versions":["2.0.0"]}]""", (await host.GetAsync("/packages")).Body);

        // With no packages anywhere there is neither a feed nor a manifest, but the docs still
        // serve.
        await using (var host = await DocsHost.StartAsync(DocsHost.Site))
        {
            var (status, body, _) = await host.GetAsync("/v3/index.json");
            Assert.NotEqual(200, status);
            Assert.DoesNotContain("resources", body);
            Assert.NotEqual(200, (await host.GetAsync("/packages")).Status);
            Assert.Equal(200, (await host.GetAsync("/en")).Status);
        }
    }
}
