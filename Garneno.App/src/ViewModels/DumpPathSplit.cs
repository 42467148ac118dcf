using System.Collections.Generic;

namespace Garneno.App.ViewModels;

/// <summary>
/// The result of <see cref="DumpAnalysisDialogViewModel.SplitDropped"/>: the dropped paths that
/// actually look like crash-dump files, and the rest that do not.
/// </summary>
/// <param name="DumpPaths">The dropped paths whose extension matches a Windows crash-dump format.</param>
/// <param name="RemainingPaths">The dropped paths with any other extension.</param>
public sealed record DumpPathSplit(IReadOnlyList<string> DumpPaths, IReadOnlyList<string> RemainingPaths);
