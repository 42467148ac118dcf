using System.Management.Automation;

namespace Garneno.Workflows.Veeam.Adapters;

/// <summary>
/// Shared property-extraction helpers for VBR PSObjects. VBR returns plain .NET objects in
/// live PowerShell, but also surfaces nested host objects as child PSObjects whose Name
/// property we pull out here. Parsing is deliberately defensive: any missing or
/// non-string property yields an empty or null value rather than throwing.
/// </summary>
internal static class PsObjectParser
{
    /// <summary>
    /// Returns null both when the property is absent and when its value is null; callers cannot
    /// tell the two apart.
    /// </summary>
    internal static string? String(PSObject obj, string name)
    {
        var prop = obj.Properties[name];
        if (prop is null)
        {
            return null;
        }

        var raw = prop.Value;
        return raw?.ToString();
    }

    /// <summary>
    /// Wraps the parent value with PSObject.AsPSObject so plain .NET objects and child PSObjects
    /// are read the same way; a missing parent or child yields null.
    /// </summary>
    internal static string? NestedString(PSObject obj, string parent, string child)
    {
        var parentProp = obj.Properties[parent];
        object? parentValue = parentProp?.Value;
        if (parentValue is null)
        {
            return null;
        }

        var childProp = PSObject.AsPSObject(parentValue).Properties[child];
        var raw = childProp?.Value;
        return raw?.ToString();
    }

    /// <summary>
    /// Name falls back to an empty string so records always have a non-null name, while Description
    /// stays nullable.
    /// </summary>
    internal static VeeamServer ParseServer(PSObject obj) => new(
        String(obj, "Name") ?? string.Empty,
        String(obj, "Type") ?? string.Empty,
        String(obj, "Description"));

    /// <summary>
    /// The host name comes from the nested Host.Name property, not from a flat property on the
    /// proxy.
    /// </summary>
    internal static VeeamProxy ParseProxy(PSObject obj) => new(
        String(obj, "Name") ?? string.Empty,
        NestedString(obj, "Host", "Name"),
        String(obj, "Description"));

    internal static VeeamRepository ParseRepository(PSObject obj) => new(
        String(obj, "Name") ?? string.Empty,
        String(obj, "Path"),
        NestedString(obj, "Host", "Name"),
        String(obj, "Description"));
}
