using System.Text.RegularExpressions;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine;

/// <summary>
/// バイナリ置換 (Regex ディスパッチ) に渡す前処理済みコンテキスト
/// <see cref="BinaryReplaceContextFactory.Build"/> で生成します。
/// </summary>
public sealed record BinaryReplaceContext
{
    /// <summary>
    /// 読み込んだファイルのバイト列
    /// </summary>
    public required byte[] LoadBytes { get; init; }

    /// <summary>
    /// SearchPattern の HEX 文字列 (ハイフン区切り) (ワイルドカード変換済み)
    /// </summary>
    public required string SearchHexHyphenated { get; init; }

    /// <summary>
    /// SubstPattern の HEX 文字列 (ハイフン区切り) (バックリファレンス変換済み)
    /// バックリファレンスが使われていない場合は SubstIsTemplate=false で置換文字列そのものが用いられます。
    /// </summary>
    public required string SubstHexHyphenated { get; init; }

    /// <summary>
    /// Regex オプション
    /// </summary>
    public RegexOptions RegOpt { get; }

    /// <summary>
    /// SubstHexHyphenated がバックリファレンスを含むテンプレート形式 (Match.Result 経由で展開) かどうかを示すフラグ
    /// </summary>
    public bool SubstIsTemplate { get; init; }

    /// <summary>
    /// 非対話置換で使用する Regex のマッチタイムアウト (既定 15 秒)
    /// </summary>
    public TimeSpan MatchTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// ファイルの先頭バイトからのオフセット
    /// </summary>
    public long BaseOffset { get; init; }
}
