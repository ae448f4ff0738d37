/*
 * View model for a conversion helper. The user picks a conversion kind and a code page, enters
 * text in BeforeText, and runs Convert to fill AfterText; Paste then raises events that hand
 * AfterText to the host and ask it to close. ConvertCore turns text into bytes, or bytes into
 * text, through the chosen encoding, and catches conversion exceptions, returning a localized
 * error string in place of the result. HelpText has a single builder, which runs again whenever
 * the selected conversion kind or the wildcard help prefix changes. Static getters expose
 * localized meta-text strings for other search dialogs.
 */
using System.Collections.Generic;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;

namespace GarbeNex.App.ViewModels;

public sealed partial class AssistViewModel : ObservableObject
{
    static AssistViewModel()
    {
        // Runs once, before the first instance or static member is used, so GetEncoding in
        // ConvertCore can resolve code pages beyond those built into .NET; without it, such
        // entries in CodePages would end in the error branch.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    public AssistViewModel()
    {
        ConvertTypes = BuildConvertTypes();
        CodePages = BuildCodePages();
        // ConvertTypes is a fixed list of five, so index 0 (HexToString) always exists.
        _selectedConvertType = ConvertTypes[0];
        // DefaultCodePageOrFirst falls back to items[0], so the app-wide code page selection must
        // contain at least one entry.
        _selectedCodePage = DefaultCodePageOrFirst(CodePages);
        // Assigned to the field, not the property, so no change notification is raised during
        // construction; the prefix is still empty here, so this is the item's help text alone.
        _helpText = BuildHelpText(_selectedConvertType);
    }

    public IReadOnlyList<BinaryConvertTypeItem> ConvertTypes { get; }
    public IReadOnlyList<BinaryCodePageItem> CodePages { get; }

    [ObservableProperty]
    private BinaryConvertTypeItem _selectedConvertType;

    [ObservableProperty]
    private BinaryCodePageItem _selectedCodePage;

    [ObservableProperty]
    private string _beforeText = string.Empty;

    [ObservableProperty]
    private string _afterText = string.Empty;

    [ObservableProperty]
    private string _helpText = string.Empty;

    private string _binaryWildcardHelpPrefix = string.Empty;
    /// <summary>
    /// Write-only. SetProperty returns false when the value is unchanged, so HelpText is rebuilt
    /// only on a real change.
    /// </summary>
    public string BinaryWildcardHelpPrefix
    {
        set
        {
            if (SetProperty(ref _binaryWildcardHelpPrefix, value))
            {
                HelpText = BuildHelpText(SelectedConvertType);
            }
        }
    }

    [ObservableProperty]
    private string _monoFontFamily = AppServices.CurrentMonoFontFamily;

    public static string GetWildcardSearchMetaText()
    {
        return Loc.Instance["Assist.WildcardSearchMetaText.Text"];
    }

    public static string GetWildcardReplaceMetaText()
    {
        return Loc.Instance["Assist.WildcardReplaceMetaText.Text"];
    }

    public static string GetRegexSearchMetaText()
    {
        return Loc.Instance["Assist.RegexSearchMetaText.Text"];
    }

    /// <summary>
    /// Grep help is its own header followed by the full regex meta text.
    /// </summary>
    public static string GetGrepSearchMetaText()
    {
        return Loc.Instance["Assist.GrepSearchMetaText.Text"] + GetRegexSearchMetaText();
    }

    public static string GetRegexReplaceMetaText()
    {
        return Loc.Instance["Assist.RegexReplaceMetaText.Text"];
    }

    public static string GetBinaryWildcardSearchMetaText()
    {
        return Loc.Instance["Assist.BinaryWildcardSearchMetaText.Text"];
    }

    public static string GetBinaryWildcardReplaceMetaText()
    {
        return Loc.Instance["Assist.BinaryWildcardReplaceMetaText.Text"];
    }

    public static string GetBinaryBasicFormatHelpText()
    {
        return Loc.Instance["Assist.BinaryBasicFormatHelp.Text"];
    }

    [ObservableProperty]
    private string _pasteButtonLabel = Loc.Instance["Assist.PasteToSearch"];

    public event System.Action<string>? PasteRequested;
    public event System.Action? CloseRequested;
    public event System.Action? HelpRequested;

    /// <summary>
    /// Toolkit hook, called after SelectedConvertType changes, that keeps HelpText in step with the
    /// selection.
    /// </summary>
    partial void OnSelectedConvertTypeChanged(BinaryConvertTypeItem value)
    {
        HelpText = BuildHelpText(value);
    }

    [RelayCommand]
    private void Convert()
    {
        // Error messages from ConvertCore also land in AfterText, so the output box shows either
        // the result or the reason it failed.
        AfterText = ConvertCore(SelectedConvertType.Type, BeforeText, SelectedCodePage.CodePage);
    }

    [RelayCommand]
    private void Paste()
    {
        // The text is handed over before the close request, so the handler receives it while the
        // dialog is still open; with no subscribers, both calls do nothing.
        PasteRequested?.Invoke(AfterText);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Help()
    {
        HelpRequested?.Invoke();
    }

    public static string ConvertCore(BinaryConvertType type, string input, int codePage)
    {
        try
        {
            // An unsupported code page throws here and ends in the catch below, like any parse
            // error.
            var enc = System.Text.Encoding.GetEncoding(codePage);
            return type switch
            {
                BinaryConvertType.HexToString    => HexToString(input, enc),
                BinaryConvertType.StringToHex    => StringToHex(input, enc),
                BinaryConvertType.DecimalToString => DecimalToString(input, enc),
                BinaryConvertType.BinaryToString => BinaryToString(input, enc),
                BinaryConvertType.Base64ToString => Base64ToString(input, enc),
                BinaryConvertType.StringToBase64 => StringToBase64(input, enc),
                _ => string.Format(Loc.Instance["Assist.UnsupportedConvertType.Format"], type),
            };
        }
        catch (System.Exception ex)
        {
            // ArgumentException messages, such as the range and length messages below, are
            // specific, so they are shown as-is. Other exceptions, for example FormatException
            // from a bad digit or OverflowException from int.Parse, get the generic hint for the
            // conversion kind.
            var hint = ex is System.ArgumentException ? ex.Message : GetFormatHint(type);
            return string.Format(Loc.Instance["Assist.ConvertError.Format"], hint);
        }
    }

    private static string GetFormatHint(BinaryConvertType type)
    {
        var loc = Loc.Instance;
        return type switch
        {
            BinaryConvertType.HexToString    => loc["Assist.FormatHint.Hex"],
            BinaryConvertType.DecimalToString => loc["Assist.FormatHint.Decimal"],
            BinaryConvertType.BinaryToString => loc["Assist.FormatHint.Binary"],
            BinaryConvertType.Base64ToString => loc["Assist.FormatHint.Base64"],
            _ => loc["Assist.FormatHint.Generic"],
        };
    }

    private static string HexToString(string input, System.Text.Encoding enc)
    {
        string normalized;
        try
        {
            normalized = BinaryConverter.ParseHexInput(input);
        }
        catch (System.ArgumentException ex)
        {
            // Rewrapped so that ConvertCore treats hex parser errors as format errors and shows
            // the hex hint, not the parser's message.
            throw new System.FormatException(ex.Message, ex);
        }

        // Each pair of hex digits is one byte: a normalized "4865" gives bytes 0x48 0x65, which
        // UTF-8 decodes to "He".
        var bytes = new byte[normalized.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = System.Convert.ToByte(normalized.Substring(i * 2, 2), 16);
        return enc.GetString(bytes);
    }

    private static string StringToHex(string input, System.Text.Encoding enc)
    {
        var bytes = enc.GetBytes(input);
        // Capacity of three characters per byte: two hex digits plus a separating space. In UTF-8,
        // "Hi" becomes "48 69".
        var sb = new StringBuilder(bytes.Length * 3);
        for (int i = 0; i < bytes.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.AppendFormat("{0:X2}", bytes[i]);
        }
        return sb.ToString();
    }

    private static string DecimalToString(string input, System.Text.Encoding enc)
    {
        var tokens = SplitTokens(input);
        var bytes = new byte[tokens.Count];
        for (int i = 0; i < tokens.Count; i++)
        {
            // A non-numeric token throws FormatException, and one beyond the int range throws
            // OverflowException; both get the decimal hint. For example, "72,105" gives "Hi" in
            // UTF-8.
            int v = int.Parse(tokens[i]);
            if (v < 0 || v > 255)
                throw new System.ArgumentException(string.Format(Loc.Instance["Assist.DecimalOutOfRange.Format"], i + 1, v));
            bytes[i] = (byte)v;
        }
        return enc.GetString(bytes);
    }

    private static string BinaryToString(string input, System.Text.Encoding enc)
    {
        var tokens = SplitTokens(input);
        var bytes = new byte[tokens.Count];
        for (int i = 0; i < tokens.Count; i++)
        {
            // Tokens longer than eight digits are rejected with a specific message before parsing.
            // Shorter ones parse in base 2, so "1001000" gives 0x48, and any character other than
            // 0 or 1 throws FormatException.
            if (tokens[i].Length > 8)
                throw new System.ArgumentException(string.Format(Loc.Instance["Assist.BinaryTooLong.Format"], i + 1, tokens[i]));
            bytes[i] = System.Convert.ToByte(tokens[i], 2);
        }
        return enc.GetString(bytes);
    }

    private static string Base64ToString(string input, System.Text.Encoding enc)
    {
        // Only leading and trailing whitespace is trimmed before decoding.
        var bytes = System.Convert.FromBase64String(input.Trim());
        return enc.GetString(bytes);
    }

    private static string StringToBase64(string input, System.Text.Encoding enc)
    {
        return System.Convert.ToBase64String(enc.GetBytes(input));
    }

    /// <summary>
    /// Separators are space, tab, comma, hyphen, CR and LF, and runs of them produce no empty
    /// tokens: "1, 2--3" gives "1", "2", "3". Because a hyphen separates, "-5" yields the token
    /// "5".
    /// </summary>
    private static List<string> SplitTokens(string input)
    {
        var tokens = new List<string>();
        var sb = new System.Text.StringBuilder();
        foreach (char ch in input)
        {
            if (ch is ' ' or '\t' or ',' or '-' or '\r' or '\n')
            {
                if (sb.Length > 0) { tokens.Add(sb.ToString()); sb.Clear(); }
            }
            else
            {
                sb.Append(ch);
            }
        }
        // Flushes the final token, which has no trailing separator.
        if (sb.Length > 0) tokens.Add(sb.ToString());
        return tokens;
    }

    private static IReadOnlyList<BinaryConvertTypeItem> BuildConvertTypes() =>
    [
        new BinaryConvertTypeItem(BinaryConvertType.HexToString,     "Assist.ConvertType.HexToString.Display.Text",     "Assist.ConvertType.HexToString.Help.Text"),
        new BinaryConvertTypeItem(BinaryConvertType.StringToHex,     "Assist.ConvertType.StringToHex.Display.Text",     "Assist.ConvertType.StringToHex.Help.Text"),
        new BinaryConvertTypeItem(BinaryConvertType.DecimalToString, "Assist.ConvertType.DecimalToString.Display.Text", "Assist.ConvertType.DecimalToString.Help.Text"),
        new BinaryConvertTypeItem(BinaryConvertType.BinaryToString,  "Assist.ConvertType.BinaryToString.Display.Text",  "Assist.ConvertType.BinaryToString.Help.Text"),
        new BinaryConvertTypeItem(BinaryConvertType.Base64ToString,  "Assist.ConvertType.Base64ToString.Display.Text",  "Assist.ConvertType.Base64ToString.Help.Text"),
    ];

    private static IReadOnlyList<BinaryCodePageItem> BuildCodePages()
    {
        // Order follows the app-wide selection, and that order sets the fallback default.
        var selected = EncodingCatalog.GetSelected(AppServices.SelectedCodePages);
        var list = new List<BinaryCodePageItem>();
        foreach (var item in selected)
            list.Add(new BinaryCodePageItem(item.CodePage, EncodingCatalog.FormatLabel(item)));
        return list;
    }

    private static BinaryCodePageItem DefaultCodePageOrFirst(IReadOnlyList<BinaryCodePageItem> items)
    {
        foreach (BinaryCodePageItem item in items)
        {
            // Prefers UTF-8 (code page 65001) when the selection contains it, otherwise uses the
            // first entry.
            if (item.CodePage == System.Text.Encoding.UTF8.CodePage)
            {
                return item;
            }
        }

        return items[0];
    }

    private string BuildHelpText(BinaryConvertTypeItem item)
    {
        if (!string.IsNullOrEmpty(_binaryWildcardHelpPrefix))
        {
            // Layout is the prefix, a blank line, a rule of 24 bar characters, a blank line, and
            // then the item's help text.
            return _binaryWildcardHelpPrefix + "\n\n" + new string('―', 24) + "\n\n" + item.HelpText;
        }

        return item.HelpText;
    }
}
