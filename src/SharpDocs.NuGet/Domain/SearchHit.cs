#nullable enable
namespace SharpDocs.NuGet.Domain;

/// <summary>
/// One row of search output. Intentionally smaller than RegistrationLeaf — search hits
/// don't need dependencies or catalog metadata, and the search API doesn't return them.
/// </summary>
public sealed record SearchHit
{
    public required string Id { get; init; }

    /// <summary>Latest version per search-index semantics.</summary>
    public required string Version { get; init; }

    public string? Description { get; init; }

    public string? Authors { get; init; }

    public string? ProjectUrl { get; init; }

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>All known versions for this package id, normalized.</summary>
    public IReadOnlyList<string> Versions { get; init; } = Array.Empty<string>();

    public bool IsLocal { get; init; }
}
