/*
 * Splits a pattern list on ASCII or full-width semicolons into trimmed, non-empty patterns. For
 * example, " *.txt ；; *.md " gives "*.txt" and "*.md", and blank input gives an empty array.
 */
namespace GarbeNex.Core.IO;

public static class FilePatternParser
{
	private static readonly char[] Separators = new char[2] { ';', '；' };

	public static string[] Parse(string pattern)
	{
		if (string.IsNullOrWhiteSpace(pattern))
		{
			return Array.Empty<string>();
		}
		string[] split = pattern.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
		List<string> list = new List<string>(split.Length);
		foreach (string item in split)
		{
			string trimmed = item.Trim();
			if (trimmed.Length > 0)
			{
				list.Add(trimmed);
			}
		}
		return list.ToArray();
	}
}
