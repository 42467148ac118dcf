/*
 * Host name, formatted interfaces and UTC capture time of one snapshot.
 */
using System;
using System.Collections.Generic;

namespace Garneno.Core.Network;

public sealed record NetworkSnapshot(
    string Hostname,
    IReadOnlyList<NetworkInterfaceInfo> Interfaces,
    DateTimeOffset CapturedAtUtc);
