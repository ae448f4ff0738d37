/*
 * Lists file paths under a folder that match one or more wildcard patterns, optionally descending
 * into subfolders. Enumerate checks the input, fills in defaults and drives the lazy walk in
 * EnumerateRecursive. It then drops this program's temporary and backup files, removes duplicate
 * paths and stops at the file limit. Both methods are iterators, so nothing touches the disk until
 * the caller iterates, and the same cancellation token is checked throughout.
 */
using System.IO;

namespace GarbeNex.Core.IO;

public static class FileEnumerator
{
	/// <summary>
	/// Caller-supplied limits for a walk. ExcludedFolderNames is matched against single folder
	/// names, not full paths, ignoring case.
	/// </summary>
	public sealed class EnumOptions
	{
		private int _maxFiles;

		public bool IncludeSubFolders { get; set; } = true;

		/// <summary>
		/// Zero or a negative value means no limit, per the check in Enumerate.
		/// </summary>
		public int MaxFiles => _maxFiles;

		public IReadOnlyCollection<string> ExcludedFolderNames { get; set; } = Array.Empty<string>();
	}

	public static IEnumerable<string> Enumerate(string folderPath, string[] patterns, EnumOptions? options = null, CancellationToken ct = default(CancellationToken))
	{
		// A blank or missing folder yields an empty sequence rather than throwing.
		if (string.IsNullOrWhiteSpace(folderPath))
		{
			yield break;
		}
		if (!Directory.Exists(folderPath))
		{
			yield break;
		}
		options = options ?? new EnumOptions();
		// With no patterns the walk lists every file, since "*" matches all names.
		string[] patterns2 = ((patterns != null && patterns.Length != 0) ? patterns : new string[1] { "*" });
		HashSet<string> excluded = new HashSet<string>(options.ExcludedFolderNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
		// Tracks paths already returned, because a file matching two patterns, such as "*.txt" and
		// "a*", is listed once for each pattern by GetFiles.
		HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		int yielded = 0;
		foreach (string item in EnumerateRecursive(folderPath, patterns2, options.IncludeSubFolders, excluded, ct))
		{
			ct.ThrowIfCancellationRequested();
			if (!IsInternalWorkFile(item) && hashSet.Add(item))
			{
				yield return item;
				yielded++;
				// The count is checked after the yield, so with MaxFiles 3 the loop ends right
				// after the third distinct file and no further folders are read.
				if (options.MaxFiles > 0 && yielded >= options.MaxFiles)
				{
					break;
				}
			}
		}
	}

	/// <summary>
	/// GarbeNex の作業ファイル（一時ファイル・バックアップ）かどうかを判定する。
	/// </summary>
	private static bool IsInternalWorkFile(string path)
	{
		string fileName = Path.GetFileName(path);
		// A ".tss-tmp-" marker counts anywhere in the name as long as 32 hex digits follow it,
		// while the other two markers must end the name.
		int tempIdx = fileName.IndexOf(".tss-tmp-", StringComparison.Ordinal);
		if (tempIdx >= 0 && HasGuidAt(fileName, tempIdx + ".tss-tmp-".Length))
		{
			return true;
		}
		return EndsWithGuidAfter(fileName, ".tmp-") || EndsWithGuidAfter(fileName, ".bak-");
	}

	/// <summary>
	/// 指定位置から 32 桁の 16 進数が続くかどうかを判定する。
	/// </summary>
	private static bool HasGuidAt(string name, int start)
	{
		// Guards the index loop, so a name too short to hold 32 digits after start is simply not a
		// match.
		if (start + 32 > name.Length)
		{
			return false;
		}
		for (int i = start; i < start + 32; i++)
		{
			if (!Uri.IsHexDigit(name[i]))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// ファイル名が marker の後に 32 桁の GUID で終わるかどうかを判定する。
	/// </summary>
	private static bool EndsWithGuidAfter(string name, string marker)
	{
		// Only the last occurrence is checked, so in "x.bak-1.bak-" followed by 32 hex digits the
		// earlier marker is ignored.
		int idx = name.LastIndexOf(marker, StringComparison.Ordinal);
		if (idx < 0)
		{
			return false;
		}
		int after = idx + marker.Length;
		// Exactly 32 characters must remain, so anything after the digits, such as an extension,
		// makes this false.
		return name.Length - after == 32 && HasGuidAt(name, after);
	}

	private static IEnumerable<string> EnumerateRecursive(string folderPath, string[] patterns, bool includeSub, HashSet<string> excluded, CancellationToken ct)
	{
		foreach (string pattern in patterns)
		{
			ct.ThrowIfCancellationRequested();
			string[] arr;
			try
			{
				EnumerationOptions opts = new EnumerationOptions
				{
					MatchCasing = MatchCasing.CaseInsensitive,
					RecurseSubdirectories = false,
					AttributesToSkip = FileAttributes.None
				};
				// Only the current folder is read here. Recursion is done by hand below so that
				// each subfolder can be filtered and its failures kept separate.
				arr = Directory.GetFiles(folderPath, pattern, opts);
			}
			catch (Exception ex)
			{
				// An unreadable folder or a bad pattern is logged and skipped, so one failure does
				// not end the whole walk.
				ErrorLogger.SaveDebugOnly(ex, "FileEnumerator.GetFiles", folderPath);
				continue;
			}
			foreach (string file in arr)
			{
				yield return file;
			}
		}
		if (!includeSub)
		{
			yield break;
		}
		string[] subDirs;
		try
		{
			subDirs = Directory.GetDirectories(folderPath);
		}
		catch (Exception ex2)
		{
			// If subfolders cannot be listed, files already yielded stand and only this branch
			// ends.
			ErrorLogger.SaveDebugOnly(ex2, "FileEnumerator.GetDirectories", folderPath);
			yield break;
		}
		foreach (string sub in subDirs)
		{
			ct.ThrowIfCancellationRequested();
			string name = Path.GetFileName(sub);
			// Reparse points such as junctions and symbolic links are not entered, so the walk
			// stays inside real folders.
			if (!excluded.Contains(name) && !IsReparsePointDirectory(sub))
			{
				foreach (string item2 in EnumerateRecursive(sub, patterns, includeSub, excluded, ct))
				{
					yield return item2;
				}
			}
		}
	}

	private static bool IsReparsePointDirectory(string dir)
	{
		try
		{
			return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0;
		}
		catch
		{
			// A directory whose attributes cannot be read is treated as ordinary and is still
			// walked.
			return false;
		}
	}
}
