namespace SharpDocs.Models;

/// <summary>
/// Localizable site content for a single locale: header strings plus the sidebar.
/// It comes from site.json with a site.{locale}.json overlay (e.g. en, sv) — editable by
/// anyone, never touching C#.
/// </summary>
public sealed class LocaleContent
{
    /// <summary>Localized site title, shown in the header instead of SiteConfig.Title.</summary>
    public string? Title { get; set; }

    /// <summary>Localized site description, shown in the header instead of SiteConfig.Description.</summary>
    public string? Description { get; set; }

    /// <summary>This locale's own sidebar groups (e.g. "en"'s taxonomy vs "sv"'s).</summary>
    public List<SidebarGroup> Sidebar { get; set; } = new();
}

/// <summary>A labeled group of sidebar entries, e.g. "Getting Started".</summary>
public sealed class SidebarGroup
{
    /// <summary>
    /// Empty-string defaults keep Label and Slug non-null when a JSON entry omits them.
    /// </summary>
    public string Label { get; set; } = "";
    /// <summary>
    /// A group whose JSON has no items still gets an empty list, so callers can enumerate without
    /// null checks.
    /// </summary>
    public List<SidebarItem> Items { get; set; } = new();
}

/// <summary>One sidebar entry: its display label and the doc slug it links to.</summary>
public sealed class SidebarItem
{
    public string Label { get; set; } = "";
    public string Slug { get; set; } = "";
}
