/*
 * Renders docs search results: the project context resolved by the filter supplies its Pack's
 * search index, whose ranked results for q become the view's model.
 */
namespace SharpDocs.Controllers;

using Microsoft.AspNetCore.Mvc;
using SharpDocs.Filters;

/// <summary>Docs search within the current project and locale.</summary>
public sealed class SearchController : Controller
{
    [HttpGet]
    [ResolveProjectContext]
    public IActionResult Index(string? q)
    {
        var ctx = HttpContext.GetProjectContext()!;
        ViewData["Query"] = q;
        return View("Index", ctx.Pack.Search.Query(q));
    }
}
