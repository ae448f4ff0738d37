using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Platform;
using GarbeNex.Core.Tss;

namespace GarbeNex.App.Views;

/// <summary>
/// Option window.
/// </summary>
public partial class OptionWindow : Window
{
	protected override void OnClosed(EventArgs e)
	{
		if (DataContext is OptionViewModel vm)
		{
			// Unhooks the view model event first, because the view model can outlive this window
			// and would otherwise keep calling into a closed window.
			vm.SyntaxColorSampleRefreshRequested -= OnSyntaxColorSampleRefreshRequested;
			SyntaxColorRightColumn.SizeChanged -= OnSyntaxColorRightColumnSizeChanged;
			SyntaxHighlightService.Detach(SyntaxSampleCSharpEditor);
			SyntaxHighlightService.Detach(SyntaxSampleMarkdownEditor);
			AvaloniaEditMarkerHelper.Unregister(FontSampleBox);
			AvaloniaEditMarkerHelper.Unregister(MarkerColorSampleEditor);

			// If the syntax colors were changed while the window was open, reflect them all at once.
			if (vm.SyntaxColorChangedSinceOpen)
			{
				// Runs only when a colour changed while the window was open, so closing without
				// edits does not re-highlight every editor; it runs after the sample editors above
				// are detached, so they are not included.
				SyntaxHighlightService.ReapplyAll();
			}
		}

		base.OnClosed(e);
	}

	/// <summary>
	/// Asks the user for confirmation.
	/// </summary>
	private System.Threading.Tasks.Task<bool> ConfirmAsync(string msg, string title)
	{
		return MessageDialog.ConfirmAsync(this, msg, title);
	}

	/// <summary>
	/// Shows a warning message.
	/// </summary>
	private async System.Threading.Tasks.Task ShowWarningAsync(string msg, string title)
	{
		await MessageDialog.ShowAsync(this, msg, title, MessageDialogIcon.Warning, false);
	}

	/// <summary>
	/// Opens a file picker and returns the selected path, or null on cancellation.
	/// A key of "exclude:" followed by extensions (separated by ';' or ',') filters by those extensions,
	/// "bgm" filters by audio files, and any other key filters by executables. "*" (all files) is always added.
	/// </summary>
	private async System.Threading.Tasks.Task<string?> PickFileAsync(string key)
	{
		if (!string.IsNullOrEmpty(key) && key.StartsWith("exclude:", StringComparison.Ordinal))
		{
			string specifiedExcludeExtensions = key.Substring("exclude:".Length).Trim();
			var excludeFileTypes = new System.Collections.Generic.List<FilePickerFileType>();
			// When nothing follows "exclude:", or only separators do, no specific filter is added
			// and the picker offers only all files.
			if (!string.IsNullOrWhiteSpace(specifiedExcludeExtensions))
			{
				var excludePatterns = specifiedExcludeExtensions
					.Split([';', ','], StringSplitOptions.RemoveEmptyEntries)
					.Select(p => p.Trim())
					.Where(p => p.Length > 0)
					.ToArray();

				if (excludePatterns.Length > 0)
				{
					// The label shows the extension text as the user typed it, but the patterns
					// are trimmed pieces, so "*.log; *.tmp" yields the patterns "*.log" and
					// "*.tmp".
					excludeFileTypes.Add(new FilePickerFileType(string.Format(Loc.Instance["OptionWindow.Picker.SpecifiedExt.Format"], specifiedExcludeExtensions))
					{
						Patterns = excludePatterns,
					});
				}
			}

			// The all-files entry always goes last, so that a specific filter, when there is one,
			// comes first in the list.
			excludeFileTypes.Add(new FilePickerFileType(Loc.Instance["Common.Picker.AllFiles.Label"])
			{
				Patterns = ["*"],
			});

			var excludeOptions = new FilePickerOpenOptions
			{
				Title = Loc.Instance["OptionWindow.Picker.SelectExclude.Title"],
				FileTypeFilter = excludeFileTypes,
				AllowMultiple = false,
			};

			var excludeFiles = await StorageProvider.OpenFilePickerAsync(excludeOptions);
			// Returns the local path of the first file only; an empty result means the user
			// cancelled.
			return excludeFiles.Count > 0 ? excludeFiles[0].Path.LocalPath : null;
		}

		// Any key other than "bgm" falls through to the executable filter, including null and the
		// empty string.
		var fileTypes = key == "bgm"
			? new System.Collections.Generic.List<FilePickerFileType>
			{
				new FilePickerFileType(Loc.Instance["OptionWindow.Picker.AudioFiles.Label"]) { Patterns = ["*.wav", "*.mp3"] },
				new FilePickerFileType(Loc.Instance["Common.Picker.AllFiles.Label"]) { Patterns = ["*"] },
			}
			: new System.Collections.Generic.List<FilePickerFileType>
			{
				new FilePickerFileType(Loc.Instance["OptionWindow.Picker.ExeFiles.Label"]) { Patterns = ["*.exe", "*.bat", "*.cmd"] },
				new FilePickerFileType(Loc.Instance["Common.Picker.AllFiles.Label"])  { Patterns = ["*"] },
			};

		var options = new FilePickerOpenOptions
		{
			Title = Loc.Instance["OptionWindow.Picker.SelectFile.Title"],
			FileTypeFilter = fileTypes,
			AllowMultiple = false,
		};

		var files = await StorageProvider.OpenFilePickerAsync(options);
		return files.Count > 0 ? files[0].Path.LocalPath : null;
	}

	/// <summary>
	/// Opens a folder picker for an excluded folder and returns the selected path, or null on cancellation.
	/// </summary>
	private async System.Threading.Tasks.Task<string?> PickFolderAsync()
	{
		var options = new FolderPickerOpenOptions
		{
			Title = Loc.Instance["OptionWindow.Picker.SelectExcludeFolder.Title"],
			AllowMultiple = false,
		};

		var folders = await StorageProvider.OpenFolderPickerAsync(options);
		return folders.Count > 0 ? folders[0].Path.LocalPath : null;
	}

	/// Copies the text to the clipboard, if one is available.
	private async System.Threading.Tasks.Task CopyTextAsync(string text)
	{
		var clipboard = Clipboard;
		// Without a clipboard the copy is silently skipped, and the caller gets no sign that
		// nothing was copied.
		if (clipboard is not null) await clipboard.SetTextAsync(text);
	}

	/// <summary>
	/// Lets the user pick the older edition's executable and opens TssNetMigrationWindow
	/// with the migration candidates found next to it.
	/// </summary>
	private async System.Threading.Tasks.Task OpenTssNetMigrationAsync(bool openedFromFileSelection)
	{
		if (!openedFromFileSelection)
		{
			// Migration is only available when the window was opened from the file selection window.
			await MessageDialog.ShowAsync(this, Loc.Instance["Migration.Error.NotFromFileSelection.Text"]);
			return;
		}

		var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = Loc.Instance["Migration.Picker.SelectExe.Title"],
			AllowMultiple = false,
			FileTypeFilter = new[]
			{
				new FilePickerFileType(Loc.Instance["Migration.Picker.ExeType.Label"])
				{
					// The pattern is an exact file name, so on platforms that honour the filter
					// only that executable can be chosen.
					Patterns = ["GarbeNex.net.exe"],
				},
			},
		});
		if (files.Count == 0) return;

		var sourceExePath = files[0].Path.LocalPath;
		var platform = AppServices.Platform;
		// Without a platform service no migration can be scanned, so the method stops quietly
		// after the file was picked, showing no message.
		if (platform is null) return;

		// The candidates are scanned from the chosen executable's location, and the same service
		// instance is passed on to the migration window that uses them.
		var migrationService = new TssNetMigrationService(new TextListService(platform));
		var candidates = migrationService.ScanCandidates(sourceExePath);
		if (candidates.Count == 0)
		{
			await MessageDialog.ShowAsync(
				this,
				Loc.Instance["Migration.Error.SourceNotFound.Text"],
				icon: MessageDialogIcon.Warning);
			return;
		}

		var vm = new TssNetMigrationViewModel(candidates, migrationService);
		var dlg = new TssNetMigrationWindow
		{
			DataContext = vm,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
		};
		// Awaiting the modal dialog keeps this window blocked until the migration window closes.
		await dlg.ShowDialog(this);
	}

	/// <summary>
	/// Item text used by the first list template.
	/// </summary>
	private static TextBlock BuildLabelTextBlock()
	{
		return new TextBlock
		{
			IsTabStop = false,
			[!TextBlock.TextProperty] = new Binding("Label"),
			FontSize = 12,
		};
	}

	/// <summary>
	/// Item text used by the second list template.
	/// </summary>
	private static TextBlock BuildDescriptionTextBlock()
	{
		return new TextBlock
		{
			IsTabStop = false,
			[!TextBlock.TextProperty] = new Binding("Description"),
			FontSize = 12,
		};
	}
}
