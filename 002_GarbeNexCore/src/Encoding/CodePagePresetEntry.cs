namespace GarbeNex.Core.IO;

/// <summary>
/// エンコーディング言語プリセット選択肢の 1 件。
/// <see cref="Key"/> は設定ファイルの安定キー,
/// <see cref="CultureName"/> / <see cref="Kind"/> はコードページ解決規則。
/// </summary>
/// <param name="Key">設定ファイル保存キー(安定 ID)。</param>
/// <param name="CultureName">対応カルチャー名(<see cref="CodePagePresetKind.Language"/> のみ)。</param>
/// <param name="Kind">解決区分。</param>
public sealed record CodePagePresetEntry(
    string Key,
    string? CultureName,
    CodePagePresetKind Kind);
