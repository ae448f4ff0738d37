/*
 * Header stored with the settings, holding a fixed format label, a schema number starting at 1,
 * and OS, app version and save time as free-form strings that default to empty.
 */
using System;

namespace GarbeNex.Core.Models.Settings;

public sealed class AppSettingsHeader
{
    public string Version { get; set; } = "GarbeNex Ver 6";
    public int SchemaVersion { get; set; } = 1;
    public string Os { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string LastSavedAt { get; set; } = "";
}
