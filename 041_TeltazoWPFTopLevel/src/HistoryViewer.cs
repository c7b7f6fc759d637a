/*
 * Shows the open context's history of top-level commands as a list in a docking tool window, one
 * item per command with an icon and a text label. The list is rebuilt from the
 * HistoryCommandsContainer when that container or the graphic object container changes, when the
 * viewport selection changes, and after every roll or delete action. Commands at or past the
 * container's rollback position are undone, and their items are greyed and disabled. Each item
 * keeps its command in its own Resources dictionary, and GetNodeFromTVItem reads it back for the
 * mouse handlers and the four bindable ICommand objects. Clicking an item rolls history to that
 * command; clicking the window background rolls everything forward again.
 */
using System.Collections;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Ribbon;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using Microsoft.Win32;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// History View Window
    /// </summary>
    public partial class HistoryViewer : ToolWindow
    {
        /// <summary>
        /// Reads Global.OpenContext on every access, so it always refers to whichever context is
        /// open now, not the one that was open when the window was built.
        /// </summary>
        public PlatformContext Context => Global.OpenContext;
        private int Current { get; set; }
        /// <summary>
        /// When true, SelectionChangeHandler and ContainerChanged skip rebuilding the list.
        /// LoadTreeFromContainer does not check this flag, so direct callers still rebuild.
        /// </summary>
        public bool UpdatingDisabled { get; set; }


        /// <summary>
        /// Cache of decoded icons keyed by URI string, so each distinct icon file is loaded once
        /// and shared by every item that uses it.
        /// </summary>
        Dictionary<string, BitmapImage> URIBitmapImageMap = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Name and title are optional; passing null keeps the values the base ToolWindow and the
        /// XAML provide.
        /// </summary>
        public HistoryViewer(DockSite dockSite, string name = null, string title = null)
            : base(dockSite)
        {
            InitializeComponent();

            // Add MouseDown events to deselect tree items
            this.MouseLeftButtonDown += ContainerLeftButtonDown;
            this.LostFocus += LostFocusCB;

            // Default to a black icon that inverts with theme -
            this.TabTintColor = Colors.Black;

            if (name != null) { this.Name = name; }
            if (title != null) { this.Title = title; }

            // Subscribes only if a context is already open at construction time. Otherwise
            // ResetContainer makes the subscriptions once a file is loaded.
            if (Context != null)
            {
                Context.HistoryContainer.ContainerChanged += ContainerChanged;

                LoadTreeFromContainer();
            }

            // Bind to a ViewModel instance so controls can grab data from it.
            this.myHistoryViewer.DataContext = this;
        }
        public void LostFocusCB(Object obj, RoutedEventArgs e)
        {
        }



        /// <summary>
        /// The viewport has a new selection - update selection marks.
        /// </summary>
        public void SelectionChangeHandler()
        {
            // Also skips when there is no context or no object executor, since AddContainer
            // queries ObjectExec for every command output.
            if (this.UpdatingDisabled) return;

            if (Context == null || Context.ObjectExec == null) return;

            LoadTreeFromContainer();

        }

        /// <summary>
        /// A change has happened to the command container.
        /// </summary>
        public void ContainerChanged(bool nothing)
        {

            // The context is marked modified before the UpdatingDisabled check, so a change is
            // still recorded while refreshing is suspended. The bool argument is ignored.
            Global.OpenContext.IsContextModified = true;
            if (!UpdatingDisabled)
                LoadTreeFromContainer();
        }

        /// <summary>
        /// A new file has been loaded that contains a command container.
        /// Containers always start out empty, so this needs to be called
        /// to initialize the Window.
        /// </summary>
        public void ResetContainer()
        {

            // Each handler is removed before it is added, so repeated calls (after a file load, or
            // from DeleteTheCommand) leave exactly one registration. Removing a handler that was
            // never added does nothing.
            if (Context != null && Context.GraphicObjContainer != null)
            {
                Context.HistoryContainer.ContainerChanged -= ContainerChanged;
                Context.HistoryContainer.ContainerChanged += ContainerChanged;

                LoadTreeFromContainer();
            }

            if (Context != null && Context.GraphicObjContainer != null)
            {
                Context.GraphicObjContainer.ContainerChanged -= ContainerChanged;
                Context.GraphicObjContainer.ContainerChanged += ContainerChanged;

                // The object executor may be absent, in which case selection changes do not
                // trigger a rebuild.
                if (Context.ObjectExec != null)
                {
                    Context.ObjectExec.SelectionChanged -= SelectionChangeHandler;
                    Context.ObjectExec.SelectionChanged += SelectionChangeHandler;
                }

                LoadTreeFromContainer();
            }
        }


        /// <summary>
        /// Initialize the tree from the state of the container in the open context.
        /// </summary>
        public void LoadTreeFromContainer()
        {
            // Skips the rebuild while the object executor has
            // SelectCallbackAddObjectUIUPdateDisabled set.
            if (Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled) return;

            // Calls arriving on a thread-pool thread are dropped, not marshalled to the UI thread,
            // because touching the WPF list from such a thread would throw. The list then stays as
            // it was until the next rebuild on the UI thread.
            if (Thread.CurrentThread.IsThreadPoolThread) return;

            // Every rebuild discards all items and creates new ones. Item selection is restored
            // afterwards from the object executor's selection, not kept from the old items.
            myHistTree.Items.Clear();

            var container = Context.HistoryContainer;

            AddContainer(container);

        }

        /// <summary>
        /// Walks the commands in history order and compares each index with RollbackPosition.
        /// Indices at or past it belong to undone commands. Example: with 5 commands and
        /// RollbackPosition 3, items 0 to 2 are active and items 3 and 4 are shown greyed and
        /// disabled.
        /// </summary>
        private void AddContainer(HistoryCommandsContainer container)
        {
            if (container == null) return;

            IwTArray<AbstractTopLevelCommand> commands = container.GetAllCommands();

            if (commands != null)
                for (int i = 0; i < commands.Size; i++)
                {
                    Node node = commands[i];

                    bool inactiveCommands = false;
                    if (container.RollbackPosition <= i)
                    {
                        inactiveCommands = true;

                    }

                    var itm = CreateFromNode(node, inactiveCommands);
                    if (itm != null)
                    {

                        // check if command outputs are selected then select this item
                        var outputs = node.GetOutputs();
                        // An item is marked selected if any one of its command's outputs is
                        // selected in the viewport.
                        bool selected = false;
                        foreach (var output in outputs)
                        {
                            if (Global.OpenContext.ObjectExec.IsSelected(output.UniqueId))
                                selected = true;
                        }

                        if (selected) itm.IsSelected = true;


                        // Stores the command under its runtime type as the item's only resource
                        // entry. GetNodeFromTVItem returns the first entry it finds, so this must
                        // remain the only one.
                        itm.Resources.Add(node.GetType(), node);
                        myHistTree.Items.Add(itm);

                        if (inactiveCommands)
                        {
                            // Besides the half-opacity icon set in CreateFromNode, the disabled
                            // state blocks clicks on commands that are currently undone.
                            itm.IsEnabled = false;
                        }
                    }
                }
        }

        /// <summary>
        /// Only the BitmapImage is cached; a new Image element is created on every call because a
        /// WPF element can have only one parent panel.
        /// </summary>
        private Image GetOrCreateImageFromURI(string uriString)
        {
            BitmapImage bitmapImage = null;

            if (URIBitmapImageMap.ContainsKey(uriString))
            {
                bitmapImage = URIBitmapImageMap[uriString];
            }
            else
            {
                bitmapImage = new BitmapImage();
                // UriSource must be set between BeginInit and EndInit; EndInit starts loading from
                // that URI.
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(uriString);

                if (bitmapImage.UriSource == null) return null;

                bitmapImage.EndInit();

                URIBitmapImageMap.Add(uriString, bitmapImage);
            }

            return new Image
            {
                Source = bitmapImage
            };
        }

        /// <summary>
        /// Builds the item's label from the node's text with a leading space. If the command has 1
        /// to 4 outputs, their names follow in parentheses, comma separated. For example, two
        /// outputs A and B give " Cmd (A, B)". With no outputs, or with 5 or more, the label has no
        /// list.
        /// </summary>
        private ListViewItem CreateFromNode(Node node, bool inactive = false)
        {
            var uri = this.GetMyUri(node);
            var img = GetOrCreateImageFromURI(uri.ToString());
            // Undone commands get a half-transparent icon, in addition to the item being disabled
            // in AddContainer.
            if (inactive) img.Opacity = .5;

            var txt = new TextBlock()
            {
                Text = " " + node.ToString()
            };

            var outputs = node.GetOutputs();
            if (outputs.Size > 0 && outputs.Size < 5)
            {
                txt.Text += " (";
                foreach (var output in outputs)
                {
                    txt.Text += output.ToString();
                    if (output != outputs.LastElement) txt.Text += ", ";
                }
                txt.Text += ")";
            }

            var panel = new StackPanel();
            panel.Children.Add(img);
            panel.Children.Add(txt);
            panel.Orientation = Orientation.Horizontal;
            panel.Margin = new Thickness(3);

            var item = new ListViewItem();
            item.Content = panel;

            // The right-click handler is attached only for nodes that are GraphicObjects. Every
            // item gets the move, leave and left-click handlers.
            if (node is GraphicObject)
                item.MouseRightButtonUp += Geom_MouseRightButtonUp;

            item.MouseMove += tvItem_MouseMove;
            item.MouseLeave += tvItem_MouseLeave;
            item.MouseLeftButtonUp += tvItem_MouseLeftButtonUp;
            item.BorderThickness = new System.Windows.Thickness(1);
            item.HorizontalContentAlignment = HorizontalAlignment.Left;
            item.VerticalContentAlignment = VerticalAlignment.Center;


            return item;
        }

        /// <summary>
        /// Uses the command's own icon URI. If the node is not a top-level command, or the command
        /// returns null, the bundled box icon is used instead.
        /// </summary>
        private Uri GetMyUri(Node child)
        {
            Uri uri = null;

            var tlc = child as AbstractTopLevelCommand;
            if (tlc != null)
            {
                uri = tlc.GetURI();
            }

            if (uri == null)
            {
                uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/box_16.png");
            }

            return uri;
        }

        #region Selection Stuff
        private void Geom_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var tvItem = (ListViewItem) sender;
            var placementTarget = sender as IInputElement;
            var mouseButtonPosition = e.GetPosition(placementTarget);

            var node = GetNodeFromTVItem(tvItem);
        }
        private void SetSelection_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            if (menuItem == null) return;

            ContextMenu ctxMenu = (ContextMenu)menuItem.Parent;
            if (ctxMenu == null) return;

            ListViewItem itm = (ListViewItem)ctxMenu.PlacementTarget;
            if (itm == null) return;

            var node = GetNodeFromTVItem(itm);

            var command = node as AbstractTopLevelCommand;
        }

        #endregion Selection Stuff





        /// <summary>
        /// Clicking the window background rolls the history forward to the end, which reapplies
        /// every command. The list is then rebuilt so no item is greyed, and all views are
        /// repainted.
        /// </summary>
        private void ContainerLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Global.OpenContext.HistoryContainer.RollForwardToEnd();
            LoadTreeFromContainer();
            Global.RepaintAllViews();

        }

        /// <summary>
        /// Created on first access and cached, so every binding receives the same instance.
        /// EditCommand, DeleteCommand, RollBackCommand and RollForwardCommand all follow this
        /// pattern.
        /// </summary>
        public EditHistoryCommand EditCommand
        {
            get
            {
                if (m_editCommand == null)
                {
                    m_editCommand = new EditHistoryCommand(this);
                }
                return m_editCommand;
            }
        }
        /// <summary>
        /// Bindable command that opens the selected history command for editing through the
        /// ribbon's edit-selected-object command.
        /// </summary>
        public class EditHistoryCommand : System.Windows.Input.ICommand
        {
            private HistoryViewer m_historyCommand;

            public EditHistoryCommand(HistoryViewer command)
            {
                m_historyCommand = command;
            }

            #region ICommand Members

            /// <summary>
            /// Requires the current mode to be exactly ObjectSelectionCommandMode (a GetType
            /// comparison, so derived modes do not match). It also requires a selected item whose
            /// stored node is a top-level command that reports CanBeEdited.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (Global.CommandModeController.CurrentCommandMode.GetType() != typeof(ObjectSelectionCommandMode))
                    return false;

                if (m_historyCommand.myHistTree.SelectedItem != null)
                {
                    var command = m_historyCommand.GetNodeFromTVItem(m_historyCommand.myHistTree.SelectedItem as ListViewItem) as
                        AbstractTopLevelCommand;
                    if (command == null)
                        return false;

                    if (!command.CanBeEdited()) return false;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Makes the command's object the only selection, then runs the ribbon edit command
            /// against the main window so it edits that selection.
            /// </summary>
            public void Execute(object parameter)
            {
                var command = m_historyCommand.GetNodeFromTVItem(m_historyCommand.myHistTree.SelectedItem as ListViewItem) as
                    AbstractTopLevelCommand;

                Global.OpenContext.ObjectExec.Select(command as GraphicNode, SelectAction.ClearAllSelectedItems);
                UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null, GlobalFramework.UICallback.GetMainWindow() as Window);
            }

            /// <summary>
            /// Forwards to CommandManager.RequerySuggested, so WPF requeries CanExecute on its own
            /// input and focus triggers. Nothing in this class raises the event directly.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { System.Windows.Input.CommandManager.RequerySuggested += value; }
                remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
            }

            #endregion
        }


        public DeleteTheCommand DeleteCommand
        {
            get
            {
                if (m_deleteCommand == null)
                {
                    m_deleteCommand = new DeleteTheCommand(this);
                }
                return m_deleteCommand;
            }
        }
        public class DeleteTheCommand : System.Windows.Input.ICommand
        {
            private HistoryViewer m_historyCommand;

            public DeleteTheCommand(HistoryViewer command)
            {
                m_historyCommand = command;
            }

            #region ICommand Members

            /// <summary>
            /// Needs only the mode and a selected item. Whether the item holds a command is checked
            /// later, and Execute does nothing if it does not.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (Global.CommandModeController.CurrentCommandMode.GetType() != typeof(ObjectSelectionCommandMode))
                    return false;

                if (m_historyCommand.myHistTree.SelectedItem != null)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The order matters. First the history rolls back to the command, which undoes it and
            /// every later command. Then the command itself is rolled back and disposed. Finally
            /// the remaining commands are reapplied by RollForwardToEnd, and ResetContainer
            /// re-subscribes the handlers and rebuilds the list.
            /// </summary>
            public void Execute(object parameter)
            {
                var command = m_historyCommand.GetNodeFromTVItem(m_historyCommand.myHistTree.SelectedItem as ListViewItem) as AbstractTopLevelCommand;
                if (command != null)
                {
                    Global.OpenContext.HistoryContainer.RollbackToCommand(command);
                    command.RollBack();
                    command.Dispose();

                    // fix all commands
                    Global.OpenContext.HistoryContainer.RollForwardToEnd();
                    m_historyCommand.ResetContainer();

                    Global.RepaintAllViews();
                }
            }

            public event EventHandler CanExecuteChanged
            {
                add { System.Windows.Input.CommandManager.RequerySuggested += value; }
                remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
            }

            #endregion
        }

        /// <summary>
        /// Ignored outside ObjectSelectionCommandMode. For a command item, the history first rolls
        /// forward to the end, so that RollbackToCommand always starts from the full history, and
        /// then rolls back to the clicked command. Items without a command roll everything forward
        /// instead.
        /// </summary>
        private void tvItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // only in object selection command mode - otherwise return.
            if (Global.CommandModeController.CurrentCommandMode.GetType() != typeof(ObjectSelectionCommandMode)) return;

            var tvItem = (ListViewItem)sender;
            if (tvItem == null) return;

            var node = GetNodeFromTVItem(tvItem);
            var command = node as AbstractTopLevelCommand;
            if (command != null)
            {
                var selectedCommand = node as AbstractTopLevelCommand;
                if (selectedCommand != null)
                {
                    Global.OpenContext.HistoryContainer.RollForwardToEnd();
                    Global.OpenContext.HistoryContainer.RollbackToCommand(selectedCommand);

                    IwTArray<GraphicObject> objectsToSelect = null;
                    // For an edit-in-place command, only its input objects are fetched, and no
                    // selection call follows on this path. For other commands, the outputs replace
                    // the current selection, but only when there is at least one.
                    if (selectedCommand.IsEditInPlaceCommand())
                    {
                        objectsToSelect = selectedCommand.GetInputGraphicObjects();
                    }
                    else
                    {
                        objectsToSelect = selectedCommand.GetOutputGraphicObjects();

                        if (objectsToSelect != null && objectsToSelect.Size > 0)
                        {
                            Global.OpenContext.ObjectExec.Select(objectsToSelect,
                            SelectAction.ClearAllSelectedItems);
                        }
                    }

                    // gives the history window focus again so that user can still roll back and change other stuff
                    Focus();
                    // prevents this dialog from disappearing when selecting different commands.
                    this.CanAutoHide = false;
                }
            }
            else
            {
                // This is the same roll-forward, rebuild and repaint sequence that
                // ContainerLeftButtonDown uses.
                Global.OpenContext.HistoryContainer.RollForwardToEnd();
                LoadTreeFromContainer();
                Global.RepaintAllViews();
            }
        }
        private void tvItem_MouseMove(object sender, MouseEventArgs e)
        {

            ListViewItem tvItem = (ListViewItem)sender;
            if (tvItem == null) return;

            var node = GetNodeFromTVItem(tvItem);

            if (node != null && node.GetType() != typeof(HistoryCommandsContainer))
            {
                var command = (AbstractTopLevelCommand)node;
            }
        }

        /// <summary>
        /// Resets the item's background to white when the mouse leaves. This applies only to items
        /// whose node is not a HistoryCommandsContainer.
        /// </summary>
        private void tvItem_MouseLeave(object sender, MouseEventArgs e)
        {
            ListViewItem tvItem = (ListViewItem)sender;
            if (tvItem == null) return;

            var node = GetNodeFromTVItem(tvItem);

            if (node != null && node.GetType() != typeof(HistoryCommandsContainer))
            {
                var command = (AbstractTopLevelCommand)node;

                // unhighlight moused over stuff
                tvItem.Background = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Returns the value of the first resource entry and ignores its type key. It returns null
        /// for a null item or for an item with no resources. It relies on AddContainer storing
        /// exactly one entry per item.
        /// </summary>
        private Node GetNodeFromTVItem(ListViewItem itm)
        {
            if (itm == null) return null;

            foreach (DictionaryEntry dtype in itm.Resources)
            {
                var type = dtype.Key;
                var node = (Node)dtype.Value;

                return node;
            }
            return null;
        }

        public RollBackCmd RollBackCommand
        {
            get
            {
                if (m_rollBackCommand == null)
                {
                    m_rollBackCommand = new RollBackCmd(this);
                }
                return m_rollBackCommand;
            }
        }
        public class RollBackCmd : System.Windows.Input.ICommand
        {
            private HistoryViewer m_historyViewer;

            public RollBackCmd(HistoryViewer command)
            {
                m_historyViewer = command;
            }

            #region ICommand Members

            /// <summary>
            /// Also false when no context or history container is open. Otherwise the container
            /// decides whether a step back is possible.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (Global.CommandModeController.CurrentCommandMode.GetType() != typeof(ObjectSelectionCommandMode))
                    return false;

                if (Global.OpenContext == null || Global.OpenContext.HistoryContainer == null)
                {
                    return false;
                }

                return Global.OpenContext.HistoryContainer.CanRollBackOneCommand();

            }

            /// <summary>
            /// Steps back one command, then rebuilds both this list and the object viewer's tree so
            /// both show the new state, then repaints all views.
            /// </summary>
            public void Execute(object parameter)
            {
                Global.OpenContext.HistoryContainer.RollBackOneCommand();

                m_historyViewer.LoadTreeFromContainer();

                var objectViewer = GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer;
                objectViewer.LoadTreeFromContainer();

                Global.RepaintAllViews();
            }

            public event System.EventHandler CanExecuteChanged
            {
                add { System.Windows.Input.CommandManager.RequerySuggested += value; }
                remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
            }

            #endregion
        }


        public RollForwardCmd RollForwardCommand
        {
            get
            {
                if (m_rollForwardCommand == null)
                {
                    m_rollForwardCommand = new RollForwardCmd(this);
                }
                return m_rollForwardCommand;
            }
        }
        public class RollForwardCmd : System.Windows.Input.ICommand
        {
            private HistoryViewer m_historyViewer;

            public RollForwardCmd(HistoryViewer command)
            {
                m_historyViewer = command;
            }

            #region ICommand Members

            /// <summary>
            /// Mirrors RollBackCmd: checks the mode and the open context, then asks the container
            /// whether a step forward is possible.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (Global.CommandModeController.CurrentCommandMode.GetType() != typeof(ObjectSelectionCommandMode))
                    return false;

                if (Global.OpenContext == null || Global.OpenContext.HistoryContainer == null)
                {
                    return false;
                }

                return Global.OpenContext.HistoryContainer.CanRollForwardOneCommand();
            }

            /// <summary>
            /// Reapplies one command, then refreshes this list, the object viewer and the views, in
            /// the same order as RollBackCmd.Execute.
            /// </summary>
            public void Execute(object parameter)
            {
                Global.OpenContext.HistoryContainer.RollForwardOneCommand();

                m_historyViewer.LoadTreeFromContainer();

                var objectViewer = GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer;
                objectViewer.LoadTreeFromContainer();

                Global.RepaintAllViews();
            }

            public event System.EventHandler CanExecuteChanged
            {
                add { System.Windows.Input.CommandManager.RequerySuggested += value; }
                remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
            }

            #endregion
        }


        /// <summary>
        /// Backing fields for the lazily created command properties; each stays null until its
        /// property is first read.
        /// </summary>
        private HistoryViewer.EditHistoryCommand m_editCommand;

        private HistoryViewer.DeleteTheCommand m_deleteCommand;

        private HistoryViewer.RollBackCmd m_rollBackCommand;

        private HistoryViewer.RollForwardCmd m_rollForwardCommand;


    }
}
