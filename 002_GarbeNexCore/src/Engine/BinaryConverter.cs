/*
 * Converts between text, raw bytes and uppercase hex strings. TextToHex encodes a string under a
 * numeric code page and passes the bytes to BytesToHex. ParseHexInput cleans and checks typed hex.
 * ToHyphenated and HyphenatedToBytes convert between plain hex and a layout where every byte is
 * two digits followed by a hyphen, the last byte included.
 */
using System;
using System.Text;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine
{
    public static class BinaryConverter
    {
        public static string TextToHex(string input, int codePage)
        {
            Encoding encoding;
            // Encoding.GetEncoding reports an unknown or unavailable code page with one of the two
            // caught exception types. Either one is rethrown as an ArgumentException naming
            // codePage, with a message picked by UI locale and the original kept as the inner
            // exception.
            try
            {
                encoding = Encoding.GetEncoding(codePage);
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or NotSupportedException)
            {
                throw new ArgumentException(
                    UiLocaleHelper.Pick(
                        $"サポートされていないコードページ: {codePage}",
                        $"Unsupported code page: {codePage}"),
                    nameof(codePage),
                    ex);
            }
            // Example: "A" under code page 65001 encodes to byte 0x41, which is returned as "41".
            return BytesToHex(encoding.GetBytes(input));
        }

        public static string ParseHexInput(string input)
        {
            StringBuilder sb = new(input.Length);
            // A ';' starts a comment that runs to the next CR or LF. Spaces and commas are dropped
            // and letters are uppercased, so "de ad, be ef ; x\n01" becomes "DEADBEEF01".
            bool inComment = false;
            foreach (char c in input)
            {
                if (c is '\r' or '\n')
                {
                    inComment = false;
                    continue;
                }
                if (inComment)
                {
                    continue;
                }
                if (c == ';')
                {
                    inComment = true;
                    continue;
                }
                switch (c)
                {
                    case ' ':
                    case ',':
                        continue;
                }
                sb.Append(char.ToUpperInvariant(c));
            }
            string candidate = sb.ToString();

            // Checks run only after cleaning, so a non-hex character is reported before an odd
            // length. Other whitespace such as a tab survives cleaning and is rejected here. Input
            // that is empty or only comments returns "".
            foreach (char c in candidate)
            {
                if (!IsHexChar(c))
                {
                    throw new ArgumentException(
                        $"16 進文字以外の文字が含まれています (使えるのは 0-9, A-F): '{c}'");
                }
            }

            if (candidate.Length % 2 != 0)
            {
                throw new ArgumentException(
                    "16 進数は 2 桁ずつ (1 バイト) で入力してください (長さが奇数です)。");
            }

            return candidate;
        }

        public static string BytesToHex(byte[] bytes)
        {
            StringBuilder sb = new(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // X2 gives two uppercase digits per byte, zero-padded, so {0x0A, 0xFF} becomes
                // "0AFF".
                sb.AppendFormat("{0:X2}", b);
            }
            return sb.ToString();
        }

        public static string ToHyphenated(string hex)
        {
            if (hex.Length == 0)
            {
                return "";
            }
            if (hex.Length % 2 != 0)
            {
                throw new ArgumentException(
                    "16 進数は 2 桁ずつ (1 バイト) で入力してください (長さが奇数です)。");
            }
            // Every digit pair becomes three characters, so the capacity is exact: "ABCD" becomes
            // "AB-CD-", trailing hyphen included.
            StringBuilder sb = new(hex.Length * 3 / 2);
            for (int i = 0; i < hex.Length; i += 2)
            {
                sb.Append(hex, i, 2).Append('-');
            }
            return sb.ToString();
        }

        public static byte[] HyphenatedToBytes(string hyphenated)
        {
            if (hyphenated.Length == 0)
            {
                return [];
            }
            // Each byte takes exactly three characters: "AB-CD-" (length 6) gives two bytes, and
            // "AB-CD" (length 5) is rejected.
            if (hyphenated.Length % 3 != 0)
            {
                throw new ArgumentException(
                    "ハイフン整形文字列の長さが 3 の倍数ではありません。",
                    nameof(hyphenated));
            }
            int byteCount = hyphenated.Length / 3;
            byte[] bytes = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                int pos = i * 3;
                try
                {
                    // Only the two digits at the start of each slot are parsed, in base 16. A
                    // failure reports the slot's start, e.g. 3 for the second byte.
                    bytes[i] = Convert.ToByte(hyphenated.Substring(pos, 2), 16);
                }
                catch (FormatException ex)
                {
                    throw new ArgumentException(
                        $"位置 {pos} で 16 進パースに失敗: {hyphenated.Substring(pos, 2)}",
                        nameof(hyphenated),
                        ex);
                }
            }
            return bytes;
        }

        private static bool IsHexChar(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
        }
    }
}
