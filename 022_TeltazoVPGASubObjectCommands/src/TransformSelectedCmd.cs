/*
 * Moves, rotates or scales the vertices picked in the current sub-object selection of whichever
 * SubD, sketch or mesh editor the command was built on, using Transform and Scale. ExecuteInternal
 * turns the weighted selected vertices into a movement per vertex and runs a move operation that
 * it stores. UndoInternal, UpdateInPlace and Dispose later work on that same stored operation.
 * UpdateInPlace first reverses the stored movement, then recomputes it from the current
 * properties, so repeated edits during one interaction do not add up. Consecutive pure transforms
 * can be merged into a single command, which composes their placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.VPGAGraphManager;
using VPGAContainer.ViewModels.Nodes;

using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// This command is for applying both transformations and
    /// scaling (via scaling factors) to a set of vertices.
    /// </summary>
    [Serializable()]
    public class TransformSelectedCmd : InteractiveCommand
    {
        #region Properties
        public bool SoftSelectionEnabled { get; set; }
        public Single SoftSelectionRings { get; set; }
        /// <summary>
        /// Passed to every movement computation for SubD, sketch and mesh, and used as the frame
        /// for the per-group selection centers in ComputeVertexMoveForSubD.
        /// </summary>
        public IwAxis2Placement NodeTransformWithScale { get; set; }
        public IwAxis2Placement Transform { get; set; }
        /// <summary>
        /// Only the SubD computations use this placement; the sketch and mesh paths never read it.
        /// </summary>
        public IwAxis2Placement InstanceOrMirrorTransform { get; set; }
        /// <summary>
        /// A zero-length Scale means "no scale" and selects the pure transform path. (1,1,1) also
        /// counts as no scale in the SubD checks.
        /// </summary>
        public IwVector3d Scale { get; set; }
      /// <summary>
      /// This property is needed in order to
      /// enable constrained transformation of vertices.
      /// </summary>
        public bool ConstrainedMove { get; set; }
        /// <summary>
        /// When true, a SubD edge or face selection is split into adjacent groups, and each group
        /// is scaled about its own center rather than about one shared center.
        /// </summary>
        public bool ScaleByGroups { get; set; }
        /// <summary>
        /// When the command executes, it finds all the selected vertices
        /// and creates a vertex move operation (see IwMoveVerticesPMO.cs).
        /// </summary>
        protected IwMoveVerticesPMO MoveOperation { get; set; }

        /// <summary>
        /// Built only when a sketch editor is present; UndoInternal, UpdateInPlace and
        /// MergePreviousCommandIntoThisCommand test it for null to find out which path ran.
        /// </summary>
        protected IwMoveVerticesSKO SketchMoveOperation { get; set; }

        protected IwMoveVerticesMO MeshMoveOperation { get; set; }
    
      /// <summary>
      /// When true, the per-group scaling path is forced for non-vertex SubD selections, even when
      /// Scale is (1,1,1) or zero.
      /// </summary>
      public bool HaveScale { get; set; }
        #endregion

        #region Functions
        public TransformSelectedCmd(AbstractExecutive executive)
            : base(executive)
        {

        }

        protected override void Dispose(bool disposing)
        {
            // The guard makes repeated Dispose calls do nothing. The stored operations are
            // released only on the explicit (disposing == true) path.
            if(!disposed)
            {
                if(disposing)
                {
                    if(MoveOperation != default(IwMoveVerticesPMO))
                        MoveOperation.Dispose();

                    if(SketchMoveOperation != default(IwMoveVerticesSKO))
                        SketchMoveOperation.Dispose();

                    if(MeshMoveOperation != default(IwMoveVerticesMO))
                        MeshMoveOperation.Dispose();
                }

                // The base class is called inside the guard, so it is also reached only once.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// This command is very different from the other commands
        /// in this directory in that it actually transforms the vertices
        /// for which they are selected instead of transforming the entire
        /// SubDMesh.
        /// </summary>
        /// <returns>
        /// The movements of the selected control cage vertices.
        /// </returns>
        private Dictionary<IwPolyEdge, IwVector3d> ComputeVertexMoveForSubD()
        {
            bool performScaling = false;

            // Scaling is detected when some component of Scale differs from 1 by more than 1e-12.
            // For example, (2,1,1) turns scaling on, (1,1,1) does not, and (0,0,0) is skipped by
            // the length test.
            if (Scale.Length() > 0)
            {
                if (Math.Abs(Scale.x - 1) > 1e-12 ||
                   Math.Abs(Scale.y - 1) > 1e-12 ||
                   Math.Abs(Scale.z - 1) > 1e-12)
                {
                    performScaling = true;
                }
            }

            if (HaveScale)
                performScaling = true;

            Dictionary<IwPolyEdge, IwVector3d> thisOperation = default(Dictionary<IwPolyEdge, IwVector3d>);

            // Scaling a vertex selection goes to the else branch and is scaled about Transform.
            // Edge and face selections instead get an anchor at the center of each group.
            if (performScaling && !(SubDExec.CurrentSelection is PolyVertexSelection))
            {
                PolyFaceSelection polyFaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
                PolyEdgeSelection polyEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;

                IwTArray<Dictionary<IwPolyEdge, IwVector3d>> groupMoves = new IwTArray<Dictionary<IwPolyEdge, IwVector3d>>();

                // Both casts are tested separately. For a selection that is neither edges nor
                // faces, no groups are produced, and the assertion below fires.
                if (polyEdgeSelection != default(PolyEdgeSelection))
                {
                    IwTArray<IwPolyEdge> polyEdges = polyEdgeSelection.GetSelectedEdges();
                    IwTGroups<IwPolyEdge> edgeGroups = default(IwTGroups<IwPolyEdge>);

                    if (ScaleByGroups)
                        edgeGroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(polyEdges, IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
                    else
                    {
                        // Without ScaleByGroups, all selected edges go into a single group, so
                        // there is one center for the whole selection.
                        edgeGroups = new IwTGroups<IwPolyEdge>();
                        edgeGroups.NewGroup();

                        foreach (IwPolyEdge pe in polyEdges)
                            edgeGroups.AddObjectToCurrentGroup(pe);
                    }

                    for (int iGroup = 0; iGroup < edgeGroups.Size; iGroup++)
                    {
                        IwTArray<IwPolyEdge> edgesInGroup = new IwTArray<IwPolyEdge>();
                        edgeGroups.GetObjectsInGroup(iGroup, edgesInGroup);

                        // The live selection is temporarily narrowed to this group, because
                        // GetSelectionCenter and SubDExec.CurrentSelection.GetWeightedPolyVertices
                        // both read it. Without this step, every group would get the center and
                        // vertices of the full selection.
                        polyEdgeSelection.Clear();
                        int pr;
                        IwVector3d borderNormal, center;
                        IwAxis2Placement anchorXForm;
                        Dictionary<IwPolyEdge, IwVector3d> wMove;

                        foreach (IwPolyEdge pe in edgesInGroup)
                            polyEdgeSelection.Add(pe);

                        center = polyEdgeSelection.GetSelectionCenter(NodeTransformWithScale, out pr, out borderNormal);
                        IwTArray<WeightedPolyVertex> weightedVerts = SubDExec.CurrentSelection.GetWeightedPolyVertices();

                        anchorXForm = new IwAxis2Placement(false);
                        // The anchor sits at the group center but keeps Transform's X and Y axes,
                        // so each group scales about its own middle and keeps the shared
                        // orientation.
                        anchorXForm.SetCanonical(center, Transform.XAxis, Transform.YAxis);

                        wMove = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromScale(weightedVerts,
                            Scale, anchorXForm, InstanceOrMirrorTransform, NodeTransformWithScale);

                        groupMoves.Add(wMove);
                    }

                    // Restores the user's full edge selection after the per-group pass, so later
                    // reads of CurrentSelection see the original edges again.
                    polyEdgeSelection.Clear();

                    foreach (IwPolyEdge pe in polyEdges)
                        polyEdgeSelection.Add(pe);
                }

                if (polyFaceSelection != default(PolyFaceSelection))
                {
                    IwTArray<IwPolyFace> pf = polyFaceSelection.GetSelectedFaces();
                    IwTGroups<IwPolyFace> faceGroups = new IwTGroups<IwPolyFace>();

                    // In this branch GetAdjacentFaceGroups fills the faceGroups passed in. In the
                    // edge branch, by contrast, the groups come back as a return value.
                    if (ScaleByGroups)
                        IwPolyModelerFunctions.GetAdjacentFaceGroups(pf, IwPolyFaceGroupingType.EdgeGrouping, faceGroups);
                    else
                    {
                        faceGroups.NewGroup();

                        foreach (IwPolyFace p in pf)
                            faceGroups.AddObjectToCurrentGroup(p);
                    }

                    for (int iGroup = 0; iGroup < faceGroups.Size; iGroup++)
                    {
                        IwTArray<IwPolyFace> facesInGroup = new IwTArray<IwPolyFace>();
                        faceGroups.GetObjectsInGroup(iGroup, facesInGroup);

                        // The same narrowing applies as for edges: only the faces of this group
                        // are selected while its center and weighted vertices are read.
                        polyFaceSelection.Clear();
                        int pr;
                        IwVector3d borderNormal, center;
                        IwAxis2Placement anchorXForm;
                        Dictionary<IwPolyEdge, IwVector3d> wMove;

                        foreach (IwPolyFace p in facesInGroup)
                            polyFaceSelection.Add(p);

                        center = polyFaceSelection.GetSelectionCenter(NodeTransformWithScale, out pr, out borderNormal);
                        IwTArray<WeightedPolyVertex> weightedVerts = SubDExec.CurrentSelection.GetWeightedPolyVertices();

                        anchorXForm = new IwAxis2Placement(false);
                        anchorXForm.SetCanonical(center, Transform.XAxis, Transform.YAxis);

                        wMove = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromScale(weightedVerts,
                            Scale, anchorXForm, new IwAxis2Placement(false),
                            NodeTransformWithScale);

                        groupMoves.Add(wMove);
                    }

                    // Puts every originally selected face back once all groups have been
                    // processed.
                    polyFaceSelection.Clear();

                    foreach (IwPolyFace p in pf)
                        polyFaceSelection.Add(p);
                }

                // A single group's movement map is used as it is; two or more maps are merged by
                // CombineVertexMoves. If no group was produced, the assertion fires and the method
                // returns null.
                if (groupMoves.Size > 0)
                {
                    if (groupMoves.Size == 1)
                        thisOperation = groupMoves[0];
                    else
                        thisOperation = IwPolyModelerFunctions.CombineVertexMoves(groupMoves);
                }
                else
                    IwAssert.Fails();
            }
            else
            {
                // We have some selection and we want to move it
                // either with a scale or a transformation

                IwTArray<WeightedPolyVertex> weightedVerts = SubDExec.CurrentSelection.GetWeightedPolyVertices();

                // This branch compares Scale with exact equality, unlike the 1e-12 tolerance
                // above. A vertex selection with Scale (2,2,2) is scaled about Transform; with
                // (1,1,1) or (0,0,0), only Transform is applied.
                if (Scale.Length() > 0)
                {
                    if (Scale.x != 1 || Scale.y != 1 || Scale.z != 1)
                        thisOperation = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromScale(weightedVerts,
                            Scale, Transform, InstanceOrMirrorTransform,
                            NodeTransformWithScale);
                    else
                        thisOperation = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromTransform(weightedVerts,
                            Transform, InstanceOrMirrorTransform, NodeTransformWithScale);
                }
                else
                    thisOperation = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromTransform(weightedVerts,
                        Transform, InstanceOrMirrorTransform, NodeTransformWithScale);
            }

            return thisOperation;
        }

        /// <returns>
        /// A command that indicates both control cage and subd surface updates.
        /// </returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if(SubDExec != default(SubDEditor))
            {
                // The movement map is computed before the operation is built, and the same map is
                // then handed to the snapping step.
                Dictionary<IwPolyEdge, IwVector3d> thisOperation = ComputeVertexMoveForSubD();
                
                // The operation is kept in MoveOperation, so that UndoInternal, UpdateInPlace,
                // merging and Dispose can reach it later.
                MoveOperation = new IwMoveVerticesPMO(thisOperation, ConstrainedMove);
                MoveOperation.ExecuteCommand(SubDExec.ControlMesh);

                // After the move, vertices are snapped when reference geometry, symmetry or a
                // constraint brep is active, so the snap works on the positions just moved.
                if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry ||
                    (SubDExec.ConstraintBrep != null))
                    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(thisOperation);
            }

            // Each editor is checked on its own; every editor that is present gets its selection
            // moved in this call.
            if (SketchExec != default(SketchEditor))
            {
                IwTArray<WeightedSketchVertex> weightedVerts = SketchExec.CurrentSelection.GetWeightedSketchVertices();
                Dictionary<IwSketchVertex, IwVector3d> thisOperation = default(Dictionary<IwSketchVertex, IwVector3d>);

                if (Scale.Length() > 0)
                {
                    // Scaling is used only when Scale.IsUnitizedVector() is false; otherwise only
                    // Transform is applied to the sketch vertices.
                    if (!Scale.IsUnitizedVector())
                        thisOperation = IwSketchingOperation.ComputeWeightedVertexMovementsFromScale(
                            weightedVerts, Scale, Transform, NodeTransformWithScale);
                    else
                        thisOperation = IwSketchingOperation.ComputeWeightedVertexMovementsFromTransform(
                            weightedVerts, Transform, NodeTransformWithScale);
                }
                else
                    thisOperation = IwSketchingOperation.ComputeWeightedVertexMovementsFromTransform(
                        weightedVerts, Transform, NodeTransformWithScale);

                SketchMoveOperation = new IwMoveVerticesSKO(thisOperation);
                SketchMoveOperation.ExecuteCommand(SketchExec.Sketch);
                // Curves are rebuilt after the sketch vertices move, so the sketch geometry
                // follows the new vertex positions.
                SketchExec.Sketch.UpdateCurves();
            }

            if (MeshExec != default(MeshEditor))
            {
                IwTArray<WeightedMeshVertex> weightedVerts = ((AbstractMeshSelection)MeshExec.CurrentSelection).GetWeightedMeshVertices();
                IwTArray<KeyValuePair<int, IwVector3d>> thisOperation = default(IwTArray<KeyValuePair<int, IwVector3d>>);
                IwTArray<KeyValuePair<int, IwVector3d>> normalMove = default(IwTArray<KeyValuePair<int, IwVector3d>>);

                // A near-zero Scale (squared length below 1e-12) is replaced by (1,1,1), so the
                // combined scale-and-transform call does not collapse the vertices. Because the
                // property itself is overwritten, later calls such as UpdateInPlace,
                // CanMergeWithPreviousCommand and WriteScript see (1,1,1) instead of zero.
                if (Scale.LengthSquared() < 1e-12)
                    Scale = new IwVector3d(1, 1, 1);

                thisOperation = IwMeshOperation.ComputeWeightedVertexMovementsFromScaleTransform(weightedVerts,
                    Scale, Transform, NodeTransformWithScale);

                // Normal movements are computed from the same weighted vertices, and stored in the
                // operation together with the position moves.
                normalMove = IwMeshOperation.ComputeNormalMovementsFromScaleTransform(weightedVerts, MeshExec.Mesh,
                    Scale, Transform, NodeTransformWithScale);

                MeshMoveOperation = new IwMoveVerticesMO(thisOperation, normalMove);
                MeshMoveOperation.ExecuteCommand(MeshExec.Mesh);
            }

            ((Node)AbsExec).Invalidate(ValidationTypes.Revalidation);
            
            // The reported result flags both control cage and geometry changes, whichever editor
            // actually ran.
            return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry);
        }

        /// <summary>
        /// Each operation that ExecuteInternal stored is reversed on its own editor's geometry. The
        /// matching editor is dereferenced, so it must still be set.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (MoveOperation != default(IwMoveVerticesPMO))
                MoveOperation.Undo(SubDExec.ControlMesh);

            if (SketchMoveOperation != default(IwMoveVerticesSKO))
                SketchMoveOperation.Undo(SketchExec.Sketch);

            if (MeshMoveOperation != default(IwMoveVerticesMO))
                MeshMoveOperation.Undo(MeshExec.Mesh);

            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            if (MoveOperation != default(IwMoveVerticesPMO))
            {
                // The previous movement is reversed first, so the vertices are back in place
                // before the recomputed movements are stored and applied.
                MoveOperation.UndoVertexMovement(SubDExec.ControlMesh);
                Dictionary<IwPolyEdge, IwVector3d> thisOperation = ComputeVertexMoveForSubD();

                // The stored operation is reused by swapping in the new movement map, so undo
                // still refers to this same object.
                MoveOperation.m_vertexMovements = thisOperation;
                MoveOperation.Update(SubDExec.ControlMesh);

                if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry ||
                     (SubDExec.ConstraintBrep != null))
                    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(thisOperation);
            }

            if (SketchMoveOperation != null)
            {
                SketchMoveOperation.UndoVertexMovement(SketchExec.Sketch);
                IwTArray<WeightedSketchVertex> weightedVerts = SketchExec.CurrentSelection.GetWeightedSketchVertices();
                Dictionary<IwSketchVertex, IwVector3d> thisOperation = default(Dictionary<IwSketchVertex, IwVector3d>);
                if (Scale.Length() > 0)
                {
                    if (!Scale.IsUnitizedVector())
                        thisOperation = IwSketchingOperation.ComputeWeightedVertexMovementsFromScale(
                            weightedVerts, Scale, Transform, NodeTransformWithScale);
                    else
                        thisOperation = IwSketchingOperation.ComputeWeightedVertexMovementsFromTransform(
                            weightedVerts, Transform, NodeTransformWithScale);
                }
                else
                    thisOperation = IwSketchingOperation.ComputeWeightedVertexMovementsFromTransform(
                        weightedVerts, Transform, NodeTransformWithScale);

                SketchMoveOperation.m_vertexMovements = thisOperation;
                SketchMoveOperation.Update(SketchExec.Sketch);
            }

            if (MeshMoveOperation != null)
            {
                MeshMoveOperation.UndoVertexMovement(MeshExec.Mesh);
                // The mesh path here uses plain vertex IDs and the unweighted movement functions,
                // and it leaves the normal movements from ExecuteInternal unchanged.
                IwTArray<int> vIds = ((AbstractMeshSelection)MeshExec.CurrentSelection).GetVertexIDs();
                IwTArray<KeyValuePair<int, IwVector3d>> thisOperation = default(IwTArray<KeyValuePair<int, IwVector3d>>);

                if (Scale.Length() > 0)
                {
                    if (!Scale.IsUnitizedVector())
                        thisOperation = IwMeshOperation.ComputeVertexMovementsFromScale(
                            MeshExec.Mesh, vIds, Scale, Transform, NodeTransformWithScale);
                    else
                        thisOperation = IwMeshOperation.ComputeVertexMovementsFromTransform(
                            MeshExec.Mesh, vIds, Transform, NodeTransformWithScale);
                }
                else
                    thisOperation = IwMeshOperation.ComputeVertexMovementsFromTransform(
                        MeshExec.Mesh, vIds, Transform, NodeTransformWithScale);

                MeshMoveOperation.m_vertexMovements = thisOperation;
                MeshMoveOperation.Update(MeshExec.Mesh);
            }

            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        public override string GetName()
        {
            return CommandLabels.TransformSelected;
        }

        public override bool IsGeometricOnly
        {
            get
            {
                return true;
            }
        }

        protected override bool CanUpdateInPlace()
        {
            return true;
        }

        public override AbstractSubObjectCommand Copy()
        {
            // Only Transform and Scale are copied; all other properties of the copy keep their
            // defaults. A command built only on a mesh editor yields null.
            if (SubDExec != default(SubDEditor))
                return new TransformSelectedCmd(SubDExec) { Transform = this.Transform, Scale = this.Scale };
            else if (SketchExec != default(SketchEditor))
                return new TransformSelectedCmd(SketchExec) { Transform = this.Transform, Scale = this.Scale };

            return default(TransformSelectedCmd);
        }

        /// <summary>
        /// This function only returns true if the new command was a move operation
        /// as only these may be merged.
        /// </summary>
        public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
        {
            // Both the exact runtime type and the class name must match, so a subclass never
            // merges, even with another instance of its own type.
            if (previousCmd.GetType() != GetType())
                return false;

            if (GetType().Name != "TransformSelectedCmd")
                return false;

            TransformSelectedCmd thisCmd = previousCmd as TransformSelectedCmd;

            // Merging is allowed only when both commands have a zero-length Scale. For example,
            // (0,0,0) with (0,0,0) merges, while (1,1,1) on either side does not.
            if (thisCmd.Scale.Length() > 0 && Scale.Length() > 0)
                return false;

            if (thisCmd.Scale.Length() > 0 || Scale.Length() > 0)
                return false;

            return true;
        }

        public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
        {
            TransformSelectedCmd thisCmd = previousCmd as TransformSelectedCmd;

            if (thisCmd == default(TransformSelectedCmd))
                IwAssert.Fails();

            // When both commands carry a scale, Scale becomes Scale.Multiply of the two, and the
            // transforms are left unchanged.
            if (Scale.Length() > 0 && thisCmd.Scale.Length() > 0)
            {
                Scale = Scale.Multiply(thisCmd.Scale);
                return;
            }

            // The earlier command's placement transforms this command's Transform, so the merged
            // Transform covers both steps.
            IwAxis2Placement newPlacement = thisCmd.Transform.TransformAxis2Placement(Transform);
            Transform = newPlacement;

            // Only the first stored operation found, in the order SubD, sketch, mesh, calls
            // SwapMoveUndo with the earlier command's matching operation. If none is stored, the
            // assertion fires.
            if (MoveOperation != default(IwMoveVerticesPMO))
            {
                MoveOperation.SwapMoveUndo(thisCmd.MoveOperation);
                return;
            }

            if (SketchMoveOperation != null)
            {
                SketchMoveOperation.SwapMoveUndo(thisCmd.SketchMoveOperation);
                return;
            }

            if (MeshMoveOperation != null)
            {
                MeshMoveOperation.SwapMoveUndo(thisCmd.MeshMoveOperation);
                return;
            }

            IwAssert.Fails();
        }

        public override void WriteScript(ScriptBuilder sb)
        {
            WriteScriptStart(sb);

            // Only Transform and Scale are written to the script, placed between the shared start
            // and end sections.
            sb.AppendLine("newCommand.Transform = ");
            sb.AppendAxis2Placement(Transform);
            sb.AppendVector3d("newCommand.Scale", Scale);

            WriteScriptEnd(sb);
        }

        #endregion
    }
}
