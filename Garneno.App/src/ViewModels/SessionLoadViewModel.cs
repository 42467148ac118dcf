// The shell reaches the session-load coordinator as its session-load view model
// (MainWindowViewModel.SessionLoad); both names stand for one class.
global using SessionLoadViewModel = Garneno.App.ViewModels.SessionLoadCoordinator;
