namespace GarbeNex.Core.IO;

/// <summary>
/// エンコーディング選択肢 1 件。
/// </summary>
public sealed record EncodingCatalogItem
{
    /// <summary>コードページ番号(例: 932 / 65001 / 50220)。</summary>
    public int CodePage { get; }

    /// <summary>表示用名称(例: "Shift-JIS")。</summary>
    public string DisplayName { get; }

    /// <summary>.NET の WebName(例: "shift_jis" / "iso-2022-jp")。</summary>
    public string WebName { get; }

    /// <summary>表示の優先順位(小さいほど優先)。</summary>
    public int Priority { get; init; }

    /// <summary>コードページ・表示名・WebName を初期化する。</summary>
    public EncodingCatalogItem(int CodePage, string DisplayName, string WebName)
    {
        // Only Priority is init-settable; the other three fields are fixed when the item is
        // constructed.
        this.CodePage = CodePage;
        this.DisplayName = DisplayName;
        this.WebName = WebName;
    }
}
