/*
 * Settings navigation entry; ParentKey is null when omitted.
 */
namespace Garneno.App.ViewModels;

public sealed record SettingsNavItem(string Key, string Label, string? ParentKey = null);
