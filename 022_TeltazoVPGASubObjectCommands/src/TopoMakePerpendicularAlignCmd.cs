/*
 * Moves control-mesh vertices so that selected edges become perpendicular to a first-picked edge,
 * or selected faces perpendicular to a first-picked face. ExecuteInternal builds one
 * vertex-to-offset dictionary from the current edge or face selection. It applies the offsets
 * through an IwMoveVerticesPMO on the control mesh and passes the same offsets to
 * SnapVerticesToReferenceOrSymmetryPlane. The move command is kept in a field for UndoInternal and
 * Dispose; UndoInternal calls it without a null check, so it relies on ExecuteInternal having run
 * first.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoMakePerpendicularAlignCmd : SubDCommand
    {
        /// <summary>
        /// The move run by ExecuteInternal. It is reversed by UndoInternal and released by Dispose.
        /// </summary>
        private IwMoveVerticesPMO m_moveVerticesCMD = null;
        public TopoMakePerpendicularAlignCmd(SubDExecutive executive)
            : base(executive) { }

        /// <summary>
        /// Releases the owned move command only when disposing is true, and only while disposed is
        /// still false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_moveVerticesCMD != null)
                    {
                        m_moveVerticesCMD.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Makes a copy of the command.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            // The new instance shares the executive but not the move recorded here.
            return new TopoMakePerpendicularAlignCmd(SubDExec);
        }

        /// <summary>
        /// Performs the command.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.TopologyGraph);
            SubDExec.Invalidate(ValidationTypes.ResultGraph);

            PolyEdgeSelection pes = SubDExec.CurrentSelection as PolyEdgeSelection;
            Dictionary<IwPolyVertex, IwVector3d> controlMeshVertexToDelta = new Dictionary<IwPolyVertex, IwVector3d>();
            if (pes != null)
            {
                IwTArray<IwPolyEdge> selectedEdges = pes.GetSelectedEdges();
                // Without a first-picked edge nothing moves. An ID that does not resolve returns
                // None, while a FirstObjectSelected of 0 or less falls through with no edge
                // offsets.
                if (pes.FirstObjectSelected > 0)
                {
                    IwPolyEdge firstObjectSelected = SubDExec.ControlMesh.IDMappersGetPolyEdge(pes.FirstObjectSelected);
                    if (firstObjectSelected == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.None);
                    }

                    // alignedVerts marks vertices whose position is settled. It starts with the
                    // first edge's ends, which never move, and every vertex given an offset joins
                    // it. A settled vertex is never offered to Add again, so Add never meets a
                    // duplicate key.
                    HashSet<IwPolyVertex> alignedVerts = new HashSet<IwPolyVertex>();
                    alignedVerts.Add(firstObjectSelected.StartVertex);
                    alignedVerts.Add(firstObjectSelected.EndVertex);
                    // The first edge's direction is the normal of every projection plane below.
                    // Each moved edge therefore ends up lying in a plane perpendicular to that
                    // edge.
                    IwVector3d firstCC = firstObjectSelected.CCWVector;
                    foreach (IwPolyEdge pe in selectedEdges)
                    {
                        if (pe == firstObjectSelected)
                        {
                            continue;
                        }
                        // Edges with both ends settled are left as they are.
                        if (alignedVerts.Contains(pe.StartVertex) && alignedVerts.Contains(pe.EndVertex))
                        {
                            continue;
                        }
                        if (!alignedVerts.Contains(pe.StartVertex) || !alignedVerts.Contains(pe.EndVertex))
                        {
                            IwVector3d cp = new IwVector3d();
                            // One end is settled, so the other end is projected onto the plane
                            // through the settled end's original position (not its offset
                            // position) with normal firstCC. Example: firstCC (0,0,1) and an edge
                            // from settled (0,0,0) to (1,0,1) project the end to (1,0,0), an
                            // offset of (0,0,-1).
                            if (alignedVerts.Contains(pe.StartVertex))
                            {
                                IwVector3d sp = pe.StartPoint;
                                IwGeometryUtilities.PointProjectToPlane(pe.EndPoint, sp, firstCC, ref cp);
                                // A projection within 1e-12 of the settled end happens when the
                                // edge runs along firstCC and would collapse it. Then no offset is
                                // recorded and the vertex stays unsettled.
                                if (cp.DistanceBetween(pe.StartPoint) > 1e-12)
                                {
                                    controlMeshVertexToDelta.Add(pe.EndVertex, cp - pe.EndVertex.Point);
                                    alignedVerts.Add(pe.EndVertex);
                                }
                            }
                            else if (alignedVerts.Contains(pe.EndVertex))
                            {
                                IwVector3d sp = pe.EndPoint;
                                IwGeometryUtilities.PointProjectToPlane(pe.StartPoint, sp, firstCC, ref cp);
                                if (cp.DistanceBetween(pe.EndPoint) > 1e-12)
                                {
                                    controlMeshVertexToDelta.Add(pe.StartVertex, cp - pe.StartVertex.Point);
                                    alignedVerts.Add(pe.StartVertex);
                                }
                            }
                            else
                            {
                                // Neither end is settled, so both ends are projected onto the
                                // plane through the Evaluate(0.5) point with normal firstCC. If
                                // the two projections coincide within 1e-12, the edge runs along
                                // firstCC and is skipped.
                                IwVector3d sp = pe.Evaluate(0.5);
                                IwVector3d projectEnd = new IwVector3d();
                                IwGeometryUtilities.PointProjectToPlane(pe.EndPoint, sp, firstCC, ref projectEnd);
                                IwVector3d projectStart = new IwVector3d();
                                IwGeometryUtilities.PointProjectToPlane(pe.StartPoint, sp, firstCC, ref projectStart);

                                if (projectEnd.DistanceBetween(projectStart) > 1e-12)
                                {
                                    controlMeshVertexToDelta.Add(pe.StartVertex, projectStart - pe.StartVertex.Point);
                                    controlMeshVertexToDelta.Add(pe.EndVertex, projectEnd - pe.EndVertex.Point);
                                    alignedVerts.Add(pe.StartVertex);
                                    alignedVerts.Add(pe.EndVertex);
                                }
                            }
                        }
                    }
                }
            }

            PolyFaceSelection pfs = SubDExec.CurrentSelection as PolyFaceSelection;
            if (pfs != null)
            {
                if (pfs.FirstObjectSelected > 0)
                {
                    IwPolyFace firstFace = SubDExec.ControlMesh.IDMappersGetPolyFace(pfs.FirstObjectSelected);
                    if (firstFace != null)
                    {
                        // commonVertex holds the first face's vertices, which this branch never
                        // moves.
                        HashSet<IwPolyVertex> commonVertex = new HashSet<IwPolyVertex>();
                        IwVector3d firstFaceNorm = firstFace.GetNormal();
                        IwTArray<IwPolyFace> selFaces = pfs.GetSelectedFaces();
                        IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();
                        firstFace.GetPolyVertices(polyVerts);
                        foreach (IwPolyVertex pv in polyVerts)
                        {
                            commonVertex.Add(pv);
                        }
                        foreach (IwPolyFace pf in selFaces)
                        {
                            if (pf.UniqueId != pfs.FirstObjectSelected)
                            {
                                // resultCross is formed from the first normal, this face's normal
                                // and the first normal again with the vector * operator. It is the
                                // normal of the plane this face's other vertices are projected
                                // onto.
                                IwVector3d secFaceNorm = pf.GetNormal();
                                IwVector3d resultCross = firstFaceNorm * secFaceNorm * firstFaceNorm;
                                // The plane passes through the first vertex this face shares with
                                // the first face, so that vertex stays on it. When no vertex is
                                // shared, the plane passes through pf.GetPoint().
                                IwVector3d projectPoint = pf.GetPoint();
                                pf.GetPolyVertices(polyVerts);
                                foreach (IwPolyVertex pv in polyVerts)
                                {
                                    if (commonVertex.Contains(pv))
                                    {
                                        projectPoint = pv.Point;
                                        break;
                                    }
                                }
                                // Only vertices off the first face move. A vertex shared by
                                // several selected faces keeps the offset from the first of those
                                // faces processed.
                                foreach (IwPolyVertex pv in polyVerts)
                                {
                                    if (!commonVertex.Contains(pv))
                                    {
                                        IwVector3d cp = new IwVector3d();
                                        IwGeometryUtilities.PointProjectToPlane(pv.Point, projectPoint, resultCross, ref cp);
                                        if (!controlMeshVertexToDelta.ContainsKey(pv))
                                        {
                                            controlMeshVertexToDelta.Add(pv, cp - pv.Point);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Runs even with an empty dictionary, as when no first-picked edge or face is set.
            m_moveVerticesCMD = new IwMoveVerticesPMO(controlMeshVertexToDelta, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(controlMeshVertexToDelta);
            
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the stored move; the field still holds the command afterwards.
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);

            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.AlignPerpendicular;
        }
    }
}
