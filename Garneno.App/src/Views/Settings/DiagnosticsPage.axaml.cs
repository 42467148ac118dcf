/*
 * Backs the diagnostics page's buttons, which open the audit and debug-log folders or reveal the
 * current audit session or debug log file in the system file manager. Each click handler reads its
 * path from a SettingsWindowViewModel data context. Revealing a file uses Explorer's select switch
 * on Windows when the file exists, and otherwise opens the containing folder. Shell launch
 * failures are caught and logged at Debug level rather than shown to the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Garneno.App.ViewModels;

namespace Garneno.App.Views.Settings;

public partial class DiagnosticsPage : UserControl
{
	public DiagnosticsPage()
	{
		InitializeComponent();
	}

	private void OnOpenAuditsFolderClick(object? sender, RoutedEventArgs e)
	{
		// With any other data context, for example before binding, the click is ignored.
		var viewModel = DataContext as SettingsWindowViewModel;
		if (viewModel == null) return;
		OpenFolderBestEffort(viewModel.AuditsFolderPath);
	}

	private void OnOpenTempDebugLogFolderClick(object? sender, RoutedEventArgs e)
	{
		var viewModel = DataContext as SettingsWindowViewModel;
		if (viewModel == null) return;
		OpenFolderBestEffort(viewModel.TempDebugLogFolderPath);
	}

	private void OnShowAuditSessionFileClick(object? sender, RoutedEventArgs e)
	{
		var viewModel = DataContext as SettingsWindowViewModel;
		if (viewModel == null) return;
		ShowFileBestEffort(viewModel.AuditSessionFilePath);
	}

	private void OnShowDebugLogFileClick(object? sender, RoutedEventArgs e)
	{
		var viewModel = DataContext as SettingsWindowViewModel;
		if (viewModel == null) return;
		ShowFileBestEffort(viewModel.ActiveDebugLogFilePath);
	}

	/// <summary>
	/// Reveals and selects a file in the OS file manager (Explorer on Windows);
	/// falls back to opening the containing folder. Best-effort: failures are logged.
	/// </summary>
	private static void ShowFileBestEffort(string filePath)
	{
		if (string.IsNullOrWhiteSpace(filePath))
		{
			return;
		}

		// Explorer's select switch is only available on Windows and needs an existing file, so in
		// every other case the containing folder is the fallback.
		if (!OperatingSystem.IsWindows() || !File.Exists(filePath))
		{
			var dir = Path.GetDirectoryName(filePath);
			// A bare name such as "log.txt" yields an empty directory, so nothing opens.
			if (dir is { Length: > 0 })
			{
				OpenFolderBestEffort(dir);
			}
			return;
		}

		try
		{
			Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\""));
		}
		catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
		{
			// If services are unset or have no logger, the failure is dropped silently.
			var logger = Program.Services?.GetService<ILogger<DiagnosticsPage>>();
			if (logger != null)
			{
				LogShowFileFailed(logger, filePath, ex);
			}
		}
	}

	// Best-effort: shell launch failures are logged; the page's visible path text still allows manual navigation.
	private static void OpenFolderBestEffort(string folderPath)
	{
		try
		{
			// Creating the folder first lets a folder that has never been written to still open
			// instead of failing.
			Directory.CreateDirectory(folderPath);
			// UseShellExecute passes the path to the OS shell, which opens folders in the file
			// manager instead of trying to run the path.
			Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
		}
		catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
		{
			var logger = Program.Services?.GetService<ILogger<DiagnosticsPage>>();
			if (logger != null)
			{
				LogOpenFolderFailed(logger, folderPath, ex);
			}
		}
	}

	[LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Open-folder shell launch failed for {FolderPath}; the visible path allows manual navigation")]
	private static partial void LogOpenFolderFailed(ILogger logger, string folderPath, Exception ex);

	[LoggerMessage(EventId = 2, Level = LogLevel.Debug, Message = "Show-file shell launch failed for {FilePath}; the visible filename allows manual navigation")]
	private static partial void LogShowFileFailed(ILogger logger, string filePath, Exception ex);
}
