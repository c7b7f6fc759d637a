namespace Teltazo.WPFSubD {
	using System.Windows.Controls;

	/// <summary>
	/// File contains Partial Class with constructor defined.
	/// </summary>
	public partial class WPFTabSubDModeling {

		/// <summary>
		/// Partial class; the tab's buttons and groups are declared in the XAML markup.
		/// </summary>
		public WPFTabSubDModeling() {
			// Builds the ribbon tab and its named buttons from the XAML.
			InitializeComponent();
		}
	}

}
