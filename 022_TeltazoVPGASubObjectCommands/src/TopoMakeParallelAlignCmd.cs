/*
 * Moves control-mesh vertices so that selected edges line up along one direction, or so that the
 * vertices of selected faces other than a first-picked face land on one plane parallel to that
 * face. ExecuteInternal fills a single vertex-to-offset dictionary from whichever selection kind
 * is current. It runs that dictionary through an IwMoveVerticesPMO on the control mesh, then
 * passes the same offsets to SnapVerticesToReferenceOrSymmetryPlane. The move command is kept in a
 * field so UndoInternal can reverse it and Dispose can release it.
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
    public class TopoMakeParallelAlignCmd : SubDCommand
    {
        /// <summary>
        /// Holds the move run by the last execution. It stays null when ExecuteInternal returns
        /// early, and UndoInternal checks for that.
        /// </summary>
        private IwMoveVerticesPMO m_moveVerticesCMD = null;

        public TopoMakeParallelAlignCmd(SubDExecutive executive)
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
            // Builds a fresh command on the same executive, so the move recorded by this instance
            // is not carried over.
            return new TopoMakeParallelAlignCmd(SubDExec);
        }

        /// <summary>
        /// Performs the command.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Cleared first so that an early return below leaves nothing for UndoInternal to
            // reverse.
            m_moveVerticesCMD = null;
            SubDExec.Invalidate(ValidationTypes.TopologyGraph);
            SubDExec.Invalidate(ValidationTypes.ResultGraph);

            PolyEdgeSelection pes = SubDExec.CurrentSelection as PolyEdgeSelection;
            Dictionary<IwPolyVertex, IwVector3d> controlMeshVertexToDelta = new Dictionary<IwPolyVertex, IwVector3d>();

            if (pes != null)
            {
                IwTArray<IwPolyEdge> selectedEdges = pes.GetSelectedEdges();
                // Sums the edge directions, flipping any that oppose the running sum so opposed
                // edges reinforce rather than cancel. For (1,0,0) then (-1,0,0): the first has dot
                // 0 with the zero vector and is added; the second has dot -1 and is subtracted,
                // giving (2,0,0).
                IwVector3d avgVec = new IwVector3d(0, 0, 0);
                foreach (IwPolyEdge pe in selectedEdges)
                {
                    IwVector3d xvec = pe.CCWVector;
                    if (xvec.Dot(avgVec) < 0)
                    {
                        avgVec -= xvec;
                    }
                    else
                    {
                        avgVec += xvec;
                    }
                }
                // A squared length at or below 1e-24 (a length of 1e-12) gives no usable
                // direction, for example with an empty edge selection. In that case nothing is
                // moved and None is returned.
                if (avgVec.LengthSquared() > 1e-24)
                {
                    avgVec.Unitize();
                }
                else
                {
                    return new GeomCommandExecutionResult(GeomOperationTypes.None);
                }

                // When a first-picked edge resolves, its direction replaces the average. Its two
                // vertices get zero offsets, so it stays fixed and anchors the other edges.
                if (pes.FirstObjectSelected > 0)
                {
                    IwPolyEdge firstObjectSelected = SubDExec.ControlMesh.IDMappersGetPolyEdge(pes.FirstObjectSelected);
                    if (firstObjectSelected != null)
                    {
                        avgVec = firstObjectSelected.CCWVector;
                        avgVec.Unitize();
                        controlMeshVertexToDelta.Add(firstObjectSelected.StartVertex, new IwVector3d());
                        controlMeshVertexToDelta.Add(firstObjectSelected.EndVertex, new IwVector3d());
                    }
                }

                // Edges are handled in the order GetSelectedEdges returns them. An edge reached
                // before any neighbour has an offset therefore falls into the midpoint case
                // instead of chaining from that neighbour.
                foreach (IwPolyEdge pe in selectedEdges)
                {
                    // One end already has an offset, so the other end goes to the closest point on
                    // the line through the placed end's moved position along avgVec. This makes
                    // the edge parallel to avgVec while keeping it attached.
                    if (controlMeshVertexToDelta.ContainsKey(pe.StartVertex) && !controlMeshVertexToDelta.ContainsKey(pe.EndVertex))
                    {
                        IwVector3d sp = IwGeometryUtilities.LineClosestPoint(pe.StartPoint + controlMeshVertexToDelta[pe.StartVertex], avgVec, pe.EndPoint);
                        controlMeshVertexToDelta.Add(pe.EndVertex, sp - pe.EndPoint);
                    }
                    else if (controlMeshVertexToDelta.ContainsKey(pe.EndVertex) && !controlMeshVertexToDelta.ContainsKey(pe.StartVertex))
                    {
                        IwVector3d sp = IwGeometryUtilities.LineClosestPoint(pe.EndPoint + controlMeshVertexToDelta[pe.EndVertex], avgVec, pe.StartPoint);
                        controlMeshVertexToDelta.Add(pe.StartVertex, sp - pe.StartPoint);
                    }
                    else
                    {
                        // Neither end has an offset, or both do. Each end goes to its closest
                        // point on the line through the edge's Evaluate(0.5) point along avgVec.
                        // Only ends still lacking an offset are recorded, so Add never meets a
                        // duplicate key.
                        IwVector3d center = new IwVector3d();
                        pe.EvaluatePoint(0.5, ref center);
                        IwVector3d sp1 = IwGeometryUtilities.LineClosestPoint(center, avgVec, pe.StartPoint);
                        IwVector3d sp2 = IwGeometryUtilities.LineClosestPoint(center, avgVec, pe.EndPoint);
                        if (!controlMeshVertexToDelta.ContainsKey(pe.StartVertex))
                        {
                            controlMeshVertexToDelta.Add(pe.StartVertex, sp1 - pe.StartPoint);
                        }
                        if (!controlMeshVertexToDelta.ContainsKey(pe.EndVertex))
                        {
                            controlMeshVertexToDelta.Add(pe.EndVertex, sp2 - pe.EndPoint);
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
                        IwVector3d firstFaceNorm = firstFace.GetNormal();
                        IwTArray<IwPolyFace> selFaces = pfs.GetSelectedFaces();
                        IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();
                        IwVector3d referenceVertex = new IwVector3d();
                        HashSet<IwPolyVertex> referenceVertices = new HashSet<IwPolyVertex>();
                        // Collects each vertex of the non-first selected faces once. The hash set
                        // keeps a shared vertex from weighting the average twice or being added
                        // twice to the dictionary.
                        foreach (IwPolyFace pf in selFaces)
                        {
                            if (pf.UniqueId != pfs.FirstObjectSelected)
                            {
                                pf.GetPolyVertices(polyVerts);
                                foreach (IwPolyVertex pv in polyVerts)
                                {
                                    if (!referenceVertices.Contains(pv))
                                    {
                                        referenceVertices.Add(pv);
                                        referenceVertex += pv.Point;
                                    }
                                }
                            }
                        }
                        // Averages the collected positions: with points (0,0,0) and (2,0,0), the
                        // plane passes through (1,0,0).
                        referenceVertex /= referenceVertices.Count;
                        // Each collected vertex is projected onto the plane through that average,
                        // using the first face's normal. The first face's own vertices move only
                        // if another selected face shares them.
                        foreach (IwPolyVertex pv in referenceVertices)
                        {
                            IwVector3d cp = new IwVector3d();
                            IwGeometryUtilities.PointProjectToPlane(pv.Point, referenceVertex, firstFaceNorm, ref cp);

                            controlMeshVertexToDelta.Add(pv, cp - pv.Point);
                        }
                    }
                }
            }
            // Runs even with an empty dictionary, as when the selection is neither edges nor
            // faces.
            m_moveVerticesCMD = new IwMoveVerticesPMO(controlMeshVertexToDelta, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(controlMeshVertexToDelta);

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undoes the stored move once and clears it, so a repeated undo does nothing; All is
            // returned either way.
            if (m_moveVerticesCMD != null)
            {
                m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
                m_moveVerticesCMD = null;
            }

            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.AlignParallel;
        }
    }
}
