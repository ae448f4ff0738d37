using System.Text;
using GarbeNex.Core.Platform;

namespace GarbeNex.Core.IO;

/// <summary>
/// 例外・デバッグ情報・表示したダイアログの記録を、日付ごとのログファイル
/// (&lt;ユーザー設定フォルダ&gt;/Log/Error_yyyyMMdd.log) に追記する。
/// 出力するかは <see cref="OutputEnabledResolver"/>、文字コードは <see cref="EncodingResolver"/> を
/// 書き込みのたびに問い合わせる。記録の失敗は呼出側へ伝えない。
/// </summary>
public static class ErrorLogger
{
    private static readonly object _lock = new();
    private static IPlatformService? _platform;

    /// <summary>ログの文字コード。未設定なら UTF-8 (BOM 無し)。</summary>
    public static Func<Encoding>? EncodingResolver { get; set; }

    /// <summary>ログを書き出すか。未設定なら書き出さない。</summary>
    public static Func<bool>? OutputEnabledResolver { get; set; }

    public static void Initialize(IPlatformService platform)
    {
        _platform = platform;
    }

    /// <summary>ログフォルダ。<see cref="Initialize"/> 前は実行ファイルのフォルダ配下。</summary>
    internal static string GetLogDirectory()
    {
        var root = _platform?.GetUserConfigFolder() ?? AppContext.BaseDirectory;
        return Path.Combine(root, "Log");
    }

    public static string GetLogFilePath(DateTime date)
        => Path.Combine(GetLogDirectory(), $"Error_{date:yyyyMMdd}.log");

    /// <summary>例外を記録し、その文言 (画面の詳細欄に出す短い説明) を返す。</summary>
    public static string SaveDebugOnly(Exception ex, string source, string detail = "")
    {
        Append("DEBUG", source, detail, ex.ToString());
        return ex.Message;
    }

    /// <summary>文言を記録し、そのまま返す。</summary>
    public static string SaveDebugOnly(string message, string source, string detail = "")
    {
        Append("DEBUG", source, detail, message);
        return message;
    }

    /// <summary>利用者に表示したダイアログの内容を残す。</summary>
    public static void SaveShownDialog(string title, string message, string category)
        => Append("DIALOG", category, title, message);

    internal static Encoding ResolveEncoding()
    {
        try
        {
            return EncodingResolver?.Invoke() ?? new UTF8Encoding(false);
        }
        catch
        {
            return new UTF8Encoding(false);
        }
    }

    private static void Append(string kind, string source, string detail, string body)
    {
        try
        {
            if (OutputEnabledResolver?.Invoke() != true) return;
            var now = DateTime.Now;
            var sb = new StringBuilder();
            sb.Append('[').Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] [").Append(kind).Append("] ");
            sb.Append(source);
            if (!string.IsNullOrEmpty(detail)) sb.Append(" : ").Append(detail);
            sb.AppendLine();
            sb.AppendLine(body);
            sb.AppendLine();
            lock (_lock)
            {
                var path = GetLogFilePath(now);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, sb.ToString(), ResolveEncoding());
            }
        }
        catch
        {
            // ログ出力の失敗で本処理を止めない。
        }
    }
}
