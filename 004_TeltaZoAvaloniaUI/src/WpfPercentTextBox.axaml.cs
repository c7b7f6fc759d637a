using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Teltazo.AvaloniaUI;

partial class WpfPercentTextBox
    {}
