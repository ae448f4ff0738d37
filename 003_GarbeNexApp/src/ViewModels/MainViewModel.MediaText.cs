/*
 * Holds the rows of a media metadata edit window and turns edited rows into a metadata patch. Load
 * probes the file, inspects its editability and reads its metadata through MediaMetadataService.
 * The constructor then makes one row for each field that MediaFieldMap reports as available for
 * the container, and seeds both InitialValue and Value with the displayed text. A row counts as
 * changed when its Value differs from InitialValue. BuildSaveMetadata copies only changed rows
 * into a fresh MediaMetadata, parsing dates, locations, keywords and track or disc text, and stops
 * at the first parse failure. SaveCore then writes the patch through MediaReplacer's serialized
 * runner.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeNex.App.Localization;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;

namespace GarbeNex.App.ViewModels;

public sealed partial class MediaEditFieldRow : ObservableObject
{
    public required MediaField Field { get; init; }
    public required string Label { get; init; }         // localized column label
    public required string InitialValue { get; init; }
    public required bool IsMultiline { get; init; }
    /// <summary>
    /// Multiline rows ask for at least three text lines, and single-line rows for one.
    /// </summary>
    public int MinLinesForRow => !IsMultiline ? 1 : 3;

    // 1行項目は行の縦中央に置く
    public VerticalAlignment ContentVAlign => !IsMultiline ? VerticalAlignment.Center : VerticalAlignment.Top;

    public required bool IsEditable { get; init; }
    public required string DisabledHint { get; init; }

    [ObservableProperty] private string _value = string.Empty;

    /// <summary>
    /// The comparison is ordinal, so edits that change only case or whitespace still count as
    /// changes.
    /// </summary>
    public bool IsChanged => !string.Equals(Value, InitialValue, StringComparison.Ordinal);
}

public sealed partial class MediaEditViewModel : ObservableObject
{
    public string FilePath { get; }
    public MediaContainerType Container { get; }
    public ObservableCollection<MediaEditFieldRow> Rows { get; }
    public MediaProbeResult Probe { get; }

    public string WindowTitle => string.Format(Loc.Instance["MediaEditWindow.Title.Format"], Path.GetFileName(FilePath));

    public string FileSizeText
    {
        get
        {
            // Any failure reading the size, such as a missing file, gives empty text; N0 groups
            // digits in the current culture, for example 1234567 as "1,234,567".
            try
            {
                var s = Loc.Instance["MediaEditWindow.FileSize.Format"];
                var n = new FileInfo(FilePath).Length;
                return string.Format(s, n.ToString("N0"));
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// This is recomputed over all rows on each read.
    /// </summary>
    public bool HasChanges => Rows.Any(r => r.IsChanged);

    public MediaEditability Editability { get; }
    /// <summary>
    /// Saving depends only on file-level editability, not on whether any row has changed.
    /// </summary>
    public bool CanSave => Editability.CanEditFile;
    public bool IsFileNotEditable => !Editability.CanEditFile;
    public string FileNotEditableReason => Editability.FileReason ?? string.Empty;

    /// <summary>
    /// Only Comment and Description are treated as allowing line breaks.
    /// </summary>
    private static bool SupportsNewline(MediaField field) => field is MediaField.Comment
        or MediaField.Description;

    internal MediaEditViewModel(string filePath, MediaProbeResult probe, MediaMetadata meta,
        MediaEditability? editability = null)
    {
        Rows = new ObservableCollection<MediaEditFieldRow>();
        FilePath = filePath;
        Probe = probe;
        Container = probe.Container;
        // A null editability is treated as fully editable.
        Editability = editability ?? MediaEditability.Editable;

        var loc = Loc.Instance;
        foreach (var field in MediaFieldMap.AllFields)
        {
            // Fields the container does not support get no row, so they can never be part of a
            // saved patch.
            if (!MediaFieldMap.IsAvailable(probe.Container, field))
                continue;

            var text = GetDisplayText(meta, field);
            var row = new MediaEditFieldRow
            {
                Field = field,
                Label = loc[$"OptionWindow.TabMediaField{field}.Content"],
                InitialValue = text,
                IsMultiline = SupportsNewline(field) || text.Length >= 50,
                IsEditable = Editability.IsFieldEditable(field),
                DisabledHint = Editability.IsFieldEditable(field) ? string.Empty : Editability.GetFieldReason(field) ?? string.Empty,
                Value = text,
            };
            Rows.Add(row);
        }
    }

    // -- Load / save -------------------------------------------------------

    public static MediaEditViewModel Load(string filePath)
    {
        var svc = new MediaMetadataService();
        // The probe supplies the container that decides which rows the constructor builds.
        var probe = svc.Probe(filePath);
        var editability = svc.InspectEditability(filePath);
        var meta = svc.Read(filePath);
        return new MediaEditViewModel(filePath, probe, meta, editability);
    }

    /// <summary>
    /// Null values map to empty text, and keywords are joined with "; ", so ["a","b"] shows as "a;
    /// b", which BuildSaveMetadata can split back on ';' or ','.
    /// </summary>
    internal static string GetDisplayText(MediaMetadata meta, MediaField field) => field switch
    {
        MediaField.Title => meta.Title ?? "",
        MediaField.Comment => meta.Comment ?? "",
        MediaField.Author => meta.Author ?? "",
        MediaField.DateTaken => MediaDateFormat.ToText(meta.DateTaken) ?? "",
        MediaField.Copyright => meta.Copyright ?? "",
        MediaField.Description => meta.Description ?? "",
        MediaField.Keywords => meta.Keywords.Count == 0 ? "" : string.Join("; ", meta.Keywords),
        MediaField.Location => MediaGeoFormat.ToText(meta.Location) ?? "",
        MediaField.Album => meta.Album ?? "",
        MediaField.AlbumArtist => meta.AlbumArtist ?? "",
        MediaField.Genre => meta.Genre ?? "",
        MediaField.Composer => meta.Composer ?? "",
        MediaField.Track => meta.Track ?? "",
        MediaField.Disc => meta.Disc ?? "",
        MediaField.CameraMake => meta.CameraMake ?? "",
        MediaField.CameraModel => meta.CameraModel ?? "",
        MediaField.CameraSerial => meta.CameraSerial ?? "",
        MediaField.Software => meta.Software ?? "",
        MediaField.PlaceCity => meta.PlaceCity ?? "",
        MediaField.PlaceCountry => meta.PlaceCountry ?? "",
        _ => "",
    };

    // -- Save --------------------------------------------------------------

    // Builds the per-field-replacement patch from the changed rows.
    // Returns (metadata, error). error != null means nothing should be written.
    public (MediaMetadata? metadata, string? error) BuildSaveMetadata()
    {
        var loc = Loc.Instance;
        // The patch starts empty, and each changed row sets only its own field on it.
        var meta = new MediaMetadata();

        foreach (var row in Rows)
        {
            if (!row.IsChanged) continue;

            var raw = row.Value;

            switch (row.Field)
            {
                case MediaField.DateTaken:
                    if (!MediaDateFormat.TryParse(raw, out var dt))
                        return (null, string.Format(loc["MediaEditWindow.FieldParseError.Format"], row.Label));
                    meta.DateTaken = dt;
                    break;

                case MediaField.Location:
                    // Whitespace-only text clears the location and also sets RemoveLocation, a
                    // separate flag from a null Location.
                    if (raw.Trim().Length == 0)
                    {
                        meta.Location = null;
                        meta.RemoveLocation = true;
                    }
                    else if (MediaGeoFormat.TryParse(raw, out var g))
                    {
                        meta.Location = g;
                    }
                    else
                    {
                        return (null, string.Format(loc["MediaEditWindow.FieldParseError.Format"], row.Label));
                    }
                    break;

                case MediaField.Keywords:
                    // Keywords are split on semicolons or commas, trimmed, and empty entries
                    // dropped, so " a, b;;c " becomes [a, b, c]; when nothing remains,
                    // RemoveKeywords is set instead.
                    var parts = raw.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    if (parts.Count == 0)
                    {
                        meta.RemoveKeywords = true;
                    }
                    else
                    {
                        meta.Keywords.Clear();
                        meta.Keywords.AddRange(parts);
                    }
                    break;

                case MediaField.Track or MediaField.Disc:
                    // Empty track or disc text skips validation and is stored as an empty string.
                    if (raw.Length > 0 && !IsValidTrackText(raw))
                        return (null, string.Format(loc["MediaEditWindow.FieldParseError.Format"], row.Label));
                    SetPlainField(meta, row.Field, raw);
                    break;

                default:
                    // Fields that SetPlainField does not list are left unset on the patch.
                    SetPlainField(meta, row.Field, raw);
                    break;
            }
        }

        return (meta, null);
    }

    private static void SetPlainField(MediaMetadata meta, MediaField field, string value)
    {
        switch (field)
        {
            case MediaField.Title: meta.Title = value; break;
            case MediaField.Comment: meta.Comment = value; break;
            case MediaField.Author: meta.Author = value; break;
            case MediaField.Copyright: meta.Copyright = value; break;
            case MediaField.Description: meta.Description = value; break;
            case MediaField.Album: meta.Album = value; break;
            case MediaField.AlbumArtist: meta.AlbumArtist = value; break;
            case MediaField.Genre: meta.Genre = value; break;
            case MediaField.Composer: meta.Composer = value; break;
            case MediaField.Track: meta.Track = value; break;
            case MediaField.Disc: meta.Disc = value; break;
            case MediaField.CameraMake: meta.CameraMake = value; break;
            case MediaField.CameraModel: meta.CameraModel = value; break;
            case MediaField.CameraSerial: meta.CameraSerial = value; break;
            case MediaField.Software: meta.Software = value; break;
            case MediaField.PlaceCity: meta.PlaceCity = value; break;
            case MediaField.PlaceCountry: meta.PlaceCountry = value; break;
        }
    }

    // Applies the patch under the same serialization that drives the MediaReplacer batch path.
    public void SaveCore(MediaMetadata meta, ReplaceOptions options)
    {
        // The write runs inside MediaReplacer.RunSerialized with this file's path and container;
        // meta is expected to come from BuildSaveMetadata with a null error.
        MediaReplacer.RunSerialized(() =>
            MediaReplacer.WriteWithVbCompat(FilePath, Container, meta, options));
    }
}
