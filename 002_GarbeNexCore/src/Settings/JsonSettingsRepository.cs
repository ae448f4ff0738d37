/*
 * Reads and writes settings.json under the platform's user config folder as camelCase, indented
 * JSON. Loading checks the header marker and OS tag and moves another OS's file aside. It then
 * hands the parsed object to SettingsMigrator, and non-strict loading turns any failure into
 * defaults. Saves and read-modify-write updates share one process-wide semaphore and both go
 * through WriteCoreAsync, which stamps the header and retries I/O failures with growing delays.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Platform;

namespace GarbeNex.Core.Settings;

/// <summary>
/// settings.json の JSONを読み書きするリポジトリ。
/// 保存は I/O エラー時に間隔を空けて再試行する。
/// </summary>
public sealed class JsonSettingsRepository : ISettingsRepository
{
    private readonly IPlatformService _platform;

    /// <summary>
    /// Enums are written as camelCase strings, but integer values are still accepted when reading.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        TypeInfoResolver = AppJsonSerializerContext.Default,
    };

    // 保存直列化用セマフォ
    // UI スレッドと ViewModel スレッドの保存が競合する恐れがあるため、全保存メソッドを排他する。
    private static readonly System.Threading.SemaphoreSlim _saveSemaphore = new(1, 1);

    // 保存のフォールバックリトライ間隔: 50ms -> 150ms -> 300ms（合計 約 500ms 上限）
    private static readonly int[] _retryDelaysMs = [50, 150, 300];

    public JsonSettingsRepository(IPlatformService platform)
    {
        _platform = platform;
    }

    public string SettingsFilePath => Path.Combine(_platform.GetUserConfigFolder(), "Setting", "settings.json");

    /// <summary>
    /// settings.json を読み込み AppSettings を返す。
    /// 異常系はすべて内蔵既定値 + 継続。
    /// </summary>
    public Task<AppSettings> LoadAsync(CancellationToken ct = default) => LoadCoreAsync(strict: false, ct);

    // strict が true の場合、既存ファイルの読み込み・解析に失敗したときは既定値を返さず例外を送出する。
    private async Task<AppSettings> LoadCoreAsync(bool strict, CancellationToken ct)
    {
        if (!File.Exists(SettingsFilePath))
            return CreateDefault();

        try
        {
            var json = await File.ReadAllTextAsync(SettingsFilePath, ct);
            // A top-level JSON null or a non-object root such as an array throws here, and
            // non-strict mode turns that into defaults.
            var root = System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject
                       ?? throw new InvalidDataException("JSON のルートがオブジェクトではありません。");

            // header.version マーカー検証
            string marker = root["header"]?["version"]?.GetValue<string>() ?? "";
            // A file without this exact marker yields defaults even in strict mode, so the next
            // save overwrites it.
            if (marker != "GarbeNex Ver 6")
                return CreateDefault();

            // 他 OS 版設定の破壊防止
            string fileOs = root["header"]?["os"]?.GetValue<string>() ?? "";
            string currentOs = "windows";
            // An empty or missing os field counts as this platform; a different value triggers the
            // backup and defaults.
            if (!string.IsNullOrEmpty(fileOs) && fileOs != currentOs)
            {
                BackupForOtherOs(SettingsFilePath, fileOs);
                return CreateDefault();
            }

            // Migrate throws for a schemaVersion newer than 1. Under strict loading that exception
            // propagates, so UpdateAsync stops before writing defaults over the file.
            return SettingsMigrator.Migrate(root);
        }
        catch (Exception) when (!strict)
        {
            // In non-strict mode, any parse, migration or read failure yields defaults instead of surfacing an error.
            return CreateDefault();
        }
    }

    /// <summary>
    /// settings.json へ保存する。
    /// 再試行最大 3 回・合計約 500ms 上限。
    /// 全保存メソッドは <see cref="_saveSemaphore"/> で排他される。
    /// </summary>
    public async Task SaveAsync(AppSettings settings, CancellationToken ct = default)
    {
        // The semaphore is static, so it orders saves across all repository instances in the
        // process. It is not reentrant, which is why the shared write logic takes no lock itself.
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await WriteCoreAsync(settings, ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    /// <summary>
    /// 現ファイル（なければ <see cref="CreateDefault"/>）に <paramref name="mutate"/> を適用してから
    /// 保存する read-modify-write を <see cref="_saveSemaphore"/> 内で単一の臨界区間として実行する。
    /// </summary>
    public async Task UpdateAsync(Action<AppSettings> mutate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            // Strict loading makes a read, parse or migration failure abort the update instead of
            // mutating and saving defaults.
            AppSettings settings = await LoadCoreAsync(strict: true, ct);
            mutate(settings);
            await WriteCoreAsync(settings, ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    /// <summary>
    /// 排他ロックを取得済みであることを呼び出し側が保証する保存実体（<see cref="SaveAsync"/> / <see cref="UpdateAsync"/> 共用）。
    /// これにより再度セマフォを取るネストによるデッドロックを避ける。
    /// </summary>
    private async Task WriteCoreAsync(AppSettings settings, CancellationToken ct)
    {
        // メタ情報を更新
        settings.Header.Version = "GarbeNex Ver 6";
        // The stamp is written into the caller's AppSettings instance, so the caller sees the new
        // header values after saving.
        settings.Header.SchemaVersion = 1;
        settings.Header.Os = "windows";
        settings.Header.AppVersion = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString() ?? "unknown";
        settings.Header.LastSavedAt = DateTimeOffset.Now.ToString("O");

        var json = JsonSerializer.Serialize(settings, _options);
        var dir = Path.GetDirectoryName(SettingsFilePath);
        if (dir is not null) Directory.CreateDirectory(dir);

        // フォールバックリトライ: 50/150/300ms
        IOException? lastException = null;
        // There are four attempts in total. Failures on attempts 0, 1 and 2 wait 50, 150 and 300
        // ms, and an IOException on attempt 3 escapes the filter and propagates. Other exceptions
        // and cancellation propagate at once.
        for (int attempt = 0; attempt <= _retryDelaysMs.Length; attempt++)
        {
            try
            {
                await File.WriteAllTextAsync(SettingsFilePath, json, ct);
                return;
            }
            catch (IOException ex) when (attempt < _retryDelaysMs.Length)
            {
                lastException = ex;
                await Task.Delay(_retryDelaysMs[attempt], ct);
            }
        }

        // 最終試行失敗 → throw
        if (lastException is not null) throw lastException;
    }

    private static AppSettings CreateDefault() => new();

    private static void BackupForOtherOs(string filePath, string detectedOs)
    {
        try
        {
            // For settings.json and os "linux" the backup is settings.linux.bak in the same
            // folder. Because the file is moved, the next load finds no file and returns defaults.
            string backup = Path.ChangeExtension(filePath, $".{detectedOs}.bak");
            // .bak ファイルが既に存在する場合は上書きしない
            if (!File.Exists(backup)) File.Move(filePath, backup);
        }
        catch (Exception) { /* ユーザ通知なし */ }
    }
}
