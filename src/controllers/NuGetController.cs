/*
 * Serves the NuGet V3 endpoints by asking the injected package source for data and handing it to
 * the protocol builders. A lookup that finds nothing answers 404: an empty version or leaf list,
 * or a null package stream or nuspec. Search and autocomplete answer 200 even with no matches.
 * Absolute URLs in the documents are built from the current request, so they follow the scheme,
 * host and path base the client used.
 */
namespace SharpDocs.Controllers;

using Microsoft.AspNetCore.Mvc;
using SharpDocs.NuGet.Protocol;
using SharpDocs.NuGet.Sources;

/// <summary>
/// The NuGet V3 feed under <c>/v3</c>: every document is read from the registered
/// <see cref="INuGetSource"/> (local artifacts first, then upstreams) and shaped by
/// <see cref="NuGetProtocol"/>.
/// </summary>
[Route("v3")]
public sealed class NuGetController : Controller
{
    private readonly INuGetSource _source;

    public NuGetController(INuGetSource source) => _source = source;

    private string BaseUrl => $"{Request.Scheme}://{Request.Host}{Request.PathBase}/v3";

    [HttpGet("index.json")]
    public IActionResult ServiceIndex() => Ok(NuGetProtocol.BuildServiceIndex(BaseUrl));

    [HttpGet("flatcontainer/{id}/index.json")]
    public async Task<IActionResult> Versions(string id, CancellationToken ct)
    {
        var versions = await _source.GetVersionsAsync(id, ct);
        return versions.Count == 0 ? NotFound() : Ok(NuGetProtocol.BuildFlatContainerVersions(versions));
    }

    [HttpGet("flatcontainer/{id}/{version}/{file}.nupkg")]
    public async Task<IActionResult> Nupkg(string id, string version, CancellationToken ct)
    {
        var stream = await _source.OpenNupkgAsync(id, version, ct);
        // The File result takes ownership of the stream and disposes it after the response is
        // written.
        return stream is null ? NotFound() : File(stream, "application/octet-stream");
    }

    [HttpGet("flatcontainer/{id}/{version}/{file}.nuspec")]
    public async Task<IActionResult> Nuspec(string id, string version, CancellationToken ct)
    {
        var bytes = await _source.OpenNuspecAsync(id, version, ct);
        return bytes is null ? NotFound() : File(bytes, "application/xml");
    }

    [HttpGet("registration/{id}/index.json")]
    public async Task<IActionResult> Registration(string id, CancellationToken ct)
    {
        var leaves = await _source.GetRegistrationLeavesAsync(id, ct);
        return leaves.Count == 0 ? NotFound() : Ok(NuGetProtocol.BuildRegistration(id, leaves, BaseUrl));
    }

    [HttpGet("search")]
    public async Task<IActionResult> Search(string? q, int skip = 0, int take = 20, CancellationToken ct = default)
    {
        // Fetch every match (up to NuGet's take limit of 1000, which upstreams enforce) so
        // totalHits counts them all; the page is cut here.
        var all = await _source.SearchAsync(q ?? "", 0, Math.Max(1000, skip + take), ct);
        // For example, skip 20 and take 20 return matches 21 to 40 of all, while all.Count still
        // supplies totalHits.
        var hits = all.Skip(skip).Take(take).ToArray();
        return Ok(NuGetProtocol.BuildSearch(hits, all.Count, BaseUrl));
    }

    [HttpGet("autocomplete")]
    public async Task<IActionResult> Autocomplete(string? q, int take = 20, CancellationToken ct = default)
    {
        var ids = await _source.AutocompleteAsync(q, take, ct);
        // Here totalHits is the number of ids returned, not a separate count of every match.
        return Ok(NuGetProtocol.BuildAutocomplete(ids, ids.Count));
    }
}
