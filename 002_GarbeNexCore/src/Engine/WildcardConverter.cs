/*
 * Converts a wildcard search string into a .NET regex pattern in stages. First, bracketed literals
 * and then bare wildcard symbols are swapped for placeholder tokens. Next, the text is
 * regex-escaped with line endings kept. Finally, the tokens become regex syntax or escaped
 * literals. The tokens shield the symbols from the escaping step, so only the last substitutions
 * add metacharacters. The bracketed forms are handled first so that "[*]" is not split into '[' ,
 * '*' and ']'.
 */
using System.Text.RegularExpressions;

namespace GarbeNex.Core.Engine;

/// <summary>
/// 検索文字列（ワイルドカード形式）の *, ?, #, ( ) [ ] [! ] を
/// .NET Regex 形式の正規表現に変換します。
/// </summary>
public static class WildcardConverter
{
    /// <summary>
    /// ワイルドカード形式の文字列を .NET Regex 形式に変換します。
    /// </summary>
    /// <param name="input">ワイルドカード形式の入力文字列</param>
    /// <param name="longest">true の場合、最長一致 .*に変換/false の場合、最短一致 .*?に変換</param>
    /// <returns>.NET Regex 形式に変換された文字列</returns>
    public static string Convert(string input, bool longest)
    {
        // 1. エスケープされた文字（[*]など）を一時的なプレースホルダーに退避
        var tempInput = input
                .Replace("[*]", "TTTTTextSSnet123Virtual01Z478SS")
                .Replace("[?]", "TTTTTextSSnet123Virtual02Z478SS")
                .Replace("[#]", "TTTTTextSSnet123Virtual03Z478SS")
                .Replace("[(]", "TTTTTextSSnet123Virtual04Z478SS")
                .Replace("[)]", "TTTTTextSSnet123Virtual05Z478SS")
                .Replace("[[]", "TTTTTextSSnet123Virtual06Z478SS")
                .Replace("[]]", "TTTTTextSSnet123Virtual07Z478SS");

        // 2. ワイルドカード文字を一時的なプレースホルダーに退避
        tempInput = tempInput
                .Replace("*", "TTTTTextSSnet123VirtualAsut890SS")
                .Replace("?", "TTTTTextSSnet123VirtualQues890SS")
                .Replace("#", "TTTTTextSSnet123VirtualSyar890SS")
                .Replace("(", "TTTTTextSSnet123VirtualkakoA9ASS")
                .Replace(")", "TTTTTextSSnet123VirtualkakoB9BSS")
                .Replace("[!", "TTTTTextSSnet123VirtualkakoC9CSS")
                .Replace("[", "TTTTTextSSnet123VirtualkakoD9DSS")
                .Replace("]", "TTTTTextSSnet123VirtualkakoE9ESS");

        // 3. 改行を保持したままエスケープ
        tempInput = LineEndingPreserver.EscapePreservingLineEndings(tempInput);

        // 4. ワイルドカードを Regex に変換
        var replacement = longest ? ".*" : ".*?";
        // The token for "[!" is created before the one for "[", so that "[!" becomes "[^" rather
        // than "[" followed by '!'. Each '*' becomes ".*" or ".*?", each '?' becomes ".{1,1}",
        // each '#' becomes "\d{1,1}", and parentheses become a regex group.
        var temp = tempInput
            .Replace("TTTTTextSSnet123VirtualAsut890SS", replacement)
            .Replace("TTTTTextSSnet123VirtualQues890SS", ".{1,1}")
            .Replace("TTTTTextSSnet123VirtualSyar890SS", @"\d{1,1}")
            .Replace("TTTTTextSSnet123VirtualkakoA9ASS", @"(")
            .Replace("TTTTTextSSnet123VirtualkakoB9BSS", @")")
            .Replace("TTTTTextSSnet123VirtualkakoC9CSS", "[^")
            .Replace("TTTTTextSSnet123VirtualkakoD9DSS", @"[")
            .Replace("TTTTTextSSnet123VirtualkakoE9ESS", @"]");

        // 5. 退避した文字をRegexのエスケープに戻す
        return temp
            .Replace("TTTTTextSSnet123Virtual01Z478SS", @"\*")
            .Replace("TTTTTextSSnet123Virtual02Z478SS", @"\?")
            .Replace("TTTTTextSSnet123Virtual03Z478SS", @"\#")
            .Replace("TTTTTextSSnet123Virtual04Z478SS", "[(]")
            .Replace("TTTTTextSSnet123Virtual05Z478SS", "[)]")
            .Replace("TTTTTextSSnet123Virtual06Z478SS", "[[]")
            .Replace("TTTTTextSSnet123Virtual07Z478SS", "[]]");
    }
}
