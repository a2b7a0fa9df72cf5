/*
 * Registers the documentation services. These are bound options, a decompressing HTTP client, the
 * project registry, and a composite NuGet source of the local folder plus configured upstreams. It
 * also swaps MVC's controller discovery for a provider that can hide the feed controllers. The
 * feed gate is shared: it is created here, written when the registry singleton is first resolved,
 * and read during controller discovery. MapSharpDocs resolves the registry before mapping
 * controllers. The returned builder lets callers add upstreams afterwards.
 */
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SharpDocs.NuGet.Sources;
using SharpDocs.Services;
using System.Net;

namespace SharpDocs;

public static class SharpDocsServiceCollectionExtensions
{
    public static SharpDocsBuilder AddSharpDocs(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionName = nameof(SharpDocs))
    {
        // Bind the configured section.
        services.Configure<SharpDocsOptions>(configuration.GetSection(sectionName));

        // Default HttpClient with automatic gzip/deflate decompression.
        services.AddHttpClient(Options.DefaultName)
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip
                    | DecompressionMethods.Deflate,
            });

        // FeedGate is filled in once the registry is built and decides whether
        // the feed controllers are discovered.
        var feedGate = new FeedGate();
        // This same instance is captured by FeedControllerProvider below, so the registry
        // factory's write to HasFeed is what controller discovery sees.
        services.AddSingleton(feedGate);

        services.AddSingleton(sp =>
        {
            // ActivatorUtilities builds ProjectRegistry with constructor arguments from the
            // container without registering the type itself.
            var registry = ActivatorUtilities.CreateInstance<ProjectRegistry>(sp);
            sp.GetRequiredService<FeedGate>().HasFeed = registry.HasFeed;
            return registry;
        });

        services.AddSingleton<UpstreamResolver>();
        services.AddHostedService<SharpDocsStartupService>();

        // NuGet source registry: the local-folder source first, then each
        // upstream, optionally capped by its MaxTake.
        services.AddSingleton<LocalFolderSource>();
        services.AddSingleton<INuGetSource>(sp =>
        {
            var local = sp.GetRequiredService<LocalFolderSource>();
            var resolver = sp.GetRequiredService<UpstreamResolver>();
            var http = sp.GetRequiredService<IHttpClientFactory>();
            var loggers = sp.GetRequiredService<ILoggerFactory>();
            var opts = sp.GetRequiredService<IOptions<SharpDocsOptions>>().Value;

            // Clamped to at least one second, so 0 or -5 becomes 1s, while 30 stays 30s.
            var timeout = TimeSpan.FromSeconds(Math.Max(1, opts.UpstreamTimeoutSeconds));
            // The local folder source comes first, followed by the upstreams in resolver order.
            var sources = new List<INuGetSource> { local };
            foreach (var endpoints in resolver.Upstreams)
            {
                INuGetSource src = new UpstreamHttpSource(
                    endpoints,
                    http,
                    timeout,
                    loggers.CreateLogger<UpstreamHttpSource>());
                // The source is wrapped only when MaxTake has a value. For example, a MaxTake of
                // 50 wraps the source in CappedSource with a cap of 50.
                if (endpoints.MaxTake is int cap)
                    src = new CappedSource(src, cap);
                sources.Add(src);
            }
            return new AggregateSource(sources);
        });

        var mvc = services.AddControllersWithViews();
        mvc.ConfigureApplicationPartManager(apm =>
        {
            // Replace the default controller discovery with the feed-aware provider.
            foreach (var provider in apm.FeatureProviders.OfType<ControllerFeatureProvider>().ToList())
                apm.FeatureProviders.Remove(provider);

            // Without this replacement, the default provider would expose NuGetController and
            // ManifestController even when no feed is configured.
            apm.FeatureProviders.Add(new FeedControllerProvider(feedGate));
        });

        services.AddHealthChecks();

        return new SharpDocsBuilder(services);
    }
}
