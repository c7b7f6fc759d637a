/*
 * Code-behind for a WpfGroup-derived control; its constructor only loads the control's
 * XAML-defined content.
 */
using Avalonia;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI;

public partial class WpfSubDToMeshGroup : WpfGroup
{
    public WpfSubDToMeshGroup()
    {
        InitializeComponent();
    }
}
