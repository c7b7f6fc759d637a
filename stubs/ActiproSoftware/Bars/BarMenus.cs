// Stand-in for Actipro's Avalonia Bars menus and inputs (which NuGet doesn't serve here): menu items,
// separators, menu flyouts, galleries, combo and text boxes, toolbars and the recent-documents list,
// each built on the matching Avalonia control with only the members the app uses.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace ActiproSoftware.UI.Avalonia.Controls.Bars
{
	/// <summary>A menu item whose header is its label and whose icon is its small icon.</summary>
	public class BarMenuItem : MenuItem
	{
		public static readonly StyledProperty<string> KeyProperty = BarItem.KeyProperty.AddOwner<BarMenuItem>();
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<BarMenuItem>();
		public static readonly StyledProperty<IImage> SmallIconProperty = BarItem.SmallIconProperty.AddOwner<BarMenuItem>();
		public static readonly StyledProperty<IImage> LargeIconProperty = BarItem.LargeIconProperty.AddOwner<BarMenuItem>();
		public static readonly StyledProperty<object> ScreenTipHeaderProperty = BarItem.ScreenTipHeaderProperty.AddOwner<BarMenuItem>();
		public static readonly StyledProperty<object> ScreenTipDescriptionProperty = BarItem.ScreenTipDescriptionProperty.AddOwner<BarMenuItem>();
		public static readonly StyledProperty<object> ScreenTipFooterProperty = BarItem.ScreenTipFooterProperty.AddOwner<BarMenuItem>();
		public static readonly StyledProperty<string> KeyTipTextProperty = BarItem.KeyTipTextProperty.AddOwner<BarMenuItem>();

		private string generatedHeader;

		public BarMenuItem()
		{
		}

		public BarMenuItem(string key)
		{
			Key = key;
		}

		protected override Type StyleKeyOverride => typeof(MenuItem);

		public string Key { get => GetValue(KeyProperty); set => SetValue(KeyProperty, value); }
		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public IImage SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
		public IImage LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
		public object ScreenTipHeader { get => GetValue(ScreenTipHeaderProperty); set => SetValue(ScreenTipHeaderProperty, value); }
		public object ScreenTipDescription { get => GetValue(ScreenTipDescriptionProperty); set => SetValue(ScreenTipDescriptionProperty, value); }
		public object ScreenTipFooter { get => GetValue(ScreenTipFooterProperty); set => SetValue(ScreenTipFooterProperty, value); }
		public string KeyTipText { get => GetValue(KeyTipTextProperty); set => SetValue(KeyTipTextProperty, value); }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == LabelProperty || change.Property == KeyProperty)
			{
				// The label shows as the header, unless the app set a different header.
				if (Header == null || Equals(Header, generatedHeader))
					Header = generatedHeader = BarItem.DisplayLabel(this);
			}
			else if (change.Property == SmallIconProperty || change.Property == LargeIconProperty)
			{
				var icon = SmallIcon ?? LargeIcon;
				Icon = icon == null ? null : new Image { Source = icon, Width = 16, Height = 16 };
			}
			else if (BarItem.AffectsTip(change.Property))
			{
				BarItem.UpdateTip(this);
			}
		}
	}

	/// <summary>A menu item that is a command and a submenu at once.</summary>
	public class BarSplitMenuItem : BarMenuItem
	{
	}

	public class BarMenuSeparator : Separator
	{
		protected override Type StyleKeyOverride => typeof(Separator);
	}

	public class BarMenuFlyout : MenuFlyout
	{
	}

	/// <summary>A row of gallery items shown in a menu; clicking an item runs Command with the item.</summary>
	public class BarMenuGallery : ItemsControl
	{
		public static readonly StyledProperty<ICommand> CommandProperty = AvaloniaProperty.Register<BarMenuGallery, ICommand>(nameof(Command));
		public static readonly StyledProperty<double> ItemSpacingProperty = AvaloniaProperty.Register<BarMenuGallery, double>(nameof(ItemSpacing), 2);
		public static readonly StyledProperty<int> MinColumnCountProperty = AvaloniaProperty.Register<BarMenuGallery, int>(nameof(MinColumnCount), 1);
		public static readonly StyledProperty<int> MaxColumnCountProperty = AvaloniaProperty.Register<BarMenuGallery, int>(nameof(MaxColumnCount), int.MaxValue);

		public BarMenuGallery()
		{
			UpdatePanel();
		}

		protected override Type StyleKeyOverride => typeof(ItemsControl);

		public ICommand Command { get => GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public double ItemSpacing { get => GetValue(ItemSpacingProperty); set => SetValue(ItemSpacingProperty, value); }
		public int MinColumnCount { get => GetValue(MinColumnCountProperty); set => SetValue(MinColumnCountProperty, value); }
		public int MaxColumnCount { get => GetValue(MaxColumnCountProperty); set => SetValue(MaxColumnCountProperty, value); }
		/// <summary>
		/// CanCategorize, CanFilter, IsSelectionSupported and StaysOpenOnClick are plain properties
		/// that nothing in this stub reads. In Actipro's gallery they turn on categories,
		/// filtering, a kept selection and a menu that stays open after a click.
		/// </summary>
		public bool CanCategorize { get; set; }
		public bool CanFilter { get; set; }
		public bool IsSelectionSupported { get; set; }
		public bool StaysOpenOnClick { get; set; }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == ItemSpacingProperty || change.Property == MaxColumnCountProperty)
				UpdatePanel();
		}

		/// <summary>Items wrap after MaxColumnCount columns.</summary>
		private void UpdatePanel()
		{
			var spacing = ItemSpacing;
			// Only MaxColumnCount and ItemSpacing shape the panel here, and the fixed-column grid
			// ignores ItemSpacing. MinColumnCount is stored but never read, whereas Actipro's
			// gallery sizes its columns between both limits.
			var columns = MaxColumnCount;
			ItemsPanel = new FuncTemplate<Panel>(() => columns == int.MaxValue
				? new WrapPanel { ItemSpacing = spacing, LineSpacing = spacing }
				: new UniformGrid { Columns = Math.Max(1, columns) });
		}
	}

	/// <summary>One entry of a menu gallery.</summary>
	public class BarGalleryItem : ContentControl
	{
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<BarGalleryItem>();
		public static readonly StyledProperty<object> ScreenTipHeaderProperty = BarItem.ScreenTipHeaderProperty.AddOwner<BarGalleryItem>();
		public static readonly StyledProperty<object> ScreenTipDescriptionProperty = BarItem.ScreenTipDescriptionProperty.AddOwner<BarGalleryItem>();
		public static readonly StyledProperty<object> ScreenTipFooterProperty = BarItem.ScreenTipFooterProperty.AddOwner<BarGalleryItem>();

		protected override Type StyleKeyOverride => typeof(ContentControl);

		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public object ScreenTipHeader { get => GetValue(ScreenTipHeaderProperty); set => SetValue(ScreenTipHeaderProperty, value); }
		public object ScreenTipDescription { get => GetValue(ScreenTipDescriptionProperty); set => SetValue(ScreenTipDescriptionProperty, value); }
		public object ScreenTipFooter { get => GetValue(ScreenTipFooterProperty); set => SetValue(ScreenTipFooterProperty, value); }

		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
			if (e.InitialPressMouseButton != MouseButton.Left)
				return;
			var gallery = this.FindAncestorOfType<BarMenuGallery>();
			if (gallery?.Command?.CanExecute(this) == true)
				gallery.Command.Execute(this);
		}
	}

	public class BarComboBox : ComboBox
	{
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<BarComboBox>();
		public static readonly StyledProperty<double> RequestedWidthProperty = BarItem.RequestedWidthProperty.AddOwner<BarComboBox>();

		protected override Type StyleKeyOverride => typeof(ComboBox);

		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

		/// <summary>The width the box asks for in a ribbon or toolbar.</summary>
		public double RequestedWidth { get => GetValue(RequestedWidthProperty); set => SetValue(RequestedWidthProperty, value); }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == RequestedWidthProperty)
				Width = RequestedWidth;
		}
	}

	public class BarTextBox : TextBox
	{
		public static readonly StyledProperty<string> LabelProperty = BarItem.LabelProperty.AddOwner<BarTextBox>();
		public static readonly StyledProperty<double> RequestedWidthProperty = BarItem.RequestedWidthProperty.AddOwner<BarTextBox>();

		protected override Type StyleKeyOverride => typeof(TextBox);

		public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

		/// <summary>The width the box asks for in a ribbon or toolbar.</summary>
		public double RequestedWidth { get => GetValue(RequestedWidthProperty); set => SetValue(RequestedWidthProperty, value); }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == RequestedWidthProperty)
				Width = RequestedWidth;
		}
	}

	/// <summary>A toolbar outside a ribbon: its items in a row.</summary>
	public class StandaloneToolBar : ItemsControl
	{
		public StandaloneToolBar()
		{
			ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 });
		}

		protected override Type StyleKeyOverride => typeof(ItemsControl);
	}

	/// <summary>The list of recently opened documents shown in the application menu.</summary>
	public class RecentDocumentControl : ItemsControl
	{
		/// <summary>
		/// MaxDocumentCount is stored, but nothing in this stub trims the list to it, whereas
		/// Actipro's control shows at most that many documents.
		/// </summary>
		public static readonly StyledProperty<int> MaxDocumentCountProperty = AvaloniaProperty.Register<RecentDocumentControl, int>(nameof(MaxDocumentCount), 10);
		public static readonly StyledProperty<ICommand> OpenCommandProperty = AvaloniaProperty.Register<RecentDocumentControl, ICommand>(nameof(OpenCommand));

		public RecentDocumentControl()
		{
			Template = new FuncControlTemplate<RecentDocumentControl>((control, scope) => new ScrollViewer
			{
				Content = new ItemsPresenter { Name = "PART_ItemsPresenter", [!ItemsPresenter.ItemsPanelProperty] = control[!ItemsPanelProperty] }.RegisterInNameScope(scope),
			});
		}

		public int MaxDocumentCount { get => GetValue(MaxDocumentCountProperty); set => SetValue(MaxDocumentCountProperty, value); }

		public static readonly StyledProperty<bool> UseLargeSizeProperty = AvaloniaProperty.Register<RecentDocumentControl, bool>(nameof(UseLargeSize));

		/// <summary>Whether entries take the large layout; the stand-in draws every entry the same way.</summary>
		public bool UseLargeSize { get => GetValue(UseLargeSizeProperty); set => SetValue(UseLargeSizeProperty, value); }
		/// <summary>
		/// Nothing in this stub reads OpenCommand, so clicking an entry runs only that item's own
		/// Command. Actipro's control runs OpenCommand for the clicked document.
		/// </summary>
		public ICommand OpenCommand { get => GetValue(OpenCommandProperty); set => SetValue(OpenCommandProperty, value); }
	}

	/// <summary>One recent document: clicking it runs Command; its pin button toggles IsPinned.</summary>
	public class RecentDocumentItem : Button
	{
		public static readonly StyledProperty<string> DocumentNameProperty = AvaloniaProperty.Register<RecentDocumentItem, string>(nameof(DocumentName));
		public static readonly StyledProperty<Uri> LocationProperty = AvaloniaProperty.Register<RecentDocumentItem, Uri>(nameof(Location));
		public static readonly StyledProperty<DateTime> LastOpenedDateTimeProperty = AvaloniaProperty.Register<RecentDocumentItem, DateTime>(nameof(LastOpenedDateTime));
		public static readonly StyledProperty<bool> IsPinnedProperty = AvaloniaProperty.Register<RecentDocumentItem, bool>(nameof(IsPinned));

		private readonly TextBlock name = new() { FontWeight = FontWeight.SemiBold };
		private readonly TextBlock location = new() { FontSize = 11, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis };
		private readonly Button pin = new() { VerticalAlignment = VerticalAlignment.Center };

		public RecentDocumentItem()
		{
			TogglePinCommand = new ToggleCommand(() => IsPinned = !IsPinned);
			pin.Command = TogglePinCommand;
			pin.Content = "Pin";
			HorizontalAlignment = HorizontalAlignment.Stretch;
			HorizontalContentAlignment = HorizontalAlignment.Stretch;
			var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
			var text = new StackPanel { Children = { name, location } };
			Grid.SetColumn(pin, 1);
			grid.Children.Add(text);
			grid.Children.Add(pin);
			Content = grid;
		}

		protected override Type StyleKeyOverride => typeof(Button);

		public string DocumentName { get => GetValue(DocumentNameProperty); set => SetValue(DocumentNameProperty, value); }
		public Uri Location { get => GetValue(LocationProperty); set => SetValue(LocationProperty, value); }
		public DateTime LastOpenedDateTime { get => GetValue(LastOpenedDateTimeProperty); set => SetValue(LastOpenedDateTimeProperty, value); }
		public bool IsPinned { get => GetValue(IsPinnedProperty); set => SetValue(IsPinnedProperty, value); }
		public ICommand TogglePinCommand { get; }

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == DocumentNameProperty)
				name.Text = DocumentName;
			else if (change.Property == LocationProperty)
				location.Text = Location == null ? null : Location.IsFile ? Location.LocalPath : Location.OriginalString;
			else if (change.Property == IsPinnedProperty)
				pin.Content = IsPinned ? "Unpin" : "Pin";
		}

		private sealed class ToggleCommand : ICommand
		{
			private readonly Action action;

			public ToggleCommand(Action action)
			{
				this.action = action;
			}

			public event EventHandler CanExecuteChanged
			{
				add { }
				remove { }
			}

			public bool CanExecute(object parameter) => true;
			public void Execute(object parameter) => action();
		}
	}
}

namespace ActiproSoftware.UI.Avalonia.Controls.Bars.Primitives
{
	/// <summary>Shows menu items inside another popup (e.g. a popup button), as a menu.</summary>
	public class BarMenuFlyoutPresenter : MenuFlyoutPresenter
	{
		protected override Type StyleKeyOverride => typeof(MenuFlyoutPresenter);
	}
}
