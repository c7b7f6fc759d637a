using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.AvaloniaUI;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D
{
	public partial class CommandStackViewer : ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow
	{
		protected override Type StyleKeyOverride => typeof(ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow);

		public AbsGeometricObject GeomObject { get; set; }
		public CommandModeManager CommandModeManager { get { return GeomObject.CommandModeManager; } }
		public CommandStack Stack { get { return GeomObject.AbsExecutive.CommandStack; } }
		private int Current { get; set; }

		public CommandStackViewer()
		{
			this.InitializeComponent();
		}

		public CommandStackViewer(AbsGeometricObject geomObject, ActiproSoftware.UI.Avalonia.Controls.Docking.DockSite dockSite, string name = null, string title = null) : base(dockSite, null, null, null, null)
		{
			this.InitializeComponent();
			if (name != null) this.Name = name;
			if (title != null) this.Title = title;
			if (geomObject != null)
			{
				this.GeomObject = geomObject;
				geomObject.AbsExecutive.CommandStack.ListChanged += commandStackChanged;
				LoadTreeFromCommandStack();
			}
		}

		private void commandStackChanged(CommandStack.StackChangeType nothing)
		{
			this.LoadTreeFromCommandStack();
		}

		public void LoadTreeFromCommandStack()
		{
		}

		private TreeViewItem CreateItemFromCommand(AbstractSubObjectCommand cmd, int i)
		{
			AbstractSubObjectCommand active = this.Stack.CurrentCommand;

			MenuItem setCommand = new();
			setCommand.Header = "Set Current Command";
			setCommand.IsEnabled = true;
			setCommand.Click += this.SetCommand_Click;

			Image myImage = new Image();
			BitmapImage myBrush = new BitmapImage();
			myBrush.BeginInit();
			myBrush.UriSource = cmd.GetURI();
			myBrush.EndInit();

			myImage.Source = myBrush;

			TextBlock textBlock1 = new()
			{
				Text = "   " + cmd.ToString().Split('.')[cmd.ToString().Split('.').Length - 1]
			};
			if (active != null && active == cmd) textBlock1.Text += " - Active";

			StackPanel sp1 = new();
			sp1.Children.Add(myImage);
			sp1.Children.Add(textBlock1);

			sp1.Orientation = Avalonia.Layout.Orientation.Horizontal;
			sp1.Margin = new Avalonia.Thickness(3);

			TreeViewItem tvItem = new();

			tvItem.ContextMenu = new ContextMenu();
			tvItem.ContextMenu.Items.Add(setCommand);
			tvItem.Header = sp1;
			tvItem.IsExpanded = true;
			tvItem.PointerMoved += tvItem_MouseMove;
			tvItem.PointerExited += tvItem_MouseLeave;
			tvItem.BorderThickness = new Avalonia.Thickness(1);

			tvItem.Resources.Add(cmd.GetType(), cmd);

			// There is no SelectedItem concept so we want to highlight the newly added object here
			if (active != null && active == cmd)
			{
				tvItem.IsSelected = true;
				tvItem.Background = Avalonia.Media.Brushes.Crimson;
				// setup the current selection index value
				this.Current = i;
			}

			return tvItem;
		}

		private void SetCommand_Click(object sender, RoutedEventArgs e)
		{
			MenuItem mnu = (MenuItem)sender;
			if (mnu == null) return;
			ContextMenu ctxMenu = (ContextMenu)mnu.Parent;
			if (ctxMenu == null) return;

			TreeViewItem tvItem = (TreeViewItem)ctxMenu.PlacementTarget;
			if (tvItem == null) return;

			AbstractSubObjectCommand cmd = this.GetCommandFromTVItem(tvItem);

			AbstractSubObjectCommand ac = this.Stack.CurrentCommand;

			this.Stack.RollTo(cmd);
			GeomObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}


		private void tvItem_MouseMove(object sender, PointerEventArgs e)
		{
			TreeViewItem tvItem = (TreeViewItem)sender;
			if (tvItem == null) return;
			AbstractSubObjectCommand command = this.GetCommandFromTVItem(tvItem);

			AbstractSubObjectCommand active = this.Stack.CurrentCommand;

			if (command != active)
			{
				tvItem.Background = Avalonia.Media.Brushes.Yellow;
			}
			else if (command == active)
			{
				tvItem.Background = Avalonia.Media.Brushes.Crimson;
			}
		}

		private void tvItem_MouseLeave(object sender, PointerEventArgs e)
		{
			TreeViewItem tvItem = (TreeViewItem)sender;
			if (tvItem == null) return;

			AbstractSubObjectCommand command = this.GetCommandFromTVItem(tvItem);

			AbstractSubObjectCommand active = this.Stack.CurrentCommand;

			if (command != active)
			{
				tvItem.Background = Avalonia.Media.Brushes.White;
			}
			else if (command == active)
			{
				tvItem.Background = Avalonia.Media.Brushes.Crimson;
			}

		}

		private void myTree_SelectedItemChanged(object sender, Teltazo.AvaloniaUI.RoutedPropertyChangedEventArgs<object> e)
		{
			TreeViewItem oldItem = (TreeViewItem)e.OldValue;
			if (oldItem is null) return;

			AbstractSubObjectCommand command = this.GetCommandFromTVItem(oldItem);

			AbstractSubObjectCommand active = this.Stack.CurrentCommand;

			// we are interested in the item that was unselected
			if (command != active)
				oldItem.Background = Avalonia.Media.Brushes.White;
			else if (command == active)
				oldItem.Background = Avalonia.Media.Brushes.Crimson;
		}

		private AbstractSubObjectCommand GetCommandFromTVItem(TreeViewItem itm)
		{
			System.Collections.IEnumerator enumerator1 = itm.Resources.GetEnumerator();
			bool mn = enumerator1.MoveNext();

			return (AbstractSubObjectCommand)((System.Collections.Generic.KeyValuePair<object, object>)enumerator1.Current).Value;
		}


		private void AvaloniaEvent1(object? sender, Avalonia.Controls.SelectionChangedEventArgs e) => myTree_SelectedItemChanged(sender, new Teltazo.AvaloniaUI.RoutedPropertyChangedEventArgs<object>(e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null, e.AddedItems.Count > 0 ? e.AddedItems[0] : null));
	}

}
