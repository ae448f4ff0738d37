/*
 * Encodes text in a chosen code page and overwrites a file with it. When backups are on, the
 * existing file is first copied to a ".bak" file beside it. Write resolves the encoding,
 * optionally normalizes line endings, makes the backup, then writes the preamble and body as one
 * byte array.
 */
using System.Text;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.IO;

public sealed record FileWriteOptions
{
	public bool CreateBackup { get; init; } = true;

	public bool WriteBom { get; init; }

	public LineEndingHelper.LineEndingKind? ForceLineEnding { get; }
}
public static class FileWriter
{
	public static void Write(string path, string text, int codePage, FileWriteOptions? options = null)
	{
		options = options ?? new FileWriteOptions();
		Encoding encoding;
		try
		{
			// The Unicode code pages are built directly so that WriteBom controls their preamble.
			// Other code pages use whatever preamble Encoding.GetEncoding gives.
			encoding = codePage switch
			{
				65001 => new UTF8Encoding(options.WriteBom), 
				1200 => new UnicodeEncoding(bigEndian: false, options.WriteBom), 
				1201 => new UnicodeEncoding(bigEndian: true, options.WriteBom), 
				12000 => new UTF32Encoding(bigEndian: false, options.WriteBom), 
				12001 => new UTF32Encoding(bigEndian: true, options.WriteBom), 
				_ => Encoding.GetEncoding(codePage), 
			};
		}
		catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is NotSupportedException)
		{
			throw new ArgumentException(UiLocaleHelper.Pick($"サポートされていないコードページ: {codePage}", $"Unsupported code page: {codePage}"), "codePage", ex);
		}
		string normalized = (options.ForceLineEnding.HasValue ? LineEndingHelper.Normalize(text, options.ForceLineEnding.Value) : text);
		// Runs after the encoding is resolved, so an unsupported code page throws before any
		// backup is made.
		if (options.CreateBackup)
		{
			CreateBackup(path);
		}
		byte[] preamble = encoding.GetPreamble();
		byte[] bytes = encoding.GetBytes(normalized);
		// GetBytes never emits the preamble, so it is added here when the encoding has one.
		if (preamble.Length != 0)
		{
			byte[] buf = new byte[preamble.Length + bytes.Length];
			preamble.CopyTo(buf, 0);
			bytes.CopyTo(buf, preamble.Length);
			File.WriteAllBytes(path, buf);
		}
		else
		{
			File.WriteAllBytes(path, bytes);
		}
	}

	public static void CreateBackup(string path)
	{
		if (!File.Exists(path))
		{
			return;
		}
		string bakPath = path + ".bak";
		// Checked before the copy because a read-only backup cannot be overwritten.
		BackupService.ThrowIfBackupTargetReadOnly(bakPath);
		try
		{
			File.Copy(path, bakPath, overwrite: true);
			// Clears attributes copied from the source, such as read-only, so the next backup can
			// overwrite this one.
			File.SetAttributes(bakPath, FileAttributes.Normal);
			DateTime now = DateTime.Now;
			File.SetCreationTime(bakPath, now);
			File.SetLastWriteTime(bakPath, now);
			File.SetLastAccessTime(bakPath, now);
		}
		catch (Exception ex)
		{
			// Known copy failures are replaced by a friendlier IOException; anything else is
			// rethrown with its stack trace intact.
			IOException copyException = BackupService.TryCreateFriendlyCopyException(ex);
			if (copyException != null)
			{
				throw copyException;
			}
			throw;
		}
	}
}
