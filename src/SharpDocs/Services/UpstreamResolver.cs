using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SharpDocs.Services;

/// <summary>The base URLs one upstream's service index names; null where it names none.</summary>
public sealed class UpstreamEndpoints
{
    public required string ServiceIndexUrl { get; init; }
    public string? FlatContainer { get; init; }
    public string? Registration { get; init; }
    public string? Search { get; init; }
    public string? Autocomplete { get; init; }
    public int? MaxTake { get; init; }
}

/// <summary>
/// Reads each configured upstream's service index once, at start-up. An upstream that
/// cannot be read is logged and left out; it never stops the host.
/// </summary>
public sealed class UpstreamResolver(
    IOptions<SharpDocsOptions> options,
    IHttpClientFactory httpFactory,
    ILogger<UpstreamResolver> log)
{
    public IReadOnlyList<UpstreamEndpoints> Upstreams { get; private set; } = [];

    public async Task ResolveAsync(CancellationToken ct)
    {
        var opts = options.Value;
        var resolved = new List<UpstreamEndpoints>();
        foreach (var upstream in opts.Upstreams)
        {
            try
            {
                using var client = httpFactory.CreateClient();
                client.Timeout = TimeSpan.FromSeconds(Math.Max(1, opts.UpstreamTimeoutSeconds));
                using var doc = JsonDocument.Parse(await client.GetStringAsync(upstream.Url, ct));
                var resources = doc.RootElement.GetProperty("resources").EnumerateArray()
                    .Select(r => (Type: r.GetProperty("@type").GetString() ?? "", Id: r.GetProperty("@id").GetString()))
                    .ToList();

                // A resource type may carry a version suffix ("RegistrationsBaseUrl/3.6.0").
                string? Find(string type) => resources
                    .FirstOrDefault(r => r.Type == type || r.Type.StartsWith(type + "/", StringComparison.Ordinal)).Id;

                resolved.Add(new UpstreamEndpoints
                {
                    ServiceIndexUrl = upstream.Url,
                    FlatContainer = Find("PackageBaseAddress/3.0.0"),
                    Registration = Find("RegistrationsBaseUrl"),
                    Search = Find("SearchQueryService"),
                    Autocomplete = Find("SearchAutocompleteService"),
                    MaxTake = upstream.MaxTake,
                });
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Upstream {Url} could not be resolved; leaving it out.", upstream.Url);
            }
        }
        Upstreams = resolved;
    }
}

/// <summary>Resolves the upstream feeds before the host serves requests.</summary>
internal sealed class SharpDocsStartupService(UpstreamResolver resolver) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => resolver.ResolveAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
