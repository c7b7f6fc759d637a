/*
 * Builds and drives one ribbon tab for object-level work: it binds ribbon buttons to shared
 * command objects, sets which buttons and groups start hidden, and then shows or hides
 * type-specific buttons as the selection changes. CreateTab stores the tab it builds in the static
 * OLATPTab, and the other methods act on that same tab. SetSelectedObjects uses the tab without a
 * null check, so CreateTab must run first; SetEditingObject returns early instead. LoadContextMenu
 * gives Brep objects a context menu with a small toolbar. InitializeComponent registers command
 * bindings and, when the WPF UI is wanted, maps command-mode types to WpfGroup panels.
 */
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Shared;
using System.Windows.Input;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives;
using ActiproSoftware.Windows.Controls.Ribbon.Documents;
using ActiproSoftware.Windows.Controls.Ribbon.Controls.Galleries;
using Naiad;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using MW = MeshWorks.Geometry;
using VPGAMath;
using Teltazo.SolidsSharp.Core;
using Teltazo.WPFBrep;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands;
using Teltazo.WPFCommon;
using Microsoft.Win32;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Shell;
using System.Drawing;
using Teltazo.VPGATopLevelObjects.UIGlobalFramework;
using ActiproSoftware.Windows.Controls.Carousels.Primitives;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using ActiproSoftware.Windows.Controls.Docking;
using Teltazo.Utility;

namespace Teltazo.WPFTopLevel
{
    public class UIComponentTopLevel : AbstractUIComponent
    {
        /// <summary>
        /// Static, so one tab is shared by every instance of this class; each CreateTab call
        /// replaces it, and the selection and editing handlers act on whichever tab was created
        /// last.
        /// </summary>
        public static WPFTabObjectLevelArtToPart OLATPTab;

        #region WPF Ribbon Tab
        public override ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab CreateTab()
        {
            // A new tab is built on every call, so the bindings and visibility below start from
            // the tab's own defaults each time.
            OLATPTab = new WPFTabObjectLevelArtToPart();
            OLATPTab.Visibility = System.Windows.Visibility.Visible;

            // Both are Collapsed. They hide whole families of buttons at once: printVis covers the
            // conversion buttons and repairVis the mesh repair buttons, which SetSelectedObjects
            // reveals once the selection fits.
            Visibility printVis = System.Windows.Visibility.Collapsed;
            Visibility repairVis = Visibility.Collapsed;

            // Set visibility and commands of buttons
            #region TAB

            #region ATTACH SEW
            OLATPTab.AttachAndSewButton.Command = UIObjectLevelCommands.AttachAndSewCommand;
            // Starts hidden; SetSelectedObjects shows it only when more than one object is
            // selected and all of them are SubD.
            OLATPTab.AttachAndSewButton.Visibility = Visibility.Collapsed;
            #endregion

            #region DOCUMENT
            OLATPTab.ApplicationSettingsButton.Command = UISubdApplicationCommands.PlatformSettingsRibbonCmd;
            OLATPTab.DocumentSettingsButton.Command = UISubdApplicationCommands.DocumentSettingsRibbonCmd;
            OLATPTab.ClearHistoryButton.Command = UISubdApplicationCommands.ClearHistoryRibbonCmd;
            OLATPTab.RunRegressionButton.Command = UISubdApplicationCommands.RunRegressionRibbonCmd;
            #endregion

            #region BREP
            {
                OLATPTab.BooleanObjectsButton.Command = UIBrepModelingCommands.BrepBooleanCommand;
                OLATPTab.TrimAndSewButton.Command = UIBrepModelingCommands.BrepTrimAndSewCommand;
                // Hidden until SetSelectedObjects sees a selection made only of Brep objects.
                OLATPTab.TrimAndSewButton.Visibility = Visibility.Collapsed;
            }
            #endregion

            #region EDIT
            OLATPTab.AlignObjectsButton.Command = UIObjectLevelCommands.AlignObjectsRibbonCmd;
            OLATPTab.TransformObjectsButton.Command = UIObjectLevelCommands.TransformObjectsRibbonCmd;
            OLATPTab.deleteObjectsButton.Command = UIObjectLevelCommands.DeleteSelectedObjectsRibbonCmd;
            OLATPTab.editSelectedButton.Command = UIObjectLevelCommands.EditSelectedObjectRibbonCmd;
            OLATPTab.FitToObjectsButton.Command = UIObjectLevelCommands.FitToObjectsRibbonCmd;
            OLATPTab.FitObjectsToButton.Command = UIObjectLevelCommands.FitObjectsToRibbonCmd;
            OLATPTab.buildVolumeDisplayToggleButton.Command = UISubdApplicationCommands.BuildVolumeDisplayToggleRibbonCmd;
            OLATPTab.setBuildVolumeButton.Command = UISubdApplicationCommands.SetBuildVolumeRibbonCmd;
            // These second copies of the fit buttons share the same command objects as the first
            // pair, so either copy runs the same command.
            OLATPTab.FitToObjectsButton2.Command = UIObjectLevelCommands.FitToObjectsRibbonCmd;
            OLATPTab.FitObjectsToButton2.Command = UIObjectLevelCommands.FitObjectsToRibbonCmd;
            OLATPTab.GetVolumeSelectedObjectButton.Command = UIObjectLevelCommands.GetVolumeSelectedObjectRibbonCmd;
            // Unlike most type-specific buttons, this one is shown whatever is selected; no
            // selection handling here changes it.
            OLATPTab.GetVolumeSelectedObjectButton.Visibility = Visibility.Visible;

            // Second build-volume toggle and setter, bound to the same commands as the first pair.
            OLATPTab.buildVolumeDisplayToggleButton2.Command = UISubdApplicationCommands.BuildVolumeDisplayToggleRibbonCmd;
            OLATPTab.setBuildVolumeButton2.Command = UISubdApplicationCommands.SetBuildVolumeRibbonCmd;
            OLATPTab.BuildVolumeGroupButton.Command = UIObjectLevelCommands.BuildVolumeGroupCommand;
            OLATPTab.deleteObjectsButton.Command = UIObjectLevelCommands.DeleteSelectedObjectsRibbonCmd;
            OLATPTab.editSelectedButton.Command = UIObjectLevelCommands.EditSelectedObjectRibbonCmd;
            // Collapsed here, but the group is set Visible again after all buttons are bound, so
            // its final state on return is Visible.
            OLATPTab.BuildVolume.Visibility = Visibility.Collapsed;
            #endregion

            #region HELP
            OLATPTab.HelpDisplayButton.Command = UISubdApplicationCommands.HelpDisplayRibbonCmd;
            #endregion

            #region MESH
            {
                OLATPTab.BrepShellButton.Command = UIBrepModelingCommands.BrepShellCommand;

                // Shown later only when exactly one Brep object is selected.
                OLATPTab.BrepShellButton.Visibility = Visibility.Collapsed;
                
                OLATPTab.QuadWrapMeshButton.Command = UIObjectLevelCommands.QuadWrapMeshCommand;
                // Hidden at start; SetSelectedObjects shows QuadWrapMesh, MeshOffset,
                // MeshReTriangulate and MeshSmooth only when exactly one object is selected and it
                // is a mesh.
                OLATPTab.QuadWrapMeshButton.Visibility = repairVis;
                OLATPTab.MeshOffsetButton.Command = UIObjectLevelCommands.MeshOffsetCommand;
                OLATPTab.MeshOffsetButton.Visibility = repairVis;
                OLATPTab.MeshReTriangulateButton.Command = UIObjectLevelCommands.MeshReTriangulateCommand;
                OLATPTab.MeshReTriangulateButton.Visibility = repairVis;
                OLATPTab.MeshSmoothButton.Command = UIObjectLevelCommands.MeshSmoothCommand;
                OLATPTab.MeshSmoothButton.Visibility = repairVis;
                OLATPTab.QuadWrapHardSurfaceButton.Command = UIObjectLevelCommands.QuadWrapHardSurfaceCommand;
                // SetSelectedObjects never touches this button, so it keeps the collapsed state
                // from repairVis.
                OLATPTab.QuadWrapHardSurfaceButton.Visibility = repairVis;
                OLATPTab.QuadWrapFixupButton.Command = UIObjectLevelCommands.QuadWrapFixupCommand;
                // Always visible, and not changed by selection.
                OLATPTab.QuadWrapFixupButton.Visibility = Visibility.Visible;
            }
            #endregion

            #region OBJECTS
            OLATPTab.CopyObjectsButton.Command = UIObjectLevelCommands.CopyObjectsRibbonCmd;
            OLATPTab.animateObjectsButton.Command = UIObjectLevelCommands.AnimateObjectsRibbonCmd;
            OLATPTab.animateObjectsButton.Visibility = Visibility.Collapsed;
            OLATPTab.VoiceInputToggleButton.Command = UIObjectLevelCommands.VoiceInputToggleRibbonCmd;
            OLATPTab.VoiceInputToggleButton.Visibility = Visibility.Collapsed;
            OLATPTab.SaveAndIncrementButton.Command = UISubdApplicationCommands.SaveAndIncrementFileRibbonCmd;
            OLATPTab.SaveAndIncrementButton.Visibility = Visibility.Collapsed;
            OLATPTab.SubDToMeshButton.Command = UIObjectLevelCommands.SubDToMeshCommand;
            // Both start hidden through printVis; SetSelectedObjects shows SubDToMesh for all-SubD
            // selections and MeshToSubD for all-mesh selections.
            OLATPTab.SubDToMeshButton.Visibility = printVis;
            OLATPTab.MeshToSubDButton.Command = UIObjectLevelCommands.MeshToSubDCommand;
            OLATPTab.MeshToSubDButton.Visibility = printVis;
            {
                OLATPTab.BrepToMeshButton.Command = UIBrepModelingCommands.BrepToMeshCommand;
                // The three Brep conversion buttons start hidden; BrepToMesh and BrepToSubD appear
                // for all-Brep selections, SubDToBrep for all-SubD selections.
                OLATPTab.BrepToMeshButton.Visibility = printVis;
                OLATPTab.BrepToSubDButton.Command = UIBrepModelingCommands.BrepToSubDCommand;
                OLATPTab.BrepToSubDButton.Visibility = printVis;
                OLATPTab.SubDToBrepButton.Command = UIBrepModelingCommands.SubDToBrepCommand;
                OLATPTab.SubDToBrepButton.Visibility = printVis;
            }
            #endregion

            #region SCRIPTING
            OLATPTab.RunScriptButton.Command = UIPrimitiveCommands.RunScriptCommand;
            // All four scripting buttons start hidden; the product check below hides them again
            // along with their group.
            OLATPTab.RunScriptButton.Visibility = Visibility.Collapsed;
            OLATPTab.RunSuperScriptButton.Command = UIPrimitiveCommands.RunSuperScriptCommand;
            OLATPTab.RunSuperScriptButton.Visibility = Visibility.Collapsed;
            OLATPTab.RunOneScriptCmdButton.Command = UIPrimitiveCommands.RunOneScriptCommand;
            OLATPTab.RunOneScriptCmdButton.Visibility = Visibility.Collapsed;
            OLATPTab.WriteMultiObjectScriptButton.Command = UIPrimitiveCommands.WriteMultiObjectScriptCommand;
            OLATPTab.WriteMultiObjectScriptButton.Visibility = Visibility.Collapsed;
            #endregion

            #region SUBD TESTING
            {
                OLATPTab.NewSketchButton.Command = UIPrimitiveCommands.NewSketchCommand;
                // The sketch button is the only one in this group that starts visible.
                OLATPTab.NewSketchButton.Visibility = Visibility.Visible;
                OLATPTab.NewImagePlaneButton.Command = UIPrimitiveCommands.CreateImagePlanesCommand;
                // Uses printVis, so it starts collapsed, and no selection handling here reveals
                // it.
                OLATPTab.NewImagePlaneButton.Visibility = printVis;
                OLATPTab.XYPlaneButton.Command = UIPrimitiveCommands.XYPlaneCommand;
                OLATPTab.XYPlaneButton.Visibility = Visibility.Collapsed;
                OLATPTab.YZPlaneButton.Command = UIPrimitiveCommands.YZPlaneCommand;
                OLATPTab.YZPlaneButton.Visibility = Visibility.Collapsed;
                OLATPTab.XZPlaneButton.Command = UIPrimitiveCommands.XZPlaneCommand;
                OLATPTab.XZPlaneButton.Visibility = Visibility.Collapsed;
                OLATPTab.NewConstructionPlaneButton.Command = UIPrimitiveCommands.CreateConstructionPlaneCommand;
                OLATPTab.NewConstructionPlaneButton.Visibility = Visibility.Collapsed;
            }
            #endregion
            #endregion

            // Group-level visibility is set after the individual buttons. SubDCreation and
            // BuildVolumeGroupButton end hidden, and BuildVolume ends visible.
            OLATPTab.SubDCreation.Visibility = Visibility.Collapsed;
            OLATPTab.BuildVolumeGroupButton.Visibility = Visibility.Collapsed;
            OLATPTab.BuildVolume.Visibility = Visibility.Visible;
            OLATPTab.SubDCreation.Visibility = Visibility.Collapsed;
            
            // Tests the bit with value 32 in the product flags. For example, Products of 33 gives
            // 33 & 32 = 32, so this block is skipped; Products of 31 gives 0, so it runs. When it
            // runs, the Scripting, Testing and ConstructionPlane groups and the listed buttons are
            // all collapsed. When it is skipped, the visibility set above stands, and buttons such
            // as TestButton or RenderButton keep the tab's own default.
            if (((int)Global.PlatformSettings.Products & 32) == 0)
            {
                OLATPTab.Scripting.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.Testing.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.ConstructionPlane.Visibility = System.Windows.Visibility.Collapsed;

                OLATPTab.SaveAndIncrementButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.TestScannedButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.TestButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.RenderButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.BooleanCmdButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.animateObjectsButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.VoiceInputToggleButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.SaveAndIncrementButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.CenterObjectButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.RunScriptButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.RunSuperScriptButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.RunOneScriptCmdButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.WriteMultiObjectScriptButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.XYPlaneButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.YZPlaneButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.XZPlaneButton.Visibility = System.Windows.Visibility.Collapsed;
                OLATPTab.NewConstructionPlaneButton.Visibility = System.Windows.Visibility.Collapsed;
                
            }

            
            // Returns the same instance that was stored in the static field, so the caller and
            // later handlers share one tab.
            return OLATPTab;
        }

        // Initializes buttons depending on size allowed by Ribbon
        public void InitButton(ActiproSoftware.Windows.Controls.Ribbon.Controls.Button button, RibbonCommand command, VariantSize varSize)
        {
            // Sets only presentation and routing. The command argument supplies just the
            // screen-tip texts; the button's Command property is not assigned here.
            button.IsEnabled = true;
            button.VariantSize = varSize;
            // The cast with as gives null if the dock site is not a DockSite, and the button then
            // has no explicit command target.
            button.CommandTarget = UICallback.GetDockSite() as DockSite;
            button.ToolTip = command.ScreenTipDescription;
            button.ScreenTipHeader = command.ScreenTipHeader;
            button.ScreenTipFooter = command.ScreenTipFooter;

            // For the small variant the label is cleared, so only a 24 by 24 image shows; other
            // sizes keep their label and image size.
            if (varSize == VariantSize.Small)
            {
                button.Label = "";
                button.ImageSourceSmallSize = new System.Windows.Size(24, 24);
            }
        }
        #endregion

        // Initialize Tool Bar using buttons
        public override ActiproSoftware.Windows.Controls.Ribbon.Controls.ContextMenu LoadContextMenu(object obj)
        {
            // Only Brep objects get a menu. Any other object, including null, returns null,
            // meaning no context menu.
            if (!(obj is VPGABrepObject))
                return null;
            // Create anchored mini tool bar to hold objects
            ActiproSoftware.Windows.Controls.Ribbon.Controls.MiniToolBar toolbar = new ActiproSoftware.Windows.Controls.Ribbon.Controls.MiniToolBar();
            ActiproSoftware.Windows.Controls.Ribbon.Controls.ContextMenu contextMenu = new ActiproSoftware.Windows.Controls.Ribbon.Controls.ContextMenu();

            TextBlock test1 = new TextBlock();

            ActiproSoftware.Windows.Controls.Ribbon.Controls.ButtonGroup newGroup = new ActiproSoftware.Windows.Controls.Ribbon.Controls.ButtonGroup();

            // The toolbar holds one empty ButtonGroup and is forced to the small variant before
            // being attached to the menu.
            toolbar.Items.Add(newGroup);
            toolbar.VariantSize = VariantSize.Small;

            // The menu carries the toolbar as its mini toolbar; no menu items are added, so the
            // menu consists of that toolbar alone.
            contextMenu.MiniToolBar = toolbar;

            return contextMenu;
        }

        // Set ribbon tab visibility based on the types of objects that are selected
        public override void SetSelectedObjects(IwTArray<GraphicObject> selectedObjects)
        {
            // An empty selection changes nothing, so buttons keep the visibility set for the
            // previous selection.
            if (selectedObjects.Size > 0)
            {
                // checks if all the selected objects are the same type
                bool isMesh = true;
                bool isSubD = true;
                bool isBrep = true;
                foreach (GraphicObject obj in selectedObjects)
                {
                    if (!(obj is VPGAMeshObject))
                        isMesh = false;
                    if (!(obj is VPGASubDObject))
                        isSubD = false;
                    if (!(obj is VPGABrepObject))
                        isBrep = false;
                }

                if (isMesh)
                {
                    OLATPTab.MeshToSubDButton.Visibility = Visibility.Visible;
                    // The mesh repair buttons need exactly one mesh; with two meshes only
                    // MeshToSubD stays visible.
                    if (selectedObjects.Size == 1)
                    {
                        OLATPTab.QuadWrapMeshButton.Visibility = Visibility.Visible;
                        OLATPTab.MeshOffsetButton.Visibility = Visibility.Visible;
                        OLATPTab.MeshReTriangulateButton.Visibility = Visibility.Visible;
                        OLATPTab.MeshSmoothButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        OLATPTab.QuadWrapMeshButton.Visibility = Visibility.Collapsed;
                        OLATPTab.MeshOffsetButton.Visibility = Visibility.Collapsed;
                        OLATPTab.MeshReTriangulateButton.Visibility = Visibility.Collapsed;
                        OLATPTab.MeshSmoothButton.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    OLATPTab.MeshToSubDButton.Visibility = Visibility.Collapsed;
                    OLATPTab.QuadWrapMeshButton.Visibility = Visibility.Collapsed;
                    OLATPTab.MeshOffsetButton.Visibility = Visibility.Collapsed;
                    OLATPTab.MeshReTriangulateButton.Visibility = Visibility.Collapsed;
                    OLATPTab.MeshSmoothButton.Visibility = Visibility.Collapsed;
                }
                // Reset before the SubD check so the button is visible only when the SubD branch
                // turns it back on. Two SubDs show it; one SubD or any mixed selection leaves it
                // hidden.
                OLATPTab.AttachAndSewButton.Visibility = Visibility.Collapsed;
                if (isSubD)
                {
                    OLATPTab.SubDToMeshButton.Visibility = Visibility.Visible;
                    OLATPTab.SubDToBrepButton.Visibility = Visibility.Visible;
                    if (selectedObjects.Size > 1)
                        OLATPTab.AttachAndSewButton.Visibility = Visibility.Visible;
                }
                else
                {
                    OLATPTab.SubDToMeshButton.Visibility = Visibility.Collapsed;
                    OLATPTab.SubDToBrepButton.Visibility = Visibility.Collapsed;
                }

                if (isBrep)
                {
                    OLATPTab.BrepToMeshButton.Visibility = Visibility.Visible;
                    OLATPTab.BrepToSubDButton.Visibility = Visibility.Visible;
                    OLATPTab.TrimAndSewButton.Visibility = Visibility.Visible;
                    // Shell needs a single Brep; the other Brep buttons accept any number of Brep
                    // objects.
                    if (selectedObjects.Size == 1)
                        OLATPTab.BrepShellButton.Visibility = Visibility.Visible;
                    else
                        OLATPTab.BrepShellButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    OLATPTab.BrepToMeshButton.Visibility = Visibility.Collapsed;
                    OLATPTab.BrepToSubDButton.Visibility = Visibility.Collapsed;
                    OLATPTab.TrimAndSewButton.Visibility = Visibility.Collapsed;
                    OLATPTab.BrepShellButton.Visibility = Visibility.Collapsed;
                }
            }
        }
        public override void SetEditingObject(object editObject)
        {
            // Before CreateTab has run there is no tab to select, so the call does nothing.
            if (OLATPTab == null)
                return;
            // Only a null edit object or object selection mode brings this tab to the front; any
            // other editing object leaves the ribbon's selected tab unchanged.
            if (editObject == null || editObject is ObjectSelectionCommandMode)
            {
                // Checking the parent type first avoids an invalid cast when the tab is not hosted
                // directly in a Ribbon; in that case nothing is selected.
                if (OLATPTab.Parent as ActiproSoftware.Windows.Controls.Ribbon.Ribbon != null)
                    ((ActiproSoftware.Windows.Controls.Ribbon.Ribbon)OLATPTab.Parent).SelectedTab = OLATPTab;
            }
        }

        // Initialize commandBindings
        public override void InitializeComponent(System.Windows.Input.CommandBindingCollection commandBindings, bool initWPFUI)
        {
            UIObjectLevelCommands.InitializeComponent(commandBindings);
            UIPrimitiveCommands.InitializeComponent(commandBindings);

            if (!initWPFUI)
                return;
            // Map to wpfgroups so scripting isn't hardcoded
            WpfGroup CopyObjectsGroup = new WpfCopyObjectsGroup();
            WpfGroup TransformObjectsGroup = new WpfTransformObjectsGroup();
            WpfGroup FitObjectsGroup = new WpfFitObjectsGroup();
            WpfGroup ObjectSelectionGroup = new WpfObjectSelectionGroup();
            WpfGroup MeshToSubDGroup = new WpfMeshToSubDGroup();
            WpfGroup QuadWrapGroup = new WpfQuadWrapGroup();
            WpfGroup HardSurfaceWrapGroup = new WpfHardSurfaceWrapGroup();
            WpfGroup SubDToMeshGroup = new WpfSubDToMeshGroup();
            WpfGroup AlignObjectsGroup = new WpfAlignObjectsGroup();
            WpfGroup QuadWrapFixupGroup = new WpfQuadWrapFixupGroup();
            WpfGroup MeshOffsetGroup = new WpfMeshOffsetGroup();
            WpfGroup ReTriangulateGroup = new WpfMeshReTriangulateGroup();
            CommandTypeToWpfGroupMap.Add(typeof(ObjectSelectionCommandMode), ObjectSelectionGroup);
            CommandTypeToWpfGroupMap.Add(typeof(CopyObjectCmdMode), CopyObjectsGroup);
            CommandTypeToWpfGroupMap.Add(typeof(TransformObjectsCmdMode), TransformObjectsGroup);
            CommandTypeToWpfGroupMap.Add(typeof(FitObjectsCmdMode), FitObjectsGroup);
            CommandTypeToWpfGroupMap.Add(typeof(MeshToSubDCmdMode), MeshToSubDGroup);
            CommandTypeToWpfGroupMap.Add(typeof(QuadWrapMeshCmdMode), QuadWrapGroup);
            CommandTypeToWpfGroupMap.Add(typeof(CoreMesh.MeshOffsetCmd), MeshOffsetGroup);
            CommandTypeToWpfGroupMap.Add(typeof(CoreMesh.MeshReTriangulateCmd), ReTriangulateGroup);
            CommandTypeToWpfGroupMap.Add(typeof(QuadWrapFixupCmdMode), QuadWrapFixupGroup);
            CommandTypeToWpfGroupMap.Add(typeof(QuadWrapHardSurfaceCmdMode), HardSurfaceWrapGroup);
            CommandTypeToWpfGroupMap.Add(typeof(SubDToMeshCmdMode), SubDToMeshGroup);
            CommandTypeToWpfGroupMap.Add(typeof(AlignObjectsCmdMode), AlignObjectsGroup);
        }
    }
}
