/*
 * Immutable snapshot of the values a long-operation progress display shows.
 */
namespace Garneno.App.Services;

public sealed record LongOperationProgressView(double Percent, string StageLine, string CurrentItem, string ByteCounter, string TimeLine);
