/*
 * Parses a PNG byte array into an ordered list of type/data chunks and rebuilds it with fresh
 * lengths and CRC-32 values. Edits therefore follow a Parse, modify, Build cycle. Stored CRCs are
 * skipped, not checked. HasChunk performs the same walk directly on a stream, seeking over chunk
 * bodies instead of reading them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine.Media.Containers;

/// <summary>PNG チャンク列の解析・復元。</summary>
/// <remarks>
/// PNG は 8 バイトの署名の後ろに <c>長さ(4B,符号なし BE) + 型(4B) + データ + CRC(4B)</c> のチャンクが
/// 続く境界の明確な構造で、メタ情報を非破壊に編集できる。
/// </remarks>
internal static class PngChunkCodec
{
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Parsing stops after IEND. Bytes after it, or fewer than 12 trailing bytes, are ignored.
    /// </summary>
    public static List<(string Type, byte[] Data)> Parse(byte[] png)
    {
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature))
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("PNG 署名がありません", "The PNG signature is missing."));
        var chunks = new List<(string, byte[])>();
        int p = 8;
        while (p + 12 <= png.Length)
        {
            // A length with the top bit set becomes negative as an int and is rejected just below.
            int l = (png[p] << 24) | (png[p + 1] << 16) | (png[p + 2] << 8) | png[p + 3];
            // The data plus its 4-byte CRC must fit in the remaining bytes.
            if (l < 0 || l > png.Length - p - 12)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("PNG チャンク長が不正です", "The PNG chunk length is invalid."));
            string t = Encoding.ASCII.GetString(png, p + 4, 4);
            var d = new byte[l];
            Array.Copy(png, p + 8, d, 0, l);
            chunks.Add((t, d));
            p += 12 + l;
            if (t == "IEND") break;
        }
        return chunks;
    }

    /// <summary>
    /// The CRC is computed over the type and data, not the length, matching the PNG chunk layout.
    /// </summary>
    public static byte[] Build(IEnumerable<(string Type, byte[] Data)> chunks)
    {
        using var ms = new MemoryStream();
        ms.Write(Signature);
        foreach (var (type, data) in chunks)
        {
            WriteUInt32BE(ms, (uint)data.Length);
            var name = Encoding.ASCII.GetBytes(type);
            ms.Write(name);
            ms.Write(data);
            var crcInput = new byte[4 + data.Length];
            name.CopyTo(crcInput, 0);
            data.CopyTo(crcInput, 4);
            WriteUInt32BE(ms, Crc32(crcInput));
        }
        return ms.ToArray();
    }

    public static byte[]? GetChunk(byte[] png, string type)
    {
        // Returns the first matching chunk and parses the whole image each call.
        foreach (var (t, d) in Parse(png)) if (t == type) return d;
        return null;
    }

    /// <summary>既存チャンクを差し替え、無ければ IDAT（無ければ IEND）直前に挿入する。</summary>
    public static byte[] ReplaceOrInsertChunk(byte[] png, string type, byte[] newData)
    {
        var chunks = Parse(png);
        for (int i = 0; i < chunks.Count; i++)
        {
            // Only the first chunk of that type is replaced.
            if (chunks[i].Type == type) { chunks[i] = (type, newData); return Build(chunks); }
        }
        int at = chunks.FindIndex(c => c.Type == "IDAT");
        // With no IDAT, the chunk goes before the last parsed chunk, which is IEND whenever Parse
        // stopped there.
        chunks.Insert(at < 0 ? chunks.Count - 1 : at, (type, newData));
        return Build(chunks);
    }

    /// <summary>ストリームからヘッダチャンク列を読み、指定型の有無を返す（データ本体は読まず走査する）。</summary>
    public static bool HasChunk(Stream stream, string type)
    {
        var sig = new byte[8];
        stream.Position = 0;
        if (stream.Read(sig, 0, 8) != 8 || !sig.AsSpan().SequenceEqual(Signature)) return false;
        var header = new byte[8];
        while (true)
        {
            if (stream.Read(header, 0, 8) != 8) return false;
            long length = ((long)header[0] << 24) | ((long)header[1] << 16) | ((long)header[2] << 8) | header[3];
            string t = Encoding.ASCII.GetString(header, 4, 4);
            if (t == type) return true;
            if (t == "IEND") return false;
            // Skips the chunk data plus its 4-byte CRC.
            long next = stream.Position + length + 4;
            if (length < 0 || next > stream.Length) return false; // 壊れたチャンク長なら打ち切る
            stream.Position = next; // データ本体と CRC を読まずに次のチャンクへ進む
        }
    }

    /// <summary>
    /// Bitwise CRC-32 using the reflected polynomial, with no lookup table; the initial value and
    /// final XOR are both all ones.
    /// </summary>
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return crc ^ 0xFFFFFFFF;
    }

    private static void WriteUInt32BE(Stream s, uint value)
    {
        s.WriteByte((byte)(value >> 24));
        s.WriteByte((byte)(value >> 16));
        s.WriteByte((byte)(value >> 8));
        s.WriteByte((byte)value);
    }
}
