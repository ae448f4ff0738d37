using System.Text;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.IO;

/// <summary>
/// 置換実行後の結果ログ (ファイルごとの結果) と条件ログ (実行したパターン) をタブ区切りで書き出す。
/// 出力先を省略 (null) するとエラーログと同じ Log フォルダ。書き込みエラーは ref で返す。
/// </summary>
public static class ReplaceLogger
{
    /// <summary>ログの文字コード。未設定なら UTF-8 (BOM 無し)。</summary>
    public static Func<Encoding>? EncodingResolver { get; set; }

    public static void SaveResultLog(IReadOnlyList<FileItem> items, string? folder, ref Exception? error)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join('\t', "No", "Checked", "Path", "Status", "BackupTime", "Encoding", "LineEnding", "ReplaceCounts"));
        foreach (var item in items)
        {
            sb.AppendLine(string.Join('\t',
                item.No.ToString(),
                item.Checked ? "ON" : "OFF",
                item.Path,
                item.StatusText,
                item.BackupTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "",
                item.CodePageName,
                item.LineEnding,
                string.Join(",", item.ReplaceCounts)));
        }
        Write(folder, "ResultLog", sb.ToString(), ref error);
    }

    public static void SaveConditionLog(IReadOnlyList<PatternEntry> patterns, string? folder, ref Exception? error)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join('\t', "No", "Run", "Type", "Comment", "Search", "Subst", "SearchOpt", "SubstOpt"));
        foreach (var p in patterns)
        {
            sb.AppendLine(string.Join('\t',
                p.No.ToString(),
                p.Run ? "ON" : "OFF",
                p.Type.ToString(),
                OneLine(p.Comment),
                OneLine(p.Search),
                OneLine(p.Subst),
                p.SearchOpt,
                p.SubstOpt));
        }
        Write(folder, "ConditionLog", sb.ToString(), ref error);
    }

    /// <summary>1 行 1 件を保つため、改行とタブは記号に置き換える。</summary>
    private static string OneLine(string s)
        => s.Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n").Replace("\t", "\\t");

    private static void Write(string? folder, string name, string content, ref Exception? error)
    {
        try
        {
            var dir = string.IsNullOrEmpty(folder) ? ErrorLogger.GetLogDirectory() : folder;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            Encoding encoding;
            try
            {
                encoding = EncodingResolver?.Invoke() ?? new UTF8Encoding(false);
            }
            catch
            {
                encoding = new UTF8Encoding(false);
            }
            File.WriteAllText(path, content, encoding);
        }
        catch (Exception ex)
        {
            error = ex;
        }
    }
}
