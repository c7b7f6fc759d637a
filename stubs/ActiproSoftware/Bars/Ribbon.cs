// Stand-in for Actipro's Avalonia ribbon (which NuGet doesn't serve here): a ribbon is a tab control
// whose tabs hold rows of labelled groups of Bars buttons, with the application button and the quick
// access toolbar beside the tab strip; a ribbon window is a plain Avalonia window.
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;

namespace ActiproSoftware.UI.Avalonia.Controls.Bars
{
	public enum RibbonLayoutMode
	{
		Classic,
		Simplified,
	}

	public class RibbonWindow : Window
	{
		protected override Type StyleKeyOverride => typeof(Window);
	}

	/// <summary>The ribbon: a strip of tabs (RibbonTabItem) with the selected tab's groups below it.</summary>
	public class Ribbon : TabControl
	{
		public static readonly StyledProperty<object> ApplicationButtonContentProperty =
			AvaloniaProperty.Register<Ribbon, object>(nameof(ApplicationButtonContent));
		public static readonly StyledProperty<object> QuickAccessToolBarContentProperty =
			AvaloniaProperty.Register<Ribbon, object>(nameof(QuickAccessToolBarContent));
		public static readonly StyledProperty<RibbonLayoutMode> LayoutModeProperty =
			AvaloniaProperty.Register<Ribbon, RibbonLayoutMode>(nameof(LayoutMode));
		public static readonly StyledProperty<bool> CanChangeLayoutModeProperty =
			AvaloniaProperty.Register<Ribbon, bool>(nameof(CanChangeLayoutMode), true);

		public Ribbon()
		{
			ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal });
			Template = new FuncControlTemplate<Ribbon>((ribbon, scope) =>
			{
				var strip = new DockPanel();
				var application = new ContentPresenter { [!ContentPresenter.ContentProperty] = ribbon[!ApplicationButtonContentProperty] };
				var quickAccess = new ContentPresenter { [!ContentPresenter.ContentProperty] = ribbon[!QuickAccessToolBarContentProperty] };
				DockPanel.SetDock(application, Dock.Left);
				DockPanel.SetDock(quickAccess, Dock.Right);
				strip.Children.Add(application);
				strip.Children.Add(quickAccess);
				strip.Children.Add(new ItemsPresenter { Name = "PART_ItemsPresenter", [!ItemsPresenter.ItemsPanelProperty] = ribbon[!ItemsPanelProperty] }.RegisterInNameScope(scope));
				DockPanel.SetDock(strip, Dock.Top);
				var root = new DockPanel { Children = { strip } };
				root.Children.Add(new ContentPresenter
				{
					Name = "PART_SelectedContentHost",
					[!ContentPresenter.ContentProperty] = ribbon[!SelectedContentProperty],
					[!ContentPresenter.ContentTemplateProperty] = ribbon[!SelectedContentTemplateProperty],
				}.RegisterInNameScope(scope));
				return new Border
				{
					[!Border.BackgroundProperty] = ribbon[!BackgroundProperty],
					[!Border.PaddingProperty] = ribbon[!PaddingProperty],
					Child = root,
				};
			});
		}

		public object ApplicationButtonContent { get => GetValue(ApplicationButtonContentProperty); set => SetValue(ApplicationButtonContentProperty, value); }
		public object QuickAccessToolBarContent { get => GetValue(QuickAccessToolBarContentProperty); set => SetValue(QuickAccessToolBarContentProperty, value); }
		public RibbonLayoutMode LayoutMode { get => GetValue(LayoutModeProperty); set => SetValue(LayoutModeProperty, value); }
		public bool CanChangeLayoutMode { get => GetValue(CanChangeLayoutModeProperty); set => SetValue(CanChangeLayoutModeProperty, value); }
	}

	/// <summary>One ribbon tab: its label is the tab header and its groups are its content, in a row.</summary>
	public class RibbonTabItem : TabItem
	{
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<RibbonTabItem>();

		public RibbonTabItem()
		{
			FontSize = 14;
			Content = new ItemsControl
			{
				ItemsSource = Items,
				ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal }),
			};
		}

		protected override Type StyleKeyOverride => typeof(TabItem);

		[Content]
		public AvaloniaList<object> Items { get; } = new AvaloniaList<object>();

		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == LabelProperty)
				Header = Label;
		}
	}

	/// <summary>A labelled group of ribbon controls; as a menu control (in a popup) its rows stack vertically.</summary>
	public class RibbonGroup : ItemsControl
	{
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<RibbonGroup>();
		public static readonly StyledProperty<IImage> SmallIconProperty = BarItem.SmallIconProperty.AddOwner<RibbonGroup>();
		public static readonly StyledProperty<bool> CanAutoCollapseProperty = AvaloniaProperty.Register<RibbonGroup, bool>(nameof(CanAutoCollapse), true);

		public RibbonGroup()
		{
			UpdatePanel();
			Template = new FuncControlTemplate<RibbonGroup>((group, scope) =>
			{
				var label = new TextBlock
				{
					HorizontalAlignment = HorizontalAlignment.Center,
					FontSize = 11,
					Opacity = 0.8,
					[!TextBlock.TextProperty] = group[!LabelProperty],
					IsVisible = !BarControlService.GetIsMenuControl(group),
				};
				group.labelBlock = label;
				DockPanel.SetDock(label, Dock.Bottom);
				return new Border
				{
					BorderThickness = new Thickness(0, 0, 1, 0),
					BorderBrush = Brushes.Gray,
					Padding = new Thickness(4, 2),
					Child = new DockPanel { Children = { label, new ItemsPresenter { Name = "PART_ItemsPresenter", [!ItemsPresenter.ItemsPanelProperty] = group[!ItemsPanelProperty] }.RegisterInNameScope(scope) } },
				};
			});
		}

		private TextBlock labelBlock;

		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public IImage SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
		public bool CanAutoCollapse { get => GetValue(CanAutoCollapseProperty); set => SetValue(CanAutoCollapseProperty, value); }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == BarControlService.IsMenuControlProperty)
				UpdatePanel();
		}

		private void UpdatePanel()
		{
			// A group used as a menu (in a popup) stacks its rows and shows no label.
			var isMenu = BarControlService.GetIsMenuControl(this);
			var orientation = isMenu ? Orientation.Vertical : Orientation.Horizontal;
			if (labelBlock != null)
				labelBlock.IsVisible = !isMenu;
			ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = orientation, Spacing = 2 });
		}
	}

	/// <summary>A row of ribbon controls, sized by ItemVariantBehavior.</summary>
	public class RibbonControlGroup : ItemsControl
	{
		public static readonly StyledProperty<ItemVariantBehavior> ItemVariantBehaviorProperty =
			AvaloniaProperty.Register<RibbonControlGroup, ItemVariantBehavior>(nameof(ItemVariantBehavior), ItemVariantBehavior.AlwaysLarge);
		public static readonly StyledProperty<bool> CanArrangeVerticallyProperty =
			AvaloniaProperty.Register<RibbonControlGroup, bool>(nameof(CanArrangeVertically));

		public RibbonControlGroup()
		{
			UpdatePanel();
		}

		protected override Type StyleKeyOverride => typeof(ItemsControl);

		public ItemVariantBehavior ItemVariantBehavior { get => GetValue(ItemVariantBehaviorProperty); set => SetValue(ItemVariantBehaviorProperty, value); }

		/// <summary>Whether small and medium items may be stacked in a column instead of a row.</summary>
		public bool CanArrangeVertically { get => GetValue(CanArrangeVerticallyProperty); set => SetValue(CanArrangeVerticallyProperty, value); }

		protected override void PrepareContainerForItemOverride(Control container, object item, int index)
		{
			base.PrepareContainerForItemOverride(container, item, index);
			// The group's behavior sizes each item that was not given a size of its own.
			if (!container.IsSet(BarItem.VariantSizeProperty))
				container.SetCurrentValue(BarItem.VariantSizeProperty, BarItem.SizeFor(ItemVariantBehavior));
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == ItemVariantBehaviorProperty || change.Property == CanArrangeVerticallyProperty)
				UpdatePanel();
		}

		private void UpdatePanel()
		{
			var vertical = CanArrangeVertically && BarItem.SizeFor(ItemVariantBehavior) != VariantSize.Large;
			ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal, Spacing = 2 });
		}
	}

	public class RibbonQuickAccessToolBar : ItemsControl
	{
		public RibbonQuickAccessToolBar()
		{
			ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 });
		}

		protected override Type StyleKeyOverride => typeof(ItemsControl);
	}

	/// <summary>
	/// The button at the start of the tab strip that opens the application menu (its Flyout). The
	/// ribbon draws it itself: a plain filled button labelled "File" unless it is given content.
	/// </summary>
	public class RibbonApplicationButton : Button
	{
		public RibbonApplicationButton()
		{
			Padding = new Thickness(12, 4);
			Content = "File";
			Background = Brushes.SteelBlue;
			Foreground = Brushes.White;
			Template = new FuncControlTemplate<RibbonApplicationButton>((button, scope) => new Border
			{
				[!Border.BackgroundProperty] = button[!BackgroundProperty],
				[!Border.PaddingProperty] = button[!PaddingProperty],
				Child = new ContentPresenter
				{
					Name = "PART_ContentPresenter",
					[!ContentPresenter.ContentProperty] = button[!ContentProperty],
					[!ContentPresenter.ContentTemplateProperty] = button[!ContentTemplateProperty],
				}.RegisterInNameScope(scope),
			});
		}
	}
}
