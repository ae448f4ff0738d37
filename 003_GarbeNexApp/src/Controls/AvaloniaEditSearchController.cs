using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using GarbeNex.Core.Engine;

namespace GarbeNex.App.Controls;

/// <summary>
/// TextEditor 1 つ分の検索。入力欄・次/前へ・Esc で閉じる操作は AvaloniaEdit の
/// <see cref="SearchPanel"/> に任せ、一致の探索は <see cref="TextSearcher"/>、
/// 一致の背景色 (現在の一致は別色) は <see cref="AvaloniaEditSearchRenderer"/> が受け持つ。
/// </summary>
public sealed class AvaloniaEditSearchController
{
    private readonly TextEditor _editor;
    private readonly AvaloniaEditSearchRenderer _renderer = new()
    {
        MatchBrush = new ImmutableSolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xD7, 0x00)),
        CurrentMatchBrush = new ImmutableSolidColorBrush(Color.FromArgb(0xAA, 0xFF, 0x8C, 0x00)),
    };
    private SearchPanel? _panel;
    private IReadOnlyList<TextMatchRange> _matches = Array.Empty<TextMatchRange>();

    public AvaloniaEditSearchController(TextEditor editor)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
    }

    /// <summary>検索パネルと一致の強調をエディタに付ける。2 度目の呼び出しは何もしない。</summary>
    public void Attach()
    {
        if (_panel is not null) return;
        _panel = SearchPanel.Install(_editor);
        // 一致の色は自前の描画で付けるので、パネル側の強調は透明にする。
        _panel.SetSearchResultsBrush(Brushes.Transparent);
        _panel.SearchOptionsChanged += OnSearchOptionsChanged;
        _panel.AttachedToVisualTree += OnPanelVisibilityChanged;
        _panel.DetachedFromVisualTree += OnPanelVisibilityChanged;
        _editor.TextArea.TextView.BackgroundRenderers.Add(_renderer);
        _editor.TextChanged += OnEditorTextChanged;
        _editor.TextArea.Caret.PositionChanged += OnCaretPositionChanged;
    }

    /// <summary>パネルと強調を外し、購読を解く。</summary>
    public void Detach()
    {
        if (_panel is null) return;
        _editor.TextChanged -= OnEditorTextChanged;
        _editor.TextArea.Caret.PositionChanged -= OnCaretPositionChanged;
        _editor.TextArea.TextView.BackgroundRenderers.Remove(_renderer);
        _panel.SearchOptionsChanged -= OnSearchOptionsChanged;
        _panel.AttachedToVisualTree -= OnPanelVisibilityChanged;
        _panel.DetachedFromVisualTree -= OnPanelVisibilityChanged;
        _panel.Uninstall();
        _panel = null;
        _matches = Array.Empty<TextMatchRange>();
        _renderer.Clear();
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    /// <summary>
    /// 検索パネルを開いて入力欄にフォーカスする。1 行内の選択があればそれを検索語にする。
    /// </summary>
    public void OpenPanel()
    {
        if (_panel is null) Attach();
        var panel = _panel!;
        var selected = _editor.SelectedText;
        if (!string.IsNullOrEmpty(selected) && selected.IndexOfAny(new[] { '\r', '\n' }) < 0)
            panel.SearchPattern = selected;
        panel.Open();
        // 開いた直後はテンプレート (入力欄) がまだ無いので、作らせてからフォーカスする。
        panel.ApplyTemplate();
        panel.Reactivate();
        Rerun(_editor.Text ?? string.Empty);
    }

    /// <summary>
    /// <paramref name="text"/> (エディタの現在の文) でいまの検索語と条件の一致を探し直し、強調を描き直す。
    /// パネルが閉じているか検索語が空なら強調を消す。
    /// </summary>
    public void Rerun(string text)
    {
        var panel = _panel;
        if (panel is null || !panel.IsOpened || string.IsNullOrEmpty(panel.SearchPattern))
        {
            _matches = Array.Empty<TextMatchRange>();
        }
        else
        {
            _matches = TextSearcher.FindAll(
                text ?? string.Empty,
                panel.SearchPattern,
                panel.MatchCase,
                panel.WholeWords,
                panel.UseRegex,
                out _);
        }
        UpdateRenderer();
    }

    private void OnSearchOptionsChanged(object? sender, SearchOptionsChangedEventArgs e)
        => Rerun(_editor.Text ?? string.Empty);

    private void OnPanelVisibilityChanged(object? sender, EventArgs e)
        => Rerun(_editor.Text ?? string.Empty);

    private void OnEditorTextChanged(object? sender, EventArgs e)
    {
        if (_panel is { IsOpened: true })
            Rerun(_editor.Text ?? string.Empty);
    }

    private void OnCaretPositionChanged(object? sender, EventArgs e)
    {
        if (_matches.Count > 0)
            UpdateRenderer();
    }

    /// <summary>
    /// 現在の一致 = パネルの次/前へで選択された一致 (選択範囲と同じ範囲)。無ければ -1。
    /// </summary>
    private void UpdateRenderer()
    {
        int current = -1;
        int selStart = _editor.SelectionStart;
        int selLength = _editor.SelectionLength;
        for (int i = 0; i < _matches.Count; i++)
        {
            if (_matches[i].Start == selStart && _matches[i].Length == selLength)
            {
                current = i;
                break;
            }
        }
        _renderer.SetMatches(_matches, current);
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }
}
