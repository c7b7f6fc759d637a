using System.Windows;
using System.Windows.Controls;
using Teltazo.WPFCommon;
using System.ComponentModel;

namespace Teltazo.WPFTopLevel
{
	/// <summary>
	/// Interaction logic for WpfProgressBar.xaml
	/// </summary>
	public partial class WpfProgressBar : Window
	{
        private BackgroundWorker m_backgroundWorker;
        /// <summary>
        /// The constructor
        /// </summary>
        public WpfProgressBar(BackgroundWorker backgroundWorker)
		{
            m_backgroundWorker = backgroundWorker;
            InitializeComponent();
            if (Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.GetMainWindow() != null)
            {
                // Placed 200 px right and below the main window's corner and owned by it. Without
                // a main window, the manual startup location keeps the default position.
                Left = Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.MainWindowLeft() + 200;
                Top = Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.MainWindowTop() + 200;
                Owner = Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.GetMainWindow() as Window;

            }
        }

        /// <summary>
        /// Sets the percentage complete
        /// </summary>
        /// <param name="percent">the percentage complete</param>
        /// <param name="label">the text shown above the progress bar</param>
        public void SetPercentage(int percent, string label)
        {
            // The XAML range is 0 to 100, and WPF coerces values outside it to the nearer bound.
            myProgressBar.Value = percent;
            fileLabel.Content = label;
            myProgressBar.Refresh();
        }

        private void OnClickCancel(object sender, System.Windows.RoutedEventArgs e)
        {
        }
    }
}
