#nullable enable
namespace SharpDocs.NuGet.Domain;

/// <summary>A nuspec dependency group; a null target framework is the legacy flat form.</summary>
public sealed record DependencyGroup(string? TargetFramework, IReadOnlyList<Dependency> Dependencies);

/// <summary>One dependency: package id and its version range, as written.</summary>
public sealed record Dependency(string Id, string? Range);
