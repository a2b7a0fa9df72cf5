/*
 * Builds an in-memory catalogue of the .nupkg files lying directly in each configured artifact
 * root, reading each package's root-level nuspec once in the constructor, and answers every query
 * from that catalogue. Three structures are filled together: sorted version lists per id, the ids
 * each root contributed, and a precomputed array of one search hit per id. The methods that open a
 * package or nuspec go back to disk through the stored nupkg path. NuspecParser turns a nuspec's
 * metadata element into a RegistrationLeaf, handling both grouped and flat dependency layouts.
 */
using SharpDocs.NuGet.Domain;
using SharpDocs.Services;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Xml.Linq;
namespace SharpDocs.NuGet.Sources;
/// <summary>
/// Serves packages from the artifact folders. Indexes once at construction;
/// restart to pick up new builds.
/// </summary>
public sealed class LocalFolderSource : INuGetSource
{
    /// <summary>
    /// Keyed case-insensitively by id; each list is sorted ascending by version after the scan, so
    /// its last element is the newest version.
    /// </summary>
    private readonly Dictionary<string, List<RegistrationLeaf>> _byId;
    /// <summary>
    /// An id is recorded under every root that supplied at least one version not already seen in an
    /// earlier root.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _idsByRoot;
    /// <summary>
    /// One hit per id, built from its newest version and ordered by id; every SearchAsync call
    /// filters this array.
    /// </summary>
    private readonly SearchHit[] _latestHits;
    
    public LocalFolderSource(ProjectRegistry registry, ILogger<LocalFolderSource> log)
    {
        _byId = new Dictionary<string, List<RegistrationLeaf>>(StringComparer.OrdinalIgnoreCase);
        _idsByRoot = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        
        // The dedup key is id@version across all roots, compared case-insensitively, and roots are
        // scanned in registry order.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in registry.ArtifactRoots)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _idsByRoot[root] = ids;
            // The root's id set is registered before the existence check, so a missing folder
            // still yields an empty set from GetIdsForRoot.
            if (!Directory.Exists(root)) { log.LogWarning("Artifacts root not found: {Path}", root); continue; }
            foreach (var file in Directory.EnumerateFiles(root, "*.nupkg"))
            {
                // Skip .symbols.nupkg — not a package we redistribute as metadata.
                if (file.EndsWith(".symbols.nupkg", StringComparison.OrdinalIgnoreCase)) continue;
                // A corrupt zip, unparsable XML or a nuspec lacking id or version throws inside
                // this block; that file is logged and skipped while the scan continues.
                try
                {
                    var leaf = NuspecParser.ReadFromNupkg(file);
                    // Null means the package has no root-level nuspec or the nuspec has no
                    // metadata element.
                    if (leaf is null) continue;
                    var key = leaf.Id + "@" + leaf.Version;
                    if (!seenKeys.Add(key)) continue; // same package in two roots → first wins
                    if (!_byId.TryGetValue(leaf.Id, out var list))
                        _byId[leaf.Id] = list = new List<RegistrationLeaf>();
                    list.Add(leaf);
                    ids.Add(leaf.Id);
                }
                catch (Exception ex) { log.LogWarning(ex, "Failed to read {File}", file); }
            }
        }
        // Sort each id's versions ascending (NuGet version order).
        foreach (var list in _byId.Values)
            list.Sort((a, b) => VersionComparer.Instance.Compare(a.Version, b.Version));
        
        // Latest leaf per id → search hits.
        _latestHits = _byId.Values
            .Select(list => list[^1])
            .OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .Select(p => new SearchHit
            {
                Id = p.Id,
                Version = p.Version,
                Description = p.Description,
                Authors = p.Authors,
                ProjectUrl = p.ProjectUrl,
                Tags = p.Tags,
                Versions = _byId[p.Id].Select(v => v.Version).ToArray(),
                IsLocal = true,
            })
            .ToArray();
    }
    
    /// <summary>
    /// Returns the stored list itself, already sorted ascending by version.
    /// </summary>
    public IReadOnlyList<RegistrationLeaf> GetLocalVersions(string id)
        => _byId.TryGetValue(id, out var list) ? list : Array.Empty<RegistrationLeaf>();
    
    public IReadOnlyCollection<string> GetIdsForRoot(string root)
        => _idsByRoot.TryGetValue(root, out var ids) ? ids : Array.Empty<string>();
    
    /// <summary>
    /// Versions come back in the ascending order established in the constructor.
    /// </summary>
    public Task<IReadOnlyList<string>> GetVersionsAsync(string id, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<string>>(
            _byId.TryGetValue(id, out var list) ? list.Select(p => p.Version).ToArray() : Array.Empty<string>());
    
    public Task<Stream?> OpenNupkgAsync(string id, string version, CancellationToken ct)
    {
        var leaf = Find(id, version);
        // Null is returned for an unknown id or version; a returned FileStream belongs to the
        // caller, who must dispose it.
        if (leaf?.NupkgPath is null) return Task.FromResult<Stream?>(null);
        // FileShare.Read allows several readers to hold the same package open at once.
        return Task.FromResult<Stream?>(new FileStream(leaf.NupkgPath, FileMode.Open, FileAccess.Read, FileShare.Read));
    }
    
    public async Task<byte[]?> OpenNuspecAsync(string id, string version, CancellationToken ct)
    {
        var leaf = Find(id, version);
        if (leaf?.NupkgPath is null) return null;
        // The zip is reopened on every call, and, as in NuspecParser, only a nuspec at the archive
        // root is accepted, so nested nuspec files are ignored.
        using var zip = ZipFile.OpenRead(leaf.NupkgPath);
        var entry = zip.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase)
            && !e.FullName.Contains('/') && !e.FullName.Contains('\\'));
        if (entry is null) return null;
        using var s = entry.Open();
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms, ct);
        return ms.ToArray();
    }
    
    /// <summary>
    /// ToArray hands out a copy, so callers cannot reorder or modify the cached list.
    /// </summary>
    public Task<IReadOnlyList<RegistrationLeaf>> GetRegistrationLeavesAsync(string id, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<RegistrationLeaf>>(
            _byId.TryGetValue(id, out var list) ? list.ToArray() : Array.Empty<RegistrationLeaf>());
    
    /// <summary>
    /// The query matches as a case-insensitive substring of the id, the description or any tag; a
    /// blank query returns every hit, and skip and take page after filtering, in id order.
    /// </summary>
    public Task<IReadOnlyList<SearchHit>> SearchAsync(string q, int skip, int take, CancellationToken ct)
    {
        IEnumerable<SearchHit> hits = _latestHits;
        if (!string.IsNullOrWhiteSpace(q))
            hits = hits.Where(h =>
                h.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (h.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || h.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)));
        return Task.FromResult<IReadOnlyList<SearchHit>>(hits.Skip(skip).Take(take).ToArray());
    }
    
    public Task<IReadOnlyList<string>> AutocompleteAsync(string? q, int take, CancellationToken ct)
    {
        IEnumerable<string> ids = _byId.Keys;
        // Dictionary keys have no defined order, so the ids are sorted before take is applied.
        if (!string.IsNullOrWhiteSpace(q)) ids = ids.Where(i => i.Contains(q, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult<IReadOnlyList<string>>(
            ids.OrderBy(i => i, StringComparer.OrdinalIgnoreCase).Take(take).ToArray());
    }
    
    /// <summary>
    /// Versions are compared as strings, ignoring case only; no version normalisation is done, so
    /// "1.0" does not match "1.0.0".
    /// </summary>
    private RegistrationLeaf? Find(string id, string version)
        => _byId.TryGetValue(id, out var list)
            ? list.FirstOrDefault(p => string.Equals(p.Version, version, StringComparison.OrdinalIgnoreCase))
            : null;
}

/// <summary>Minimal nuspec reader using <see cref="XElement"/> (no extra NuGet dependency).</summary>
internal static class NuspecParser
{
    /// <summary>Read nuspec from within a .nupkg (zip). Returns null if no nuspec or metadata element is found.</summary>
    public static RegistrationLeaf? ReadFromNupkg(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // Only an entry with no folder separator counts, so a nuspec inside a subfolder is never
        // read.
        var entry = zip.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase)
            && !e.FullName.Contains('/') && !e.FullName.Contains('\\'));
        if (entry is null) return null;
        using var s = entry.Open();
        var doc = XDocument.Load(s);
        // Elements are looked up in the root's own default namespace, because that namespace
        // varies between nuspec schema versions; XNamespace.None covers files without one.
        var ns = doc.Root?.GetDefaultNamespace() ?? XNamespace.None;
        var meta = doc.Root?.Element(ns + "metadata");
        if (meta is null) return null;
        // Published is the file's last write time in UTC and SizeBytes is the file length; neither
        // is read from the nuspec.
        var fi = new FileInfo(path);
        return BuildLeaf(meta, ns, path, fi.LastWriteTimeUtc, fi.Length);
    }
    
    private static RegistrationLeaf BuildLeaf(
        XElement meta, XNamespace ns, string? path, DateTime published, long size)
    {
        // A missing element yields null, while an element that is present but empty yields an
        // empty string.
        string? Text(string name) => meta.Element(ns + name)?.Value;
        // Id and version are required, and a missing one throws; the constructor's catch logs the
        // file and skips it.
        var id = Text("id") ?? throw new InvalidOperationException("nuspec missing id: " + path);
        var version = Text("version") ?? throw new InvalidOperationException("nuspec missing version: " + path);
        
        // Tags are split on spaces, semicolons or commas with empty pieces dropped; e.g. "json;
        // parser,fast" gives json, parser and fast.
        return new RegistrationLeaf
        {
            Id = id,
            Version = version,
            Description = Text("description"),
            Authors = Text("authors"),
            ProjectUrl = Text("projectUrl"),
            LicenseExpression = meta.Element(ns + "license")?.Value,
            Tags = (Text("tags") ?? "").Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries),
            DependencyGroups = ParseDependencyGroups(meta, ns),
            Published = published,
            SizeBytes = size,
            NupkgPath = path,
            IsLocal = true,
        };
    }
    
    private static IReadOnlyList<DependencyGroup> ParseDependencyGroups(
        XElement meta, XNamespace ns)
    {
        var deps = meta.Element(ns + "dependencies");
        // Without a dependencies element the package reports no groups at all, not one empty
        // group.
        if (deps is null) return Array.Empty<DependencyGroup>();
        
        // Grouped form (nuspec ≥ 2.0) — each group has a targetFramework attribute.
        var groups = deps.Elements(ns + "group").ToArray();
        if (groups.Length == 0)
        {
            // Legacy flat form (nuspec ≤ 1.x) — dependencies directly under <dependencies>.
            // Treat as a single group without a target framework.
            return new[] { new DependencyGroup(null, deps.Elements(ns + "dependency").Select(ParseDep).ToArray()) };
        }
        // The targetFramework attribute is read without a namespace; a group that lacks it gets a
        // null framework.
        return groups.Select(g => new DependencyGroup(
            (string?)g.Attribute("targetFramework"),
            g.Elements(ns + "dependency").Select(ParseDep).ToArray())).ToArray();
    }
    
    /// <summary>
    /// A dependency without an id attribute gets an empty id, and one without a version attribute
    /// keeps a null version.
    /// </summary>
    private static Dependency ParseDep(XElement d)
        => new((string?)d.Attribute("id") ?? "", (string?)d.Attribute("version"));
}
