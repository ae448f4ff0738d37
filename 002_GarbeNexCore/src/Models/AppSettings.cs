/*
 * Top-level model of settings.json. It has one property per settings block, and each property
 * starts with its own default instance, so a newly constructed AppSettings is complete. The
 * settings repository uses camelCase names, so each property maps to a key such as header,
 * mainWindow or docxXlsx. A block missing from the JSON keeps its constructed default.
 */
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Models;

/// <summary>
/// settings.json の最上位モデル（JSON スキーマ）。
/// 各ブロックは内蔵既定値で初期化される。
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Every save overwrites the version, schema, OS, app-version and timestamp fields of this
    /// header.
    /// </summary>
    public AppSettingsHeader Header { get; set; } = new();
    public GeneralSettings General { get; set; } = new();
    public AdvancedSettings Advanced { get; set; } = new();
    public LoggingSettings Logging { get; set; } = new();
    public EncodingSettings Encoding { get; set; } = new();
    public ExternalAppsSettings ExternalApps { get; set; } = new();
    public FilesSettings Files { get; set; } = new();
    public FontsSettings Fonts { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();
    public ExclusionSettings Exclusion { get; set; } = new();
    public SpecialOperationSettings SpecialOperation { get; set; } = new();
    public TextSettings Text { get; set; } = new();
    public WindowSettings MainWindow { get; set; } = new();
    public SplitterSettings Splitters { get; set; } = new();

    /// <summary>Microsoft Word / Excel 置換設定。</summary>
    public DocxXlsxReplaceSettings DocxXlsx { get; set; } = new();

    /// <summary>メディアファイル置換設定。</summary>
    public MediaReplaceSettings Media { get; set; } = new();

    /// <summary>シンタックスハイライト設定。</summary>
    public SyntaxHighlightSettings SyntaxHighlight { get; set; } = new();
}
