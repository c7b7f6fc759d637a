// Stand-in for Actipro's Avalonia dock site (which NuGet doesn't serve here): the dock site shows its
// content (the workspace) in the middle of split panels, with one tab container of tool windows for
// each side that has open windows, and opens document windows as tabs of the workspace's tabbed MDI
// container. Splitters between the parts resize them. Only the members the app uses are here.
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using ActiproSoftware.UI.Avalonia.Controls.Docking.Primitives;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking
{
	public class DockSite : ContentControl
	{
		public static readonly StyledProperty<double> SplitterSizeProperty = AvaloniaProperty.Register<DockSite, double>(nameof(SplitterSize), 4);

		private readonly Dictionary<Dock, TabControl> sideContainers = new();
		private readonly SplitContainerPanel root = new() { Orientation = Orientation.Horizontal };
		private readonly SplitContainerPanel middle = new() { Orientation = Orientation.Vertical };
		private TabbedMdiContainer fallbackDocuments;
		private DockingWindow activeWindow;

		public DockSite()
		{
			PrimaryDockHost = new DockHost(this);
			ToolWindows.CollectionChanged += (_, _) => Adopt(ToolWindows);
			DocumentWindows.CollectionChanged += (_, _) => Adopt(DocumentWindows);
			Template = new FuncControlTemplate<DockSite>((site, scope) =>
			{
				var presenter = new ContentPresenter
				{
					Name = "PART_ContentPresenter",
					[!ContentPresenter.ContentProperty] = site[!ContentProperty],
					[!ContentPresenter.ContentTemplateProperty] = site[!ContentTemplateProperty],
				}.RegisterInNameScope(scope);
				site.workspacePresenter = presenter;
				site.Arrange();
				return new Border
				{
					[!Border.BackgroundProperty] = site[!BackgroundProperty],
					[!Border.BorderBrushProperty] = site[!BorderBrushProperty],
					[!Border.BorderThicknessProperty] = site[!BorderThicknessProperty],
					[!Border.PaddingProperty] = site[!PaddingProperty],
					Child = site.root,
				};
			});
		}

		private ContentPresenter workspacePresenter;

		public AvaloniaList<ToolWindow> ToolWindows { get; } = new();
		public AvaloniaList<DocumentWindow> DocumentWindows { get; } = new();
		public DockHost PrimaryDockHost { get; }

		public double SplitterSize { get => GetValue(SplitterSizeProperty); set => SetValue(SplitterSizeProperty, value); }
		/// <summary>
		/// UseHostedPopups, IsLiveSplittingEnabled and ToolWindowsTabOverflowBehavior are plain
		/// properties that nothing in this stub reads. In Actipro they choose how floating windows
		/// are hosted, whether splitter drags resize live, and how the tool window tab strip
		/// overflows.
		/// </summary>
		public bool UseHostedPopups { get; set; }
		public bool IsLiveSplittingEnabled { get; set; } = true;
		public TabOverflowBehavior ToolWindowsTabOverflowBehavior { get; set; }

		public event EventHandler<DockingWindowEventArgs> WindowActivated;
		public event EventHandler<DockingWindowEventArgs> WindowDeactivated;

		private void Adopt<T>(IEnumerable<T> windows) where T : DockingWindow
		{
			foreach (var window in windows)
				window.DockSite = this;
		}

		internal void DockToSide(ToolWindow window, Dock side)
		{
			if (!sideContainers.TryGetValue(side, out var container))
				sideContainers[side] = container = new TabControl { TabStripPlacement = Dock.Bottom };
			AddToContainer(window, container, DockingWindowState.Docked);
		}

		internal void OpenDocument(DocumentWindow window)
		{
			var container = (Content as ILogical)?.GetSelfAndLogicalDescendants().OfType<TabbedMdiContainer>().FirstOrDefault()
				?? (fallbackDocuments ??= new TabbedMdiContainer());
			AddToContainer(window, container, DockingWindowState.Document);
		}

		/// <summary>Shows the window as a tab (headed by its title) of the container.</summary>
		internal void AddToContainer(DockingWindow window, TabControl container, DockingWindowState state)
		{
			Remove(window);
			var tab = new TabItem { Content = window, FontSize = 13, [!HeaderedContentControl.HeaderProperty] = window[!DockingWindow.TitleProperty] };
			container.Items.Add(tab);
			container.SelectedItem = tab;
			window.DockSite = this;
			window.ParentContainer = container;
			window.State = state;
			window.IsOpen = true;
			Arrange();
		}

		internal void Remove(DockingWindow window)
		{
			if (window.ParentContainer is TabControl container)
			{
				var tab = container.Items.OfType<TabItem>().FirstOrDefault(item => ReferenceEquals(item.Content, window));
				if (tab != null)
				{
					tab.Content = null;
					container.Items.Remove(tab);
				}
			}
			window.ParentContainer = null;
			if (ReferenceEquals(activeWindow, window))
			{
				activeWindow = null;
				WindowDeactivated?.Invoke(this, new DockingWindowEventArgs(window));
			}
			Arrange();
		}

		internal void Activate(DockingWindow window)
		{
			if (window.ParentContainer is TabControl container)
				container.SelectedItem = container.Items.OfType<TabItem>().FirstOrDefault(item => ReferenceEquals(item.Content, window));
			if (ReferenceEquals(activeWindow, window))
				return;
			var previous = activeWindow;
			activeWindow = window;
			if (previous != null)
				WindowDeactivated?.Invoke(this, new DockingWindowEventArgs(previous));
			WindowActivated?.Invoke(this, new DockingWindowEventArgs(window));
		}

		/// <summary>Lays out the side containers that hold windows around the workspace: left | (top / workspace / bottom) | right.</summary>
		private void Arrange()
		{
			if (workspacePresenter == null)
				return;
			TabControl Side(Dock side) => sideContainers.TryGetValue(side, out var c) && c.Items.Count > 0 ? c : null;
			var center = new List<Control>();
			if (Side(Dock.Top) is { } top)
				center.Add(top);
			center.Add(workspacePresenter);
			if (fallbackDocuments?.Items.Count > 0)
				center.Add(fallbackDocuments);
			if (Side(Dock.Bottom) is { } bottom)
				center.Add(bottom);
			middle.SetElements(center, workspacePresenter, SplitterSize, SizeOf);
			var across = new List<Control>();
			if (Side(Dock.Left) is { } left)
				across.Add(left);
			across.Add(middle);
			if (Side(Dock.Right) is { } right)
				across.Add(right);
			root.SetElements(across, middle, SplitterSize, SizeOf);
		}

		/// <summary>A side container's size, minimum and maximum come from its first window.</summary>
		private static (Size Docked, Size Min, Size Max) SizeOf(Control element) =>
			element is TabControl container && container.Items.OfType<TabItem>().Select(tab => tab.Content).OfType<DockingWindow>().FirstOrDefault() is { } window
				? (window.ContainerDockedSize, window.ContainerMinSize, window.ContainerMaxSize)
				: (new Size(300, 200), new Size(0, 0), new Size(double.PositiveInfinity, double.PositiveInfinity));

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == SplitterSizeProperty)
				Arrange();
		}
	}

	/// <summary>The dock site's main host, which holds the workspace.</summary>
	public class DockHost
	{
		private readonly DockSite dockSite;

		internal DockHost(DockSite dockSite)
		{
			this.dockSite = dockSite;
		}

		public Workspace Workspace => (dockSite.Content as ILogical)?.GetSelfAndLogicalDescendants().OfType<Workspace>().FirstOrDefault();
	}

	/// <summary>The area in the middle of the dock site, usually holding a tabbed MDI host.</summary>
	public class Workspace : ContentControl
	{
		public Workspace()
		{
			Template = DockingWindow.ContentTemplate();
		}
	}

	public class TabbedMdiHost : ContentControl
	{
		public TabbedMdiHost()
		{
			Template = DockingWindow.ContentTemplate();
		}

		/// <summary>
		/// Neither behavior is read in this stub, so the document tabs keep a plain TabControl's
		/// layout. In Actipro these set tab overflow and how a lone tab is shown.
		/// </summary>
		public TabOverflowBehavior TabOverflowBehavior { get; set; }
		public SingleTabLayoutBehavior SingleTabLayoutBehavior { get; set; }
	}

	/// <summary>The tabs of the open document windows.</summary>
	public class TabbedMdiContainer : TabControl
	{
		protected override Type StyleKeyOverride => typeof(TabControl);
	}
}

namespace ActiproSoftware.UI.Avalonia.Controls.Docking.Primitives
{
	/// <summary>A row or column of elements with a splitter between each two; one element fills the rest.</summary>
	public class SplitContainerPanel : Grid
	{
		public Orientation Orientation { get; set; }

		internal void SetElements(IReadOnlyList<Control> elements, Control fill, double splitterSize,
			Func<Control, (Size Docked, Size Min, Size Max)> sizeOf)
		{
			var horizontal = Orientation == Orientation.Horizontal;
			Children.Clear();
			ColumnDefinitions.Clear();
			RowDefinitions.Clear();
			var index = 0;
			for (var i = 0; i < elements.Count; i++)
			{
				if (i > 0)
				{
					var splitter = new SplitContainerSplitter
					{
						Orientation = Orientation,
						ElementBefore = elements[i - 1],
						ElementAfter = elements[i],
						ResizeDirection = horizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows,
					};
					AddDefinition(new GridLength(splitterSize), 0, double.PositiveInfinity);
					Place(splitter, index++);
				}
				var (docked, min, max) = sizeOf(elements[i]);
				if (ReferenceEquals(elements[i], fill))
					AddDefinition(new GridLength(1, GridUnitType.Star), 0, double.PositiveInfinity);
				else
					AddDefinition(new GridLength(horizontal ? docked.Width : docked.Height), horizontal ? min.Width : min.Height, horizontal ? max.Width : max.Height);
				Place(elements[i], index++);
			}

			void AddDefinition(GridLength length, double minimum, double maximum)
			{
				if (horizontal)
					ColumnDefinitions.Add(new ColumnDefinition(length) { MinWidth = minimum, MaxWidth = maximum });
				else
					RowDefinitions.Add(new RowDefinition(length) { MinHeight = minimum, MaxHeight = maximum });
			}

			void Place(Control element, int position)
			{
				(element.Parent as Panel)?.Children.Remove(element);
				if (horizontal)
					SetColumn(element, position);
				else
					SetRow(element, position);
				Children.Add(element);
			}
		}
	}

	public class SplitContainerSplitter : GridSplitter
	{
		protected override Type StyleKeyOverride => typeof(GridSplitter);

		public Orientation Orientation { get; set; }
		/// <summary>
		/// ElementBefore and ElementAfter are set but never read here. Resizing comes from
		/// GridSplitter acting on the grid definitions next to it.
		/// </summary>
		public Control ElementBefore { get; set; }
		public Control ElementAfter { get; set; }
	}
}
