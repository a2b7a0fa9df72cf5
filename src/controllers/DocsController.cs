namespace SharpDocs.Controllers;

using Microsoft.AspNetCore.Mvc;
using SharpDocs.Filters;

/// <summary>
/// Serves the Markdown docs. One locale-aware wildcard route (resolved further by
/// <see cref="ResolveProjectContextAttribute"/>) handles every project and locale:
/// it renders the page with the locale's nav tree and the active slug.
/// </summary>
public sealed class DocsController : Controller
{
    /// <summary>
    /// {slug?} is a single segment in a route template, so a slug containing "/" (all of them:
    /// "getting-started/example", "architecture/cross-region", ...) 404s through "{slug?}".
    /// The catch-all "{**slug?}" matches any number of segments, including an empty one.
    /// </summary>
    [HttpGet]
    [ResolveProjectContext]
    public IActionResult Page(string? slug)
    {
        // ResolveProjectContext runs before this action and either stores the context or sets a
        // 404 or redirect result, so the context is set whenever this body runs.
        var ctx = HttpContext.GetProjectContext()!;
        // Trimming slashes makes "guide/" and "guide" the same lookup, and a missing or all-slash
        // slug becomes "index".
        var normalized = (slug ?? "").Trim('/');
        if (string.IsNullOrEmpty(normalized)) normalized = "index";

        var found = ctx.Pack.Docs.Find(normalized);
        if (found is null) return NotFound();

        ViewData["Nav"] = ctx.Pack.Docs.Nav;
        // This uses the slug of the page that was found rather than the raw request value, so the
        // nav highlight matches what is rendered.
        ViewData["ActiveSlug"] = found.Slug;
        return View("Index", found);
    }
}
