/*
 * Window that starts its TitleViewModel's async startup once loaded and closes itself when the
 * view model raises CompleteRequested, detaching that handler when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GarbeNex.App.ViewModels;

namespace GarbeNex.App.Views;

public partial class TitleWindow : Window
{
    public TitleWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // ロード完了 = 初期化処理(Go!)が始まる合図。
        // 全項目完了 = ViewModel からの Complete 通知で閉じる。
        if (DataContext is TitleViewModel vm)
        {
            vm.CompleteRequested += OnCompleteRequested;
            // Detaching on Closed stops later completion events from reaching this closed window.
            Closed += (_, _) => vm.CompleteRequested -= OnCompleteRequested;
            // The task is discarded, so the Loaded handler returns at once.
            _ = vm.StartAsync();
        }
    }

    private void OnCompleteRequested()
    {
        // 背景優先度で閉じ、描画完了後の反映中に閉じて UI を重くしない。
        Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
    }
}
