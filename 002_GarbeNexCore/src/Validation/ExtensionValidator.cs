using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Validation;

/// <summary>
/// RowIndex is 1-based for per-entry errors and -1 for whole-input errors or success.
/// </summary>
public readonly record struct ExtensionValidationResult(
    bool Success,
    string NormalizedInput,
    int RowIndex,
    string ErrorMessage);

/// <summary>
/// Pure validation for the extension-filter input.
/// Rules:
///   1. Input is normalized: Trim.
///   2. Input must not be empty after normalization; commas are rejected and at least one dot is required.
///   3. A single semicolon at the end is removed before splitting.
///   4. Split by semicolon; each entry must not be blank and must contain a dot.
///   5. Each entry must not contain any cross-platform-invalid character (wildcards * and ? allowed).
///   6. Temp-folder write test: <see cref="TryWriteTestFile"/>.
/// </summary>
public static class ExtensionValidator
{
    /// <summary>
    /// Checks run in a fixed order and stop at the first failure; NormalizedInput in an error
    /// result carries the trailing semicolon already stripped only for per-entry errors.
    /// </summary>
    public static ExtensionValidationResult ValidateExtensionInput(string? input)
    {
        // Rule 1-2: normalize first, then check for empty.
        var normalized = (input ?? string.Empty).Trim();
        // Null input becomes empty here, so null and whitespace-only input give the same error.
        if (normalized.Length == 0)
        {
            return new ExtensionValidationResult(false, normalized, -1,
                UiLocaleHelper.Pick("拡張子は必ず指定してください。", "Please specify a file extension."));
        }

        // ASCII comma: reject comma entirely
        if (normalized.IndexOf(',') >= 0)
        {
            return new ExtensionValidationResult(false, normalized, -1,
                UiLocaleHelper.Pick("拡張子にカンマ\u3000,\u3000は使用できません。区切り文字はセミコロン\u3000;\u3000を使用してください。",
                                     "Commas (,) cannot be used in extensions. Use a semicolon (;) as the separator."));
        }

        // At least one dot required
        if (normalized.IndexOf('.') < 0)
        {
            return new ExtensionValidationResult(false, normalized, -1,
                UiLocaleHelper.Pick("拡張子にドット\u3000.\u3000は最低１つ必要です。",
                                     "At least one dot (.) is required in the extension."));
        }

        // Rule 3: trim trailing semicolon then split
        if (normalized.EndsWith(";", System.StringComparison.Ordinal))
            normalized = normalized[..^1];

        // Only one trailing semicolon is removed, so "a.txt;;" still splits into a final blank
        // entry and fails as that entry.
        var parts = normalized.Split(';');
        var invalidChars = CrossPlatformFileName.InvalidChars;

        // Entries are not trimmed; " .txt" passes the blank check and keeps its leading space.
        for (int i = 0; i < parts.Length; i++)
        {
            var ext = parts[i];

            // Rule 4: blank entry check
            if (ext.Length == 0 || ext.Trim().Length == 0)
            {
                return new ExtensionValidationResult(false, normalized, i + 1,
                    UiLocaleHelper.Pick(
                        $"拡張子 {i + 1} 個目\u3000空欄は指定できません。",
                        $"Extension #{i + 1}: a blank entry is not allowed."));
            }

            // Needed per entry because the whole-input dot check passes as soon as any one entry
            // has a dot, e.g. "a.txt;b".
            if (ext.IndexOf('.') < 0)
            {
                return new ExtensionValidationResult(false, normalized, i + 1,
                    UiLocaleHelper.Pick(
                        $"拡張子 {i + 1} 個目\u3000ドット . が必要です。",
                        $"Extension #{i + 1}: a dot (.) is required."));
            }

            // Rule 5: cross-platform invalid char check (wildcards * and ? are intentional)
            foreach (var c in invalidChars)
            {
                // Wildcards are skipped here, though ContainsInvalidChars still counts them as
                // invalid.
                if (c == '*' || c == '?') continue;
                if (ext.IndexOf(c) >= 0)
                {
                    return new ExtensionValidationResult(false, normalized, i + 1,
                        UiLocaleHelper.Pick(
                            $"拡張子 {i + 1} 個目\u3000無効な文字が含まれています。",
                            $"Extension #{i + 1}: contains invalid characters."));
                }
            }
        }

        return new ExtensionValidationResult(true, normalized, -1, string.Empty);
    }

    /// <summary>
    /// Normalizes raw extension input: Trim + remove spaces.
    /// Returns the normalized string and whether it differs from the original.
    /// </summary>
    public static (string normalized, bool changed) NormalizeExtensionInput(string? input)
    {
        // Returns changed=false for null, so a null input is reported as unchanged even though the
        // result is an empty string.
        if (string.IsNullOrEmpty(input)) return (string.Empty, false);
        // Only the ASCII space is removed; tabs and other whitespace inside the text are kept.
        var normalized = input.Trim().Replace(" ", string.Empty);
        return (normalized, normalized != input);
    }

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="ext"/> contains at least one
    /// cross-platform invalid character.
    /// </summary>
    public static bool ContainsInvalidChars(string? ext)
    {
        if (string.IsNullOrEmpty(ext)) return false;
        // Unlike ValidateExtensionInput, this counts '*' and '?' as invalid.
        return ext.IndexOfAny(CrossPlatformFileName.InvalidChars) >= 0;
    }

    /// <summary>
    /// Rule 6: write-permission test using the OS temporary directory.
    /// Returns <c>(true, null)</c> on success, <c>(false, errorMessage)</c> on failure.
    /// </summary>
    public static (bool ok, string? error) TryWriteTestFile(string? extension)
    {
        if (string.IsNullOrEmpty(extension))
            return (false, UiLocaleHelper.Pick("拡張子は必ず指定してください。", "Please specify a file extension."));

        // The random GUID keeps concurrent or repeated tests from colliding with an existing file.
        var tempPath = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "GarbeNex6_ExtTest_" + System.Guid.NewGuid().ToString("N") + extension);
        try
        {
            // Opening with Create and no sharing is the whole test; the stream is disposed at once
            // and nothing is written.
            using var fs = new System.IO.FileStream(
                tempPath,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None);
        }
        catch (System.Exception ex)
        {
            // The exception text is returned as is, so this message is not localized.
            return (false, ex.Message);
        }
#pragma warning disable RCS1075 // empty catch clause
        // A failed delete still counts as success, since creation already proved the extension can
        // be written.
        try { System.IO.File.Delete(tempPath); } catch { }
#pragma warning restore RCS1075
        return (true, null);
    }
}
