/*
 * One excluded folder path, with an on/off flag and a creation time that defaults to the local
 * now.
 */
using System;

namespace GarbeNex.Core.Models.Settings;

public sealed class ExclusionFolderEntry
{
    public bool IsEnabled { get; set; } = true;
    public string Path { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;
}
