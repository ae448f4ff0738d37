using System.IO;

namespace GarbeNex.Core.Engine.Media;

public static partial class CameraRawDetector
{
    /// <summary>
    /// 1 つの IFD を走査し、指定タグの有無を返す。走査中に Exif サブ IFD ポインタ (0x8769) を見つけたら
    /// その位置を <paramref name="exifOffset"/> に返す。IFD がストリーム外なら false。
    /// </summary>
    private static bool IfdContainsTag(Stream stream, uint ifdOffset, bool littleEndian, ushort tag, ref uint exifOffset)
    {
        if (ifdOffset < 8 || ifdOffset + 2L > stream.Length)
        {
            return false;
        }

        stream.Position = ifdOffset;
        Span<byte> entry = stackalloc byte[12];
        if (ReadUpTo(stream, entry[..2]) < 2)
        {
            return false;
        }

        var count = ReadU16(entry, 0, littleEndian);
        var found = false;
        for (var i = 0; i < count; i++)
        {
            // A truncated table ends the scan with what was seen so far.
            if (ReadUpTo(stream, entry) < 12)
            {
                break;
            }

            var entryTag = ReadU16(entry, 0, littleEndian);
            if (entryTag == 0x8769)
            {
                exifOffset = ReadU32(entry, 8, littleEndian);
            }
            if (entryTag == tag)
            {
                found = true;
            }
        }
        return found;
    }
}
