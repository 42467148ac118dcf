using CommunityToolkit.Mvvm.ComponentModel;

namespace Garneno.App.ViewModels;

/// <summary>Observable view of a single test's progress and result.</summary>
/// <remarks>
/// <para>
/// <see cref="Status"/> starts as <c>"—"</c> and is kept as a string so the view can bind it
/// directly. <see cref="Output"/> holds the test's captured output and starts empty.
/// </para>
/// </remarks>
public sealed partial class TestResultRow : ObservableObject
{
    /// <summary>The row's outcome as a status string; mutated to advance the test through the run lifecycle.</summary>
    [ObservableProperty]
    private string _status;

    /// <summary>Duration of this test in milliseconds; <c>null</c> until known.</summary>
    [ObservableProperty]
    private double? _durationMs;

    /// <summary>The test's captured output.</summary>
    [ObservableProperty]
    private string _output;

    /// <summary>Initialises a fresh row for the named test.</summary>
    /// <param name="testName">Fully-qualified test name; stable for a given row.</param>
    public TestResultRow(string testName)
    {
        TestName = testName;
        // Assigns the backing field directly rather than the generated property, so construction
        // raises no change notification; the row starts at the placeholder dash until the run
        // advances it.
        _status = "—";
        // Starts as empty rather than null so the view can bind and append output without a null
        // check.
        _output = string.Empty;
    }

    /// <summary>The fully-qualified name of the test this row reports on; constant for the row's lifetime.</summary>
    public string TestName { get; }
}
