// Stand-in for Actipro's Avalonia Bars (which NuGet doesn't serve here): the enums and the properties
// that the button-like Bars controls share, and how they turn label, icons and screen tips into the
// content and tool tip of a plain Avalonia control.
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ActiproSoftware.UI.Avalonia.Controls.Bars
{
	public enum VariantSize
	{
		Small,
		Medium,
		Large,
		Collapsed,
	}

	/// <summary>Which variant sizes a control may take in a ribbon group or toolbar.</summary>
	public enum ItemVariantBehavior
	{
		/// <summary>Any size the layout asks for; sized as medium here.</summary>
		All,
		AlwaysLarge,
		AlwaysMedium,
		AlwaysSmall,
		LargeAndMedium,
		LargeAndSmall,
		MediumAndSmall,
		MaximumMedium,
		MinimumMedium,
		MinimumSmall,
	}

	public enum PanelSpacingSuggestion
	{
		None,
		Before,
		After,
		Both,
	}

	internal static class BarItem
	{
		/// <summary>The registering owner; each control takes the properties it shows with AddOwner.</summary>
		internal sealed class Owner : AvaloniaObject
		{
		}

		public static readonly StyledProperty<string> KeyProperty = AvaloniaProperty.Register<Owner, string>("Key");
		public static readonly StyledProperty<string> LabelProperty = AvaloniaProperty.Register<Owner, string>("Label");
		public static readonly StyledProperty<IImage> SmallIconProperty = AvaloniaProperty.Register<Owner, IImage>("SmallIcon");
		public static readonly StyledProperty<IImage> MediumIconProperty = AvaloniaProperty.Register<Owner, IImage>("MediumIcon");
		public static readonly StyledProperty<IImage> LargeIconProperty = AvaloniaProperty.Register<Owner, IImage>("LargeIcon");
		public static readonly StyledProperty<object> ScreenTipHeaderProperty = AvaloniaProperty.Register<Owner, object>("ScreenTipHeader");
		public static readonly StyledProperty<object> ScreenTipDescriptionProperty = AvaloniaProperty.Register<Owner, object>("ScreenTipDescription");
		public static readonly StyledProperty<object> ScreenTipFooterProperty = AvaloniaProperty.Register<Owner, object>("ScreenTipFooter");
		public static readonly StyledProperty<string> KeyTipTextProperty = AvaloniaProperty.Register<Owner, string>("KeyTipText");
		public static readonly StyledProperty<VariantSize> VariantSizeProperty =
			AvaloniaProperty.Register<Owner, VariantSize>("VariantSize", VariantSize.Large);
		public static readonly StyledProperty<ItemVariantBehavior> ToolBarItemVariantBehaviorProperty =
			AvaloniaProperty.Register<Owner, ItemVariantBehavior>("ToolBarItemVariantBehavior", ItemVariantBehavior.AlwaysSmall);
		public static readonly StyledProperty<bool> CanCloneToRibbonQuickAccessToolBarProperty =
			AvaloniaProperty.Register<Owner, bool>("CanCloneToRibbonQuickAccessToolBar", true);
		public static readonly StyledProperty<double> RequestedWidthProperty =
			AvaloniaProperty.Register<Owner, double>("RequestedWidth", double.NaN);

		// What this class generated, so that content or tips the app sets itself are left alone.
		private static readonly ConditionalWeakTable<Control, object> generatedContent = new();
		private static readonly ConditionalWeakTable<Control, object> generatedTips = new();

		public static string DisplayLabel(Control control) => control.GetValue(LabelProperty) ?? control.GetValue(KeyProperty);

		public static bool AffectsContent(AvaloniaProperty property) =>
			property == LabelProperty || property == KeyProperty || property == SmallIconProperty || property == MediumIconProperty
			|| property == LargeIconProperty || property == VariantSizeProperty;

		public static bool AffectsTip(AvaloniaProperty property) =>
			property == ScreenTipHeaderProperty || property == ScreenTipDescriptionProperty || property == ScreenTipFooterProperty;

		/// <summary>The variant size that a ribbon or toolbar item behavior gives its items.</summary>
		public static VariantSize SizeFor(ItemVariantBehavior behavior) => behavior switch
		{
			ItemVariantBehavior.AlwaysLarge or ItemVariantBehavior.LargeAndMedium or ItemVariantBehavior.LargeAndSmall => VariantSize.Large,
			ItemVariantBehavior.AlwaysSmall or ItemVariantBehavior.MinimumSmall => VariantSize.Small,
			_ => VariantSize.Medium,
		};

		/// <summary>Shows icon and label as the variant size asks, unless the app gave the control content of its own.</summary>
		public static void UpdateContent(ContentControl control)
		{
			if (control.Content != null && !(generatedContent.TryGetValue(control, out var generated) && ReferenceEquals(generated, control.Content)))
				return;
			var content = Build(control);
			generatedContent.AddOrUpdate(control, content);
			control.Content = content;
		}

		public static Control Build(Control control)
		{
			var size = control.GetValue(VariantSizeProperty);
			if (size == VariantSize.Collapsed)
				return null;
			var label = DisplayLabel(control);
			var icon = size == VariantSize.Large
				? control.GetValue(LargeIconProperty) ?? control.GetValue(MediumIconProperty) ?? control.GetValue(SmallIconProperty)
				: control.GetValue(SmallIconProperty) ?? control.GetValue(MediumIconProperty) ?? control.GetValue(LargeIconProperty);
			var panel = new StackPanel
			{
				Orientation = size == VariantSize.Large ? Orientation.Vertical : Orientation.Horizontal,
				Spacing = 4,
				HorizontalAlignment = HorizontalAlignment.Center,
			};
			if (icon != null)
			{
				var edge = size == VariantSize.Large ? 32 : 16;
				panel.Children.Add(new Image { Source = icon, Width = edge, Height = edge, HorizontalAlignment = HorizontalAlignment.Center });
			}
			// A small item shows its icon alone; without an icon it shows its label.
			if (!string.IsNullOrEmpty(label) && (size != VariantSize.Small || icon == null))
				panel.Children.Add(new TextBlock
				{
					Text = label,
					TextAlignment = TextAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
				});
			return panel;
		}

		/// <summary>Shows the screen tip (header in bold, description, footer) as the tool tip, unless the app set a tip itself.</summary>
		public static void UpdateTip(Control control)
		{
			var tip = ToolTip.GetTip(control);
			if (tip != null && !(generatedTips.TryGetValue(control, out var generated) && ReferenceEquals(generated, tip)))
				return;
			var parts = new[] { control.GetValue(ScreenTipHeaderProperty), control.GetValue(ScreenTipDescriptionProperty), control.GetValue(ScreenTipFooterProperty) };
			if (parts.All(part => part == null))
			{
				ToolTip.SetTip(control, null);
				return;
			}
			var panel = new StackPanel { Spacing = 4, MaxWidth = 320 };
			for (var i = 0; i < parts.Length; i++)
			{
				if (parts[i] is Control part)
					panel.Children.Add(part);
				else if (parts[i] != null)
					panel.Children.Add(new TextBlock
					{
						Text = parts[i].ToString(),
						TextWrapping = TextWrapping.Wrap,
						FontWeight = i == 0 ? FontWeight.Bold : FontWeight.Normal,
					});
			}
			generatedTips.AddOrUpdate(control, panel);
			ToolTip.SetTip(control, panel);
		}
	}
}
