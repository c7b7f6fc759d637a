/*
 * Defines the object-level ribbon commands of a WPF modeling window and the handlers that run
 * them; the class is partial. Each command is a RibbonCommand that a static property creates on
 * first read and caches in a static field. InitializeComponent pairs each command with an Executed
 * handler and a CanExecute guard in the caller's CommandBindingCollection, and most guards read
 * the current selection from Global.OpenContext.ObjectExec. Most Executed handlers collect the
 * selected objects, wrap them in a command mode and push it onto Global.CommandModeController or
 * onto a mesh's own manager, then repaint every view. Delete and attach-and-sew instead send a
 * command object while the object viewer's updates are switched off. Static accessors expose the
 * object currently being edited, cast to SubD, Brep or the abstract base, together with its
 * executive.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows.Input;

using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;

using Teltazo;
using Teltazo.CoreMesh;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Subd;
using Teltazo.VPGAMeshCmdModes;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;

namespace Teltazo.WPFTopLevel
{
	public static partial class UIObjectLevelCommands
	{
	    /// <summary>
	    /// Backing fields for the lazily built command properties below. Each stays null until its
	    /// property is first read, and every later read returns that same instance, so WPF bindings
	    /// and ribbon buttons that reference a property share one command object.
	    /// </summary>
	    static RibbonCommand meshSmoothCmd;
	    static RibbonCommand primitivesGroupCommand;
        static RibbonCommand buildVolumeGroupCommand;

        static RibbonCommand quadWarpFixupCommand;
        static RibbonCommand quadWarpHardSurfaceCommand;
        static RibbonCommand meshOffsetCommand;
        static RibbonCommand meshReTriangulateCommand;
        static RibbonCommand quadWarpMeshCommand;
        static RibbonCommand meshToSubDCommand;
        static RibbonCommand subDToMeshCommand;
        static RibbonCommand attachAndSewCommand;
        static RibbonCommand sketchToSubDCommand;
        static RibbonCommand copyObjectRibbonCmd;
        static RibbonCommand alignObjectRibbonCmd;
        static RibbonCommand transformObjectRibbonCmd;
        static RibbonCommand fitObjectsToRibbonCmd;
        static RibbonCommand fitToObjectsRibbonCmd;
        static RibbonCommand unhideAllObjectsRibbonCmd;
        static RibbonCommand unhideSelectedObjectsRibbonCmd;
        static RibbonCommand editSelectedObjectRibbonCmd;
        static RibbonCommand getVolumeSelectedObjectRibbonCmd;
        static RibbonCommand deleteSelectedObjectsRibbonCmd;
        static RibbonCommand transparentToggleRibbonCmd;
        static RibbonCommand isolateSelectionToggleCommand;
        static RibbonCommand voiceInputToggleRibbonCmd;
        static RibbonCommand hideSelectedObjectsRibbonCmd;
        static RibbonCommand hideUnselectedObjectsRibbonCmd;
        static RibbonCommand animateObjectsRibbonCmd;
        static RibbonCommand cloneObjectsRibbonCmd;

        #region Get SubDObject
        // Gets the SubD currently being edited
        static VPGASubDObject SubdObject
        {
            get
            {
                // The as-cast gives null both when nothing is being edited and when the edited
                // object is not a SubD, so callers must test for null and cannot tell those two
                // cases apart here.
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }
        static SubDExecutive SubdExecutive
        {
            get
            {
                // Each use of SubdObject re-reads Global.CurrentEditingObject, so this getter
                // reads it twice. When no SubD is being edited it returns null instead of
                // throwing.
                if (SubdObject == null)
                    return null;
                return SubdObject.SubDExec;
            }
        }
        #endregion

        #region Get AbstractGeomObject
        // Gets the geomObject currently being edited
        public static AbstractGeomObject GeomObject
        {
            get
            {
                // No cast is applied, so the result may be any AbstractGeomObject subtype, or null
                // when no object is in edit.
                return Global.CurrentEditingObject;
            }
        }

        static AbstractExecutive AbsExecutive
        {
            get
            {
                // Returns null instead of dereferencing when nothing is being edited, which
                // mirrors the SubD and Brep executive accessors.
                if (GeomObject == null)
                    return null;
                return GeomObject.AbsExecutive;
            }
        }
        #endregion

        #region Get BrepObject
        // Gets the Brep currently being edited
        public static VPGABrepObject BrepObject
        {
            get
            {
                // Null when the edited object is not a Brep, in the same way that SubdObject is
                // null for non-SubD objects.
                return Global.CurrentEditingObject as VPGABrepObject;
            }
        }
        static BrepExecutive BrepExecutive
        {
            get
            {
                // Gives the Brep-specific executive; it is null whenever BrepObject is null.
                if (BrepObject == null)
                    return null;
                return BrepObject.BrepExec;
            }
        }
        #endregion
        /// <summary>
        /// Registers every object-level command on the given collection. Each entry reads a command
        /// property, which creates the RibbonCommand on first use, and pairs it with the handler
        /// WPF calls on execution and the guard WPF polls to enable the button. Each call appends a
        /// full set of bindings. The two group commands get a null Executed handler, so only their
        /// CanExecute guard takes part in routing.
        /// </summary>
        public static void InitializeComponent(CommandBindingCollection commandBindings)
        {
            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.UnhideAllObjectsRibbonCmd,
                unhideAllObjectsRibbonCmd_Execute,
                WPFTopLevel.UIObjectLevelCommands.CanExecuteHaveHiddenObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.UnhideSelectedObjectsRibbonCmd,
                unhideSelectedObjectsRibbonCmd_Execute,
                WPFTopLevel.UIObjectLevelCommands.CanExecuteHaveHiddenObjectsSelected));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.HideSelectedObjectsRibbonCmd,
                hideSelectedObjectsRibbonCmd_Execute,
                WPFTopLevel.UIObjectLevelCommands.CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.TransparencyToggleRibbonCmd,
                TransparentToggleRibbonCmd_Execute,
                WPFTopLevel.UIObjectLevelCommands.CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.HideUnselectedObjectsRibbonCmd,
                hideUnselectedObjectsRibbonCmd_Execute,
                WPFTopLevel.UIObjectLevelCommands.CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.CloneObjectsRibbonCmd,
                cloneObjectsRibbonCmd_Execute,
                WPFTopLevel.UIObjectLevelCommands.CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.EditSelectedObjectRibbonCmd,
                editSelectedObjectsRibbonCmd_Execute,
                editSelectedObjectsRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.DeleteSelectedObjectsRibbonCmd,
                deleteSelectedObjectsRibbonCmd_Execute,
                WPFTopLevel.UIObjectLevelCommands.CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.SubDToMeshCommand,
                SubDToMesh,
                CanExecuteHaveAllSelectedSubDObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.MeshToSubDCommand,
                MeshToSubD,
                CanExecuteHaveAllSelectedMeshObjects)); 

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.QuadWrapMeshCommand,
                QuadWarpMesh,
                CanExecuteHaveAllSelectedMeshObjects));                             

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.MeshOffsetCommand,
                MeshOffset,
                CanExecuteHaveAllSelectedMeshObjects));      

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.MeshReTriangulateCommand,
                MeshReTriangulate,
                CanExecuteHaveAllSelectedMeshObjects));      

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.QuadWrapHardSurfaceCommand,
                QuadWarpHardSurface,
                CanExecuteHaveAllSelectedSubDObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.QuadWrapFixupCommand,
                QuadWarpFixup,
                CanExecuteHaveAllSelectedSubDObjects)); 

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.AttachAndSewCommand,
                AttachAndSew,
                CanExecuteHaveAllSelectedSubDObjectsTwoOrMore));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.CopyObjectsRibbonCmd,
                CopyObjects,
                CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.TransformObjectsRibbonCmd,
                TransformObjects,
                CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.FitObjectsToRibbonCmd,
                FitObjectsTo,
                CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.FitToObjectsRibbonCmd,
                FitToObjects,
                CanExecuteHaveSelectedObjects));                        
                        
            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.AlignObjectsRibbonCmd,
                AlignObjects,
                CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.MeshSmoothCommand,
                MeshSmooth,
                CanExecuteHaveAllSelectedMeshObjects));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.GetVolumeSelectedObjectRibbonCmd,
                getVolumeSelectedObjectRibbonCmd_Execute,
                CanExecuteHaveOneSelectedObject));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.BuildVolumeGroupCommand, null, CanExecuteAlways));

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.PrimitivesGroupCommand, null, CanExecuteAlways));     

            commandBindings.Add(new CommandBinding(
                WPFTopLevel.UIObjectLevelCommands.IsolateSelectionToggleCommand,
                IsolateSelectionToggleRibbonCmd_Execute,
                CanExecuteIsolateSelectionToggle));
        }


        /// <summary>
        /// Command for one subdivide-and-smooth pass on a single selected mesh; it is bound in
        /// InitializeComponent to MeshSmooth.
        /// </summary>
        public static RibbonCommand MeshSmoothCommand
        {
            get
            {
                // Built on the first read and cached. The two pack URIs name its icon images in
                // the application's resources, and the last argument supplies the tooltip text.
                if (meshSmoothCmd == null)
                    meshSmoothCmd = new RibbonCommand("MeshSmoothCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshSmooth,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UIMesh_Tip_MeshSmooth);
                return meshSmoothCmd;
            }
        }

        /// <summary>
        /// Replaces the geometry of the single selected mesh object with a subdivided and smoothed
        /// copy. The change happens in place on the object and no command mode is pushed.
        /// </summary>
        public static void MeshSmooth(Object sender, ExecutedRoutedEventArgs e)
        {
           VPGAMeshObject mesh = Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject();
           IwMesh localMesh = mesh.Mesh;
           // SubdivideAndSmoothMesh returns a new mesh, so localMesh still refers to the old
           // geometry after this line.
           IwMesh newMesh= localMesh.SubdivideAndSmoothMesh(1, 1.0, 1.0);
           // The flat normals are built on the new mesh before it is attached, so the first draw
           // after the swap already has them.
           newMesh.CreateManyToOneFlatNormals();
           mesh.Mesh = newMesh;

           // The old mesh is disposed only after the object holds newMesh. The object therefore
           // never references a disposed mesh, and the old mesh is released once.
           localMesh.Dispose();

           // Marks the object's mesh data as needing revalidation for the new geometry; the
           // repaint that follows then draws the smoothed result in every view.
           mesh.Invalidate(ValidationTypes.Mesh);
           Global.RepaintAllViews();
        }   
        
        /// <summary>
        /// Writes the named selection sets of the SubD being edited to a file with BinaryFormatter.
        /// Precondition: the editing object must be a VPGASubDObject, because the direct cast does
        /// not tolerate other types.
        /// </summary>
        public  static void SaveNamedSelectionSets(string selectionSetFileName)
        {  
            VPGASubDObject subdObj = (VPGASubDObject)Global.CurrentEditingObject;
            // These are the live selection objects held by the executive, not copies, so the next
            // loop changes them in place.
            IwTArray<VPGASubObjectCommands.AbstractTopologySelection> selectionSets = subdObj.AbsExecutive.SelectionSets;
            // BinaryFormatter serializes every object reachable through fields. Clearing each
            // selection's back-reference first keeps the executive and everything it links to out
            // of the file.
            foreach (AbstractTopologySelection selection in selectionSets)
                selection.AbsExecutive = null;

            try
            {
                // File.Create overwrites any existing file at that path. The value 1024 is the
                // write buffer size, and SequentialScan tells the OS the file is accessed from
                // start to end.
                Stream stream = File.Create(selectionSetFileName, 1024, FileOptions.SequentialScan);
                BinaryFormatter serializer = new BinaryFormatter();
                serializer.Serialize(stream, selectionSets);
                stream.Close();
            }
            finally
            {
                // Runs even when creating or writing the file throws, so the in-memory selections
                // always get their executive back and are never left detached.
                foreach (AbstractTopologySelection selection in selectionSets)
                    selection.AbsExecutive = subdObj.AbsExecutive;
            }
        }

        public static void TestFaceFit(Object sender, ExecutedRoutedEventArgs e)
        {
            return;
        }


       #region Group Commands

        /// <summary>
        /// Enables the command unconditionally. Setting Handled stops the CanExecute query from
        /// routing further, so no outer binding can disable these commands.
        /// </summary>
        public static void CanExecuteAlways(Object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled=true;
            e.CanExecute=true;
        }

        public static RibbonCommand PrimitivesGroupCommand
        {
            get
            {
                // The label and tooltip come from the shared command resource strings, and the
                // icons are pack URIs into the application's resources.
                if (primitivesGroupCommand == null)
                    primitivesGroupCommand = new RibbonCommand("PrimitivesGroupCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.PrimitivesGroup,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_CreateTorus_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_CreateTorus_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_PrimitivesGroup);
                return primitivesGroupCommand;
            }
        }

        public static RibbonCommand BuildVolumeGroupCommand
        {
            get
            {
                // Cached like the other commands. Both pack URIs name the same icon image.
                if (buildVolumeGroupCommand == null)
                    buildVolumeGroupCommand = new RibbonCommand("BuildVolumeGroupCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.Mirror + "Group",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_SetBuildVolume_24.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_SetBuildVolume_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_BuildVolumeGroup);
                return buildVolumeGroupCommand;
            }
        }
        #region Mesh To SubD Cmmand

        /// <summary>
        /// Enables only when GetSingleSelectedObject finds a mesh object. In the disabled case
        /// Handled stays false, so the query keeps routing and another binding further up may still
        /// answer it.
        /// </summary>
        public static void CanExecuteMeshToSubD(Object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            VPGAMeshObject mesh = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGAMeshObject>();
            if (mesh != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
            return;
        }
        #endregion
        #endregion

        #region QuadWarpFixup 	Command Command
       ///<summary>
        /// Gets a command to start the appropiate QuadWarp command.
        /// </summary>
        /// <value>The command to QuadWarp.</value>
        
        public static RibbonCommand QuadWrapFixupCommand
        {
            get
            {
                // Created once and then reused, so the binding in InitializeComponent and any
                // ribbon button share this instance.
                if (quadWarpFixupCommand == null)
                    quadWarpFixupCommand = new RibbonCommand("QuadWrapFixupCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadWrapFixup,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_QuadWrapFixup);
                return quadWarpFixupCommand;
            }
        }

        /// <summary>
        /// Starts the quad-wrap fixup as a command mode over every selected SubD. The actual work
        /// happens inside QuadWrapFixupCmdMode after the push, not in this handler.
        /// </summary>
        public static void QuadWarpFixup(Object sender, ExecutedRoutedEventArgs e)
        {
            QuadWrapFixupCmdMode cmdMode = new QuadWrapFixupCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects(), null);
            // The mode is stacked on top of whatever mode is active. Unlike CopyObjects and the
            // other transform commands, existing modes are not popped first.
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();  
        }
        #endregion

        #region QuadWarpHardSurface 	Command Command
       ///<summary>
        /// Gets a command to start the appropiate QuadWarp command.
        /// </summary>
        /// <value>The command to QuadWarp.</value>
        
        public static RibbonCommand QuadWrapHardSurfaceCommand
        {
            get
            {
                // Shares the icon images of the other quad-wrap and mesh commands; only the label
                // and tooltip strings differ.
                if (quadWarpHardSurfaceCommand == null)
                    quadWarpHardSurfaceCommand = new RibbonCommand("QuadWrapHardSurfaceCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadWrapHardSurface,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_QuadWrapHardSurface);
                return quadWarpHardSurfaceCommand;
            }
        }

        /// <summary>
        /// Same flow as QuadWarpFixup, with a hard-surface mode built over all selected SubD
        /// objects and pushed onto the global controller.
        /// </summary>
        public static void QuadWarpHardSurface(Object sender, ExecutedRoutedEventArgs e)
        {
            QuadWrapHardSurfaceCmdMode cmdMode = new QuadWrapHardSurfaceCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();  
        }
        #endregion

        #region Mesh Offset 	Command Command
        
        public static RibbonCommand MeshOffsetCommand
        {
            get
            {
                // Lazily created and cached, like every command property in this class.
                if (meshOffsetCommand == null)
                    meshOffsetCommand = new RibbonCommand("MeshOffsetCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshOffset,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_MeshOffset);
                return meshOffsetCommand;
            }
        }

        /// <summary>
        /// Applies only to the single selected mesh. The mesh is put into edit first, and the
        /// offset mode is then pushed onto that mesh's own CommandModeManager, not onto the global
        /// controller.
        /// </summary>
        public static void MeshOffset(Object sender, ExecutedRoutedEventArgs e)
        {
           VPGAMeshObject mesh = Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject();
           mesh.Edit(EditOptionsFlags.None);
           // PushCommandMode is given only the mode type, so the manager creates the
           // MeshOffsetCmdMode instance itself.
           mesh.CommandModeManager.PushCommandMode<MeshOffsetCmdMode>();
           Global.RepaintAllViews();  
        }   
        #endregion

        #region Mesh ReTriangulate 	Command Command
        
        public static RibbonCommand MeshReTriangulateCommand
        {
            get
            {
                // Another cached command; its tooltip comes from the mesh string set, not the SubD
                // string set.
                if (meshReTriangulateCommand == null)
                    meshReTriangulateCommand = new RibbonCommand("MeshReTriangulateCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshReTriangulate,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UIMesh_Tip_MeshReTriangulate);
                return meshReTriangulateCommand;
            }
        }

        /// <summary>
        /// Follows the same order as MeshOffset: edit the single selected mesh, then push the
        /// retriangulate mode onto that mesh's own manager, then repaint.
        /// </summary>
        public static void MeshReTriangulate(Object sender, ExecutedRoutedEventArgs e)
        {
           VPGAMeshObject mesh = Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject();
           mesh.Edit(EditOptionsFlags.None);
           mesh.CommandModeManager.PushCommandMode<MeshReTriangulateCmdMode>();
           Global.RepaintAllViews();  
        }   
        #endregion

        #region QuadWarpMesh 	Command Command
       ///<summary>
        /// Gets a command to start the appropiate QuadWarp command.
        /// </summary>
        /// <value>The command to QuadWarp.</value>
        
        public static RibbonCommand QuadWrapMeshCommand
        {
            get
            {
                // Cached on first read; the command name matches the property name.
                if (quadWarpMeshCommand == null)
                    quadWarpMeshCommand = new RibbonCommand("QuadWrapMeshCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadWrapMesh,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_QuadWrapMesh);
                return quadWarpMeshCommand;
            }
        }

        /// <summary>
        /// Unlike MeshOffset, this takes every selected mesh object, and the mode goes onto the
        /// global controller, so one quad-wrap session covers the whole selection.
        /// </summary>
        public static void QuadWarpMesh(Object sender, ExecutedRoutedEventArgs e)
        {
            QuadWrapMeshCmdMode cmdMode = new QuadWrapMeshCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedMeshObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();  
        }
        #endregion

        #region MeshToSubD 	Command Command
        
        public static RibbonCommand MeshToSubDCommand
        {
            get
            {
                // Uses its own mesh-to-SubD icons, not the shared quad-wrap images.
                if (meshToSubDCommand == null)
                    meshToSubDCommand = new RibbonCommand("MeshToSubDCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshToSubD,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_MeshToSubD_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_MeshToSubD_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_MeshToSubD);
                return meshToSubDCommand;
            }
        }

        /// <summary>
        /// Hands all selected meshes to the conversion mode. The conversion runs inside
        /// MeshToSubDCmdMode once it is active.
        /// </summary>
        public static void MeshToSubD(Object sender, ExecutedRoutedEventArgs e)
        {
            MeshToSubDCmdMode cmdMode = new MeshToSubDCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedMeshObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();  
        }
        #endregion

        #region SubDToMesh 	Command Command
        
        /// <summary>
        /// Same test as CanExecuteMeshToSubD, but it looks for a single selected SubD. Handled
        /// stays false when there is none, so the query can continue routing.
        /// </summary>
        public static void CanExecuteSubDToMesh(Object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            VPGASubDObject subd = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGASubDObject>();
            if (subd != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
            return;
        }
        
        public static RibbonCommand SubDToMeshCommand
        {
            get
            {
                // Built once and cached in subDToMeshCommand.
                if (subDToMeshCommand == null)
                    subDToMeshCommand = new RibbonCommand("SubDToMeshCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDToMesh,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_SubDToMesh_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_SubDToMesh_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_SubDToMesh);
                return subDToMeshCommand;
            }
        }

        /// <summary>
        /// Pushes a conversion mode built over all selected SubD objects onto the global
        /// controller, then repaints.
        /// </summary>
        public static void SubDToMesh(Object sender, ExecutedRoutedEventArgs e)
        {
            SubDToMeshCmdMode cmdMode = new SubDToMeshCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();            
        }
        #endregion

        #region AttachAndSew 	Command Command
        
        public static RibbonCommand AttachAndSewCommand
        {
            get
            {
                // Reuses the SubD-to-mesh icon images with its own label and tooltip.
                if (attachAndSewCommand == null)
                    attachAndSewCommand = new RibbonCommand("AttachAndSewCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.AttachAndSew,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_SubDToMesh_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_SubDToMesh_24.png",
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AttachAndSew);
                return attachAndSewCommand;
            }
        }

        /// <summary>
        /// Joins the selected SubD objects by sending one AttachAndSewObjectsCmd. The work happens
        /// when the command is sent, not through a command mode.
        /// </summary>
        public static void AttachAndSew(Object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<VPGATopLevelObjects.VPGASubDObject> subds = Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects();
            // Returns early only when the selection query yields null. An empty array continues
            // and sends a command with no objects.
            if (subds == null)
                return;
            // The selection is cleared before the send, so the objects being merged are no longer
            // selected when the command changes them.
            Global.OpenContext.ObjectExec.ClearSelection(); 
            IwTArray<VPGATopLevelObjects.GraphicObject> objects = new IwTArray<VPGATopLevelObjects.GraphicObject>();
            // Copies the SubD objects into a GraphicObject array because the command constructor
            // takes the base type.
            foreach (GraphicObject obj in subds)
                objects.Add(obj);            
                
            ObjectViewer objectViewerWindow = GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer;
            // Switching object viewer updates off during the send avoids refreshing the viewer
            // while the container changes. The finally block turns them back on even if Send
            // throws.
            objectViewerWindow.UpdatingDisabled = true;
            try
            {
                AttachAndSewObjectsCmd cmd = new AttachAndSewObjectsCmd(objects);
                cmd.Send();
            }
            finally
            {
                objectViewerWindow.UpdatingDisabled = false;
            }            
            // One refresh of the object and history viewers after the send picks up every change
            // that the send made.
            GlobalFramework.UICallback.RefreshObjectAndHistoryViewer();                
            Global.RepaintAllViews();
        }
        #endregion

        #region SketchToSubD    Command Command
        
        public static RibbonCommand SketchToSubDCommand
        {
            get
            {
                // Unlike most commands here, the tooltip is a literal string, not a resource
                // string.
                if (sketchToSubDCommand == null)
                    sketchToSubDCommand = new RibbonCommand("SketchToSubDCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.SketchToSubD,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/Brep_To_Subd_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/Brep_To_Subd_24.png",
                                                   "Convert a sketch to a SubD command");
                return sketchToSubDCommand;
            }
        }

        /// <summary>
        /// Enables only when exactly one sketch object is the single selection. Otherwise Handled
        /// stays false so routing can continue.
        /// </summary>
        public static void CanConvertSketchToSubD(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            VPGASketchObject skt = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGASketchObject>();
            if (skt != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
            return;
		
        }
        /// <summary>
        /// Converts the single selected sketch into a new SubD object, then puts that SubD into
        /// edit.
        /// </summary>
        public static void ConvertSketchToSubD(Object sender, ExecutedRoutedEventArgs e)
        {
            VPGASketchObject sketchObj = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGASketchObject>();
		    // The selection is cleared before conversion, so the sketch is not left selected once
		    // it is hidden.
		    Global.OpenContext.ObjectExec.ClearSelection(); 

            // Creates the SubD from the sketch and adds it to the scene. The three numeric
            // arguments are passed through to the conversion.
            VPGASubDObject subdObj = sketchObj.ConvertAndAddSubdObject(20.0, 45.0, 10.0);
            // The source sketch is hidden, not deleted, so it stays in the object container and
            // can be shown again.
            sketchObj.IsVisible=false;
            // Entering edit makes the new SubD the object being edited, so the SubD accessors at
            // the top of this class then return it.
            subdObj.Edit(EditOptionsFlags.None);
        }
        #endregion

        #region Copy    Command Command
        
        public static RibbonCommand CopyObjectsRibbonCmd	 
        {
            get
            {
                // The label is a literal string, and the icon URIs come from CopyObjectCmd.
                if (copyObjectRibbonCmd == null)
                    copyObjectRibbonCmd = new RibbonCommand("CopyObjectRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Copy",
                                                   CopyObjectCmd.GetURI24Resource(), CopyObjectCmd.GetURI32Resource(),
                                                   VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Tip_CopyObjects);
                return copyObjectRibbonCmd;
            }
        }

        /// <summary>
        /// Starts an interactive copy of the selected objects.
        /// </summary>
        public static void CopyObjects(Object sender, ExecutedRoutedEventArgs e)
        {
            // Pops every command mode above the bottom one so the copy mode sits directly over the
            // base mode. Each pop reports the mode as not completed and skips repainting, and a
            // single repaint follows at the end. For example, with 3 modes on the stack, 2 are
            // popped and 1 remains.
            while (Global.CommandModeController.CommandStackCount > 1)
                Global.CommandModeController.PopCommandMode(commandCompleted: false, repaint: false);

            // Every selected graphic object goes into the mode, whatever its type.
            CopyObjectCmdMode cmdMode = new CopyObjectCmdMode(Global.OpenContext.ObjectExec.GetSelectedGraphicObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();                        
        }
        #endregion

        #region Align    Command Command
        
        public static RibbonCommand AlignObjectsRibbonCmd	 
        {
            get
            {
                // The tooltip states that the command expects two selected objects.
                if (alignObjectRibbonCmd == null)
                    alignObjectRibbonCmd = new RibbonCommand("AlignObjectsRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.MoveTo,
                                                   AlignObjectsCmd.GetURI32Resource(), AlignObjectsCmd.GetURI24Resource(),
                                                   "Given two selected objects.  Move the second object to the first.  [Object Command: requires two selected objects]");
                return alignObjectRibbonCmd;
            }
        }

        /// <summary>
        /// Starts an align mode in which the first selected object is the reference and the others
        /// are aligned to it.
        /// </summary>
        public static void AlignObjects(Object sender, ExecutedRoutedEventArgs e)
        {
            // Clears the stack down to the bottom mode without completing or repainting, as
            // CopyObjects does.
            while (Global.CommandModeController.CommandStackCount > 1)
                Global.CommandModeController.PopCommandMode(commandCompleted: false, repaint: false);

            IwTArray<VPGATopLevelObjects.GraphicObject> selObjects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            IwTArray<VPGATopLevelObjects.GraphicObject> startObjects = new IwTArray<VPGATopLevelObjects.GraphicObject>();
            // Splits the selection. For example, with [A, B, C] selected, startObjects becomes [A]
            // and selObjects becomes [B, C]. With an empty selection, both arrays stay empty and
            // the mode starts with no objects.
            if (selObjects.Size > 0)
            {
                startObjects.Add(selObjects[0]);
                // RemoveAt works on the array returned by GetSelectedGraphicObjects. It takes out
                // only the entry that already went into startObjects.
                selObjects.RemoveAt(0);
            }
                
            AlignObjectsCmdMode cmdMode = new AlignObjectsCmdMode(startObjects, null);
            // The objects to align are added after construction. The start object went in through
            // the constructor.
            cmdMode.AddAlignObjects(selObjects);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();                        
        }
        #endregion    
        
        #region Transform    Command Command
        
        public static RibbonCommand TransformObjectsRibbonCmd	 
        {
            get
            {
                // The tooltip says the command needs selected objects.
                // CanExecuteHaveSelectedObjects guards it in InitializeComponent.
                if (transformObjectRibbonCmd == null)
                    transformObjectRibbonCmd = new RibbonCommand("TransformObjectsRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.Transform,
                                                   MoveScaleRotateCmd.GetURI32Resource(), MoveScaleRotateCmd.GetURI24Resource(),
                                                   "Move, Scale and Rotate the selected objects. [Object Command: requires selected objects]");
                return transformObjectRibbonCmd;
            }
        }

        /// <summary>
        /// Clears the mode stack down to the bottom entry, then pushes a move, scale and rotate
        /// mode over the whole selection.
        /// </summary>
        public static void TransformObjects(Object sender, ExecutedRoutedEventArgs e)
        {
            while (Global.CommandModeController.CommandStackCount > 1)
                Global.CommandModeController.PopCommandMode(commandCompleted: false, repaint: false);

            TransformObjectsCmdMode cmdMode = new TransformObjectsCmdMode(Global.OpenContext.ObjectExec.GetSelectedGraphicObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();            
        }
        #endregion        

        #region FitObjectsTo    Command Command
        
        public static RibbonCommand FitObjectsToRibbonCmd	 
        {
            get
            {
                // The icon URIs come from FitObjectsCmd, and the tooltip is a literal string.
                if (fitObjectsToRibbonCmd == null)
                    fitObjectsToRibbonCmd = new RibbonCommand("FitObjectsToRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.FitObjectsTo,
                                                   FitObjectsCmd.GetURI32Resource(), FitObjectsCmd.GetURI24Resource(),
                                                   "Fit and orient the selected objects to the build volume. [Object Command: requires selected objects]");
                return fitObjectsToRibbonCmd;
            }
        }

        /// <summary>
        /// Same stack reset as CopyObjects, then pushes a mode that fits the selected objects to
        /// the build volume.
        /// </summary>
        public static void FitObjectsTo(Object sender, ExecutedRoutedEventArgs e)
        {
            while (Global.CommandModeController.CommandStackCount > 1)
                Global.CommandModeController.PopCommandMode(commandCompleted: false, repaint: false);

            FitObjectsCmdMode cmdMode = new FitObjectsCmdMode(Global.OpenContext.ObjectExec.GetSelectedGraphicObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();                        
        }
        #endregion        

        #region FitToObjects    Command Command
        
        public static RibbonCommand FitToObjectsRibbonCmd	 
        {
            get
            {
                // Cached command whose label comes from the resource strings and whose icons are
                // pack URIs.
                if (fitToObjectsRibbonCmd == null)
                    fitToObjectsRibbonCmd = new RibbonCommand("FitToObjectsRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   VPGASubObjectCommands.Resources.Strings.CommandLabels.FitToObjects,
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_FitToObjects_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_FitToObjects_24.png",
                                                   "Fit the build volume to surround the selected objects.  [Object Command: requires selected objects]");
                return fitToObjectsRibbonCmd;
            }
        }

        /// <summary>
        /// Does the opposite of FitObjectsTo: the build volume moves to the objects instead of the
        /// objects moving to the volume.
        /// </summary>
        public static void FitToObjects(Object sender, ExecutedRoutedEventArgs e)
        {
            IwExtent3d selectedExt;
            // ComputeSelectionBox writes the combined extent of the selection into selectedExt.
            Global.OpenContext.ObjectExec.ComputeSelectionBox(out selectedExt);
            // Replaces the build volume with that extent directly. No command mode is pushed.
            Global.OpenContext.BuildVolume = selectedExt;
            Global.RepaintAllViews();                                    
        }
        #endregion    

        #region UnhideAllObjectsRibbonCmd	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand UnhideAllObjectsRibbonCmd	 
        {
            get
            {
                // Cached in unhideAllObjectsRibbonCmd. The label and tooltip are literal strings.
                if (unhideAllObjectsRibbonCmd == null)
                    unhideAllObjectsRibbonCmd = new RibbonCommand("UnhideAllObjectsRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Un-hide",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_24.png",
                                                   "Make all Hidden Objects Visible. [Object Command:]");
                return unhideAllObjectsRibbonCmd;
            }
        }

        /// <summary>
        /// Makes every object in the container visible, whether or not it is selected.
        /// </summary>
        private static void unhideAllObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // After the loop, ContainerChanged notifies the object viewer so its list reflects the
            // new visibility, and then every view repaints.
            foreach (GraphicObject gridObj in Global.OpenContext.GraphicObjContainer.GetAllObjects())    
                gridObj.IsVisible = true;   
            (GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer).ContainerChanged(to:true);            
            Global.RepaintAllViews();
        }
        #endregion

        #region UnhideSelectedObjectsRibbonCmd	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand UnhideSelectedObjectsRibbonCmd	 
        {
            get
            {
                // Shares the unhide-all icons; only the label and tooltip differ.
                if (unhideSelectedObjectsRibbonCmd == null)
                    unhideSelectedObjectsRibbonCmd = new RibbonCommand("UnhideSelectedObjectsRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Unhide Selected Objects",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_24.png",
                                                   "Make Selected Objects Visible [Object Command: requires selected objects]");
                return unhideSelectedObjectsRibbonCmd;
            }
        }
        #endregion
                #region EditSelectedObjectCommand	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand EditSelectedObjectRibbonCmd	 
        {
            get
            {
                // The icons are the SubD edit images, although the command applies to any selected
                // object type.
                if (editSelectedObjectRibbonCmd == null)
                    editSelectedObjectRibbonCmd = new RibbonCommand("EditSelectedObjectRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Edit",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_EditSubD_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_EditSubD_24.png",
                                                   "Edit the Currently Selected Object");
                return editSelectedObjectRibbonCmd;
            }
        }

        /// <summary>
        /// Enables Edit in two cases: exactly one object is selected, or nothing is selected and an
        /// object is under the mouse. In both cases a Brep is refused while the Brep standalone
        /// license flag is set. With two or more objects selected, the command stays disabled.
        /// </summary>
        public static void editSelectedObjectsRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled=false;
            e.CanExecute=false;
            IwTArray<VPGATopLevelObjects.GraphicObject> objects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            // The null check comes before Size, so a null selection falls through to the
            // mouse-hover branch below.
            if (objects != null && objects.Size==1)
            {
                GraphicObject gObj = objects[0];
                // Returning here leaves Handled false and CanExecute false, so a Brep under the
                // standalone license stays disabled and the query keeps routing.
                if (gObj != null && Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.HasBrepStandalone) && gObj is VPGABrepObject)
                    return;
                e.Handled = true;
                e.CanExecute = true;
            }
            else if (objects == null || objects.Size==0)
            {
                // This branch applies only when nothing is selected. The hovered object then
                // stands in for the selection, under the same license rule for Brep objects.
                if (Global.ObjectUnderMouse != null)
                {
                    GraphicObject gObj = Global.ObjectUnderMouse;
                    if (gObj != null)
                    {
                        if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.HasBrepStandalone) && gObj is VPGABrepObject)
                            return;
                        e.CanExecute=true;
                        e.Handled=true;
                    }
                }
                    
            }
        }
        #endregion 
        #region GetVolumeSelectedObjectCommand	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand GetVolumeSelectedObjectRibbonCmd	 
        {
            get
            {
                // The label and tooltip are literal strings, and the icons reuse the edit images.
                if (getVolumeSelectedObjectRibbonCmd == null)
                    getVolumeSelectedObjectRibbonCmd = new RibbonCommand("GetVolumeSelectedObjectRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Get Physical Properties",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_EditSubD_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_EditSubD_24.png",
                                                   "Get the Physical Properties (Area, Volume) of the Selected Object");
                return getVolumeSelectedObjectRibbonCmd;
            }
        }

        /// <summary>
        /// Computes area and volume for the selected objects and shows them in a text window. Brep
        /// and SubD objects also report mass, and mesh objects report a barycenter.
        /// </summary>
        private static void getVolumeSelectedObjectRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<VPGATopLevelObjects.GraphicObject> objects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();

            // Area, volume and barycenter start at zero, and each handled object overwrites them
            // through out parameters. The summary therefore reports the values written by the last
            // handled object, and zeros if none matched.
            double area = 0;
            double volume = 0;
            IwVector3d barycenter = new IwVector3d();
            // compute normally so that we get the precise result.
            IwTArray<IwVector3d> centerOfGravities = new IwTArray<IwVector3d>();

	        // One builder collects the text for every handled object, followed by a single summary
	        // line.
	        StringBuilder builder = new StringBuilder();
                
	        IwUnits modelUnits = Global.OpenContext.ModelUnits;

            // Passed as false to each property computation.
            bool updateParams = false;
            // The type tests below use exact GetType equality, so subclasses of these three types
            // fall through and add nothing.
            foreach (VPGATopLevelObjects.GraphicObject gObj in objects)
            {
                if (gObj.GetType()==typeof(VPGATopLevelObjects.VPGABrepObject))
                {
		            VPGATopLevelObjects.VPGABrepObject brepObj = gObj as VPGABrepObject;
        	        double tol = 0.01;
		            double massPropsTolerance = tol;
		            // The center of the world-space bounding box is passed as the reference point
		            // for the property computation.
		            IwVector3d centerOfGravity = brepObj.WorldSpaceBoundingBox.Center();
		            IwMassPropertyBehavior massPropsBehavior = new IwMassPropertyBehavior(2.0);		// Comput the Brep Mass
    
		            // ComputePreciseProperties fills area, volume, mass and barycenter through out
		            // parameters and adds centers of gravity to centerOfGravities, within the
		            // given tolerance.
		            brepObj.Brep.ComputePreciseProperties(massPropsTolerance, centerOfGravity, massPropsBehavior, updateParams, out area, out volume, out double mass, out barycenter, centerOfGravities);

                    // Only the mass line is written for a Brep. The barycenter is computed but not
                    // printed.
                    builder.AppendFormat("Mass = {0:0.000}\n\n", mass);
                }
                else if (gObj.GetType()==typeof(VPGATopLevelObjects.VPGASubDObject))
                {
		            // A SubD is first converted to a temporary Brep with radial conversion. Its
		            // properties are then computed on that Brep.
		            SubDConversionType conversionType = SubDConversionType.eRadialConversion;
                    VPGASubDObject subDObj = gObj as VPGASubDObject;
                    IwSSExec.SubDQuality subdQuality = subDObj.SubDExec.SubDConversionQuality;
                    // The u and v subdivision levels come from the SubD's own conversion quality
                    // setting. This is the same quality passed to the conversion call below.
                    subDObj.ComputeSubdivisionLevels(subDObj.SubDExec.SubDConversionQuality, out int uLevel, out int vLevel);

		            // Builds a new Brep with progress reporting. The result exists only for this
		            // measurement and is not added to the scene.
		            IwBrep brep = subDObj.CreateBrepFromSubDWithProgress(conversionType, subdQuality, uLevel, vLevel, false);
		            double tol = 0.01;
		            double massPropsTolerance = tol;
		            IwVector3d centerOfGravity = gObj.WorldSpaceBoundingBox.Center();
		            IwMassPropertyBehavior massPropsBehavior = new IwMassPropertyBehavior(1.0);		// Comput the Brep Mass
    
		            // The same precise computation as for a Brep, but constructed with a different
		            // mass property behavior argument.
		            brep.ComputePreciseProperties(massPropsTolerance, centerOfGravity, massPropsBehavior, updateParams, out area, out volume, out double mass, out barycenter, centerOfGravities);
                    builder.AppendFormat("Mass = {0:0.000}\n\n", mass);
                }
                else if (gObj.GetType()==typeof(VPGATopLevelObjects.VPGAMeshObject))
                {
                    // A mesh is converted to a poly-Brep. ComputeProperties then returns area,
                    // volume and barycenter, but no mass.
                    IwPolyBrep polyBrep= (gObj as VPGATopLevelObjects.VPGAMeshObject).Mesh.CreatePolyBrepFromMesh(false);
       		        double tol = 0.01;
                    IwVector3d centerOfGravity = gObj.WorldSpaceBoundingBox.Center();
                    double massPropsTolerance = tol;
                    polyBrep.ComputeProperties(centerOfGravity, out area, out volume, out barycenter, centerOfGravities, massPropsTolerance);

                    // The barycenter is printed with three decimals. For example, a value of 1.5
                    // appears as "X: 1.500".
                    builder.AppendFormat("Barycenter: \n X: {0:0.000}\n Y: {1:0.000} \n Z: {2:0.000}\n", barycenter.x, barycenter.y, barycenter.z);
                }
            }

            // The unit name is placed into both the area and the volume text. For example, with
            // millimetre units this reads "square" and "cubic" followed by that unit's name from
            // Global.UnitToString.
            builder.AppendFormat("\nSurface Area: {0:0.000} square {2}\n\nVolume: {1:0.000} cubic {2}", area, volume, Global.UnitToString(modelUnits));
            // A new window is created and shown on every execution.
            MassPropertiesTextBox masspropWin = new MassPropertiesTextBox();
            masspropWin.SetText(builder.ToString());
            masspropWin.Show();
        }

        /// <summary>
        /// Enables whenever at least one object is selected. An empty selection leaves Handled
        /// false so the query can keep routing.
        /// </summary>
        public static void getVolumeSelectedObjectRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled=false;
            e.CanExecute=false;
            if (Global.OpenContext.ObjectExec.GetSelectedGraphicObjects().Size==0)
                return;
            e.Handled=true;
            e.CanExecute=true;
        }
        #endregion 
        /// <summary>
        /// Applies the same two cases as the CanExecute guard, a single selected object or the
        /// hovered object when nothing is selected. It does not repeat the Brep license check and
        /// relies on the guard to block those cases.
        /// </summary>
        private static void editSelectedObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<VPGATopLevelObjects.GraphicObject> objects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            // With two or more objects selected, neither branch runs and only the repaint happens.
            if (objects != null && objects.Size==1)
            {
                GraphicObject gObj = objects[0];
                if (gObj != null)
                {
                    // Selecting the object again before Edit leaves it as the sole selection while
                    // it is being edited.
                    Global.OpenContext.ObjectExec.Select(gObj);
                    gObj.Edit(EditOptionsFlags.None);
                }
				
            }
            else if (objects == null || objects.Size==0)
            {
                // When nothing is selected, the hovered object is selected and then edited.
                if (Global.ObjectUnderMouse != null)
                {
                    GraphicObject gObj = Global.ObjectUnderMouse;
                    if (gObj != null)
                    {
                        Global.OpenContext.ObjectExec.Select(gObj);
                        gObj.Edit(EditOptionsFlags.None);
                    }
                }
                    
            }
            // Repaints in every case, including when nothing was edited.
            Global.RepaintAllViews();            
        }
        #region DeleteSelectedObjects	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand DeleteSelectedObjectsRibbonCmd	 
        {
            get
            {
                // The name and both icon URIs come from DeleteObjectsCmd, so the ribbon label
                // matches the delete command's own name.
                if (deleteSelectedObjectsRibbonCmd == null)
                    deleteSelectedObjectsRibbonCmd = new RibbonCommand("DeleteSelectedObjectsRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   DeleteObjectsCmd.GetCmdName(),
                                                   DeleteObjectsCmd.GetURI32Resource(),
                                                   DeleteObjectsCmd.GetURI24Resource(),
                                                   "Delete the Currently Selected Objects");
                return deleteSelectedObjectsRibbonCmd;
            }
        }

        /// <summary>
        /// Deletes the selected objects by sending a single DeleteObjectsCmd, using the same
        /// viewer-suspension pattern as AttachAndSew.
        /// </summary>
        private static void deleteSelectedObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<VPGATopLevelObjects.GraphicObject> objects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            // Only a null selection skips the delete. An empty array still sends a command with no
            // objects.
            if (objects != null)
            {
                // The selection is cleared before the objects are removed, so the selection never
                // refers to deleted objects.
                Global.OpenContext.ObjectExec.ClearSelection();
                ObjectViewer objectViewerWindow = GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer;
                // Viewer updates stay off only for the duration of the send. The finally block
                // restores them even if Send throws.
                objectViewerWindow.UpdatingDisabled = true;
                try
                {
                    DeleteObjectsCmd cmd = new DeleteObjectsCmd(objects);
                    cmd.Send();
                }
                finally
                {
                    objectViewerWindow.UpdatingDisabled = false;
                }
                // One refresh picks up both the removed objects and the new history entry.
                GlobalFramework.UICallback.RefreshObjectAndHistoryViewer();                
            }
            // Repaints even when the selection was null.
            Global.RepaintAllViews();
        }
        #endregion

        #region TransparentToggleCommand	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand TransparencyToggleRibbonCmd	 
        {
            get
            {
                // The icons reuse the hide-selected images.
                if (transparentToggleRibbonCmd == null)
                    transparentToggleRibbonCmd = new RibbonCommand("TransparentToggleRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Toggle Transparency",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/hide_selected_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/hide_selected_24.png",
                                                   "Toggle Transparency on Selected Objects");
                return transparentToggleRibbonCmd;
            }
        }
        #endregion
        #region IsolateSelectionToggleCommand	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand IsolateSelectionToggleCommand	 
        {
            get
            {
                // The tooltip says the command hides unselected objects and zooms to the selected
                // ones.
                if (isolateSelectionToggleCommand == null)
                    isolateSelectionToggleCommand = new RibbonCommand("IsolateSelectionToggleCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Toggle Isolate Selection",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_IsolateSelection_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_IsolateSelection_24.png", 
                                                   "Isolate Selection hides unselected objects and zooms to the selected objects");
                return isolateSelectionToggleCommand;
            }
        }
        #endregion
        #region VoiceInputToggleCommand	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand VoiceInputToggleRibbonCmd	 
        {
            get
            {
                // Cached in voiceInputToggleRibbonCmd. Its label, icons and tooltip are literal
                // strings.
                if (voiceInputToggleRibbonCmd == null)
                    voiceInputToggleRibbonCmd = new RibbonCommand("VoiceInputToggleRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Toggle Voice",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/toggle_voice_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/toggle_voice_24.png",
                                                   "Toggle Voice Input Mode");
                return voiceInputToggleRibbonCmd;
            }
        }
        #endregion
        #region HideSelectedObjectsRibbonCmd	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand HideSelectedObjectsRibbonCmd	 
        {
            get
            {
                // Cached in the same way as the other commands, with literal label and tooltip
                // strings.
                if (hideSelectedObjectsRibbonCmd == null)
                    hideSelectedObjectsRibbonCmd = new RibbonCommand("HideSelectedObjectsRibbonCmd",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Hide Selected Objects",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_HideSelection_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_HideSelection_24.png",
                                                   "Hide all Selected Objects");
                return hideSelectedObjectsRibbonCmd;
            }
        }
        #endregion
        #region HideUnselectedObjectsRibbonCmd	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand HideUnselectedObjectsRibbonCmd	 
        {
            get
            {
                // The command is registered under the name "HideUnselectedObjectsCommand", which
                // differs from the property name. Any lookup by name must use that string.
                if (hideUnselectedObjectsRibbonCmd == null)
                    hideUnselectedObjectsRibbonCmd = new RibbonCommand("HideUnselectedObjectsCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Hide Unselected",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_HideUnSelected_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/S_HideUnSelected_24.png",
                                                   "Hide all objects except those currently selected");
                return hideUnselectedObjectsRibbonCmd;
            }
        }

        /// <summary>
        /// Hides every object that is not selected. Selected objects keep their current visibility
        /// and are not forced visible.
        /// </summary>
        private static void hideUnselectedObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (GraphicObject gridObj in Global.OpenContext.GraphicObjContainer.GetAllObjects())
	        {
                // Selection is tested by UniqueId, so each object needs a stable id for this check
                // to match.
                if (!Global.OpenContext.ObjectExec.IsSelected(gridObj.UniqueId))
                    gridObj.IsVisible = false;                
	        }
            (GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer).ContainerChanged(to:true);
            // Runs after the viewer is told the container changed, so both the list and the views
            // show the new visibility.
            Global.RepaintAllViews();
        }
        #endregion
        #region AnimateObjectsRibbonCmd	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand AnimateObjectsRibbonCmd	 
        {
            get
            {
                // The command name differs from the property name.
                if (animateObjectsRibbonCmd == null)
                    animateObjectsRibbonCmd = new RibbonCommand("AnimateObjectsCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Animate Objects",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/Control_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/Control_24.png",
                                                    "Animate Objects");
                return animateObjectsRibbonCmd;
            }
        }

        /// <summary>
        /// Pushes a new animation mode directly over the current stack, without popping existing
        /// modes first.
        /// </summary>
        private static void animateObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.CommandModeController.PushCommandMode(new AnimateObjectsCommandMode());       
        }
        #endregion

        #region CloneObjectsRibbonCmd	Command

        /// <summary>
        /// The Command
        /// </summary>
        public static RibbonCommand CloneObjectsRibbonCmd	 
        {
            get
            {
                // Registered under the name "CloneObjectsCommand", with literal label and tooltip
                // strings.
                if (cloneObjectsRibbonCmd == null)
                    cloneObjectsRibbonCmd = new RibbonCommand("CloneObjectsCommand",
                                                   typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                   "Clone Objects",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/clone_32.png",
                                                   "pack://application:,,,/Cyborg3D;component/Resources/clone_24.png",
                                                    "Clone Selected Objects");
                return cloneObjectsRibbonCmd;
            }
        }
        #endregion

        #region Enable/Disable Support
        /// <summary>
        /// Enables the command as soon as any object in the container is hidden, returning at the
        /// first match. When no object is hidden, including an empty container, it leaves the
        /// command disabled and unhandled.
        /// </summary>
        private static void CanExecuteHaveHiddenObjects(object sender, CanExecuteRoutedEventArgs e)
        {
            foreach (GraphicObject gridObj in Global.OpenContext.GraphicObjContainer.GetAllObjects())    
                if (!gridObj.IsVisible)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    return;
                }
            // Leaving Handled false lets the query continue routing when there is nothing to
            // unhide.
            e.Handled = false;
            e.CanExecute = false;
        }
        #endregion
    }
}
