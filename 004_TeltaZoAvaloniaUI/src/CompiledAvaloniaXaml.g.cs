namespace Teltazo.AvaloniaUI
{
    using ActiproSoftware.UI.Avalonia.Controls.Docking;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Styling;

    public partial class MaterialViewer : ToolWindow
    {
        private Button quickSettingsButton;
        private Button loadSavedMaterialsButton;
        private Button loadMdlMaterialButton;
        private Button uvMapButton;
        private TextBlock selectedMaterialName;
        private TextBox selectedMaterialParameters;
        private TreeView myMaterialTree;
        private TextBlock iconSizeLabel;
        private Slider iconSizeSlider;
        private WrapPanel materialWrapPanel;

        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Register(nameScope, "myMaterialViewer", this);
            Title = "Materials";
            BindResource(this, TemplatedControl.BackgroundProperty, "ApplicationSurfaceBrush");
            BindResource(this, TemplatedControl.ForegroundProperty, "ApplicationForegroundBrush");

            var rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition(90, GridUnitType.Pixel));
            rootGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            Content = rootGrid;

            // Toolbar area with three rows of buttons
            var toolbarGrid = new Grid();
            Grid.SetRow(toolbarGrid, 0);
            toolbarGrid.RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));
            toolbarGrid.RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));
            toolbarGrid.RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));
            rootGrid.Children.Add(toolbarGrid);

            var firstRow = CreateToolbarRow(0);
            toolbarGrid.Children.Add(firstRow);
            firstRow.Children.Add(CreateSpacer());

            var newMaterialButton = new Button
            {
                Content = "New Material",
                Height = 23,
                MinWidth = 82,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTip.SetTip(newMaterialButton, "Create a new material in the selected folder");
            newMaterialButton.Click += NewMaterialButton_Click;
            firstRow.Children.Add(newMaterialButton);

            firstRow.Children.Add(CreateSpacer());

            var deleteButton = new Button
            {
                Content = "Delete",
                Height = 23,
                MinWidth = 40,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            deleteButton.Bind(Button.CommandProperty, new ReflectionBinding("DeleteCommand"));
            firstRow.Children.Add(deleteButton);

            firstRow.Children.Add(CreateSpacer());

            quickSettingsButton = Register(nameScope, "quickSettingsButton", new Button
            {
                Content = "Quick Settings...",
                Height = 23,
                MinWidth = 98,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = false
            });
            ToolTip.SetTip(quickSettingsButton, "Set material type, reflectiveness, and roughness");
            quickSettingsButton.Click += QuickMaterialSettingsButton_Click;
            firstRow.Children.Add(quickSettingsButton);

            var secondRow = CreateToolbarRow(1);
            toolbarGrid.Children.Add(secondRow);
            secondRow.Children.Add(CreateSpacer());

            loadSavedMaterialsButton = Register(nameScope, "loadSavedMaterialsButton", new Button
            {
                Content = "Load Saved Materials",
                Height = 23,
                MinWidth = 128,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            });
            ToolTip.SetTip(loadSavedMaterialsButton, "Browse reusable materials and their saved icons from Application Settings > Folders Used > Created Materials");
            loadSavedMaterialsButton.Click += LoadSavedMaterialsButton_Click;
            secondRow.Children.Add(loadSavedMaterialsButton);

            secondRow.Children.Add(CreateSpacer());

            loadMdlMaterialButton = Register(nameScope, "loadMdlMaterialButton", new Button
            {
                Content = "Load MDL Material",
                Height = 23,
                MinWidth = 116,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            });
            ToolTip.SetTip(loadMdlMaterialButton, "Browse NVIDIA MDL materials by category and thumbnail. Each color or finish preset can be selected individually; Ctrl-click or Shift-click imports several presets.");
            loadMdlMaterialButton.Click += ImportMdlMaterial_Click;
            secondRow.Children.Add(loadMdlMaterialButton);

            var thirdRow = CreateToolbarRow(2);
            toolbarGrid.Children.Add(thirdRow);
            thirdRow.Children.Add(CreateSpacer());

            var loadPbrButton = new Button
            {
                Content = "Load PBR",
                Height = 23,
                MinWidth = 68,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTip.SetTip(loadPbrButton, "Create a material from a PBR texture folder");
            loadPbrButton.Click += LoadPbrTextureFolder_Click;
            thirdRow.Children.Add(loadPbrButton);

            thirdRow.Children.Add(CreateSpacer());

            var removeUnusedButton = new Button
            {
                Content = "Remove Unused",
                Height = 23,
                MinWidth = 94,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTip.SetTip(removeUnusedButton, "Delete materials that are not assigned to any face");
            removeUnusedButton.Click += RemoveUnusedMaterialsButton_Click;
            thirdRow.Children.Add(removeUnusedButton);

            uvMapButton = Register(nameScope, "uvMapButton", new Button
            {
                Content = "UV Map",
                Height = 23,
                MinWidth = 60,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = false
            });
            ToolTip.SetTip(uvMapButton, "Create and edit UV mapping for objects using the selected materials");
            uvMapButton.Click += UvMap_Click;
            thirdRow.Children.Add(uvMapButton);

            // Hidden details of the selected material
            var detailsPanel = new StackPanel { IsVisible = false };
            rootGrid.Children.Add(detailsPanel);

            selectedMaterialName = Register(nameScope, "selectedMaterialName", new TextBlock());
            detailsPanel.Children.Add(selectedMaterialName);

            selectedMaterialParameters = Register(nameScope, "selectedMaterialParameters", new TextBox());
            detailsPanel.Children.Add(selectedMaterialParameters);

            // Library tree above, scene material icons below
            var contentGrid = new Grid();
            Grid.SetRow(contentGrid, 1);
            contentGrid.RowDefinitions.Add(new RowDefinition(360, GridUnitType.Pixel) { MinHeight = 100 });
            contentGrid.RowDefinitions.Add(new RowDefinition(5, GridUnitType.Pixel));
            contentGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 160 });
            rootGrid.Children.Add(contentGrid);

            var libraryPanel = new DockPanel();
            Grid.SetRow(libraryPanel, 0);
            BindResource(libraryPanel, Panel.BackgroundProperty, "ApplicationControlSurfaceBrush");
            contentGrid.Children.Add(libraryPanel);

            var libraryTitle = new TextBlock
            {
                Text = "Material Library",
                FontWeight = FontWeight.SemiBold
            };
            BindResource(libraryTitle, TextBlock.ForegroundProperty, "ApplicationForegroundBrush");
            libraryPanel.Children.Add(CreateHeaderBorder(Avalonia.Controls.Dock.Top, new Thickness(8, 6, 8, 6), new Thickness(0, 0, 0, 1), libraryTitle));

            myMaterialTree = Register(nameScope, "myMaterialTree", new TreeView
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0)
            });
            BindResource(myMaterialTree, TemplatedControl.ForegroundProperty, "ApplicationForegroundBrush");
            myMaterialTree.SelectionChanged += OnFolderSelectionChanged;
            myMaterialTree.Styles.Add(new Style(x => x.OfType<TreeViewItem>().Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 22d),
                    new Setter(Decorator.PaddingProperty, new Thickness(2, 0, 2, 0))
                }
            });
            myMaterialTree.Styles.Add(new Style(x => x.OfType<TreeViewItem>().Template().OfType<Grid>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 22d)
                }
            });
            libraryPanel.Children.Add(myMaterialTree);

            var splitter = new GridSplitter
            {
                Height = 5,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                ResizeDirection = GridResizeDirection.Rows,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext
            };
            Grid.SetRow(splitter, 1);
            BindResource(splitter, TemplatedControl.BackgroundProperty, "ApplicationBorderBrush");
            contentGrid.Children.Add(splitter);

            var scenePanel = new DockPanel();
            Grid.SetRow(scenePanel, 2);
            contentGrid.Children.Add(scenePanel);

            var sceneTitle = new TextBlock
            {
                Text = "Scene Materials",
                FontWeight = FontWeight.SemiBold
            };
            scenePanel.Children.Add(CreateHeaderBorder(Avalonia.Controls.Dock.Top, new Thickness(8, 6, 8, 6), new Thickness(0, 0, 0, 1), sceneTitle));

            var iconSizePanel = new DockPanel();

            var iconSizeCaption = new TextBlock
            {
                Text = "Icon size",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            BindResource(iconSizeCaption, TextBlock.ForegroundProperty, "ApplicationForegroundBrush");
            iconSizePanel.Children.Add(iconSizeCaption);

            iconSizeLabel = Register(nameScope, "iconSizeLabel", new TextBlock
            {
                Width = 32,
                Text = "85",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            });
            DockPanel.SetDock(iconSizeLabel, Avalonia.Controls.Dock.Right);
            BindResource(iconSizeLabel, TextBlock.ForegroundProperty, "ApplicationForegroundBrush");
            iconSizePanel.Children.Add(iconSizeLabel);

            iconSizeSlider = Register(nameScope, "iconSizeSlider", new Slider
            {
                Minimum = 48,
                Maximum = 160,
                Value = 85,
                TickFrequency = 8,
                IsSnapToTickEnabled = true,
                VerticalAlignment = VerticalAlignment.Center
            });
            iconSizeSlider.ValueChanged += (sender, e) => OnIconSizeChanged(sender, new RoutedPropertyChangedEventArgs<double>(e.OldValue, e.NewValue));
            iconSizePanel.Children.Add(iconSizeSlider);

            scenePanel.Children.Add(CreateHeaderBorder(Avalonia.Controls.Dock.Bottom, new Thickness(8, 4, 8, 4), new Thickness(0, 1, 0, 0), iconSizePanel));

            var materialScrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            materialWrapPanel = Register(nameScope, "materialWrapPanel", new WrapPanel
            {
                Margin = new Thickness(6)
            });
            materialScrollViewer.Content = materialWrapPanel;
            scenePanel.Children.Add(materialScrollViewer);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private static T Register<T>(NameScope nameScope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        private static void BindResource(StyledElement element, AvaloniaProperty property, string resourceKey)
        {
            element.Bind(property, element.GetResourceObservable(resourceKey));
        }

        private static StackPanel CreateToolbarRow(int row)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Height = 30
            };
            Grid.SetRow(panel, row);
            return panel;
        }

        private static StackPanel CreateSpacer()
        {
            return new StackPanel
            {
                Width = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private static Border CreateHeaderBorder(Dock dock, Thickness padding, Thickness borderThickness, Control child)
        {
            var border = new Border
            {
                Padding = padding,
                BorderThickness = borderThickness,
                Child = child
            };
            DockPanel.SetDock(border, dock);
            BindResource(border, Border.BorderBrushProperty, "ApplicationBorderBrush");
            return border;
        }
    }
}
