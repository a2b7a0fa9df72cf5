namespace SharpDocs.Filters;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using SharpDocs.Controllers;
using SharpDocs.Services;

/// <summary>
/// Resolves the current project + locale from the route for any docs action, failing
/// fast with a clean 404 (rather than a partial render with broken assets) when the
/// project is unknown or degraded, and redirecting to the project's default locale when
/// the route asks for a locale this project doesn't ship. Stashes a <see cref="ProjectContext"/> in
/// HttpContext.Items for the action to read, and sets <c>ViewData["Project"]</c> /
/// <c>ViewData["Locale"]</c> for the shared layout.
///
/// In single-project mode there is no <c>{projectId}</c> in the route — the registry's
/// default project is used instead.
/// </summary>
public sealed class ResolveProjectContextAttribute : Attribute, IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        var registry = context.HttpContext.RequestServices.GetRequiredService<ProjectRegistry>();
        var routeValues = context.RouteData.Values;
        var projectId = routeValues["projectId"] as string;
        // A missing route locale becomes "", so a null never reaches HasLocale or LocaleBasePath.
        var locale = routeValues["locale"] as string ?? "";

        // In multi-project mode a missing projectId resolves to null and ends in 404. In
        // single-project mode any projectId route value is ignored.
        Project? project = registry.IsMultiProject
            ? (projectId is null ? null : registry.Find(projectId))
            : registry.Default;

        if (project is null || project.IsDegraded)
        {
            // Setting Result short-circuits the pipeline, so the action never runs without a
            // context.
            context.Result = new NotFoundResult();
            return;
        }

        if (!project.HasLocale(locale))
        {
            // requested-locale fallback: preserve the rest of the URL, rebase it onto
            // the project's default locale.
            var currentPath = context.HttpContext.Request.Path.Value ?? "";
            var prefix = project.LocaleBasePath(locale);
            // The tail is kept only when the path starts with the requested locale's base,
            // compared case-insensitively. For example, "{prefix}/intro" keeps "/intro". Otherwise
            // the redirect lands on the default locale's root.
            var restPath = currentPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? currentPath[prefix.Length..]
                : "";
            // QueryString.Value includes the leading "?" (or is empty), so it can be appended as
            // is.
            var query = context.HttpContext.Request.QueryString.Value ?? "";
            context.Result = new RedirectResult(project.LocaleBasePath(project.DefaultLocale) + restPath + query);
            return;
        }

        var pack = project.GetLocale(locale);
        var ctx = new ProjectContext(project, pack, locale);
        context.HttpContext.SetProjectContext(ctx);
        // The cookie is written only after HasLocale passed, so it always names a locale that
        // exists in at least one project.
        context.HttpContext.Response.Cookies.Append(HomeController.LocaleCookieName, locale);

        // ViewData exists only on MVC Controller, so other controller types get the Items context
        // but no layout values.
        if (context.Controller is Controller controller)
        {
            controller.ViewData["Project"] = project;
            controller.ViewData["Locale"] = locale;
        }
    }

    public void OnActionExecuted(ActionExecutedContext context) { }
}
