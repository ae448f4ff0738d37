using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// Linux のショートカット解決。
/// symlink は基底クラスの File.ResolveLinkTarget に委ね、
/// プラットフォーム固有のショートカットは NotShortcut を返して呼び出し元が検索ロジックへ進むようにする。
/// </summary>
internal sealed class LinuxShortcutResolver : ShortcutResolverBase
{
    /// <summary>
    /// Linux has no alias format here, so only the symlink handling in the base class applies.
    /// </summary>
    protected override ShortcutResolveResult ResolvePlatformShortcut(string path)
    {
        return ShortcutResolveResult.NotShortcut;
    }
}
