/*
 * Integration tests that start one DocsHost as an upstream feed and a second host pointing at it,
 * then compare the second host's responses. The first test checks that versions, nuspecs, package
 * bytes, registration leaves, search and autocomplete merge local and upstream packages, with
 * local entries first. It also checks that a stopped upstream yields a 404 and a logged URL. The
 * second test checks a MaxTake cap, and that an unreachable upstream is left out.
 */
using System.Text.Json;

namespace SharpDocs.Tests;

public sealed class UpstreamTests
{
    private static async Task<string[]> IdsAsync(DocsHost host, string path)
    {
        // The helper takes its ids from the "data" array of the response. It accepts entries that
        // are plain strings as well as objects with an "id", so search and autocomplete share one
        // helper.
        var data = JsonDocument.Parse(await host.Client.GetStringAsync(path)).RootElement.GetProperty("data");
        return data.EnumerateArray().Select(d => d.ValueKind == JsonValueKind.String ? d.GetString()! : d.GetProperty("id").GetString()!).ToArray();
    }

    [Fact]
    public async Task A_host_serves_its_upstreams_packages_after_its_own()
    {
        await using var upstream = await DocsHost.StartAsync(
            FeedTests.Packages("artifacts", "Acme.Core 1.0.0 upstream core", "Acme.Core 2.0.0 upstream core", "Acme.Remote 1.0.0 remote"));
        await using var host = await DocsHost.StartAsync(
            FeedTests.Packages("artifacts", "Acme.Core 1.0.0 local core"),
            new Dictionary<string, string?> { ["SharpDocs:Upstreams:0:Url"] = upstream.Url + "/v3/index.json" });

        // Local 1.0.0 and upstream 1.0.0 and 2.0.0 merge into one sorted list, and the duplicate
        // 1.0.0 appears only once.
        Assert.Equal("""{"versions":["1.0.0","2.0.0"]}""", (await host.GetAsync("/v3/flatcontainer/acme.core/index.json")).Body);
        // Both feeds hold 1.0.0, and the host's own nuspec wins.
        Assert.Contains("local core", (await host.GetAsync("/v3/flatcontainer/acme.core/1.0.0/acme.core.nuspec")).Body);
        Assert.Contains("remote", (await host.GetAsync("/v3/flatcontainer/acme.remote/1.0.0/acme.remote.nuspec")).Body);

        var remote = await upstream.Client.GetByteArrayAsync("/v3/flatcontainer/acme.remote/1.0.0/acme.remote.1.0.0.nupkg");
        // A package that only the upstream has is passed through byte for byte.
        Assert.Equal(remote, await host.Client.GetByteArrayAsync("/v3/flatcontainer/acme.remote/1.0.0/acme.remote.1.0.0.nupkg"));

        var registration = JsonDocument.Parse((await host.GetAsync("/v3/registration/acme.core/index.json")).Body).RootElement;
        var leaves = registration.GetProperty("items")[0].GetProperty("items").EnumerateArray()
            .Select(l => l.GetProperty("catalogEntry").GetProperty("description").GetString());
        // The local 1.0.0 leaf replaces the upstream one, and the upstream-only 2.0.0 leaf follows
        // it.
        Assert.Equal(["local core", "upstream core"], leaves);

        Assert.Equal(["Acme.Core", "Acme.Remote"], await IdsAsync(host, "/v3/search?q=acme"));
        Assert.Contains("local core", (await host.GetAsync("/v3/search?q=core")).Body);
        Assert.Equal(["Acme.Core", "Acme.Remote"], await IdsAsync(host, "/v3/autocomplete?q=acme"));

        // A failed upstream request is logged with the URL that was requested.
        await upstream.StopAsync();
        // Acme.Remote exists only upstream, so once the upstream is stopped its version index is
        // not found.
        Assert.Equal(404, (await host.GetAsync("/v3/flatcontainer/acme.remote/index.json")).Status);
        Assert.Contains($"Upstream versions fetch failed for acme.remote ({upstream.Url}/v3/flatcontainer/acme.remote/index.json)",
            host.Logs.GetSnapshot().Select(l => l.Message));
    }

    [Fact]
    public async Task MaxTake_caps_an_upstream_and_an_unreachable_one_is_left_out()
    {
        await using var upstream = await DocsHost.StartAsync(
            FeedTests.Packages("artifacts", "Up.A 1.0.0 a", "Up.B 1.0.0 b", "Up.C 1.0.0 c"));
        var index = upstream.Url + "/v3/index.json";

        await using (var capped = await DocsHost.StartAsync(DocsHost.Site,
            new Dictionary<string, string?> { ["SharpDocs:Upstreams:0:Url"] = index, ["SharpDocs:Upstreams:0:MaxTake"] = "2" }))
        {
            // The upstream holds three matches, but MaxTake 2 limits it to two even though
            // take=10.
            Assert.Equal(["Up.A", "Up.B"], await IdsAsync(capped, "/v3/search?q=up&take=10"));
            Assert.Equal(["Up.A", "Up.B"], await IdsAsync(capped, "/v3/autocomplete?q=up&take=10"));
        }

        // Port 9 is configured as an unreachable upstream. The code-added upstream has maxTake 0.
        await using var host = await DocsHost.StartAsync(FeedTests.Packages("artifacts", "Own.Lib 1.0.0 own"),
            new Dictionary<string, string?> { ["SharpDocs:Upstreams:0:Url"] = "http://127.0.0.1:9/v3/index.json" },
            sharpDocs => sharpDocs.AddUpstream(index, maxTake: 0));

        Assert.Equal(["Own.Lib"], await IdsAsync(host, "/v3/search?q="));
        Assert.Equal(["Own.Lib"], await IdsAsync(host, "/v3/autocomplete?q="));
        // maxTake 0 keeps Up.C out of the search results, but its versions are still served from
        // the upstream.
        Assert.Equal("""{"versions":["1.0.0"]}""", (await host.GetAsync("/v3/flatcontainer/up.c/index.json")).Body);
        // A page still renders while one upstream cannot be reached.
        Assert.Equal(200, (await host.GetAsync("/en")).Status);
    }
}
