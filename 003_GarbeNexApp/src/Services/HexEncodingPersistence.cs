using GarbeNex.Core.Settings;

namespace GarbeNex.App.Services;

/// <summary>
/// Persists the hex-inquiry character encoding through the settings
/// repository (`Text.HexTextEncoding`), so the encoding picked in the hex
/// inquiry window survives restarts. Failures are handled best-effort,
/// since the hex window must stay usable when no repository has
/// been registered (tests, early startup).
/// </summary>
internal static class HexEncodingPersistence {
    /// <summary>
    /// The repository's current `Text.HexTextEncoding` code page; 0 when the
    /// repository is unavailable or loading fails.
    /// </summary>
    public static async Task<int> LoadAsync() {
        try {
            // A missing repository returns 0 instead of throwing, so callers treat 0 as "no stored
            // encoding".
            ISettingsRepository? repo = AppServices.SettingsRepository;
            if (repo is null) {
                return 0;
            }
            // Any exception from loading falls through to the catch and also yields 0.
            return (await repo.LoadAsync()).Text.HexTextEncoding;
        }
        catch {
            return 0;
        }
    }

    /// <summary>
    /// Stores `codePage` as `Text.HexTextEncoding`, skipping the save when
    /// the current value already matches (repeated identical persistence
    /// calls shouldn't rewrite settings).
    /// </summary>
    public static async Task SaveAsync(int codePage) {
        try {
            ISettingsRepository? repo = AppServices.SettingsRepository;
            if (repo is null) {
                return;
            }
            // The settings are reloaded on each save, so the equality check compares against the
            // stored value and the write keeps every other setting as loaded.
            var settings = await repo.LoadAsync();
            if (settings.Text.HexTextEncoding == codePage) {
                return;
            }
            settings.Text.HexTextEncoding = codePage;
            await repo.SaveAsync(settings);
        }
        catch {
            // Persistence is best-effort; the encoding stays usable for the
            // session even if the write fails.
        }
    }
}
