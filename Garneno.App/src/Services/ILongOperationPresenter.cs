/*
 * Runs caller-supplied work under a title and subject name. The work receives a progress sink and
 * a cancellation token. A formatter turns each OperationProgress report into a
 * LongOperationProgressView, and the stage type must be an enum.
 */
using Garneno.App.Operations;

namespace Garneno.App.Services;

/// <summary>Runs a long operation while presenting its stage progress.</summary>
public interface ILongOperationPresenter
{
    Task RunAsync<TStage>(
        string title,
        string subjectName,
        Func<OperationProgress<TStage>, LongOperationProgressView> formatter,
        Func<IProgress<OperationProgress<TStage>>, CancellationToken, Task> work,
        CancellationToken externalCt = default)
        where TStage : struct, Enum;
}
