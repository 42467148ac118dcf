/*
 * Whether a saved model id is missing, matched exactly, matched by its wire id, or absent.
 */
namespace Garneno.App.ViewModels;

public enum SavedModelPresence
{
    NoSavedId,
    PresentExactly,
    PresentByWireId,
    Absent,
}
