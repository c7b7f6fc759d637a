/*
 * Base ribbon window that gives Avalonia windows a WPF-style surface: Left/Top,
 * ActualWidth/ActualHeight, RestoreBounds, DialogResult, a blocking ShowDialog and command
 * bindings. Avalonia overrides forward to empty virtual hooks (OnClosing, OnSourceInitialized,
 * OnLocationChanged, OnStateChanged, OnRenderSizeChanged) for subclasses to override. Position and
 * size handlers refresh a cached normal-state rectangle before calling those hooks.
 * ConfigureCenteredTitleBarHeader swaps the title bar content for an icon plus a caption bound to
 * Title.
 */
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Controls.Primitives;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Teltazo.AvaloniaUI;
using Teltazo.LicenseInterfaceCryptolens;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;
using System.Linq;
using AvaloniaDialogs = Teltazo.VPGATopLevelObjects.AvaloniaDialogs;
using System.Threading.Tasks;

namespace Teltazo.Cyborg3D
{
	public class ApplicationRibbonWindow : RibbonWindow
	{
		public Avalonia.Rect RestoreBounds => restoreBounds;

		/// <summary>
		/// The rectangle is recorded only in the Normal state with a positive size, so minimizing
		/// or maximizing keeps the last normal rectangle. For example, a window at (100,50) sized
		/// 800x600 keeps that rectangle after being maximized.
		/// </summary>
		private void UpdateRestoreBounds()
		{
			if (WindowState == Avalonia.Controls.WindowState.Normal &&
				Bounds.Width > 0 &&
				Bounds.Height > 0)
			{
				restoreBounds = new Avalonia.Rect(Position.X, Position.Y, Bounds.Width, Bounds.Height);
			}
		}

		public CommandBindingCollection CommandBindings => Teltazo.AvaloniaUI.ControlExtensions.GetCommandBindings(this);
		public static Window GetWindow(Visual visual) => TopLevel.GetTopLevel(visual) as Window;
		internal void ConfigureCenteredTitleBarHeader()
		{
			// This guard keeps the TemplateApplied and Loaded handlers from being attached twice.
			if (centeredTitleBarConfigured) return;

			centeredTitleBarConfigured = true;
			using var iconStream = AssetLoader.Open(new Uri("avares://PowerSurfacingStudio/Resources/CrossIcon_VS2026.ico"));
			Icon = new WindowIcon(iconStream);
			// The title bar may not be in the visual tree yet, so the content is applied now and
			// again on template apply and load. ApplyCenteredTitleBarContent returns early while
			// no title bar is found.
			ApplyCenteredTitleBarContent();
			TemplateApplied += (_, _) => ApplyCenteredTitleBarContent();
			Loaded += (_, _) => ApplyCenteredTitleBarContent();
		}
		/// <summary>
		/// Values are rounded to whole pixels, so setting Left to 10.6 gives X = 11 while Y is
		/// unchanged.
		/// </summary>
		public double Left { get => Position.X; set => Position = new Avalonia.PixelPoint((int)Math.Round(value), Position.Y); }
		public double Top { get => Position.Y; set => Position = new Avalonia.PixelPoint(Position.X, (int)Math.Round(value)); }
		public double ActualWidth => Bounds.Width;
		public double ActualHeight => Bounds.Height;
		public Avalonia.Threading.Dispatcher Dispatcher => Dispatcher.UIThread;
		public Avalonia.Controls.Window ModalOwner { get; set; }
		/// <summary>
		/// This hides the base Owner. The getter falls back to ModalOwner when the base owner is
		/// not a Window. The setter only stores ModalOwner, which ShowDialogAsync uses as the
		/// dialog owner.
		/// </summary>
		public new Avalonia.Controls.Window Owner
		{
			get => base.Owner as Avalonia.Controls.Window ?? ModalOwner;
			set => ModalOwner = value;
		}

		public bool? DialogResult
		{
			get => _dialogResult;
			// While the window is visible, setting the value also closes it with that value as the
			// dialog result. While hidden, the value is only stored.
			set
			{
				_dialogResult = value;
				if (IsVisible)
					Close(value);
			}
		}
		private bool? _dialogResult;
		private bool centeredTitleBarConfigured;
		private Avalonia.Rect restoreBounds;


		public bool? ShowDialog()
		{
			return Teltazo.VPGATopLevelObjects.AvaloniaDialogs.RunModal(() => ShowDialogAsync());
		}
		protected override void OnClosing(WindowClosingEventArgs args)
		{
			// The subclass hook runs first, so a cancellation it sets is already on the args when
			// the base handling runs.
			OnClosing((CancelEventArgs)args);
			base.OnClosing(args);
		}
		protected virtual void OnClosing(CancelEventArgs args) { }
		protected virtual void OnSourceInitialized(EventArgs args) { }
		protected override void OnOpened(EventArgs args)
		{
			base.OnOpened(args);
			OnSourceInitialized(args);
		}
		protected virtual void OnLocationChanged(EventArgs args) { }
		protected virtual void OnStateChanged(EventArgs args) { }
		protected virtual void OnRenderSizeChanged(SizeChangedEventArgs args) { }

		/// <summary>
		/// The command search is skipped for events that are already handled and for keys coming
		/// from a TextBox or its descendants, so typing is not treated as a shortcut. The first
		/// routed command with a matching gesture that can execute runs and marks the event
		/// handled.
		/// </summary>
		private void OnKeyDown(object sender, KeyEventArgs args)
		{
			if (args.Handled)
				return;

			if (args.Source is Visual source && source.GetVisualAncestors().Prepend(source).Any(static visual => visual is TextBox))
				return;

			foreach (var binding in CommandBindings)
			{
				if (binding.Command is RoutedCommand routedCommand &&
					routedCommand.InputGestures.Any(gesture => gesture.Matches(args)) &&
					routedCommand.CanExecute(null, this))
				{
					routedCommand.Execute(null, this);
					args.Handled = true;
					return;
				}
			}
		}

		private void OnPositionChanged(object sender, PixelPointEventArgs args)
		{
			UpdateRestoreBounds();
			OnLocationChanged(EventArgs.Empty);
		}

		private void OnWindowSizeChanged(object sender, SizeChangedEventArgs args)
		{
			UpdateRestoreBounds();
			OnRenderSizeChanged(args);
		}

		private void OnWindowPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs args)
		{
			// Only WindowState changes are forwarded to OnStateChanged.
			if (args.Property == WindowStateProperty)
			{
				OnStateChanged(EventArgs.Empty);
			}
		}

		private void ApplyCenteredTitleBarContent()
		{
			var titleBar = this.GetVisualDescendants().OfType<WindowTitleBar>().FirstOrDefault();
			if (titleBar is null) return;

			titleBar.IsIconVisible = false;
			titleBar.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
			// With supportsRecycling false, the template builds new controls each time. The
			// caption is not hit-test visible, so pointer input passes to the title bar beneath
			// it.
			titleBar.ContentTemplate = new FuncDataTemplate<object>((_, _) =>
			{
				var content = new Grid
				{
					Name = "CenteredWindowCaption",
					ColumnDefinitions = new ColumnDefinitions("Auto,*"),
					ColumnSpacing = 8,
					VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
					IsHitTestVisible = false
				};

				content.Children.Add(new Image
				{
					Name = "WindowCaptionPlusIcon",
					Width = 20,
					Height = 20,
					Source = AbstractUIComponent.GetOrCreateImageFromURI("avares://PowerSurfacingStudio/Resources/CrossIcon_VS2026.ico").Source
				});
				var titleText = new TextBlock
				{
					Name = "WindowCaptionText",
					VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
					TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
					TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
				};
				// The binding uses this window as its source, so the caption follows later Title
				// changes.
				titleText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Title") { Source = this });
				Grid.SetColumn(titleText, 1);
				content.Children.Add(titleText);

				return new WindowCaptionLayout
				{
					Child = content,
					IsHitTestVisible = false
				};
			}, supportsRecycling: false);
		}

		private Task<bool?> ShowDialogAsync()
		{
			// Without a ModalOwner, the dialog is owned by AvaloniaDialogs.Owner.
			return base.ShowDialog<bool?>(ModalOwner ?? AvaloniaDialogs.Owner);
		}
	}
}
