/*
 * Offsets faces of the SubD control mesh to thicken them into a solid. It uses the selected faces,
 * or every face when nothing is selected. ExecuteInternal first records tweak undo data and
 * prepares constraints, then splits the faces into edge-connected groups. It builds a movement
 * description and computes an offset vector per edge, then hands the groups and moves to a thicken
 * operator. Afterwards it feeds the copied faces to the level-of-detail or reference-mesh tweaker
 * and releases the operator's intermediate arrays. It then snaps newly created vertices and
 * returns a result with a new vertex selection. UndoInternal reverses the operator first and then
 * the tweak-table edits. InitialThickenDistance carries state from one execution to the next.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// An interactive command to thicken one or more faces
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.facethickencmd", 1)]
    public class FaceThickenCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Thicken operator, recreated on each execution and used by UndoInternal to revert the
        /// mesh.
        /// </summary>
        [PersistedField(2)]
        protected IwThickenPMO m_thicken;
        [PersistedField(3)]
        protected IwMoveVerticesPMO m_moveVerticesCMD;
        /// <summary>
        /// Rebuilt on every execution, so it is not serialized.
        /// </summary>
        [NonSerialized]
        protected IwTGroups<IwPolyFace> m_faceGroups;
        /// <summary>
        /// Sentinel meaning "not yet computed"; the first execution replaces it with the mean move
        /// length, and later executions use ThickenDistance in universal units.
        /// </summary>
        [NonSerialized]
        public double InitialThickenDistance = -1.7976931348623158e+307;

        /// <summary>
        /// Persisted and copied into the movement description; Relative is the default.
        /// </summary>
        [field: PersistedField(1)]
        public IwMagnitudeType MagnitudeType { get; set; } = IwMagnitudeType.Relative;

        [DistanceParam(unit: DistanceUnits.Millimeters, Title = "Thicken Distance", Default = 5.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance ThickenDistance
        {
            get { return this.GetValue<Distance>("ThickenDistance"); }
            set { SetValue("ThickenDistance", value, true); }
        }

        public static string GetCommandName()
        {
            return "Thicken";
        }

        public static string GetToolTip()
        {
            return "Thicken a surface by offsetting the faces to create a solid. [SubD command: no selection required]";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Thicken_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Thicken_32.png");
        }

        public override string GetTypeName()
        {
            return FaceThickenCmd.GetCommandName();
        }

        public override Uri GetURI()
        {
            return FaceThickenCmd.GetURI32Resource();
        }

        public FaceThickenCmd(SubDExecutive executive)
            : base(executive)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_faceGroups != null)
                    {
                        m_faceGroups.Dispose();
                    }
                    if (m_thicken != null)
                    {
                        m_thicken.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Execute the command against the control mesh
            IwPolyBrep polyBrep = SubDExec.ControlMesh;

            // Set up before any mesh change so UndoInternal can roll back the tweak-table edits.
            SetupTweakUndo<IwPolyFace>();

            SubDExec.PrepareConstraints();

            IwTArray<IwPolyFace> facesToThicken = null;

            PolyFaceSelection polyFaceSelection = (SubDExec.CurrentSelection as PolyFaceSelection);

            // An empty or non-face selection falls through to thickening every face of the control
            // mesh.
            if(polyFaceSelection != null && polyFaceSelection.GetSelectionCount() > 0)
            {
                facesToThicken = polyFaceSelection.GetSelectedFaces();
            }
            else
            {
                facesToThicken = polyBrep.GetPolyFaces();
            }

            m_faceGroups = new IwTGroups<IwPolyFace>();
            // Fills m_faceGroups with groups of faces connected through shared edges.
            IwPolyModelerFunctions.GetAdjacentFaceGroups(facesToThicken, IwPolyFaceGroupingType.EdgeGrouping, m_faceGroups);

            IwVertexMovementDescription moveDescription = new IwVertexMovementDescription(IwMovementType.Thicken);
            IwExtent3d bbox = new IwExtent3d();
            polyBrep.CalculateBoundingBox(ref bbox);
            // A twentieth of the bounding-box diagonal, for example 200 / 20 = 10, serves as a
            // scale for the fallback distance below.
            double overallFaceLength = bbox.DiagonalVector.Length();
            overallFaceLength /= 20.0;

            Dictionary<IwPolyEdge, IwVector3d> movesByEdge = new Dictionary<IwPolyEdge, IwVector3d>();

            // Vertex normals averaged over all faces are the default; a single face carrying a
            // BrepConstraintAttribute switches to reference-surface normals.
            moveDescription.NormalType = IwNormalComputationType.EachVertexAllFaces;
            moveDescription.MagnitudeType = MagnitudeType;
            bool hasReferenceSurface = false;
            foreach (IwPolyFace polyFace in facesToThicken)
            {
                if (polyFace.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute)
                {
                    hasReferenceSurface = true;
                }
                
            }
            if (hasReferenceSurface)
            {
                moveDescription.NormalType = IwNormalComputationType.ReferenceSurfaceNormal;
            }
            moveDescription.FirstMovementDistance = ThickenDistance.DistanceInUnits;
            if (MagnitudeType == IwMagnitudeType.Absolute)
            {
                moveDescription.FirstMovementDistance = ThickenDistance.DistanceInUnits;
            }
            // Copied before the near-zero check, so the fallback below changes only the first
            // distance.
            moveDescription.OptionalSecondMovementDistance = moveDescription.FirstMovementDistance;
            moveDescription.EdgeLengthProportionalInsetAngle = false;
            // A distance below 1e-6 falls back to 1% of the scale above, for example 10 × 0.01 =
            // 0.1.
            if (Math.Abs(moveDescription.FirstMovementDistance) < 0.000001)
            {
                moveDescription.FirstMovementDistance = overallFaceLength * 0.01;
            }

            // Fills movesByEdge with an offset vector for each edge.
            IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroups, moveDescription, movesByEdge, SubDExec);

            IwTArray<IwPolyEdge> borderEdges = new IwTArray<IwPolyEdge>();
            double closestDistance = 0.0;
            IwVector3d closestPt = default(IwVector3d);
            foreach (KeyValuePair<IwPolyEdge, IwVector3d> kvp in movesByEdge)
            {
                IwVector3d point = kvp.Key.StartPoint + kvp.Value;
                double dist = kvp.Value.Length();
                polyBrep.ClosestPoint(point, dist * 1.5, out closestDistance, out closestPt);
            }

            // No computed moves means nothing to thicken, so the method returns before creating
            // the operator.
            if (movesByEdge.Count == 0)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }

            // A negative distance makes the operator inset rather than outset.
            bool isInset = false;
            if (ThickenDistance.DistanceInUnits < 0.0)
            {
                isInset = true;
            }

            // On first execution, the mean of all move lengths is used; for example, lengths 2 and
            // 4 give 3.
            if (InitialThickenDistance == -1.7976931348623158e+307)
            {
                double rMin = 0;
                foreach (KeyValuePair<IwPolyEdge, IwVector3d> kvp in movesByEdge)
                {
                    rMin += kvp.Value.Length();
                }
                rMin /= movesByEdge.Count;
                InitialThickenDistance = rMin;
            }
            else
            {
                InitialThickenDistance = ThickenDistance.InUniversal();
            }
            
            // Snapshot of the vertices before thickening; any vertex missing from it afterwards
            // was created by the operator.
            HashSet<IwPolyVertex> verticesToThicken = new HashSet<IwPolyVertex>();
            foreach (IwPolyVertex pv in polyBrep.GetPolyVertices())
            {
                verticesToThicken.Add(pv);
            }
            m_thicken = new IwThickenPMO(m_faceGroups, movesByEdge, isInset, InitialThickenDistance);
            m_thicken.ExecuteCommand(polyBrep);
            // After updating the tweaker, the operator's intermediate arrays are disposed and
            // nulled. Because CopiedFaces becomes null here, the reference-mesh block below runs
            // only when no level-of-detail tweaker exists.
            if (m_thicken.CopiedFaces != null && SubDExec.LevelOfDetailTweaker != null)
            {
                SubDExec.LevelOfDetailTweaker.UpdateForOperation(SubDExec.ControlMesh, m_thicken.CopiedFaces, isInset);
                if (m_thicken.SplitVertices != null)
                {
                    m_thicken.SplitVertices.Dispose();
                    m_thicken.SplitVertices = null;
                }
                if (m_thicken.SplitEdges != null)
                {
                    m_thicken.SplitEdges.Dispose();
                    m_thicken.SplitEdges = null;
                }
                if (m_thicken.CopiedVertices != null)
                {
                    m_thicken.CopiedVertices.Dispose();
                    m_thicken.CopiedVertices = null;
                }
                if (m_thicken.CopiedEdges != null)
                {
                    m_thicken.CopiedEdges.Dispose();
                    m_thicken.CopiedEdges = null;
                }
                if (m_thicken.CopiedFaces != null)
                {
                    m_thicken.CopiedFaces.Dispose();
                    m_thicken.CopiedFaces = null;
                }
            }

            if (m_thicken.CopiedFaces != null && SubDExec.RefMeshConstraintTweaker != null)
            {
                SubDExec.RefMeshConstraintTweaker.UpdateForOperation(SubDExec.ControlMesh, m_thicken.CopiedFaces, isInset);
                if (m_thicken.SplitVertices != null)
                {
                    m_thicken.SplitVertices.Dispose();
                    m_thicken.SplitVertices = null;
                }
                if (m_thicken.SplitEdges != null)
                {
                    m_thicken.SplitEdges.Dispose();
                    m_thicken.SplitEdges = null;
                }
                if (m_thicken.CopiedVertices != null)
                {
                    m_thicken.CopiedVertices.Dispose();
                    m_thicken.CopiedVertices = null;
                }
                if (m_thicken.CopiedEdges != null)
                {
                    m_thicken.CopiedEdges.Dispose();
                    m_thicken.CopiedEdges = null;
                }
                if (m_thicken.CopiedFaces != null)
                {
                    m_thicken.CopiedFaces.Dispose();
                    m_thicken.CopiedFaces = null;
                }
            }

            // Only the newly created vertices are collected, each with a zero move, so snapping
            // can place them on the reference or symmetry plane.
            Dictionary<IwPolyVertex, IwVector3d> verticesAndMoves = new Dictionary<IwPolyVertex, IwVector3d>();
            foreach (var vtx in polyBrep.GetPolyVertices())
            {
                if (!verticesToThicken.Contains(vtx))
                {
                    verticesAndMoves.Add(vtx, IwVector3d.Zero);
                }
            }

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(verticesAndMoves);
            // Normals are recomputed after the topology change, before geometry and mesh graphics
            // are invalidated.
            SubDExec.ControlMesh.UpdateNormalInformation();
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly);
            // The returned selection holds the start vertex of each entry in borderEdges.
            PolyVertexSelection vtxSel = new PolyVertexSelection(SubDExec);
            foreach (IwPolyEdge pe in borderEdges)
            {
                vtxSel.Add(pe.StartVertex.UniqueId);
            }
            result.NewSelection = vtxSel;
            return result;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the operator's mesh change before restoring the tweak-table edits recorded
            // by SetupTweakUndo.
            m_thicken.Undo(SubDExec.ControlMesh);
            UndoTweakTableEdits();
            return GeomOperationTypes.Geometry | GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly;
        }

        public override string GetName()
        {
            return "Thicken";
        }
    }
}
