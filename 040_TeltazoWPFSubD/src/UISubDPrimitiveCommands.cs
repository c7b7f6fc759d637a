using System;
using System.Windows.Input;

using Microsoft.Win32;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using ActiproSoftware.Windows.Controls.Docking;

using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.NURBS;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Solids;
using Teltazo.SolidsSharp.Topology;
using Teltazo.VPGAGraphManager;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.CoreSubD;

namespace Teltazo.WPFSubD
{
    /// <summary>
    /// All members are static and the class keeps no instance state beyond the cached commands, so
    /// it is used through InitializeComponent and its static command properties.
    /// </summary>
    public class UISubDPrimitiveCommands
    {
        /// <summary>
        /// Backing cache for SubDPrimitivesGroupCommand; it stays null until the property is first
        /// read.
        /// </summary>
        static RibbonCommand subDPrimitivesGroupCommand = null;

        /// <summary>
        /// Must run before these commands can execute, since each CommandBinding ties a command to
        /// its Executed handler and CanExecute predicate in the given collection.
        /// NewDrawSubDCommand gets no predicate, which WPF treats as always executable because it
        /// has an Executed handler. The group command has a null Executed handler, so it is given
        /// CanExecuteAnyCommand to keep the ribbon group enabled.
        /// </summary>
        public static void InitializeComponent(CommandBindingCollection commandBindings)
        {
          commandBindings.Add(new CommandBinding(SubDBoxCommand, SubDBox, CanExecuteInObjectSelectionModeOrSubDEditing));
          commandBindings.Add(new CommandBinding(SubDBoxOnCommand, SubDBoxOn, CanExecuteInObjectSelectionMode));
          commandBindings.Add(new CommandBinding(SubDBoxAroundCommand, SubDBoxAround, CanExecuteInObjectSelectionModeWithObjectSelection));
          commandBindings.Add(new CommandBinding(SubDRectangleCommand, SubDRectangle, CanExecuteInObjectSelectionModeOrSubDEditing));
          commandBindings.Add(new CommandBinding(SubDCylinderCommand, SubDCylinder, CanExecuteInObjectSelectionModeOrSubDEditing));
          commandBindings.Add(new CommandBinding(SubDTorusCommand, SubDTorus, CanExecuteInObjectSelectionModeOrSubDEditing));
          commandBindings.Add(new CommandBinding(SubDConeCommand, SubDCone, CanExecuteInObjectSelectionModeOrSubDEditing));
          commandBindings.Add(new CommandBinding(SubDCenterObjectCommand, SubDCenterObject, UISubDModelingCommands.CanExecuteSubDCommand));
          commandBindings.Add(new CommandBinding(NewDrawSubDCommand, NewDrawSubD));
          commandBindings.Add(new CommandBinding(CreateSubDFromReferenceCommand, CreateSubDFromReference, UISubDModelingCommands.CanExecuteCreateRetopoFromMeshPoly));
          commandBindings.Add(new CommandBinding(SubDPrimitivesGroupCommand, null, CanExecuteAnyCommand));
        } // InitializeComponent

        /// <summary>
        /// Enables whatever command it is bound to and marks the query handled so routing stops
        /// here; in this file it is bound to the primitives group command.
        /// </summary>
        public static void CanExecuteAnyCommand(object sender, CanExecuteRoutedEventArgs e)
        {
          e.Handled = true;
          e.CanExecute = true;
        } // CanExecuteAnyCommand

        /// <summary>
        /// Created on first read and reused afterwards, so every binding and ribbon element that
        /// refers to it shares one instance; the group is labelled Primitives but shows the torus
        /// images.
        /// </summary>
        public static RibbonCommand SubDPrimitivesGroupCommand { get { if (subDPrimitivesGroupCommand == null) { subDPrimitivesGroupCommand = new RibbonCommand("SubDPrimitivesGroupCommand", typeof(Ribbon), "Primitives", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateTorus_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateTorus_24.png", "Make Torus"); } return subDPrimitivesGroupCommand; } }

        /// <summary>
        /// Enables the command only while the top-level mode is ObjectSelectionCommandMode. The
        /// Handled = false default lets the CanExecute query keep routing to other bindings when
        /// the check fails.
        /// </summary>
        public static void CanExecuteInObjectSelectionMode(object sender, CanExecuteRoutedEventArgs e)
        {
          e.Handled = false;
          e.CanExecute = false;

          if(Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
          {
            e.Handled = true;
            e.CanExecute = true;
            return;
          }
        } // CanExecuteInObjectSelectionMode

        /// <summary>
        /// Same test as CanExecuteInObjectSelectionMode, but also enables the command while any
        /// SubD sub-object selection mode is active, so a primitive can be started while a SubD is
        /// being edited.
        /// </summary>
        public static void CanExecuteInObjectSelectionModeOrSubDEditing(object sender, CanExecuteRoutedEventArgs e)
        {
          e.Handled = false;
          e.CanExecute = false;

          if(Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
          {
            e.Handled = true;
            e.CanExecute = true;
            return;
          }

          if(UISubDModelingCommands.InAnySubDSelectionMode())
          {
            e.Handled = true;
            e.CanExecute = true;
          }
        } // CanExecuteInObjectSelectionModeOrSubDEditing

        /// <summary>
        /// Requires object selection mode and at least one selected object; SubDBoxAround is bound
        /// to it and builds its box from the selection's extent.
        /// </summary>
        public static void CanExecuteInObjectSelectionModeWithObjectSelection(object sender, CanExecuteRoutedEventArgs e)
        {
          e.Handled = false;
          e.CanExecute = false;

          if(Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode && Global.OpenContext.ObjectExec.GetSelectionCount() > 0)
          {
            e.Handled = true;
            e.CanExecute = true;
            return;
          }
        } // CanExecuteInObjectSelectionModeWithObjectSelection

        /// <summary>
        /// Lazily created like the other command properties; the cache field sits just below it.
        /// </summary>
        public static RibbonCommand NewDrawSubDCommand { get { if (newDrawSubDCommand == null) { newDrawSubDCommand = new RibbonCommand("NewDrawSubDCommand", typeof(Ribbon), "Draw SubD", "pack://application:,,,/Cyborg3D;component/Resources/S_DrawEdgesOn_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DrawEdgesOn_24.png", "Create a new SubD using Draw Edges to draw on something"); } return newDrawSubDCommand; } }
        static RibbonCommand newDrawSubDCommand = null;

        public static RibbonCommand NewSubDUsingReferenceCommand { get { if (newSubDUsingReferenceCommand == null) { newSubDUsingReferenceCommand = new RibbonCommand("NewSubDUsingReferenceCommand", typeof(Ribbon), "New RE SubD", "pack://application:,,,/Cyborg3D;component/Resources/S_NewRESubD_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_NewRESubD_24.png", "Create a new SubD for reverse engineering using reference mesh"); } return newSubDUsingReferenceCommand; } }
        static RibbonCommand newSubDUsingReferenceCommand = null;

        /// <summary>
        /// Enabled only when the selection is an ObjectSelection holding exactly one object and
        /// that object is a VPGAMeshObject; an empty selection, two objects or a lone SubD leave it
        /// disabled.
        /// </summary>
        public static void CanExecuteSubDUsingReferenceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
          e.Handled = false;
          e.CanExecute = false;

          ObjectSelection selection = VPGATopLevelObjects.Global.OpenContext.ObjectExec.CurrentSelection as ObjectSelection;
          if (selection == null)
            return;
          IwTArray<GraphicObject> selectedObjects = selection.GetSelectedGraphicObjects();
          if (selectedObjects.Size != 1)
            return;

          VPGAMeshObject mesh = selectedObjects[0] as VPGAMeshObject;
          if(mesh == null)
            return;

          e.Handled = true;
          e.CanExecute = true;
        } // CanExecuteSubDUsingReferenceCommand

        /// <summary>
        /// Lazily created command for detaching the reference mesh; paired with
        /// CanExecuteDetachRefMeshFromSubDCommand and DetachRefMeshFromSubD below.
        /// </summary>
        public static RibbonCommand DetachRefMeshFromSubDCommand { get { if (detachRefMeshFromSubDCommand == null) { detachRefMeshFromSubDCommand = new RibbonCommand("DetachRefMeshFromSubDCommand", typeof(Ribbon), "Remove RE Mesh", "pack://application:,,,/Cyborg3D;component/Resources/S_RemoveREMesh_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_RemoveREMesh_24.png", "Detach Reverse Engineering Reference Mesh from the SubD"); } return detachRefMeshFromSubDCommand; } }
        static RibbonCommand detachRefMeshFromSubDCommand = null;
        /// <summary>
        /// Enabled only for exactly one selected object that is a SubD with a reference geometry
        /// attached.
        /// </summary>
        public static void CanExecuteDetachRefMeshFromSubDCommand(object sender, CanExecuteRoutedEventArgs e)
        {
          e.Handled = false;
          e.CanExecute = false;

          ObjectSelection selection = VPGATopLevelObjects.Global.OpenContext.ObjectExec.CurrentSelection as ObjectSelection;
          if(selection == null)
            return;
          IwTArray<GraphicObject> selectedObjects = selection.GetSelectedGraphicObjects();
          if(selectedObjects.Size != 1)
            return;

          VPGASubDObject subD = selectedObjects[0] as VPGASubDObject;
          if(subD != null && subD.ReferenceGeometry != null)
          {
            e.Handled = true;
            e.CanExecute = true;
          }
        } // CanExecuteDetachRefMeshFromSubDCommand
        /// <summary>
        /// Undoes the pairing made by AddRefMeshToSubD or NewSubDUsingReference: the SubD stops
        /// being constrained, drops its reference, and the mesh is shown again in the platform's
        /// default mesh color instead of the gray it was given.
        /// </summary>
        public static void DetachRefMeshFromSubD(object sender, ExecutedRoutedEventArgs e)
        {
          IwTArray<GraphicObject> selectedObjects = (VPGATopLevelObjects.Global.OpenContext.ObjectExec.CurrentSelection as ObjectSelection).GetSelectedGraphicObjects();
          if(selectedObjects.Size != 1)
            return;

          VPGASubDObject subD = selectedObjects[0] as VPGASubDObject;
          if(subD == null)
            return;

          subD.SubDExec.IsConstrainedToReferenceGeometry = false;

          // The reference is read before the property is cleared, because afterwards the SubD no
          // longer holds it and the mesh could not be made visible again.
          GraphicObject refGeom = subD.ReferenceGeometry;
          subD.ReferenceGeometry = null;

          refGeom.IsVisible = true;
          refGeom.ObjectColor = Global.PlatformSettings.MeshDefaultColor;
        } // DetachRefMeshFromSubD

        public static RibbonCommand AddRefMeshToSubDCommand { get { if (addRefMeshToSubDCommand == null) { addRefMeshToSubDCommand = new RibbonCommand("AddRefMeshToSubDCommand", typeof(Ribbon), "Assign RE Mesh", "pack://application:,,,/Cyborg3D;component/Resources/S_AssignREMesh_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_AssignREMesh_24.png", "Attach Reverse Engineering Reference Mesh to SubD"); } return addRefMeshToSubDCommand; } }
        static RibbonCommand addRefMeshToSubDCommand = null;
        /// <summary>
        /// Needs exactly two selected objects, with a mesh among them and a SubD among them. For
        /// example [SubD, mesh] and [mesh, SubD] enable it, while [mesh, mesh] does not because
        /// haveSubD stays false.
        /// </summary>
        public static void CanExecuteAddRefMeshToSubDCommand(object sender, CanExecuteRoutedEventArgs e)
        {
          e.Handled = false;
          e.CanExecute = false;

          ObjectSelection selection = VPGATopLevelObjects.Global.OpenContext.ObjectExec.CurrentSelection as ObjectSelection;
          if(selection == null)
            return;
          IwTArray<GraphicObject> selectedObjects = selection.GetSelectedGraphicObjects();
          if(selectedObjects.Size != 2)
            return;

          bool haveMesh = false;
          bool haveSubD = false;
          if(selectedObjects[0] as VPGAMeshObject != null || selectedObjects[1] as VPGAMeshObject != null)
            haveMesh = true;
          if(selectedObjects[0] as VPGASubDObject != null || selectedObjects[1] as VPGASubDObject != null)
            haveSubD = true;

          if(haveMesh && haveSubD)
          {
            e.Handled = true;
            e.CanExecute = true;
          }
        } // CanExecuteAddRefMeshToSubDCommand
        /// <summary>
        /// Attaches the selected mesh to the selected SubD as reference geometry and makes that
        /// SubD the editing object in reference-mesh mode.
        /// </summary>
        public static void AddRefMeshToSubD(object sender, ExecutedRoutedEventArgs e)
        {
          IwTArray<GraphicObject> selectedObjects = (VPGATopLevelObjects.Global.OpenContext.ObjectExec.CurrentSelection as ObjectSelection).GetSelectedGraphicObjects();
          if(selectedObjects.Size != 2)
            return;

          // Both slots are tried for both types, so the pair may be selected in either order; slot
          // 0 is tested first and slot 1 only fills the role slot 0 did not supply.
          VPGASubDObject subD = selectedObjects[0] as VPGASubDObject;
          VPGAMeshObject mesh = selectedObjects[0] as VPGAMeshObject;
          if(subD == null)
            subD = selectedObjects[1] as VPGASubDObject;
          if(mesh == null)
            mesh = selectedObjects[1] as VPGAMeshObject;

          if(mesh == null || subD == null)
            return;

          VPGASubDObject newSubD = subD;
          Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_NewRetopoSubD_24.png");
          if(mesh != null)
          {
            // The mesh is un-suppressed, the selection cleared and the mesh recolored gray.
            // Invalidating its ObjectColor and refreshing its graphics cache makes the new color
            // appear on screen.
            mesh.IsSuppressed = false;

            CreateSubDCommand command = new CreateSubDCommand(newSubD, "Attach Mesh", uri);

            Global.OpenContext.ObjectExec.ClearSelection();

            mesh.ObjectColor = Colors.Gray;
            Global.ObjectUnderMouse = null;
            mesh.Invalidate(ValidationTypes.ObjectColor);
            mesh.UpdateNodeGraphicsCache();
          }

          // Same display and constraint state as NewSubDUsingReference, plus Catmull_Clark
          // subdivision. DetachRefMeshFromSubD later clears IsConstrainedToReferenceGeometry, and
          // CreateSubDFromReference clears inRefMeshMode.
          newSubD.SubDExec.IsConstrainedToReferenceGeometry = true;
          newSubD.ZBufferEnabled = true;
          newSubD.DisplayMode = DisplayMode.FineShaded;
          newSubD.HighlightSubDMesh = false;
          newSubD.HideEdges = false;
          newSubD.HideVertices = false;
          newSubD.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraint);
          newSubD.DrawOverReferenceMesh = true;
          newSubD.inRefMeshMode = true;
          newSubD.SubdivisionType = IwSubdivisionSurfaceType.Catmull_Clark;
          Global.ActiveViewport.DisplayWireframe = true;

          // The command stack and auxiliary modes are cleared first, so the new
          // VPGACommandModeDistributor for this SubD is pushed onto an emptied stack.
          Global.CommandModeController.ClearCommandStack();
          if(Global.CommandModeController != null)
            Global.CommandModeController.ClearAuxillaryCommandModes();

          VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
          Global.CommandModeController.PushCommandMode(newCmdMode);

          // Here the reference is linked after the distributor is pushed, and the SubD becomes the
          // editing object last.
          newSubD.ReferenceGeometry = mesh;
          newSubD.HideReferenceGeometry = false;

          GlobalFramework.UICallback.SetEditingObject(newSubD, false);
        }

        /// <summary>
        /// Starts the draw-edges mode. With no SubD being edited, it first builds one on an empty
        /// cage (tolerance 1.0E-06) inside the open context's container, unconstrained and with
        /// inRefMeshMode false, and makes it the editing object. Otherwise it pushes the mode on
        /// the SubD already being edited.
        /// </summary>
        public static void NewDrawSubD(object sender, ExecutedRoutedEventArgs e)
        {
          if(!(Global.CurrentEditingObject is VPGATopLevelObjects.VPGASubDObject))
          { 
            VPGASubDObject newSubD = null;

            {
              IwPolyBrep cage = new IwPolyBrep(1.0E-06);
              newSubD = new VPGATopLevelObjects.VPGASubDObject(Global.OpenContext.GraphicObjContainer, cage, null, true, true);

              newSubD.SubDExec.IsConstrainedToReferenceGeometry = false;
              newSubD.ZBufferEnabled = true;
              newSubD.DisplayMode = DisplayMode.FineShaded;
              newSubD.HighlightSubDMesh = false;
              newSubD.HideEdges = false;
              newSubD.HideVertices = false;
              newSubD.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraint);
              newSubD.DrawOverReferenceMesh = true;
              newSubD.inRefMeshMode = false;
              Global.ActiveViewport.DisplayWireframe = true;

              Global.CommandModeController.ClearCommandStack();
              if(Global.CommandModeController != null)
                Global.CommandModeController.ClearAuxillaryCommandModes();

              VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
              Global.CommandModeController.PushCommandMode(newCmdMode);
            }

            // The SubD is made the editing object before VPGADrawPolyEdgesCmdMode is pushed on its
            // own command mode manager, and all views are repainted afterwards.
            GlobalFramework.UICallback.SetEditingObject(newSubD, false);

            newSubD.CommandModeManager.PushCommandMode<VPGADrawPolyEdgesCmdMode>();
            Global.RepaintAllViews();
          }
          else
          {
            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGADrawPolyEdgesCmdMode>();
            Global.RepaintAllViews();
          }
        } // NewDrawSubD

        /// <summary>
        /// Builds a fresh SubD on an empty cage for a selected mesh and enters reference-mesh
        /// editing with that mesh as reference geometry, graying the mesh as AddRefMeshToSubD does.
        /// It returns early unless exactly one object is selected and that object is a mesh or a
        /// SubD.
        /// </summary>
        public static void NewSubDUsingReference(object sender, ExecutedRoutedEventArgs e)
        {
          IwTArray<GraphicObject> selectedObjects = (VPGATopLevelObjects.Global.OpenContext.ObjectExec.CurrentSelection as ObjectSelection).GetSelectedGraphicObjects();
          if(selectedObjects.Size != 1)
            return;
          VPGASubDObject subD = selectedObjects[0] as VPGASubDObject;
          VPGAMeshObject mesh = selectedObjects[0] as VPGAMeshObject;

          if(mesh == null && subD == null)
            return;

          VPGASubDObject newSubD = null;
          Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_NewRetopoSubD_24.png");
          if(mesh != null)
          {
            IwPolyBrep cage = new IwPolyBrep(1.0E-06);
            newSubD = new VPGATopLevelObjects.VPGASubDObject(Global.OpenContext.GraphicObjContainer, cage, null, true, true);

            CreateSubDCommand command = new CreateSubDCommand(newSubD, "New RE SubD", uri);

            Global.OpenContext.ObjectExec.ClearSelection();

            mesh.ObjectColor = Colors.Gray;
            Global.ObjectUnderMouse = null;
            mesh.Invalidate(ValidationTypes.ObjectColor);
            mesh.UpdateNodeGraphicsCache();
          }

          // Reference-mode state matching AddRefMeshToSubD, except that no subdivision type is set
          // here.
          newSubD.SubDExec.IsConstrainedToReferenceGeometry = true;
          newSubD.ZBufferEnabled = true;
          newSubD.DisplayMode = DisplayMode.FineShaded;
          newSubD.HighlightSubDMesh = false;
          newSubD.HideEdges = false;
          newSubD.HideVertices = false;
          newSubD.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraint);
          newSubD.DrawOverReferenceMesh = true;
          newSubD.inRefMeshMode = true;
          Global.ActiveViewport.DisplayWireframe = true;
          Global.CommandModeController.ClearCommandStack();
          if(Global.CommandModeController != null)
            Global.CommandModeController.ClearAuxillaryCommandModes();

          // Unlike AddRefMeshToSubD, the reference is assigned before the distributor is pushed.
          newSubD.ReferenceGeometry = mesh;
          newSubD.HideReferenceGeometry = false;

          VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
          Global.CommandModeController.PushCommandMode(newCmdMode);

          GlobalFramework.UICallback.SetEditingObject(newSubD, false);


          Global.RepaintAllViews();
        } // NewSubDUsingReference

        /// <summary>
        /// The command's name string differs from the property name; InitializeComponent binds this
        /// instance with UISubDModelingCommands.CanExecuteCreateRetopoFromMeshPoly as its
        /// predicate.
        /// </summary>
        public static RibbonCommand CreateSubDFromReferenceCommand { get { if (createSubDFromReferenceCommand == null) { createSubDFromReferenceCommand = new RibbonCommand("NewPolyFromReferenceCommand", typeof(Ribbon), "New Poly From Reference", "pack://application:,,,/Cyborg3D;component/Resources/S_NewRetopoSubD_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_NewRetopoSubD_24.png", "Create a new SubD from a reference mesh"); } return createSubDFromReferenceCommand; } }
        static RibbonCommand createSubDFromReferenceCommand = null;

        /// <summary>
        /// Merges the edited SubD's reference mesh into its cage. The mesh is turned into a poly
        /// brep, its faces are renumbered and copied into the control mesh, the cage tolerance is
        /// rescaled, face selection sets are carried over, and then the mesh is disposed and
        /// detached. The casts expect a SubD being edited under a VPGACommandModeDistributor whose
        /// current mode is a VPGASubObjectSelectionCmdMode, with a VPGAMeshObject as reference
        /// geometry.
        /// </summary>
        public static void CreateSubDFromReference ( object sender, ExecutedRoutedEventArgs e )
        {
          // Retopo display and the selection gizmo are switched off before the cage is changed.
          GlobalFramework.UICallback.UpdateRetopoVisibility ( false );

          (( Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor ).CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode).SetGizmoVisibility(false);

          VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
          if ( subD == null )
            IwAssert.Fails();
          VPGAMeshObject mesh = subD.ReferenceGeometry as VPGAMeshObject;

          IwPolyBrep newCage = subD.SubDExec.ControlMesh;
          IwPolyBrep newMesh = mesh.Mesh.CreatePolyBrepFromMesh ( false );
          // Numbering starts one above the cage's highest unique ID so the merged faces do not
          // collide with existing cage IDs. For example, with a maximum of 40 and three mesh
          // faces, the faces get 41, 42 and 43.
          int startingId = newCage.FaceIdMapper.GetMaxUniqueID();

          IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
          newMesh.GetPolyFaces ( faces );

          int newId = startingId;
          newId++;
          for ( int iFace = 0; iFace < faces.Size; iFace++ )
          {
            faces[iFace].UniqueId = newId;
            ++newId;
          }

          // The IDs are set on the converted mesh's faces before they are copied into the cage.
          newCage.CopyFacesFrom ( newMesh, null, true, true, null, null, false, false );

          // The tolerance is scaled to the model size at one ten-millionth of the bounding-box
          // diagonal, so a diagonal of 200 gives 2.0E-05. IDMappersRegenerate is called only after
          // the copy and the retolerancing.
          IwExtent3d extent = new IwExtent3d();
          newCage.CalculateBoundingBox ( ref extent );
          double boxDiagonalLength = extent.DiagonalVector.Length();
          double calculatedTolerance = boxDiagonalLength * 0.00000010;
          newCage.SetTolerance ( calculatedTolerance, true );

          newCage.IDMappersRegenerate();

          // Every mesh selection set has its selected IDs offset by startingId; for example, ID 7
          // becomes 47 when startingId is 40. Only sets whose exact runtime type is
          // MeshFaceSelection become a PolyFaceSelection with the same name on the SubD. Because
          // GetType is compared for equality, subclasses and other set types are not carried over.
          if ( mesh.meshExecutive.SelectionSets != null )
          {
            for ( int i = 0; i < mesh.meshExecutive.SelectionSets.Size; i++ )
            {
              AbstractTopologySelection selectionSet = mesh.meshExecutive.SelectionSets[i];
              IwTArray<int> selectedIds = selectionSet.GetSelectedIds();

              for ( int j = 0; j < selectedIds.Size; j++ )
                selectedIds[j] += startingId;

              if ( selectionSet.GetType () == typeof ( MeshFaceSelection ) )
              {
                PolyFaceSelection newTest = ( PolyFaceSelection )AbstractPolySelection.CreateSelection ( subD.SubDExec, TopologyType.Face, 0 );
                newTest.Name = selectionSet.Name;
                int[] tempArray = selectedIds.ToArray<int>();
                newTest.AddIDArray ( tempArray );
                subD.SubDExec.SelectionSets.Add ( newTest );
              }
            }
          }


          // Teardown order: leave reference mode, dispose the mesh, then clear the reference on
          // both the object and its executive so neither still points at the disposed mesh. The
          // selection-set list is refreshed only when the SubD now has at least one set.
          subD.inRefMeshMode = false;
          mesh.Dispose();
          subD.ReferenceGeometry = null;
          subD.SubDExec.ReferenceGeometry = null;
          if ( subD.SubDExec.SelectionSets != null && subD.SubDExec.SelectionSets.Size > 0 )
            GlobalFramework.UICallback.UpdateSelectionSetList ( true, false );


          // Invalidating all flags and updating the meshes brings the display in line with the
          // enlarged cage.
          subD.Invalidate ( AbstractGraphicObject.InvalidatedFlags );
          subD.UpdateMeshes();
        }

        public static RibbonCommand SubDRectangleCommand { get { if (subDRectangleCommand == null) { subDRectangleCommand = new RibbonCommand("SubDRectangleCommand", typeof(Ribbon), "Rectangle", "pack://application:,,,/Cyborg3D;component/Resources/S_CreatePlane_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CreatePlane_24.png", "Make Rectangle"); } return subDRectangleCommand; } }
        static RibbonCommand subDRectangleCommand = null;
        /// <summary>
        /// Rectangle primitive. Unlike the box handlers, it never touches Global.SavedBoundingBox
        /// and sets FineShaded display without assigning a subdivision level.
        /// </summary>
        public static void SubDRectangle(object sender, ExecutedRoutedEventArgs e)
        {
          // Shared shape of the primitive handlers: with no SubD being edited, a SubD is created
          // on an empty cage with a null container, then added through EditObject or AddChild
          // under a fresh distributor, and its primitive mode is pushed last. When a SubD is
          // already being edited, the mode is pushed on that SubD instead.
          if(!(Global.CurrentEditingObject is VPGATopLevelObjects.VPGASubDObject))
          { 
            Global.OpenContext.CleanupBeforeNewCommand();

            IwPolyBrep cage = new IwPolyBrep(1.0E-06);
            VPGASubDObject newSubD = new VPGATopLevelObjects.VPGASubDObject(null, cage, null, true, true);
            newSubD.DisplayMode = DisplayMode.FineShaded;
            newSubD.HighlightSubDMesh = false;
            newSubD.HideEdges = false;
            Global.OpenContext.GraphicObjContainer.EditObject = newSubD;

            Global.CommandModeController.ClearCommandStack();

            VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
            Global.CommandModeController.PushCommandMode(newCmdMode);

            Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_CreatePlane_32.png");
            CreateSubDCommand command = new CreateSubDCommand(newSubD, "SubD Rectangle", uri);


            Global.OpenContext.GraphicObjContainer.AddChild(newSubD);
            newSubD.CommandModeManager.PushCommandMode<VPGASubDRectanglePrimitiveCmdMode>();
          }
          else
          {
            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDRectanglePrimitiveCmdMode>();
          }
        }


        /// <summary>
        /// Box On, Box Around and Box follow the same lazy pattern; Box Around and Box share the
        /// S_CreateBox images.
        /// </summary>
        public static RibbonCommand SubDBoxOnCommand { get { if (subDBoxOnCommand == null) { subDBoxOnCommand = new RibbonCommand("SubDBoxOnCommand", typeof(Ribbon), "Box On", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateBoxOn_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateBoxOn_24.png", "Make box on"); } return subDBoxOnCommand; } }
        static RibbonCommand subDBoxOnCommand = null;

        public static RibbonCommand SubDBoxAroundCommand { get { if (subDBoxAroundCommand == null) { subDBoxAroundCommand = new RibbonCommand("SubDBoxAroundCommand", typeof(Ribbon), "Box Around", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateBox_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateBox_24.png", "Make box around the selected objects."); } return subDBoxAroundCommand; } }
        static RibbonCommand subDBoxAroundCommand = null;

        public static RibbonCommand SubDBoxCommand { get { if (subDBoxCommand == null) { subDBoxCommand = new RibbonCommand("SubDBoxCommand", typeof(Ribbon), "Box", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateBox_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateBox_24.png", "Make box"); } return subDBoxCommand; } }
        static RibbonCommand subDBoxCommand = null;

        public static RibbonCommand SubDCylinderCommand { get { if (subDCylinderCommand == null) { subDCylinderCommand = new RibbonCommand("SubDCylinderCommand", typeof(Ribbon), "Cylinder", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateCylinder_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateCylinder_24.png", "Make cylinder"); } return subDCylinderCommand; } }
        static RibbonCommand subDCylinderCommand = null;

        public static RibbonCommand SubDTorusCommand { get { if (subDTorusCommand == null) { subDTorusCommand = new RibbonCommand("SubDTorusCommand", typeof(Ribbon), "Torus", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateTorus_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateTorus_24.png", "Make Torus"); } return subDTorusCommand; } }
        static RibbonCommand subDTorusCommand = null;

        public static RibbonCommand SubDConeCommand { get { if (subDConeCommand == null) { subDConeCommand = new RibbonCommand("SubDConeCommand", typeof(Ribbon), "Cone", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateCone_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CreateCone_24.png", "Make cone"); } return subDConeCommand; } }
        static RibbonCommand subDConeCommand = null;

        /// <summary>
        /// Resets Global.SavedBoundingBox to a freshly initialized extent, while SubDBoxAround
        /// stores the selection's box there. Both push VPGASubDBoxPrimitiveCmdMode, so the saved
        /// box depends on which entry point started the mode.
        /// </summary>
        public static void SubDBox(object sender, ExecutedRoutedEventArgs e)
        {
          if(!(Global.CurrentEditingObject is VPGATopLevelObjects.VPGASubDObject))
          { 
            IwExtent3d newBoundingBox = new IwExtent3d();
            newBoundingBox.Init();
            Global.SavedBoundingBox = newBoundingBox;
            Global.OpenContext.CleanupBeforeNewCommand();
            
            IwPolyBrep cage = new IwPolyBrep(1.0E-06);
            VPGASubDObject newSubD = new VPGATopLevelObjects.VPGASubDObject(null, cage, null, true, true);
            newSubD.DisplayMode = DisplayMode.WireframeShadedEdges;
            // Box, Box Around, Box On, Cylinder and Cone use subdivision level 3; Torus uses 2.
            newSubD.SubdivisionLevel = 3;
            newSubD.HighlightSubDMesh = false;
            newSubD.HideEdges = false;

            VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
            Global.CommandModeController.ClearCommandStack();

            Global.OpenContext.GraphicObjContainer.EditObject = newSubD;

            Global.CommandModeController.PushCommandMode(newCmdMode);

            Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_CreateBox_32.png");
            CreateSubDCommand command = new CreateSubDCommand(newSubD, "SubD Box", uri);


            Global.OpenContext.GraphicObjContainer.AddChild(newSubD);
            newSubD.CommandModeManager.PushCommandMode<VPGASubDBoxPrimitiveCmdMode>();
            
          }
          else
          {
            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDBoxPrimitiveCmdMode>();
          }
        }

        /// <summary>
        /// Creates a box SubD sized from the current object selection. If ComputeSelectionBox
        /// returns false nothing happens, and unlike the other primitives there is no branch for a
        /// SubD already being edited.
        /// </summary>
        public static void SubDBoxAround(object sender, ExecutedRoutedEventArgs e)
        {
          IwExtent3d extent = new IwExtent3d();
          if(Global.OpenContext.ObjectExec.ComputeSelectionBox(ref extent))
          {
            Global.SavedBoundingBox = extent;
            Global.OpenContext.CleanupBeforeNewCommand();

            IwPolyBrep cage = new IwPolyBrep(1.0E-06);
            VPGASubDObject newSubD = new VPGATopLevelObjects.VPGASubDObject(null, cage, null, true, true);
            newSubD.DisplayMode = DisplayMode.WireframeShadedEdges;
            newSubD.SubdivisionLevel = 3;
            newSubD.HighlightSubDMesh = false;
            newSubD.HideEdges = false;

            VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
            Global.CommandModeController.ClearCommandStack();

            Global.OpenContext.GraphicObjContainer.EditObject = newSubD;

            Global.CommandModeController.PushCommandMode(newCmdMode);

            Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_CreateBox_32.png");
            CreateSubDCommand command = new CreateSubDCommand(newSubD, "SubD Box", uri);


            Global.OpenContext.GraphicObjContainer.AddChild(newSubD);
            newSubD.CommandModeManager.PushCommandMode<VPGASubDBoxPrimitiveCmdMode>();
          }
        }

        /// <summary>
        /// Same sequence as SubDBox, except that SavedBoundingBox is left untouched and
        /// VPGASubDBoxOnPrimitiveCmdMode is pushed.
        /// </summary>
        public static void SubDBoxOn(object sender, ExecutedRoutedEventArgs e)
        {
          if(!(Global.CurrentEditingObject is VPGATopLevelObjects.VPGASubDObject))
          { 
            Global.OpenContext.CleanupBeforeNewCommand();

            IwPolyBrep cage = new IwPolyBrep(1.0E-06);
            VPGASubDObject newSubD = new VPGATopLevelObjects.VPGASubDObject(null, cage, null, true, true);
            newSubD.DisplayMode = DisplayMode.WireframeShadedEdges;
            newSubD.SubdivisionLevel = 3;
            newSubD.HighlightSubDMesh = false;
            newSubD.HideEdges = false;

            VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
            Global.CommandModeController.ClearCommandStack();

            Global.OpenContext.GraphicObjContainer.EditObject = newSubD;

            Global.CommandModeController.PushCommandMode(newCmdMode);

            Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_CreateBoxOn_32.png");
            CreateSubDCommand command = new CreateSubDCommand(newSubD, "SubD Box On", uri);


            Global.OpenContext.GraphicObjContainer.AddChild(newSubD);
            newSubD.CommandModeManager.PushCommandMode<VPGASubDBoxOnPrimitiveCmdMode>();
            
          }
          else
          {
            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDBoxOnPrimitiveCmdMode>();
          }
        }

        /// <summary>
        /// Cylinder handler: ClearCommandStack runs before the distributor is built and no
        /// EditObject is assigned, unlike the box handlers; the display is FineShadedEdges.
        /// </summary>
        public static void SubDCylinder(object sender, ExecutedRoutedEventArgs e)
        {
          if(!(Global.CurrentEditingObject is VPGATopLevelObjects.VPGASubDObject))
          { 
            Global.OpenContext.CleanupBeforeNewCommand();

            IwPolyBrep cage = new IwPolyBrep(1.0E-06);
            VPGASubDObject newSubD = new VPGATopLevelObjects.VPGASubDObject(null, cage, null, true, true);
            newSubD.DisplayMode = DisplayMode.FineShadedEdges;
            newSubD.SubdivisionLevel = 3;
            newSubD.HighlightSubDMesh = false;
            newSubD.HideEdges = false;

            Global.CommandModeController.ClearCommandStack();
            VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
            Global.CommandModeController.PushCommandMode(newCmdMode);

            Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_CreateCylinder_32.png");
            CreateSubDCommand command = new CreateSubDCommand(newSubD, "SubD Cylinder", uri);


            Global.OpenContext.GraphicObjContainer.AddChild(newSubD);
            newSubD.CommandModeManager.PushCommandMode<VPGASubDCylinderPrimitiveCmdMode>();
            
          }
          else
          {
            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDCylinderPrimitiveCmdMode>();
          }
        }

        /// <summary>
        /// Torus handler: same order as the cylinder, with WireframeShadedEdges display and
        /// subdivision level 2.
        /// </summary>
        public static void SubDTorus(object sender, ExecutedRoutedEventArgs e)
        {
          if(!(Global.CurrentEditingObject is VPGATopLevelObjects.VPGASubDObject))
          { 
            Global.OpenContext.CleanupBeforeNewCommand();

            IwPolyBrep cage = new IwPolyBrep(1.0E-06);
            VPGASubDObject newSubD = new VPGATopLevelObjects.VPGASubDObject(null, cage, null, true, true);
            newSubD.DisplayMode = DisplayMode.WireframeShadedEdges;
            newSubD.SubdivisionLevel = 2;
            newSubD.HighlightSubDMesh = false;
            newSubD.HideEdges = false;

            Global.CommandModeController.ClearCommandStack();
            VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
            Global.CommandModeController.PushCommandMode(newCmdMode);

            Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_CreateTorus_32.png");
            CreateSubDCommand command = new CreateSubDCommand(newSubD, "SubD Torus", uri);


            Global.OpenContext.GraphicObjContainer.AddChild(newSubD);
            newSubD.CommandModeManager.PushCommandMode<VPGASubDTorusPrimitiveCmdMode>();
            
          }
          else
          {
            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDTorusPrimitiveCmdMode>();
          }
        }

        /// <summary>
        /// Cone handler: same order as the cylinder, with FineShadedEdges at level 3; the command
        /// object is built with the 24-pixel cone image.
        /// </summary>
        public static void SubDCone(object sender, ExecutedRoutedEventArgs e)
        {
          if(!(Global.CurrentEditingObject is VPGATopLevelObjects.VPGASubDObject))
          { 
            Global.OpenContext.CleanupBeforeNewCommand();

            IwPolyBrep cage = new IwPolyBrep(1.0E-06);
            VPGASubDObject newSubD = new VPGATopLevelObjects.VPGASubDObject(null, cage, null, true, true);
            newSubD.DisplayMode = DisplayMode.FineShadedEdges;
            newSubD.SubdivisionLevel = 3;
            newSubD.HighlightSubDMesh = false;
            newSubD.HideEdges = false;

            Global.CommandModeController.ClearCommandStack();
            VPGACommandModeDistributor newCmdMode = new VPGACommandModeDistributor(newSubD);
            Global.CommandModeController.PushCommandMode(newCmdMode);

            Uri uri = new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_CreateCone_24.png");
            CreateSubDCommand command = new CreateSubDCommand(newSubD, "SubD Cone", uri);


            Global.OpenContext.GraphicObjContainer.AddChild(newSubD);
            newSubD.CommandModeManager.PushCommandMode<VPGASubDConePrimitiveCmdMode>();
            
          }
          else
          {
            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDConePrimitiveCmdMode>();
          }
        }



        public static RibbonCommand SubDCenterObjectCommand { get { if (subDCenterObjectCommand == null) { subDCenterObjectCommand = new RibbonCommand("SubDCenterObjectCommand", typeof(Ribbon), "Center Object", "pack://application:,,,/Cyborg3D;component/Resources/center_object_32.png", "pack://application:,,,/Cyborg3D;component/Resources/center_object_24.png", "Center the currently selected object"); } return subDCenterObjectCommand; } }
        static RibbonCommand subDCenterObjectCommand = null;
        /// <summary>
        /// Moves the edited SubD's cage so its bounding-box center lies on the origin. For example,
        /// a box from (2,0,0) to (6,4,2) has center (4,2,1), is translated by (-4,-2,-1), and then
        /// spans (-2,-2,-1) to (2,2,1).
        /// </summary>
        public static void SubDCenterObject(object sender, ExecutedRoutedEventArgs e)
        {
          VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
          // With no SubD being edited, the assertion is raised and the method returns before
          // touching any geometry.
          if(subD == null)
          {
            IwAssert.Fails();
            return;
          }

          IwPolyBrep cage = subD.SubDExec.ControlMesh;
          IwExtent3d extent = new IwExtent3d();
          cage.CalculateBoundingBox(ref extent);
          IwVector3d boxCenter = extent.Center();
          IwAxis2Placement newPlacement = new IwAxis2Placement(false);
          newPlacement.Translate(-boxCenter);
          cage.Transform(newPlacement, new IwVector3d(1, 1, 1));

          // Marks every geometry change type since the last update and invalidates all validation
          // types, so the transformed cage is treated as fully changed before all views repaint.
          subD.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.AllChange;

          subD.Invalidate(ValidationTypes.All);

          VPGATopLevelObjects.Global.RepaintAllViews();
        }
    } // class UISubDPrimitiveCommands

}// namespace Teltazo.WPFSubD
