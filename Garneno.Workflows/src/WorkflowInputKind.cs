/*
 * Lists five workflow input kinds, with explicit values 0 through 4.
 */
namespace Garneno.Workflows;

public enum WorkflowInputKind
{
    FilePath = 0,
    DirectoryPath = 1,
    HostAddress = 2,
    TimeRange = 3,
    UserText = 4,
}
