/*
 * Wraps one device entry and, in the constructor, builds lenses for its vsys, device-group and
 * template entries through LensParsing.EntriesOf, plus its interfaces from network/interface. Each
 * collection is built once there and is not rebuilt later.
 */
namespace Garneno.Config.Lenses;

/// <summary>Top-level lens for one device entry. Holds the vsys, device-group and template collections plus declared interfaces.</summary>
public sealed class DeviceLens
{
    public DeviceLens(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        VirtualSystems = LensParsing.EntriesOf(node, "vsys", static entry => new VsysLens(entry));
        DeviceGroups = LensParsing.EntriesOf(node, "device-group", static entry => new DeviceGroupLens(entry));
        Templates = LensParsing.EntriesOf(node, "template", static entry => new TemplateLens(entry));
        // A missing network or interface element passes null, which CollectFrom turns into an
        // empty list.
        Interfaces = InterfaceLens.CollectFrom(node.Child("network")?.Child("interface"));
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public IReadOnlyList<VsysLens> VirtualSystems { get; }
    public IReadOnlyList<DeviceGroupLens> DeviceGroups { get; }
    public IReadOnlyList<TemplateLens> Templates { get; }
    public IReadOnlyList<InterfaceLens> Interfaces { get; }
}
