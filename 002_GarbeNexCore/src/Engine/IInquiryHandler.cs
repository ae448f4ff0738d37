using System.Threading;
using System.Threading.Tasks;

namespace GarbeNex.Core.Engine;

/// <summary>文脈確認ハンドラインターフェース。</summary>
/// <remarks>
/// 以下をインターフェース契約に組み込んだ:
/// - OnFileStarted / OnFileCompleted はファイル単位のライフサイクル通知
/// - AllFilesReplaceRequested は確認ダイアログの「全ファイル置換」ボタンが押されたことをハンドラに伝える契約。
/// </remarks>
public interface IInquiryHandler
{
    /// <summary>
    /// 置換対象ファイルの処理開始を通知する。
    /// </summary>
    void OnFileStarted(string filePath);

    /// <summary>
    /// 置換対象ファイルの処理完了を通知する。
    /// </summary>
    void OnFileCompleted(string filePath, FileReplaceResult result);

    /// <summary>
    /// ユーザーまたは呼び出し元の判断を非同期で返す。
    /// CancellationToken がキャンセルされた場合は OperationCanceledException を送出すること。
    /// </summary>
    Task<InquiryAnswer> AskAsync(InquiryContext context, CancellationToken ct);

    /// <summary>
    /// ユーザーが確認ダイアログで「全ファイル置換」を選んだ場合 true。
    /// 既定実装は常に false。
    /// </summary>
    bool AllFilesReplaceRequested => false;

    /// <summary>
    /// バイナリファイルでマッチを検出した際の確認要求。
    /// 既定実装は <see cref="System.NotSupportedException"/> を送出する。
    /// </summary>
    Task<InquiryAnswer> AskBinaryAsync(BinaryInquiryContext context, CancellationToken ct)
        => throw new System.NotSupportedException("このハンドラはバイナリ候補確認に対応していません。");
}
