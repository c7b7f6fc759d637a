/*
 * Opens the alignment window 20 units right of the main window's left edge, with its top taken
 * from the framework's position for new windows.
 */
using System.Windows;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.WPFSubD
{
    /// <summary>
    /// Interaction logic for WpfAlignmentWindow.xaml
    /// </summary>
	public partial class WpfAlignmentWindow : Window
	{
        public WpfAlignmentWindow()
		{
			this.InitializeComponent();
            Left = GlobalFramework.UICallback.MainWindowLeft() + 20;
            Top = GlobalFramework.UICallback.NewWindowTop();
		}
	}
}
