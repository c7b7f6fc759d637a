/*
 * Group control whose constructor only loads its paired Avalonia markup.
 */
namespace Teltazo.AvaloniaUI
{
  using Avalonia.Controls;

  public partial class WpfTrimAndSewGroup : WpfGroup
  {
    public WpfTrimAndSewGroup()
    {
      InitializeComponent();
    }
  }
}
