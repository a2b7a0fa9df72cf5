/*
 * Presents several sources as one: list-style queries (versions, registration leaves, search,
 * autocomplete) go to every source at once and are merged with a case-insensitive seen-set, while
 * package and nuspec fetches try the sources one at a time and stop at the first non-null result.
 * Task.WhenAll returns results in source order rather than completion order, so the merge loops
 * keep list position as the priority.
 */
using SharpDocs.NuGet.Domain;

namespace SharpDocs.NuGet.Sources;
/// <summary>
/// Queries multiple sources, merges and deduplicates results.
/// The first source in the list wins on a conflict.
/// </summary>
public sealed class AggregateSource : INuGetSource
{
    private readonly IReadOnlyList<INuGetSource> _sources;
    
    public AggregateSource(IReadOnlyList<INuGetSource> sources)
    {
        // An empty list is rejected here; the list reference is stored as given, so the caller's
        // ordering decides priority.
        if (sources.Count == 0) throw new ArgumentException("At least one source required.", nameof(sources));
        _sources = sources;
    }
    
    public async Task<IReadOnlyList<string>> GetVersionsAsync(string id, CancellationToken ct)
    {
        // All sources run concurrently; if any one faults, awaiting WhenAll rethrows and no merged
        // list is produced.
        var lists = await Task.WhenAll(_sources.Select(s => s.GetVersionsAsync(id, ct)));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<string>();
        foreach (var list in lists)
            foreach (var v in list)
                if (seen.Add(v)) merged.Add(v);
        // Sorting after dedup makes the output order depend only on VersionComparer, not on which
        // source supplied a version.
        merged.Sort(VersionComparer.Instance);
        return merged.ToArray();
    }
    
    public async Task<Stream?> OpenNupkgAsync(string id, string version, CancellationToken ct)
    {
        // Sources are awaited in order, so later sources are never contacted once an earlier one
        // returns a stream.
        foreach (var s in _sources)
        {
            var stream = await s.OpenNupkgAsync(id, version, ct);
            if (stream is not null) return stream;
        }
        return null;
    }
    
    public async Task<byte[]?> OpenNuspecAsync(string id, string version, CancellationToken ct)
    {
        foreach (var s in _sources)
        {
            var bytes = await s.OpenNuspecAsync(id, version, ct);
            if (bytes is not null) return bytes;
        }
        return null;
    }
    
    public async Task<IReadOnlyList<RegistrationLeaf>> GetRegistrationLeavesAsync(string id, CancellationToken ct)
    {
        // Deduplication is keyed on Version alone, so the leaf from the earliest source is the one
        // kept for each version.
        var lists = await Task.WhenAll(_sources.Select(s => s.GetRegistrationLeavesAsync(id, ct)));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<RegistrationLeaf>();
        foreach (var list in lists)
            foreach (var leaf in list)
                if (seen.Add(leaf.Version)) merged.Add(leaf);
        merged.Sort((a, b) => VersionComparer.Instance.Compare(a.Version, b.Version));
        return merged.ToArray();
    }
    
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string q, int skip, int take, CancellationToken ct)
    {
        // Fetch more from each so the merged page is complete.
        var fetchTake = skip + take;
        // Each source is asked for its first skip+take hits from offset 0, because a per-source
        // offset would not line up with the merged, re-sorted list; e.g. skip 20, take 10 asks
        // each for 30 hits and then returns items 20 to 29 of the union.
        var lists = await Task.WhenAll(_sources.Select(s => s.SearchAsync(q, 0, fetchTake, ct)));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<SearchHit>();
        foreach (var list in lists)
            foreach (var hit in list)
                if (seen.Add(hit.Id)) merged.Add(hit);
        merged.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase));
        // Negative skip or take are clamped to 0 here, so they cannot throw.
        return merged.Skip(Math.Max(0, skip)).Take(Math.Max(0, take)).ToArray();
    }
    
    public async Task<IReadOnlyList<string>> AutocompleteAsync(string? q, int take, CancellationToken ct)
    {
        var lists = await Task.WhenAll(_sources.Select(s => s.AutocompleteAsync(q, take, ct)));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<string>();
        foreach (var list in lists)
            foreach (var id in list)
                if (seen.Add(id)) merged.Add(id);
        merged.Sort(StringComparer.OrdinalIgnoreCase);
        // Only the merged result is cut to take; each source may already have returned up to take
        // items.
        return (merged.Count > take ? merged.Take(take) : merged).ToArray();
    }
}
