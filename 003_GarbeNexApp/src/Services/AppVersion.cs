/*
 * Builds the product's version texts for the splash screen: a plain multi-line text, an HTML page,
 * and that page packed into a data URL. ProductVersion reads the running assembly's version.
 * BuildSplashText and BuildSplashHtml both use the localized tagline, AppServices.DisplayVersion
 * and the current year. BuildRuntimeLibraryInfo adds a block of OS, runtime and library lines in
 * which only the OS and font entries are read at run time. BuildSplashDataUrl wraps
 * BuildSplashHtml, so both always show the same version and year.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GarbeNex.App.Services
{
    public static class AppVersion
    {
        public static string ProductVersion
        {
            get
            {
                // The version comes from the executing assembly's name metadata, so it reflects
                // the assembly this code is compiled into, not the process's entry assembly.
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v?.ToString() ?? "0.0.0.0";
            }
        }

        /// <summary>
        /// スプラッシュ本文を組み立てる.
        /// 表記ルール
        ///   - タグライン
        ///   - 公式サイト URL
        ///   - "Cross-platform Applications Version X.YY (ProductVersion)"
        ///   - 著作権表示
        ///   - 空行
        ///   - ランタイム / ライブラリ一覧 ("-- Runtime / Libraries --")
        /// </summary>
        public static string BuildSplashText()
        {
            int year = DateTime.Now.Year;
            // Lines are joined with "\n" only, with a blank line before the runtime block and no
            // trailing newline; the tagline is looked up through the localization table by key on
            // every call.
            return $"{GarbeNex.App.Localization.Loc.Instance["AppVersion.Tagline.Text"]}\n" +
                   $"{GarbeNex.Core.Constants.HelpUrls.OfficialSiteForDisplay}\n" +
                   $"Cross-platform Applications Version {AppServices.DisplayVersion} ({ProductVersion})\n" +
                   $"Copyright 1998-{year} By Zenrorex-Y\n" +
                   $"\n" +
                   $"{BuildRuntimeLibraryInfo()}";
        }

        /// <summary>
        /// OS / ランタイム / 使用ライブラリの一覧を複数行の文字列で返す.
        /// </summary>
        public static string BuildRuntimeLibraryInfo()
        {
            // The OS description and architecture are queried at call time, and the architecture
            // enum name is lowercased below, so X64 prints as "x64".
            string osDesc = RuntimeInformation.OSDescription;
            string archName = RuntimeInformation.OSArchitecture.ToString();

            // The framework name is a literal rather than a runtime query, so it changes only when
            // this line is edited.
            string fxName = ".NET 10.0.12";

            // Every entry except the OS and font lines is fixed text; each line starts with a
            // padded label so the colons line up in a monospaced view.
            return $"-- Runtime / Libraries --\n" +
                   $"OS       : {osDesc} ({archName.ToLowerInvariant()})\n" +
                   $"Runtime  : {fxName} (net10.0 LTS)  |  C# 14\n" +
                   $"UI       : Avalonia 12.1.1  /  CommunityToolkit.Mvvm 8.4.2\n" +
                   $"Rendering: SkiaSharp 3.119.4  /  HarfBuzzSharp 8.3.1.3\n" +
                   $"Editor   : AvaloniaEdit 12.0.0-preedit (fork)  /  AvaloniaHex 0.1.13  /  Avalonia.Controls.WebView 12.0.1\n" +
                   $"Office   : DocumentFormat.OpenXml 3.5.1  /  ClosedXML 0.105.1  /  SixLabors.Fonts 1.0.1\n" +
                   $"Media    : ATL.NET (z440.atl.core) 7.16.0  /  ExifLibNet 2.1.4  /  MetadataExtractor 2.9.3 (+XmpCore 6.1.10.1, +Ude.NetStandard 1.2.0)\n" +
                   $"Markdown : MarkView 12.0.3  /  Markdig 1.1.3\n" +
                   $"Compare  : DiffPlex 1.9.0\n" +
                   $"Syntax   : AvaloniaEdit.TextMate 12.0.0 (vendored)  /  TextMateSharp 2.0.4 (+Grammars, Onigwrap)\n" +
                   $"Encoding : NKF 2.1.5 (detection port)  /  UTF.Unknown 2.6.0  /  Jcode.pm (getcode ref, 1999-2005)\n" +
                   $"Chinese  : OpenCCNET 1.1.0  /  jieba.NET 0.42.2  /  Newtonsoft.Json 13.0.4\n" +
                   $"Interop  : Microsoft.VisualBasic 10.3.0  /  System.Drawing.Common 10.0.12\n" +
                   $"Font     : UI = {DescribeFont(AppServices.UiFontFamily)}  /  mono = {DescribeFont(AppServices.CurrentMonoFontFamily)}  /  embedded Noto Sans JP ($Default fallback)";
        }

        /// <summary>
        /// Turns a configured font family into display text for the runtime block.
        /// </summary>
        internal static string DescribeFont(string family)
        {
            // A null, empty or whitespace-only family means no font was chosen and shows "(OS
            // default)"; otherwise surrounding spaces are dropped, so "  Foo " shows as "Foo".
            return string.IsNullOrWhiteSpace(family) ? "(OS default)" : family.Trim();
        }

        /// <summary>
        /// スプラッシュ画面で表示する HTML を組み立てる.
        /// </summary>
        public static string BuildSplashHtml()
        {
            // The HTML is a verbatim interpolated string, so the CSS braces are doubled to emit
            // literal braces, and quotes are doubled inside attribute values.
            int year = DateTime.Now.Year;
            // The engine and OS names in the footer line are literals, not detected from the
            // running system.
            string engine = "Microsoft Edge WebView2 (Chromium)";
            string os = "Windows";
            string engineLine = $"★ Browser Preview Engine: {engine} ({os})";
            return $@"<!doctype html><html lang=""ja""><head><meta charset=""utf-8""><title>GarbeNex6</title>
<style>
  html,body {{ margin:0; padding:0; height:100%; background:#fff; color:#222;
              font-family:'Segoe UI','Yu Gothic UI',sans-serif; }}
  .wrap {{ display:flex; align-items:center; justify-content:center; height:100%; }}
  .card {{ text-align:center; padding:24px 32px; }}
  h1 {{ font-size:18px; font-weight:600; margin:0 0 12px; color:#0f5fbe; }}
  .sub {{ font-size:14px; margin:6px 0; }}
  .anno {{ font-size:12px; color:#666; margin-top:14px; }}
  .engine {{ font-size:11px; color:#888; margin-top:18px; padding-top:10px; border-top:1px solid #ddd; }}
</style></head><body>
<div class=""wrap""><div class=""card"">
  <h1>{GarbeNex.App.Localization.Loc.Instance["AppVersion.TaglineHtml.Text"]}</h1>
  <div class=""sub"">Cross-platform Applications Version {AppServices.DisplayVersion} ({ProductVersion})</div>
  <div class=""anno"">Copyright 1998-{year} By Zenrorex-Y</div>
  <div class=""engine"">{engineLine}</div>
</div></div>
</body></html>";
        }

        /// <summary>
        /// スプラッシュ HTML を data:URL 形式に変換して返す.
        /// </summary>
        public static string BuildSplashDataUrl()
        {
            // The same HTML is produced as BuildSplashHtml gives, so the data URL and the HTML
            // page never differ.
            string html = BuildSplashHtml();
            // EscapeDataString percent-encodes the whole page as UTF-8 bytes, for example "<"
            // becomes %3C and a space %20, so non-ASCII tagline text survives; the charset in the
            // prefix tells the viewer to decode it as UTF-8.
            string escaped = Uri.EscapeDataString(html);
            return "data:text/html;charset=utf-8," + escaped;
        }
    }
}
