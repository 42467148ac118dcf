/*
 * Code-behind for an Avalonia user control whose layout comes from its paired XAML.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views.Settings;

public partial class LlmProvidersPage : UserControl
{
	public LlmProvidersPage()
	{
		// Builds the XAML layout; child controls exist only after this runs.
		InitializeComponent();
	}
}
