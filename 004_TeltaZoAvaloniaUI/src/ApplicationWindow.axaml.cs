using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
    public partial class ApplicationWindow : Window
    {
    }
}
