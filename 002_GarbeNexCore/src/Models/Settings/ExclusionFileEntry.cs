/*
 * One file exclusion pattern, with an on/off flag and the local time it was created.
 */
using System;

namespace GarbeNex.Core.Models.Settings;

public sealed class ExclusionFileEntry
{
    public bool IsEnabled { get; set; } = true;
    public string Pattern { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;
}
