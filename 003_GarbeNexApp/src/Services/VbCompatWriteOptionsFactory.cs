/*
 * Builds file-replace options for an external edit by overlaying timestamp preservation, a
 * move-to-trash callback and the hidden-file flag on the defaults.
 */
using System.Threading.Tasks;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.Services;

public static class VbCompatWriteOptionsFactory
{
    /// <summary>
    /// Missing settings give false, so the timestamp is updated.
    /// </summary>
    public static bool PreserveTimestamp(AdvancedSettings? advanced)
        => advanced is not null && !advanced.UpdateFileTimestamp;

    public static System.Func<string, Task>? BuildMoveToTrashDelegate(AdvancedSettings? advanced)
    {
        // A null delegate means no trash move: settings are missing, the option is off, or no
        // platform service is set.
        if (advanced is null || !advanced.MoveOldFileToTrash || AppServices.Platform is null)
            return null;
        var platform = AppServices.Platform;
        return path => platform.MoveToTrashAsync(path);
    }

    public static bool ReplaceHiddenFiles() => AppServices.ReplaceHiddenFilesEnabled;

    public static ReplaceOptions BuildForExternalEdit(GarbeNex.Core.Models.AppSettings? settings)
        => ReplaceOptions.Default with
        {
            PreserveTimestamp = PreserveTimestamp(settings?.Advanced),
            MoveOldFileToTrashAsync = BuildMoveToTrashDelegate(settings?.Advanced),
            ReplaceHiddenFiles = ReplaceHiddenFiles(),
        };
}
