using System.Text.RegularExpressions;

namespace GarbeNex.Core.Engine;

/// <summary>
/// 改訂:
/// <c>ReplacePrintText</c> 2 フェーズ処理の Phase A 専用ヘルパー。
///
/// リテラル部分の改行をプレースホルダ文字列へ退避した上で <see cref="Regex.Escape"/> を適用し、
/// 退避した改行を元の改行文字に戻す。
///
/// リファクタリング（CR 単独対応）:
/// CRLF / CR / LF の 3 種類の改行を独立したプレースホルダに置換する。
/// </summary>
public static class LineEndingPreserver
{
    /// <summary>
    /// 改行を保ったまま文字列を正規表現用にエスケープする。
    ///
    /// 退避順序: CRLF を先、続いて残った CR、最後に残った LF を退避する。
    /// </summary>
    public static string EscapePreservingLineEndings(string input)
    {
        // CRLF must be swapped out before lone CR and LF, or each CRLF would become two separate
        // placeholders. Placeholders are plain letters and digits, so Regex.Escape leaves them
        // intact for the restore; input already containing a placeholder would be changed too.
        return Regex.Escape(input
                .Replace("\r\n", "TTTTTextSSnet123Virtual00Z478SSCL")   // まずは \r\n を退避
                .Replace("\r", "TTTTTextSSnet123Virtual00Z478SSCr")     // CR 専用プレースホルダ（残った \r のみ）
                .Replace("\n", "TTTTTextSSnet123Virtual00Z478SSLf"))    // LF 専用プレースホルダ（残った \n のみ）
            .Replace("TTTTTextSSnet123Virtual00Z478SSCL", "\r\n")
            .Replace("TTTTTextSSnet123Virtual00Z478SSCr", "\r")
            .Replace("TTTTTextSSnet123Virtual00Z478SSLf", "\n");
    }
}
