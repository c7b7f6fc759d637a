// Stand-in for Actipro's Avalonia themes (which NuGet doesn't serve here): ModernTheme is the styles
// object an application adds for the Actipro controls; its theme definition's user interface density
// sets how much padding the Bars buttons get.
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Themes.Generation;

namespace ActiproSoftware.UI.Avalonia.Themes
{
	public class ModernTheme : Styles
	{
		public ModernTheme()
		{
			Definition.PropertyChanged += (_, _) => Apply();
			Apply();
		}

		public ThemeDefinition Definition { get; } = new ThemeDefinition();

		private void Apply()
		{
			var padding = Definition.UserInterfaceDensity switch
			{
				UserInterfaceDensity.Compact => new Thickness(2),
				UserInterfaceDensity.Spacious => new Thickness(8, 6),
				_ => new Thickness(5, 3),
			};
			Clear();
			Add(new Style(selector => selector.OfType<BarButton>()) { Setters = { new Setter(TemplatedControl.PaddingProperty, padding) } });
			Add(new Style(selector => selector.OfType<BarToggleButton>()) { Setters = { new Setter(TemplatedControl.PaddingProperty, padding) } });
			Add(new Style(selector => selector.OfType<BarPopupButton>()) { Setters = { new Setter(TemplatedControl.PaddingProperty, padding) } });
			// A control that names an Actipro type as its style key (a ribbon tab subclass keyed as
			// RibbonTabItem) gets the Avalonia theme that type stands on here.
			Add(new Style(selector => selector.Is<RibbonTabItem>())
			{
				Setters = { new Setter(StyledElement.ThemeProperty, new DynamicResourceExtension(typeof(TabItem))) }
			});
		}
	}
}

namespace ActiproSoftware.UI.Avalonia.Themes.Generation
{
	public enum UserInterfaceDensity
	{
		Compact,
		Normal,
		Spacious,
	}

	/// <summary>The settings a theme is generated from.</summary>
	public class ThemeDefinition : INotifyPropertyChanged
	{
		private UserInterfaceDensity userInterfaceDensity = UserInterfaceDensity.Normal;

		public event PropertyChangedEventHandler PropertyChanged;

		public UserInterfaceDensity UserInterfaceDensity
		{
			get => userInterfaceDensity;
			set
			{
				if (userInterfaceDensity == value)
					return;
				userInterfaceDensity = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserInterfaceDensity)));
			}
		}
	}
}
