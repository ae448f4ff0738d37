using System.Threading.Tasks;

namespace GarbeNex.Core.Platform
{
    /// <summary>OS integration, injected and selected per platform by the composition root.</summary>
    public interface IPlatformService
    {
        void RevealInFileManager(string path);
        /// <summary>
        /// Asynchronous because moving a file to the trash can be slow or wait on the OS.
        /// </summary>
        Task MoveToTrashAsync(string path);  // v6.1.1: BackupLocation=Trash
        /// <summary>
        /// Returns a per-OS folder; callers build the settings and cache paths from it.
        /// </summary>
        string GetUserConfigFolder();   // v6.1.1: native settings/cache root (per-OS, not Windows-only)
        string DefaultUiFontFamily { get; }   // v6.1.2: per-OS UI default (previously hard-coded Windows fonts)
        string DefaultMonoFontFamily { get; }
        string DefaultDiffToolLabel { get; }   // v6.3.1: per-OS file-compare-tool default (WinMerge / FileMerge / meld)
        void OpenUrl(string url);   // v6.3.2: https/http-only browser open, shared by donate + GitHub links (no raw Process.Start)
        /// <summary>
        /// Arguments are passed as separate items so the platform does the quoting for each OS.
        /// </summary>
        void LaunchExternalProcess(string exePath, params string[] args);
        void OpenWithDefaultApp(string filePath);
        void OpenWithNotepad(string filePath);
    }
}
