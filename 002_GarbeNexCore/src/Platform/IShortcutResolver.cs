namespace GarbeNex.Core.Platform
{
    // v6.3.2: OS shortcut evaluation abstraction. A .lnk shortcut (WScript.Shell-created, 0x4C
    // header + LinkCLSID) unwraps 1:1 into its UnderlyingPath so later v6.3 container/patch
    // detectors see the real target bytes, matching upstream GarbeNex.vb's Shell32-based dialog
    // resolution. Windows-only resolution lives in Platform/Windows/WindowsShortcutResolver; on
    // other platforms a parallel no-op implementation stays NotAShortcut.
    public interface IShortcutResolver
    {
        /// <summary>
        /// Non-shortcut paths come back as NotAShortcut, so callers can pass every path through
        /// unchanged.
        /// </summary>
        ShortcutResolveResult Resolve(string path);
    }
}
