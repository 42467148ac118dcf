using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garneno.App;

/// <summary>
/// The normalized result of reading the process command line: the arguments a user or an
/// operating system file association handed us, split into the things the application can do
/// something with and the things it cannot.
///
/// This is a plain value with static parsers. What to do with a recognized argument is the
/// shell's business, not the parser's, and the probing overload is what lets the command line
/// be exercised without a process to hand it one.
///
/// The recognized arguments are the positional kind an operating system's file association
/// delivers — paths, which on Windows arrive quoted whenever they contain a space. Flags and
/// the values of known flags are skipped rather than misfiled: anything that is not a path
/// has to be dropped here or it would be opened as one.
/// </summary>
public sealed record StartupArguments(
    IReadOnlyList<string> FilePaths,
    IReadOnlyList<string> FolderPaths,
    IReadOnlyList<string> MissingPaths)
{
    /// <summary>
    /// The project-archive file extension, its leading dot included.
    /// </summary>
    public const string ProjectExtension = ".lila";

    /// <summary>True when any positional argument was recognized, existing or not.</summary>
    public bool HasAnyPositional => FilePaths.Count > 0 || FolderPaths.Count > 0 || MissingPaths.Count > 0;

    /// <summary>
    /// The recognized file arguments that are project archives — the ones a caller should
    /// open as projects rather than import as data. The extension check is the whole
    /// distinction.
    /// </summary>
    public IReadOnlyList<string> ProjectPaths => [.. FilePaths.Where(IsProjectArchive)];

    /// <summary>
    /// The recognized file arguments that are not project archives. The complement of
    /// <see cref="ProjectPaths"/> over <see cref="FilePaths"/>.
    /// </summary>
    public IReadOnlyList<string> LogFilePaths => [.. FilePaths.Where(p => !IsProjectArchive(p))];

    /// <summary>
    /// True for a Garneno project archive, by extension. Case-insensitive because Windows
    /// file systems are.
    /// </summary>
    public static bool IsProjectArchive(string path)
        => Path.GetExtension(path.AsSpan()).Equals(ProjectExtension.AsSpan(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits <paramref name="args"/> against the live file system.
    /// </summary>
    public static StartupArguments Parse(string[] args)
        => Parse(args, File.Exists, Directory.Exists);

    /// <summary>
    /// Splits <paramref name="args"/> using the supplied probes rather than the file system, so
    /// the existence semantics — did the user name a file, a folder, or something that no
    /// longer exists — are a value the tests control rather than a property of the disk they
    /// happen to run on.
    /// </summary>
    /// <param name="args">The process arguments, program path excluded.</param>
    /// <param name="fileExists">True when a path names an existing file.</param>
    /// <param name="directoryExists">True when a path names an existing folder.</param>
    public static StartupArguments Parse(
        string[] args,
        Func<string, bool> fileExists,
        Func<string, bool> directoryExists)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(directoryExists);

        var files = new List<string>();
        var folders = new List<string>();
        var missing = new List<string>();
        // Case-insensitive to match IsProjectArchive's treatment of Windows paths.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Blank arguments are dropped before the flag and duplicate checks, so they never
            // reach seen.
            if (string.IsNullOrWhiteSpace(arg))
            {
                continue;
            }

            // Flags carry their own values, which would otherwise be taken as paths.
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                if (IsOneValueFlag(arg))
                {
                    // Skips the next argument whatever it holds, even one starting with "--". At
                    // the end of the array this only moves i past the end, and the loop stops.
                    i++;
                }
                else if (string.Equals(arg, "--diagnose-load", StringComparison.OrdinalIgnoreCase))
                {
                    // A list-valued flag.
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        // Takes every argument up to the next "--" argument or the end, zero
                        // included. So a path given after this flag's values is dropped along with
                        // them.
                        i++;
                    }
                }

                // An unrecognized flag is skipped on its own, and the argument after it is read as
                // a positional.
                continue;
            }

            // Duplicates are dropped before the probes run, so each distinct path is probed once
            // and the first spelling is kept. The comparison is on the raw text: "A.log" and
            // "a.log" count as one path, while "a/b" and "a\b" stay two.
            if (!seen.Add(arg))
            {
                continue;
            }

            // Files are probed before folders, and each list keeps the order the arguments came
            // in.
            if (fileExists(arg))
            {
                files.Add(arg);
            }
            else if (directoryExists(arg))
            {
                folders.Add(arg);
            }
            else
            {
                missing.Add(arg);
            }
        }

        return new(files, folders, missing);
    }

    /// <summary>
    /// Known flags that take exactly one value, whose value would otherwise be taken as a path.
    /// </summary>
    static bool IsOneValueFlag(string arg)
    {
        foreach (var flag in OneValueFlags)
        {
            // Case-insensitive, so "--LOGFOLDER" still consumes its value.
            if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    static readonly string[] OneValueFlags =
        ["--analyze", "--logFolder", "--windows", "--test-budget-mib"];
}
