/*
 * Builds one locale's slug-to-page lookup and its sidebar navigation tree from parsed pages and
 * locale content. The constructor fills the lookup first and then builds the navigation against
 * it, so every sidebar entry is checked against the complete page set. Construction throws if the
 * sidebar names a slug with no page.
 */
using SharpDocs.Models;

namespace SharpDocs.Services;

public sealed class DocsIndex
{
    public const string ProjectConfigFileName = "sharpdocs.json";
    public const string BaseSiteConfigFileName = "site.json";

    private readonly Dictionary<string, DocPage> _bySlug;
    private readonly List<NavNode> _nav;
    private readonly LocaleContent _content;

    public DocsIndex(IEnumerable<DocPage> pages, LocaleContent content)
    {
        _content = content;
        // Case-insensitive, so "Guide/Intro" and "guide/intro" are the same key. Pages differing
        // only by case also collide.
        _bySlug = new Dictionary<string, DocPage>(StringComparer.OrdinalIgnoreCase);
        foreach (var page in pages)
        {
            // If two files resolve to the same slug, last writer wins.
            _bySlug[page.Slug] = page;
        }
        // This must run after the loop, because BuildNav rejects any sidebar slug not already in
        // the lookup.
        _nav = BuildNav(_content.Sidebar, _bySlug);
    }

    public IReadOnlyCollection<DocPage> AllPages => _bySlug.Values;
    public IReadOnlyList<NavNode> Nav => _nav;
    public LocaleContent Content => _content;

    /// <summary>
    /// Surrounding slashes are trimmed before lookup, so "/guide/intro/" finds "guide/intro".
    /// Returns null when there is no match.
    /// </summary>
    public DocPage? Find(string slug) =>
        _bySlug.TryGetValue(slug.Trim('/'), out var page) ? page : null;

    private static List<NavNode> BuildNav(List<SidebarGroup> sidebar, Dictionary<string, DocPage> bySlug)
    {
        var groups = new List<NavNode>();

        foreach (var group in sidebar)
        {
            var children = new List<NavNode>();

            foreach (var item in group.Items)
            {
                var slug = item.Slug.Trim('/');
                if (!bySlug.ContainsKey(slug))
                {
                    throw new InvalidOperationException(
                        $"Sidebar references slug '{slug}' but no matching markdown page was found in this locale.");
                }
                children.Add(new NavNode { Label = item.Label, Slug = slug });
            }

            // A missing slug throws above, so only groups with no items end up here with zero
            // children. Those groups are dropped.
            if (children.Count > 0)
                groups.Add(new NavNode { Label = group.Label, Children = children });
        }

        return groups;
    }
}
