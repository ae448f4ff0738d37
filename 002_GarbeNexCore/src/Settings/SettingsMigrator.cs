/*
 * Brings a parsed settings.json object up to the current schema by editing the JSON tree in place,
 * then deserializes it into AppSettings. Newer schema versions are rejected. Retired keys are
 * renamed or fanned out only where the new keys are absent, and missing custom-theme colors are
 * filled from each slot's existing colors. Version checks and type mismatches throw to the caller,
 * which decides whether to fall back to defaults.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Settings;

/// <summary>
/// settings.json の schemaVersion 昇格チェーン。
/// JsonObject（DOM）を直接書き換えて最新スキーマに引き上げ、最終的に AppSettings へ逆シリアライズする。
/// </summary>
public static class SettingsMigrator
{
    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        TypeInfoResolver = AppJsonSerializerContext.Default,
    };

    public static AppSettings Migrate(JsonObject root)
    {
        // A missing header or schemaVersion counts as version 1; a non-numeric value makes
        // GetValue throw.
        int current = root["header"]?["schemaVersion"]?.GetValue<int>() ?? 1;

        if (current > 1)
            throw new InvalidOperationException(
                $"settings.json の schemaVersion ({current}) がこのアプリ (1) より新しいため読み込めません。");

        // ログファイルエンコーディング: 旧キー logging.logCsvCodePage を logging.defaultCodePage へリネームする
        if (root["logging"] is JsonObject logging &&
            logging["defaultCodePage"] is null &&
            logging["logCsvCodePage"] is { } logCsvSrc)
        {
            // When both keys already exist, neither is changed; the old value must be a JSON
            // number.
            logging["defaultCodePage"] = logCsvSrc.GetValue<int>();
            logging.Remove("logCsvCodePage");
        }

        // カスタムカラー導入に伴うマイグレーション
        if (root["appearance"] is JsonObject appearance)
        {
            // 1) colorTheme = "custom" → "custom1"
            if (appearance["colorTheme"]?.GetValue<string>() == "custom")
                appearance["colorTheme"] = "custom1";

            // 2) 旧 customTheme（単一辞書）→ customTheme1 へコピー
            //    新規キー（textUi/textMono/textSearchReplace/unsaved）は継承値を書き込む
            if (appearance["customTheme"] is JsonObject oldCustom &&
                appearance["customTheme1"] is null)
            {
                // textPrimary → textUi / textMono / textSearchReplace に継承
                if (oldCustom["textPrimary"] is { } textPrimaryNode)
                {
                    // Each text key that is still absent inherits textPrimary. For example,
                    // textPrimary "#333333" becomes textUi, textMono and textSearchReplace
                    // "#333333", and then the old key is dropped.
                    var textPrimary = textPrimaryNode.GetValue<string>();
                    if (oldCustom["textUi"] is null)             oldCustom["textUi"] = textPrimary;
                    if (oldCustom["textMono"] is null)           oldCustom["textMono"] = textPrimary;
                    if (oldCustom["textSearchReplace"] is null)  oldCustom["textSearchReplace"] = textPrimary;
                    oldCustom.Remove("textPrimary");
                }

                // success → unsaved に継承
                if (oldCustom["success"] is { } successNode)
                {
                    if (oldCustom["unsaved"] is null)  oldCustom["unsaved"]  = successNode.GetValue<string>();
                    oldCustom.Remove("success");
                }

                // DeepClone is required because a JsonNode can have only one parent and oldCustom
                // is still attached under customTheme. If customTheme1 already exists, the old
                // block is left untouched.
                appearance["customTheme1"] = oldCustom.DeepClone();
                appearance.Remove("customTheme");
            }

            // 3) 旧 markerColor → 5 種独立キーに分配
            if (appearance["markerColor"] is { } oldMarker)
            {
                // Each per-marker key takes the old markerColor only when unset, so colors already
                // chosen individually survive.
                var markerVal = oldMarker.GetValue<string>();
                if (appearance["markerColorCrLf"] is null)          appearance["markerColorCrLf"]          = markerVal;
                if (appearance["markerColorCr"]   is null)          appearance["markerColorCr"]            = markerVal;
                if (appearance["markerColorLf"]   is null)          appearance["markerColorLf"]            = markerVal;
                if (appearance["markerColorFullWidthSpace"] is null) appearance["markerColorFullWidthSpace"] = markerVal;
                if (appearance["markerColorHalfWidthTab"]   is null) appearance["markerColorHalfWidthTab"]   = markerVal;
                // markerColor は削除しない
            }

            // 4) 未設定の拡張色キー・差分色キーを、各スロット（customTheme1/2/3）の
            //    既存色から算出した値で補完する。
            foreach (var slotKey in new[] { "customTheme1", "customTheme2", "customTheme3" })
            {
                // This runs on every load, but the fill helpers only add missing keys, so
                // repeating it on a complete slot changes nothing.
                if (appearance[slotKey] is JsonObject slot)
                {
                    FillExtendedColorTokens(slot);
                    FillDiffColorTokens(slot);
                }
            }
        }

        // The retired editBinaryMedia double-click action is mapped to openInGarbeNex.
        if (root["files"] is JsonObject files && files["doubleClickAction"]?.GetValue<string>() == "editBinaryMedia")
            files["doubleClickAction"] = "openInGarbeNex";

        // A zero or negative schemaVersion is rejected here, after the in-memory edits and before
        // deserialization.
        if (current < 1)
            throw new InvalidOperationException($"未知の schemaVersion: {current}");

        return Deserialize(root);
    }

    /// <summary>既存のメインカラーを代用値として拡張キーの不足分を補完する。代用元が無いキーは未設定のまま残す。</summary>
    private static void FillExtendedColorTokens(JsonObject slot)
    {
        // A key is written only when it is absent and its source color exists. For example, a slot
        // with panel "#2B2B2B" gets textBoxBg, buttonBg and gridDataBg "#2B2B2B", while a slot
        // lacking both textSearchReplace and textMono leaves textBoxFg unset.
        string? GetColor(string k) => slot[k]?.GetValue<string>();
        void Fill(string key, string? parentVal) { if (slot[key] is null && parentVal is not null) slot[key] = parentVal; }

        Fill("textBoxBg",             GetColor("panel"));
        Fill("textBoxFg",             GetColor("textSearchReplace") ?? GetColor("textMono"));
        Fill("buttonBg",              GetColor("panel"));
        Fill("buttonFg",              GetColor("textUi"));
        // This fallback is a fixed white, so it is filled whenever the key is absent.
        Fill("buttonColoredFg",       "#FFFFFF");
        Fill("gridHeaderBg",          GetColor("background"));
        Fill("gridHeaderFg",          GetColor("textSecondary"));
        Fill("gridDataBg",            GetColor("panel"));
        Fill("gridSelBg",             GetColor("selectionBackground"));
        Fill("gridSelFg",             GetColor("textUi"));
        Fill("gridLine",              GetColor("border"));
        Fill("checkMark",             GetColor("accent"));
        Fill("checkBorder",           GetColor("borderEmphasis"));
    }

    /// <summary>差分色 6 色の不足分を、panel 色の明暗に応じた既定値で補完する。</summary>
    private static void FillDiffColorTokens(JsonObject slot)
    {
        // Weights the first three hex pairs 0.299/0.587/0.114, so "#202020" gives about 0.13
        // (dark) and "#FFFFFF" gives 1.0. Short strings, a missing '#', or bad hex digits count as
        // light.
        static bool IsLightHex(string hex)
        {
            // 輝度で判定。明るい配色として判定した場合は true。
            if (hex.Length < 7 || hex[0] != '#') return true;
            try
            {
                int r = Convert.ToInt32(hex.Substring(1, 2), 16);
                int g = Convert.ToInt32(hex.Substring(3, 2), 16);
                int b = Convert.ToInt32(hex.Substring(5, 2), 16);
                double luminance = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
                return luminance > 0.5;
            }
            catch { return true; } // 異常値の場合は明るい配色として扱う（安全側のフォールバック）
        }

        // A slot without a panel color is treated as "#FFFFFF", so it receives the light defaults.
        bool dark = !IsLightHex(slot["panel"]?.GetValue<string>() ?? "#FFFFFF");
        void Fill(string key, string light, string d)
        {
            // Existing diff colors are never replaced. For a "#202020" panel, a missing
            // diffModifiedBg becomes "#55491A".
            if (slot[key] is null) slot[key] = dark ? d : light;
        }

        Fill("diffModifiedBg",      "#FBF0A8", "#55491A");
        Fill("diffPieceBg",         "#F2CE4A", "#8A6D1A");
        Fill("diffInsertedBg",      "#D8F0D8", "#1F4426");
        Fill("diffDeletedBg",       "#F5DADA", "#4A2626");
        Fill("diffSelectedBg",      "#F2928C", "#7A3230");
        Fill("diffSelectedPieceBg", "#E05C52", "#A84A44");
    }

    /// <summary>
    /// マイグレーション済みの JSON を AppSettings へ逆シリアライズする。結果が null の場合は既定値を返す。
    /// </summary>
    private static AppSettings Deserialize(JsonObject root)
    {
        // The node is written out as JSON text and read back with the camelCase options, so
        // mainWindow binds to MainWindow. A null result falls back to a fresh AppSettings.
        return JsonSerializer.Deserialize(root.ToJsonString(options: null), typeof(AppSettings), _options) as AppSettings
               ?? new AppSettings();
    }
}
