/*
 * Builds the Customize User Interface window entirely in code. InitializeComponent sets the
 * window's size and theme brushes, adds window-wide styles, and then asks the header, tab and
 * footer builders for the three rows of a root grid. Each builder creates its controls, hooks
 * their events to handler methods of the class, and registers the controls later code needs in one
 * NameScope passed down through every builder. Only after all builders return is that scope
 * attached to the window, completed, and read back into the fields by name. Brushes are given as
 * resource keys resolved dynamically, so the window's look follows the application's current
 * resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Teltazo.AvaloniaUI
{
   /// <summary>
   /// Interaction logic for CustomizeUIWindow.xaml
   /// </summary>
   public partial class CustomizeUIWindow : ApplicationWindow
   {
      // The named controls, filled from the name scope once the window is built (what a markup
      // file's generated code would declare).
      private ComboBox ContextSelector;
      /// <summary>
      /// Each of these fields stays null until InitializeComponent has run. After that, each holds
      /// the very control instance its builder created, found under the same string it was
      /// registered with.
      /// </summary>
      private ListBox ProfileList;
      private Button LoadProfileButton;
      private Button OverwriteProfileButton;
      private Button DeleteProfileButton;
      private TextBlock CurrentProfileDescription;
      private Button SaveAsProfileButton;
      private ListBox QuickAccessCommands;
      private Button RemoveQuickAccessButton;
      private Button MoveQuickAccessUpButton;
      private Button MoveQuickAccessDownButton;
      private ListBox ToolbarList;
      private Button DuplicateToolbarButton;
      private Button DeleteToolbarButton;
      private TextBox ToolbarTitle;
      private ComboBox ToolbarPlacement;
      private CheckBox ToolbarVisible;
      private Button AddToolbarCommandsButton;
      private Button RemoveToolbarCommandButton;
      private Button MoveToolbarCommandUpButton;
      private Button MoveToolbarCommandDownButton;
      private ListBox ToolbarCommands;
      /// <summary>
      /// The only tree in the window, and the Ribbon Layout tab enables it as a drag-and-drop
      /// target.
      /// </summary>
      private TreeView RibbonLayoutTree;
      private TextBlock RibbonSelectionDescription;
      private ComboBox RibbonDisplayModeSelector;
      private Button AddRibbonCommandButton;
      private Button RemoveRibbonItemButton;
      private Button AddRibbonRowButton;
      private Button RemoveRibbonRowButton;
      /// <summary>
      /// The ContextToolbar and ContextMenu fields form two matching sets, one per group box on the
      /// Context Menus tab, built by near-identical code.
      /// </summary>
      private ListBox ContextToolbarRows;
      private Button RemoveContextToolbarRowButton;
      private ListBox ContextToolbarCommands;
      private Button AddContextToolbarCommandButton;
      private Button RemoveContextToolbarCommandButton;
      /// <summary>
      /// These Up and Down fields hold the buttons labelled Left and Right on screen, and the two
      /// ContextMenu move buttons below follow the same pattern.
      /// </summary>
      private Button MoveContextToolbarCommandUpButton;
      private Button MoveContextToolbarCommandDownButton;
      private ListBox ContextMenuRows;
      private Button RemoveContextMenuRowButton;
      private ListBox ContextMenuCommands;
      private Button AddContextMenuCommandButton;
      private Button RemoveContextMenuCommandButton;
      private Button MoveContextMenuCommandUpButton;
      private Button MoveContextMenuCommandDownButton;
      private ListBox ShortcutList;
      private Button SetShortcutButton;
      private Button RemoveShortcutButton;

      /// <summary>
      /// Order matters here. Styles are added before content, and the builders must run before the
      /// lookups, because the builders are what register the names. The root grid's rows are Auto,
      /// star and Auto, so the header and footer take their natural height and the tabs get the
      /// rest; each builder sets its own Grid.Row (0, 1, 2). Background and Foreground are bound to
      /// resource observables, so a later change to those brushes updates the window. Each string
      /// given to Find must match the one given to Register exactly, and each name is registered
      /// once across all builders.
      /// </summary>
      private void InitializeComponent()
      {
         var nameScope = new NameScope();

         Height = 720;
         Width = 1080;
         MinHeight = 560;
         MinWidth = 850;
         Title = "Customize User Interface";
         Bind(BackgroundProperty, this.GetResourceObservable("ApplicationSurfaceBrush"));
         Bind(ForegroundProperty, this.GetResourceObservable("ApplicationForegroundBrush"));
         Closing += AvaloniaEvent1;
         Closed += CustomizeUIWindow_Closed;

         AddWindowStyles();

         var root = new Grid
         {
            Margin = new Thickness(12),
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
         };
         Content = root;

         root.Children.Add(BuildHeader(nameScope));
         root.Children.Add(BuildTabs(nameScope));
         root.Children.Add(BuildFooter());

         NameScope.SetNameScope(this, nameScope);
         nameScope.Complete();
         ContextSelector = nameScope.Find<ComboBox>("ContextSelector");
         ProfileList = nameScope.Find<ListBox>("ProfileList");
         LoadProfileButton = nameScope.Find<Button>("LoadProfileButton");
         OverwriteProfileButton = nameScope.Find<Button>("OverwriteProfileButton");
         DeleteProfileButton = nameScope.Find<Button>("DeleteProfileButton");
         CurrentProfileDescription = nameScope.Find<TextBlock>("CurrentProfileDescription");
         SaveAsProfileButton = nameScope.Find<Button>("SaveAsProfileButton");
         QuickAccessCommands = nameScope.Find<ListBox>("QuickAccessCommands");
         RemoveQuickAccessButton = nameScope.Find<Button>("RemoveQuickAccessButton");
         MoveQuickAccessUpButton = nameScope.Find<Button>("MoveQuickAccessUpButton");
         MoveQuickAccessDownButton = nameScope.Find<Button>("MoveQuickAccessDownButton");
         ToolbarList = nameScope.Find<ListBox>("ToolbarList");
         DuplicateToolbarButton = nameScope.Find<Button>("DuplicateToolbarButton");
         DeleteToolbarButton = nameScope.Find<Button>("DeleteToolbarButton");
         ToolbarTitle = nameScope.Find<TextBox>("ToolbarTitle");
         ToolbarPlacement = nameScope.Find<ComboBox>("ToolbarPlacement");
         ToolbarVisible = nameScope.Find<CheckBox>("ToolbarVisible");
         AddToolbarCommandsButton = nameScope.Find<Button>("AddToolbarCommandsButton");
         RemoveToolbarCommandButton = nameScope.Find<Button>("RemoveToolbarCommandButton");
         MoveToolbarCommandUpButton = nameScope.Find<Button>("MoveToolbarCommandUpButton");
         MoveToolbarCommandDownButton = nameScope.Find<Button>("MoveToolbarCommandDownButton");
         ToolbarCommands = nameScope.Find<ListBox>("ToolbarCommands");
         RibbonLayoutTree = nameScope.Find<TreeView>("RibbonLayoutTree");
         RibbonSelectionDescription = nameScope.Find<TextBlock>("RibbonSelectionDescription");
         RibbonDisplayModeSelector = nameScope.Find<ComboBox>("RibbonDisplayModeSelector");
         AddRibbonCommandButton = nameScope.Find<Button>("AddRibbonCommandButton");
         RemoveRibbonItemButton = nameScope.Find<Button>("RemoveRibbonItemButton");
         AddRibbonRowButton = nameScope.Find<Button>("AddRibbonRowButton");
         RemoveRibbonRowButton = nameScope.Find<Button>("RemoveRibbonRowButton");
         ContextToolbarRows = nameScope.Find<ListBox>("ContextToolbarRows");
         RemoveContextToolbarRowButton = nameScope.Find<Button>("RemoveContextToolbarRowButton");
         ContextToolbarCommands = nameScope.Find<ListBox>("ContextToolbarCommands");
         AddContextToolbarCommandButton = nameScope.Find<Button>("AddContextToolbarCommandButton");
         RemoveContextToolbarCommandButton = nameScope.Find<Button>("RemoveContextToolbarCommandButton");
         MoveContextToolbarCommandUpButton = nameScope.Find<Button>("MoveContextToolbarCommandUpButton");
         MoveContextToolbarCommandDownButton = nameScope.Find<Button>("MoveContextToolbarCommandDownButton");
         ContextMenuRows = nameScope.Find<ListBox>("ContextMenuRows");
         RemoveContextMenuRowButton = nameScope.Find<Button>("RemoveContextMenuRowButton");
         ContextMenuCommands = nameScope.Find<ListBox>("ContextMenuCommands");
         AddContextMenuCommandButton = nameScope.Find<Button>("AddContextMenuCommandButton");
         RemoveContextMenuCommandButton = nameScope.Find<Button>("RemoveContextMenuCommandButton");
         MoveContextMenuCommandUpButton = nameScope.Find<Button>("MoveContextMenuCommandUpButton");
         MoveContextMenuCommandDownButton = nameScope.Find<Button>("MoveContextMenuCommandDownButton");
         ShortcutList = nameScope.Find<ListBox>("ShortcutList");
         SetShortcutButton = nameScope.Find<Button>("SetShortcutButton");
         RemoveShortcutButton = nameScope.Find<Button>("RemoveShortcutButton");
      }

      /// <summary>
      /// Wraps a resource key in a DynamicResourceExtension, typed as object so it can be passed
      /// straight as a Setter value. The setter then looks the key up at runtime and keeps
      /// following it, rather than fixing one brush when the style is built.
      /// </summary>
      private static object Resource(string key)
      {
         return new DynamicResourceExtension(key);
      }

      /// <summary>
      /// Creates a button with the given label, minimum width and margin, and subscribes the click
      /// handler before returning it, so callers get a ready-wired button in one expression. A
      /// minWidth of 0, as the Save As button passes, sets no minimum beyond what the content
      /// needs.
      /// </summary>
      private static Button CreateButton(string content, double minWidth, Thickness margin, EventHandler<RoutedEventArgs> click)
      {
         var button = new Button { Content = content, MinWidth = minWidth, Margin = margin };
         button.Click += click;
         return button;
      }

      /// <summary>
      /// Gives a control its Name and records it in the shared scope under that same name. It
      /// returns the control unchanged with its own type T, so it can sit inline inside
      /// Children.Add or be kept in a typed local for further setup.
      /// </summary>
      private static T Register<T>(NameScope nameScope, string name, T control) where T : Control
      {
         control.Name = name;
         nameScope.Register(name, control);
         return control;
      }

      /// <summary>
      /// Adds styles to the window itself, so they match every control of each listed type anywhere
      /// inside it. All brush values are resource keys passed through Resource, so switching the
      /// application's resources restyles these controls without rebuilding the window.
      /// </summary>
      private void AddWindowStyles()
      {
         var tabControlStyle = new Style(x => x.OfType<TabControl>());
         tabControlStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Resource("ApplicationSurfaceBrush")));
         tabControlStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Resource("ApplicationForegroundBrush")));
         tabControlStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Resource("ApplicationBorderBrush")));
         tabControlStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
         tabControlStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8)));
         Styles.Add(tabControlStyle);

         var tabItemStyle = new Style(x => x.OfType<TabItem>());
         tabItemStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Resource("ApplicationAlternateSurfaceBrush")));
         tabItemStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Resource("ApplicationForegroundBrush")));
         tabItemStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Resource("ApplicationBorderBrush")));
         // Top, left and right sides only: the zero bottom edge leaves the tab header open toward
         // the content below it.
         tabItemStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 0)));
         tabItemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)));

         // Nesting refers back to the TabItem selector, so this matches a Border named
         // HeaderBorder inside the template of a selected tab. It takes effect only when the
         // TabItem template in use contains a Border with that name.
         var selectedHeaderStyle = new Style(x => x.Nesting().Class(":selected").Template().OfType<Border>().Name("HeaderBorder"));
         selectedHeaderStyle.Setters.Add(new Setter(Border.BackgroundProperty, Resource("ApplicationSurfaceBrush")));
         selectedHeaderStyle.Setters.Add(new Setter(Border.BorderBrushProperty, Resource("ApplicationAccentBrush")));
         tabItemStyle.Children.Add(selectedHeaderStyle);

         // Applies to any TabItem in the :disabled state, drawing it at 0.56 opacity.
         var disabledTabStyle = new Style(x => x.Nesting().Class(":disabled"));
         disabledTabStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.56));
         tabItemStyle.Children.Add(disabledTabStyle);
         Styles.Add(tabItemStyle);

         var groupBoxStyle = new Style(x => x.OfType<GroupBox>());
         groupBoxStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Resource("ApplicationSurfaceBrush")));
         groupBoxStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Resource("ApplicationForegroundBrush")));
         groupBoxStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Resource("ApplicationBorderBrush")));
         groupBoxStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
         Styles.Add(groupBoxStyle);

         // List boxes and tree views share the control-surface brush, which sets them apart from
         // the plain surface brush that tab controls and group boxes use.
         var listBoxStyle = new Style(x => x.OfType<ListBox>());
         listBoxStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Resource("ApplicationControlSurfaceBrush")));
         listBoxStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Resource("ApplicationForegroundBrush")));
         listBoxStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Resource("ApplicationBorderBrush")));
         listBoxStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
         Styles.Add(listBoxStyle);

         var treeViewStyle = new Style(x => x.OfType<TreeView>());
         treeViewStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Resource("ApplicationControlSurfaceBrush")));
         treeViewStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Resource("ApplicationForegroundBrush")));
         treeViewStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Resource("ApplicationBorderBrush")));
         treeViewStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
         Styles.Add(treeViewStyle);

         var listBoxItemStyle = new Style(x => x.OfType<ListBoxItem>());
         listBoxItemStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Resource("ApplicationForegroundBrush")));
         Styles.Add(listBoxItemStyle);

         var treeViewItemStyle = new Style(x => x.OfType<TreeViewItem>());
         treeViewItemStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Resource("ApplicationForegroundBrush")));
         Styles.Add(treeViewItemStyle);

         // Every TextBlock in the window, including the labels and intro texts the builders
         // create, takes the standard foreground brush.
         var textBlockStyle = new Style(x => x.OfType<TextBlock>());
         textBlockStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Resource("ApplicationForegroundBrush")));
         Styles.Add(textBlockStyle);
      }

      /// <summary>
      /// Builds row 0 of the root grid: a DockPanel with the file and reset buttons docked left and
      /// the editing-context picker on the right.
      /// </summary>
      private Control BuildHeader(NameScope nameScope)
      {
         var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
         Grid.SetRow(header, 0);

         var leftButtons = new StackPanel { Orientation = Orientation.Horizontal };
         DockPanel.SetDock(leftButtons, Dock.Left);
         // These four buttons are not registered, so no field refers to them.
         leftButtons.Children.Add(CreateButton("Import...", 78, new Thickness(0, 0, 8, 0), AvaloniaEvent2));
         leftButtons.Children.Add(CreateButton("Export...", 78, new Thickness(0, 0, 8, 0), AvaloniaEvent3));
         leftButtons.Children.Add(CreateButton("Factory Defaults", 116, new Thickness(0, 0, 8, 0), AvaloniaEvent4));
         leftButtons.Children.Add(CreateButton("Reset Docking Windows", 118, new Thickness(), AvaloniaEvent5));
         header.Children.Add(leftButtons);

         // The context panel is the DockPanel's last child, so it fills the space the left buttons
         // leave, and its right alignment then pushes it to the far edge.
         var contextPanel = new StackPanel
         {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
         };
         contextPanel.Children.Add(new TextBlock
         {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Text = "Editing context:"
         });
         // Its SelectionChanged handler is hooked at build time, while the combo box still has no
         // items.
         var contextSelector = Register(nameScope, "ContextSelector", new ComboBox { Width = 245 });
         contextSelector.SelectionChanged += ContextSelector_SelectionChanged;
         contextPanel.Children.Add(contextSelector);
         header.Children.Add(contextPanel);

         return header;
      }

      /// <summary>
      /// Builds row 1. The order of the Items.Add calls is the order of the tabs on screen,
      /// starting with Profiles.
      /// </summary>
      private Control BuildTabs(NameScope nameScope)
      {
         var tabs = new TabControl();
         Grid.SetRow(tabs, 1);

         tabs.Items.Add(BuildProfilesTab(nameScope));
         tabs.Items.Add(BuildQuickAccessTab(nameScope));
         tabs.Items.Add(BuildToolbarsTab(nameScope));
         tabs.Items.Add(BuildRibbonLayoutTab(nameScope));
         tabs.Items.Add(BuildContextMenusTab(nameScope));
         tabs.Items.Add(BuildKeyboardShortcutsTab(nameScope));

         return tabs;
      }

      private TabItem BuildProfilesTab(NameScope nameScope)
      {
         // The columns are a star column, a 16-pixel gap and a fixed 280. The saved-profiles group
         // sets no column and so sits in column 0.
         var grid = new Grid
         {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("*,16,280")
         };

         // The list takes the star row and fills the height, and the Load, Overwrite and Delete
         // buttons sit beneath it in the Auto row.
         var savedGrid = new Grid
         {
            Margin = new Thickness(8),
            RowDefinitions = new RowDefinitions("*,Auto")
         };
         var profileList = Register(nameScope, "ProfileList", new ListBox());
         profileList.SelectionChanged += ProfileList_SelectionChanged;
         savedGrid.Children.Add(profileList);

         var profileButtons = new StackPanel
         {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
         };
         Grid.SetRow(profileButtons, 1);
         profileButtons.Children.Add(Register(nameScope, "LoadProfileButton",
            CreateButton("Load", 90, new Thickness(0, 0, 8, 0), AvaloniaEvent6)));
         profileButtons.Children.Add(Register(nameScope, "OverwriteProfileButton",
            CreateButton("Overwrite Selected", 130, new Thickness(0, 0, 8, 0), AvaloniaEvent7)));
         profileButtons.Children.Add(Register(nameScope, "DeleteProfileButton",
            CreateButton("Delete", 90, new Thickness(), AvaloniaEvent8)));
         savedGrid.Children.Add(profileButtons);

         grid.Children.Add(new GroupBox { Header = "Saved profiles", Content = savedGrid });

         var currentPanel = new StackPanel { Margin = new Thickness(10) };
         currentPanel.Children.Add(new TextBlock
         {
            TextWrapping = TextWrapping.Wrap,
            Text = "Save the changes you are editing in this dialog as a named profile, then use Load to switch between profiles such as Default, Profile 1, or Profile 2."
         });
         // This text block starts with no text, so it shows nothing until its Text is set through
         // the CurrentProfileDescription field.
         currentPanel.Children.Add(Register(nameScope, "CurrentProfileDescription", new TextBlock
         {
            Margin = new Thickness(0, 16, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
         }));
         var saveAsButton = Register(nameScope, "SaveAsProfileButton",
            CreateButton("Save As New Profile...", 0, new Thickness(0, 16, 0, 0), AvaloniaEvent9));
         saveAsButton.HorizontalAlignment = HorizontalAlignment.Left;
         currentPanel.Children.Add(saveAsButton);

         var currentGroup = new GroupBox { Header = "Current customization", Content = currentPanel };
         Grid.SetColumn(currentGroup, 2);
         grid.Children.Add(currentGroup);

         return new TabItem { Header = "Profiles", Content = grid };
      }

      /// <summary>
      /// Quick Access tab: an intro line across the top, then the ordered command list with a
      /// button column to its right.
      /// </summary>
      private TabItem BuildQuickAccessTab(NameScope nameScope)
      {
         var grid = new Grid
         {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,*")
         };

         var intro = new TextBlock
         {
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            Text = "Commands appear in this order on the ribbon Quick Access Toolbar."
         };
         // Spans both columns so the text can use the full width above the list and the buttons.
         Grid.SetColumnSpan(intro, 2);
         grid.Children.Add(intro);

         var quickAccessCommands = Register(nameScope, "QuickAccessCommands", new ListBox { MinWidth = 420 });
         Grid.SetRow(quickAccessCommands, 1);
         quickAccessCommands.SelectionChanged += QuickAccessCommands_SelectionChanged;
         grid.Children.Add(quickAccessCommands);

         var buttons = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
         Grid.SetRow(buttons, 1);
         Grid.SetColumn(buttons, 1);
         // Add Commands... is left unregistered, while Remove, Move Up and Move Down are
         // registered so their fields can reach them.
         buttons.Children.Add(CreateButton("Add Commands...", 100, new Thickness(0, 0, 0, 8), AvaloniaEvent10));
         buttons.Children.Add(Register(nameScope, "RemoveQuickAccessButton",
            CreateButton("Remove", 100, new Thickness(0, 0, 0, 8), AvaloniaEvent11)));
         buttons.Children.Add(Register(nameScope, "MoveQuickAccessUpButton",
            CreateButton("Move Up", 100, new Thickness(0, 0, 0, 8), AvaloniaEvent12)));
         buttons.Children.Add(Register(nameScope, "MoveQuickAccessDownButton",
            CreateButton("Move Down", 100, new Thickness(), AvaloniaEvent13)));
         grid.Children.Add(buttons);

         return new TabItem { Header = "Quick Access", Content = grid };
      }

      /// <summary>
      /// Toolbars tab: a 255-pixel list of custom toolbars beside a configuration area that fills
      /// the rest, separated by a 12-pixel gap column.
      /// </summary>
      private TabItem BuildToolbarsTab(NameScope nameScope)
      {
         var grid = new Grid
         {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("255,12,*"),
            RowDefinitions = new RowDefinitions("*")
         };

         // The three rows hold the toolbar list, the New and Duplicate pair, and the Delete button
         // on its own line.
         var listGrid = new Grid
         {
            Margin = new Thickness(8),
            RowDefinitions = new RowDefinitions("*,Auto,Auto")
         };
         var toolbarList = Register(nameScope, "ToolbarList", new ListBox());
         toolbarList.SelectionChanged += ToolbarList_SelectionChanged;
         listGrid.Children.Add(toolbarList);

         var listButtons = new StackPanel
         {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
         };
         Grid.SetRow(listButtons, 1);
         listButtons.Children.Add(CreateButton("New", 74, new Thickness(0, 0, 8, 0), AvaloniaEvent14));
         listButtons.Children.Add(Register(nameScope, "DuplicateToolbarButton",
            CreateButton("Duplicate", 74, new Thickness(), AvaloniaEvent15)));
         listGrid.Children.Add(listButtons);

         var deleteToolbarButton = Register(nameScope, "DeleteToolbarButton",
            CreateButton("Delete", 74, new Thickness(0, 8, 0, 0), AvaloniaEvent16));
         Grid.SetRow(deleteToolbarButton, 2);
         deleteToolbarButton.HorizontalAlignment = HorizontalAlignment.Left;
         listGrid.Children.Add(deleteToolbarButton);

         var listGroup = new GroupBox { Header = "Custom toolbars", Content = listGrid };
         Grid.SetColumn(listGroup, 0);
         grid.Children.Add(listGroup);

         var configGrid = new Grid
         {
            Margin = new Thickness(10),
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
         };

         // Seven columns: the Name label, a 180-wide title box, a 20 gap, the Dock label, a
         // 120-wide placement box, another 20 gap, and the Visible check box. The two gap columns
         // hold nothing.
         var propertiesGrid = new Grid
         {
            ColumnDefinitions = new ColumnDefinitions("Auto,180,20,Auto,120,20,Auto")
         };
         Grid.SetRow(propertiesGrid, 0);
         propertiesGrid.Children.Add(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = "Name:" });

         var toolbarTitle = Register(nameScope, "ToolbarTitle", new TextBox { Margin = new Thickness(6, 0, 0, 0) });
         Grid.SetColumn(toolbarTitle, 1);
         // Uses LostFocus rather than a text-change event, so the handler runs when focus leaves
         // the box, not on every keystroke.
         toolbarTitle.LostFocus += ToolbarTitle_LostFocus;
         propertiesGrid.Children.Add(toolbarTitle);

         var dockLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = "Dock:" };
         Grid.SetColumn(dockLabel, 3);
         propertiesGrid.Children.Add(dockLabel);

         var toolbarPlacement = Register(nameScope, "ToolbarPlacement", new ComboBox { Margin = new Thickness(6, 0, 0, 0) });
         Grid.SetColumn(toolbarPlacement, 4);
         toolbarPlacement.SelectionChanged += ToolbarPlacement_SelectionChanged;
         propertiesGrid.Children.Add(toolbarPlacement);

         var toolbarVisible = Register(nameScope, "ToolbarVisible", new CheckBox
         {
            VerticalAlignment = VerticalAlignment.Center,
            Content = "Visible"
         });
         Grid.SetColumn(toolbarVisible, 6);
         // IsCheckedChanged fires whenever IsChecked changes, in either direction.
         toolbarVisible.IsCheckedChanged += AvaloniaEvent17;
         propertiesGrid.Children.Add(toolbarVisible);
         configGrid.Children.Add(propertiesGrid);

         var commandButtons = new StackPanel
         {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 8)
         };
         Grid.SetRow(commandButtons, 1);
         commandButtons.Children.Add(Register(nameScope, "AddToolbarCommandsButton",
            CreateButton("Add Commands...", 112, new Thickness(0, 0, 8, 0), AvaloniaEvent18)));
         commandButtons.Children.Add(Register(nameScope, "RemoveToolbarCommandButton",
            CreateButton("Remove", 74, new Thickness(0, 0, 8, 0), AvaloniaEvent19)));
         commandButtons.Children.Add(Register(nameScope, "MoveToolbarCommandUpButton",
            CreateButton("Move Up", 74, new Thickness(0, 0, 8, 0), AvaloniaEvent20)));
         commandButtons.Children.Add(Register(nameScope, "MoveToolbarCommandDownButton",
            CreateButton("Move Down", 84, new Thickness(), AvaloniaEvent21)));
         configGrid.Children.Add(commandButtons);

         // The command list takes the star row, so it grows with the window while the property row
         // and the button row keep their natural height.
         var toolbarCommands = Register(nameScope, "ToolbarCommands", new ListBox());
         Grid.SetRow(toolbarCommands, 2);
         toolbarCommands.SelectionChanged += ToolbarCommands_SelectionChanged;
         configGrid.Children.Add(toolbarCommands);

         var configGroup = new GroupBox { Header = "Toolbar configuration", Content = configGrid };
         Grid.SetColumn(configGroup, 2);
         grid.Children.Add(configGroup);

         return new TabItem { Header = "Toolbars", Content = grid };
      }

      /// <summary>
      /// Ribbon Layout tab: the layout tree on the left with drag-and-drop, a fixed 245-pixel panel
      /// on the right for the selected command's display size, and the edit buttons underneath.
      /// </summary>
      private TabItem BuildRibbonLayoutTab(NameScope nameScope)
      {
         var grid = new Grid
         {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("*,16,245"),
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
         };

         var intro = new TextBlock
         {
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap,
            Text = "Drag a command onto a row, before or after another command, or onto a drop-down. Dragging from a drop-down to another row moves it back out. Select a group, row, or command and use Add Command... to insert a new command, or select a command/drop-down and use Remove to take it off the ribbon."
         };
         // Spans all three columns, gap included, so the long instructions use the full width.
         Grid.SetColumnSpan(intro, 3);
         grid.Children.Add(intro);

         var ribbonLayoutTree = Register(nameScope, "RibbonLayoutTree", new TreeView { Margin = new Thickness(8) });
         ribbonLayoutTree.PointerMoved += RibbonLayoutTree_PreviewMouseMove;
         // AllowDrop must be true for the tree to receive DragOver and Drop at all. The two
         // handlers are attached with AddHandler because these are DragDrop routed events, not CLR
         // events on TreeView.
         DragDrop.SetAllowDrop(ribbonLayoutTree, true);
         ribbonLayoutTree.SelectionChanged += AvaloniaEvent22;
         ribbonLayoutTree.AddHandler(DragDrop.DragOverEvent, RibbonLayoutTree_DragOver);
         ribbonLayoutTree.AddHandler(DragDrop.DropEvent, RibbonLayoutTree_Drop);

         var contentsGroup = new GroupBox { Header = "Ribbon contents", Content = ribbonLayoutTree };
         Grid.SetRow(contentsGroup, 1);
         grid.Children.Add(contentsGroup);

         var selectionPanel = new StackPanel { Margin = new Thickness(10) };
         selectionPanel.Children.Add(Register(nameScope, "RibbonSelectionDescription", new TextBlock
         {
            TextWrapping = TextWrapping.Wrap,
            Text = "Select a command to change its display."
         }));
         selectionPanel.Children.Add(new TextBlock
         {
            Margin = new Thickness(0, 16, 0, 5),
            Text = "Display size:"
         });
         // Created with no items, so it lists no sizes until items are supplied through the
         // RibbonDisplayModeSelector field.
         var displayModeSelector = Register(nameScope, "RibbonDisplayModeSelector", new ComboBox());
         displayModeSelector.SelectionChanged += RibbonDisplayModeSelector_SelectionChanged;
         selectionPanel.Children.Add(displayModeSelector);
         selectionPanel.Children.Add(new TextBlock
         {
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "Large options use a full-height button. Medium and small options use the three-row ribbon layout."
         });

         var selectionGroup = new GroupBox { Header = "Selected command", Content = selectionPanel };
         Grid.SetRow(selectionGroup, 1);
         Grid.SetColumn(selectionGroup, 2);
         grid.Children.Add(selectionGroup);

         var buttons = new StackPanel
         {
            Margin = new Thickness(0, 10, 0, 0),
            Orientation = Orientation.Horizontal
         };
         // Row 2 with no column set, so the buttons sit in column 0 under the tree, not under the
         // right-hand panel.
         Grid.SetRow(buttons, 2);
         buttons.Children.Add(Register(nameScope, "AddRibbonCommandButton",
            CreateButton("Add Command...", 112, new Thickness(0, 0, 8, 0), AvaloniaEvent23)));
         buttons.Children.Add(Register(nameScope, "RemoveRibbonItemButton",
            CreateButton("Remove", 96, new Thickness(0, 0, 8, 0), AvaloniaEvent24)));
         buttons.Children.Add(Register(nameScope, "AddRibbonRowButton",
            CreateButton("Add Row", 96, new Thickness(0, 0, 8, 0), AvaloniaEvent25)));
         buttons.Children.Add(Register(nameScope, "RemoveRibbonRowButton",
            CreateButton("Delete Empty Row", 122, new Thickness(), AvaloniaEvent26)));
         grid.Children.Add(buttons);

         return new TabItem { Header = "Ribbon Layout", Content = grid };
      }

      /// <summary>
      /// Context Menus tab: two equal halves split by a 14-pixel gap, mini toolbar rows on the left
      /// and context-menu rows on the right, each built from the same four-row layout.
      /// </summary>
      private TabItem BuildContextMenusTab(NameScope nameScope)
      {
         var grid = new Grid
         {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("*,14,*")
         };

         // The rows are a fixed 130-pixel list of rows, the row buttons, a star row for the
         // commands list, and the command buttons.
         var toolbarGrid = new Grid
         {
            Margin = new Thickness(8),
            RowDefinitions = new RowDefinitions("130,Auto,*,Auto")
         };
         var contextToolbarRows = Register(nameScope, "ContextToolbarRows", new ListBox());
         contextToolbarRows.SelectionChanged += ContextToolbarRows_SelectionChanged;
         toolbarGrid.Children.Add(contextToolbarRows);

         var toolbarRowButtons = new StackPanel
         {
            Margin = new Thickness(0, 8, 0, 8),
            Orientation = Orientation.Horizontal
         };
         Grid.SetRow(toolbarRowButtons, 1);
         // Add Row is not registered, and only Delete Row gets a field.
         toolbarRowButtons.Children.Add(CreateButton("Add Row", 72, new Thickness(0, 0, 8, 0), AvaloniaEvent27));
         toolbarRowButtons.Children.Add(Register(nameScope, "RemoveContextToolbarRowButton",
            CreateButton("Delete Row", 82, new Thickness(), AvaloniaEvent28)));
         toolbarGrid.Children.Add(toolbarRowButtons);

         var contextToolbarCommands = Register(nameScope, "ContextToolbarCommands", new ListBox());
         Grid.SetRow(contextToolbarCommands, 2);
         contextToolbarCommands.SelectionChanged += ContextToolbarCommands_SelectionChanged;
         toolbarGrid.Children.Add(contextToolbarCommands);

         var toolbarCommandButtons = new StackPanel
         {
            Margin = new Thickness(0, 8, 0, 0),
            Orientation = Orientation.Horizontal
         };
         Grid.SetRow(toolbarCommandButtons, 3);
         toolbarCommandButtons.Children.Add(Register(nameScope, "AddContextToolbarCommandButton",
            CreateButton("Add Commands...", 112, new Thickness(0, 0, 8, 0), AvaloniaEvent29)));
         toolbarCommandButtons.Children.Add(Register(nameScope, "RemoveContextToolbarCommandButton",
            CreateButton("Remove", 74, new Thickness(0, 0, 8, 0), AvaloniaEvent30)));
         // Labelled Left but stored in MoveContextToolbarCommandUpButton, while Right pairs with
         // the Down field.
         toolbarCommandButtons.Children.Add(Register(nameScope, "MoveContextToolbarCommandUpButton",
            CreateButton("Left", 70, new Thickness(0, 0, 8, 0), AvaloniaEvent31)));
         toolbarCommandButtons.Children.Add(Register(nameScope, "MoveContextToolbarCommandDownButton",
            CreateButton("Right", 70, new Thickness(), AvaloniaEvent32)));
         toolbarGrid.Children.Add(toolbarCommandButtons);

         var toolbarGroup = new GroupBox { Header = "Mini toolbar rows", Content = toolbarGrid };
         Grid.SetColumn(toolbarGroup, 0);
         grid.Children.Add(toolbarGroup);

         // Mirrors the toolbar half exactly, with ContextMenu names and handlers AvaloniaEvent33
         // to AvaloniaEvent38 in place of the ContextToolbar ones and AvaloniaEvent27 to
         // AvaloniaEvent32.
         var menuGrid = new Grid
         {
            Margin = new Thickness(8),
            RowDefinitions = new RowDefinitions("130,Auto,*,Auto")
         };
         var contextMenuRows = Register(nameScope, "ContextMenuRows", new ListBox());
         contextMenuRows.SelectionChanged += ContextMenuRows_SelectionChanged;
         menuGrid.Children.Add(contextMenuRows);

         var menuRowButtons = new StackPanel
         {
            Margin = new Thickness(0, 8, 0, 8),
            Orientation = Orientation.Horizontal
         };
         Grid.SetRow(menuRowButtons, 1);
         menuRowButtons.Children.Add(CreateButton("Add Row", 72, new Thickness(0, 0, 8, 0), AvaloniaEvent33));
         menuRowButtons.Children.Add(Register(nameScope, "RemoveContextMenuRowButton",
            CreateButton("Delete Row", 82, new Thickness(), AvaloniaEvent34)));
         menuGrid.Children.Add(menuRowButtons);

         var contextMenuCommands = Register(nameScope, "ContextMenuCommands", new ListBox());
         Grid.SetRow(contextMenuCommands, 2);
         contextMenuCommands.SelectionChanged += ContextMenuCommands_SelectionChanged;
         menuGrid.Children.Add(contextMenuCommands);

         var menuCommandButtons = new StackPanel
         {
            Margin = new Thickness(0, 8, 0, 0),
            Orientation = Orientation.Horizontal
         };
         Grid.SetRow(menuCommandButtons, 3);
         menuCommandButtons.Children.Add(Register(nameScope, "AddContextMenuCommandButton",
            CreateButton("Add Commands...", 112, new Thickness(0, 0, 8, 0), AvaloniaEvent35)));
         menuCommandButtons.Children.Add(Register(nameScope, "RemoveContextMenuCommandButton",
            CreateButton("Remove", 74, new Thickness(0, 0, 8, 0), AvaloniaEvent36)));
         menuCommandButtons.Children.Add(Register(nameScope, "MoveContextMenuCommandUpButton",
            CreateButton("Left", 70, new Thickness(0, 0, 8, 0), AvaloniaEvent37)));
         menuCommandButtons.Children.Add(Register(nameScope, "MoveContextMenuCommandDownButton",
            CreateButton("Right", 70, new Thickness(), AvaloniaEvent38)));
         menuGrid.Children.Add(menuCommandButtons);

         var menuGroup = new GroupBox { Header = "Context-menu rows", Content = menuGrid };
         Grid.SetColumn(menuGroup, 2);
         grid.Children.Add(menuGroup);

         return new TabItem { Header = "Context Menus", Content = grid };
      }

      /// <summary>
      /// Keyboard Shortcuts tab: a shortcut list at least 480 pixels wide in the star column, with
      /// a button column beside it.
      /// </summary>
      private TabItem BuildKeyboardShortcutsTab(NameScope nameScope)
      {
         var grid = new Grid
         {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
         };

         var shortcutList = Register(nameScope, "ShortcutList", new ListBox { MinWidth = 480 });
         shortcutList.SelectionChanged += ShortcutList_SelectionChanged;
         grid.Children.Add(shortcutList);

         var buttons = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
         Grid.SetColumn(buttons, 1);
         // Only Set Shortcut... and Remove are registered, and Add Commands... has no field.
         buttons.Children.Add(CreateButton("Add Commands...", 106, new Thickness(0, 0, 0, 8), AvaloniaEvent39));
         buttons.Children.Add(Register(nameScope, "SetShortcutButton",
            CreateButton("Set Shortcut...", 106, new Thickness(0, 0, 0, 8), AvaloniaEvent40)));
         buttons.Children.Add(Register(nameScope, "RemoveShortcutButton",
            CreateButton("Remove", 106, new Thickness(), AvaloniaEvent41)));
         grid.Children.Add(buttons);

         return new TabItem { Header = "Keyboard Shortcuts", Content = grid };
      }

      /// <summary>
      /// Builds row 2: Apply, OK and Cancel, right-aligned. None of them is registered, so their
      /// only link to the class is their click handlers.
      /// </summary>
      private Control BuildFooter()
      {
         var footer = new StackPanel
         {
            Margin = new Thickness(0, 12, 0, 0),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
         };
         Grid.SetRow(footer, 2);
         footer.Children.Add(CreateButton("Apply", 82, new Thickness(0, 0, 8, 0), AvaloniaEvent42));
         footer.Children.Add(CreateButton("OK", 82, new Thickness(0, 0, 8, 0), AvaloniaEvent43));
         footer.Children.Add(CreateButton("Cancel", 82, new Thickness(), AvaloniaEvent44));
         return footer;
      }
   }
}
