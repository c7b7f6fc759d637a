// Stand-in for Actipro's Avalonia Bars buttons (which NuGet doesn't serve here): BarButton,
// BarToggleButton and BarPopupButton are Avalonia's Button and ToggleButton with the Bars label, icons,
// variant size and screen tips; a popup button shows its items in a flyout when clicked.
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;

namespace ActiproSoftware.UI.Avalonia.Controls.Bars
{
	public class BarButton : Button
	{
		public static readonly StyledProperty<string> KeyProperty = BarItem.KeyProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<IImage> SmallIconProperty = BarItem.SmallIconProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<IImage> MediumIconProperty = BarItem.MediumIconProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<IImage> LargeIconProperty = BarItem.LargeIconProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<object> ScreenTipHeaderProperty = BarItem.ScreenTipHeaderProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<object> ScreenTipDescriptionProperty = BarItem.ScreenTipDescriptionProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<object> ScreenTipFooterProperty = BarItem.ScreenTipFooterProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<string> KeyTipTextProperty = BarItem.KeyTipTextProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<VariantSize> VariantSizeProperty = BarItem.VariantSizeProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<ItemVariantBehavior> ToolBarItemVariantBehaviorProperty =
			BarItem.ToolBarItemVariantBehaviorProperty.AddOwner<BarButton>();
		public static readonly StyledProperty<bool> CanCloneToRibbonQuickAccessToolBarProperty =
			BarItem.CanCloneToRibbonQuickAccessToolBarProperty.AddOwner<BarButton>();

		/// <summary>
		/// In this stub the button takes Avalonia's stock Button theme, so it looks like a plain
		/// Button, unlike Actipro's Bars controls, which are styled by Actipro's own themes.
		/// </summary>
		protected override Type StyleKeyOverride => typeof(Button);

		public string Key { get => GetValue(KeyProperty); set => SetValue(KeyProperty, value); }
		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public IImage SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
		public IImage MediumIcon { get => GetValue(MediumIconProperty); set => SetValue(MediumIconProperty, value); }
		public IImage LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
		public object ScreenTipHeader { get => GetValue(ScreenTipHeaderProperty); set => SetValue(ScreenTipHeaderProperty, value); }
		public object ScreenTipDescription { get => GetValue(ScreenTipDescriptionProperty); set => SetValue(ScreenTipDescriptionProperty, value); }
		public object ScreenTipFooter { get => GetValue(ScreenTipFooterProperty); set => SetValue(ScreenTipFooterProperty, value); }
		public string KeyTipText { get => GetValue(KeyTipTextProperty); set => SetValue(KeyTipTextProperty, value); }
		public VariantSize VariantSize { get => GetValue(VariantSizeProperty); set => SetValue(VariantSizeProperty, value); }
		public ItemVariantBehavior ToolBarItemVariantBehavior { get => GetValue(ToolBarItemVariantBehaviorProperty); set => SetValue(ToolBarItemVariantBehaviorProperty, value); }
		public bool CanCloneToRibbonQuickAccessToolBar { get => GetValue(CanCloneToRibbonQuickAccessToolBarProperty); set => SetValue(CanCloneToRibbonQuickAccessToolBarProperty, value); }

		/// <summary>
		/// In this stub the label and icons become the button's Content and the screen tip becomes
		/// an ordinary tool tip, both built by BarItem, unlike Actipro, whose control templates
		/// present them.
		/// </summary>
		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (BarItem.AffectsContent(change.Property))
				BarItem.UpdateContent(this);
			else if (BarItem.AffectsTip(change.Property))
				BarItem.UpdateTip(this);
		}
	}

	public class BarToggleButton : ToggleButton
	{
		public static readonly StyledProperty<string> KeyProperty = BarItem.KeyProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<IImage> SmallIconProperty = BarItem.SmallIconProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<IImage> MediumIconProperty = BarItem.MediumIconProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<IImage> LargeIconProperty = BarItem.LargeIconProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<object> ScreenTipHeaderProperty = BarItem.ScreenTipHeaderProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<object> ScreenTipDescriptionProperty = BarItem.ScreenTipDescriptionProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<object> ScreenTipFooterProperty = BarItem.ScreenTipFooterProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<string> KeyTipTextProperty = BarItem.KeyTipTextProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<VariantSize> VariantSizeProperty = BarItem.VariantSizeProperty.AddOwner<BarToggleButton>();
		public static readonly StyledProperty<ItemVariantBehavior> ToolBarItemVariantBehaviorProperty =
			BarItem.ToolBarItemVariantBehaviorProperty.AddOwner<BarToggleButton>();

		protected override Type StyleKeyOverride => typeof(ToggleButton);

		public string Key { get => GetValue(KeyProperty); set => SetValue(KeyProperty, value); }
		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public IImage SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
		public IImage MediumIcon { get => GetValue(MediumIconProperty); set => SetValue(MediumIconProperty, value); }
		public IImage LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
		public object ScreenTipHeader { get => GetValue(ScreenTipHeaderProperty); set => SetValue(ScreenTipHeaderProperty, value); }
		public object ScreenTipDescription { get => GetValue(ScreenTipDescriptionProperty); set => SetValue(ScreenTipDescriptionProperty, value); }
		public object ScreenTipFooter { get => GetValue(ScreenTipFooterProperty); set => SetValue(ScreenTipFooterProperty, value); }
		public string KeyTipText { get => GetValue(KeyTipTextProperty); set => SetValue(KeyTipTextProperty, value); }
		public VariantSize VariantSize { get => GetValue(VariantSizeProperty); set => SetValue(VariantSizeProperty, value); }
		public ItemVariantBehavior ToolBarItemVariantBehavior { get => GetValue(ToolBarItemVariantBehaviorProperty); set => SetValue(ToolBarItemVariantBehaviorProperty, value); }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (BarItem.AffectsContent(change.Property))
				BarItem.UpdateContent(this);
			else if (BarItem.AffectsTip(change.Property))
				BarItem.UpdateTip(this);
		}
	}

	/// <summary>A button whose items (usually one ribbon group used as a menu) open in a flyout below it.</summary>
	public class BarPopupButton : Button
	{
		public static readonly StyledProperty<string> KeyProperty = BarItem.KeyProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<IImage> SmallIconProperty = BarItem.SmallIconProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<IImage> MediumIconProperty = BarItem.MediumIconProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<IImage> LargeIconProperty = BarItem.LargeIconProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<object> ScreenTipHeaderProperty = BarItem.ScreenTipHeaderProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<object> ScreenTipDescriptionProperty = BarItem.ScreenTipDescriptionProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<object> ScreenTipFooterProperty = BarItem.ScreenTipFooterProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<string> KeyTipTextProperty = BarItem.KeyTipTextProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<VariantSize> VariantSizeProperty = BarItem.VariantSizeProperty.AddOwner<BarPopupButton>();
		public static readonly StyledProperty<ItemVariantBehavior> ToolBarItemVariantBehaviorProperty =
			BarItem.ToolBarItemVariantBehaviorProperty.AddOwner<BarPopupButton>();

		public BarPopupButton()
		{
			// In this stub the items are shown as a plain ItemsControl inside an Avalonia Flyout
			// below the button, unlike Actipro, which opens them as a Bars popup menu.
			Flyout = new Flyout
			{
				Placement = PlacementMode.BottomEdgeAlignedLeft,
				Content = new ItemsControl { ItemsSource = Items },
			};
		}

		protected override Type StyleKeyOverride => typeof(Button);

		/// <summary>What the popup shows.</summary>
		[Content]
		public AvaloniaList<object> Items { get; } = new AvaloniaList<object>();

		public string Key { get => GetValue(KeyProperty); set => SetValue(KeyProperty, value); }
		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public IImage SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
		public IImage MediumIcon { get => GetValue(MediumIconProperty); set => SetValue(MediumIconProperty, value); }
		public IImage LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
		public object ScreenTipHeader { get => GetValue(ScreenTipHeaderProperty); set => SetValue(ScreenTipHeaderProperty, value); }
		public object ScreenTipDescription { get => GetValue(ScreenTipDescriptionProperty); set => SetValue(ScreenTipDescriptionProperty, value); }
		public object ScreenTipFooter { get => GetValue(ScreenTipFooterProperty); set => SetValue(ScreenTipFooterProperty, value); }
		public string KeyTipText { get => GetValue(KeyTipTextProperty); set => SetValue(KeyTipTextProperty, value); }
		public VariantSize VariantSize { get => GetValue(VariantSizeProperty); set => SetValue(VariantSizeProperty, value); }
		public ItemVariantBehavior ToolBarItemVariantBehavior { get => GetValue(ToolBarItemVariantBehaviorProperty); set => SetValue(ToolBarItemVariantBehaviorProperty, value); }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (BarItem.AffectsContent(change.Property))
				BarItem.UpdateContent(this);
			else if (BarItem.AffectsTip(change.Property))
				BarItem.UpdateTip(this);
		}
	}

	/// <summary>Attached Bars settings for controls placed in ribbons, toolbars and menus.</summary>
	public class BarControlService
	{
		public static readonly AttachedProperty<bool> IsMenuControlProperty =
			AvaloniaProperty.RegisterAttached<BarControlService, Control, bool>("IsMenuControl");
		public static readonly AttachedProperty<bool> HasExternalHeaderProperty =
			AvaloniaProperty.RegisterAttached<BarControlService, Control, bool>("HasExternalHeader");
		public static readonly AttachedProperty<string> KeyProperty =
			AvaloniaProperty.RegisterAttached<BarControlService, Control, string>("Key");
		public static readonly AttachedProperty<string> LabelProperty =
			AvaloniaProperty.RegisterAttached<BarControlService, Control, string>("Label");
		public static readonly AttachedProperty<PanelSpacingSuggestion> PanelSpacingSuggestionProperty =
			AvaloniaProperty.RegisterAttached<BarControlService, Control, PanelSpacingSuggestion>("PanelSpacingSuggestion");

		private BarControlService()
		{
		}

		public static bool GetIsMenuControl(Control control) => control.GetValue(IsMenuControlProperty);
		public static void SetIsMenuControl(Control control, bool value) => control.SetValue(IsMenuControlProperty, value);
		public static bool GetHasExternalHeader(Control control) => control.GetValue(HasExternalHeaderProperty);
		public static void SetHasExternalHeader(Control control, bool value) => control.SetValue(HasExternalHeaderProperty, value);
		public static string GetKey(Control control) => control.GetValue(KeyProperty);
		public static void SetKey(Control control, string value) => control.SetValue(KeyProperty, value);
		public static string GetLabel(Control control) => control.GetValue(LabelProperty);
		public static void SetLabel(Control control, string value) => control.SetValue(LabelProperty, value);
		public static PanelSpacingSuggestion GetPanelSpacingSuggestion(Control control) => control.GetValue(PanelSpacingSuggestionProperty);
		public static void SetPanelSpacingSuggestion(Control control, PanelSpacingSuggestion value) => control.SetValue(PanelSpacingSuggestionProperty, value);
	}
}
