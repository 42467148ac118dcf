/*
 * Presents a captured network snapshot in a panel. RefreshAsync asks the perspective service for a
 * snapshot, and ApplySnapshot copies it into observable properties and rebuilds Interfaces with
 * one display-ready MyInterfaceRow per interface. Each row flattens the interface's address lists
 * into comma-joined text. IsRefreshing blocks overlapping refreshes, and failures of the two
 * caught exception types go to LastError instead of propagating.
 */
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Core.Network;

namespace Garneno.App.ViewModels;

/// <summary>
/// Immutable display copy of one interface, taken once at construction, so later changes to the
/// source object do not show up in the row.
/// </summary>
public sealed class MyInterfaceRow
{
    public MyInterfaceRow(MyInterface iface)
    {
        ArgumentNullException.ThrowIfNull(iface);
        Name = iface.Name;
        Description = iface.Description;
        InterfaceType = iface.InterfaceType;
        IsOperational = iface.IsOperational;
        StatusDisplay = iface.IsOperational ? "Up" : "Down";
        MacAddress = iface.MacAddress;
        IPv4Display = JoinOrDash(iface.IPv4Addresses);
        IPv6Display = JoinOrDash(iface.IPv6Addresses);
        GatewaysDisplay = JoinOrDash(iface.Gateways);
        DnsDisplay = JoinOrDash(iface.DnsServers);
        DhcpDisplay = JoinOrDash(iface.DhcpServers);
    }

    public string Name { get; }
    public string Description { get; }
    public string InterfaceType { get; }
    public bool IsOperational { get; }
    public string StatusDisplay { get; }
    public string MacAddress { get; }
    public string IPv4Display { get; }
    public string IPv6Display { get; }
    public string GatewaysDisplay { get; }
    public string DnsDisplay { get; }
    public string DhcpDisplay { get; }

    /// <summary>
    /// Empty lists show an em dash; for example the values "a" and "b" become "a, b".
    /// </summary>
    private static string JoinOrDash(IReadOnlyList<string> values) =>
        values.Count == 0 ? "—" : string.Join(", ", values);
}

public sealed partial class MyPerspectivePanelViewModel : ObservableObject
{
    private readonly IMyPerspectiveService _perspective;

    [ObservableProperty]
    private string _hostname = string.Empty;

    [ObservableProperty]
    private string _capturedAtDisplay = string.Empty;

    [ObservableProperty]
    private string _summary = string.Empty;

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private string _lastError = string.Empty;

    public MyPerspectivePanelViewModel(IMyPerspectiveService perspective)
    {
        ArgumentNullException.ThrowIfNull(perspective);
        _perspective = perspective;
    }

    public ObservableCollection<MyInterfaceRow> Interfaces { get; } = new();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Returning early while a refresh is running keeps two snapshots from interleaving their
        // Clear and Add calls on Interfaces.
        if (IsRefreshing) return;
        IsRefreshing = true;
        // Clears the previous error before each new attempt, so only the latest failure is shown.
        LastError = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so ApplySnapshot updates the
            // bound properties and the collection there.
            MyPerspective snapshot = await _perspective.GetCurrentAsync().ConfigureAwait(true);
            ApplySnapshot(snapshot);
        }
        catch (InvalidOperationException ex)
        {
            // Any other exception type propagates to the caller, but finally still resets
            // IsRefreshing.
            LastError = ex.Message;
        }
        catch (NetworkInformationException ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private void ApplySnapshot(MyPerspective snapshot)
    {
        // A null or empty hostname is shown as "(unknown)".
        Hostname = string.IsNullOrEmpty(snapshot.Hostname) ? "(unknown)" : snapshot.Hostname;
        // The invariant culture keeps this timestamp format the same whatever the user's locale.
        CapturedAtDisplay = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{snapshot.CapturedAtUtc.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC");
        // Each snapshot replaces the previous rows instead of merging with them.
        Interfaces.Clear();
        foreach (MyInterface iface in snapshot.Interfaces)
        {
            Interfaces.Add(new MyInterfaceRow(iface));
        }
        // Counts the rows just added, so the summary always matches the list.
        Summary = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Interfaces.Count} interfaces");
    }
}
