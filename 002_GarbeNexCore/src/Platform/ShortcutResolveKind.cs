/*
 * Outcomes of resolving a shortcut; NotAShortcut is 0, the default.
 */
namespace GarbeNex.Core.Platform
{
    public enum ShortcutResolveKind { NotAShortcut, ResolvedFile, ResolvedDirectory, Broken }
}
