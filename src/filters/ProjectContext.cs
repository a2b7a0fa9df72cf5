#nullable enable
namespace SharpDocs.Filters;

using Microsoft.AspNetCore.Http;
using SharpDocs.Services;

/// <summary>
/// Per-request state set by <see cref="ResolveProjectContextAttribute"/>: the resolved
/// project, the loaded pack for a specific locale within it, and that locale.
/// Lives in the filter layer — it references <c>LocalePack</c>, which models deliberately
/// doesn't, preserving the "models stay I/O-free" rule.
/// </summary>
public sealed record ProjectContext(Project Project, LocalePack Pack, string Locale);

/// <summary>
/// The context travels between the filter and the action through HttpContext.Items, which lives
/// only for one request.
/// </summary>
public static class ProjectContextExtensions
{
    /// <summary>
    /// The namespaced key keeps this entry from colliding with other HttpContext.Items entries.
    /// </summary>
    private const string ItemsKey = "SharpDocs.ProjectContext";

    /// <summary>
    /// This returns null when no filter stored a context for this request, because a missing key or
    /// a foreign value fails the "as" cast.
    /// </summary>
    public static ProjectContext? GetProjectContext(this HttpContext ctx)
        => ctx.Items[ItemsKey] as ProjectContext;

    /// <summary>
    /// This is internal, so only code in this assembly, such as the filter, can assign the context.
    /// </summary>
    internal static void SetProjectContext(this HttpContext ctx, ProjectContext value)
        => ctx.Items[ItemsKey] = value;
}
