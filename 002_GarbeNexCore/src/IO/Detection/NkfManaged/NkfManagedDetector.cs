/*
 * Guesses the Japanese text encoding of a byte array and returns its name. Detect first looks for
 * a UTF-8, UTF-16 or UTF-32 byte order mark. Without one, it scans every byte: ESC followed by '$'
 * or '(' flags ISO-2022-JP, and other bytes go to three parallel state machines for EUC-JP,
 * Shift_JIS and UTF-8. Each machine keeps a Stat (0 between characters, positive inside a
 * multibyte sequence, -1 disabled) and a Score that starts at 128 and gains OR-ed penalty bits,
 * where lower means more likely. When one machine is the only one left between characters, its
 * encoding is established and feeding stops; if input ends first, the enabled machine with the
 * lowest score wins.
 */
namespace GarbeNex.Core.IO.Detection.NkfManaged
{
    /// <summary>
    /// nkf の guess 用コア <c>input_code()</c> / 各 <c>s_status*</c> 系を
    /// C# に移植したデコーダ判定器。
    /// 日本語エンコード判定 (<see cref="Detect"/>) のみを実装している。
    /// </summary>
    internal sealed class NkfManagedDetector
    {
        /// <summary>
        /// None means nothing is established; the other values identify each state machine and map
        /// to the names set by SetIconv.
        /// </summary>
        private enum Code
        {
            None = 0,
            Euc = 1,
            Sjis = 2,
            Utf8 = 3
        }

        /// <summary>
        /// Index counts the bytes stored in Buf, and Score is a bitmask whose baseline is 128; bits
        /// 1, 2, 8, 16 and 64 are OR-ed in and can only raise it.
        /// </summary>
        private sealed class InputCodeState(Code kind)
        {
            public readonly Code Kind = kind;
            public int Stat;
            public int Score = 128;
            public int Index;
            public readonly int[] Buf = new int[3];
        }

        private readonly InputCodeState _euc = new(Code.Euc);
        private readonly InputCodeState _sjis = new(Code.Sjis);
        private readonly InputCodeState _utf8 = new(Code.Utf8);
        private readonly InputCodeState[] _list;

        /// <summary>
        /// _estab is set once a guess is fixed during the scan and _iconv holds that guess.
        /// _inputCodename is the reported name: null when none was seen, empty when conflicting.
        /// Detect never resets these fields, so a second call on one instance starts from the first
        /// call's state.
        /// </summary>
        private bool _estab;
        private Code _iconv;
        private string? _inputCodename;
        private bool _isJis;

        // trail バイトの値域判定に加え、pair 単位でデコードを試行して
        // 妥当なコードポイントかどうかを確認する。
        private static readonly System.Text.Encoding _sjisStrict =
            System.Text.Encoding.GetEncoding(
                932,
                System.Text.EncoderFallback.ReplacementFallback,
                System.Text.DecoderFallback.ExceptionFallback);
        private static readonly System.Text.Encoding _eucStrict =
            System.Text.Encoding.GetEncoding(
                51932,
                System.Text.EncoderFallback.ReplacementFallback,
                System.Text.DecoderFallback.ExceptionFallback);

        /// <summary>
        /// Decodes lead and trail byte with an exception fallback, so an undefined pair throws
        /// DecoderFallbackException and gives false instead of being replaced.
        /// </summary>
        private static bool SjisPairValid(int c2, int c1)
        {
            try
            {
                _sjisStrict.GetString(new[] { (byte)c2, (byte)c1 });
                return true;
            }
            catch (System.Text.DecoderFallbackException)
            {
                return false;
            }
        }

        private static bool EucPairValid(int c2, int c1)
        {
            try
            {
                _eucStrict.GetString(new[] { (byte)c2, (byte)c1 });
                return true;
            }
            catch (System.Text.DecoderFallbackException)
            {
                return false;
            }
        }

        public NkfManagedDetector()
        {
            // The order EUC, Shift_JIS, UTF-8 decides ties. CodeStatus takes the first idle
            // machine as its pivot, and Detect's final pick keeps the earlier machine when scores
            // are equal.
            _list = [_euc, _sjis, _utf8];
        }

        #region 状態機械 (s_status_push/clear/reset/disable/check, SJIS/EUC/WTF)

        private void StatusPushCh(InputCodeState p, int c)
        {
            // Buf has three slots. No path in the machines pushes a fourth byte before StatusClear
            // resets Index.
            p.Buf[p.Index++] = c;
        }

        private static void StatusClear(InputCodeState p)
        {
            p.Stat = 0;
            p.Index = 0;
        }

        /// <summary>
        /// Unlike StatusClear, this also restores the 128 baseline and drops any penalties
        /// gathered.
        /// </summary>
        private void StatusReset(InputCodeState p)
        {
            StatusClear(p);
            p.Score = 128;
        }

        private void StatusDisable(InputCodeState p)
        {
            // If the disabled machine was the established guess, establishment is withdrawn.
            p.Stat = -1;
            p.Buf[0] = -1;
            if (_iconv == p.Kind)
            {
                _estab = false;
                _iconv = Code.None;
            }
        }

        private void StatusCheck(InputCodeState p, int c)
        {
            // Re-enables a disabled machine on an ASCII byte, but only while an encoding is
            // established.
            if (c <= 0x7F && _estab)
            {
                StatusReset(p);
            }
        }

        private void SetCodeScore(InputCodeState p, int score)
        {
            // Bits are OR-ed, so a repeated penalty adds nothing: two undecodable pairs leave 128
            // | 64 = 192, the same as one.
            p.Score |= score;
        }

        /// <summary>High-bit byte を受けた Shift_JIS 先頭バイトの state machine。</summary>
        private void SStatus(InputCodeState p, int c)
        {
            switch (p.Stat)
            {
                default:
                    return;
                case -1:
                    StatusCheck(p, c);
                    return;
                case 0:
                    // ASCII leaves the idle machine alone. A1-DF is a complete one-byte character,
                    // scored 2 and cleared at once. 81-9F and E0-EA open a normal pair (state 1),
                    // and ED-EE open state 3. FA-FC reach state 2 because IsIbmExtInSjis is tested
                    // before the F0-FC range, which sends the rest to state 1. 80, A0, EB, EC and
                    // FD-FF disable the machine.
                    if (c > 127)
                    {
                        if (0xA1 <= c && c <= 0xDF)
                        {
                            StatusPushCh(p, 0x8E);
                            StatusPushCh(p, c);
                            SetCodeScore(p, 2);
                            StatusClear(p);
                        }
                        else if (
                            (0x81 <= c && c < 0xA0)
                            || (0xE0 <= c && c <= 0xEA))
                        {
                            p.Stat = 1;
                            StatusPushCh(p, c);
                        }
                        else if (0xED <= c && c <= 0xEE)
                        {
                            p.Stat = 3;
                            StatusPushCh(p, c);
                        }
                        else if (IsIbmExtInSjis(c))
                        {
                            StatusPushCh(p, c);
                            p.Stat = 2;
                        }
                        else if (0xF0 <= c && c <= 0xFC)
                        {
                            p.Stat = 1;
                            StatusPushCh(p, c);
                        }
                        else
                        {
                            StatusDisable(p);
                        }
                    }
                    break;
                case 1:
                    // Trail bytes are 40-7E or 80-FC. A decodable pair adds 1 and an undecodable
                    // one adds 64, so 82 A0 leaves the score at 129.
                    if (
                        (0x40 <= c && c <= 0x7E)
                        || (0x80 <= c && c <= 0xFC))
                    {
                        StatusPushCh(p, c);
                        ScoreSjisPair(p);
                        StatusClear(p);
                    }
                    else
                    {
                        StatusDisable(p);
                    }
                    break;
                case 2:
                    if (
                        (0x40 <= c && c <= 0x7E)
                        || (0x80 <= c && c <= 0xFC))
                    {
                        // IBM 拡張は終端バイト域 + デコードで判定
                        StatusPushCh(p, c);
                        // A state 2 pair that does not decode disables the whole machine instead
                        // of adding a penalty.
                        if (SjisPairValid(p.Buf[0], p.Buf[1]))
                        {
                            SetCodeScore(p, 8);
                            StatusClear(p);
                        }
                        else
                        {
                            StatusDisable(p);
                        }
                    }
                    else
                    {
                        StatusDisable(p);
                    }
                    break;
                case 3:
                    if (
                        (0x40 <= c && c <= 0x7E)
                        || (0x80 <= c && c <= 0xFC))
                    {
                        StatusPushCh(p, c);
                        // ED-EE pairs always cost 8, plus 64 if the pair does not decode, and the
                        // machine stays enabled either way.
                        SetCodeScore(p, 8);
                        if (!SjisPairValid(p.Buf[0], p.Buf[1]))
                        {
                            SetCodeScore(p, 64);
                        }
                        StatusClear(p);
                    }
                    else
                    {
                        StatusDisable(p);
                    }
                    break;
            }
        }

        private void ScoreSjisPair(InputCodeState p)
        {
            if (SjisPairValid(p.Buf[0], p.Buf[1]))
            {
                SetCodeScore(p, 1);
            }
            else
            {
                SetCodeScore(p, 64);
            }
        }

        /// <summary>High-bit byte を受けた EUC-JP 先頭バイトの state machine。</summary>
        private void EStatus(InputCodeState p, int c)
        {
            switch (p.Stat)
            {
                default:
                    return;
                case -1:
                    StatusCheck(p, c);
                    return;
                case 0:
                    if (c > 127)
                    {
                        // 8E and A1-FE expect one trail byte, and 8F opens a three-byte sequence.
                        // 80-8D, 90-A0 and FF disable EUC-JP.
                        if (0x8E == c || (0xA1 <= c && c <= 0xFE))
                        {
                            p.Stat = 1;
                            StatusPushCh(p, c);
                        }
                        else if (0x8F == c)
                        {
                            p.Stat = 2;
                            StatusPushCh(p, c);
                        }
                        else
                        {
                            StatusDisable(p);
                        }
                    }
                    break;
                case 1:
                    if (0xA1 <= c && c <= 0xFE)
                    {
                        StatusPushCh(p, c);
                        ScoreEucPair(p);
                        StatusClear(p);
                    }
                    else
                    {
                        StatusDisable(p);
                    }
                    break;
                case 2:
                    if (0xA1 <= c && c <= 0xFE)
                    {
                        // After the second byte of an 8F sequence, the machine returns to state 1
                        // with penalty 16. The third byte is then checked as an ordinary trail,
                        // and ScoreEucPair decodes Buf[0] and Buf[1], which are 8F and the second
                        // byte.
                        p.Stat = 1;
                        StatusPushCh(p, c);
                        SetCodeScore(p, 16);
                    }
                    else
                    {
                        StatusDisable(p);
                    }
                    break;
            }
        }

        private void ScoreEucPair(InputCodeState p)
        {
            int c2 = p.Buf[0];
            int c1 = p.Buf[1];
            // 8E pairs score 2 without decoding. Other pairs cost 1 if they decode under 51932 and
            // 64 if they do not.
            if (c2 == 0x8E)
            {
                SetCodeScore(p, 2);
                return;
            }
            if (EucPairValid(c2, c1))
            {
                SetCodeScore(p, 1);
            }
            else
            {
                SetCodeScore(p, 64);
            }
        }

        /// <summary>High-bit byte を受けた UTF-8(WTF-8) 先頭バイトの state machine。</summary>
        private void WStatus(InputCodeState p, int c)
        {
            switch (p.Stat)
            {
                default:
                    return;
                case -1:
                    StatusCheck(p, c);
                    return;
                case 0:
                    if (c > 127)
                    {
                        // Stat becomes the number of continuation bytes expected: one for C0-DF,
                        // two for E0-EF, three for F0-F4. 80-BF and F5-FF disable UTF-8.
                        if (0xC0 <= c && c <= 0xDF)
                        {
                            p.Stat = 1;
                            StatusPushCh(p, c);
                        }
                        else if (0xE0 <= c && c <= 0xEF)
                        {
                            p.Stat = 2;
                            StatusPushCh(p, c);
                        }
                        else if (0xF0 <= c && c <= 0xF4)
                        {
                            p.Stat = 3;
                            StatusPushCh(p, c);
                        }
                        else
                        {
                            StatusDisable(p);
                        }
                    }
                    break;
                case 1:
                case 2:
                    if (0x80 <= c && c <= 0xBF)
                    {
                        StatusPushCh(p, c);
                        // Index includes the lead byte, so the sequence is complete once it
                        // exceeds Stat. E3 81 82 completes at Index 3 and adds 1, while EF BB BF
                        // completes without a point.
                        if (p.Index > p.Stat)
                        {
                            // BOM 以外なら点数を足す
                            if (
                                !(p.Buf[0] == 0xEF
                                    && p.Buf[1] == 0xBB
                                    && p.Buf[2] == 0xBF)
                            )
                            {
                                SetCodeScore(p, 1);
                            }
                            StatusClear(p);
                        }
                    }
                    else
                    {
                        StatusDisable(p);
                    }
                    break;
                case 3:
                    if (0x80 <= c && c <= 0xBF)
                    {
                        // In four-byte sequences the lead and two continuations fill Buf. The
                        // fourth byte clears without being stored, so these sequences add no
                        // score.
                        if (p.Index < p.Stat)
                        {
                            StatusPushCh(p, c);
                        }
                        else
                        {
                            StatusClear(p);
                        }
                    }
                    else
                    {
                        StatusDisable(p);
                    }
                    break;
            }
        }

        /// <summary>encoding ごとの state machine へ振り分ける。</summary>
        private void RunStatus(InputCodeState p, int c)
        {
            switch (p.Kind)
            {
                default:
                    return;
                case Code.Euc:
                    EStatus(p, c);
                    return;
                case Code.Sjis:
                    SStatus(p, c);
                    return;
                case Code.Utf8:
                    WStatus(p, c);
                    return;
            }
        }

        /// <summary>1 byte を全 encoding の状態機械へ通し、推定 encoding を確定する。</summary>
        private void CodeStatus(int c)
        {
            // estab stays true only if no machine is mid-sequence and at most one is idle, with
            // all others disabled.
            bool estab = true;
            InputCodeState? pivot = null;

            foreach (InputCodeState p in _list)
            {
                RunStatus(p, c);
                if (p.Stat > 0)
                {
                    estab = false;
                    continue;
                }
                if (p.Stat == 0)
                {
                    if (pivot != null)
                    {
                        estab = false;
                    }
                    else
                    {
                        pivot = p;
                    }
                }
            }

            if (estab)
            {
                // Example: for 82 A0, the byte 82 disables EUC-JP and UTF-8, and A0 completes a
                // Shift_JIS pair. Shift_JIS is then the only idle machine, becomes the pivot and
                // is established.
                if (pivot != null && !_estab)
                {
                    SetIconv(pivot.Kind);
                }
                else if (c <= 0x7F)
                {
                    foreach (InputCodeState p in _list)
                    {
                        StatusReset(p);
                    }
                }
            }
        }

        private void SetIconv(Code code)
        {
            if (code == Code.None)
            {
                _estab = false;
                _iconv = Code.None;
                return;
            }
            _estab = true;
            _iconv = code;
            SetInputCodename(code switch
            {
                Code.Euc => "EUC-JP",
                Code.Sjis => "Shift_JIS",
                Code.Utf8 => "UTF-8",
                _ => null
            });
        }

        private void SetInputCodename(string? name)
        {
            if (name == null)
            {
                return;
            }
            // The first name is kept. A later, different name turns it into "", which
            // GetGuessedCode reports as BINARY.
            if (_inputCodename == null)
            {
                _inputCodename = name;
            }
            else if (_inputCodename != name)
            {
                _inputCodename = "";
            }
        }

        private string GetGuessedCode()
        {
            // An ISO-2022-JP escape outranks any state machine result.
            if (_isJis)
            {
                return "ISO-2022-JP";
            }
            if (_inputCodename != null && _inputCodename.Length == 0)
            {
                return "BINARY";
            }
            if (_inputCodename == null)
            {
                return "ASCII";
            }
            return _inputCodename;
        }

        private static bool IsIbmExtInSjis(int c)
        {
            return 0x87 == c
                || (0xFA <= c && c <= 0xFC);
        }

        #endregion

        /// <summary>
        /// <paramref name="bytes"/> を guess し推定エンコーディング名を返す。
        /// 戻り値: "ASCII" / "Shift_JIS" / "EUC-JP" / "UTF-8" / "ISO-2022-JP"
        /// / "UTF-16BE|LE" / "UTF-32BE|LE" / "BINARY"。
        /// </summary>
        public string Detect(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return "ASCII";
            }

            // BOM 判定
            string? bom = CheckBom(bytes);
            if (bom != null)
            {
                return bom;
            }

            int ptr = 0;
            int max = bytes.Length;
            while (ptr < max)
            {
                int current = bytes[ptr++];
                // ESC itself never reaches the machines, and the byte after it is not consumed, so
                // that byte is processed on the next pass. An ESC at the very end sets nothing.
                if (current == 0x1B)
                {
                    // ISO-2022-JP 系の開始シーケンス (ESC $ / ESC ( のみ)。
                    if (ptr < max)
                    {
                        int next = bytes[ptr];
                        if (next == '$' || next == '(')
                        {
                            _isJis = true;
                        }
                    }
                }
                else if (!_estab)
                {
                    CodeStatus(current);
                }
            }

            // End-of-input fallback when no single machine was left idle. setAndChecked notes
            // whether any machine left its fresh state. codeGuessed is the enabled machine with
            // the lowest score, even one cut off mid-sequence.
            if (!_estab && _inputCodename == null)
            {
                InputCodeState? codeGuessed = null;
                bool setAndChecked = false;
                foreach (InputCodeState p in _list)
                {
                    if (p.Score != 128 || p.Stat != 0)
                    {
                        setAndChecked = true;
                    }
                    if (p.Stat >= 0 && (codeGuessed == null || p.Score < codeGuessed.Score))
                    {
                        codeGuessed = p;
                    }
                }

                // Pure ASCII leaves every machine fresh, so nothing is set and the result is
                // ASCII. If all machines ended disabled, the name becomes "", which gives BINARY.
                if (setAndChecked)
                {
                    bool allDisabled = true;
                    foreach (InputCodeState p in _list)
                    {
                        if (p.Stat >= 0)
                        {
                            allDisabled = false;
                            break;
                        }
                    }
                    if (allDisabled)
                    {
                        _inputCodename = "";
                    }
                    else if (codeGuessed != null)
                    {
                        SetIconv(codeGuessed.Kind);
                    }
                }
            }

            return GetGuessedCode();
        }

        /// <summary>
        /// UTF-8 / UTF-16 / UTF-32 の Byte Order Mark を検査し、検出すれば
        /// Encoding 名を返す。
        /// UTF-32LE は UTF-16LE より先に検査する (先頭 2 バイトが一致するため)。
        /// </summary>
        private static string? CheckBom(byte[] b)
        {
            // UTF-32BE: 00 00 FE FF (4 バイト、最長マッチ優先)
            if (b.Length >= 4 && b[0] == 0x00 && b[1] == 0x00 && b[2] == 0xFE && b[3] == 0xFF)
            {
                return "UTF-32BE";
            }
            // UTF-32LE: FF FE 00 00 (4 バイト)。UTF-16LE より先に判定。
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0x00 && b[3] == 0x00)
            {
                return "UTF-32LE";
            }
            // UTF-8: EF BB BF (3 バイト)
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                return "UTF-8";
            }
            // UTF-16BE: FE FF (2 バイト)
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            {
                return "UTF-16BE";
            }
            // UTF-16LE: FF FE かつ以降が 00 00 以外 (FF FE 00 00 は UTF-32LE BOM)
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            {
                return "UTF-16LE";
            }
            return null;
        }
    }
}
