using System.Collections.Generic;

namespace GarbeNex.Core.Engine;

/// <summary>
/// 単一ファイルへの置換結果。
/// PerPatternChanged / TextSkippedCpUnknown / OutputCodePage /
/// OutputWithBom / IsBinaryReplacement を追加。
/// HiddenFileSkipped を追加: エンジン側 (ReplaceEngine) で
/// 隠しファイルを FILE_ATTRIBUTE_HIDDEN 判定し、環境設定で skip 対象とした場合に
/// true が立つ。ViewModel 側 (DoReplaceAsync) はこのフラグを見て FilesUnchanged++
/// にカウントし、ログ出力も差し替える。
/// CodePageUnknown / BinaryPatternCount を追加:
/// - CodePageUnknown: 入力ファイルの検出 CP が OutputCodePageHelper.IsUnknown() であり、
///   かつテキスト置換が実施された場合に true。ReplaceCount は 0 固定。
/// - BinaryPatternCount: いずれかのバイナリパターンが有効一致した場合の一致パターン数。
///   テキストパターン一致とは排他（実務上同ファイルに両方一致することは稀）。
/// </summary>
public sealed record FileReplaceResult
{
    /// <summary>対象ファイルの絶対パス。</summary>
    public required string FilePath { get; init; }

    /// <summary>合計置換回数。</summary>
    public required int ReplaceCount { get; init; }

    /// <summary>実際に変更があったか。</summary>
    public required bool Changed { get; init; }

    /// <summary>エラー発生時のメッセージ（なければ null）。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>エラーが発生したか。</summary>
    public bool HasError => ErrorMessage is not null;

    /// <summary>警告メッセージ（なければ null）。</summary>
    public string? Warning { get; init; }

    /// <summary>警告があるか。</summary>
    public bool HasWarning => !string.IsNullOrEmpty(Warning);

    /// <summary>ファイルスキップ確認でスキップが選ばれたか。</summary>
    public bool FileCancelTriggered { get; init; }

    /// <summary>ファイル以降スキップ確認で全体停止が選ばれたか。</summary>
    public bool AllCancelTriggered { get; init; }

    /// <summary>
    /// パターン別マッチ数。インデックスはパターン配列に対応。
    /// ReplaceCount = Sum(PerPatternCounts) の関係が成立する。
    /// </summary>
    public IReadOnlyList<int> PerPatternCounts { get; init; } = System.Array.Empty<int>();

    /// <summary>パターン別で実際に文字が変わったか。インデックスは PerPatternCounts と対応。</summary>
    public IReadOnlyList<bool> PerPatternChanged { get; init; } = System.Array.Empty<bool>();

    /// <summary>
    /// 出力先コードページが Unknown だったためテキスト置換を完全スキップしたか。
    /// true の場合は ReplaceCount ≡ 0 / Changed ≡ false を伴う。
    /// </summary>
    public bool TextSkippedCpUnknown { get; init; }

    /// <summary>
    /// 実際に書き出したファイルのコードページ (CP932=932 / UTF8=65001 / EUC=51932 / JIS=50220)。
    /// </summary>
    public int OutputCodePage { get; init; }

    /// <summary>
    /// 実際に書き出したファイルで BOM を付与したか。
    /// </summary>
    public bool OutputWithBom { get; init; }

    /// <summary>
    /// バイナリパターンでの置換を実施したか。
    /// </summary>
    public bool IsBinaryReplacement { get; init; }

    /// <summary>
    /// 隠しファイル（FILE_ATTRIBUTE_HIDDEN）を skip 対象としたかどうか。
    /// true の場合は ReplaceCount≡0 / Changed≡false を伴う事前スキップ結果（ファイル上書きなし・書式修正なし）。
    /// </summary>
    public bool HiddenFileSkipped { get; init; }

    /// <summary>
    /// 検出 CP（出力先コードページ）が Unknown であるため処理を断念したか。
    /// ReplaceCount ≡ 0 / Changed ≡ false を伴う。
    /// </summary>
    public bool CodePageUnknown { get; init; }

    /// <summary>
    /// 一致したバイナリパターンの件数。
    /// テキストパターンとは排他（同ファイルにテキスト＋バイナリの両方が一致するのは実務上まれ）。
    /// </summary>
    public int BinaryPatternCount { get; init; }
}
