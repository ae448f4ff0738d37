using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// ショートカット解決非対応プラットフォーム用の何もしない実装。
/// 常に <see cref="ShortcutResolveResult.NotShortcut"/> を返し、
/// 呼出し元は従来どおりの検索ロジックへ進む。
/// </summary>
internal sealed class NoopShortcutResolver : IShortcutResolver
{
    public ShortcutResolveResult Resolve(string path)
    {
        // Always NotShortcut, so callers fall through to their normal lookup.
        return ShortcutResolveResult.NotShortcut;
    }
}
