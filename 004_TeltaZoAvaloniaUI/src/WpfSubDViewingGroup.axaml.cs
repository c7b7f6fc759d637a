/*
 * Code-behind for another WpfGroup-derived control; its constructor only loads the control's
 * XAML-defined content.
 */
using Avalonia;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI;

public partial class WpfSubDViewingGroup : WpfGroup
{
    public WpfSubDViewingGroup()
    {
        InitializeComponent();
    }
}
