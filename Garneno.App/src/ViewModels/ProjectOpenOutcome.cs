/*
 * The possible results of opening a project, including cancellation. Opened is the default value.
 */
namespace Garneno.App.ViewModels;

public enum ProjectOpenOutcome
{
    Opened,
    Declined,
    Failed,
    Refused,
    Cancelled,
}
