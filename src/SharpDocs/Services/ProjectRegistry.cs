using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SharpDocs.Models;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SharpDocs.Services;

/// <summary>
/// Singleton at boot: loads <c>sharpdocs.json</c> + per-project content into an ordered project list
/// with built-in degradation isolation.
///
/// <para><b>Multi-project</b> mode is triggered by a non-empty <see cref="SiteConfig.Projects"/>.
/// Each project loads its own <c>sharpdocs.json</c> + <c>site.json</c> + per-locale overlays from
/// its own directory, and serves at <c>/docs/{id}/{locale}/...</c>. A bad project lands in the
/// registry as <c>IsDegraded=true</c>, peers unaffected.</para>
///
/// <para><b>Single-project mode</b> (no <c>"projects"</c> key): docs root IS the project, serves at
/// <c>/{locale}/...</c>. Views see an empty id and emit single-project URLs via
/// <c>LocaleBasePath</c>.</para>
/// </summary>
public sealed class ProjectRegistry
{
    public SiteConfig RootConfig { get; }
    public bool IsMultiProject { get; }
    public IReadOnlyList<Project> Projects { get; }
    public IReadOnlyList<string> ArtifactRoots { get; }
    public bool HasFeed { get; }

    /// <summary>Returns the project with the given id (case-insensitive), or null.</summary>
    public Project? Find(string id) =>
        Projects.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Returns the default (first) project — the only one in single-project mode.</summary>
    public Project? Default => Projects.Count > 0 ? Projects[0] : null;

    public ProjectRegistry(IOptions<SharpDocsOptions> options, IHostEnvironment env, ILogger<ProjectRegistry> log)
    {
        var root = ResolvePath(options.Value.DocsRoot, env.ContentRootPath);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Docs root not found: {root}");

        var sitePath = Path.Combine(root, DocsIndex.ProjectConfigFileName);
        if (!File.Exists(sitePath))
            throw new FileNotFoundException($"SharpDocs requires a sharpdocs.json at the docs root. Expected: {sitePath}");

        RootConfig = JsonSerializer.Deserialize<SiteConfig>(File.ReadAllText(sitePath), JsonOpts)
            ?? throw new InvalidOperationException("sharpdocs.json is empty or invalid.");
        var hasProjects = RootConfig.Projects is { Count: > 0 };

        IsMultiProject = hasProjects;
        var projects = new List<Project>();
        var artifacts = new List<string>();

        if (hasProjects)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pr in RootConfig.Projects!)
            {
                var id = SanitizeId(pr.Id);
                if (string.IsNullOrEmpty(id))
                {
                    // log at the raw input — the sanitized form is empty by construction.
                    log.LogWarning("Project entry rejected: id '{RawId}' is empty after sanitization", pr.Id);
                    continue;
                }
                if (ReservedIds.Contains(id))
                {
                    log.LogWarning("Project '{Id}' uses a reserved id; degrading.", id);
                    projects.Add(Degraded(id, $"Project id '{id}' is reserved."));
                    continue;
                }
                if (!seen.Add(id))
                {
                    log.LogWarning("Project '{Id}' duplicate; skipping later occurrence.", id);
                    continue;
                }

                var dir = ResolvePath(pr.Path, root);
                try
                {
                    var proj = LoadProjectFromDir(id, dir, log);
                    projects.Add(proj);
                    artifacts.Add(proj.ArtifactsRoot);
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Project '{Id}' at '{Path}' failed to load; degrading.", id, dir);
                    projects.Add(Degraded(id, ex.Message));
                }
            }
        }
        else
        {
            // Single project: the root IS the project. Id = "" (no slug segment).
            // As in multi-project mode, sharpdocs.json's artifacts is relative to the folder that holds it.
            var artifactsRoot = RootConfig.Artifacts is { } rootArtifacts
                ? ResolvePath(rootArtifacts, root)
                : ResolvePath(options.Value.ArtifactsRoot, env.ContentRootPath);

            var projectConfig = new ProjectConfig
            {
                Github = RootConfig.Github,
                Artifacts = RootConfig.Artifacts,
                DefaultLocale = RootConfig.DefaultLocale,
                Locales = RootConfig.Locales ?? [],
            };

            try
            {
                var locales = LoadLocales(root, projectConfig, log);
                projects.Add(new Project { Id = "", Config = projectConfig, Locales = locales, ArtifactsRoot = artifactsRoot });
                artifacts.Add(artifactsRoot);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Single project failed to load; degrading.");
                projects.Add(Degraded("", ex.Message));
            }
        }

        Projects = projects;
        ArtifactRoots = artifacts;
        HasFeed = options.Value.Upstreams.Count > 0 || artifacts.Any(HasAnyNupkg);
    }

    private static bool HasAnyNupkg(string root)
    {
        if (!Directory.Exists(root)) return false;
        foreach (var f in Directory.EnumerateFiles(root, "*.nupkg"))
            if (!f.EndsWith(".symbols.nupkg", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // ---- Loading ----

    private static Project LoadProjectFromDir(string id, string projectDir, ILogger log)
    {
        if (!Directory.Exists(projectDir))
            throw new DirectoryNotFoundException($"Project directory not found: {projectDir}");

        var cfgPath = Path.Combine(projectDir, DocsIndex.ProjectConfigFileName);
        if (!File.Exists(cfgPath))
            throw new FileNotFoundException($"Per-project sharpdocs.json not found: {cfgPath}");

        var cfg = JsonSerializer.Deserialize<ProjectConfig>(File.ReadAllText(cfgPath), JsonOpts)
            ?? throw new InvalidOperationException($"{cfgPath} is empty or invalid.");

        var locales = LoadLocales(projectDir, cfg, log);
        var artifactsRoot = ResolvePath(cfg.Artifacts ?? "artifacts", projectDir);
        return new Project { Id = id, Config = cfg, Locales = locales, ArtifactsRoot = artifactsRoot };
    }

    private static IReadOnlyDictionary<string, LocalePack> LoadLocales(string projectDir, ProjectConfig cfg, ILogger log)
    {
        // Every locale and the default derive from data: locales + defaultLocale in sharpdocs.json.
        if (cfg.Locales.Count == 0)
            throw new InvalidOperationException(
                "Project declares no locales. Add a 'locales' array (e.g. [\"en\"]).");
        if (string.IsNullOrEmpty(cfg.DefaultLocale))
            throw new InvalidOperationException("Project is missing 'defaultLocale'.");
        if (!cfg.Locales.Contains(cfg.DefaultLocale, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"defaultLocale '{cfg.DefaultLocale}' is not in 'locales' [{string.Join(", ", cfg.Locales)}].");

        var basePath = Path.Combine(projectDir, DocsIndex.BaseSiteConfigFileName);
        if (!File.Exists(basePath))
            throw new FileNotFoundException($"Required base config 'site.json' not found at {basePath}.");
        var baseContent = JsonSerializer.Deserialize<LocaleContent>(File.ReadAllText(basePath), JsonOpts)
            ?? throw new InvalidOperationException($"{basePath} is empty or invalid.");

        // Validate / dedupe the declared locales.
        var locales = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in cfg.Locales)
        {
            var loc = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(loc)) { log.LogWarning("Empty locale entry skipped."); continue; }
            if (ReservedIds.Contains(loc))
            {
                log.LogWarning("Locale '{Locale}' uses a reserved id; skipping.", loc);
                continue;
            }
            if (!seen.Add(loc)) { log.LogWarning("Locale '{Locale}' duplicate; skipping.", loc); continue; }
            locales.Add(loc);
        }

        // One scan pass, all locales.
        var docsByLocale = ScanPages(projectDir, seen);

        // Build per-locale packs.
        var result = new Dictionary<string, LocalePack>(StringComparer.OrdinalIgnoreCase);
        foreach (var loc in locales)
        {
            try
            {
                var overlayPath = Path.Combine(projectDir, $"site.{loc}.json");
                LocaleContent? overlay = null;
                if (File.Exists(overlayPath))
                {
                    overlay = JsonSerializer.Deserialize<LocaleContent>(File.ReadAllText(overlayPath), JsonOpts);
                    if (overlay is null)
                        log.LogWarning("Locale '{Locale}' overlay '{Path}' parsed as null; ignoring.", loc, overlayPath);
                }

                var content = MergeContent(baseContent, overlay);
                var docs = new DocsIndex(docsByLocale.GetValueOrDefault(loc) ?? [], content);
                var search = new SearchIndex(docs);
                result[loc] = new LocalePack { Content = content, Docs = docs, Search = search };
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Locale '{Locale}' failed to load; skipping.", loc);
            }
        }

        if (result.Count == 0)
            throw new InvalidOperationException("No locales loaded successfully.");
        if (!result.ContainsKey(cfg.DefaultLocale))
            throw new InvalidOperationException($"defaultLocale '{cfg.DefaultLocale}' failed to load.");
        return result;
    }

    /// <summary>
    /// One pass over the project root, classifying every <c>.md</c> by locale suffix.
    /// Returns locale → documents; a locale without its own variant of a page gets the
    /// canonical (un-suffixed) page.
    /// </summary>
    private static Dictionary<string, List<DocPage>> ScanPages(string root, HashSet<string> locales)
    {
        var pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseAutoIdentifiers(AutoIdentifierOptions.Default)
            .Build();

        // slug → { locale → DocPage }; track which slugs have a canonical (un-suffixed) variant.
        var bySlug = new Dictionary<string, SlugBucket>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in Directory.EnumerateFiles(root, "*.md", SearchOption.AllDirectories))
        {
            var (slug, locale, fileBase) = ClassifyFile(root, file, locales);

            if (!bySlug.TryGetValue(slug, out var bucket))
                bySlug[slug] = bucket = new SlugBucket();

            var page = LoadPage(file, slug, fileBase, pipeline);
            if (locale is null) bucket.Base = page; else bucket.Overrides[locale] = page;
        }

        var result = new Dictionary<string, List<DocPage>>(StringComparer.OrdinalIgnoreCase);
        foreach (var loc in locales) result[loc] = [];

        foreach (var (_, bucket) in bySlug)
        {
            foreach (var loc in locales)
            {
                if (bucket.Overrides.TryGetValue(loc, out var p))
                    result[loc].Add(p);
                else if (bucket.Base is not null)
                    result[loc].Add(bucket.Base);
            }
        }
        return result;
    }

    /// <summary>
    /// Decide a file's slug, locale, and its in-directory display name. Locale is the trailing
    /// <c>.{locale}</c> on the filename, but only when that suffix is a known project locale — so
    /// dotted canonical names like <c>1.5-serpent-hills.md</c> are left whole.
    /// <para>
    /// The display name (locale suffix stripped) is the fallback page title when the page
    /// declares none.
    /// </para>
    /// </summary>
    internal static (string Slug, string? Locale, string FileBase) ClassifyFile(string root, string file, HashSet<string> locales)
    {
        var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
        var noExt = rel[..rel.LastIndexOf('.')];
        var slash = noExt.LastIndexOf('/');
        var dir = slash < 0 ? "" : noExt[..(slash + 1)];
        var fileBase = slash < 0 ? noExt : noExt[(slash + 1)..];

        string? locale = null;
        var baseName = fileBase;
        var dot = fileBase.LastIndexOf('.');
        if (dot > 0 && locales.Contains(fileBase[(dot + 1)..]))
        {
            locale = fileBase[(dot + 1)..];
            baseName = fileBase[..dot];
        }

        var slug = dir + baseName;
        if (slug.EndsWith("/index", StringComparison.OrdinalIgnoreCase)) slug = slug[..^"/index".Length];
        return (slug, locale, baseName);
    }

    private static DocPage LoadPage(string file, string slug, string displayName, MarkdownPipeline pipeline)
    {
        var section = slug.Contains('/') ? slug[..slug.LastIndexOf('/')] : "";
        var raw = File.ReadAllText(file);
        var parsed = DocsParser.Parse(raw, pipeline);

        return new DocPage
        {
            Slug = slug,
            Section = section,
            Title = parsed.Title ?? displayName,
            Description = parsed.Description,
            Html = parsed.Html,
            RawText = parsed.RawText,
            Headings = parsed.Headings,
            SourcePath = file,
        };
    }

    /// <summary>
    /// Overlay merge: base + optional per-locale overlay into a fresh content object.
    /// <para>
    /// The sidebar is always copied, so the result never shares groups or items with
    /// <paramref name="baseContent"/> or with another locale's result.
    /// </para>
    /// </summary>
    internal static LocaleContent MergeContent(LocaleContent baseContent, LocaleContent? overlay)
    {
        if (overlay is null)
            return new LocaleContent { Title = baseContent.Title, Description = baseContent.Description, Sidebar = CloneSidebar(baseContent.Sidebar) };
        return new LocaleContent
        {
            Title = NonEmpty(overlay.Title) ?? baseContent.Title,
            Description = NonEmpty(overlay.Description) ?? baseContent.Description,
            Sidebar = MergeSidebar(baseContent.Sidebar, overlay.Sidebar),
        };
    }

    /// <summary>Element-wise merge: positional matching, an overlay's non-empty value wins, the base's shows through where empty.</summary>
    private static List<SidebarGroup> MergeSidebar(List<SidebarGroup> baseGroups, List<SidebarGroup> overlay)
    {
        var merged = new List<SidebarGroup>(baseGroups.Count);
        for (var i = 0; i < baseGroups.Count; i++)
        {
            var g = baseGroups[i];
            var o = i < overlay.Count ? overlay[i] : null;
            merged.Add(new SidebarGroup
            {
                Label = NonEmpty(o?.Label) ?? g.Label,
                Items = MergeItems(g.Items, o?.Items ?? []),
            });
        }
        return merged;
    }

    /// <summary>
    /// Positional merge of sidebar items into fresh items; an overlay's non-empty label or slug
    /// wins, the base's shows through where empty.
    /// </summary>
    private static List<SidebarItem> MergeItems(List<SidebarItem> baseItems, List<SidebarItem> overlay)
    {
        var merged = new List<SidebarItem>(baseItems.Count);
        for (var i = 0; i < baseItems.Count; i++)
        {
            var it = baseItems[i];
            var ov = i < overlay.Count ? overlay[i] : null;
            merged.Add(new SidebarItem
            {
                Label = NonEmpty(ov?.Label) ?? it.Label,
                Slug = NonEmpty(ov?.Slug) ?? it.Slug,
            });
        }
        return merged;
    }

    private static List<SidebarGroup> CloneSidebar(List<SidebarGroup> src) =>
        src.Select(g => new SidebarGroup
        {
            Label = g.Label,
            Items = g.Items.Select(i => new SidebarItem { Label = i.Label, Slug = i.Slug }).ToList(),
        }).ToList();

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
    private static Project Degraded(string id, string error) => new()
    {
        Id = id,
        Config = new ProjectConfig(),
        Locales = new Dictionary<string, LocalePack>(),
        ArtifactsRoot = "",
        Error = error,
    };

    /// <summary>
    /// Sanitize a project id for use as a URL segment <i>and</i> a cache key component:
    /// keep only <c>[a-z0-9-]</c>, lowercase, collapse repeated dashes, trim trailing dashes.
    /// </summary>
    private static string SanitizeId(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";

        var sb = new StringBuilder(raw.Length);
        var lastWasDash = false;
        var lower = raw.ToLowerInvariant();
        foreach (var c in lower)
        {
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9')
            {
                sb.Append(c);
                lastWasDash = false;
            }
            else if (c == '-' && sb.Length > 0 && !lastWasDash)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }

        return sb.ToString().TrimEnd('-');
    }

    private static string ResolvePath(string p, string baseDir) =>
        Path.IsPathRooted(p) ? Path.GetFullPath(p) : Path.GetFullPath(Path.Combine(baseDir, p));

    // Route segments that may be used neither as a project id nor as a locale.
    private static readonly HashSet<string> ReservedIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "search", "packages", "v3", "api", "docs",
    };

    private static readonly JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };

    private sealed class SlugBucket
    {
        public DocPage? Base;
        public readonly Dictionary<string, DocPage> Overrides = new(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>Per-locale runtime pack: content + docs index + search index.</summary>
public sealed class LocalePack
{
    public required LocaleContent Content { get; init; }
    public required DocsIndex Docs { get; init; }
    public required SearchIndex Search { get; init; }
}

/// <summary>
/// One docs project, loaded at boot from its directory.
/// <para>
/// <b>Single-project mode</b> uses <see cref="Id"/>=<c>""</c> and serves at <c>/{locale}/...</c>.
/// <b>Multi-project mode</b> uses a non-empty sanitized id and serves at <c>/docs/{id}/{locale}/...</c>.
/// </para>
/// </summary>
public sealed class Project
{
    /// <summary>Sanitized slug, or empty string in single-project mode.</summary>
    public required string Id { get; init; }

    public required ProjectConfig Config { get; init; }

    /// <summary>Locale → content+index pack. Keys use the casing declared in the project config.</summary>
    public required IReadOnlyDictionary<string, LocalePack> Locales { get; init; }

    /// <summary>Absolute artifacts directory for this project.</summary>
    public required string ArtifactsRoot { get; init; }

    /// <summary>Non-null when the project failed to load.</summary>
    public string? Error { get; init; }

    public bool IsDegraded => Error is not null;

    /// <summary>Default locale from the project config, or empty.</summary>
    public string DefaultLocale => Config.DefaultLocale ?? "";

    /// <summary>URL prefix for project-wide routes (e.g. <c>/docs/{id}/packages</c>). Empty in single-project mode.</summary>
    public string ProjectBasePath => Id.Length == 0 ? "" : $"/docs/{Id}";

    /// <summary>URL prefix for a locale (e.g. <c>/docs/{id}/{locale}</c> or <c>/{locale}</c>).</summary>
    public string LocaleBasePath(string locale) =>
        Id.Length == 0 ? $"/{locale}" : $"{ProjectBasePath}/{locale}";

    public LocalePack? GetLocale(string locale) =>
        Locales.TryGetValue(locale, out var pack) ? pack : null;

    public bool HasLocale(string locale) => Locales.ContainsKey(locale);

    /// <summary>
    /// The name a locale code gives itself in its own language, with the first letter upper-cased.
    /// For a bare language code the trailing parenthetical is dropped. A code
    /// <see cref="CultureInfo"/> does not recognise falls back to itself.
    /// </summary>
    public static string LocaleNativeName(string code)
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(code);
            if (culture.LCID == 0x1000 || culture.EnglishName.Contains("Unknown", StringComparison.OrdinalIgnoreCase))
                return code;

            var name = culture.NativeName;
            if (string.IsNullOrEmpty(name))
                return code;

            name = char.ToUpper(name[0], culture) + name[1..];

            // For a bare language code keep just the name; a tag carrying its own specifiers keeps them.
            if (!code.Contains('-'))
            {
                var paren = name.IndexOf(" (", StringComparison.Ordinal);
                if (paren > 0)
                    name = name[..paren];
            }
            return name;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }
}
