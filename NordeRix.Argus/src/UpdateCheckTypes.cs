/*
 * Shared contracts: last-check persistence, an on/off policy gate, and check result enums.
 */
using System;

namespace NordeRix.Argus;

public enum BeaconCheckStatus { Pass, Skipped, Failed }

public interface ILastCheckPersister
{
    DateTimeOffset? Load();
    void Save(DateTimeOffset value);
}

public interface IUpdateCheckPolicy
{
    bool IsEnabled();
}

public enum UpdateCheckOutcome { Skipped, NoData, UpToDate, UpdateAvailable }
