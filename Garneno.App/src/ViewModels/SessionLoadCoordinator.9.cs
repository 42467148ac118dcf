using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.App.Animation;
using Garneno.App.Infrastructure;
using Garneno.App.ViewModels.Panels;
using Garneno.Core;
using Garneno.Core.Models;
using Garneno.Correlation;
using Garneno.Projects;

namespace Garneno.App.ViewModels;

public sealed partial class SessionLoadCoordinator : ObservableObject
{
}
