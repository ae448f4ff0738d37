/*
 * File-list options: the double-click action, history limits, last-used picker folders,
 * hidden-file handling, column widths and preview switches.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarbeNex.Core.Models.Settings;

public sealed class FilesSettings
{
    public DoubleClickAction DoubleClickAction { get; set; }

    public int PatternHistoryMaxCount { get; set; } = 30;

    /// <summary>置換対象拡張子履歴。</summary>
    [JsonPropertyName("extensionHistory601")]
    public List<string> ExtensionHistory { get; set; } = new()
    {
        "*.html;*.htm",
        "*.shtm;*.shtml",
        "*.txt",
        "*.php;*.cgi;*.pl",
        "*.cgi;*.pl",
        "*.cs;*.vb",
        "*.json;*.xml",
        "*.md",
        "*.docx;*.xlsx",
        "*.jpg;*.jpeg;*.png;*.gif;*.tif;*.tiff",
        "*.mp3;*.wav",
        "*.mp4;*.m4a;*.m4v;*.mov;*.avi;*.mkv;*.webm",
        "index.htm;index.html",
        "*.*",
    };

    /// <summary>
    /// The default limit is 20, and the preset extension list above holds 14 entries.
    /// </summary>
    public int ExtensionHistoryMaxCount { get; set; } = 20;

    public string LastFolderPickerPath { get; set; } = string.Empty;

    public string LastFilePickerPath { get; set; } = string.Empty;

    public string LastFileListCsvFolderPath { get; set; } = string.Empty;

    public bool ReplaceHiddenFiles { get; set; }

    public bool AutoColumnWidth { get; set; } = true;

    public List<double> FileListColumnWidths { get; set; } = new();

    public bool IncludeSubFolders { get; set; } = true;

    public bool SkipExcludedFolders { get; set; } = true;

    public bool PreviewSelectedFile { get; set; } = true;

    public bool PreviewTextScrolling { get; set; } = true;

    /// <summary>
    /// This is only an on/off switch; the 10 MB figure is not stored as a value here.
    /// </summary>
    public bool PreviewSizeLimit10MB { get; set; } = true;
}
