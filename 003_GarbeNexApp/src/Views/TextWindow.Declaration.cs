using Avalonia.Controls;

namespace GarbeNex.App.Views;

public partial class TextWindow : Window
{
}
