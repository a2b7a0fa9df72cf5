/*
 * Reads packages from an upstream NuGet v3 feed over HTTP, using the flat-container, registration,
 * search and autocomplete endpoints it is given. Each public method returns an empty result or
 * null when its endpoint is not configured or the response is unsuccessful. On any exception it
 * logs a warning and returns an empty, null or partial result instead of throwing. JSON responses
 * go through FetchJsonAsync and are parsed by UpstreamJsonParser, while the nupkg is streamed back
 * to the caller together with its HTTP response. Each request creates its own client from the
 * factory and sets that client's timeout.
 */
using System.Net.Http;
using System.Text.Json;
using SharpDocs.Services;
using SharpDocs.NuGet.Domain;
using SharpDocs.NuGet.Streaming;
using Microsoft.Extensions.Logging;

namespace SharpDocs.NuGet.Sources;

public sealed class UpstreamHttpSource(
    UpstreamEndpoints endpoints,
    IHttpClientFactory httpFactory,
    TimeSpan timeout,
    ILogger log) : INuGetSource
{
    private readonly UpstreamEndpoints _endpoints = endpoints;
    private readonly IHttpClientFactory _httpFactory = httpFactory;
    private readonly TimeSpan _timeout = timeout;
    private readonly ILogger _log = log;

    public async Task<IReadOnlyList<string>> GetVersionsAsync(string id, CancellationToken ct)
    {
        // FlatContainer is joined to the id with no separator, so it has to end with its own
        // slash. An unconfigured endpoint yields an empty list without making any request.
        if (_endpoints.FlatContainer == null) return Array.Empty<string>();

        string lowerId = id.ToLowerInvariant();
        string url = _endpoints.FlatContainer + lowerId + "/index.json";

        try
        {
            using JsonDocument? doc = await FetchJsonAsync(url, ct);
            if (doc == null) return Array.Empty<string>();
            // A missing or non-array versions property is treated the same as an unknown package.
            if (!doc.RootElement.TryGetProperty("versions", out JsonElement versionsEl) || versionsEl.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();

            var list = new List<string>();
            foreach (JsonElement v in versionsEl.EnumerateArray())
            {
                string? s = v.GetString();
                // Null and blank entries are dropped rather than failing the whole list.
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            }
            return list.ToArray();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Upstream versions fetch failed for {Id} ({Url})", id, url);
            return Array.Empty<string>();
        }
    }

    public async Task<Stream?> OpenNupkgAsync(string id, string version, CancellationToken ct)
    {
        if (_endpoints.FlatContainer == null) return null;

        string lowerId = id.ToLowerInvariant();
        string lowerVersion = version.ToLowerInvariant();
        string url = _endpoints.FlatContainer + lowerId + "/" + lowerVersion + "/" + lowerId + "." + lowerVersion + ".nupkg";

        try
        {
            HttpClient client = _httpFactory.CreateClient();
            // The configured timeout is not applied here. Only ct can end the request while the
            // headers and the stream are being obtained.
            client.Timeout = Timeout.InfiniteTimeSpan;
            HttpResponseMessage resp = await client.SendAsync(
                new HttpRequestMessage(HttpMethod.Get, url),
                HttpCompletionOption.ResponseHeadersRead, ct);
            // On a failure status the response is disposed here, because no stream will take
            // ownership of it.
            if (!resp.IsSuccessStatusCode)
            {
                resp.Dispose();
                return null;
            }
            Stream raw = await resp.Content.ReadAsStreamAsync(ct);
            // With ResponseHeadersRead the body is still arriving when this method returns. The
            // response is therefore handed over with the stream instead of being disposed, since
            // disposing it would end the stream the caller is about to read.
            return new ResponseOwningStream(raw, resp);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Upstream nupkg fetch failed: {Url}", url);
            return null;
        }
    }

    public async Task<byte[]?> OpenNuspecAsync(string id, string version, CancellationToken ct)
    {
        if (_endpoints.FlatContainer == null) return null;

        string lowerId = id.ToLowerInvariant();
        string lowerVersion = version.ToLowerInvariant();
        // The nuspec sits beside the nupkg but is named by the id alone, without the version.
        string url = _endpoints.FlatContainer + lowerId + "/" + lowerVersion + "/" + lowerId + ".nuspec";

        try
        {
            using HttpClient client = _httpFactory.CreateClient();
            client.Timeout = _timeout;
            using HttpResponseMessage resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return null;
            // The whole nuspec is buffered in memory, unlike the nupkg, which is streamed.
            return await resp.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Upstream nuspec fetch failed: {Url}", url);
            return null;
        }
    }

    public async Task<IReadOnlyList<RegistrationLeaf>> GetRegistrationLeavesAsync(string id, CancellationToken ct)
    {
        if (_endpoints.Registration == null) return Array.Empty<RegistrationLeaf>();

        string lowerId = id.ToLowerInvariant();
        string url = _endpoints.Registration + lowerId + "/index.json";

        // result is declared outside the try so that leaves collected before an exception are
        // still returned.
        var result = new List<RegistrationLeaf>();

        try
        {
            using JsonDocument? doc = await FetchJsonAsync(url, ct);
            if (doc == null) return Array.Empty<RegistrationLeaf>();

            if (!doc.RootElement.TryGetProperty("items", out JsonElement itemsEl) ||
                itemsEl.ValueKind != JsonValueKind.Array)
                return Array.Empty<RegistrationLeaf>();

            // A registration index lists pages that either carry their leaves inline under items
            // or give only an @id URL to fetch. Inline items win when both are present. A page
            // whose fetch is unsuccessful is skipped and the remaining pages continue.
            foreach (JsonElement item in itemsEl.EnumerateArray())
            {
                if (item.TryGetProperty("items", out JsonElement inlineItemsEl) &&
                    inlineItemsEl.ValueKind == JsonValueKind.Array)
                {
                    AppendLeaves(inlineItemsEl, result);
                    continue;
                }

                if (item.TryGetProperty("@id", out JsonElement pageIdEl) &&
                    pageIdEl.ValueKind == JsonValueKind.String)
                {
                    using JsonDocument? pageDoc = await FetchJsonAsync(pageIdEl.GetString()!, ct);
                    if (pageDoc == null) continue;
                    if (pageDoc.RootElement.TryGetProperty("items", out JsonElement pageItemsEl) &&
                        pageItemsEl.ValueKind == JsonValueKind.Array)
                    {
                        AppendLeaves(pageItemsEl, result);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Upstream registration fetch failed for {Id} ({Url})", id, url);
        }

        return result.ToArray();
    }

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string? q, int skip, int take, CancellationToken ct)
    {
        if (_endpoints.Search == null) return Array.Empty<SearchHit>();

        // The upstream request always starts at zero and asks for skip + take hits; for example,
        // skip 20 and take 10 requests take=30. The returned list therefore includes the skipped
        // hits too, and a sum of zero or less makes no request.
        int upstreamTake = skip + take;
        if (upstreamTake <= 0) return Array.Empty<SearchHit>();

        // The query is escaped, a null query is sent as empty, and prerelease results are always
        // requested.
        string url = _endpoints.Search + "?q=" + Uri.EscapeDataString(q ?? "") +
                     "&skip=0&take=" + upstreamTake + "&prerelease=true";
        try
        {
            using JsonDocument? doc = await FetchJsonAsync(url, ct);
            if (doc == null) return Array.Empty<SearchHit>();
            if (!doc.RootElement.TryGetProperty("data", out JsonElement dataEl) ||
                dataEl.ValueKind != JsonValueKind.Array)
                return Array.Empty<SearchHit>();

            var list = new List<SearchHit>();
            foreach (JsonElement hit in dataEl.EnumerateArray())
            {
                // Hits without an id come back from the parser as null and are skipped here.
                SearchHit? parsed = UpstreamJsonParser.ParseSearchHit(hit);
                if (parsed != null) list.Add(parsed);
            }
            return list.ToArray();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Upstream search failed for q={Q}", q);
            return Array.Empty<SearchHit>();
        }
    }

    public async Task<IReadOnlyList<string>> AutocompleteAsync(string? q, int take, CancellationToken ct)
    {
        if (_endpoints.Autocomplete == null) return Array.Empty<string>();

        // Unlike search, this request has no skip, and take is passed through unchanged.
        string url = _endpoints.Autocomplete + "?q=" + Uri.EscapeDataString(q ?? "") + "&take=" + take;
        try
        {
            using JsonDocument? doc = await FetchJsonAsync(url, ct);
            if (doc == null) return Array.Empty<string>();
            if (!doc.RootElement.TryGetProperty("data", out JsonElement dataEl) ||
                dataEl.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();

            var list = new List<string>();
            foreach (JsonElement id in dataEl.EnumerateArray())
            {
                string? s = id.GetString();
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            }
            return list.ToArray();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Upstream autocomplete failed for q={Q}", q);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns null for an unsuccessful status and lets network and parse exceptions reach the
    /// caller's catch. The caller owns and disposes the returned document. The document is fully
    /// parsed before the stream, response and client are disposed.
    /// </summary>
    private async Task<JsonDocument?> FetchJsonAsync(string url, CancellationToken ct)
    {
        using HttpClient client = _httpFactory.CreateClient();
        client.Timeout = _timeout;
        using HttpResponseMessage resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode) return null;
        Stream s = await resp.Content.ReadAsStreamAsync(ct);
        await using (s)
        {
            return await JsonDocument.ParseAsync(s, default, ct);
        }
    }

    /// <summary>
    /// Used for both inline and fetched pages. Leaves the parser rejects are skipped, and the list
    /// keeps the order in which pages and leaves arrive.
    /// </summary>
    private static void AppendLeaves(JsonElement leavesEl, List<RegistrationLeaf> into)
    {
        foreach (JsonElement leaf in leavesEl.EnumerateArray())
        {
            RegistrationLeaf? parsed = UpstreamJsonParser.ParseLeaf(leaf);
            if (parsed != null) into.Add(parsed);
        }
    }
}
