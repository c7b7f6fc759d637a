/*
 * Shows or hides the transparency number box as a toggle button is checked or unchecked.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Teltazo.AvaloniaUI
{
  public partial class WpfMeshViewingGroup : WpfGroup
  {
			
    public WpfMeshViewingGroup()
    {
      // Loads the markup-defined controls, including TransparencyNumberBox used by the handlers
      // below.
      InitializeComponent();
    }

    private void AvaloniaEvent1(object? sender, RoutedEventArgs e)
    {
      // An indeterminate (null) IsChecked matches neither test, so the box's visibility stays as
      // it was.
      if (((ToggleButton)sender).IsChecked == true)
      {
        Trans_Checked(sender, e);
      }
      if (((ToggleButton)sender).IsChecked == false)
      {
        Trans_Unchecked(sender, e);
      }
    }

    void Trans_Checked(object sender, RoutedEventArgs e)
    {
      TransparencyNumberBox.IsVisible = true;
    }

    void Trans_Unchecked(object sender, RoutedEventArgs e)
    {
      TransparencyNumberBox.IsVisible = false;
    }
  }
}
