/*
 * Writes a byte-level overlay back into a file without changing its length. Save checks every
 * overlay offset against the current size, captures timestamps if requested, and suspends
 * hidden-style attributes through ReplaceCoordinator. It then streams the original into a uniquely
 * named temporary file in the same folder, replacing overlay bytes chunk by chunk, and checks the
 * temporary file's length. After that it optionally passes the original to the trash callback and
 * replaces the original with File.Move. Once copying begins, the finally block deletes any
 * leftover temporary file and restores the saved attributes.
 */
using GarbeNex.Core.Engine;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.IO;

/// <summary>
/// バイナリファイルのオーバーレイを書き戻す共通の保存処理。
/// </summary>
/// <remarks>
/// <para>原本を上書きせず同じフォルダの一時ファイル(<c>.tss-tmp-</c>)へ
/// 「原本を丸ごとストリームコピーしつつオーバーレイ位置のバイトだけ置換」で書き出し、
/// <c>File.Move</c> の置換で本体と入れ替える。ファイルサイズは変わらない。</para>
/// <para><b>中断の安全性</b>: 同一ボリューム上に一時ファイルを書くため、ファイルサイズ分の
/// 空き容量が必要です。書き込み中に失敗しても一時ファイルは削除され、原本は無傷のままとなります。</para>
/// </remarks>
public static class BinaryPatchWriter
{
    private static string MsgOffsetOutOfRange => UiLocaleHelper.Pick(
        "バイナリ編集エラー: 変更位置がファイルサイズを超えています (ファイルは変更されていません)。",
        "Binary edit error: a modified offset is beyond the end of the file (the file has not been changed).");

    private static string MsgSizeChanged => UiLocaleHelper.Pick(
        "バイナリ編集エラー: 書き込み後の検証に失敗しました (ファイルは変更されていません)。",
        "Binary edit error: post-write verification failed (the file has not been changed).");

    /// <summary>指定したファイルに、指定した位置のバイトを置き換えた内容で保存します。</summary>
    /// <param name="path">保存先ファイルのパス。</param>
    /// <param name="overlay">元ファイル位置 → 新バイト値（サイズ・平文オフセットは不変）。</param>
    /// <param name="options">タイムスタンプ保持・原本のゴミ箱送りのコールバック等。</param>
    /// <exception cref="IOException">オーバーレイ位置がファイル範囲外、またはサイズ変化を検知(内部不一致)。</exception>
    public static void Save(string path, IReadOnlyDictionary<long, byte> overlay, ReplaceOptions options)
    {
        // An empty overlay returns before any file access, including the read-only check.
        if (overlay.Count == 0)
            return;

        ReplaceCoordinator.ThrowIfReadOnlyBeforeTrash(path);

        var full = Path.GetFullPath(path);
        var size = new FileInfo(full).Length;

        foreach (var position in overlay.Keys)
        {
            // Offsets are checked against the size read once above: a 100-byte file accepts 0 to
            // 99. One bad offset rejects the whole save before anything is written.
            if (position < 0 || position >= size)
                throw new IOException(MsgOffsetOutOfRange);
        }

        // 保持対象のタイムスタンプを先に拾っておく(File.Move では失われる)。
        DateTime? created = null, modified = null, accessed = null;
        // Timestamps are captured before the move; if any of them cannot be read, no timestamp is
        // preserved.
        if (options.PreserveTimestamp)
        {
            try
            {
                created = File.GetCreationTimeUtc(full);
                modified = File.GetLastWriteTimeUtc(full);
                accessed = File.GetLastAccessTimeUtc(full);
            }
            catch
            {
                // 取得できなければ保持しない(非致命)。
            }
        }

        // 書き込み前に隠し属性等を一時的に外す。
        var savedAttributes = ReplaceCoordinator.SuspendHiddenAttributesAlways(full);

        // The temporary file sits next to the original, so the later File.Move stays on the same
        // volume.
        var directory = Path.GetDirectoryName(full) ?? Directory.GetCurrentDirectory();
        var tempPath = Path.Combine(
            directory,
            $"{Path.GetFileNameWithoutExtension(full)}.tss-tmp-{Guid.NewGuid():N}{Path.GetExtension(full)}");

        try
        {
            // The input allows other readers only, and CreateNew makes the output fail rather than
            // overwrite an existing file of the same name.
            using (var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                const int chunkSize = 1 << 20; // 1 MiB
                var buffer = new byte[chunkSize];

                long position = 0;
                while (true)
                {
                    var read = input.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        break;

                    // Each chunk scans every overlay entry. Example: for a chunk starting at
                    // 1048576, key 1048580 writes buffer[4].
                    foreach (var kvp in overlay)
                    {
                        if (kvp.Key >= position && kvp.Key < position + read)
                            buffer[kvp.Key - position] = kvp.Value;
                    }

                    output.Write(buffer, 0, read);
                    position += read;
                }
                output.Flush();
            }

            // The temporary file's length is compared with the size captured before copying.
            var newSize = new FileInfo(tempPath).Length;
            if (newSize != size)
                throw new IOException(MsgSizeChanged);

            // The trash callback runs synchronously before the move, after the original is checked
            // for read-only again.
            if (options.MoveOldFileToTrashAsync is not null && File.Exists(full))
            {
                ReplaceCoordinator.ThrowIfReadOnlyBeforeTrash(full);
                options.MoveOldFileToTrashAsync(full).GetAwaiter().GetResult();
            }

            // 一時ファイルで本体を置き換える。
            File.Move(tempPath, full, overwrite: true);
            // Clearing the path tells the finally block that no temporary file is left to delete.
            tempPath = null;

            // Timestamps are restored only after a successful move, and a failed restore is
            // ignored.
            if (created is not null)
            {
                try
                {
                    File.SetCreationTimeUtc(full, created.Value);
                    File.SetLastWriteTimeUtc(full, modified!.Value);
                    File.SetLastAccessTimeUtc(full, accessed!.Value);
                }
                catch
                {
                    // 復元できなければ保持しない(非致命)。
                }
            }
        }
        finally
        {
            // The temporary file is deleted only when the move did not happen, and a failed delete
            // is ignored.
            if (tempPath is not null)
            {
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // 一時ファイル削除の失敗は無視する。
                }
            }

            // Attributes are restored whether the save succeeded or threw.
            ReplaceCoordinator.TryRestoreAttributes(full, savedAttributes);
        }
    }
}
