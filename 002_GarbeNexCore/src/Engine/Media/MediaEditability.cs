/*
 * Carries the result of an editability check: a file-level verdict with its reason, plus per-field
 * reasons that only matter while the file itself is editable.
 */
namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// 保存前に FileProbeService から算出され、UI に渡される可変性情報。
/// ファイル拒否理由と項目ごとの不可理由を区別して保持する。
/// </summary>
public sealed record MediaEditability(
    bool CanEditFile,
    string? FileReason,
    IReadOnlyDictionary<MediaField, string> DisabledFields)
{
    /// <summary>
    /// Shared instance with no disabled fields, returned for every fully editable outcome.
    /// </summary>
    public static MediaEditability Editable { get; } =
        new(true, null, new Dictionary<MediaField, string>());

    /// <summary>指定項目の編集可否。</summary>
    public bool IsFieldEditable(MediaField field) => CanEditFile && !DisabledFields.ContainsKey(field);

    /// <summary>指定項目の不可理由。ファイル自体が編集不可ならファイル単位の理由 (破損など) を返す。</summary>
    public string? GetFieldReason(MediaField field)
        => CanEditFile ? (DisabledFields.TryGetValue(field, out var r) ? r : null) : FileReason;
}
