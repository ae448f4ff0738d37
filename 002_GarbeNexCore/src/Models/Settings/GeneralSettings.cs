/*
 * General behavior switches: confirmation prompts, backup handling, window and tooltip options,
 * display toggles for the test and beginning views, and the last-selected text list by name and
 * index.
 */
using System;
using System.Text.Json.Serialization;

namespace GarbeNex.Core.Models.Settings;

public sealed class GeneralSettings
{
    public bool SaveBeginningOption { get; set; } = true;

    public bool SaveBeginningSaveOff { get; set; }

    public bool ConfirmReplaceStart { get; set; } = true;

    public bool ShowSubstitutionDetails { get; set; } = true;

    public bool ConfirmDelete { get; set; } = true;

    public bool ConfirmBackup { get; set; } = true;

    public bool ConfirmRestoration { get; set; } = true;

    public bool EndBackupDelete { get; set; } = true;

    public bool AddBackupOnFileRegister { get; set; } = true;

    public bool RemoveNoReplacementFiles { get; set; }

    public bool RememberWindowSizePosition { get; set; } = true;

    public bool ShowToolTips { get; set; } = true;

    public bool ShowLineEndingMarks { get; set; } = true;

    public bool TextTestHorizontalScroll { get; set; } = true;

    public bool BeginningHorizontalScroll { get; set; } = true;

    public bool CompareTestTextAndResult { get; set; } = true;

    /// <summary>
    /// Stored under a suffixed JSON key rather than the property's own name.
    /// </summary>
    [JsonPropertyName("colorUnmatchedPatternRows756")]
    public bool ColorUnmatchedPatternRows { get; set; } = true;

    public bool EmphasizeHeader { get; set; } = true;

    public bool ShowHeader { get; set; } = true;

    /// <summary>
    /// Marked Obsolete but still a public settable property, so it continues to be read from and
    /// written to settings files.
    /// </summary>
    [Obsolete("Avalonia 環境では実装意義なし。設定ファイル後方互換のため残存。Phase D で削除候補 (C11/Δ 64)。")]
    public bool HighSpeedDrawing { get; set; }

    /// <summary>
    /// Has no initializer, so it starts as null until it is loaded or set.
    /// </summary>
    public string LanguageCode { get; set; }

    public string LastSelectedTextListName { get; set; } = "";

    /// <summary>
    /// Starts at 0 and is stored alongside LastSelectedTextListName.
    /// </summary>
    public int LastSelectedTextListIndex { get; set; }
}
