using SharpDocs.NuGet.Domain;

namespace SharpDocs.NuGet.Sources;

/// <summary>A package source the V3 feed reads from: local artifacts, an upstream, or a merge of them.</summary>
public interface INuGetSource
{
    Task<IReadOnlyList<string>> GetVersionsAsync(string id, CancellationToken ct);
    Task<Stream?> OpenNupkgAsync(string id, string version, CancellationToken ct);
    Task<byte[]?> OpenNuspecAsync(string id, string version, CancellationToken ct);
    Task<IReadOnlyList<RegistrationLeaf>> GetRegistrationLeavesAsync(string id, CancellationToken ct);
    Task<IReadOnlyList<SearchHit>> SearchAsync(string q, int skip, int take, CancellationToken ct);
    Task<IReadOnlyList<string>> AutocompleteAsync(string? q, int take, CancellationToken ct);
}
