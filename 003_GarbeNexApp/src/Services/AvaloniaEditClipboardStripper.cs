/*
 * Listens for copy operations in a text editor and, when the copied text contains synthetic
 * newline markers, writes a marker-free version to the clipboard in place of the editor's copy.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using GarbeNex.App.ViewModels;

namespace GarbeNex.App.Services
{
    /// <summary>
    /// テキストエディタ用に TextArea.TextCopied へフックし、クリップボードへ入るテキストから
    /// 表示用の合成改行マークを除去して転記する。
    /// </summary>
    public static class AvaloniaEditClipboardStripper
    {
        public static void Attach(TextEditor editor)
        {
            if (editor == null) return;
            editor.TextArea.TextCopied += OnTextCopied;
        }

        /// <summary>
        /// As an async void event handler, an exception escaping here could not reach the caller,
        /// so the whole body is wrapped in a catch.
        /// </summary>
        private static async void OnTextCopied(object? sender, TextEventArgs e)
        {
            try
            {
                // The sender must be a templated control so its top-level window, and thus its
                // clipboard, can be found.
                if (sender is not TemplatedControl control) return;
                var original = e.Text ?? string.Empty;
                var cleaned = TextViewModel.StripInsertedNewlineMarkers(original);
                // If stripping changes nothing, the clipboard is left as the editor set it, which
                // avoids a second write for ordinary copies.
                if (string.Equals(cleaned, original, StringComparison.Ordinal)) return;
                var clipboard = TopLevel.GetTopLevel(control)?.Clipboard;
                if (clipboard == null) return;
                // This runs after the editor has already placed the original text, so the cleaned
                // text overwrites it.
                await clipboard.SetTextAsync(cleaned).ConfigureAwait(false);
            }
            catch
            {
                // クリップボード操作失敗を無視
            }
        }
    }
}
