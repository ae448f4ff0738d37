using GarbeNex.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNex.Core.Settings
{
    public interface ISettingsRepository
    {
        string SettingsFilePath { get; }
        /// <summary>
        /// Cancelling stops loading, so the caller gets no settings object back.
        /// </summary>
        Task<AppSettings> LoadAsync(CancellationToken ct = default);
        Task SaveAsync(AppSettings settings, CancellationToken ct = default);

        /// <summary>v6.1.1 (simplify): read-modify-write in ONE critical section, so settings mutated
        /// independently of the main UI model (e.g. RecentFolders tracked as paths are opened/replaced)
        /// can never drift out of sync with the model-owned save paths. Callers pass a small delegate;
        /// the repository handles its own locking + file I/O.</summary>
        Task UpdateAsync(System.Action<AppSettings> mutate, CancellationToken ct = default);
    }
}
