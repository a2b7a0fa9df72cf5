namespace SharpDocs.Models;

/// <summary>
/// DocsController looks pages up by Slug and maps an empty request slug to "index", so a root page
/// must carry that slug.
/// </summary>
public sealed class DocPage
{
    public required string Slug { get; init; }
    public required string Section { get; init; }
    public required string Title { get; init; }
    public string? Description { get; init; }
    public required string Html { get; init; }
    public required string RawText { get; init; }
    /// <summary>
    /// Headings is required with no default, so every construction must supply a list, even an
    /// empty one.
    /// </summary>
    public required List<Heading> Headings { get; init; }
    public required string SourcePath { get; init; }
}

public sealed record Heading(int Level, string Text, string Id);

/// <summary>A node in the sidebar nav tree (group with children, or a leaf with a page).</summary>
public sealed class NavNode
{
    public required string Label { get; init; }
    /// <summary>
    /// Slug is null for group nodes and set for leaf nodes that link to a page.
    /// </summary>
    public string? Slug { get; init; }
    /// <summary>
    /// Children defaults to an empty list, so leaves can omit it and callers can iterate without
    /// null checks.
    /// </summary>
    public List<NavNode> Children { get; init; } = new();
}

/// <summary>
/// Every setting is nullable with no default, so keys missing from site.json stay null and each
/// consumer decides its own fallback.
/// </summary>
public sealed class SiteConfig
{
    public string? Title { get; set; }
    /// <summary>
    /// This Description is shown only when the LocaleContent for the active locale gives none, as
    /// with Title.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>GitHub repository URL for "Source" links, e.g. https://github.com/owner/repo. Optional.</summary>
    public string? Github { get; set; }

    /// <summary>Single-project artifacts folder (<c>.nupkg</c> files), relative to the docs root, overriding SharpDocs:ArtifactsRoot. Optional.</summary>
    public string? Artifacts { get; set; }

    /// <summary>Default locale (e.g. "en" or "sv"); one of <see cref="Locales"/>.</summary>
    public string? DefaultLocale { get; set; }

    /// <summary>Supported locales. Optional.</summary>
    public List<string>? Locales { get; set; }

    /// <summary>
    /// Multi-project mode: a flat list of projects, each with an id and a content
    /// path relative to the site content root. Omit for single-project sites, where
    /// the site root itself holds the pages. Projects are not nested — e.g.
    /// <c>{ "id": "scry", "path": "scry" }</c> and <c>{ "id": "sharpdocs", "path": "sharpdocs" }</c>.
    /// </summary>
    public List<ProjectRef>? Projects { get; set; }
}

/// <summary>A single multi-project entry: where its content lives and how people find it.</summary>
public sealed class ProjectRef
{
    /// <summary>URL segment, e.g. "scry" or "sharpdocs". Required, unique.</summary>
    public string Id { get; set; } = "";

    /// <summary>Content path relative to the site content root, e.g. "scry" or "tools/cli".</summary>
    public string Path { get; set; } = "";
}

/// <summary>
/// Per-project settings that override the site defaults for a single docs project:
/// a different GitHub repo, artifacts folder, default locale, or the set of
/// locales this project actually ships.
/// </summary>
public sealed class ProjectConfig
{
    /// <summary>GitHub repository URL for "Source" links, e.g. https://github.com/owner/repo. Optional.</summary>
    public string? Github { get; set; }

    /// <summary>Artifacts folder (<c>.nupkg</c> files), relative to the project folder; <c>artifacts</c> when omitted.</summary>
    public string? Artifacts { get; set; }

    /// <summary>Default locale for this project (e.g. "en" or "sv"); one of <see cref="Locales"/>.</summary>
    public string? DefaultLocale { get; set; }

    /// <summary>Locales this project ships, e.g. ["en"] for an English-only project.</summary>
    public List<string> Locales { get; set; } = new();
}
