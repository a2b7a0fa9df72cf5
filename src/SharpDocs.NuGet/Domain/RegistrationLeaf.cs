#nullable enable
namespace SharpDocs.NuGet.Domain;

/// <summary>
/// A single versioned package's metadata. One per (id, version) pair.
/// Corresponds to a NuGet V3 registration "leaf" (catalogEntry). The raw leaf key
/// in the marker index (<c>Id</c>) preserves original casing — never write the
/// lowercased form back into the leaf.
/// </summary>
public sealed record RegistrationLeaf
{
    /// <summary>
    /// Package id. Original casing. For marker-index leaves this MUST equal the
    /// raw leaf key (before any lowercasing).
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Normalized version, e.g. "1.0.0" or "4.1-preview.3".</summary>
    public required string Version { get; init; }

    /// <summary>Markdown description, or plain text if the source was plaintext.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// Comma-separated author list as it appears in the .nuspec. We do NOT split —
    /// real-world .nuspec <c>&lt;authors&gt;</c> elements contain escaped commas
    /// that a naive split would mangle.
    /// </summary>
    public string? Authors { get; init; }

    public string? ProjectUrl { get; init; }

    public string? LicenseExpression { get; init; }

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    public IReadOnlyList<DependencyGroup> DependencyGroups { get; init; } = Array.Empty<DependencyGroup>();

    /// <summary>Publication date. Kind may not always be preserved — this is JSON metadata.</summary>
    public DateTime Published { get; init; }

    /// <summary>Set only for local-catalog results.</summary>
    public bool IsLocal { get; init; }

    /// <summary>Nupkg size in bytes, only available from the local catalog.</summary>
    public long? SizeBytes { get; init; }

    /// <summary>
    /// On-disk path to the actual nupkg, set only when produced by a PackageSource
    /// that has local access to the bytes (i.e., the local-catalog parser). Used by
    /// the CLI scanner to enumerate exported types for locally cataloged packages.
    /// </summary>
    public string? NupkgPath { get; init; }
}
