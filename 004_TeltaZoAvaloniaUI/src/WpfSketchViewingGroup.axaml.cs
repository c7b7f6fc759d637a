/*
 * Shows the transparency number box while its checkbox is ticked and hides it otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI;

public partial class WpfSketchViewingGroup : WpfGroup
{
    public WpfSketchViewingGroup()
    {
        InitializeComponent();
    }

    private void Trans_IsCheckedChanged(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so a null (indeterminate) state also takes the unchecked
        // branch and hides the box.
        if (((CheckBox)sender).IsChecked == true)
            Trans_Checked(sender, e);
        else
            Trans_Unchecked(sender, e);
    }

    private void Trans_Checked(object sender, RoutedEventArgs e)
    {
        TransparencyNumberBox.IsVisible = true;
    }

    private void Trans_Unchecked(object sender, RoutedEventArgs e)
    {
        TransparencyNumberBox.IsVisible = false;
    }
}
