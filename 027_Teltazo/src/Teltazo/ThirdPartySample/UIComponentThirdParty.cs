using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Ink;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using ThirdPartySample.Resources.Strings;
using Teltazo.WPFCommon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.WPFSubD;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.VPGASubObjectCommands;


namespace Teltazo.ThirdPartySample
{
    public class UIComponentThirdParty : AbstractUIComponent
    {
        /// <summary>
        /// This is static so SetEditingObject can reach the tab that CreateTab built. It stays null
        /// until CreateTab runs, and SetEditingObject checks for that.
        /// </summary>
        public static WPFTabThirdParty ThirdPartyTab;

        #region Overriden methods

        public UIComponentThirdParty()
            : base()
        {
        }

        private static void tbarMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private static void tbarMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Creates the context-sensitive menu that appears when a user right
        /// clicks in the 3D view.
        /// </summary>
        /// <returns>
        /// A list of commands that the user can launch from the context menu
        /// </returns>
        public CustomizationOfContext CreateMyCustomizationContextMenu()
        {
            // Each entry is a command name given as a string. Each IwTArray added becomes one
            // toolbar or one context menu, in the order it was added.
            var _customizationContext = new CustomizationOfContext(CustomizationUIContextType.DefaultViewModeContext);

            IwTArray<string> primarytoolbaritems = new IwTArray<string>();
            primarytoolbaritems.Add("GeomObjectSelectAnyCommand");
            primarytoolbaritems.Add("FaceSelectionCommand");
            primarytoolbaritems.Add("EdgeSelectionCommand");
            primarytoolbaritems.Add("VertexSelectionCommand");
            primarytoolbaritems.Add("ZoomAllRibbonCmd");
            primarytoolbaritems.Add("ZoomSelectedRibbonCmd");
            primarytoolbaritems.Add("GeomObjSelectInvertCommand");
            primarytoolbaritems.Add("ExpandSelectionCommand");
            _customizationContext.ToolBars.Add(primarytoolbaritems);

            IwTArray<string> quicktoolbaritems = new IwTArray<string>();
            quicktoolbaritems.Add("GeomDeleteCommand");
            quicktoolbaritems.Add("GeomEraseCommand");
            quicktoolbaritems.Add("DisplayControlCommand");
            quicktoolbaritems.Add("DisplaySubdCommand");
            quicktoolbaritems.Add("SubDIsolateOpenEdgesCommand");
            quicktoolbaritems.Add("SubDHideFacesCommand");
            quicktoolbaritems.Add("SubDUnHideAllFacesCommand");
            _customizationContext.ToolBars.Add(quicktoolbaritems);

            // The first context menu holds the fill, bridge, insert and extend commands for
            // subdivision editing.
            var item1 = new IwTArray<string>();
            item1.Add("SubDSmartFillCommand");
            item1.Add("SubDQuadFillLaminaLoopsCommand");
            item1.Add("SubDBridgeCommand");
            item1.Add("SubDInsertEdgesCommand");
            item1.Add("SubDBridgeCommand");
            item1.Add("SubDQuadFillLaminaLoopsCommand");
            item1.Add("SubDExtendCommand");

            _customizationContext.ContextMenus.Add(item1);

            // The second context menu holds edge sharpness, planarising and subdivision commands.
            var item2 = new IwTArray<string>();
            item2.Add("SubDMakeCreaseEdge");
            item2.Add("SubDMakeSmoothEdgeCommand");
            item2.Add("SubDMakePlanarCommand");
            item2.Add("SubDSubdivideAllCommand");
            item2.Add("CurveSelectedCommand");

            _customizationContext.ContextMenus.Add(item2);


            return _customizationContext;
        }

        /// <summary>
        /// Loads the correct context menu for the object being viewed.
        /// </summary>
        /// <param name="obj">
        /// The type of object being viewed by the user.
        /// </param>
        /// <returns>
        /// The ContextMenu that will be used in the 3D View.
        /// </returns>
        public override ActiproSoftware.Windows.Controls.Ribbon.Controls.ContextMenu LoadContextMenu(object obj)
        {
            // Only mesh and subdivision objects get this menu. For every other object null is
            // returned, so this component supplies no menu.
            if (!(obj is VPGAMeshObject) && !(obj is VPGASubDObject))  // this can call all geom objects, tools or subobjects
                return null;

            // The customization context is rebuilt on every call, so each right click builds a new
            // menu.
            return CreateContextMenuFromCustomizationContext(CreateMyCustomizationContextMenu());
        }

        /// <summary>
        /// Creates the new third party tab in the ribbon.
        /// </summary>
        /// <returns>
        /// The new third party tab.
        /// </returns>
        public override ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab CreateTab()
        {
            // The tab is kept in the static field so SetEditingObject can later show it, hide it
            // or select it.
            ThirdPartyTab = new WPFTabThirdParty();
            ThirdPartyTab.Visibility = Visibility.Visible;

            ThirdPartyTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
            ThirdPartyTab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;

            // Undo & redo
            ThirdPartyTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
            ThirdPartyTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;

            // These two commands come from ThirdPartyUICommands, and InitializeComponent adds
            // their bindings. The other buttons use shared modelling commands.
            ThirdPartyTab.ToothOffsetButton.Command = ThirdPartyUICommands.ToothOffsetCommand;
            ThirdPartyTab.ToothPropertiesButton.Command = ThirdPartyUICommands.ToothPropertiesCommand;

            return ThirdPartyTab as ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab;
        }

        /// <summary>
        /// Called when the user sets an object to edit.
        /// </summary>
        /// <param name="editObject">
        /// The object that the user selected to edit.
        /// </param>
        public override void SetEditingObject(object editObject)
        {
            // Until CreateTab runs there is no tab to show or hide.
            if (ThirdPartyTab == null)
                return;
            if (editObject is VPGAMeshObject)
            {
                ThirdPartyTab.Visibility = System.Windows.Visibility.Visible;
                // The tab is selected only when its parent is a Ribbon. Otherwise it is just made
                // visible.
                ActiproSoftware.Windows.Controls.Ribbon.Ribbon ribbon = ThirdPartyTab.Parent as ActiproSoftware.Windows.Controls.Ribbon.Ribbon;
                if (ribbon != null)
                    ribbon.SelectedTab = ThirdPartyTab as ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab;
            }
            else
            {
                // Any editing object that is not a mesh, null included, collapses the tab.
                ThirdPartyTab.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Called at application start to initialize the commands for this component.
        /// </summary>
        /// <param name="commandBindings">
        /// The command bindings that the commands are assigned to.
        /// </param>
        /// <param name="initWPFUI">
        /// True if wpf command checking should be done.
        /// </param>
        public override void InitializeComponent(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            ThirdPartyUICommands.InitializeCommands(commandBindings);

            if (!initWPFUI)
                return;

            WpfGroup wpfThirdPartyGroup = new WpfMeshOffsetGroup();
            CommandTypeToWpfGroupMap.Add(typeof(MeshOffsetCmd), wpfThirdPartyGroup);
        }
        #endregion Overriden methods
    }
}
