/*
 * Property-change hooks of the options view model write each edited value into the shared settings
 * and services. Colors are stored as hex strings through ColorParseHelper, and the per-field work
 * goes to ApplyCoordColor or ApplyMarkerColor. Suppression flags let other code set the bulk
 * marker color and the code page selections without these hooks writing anything back. Replacing
 * Settings rewires the auto-save subscriptions and rebuilds the media-format rows, and switching
 * tabs re-announces every tab flag.
 */
using Avalonia.Media;

using GarbeNex.App.Services;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels;

public sealed partial class OptionViewModel
{
	/// <summary>
	/// 強調色の変更を外観設定へ反映する
	/// </summary>
	partial void OnCoordAccentChanged(Color value)
	{
		ApplyCoordColor(a => a.CoordAccentOverride = ColorParseHelper.ToHexString(value));
	}

	/// <summary>
	/// 気になる行マーク背景色の変更を外観設定へ反映する
	/// </summary>
	partial void OnSelectionBgChanged(Color value)
	{
		ApplyCoordColor(a => a.SelectionBgOverride = ColorParseHelper.ToHexString(value));
	}

	/// <summary>
	/// CRLFマーカー色の変更を外観設定へ反映する
	/// </summary>
	partial void OnMarkerColorCrLfChanged(Color value)
	{
		ApplyMarkerColor(a => a.MarkerColorCrLf = ColorParseHelper.ToHexString(value));
	}

	/// <summary>
	/// CRマーカー色の変更を外観設定へ反映する
	/// </summary>
	partial void OnMarkerColorCrChanged(Color value)
	{
		ApplyMarkerColor(a => a.MarkerColorCr = ColorParseHelper.ToHexString(value));
	}

	/// <summary>
	/// LFマーカー色の変更を外観設定へ反映する
	/// </summary>
	partial void OnMarkerColorLfChanged(Color value)
	{
		ApplyMarkerColor(a => a.MarkerColorLf = ColorParseHelper.ToHexString(value));
	}

	/// <summary>
	/// 全角空白マーカー色の変更を外観設定へ反映する
	/// </summary>
	partial void OnMarkerColorFullWidthSpaceChanged(Color value)
	{
		ApplyMarkerColor(a => a.MarkerColorFullWidthSpace = ColorParseHelper.ToHexString(value));
	}

	/// <summary>
	/// 半角タブマーカー色の変更を外観設定へ反映する
	/// </summary>
	partial void OnMarkerColorHalfWidthTabChanged(Color value)
	{
		ApplyMarkerColor(a => a.MarkerColorHalfWidthTab = ColorParseHelper.ToHexString(value));
	}

	/// <summary>
	/// 一括指定されたマーカー色を全マーカーへ反映する
	/// </summary>
	partial void OnMarkerColorAllChanged(Color value)
	{
		// While the flag is set, the bulk color can change without overwriting the five individual
		// marker colors.
		if (_suppressMarkerApply)
		{
			return;
		}

		// Each assignment fires its own hook above, so one bulk change runs ApplyMarkerColor five
		// times, once per marker.
		MarkerColorCrLf = value;
		MarkerColorCr = value;
		MarkerColorLf = value;
		MarkerColorFullWidthSpace = value;
		MarkerColorHalfWidthTab = value;
	}

	/// <summary>
	/// 設定の差し替え時に自動保存の購読をやり直し、メディア形式の行を再構築する
	/// </summary>
	partial void OnSettingsChanged(AppSettings? value)
	{
		if (value?.ExternalApps != null)
		{
			// Removing the handler before adding it keeps one subscription when the same object is
			// assigned again, so a single change is not saved twice.
			value.ExternalApps.PropertyChanged -= AutoSave_PropertyChanged;
			value.ExternalApps.PropertyChanged += AutoSave_PropertyChanged;
		}

		if (value?.Fonts != null)
		{
			value.Fonts.PropertyChanged -= AutoSave_PropertyChanged;
			value.Fonts.PropertyChanged += AutoSave_PropertyChanged;
		}

		// This runs for every new value, including null.
		RebuildMediaFormatRows();
	}

	/// <summary>
	/// バイナリ範囲の警告有無を通知する
	/// </summary>
	partial void OnBinaryRangeWarningChanged(string value)
	{
		// Bindings to HasBinaryRangeWarning are told to re-read it whenever the warning text
		// changes.
		OnPropertyChanged("HasBinaryRangeWarning");
	}

	/// <summary>
	/// マーカー色の変更を外観設定とエディタへ反映する
	/// </summary>
	partial void OnMarkerColorChanged(Color value)
	{
		if (Settings?.Appearance != null)
		{
			Settings.Appearance.MarkerColor = ColorParseHelper.ToHexString(value);
		}

		// The service value is updated even when Settings or Appearance is null; then every editor
		// redraws and a save is requested.
		AppServices.MarkerColor = value;
		AvaloniaEditMarkerHelper.NotifyAllEditorsRedraw();
		RequestSave();
	}

	/// <summary>
	/// 既定のコードページの選択を設定へ反映する
	/// </summary>
	partial void OnSelectedDefaultCodePageItemChanged(EncodingInfoItem? value)
	{
		// A null selection or a missing Logging section leaves the stored default code page
		// unchanged.
		if (_suppressDefaultCodePageItemSave || value == null || Settings?.Logging == null)
		{
			return;
		}

		Settings.Logging.DefaultCodePage = value.CodePage;
		Settings.Logging.DefaultCodePageWithBom = value.WithBom;
		// Unlike the manual selection below, the default is also copied to AppServices.
		AppServices.DefaultCodePage = value.CodePage;
		AppServices.DefaultCodePageWithBom = value.WithBom;
	}

	/// <summary>
	/// 手動指定のコードページの選択を設定へ反映する
	/// </summary>
	partial void OnSelectedManualCodePageItemChanged(EncodingInfoItem? value)
	{
		if (_suppressManualCodePageItemSave || value == null || Settings?.Encoding == null)
		{
			return;
		}

		Settings.Encoding.ManualCodePage = value.CodePage;
		Settings.Encoding.ManualCodePageWithBom = value.WithBom;
	}

	/// <summary>
	/// タブ切り替え時に各タブの状態を通知し、構文カラーのタブなら行を再構築する
	/// </summary>
	partial void OnSelectedTabChanged(SettingsTab value)
	{
		// Every IsTab flag is raised, not only the old and new ones, so each tab's binding
		// re-reads its state.
		foreach (string name in new[] { "IsTabGeneral", "IsTabAdvanced", "IsTabDesign", "IsTabColor", "IsTabSyntaxColor", "IsTabOffice", "IsTabMedia", "IsTabExclusion", "IsTabEncoding", "IsTabEncodingList" })
		{
			OnPropertyChanged(name);
		}

		// Syntax-color rows are rebuilt only when that tab is selected and the section exists.
		if (value == SettingsTab.SyntaxColor && Settings?.SyntaxHighlight != null)
		{
			RebuildSyntaxColorRows();
		}
	}
}
