using Microsoft.Extensions.DependencyInjection;
using SharpDocs.Services;

namespace SharpDocs;

public sealed class SharpDocsBuilder
{
    public SharpDocsBuilder(IServiceCollection services)
    {
        Services = services;
    }

    public IServiceCollection Services { get; }

    /// <summary>
    /// Appends an upstream NuGet service index URL to the configuration,
    /// additive over anything already in the <c>SharpDocs</c> config section.
    /// Idempotent.
    /// </summary>
    public SharpDocsBuilder AddUpstream(string serviceIndexUrl, int? maxTake = default)
    {
        if (string.IsNullOrWhiteSpace(serviceIndexUrl))
            throw new ArgumentException("Upstream URL must be non-empty.", nameof(serviceIndexUrl));

        // PostConfigure runs after the section binding, so upstreams added in code come after
        // configured ones.
        Services.PostConfigure<SharpDocsOptions>(o =>
        {
            // The duplicate check ignores case. A repeated URL keeps its existing MaxTake, and the
            // new value is ignored.
            if (o.Upstreams.Any(u => string.Equals(u.Url, serviceIndexUrl, StringComparison.OrdinalIgnoreCase)))
                return;

            o.Upstreams.Add(new UpstreamConfig { Url = serviceIndexUrl, MaxTake = maxTake });
        });

        return this;
    }
}
