/*
 * An exception hierarchy for metadata read and save failures. Callers can catch MediaEditException
 * for every case, or catch one of the sealed subclasses to branch on protection, unsupported
 * containers or corruption.
 */
namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// メタデータ読み取り・保存のエラー情報。
/// コードの分岐に使う種別をここに持ち、利用者向け文言は表示層が細目から作る。
/// 内部名・細目はログ限定で、利用者文言に raw Exception.Message をそのまま採用しない。
/// </summary>
public class MediaEditException : Exception
{
    public MediaEditException(string message) : base(message) { }
    public MediaEditException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>DRM・署名等による保存拒否 (利用者文言は保護状態に応じて表示層で決める)。</summary>
public sealed class ProtectedMediaException : MediaEditException
{
    public ProtectedMediaException(string message) : base(message) { }
}

/// <summary>
/// Thrown by MediaMetadataService.Read for Unknown or Mpeg containers, and when no provider lists
/// the container.
/// </summary>
public sealed class UnsupportedMediaContainerException : MediaEditException
{
    public UnsupportedMediaContainerException(string message) : base(message) { }
}

public sealed class CorruptMediaContainerException : MediaEditException
{
    public CorruptMediaContainerException(string message) : base(message) { }
    public CorruptMediaContainerException(string message, Exception inner) : base(message, inner) { }
}
