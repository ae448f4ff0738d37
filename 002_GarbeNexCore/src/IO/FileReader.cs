/*
 * Reads a text file into a string along with its code page, byte-order mark and line-ending style.
 * The three entry points differ only in how the encoding is chosen: detected with default options,
 * detected under user settings, or given by the caller. Each one checks that the file exists and
 * decodes the whole file in one read. Read failures other than a missing file are wrapped in an
 * IOException with a localized message.
 */
using System.Text;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.IO;

public static class FileReader
{
	public sealed record FileReadResult
	{
		public required string Text { get; init; }

		public required int CodePage { get; init; }

		public required BomKind Bom { get; init; }

		public required LineEndingHelper.LineEndingKind LineEnding { get; init; }

		/// <summary>
		/// Taken from the detector; ReadWithCodePage leaves it false.
		/// </summary>
		public bool Warning { get; init; }
	}

	private static string MsgFileNotFound => UiLocaleHelper.Pick("ファイルが存在しません。", "The file does not exist.");

	private static string MsgReadFailed(string path) => UiLocaleHelper.Pick("ファイルの読み込みに失敗しました: " + path, "Failed to read the file: " + path);

	private static string MsgUnsupportedCodePage(int codePage) => UiLocaleHelper.Pick($"サポートされていないコードページ: {codePage}", $"Unsupported code page: {codePage}");

	public static FileReadResult ReadAuto(string path, bool checkMeta = false)
	{
		if (!File.Exists(path))
		{
			throw new FileNotFoundException(MsgFileNotFound, path);
		}
		EncodingDetectionResult detect = EncodingDetector.DetectFromFile(path, checkMeta, 2048);
		// When detection fails, the text is decoded with code page 932, but the result still
		// reports the detector's CodePage.
		Encoding encoding = (detect.IsUndetected ? Encoding.GetEncoding(932) : Encoding.GetEncoding(detect.CodePage));
		string text;
		try
		{
			text = File.ReadAllText(path, encoding);
		}
		catch (Exception ex) when (!(ex is FileNotFoundException))
		{
			throw new IOException(MsgReadFailed(path), ex);
		}
		return new FileReadResult
		{
			Text = text,
			CodePage = detect.CodePage,
			Bom = detect.Bom,
			LineEnding = LineEndingHelper.Detect(text),
			Warning = detect.Warning
		};
	}

	/// <summary>
	/// 設定に従ってエンコーディングを判定して読み込む。改行コードも判定する。
	/// </summary>
	public static FileReadResult ReadWithSettings(string path, EncodingSettings settings)
	{
		if (!File.Exists(path))
		{
			throw new FileNotFoundException(MsgFileNotFound, path);
		}
		// Unlike ReadAuto, detection options come from the settings object through the detection
		// engine factory.
		EncodingDetectionResult detect = GarbeNex.Core.IO.Detection.DetectionEngineFactory.DetectFromFileWithSettings(path, settings);
		Encoding encoding = (detect.IsUndetected ? Encoding.GetEncoding(932) : Encoding.GetEncoding(detect.CodePage));
		string text;
		try
		{
			text = File.ReadAllText(path, encoding);
		}
		catch (Exception ex) when (!(ex is FileNotFoundException))
		{
			throw new IOException(MsgReadFailed(path), ex);
		}
		return new FileReadResult
		{
			Text = text,
			CodePage = detect.CodePage,
			Bom = detect.Bom,
			LineEnding = LineEndingHelper.Detect(text),
			Warning = detect.Warning
		};
	}

	public static FileReadResult ReadWithCodePage(string path, int codePage)
	{
		if (!File.Exists(path))
		{
			throw new FileNotFoundException(MsgFileNotFound, path);
		}
		Encoding encoding;
		try
		{
			// An invalid or unavailable code page becomes an ArgumentException naming codePage,
			// before the file is opened.
			encoding = Encoding.GetEncoding(codePage);
		}
		catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is NotSupportedException)
		{
			throw new ArgumentException(MsgUnsupportedCodePage(codePage), "codePage", ex);
		}
		string text;
		try
		{
			text = File.ReadAllText(path, encoding);
		}
		catch (Exception ex2) when (!(ex2 is FileNotFoundException))
		{
			throw new IOException(MsgReadFailed(path), ex2);
		}
		// The caller's code page decides the decoding, but the BOM still comes from a detection
		// pass, which opens the file a second time.
		EncodingDetectionResult meta = EncodingDetector.DetectFromFile(path, false, 2048);
		return new FileReadResult
		{
			Text = text,
			CodePage = codePage,
			Bom = meta.Bom,
			LineEnding = LineEndingHelper.Detect(text)
		};
	}
}
