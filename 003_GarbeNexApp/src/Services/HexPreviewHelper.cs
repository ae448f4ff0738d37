/*
 * Styles an AvaloniaHex editor: ApplyFont sets a monospace font chain and a size, while
 * ApplyColors binds column, selection and header colors to theme resources once per editor. After
 * binding, and again whenever a column's foreground or header foreground later changes, the two
 * reflected private Column fields are nulled and the view's visual lines and layers are
 * invalidated so the new colors get redrawn. A weak table records which editors are already bound.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaHex;
using AvaloniaHex.Editing;
using AvaloniaHex.Rendering;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GarbeNex.App.Services;

/// <summary>
/// AvaloniaHex バイナリエディタの見た目を和文エディタ環境に合わせるヘルパー。
/// </summary>
internal static class HexPreviewHelper
{
    /// <summary>
    /// バイナリエディタのフォントとフォントサイズを設定する。
    /// </summary>
    public static void ApplyFont(HexEditor editor, int previewFontSize)
    {
        if (editor is null)
        {
            return;
        }

        editor.HexView.FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo, Noto Sans Mono CJK JP, DejaVu Sans Mono, monospace");
        // A size of 0 or below becomes 1, e.g. -3 gives 1.
        editor.HexView.FontSize = Math.Max(1, previewFontSize);
    }

    /// <summary>
    /// HexEditor の各列・各レイヤーにテーマリソースの配色を適用する。
    /// </summary>
    public static void ApplyColors(HexEditor editor)
    {
        if (editor is null)
        {
            return;
        }

        // Editors already recorded are skipped, so repeated calls add no second set of bindings.
        if (_colorBound.TryGetValue(editor, out var _))
        {
            return;
        }

        foreach (var column in editor.Columns)
        {
            // Removing before adding keeps a single handler per column even if this loop runs
            // again for the same column.
            column.PropertyChanged -= OnColumnColorChanged;
            column.PropertyChanged += OnColumnColorChanged;
        }

        var textFg = editor.GetResourceObservable("ModernColorText");
        var primaryFg = editor.GetResourceObservable("ModernColorPrimary");
        // Set only when at least one column exists; an editor with no columns is not recorded and
        // is processed again on a later call.
        var bound = false;
        foreach (var column in editor.Columns)
        {
            // The offset column's text uses the primary color, every other column the text color.
            column.Bind(Column.ForegroundProperty, column is OffsetColumn ? primaryFg : textFg);
            column.Bind(Column.HeaderForegroundProperty, primaryFg);
            bound = true;
        }

        var selectionBg = editor.GetResourceObservable("ModernColorSelectionBg");
        var surfaceBg = editor.GetResourceObservable("ModernColorSurface");
        foreach (var layer in editor.HexView.Layers)
        {
            if (layer is SelectionLayer selection)
            {
                selection.Bind(SelectionLayer.PrimarySelectionBackgroundProperty, selectionBg);
                selection.Bind(SelectionLayer.SecondarySelectionBackgroundProperty, selectionBg);
                // Selection borders are cleared so only the background marks the selection.
                selection.SetValue(SelectionLayer.PrimarySelectionBorderProperty, null);
                selection.SetValue(SelectionLayer.SecondarySelectionBorderProperty, null);
            }
            else if (layer is HeaderLayer header)
            {
                header.Bind(HeaderLayer.HeaderBackgroundProperty, surfaceBg);
            }
        }

        if (bound)
        {
            _colorBound.Add(editor, _boundMarker);
        }

        foreach (var column in editor.Columns)
        {
            ResetRunPropertiesCache(column);
        }

        RefreshAfterColorChange(editor.HexView);
    }

    /// <summary>
    /// Keys are held weakly, so a recorded editor can still be collected; the value is only a
    /// shared marker.
    /// </summary>
    private static readonly ConditionalWeakTable<HexEditor, object> _colorBound = new();
    private static readonly object _boundMarker = new();

    private static readonly FieldInfo? _textRunPropsField =
        typeof(Column).GetField("_textRunProperties", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly FieldInfo? _headerRunPropsField =
        typeof(Column).GetField("_headerRunProperties", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static void ResetRunPropertiesCache(Column column)
    {
        try
        {
            // A field not found by reflection leaves its FieldInfo null and is skipped; any
            // exception from SetValue is swallowed.
            _textRunPropsField?.SetValue(column, null);
            _headerRunPropsField?.SetValue(column, null);
        }
        catch
        {
        }
    }

    private static void OnColumnColorChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (sender is not Column column)
        {
            return;
        }

        // Changes to other column properties trigger no reset or redraw.
        if (e.Property != Column.ForegroundProperty && e.Property != Column.HeaderForegroundProperty)
        {
            return;
        }

        ResetRunPropertiesCache(column);
        RefreshAfterColorChange(column.HexView);
    }

    private static void RefreshAfterColorChange(HexView? view)
    {
        if (view is null)
        {
            return;
        }

        view.InvalidateVisualLines();
        foreach (var layer in view.Layers)
        {
            layer.InvalidateVisual();
        }
    }
}
