namespace SharpDocs.Services;

/// <summary>The <c>SharpDocs</c> configuration section, bound by AddSharpDocs.</summary>
public sealed class SharpDocsOptions
{
    /// <summary>Docs root holding <c>sharpdocs.json</c>, relative to the content root.</summary>
    public string DocsRoot { get; set; } = "content";

    /// <summary>Single-project artifacts folder (<c>.nupkg</c> files), relative to the content root.</summary>
    public string ArtifactsRoot { get; set; } = "artifacts";

    /// <summary>Upstream NuGet service indexes merged into the feed after the local packages.</summary>
    public List<UpstreamConfig> Upstreams { get; set; } = new();

    public int UpstreamTimeoutSeconds { get; set; } = 30;
}

/// <summary>One upstream feed: its service index URL and an optional cap on search/autocomplete take.</summary>
public sealed class UpstreamConfig
{
    public string Url { get; set; } = "";
    public int? MaxTake { get; set; }
}
