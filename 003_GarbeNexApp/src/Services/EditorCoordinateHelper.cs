/*
 * Pushes appearance settings into editor hosts. SyncCachesFrom copies the settings into
 * AppServices static fields, and Apply reads those fields to set line numbers, ruler, current-line
 * highlight, row marker and selection colors on one host. Each color is taken from a non-blank,
 * parsable override, else from a theme resource found from the host, else from a fallback chosen
 * by whether the current background is dark. Hosts and selection-only editors are held weakly, so
 * ApplyToOpenWindows can reapply to live ones and prune collected ones. SyncCachesFrom must run
 * before Apply for changed settings to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using AvaloniaEdit;
using GarbeNex.App.Controls;
using GarbeNex.App.Theming;
using GarbeNex.Core.Models.Settings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering;

namespace GarbeNex.App.Services;

/// <summary>
/// Applies shared coordinate settings to a host: the pushable overrides once
/// per settings change, and the theme accent live on each theme change.
/// </summary>
public static class EditorCoordinateHelper
{
    /// <summary>
    /// Weak references keep registration from holding a closed window's host alive; dead entries
    /// are pruned in Register and ApplyToOpenWindows.
    /// </summary>
    private static readonly List<WeakReference<EditorCoordinateHost>> _hosts = new();

    internal static IReadOnlyList<EditorCoordinateHost> KnownHosts
    {
        get
        {
            // A fresh list is built because ApplyToOpenWindows loops over this while Apply calls
            // Register, which mutates _hosts; iterating _hosts directly would fail on that change.
            var list = new List<EditorCoordinateHost>();
            foreach (var wref in _hosts)
                if (wref.TryGetTarget(out var h))
                    list.Add(h);
            return list;
        }
    }

    public static void SyncCachesFrom(AppearanceSettings? appearance)
    {
        // A null appearance leaves every cached value as it was.
        if (appearance is null) return;
        AppServices.ShowLineNumbersInFileViews = appearance.ShowLineNumbersInFileViews;
        AppServices.ShowRulerInFileViews = appearance.ShowRulerInFileViews;
        AppServices.HighlightCurrentLineInFileViews = appearance.HighlightCurrentLineInFileViews;
        AppServices.ShowLineNumbersInReplaceViews = appearance.ShowLineNumbersInReplaceViews;
        AppServices.ShowRulerInReplaceViews = appearance.ShowRulerInReplaceViews;
        AppServices.HighlightCurrentLineInReplaceViews = appearance.HighlightCurrentLineInReplaceViews;
        AppServices.LineNumberFgOverride = appearance.LineNumberFgOverride;
        AppServices.RulerBgOverride = appearance.RulerBgOverride;
        AppServices.RulerFgOverride = appearance.RulerFgOverride;
        AppServices.CoordAccentOverride = appearance.CoordAccentOverride;
        AppServices.SelectionBgOverride = appearance.SelectionBgOverride;
    }

    public static void Apply(EditorCoordinateHost host)
    {
        if (host is null) return;
        // Parts are ensured before Editor is read; if there is still no editor, the host is not
        // registered and nothing is changed.
        host.EnsureParts();
        var editor = host.Editor;
        if (editor is null) return;
        Register(host);
        // Any group other than FileViews uses the replace-view flags.
        bool fileViews = host.Group == CoordinateGroup.FileViews;
        bool showLines = fileViews ? AppServices.ShowLineNumbersInFileViews : AppServices.ShowLineNumbersInReplaceViews;
        bool showRuler = fileViews ? AppServices.ShowRulerInFileViews : AppServices.ShowRulerInReplaceViews;
        bool markRow = fileViews ? AppServices.HighlightCurrentLineInFileViews : AppServices.HighlightCurrentLineInReplaceViews;
        bool dark = ColorThemeResolver.CurrentBackgroundIsDark;
        // An override such as "#FF0000" wins; a blank or unparsable one falls to the
        // ModernColorLineNumberFg resource, then to the gray fallback.
        var lineFg = ResolveColor(host, AppServices.LineNumberFgOverride, "ModernColorLineNumberFg",
            dark ? Color.FromRgb(124, 124, 124) : Color.FromRgb(138, 138, 138));
        var rulerBg = ResolveColor(host, AppServices.RulerBgOverride, "ModernColorRulerBg",
            dark ? Color.FromRgb(43, 43, 43) : Color.FromRgb(242, 242, 242));
        var rulerFg = ResolveColor(host, AppServices.RulerFgOverride, "ModernColorRulerFg",
            dark ? Color.FromRgb(180, 180, 180) : Color.FromRgb(96, 96, 96));
        var accent = ResolveColor(host, AppServices.CoordAccentOverride, "ModernColorCoordAccent",
            dark ? Color.FromRgb(255, 179, 0) : Color.FromRgb(198, 40, 40));
        editor.ShowLineNumbers = showLines;
        editor.LineNumbersForeground = new ImmutableSolidColorBrush(lineFg);
        // Ruler and RowMarker are optional parts and are skipped when absent.
        if (host.Ruler is not null)
        {
            host.Ruler.IsVisible = showRuler;
            host.Ruler.BandColor = rulerBg;
            host.Ruler.TickColor = rulerFg;
            host.Ruler.AccentColor = accent;
            host.Ruler.InvalidateVisual();
        }
        editor.Options.HighlightCurrentLine = markRow;
        var tv = editor.TextArea.TextView;
        // The accent is reused at low opacity for the current-line fill and more opaquely for its
        // border, with dark themes getting the stronger values.
        tv.CurrentLineBackground = new ImmutableSolidColorBrush(accent, dark ? 0.10 : 0.07);
        tv.CurrentLineBorder = new Pen(new ImmutableSolidColorBrush(accent, dark ? 0.45 : 0.35));
        if (host.RowMarker is not null)
        {
            host.RowMarker.IsVisible = markRow;
            host.RowMarker.AccentColor = accent;
            host.RowMarker.InvalidateVisual();
        }
        // Selection colors resolve resources against this host, like the other colors.
        ApplySelectionColors(editor, host);
        tv.InvalidateVisual();
    }

    /// <summary>
    /// Selection colors follow the shared Selection override, sourced for the
    /// editor's own window (caller's host). Theme-aware: live edit when the
    /// user picks a color, and a one-time recolor after a theme switch.
    /// </summary>
    public static void ApplySelectionColors(TextEditor editor, Control resourceHost)
    {
        if (editor is null || resourceHost is null) return;
        bool dark = ColorThemeResolver.CurrentBackgroundIsDark;
        var bg = ResolveColor(resourceHost, AppServices.SelectionBgOverride, "ModernColorSelectionBg",
            dark ? Color.FromRgb(26, 74, 122) : Color.FromRgb(204, 230, 247));
        editor.TextArea.SelectionBrush = new ImmutableSolidColorBrush(bg);
        editor.TextArea.SelectionForeground = new ImmutableSolidColorBrush(ContrastForeground(bg));
        editor.TextArea.TextView.InvalidateVisual();
    }

    /// <summary>
    /// Pairs an editor with the control whose theme resources color it; both are weak so neither is
    /// kept alive by tracking.
    /// </summary>
    private static readonly List<(WeakReference<TextEditor> editor, WeakReference<Control> host)> _selectionOnly = new();

    /// <summary>
    /// Tracking only the selection aspect for a non-host editor (e.g. the
    /// Hosts window's TextEditor) so a theme switch can recolor it. The host
    /// is a weak ref to the editor's owning window so resources resolve
    /// against that window's theme variant.
    /// </summary>
    public static void RegisterSelectionColorsOnly(TextEditor editor, Control resourceHost)
    {
        if (editor is null || resourceHost is null) return;
        // Dead pairs are pruned first; an editor already tracked is not added again, so its first
        // resource host stays recorded even though this call applies colors with the new one.
        _selectionOnly.RemoveAll(p => !p.editor.TryGetTarget(out _) || !p.host.TryGetTarget(out _));
        if (!_selectionOnly.Any(p => p.editor.TryGetTarget(out var e) && ReferenceEquals(e, editor)))
            _selectionOnly.Add((new WeakReference<TextEditor>(editor), new WeakReference<Control>(resourceHost)));
        ApplySelectionColors(editor, resourceHost);
    }

    public static void ApplyToOpenWindows()
    {
        foreach (var host in KnownHosts)
            Apply(host);
        // Pruning runs after the loop because KnownHosts already skipped dead entries.
        _hosts.RemoveAll(w => !w.TryGetTarget(out _));
        // ToArray snapshots the pairs so the list can be pruned afterwards without disturbing
        // iteration.
        foreach (var (editorRef, hostRef) in _selectionOnly.ToArray())
        {
            if (editorRef.TryGetTarget(out var editor) && hostRef.TryGetTarget(out var control))
                ApplySelectionColors(editor, control);
        }
        _selectionOnly.RemoveAll(p => !p.editor.TryGetTarget(out _) || !p.host.TryGetTarget(out _));
    }

    private static void Register(EditorCoordinateHost host)
    {
        _hosts.RemoveAll(w => !w.TryGetTarget(out _));
        // Identity comparison makes repeated Apply calls on one host register it once.
        if (_hosts.Any(w => w.TryGetTarget(out var h) && ReferenceEquals(h, host)))
            return;
        _hosts.Add(new WeakReference<EditorCoordinateHost>(host));
    }

    private static Color ResolveColor(Control host, string? overrideHex, string tokenKey, Color fallback)
    {
        // Order is override, then theme resource for the host's actual variant, then fallback.
        if (!string.IsNullOrWhiteSpace(overrideHex) && Color.TryParse(overrideHex, out var parsed))
            return parsed;
        // Only solid-color brushes are used; any other resource type falls through to the
        // fallback.
        if (host.TryFindResource(tokenKey, host.ActualThemeVariant, out var res)
            && res is ISolidColorBrush brush)
            return brush.Color;
        return fallback;
    }

    internal static Color ContrastForeground(Color bg)
    {
        // Weighted luma in 0..1. Example: the dark fallback (26,74,122) gives about 65.1/255 ≈
        // 0.26, so white text; the light fallback (204,230,247) gives about 0.88, so near-black
        // text.
        double luma = (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) / 255.0;
        return luma > 0.5 ? Color.FromRgb(31, 31, 31) : Colors.White;
    }
}
