using System.Windows;
using System.Windows.Controls;


namespace Teltazo.WPFSketch
{
	/// <summary>
	/// Interaction logic for WPFTabSketching.xaml
	/// </summary>
	public partial class WPFTabSketching : ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab
	{
		/// <summary>
		/// Named buttons such as UndoButton stay null until InitializeComponent runs.
		/// </summary>
		public WPFTabSketching()
		{
			// Required to initialize variables
			InitializeComponent();
		}
	}
}
