/*
 * Wraps another source and caps how many results search and autocomplete may request, passing
 * every other call straight through to the inner source.
 */
using SharpDocs.NuGet.Domain;

namespace SharpDocs.NuGet.Sources;
/// <summary>Clamps search/autocomplete take.</summary>
public sealed class CappedSource : INuGetSource
{
    private readonly INuGetSource _inner;
    private readonly int _maxTake;
    
    public CappedSource(INuGetSource inner, int maxTake)
    {
        _inner = inner;
        // A negative limit becomes 0, which makes search and autocomplete return empty results
        // without calling the inner source.
        _maxTake = Math.Max(0, maxTake);
    }
    
    public Task<IReadOnlyList<string>> GetVersionsAsync(string id, CancellationToken ct)
        => _inner.GetVersionsAsync(id, ct);
    public Task<Stream?> OpenNupkgAsync(string id, string version, CancellationToken ct)
        => _inner.OpenNupkgAsync(id, version, ct);
    public Task<byte[]?> OpenNuspecAsync(string id, string version, CancellationToken ct)
        => _inner.OpenNuspecAsync(id, version, ct);
    public Task<IReadOnlyList<RegistrationLeaf>> GetRegistrationLeavesAsync(string id, CancellationToken ct)
        => _inner.GetRegistrationLeavesAsync(id, ct);
    
    public Task<IReadOnlyList<SearchHit>> SearchAsync(string q, int skip, int take, CancellationToken ct)
    {
        if (_maxTake == 0) return Task.FromResult<IReadOnlyList<SearchHit>>(Array.Empty<SearchHit>());
        // Example: with a limit of 50, a request for take 200 reaches the inner source as 50; skip
        // is forwarded unchanged.
        return _inner.SearchAsync(q, skip, Math.Min(take, _maxTake), ct);
    }
    public Task<IReadOnlyList<string>> AutocompleteAsync(string? q, int take, CancellationToken ct)
    {
        if (_maxTake == 0) return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        return _inner.AutocompleteAsync(q, Math.Min(take, _maxTake), ct);
    }
}
