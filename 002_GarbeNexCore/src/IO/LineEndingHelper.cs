/*
 * Counts, classifies and rewrites line breaks, treating CRLF, lone CR and lone LF as three
 * separate kinds.
 */
namespace GarbeNex.Core.IO;

public static class LineEndingHelper
{
	public enum LineEndingKind
	{
		None,
		Lf,
		Cr,
		Crlf,
		Mixed
	}

	public sealed record LineEndingCount(int Crlf, int Cr, int Lf)
	{
		public int Total => Crlf + Cr + Lf;
	}

	public static LineEndingCount Count(string text)
	{
		// Removing each CRLF shortens the text by two characters, so half the length difference is
		// the CRLF count.
		int crlf = (text.Length - text.Replace("\r\n", "").Length) / 2;
		// Collapsing each CRLF to one NUL keeps its CR and LF out of the lone counts. For example,
		// "a\r\nb\rc\n" gives Crlf 1, Cr 1 and Lf 1.
		string crlfCollapsed = text.Replace("\r\n", "\0");
		int cr = crlfCollapsed.Length - crlfCollapsed.Replace("\r", "").Length;
		int lf = crlfCollapsed.Length - crlfCollapsed.Replace("\n", "").Length;
		return new LineEndingCount(crlf, cr, lf);
	}

	/// <summary>
	/// 改行コードの種別を判定する。複数の種別が混在する場合は Mixed を返す。
	/// </summary>
	public static LineEndingKind Detect(string text)
	{
		LineEndingCount c = Count(text);
		int distinct = (((c.Crlf > 0) ? 1 : 0) + ((c.Cr > 0) ? 1 : 0)) + ((c.Lf > 0) ? 1 : 0);
		if (distinct == 0)
		{
			return LineEndingKind.None;
		}
		if (distinct > 1)
		{
			return LineEndingKind.Mixed;
		}
		if (c.Crlf > 0)
		{
			return LineEndingKind.Crlf;
		}
		if (c.Cr > 0)
		{
			return LineEndingKind.Cr;
		}
		return LineEndingKind.Lf;
	}

	/// <summary>
	/// 最も多い改行コードを返す（最多が決まらない場合は CRLF）。
	/// </summary>
	public static LineEndingKind DetectDominantForAutoCrlf(string text)
	{
		LineEndingCount c = Count(text);
		LineEndingKind dominant = LineEndingKind.Crlf;
		// The comparisons are strict, so any tie keeps CRLF. For example, Cr 2, Lf 2 and Crlf 0
		// returns Crlf.
		if (c.Cr > c.Crlf && c.Cr > c.Lf)
		{
			dominant = LineEndingKind.Cr;
		}
		if (c.Lf > c.Crlf && c.Lf > c.Cr)
		{
			dominant = LineEndingKind.Lf;
		}
		return dominant;
	}

	public static string Normalize(string text, LineEndingKind target)
	{
		if (target == LineEndingKind.Mixed || target == LineEndingKind.None)
		{
			throw new ArgumentException($"Mixed または None には変換できません。", "target");
		}
		// CRLF is folded first so that it becomes one LF, not two.
		string lf = text.Replace("\r\n", "\n").Replace("\r", "\n");
		return target switch
		{
			LineEndingKind.Lf => lf, 
			LineEndingKind.Cr => lf.Replace("\n", "\r"), 
			LineEndingKind.Crlf => lf.Replace("\n", "\r\n"), 
			_ => throw new ArgumentException($"未対応の改行コード: {target}", "target"), 
		};
	}
}
