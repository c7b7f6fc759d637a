/*
 * Shows the direct children of the open context's graphic object container as a flat list of rows
 * in a docking tool window, and keeps those rows in step with the scene both ways. Each row
 * carries its node in its resource dictionary, and every mouse, checkbox and menu handler reads
 * the node back from there. Container and selection events rebuild the list or re-mark selected
 * rows. Clicks, hovers and checkbox changes push selection, highlight and visibility back into the
 * shared global state and repaint all views. Hide, unhide and end-editing use lazily created
 * static ribbon commands that read a static selected node set by the context menu.
 */
namespace Teltazo.WPFTopLevel
{
    using Teltazo.SolidsSharp;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.VPGAGraphics;
    using Teltazo.VPGAGraphics.Adapters;
    using Teltazo.VPGAGraphManager;
    using Teltazo.VPGAGraphManager.WindowsInterface;
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.VPGATopLevelObjects.Attributes;
    using Teltazo.VPGATopLevelObjects.DataExchange;
    using Teltazo.VPGATopLevelObjects.Settings.Base;
    using Teltazo.VPGATopLevelObjects.UIAdapters;
    using Teltazo.VPGA.SketchMaps;
    using Teltazo.VPGASubObjectCommands;
    using Teltazo.WPFGraphics;
    using Teltazo.WPFCommon.Models;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using Microsoft.Win32;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Linq;
    


    using ActiproSoftware.Windows.Controls.Ribbon.Input;
    using ActiproSoftware.Windows.Controls.Ribbon.Controls;
    using ActiproSoftware.Windows.Controls.Ribbon;
    using System.Collections;
    using ActiproSoftware.Windows.Controls.Docking;
    using Microsoft.WindowsAPICodePack.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media.Media3D;
    using Button = ActiproSoftware.Windows.Controls.Ribbon.Controls.Button;
    using ContextMenu = ActiproSoftware.Windows.Controls.Ribbon.Controls.ContextMenu;
    using CheckBox = System.Windows.Controls.CheckBox;

    /// <summary>
    /// Interaction logic for ObjectViewer.xaml
    /// </summary>
    public partial class ObjectViewer : ToolWindow
    {
        /// <summary>
        /// Reads the global open context on every access rather than caching it, so the viewer
        /// always works against whichever context is open at that moment and may see null.
        /// </summary>
        public PlatformContext Context
        {
            get
            {
               return Global.OpenContext;
            }
        }

        private int Current {get; set;}

        /// <summary>
        /// Runs InitializeComponent first so that the list control exists before
        /// LoadTreeFromContainer fills it. Name and title are only overridden when given. The
        /// constructor hooks only container changes; the executor's selection events are subscribed
        /// in ResetContainer.
        /// </summary>
        public ObjectViewer(DockSite dockSite, string name = null, string title = null) : base(dockSite)
        {
            this.InitializeComponent();

            // Temporary, until there is a better art for the Control Bar tab.
            TabTintColor = Colors.Black;


            // Forward hide from ribbon.
            CommandBinding b = new CommandBinding(HideObjectRibbonCmd, hideObjectRibbonCmd_Execute, hideObjectRibbonCmd_CanExecute);
            this.CommandBindings.Add(b);

            // Forward unhide from ribbon.
            b = new CommandBinding(UnhideObjectRibbonCmd, unhideObjectRibbonCmd_Execute, unhideObjectRibbonCmd_CanExecute);
            this.CommandBindings.Add(b);

            // Forward End Editing from ribbon.
            b = new CommandBinding(EndEditingObjCommand, this.EndEditing_Execute, this.EndEditing_CanExecute);
            this.CommandBindings.Add(b);

            if (name != null)
            {
                this.Name = name;
            }

            if (title != null)
            {
                this.Title = title;
            }

            // With no open context at construction, nothing is subscribed and the list stays empty
            // until ResetContainer is called.
            if (Context != null)
            {
                Context.GraphicObjContainer.ContainerChanged += ContainerChanged;
                LoadTreeFromContainer();
            }
        }

        /// <summary>
        /// Set while SelectionChangeHandler changes IsSelected in code, so tviItem_Selected does
        /// not send that change back to the executor as a new user selection.
        /// </summary>
        bool tviItem_Selected_Disabled = false;

        /// <summary>
        /// While true, both container-changed and selection-changed notifications are ignored and
        /// the list keeps its current rows and marks.
        /// </summary>
        public bool UpdatingDisabled { get; set; }

        public void ContainerChanged(bool nothing)
        {
            if (UpdatingDisabled)
            {
                return;
            }
            LoadTreeFromContainer();
        }

        /// <summary>
        /// Hooks this viewer to the current context's container and, when present, its object
        /// executor, then rebuilds the list. Either missing piece ends the method without
        /// rebuilding.
        /// </summary>
        public void ResetContainer()
        {
            if (Context != null)
            {
                if (Context.GraphicObjContainer != null)
                {
                    Context.GraphicObjContainer.ContainerChanged += ContainerChanged;
                    if (Context.ObjectExec != null)
                    {
                        Context.ObjectExec.SelectionChanged += SelectionChangeHandler;
                    }
                    LoadTreeFromContainer();
                }
            }

        }

        /// <summary>
        /// Turns the executor's selection into row selection. The selected objects go into a hash
        /// set, and each row is marked selected exactly when its node is in that set. Rows whose
        /// node is not a GraphicObject give null, which is not in the set, so they end up
        /// deselected.
        /// </summary>
        public void SelectionChangeHandler()
        {
            if (UpdatingDisabled)
            {
                return;
            }
            if (Context == null || Context.ObjectExec == null)
            {
                return;
            }
            IwTArray<GraphicObject> sel = Context.ObjectExec.GetSelectedGraphicObjects();
            HashSet<GraphicObject> hash = new HashSet<GraphicObject>();
            foreach (GraphicObject obj in sel)
            {
                hash.Add(obj);
            }
            foreach (ListViewItem itm in myCmdTree.Items)
            {
                GraphicObject g = GetNodeFromTVItem(itm) as GraphicObject;
                // The flag is cleared in finally so that an exception thrown by a Selected handler
                // cannot leave user selection permanently ignored.
                tviItem_Selected_Disabled = true;
                try
                {
                    if (hash.Contains(g))
                    {
                       itm.IsSelected = true;
                    }
                    else
                    {
                        itm.IsSelected = false;
                    }
                }
                finally
                {
                    tviItem_Selected_Disabled = false;
                }
            }
        }

        /// <summary>
        /// Rebuilds every row from scratch, then reapplies the executor's selection, because
        /// freshly created rows start unselected. The executor flag lets selection callbacks stop
        /// the rebuild.
        /// </summary>
        public void LoadTreeFromContainer()
        {
            if (Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled)
            {
                return;
            }

            myCmdTree.Items.Clear();
            GraphicObjContainer gog = Context.GraphicObjContainer;
            AddContainer(gog);
            SelectionChangeHandler();
        }

        /// <summary>
        /// Walks only one level of children, not the whole hierarchy. Top-level command objects and
        /// suppressed graphic objects get no row. Non-graphic children are still listed.
        /// </summary>
        private void AddContainer(Node container)
        {
            if (container == null)
            {
                return;
            }

            if (container.Children != null)
            {
                for (int i = 0; i < container.Children.Count; i++)
                {
                    Node child = (Node)container.Children[i];
                    GraphicObject gog = child as GraphicObject;

                    if (gog is AbstractTopLevelCommand)
                    {
                        continue;
                    }

                    if ((gog != null) && gog.IsSuppressed)
                    {
                        continue;
                    }

                    ListViewItem curr = CreateFromNode(child, child.IsVisible);
                    // Stores the node as the row's only resource, keyed by its runtime type.
                    // GetNodeFromTVItem depends on this being the single entry.
                    curr.Resources.Add(child.GetType(), child);
                    myCmdTree.Items.Add(curr);
                    // Reference geometry gets its own indented row right after its owner. Its
                    // faded look follows the owner's HideReferenceGeometry flag, not the owner's
                    // visibility.
                    if ((gog != null) && gog.ReferenceGeometry != null)
                    {
                        ListViewItem csh = CreateFromNode(gog.ReferenceGeometry, !gog.HideReferenceGeometry, true);
                        csh.Resources.Add(gog.ReferenceGeometry.GetType(), gog.ReferenceGeometry);
                        myCmdTree.Items.Add(csh);
                    }
                }
            }

        }

        /// <summary>
        /// Climbs from the checkbox to its StackPanel and then to the ListViewItem, which matches
        /// the layout built in CreateFromNode. Only graphic objects change visibility. The list is
        /// rebuilt afterwards so that opacity and checkbox state match the new value.
        /// </summary>
        private void OnVisibilityCheckboxChanged(object sender, RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            StackPanel par = chk.Parent as StackPanel;
            ListViewItem itm = par.Parent as ListViewItem;

            Node n = GetNodeFromTVItem(itm);

            GraphicObject go = n as GraphicObject;
            if (go != null)
            {
                if (chk.IsChecked.Value)
                {
                    go.IsVisible = true;
                }
                else
                {
                    go.IsVisible = false;
                }
                LoadTreeFromContainer();
            }
        }

        /// <summary>
        /// Caches one BitmapImage per URI string, so each icon is decoded once. A fresh 15 by 15
        /// Image element is returned on every call, because a WPF element can have only one parent
        /// and each row needs its own.
        /// </summary>
        private Image GetOrCreateImageFromURI(string uriString)
        {
            BitmapImage theImage = null;
            if (URIBitmapImageMap.ContainsKey(uriString))
            {
                theImage = URIBitmapImageMap[uriString];
            }
            else
            {
                theImage = new BitmapImage();
                theImage.BeginInit();
                theImage.UriSource = new Uri(uriString);
                if (theImage.UriSource == null)
                {
                    return null;
                }
                theImage.EndInit();
                URIBitmapImageMap.Add(uriString,theImage);
            }

            Image image = new Image() { Source = theImage, Width = 15d, Height = 15d };
            return image;
        }

        /// <summary>
        /// Image cache for GetOrCreateImageFromURI, keyed by the exact URI string. It is per viewer
        /// and is never cleared.
        /// </summary>
        Dictionary<string, BitmapImage> URIBitmapImageMap = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Builds one row: a checkbox, an icon and a label in a horizontal panel. Hidden nodes are
        /// faded, with the icon at 0.2 opacity and the text at 0.5. Child rows get a 15 unit left
        /// margin in place of the uniform 1.
        /// </summary>
        private ListViewItem CreateFromNode(Node node, bool isVisible, bool isChild = false)
        {
            Image image = GetOrCreateImageFromURI(GetMyUri(node).ToString());
            if (!isVisible)
            {
                image.Opacity = 0.2;
            }

            TextBlock textBlock = new TextBlock();
            textBlock.Text = " " + node.ToString();
            if (!isVisible)
            {
                textBlock.Opacity = 0.5;
            }
            textBlock.Margin = new Thickness(0d, 0d, 5d, 0d);
            CheckBox chk = new CheckBox();
            chk.Name = "visiblityCheck";
            chk.Margin = new Thickness(0d, 0d, 5d, 0d);
            // IsChecked is set before the Checked and Unchecked handlers are attached, so setting
            // up the row does not fire OnVisibilityCheckboxChanged.
            chk.IsChecked = node.IsVisible;
            chk.Checked += OnVisibilityCheckboxChanged;
            chk.Unchecked += OnVisibilityCheckboxChanged;

            StackPanel stckPnl = new StackPanel();
            stckPnl.Children.Add(chk);
            if (image != null)
            {
                stckPnl.Children.Add(image);
            }
            stckPnl.Children.Add(textBlock);
            stckPnl.Orientation = Orientation.Horizontal;
            stckPnl.Margin = new Thickness(1d);
            if (isChild)
            {
                stckPnl.Margin = new Thickness(15, 1d, 1d, 1d);
            }
            ListViewItem curr = new ListViewItem();
            curr.Content = stckPnl;
            // Only graphic-object rows get a right-click context menu. Every row gets the hover,
            // click and selection handlers, and those handlers ignore non-graphic nodes
            // themselves.
            if (node is GraphicObject)
            {
                curr.MouseRightButtonUp += Geom_MouseRightButtonUp;
            }
            curr.MouseMove += tvItem_MouseMove;
            curr.MouseLeave += tvItem_MouseLeave;
            curr.MouseLeftButtonUp += tvItem_MouseLeftButtonUp;
            curr.Selected += tviItem_Selected;
            curr.BorderThickness = new Thickness(1.0d);
            curr.HorizontalContentAlignment = HorizontalAlignment.Left;
            curr.VerticalContentAlignment = VerticalAlignment.Center;
            return curr;
        }

        /// <summary>
        /// Uses the object's own icon URI when it is a graphic object that supplies one. Otherwise
        /// it falls back to a fixed packaged box icon.
        /// </summary>
        private Uri GetMyUri(Node child)
        {
            Uri uri = null;
            if (child is GraphicObject)
            {
                uri = (child as GraphicObject).GetURI();
            }
            if (uri == null)
            {
                //e.g. for references and command sequence entries
                uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_Box_24.png");
            }
            return uri;
        }

        /// <summary>
        /// Gets the Ribbon to Unhide an Object
        /// </summary>
        public static RibbonCommand UnhideObjectRibbonCmd
        {
            // Created once on first access and shared by every viewer instance and context menu
            // button that uses it.
            get
            {
                if (unhideObjectRibbonCmd == null)
                {
                    unhideObjectRibbonCmd = new RibbonCommand("UnhideObjectRibbonCmd", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), "Unhide",
                        "pack://application:,,,/Cyborg3D;component/Resources/unhide_all_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/unhide_all_24.png",
                        "Make Selected Objects Visible");
                }
                return unhideObjectRibbonCmd;
            }
        }

        static RibbonCommand unhideObjectRibbonCmd;
        static RibbonCommand hideObjectRibbonCmd;
        /// <summary>
        /// Static and public, so it is shared by all viewers. LoadContextMenu sets it, and the hide
        /// and unhide handlers read it.
        /// </summary>
        public static Node selectedNode;
        static RibbonCommand endEditingObjCommand;

        /// <summary>
        /// Makes the menu's node visible and rebuilds the list. All views are repainted even when
        /// no node is set.
        /// </summary>
        void unhideObjectRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (selectedNode != null)
            {
                selectedNode.IsVisible = true;
                LoadTreeFromContainer();
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Enabled only for a hidden node. When disabled, Handled stays false, so the can-execute
        /// query keeps routing to other bindings further up.
        /// </summary>
        public void unhideObjectRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (selectedNode != null)
            {
                if (!selectedNode.IsVisible)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }

        /// <summary>
        /// Gets the Ribbon to Hide an Object
        /// </summary>
        public static RibbonCommand HideObjectRibbonCmd
        {
            get
            {
                if (hideObjectRibbonCmd == null)
                {
                    hideObjectRibbonCmd = new RibbonCommand("HideObjectCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), "Hide",
                        "pack://application:,,,/Cyborg3D;component/Resources/hide_selected_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/hide_selected_24.png",
                        "Hide this Object");
                }
                return hideObjectRibbonCmd;
            }
        }

        void hideObjectRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (selectedNode != null)
            {
                selectedNode.IsVisible = false;
                LoadTreeFromContainer();
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Enabled only for a visible node that is not the object currently being edited. This
        /// keeps the edited object from being hidden.
        /// </summary>
        public void hideObjectRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (selectedNode != null)
            {
                if (selectedNode.IsVisible)
                {
                    if (Global.CurrentEditingObject != selectedNode)
                    {
                        e.Handled = true;
                        e.CanExecute = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the Ribbon Command to end object editing.
        /// </summary>
        public static RibbonCommand EndEditingObjCommand
        {
            get
            {
                if (endEditingObjCommand == null)
                {
                    endEditingObjCommand = new RibbonCommand
                      ("EndEditingObjectCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), "End Editing",
                            "pack://application:,,,/Cyborg3D;component/Resources/S_EndEditing_32.png",
                            "pack://application:,,,/Cyborg3D;component/Resources/S_EndEditing_24.png",
                            "End the Sub-Object Editing Mode");
                }
                return endEditingObjCommand;
            }
        }

        /// <summary>
        /// Executes the Ribbon Command to end object editing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void EndEditing_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.DisableEditing();
        }

        /// <summary>
        /// Deternines whether the Ribbon Command to end
        /// object editing can execute at this time.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void EndEditing_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always executable whenever the query reaches this binding.
            e.Handled = true;
            e.CanExecute = true;
        }



        /// <summary>
        /// Rebuilds and opens a fresh context menu for one node each time it is called. An
        /// editObject that is not a Node leaves selectedNode null. Placement falls back to the dock
        /// site when it is not a Control.
        /// </summary>
        public void LoadContextMenu(Object editObject, double x, double y, Object placement)
        {

            selectedNode = editObject as Node;
            Control ccPlacement = placement as Control;
            if (ccPlacement == null)
            {
                ccPlacement = GlobalFramework.UICallback.GetDockSite() as Control;
            }

            bool isEditing = false;

            if (Global.CurrentEditingObject == selectedNode)
            {
                isEditing = true;
            }

            ContextMenu tvContextMenu = new ContextMenu();

            ButtonGroup btnGroupGeometry = new ButtonGroup();

            Button endEditingBtn = new Button(EndEditingObjCommand);
            Button editSelectedBtn = new Button(UIObjectLevelCommands.EditSelectedObjectRibbonCmd);
            Button deleteSelectedGeom = new Button(UIObjectLevelCommands.DeleteSelectedObjectsRibbonCmd);
            Button hideSelectedBtn = new Button((HideObjectRibbonCmd));
            Button unhideSelectedBtn = new Button((UnhideObjectRibbonCmd));
            Button unhideAllBtn = new Button(UIObjectLevelCommands.UnhideAllObjectsRibbonCmd);

            endEditingBtn.VariantSize = VariantSize.Large;
            editSelectedBtn.VariantSize = VariantSize.Large;
            deleteSelectedGeom.VariantSize = VariantSize.Medium;
            hideSelectedBtn.VariantSize = VariantSize.Medium;
            unhideSelectedBtn.VariantSize = VariantSize.Medium;
            unhideAllBtn.VariantSize = VariantSize.Medium;
            

            endEditingBtn.IsEnabled = true;
            editSelectedBtn.IsEnabled = true;
            deleteSelectedGeom.IsEnabled = true;
            hideSelectedBtn.IsEnabled = true;
            unhideAllBtn.IsEnabled = true;
            unhideSelectedBtn.IsEnabled = true;
            btnGroupGeometry.IsEnabled = true;


            btnGroupGeometry.VariantSize = VariantSize.Medium;
            // Every button targets the placement control, so command routing starts there and
            // bubbles up to whichever CommandBindings lie above it, such as this window's bindings
            // when the placement is a row.
            endEditingBtn.CommandTarget = ccPlacement;
            editSelectedBtn.CommandTarget = ccPlacement;
            unhideAllBtn.CommandTarget = ccPlacement;
            deleteSelectedGeom.CommandTarget = ccPlacement;
            hideSelectedBtn.CommandTarget = ccPlacement;
            unhideSelectedBtn.CommandTarget = ccPlacement;


            // Finally, populate all the relevent buttons.
            if (isEditing)
            {
                btnGroupGeometry.Items.Add(endEditingBtn);
            }
            else
            {

                btnGroupGeometry.Items.Add(deleteSelectedGeom);

                if (selectedNode.IsVisible)
                {
                    btnGroupGeometry.Items.Add(hideSelectedBtn);
                }
                else
                {
                    btnGroupGeometry.Items.Add(unhideSelectedBtn);
                }
            }

            if (btnGroupGeometry.Items.Count > 0)
            {
                tvContextMenu.Items.Add(btnGroupGeometry);
            }

            if (!isEditing)
            {
                if (selectedNode.IsVisible)
                {
                    tvContextMenu.Items.Add(editSelectedBtn);
                }
            }

            tvContextMenu.IsEnabled = true;

            if (tvContextMenu.Items.Count > 0)
            {
                // The menu replaces the placement control's ContextMenu and is opened in code
                // rather than by the right-click itself.
                ccPlacement.ContextMenu = tvContextMenu;
                ccPlacement.ContextMenu.IsOpen = true;
            }

        }




        /// <summary>
        /// The click position is measured relative to the row and passed along with the row as the
        /// placement.
        /// </summary>
        private void Geom_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListViewItem itm = (ListViewItem)sender;
            IInputElement element = sender as IInputElement;

            Point pos = e.GetPosition(element);

            Node curr = GetNodeFromTVItem(itm);

            LoadContextMenu(curr, pos.X, pos.Y, itm);
        }

        /// <summary>
        /// Ignored while SelectionChangeHandler is marking rows. Otherwise it selects the row's
        /// graphic object, adding to the selection when Control is held and starting a new
        /// selection when it is not. The hover object is cleared before the repaint.
        /// </summary>
        private void tviItem_Selected(object sender, RoutedEventArgs e)
        {
            if (tviItem_Selected_Disabled)
            {
                return;
            }
            ListViewItem itm = sender as ListViewItem;
            if (itm == null)
            {
                return;
            }

            Node curr = GetNodeFromTVItem(itm);

            if (curr is GraphicObject)
            {
                SelectAction sa = SelectAction.INITIALIZEANDSELECT;
                if (NativeMethods.IsKeyDown(WindowsKey.VK_CONTROL))
                {
                    sa = SelectAction.MODIFY;// add, no deselect.
                }


                GraphicObject go = curr as GraphicObject;
                if (go != null)
                {
                    Global.OpenContext.ObjectExec.Select(go, sa);
                    Global.ObjectUnderMouse = null;
                    go.SetAllMeshesAttributes(true);
                    Global.RepaintAllViews();
                }
            }
        }
        /// <summary>
        /// Repeats the selection logic of tviItem_Selected on mouse-up, without the suppression
        /// flag, so clicking a row that is already selected still re-selects it in the executor.
        /// </summary>
        private void tvItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListViewItem itm = (ListViewItem)sender;
            if (itm == null)
            {
                return;
            }
            Node curr = GetNodeFromTVItem(itm);

            if (curr is GraphicObject)
            {
                SelectAction sa = SelectAction.INITIALIZEANDSELECT;
                if (NativeMethods.IsKeyDown(WindowsKey.VK_CONTROL))
                {
                    sa = SelectAction.MODIFY;// add, no deselect.
                }


                GraphicObject go = curr as GraphicObject;
                if (go != null)
                {
                    Global.OpenContext.ObjectExec.Select(go, sa);
                    Global.ObjectUnderMouse = null;
                    go.SetAllMeshesAttributes(true);
                    Global.RepaintAllViews();
                }
            }
        }

        /// <summary>
        /// Highlights on hover only when the hovered object changes, so repeated move events over
        /// the same row do not repaint every time. The exact-type check excludes the container
        /// itself but not its subclasses.
        /// </summary>
        private void tvItem_MouseMove(object sender, MouseEventArgs e)
        {
            ListViewItem itm = (ListViewItem)sender;

            if (itm == null)
            {
                return;
            }

            Node curr = GetNodeFromTVItem(itm);

            if (curr is GraphicObject && curr.GetType() != typeof(GraphicObjContainer))
            {
                // Cool, highlight the stuff.
                Node node = curr as Node;
                GraphicObject mObj = (GraphicObject)(node);
                if (Global.ObjectUnderMouse != mObj)
                {
                    itm.Foreground = Brushes.Goldenrod;
                    Global.ObjectUnderMouse = mObj;
                    Global.ObjectUnderMouse.SetAllMeshesAttributes(true);
                    Global.RepaintAllViews();
                }
            }
            else
            {
                return;
            }
        }
        /// <summary>
        /// Clears the global hover object only when it is still this row's object. The row's text
        /// colour is reset in any case.
        /// </summary>
        private void tvItem_MouseLeave(object sender, MouseEventArgs e)
        {
            ListViewItem itm = (ListViewItem)sender;

            if (itm == null)
            {
                return;
            }

            Node curr = GetNodeFromTVItem(itm);

            if (curr is GraphicObject && curr.GetType() != typeof(GraphicObjContainer))
            {
                Node node = curr as Node;
                GraphicObject mObj = (GraphicObject)(node);

                if (Global.ObjectUnderMouse == mObj)
                {
                    Global.ObjectUnderMouse = null;
                    mObj.SetAllMeshesAttributes(true);
                    Global.RepaintAllViews();
                }
                itm.Foreground = Brushes.Black;
            }
            else
            {
                return;
            }

        }

        /// <summary>
        /// Returns the value of the first resource entry, relying on AddContainer storing exactly
        /// one entry per row. A row with no resources, or whose entry is not a Node, makes the cast
        /// throw.
        /// </summary>
        private Node GetNodeFromTVItem(ListViewItem itm)
        {
            IDictionaryEnumerator id = itm.Resources.GetEnumerator();
            id.MoveNext();
            object objKey = id.Key;
            object child = id.Value;
            return (Node)child;
        }
    }
}
