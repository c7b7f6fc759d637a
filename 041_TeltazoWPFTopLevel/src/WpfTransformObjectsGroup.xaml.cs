/*
 * Code-behind for a XAML-defined WpfGroup subclass; its constructor loads the markup.
 */
namespace Teltazo.WPFTopLevel
{
  using System.Net.Mime;
  using System.Windows;
  using System.Windows.Controls;
  using WPFCommon;

  /// <summary>
  /// Interaction logic for WpfTransformObjectsGroup.xaml
  /// </summary>
  public partial class WpfTransformObjectsGroup : WpfGroup
  {
    public WpfTransformObjectsGroup()
    {
      // Builds the elements declared in the matching XAML part of this class.
      this.InitializeComponent();
    }
  }
}
