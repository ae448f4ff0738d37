/*
 * Copies a file to a uniquely named sibling, then either moves that copy over the target or
 * deletes it. Callers first call CreateTempCopy and edit the copy, then end with Commit or
 * Discard. Commit can hand the old file to a trash callback first, and it can put back the
 * original UTC timestamps. Hidden attributes on the target are suspended for the whole commit and
 * restored in a finally block, even when trashing or moving throws.
 */
using System;
using System.IO;

namespace GarbeNex.Core.Engine.Office
{
    internal static class OfficeAtomicWriter
    {
        public static string CreateTempCopy(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath) ?? Directory.GetCurrentDirectory();
            string nameWithoutExtension = Path.GetFileNameWithoutExtension(fullPath);
            string extension = Path.GetExtension(fullPath);
            // The copy sits in the target's own directory and keeps its extension, so
            // "report.docx" becomes "report.tss-tmp-<32 hex digits>.docx"; the GUID makes a clash
            // with an existing file practically impossible.
            string tempPath = Path.Combine(directory, $"{nameWithoutExtension}.tss-tmp-{Guid.NewGuid():N}{extension}");
            File.Copy(path, tempPath, overwrite: true);
            return tempPath;
        }

        public static void Commit(string tempPath, string targetPath, ReplaceOptions options)
        {
            DateTime? originalCreation = null;
            DateTime? originalWrite = null;
            DateTime? originalAccess = null;
            // Timestamps are read only when requested and the target exists; a read failure leaves
            // them null, which skips restoration instead of failing the commit.
            if (options.PreserveTimestamp && File.Exists(targetPath))
            {
                try
                {
                    originalCreation = File.GetCreationTimeUtc(targetPath);
                    originalWrite = File.GetLastWriteTimeUtc(targetPath);
                    originalAccess = File.GetLastAccessTimeUtc(targetPath);
                }
                catch
                {
                }
            }

            FileAttributes? savedAttributes = ReplaceCoordinator.SuspendHiddenAttributesAlways(targetPath);
            try
            {
                if (options.MoveOldFileToTrashAsync != null && File.Exists(targetPath))
                {
                    // Resolve a read-only/locked condition into an explicit exception BEFORE Trash and Move.
                    ReplaceCoordinator.ThrowIfReadOnlyBeforeTrash(targetPath);
                    // Blocks on the asynchronous trash callback so the old file is gone before the
                    // move replaces it.
                    options.MoveOldFileToTrashAsync(targetPath).GetAwaiter().GetResult();
                }

                // overwrite: true covers the case where no trash callback was given and the target
                // still exists.
                File.Move(tempPath, targetPath, overwrite: true);

                // All three times are assigned together inside one try, so a set creation time
                // implies the other two are set; this is why the null-forgiving operators are
                // used.
                if (originalCreation.HasValue)
                {
                    try
                    {
                        File.SetCreationTimeUtc(targetPath, originalCreation.Value);
                        File.SetLastWriteTimeUtc(targetPath, originalWrite!.Value);
                        File.SetLastAccessTimeUtc(targetPath, originalAccess!.Value);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                ReplaceCoordinator.TryRestoreAttributes(targetPath, savedAttributes);
            }
        }

        /// <summary>
        /// Swallows every failure so cleanup after an error can never raise a second exception.
        /// </summary>
        public static void Discard(string tempPath)
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }
}
