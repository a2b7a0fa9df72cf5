/*
 * Records that give the NuGet V3 JSON documents served by the feed their C# shape for
 * System.Text.Json to write. Each positional parameter becomes a property whose wire key is set by
 * JsonPropertyName, so the C# name and the JSON key can differ, as with Id and "@id". Registration
 * data nests from the index to pages to leaves to a catalog entry with its dependency groups,
 * while search results nest their per-version rows.
 */
using System.Text.Json.Serialization;

namespace SharpDocs.NuGet.Protocol;

// NuGet V3 documents as NuGetProtocol builds them, serialized with the protocol's own JSON names.

public sealed record ServiceIndexResponse(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("resources")] IReadOnlyList<ServiceResource> Resources);

/// <summary>
/// A client finds a resource by its Type string and uses Id as that resource's base URL.
/// </summary>
public sealed record ServiceResource(
    [property: JsonPropertyName("@id")] string Id,
    [property: JsonPropertyName("@type")] string Type);

/// <summary>
/// Versions are plain strings; nothing here parses or sorts them, so they keep the order the
/// builder passes in.
/// </summary>
public sealed record FlatContainerVersionsResponse(
    [property: JsonPropertyName("versions")] IReadOnlyList<string> Versions);

/// <summary>
/// Count is stored as given and is not derived from Items.
/// </summary>
public sealed record RegistrationIndexResponse(
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("items")] IReadOnlyList<RegistrationPage> Items);

/// <summary>
/// Lower and Upper are version strings bounding the page; like Count, they are not checked against
/// Items.
/// </summary>
public sealed record RegistrationPage(
    [property: JsonPropertyName("@id")] string Id,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("lower")] string Lower,
    [property: JsonPropertyName("upper")] string Upper,
    [property: JsonPropertyName("items")] IReadOnlyList<RegistrationLeafEntry> Items);

public sealed record RegistrationLeafEntry(
    [property: JsonPropertyName("@id")] string Id,
    [property: JsonPropertyName("@type")] IReadOnlyList<string> Type,
    [property: JsonPropertyName("commitId")] string CommitId,
    [property: JsonPropertyName("commitTimestamp")] DateTime CommitTimestamp,
    [property: JsonPropertyName("catalogEntry")] CatalogEntry CatalogEntry,
    [property: JsonPropertyName("packageContent")] string PackageContent,
    [property: JsonPropertyName("registration")] string Registration);

public sealed record CatalogEntry(
    [property: JsonPropertyName("@id")] string Id,
    [property: JsonPropertyName("@type")] string Type,
    [property: JsonPropertyName("authors")] string Authors,
    [property: JsonPropertyName("dependencyGroups")] IReadOnlyList<CatalogDependencyGroup> DependencyGroups,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("iconUrl")] string IconUrl,
    [property: JsonPropertyName("id")] string PackageId,
    [property: JsonPropertyName("licenseExpression")] string LicenseExpression,
    [property: JsonPropertyName("licenseUrl")] string LicenseUrl,
    [property: JsonPropertyName("listed")] bool Listed,
    [property: JsonPropertyName("packageContent")] string PackageContent,
    [property: JsonPropertyName("projectUrl")] string ProjectUrl,
    [property: JsonPropertyName("published")] DateTime Published,
    [property: JsonPropertyName("requireLicenseAcceptance")] bool RequireLicenseAcceptance,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("version")] string Version);

/// <summary>
/// TargetFramework is the only nullable property in these records, so a group with no framework is
/// written with a null value unless the serializer options drop nulls.
/// </summary>
public sealed record CatalogDependencyGroup(
    [property: JsonPropertyName("@id")] string Id,
    [property: JsonPropertyName("@type")] string Type,
    [property: JsonPropertyName("targetFramework")] string? TargetFramework,
    [property: JsonPropertyName("dependencies")] IReadOnlyList<CatalogDependency> Dependencies);

/// <summary>
/// Range holds the dependency's version range as text and is passed through without parsing.
/// </summary>
public sealed record CatalogDependency(
    [property: JsonPropertyName("@id")] string Id,
    [property: JsonPropertyName("@type")] string Type,
    [property: JsonPropertyName("id")] string PackageId,
    [property: JsonPropertyName("range")] string Range);

/// <summary>
/// TotalHits is independent of Data, so it can report more matches than one page of Data holds.
/// </summary>
public sealed record SearchResponse(
    [property: JsonPropertyName("totalHits")] int TotalHits,
    [property: JsonPropertyName("data")] IReadOnlyList<SearchData> Data);

/// <summary>
/// TotalDownloads is a long, like the per-version Downloads, so counts above the int range still
/// fit.
/// </summary>
public sealed record SearchData(
    [property: JsonPropertyName("@id")] string Id,
    [property: JsonPropertyName("@type")] string Type,
    [property: JsonPropertyName("registration")] string Registration,
    [property: JsonPropertyName("id")] string PackageId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("iconUrl")] string IconUrl,
    [property: JsonPropertyName("licenseUrl")] string LicenseUrl,
    [property: JsonPropertyName("projectUrl")] string ProjectUrl,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("authors")] IReadOnlyList<string> Authors,
    [property: JsonPropertyName("totalDownloads")] long TotalDownloads,
    [property: JsonPropertyName("verified")] bool Verified,
    [property: JsonPropertyName("versions")] IReadOnlyList<SearchVersion> Versions);

public sealed record SearchVersion(
    [property: JsonPropertyName("@id")] string Id,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("downloads")] long Downloads);

/// <summary>
/// Data lists package ids as bare strings, with TotalHits set separately.
/// </summary>
public sealed record AutocompleteResponse(
    [property: JsonPropertyName("totalHits")] int TotalHits,
    [property: JsonPropertyName("data")] IReadOnlyList<string> Data);
