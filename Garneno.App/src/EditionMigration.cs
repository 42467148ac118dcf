using System.Globalization;

using System.Security.Cryptography;
using System.Text;
using Garneno.Storage.Credentials;

namespace Garneno.App;

internal sealed record GarnenoDataRoots(string RoamingRoot, string LocalRoot)
{
    public static GarnenoDataRoots ProductionDefaults() => new(
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.Create), "GarnenoForVeeam"),
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create), "GarnenoForVeeam"));
}

internal static class EditionMigration
{
    public static void MigrateIfNeeded()
    {
        if (string.Equals("GarnenoForVeeam", "Garneno", StringComparison.Ordinal))
        {
            return;
        }

        var roamingRoot = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        var localRoot = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        // Captured before MigrateRoots runs, because that call can create the target roaming
        // folder; checking afterwards would always see it and credentials would never be copied.
        var isFirstRun = !System.IO.Directory.Exists(System.IO.Path.Combine(roamingRoot, "GarnenoForVeeam"));
        MigrateRoots(roamingRoot, localRoot, "Garneno", "GarnenoForVeeam");
        if (isFirstRun)
        {
            // The default store is the source and the "GarnenoForVeeam:" store is the target.
            // This runs only on first run, so a key later removed in this edition is not brought
            // back on the next launch.
            MigrateCredentials(CredentialStoreFactory.Create(), CredentialStoreFactory.Create("GarnenoForVeeam:"));
        }
    }

    internal static void MigrateCredentials(ICredentialStore source, ICredentialStore target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        foreach (var key in MigratableCredentialKeys)
        {
            try
            {
                // An existing non-blank target secret always wins. A whitespace-only value counts
                // as absent and may be replaced.
                if (!string.IsNullOrWhiteSpace(target.GetSecret(key)))
                {
                    continue;
                }

                var sourceSecret = source.GetSecret(key);
                // A missing or blank source secret is skipped, so an empty value is never written
                // to the target.
                if (string.IsNullOrWhiteSpace(sourceSecret))
                {
                    continue;
                }

                target.SetSecret(key, sourceSecret);
                Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[edition-migration] Copied credential '{key}' from the Base namespace for first-run."));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[edition-migration] Skipped credential '{key}': {exception.Message}"));
            }
        }
    }

    internal static readonly IReadOnlyList<string> MigratableCredentialKeys = Services.LlmKeySlots.All;

    internal static void MigrateRoots(string roamingRoot, string localRoot, string sourceLeaf, string targetLeaf)
    {
        // Roaming and local roots are migrated independently; a failure in one is logged and does
        // not stop the other.
        TryMigrate(roamingRoot, sourceLeaf, targetLeaf, "settings");
        TryMigrate(localRoot, sourceLeaf, targetLeaf, "local-data");
    }

    // Copies an old data folder to its new name exactly once (target absent, source present).
    // Copy-then-rename: content goes into a temp sibling, then one rename publishes it, so
    // readers never see a half-migrated target and never lose old data.
    private static void TryMigrate(string root, string sourceLeaf, string targetLeaf, string kind)
    {
        try
        {
            MigrateOne(root, sourceLeaf, targetLeaf, kind);
        }
        catch (System.UnauthorizedAccessException denied)
        {
            // Redirected/policy-restricted profile, or users without rights to create alongside
            // an admin-owned leftover. Never fatal: an unmigrated name is a degraded experience,
            // a crashing launcher is a dead one.
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[edition-migration] Skipped {kind} copy (ACL denial): {denied.Message}"));
        }
        catch (System.IO.IOException locked)
        {
            // Lost the rename race (the other edition finished first) or an antivirus scan
            // holds a file: the target now exists, or the temp copy must be thrown away.
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[edition-migration] Skipped {kind} copy: {locked.Message}"));
        }
    }

    private static void MigrateOne(string root, string sourceLeaf, string targetLeaf, string kind)
    {
        var source = System.IO.Path.Combine(root, sourceLeaf);
        var target = System.IO.Path.Combine(root, targetLeaf);
        // Unlocked fast path for the common case, so most launches never touch the lockfile.
        if (System.IO.Directory.Exists(target) || !System.IO.Directory.Exists(source))
        {
            return;
        }

        // Held until the method returns, covering the copy, the exists check and the move.
        using var migrationLock = FileLock.Acquire(root, targetLeaf);
        // Checked again under the lock: the other process may have finished the migration while
        // this one waited in Acquire.
        if (System.IO.Directory.Exists(target))
        {
            return;
        }

        if (!System.IO.Directory.Exists(source))
        {
            return;
        }

        // A sibling in the same root, so the Move below is a rename on one volume rather than a
        // copy.
        var tempTarget = target + ".migrating";
        // Clears a temp folder left by an interrupted attempt. CopyDirectory never overwrites, so
        // stale files left in it would otherwise survive into the published target.
        DeleteIfExists(tempTarget);
        try
        {
            CopyDirectory(source, tempTarget);
            if (System.IO.Directory.Exists(target))
            {
                // Cannot happen while the lock is held; if it does, the temp copy is discarded
                // rather than raced, and the existing target stands untouched.
                DeleteIfExists(tempTarget);
                return;
            }

            // Throws IOException if the target appeared meanwhile; the catch below deletes the
            // temp copy and rethrows.
            System.IO.Directory.Move(tempTarget, target);
        }
        catch
        {
            // Abort the attempt entirely: the temp copy must never be mistaken for migrated data.
            DeleteIfExists(tempTarget);
            throw;
        }

        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[edition-migration] Copied {kind} from '{source}' to '{target}' for first-run."));
    }

    // System.IO has no recursive directory copy; the old dir stays intact as a rollback path.
    // Existing target entries always win — never overwrite.
    private static void CopyDirectory(string source, string target)
    {
        // CreateDirectory does nothing if the folder already exists, so merging into an existing
        // target subtree works.
        System.IO.Directory.CreateDirectory(target);
        foreach (var file in System.IO.Directory.EnumerateFiles(source))
        {
            var name = System.IO.Path.GetFileName(file);
            if (!System.IO.File.Exists(System.IO.Path.Combine(target, name)))
            {
                System.IO.File.Copy(file, System.IO.Path.Combine(target, name), overwrite: false);
            }
        }

        foreach (var subdirectory in System.IO.Directory.EnumerateDirectories(source))
        {
            var name = System.IO.Path.GetFileName(subdirectory);
            CopyDirectory(subdirectory, System.IO.Path.Combine(target, name));
        }
    }

    private static void DeleteIfExists(string dir)
    {
        if (System.IO.Directory.Exists(dir))
        {
            System.IO.Directory.Delete(dir, recursive: true);
        }
    }

    // Cross-edition launch race: exactly one instance per target folder performs the
    // migration. A lockfile -- not an in-process lock -- coordinates the two editions,
    // which are different processes.
    // Stale-lock handling: the open is FileMode.OpenOrCreate with FileShare.None, so the
    // operating system itself releases the handle when the holder exits or crashes. There
    // is no timeout and no PID file, because a PID is recyclable and a timeout would
    // false-positive on a large profile copy on a slow network drive. A lock we cannot open
    // is never adopted - retrying rides out the transient IOException sharing creates.
    private sealed class FileLock : System.IDisposable
    {
        private readonly System.IO.FileStream handle;

        private FileLock(System.IO.FileStream handle)
        {
            this.handle = handle;
        }

        public static FileLock Acquire(string root, string targetLeaf)
        {
            // Makes sure the root exists, so opening the lockfile cannot fail on a missing
            // directory, which would otherwise be retried until attempts run out.
            System.IO.Directory.CreateDirectory(root);
            var lockPath = System.IO.Path.Combine(root, LockFileName(targetLeaf));

            // 200 retries at 50 ms each is a wait of roughly 10 seconds. After the last one the
            // exception propagates to TryMigrate, where it is logged and the migration is skipped.
            const int maxAttempts = 200;
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // DeleteOnClose removes the lockfile when the handle closes, so no file is
                    // left behind after a normal exit.
                    return new FileLock(new System.IO.FileStream(
                        lockPath,
                        System.IO.FileMode.OpenOrCreate,
                        System.IO.FileAccess.ReadWrite,
                        System.IO.FileShare.None,
                        bufferSize: 1, // never write content; existence and the OS lock are the signal
                        System.IO.FileOptions.DeleteOnClose));
                }
                catch (System.IO.IOException) when (attempt < maxAttempts)
                {
                    // Still held by the other edition's runner: another edition completing its
                    // own rename is a non-event, and every later open re-checks whether the
                    // other side has already done the work (the exists checks above).
                    System.Threading.Thread.Sleep(50);
                }
                catch (System.UnauthorizedAccessException) when (attempt < maxAttempts)
                {
                    // A Group-Policy/antivirus lag can surface a sharing conflict as a transient
                    // access violation; ride it out like IOException.
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        // One lock per target: the lockfile lives in the root and its name carries the target
        // leaf, so the settings and local-data migrations stay independent. The digest is hex, so
        // the name stays NTFS-safe while remaining distinct per target.
        private static string LockFileName(string targetLeaf) => string.Create(
            CultureInfo.InvariantCulture,
            $".garneno-migrate-{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(targetLeaf)))[..16]}.lock");

        /// <summary>
        /// Closing the handle releases the OS lock and, through DeleteOnClose, deletes the
        /// lockfile.
        /// </summary>
        public void Dispose() => this.handle.Dispose();
    }
}
