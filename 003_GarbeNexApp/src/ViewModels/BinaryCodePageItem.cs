/*
 * Pairs a code page number with its display name for the encoding list.
 */
namespace GarbeNex.App.ViewModels;

/// <summary>バイナリ混在テキスト変換時のエンコード選択リストの項目（コードページと表示名）</summary>
public sealed record class BinaryCodePageItem(int CodePage, string DisplayName)
{
    public int CodePage { get; } = CodePage;
}
