// Stand-in for Actipro's Avalonia window title bar (which NuGet doesn't serve here): a content control
// for a window's caption, with the icon setting the app uses.
using Avalonia;
using Avalonia.Controls;

namespace ActiproSoftware.UI.Avalonia.Controls.Primitives
{
	public class WindowTitleBar : ContentControl
	{
		public static readonly StyledProperty<bool> IsIconVisibleProperty = AvaloniaProperty.Register<WindowTitleBar, bool>(nameof(IsIconVisible), true);

		public WindowTitleBar()
		{
			Template = Docking.DockingWindow.ContentTemplate();
		}

		public bool IsIconVisible { get => GetValue(IsIconVisibleProperty); set => SetValue(IsIconVisibleProperty, value); }
	}
}
