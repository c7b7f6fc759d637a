/*
 * Straightens the selected control-mesh vertices onto one shared line and records the move for
 * undo. For an edge selection, the line's direction is the sign-corrected sum of the edges'
 * CCWVector values, and it passes through the selection center. If a first-selected edge is
 * recorded, that edge's own CCWVector and start point define the line instead. For a vertex
 * selection, the line runs from the first-selected vertex toward the second-selected one, and the
 * command returns an error when either is missing or the two coincide. All movements go into one
 * IwMoveVerticesPMO, which is executed on the control mesh and then passed to
 * SubDExec.SnapVerticesToReferenceOrSymmetryPlane.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.topomakelinearaligncmd", 1)]
    public class TopoMakeLinearAlignCmd : SubDCommand
    {
        /// <summary>
        /// Assigned only when ExecuteInternal gets past its error returns, which is why
        /// UndoInternal checks it for null.
        /// </summary>
        [PersistedField(1)]
        IwMoveVerticesPMO m_moveVerticesCMD;

        public TopoMakeLinearAlignCmd(SubDExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_moveVerticesCMD != null)
                        m_moveVerticesCMD.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            PolyEdgeSelection EdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;

            Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();

            if (EdgeSelection != null)
            {
                // Build a set of selected edges
                IwTArray<IwPolyEdge> selectedEdges = EdgeSelection.GetSelectedEdges(true);

                // Build and store the mean vector of all edges' CCW vectors relative to outward face normals in the group
                IwVector3d meanCCWVector = new IwVector3d(0.0, 0.0, 0.0);

                int type;
                IwVector3d edges;
                IwAxis2Placement axis2Placement = new IwAxis2Placement(false);
                // The selection center is the default point the line passes through; type and
                // edges are not used.
                IwVector3d centerPoint = EdgeSelection.GetSelectionCenter(axis2Placement, out type, out edges);

                foreach (IwPolyEdge edge in selectedEdges)
                {
                    IwVector3d edgeVector = edge.CCWVector;

                    // Edges running against the running sum are subtracted, so opposite-facing
                    // edges add up instead of cancelling. On the first edge the sum is zero, the
                    // dot is 0, and it is added.
                    if (edgeVector.Dot(meanCCWVector) < 0.0)
                    {
                        // Example: CCW vectors (1,0,0), (-1,0,0), (0,1,0) give (1,0,0). The second
                        // has a dot of -1, so it is subtracted, giving (2,0,0). The third has a
                        // dot of 0, so it is added, giving (2,1,0), which is unitized below to
                        // about (0.894,0.447,0).
                        meanCCWVector -= edgeVector;
                    }
                    else
                    {
                        meanCCWVector += edgeVector;
                    }
                }

                // The threshold is on the squared length, so sums shorter than 1e-12 count as
                // zero. An empty edge list leaves the sum at zero and takes the error path before
                // any vertex is moved.
                if (meanCCWVector.LengthSquared() > 1.0e-24)
                {
                    meanCCWVector.Unitize();
                }
                else
                {
                    // This should never happen, but don't proceed with oriented edges if it does
                    return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                }

                // Override if this is a re-run
                if (EdgeSelection.FirstObjectSelected > 0)
                {
                    // If the recorded ID does not resolve to an edge, the mean direction and
                    // selection center are kept.
                    IwPolyEdge referenceEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge(EdgeSelection.FirstObjectSelected);

                    if (referenceEdge != null)
                    {
                        // The reference edge replaces both the direction and the anchor, so the
                        // other edges' directions no longer affect the line.
                        meanCCWVector = referenceEdge.CCWVector;
                        meanCCWVector.Unitize();

                        // Always selected reference edge's start point
                        centerPoint = referenceEdge.StartPoint;
                    }
                }

                foreach (IwPolyEdge edge in selectedEdges)
                {
                    // Every edge uses the same single line, anchored at centerPoint. Each vertex
                    // moves by the difference between the LineClosestPoint result and its current
                    // point.
                    IwVector3d startClosestPoint = IwGeometryUtilities.LineClosestPoint(centerPoint, meanCCWVector, edge.StartPoint);
                    IwVector3d endClosestPoint = IwGeometryUtilities.LineClosestPoint(centerPoint, meanCCWVector, edge.EndPoint);

                    // A vertex shared by two selected edges is moved once, by the first edge that
                    // reaches it.
                    if (!vertexMovements.ContainsKey(edge.StartVertex))
                    {
                        vertexMovements.Add(edge.StartVertex, startClosestPoint - edge.StartPoint);
                    }
                    if (!vertexMovements.ContainsKey(edge.EndVertex))
                    {
                        vertexMovements.Add(edge.EndVertex, endClosestPoint - edge.EndPoint);
                    }
                }
            }

            PolyVertexSelection vertexSelection = SubDExec.CurrentSelection as PolyVertexSelection;
            //calculate the vertex movements
            if (vertexSelection != null)
            {
                IwVector3d axisVector = new IwVector3d(1.0, 1.0, 1.0);
                int type;
                IwVector3d edges;
                IwAxis2Placement axis2Placement = new IwAxis2Placement(false);
                IwVector3d centerPoint = vertexSelection.GetSelectionCenter(axis2Placement, out type, out edges);
                IwTArray<IwPolyVertex> vertices = vertexSelection.GetSelectedVertices();

                // Unlike for edges, this command can only be re-run if we have two points selected
                if (vertexSelection.FirstObjectSelected > 0)
                {
                    // The first-selected vertex replaces the selection center as the point the
                    // line passes through.
                    centerPoint = SubDExec.ControlMesh.IDMappersGetPolyVertex(vertexSelection.FirstObjectSelected).Point;

                    // Assume this is a re-run
                    if (vertexSelection.SecondObjectSelected > 0)
                    {
                        // Example: a first vertex at (0,0,0) and a second at (0,0,2) give an axis
                        // of (0,0,2), unitized to (0,0,1). Two coincident vertices fail the 1e-24
                        // squared-length test and return an error, and nothing is moved, not even
                        // edge movements gathered above.
                        axisVector = SubDExec.ControlMesh.IDMappersGetPolyVertex(vertexSelection.SecondObjectSelected).Point - centerPoint;
                        if (axisVector.LengthSquared() < 1.0e-24)
                        {
                            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                        }
                        axisVector.Unitize();
                    }
                    
                    else
                    {
                        // Do not try to rerun this command with just a single point selected
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }
                }
                else
                {
                    // Do not try to rerun this command with less than two points selected
                    return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                }

                // Vertices already in the dictionary keep their earlier movement.
                foreach (IwPolyVertex vertex in vertices)
                {
                    IwVector3d vertexClosestPoint = IwGeometryUtilities.LineClosestPoint(centerPoint, axisVector, vertex.Point);
                    if (!vertexMovements.ContainsKey(vertex))
                    {
                        vertexMovements.Add(vertex, vertexClosestPoint - vertex.Point);
                    }
                }
            }

            // All movements from both selection branches are applied as one move, which
            // UndoInternal later reverses.
            m_moveVerticesCMD = new IwMoveVerticesPMO(vertexMovements, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);

            return new GeomCommandExecutionResult(
                GeomOperationTypes.Topology
                | GeomOperationTypes.Geometry
                | GeomOperationTypes.Topology
                | GeomOperationTypes.All
                | GeomOperationTypes.ControlAndSubD);
        } 
    
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The null check covers a run whose ExecuteInternal returned an error before creating
            // the move object; the same flags are returned either way.
            if(m_moveVerticesCMD != null) m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
                return GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return "Align Linear";
        }
    }
}
