using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using SharpDocs.Controllers;
using System.Reflection;

namespace SharpDocs.Services;

/// <summary>
/// Suppresses the package feed controllers when no feed is configured, so the
/// hosting application owns those URLs.
/// </summary>
internal sealed class FeedControllerProvider(FeedGate gate) : ControllerFeatureProvider
{
    private readonly FeedGate _gate = gate;

    protected override bool IsController(TypeInfo typeInfo)
    {
        if (!base.IsController(typeInfo))
            return false;

        // HasFeed is read during controller discovery, so the registry must already be resolved.
        // MapSharpDocs resolves it before MapControllers.
        if (_gate.HasFeed)
            return true;

        var type = typeInfo.AsType();
        // Without a feed, only these two controllers are hidden and all others are discovered as
        // usual.
        return type != typeof(NuGetController) && type != typeof(ManifestController);
    }
}

/// <summary>Resolved after the registry is built, from the registry's own config.</summary>
internal sealed class FeedGate
{
    public bool HasFeed { get; set; }
}
