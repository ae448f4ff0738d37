/*
 * View model for an error dialog that holds a title and a message. The generated OkCommand raises
 * CloseRequested so the view can close itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarbeNex.App.ViewModels;

public sealed partial class ErrorViewModel : ObservableObject
{
    public ErrorViewModel(string title, string message)
    {
        Title = title;
        Message = message;
    }

    [ObservableProperty]
    private string _title = Localization.Loc.Instance["ErrorWindow.Title.Default.Text"];

    [ObservableProperty]
    private string _message = string.Empty;

    public event Action? CloseRequested;

    [RelayCommand]
    private void Ok()
    {
        CloseRequested?.Invoke();
    }
}
