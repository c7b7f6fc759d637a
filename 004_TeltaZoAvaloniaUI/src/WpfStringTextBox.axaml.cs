using Avalonia.Controls;
using Avalonia.Input;

namespace Teltazo.AvaloniaUI
    {
    partial class WpfStringTextBox
        {}
    }
