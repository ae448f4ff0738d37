/*
 * Keeps one backup beside each file, named by appending ".bak" to the full path, and provides
 * backup, restore and delete for it. Before writing or deleting, each operation checks the
 * target's ReadOnly attribute and throws a localized IOException. The copy steps turn
 * UnauthorizedAccessException, FileNotFoundException and DirectoryNotFoundException into
 * IOException with a localized message, so callers can catch IOException alone for these cases.
 * Restore also sets aside the original file's hidden attributes through ReplaceCoordinator and
 * puts them back in a finally block. Every message is chosen by UiLocaleHelper.Pick when it is
 * thrown, so its language follows the UI culture at that moment.
 */
using System;
using System.IO;
using GarbeNex.Core.Engine;

namespace GarbeNex.Core.IO;

public static class BackupService
{
    /// <summary>
    /// The full original path is kept and ".bak" is appended, so "a.txt" maps to "a.txt.bak"; no
    /// extension is replaced.
    /// </summary>
    public static string GetBackupPath(string filePath) => filePath + ".bak";

    /// <summary>
    /// File.Exists returns false instead of throwing for bad paths or denied access, so this only
    /// reports whether a .bak is visible right now.
    /// </summary>
    public static bool BackupExists(string filePath) => File.Exists(GetBackupPath(filePath));

    /// <summary>
    /// When backupTime is null, the local DateTime.Now is used. That single value is stamped on the
    /// copy and also returned, so the caller can record exactly what was written.
    /// </summary>
    public static DateTime Backup(string filePath, DateTime? backupTime = null)
    {
        var effectiveTime = backupTime ?? DateTime.Now;
        var backupPath = GetBackupPath(filePath);
        // This check must run before File.Copy, because an overwrite onto a read-only .bak fails
        // with the generic access-denied error; checking first gives the specific read-only
        // message.
        ThrowIfBackupTargetReadOnly(backupPath);
        try
        {
            // Exceptions of other types make the filter below return null, so they propagate
            // exactly as thrown.
            File.Copy(filePath, backupPath, true);
            // Setting Normal clears attributes such as ReadOnly on the new copy. Otherwise
            // ThrowIfBackupTargetReadOnly or ThrowIfBakDeleteTargetReadOnly would reject the next
            // backup or delete.
            File.SetAttributes(backupPath, FileAttributes.Normal);
            // All three timestamps get the same value, so the .bak's times record when the backup
            // was taken rather than the source file's times.
            File.SetCreationTime(backupPath, effectiveTime);
            File.SetLastWriteTime(backupPath, effectiveTime);
            File.SetLastAccessTime(backupPath, effectiveTime);
        }
        catch (Exception ex) when (TryCreateFriendlyCopyException(ex) is { } friendly)
        {
            // UnauthorizedAccessException は IOException の派生ではないため、
            // 呼び出し側の catch (IOException) で捕捉できるよう変換する。
            throw friendly;
        }

        // The value returned is the stamped time, not the moment the copy finished.
        return effectiveTime;
    }

    /// <summary>
    /// バックアップ先 (.bak) が読み取り専用属性のままだと File.Copy(overwrite: true) で
    /// UnauthorizedAccessException が出るため、事前チェックで IOException に変換する。
    /// </summary>
    public static void ThrowIfBackupTargetReadOnly(string backupPath)
    {
        // A missing .bak passes silently; the method throws only when the file exists and has the
        // ReadOnly bit set.
        if (File.Exists(backupPath) && (File.GetAttributes(backupPath) & FileAttributes.ReadOnly) != 0)
        {
            throw new IOException(GarbeNex.Core.Localization.UiLocaleHelper.Pick(
                "バックアップファイル (.bak) が読み取り専用のため上書きできません。",
                "The backup file (.bak) is read-only and cannot be overwritten."));
        }
    }

    /// <summary>
    /// 復元先 (元ファイル) が読み取り専用属性のままだと File.Copy(overwrite: true) で
    /// UnauthorizedAccessException が出るため、事前チェックで IOException に変換する。
    /// </summary>
    public static void ThrowIfRestoreTargetReadOnly(string targetPath)
    {
        // A missing target passes, so Restore can recreate an original that was deleted, as long
        // as its .bak exists.
        if (File.Exists(targetPath) && (File.GetAttributes(targetPath) & FileAttributes.ReadOnly) != 0)
        {
            throw new IOException(GarbeNex.Core.Localization.UiLocaleHelper.Pick(
                "復元先のファイルが読み取り専用のため上書きできません。",
                "The file to restore is read-only and cannot be overwritten."));
        }
    }

    /// <summary>
    /// Returns a new IOException for access-denied and not-found errors, or null for anything else.
    /// That null is what makes the when filters in Backup and Restore let other exceptions through
    /// untouched. FileNotFoundException is already an IOException, so it is replaced only to get
    /// the friendlier text.
    /// </summary>
    public static IOException? TryCreateFriendlyCopyException(Exception ex) => ex switch
    {
        UnauthorizedAccessException => new IOException(GarbeNex.Core.Localization.UiLocaleHelper.Pick(
            "ファイルへのアクセスが拒否されました。書き込み権限がない、他のプログラムで使用中などの可能性があります。",
            "Access to the file was denied. This may be caused by insufficient write permission, or the file being in use by another program.")),
        FileNotFoundException or DirectoryNotFoundException => new IOException(GarbeNex.Core.Localization.UiLocaleHelper.Pick(
            "ファイルが見つかりません。すでに削除・移動されたか、名前が変更された可能性があります。",
            "The file was not found. It may have been deleted, moved, or renamed.")),
        _ => null,
    };

    /// <summary>
    /// 例外をユーザーにわかりやすい文言に変換するだけで UI は触らない。
    /// 純粋関数。UI への出力は呼び出し側が責任持つ。
    /// </summary>
    public static string ToFriendlyMessage(Exception ex)
        => TryCreateFriendlyCopyException(ex)?.Message ?? ex.Message;

    /// <summary>
    /// 元ファイルを .bak で復元します。.bak が無ければ false。
    /// 復元先が読み取り専用なら IOException を投げ、Copy 中は Hidden 属性を一時解除する。
    /// </summary>
    public static bool Restore(string filePath)
    {
        // When no .bak exists, the method returns false and changes nothing. A failed copy throws
        // instead, so callers can tell "nothing to restore" from an error.
        var backupPath = GetBackupPath(filePath);
        if (!File.Exists(backupPath))
        {
            return false;
        }

        // 復元先が読み取り専用なら IOException で中断する。
        ThrowIfRestoreTargetReadOnly(filePath);

        // The attribute state returned here must be passed back to TryRestoreAttributes in the
        // finally block. That way the original's attributes come back whether the copy succeeds,
        // is mapped to a friendly exception, or fails some other way.
        var savedAttrs = ReplaceCoordinator.SuspendHiddenAttributesAlways(filePath);
        try
        {
            // Overwrites the original with the .bak contents. The .bak is left in place, so the
            // same backup can be restored again.
            File.Copy(backupPath, filePath, true);
        }
        catch (Exception ex) when (TryCreateFriendlyCopyException(ex) is { } friendly)
        {
            throw friendly;
        }
        finally
        {
            ReplaceCoordinator.TryRestoreAttributes(filePath, savedAttrs);
        }

        return true;
    }

    public static bool DeleteBackup(string filePath)
    {
        // Returns false when there is no .bak and true after a successful delete. Errors from
        // File.Delete propagate as thrown, without the friendly mapping used by Backup and
        // Restore.
        var backupPath = GetBackupPath(filePath);
        if (!File.Exists(backupPath))
        {
            return false;
        }

        // .bak 属性が ReadOnly のままだと File.Delete で AccessDenied になる。
        ThrowIfBakDeleteTargetReadOnly(backupPath);

        File.Delete(backupPath);
        return true;
    }

    /// <summary>
    /// .bak ファイルが読み取り専用属性のままだと File.Delete で AccessDenied が出るため、
    /// 事前チェックで IOException に変換する。
    /// </summary>
    public static void ThrowIfBakDeleteTargetReadOnly(string backupPath)
    {
        // Uses the same read-only test as ThrowIfBackupTargetReadOnly, but guards a delete rather
        // than an overwrite and gives a shorter message.
        if (File.Exists(backupPath) && (File.GetAttributes(backupPath) & FileAttributes.ReadOnly) != 0)
        {
            throw new IOException(GarbeNex.Core.Localization.UiLocaleHelper.Pick("読み取り専用です。", "The file is read-only."));
        }
    }
}
