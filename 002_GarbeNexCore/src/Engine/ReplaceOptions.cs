/*
 * Holds the settings for one replace run as an immutable record: each init-only property writes a
 * private readonly field, so the field initializers supply the defaults and `with` copies keep
 * them. `FromAdvancedSettings` turns the advanced settings and the inquiry mode into the two
 * parallelism values. Every other option keeps its default.
 */
using System.Text.RegularExpressions;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Engine;

// 置換処理のオプション。
public sealed record ReplaceOptions
{
    /// <summary>
    /// `IoParallelism` has no init accessor, so every instance reports 2 here.
    /// </summary>
    private readonly int ioCap = 2;
    /// <summary>
    /// Both caps start at `UiFriendlyDegree`. `FromAdvancedSettings` may lower either one to 1.
    /// </summary>
    private readonly int cpuCap = ParallelismPolicy.UiFriendlyDegree;
    private readonly int invCap = ParallelismPolicy.UiFriendlyDegree;
    private readonly bool createBk;
    /// <summary>
    /// Writing output is on by default, while backups and timestamp preservation are off.
    /// </summary>
    private readonly bool saveOut = true;
    private readonly bool preserveTs;
    private readonly Func<string, Task>? moveOldFile;
    private readonly bool replaceHidden;
    private readonly bool regexCompiled;
    /// <summary>
    /// The timeout is on by default, so `ResolveTextMatchTimeout` returns 15 seconds unless a
    /// caller sets `ReplaceTimeoutEnabled` to false.
    /// </summary>
    private readonly bool regexTimeout = true;
    private readonly long? rangeStart;
    private readonly long? rangeEnd;
    private readonly EncodingSettings? encSettings;
    private readonly DocxXlsxReplaceSettings? docxXlsx;
    private readonly MediaReplaceSettings? media;

    // I/O bound 操作の並列度。
    public int IoParallelism => this.ioCap;

    // ファイル単位の CPU 並列度。
    public int CpuParallelism { get => this.cpuCap; init => this.cpuCap = value; }

    // 問い合わせモードでの並列度。
    public int InquiryAfterAllFilesParallelism { get => this.invCap; init => this.invCap = value; }

    // バックアップを作成する場合は true。
    public bool CreateBackup { get => this.createBk; init => this.createBk = value; }

    // 出力ファイルを書き込む場合は true (既定 true)。
    public bool SaveOutputFiles { get => this.saveOut; init => this.saveOut = value; }

    // 元のタイムスタンプを維持する場合は true (既定 false)。
    public bool PreserveTimestamp { get => this.preserveTs; init => this.preserveTs = value; }

    // 旧ファイルをごみ箱へ移動する処理。
    public Func<string, Task>? MoveOldFileToTrashAsync { get => this.moveOldFile; init => this.moveOldFile = value; }

    // 非表示ファイルを置換対象に含める場合は true。
    public bool ReplaceHiddenFiles { get => this.replaceHidden; init => this.replaceHidden = value; }

    // Regex を RegexOptions.Compiled で構築するかどうか (既定 false)。
    public bool RegexCompiled { get => this.regexCompiled; init => this.regexCompiled = value; }

    // Regex に MatchTimeout を与えるかどうか (既定 true)。
    public bool ReplaceTimeoutEnabled { get => this.regexTimeout; init => this.regexTimeout = value; }

    // Regex の MatchTimeout を解決する： ReplaceTimeoutEnabled=true の場合は 15 秒、false の場合は Regex.InfiniteMatchTimeout。
    public TimeSpan ResolveTextMatchTimeout()
    {
        // This 15-second limit is separate from the fixed 2-second limit `TextSearcher` uses for
        // searching.
        return this.regexTimeout ? TimeSpan.FromSeconds(15) : Regex.InfiniteMatchTimeout;
    }

    // バイナリ置換範囲の開始位置。
    public long? BinaryRangeStart { get => this.rangeStart; init => this.rangeStart = value; }

    // バイナリ置換範囲の終了位置。
    public long? BinaryRangeEnd { get => this.rangeEnd; init => this.rangeEnd = value; }

    // エンコーディング設定。
    public EncodingSettings? EncodingSettings { get => this.encSettings; init => this.encSettings = value; }

    // Docx/Xlsx 置換設定。
    public DocxXlsxReplaceSettings? DocxXlsx { get => this.docxXlsx; init => this.docxXlsx = value; }

    // メディア置換設定。
    public MediaReplaceSettings? Media { get => this.media; init => this.media = value; }

    // 既定値。
    public static ReplaceOptions Default => new();

    // AdvancedSettings から ReplaceOptions を組み立てる。
    // - ReplaceMultiThreadEnabled=false → CpuParallelism=1
    // - ReplaceMultiThreadEnabled=true かつ NonInquiryMultiThread=false → UiFriendly
    // - ReplaceMultiThreadEnabled=true かつ NonInquiryMultiThread=true かつ問い合わせモード → 1
    // - ReplaceMultiThreadEnabled=true かつ NonInquiryMultiThread=true かつ非問い合わせモード → UiFriendly
    public static ReplaceOptions FromAdvancedSettings(
        AdvancedSettings? advanced,
        bool isInquiryMode)
    {
        // A null settings object gives the same values as `Default`.
        if (advanced is null)
        {
            // `Default` builds a new instance each time it is read.
            return Default;
        }

        // Only one case keeps `UiFriendlyDegree`: multi-threading is on and the run is not
        // throttled for inquiry mode. For example, with both flags true, `isInquiryMode=true`
        // gives 1 and `isInquiryMode=false` gives `UiFriendlyDegree`.
        var cpu = !advanced.ReplaceMultiThreadEnabled
            ? 1
            : advanced.NonInquiryMultiThread && isInquiryMode
                ? 1
                : ParallelismPolicy.UiFriendlyDegree;

        // Inquiry parallelism depends only on `ReplaceMultiThreadEnabled`; `NonInquiryMultiThread`
        // and `isInquiryMode` do not affect it.
        var inv = advanced.ReplaceMultiThreadEnabled
            ? ParallelismPolicy.UiFriendlyDegree
            : 1;

        // Only the two parallelism values are set. Backups stay off, output stays on, the timeout
        // stays on and `IoParallelism` stays 2.
        return new ReplaceOptions
        {
            CpuParallelism = cpu,
            InquiryAfterAllFilesParallelism = inv,
        };
    }
}
