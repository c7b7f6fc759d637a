/*
 * Shows the open context's history of top-level commands as a flat list in a dockable tool window,
 * and lets the user roll the history back to a command by clicking it. LoadTreeFromContainer
 * clears the list and AddContainer rebuilds it. Each command becomes a ListViewItem with a cached
 * icon and a text label, and the command itself is stored in the item's Resources so handlers can
 * recover it through GetNodeFromTVItem. Commands at or past the container's rollback position are
 * dimmed and disabled. An item is shown selected when any of its outputs is selected. Rebuilds
 * follow container change and selection events unless UpdatingDisabled is set.
 */
using System;
using System.Collections;
using System.Threading;
using System.Xml;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using ActiproSoftware.Windows.Controls.Docking;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Microsoft.Win32;
using Teltazo.LicensingInterfaces;
using Teltazo.Plugins;
using System.Windows.Controls;
using Teltazo.VPGAGraphManager;
using Teltazo.WPFCommon;
using Teltazo.VPGASubDCmdModes;
using System.Collections.Generic;
using Teltazo.WPFSubD;
using Teltazo.SolidsSharp.MathMath;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Pairs a GraphicObject with an ExportNode flag; the constructor sets the flag to true.
    /// </summary>
    public class VPGAExportGeom
    {
        public bool ExportNode { get; set; }

        public GraphicObject geomObject { get; set; }

        public VPGAExportGeom(GraphicObject obj)
        {
            geomObject = obj;
            ExportNode = true;
        }
    }

    public partial class SketchViewer : ToolWindow
    {
        /// <summary>
        /// Reads Global.OpenContext on every access rather than caching it, so the viewer always
        /// uses whichever context is open at that moment.
        /// </summary>
        public PlatformContext Context
        {
            get
            {
                return Global.OpenContext;
            }
        }

        private int Current { get; set; }

        /// <summary>
        /// When true, selection and container change events no longer rebuild the list;
        /// ContainerChanged still marks the context as modified.
        /// </summary>
        public bool UpdatingDisabled { get; set; }

        /// <summary>
        /// Caches one decoded BitmapImage per URI string, so commands that share an icon load it
        /// once and reuse it.
        /// </summary>
        Dictionary<String, BitmapImage> URIBitmapImageMap = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Name and title are applied only when given, so otherwise the values from
        /// InitializeComponent remain. The history event is hooked here only if a context already
        /// exists; ResetContainer hooks the events later.
        /// </summary>
        public SketchViewer(ActiproSoftware.Windows.Controls.Docking.DockSite dockSite, string name = null, string title = null)
            : base(dockSite)
        {
            InitializeComponent();
            // A left press on the window rolls the history forward to its end (see
            // ContainerLeftButtonDown).
            this.MouseLeftButtonDown += new MouseButtonEventHandler(this.ContainerLeftButtonDown);
            this.LostFocus += new RoutedEventHandler(LostFocusCB);
            this.TabTintColor = System.Windows.Media.Colors.Black;

            if(name != null)
            {
                this.Name = name;
            }
            if(title != null)
            {
                this.Title = title;
            }

            if (Context != null)
            {
                Context.HistoryContainer.ContainerChanged += new Action<bool>(this.ContainerChanged);
                LoadTreeFromContainer();
            }

            // Bindings in the XAML resolve against this viewer's own properties.
            mySketchViewer.DataContext = this;
        }

        public void LostFocusCB(object obj, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Ignored while updating is disabled or while the context has no object executive to ask
        /// about selection.
        /// </summary>
        public void SelectionChangeHandler()
        {
            if (UpdatingDisabled)
                return;
            if ((Context == null) ||
                (Context.ObjectExec == null))
                return;
            LoadTreeFromContainer();
        }

        /// <summary>
        /// The bool argument is not used. The context is flagged as modified before the
        /// UpdatingDisabled check, so changes made while updates are suspended still count as
        /// edits.
        /// </summary>
        public void ContainerChanged(bool nothing)
        {
            Global.OpenContext.IsContextModified = true;
            if (UpdatingDisabled == false)
            {
                LoadTreeFromContainer();
            }
        }

        /// <summary>
        /// Hooks the current context's history container, graphic object container and selection
        /// events to this viewer, then rebuilds the list.
        /// </summary>
        public void ResetContainer()
        {
            if ((Context != null) && (Context.GraphicObjContainer != null))
            {
                Context.HistoryContainer.ContainerChanged += new Action<bool>(this.ContainerChanged);
                LoadTreeFromContainer();
            }

            if ((Context != null) && (Context.GraphicObjContainer != null))
            {
                Context.GraphicObjContainer.ContainerChanged += new Action<bool>(this.ContainerChanged);
                if (Context.ObjectExec != null)
                    Context.ObjectExec.SelectionChanged += new Action(SelectionChangeHandler);
                LoadTreeFromContainer();
            }
        }

        /// <summary>
        /// Leaves the list untouched while the object executive suppresses UI updates for selection
        /// callbacks, or when called from a thread-pool thread, since WPF items may only be changed
        /// on their owning thread.
        /// </summary>
        public void LoadTreeFromContainer()
        {
            if (Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled)
            {
                return;
            }
            else
            {
                if (Thread.CurrentThread.IsThreadPoolThread)
                {
                    return;
                }
                else
                {
                    myHistTree.Items.Clear();
                    HistoryCommandsContainer c = Context.HistoryContainer;
                    AddContainer(c);
                }
            }
        }

        /// <summary>
        /// Command i is inactive when i &gt;= RollbackPosition. For example, with five commands and
        /// RollbackPosition 3, items 0 to 2 stay active and items 3 and 4 are dimmed and disabled.
        /// An item is marked selected if the selection holds the UniqueId of any of its outputs.
        /// </summary>
        private void AddContainer(HistoryCommandsContainer container)
        {
            if (container == null)
                return;
            IwTArray<AbstractTopLevelCommand> commands = container.GetAllCommands();
            if (commands != null)
            {
                for (int i = 0; i < commands.Size; i++)
                {
                    Node n = commands[i];
                    bool isInactive = false;
                    if (container.RollbackPosition <= i)
                        isInactive = true;
                    ListViewItem listViewItem;
                    listViewItem = listViewItem = CreateFromNode(n, isInactive);
                    if (listViewItem != null)
                    {
                        var outs = n.GetOutputs();
                        bool isSelected = false;
                        foreach (Node node in outs)
                        {
                            if (Global.OpenContext.ObjectExec.IsSelected(node.UniqueId))
                                isSelected = true;
                        }

                        if (isSelected)
                            listViewItem.IsSelected = true;
                        // The command is stored under its runtime type as the item's only resource
                        // entry; GetNodeFromTVItem reads it back from there.
                        listViewItem.Resources.Add(n.GetType(), n);
                        myHistTree.Items.Add(listViewItem);

                        if (isInactive)
                            listViewItem.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only the BitmapImage is cached. A new Image element is created on each call because a
        /// WPF element can have only one parent, while its Source can be shared.
        /// </summary>
        private Image GetOrCreateImageFromURI(String uriString)
        {
            BitmapImage image = null;
            if (URIBitmapImageMap.ContainsKey(uriString))
            {
                image = URIBitmapImageMap[uriString];
            }
            else
            {
                image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(uriString);
                if (image.UriSource == null)
                    return null;
                image.EndInit();
                URIBitmapImageMap.Add(uriString, image);
            }

            return new Image()
            {
                Source = image
            };
        }

        /// <summary>
        /// The label is " name", followed by the outputs in parentheses when there are one to four
        /// of them. For example, two outputs A and B give " name (A, B)". With zero outputs, or
        /// five or more, only the name is shown. Inactive items get a half-transparent icon.
        /// </summary>
        private ListViewItem CreateFromNode(Node node, bool inactive = false)
        {
            Uri uri = GetMyUri(node);
            Image image = GetOrCreateImageFromURI(uri.ToString());
            if (inactive)
            {
                image.Opacity = .5;
            }

            TextBlock textBlock = new TextBlock();
            textBlock.Text = " " + node.ToString();
            IwTArray<Node> outputs = node.GetOutputs();
            if((outputs.Size > 0) && (outputs.Size < 5))
            {
                textBlock.Text += " (";
                foreach (Node o in outputs)
                {
                    textBlock.Text += o.ToString();
                    // The comma is left out after the last output, found by reference comparison
                    // with LastElement.
                    if (o != outputs.LastElement)
                        textBlock.Text += ", ";
                }
                textBlock.Text += ")";
            }

            StackPanel panel = new StackPanel();
            panel.Children.Add(image);
            panel.Children.Add(textBlock);
            panel.Orientation = Orientation.Horizontal;
            panel.Margin = new Thickness(3);

            ListViewItem lvt = new ListViewItem();
            lvt.Content = panel;
            // Only graphic-object nodes get the right-button handler.
            if (node as GraphicObject != null)
            {
                lvt.MouseRightButtonUp += new MouseButtonEventHandler(Geom_MouseRightButtonUp);
            }
            lvt.MouseMove += new System.Windows.Input.MouseEventHandler(tvItem_MouseMove);
            lvt.MouseLeave += new System.Windows.Input.MouseEventHandler(tvItem_MouseLeave);

            lvt.MouseLeftButtonUp += new MouseButtonEventHandler(this.tvItem_MouseLeftButtonUp);

            lvt.BorderThickness = new Thickness(1);
            lvt.HorizontalContentAlignment = HorizontalAlignment.Left;
            lvt.VerticalContentAlignment = VerticalAlignment.Center;
            return lvt;
        }

        /// <summary>
        /// Uses the command's own icon URI. Nodes that are not commands, or commands that return no
        /// URI, get the built-in box icon.
        /// </summary>
        private Uri GetMyUri(Node child)
        {
            Uri uri = null;
            AbstractTopLevelCommand atlc = child as AbstractTopLevelCommand;
            if (atlc != null)
            {
                uri = atlc.GetURI();
            }

            if (uri == null)
                uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/box_16.png");

            return uri;
        }

        void Geom_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListViewItem lvt = (ListViewItem)sender;
            var senderElement = sender as IInputElement;
            Point eletPos = e.GetPosition(senderElement);
            var node = GetNodeFromTVItem(lvt);
        }

        /// <summary>
        /// Walks from the clicked MenuItem to its ContextMenu and then to the PlacementTarget to
        /// find the list item the menu was opened on.
        /// </summary>
        private void SetSelection_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mnu = (MenuItem)sender;
            if (mnu == null)
                return;

            ContextMenu cmnu = (ContextMenu)mnu.Parent;
            if (cmnu == null)
                return;

            ListViewItem lvt = (ListViewItem)cmnu.PlacementTarget;
            if (lvt == null)
                return;
            var node = GetNodeFromTVItem(lvt);

            AbstractTopLevelCommand command = node as AbstractTopLevelCommand;
        }

        /// <summary>
        /// Clicking the window rather than an item rolls the history forward to the end, rebuilds
        /// the list and repaints every view.
        /// </summary>
        private void ContainerLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Global.OpenContext.HistoryContainer.RollForwardToEnd();
            LoadTreeFromContainer();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Acts only while the object-selection command mode is active.
        /// </summary>
        private void tvItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Global.CommandModeController.CurrentCommandMode.GetType() != typeof(ObjectSelectionCommandMode))
                return;


            ListViewItem lvt = (ListViewItem)sender;
            if (lvt == null)
                return;
            var node = GetNodeFromTVItem(lvt);

            AbstractTopLevelCommand command = node as AbstractTopLevelCommand;
            if (command != null)
            {
                // Rolling forward to the end first makes RollbackToCommand start from the full
                // history, whatever earlier rollback was in effect.
                Global.OpenContext.HistoryContainer.RollForwardToEnd();
                Global.OpenContext.HistoryContainer.RollbackToCommand(command);
                IwTArray<GraphicObject> objects = null;
                // For a command that edits in place, its input objects are gathered. Otherwise its
                // outputs, if any, replace the current selection.
                if (command.IsEditInPlaceCommand())
                {
                    objects = command.GetInputGraphicObjects();
                }
                else
                {
                    objects = command.GetOutputGraphicObjects();
                    if ((objects != null) && (objects.Size > 0))
                    {
                        Global.OpenContext.ObjectExec.Select(objects, SelectAction.StartNewList);
                    }
                }

                // Focus is taken and auto-hide is turned off so the window stays open while the
                // user works at the rolled-back state.
                this.Focus();
                this.CanAutoHide = false;
                return;
            }
            else
            {
                // An item that holds no command rolls the history back to its end, as a click on
                // the window does.
                Global.OpenContext.HistoryContainer.RollForwardToEnd();
                LoadTreeFromContainer();
                Global.RepaintAllViews();
            }
        }

        private void tvItem_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ListViewItem lvt = (ListViewItem)sender;
            if (lvt == null)
                return;
            var node = GetNodeFromTVItem(lvt);
            // Returns for items without a stored node, or for items holding a container instead of
            // a command.
            if(node == null || node.GetType() == typeof(HistoryCommandsContainer))
            {
                return;
            }

            AbstractTopLevelCommand command = (AbstractTopLevelCommand)node;
        }

        private void tvItem_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ListViewItem lvt = (ListViewItem)sender;
            if (lvt == null)
                return;
            var node = GetNodeFromTVItem(lvt);
            if (node == null || node.GetType() == typeof(HistoryCommandsContainer))
            {
                return;
            }

            AbstractTopLevelCommand command = (AbstractTopLevelCommand)node;
            // The item's background is set back to white when the pointer leaves.
            lvt.Background = System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Returns the value of the first resource entry and ignores its key. This relies on
        /// AddContainer having stored exactly one entry, the node, in each item.
        /// </summary>
        private Node GetNodeFromTVItem(ListViewItem itm)
        {
            if (itm == null)
                return null;
            IDictionaryEnumerator e = itm.Resources.GetEnumerator();
            e.MoveNext();
            var k = e.Key;
            Node n = (Node)e.Value;

            return n;
        }
    }
}
