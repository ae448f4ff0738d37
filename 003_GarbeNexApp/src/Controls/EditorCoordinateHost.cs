using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Utils;

namespace GarbeNex.App.Controls;

/// <summary>
/// 에디터 좌표 묶음 — 줄자·본문 좌표계가 항상 일치하도록 한 단위로 산다.
/// 줄자(<see cref="ColumnRuler"/>)가 본문(AvaloniaEdit TextEditor) 위에 얹히고,
/// 본문 좌측 여백에는 현재 행 화살표(<see cref="CurrentRowMarker"/>)가 들어간다.
/// </summary>
public sealed class EditorCoordinateHost : DockPanel
{
    public static readonly StyledProperty<CoordinateGroup> GroupProperty =
        AvaloniaProperty.Register<EditorCoordinateHost, CoordinateGroup>(nameof(Group), CoordinateGroup.FileViews);

    /// <summary>좌표 묶음 그룹.</summary>
    public CoordinateGroup Group
    {
        get => GetValue(GroupProperty);
        set => SetValue(GroupProperty, value);
    }

    internal TextEditor? Editor { get; private set; }
    internal ColumnRuler? Ruler { get; private set; }
    internal CurrentRowMarker? RowMarker { get; private set; }

    /// <summary>줄자가 차지하는 세로 공간 (0이면 줄자 숨김).</summary>
    public double RulerExtent =>
        Ruler is { IsVisible: true } r ? r.Bounds.Height : 0;

    /// <summary>줄자 표시/높이 변경 통지.</summary>
    public event System.EventHandler? RulerExtentChanged;

    public EditorCoordinateHost()
    {
        Loaded += (_, _) => EnsureParts();
    }

    internal void EnsureParts()
    {
        // The first TextEditor child is the body; with none, nothing is built and a later call can
        // try again.
        Editor ??= Children.OfType<TextEditor>().FirstOrDefault();
        if (Editor is null) return;

        // The null checks make this repeatable, so a second Loaded adds no second ruler or marker.
        if (Ruler is null)
        {
            Ruler = new ColumnRuler(Editor);
            DockPanel.SetDock(Ruler, Dock.Top);
            // Inserted first because DockPanel docks children in order and the last one fills the
            // rest, leaving the editor under the ruler.
            Children.Insert(0, Ruler);
            Ruler.PropertyChanged += (_, e) =>
            {
                // Bounds changes also cover ruler height changes, so RulerExtent readers get
                // notified.
                if (e.Property == IsVisibleProperty || e.Property == BoundsProperty)
                    RulerExtentChanged?.Invoke(this, System.EventArgs.Empty);
            };
        }

        if (RowMarker is null)
        {
            RowMarker = new CurrentRowMarker(Editor);
            // 본문 좌측 여백에 화살표를 넣는다.
            Editor.TextArea.LeftMargins.Add(RowMarker);
        }
    }
}
