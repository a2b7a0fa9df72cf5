namespace SharpDocs.Controllers;

using Microsoft.AspNetCore.Mvc;
using SharpDocs.NuGet.Sources;
using SharpDocs.Services;

/// <summary>
/// A project's own local packages: each package id in its artifacts root with its versions.
/// <c>/packages</c> in single-project mode, <c>/docs/{projectId}/packages</c> in multi-project mode.
/// </summary>
public sealed class ManifestController : Controller
{
    private readonly ProjectRegistry _registry;
    private readonly LocalFolderSource _local;

    public ManifestController(ProjectRegistry registry, LocalFolderSource local)
    {
        _registry = registry;
        _local = local;
    }

    [HttpGet("packages")]
    [HttpGet("docs/{projectId}/packages")]
    public IActionResult Index(string? projectId)
    {
        var project = projectId is null
            ? (_registry.IsMultiProject ? null : _registry.Default)
            : (_registry.IsMultiProject ? _registry.Find(projectId) : null);
        if (project is null || project.IsDegraded) return NotFound();

        var packages = _local.GetIdsForRoot(project.ArtifactsRoot)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(id => new { id, versions = _local.GetLocalVersions(id).Select(l => l.Version) });
        return Ok(packages);
    }
}
