using Garneno.Agent.Tools;

namespace Garneno.App.Services;

/// <summary>Hands LILA's capability manifest (<see cref="LilaCapabilityManifest.Sections"/>) to the
/// agent's tool catalog, so the tools and the prompt describe the same capabilities.</summary>
internal sealed class LilaCapabilityManifestSource : ICapabilityManifestSource
{
    public IReadOnlyList<CapabilityManifestSection> Sections => LilaCapabilityManifest.Sections;
}
