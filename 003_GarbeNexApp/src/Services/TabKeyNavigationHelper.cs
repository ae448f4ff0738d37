using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit;

namespace GarbeNex.App.Services;

/// <summary>
/// エディタ内の Tab キーの扱いを「Tab キーでタブ文字を入力する」設定
/// (<see cref="AppServices.TabKeyAcceptsTabEnabled"/>) に合わせる。
/// オフのとき Tab はタブ文字を入れず、次のコントロールへフォーカスを移す。
/// </summary>
public static class TabKeyNavigationHelper
{
    /// <summary>
    /// 名前で指定した各 TextEditor に設定を適用する。設定はウインドウ表示中にも
    /// オプション画面から変わるため、Tab キーが届くたびに (エディタが処理する前に) 読み直す。
    /// 見つからない名前は飛ばす。
    /// </summary>
    public static void WireEditors(Window window, params string[] editorNames)
    {
        foreach (var name in editorNames)
        {
            if (window.FindControl<TextEditor>(name) is not { } editor)
                continue;
            Apply(editor);
            editor.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Tab)
                    Apply(editor);
            }, RoutingStrategies.Tunnel);
        }
    }

    private static void Apply(TextEditor editor)
        => editor.Options.AcceptsTab = AppServices.TabKeyAcceptsTabEnabled;
}
