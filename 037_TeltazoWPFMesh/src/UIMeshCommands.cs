/*
 * Wires ribbon commands to operations on the mesh object being edited: finding crease edges,
 * hiding, flipping and editing faces, moving and rotating the mesh relative to its selection, and
 * entering smoothing, offset, painting and section modes. InitializeCommands adds one binding per
 * command. Each binding pairs a lazily created RibbonCommand with an execute handler and one of
 * two enablement checks: one needs only an edited mesh, the other also needs a usable selection.
 * The handlers find their target through the MeshObject property, which re-reads the global
 * editing object on every access, so no mesh reference is kept between calls. The move and rotate
 * handlers share one sequence: derive a reference frame from the current selection through
 * MeshPlane, temporarily select all faces, send a TransformSelectedCmd, restore the saved
 * selection, then invalidate the mesh's cached display data.
 */
using System.Windows.Input;
using System.Windows;
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.CoreMesh;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using CommandLabels = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels;
using CommandStrings = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings;

using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Vector3D = Teltazo.SolidsSharp.Core.IwVector3d;
using Teltazo.SolidsSharp.Mesh;


namespace Teltazo.WPFMesh
{
    /// <summary>
    /// This class holds the ribbon commands for the UI Mesh application
    /// </summary>
    public class UIMeshCommands
    {

        #region Ribbon Commands

        /// <summary>
        /// Backing fields for the command properties below. Each stays null until its property is
        /// first read. Because they are static, one command instance serves every window that binds
        /// them.
        /// </summary>
        private static RibbonCommand findCreaseEdgesRibbonCmd = null;
        private static RibbonCommand paintOnMeshRibbonCmd = null;
        private static RibbonCommand smoothMeshCmd = null;
        private static RibbonCommand offsetMeshCmd = null;
        private static RibbonCommand flipAllMeshFacesRibbonCmd = null;
        private static RibbonCommand flipSelectedMeshFacesRibbonCmd = null;
        private static RibbonCommand editSelectedMeshFacesRibbonCmd = null;
        private static RibbonCommand centerSelectionRibbonCmd = null;
        private static RibbonCommand snapToPlaneRibbonCmd = null;
        private static RibbonCommand orientToPlaneRibbonCmd = null;
        private static RibbonCommand alignToXAxisRibbonCmd = null;
        private static RibbonCommand alignToZAxisRibbonCmd = null;
        private static RibbonCommand alignToYAxisRibbonCmd = null;
        private static RibbonCommand alignToNegXAxisRibbonCmd = null;
        private static RibbonCommand alignToNegZAxisRibbonCmd = null;
        private static RibbonCommand moveToOriginRibbonCmd = null;
        private static RibbonCommand alignToNegYAxisRibbonCmd = null;
        private static RibbonCommand sectionRibbonCmd = null;
        private static RibbonCommand hideMeshFacesRibbonCmd = null;
        private static RibbonCommand unhideAllMeshFacesRibbonCmd = null;
        private static RibbonCommand increaseQuadWrapLevelsRibbonCmd = null;
        private static RibbonCommand clearQuadWrapLevelsRibbonCmd = null;
        #endregion

        /// <summary>
        /// Reports whether sub-object selection is currently picking whole face clusters. It is
        /// true only when the active selection mode is a VPGASubObjectSelectionCmdMode whose option
        /// is Clusters; any other mode, or none, gives false. MeshPlane and the selection-based
        /// enablement check use it to choose between cluster and ordinary selection rules.
        /// </summary>
        private static bool UsingClusterSelection()
        {
            var cmdmode = Global.GetSelectionCmdMode() as VPGASubObjectSelectionCmdMode;
            if (cmdmode != null && cmdmode.CurrentSubObjectOptions == SubObjectOptions.Clusters)
            {
                return true;
            }
            return false;
        }
 
        /// <summary>
        /// The mesh being edited, or null when the global editing object is not a VPGAMeshObject.
        /// The getter re-reads Global.CurrentEditingObject on each access, so two reads in one
        /// handler could differ if the editing object changes in between.
        /// </summary>
        private static VPGAMeshObject MeshObject
        {
            get
            {
                // A current object that is not a Node gives null here, and the next cast gives
                // null for a Node that is not a mesh object. Callers treat null as "nothing to act
                // on".
                Node node = Global.CurrentEditingObject as Node;
                if (node == null)
                    return null;
                return node as VPGAMeshObject;
            }
        }

        /// <summary>
        /// Returns the one face cluster that every selected face belongs to, or null. It returns
        /// null when the selection is not a MeshFaceSelection, when any selected id has no cluster,
        /// when ids fall in two different clusters, or when nothing is selected. MeshObject must be
        /// non-null before this is called, because it is dereferenced without a check.
        /// </summary>
        private static IwMeshFaceCluster GetSelectedCluster()
        {
            var selection = MeshObject.AbsExecutive.CurrentSelection as MeshFaceSelection;
            if (selection == null)
                return null;

            IwTArray<int> ids = selection.GetSelectedIds();
            IwMesh mesh = MeshObject.Mesh;
            IwMeshFaceCluster cluster = null;

            // The first cluster found becomes the reference, and each later id must map to that
            // same instance.
            foreach (int id in ids)
            {
                IwMeshFaceCluster c;
                // Selection ids are one greater than the cluster table keys, so selected id 5 is
                // looked up under key 4. With ids {5, 6} mapping to keys 4 and 5, both must
                // resolve to the same cluster for the loop to finish with it.
                mesh.FaceClusterTable.TryGetValue(id - 1, out c);
                if (c == null)
                    return null;

                // The comparison is by reference, so two distinct cluster objects count as
                // different clusters even if they cover the same faces.
                if (cluster == null)
                    cluster = c;
                else if (c != cluster)
                    return null;

            }
            // An empty id list never enters the loop, so cluster is still null and the caller sees
            // "no single cluster".
            return cluster;

        }

        /// <summary>
        /// The reference frame that the move and rotate commands work against. In cluster mode it
        /// is the position of the selected cluster's surface. Otherwise, or when no single cluster
        /// or no surface exists, it is the transform that the current selection reports relative to
        /// the node's placement. Each read recomputes it from the live selection, so it must be
        /// read before that selection is replaced.
        /// </summary>
        private static IwAxis2Placement MeshPlane
        {
            get
            {
                if (UsingClusterSelection())
                {
                    IwMeshFaceCluster cluster = GetSelectedCluster();
                    // A cluster without a surface does not stop the command; control falls through
                    // to the ordinary selection transform.
                    if (cluster != null && cluster.Surface != null)
                        return cluster.Surface.Position;
                }
                // GetSelectionTransform also fills in a count and a vector through these ref
                // arguments. This getter uses neither and returns only the placement.
                int selcnt = 0;
                IwVector3d vect = default(IwVector3d);
                var axis2 = MeshObject.AbsExecutive.CurrentSelection.GetSelectionTransform(
                    MeshObject.NodePlacement, ref selcnt, ref vect);
                
                return axis2;

            }
        }

        #region Public Methods

        /// <summary>
        /// Registers every ribbon command on the given binding collection, so it should run once
        /// per collection; a second call would add a second set of bindings. Reading each property
        /// here creates its command on first use. The last argument picks the enablement rule:
        /// CanExecuteSelectedMeshFeatureCmd for commands that work from a selection, and
        /// CanExecuteMeshCmd for those that only need a mesh.
        /// </summary>
        public static void InitializeCommands(CommandBindingCollection commandBindings)
        {
            commandBindings.Add(new CommandBinding(CenterSelectionRibbonCmd, CenterSelection, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(SnapToPlaneRibbonCmd, SnapToPlane, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(OrientToPlaneRibbonCmd, OrientToPlane, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(AlignToXAxisRibbonCmd, AlignToXAxis, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(AlignToYAxisRibbonCmd, AlignToYAxis, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(AlignToZAxisRibbonCmd, AlignToZAxis, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(AlignToNegXAxisRibbonCmd, AlignToNegXAxis, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(AlignToNegYAxisRibbonCmd, AlignToNegYAxis, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(AlignToNegZAxisRibbonCmd, AlignToNegZAxis, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(MoveToOriginRibbonCmd, MoveToOrigin, CanExecuteSelectedMeshFeatureCmd));
            // The section command needs only an edited mesh, because the section mode it pushes
            // does its own picking.
            commandBindings.Add(new CommandBinding(SectionRibbonCmd, SectionMesh, CanExecuteMeshCmd));
            commandBindings.Add(new CommandBinding(HideMeshFacesRibbonCmd, HideFacesOfMesh, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(UnHideAllMeshFacesRibbonCmd, UnHideAllFacesOfMesh, CanExecuteMeshCmd));
            commandBindings.Add(new CommandBinding(FlipSelectedMeshFacesRibbonCmd, FlipSelectedMeshFaces, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(EditSelectedMeshFacesRibbonCmd, EditSelectedMeshFaces, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(FlipAllMeshFacesRibbonCmd, FlipAllMeshFaces, CanExecuteMeshCmd));
            commandBindings.Add(new CommandBinding(OffsetMeshCmd, OffsetMesh, CanExecuteMeshCmd));
            commandBindings.Add(new CommandBinding(SmoothMeshCmd, SmoothMesh, CanExecuteMeshCmd));
            commandBindings.Add(new CommandBinding(IncreaseQuadWrapLevelsRibbonCmd, IncreaseQuadWrapLevels, CanExecuteSelectedMeshFeatureCmd));
            commandBindings.Add(new CommandBinding(ClearQuadWrapLevelsRibbonCmd, ClearQuadWrapLevels, CanExecuteMeshCmd));
            commandBindings.Add(new CommandBinding(FindCreaseEdgesRibbonCmd, FindCreaseEdges, CanExecuteMeshCmd));
            commandBindings.Add(new CommandBinding(PaintOnMeshRibbonCmd, PaintOnMesh, CanExecuteMeshCmd));
        }
        #endregion



        #region Selection Commands

        /// <summary>
        /// Every command property follows this pattern: it builds the RibbonCommand on the first
        /// read, caches it in the matching static field and returns the cached instance afterwards.
        /// As a result, the object bound in InitializeCommands is the same object the ribbon
        /// displays. The arguments are the command name, the owner type, the label, large and small
        /// image URIs, and the tooltip text.
        /// </summary>
        public static RibbonCommand FindCreaseEdgesRibbonCmd
        {
            get
            {
                if (findCreaseEdgesRibbonCmd == null)
                    findCreaseEdgesRibbonCmd = new RibbonCommand("FindCreaseEdgesRibbonCmd", typeof(Ribbon), CommandLabels.FindCreaseEdges, "pack://application:,,,/Cyborg3D;component/Resources/S_FlipFaces_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FlipFaces_24.png", "Find Crease Edges by Angle and Material ID Boundary");
                return findCreaseEdgesRibbonCmd;
            }
        }

        /// <summary>
        /// Computes crease edge strings on the mesh and switches the display so edges, including
        /// open ones, are drawn. The handler has no null check of its own, so it relies on
        /// CanExecuteMeshCmd having disabled it when no mesh is being edited.
        /// </summary>
        public static void FindCreaseEdges(object sender, ExecutedRoutedEventArgs e)
        {
           
            // The crease computation is always called with the fixed argument 30.0; no user
            // setting feeds it.
            MeshObject.Mesh.CreateCreaseEdgeStrings(30.0);
           
            // Edges are un-hidden and open edges shown so that the new crease strings become
            // visible after the rebuild.
            MeshObject.HideEdges = false;
            MeshObject.DisplayOpenEdge = true;
            // This marks material, normal, vertex and face-flag data as stale so the display
            // rebuilds from the new edge strings. Unlike most handlers here, this one does not
            // call RepaintAllViews afterwards.
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Material |
                VPGAGraphManager.ValidationTypes.VertexNormals |
                VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.Vertices |
                VPGAGraphManager.ValidationTypes.FaceNormalDisplays |
                VPGAGraphManager.ValidationTypes.FaceFlagsData);
        }

        public static RibbonCommand PaintOnMeshRibbonCmd
        {
            get
            {
                if (paintOnMeshRibbonCmd == null)
                    paintOnMeshRibbonCmd = new RibbonCommand("PaintOnMeshRibbonCmd", typeof(Ribbon),
                        CommandLabels.PaintOnMesh,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_PaintSelection_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_PaintSelection_24.png",
                        "Paint on the Mesh");
                return paintOnMeshRibbonCmd;
            }
        }

        /// <summary>
        /// Enters the paint-on-mesh command mode for the edited mesh and turns snapping off for it.
        /// If no mesh is being edited, it returns before pushing any mode.
        /// </summary>
        public static void PaintOnMesh(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject == null)
                return;

            // The mode is pushed before snapping is changed, so the new mode is already active
            // when the snapping parameters are replaced.
            MeshObject.CommandModeManager.PushCommandMode<VPGAPaintOnMeshCmdMode>();

            (Global.CurrentEditingObject as VPGAMeshObject).SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.None);

          
        }

        public static RibbonCommand SmoothMeshCmd
        {
            get
            {
                if (smoothMeshCmd == null)
                    smoothMeshCmd = new RibbonCommand("SmoothMeshCmd", typeof(Ribbon),
                        CommandLabels.MeshSmooth,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_24.png",
                        CommandStrings.UIMesh_Tip_MeshSmooth);
                return smoothMeshCmd;
            }
        }

        /// <summary>
        /// Pushes the smoothing command mode, then at once marks nearly all cached mesh data as
        /// stale and repaints. The invalidation runs right after the push, not when the mode
        /// finishes, so any later geometry change depends on the mode to trigger its own rebuild.
        /// The handler uses MeshObject without a null check and relies on CanExecuteMeshCmd.
        /// </summary>
        public static void SmoothMesh(object sender, ExecutedRoutedEventArgs e)
        {
            MeshObject.CommandModeManager.PushCommandMode<MeshSmoothCmdMode>();
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                                                  VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceCount |
                                                  VPGAGraphManager.ValidationTypes.PolyVertPoint | VPGAGraphManager.ValidationTypes.BoundingBox |
                                                  VPGAGraphManager.ValidationTypes.TexCoordComputationRequired | VPGAGraphManager.ValidationTypes.Material |
                                                  VPGAGraphManager.ValidationTypes.FaceNormals | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                                                  VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
            // Repaints every view so that the state after pushing the mode is drawn immediately.
            Global.RepaintAllViews();
        }

        public static RibbonCommand OffsetMeshCmd
        {
            get
            {
                if (offsetMeshCmd == null)
                    offsetMeshCmd = new RibbonCommand("OffsetMeshCmd", typeof(Ribbon),
                        CommandLabels.MeshOffset,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_24.png",
                        CommandStrings.UIMesh_Tip_MeshOffset);
                return offsetMeshCmd;
            }
        }

        /// <summary>
        /// Same sequence as SmoothMesh, but it pushes the offset command mode: push the mode,
        /// invalidate the full set of mesh data, then repaint all views.
        /// </summary>
        public static void OffsetMesh(object sender, ExecutedRoutedEventArgs e)
        {
            MeshObject.CommandModeManager.PushCommandMode<MeshOffsetCmdMode>();
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                                                 VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceCount |
                                                 VPGAGraphManager.ValidationTypes.PolyVertPoint | VPGAGraphManager.ValidationTypes.BoundingBox |
                                                 VPGAGraphManager.ValidationTypes.TexCoordComputationRequired | VPGAGraphManager.ValidationTypes.Material |
                                                 VPGAGraphManager.ValidationTypes.FaceNormals | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                                                 VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Enables a command whenever a mesh object is being edited. It starts from disabled and
        /// unhandled, so with no mesh the event is left unhandled and can keep routing to other
        /// bindings. With a mesh it marks the command enabled and stops routing.
        /// </summary>
        private static void CanExecuteMeshCmd(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = false;
            if (MeshObject != null)
            {
                e.CanExecute = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enables commands that act on a selection. It requires an edited mesh plus one of two
        /// cases. Outside cluster mode, the current selection must exist and contain at least one
        /// item. In cluster mode, every selected face must belong to a single cluster, the same
        /// test MeshPlane uses to find its frame.
        /// </summary>
        private static void CanExecuteSelectedMeshFeatureCmd(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = false;
            if (MeshObject != null)
            {
                // UsingClusterSelection is evaluated on both sides of the OR, so exactly one
                // branch applies. For example, a cluster-mode selection spanning two clusters
                // fails the second branch, and it cannot pass the first because that branch
                // requires non-cluster mode.
                if ((!UsingClusterSelection() &&
                     MeshObject.AbsExecutive.CurrentSelection != null &&
                    MeshObject.AbsExecutive.CurrentSelection.GetSelectionCount() > 0) || (UsingClusterSelection() && GetSelectedCluster() != null))
                {
                    e.CanExecute = true;
                    e.Handled = true;
                }
            }
        }

        public static RibbonCommand FlipAllMeshFacesRibbonCmd
        {
            get
            {
                if (flipAllMeshFacesRibbonCmd == null)
                    flipAllMeshFacesRibbonCmd = new RibbonCommand("FlipAllMeshFacesRibbonCmd", typeof(Ribbon), CommandLabels.FlipAllMeshFaces, "pack://application:,,,/Cyborg3D;component/Resources/S_FlipFaces_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FlipFaces_24.png", "Flip the Orientation of All Mesh Faces");
                return flipAllMeshFacesRibbonCmd;
            }
        }

        /// <summary>
        /// Flips the orientation of every face of the edited mesh through a topology command sent
        /// to its executive. It then invalidates all cached geometry and display data and repaints,
        /// so normals and face flags are rebuilt from the flipped faces.
        /// </summary>
        public static void FlipAllMeshFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject == null)
                return;

            // The command receives the executive rather than the mesh, so the executive determines
            // which mesh it changes.
            new TopoFlipAllNormalsMeshCmd(MeshObject.AbsExecutive).Send();
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
            Global.RepaintAllViews();
        }

        public static RibbonCommand FlipSelectedMeshFacesRibbonCmd
        {
            get
            {
                if (flipSelectedMeshFacesRibbonCmd == null)
                    flipSelectedMeshFacesRibbonCmd = new RibbonCommand("FlipSelectedMeshFacesRibbonCmd", typeof(Ribbon), CommandLabels.FlipSelectedMeshFaces, "pack://application:,,,/Cyborg3D;component/Resources/S_FlipSelFaces_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FlipSelected_24.png", "Flip the Orientation and Normals of Selected Mesh Faces");
                return flipSelectedMeshFacesRibbonCmd;
            }
        }

        /// <summary>
        /// Flips only the faces chosen in the executive's current selection. Enablement through
        /// CanExecuteSelectedMeshFeatureCmd ensures that a selection exists. The rebuild and
        /// repaint steps match FlipAllMeshFaces.
        /// </summary>
        public static void FlipSelectedMeshFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject == null)
                return;

            new TopoFlipSpecifiedNormalsMeshCmd(MeshObject.AbsExecutive).Send();
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
            Global.RepaintAllViews();
        }

        public static RibbonCommand EditSelectedMeshFacesRibbonCmd
        {
            get
            {
                if (editSelectedMeshFacesRibbonCmd == null)
                    editSelectedMeshFacesRibbonCmd = new RibbonCommand("EditSelectedMeshFacesRibbonCmd", typeof(Ribbon), CommandLabels.EditSelectedMeshFaces, "pack://application:,,,/Cyborg3D;component/Resources/S_Edit_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Edit_24.png", "Edit the Selected Mesh Faces using the SubD Commands");
                return editSelectedMeshFacesRibbonCmd;
            }
        }

        /// <summary>
        /// Moves the selected mesh faces into a new SubD object for editing. The sequence is: copy
        /// the selected faces, delete them from the mesh, end the mesh's selection mode, build a
        /// poly brep from the copy, add it as a SubD object linked back to the mesh, make that
        /// object current, and select all its faces. The copy must come before the delete, because
        /// the delete removes the faces the copy reads. The mesh reference is captured once in a
        /// local so that later steps still reach it after the editing object switches to the SubD
        /// object.
        /// </summary>
        public static void EditSelectedMeshFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject == null)
                return;

            // Stores the current selection mode's values before this mode is ended further down.
            var pushCmdMode = Global.GetSelectionCmdMode();
            if (pushCmdMode != null)
                pushCmdMode.PushSelectionModeValues();

            VPGAMeshObject mesh = MeshObject;

            // Grab mesh selection
            IwTArray<int> selection = mesh.meshExecutive.CurrentSelection.GetSelectedIds();

            // Shifts each selected id down by one in place, so id 1 becomes face index 0. This
            // matches the offset used for the cluster lookup in GetSelectedCluster, and CopyFaces
            // receives the shifted indices.
            for (int i = 0; i < selection.Size; ++i)
                selection[i] = selection[i] - 1;

            // Copy selected faces
            IwMesh selmeshes = mesh.Mesh.CopyFaces(selection);

            // The delete command is built before the stack is cleared and is sent against the
            // mesh's current selection, which still holds the faces just copied.
            TopoDeleteCmd cmd = new TopoDeleteCmd(mesh.AbsExecutive);
            // Earlier entries on the mesh command stack are discarded before the delete is sent.
            mesh.meshExecutive.CommandStack.Clear(false);
            cmd.Send();
            // After the delete, the selection is cleared because it refers to faces that are gone.
            mesh.meshExecutive.ClearSelection();

            mesh.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);

            // Clears any cached sub-objects under the cursor and the context menu, since both may
            // point at the deleted faces.
            mesh.ClearSubObjectsUnderCursor();

            VPGASubObjectCommands.GlobalFramework.UICallback.ClearContextMenu(true);

            // Ends the mesh's selection mode, first clearing whatever it still has selected.
            VPGASubObjectSelectionCmdMode cmdmode = Global.GetSelectionCmdMode();
            if (cmdmode != null)
            {
                if (cmdmode.IsAnythingSelected())
                {
                    cmdmode.ClearSelection();
                }
                // KeepCommandStack is set to true only while EndMode runs and is set back to false
                // right after, so the stack survives the mode ending and later operations see the
                // normal setting again.
                mesh.meshExecutive.KeepCommandStack =
                        true;
                cmdmode.EndMode(false);
                mesh.meshExecutive.KeepCommandStack =
                        false;
                Global.RepaintAllViews();
            }

            // Now create polybrep from selected faces
            IwPolyBrep brep = selmeshes.CreatePolyBrepFromMesh(true);
            // The copied mesh is disposed only after the brep has been built from it. Moving this
            // line earlier would free the data that CreatePolyBrepFromMesh reads.
            selmeshes.Dispose();

            // and add the subd
            VPGASubDObject subDObj = Global.OpenContext.AddSubDObjectFromPolyBrep(brep,
                        Global.OpenContext.GraphicObjContainer, false, false, null);
            // These two settings mark the new SubD object as an edit of a reference mesh and keep
            // a link back to the mesh it came from.
            subDObj.IsEditOfReferenceMesh = true;
            subDObj.MeshBeingEdited = mesh;

            // From this point the SubD object is the global editing object, so MeshObject would
            // return null; the rest of the method therefore works through the local variables.
            VPGASubObjectCommands.GlobalFramework.UICallback.SetEditingObject(subDObj, false);
            subDObj.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);

            // The SubD object's meshes are built after invalidation so that they start from its
            // new brep.
            subDObj.UpdateMeshes();

            // Pushes a selection mode on the SubD object. The next lines then fetch it through
            // Global.GetSelectionCmdMode to select the copied faces.
            subDObj.CommandModeManager.PushCommandMode<VPGASubObjectSelectionCmdMode>();

            IwTArray<IwPolyFace> polyFaces = brep.GetPolyFaces();

            VPGASubObjectSelectionCmdMode cmdmode2 = Global.GetSelectionCmdMode();
            if (cmdmode2 != null)
            {
                // Builds a poly-face selection on the SubD executive holding every face of the new
                // brep, so the user starts with the whole edited region selected.
                PolyFaceSelection polyFaceSelection = new PolyFaceSelection(subDObj.SubDExec, 0);
                foreach (IwPolyFace polyFace in polyFaces)
                    polyFaceSelection.Add(polyFace);
                cmdmode2.ClearSelection();
                cmdmode2.SendSelection(polyFaceSelection);
                // Replaces any existing selection with the new one, then moves the gizmo onto it.
                cmdmode2.SnapGizmoPlacementToSelection(false, false);
            }

            VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// This command has empty strings for both image URIs, so it has no icon.
        /// </summary>
        public static RibbonCommand CenterSelectionRibbonCmd
        {
            get
            {
                if (centerSelectionRibbonCmd == null)
                    centerSelectionRibbonCmd = new RibbonCommand("CenterSelectionCommand", typeof(Ribbon),
                        CommandLabels.CenterSelectionOnPlane,
                        "",
                        "",
                        "Moves the center of the selection over the origin of the construction plane."
                        );
                return centerSelectionRibbonCmd;
            }
        }

        /// <summary>
        /// Translates the whole mesh so that the origin of MeshPlane lands on the world origin. If
        /// no mesh is edited, it does nothing and leaves the event unhandled.
        /// </summary>
        private static void CenterSelection(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject != null)
            {
                // The offset runs from the frame origin to zero. With a frame origin of (2, 3, 1),
                // the translation is (-2, -3, -1), and adding it to (2, 3, 1) gives (0, 0, 0).
                // MeshPlane is read here, before the selection is replaced below, because it is
                // computed from the live selection.
                IwVector3d translation = new Vector3D(0.0, 0.0, 0.0) - MeshPlane.Origin;
                IwAxis2Placement deltatrans = IwAxis2Placement.Identity;
                deltatrans.Translate(translation);

                // The user's selection is saved and replaced with all faces, so the transform
                // moves the entire mesh rather than only the selected items. The original
                // selection serves only to compute the reference point.
                AbstractTopologySelection save_selection = MeshObject.meshExecutive.CurrentSelection;
                MeshObject.meshExecutive.CurrentSelection = AbstractTopologySelection.CreateSelection(
                    MeshObject.meshExecutive, TopologyType.Face);
                MeshObject.meshExecutive.CurrentSelection.SelectAll();

                // The node placement is passed with the transform, and TransformSelectedCmd
                // receives it together with the world-space delta.
                new TransformSelectedCmd(MeshObject.meshExecutive) { NodeTransformWithScale = MeshObject.NodePlacement, Transform = deltatrans }.Send();
                // The saved selection object is put back, so the user's selection is kept after
                // the move.
                MeshObject.meshExecutive.CurrentSelection = save_selection;

                MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                    VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                    VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                    VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                    VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                    VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
                Global.RepaintAllViews();

                // Marks the event handled only on the path where a mesh existed and was moved.
                e.Handled = true;
            }
        }

        public static RibbonCommand SnapToPlaneRibbonCmd
        {
            get
            {
                if (snapToPlaneRibbonCmd == null)
                    snapToPlaneRibbonCmd = new RibbonCommand("SnapToPlaneCommand", typeof(Ribbon),
                        CommandLabels.SnapMeshGeomToPlane,
                        "pack://application:,,,/Cyborg3D;component/Resources/snapToPlane_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/snapToPlane_32.png",
                        "Moves the center of the selection to the currently selected construction plane."
                        );
                return snapToPlaneRibbonCmd;
            }
        }

        /// <summary>
        /// Translates the whole mesh by the vector from MeshPlane's origin to snapPoint, with the
        /// same all-faces swap and restore used by the other transform handlers. MoveToOrigin
        /// passes the zero vector, which gives the same result as CenterSelection.
        /// </summary>
        private static void SnapToPoint(IwVector3d snapPoint)
        {
            if (MeshObject != null)
            {
                // For snapPoint (0, 0, 0) and a frame origin of (1, 2, 3), the translation is (-1,
                // -2, -3).
                IwVector3d guessAtLocation = snapPoint - MeshPlane.Origin;

                IwAxis2Placement deltatrans = IwAxis2Placement.Identity;
                deltatrans.Translate(guessAtLocation);

                AbstractTopologySelection save_selection = MeshObject.meshExecutive.CurrentSelection;
                MeshObject.meshExecutive.CurrentSelection = AbstractTopologySelection.CreateSelection(
                    MeshObject.meshExecutive, TopologyType.Face);
                MeshObject.meshExecutive.CurrentSelection.SelectAll();

                new TransformSelectedCmd(MeshObject.meshExecutive) { Transform = deltatrans, NodeTransformWithScale = MeshObject.NodePlacement }.Send();
                MeshObject.meshExecutive.CurrentSelection = save_selection;

                MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                    VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                    VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                    VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                    VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                    VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Drops the selection's reference point onto the construction plane along the plane's
        /// normal and moves the whole mesh by that amount. If no construction plane is found, it
        /// returns without moving anything or marking the event handled. This path reads MeshObject
        /// without a null check and relies on the selection-based enablement check.
        /// </summary>
        private static void SnapToPlane(object sender, ExecutedRoutedEventArgs e)
        {
            bool found_construction_plane = false;
            IwAxis2Placement ref_placement = default(IwAxis2Placement);
            VPGASubObjectCommands.GlobalFramework.UICallback.GetConstructionPlane(ref found_construction_plane, ref ref_placement, null);

            if (!found_construction_plane)
                return;

            // The origin is mapped into the plane's local frame, its local z is set to zero, and
            // it is mapped back to world space. For a plane at world z = 5 with no rotation, an
            // origin of (1, 2, 8) becomes local (1, 2, 3), then (1, 2, 0), then world (1, 2, 5),
            // so the mesh moves by (0, 0, -3).
            IwVector3d snapPoint = ref_placement.InvertPoint3d(MeshPlane.Origin);
            snapPoint.z = 0;
            snapPoint = ref_placement.TransformPoint(snapPoint);

            // Update guessAtLocation for the plane to snap to.
            IwVector3d guessAtLocation = snapPoint - MeshPlane.Origin;
            IwAxis2Placement deltatrans = IwAxis2Placement.Identity;
            deltatrans.Translate(guessAtLocation);

            // Switch current selection to face since we don't want to alter the origin of the selection
            AbstractTopologySelection save_selection = MeshObject.meshExecutive.CurrentSelection;
            MeshObject.meshExecutive.CurrentSelection = AbstractTopologySelection.CreateSelection(
                MeshObject.meshExecutive, TopologyType.Face);
            MeshObject.meshExecutive.CurrentSelection.SelectAll();

            new TransformSelectedCmd(MeshObject.meshExecutive) { Transform = deltatrans, NodeTransformWithScale = MeshObject.NodePlacement }.Send();
            // Restore original selection
            MeshObject.meshExecutive.CurrentSelection = save_selection;

            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);

            Global.RepaintAllViews();

            // Reached only when a construction plane was found.
            e.Handled = true;
        }

        public static RibbonCommand OrientToPlaneRibbonCmd
        {
            get
            {
                if (orientToPlaneRibbonCmd == null)
                    orientToPlaneRibbonCmd = new RibbonCommand("OrientToPlaneCommand", typeof(Ribbon),
                        CommandLabels.OrientToPlane,
                        "pack://application:,,,/Cyborg3D;component/Resources/orientToPlane_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/orientToPlane_32.png",
                        "Rotates the selection so that it's average normal is parallel to the currently selected construction plane.");
                return orientToPlaneRibbonCmd;
            }
        }

        /// <summary>
        /// Rotates the whole mesh about MeshPlane's origin so that the frame's Z axis turns onto
        /// the construction plane's Z axis. It returns without handling the event when no
        /// construction plane is found.
        /// </summary>
        private static void OrientToPlane(object sender, ExecutedRoutedEventArgs e)
        {
            bool found_construction_plane = false;
            IwAxis2Placement ref_placement = default(IwAxis2Placement);
            VPGASubObjectCommands.GlobalFramework.UICallback.GetConstructionPlane(ref found_construction_plane, ref ref_placement, null);

            if (!found_construction_plane)
                return;

            // The product of the two Z axes serves as the rotation axis. It is zero when the axes
            // are parallel or opposite, and in that case the mesh is left untouched.
            IwVector3d align_vector = MeshPlane.ZAxis * ref_placement.ZAxis;

            if (!align_vector.IsZeroVector()) // are they already aligned?
            {
                align_vector.Unitize();

                // The angle is measured counter-clockwise about the unit axis, from the frame's Z
                // to the plane's Z, so the rotation turns the first onto the second.
                double angle = align_vector.CCWAngleBetweenInDegrees(MeshPlane.ZAxis, ref_placement.ZAxis);

                IwAxis2Placement rotationalAxis = IwAxis2Placement.Identity;
                IwAxis2Placement contructionPlaneOrientation = IwAxis2Placement.Identity;

                // The rotation is applied about an axis passing through MeshPlane's origin, so
                // that point stays fixed while the mesh turns.
                contructionPlaneOrientation.RotateAboutAxisAtPointDegrees(angle, MeshPlane.Origin, align_vector);

                IwAxis2Placement transformAxis1 = rotationalAxis.Invert();
                transformAxis1 = transformAxis1.TransformAxis2Placement(contructionPlaneOrientation);

                // Because rotationalAxis is left at the identity, totalRotation carries the
                // rotation built in contructionPlaneOrientation.
                IwAxis2Placement totalRotation = transformAxis1.TransformAxis2Placement(rotationalAxis);

                AbstractTopologySelection save_selection = MeshObject.meshExecutive.CurrentSelection;
                MeshObject.meshExecutive.CurrentSelection = AbstractTopologySelection.CreateSelection(
                    MeshObject.meshExecutive, TopologyType.Face);
                MeshObject.meshExecutive.CurrentSelection.SelectAll();

                new TransformSelectedCmd(MeshObject.meshExecutive) { Transform = totalRotation, NodeTransformWithScale = MeshObject.NodePlacement }.Send();
                MeshObject.meshExecutive.CurrentSelection = save_selection;

                MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                    VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                    VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                    VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                    VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                    VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
                Global.RepaintAllViews();
            }

            // Set whether or not a rotation was applied, as long as a construction plane was
            // found.
            e.Handled = true;
        }

        public static RibbonCommand AlignToXAxisRibbonCmd
        {
            get
            {
                if (alignToXAxisRibbonCmd == null)
                    alignToXAxisRibbonCmd = new RibbonCommand("AlignToXAxisRibbonCmd", typeof(Ribbon),
                        CommandLabels.AlignToXAxis,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignXAxis_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignXAxis_24.png",
                        "Aligns the selection with the x-axis of the world coordinate system.");
                return alignToXAxisRibbonCmd;
            }
        }

        /// <summary>
        /// Turns the mesh so that the negative Z of MeshPlane points along world +X. The event is
        /// marked handled and the views repainted even when no mesh was edited, because AlignToAxis
        /// skips the work itself in that case. The other five axis handlers follow the same pattern
        /// with a different target vector.
        /// </summary>
        private static void AlignToXAxis(object sender, ExecutedRoutedEventArgs e)
        {
            AlignToAxis(Vector3D.UnitX);
            e.Handled = true;

            Global.RepaintAllViews();
        }

        public static RibbonCommand AlignToZAxisRibbonCmd
        {
            get
            {
                if (alignToZAxisRibbonCmd == null)
                    alignToZAxisRibbonCmd = new RibbonCommand("AlignToZAxisRibbonCmd", typeof(Ribbon),
                        CommandLabels.AlignToZAxis,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignZAxis_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignZAxis_24.png",
                        "Aligns the selection with the z-axis of the world coordinate system.");
                return alignToZAxisRibbonCmd;
            }
        }

        private static void AlignToZAxis(object sender, ExecutedRoutedEventArgs e)
        {
            AlignToAxis(Vector3D.UnitZ);
            e.Handled = true;

            Global.RepaintAllViews();
        }

        public static RibbonCommand AlignToYAxisRibbonCmd
        {
            get
            {
                if (alignToYAxisRibbonCmd == null)
                    alignToYAxisRibbonCmd = new RibbonCommand("AlignYAxisCommand", typeof(Ribbon),
                        CommandLabels.AlignToYAxis,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignYAxis_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignYAxis_24.png",
                        "Aligns the selection with the y-axis of the world coordinate system.");
                return alignToYAxisRibbonCmd;
            }
        }

        private static void AlignToYAxis(object sender, ExecutedRoutedEventArgs e)
        {
            AlignToAxis(Vector3D.UnitY);
            e.Handled = true;
            Global.RepaintAllViews();
        }

        public static RibbonCommand AlignToNegXAxisRibbonCmd
        {
            get
            {
                if (alignToNegXAxisRibbonCmd == null)
                    alignToNegXAxisRibbonCmd = new RibbonCommand("AlignToXNegAxisRibbonCmd", typeof(Ribbon),
                        CommandLabels.AlignToNegXAxis,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignXAxis_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignXAxis_24.png",
                        "Aligns the selection with the negative x-axis of the world coordinate system.");
                return alignToNegXAxisRibbonCmd;
            }
        }

        private static void AlignToNegXAxis(object sender, ExecutedRoutedEventArgs e)
        {
            // The negated unit vector turns the frame's negative Z toward world -X instead.
            AlignToAxis(-Vector3D.UnitX);
            e.Handled = true;
            Global.RepaintAllViews();
        }

        public static RibbonCommand AlignToNegZAxisRibbonCmd
        {
            get
            {
                if (alignToNegZAxisRibbonCmd == null)
                    alignToNegZAxisRibbonCmd = new RibbonCommand("AlignToNegZAxisRibbonCmd", typeof(Ribbon),
                        CommandLabels.AlignToNegZAxis,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignZAxis_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignZAxis_24.png",
                        "Aligns the selection with the negative z-axis of the world coordinate system.");
                return alignToNegZAxisRibbonCmd;
            }
        }

        private static void AlignToNegZAxis(object sender, ExecutedRoutedEventArgs e)
        {
            AlignToAxis(-Vector3D.UnitZ);
            e.Handled = true;
            Global.RepaintAllViews();
        }

        public static RibbonCommand MoveToOriginRibbonCmd
        {
            get
            {
                if (moveToOriginRibbonCmd == null)
                    moveToOriginRibbonCmd = new RibbonCommand("MoveToOriginRibbonCmd", typeof(Ribbon),
                        CommandLabels.MoveToOrigin,
                        "pack://application:,,,/Cyborg3D;component/Resources/moveToOrigin_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/moveToOrigin_32.png",
                        "Move the selection center to the world origin.");
                return moveToOriginRibbonCmd;
            }
        }

        /// <summary>
        /// Snaps the MeshPlane origin to the world origin through SnapToPoint, then repaints. The
        /// event is marked handled even if no mesh was edited.
        /// </summary>
        private static void MoveToOrigin(object sender, ExecutedRoutedEventArgs e)
        {
            SnapToPoint(Vector3D.Zero);

            e.Handled = true;
            Global.RepaintAllViews();
        }

        public static RibbonCommand AlignToNegYAxisRibbonCmd
        {
            get
            {
                if (alignToNegYAxisRibbonCmd == null)
                    alignToNegYAxisRibbonCmd = new RibbonCommand("AlignToNegYAxisRibbonCmd", typeof(Ribbon),
                        CommandLabels.AlignToNegYAxis,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignYAxis_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_AlignYAxis_24.png",
                        "Aligns the selection with the negative y-axis of the world coordinate system.");
                return alignToNegYAxisRibbonCmd;
            }
        }

        private static void AlignToNegYAxis(object sender, ExecutedRoutedEventArgs e)
        {
            AlignToAxis(-Vector3D.UnitY);
            e.Handled = true;
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Rotates the whole mesh about MeshPlane's origin so that the frame's negative Z axis
        /// lines up with the given world axis. The frame's negative Z, not its positive Z, is what
        /// gets aligned. The method invalidates mesh data but does not repaint, so each caller
        /// repaints after it.
        /// </summary>
        private static void AlignToAxis(IwVector3d axis)
        {
            if (MeshObject != null)
            {
                // The product of the frame's negative Z and the target axis serves as the rotation
                // axis. Its length falls to zero when the two already point the same way or
                // opposite ways.
                IwVector3d align_vector = -MeshPlane.ZAxis * axis;
                // The transform starts as the identity, so when the two directions already match,
                // the command is still sent but moves nothing.
                IwAxis2Placement rotationalAxis = IwAxis2Placement.Identity;

                // A squared length above 1e-24, meaning a length above 1e-12, is treated as a real
                // rotation axis. Anything shorter falls to the parallel or opposite case.
                if (align_vector.LengthSquared() > 1.0e-24)
                {
                    align_vector.Unitize();
                    double ang = align_vector.CCWAngleBetweenInDegrees(-MeshPlane.ZAxis, axis);
                    rotationalAxis.RotateAboutAxisAtPointDegrees(ang, MeshPlane.Origin, align_vector);
                }
                else if (axis.Dot(-MeshPlane.ZAxis) < (1.0e-12))
                {
                    // This branch handles directions pointing opposite ways, where the dot product
                    // is near -1. For example, a target of +Z with the frame's Z also at +Z gives
                    // a negative Z of -Z: the product is zero and the dot is -1, so the mesh turns
                    // 180 degrees about the frame's X axis and its negative Z ends up along +Z.
                    rotationalAxis.RotateAboutAxisAtPointDegrees(180, MeshPlane.Origin, MeshPlane.XAxis);
                }

                // As in the other transform handlers, MeshPlane has already been read above. Only
                // now is the selection swapped for all faces, and it is restored once the
                // transform has been sent.
                AbstractTopologySelection save_selection = MeshObject.meshExecutive.CurrentSelection;
                MeshObject.meshExecutive.CurrentSelection = AbstractTopologySelection.CreateSelection(
                    MeshObject.meshExecutive, TopologyType.Face);
                MeshObject.meshExecutive.CurrentSelection.SelectAll();

                new TransformSelectedCmd(MeshObject.meshExecutive) { NodeTransformWithScale = MeshObject.NodePlacement, Transform = rotationalAxis }.Send();
                MeshObject.meshExecutive.CurrentSelection = save_selection;

                // The full set of cached mesh data is invalidated here; the repaint is left to the
                // caller.
                MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                    VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                    VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                    VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                    VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                    VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
            }
        }

        #endregion

        #region Section Command

        /// <summary>
        /// The label is a literal rather than a resource string, and the images and tooltip are
        /// empty.
        /// </summary>
        public static RibbonCommand SectionRibbonCmd
        {
            get
            {
                if (sectionRibbonCmd == null)
                    sectionRibbonCmd = new RibbonCommand("SectionCommand", typeof(Ribbon),
                        "Get Cross Section",
                        "",
                        "",
                        "");
                return sectionRibbonCmd;
            }
        }

        /// <summary>
        /// Only pushes the section command mode; the cross-section work happens inside that mode.
        /// There is no null check, so the handler relies on CanExecuteMeshCmd.
        /// </summary>
        private static void SectionMesh(object sender, ExecutedRoutedEventArgs e)
        {
            MeshObject.CommandModeManager.PushCommandMode<VPGAMeshSectionCmdMode>();
        }

        #endregion

        #region Misc Commands

        public static RibbonCommand HideMeshFacesRibbonCmd
        {
            get
            {
                if (hideMeshFacesRibbonCmd == null)
                    hideMeshFacesRibbonCmd = new RibbonCommand("HideMeshFacesCommand", typeof(Ribbon),
                        CommandLabels.HideMeshFaces,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_HideSelection_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_HideSelection_24.png",
                        CommandStrings.UISubDMod_Tip_Hide);
                return hideMeshFacesRibbonCmd;
            }
        }

        /// <summary>
        /// Hides the currently selected faces through a topology command, then rebuilds all cached
        /// mesh data and repaints. If no mesh is edited, it returns before sending anything.
        /// </summary>
        private static void HideFacesOfMesh(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject == null)
                return;

            new TopoHideFacesMeshCmd(MeshObject.AbsExecutive).Send();
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
            Global.RepaintAllViews();
        }

        public static RibbonCommand UnHideAllMeshFacesRibbonCmd
        {
            get
            {
                if (unhideAllMeshFacesRibbonCmd == null)
                    unhideAllMeshFacesRibbonCmd = new RibbonCommand("UnHideAllMeshFacesRibbonCmd", typeof(Ribbon),
                        CommandLabels.UnHideAllMeshFaces,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_24.png",
                        CommandStrings.UISubDMod_Tip_UnHide);
                return unhideAllMeshFacesRibbonCmd;
            }
        }

        /// <summary>
        /// Makes every hidden face of the edited mesh visible again. It needs no selection and is
        /// gated only on an edited mesh.
        /// </summary>
        private static void UnHideAllFacesOfMesh(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject == null)
                return;

            // This command is built on meshExecutive, while the hide command above uses
            // AbsExecutive.
            new TopoUnHideAllMeshFacesCmd(MeshObject.meshExecutive).Send();
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
            Global.RepaintAllViews();
        }

        public static RibbonCommand IncreaseQuadWrapLevelsRibbonCmd
        {
            get
            {
                if (increaseQuadWrapLevelsRibbonCmd == null)
                    increaseQuadWrapLevelsRibbonCmd = new RibbonCommand("HideMeshFacesCommand", typeof(Ribbon),
                        CommandLabels.IncreaesQuadWrapLevels,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_HideSelection_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_HideSelection_24.png",
                        CommandStrings.UISubDMod_Tip_IncreaseQuadWrapLevels);
                return increaseQuadWrapLevelsRibbonCmd;
            }
        }

        /// <summary>
        /// Sends the command that raises the quad wrap level on the edited mesh, then invalidates
        /// the full set of mesh data and repaints. Its binding requires a selection, so it works
        /// from the selected elements.
        /// </summary>
        private static void IncreaseQuadWrapLevels(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject == null)
                return;

            new IncreaseQuadWrapLevelCmd(MeshObject.AbsExecutive).Send();
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.Vertices | VPGAGraphManager.ValidationTypes.VertexCount |
                VPGAGraphManager.ValidationTypes.VertexNormals | VPGAGraphManager.ValidationTypes.FaceNormals |
                VPGAGraphManager.ValidationTypes.FaceCount | VPGAGraphManager.ValidationTypes.PolyVertPoint |
                VPGAGraphManager.ValidationTypes.BoundingBox | VPGAGraphManager.ValidationTypes.TexCoordComputationRequired |
                VPGAGraphManager.ValidationTypes.Material | VPGAGraphManager.ValidationTypes.CGMPolyMesh |
                VPGAGraphManager.ValidationTypes.FaceFlagsData | VPGAGraphManager.ValidationTypes.FaceNormalDisplays);
            Global.RepaintAllViews();
        }

        public static RibbonCommand ClearQuadWrapLevelsRibbonCmd
        {
            get
            {
                if (clearQuadWrapLevelsRibbonCmd == null)
                    clearQuadWrapLevelsRibbonCmd = new RibbonCommand("ClearQuadWrapLevelsRibbonCmd", typeof(Ribbon),
                        CommandLabels.ClearQuadWrapLevels,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_24.png",
                        CommandStrings.UISubDMod_Tip_ClearQuadWrapLevels);
                return clearQuadWrapLevelsRibbonCmd;
            }
        }

        /// <summary>
        /// Sends the command that clears quad wrap levels. It needs only an edited mesh, not a
        /// selection.
        /// </summary>
        private static void ClearQuadWrapLevels(object sender, ExecutedRoutedEventArgs e)
        {
            if (MeshObject == null)
                return;

            new ClearQuadWrapLevelCmd(MeshObject.meshExecutive).Send();
            // Only face flag data is marked stale here, unlike the full set invalidated by
            // IncreaseQuadWrapLevels. Geometry, normals and bounding box keep their cached values.
            MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.FaceFlagsData);
            Global.RepaintAllViews();
        }

        #endregion
    }
}
