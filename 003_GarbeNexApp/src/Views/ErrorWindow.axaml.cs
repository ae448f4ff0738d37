using Avalonia.Controls;

using GarbeNex.App.ViewModels;

namespace GarbeNex.App.Views;

/// <summary>
/// Custom error dialog. Wires the view model's
/// <see cref="ErrorViewModel.CloseRequested"/> event to <see
/// cref="Window.Close"/> so the VM can dismiss the dialog without
/// holding a reference to the host window. Beyond the close wiring,
/// the view is purely declarative.
/// </summary>
public partial class ErrorWindow : Window
{
	public ErrorWindow()
	{
		InitializeComponent();
		Loaded += OnLoaded;
	}

	private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		// A DataContext set after Loaded is never wired, so the view model cannot close the
		// dialog.
		if (DataContext is ErrorViewModel vm)
		{
			vm.CloseRequested += Close;
			// Unsubscribing on Closed stops the view model from keeping this window alive or
			// closing it again after it is gone.
			Closed += (_, _) => vm.CloseRequested -= Close;
		}
	}
}
