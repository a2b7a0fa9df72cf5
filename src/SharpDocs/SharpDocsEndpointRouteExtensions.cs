/*
 * Maps the documentation endpoints in one of two URL layouts, chosen by whether the registry holds
 * several projects. Resolving the registry here runs its factory, which also sets the feed gate.
 * Health checks and attribute-routed controllers are mapped in both layouts.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using SharpDocs.Services;

namespace SharpDocs;

public static class SharpDocsEndpointRouteExtensions
{
    public static void MapSharpDocs(this IEndpointRouteBuilder app)
    {
        // Materialize the registry so the topology branch is decided by the
        // real config.
        var registry = app.ServiceProvider.GetRequiredService<ProjectRegistry>();

        app.MapHealthChecks("/health");
        // This covers attribute-routed controllers. The conventional routes below serve the
        // documentation pages.
        app.MapControllers();

        // In multi-project mode, pages live under "docs/{projectId}/{locale}". In single-project
        // mode, they start directly at "{locale}".
        if (registry.IsMultiProject)
        {
            app.MapControllerRoute(
                "sharpdocs-home",
                "",
                new { controller = "Home", action = "Index" });

            app.MapControllerRoute(
                "sharpdocs-project-redirect",
                "docs/{projectId}",
                new { controller = "Home", action = "ProjectRedirect" });

            // The literal "search" segment makes this route more specific than the catch-all page
            // route. For example, "docs/lib/en/search" reaches Search, not Docs.
            app.MapControllerRoute(
                "sharpdocs-project-search",
                "docs/{projectId}/{locale}/search",
                new { controller = "Search", action = "Index" });

            app.MapControllerRoute(
                "sharpdocs-project-page",
                "docs/{projectId}/{locale}/{**slug}",
                new { controller = "Docs", action = "Page" });
        }
        else
        {
            app.MapControllerRoute(
                "sharpdocs-root-redirect",
                "",
                new { controller = "Home", action = "RootRedirect" });

            app.MapControllerRoute(
                "sharpdocs-search",
                "{locale}/search",
                new { controller = "Search", action = "Index" });

            // The catch-all slug may be empty, so "en" alone reaches Docs.Page with no slug.
            app.MapControllerRoute(
                "sharpdocs-page",
                "{locale}/{**slug}",
                new { controller = "Docs", action = "Page" });
        }
    }
}
