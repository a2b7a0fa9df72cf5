/*
 * Turns domain data into the response records of the NuGet v3 protocol: a service index,
 * flat-container version lists, a one-page registration index, and search and autocomplete
 * results. Each builder depends only on its arguments, and the private helpers expand registration
 * leaves and search hits into their nested records. URLs are formed by joining a caller-supplied
 * base URL with fixed path segments and lowercased package ids and versions. The registration and
 * package links therefore use the same route prefixes that the service index advertises.
 */
using SharpDocs.NuGet.Domain;

namespace SharpDocs.NuGet.Protocol;

public static class NuGetProtocol
{
    /// <summary>
    /// baseUrl is joined with paths that start with a slash, so it should not end in one. The
    /// registration route is listed under two resource types and the search route under three, so a
    /// client asking for any of those type strings reaches the same endpoint.
    /// </summary>
    public static ServiceIndexResponse BuildServiceIndex(string baseUrl)
    {
        var resources = new[]
        {
            new ServiceResource(baseUrl + "/flatcontainer/", "PackageBaseAddress/3.0.0"),
            new ServiceResource(baseUrl + "/registration/", "RegistrationsBaseUrl/3.6.0"),
            new ServiceResource(baseUrl + "/registration/", "RegistrationsBaseUrl/Versioned"),
            new ServiceResource(baseUrl + "/search", "SearchQueryService"),
            new ServiceResource(baseUrl + "/search", "SearchQueryService/3.0.0-beta"),
            new ServiceResource(baseUrl + "/search", "SearchQueryService/3.0.0-rc"),
            new ServiceResource(baseUrl + "/autocomplete", "SearchAutocompleteService"),
            new ServiceResource(baseUrl + "/autocomplete", "SearchAutocompleteService/3.0.0-rc"),
        };
        return new ServiceIndexResponse("3.0.0", resources);
    }

    public static FlatContainerVersionsResponse BuildFlatContainerVersions(IReadOnlyList<string> versions)
    {
        // Versions are lowercased, so 1.0.0-Beta becomes 1.0.0-beta. Order and duplicates are kept
        // as given.
        return new FlatContainerVersionsResponse(versions.Select(v => v.ToLowerInvariant()).ToArray());
    }

    public static RegistrationIndexResponse BuildRegistration(string id, IReadOnlyList<RegistrationLeaf> leaves, string baseUrl)
    {
        string lowerId = id.ToLowerInvariant();
        string regUrl = baseUrl + "/registration/" + lowerId + "/index.json";

        var leafEntries = leaves.Select(l => BuildLeafEntry(l, regUrl, baseUrl)).ToArray();

        // leaves must contain at least one entry, because the page bounds are read from the first
        // and last version after sorting with VersionComparer. The leaf entries themselves stay in
        // input order, not sorted order.
        var versionStrings = leaves.Select(l => l.Version)
            .OrderBy(v => v, VersionComparer.Instance)
            .ToList();
        string lower = versionStrings[0].ToLowerInvariant();
        string upper = versionStrings[^1].ToLowerInvariant();

        // All leaves go into a single inline page whose @id is the index URL plus #page and whose
        // count is the number of leaves, so the index reports exactly one page.
        var page = new RegistrationPage(
            regUrl + "#page",
            leafEntries.Length,
            lower,
            upper,
            leafEntries);

        return new RegistrationIndexResponse(1, [page]);
    }

    public static SearchResponse BuildSearch(IReadOnlyList<SearchHit> hits, int totalHits, string baseUrl)
    {
        var data = hits.Select(h => BuildSearchData(h, baseUrl)).ToArray();
        return new SearchResponse(totalHits, data);
    }

    public static AutocompleteResponse BuildAutocomplete(IReadOnlyList<string> ids, int totalHits)
    {
        return new AutocompleteResponse(totalHits, ids);
    }

    private static RegistrationLeafEntry BuildLeafEntry(RegistrationLeaf leaf, string regUrl, string baseUrl)
    {
        string lowerId = leaf.Id.ToLowerInvariant();
        string lowerVersion = leaf.Version.ToLowerInvariant();
        string leafId = regUrl + "#" + lowerVersion;
        string packageContent = $"{baseUrl}/flatcontainer/{lowerId}/{lowerVersion}/{lowerId}.{lowerVersion}.nupkg";

        // A dependency with no range gets an empty string. Every dependency and every group in a
        // leaf shares an id derived from the leaf @id, not a distinct one.
        var depGroups = leaf.DependencyGroups.Select(g =>
        {
            var deps = g.Dependencies.Select(d =>
                new CatalogDependency(leafId + "/dep", "PackageDependency", d.Id, d.Range ?? "")).ToArray();
            return new CatalogDependencyGroup(leafId + "/deps", "PackageDependencyGroup", g.TargetFramework, deps);
        }).ToArray();

        // Null optional fields from the leaf become empty strings. Id and version keep their
        // original case here, even though every URL uses lowercase.
        var catalog = new CatalogEntry(
            leafId + "/catalog",
            "PackageDetails",
            leaf.Authors ?? "",
            depGroups,
            leaf.Description ?? "",
            "",
            leaf.Id,
            leaf.LicenseExpression ?? "",
            "",
            true,
            packageContent,
            leaf.ProjectUrl ?? "",
            leaf.Published,
            false,
            "",
            leaf.Tags,
            leaf.Id,
            leaf.Version);

        return new RegistrationLeafEntry(
            leafId,
            ["Package", "http://schema.nuget.org/catalog#Permalink"],
            Guid.Empty.ToString(),
            leaf.Published,
            catalog,
            packageContent,
            regUrl);
    }

    private static SearchData BuildSearchData(SearchHit hit, string baseUrl)
    {
        string lowerId = hit.Id.ToLowerInvariant();
        string regUrl = baseUrl + "/registration/" + lowerId + "/index.json";

        var versions = hit.Versions.Select(v =>
            new SearchVersion(regUrl + "#" + v.ToLowerInvariant(), v, 0)).ToArray();

        return new SearchData(
            regUrl,
            "Package",
            regUrl,
            hit.Id,
            hit.Version,
            hit.Description ?? "",
            "",
            hit.Id,
            "",
            "",
            hit.ProjectUrl ?? "",
            hit.Tags,
            [hit.Authors ?? ""],
            0,
            false,
            versions);
    }
}
