/*
 * Advanced options serialized as one object: the code pages on offer, display and logging
 * switches, a binary replace range, a timeout switch and multithreading toggles. Most booleans
 * default to true. EnabledCodePages and CodePagePreset have no initializer and start as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarbeNex.Core.Models.Settings;

public sealed class AdvancedSettings
{
    public List<int> EnabledCodePages { get; set; }
    public string CodePagePreset { get; set; }

    public bool ShowProcessingTime { get; set; }
    public bool ShowFileCodePage { get; set; } = true;
    public bool ShowFileLineEnding { get; set; } = true;
    public bool MoveOldFileToTrash { get; set; } = false;
    public bool SwapStringSetLayout { get; set; }
    public bool TabKeyAcceptsTab { get; set; } = true;
    public bool OutputResultLog { get; set; } = true;
    public bool OutputConditionLog { get; set; } = true;
    public bool OutputErrorLog { get; set; } = true;
    public bool UpdateFileTimestamp { get; set; } = true;
    public bool RegexCompiled { get; set; } = true;

    /// <summary>
    /// Both ends of the range are nullable, so either one can be left unset in stored settings.
    /// </summary>
    public long? BinaryReplaceRangeStart { get; set; }

    public long? BinaryReplaceRangeEnd { get; set; }

    /// <summary>
    /// The JSON key stays binaryReplaceTimeoutEnabled, so settings files stored under that key keep
    /// loading into this property.
    /// </summary>
    [JsonPropertyName("binaryReplaceTimeoutEnabled")]
    public bool ReplaceTimeoutEnabled { get; set; } = true;

    public bool ReplaceMultiThreadEnabled { get; set; } = true;
    public bool FileListMultiThreadEnabled { get; set; } = true;
    public bool NonInquiryMultiThread { get; set; } = true;
}
