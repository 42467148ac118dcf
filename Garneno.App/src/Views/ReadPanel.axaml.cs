using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garneno.App.ViewModels;
using Garneno.Core;

namespace Garneno.App.Views;

/// <summary>
/// The Read tab. Three modes: File (one chosen file, verbatim), Table
/// (parsed lines in sortable columns) and Merged (every source in UTC
/// order). This code-behind owns only what is inherently view logic;
/// the rest is the panel's ViewModel.
/// </summary>
public partial class ReadPanel : UserControl
{
   public ReadPanel()
   {
      InitializeComponent();
      // Added as a bubbling handler so keys from any focused child reach the panel.
      AddHandler(KeyDownEvent, OnPanelKeyDown, RoutingStrategies.Bubble);
   }

   /// <summary>Opens the active viewer's find bar.</summary>
   public void OpenSearch()
   {
      if (DataContext is not ReadPanelViewModel vm) return;
      // True means the reader's find bar opened; otherwise the explorer's does.
      if (vm.OpenFindForCurrentMode())
         ReaderView.FocusSearchBox();
      else
         ExplorerView.FocusSearchBox();
   }

   /// <summary>Ctrl+F opens the find bar; in file mode, Ctrl+G moves focus to the reader's
   /// go-to-line box.</summary>
   private void OnPanelKeyDown(object? sender, KeyEventArgs e)
   {
      if (e.Handled || DataContext is not ReadPanelViewModel vm)
         return;

      // Ctrl+F (the View-scoped "Find in Panel") opens the find bar of whichever mode is shown.
      if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
      {
         OpenSearch();
         e.Handled = true;
         return;
      }

      // Handled events are left alone so a child that already used Ctrl+G keeps it. The shortcut
      // applies only in file mode with a reader present, because ReaderView is bound to Reader.
      if (!vm.IsFileMode || vm.Reader is null)
         return;

      if (e.Key == Key.G && e.KeyModifiers == KeyModifiers.Control)
      {
         ReaderView.FocusGoToLineBox();
         // Marked handled so outer handlers don't act on Ctrl+G too.
         e.Handled = true;
      }
   }
}
