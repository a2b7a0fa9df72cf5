/*
 * Converts upstream NuGet v3 JSON elements into RegistrationLeaf and SearchHit values. Required
 * identifiers are checked first, and a null return tells the caller to skip the element. Optional
 * fields fall back to null, empty strings or empty lists. Tags and authors are accepted either as
 * a JSON array or as a single string, and every parsed item is marked as not local.
 */
using System.Text.Json;
using SharpDocs.NuGet.Domain;

namespace SharpDocs.NuGet.Sources;

internal static class UpstreamJsonParser
{
    /// <summary>
    /// Only the nested catalogEntry object is read. A leaf without one, or whose id or version is
    /// missing or blank, returns null. GetString throws on a property of a non-string JSON kind,
    /// and that exception surfaces in the caller's catch.
    /// </summary>
    public static RegistrationLeaf? ParseLeaf(JsonElement leaf)
    {
        if (!leaf.TryGetProperty("catalogEntry", out JsonElement entryEl) ||
            entryEl.ValueKind != JsonValueKind.Object)
            return null;

        string? id = entryEl.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() : null;
        string? version = entryEl.TryGetProperty("version", out JsonElement verEl) ? verEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version)) return null;

        string? description = entryEl.TryGetProperty("description", out JsonElement descEl) ? descEl.GetString() : null;
        string? authors = entryEl.TryGetProperty("authors", out JsonElement authEl) ? authEl.GetString() : null;
        string? projectUrl = entryEl.TryGetProperty("projectUrl", out JsonElement projEl) ? projEl.GetString() : null;
        string? licenseExpression = entryEl.TryGetProperty("licenseExpression", out JsonElement licEl) ? licEl.GetString() : null;

        // published stays at the DateTime default when it is absent, not a string, or unparseable,
        // because TryParse resets the out value on failure. Parsing follows the current culture.
        DateTime published = default;
        if (entryEl.TryGetProperty("published", out JsonElement pubEl) && pubEl.ValueKind == JsonValueKind.String)
            DateTime.TryParse(pubEl.GetString(), out published);

        return new RegistrationLeaf
        {
            Id = id,
            Version = version,
            Description = description,
            Authors = authors,
            ProjectUrl = projectUrl,
            LicenseExpression = licenseExpression,
            Tags = ParseTags(entryEl),
            DependencyGroups = ParseDependencyGroups(entryEl),
            Published = published,
            IsLocal = false,
        };
    }

    public static SearchHit? ParseSearchHit(JsonElement hit)
    {
        string? id = hit.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(id)) return null;

        // Each version object contributes its version string. Entries without one are dropped, so
        // this array can be shorter than the upstream list.
        string[] versions = Array.Empty<string>();
        if (hit.TryGetProperty("versions", out JsonElement versionsEl) && versionsEl.ValueKind == JsonValueKind.Array)
        {
            versions = versionsEl.EnumerateArray()
                .Select(v => v.TryGetProperty("version", out JsonElement verEl) ? verEl.GetString() ?? "" : "")
                .Where(s => s.Length > 0)
                .ToArray();
        }

        // A missing top-level version becomes an empty string, whereas a missing description or
        // project URL stays null.
        return new SearchHit
        {
            Id = id,
            Version = hit.TryGetProperty("version", out JsonElement versionEl) ? versionEl.GetString() ?? "" : "",
            Description = hit.TryGetProperty("description", out JsonElement descEl) ? descEl.GetString() : null,
            Authors = ParseAuthors(hit),
            ProjectUrl = hit.TryGetProperty("projectUrl", out JsonElement projEl) ? projEl.GetString() : null,
            Tags = ParseTags(hit),
            Versions = versions,
            IsLocal = false,
        };
    }

    /// <summary>
    /// A string is split on spaces, semicolons and commas, so "json; parser,fast" gives json,
    /// parser and fast. Array items that are null or empty are dropped, but whitespace-only items
    /// are kept.
    /// </summary>
    private static IReadOnlyList<string> ParseTags(JsonElement parent)
    {
        if (!parent.TryGetProperty("tags", out JsonElement tagsEl)) return Array.Empty<string>();
        if (tagsEl.ValueKind == JsonValueKind.Array)
        {
            return tagsEl.EnumerateArray()
                .Select(t => t.GetString() ?? "")
                .Where(s => s.Length > 0)
                .ToArray();
        }
        if (tagsEl.ValueKind == JsonValueKind.String)
        {
            string? s = tagsEl.GetString();
            if (!string.IsNullOrWhiteSpace(s)) return s.Split([' ', ';', ','], StringSplitOptions.RemoveEmptyEntries);
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// An array is joined with a comma and a space after dropping empty names, so ["A","","B"]
    /// gives "A, B". An empty array gives an empty string rather than null, and other JSON kinds
    /// give null.
    /// </summary>
    private static string? ParseAuthors(JsonElement parent)
    {
        if (!parent.TryGetProperty("authors", out JsonElement authEl)) return null;
        if (authEl.ValueKind == JsonValueKind.Array)
        {
            return string.Join(", ",
                authEl.EnumerateArray()
                    .Select(a => a.GetString() ?? "")
                    .Where(s => s.Length > 0));
        }
        if (authEl.ValueKind == JsonValueKind.String) return authEl.GetString();
        return null;
    }

    /// <summary>
    /// A group is kept even when it has no dependencies, and its target framework may be null.
    /// Dependencies without an id are skipped, and a missing range stays null.
    /// </summary>
    private static IReadOnlyList<DependencyGroup> ParseDependencyGroups(JsonElement catalog)
    {
        if (!catalog.TryGetProperty("dependencyGroups", out JsonElement groupsEl) ||
            groupsEl.ValueKind != JsonValueKind.Array)
            return Array.Empty<DependencyGroup>();

        var list = new List<DependencyGroup>();
        foreach (JsonElement g in groupsEl.EnumerateArray())
        {
            string? tfm = g.TryGetProperty("targetFramework", out JsonElement tfmEl) ? tfmEl.GetString() : null;
            var deps = new List<Dependency>();
            if (g.TryGetProperty("dependencies", out JsonElement depsEl) && depsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement d in depsEl.EnumerateArray())
                {
                    string? did = d.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() : null;
                    if (string.IsNullOrWhiteSpace(did)) continue;
                    string? range = d.TryGetProperty("range", out JsonElement rangeEl) ? rangeEl.GetString() : null;
                    deps.Add(new Dependency(did, range));
                }
            }
            list.Add(new DependencyGroup(tfm, deps));
        }
        return list;
    }
}
