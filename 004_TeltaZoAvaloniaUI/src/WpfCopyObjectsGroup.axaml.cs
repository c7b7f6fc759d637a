/*
 * A WpfGroup subclass whose content comes entirely from its paired AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI
{
  public partial class WpfCopyObjectsGroup : WpfGroup
  {
    public WpfCopyObjectsGroup()
    {
      // Loads that markup, so the defined child controls exist once construction finishes.
      this.InitializeComponent(); 
    }
  }
}
