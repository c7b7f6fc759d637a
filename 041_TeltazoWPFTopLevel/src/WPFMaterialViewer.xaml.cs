/*
 * Shows the open document's material container as a tree in a dockable tool window and keeps it
 * rebuilt whenever that document's history container reports a change. LoadTreeFromContainer
 * clears the tree and AddContainer walks the nodes recursively. CreateFromNode builds each
 * labelled item with an optional thumbnail. Each item stores its node in its Resources dictionary,
 * and GetNodeFromTVItem reads it back for the mouse handlers and the delete command.
 * m_subscribedContext records which context holds the change handler, so ResetContainer can move
 * the subscription when Global.OpenContext changes.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ActiproSoftware.Windows.Controls.Docking;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using System.Drawing.Imaging;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WPFMaterialViewer.xaml
    /// </summary>
    public partial class MaterialViewer : ToolWindow
    {

        public MaterialViewer(DockSite dockSite, string name = null, string title = null)
            : base(dockSite)
        {
            InitializeComponent();
            if (name != null) this.Name = name;
            if (title != null) this.Title = title;

            // With no open document, nothing is subscribed and the tree stays empty until
            // ResetContainer is called.
            if (Context != null)
            {
                Context.HistoryContainer.ContainerChanged += new Action<bool>(ContainerChanged);
                m_subscribedContext = Context;
                LoadTreeFromContainer();
            }

            // Bindings in the XAML, such as DeleteCommand, resolve against this window.
            myMaterialViewer.DataContext = this;

        }

        #region Properties

        /// <summary>
        /// Reads Global.OpenContext on every access, so it can differ from m_subscribedContext
        /// after another document is opened.
        /// </summary>
        public PlatformContext Context
        {
            get { return Global.OpenContext; }
        }

        private PlatformContext m_subscribedContext;

        private DeleteTheCommand m_deleteCommand;
        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public DeleteTheCommand DeleteCommand
        {
            get
            {
                if (m_deleteCommand == null)
                    m_deleteCommand = new DeleteTheCommand(this);
                return m_deleteCommand;
            }
        }

        private int Current { get; set; }
        /// <summary>
        /// While true, ContainerChanged skips the rebuild, so the tree can fall behind the
        /// container until it is reloaded.
        /// </summary>
        public bool UpdatingDisabled { get; set; }

        #endregion //Properties
      
        #region Event handling

        //gets called when container changes...
        public void ContainerChanged(bool nothing)
        {
            if (!UpdatingDisabled)
                LoadTreeFromContainer();
        }

        public void ResetContainer()
        {
            if (Context != null && Context.GraphicObjContainer != null )
            {
                // Removing a new delegate works because delegates compare equal by target and
                // method, so this detaches the handler from the previously subscribed context
                // before it is added to the current one.
                if (m_subscribedContext != null)
                    m_subscribedContext.HistoryContainer.ContainerChanged -= new Action<bool>(ContainerChanged);
                Context.HistoryContainer.ContainerChanged += new Action<bool>(ContainerChanged);
                m_subscribedContext = Context;
                LoadTreeFromContainer();
            }
        }


        #endregion //Event Handling
        // loads tree from material container

        public void LoadTreeFromContainer()
        {
            // Clearing first keeps a rebuild from adding a second copy of every item.
            myMaterialTree.Items.Clear();

            MaterialContainer myContainer = Context.MaterialContainer;
            AddContainer(myContainer);
        }

        // recursive subroutine to add containers and items in containers to the tree

        private void AddContainer(NodeContainer container, TreeViewItem parentOfContainer = null)
        {
            if (container == null)
                return;

            TreeViewItem tvi = null;
            // The root MaterialContainer gets no item of its own. Its children stay with a null
            // tvi and are added at the top level of the tree.
            if(!(container is MaterialContainer))
            {
                tvi = new TreeViewItem();
                tvi = CreateFromNode(container);
                // Nested containers start collapsed, overriding the IsExpanded = true that
                // CreateFromNode sets.
                tvi.IsExpanded = false;
                // The node is stored under its runtime type as the only entry; GetNodeFromTVItem
                // depends on that single entry.
                tvi.Resources.Add(container.GetType(), container);
                if (parentOfContainer != null)
                    parentOfContainer.Items.Add(tvi);
                else
                    myMaterialTree.Items.Add(tvi);
            }

            // Children that are neither containers nor Material are not added to the tree.
            foreach (Node child in container.GetChildren())
            {
                if (child is NodeContainer)
                    AddContainer(child as NodeContainer, tvi); //recursive division of containers
                else
                {
                    Material matChild = child as Material;
                    if(matChild != null)
                    {
                        TreeViewItem tmatVi;
                        tmatVi = tmatVi = CreateFromNode(matChild);
                        tmatVi.Resources.Add(matChild.GetType(), matChild); //store node
                        
                        if (tvi == null)
                            myMaterialTree.Items.Add(tmatVi);
                        else
                            tvi.Items.Add(tmatVi);
                    }
                }
            }
        }

        private TreeViewItem CreateFromNode(Node node, bool inactive = false)
        {
            TextBlock tb = new TextBlock();
            tb.Text = node.Name;
            StackPanel sp = new StackPanel();

            Material mat = node as Material;
            if (mat != null)
            {
                if (mat.SmallBitmap != null)
                {
                    // Materials with a thumbnail are labelled with their material name instead of
                    // the node name.
                    tb.Text = mat.MaterialInformation.MaterialName;

                    Image image = new Image();

                    System.IO.MemoryStream mswb = new System.IO.MemoryStream();
                    mat.SmallBitmap.Save(mswb, ImageFormat.Png);
                    // Rewinding is needed because Save leaves the stream at its end, and
                    // BitmapImage would otherwise read no data.
                    mswb.Position = 0;
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = mswb;
                    bi.EndInit();

                    image.Source = bi;
                    sp.Children.Add(image);
                }
                
            }
            sp.Children.Add(tb);
            sp.Orientation = System.Windows.Controls.Orientation.Horizontal;
            sp.Margin = new Thickness(3);
            TreeViewItem tvItem = new TreeViewItem()
            {
                Header = sp,
                IsExpanded = true
            };
            // Every item, container or material, gets the same three mouse handlers.
            tvItem.MouseMove += new MouseEventHandler(this.tvItem_MouseMove);
            tvItem.MouseLeave += new MouseEventHandler(this.tvItem_MouseLeave);
            tvItem.MouseLeftButtonUp += new MouseButtonEventHandler(this.tvItem_MouseLeftButtonUp);
            tvItem.BorderThickness = new Thickness(1);
            tvItem.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            tvItem.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;

                
            return tvItem;
        }

        private Uri GetMyUri(Node child)
        {
            AbstractTopLevelCommand atlHC = child as AbstractTopLevelCommand;
            if (atlHC != null)
            {
                return atlHC.GetURI();
            }
            // Nodes that are not top-level commands get a fixed packaged icon resource.
            return new System.Uri("pack://application:,,,/Cyborg3D;component/Resources/box_16.png", UriKind.Absolute);
        }

        private void Geom_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem tvi = (TreeViewItem)sender; // gets the treeview item we have right clicked on

            IInputElement dv = sender as IInputElement;
            Point p = e.GetPosition(dv);
            Node n = GetNodeFromTVItem(tvi);

        }

        private void SetSelection_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;

            if (mi == null)
                return;

            ContextMenu cm = (ContextMenu)mi.Parent;

            if (cm == null)
                return;

            // PlacementTarget is the tree item that the context menu was opened on.
            TreeViewItem itm = (TreeViewItem)cm.PlacementTarget;
            if (itm == null)
                return;
            AbstractTopLevelCommand atlHc = GetNodeFromTVItem(itm) as AbstractTopLevelCommand;
        }

        private void tvItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // get the treeview item that we clicked on
            TreeViewItem tvi = (TreeViewItem)sender;
            if (tvi == null)
                return;
            // get the node from the tree view item
            Node n = GetNodeFromTVItem(tvi);

        }

        private void tvItem_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TreeViewItem tvi = (TreeViewItem)sender;
            if (tvi == null)
                return;

            Node n = GetNodeFromTVItem(tvi);

            if (n != null)
            {
                if (n.GetType() != typeof(HistoryCommandsContainer))
                {
                }
            }
        }

        private void tvItem_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TreeViewItem tvi = (TreeViewItem)sender;
            if (tvi == null)
                return;

            Node n = GetNodeFromTVItem(tvi);

            if (n != null)
            {
                if (n.GetType() != typeof(HistoryCommandsContainer))
                {
                    // typeof compares the exact type, so subclasses of HistoryCommandsContainer
                    // also have their background reset.
                    tvi.Background = Brushes.White;
                }
            }
        }
        
        // gets the nodein the treeview item argument
        private Node GetNodeFromTVItem(TreeViewItem itm )
        {
            if (itm == null)
                return null;

            // Returns the value of the first Resources entry, which AddContainer stores as the
            // item's node. If the dictionary is empty, MoveNext returns false and reading Value
            // throws.
            IDictionaryEnumerator ie = itm.Resources.GetEnumerator();
            ie.MoveNext();
            ie.Key.ToString();
            return (Node)ie.Value;
        }

        public class DeleteTheCommand : System.Windows.Input.ICommand
        {
            MaterialViewer m_historyCommand;

            public DeleteTheCommand(MaterialViewer command)
            {
                m_historyCommand = command;
            }


            public bool CanExecute(object parameter)
            {
                // Enabled only in object selection mode and only while a tree item is selected.
                if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode == null)
                    return false;

                if (m_historyCommand.myMaterialTree.SelectedItem != null)
                {
                    return true;
                }
                return false;
            }

            public void Execute(object parameter)
            {
                // Only an AbstractTopLevelCommand is acted on; any other selected node leaves
                // Execute with no effect.
                AbstractTopLevelCommand atlHC = m_historyCommand.GetNodeFromTVItem(m_historyCommand.myMaterialTree.SelectedItem as TreeViewItem) as AbstractTopLevelCommand;
                if (atlHC != null)
                {
                    // The history is rolled back to the selected command, that command is rolled
                    // back and disposed, and then the history is rolled forward to the end.
                    // ResetContainer then rebuilds the tree and all views are repainted.
                    Global.OpenContext.HistoryContainer.RollbackToCommand(atlHC);
                    atlHC.RollBack();
                    atlHC.Dispose();
                    Global.OpenContext.HistoryContainer.RollForwardToEnd();
                    m_historyCommand.ResetContainer();
                    Global.RepaintAllViews();
                }
            }

            public event EventHandler CanExecuteChanged
            {
                // Forwarding to CommandManager.RequerySuggested lets WPF re-run CanExecute after
                // input and focus changes without this class raising the event itself.
                add { System.Windows.Input.CommandManager.RequerySuggested += value; }
                remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
            }

        }

    }
}
