/*
 * Progress window owned by the application's main window, whose bar starts at 0.5 when created.
 */
using System.Windows.Controls;
using System.Windows;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.Cyborg3D
{
  /// <summary>
  /// Interaction logic for ProgressBarWindow.xaml
  /// </summary>
  public partial class ProgressBarWindow : System.Windows.Window
  {
    public ProgressBarWindow()
    {
      Owner = GlobalFramework.UICallback.GetMainWindow() as Window;

      InitializeComponent();

      progressBar1.Value = .5;
    }
  }
}
