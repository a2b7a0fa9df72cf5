#nullable enable
namespace SharpDocs.Controllers;

using Microsoft.AspNetCore.Mvc;
using SharpDocs.Services;

/// <summary>
/// Serves the landing page. In multi-project mode it shows a project list; redirects
/// prefer the locale the visitor already chose via cookie, falling back to each
/// project's own default. The root redirects to the default project's locale root.
/// </summary>
public sealed class HomeController : Controller
{
    /// <summary>
    /// ResolveProjectContextAttribute writes this cookie on every resolved docs request and
    /// PreferredLocale reads it, so renaming it orphans every stored preference.
    /// </summary>
    public const string LocaleCookieName = "sharpdocs_locale";

    private readonly ProjectRegistry _registry;

    public HomeController(ProjectRegistry registry) => _registry = registry;

    [HttpGet]
    public IActionResult RootRedirect()
    {
        // "/" and "/docs/{id}" both fall through when the resolved default project
        // turns out unusable: a site with zero valid projects has no root to redirect
        // to (the shell still renders; only this convenience redirect has nothing to
        // point at), and a degraded default project must not become a redirect target
        // just because it happens to be first in scan order.
        var project = _registry.Default;
        // This redirects only to a known, healthy project. Otherwise the site returns 404 instead
        // of pointing visitors at a page that would fail.
        return project is null || project.IsDegraded ? NotFound() : Redirect(project.LocaleBasePath(PreferredLocale(project)));
    }

    /// <summary>
    /// "/" in multi-project mode. With exactly one project registered, this behaves identically
    /// to <see cref="ProjectRedirect"/> — redirect straight to that project's default-locale
    /// root — so a single-project multi-mode install still feels like single-project mode.
    /// With two or more, show the project picker.
    /// </summary>
    [HttpGet]
    public IActionResult Index()
    {
        // A single degraded project falls through to the picker view, so the site never redirects
        // into a project that would 404.
        if (_registry.Projects.Count == 1 && !_registry.Projects[0].IsDegraded)
        {
            var only = _registry.Projects[0];
            return Redirect(only.LocaleBasePath(PreferredLocale(only)));
        }
        return View("Index", _registry);
    }

    [HttpGet]
    public IActionResult ProjectRedirect(string projectId)
    {
        // Unknown and degraded ids both return 404, matching the filter's own check for docs
        // routes.
        var project = _registry.Find(projectId);
        return project is null || project.IsDegraded
            ? NotFound()
            : Redirect(project.LocaleBasePath(PreferredLocale(project)));
    }

    private string PreferredLocale(Project project)
    {
        // Cookie preference is a soft default — once a session's cookie is fixed to one
        // locale, landing on another project's root would otherwise 404 (HasLocale check
        // fails) even though that project's own defaults work fine.
        var cookie = Request.Cookies[LocaleCookieName];
        // An empty cookie, or one naming a locale this project lacks, yields the project's
        // DefaultLocale. For example, a cookie of "sv" on a project that only ships "en" falls
        // back.
        return !string.IsNullOrEmpty(cookie) && project.HasLocale(cookie) ? cookie : project.DefaultLocale;
    }
}
