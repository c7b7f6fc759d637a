using Teltazo.SolidsSharp.Core;
using System.Windows;
using Teltazo.WPFCommon;

namespace Teltazo.WPFTopLevel
{
	/// <summary>
	/// Interaction logic for WpfCopyObjectsGroup.xaml
	/// </summary>
	public partial class WpfCopyObjectsGroup : WpfGroup
	{
		/// <summary>
		/// Builds the group from its XAML, which holds one unnamed label.
		/// </summary>
		public WpfCopyObjectsGroup()
		{
			InitializeComponent();
		}
	}
}
