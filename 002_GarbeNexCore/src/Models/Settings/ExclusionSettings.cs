/*
 * Groups folder and file exclusions into observable collections, so bound views see additions and
 * removals.
 */
using System.Collections.ObjectModel;

namespace GarbeNex.Core.Models.Settings;

public sealed class ExclusionSettings
{
    public ObservableCollection<ExclusionFolderEntry> Folders { get; set; } = new();
    public ObservableCollection<ExclusionFileEntry> Files { get; set; } = new();
}
