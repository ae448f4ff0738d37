/*
 * Makes AvaloniaEdit editors show whitespace markers and treat the end-of-line marker sequences
 * ↵+CR+LF, ↓+LF and ←+CR as single units for caret moves and deletion. RegisterAndApply installs
 * the marker generator and a coloring transformer, applies the display flags from AppServices, and
 * records the editor weakly in a registry. NotifyAllEditorsRedraw later walks that registry to
 * reapply the flags, reload text from each entry's source and redraw. The Attach methods add caret
 * correction, a double-click guard and key handling, each at most once per editor, tracked in weak
 * tables whose entries disappear with the editor. Editors registered as samples show all markers
 * regardless of the flags.
 */
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GarbeNex.App.Services
{
    /// <summary>
    /// AvaloniaEdit の MarkerElementGenerator を TextEditor 上で動作させるためのヘルパー。
    /// 標準では TextEditor が自動で MarkerElementGenerator を組み込まないため、本ヘルパーが代行する。
    /// 各エディタのインスタンスに対して 1 度だけ Generator を登録し、Register/Unregister を提供する。
    /// </summary>
    public static class AvaloniaEditMarkerHelper
    {
        /// <summary>
        /// Holds the editor through a weak reference so the static registry never keeps a closed
        /// editor alive; TextSource, when set, supplies the text to reload on a redraw.
        /// </summary>
        private sealed class EditorEntry
        {
            public WeakReference<TextEditor> EditorRef { get; }
            public Func<string>? TextSource { get; }
            public EditorEntry(TextEditor editor, Func<string>? textSource)
            {
                EditorRef = new WeakReference<TextEditor>(editor);
                TextSource = textSource;
            }
        }

        /// <summary>
        /// Registry walked by NotifyAllEditorsRedraw; entries whose editor has been collected are
        /// pruned on each registration and after each redraw pass.
        /// </summary>
        private static readonly List<EditorEntry> _editors = new List<EditorEntry>();

        /// <summary>
        /// Only membership matters here: an editor present in this table is treated as a sample and
        /// shows every marker kind.
        /// </summary>
        private static readonly ConditionalWeakTable<TextEditor, object> _sampleEditors =
            new ConditionalWeakTable<TextEditor, object>();

        private static readonly object SampleEditorMark = new object();

        private static bool IsSampleEditor(TextEditor editor) => _sampleEditors.TryGetValue(editor, out _);

        /// <summary>
        /// The attachment tables below record that a handler set was added to an editor, so
        /// repeated Attach calls do not stack handlers.
        /// </summary>
        private static readonly ConditionalWeakTable<TextEditor, object> _keyHandlerAttached =
            new ConditionalWeakTable<TextEditor, object>();

        private static readonly ConditionalWeakTable<TextEditor, object> _caretCorrectionAttached =
            new ConditionalWeakTable<TextEditor, object>();

        /// <summary>
        /// Keeps each editor's caret tracker alive exactly as long as the editor itself.
        /// </summary>
        private static readonly ConditionalWeakTable<TextEditor, CaretTracker> _caretTrackers =
            new ConditionalWeakTable<TextEditor, CaretTracker>();

        private static readonly ConditionalWeakTable<TextEditor, object> _dblClickGuardAttached =
            new ConditionalWeakTable<TextEditor, object>();

        /// <summary>サンプル表示用として MarkerElementGenerator を Editor に登録 (マーカーは常に表示).</summary>
        public static void RegisterAndApplyAsSample(TextEditor editor, Func<string>? textSource = null)
        {
            if (editor == null) return;
            // AddOrUpdate lets the same editor be marked twice without error; the mark has to
            // exist before RegisterAndApply, because ApplyMarkerOptions reads it.
            _sampleEditors.AddOrUpdate(editor, SampleEditorMark);
            RegisterAndApply(editor, textSource);
        }

        /// <summary>MarkerElementGenerator を Editor に登録 (任意の textSource で再描画トリガ).</summary>
        public static void RegisterAndApply(TextEditor editor, Func<string>? textSource = null)
        {
            if (editor == null) return;

            MarkerElementGenerator.GetOrAdd(editor);

            AddMarkerColoringIfMissing(editor);
            ApplyMarkerOptions(editor);
            // Options are applied before the editor enters the registry, so the editor is
            // configured even if no later redraw pass happens.
            CleanupAndAdd(editor, textSource);
        }

        private static void AddMarkerColoringIfMissing(TextEditor editor)
        {
            // If the text view is not available yet, no transformer is added and the method simply
            // returns.
            var list = editor.TextArea?.TextView?.LineTransformers;
            if (list == null) return;
            // The scan stops repeated registration from stacking several coloring transformers on
            // one text view.
            foreach (var t in list)
                if (t is MarkerColoringTransformer)
                    return;
            list.Add(new MarkerColoringTransformer());
        }

        /// <summary>指定エディタの登録を解除 (Generator は残す).</summary>
        public static void Unregister(TextEditor editor)
        {
            if (editor == null) return;
            // One pass removes the given editor and any entries whose editor has been collected;
            // the generator and transformer stay installed on the editor.
            _editors.RemoveAll(e => !e.EditorRef.TryGetTarget(out var t) || ReferenceEquals(t, editor));
        }

        /// <summary>全エディタの登録を解除する (メインウインドウを閉じる時)。弱参照表は編集器と共に消えるので触らない。</summary>
        public static void FullReset() => _editors.Clear();

        /// <summary>現在の <see cref="AppServices.ShowHalfWidthSpacesEnabled"/> 等のフラグに基づき、全登録エディタへマーカーオプションを再適用し再描画する。</summary>
        public static void NotifyAllEditorsRedraw()
        {
            // Setting editor.Text can raise editor events, but it does not touch this list, so
            // enumerating it here stays valid.
            foreach (var entry in _editors)
            {
                if (entry.EditorRef.TryGetTarget(out var editor))
                {
                    ApplyMarkerOptions(editor);
                    if (entry.TextSource != null)
                    {
                        // The source's text replaces the whole document, with null read as empty;
                        // a throwing source is ignored so the remaining editors are still
                        // refreshed.
                        try { editor.Text = entry.TextSource() ?? string.Empty; }
                        catch { /* ignored */ }
                    }
                    editor.TextArea?.TextView?.Redraw();
                }
            }
            // Dead entries are pruned after the loop because removing from a List while it is
            // being enumerated would throw.
            _editors.RemoveAll(e => !e.EditorRef.TryGetTarget(out _));
        }

        /// <summary>
        /// AvaloniaEdit のキャレット移動を marker-aware 補正する。
        /// キャレットが行末マーカー (U+21B5 / U+2193 / U+2190) と後続の CR/LF の間に止まった場合、
        /// 右矢印キーによる前進ならマーカー並びの後ろへ、それ以外ならマーカーの前へ CaretOffset を移す。
        /// 右矢印キーかどうかは <see cref="CaretTracker.LastWasRightArrow"/> で区別する。
        /// </summary>
        public static void AttachMarkerAwareCaretCorrection(TextEditor editor)
        {
            if (editor == null) return;
            // The editor is marked as attached before the caret check below, so an editor without
            // a caret is not retried by later calls.
            if (_caretCorrectionAttached.TryGetValue(editor, out _)) return;
            _caretCorrectionAttached.Add(editor, new object());

            // Seeding LastCaret with the current offset makes the first movement delta relative to
            // the real starting position.
            var tracker = new CaretTracker { LastCaret = editor.CaretOffset };
            _caretTrackers.Add(editor, tracker);

            if (editor.TextArea?.Caret == null) return;

            // Tunnel routing with handled events included sets the flag before the text area acts
            // on the key, even if another handler already handled it; any key other than Right
            // clears it.
            editor.TextArea.AddHandler(InputElement.KeyDownEvent, (s, e) => tracker.LastWasRightArrow = e.Key == Key.Right, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
            // Clicks and typed text also clear the flag, so a caret placed after a marker by the
            // mouse or by typing is moved back in front of the marker.
            editor.TextArea.AddHandler(InputElement.PointerPressedEvent, (s, e) => tracker.LastWasRightArrow = false, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
            editor.TextArea.AddHandler(InputElement.PointerReleasedEvent, (s, e) => tracker.LastWasRightArrow = false, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
            editor.TextArea.AddHandler(InputElement.TextInputEvent, (s, e) => tracker.LastWasRightArrow = false, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);

            editor.TextArea.Caret.PositionChanged += (s, e) =>
            {
                // Suppress is set while this handler moves the caret itself, which stops the
                // resulting PositionChanged from correcting its own correction.
                if (tracker.Suppress) return;
                int newCaret = editor.CaretOffset;
                var text = editor.Text ?? string.Empty;
                // Offset 0 has no preceding character and an offset beyond the text is stale, so
                // only the last position is recorded.
                if (newCaret < 1 || newCaret > text.Length)
                {
                    tracker.LastCaret = newCaret;
                    return;
                }
                char ch = text[newCaret - 1];
                bool isMarker = ch == '↵' || ch == '↓' || ch == '←';
                // Despite its name, this flag is true when the character after the caret is CR or
                // LF, meaning the caret sits between a marker and its line break.
                bool followedByMarker = newCaret < text.Length
                    && (text[newCaret] == '\r' || text[newCaret] == '\n');
                if (isMarker && followedByMarker)
                {
                    int delta = newCaret - tracker.LastCaret;
                    // A move counts as forward only when the last input was Right and the caret
                    // offset grew.
                    bool wasForward = tracker.LastWasRightArrow && delta > 0;
                    tracker.Suppress = true;
                    try
                    {
                        if (wasForward)
                        {
                            // In "a↵\r\nb" a forward move that stops at offset 2, between ↵ and
                            // CR, adds 2 and lands at 4 before "b"; after ↓ or ← only one break
                            // character follows, so 1 is added, and the result is clamped to the
                            // text length.
                            int add = (ch == '↵') ? 2 : 1;
                            editor.CaretOffset = Math.Min(newCaret + add, text.Length);
                        }
                        else
                        {
                            // Any other arrival between marker and break puts the caret before the
                            // marker, for example from 2 back to 1 in "a↵\r\nb".
                            editor.CaretOffset = newCaret - 1;
                        }
                    }
                    catch { /* 安全側 */ }
                    finally { tracker.Suppress = false; }
                }
                // The corrected offset is stored, so the next delta is measured from where the
                // caret really ended up.
                tracker.LastCaret = editor.CaretOffset;
            };
        }

        /// <summary>
        /// Mutable state shared by the input handlers and the caret handler of one editor.
        /// </summary>
        private sealed class CaretTracker
        {
            public int  LastCaret;
            public bool Suppress;
            public bool LastWasRightArrow;
        }

        // ------------------------------------------------------------------
        // Double-click marker-aware guard
        // (AvaloniaEdit の既定 DoubleClick 動作で marker 1 文字だけが選択される現象を抑止)
        // ------------------------------------------------------------------

        /// <summary>
        /// 選択範囲が行末マーカー 1 文字だけの場合、選択を解除してキャレットをそのマーカーの位置に置く。
        /// 置き換えた場合は true を返す。
        /// </summary>
        public static bool TrySuppressMarkerOnlySelection(TextEditor editor)
        {
            var ta = editor?.TextArea;
            // An empty selection or none at all leaves the editor unchanged and reports false.
            if (ta?.Selection == null || ta.Selection.IsEmpty) return false;
            var seg = ta.Selection.SurroundingSegment;
            // Only a one-character selection can be a lone marker; longer selections are left as
            // they are.
            if (seg == null || seg.Length != 1) return false;
            var text = editor.Text ?? string.Empty;
            // The offset is checked against the current text in case the selection is stale.
            if (seg.Offset < 0 || seg.Offset >= text.Length) return false;
            char ch = text[seg.Offset];
            if (ch != '↵' && ch != '↓' && ch != '←') return false;
            ta.ClearSelection();
            // The caret goes to the marker's own offset, which is in front of the marker.
            editor.CaretOffset = seg.Offset;
            return true;
        }

        public static void AttachMarkerAwareDoubleClickGuard(TextEditor editor)
        {
            if (editor == null) return;
            if (_dblClickGuardAttached.TryGetValue(editor, out _)) return;
            _dblClickGuardAttached.Add(editor, new object());

            var ta = editor.TextArea;
            if (ta == null) return;
            // Handled events are included because the editor's own click handling may already have
            // marked the press handled.
            ta.AddHandler(InputElement.PointerPressedEvent, (s, e) =>
            {
                // ClickCount of 2 or more covers double and triple clicks; single clicks are
                // ignored.
                if (e.ClickCount < 2) return;
                TrySuppressMarkerOnlySelection(editor);
            }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        }

        /// <summary>
        /// AvaloniaEdit テキストエディタ上で InsertedNewlineMarker (↵+CR+LF) / PreservedNewlineMarker (↓+LF) /
        /// PreservedReturnMarker (←+CR) を "1 つの不可分オブジェクト" として扱うためのキーのフック。
        ///
        /// ・Delete キー / BackSpace キー 押下時、対象がマーカー並びと一致する場合はマーカー全体を
        ///   Document から削除し、標準の 1 文字削除処理は呼ばない。
        /// ・ReadOnlySectionProvider がある場合、削除予定範囲全体が deletable でないと marker を消さない。
        /// ・左右矢印キーではマーカー並びを 1 文字分としてキャレットを移動する。
        /// </summary>
        public static void AttachMarkerAwareKeyHandling(TextEditor editor)
        {
            if (editor == null) return;
            if (_keyHandlerAttached.TryGetValue(editor, out _)) return;
            _keyHandlerAttached.Add(editor, new object());
            // Tunnel routing on the outer editor lets this run before the text area processes the
            // key; with handled events excluded, a key already claimed by an earlier handler is
            // left alone.
            editor.AddHandler(InputElement.KeyDownEvent, OnEditorKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        /// <summary>指定範囲の文字列を削除。ReadOnlySectionProvider で編集不可な部分があれば何もしない。</summary>
        private static void RemoveIfEditable(TextEditor editor, int offset, int length)
        {
            // The method sums the lengths of the deletable parts of the range and deletes only if
            // they cover all of it; if a provider allows only 2 of a 3-character marker, nothing
            // is removed.
            var provider = editor.TextArea?.ReadOnlySectionProvider;
            if (provider != null)
            {
                int editableLen = 0;
                foreach (var seg in provider.GetDeletableSegments(new TextSegment { StartOffset = offset, Length = length }))
                    editableLen += seg.Length;
                // Callers set Handled whether or not the removal happened, so a protected marker
                // stays and the key has no effect.
                if (editableLen != length) return;
            }
            editor.Document.Remove(offset, length);
        }

        private static void OnEditorKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not TextEditor editor)
                return;
            if (editor.Document is null)
                return;
            // With a selection active, the editor's normal deletion and movement apply.
            if (editor.SelectionLength > 0)
                return;

            var doc = editor.Document;
            int caret = editor.CaretOffset;
            // The whole text is read once, and every index below is checked against its length
            // before use.
            string text = doc.Text;

            if (e.Key == Key.Delete)
            {
                // 読み取り専用なら何もしない
                if (editor.IsReadOnly)
                    return;
                if (caret >= text.Length)
                    return;
                char curr = text[caret];
                // With the caret before "↵\r\n", Delete removes all three characters at once
                // instead of the marker alone.
                if (curr == '↵' && caret + 2 < text.Length && text[caret + 1] == '\r' && text[caret + 2] == '\n')
                {
                    RemoveIfEditable(editor, caret, 3);
                    e.Handled = true;
                    return;
                }
                if (curr == '↓' && caret + 1 < text.Length && text[caret + 1] == '\n')
                {
                    RemoveIfEditable(editor, caret, 2);
                    e.Handled = true;
                    return;
                }
                if (curr == '←' && caret + 1 < text.Length && text[caret + 1] == '\r')
                {
                    RemoveIfEditable(editor, caret, 2);
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Back)
            {
                if (editor.IsReadOnly)
                    return;
                // At offset 0 there is nothing before the caret, so standard handling applies.
                if (caret == 0)
                    return;
                char prev = text[caret - 1];
                // Backspace after LF first tries the three-character ↵ CR LF form, then the
                // two-character ↓ LF form.
                if (prev == '\n')
                {
                    if (caret >= 3 && text[caret - 2] == '\r' && text[caret - 3] == '↵')
                    {
                        RemoveIfEditable(editor, caret - 3, 3);
                        e.Handled = true;
                        return;
                    }
                    if (caret >= 2 && text[caret - 2] == '↓')
                    {
                        RemoveIfEditable(editor, caret - 2, 2);
                        e.Handled = true;
                        return;
                    }
                }
                else if (prev == '\r')
                {
                    if (caret >= 2 && text[caret - 2] == '←')
                    {
                        RemoveIfEditable(editor, caret - 2, 2);
                        e.Handled = true;
                        return;
                    }
                }
            }
            else if (e.Key == Key.Right)
            {
                // Right at offset 0 has no preceding marker and at the end has no break to skip,
                // so default handling applies.
                if (caret == 0 || caret >= text.Length)
                    return;
                char prev = text[caret - 1];
                // This catches a caret between ↵ and CR LF: in "a↵\r\nb" offset 2 jumps to 4, so
                // the break is passed in one step.
                if (prev == '↵' && caret + 1 < text.Length && text[caret] == '\r' && text[caret + 1] == '\n')
                {
                    editor.CaretOffset = caret + 2;
                    e.Handled = true;
                    return;
                }
                // caret is below the text length here, so text[caret] is in range.
                if (prev == '↓' && text[caret] == '\n')
                {
                    editor.CaretOffset = caret + 1;
                    e.Handled = true;
                    return;
                }
                if (prev == '←' && text[caret] == '\r')
                {
                    editor.CaretOffset = caret + 1;
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Left)
            {
                // Every marker form is at least two characters long, so offsets below 2 cannot end
                // one.
                if (caret < 2)
                    return;
                char prev = text[caret - 1];
                if (prev == '\n')
                {
                    // From just after "↵\r\n" the caret jumps in front of the marker: in "a↵\r\nb"
                    // offset 4 goes to 1.
                    if (caret >= 3 && text[caret - 2] == '\r' && text[caret - 3] == '↵')
                    {
                        editor.CaretOffset = caret - 3;
                        e.Handled = true;
                        return;
                    }
                    // caret is at least 2 here, so text[caret - 2] is in range.
                    if (text[caret - 2] == '↓')
                    {
                        editor.CaretOffset = caret - 2;
                        e.Handled = true;
                        return;
                    }
                }
                else if (prev == '\r')
                {
                    if (text[caret - 2] == '←')
                    {
                        editor.CaretOffset = caret - 2;
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        // 現在の表示フラグ (サンプル表示用エディタでは常に表示) に従って空白・TAB・全角空白マーカーの表示を設定し、
        // マーカー色を NonPrintableCharacterBrush に反映する。改行マークは標準表示を使わない。
        private static void ApplyMarkerOptions(TextEditor editor)
        {
            if (editor?.Options == null) return;
            // Sample editors ignore the user flags and show spaces, tabs and full-width spaces at
            // all times.
            bool sample = IsSampleEditor(editor);
            editor.Options.ShowSpaces    = sample || AppServices.ShowHalfWidthSpacesEnabled;
            editor.Options.ShowTabs      = sample || AppServices.ShowTabsEnabled;
            editor.Options.ShowEndOfLine = false;

            var generator = MarkerElementGenerator.GetOrAdd(editor);
            generator.ShowFullWidthSpaces = sample || AppServices.ShowFullWidthSpacesEnabled;
            generator.ShowLineEndings     = false;

            var textView = editor.TextArea?.TextView;
            if (textView != null)
            {
                // A new immutable brush is created from the current setting on each call, so a
                // changed color is picked up on the next call.
                textView.NonPrintableCharacterBrush = new ImmutableSolidColorBrush(AppServices.MarkerColorHalfWidthTab);
            }
        }

        /// <summary>
        /// マーカー色を NonPrintableCharacterBrush に書き込み、直後に TextView.InvalidateVisual で再描画する。
        /// </summary>
        public static void RefreshMarkerColor(TextEditor editor)
        {
            if (editor == null) return;
            var textView = editor.TextArea?.TextView;
            if (textView != null)
            {
                textView.NonPrintableCharacterBrush = new ImmutableSolidColorBrush(AppServices.MarkerColorHalfWidthTab);
                // Only the color is refreshed here; the display flags are left as they are, and
                // InvalidateVisual makes the new brush take effect.
                textView.InvalidateVisual();
            }
        }

        private static void CleanupAndAdd(TextEditor editor, Func<string>? textSource)
        {
            // Collected editors are dropped first, so the registry does not grow over time.
            _editors.RemoveAll(e => !e.EditorRef.TryGetTarget(out _));
            // An existing entry for the same editor is replaced rather than duplicated, so a
            // second registration updates the text source.
            _editors.RemoveAll(e => e.EditorRef.TryGetTarget(out var t) && ReferenceEquals(t, editor));
            _editors.Add(new EditorEntry(editor, textSource));
        }

        /// <summary>
        /// サンプル表示用エディタ (リードオンリー) の TabStop をスキップさせる。
        /// Avalonia TextEditor は内部の TextArea を TabStop 判定の対象にするため、
        /// 両階層をまとめて false にしないと Tab フォーカス移動でエディタに止まる。
        /// </summary>
        public static void MakeSampleTabSkipped(TextEditor editor)
        {
            if (editor == null) return;
            editor.IsTabStop = false;
            var ta = editor.TextArea;
            if (ta != null)
            {
                ta.Focusable = true; // クリック・制御文字表示には必要
                ta.IsTabStop = false;
            }
            // エディタ内 Tab キーでインデント挿入せず Tab ナビゲーションに渡す
            if (editor.Options != null)
                editor.Options.AcceptsTab = false;
        }
    }
}
