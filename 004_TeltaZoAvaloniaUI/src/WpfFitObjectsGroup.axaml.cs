/*
 * Extends WpfGroup; the constructor loads this control's paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI
{
	public partial class WpfFitObjectsGroup : Teltazo.AvaloniaUI.WpfGroup
	{
		public WpfFitObjectsGroup()
		{
			// Markup-defined children exist only after this call.
			InitializeComponent();
		}
	}
}
