/*
 * Extends the open (lamina) boundary edges of the control mesh by a distance. ExecuteInternal
 * gathers lamina edges from the current face or edge selection and groups them by vertex
 * adjacency. For each group it computes per-vertex moves and runs one IwExtendLaminaEdgesPMO on
 * SubDExec.ControlMesh. The commands are kept in m_ExtendEdgesCmds so UndoInternal can undo them
 * in reverse order. The new bottom edges become the next selection and are passed to snapping.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Tolerance;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Pmo.Polymodeler;
using Teltazo.SolidsSharp.Pmo.Topology;
using System.Collections.Generic;


namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoExtendCmd : InteractiveCommand
    {
        /// <summary>
        /// Holds one extend command per edge group from the latest execution; it is rebuilt on each
        /// execution and walked backwards by UndoInternal.
        /// </summary>
        IwTArray<IwExtendLaminaEdgesPMO> m_ExtendEdgesCmds = new IwTArray<IwExtendLaminaEdgesPMO>();

        /// <summary>
        /// When set, this replaces the selected edges as input, but only while the current
        /// selection is an edge selection; it also causes newEdgeSelection to be created and
        /// filled.
        /// </summary>
        [NonSerialized] public IwTArray<IwPolyEdge> edgesToExtend;
        /// <summary>
        /// Recreated on each execution that uses edgesToExtend and given every new bottom edge, so
        /// it reflects only the latest run.
        /// </summary>
        [NonSerialized] public IwTArray<IwPolyEdge> newEdgeSelection;
        IwTArray<IwPolyEdge> m_newEndEdges;

        [DistanceParam(DistanceUnits.UNIVERSAL, Title = "Extension Distance", Default = 100.0, Inc = 1.0), DialogDefaultable]
        public virtual Distance ExtensionDistance { get { return this.GetValue<Distance>(); } set { this.SetValue(value); } }

        [Param(Title = "Magnitude Type", Default = IwMagnitudeType.AREA_RATIO), DialogDefaultable]
        public virtual IwMagnitudeType MagnitudeType { get { return this.GetValue<IwMagnitudeType>(); } set { this.SetValue(value); } }

        [Param(Title = "Extension Type", Default = IwExtensionType.ExtendCurvature), DialogDefaultable]
        public virtual IwExtensionType ExtensionType { get { return this.GetValue<IwExtensionType>(); } set { this.SetValue(value); } }

        /// <summary>
        /// Starts at a sentinel that ExecuteInternal checks for: the first execution stores the
        /// summed group movement, and later ones store ExtensionDistance in universal units.
        /// </summary>
        [NonSerialized]
        public double InitialExtendDistance = -1.7976931348623158e+307;

        public TopoExtendCmd(AbstractExecutive executive) : base(executive)
        {
        }
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                #region code
                if (disposing)
                {
                    if(m_ExtendEdgesCmds != null)
                    {
                        m_ExtendEdgesCmds.DisposeContents<IwExtendLaminaEdgesPMO>();
                        m_ExtendEdgesCmds.Dispose();
                    }
                    
                    if(edgesToExtend != null)
                        edgesToExtend.Dispose();
                    
                    if (newEdgeSelection != null)
                        newEdgeSelection.Dispose();

                    if (m_newEndEdges != null)
                        m_newEndEdges.Dispose();
                }

                base.Dispose(disposing);
                #endregion
            }

        }
        public override AbstractSubObjectCommand Copy()
        {
            // Only the three dialog parameters are carried over; edge lists, recorded commands and
            // InitialExtendDistance start fresh in the copy.
            return new TopoExtendCmd(this.SubDExec)
            {
                ExtensionDistance = this.ExtensionDistance,
                MagnitudeType = this.MagnitudeType,
                ExtensionType = this.ExtensionType
            };
        }
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
            PolyFaceSelection faceSelection = this.SubDExec.CurrentSelection as PolyFaceSelection;

            IwTArray<IwPolyEdge> edgesToMove = new IwTArray<IwPolyEdge>();
            // From a face selection, only the lamina edges of the selected faces are taken, and
            // edges inside the selected face set are skipped.
            if (faceSelection != null)
            {
                IwTArray<IwPolyFace> selectedFaces = faceSelection.GetSelectedFaces();
                IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
                foreach (var f in selectedFaces)
                {
                    f.GetPolyEdges(faceEdges);
                    foreach (var e in faceEdges)
                    {
                        if (e.IsLamina())
                            edgesToMove.AddUnique(e);
                    }
                }
            }

            PolyEdgeSelection edgeSelection = this.SubDExec.CurrentSelection as PolyEdgeSelection;
            if (edgeSelection != null)
            {
                IwTArray<IwPolyEdge> selectedEdges = edgeSelection.GetSelectedEdges(false); // non-lamina selection

                // edgesToExtend overrides the user's edge list, but this branch still runs only
                // when the current selection is an edge selection.
                if (edgesToExtend != null)
                {
                    newEdgeSelection = new IwTArray<IwPolyEdge>();
                    selectedEdges = edgesToExtend;
                }

                // A lamina edge is used directly, and a wire edge contributes its Radial partner
                // when that partner is lamina; edges matching neither case are dropped.
                foreach (var e in selectedEdges)
                {
                    if (e.IsLamina())
                        edgesToMove.AddUnique(e);
                    else if (e.IsWire() && e.Radial != null && e.Radial.IsLamina())
                        edgesToMove.AddUnique(e.Radial);
                }
            }

            // Each adjacency group is later extended by its own command, so separate boundary runs
            // get separate commands.
            IwTGroups<IwPolyEdge> laminaEdgeGroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(edgesToMove, IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);

            // Only ExtendOutward selects outward movement; ExtendTangent and any other value,
            // including the default ExtendCurvature, leave ExtendTangent.
            IwMovementType movementType = IwMovementType.ExtendTangent;
            if (this.ExtensionType == IwExtensionType.ExtendOutward)
                movementType = IwMovementType.ExtendOutward;
            if (this.ExtensionType == IwExtensionType.ExtendTangent)
                movementType = IwMovementType.ExtendTangent;

            IwVertexMovementDescription movementDescription = new IwVertexMovementDescription(movementType);
            // One description is shared by all groups, and its distance is the ExtensionDistance
            // parameter converted to universal units.
            movementDescription.FirstMovementDistance = this.ExtensionDistance.InUniversal();
            movementDescription.MagnitudeType = MagnitudeType;

            Dictionary<IwPolyVertex, IwVector3d> movementData = new Dictionary<IwPolyVertex, IwVector3d>();

            IwTArray<IwPolyEdge> edgesPerGroup = new IwTArray<IwPolyEdge>();

            double totalExtendDistance = 0.0;

            // Commands from a previous execution are disposed and replaced, so undo only sees this
            // run's groups.
            m_ExtendEdgesCmds.DisposeContents<IwExtendLaminaEdgesPMO>();
            m_ExtendEdgesCmds.Dispose();
            m_ExtendEdgesCmds = new IwTArray<IwExtendLaminaEdgesPMO>();

            for (int groupIndex = 0; groupIndex < laminaEdgeGroups.Size; groupIndex++)
            {
                // movementData is reused across groups and must be cleared, or moves from an
                // earlier group would reach the next command.
                movementData.Clear();

                IwPolyModelerFunctions.ComputeEdgeGroupVertexMoves(groupIndex, laminaEdgeGroups, movementDescription, movementData);

                // PreviousFirstMovement, as left by ComputeEdgeGroupVertexMoves, is summed over
                // groups (two groups reporting 100 each give 200), and CleanUpNoise is applied to
                // the running sum.
                totalExtendDistance += movementDescription.PreviousFirstMovement;
                totalExtendDistance = IwMath.CleanUpNoise(totalExtendDistance);

                laminaEdgeGroups.GetObjectsInGroup(groupIndex, edgesPerGroup);

                // edgesPerGroup and movementData are reused buffers, refilled for each group just
                // before the command is built from them.
                IwExtendLaminaEdgesPMO extendEdgesCmd = new IwExtendLaminaEdgesPMO(edgesPerGroup, movementData);
                extendEdgesCmd.ExecuteCommand(this.SubDExec.ControlMesh);

                newEdges.Append(extendEdgesCmd.NewBottomEdges);

                m_ExtendEdgesCmds.Add(extendEdgesCmd);
            }

            if (InitialExtendDistance == -1.7976931348623158e+307)
                InitialExtendDistance = totalExtendDistance;
            else
                InitialExtendDistance = this.ExtensionDistance.InUniversal();

            Dictionary<IwPolyVertex, IwVector3d> verticesToSnap = new Dictionary<IwPolyVertex, IwVector3d>();

            // Add to vertices collection
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

            if (newEdges.Size > 0)
            {
                PolyEdgeSelection selection = new PolyEdgeSelection(this.SubDExec);
                foreach (IwPolyEdge edge in newEdges)
                {
                    if (newEdgeSelection != null)
                        newEdgeSelection.Add(edge);
                    selection.Add(edge);

                    // New edge vertices are marked as constrained only when the executive is
                    // constrained and also has reference geometry.
                    if (this.SubDExec.IsConstrainedToReferenceGeometry && this.SubDExec.ReferenceGeometry != null)
                    {
                        edge.StartVertex.IsConstrainedToReference = true;
                        edge.EndVertex.IsConstrainedToReference = true;
                    }

                    // Consecutive new edges can share a vertex, and Dictionary.Add throws on a
                    // duplicate key, so each vertex is inserted once with a zero vector.
                    if (!verticesToSnap.ContainsKey(edge.StartVertex))
                        verticesToSnap.Add(edge.StartVertex, IwVector3d.Zero);

                    if (!verticesToSnap.ContainsKey(edge.EndVertex))
                        verticesToSnap.Add(edge.EndVertex, IwVector3d.Zero);
                }

                // NewSelection is set only when new edges exist; otherwise the result carries no
                // new selection.
                result.NewSelection = selection;
            }

            // Snapping is called even when verticesToSnap is empty.
            this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(verticesToSnap);

            // Topology and all tessellation are invalidated because new edges were added to the
            // control mesh.
            this.SubDExec.Invalidate(ValidationTypes.Topology);
            this.SubDExec.Invalidate(ValidationTypes.ALL_TESSELLATION);

            return result;
        }
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Groups are undone last to first, the reverse of their execution order, so each undo
            // sees the mesh state its own command produced.
            for (int i = m_ExtendEdgesCmds.Size - 1; i >= 0; --i)
                m_ExtendEdgesCmds[i].Undo(this.SubDExec.ControlMesh);

            return GeomOperationTypes.ForceFullUpdate;
        }
        public override string GetName()
        {
            return VPGASubObjectCommands.Resources.Strings.CommandLabels.Extend;
        }
    }

}
