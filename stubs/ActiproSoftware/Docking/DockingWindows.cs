// Stand-in for Actipro's Avalonia docking windows (which NuGet doesn't serve here): a docking window
// is a content control that its dock site shows either as a tab of a tool window container docked to
// one side (tool windows) or as a tab of the workspace's tabbed MDI container (documents). Only the
// members the app uses are here.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking
{
	public enum DockingWindowState
	{
		Docked,
		Document,
		Floating,
	}

	public enum TabLayoutKind
	{
		Pinned,
		Stacked,
	}

	public enum TabOverflowBehavior
	{
		Menu,
		Wrap,
	}

	public enum SingleTabLayoutBehavior
	{
		Show,
		Hide,
	}

	public class DockingWindowEventArgs : EventArgs
	{
		public DockingWindowEventArgs(DockingWindow window)
		{
			Window = window;
		}

		public DockingWindow Window { get; }
	}

	public abstract class DockingWindow : ContentControl
	{
		public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<DockingWindow, string>(nameof(Title));
		public static readonly DirectProperty<DockingWindow, bool> IsOpenProperty =
			AvaloniaProperty.RegisterDirect<DockingWindow, bool>(nameof(IsOpen), window => window.IsOpen);
		public static readonly DirectProperty<DockingWindow, DockingWindowState> StateProperty =
			AvaloniaProperty.RegisterDirect<DockingWindow, DockingWindowState>(nameof(State), window => window.State);

		private bool isOpen;
		private DockingWindowState state;

		protected DockingWindow()
		{
			Template = ContentTemplate();
		}

		public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

		public static readonly StyledProperty<Color?> TabTintColorProperty = AvaloniaProperty.Register<DockingWindow, Color?>(nameof(TabTintColor));

		/// <summary>The colour the window's tab is tinted with; null leaves the theme's colour.</summary>
		public Color? TabTintColor { get => GetValue(TabTintColorProperty); set => SetValue(TabTintColorProperty, value); }

		public bool IsOpen
		{
			get => isOpen;
			internal set => SetAndRaise(IsOpenProperty, ref isOpen, value);
		}

		public DockingWindowState State
		{
			get => state;
			internal set => SetAndRaise(StateProperty, ref state, value);
		}

		public DockSite DockSite { get; internal set; }

		/// <summary>The tab container the window is shown in, or null while it is closed.</summary>
		public Control ParentContainer { get; internal set; }

		public bool CanClose { get; set; } = true;
		public bool CanBecomeDocument { get; set; } = true;
		public TabLayoutKind TabbedMdiLayoutKind { get; set; }

		/// <summary>The size the window's container takes when docked (its width at a side, its height at the top or bottom).</summary>
		public Size ContainerDockedSize { get; set; } = new Size(300, 200);
		public Size ContainerMinSize { get; set; } = new Size(0, 0);
		public Size ContainerMaxSize { get; set; } = new Size(double.PositiveInfinity, double.PositiveInfinity);

		/// <summary>The side the window was last docked to.</summary>
		internal Dock DockSide { get; set; } = Dock.Right;

		public abstract void Open();

		public void Close()
		{
			DockSite?.Remove(this);
			floatingHost?.Close();
			IsOpen = false;
		}

		/// <summary>The top-level window that holds the window while it floats, else null.</summary>
		private Window floatingHost;

		/// <summary>
		/// Takes the window out of its dock site and shows it alone in a top-level window of the
		/// given size, at the given screen point or where the system places it.
		/// </summary>
		public void Float(Point? location, Size size)
		{
			if (IsOpen)
				DockSite?.Remove(this);
			floatingHost?.Close();
			Window host = new Window { Title = Title, Width = size.Width, Height = size.Height, Content = this };
			if (location is Point point)
			{
				host.WindowStartupLocation = WindowStartupLocation.Manual;
				host.Position = new PixelPoint((int)point.X, (int)point.Y);
			}
			host.Closed += (_, _) =>
			{
				host.Content = null;
				if (floatingHost == host)
				{
					floatingHost = null;
					IsOpen = false;
				}
			};
			floatingHost = host;
			State = DockingWindowState.Floating;
			IsOpen = true;
			host.Show();
		}

		public void Activate() => Activate(true);

		/// <summary>Brings the window's tab to the front and makes it the active window, focusing it when asked.</summary>
		public void Activate(bool focus)
		{
			if (!IsOpen)
				Open();
			DockSite?.Activate(this);
			if (focus)
				Focus();
		}

		/// <summary>A border around the content, as a template of code.</summary>
		internal static IControlTemplate ContentTemplate() => new FuncControlTemplate<ContentControl>((control, scope) => new Border
		{
			[!Border.BackgroundProperty] = control[!BackgroundProperty],
			[!Border.BorderBrushProperty] = control[!BorderBrushProperty],
			[!Border.BorderThicknessProperty] = control[!BorderThicknessProperty],
			[!Border.PaddingProperty] = control[!PaddingProperty],
			Child = new ContentPresenter
			{
				Name = "PART_ContentPresenter",
				[!ContentPresenter.ContentProperty] = control[!ContentProperty],
				[!ContentPresenter.ContentTemplateProperty] = control[!ContentTemplateProperty],
				[!ContentPresenter.HorizontalContentAlignmentProperty] = control[!HorizontalContentAlignmentProperty],
				[!ContentPresenter.VerticalContentAlignmentProperty] = control[!VerticalContentAlignmentProperty],
			}.RegisterInNameScope(scope),
		});
	}

	public class ToolWindow : DockingWindow
	{
		public ToolWindow()
		{
		}

		public ToolWindow(DockSite dockSite)
			: this(dockSite, null, null, null, null)
		{
		}

		public ToolWindow(DockSite dockSite, string serializationId, string title)
			: this(dockSite, serializationId, title, null, null)
		{
		}

		public ToolWindow(DockSite dockSite, string serializationId, string title, IImage image, object content)
		{
			if (serializationId != null)
				Name = serializationId;
			if (title != null)
				Title = title;
			if (content != null)
				Content = content;
			dockSite?.ToolWindows.Add(this);
		}

		/// <summary>Opens the window at the side it was last docked to.</summary>
		public override void Open()
		{
			if (!IsOpen)
				Dock();
		}

		public void Dock() => Dock(DockSite, DockSide);

		public void Dock(DockSite dockSite, Dock side)
		{
			if (dockSite == null)
				throw new InvalidOperationException("The tool window has no dock site.");
			if (!dockSite.ToolWindows.Contains(this))
				dockSite.ToolWindows.Add(this);
			DockSide = side;
			dockSite.DockToSide(this, side);
		}

		/// <summary>Puts the window in the same container as the target, as another tab.</summary>
		public void Attach(DockingWindow target)
		{
			if (target?.ParentContainer is TabControl container && target.DockSite != null)
			{
				DockSide = target.DockSide;
				target.DockSite.AddToContainer(this, container, target.State);
			}
			else
			{
				Dock();
			}
		}
	}

	public class DocumentWindow : DockingWindow
	{
		public DocumentWindow()
		{
		}

		public DocumentWindow(DockSite dockSite)
		{
			dockSite?.DocumentWindows.Add(this);
		}

		/// <summary>Opens the window as a tab of the workspace's tabbed MDI container.</summary>
		public override void Open()
		{
			if (DockSite == null)
				throw new InvalidOperationException("The document window has no dock site.");
			if (!IsOpen)
				DockSite.OpenDocument(this);
		}
	}
}
