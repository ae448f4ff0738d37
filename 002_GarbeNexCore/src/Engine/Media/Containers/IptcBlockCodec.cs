/*
 * Converts between raw IPTC IIM bytes and Dataset records, and between APP13 Photoshop payloads
 * and Resource records, then rebuilds both after edits. Data can flow from GetIimFromApp13 through
 * ParseIim, ApplyManagedFields and BuildIim. BuildApp13 then takes the resources from ParseApp13
 * so that only the 0x0404 resource changes. Parsing throws CorruptMediaContainerException when a
 * length runs past the input, and stops or returns null when the expected markers are absent.
 */
namespace GarbeNex.Core.Engine.Media.Containers;

using GarbeNex.Core.Localization;

// IPTC IIM のデータセットと Photoshop IRB の 8BIM リソースブロックの読み書き。
//
// 書き込み時は 1:90（符号化文字セット）を ESC % G（UTF-8）に固定し、
// タイトル・キーワード・都市・国を差し替えた上で、それ以外の既存データセットと
// 既存リソースは保持します。

/// <summary>
/// IPTC IIM のデータセットと Photoshop IRB の 8BIM リソースブロックを操作します。
/// 扱うデータセットは 1:90（符号化文字セット）・2:5（オブジェクト名＝タイトル）・
/// 2:25（キーワード）・2:90（都市）・2:101（国）です。
/// </summary>
internal static class IptcBlockCodec
{
    /// <summary>
    /// Resources begin right after this 14-byte header, its trailing zero byte included.
    /// </summary>
    private static readonly byte[] PhotoshopHeader =
        System.Text.Encoding.ASCII.GetBytes("Photoshop 3.0\0");
    /// <summary>
    /// Copied with ToArray each time it is used, so no Dataset shares this array.
    /// </summary>
    private static readonly byte[] Utf8Marker = [0x1B, 0x25, 0x47];

    // ---------------------------------------------------------------
    // IIM の解析と生成
    // ---------------------------------------------------------------

    /// <summary>
    /// IIM バイト列をデータセット列に解析します。タグマーカー 0x1C 以外のバイトに
    /// 達した時点で解析を終えます。
    /// </summary>
    public static List<Dataset> ParseIim(byte[] iim)
    {
        var list = new List<Dataset>();
        int pos = 0;
        // Each dataset has a 5-byte header of marker, record, number and a big-endian 16-bit
        // length; e.g. 1C 02 05 00 0A is record 2, number 5, 10 value bytes.
        while (pos + 5 <= iim.Length && iim[pos] == 0x1C)
        {
            byte record = iim[pos + 1];
            byte number = iim[pos + 2];
            int length = (iim[pos + 3] << 8) | iim[pos + 4];
            // A set top bit in the length marks the extended-length form, which is rejected rather
            // than read as a length.
            if ((iim[pos + 3] & 0x80) != 0)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("IPTC 拡張長データセットは未対応です", "IPTC extended-length datasets are not supported."));
            if (pos + 5 + length > iim.Length)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("IPTC データセット長が不正です", "The IPTC dataset length is invalid."));

            // Values are copied, so the returned datasets do not depend on the input array.
            list.Add(new Dataset(record, number, iim.AsSpan(pos + 5, length).ToArray()));
            pos += 5 + length;
        }
        return list;
    }

    /// <summary>データセット列を IIM バイト列に書き戻します。</summary>
    public static byte[] BuildIim(IEnumerable<Dataset> datasets)
    {
        var ms = new MemoryStream();
        foreach (var d in datasets)
        {
            // 32767 is the largest length with the high bit clear, so ParseIim never reads a
            // written length as the extended form.
            if (d.Value.Length > 32767)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("IPTC データセットが長すぎます", "The IPTC dataset is too long."));
            ms.WriteByte(0x1C);
            ms.WriteByte(d.Record);
            ms.WriteByte(d.Number);
            ms.WriteByte((byte)(d.Value.Length >> 8));
            ms.WriteByte((byte)d.Value.Length);
            ms.Write(d.Value);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// タイトル (2:5)・キーワード (2:25)・都市 (2:90)・国 (2:101) を指定の内容で置き換えます。
    /// null の項目は変更しません。管理対象フィールドの既存データセットは除去してから
    /// 末尾に再追加します。
    /// </summary>
    public static List<Dataset> ApplyManagedFields(List<Dataset> original,
        string? title, IReadOnlyList<string>? keywords, string? city, string? country)
    {
        // Works on a copy, so the caller's list is left unchanged.
        var list = new List<Dataset>(original);
        // ESC % G を先頭に固定（既存があれば置き換える）。
        list.RemoveAll(d => d.Record == 1 && d.Number == 90);
        // The marker always ends up first and exactly once, even when the original had none.
        list.Insert(0, new Dataset(1, 90, Utf8Marker.ToArray()));

        ReplaceSingle(list, 2, 5, title);
        if (keywords is not null)
        {
            // A non-null list replaces all existing keywords, so an empty list removes them; empty
            // strings in it are dropped.
            list.RemoveAll(d => d.Record == 2 && d.Number == 25);
            foreach (var k in keywords)
                if (k.Length > 0) list.Add(new Dataset(2, 25, System.Text.Encoding.UTF8.GetBytes(k)));
        }
        ReplaceSingle(list, 2, 90, city);
        ReplaceSingle(list, 2, 101, country);
        return list;
    }

    private static void ReplaceSingle(List<Dataset> list, byte record, byte number, string? value)
    {
        // null leaves the field as it is, while an empty string removes it without a replacement.
        if (value is null) return;
        list.RemoveAll(d => d.Record == record && d.Number == number);
        if (value.Length > 0)
            list.Add(new Dataset(record, number, System.Text.Encoding.UTF8.GetBytes(value)));
    }

    // ---------------------------------------------------------------
    // Photoshop IRB（8BIM）
    // ---------------------------------------------------------------

    /// <summary>
    /// APP13 のペイロードから 8BIM リソース列を解析します。
    /// 先頭が Photoshop ヘッダでない場合は null を返します。
    /// </summary>
    public static List<Resource>? ParseApp13(byte[] payload)
    {
        if (payload.Length < PhotoshopHeader.Length ||
            !payload.AsSpan(0, PhotoshopHeader.Length).SequenceEqual(PhotoshopHeader))
            return null;

        var list = new List<Resource>();
        int pos = PhotoshopHeader.Length;
        // Continues while the four signature bytes and room for a minimal 12-byte resource follow
        // (signature 4, ID 2, name 2, size 4); anything else ends parsing without error.
        while (pos + 12 <= payload.Length && payload[pos] == 0x38 && payload[pos + 1] == 0x42 &&
               payload[pos + 2] == 0x49 && payload[pos + 3] == 0x4D)
        {
            int start = pos;
            ushort id = (ushort)((payload[pos + 4] << 8) | payload[pos + 5]);
            int nameLen = payload[pos + 6];
            int nameField = 1 + nameLen;
            // e.g. nameLen 0 gives a field of 1 padded to 2, and nameLen 4 gives 5 padded to 6.
            if (nameField % 2 == 1) nameField++;                  // 名前は偶数長にパディング
            pos += 6 + nameField;

            if (pos + 4 > payload.Length)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("8BIM リソースが途中で切れています", "The 8BIM resource is truncated."));
            int size = (payload[pos] << 24) | (payload[pos + 1] << 16) | (payload[pos + 2] << 8) | payload[pos + 3];
            pos += 4;
            // A size with its top bit set becomes negative as an int and is rejected here.
            if (size < 0 || size > payload.Length - pos)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("8BIM リソースサイズが不正です", "The 8BIM resource size is invalid."));
            pos += size;
            // The padding byte may fall past the payload end; Math.Min below keeps the slice
            // inside the array.
            if (size % 2 == 1) pos++;                             // データは偶数長にパディング

            // Raw spans signature through padding, so unrecognised resources are written back byte
            // for byte.
            list.Add(new Resource(id, payload[start..Math.Min(pos, payload.Length)]));
        }
        return list;
    }

    /// <summary>8BIM リソース列から 0x0404 （IPTC-NAA） の IIM バイト列を取り出します。</summary>
    public static byte[]? GetIimFromApp13(byte[] app13Payload)
    {
        var resources = ParseApp13(app13Payload);
        if (resources is null) return null;
        foreach (var r in resources)
        {
            if (r.Id != 0x0404) continue;
            // Raw comes from ParseApp13, so the name and size fields are re-read with the same
            // layout to locate the data.
            int nameLen = r.Raw[6];
            int nameField = 1 + nameLen;
            if (nameField % 2 == 1) nameField++;
            int dataStart = 6 + nameField + 4;                    // Signature + ID + Name + Size
            int size = (r.Raw[dataStart - 4] << 24) | (r.Raw[dataStart - 3] << 16) |
                       (r.Raw[dataStart - 2] << 8) | r.Raw[dataStart - 1];
            // Slicing exactly size bytes leaves out the padding byte after odd-length data.
            return r.Raw.AsSpan(dataStart, size).ToArray();
        }
        return null;
    }

    /// <summary>
    /// 既存リソース列の 0x0404 を新IIMで置き換えて 8BIM 列を再構成します。
    /// 無い場合は末尾に新規に追加します。
    /// </summary>
    public static byte[] BuildApp13(List<Resource>? originalResources, byte[] newIim)
    {
        var ms = new MemoryStream();
        ms.Write(PhotoshopHeader);
        bool replaced = false;
        if (originalResources is not null)
        {
            foreach (var r in originalResources)
            {
                if (r.Id == 0x0404)
                {
                    // Only the first 0x0404 is replaced; any later ones are dropped, while other
                    // resources keep their original order.
                    if (!replaced) WriteIptcResource(ms, newIim);
                    replaced = true;
                }
                else
                {
                    ms.Write(r.Raw);
                }
            }
        }
        // With no existing IPTC resource, or a null list, the new one is appended after the
        // retained resources.
        if (!replaced) WriteIptcResource(ms, newIim);
        return ms.ToArray();
    }

    private static void WriteIptcResource(Stream ms, byte[] iim)
    {
        ms.Write(System.Text.Encoding.ASCII.GetBytes("8BIM"));
        ms.WriteByte(0x04); ms.WriteByte(0x04);                   // ID 0x0404
        // An empty name takes two bytes, the zero length plus one pad byte, keeping the field
        // even.
        ms.WriteByte(0x00); ms.WriteByte(0x00);                   // 名前: 長さ0 + パディング
        ms.WriteByte((byte)(iim.Length >> 24));
        ms.WriteByte((byte)(iim.Length >> 16));
        ms.WriteByte((byte)(iim.Length >> 8));
        ms.WriteByte((byte)iim.Length);
        ms.Write(iim);
        // Odd-length data is padded to even length, matching the rule ParseApp13 uses to step over
        // resources.
        if (iim.Length % 2 == 1) ms.WriteByte(0x00);
    }

    /// <summary>IPTC データセット 1 個分。</summary>
    public sealed record Dataset(byte Record, byte Number, byte[] Value);

    /// <summary>IRB リソース 1 個分（シグネチャからパディングまでの生バイト列）。解釈しない ID はそのまま書き戻す。</summary>
    public sealed record Resource(ushort Id, byte[] Raw);
}
