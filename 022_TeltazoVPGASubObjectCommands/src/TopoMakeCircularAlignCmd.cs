/*
 * Moves the vertices of selected edge loops, or of the loops bounding selected faces, onto circles
 * and applies the moves as one vertex-move operation. Each loop gets a plane and a radius. The
 * plane is the averaged plane of the selected faces, or a best-fit plane of the loop's vertices
 * for edge selections. The radius is the mean distance of the loop's edge start points from the
 * axis through the plane centre. Closed loops are spread evenly around the full circle, and open
 * loops evenly over the arc up to the point nearest the loop's end; the targets become per-vertex
 * offsets, the move operation is kept for undo, and moved vertices are then snapped to the
 * reference or symmetry plane.
 */
using System;
using System.Linq;
using System.Collections.Generic;


using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

using IwCircle = Teltazo.SolidsSharp.Curve.IwCircle;
using IwPeriodicExtent1d = Teltazo.SolidsSharp.Core.IwPeriodicExtent1d;
using IwGeometryUtilities = Teltazo.SolidsSharp.Core.IwGeometryUtilities;
using IwVector3d = Teltazo.SolidsSharp.Core.IwVector3d;
using IwPolyFace = Teltazo.SolidsSharp.Polygon.IwPolyFace;
using IwPolyEdge = Teltazo.SolidsSharp.Polygon.IwPolyEdge;
using IwPolyVertex = Teltazo.SolidsSharp.Polygon.IwPolyVertex;




using Teltazo.VPGAGraphManager.CommandStack;
namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoMakeCircularAlignCmd : SubDCommand
    {
        #region class member variables
        /// <summary>
        /// Move operation applied in ExecuteInternal and kept so UndoInternal can reverse it; it
        /// stays null until a run gets past all error checks.
        /// </summary>
        IwMoveVerticesPMO m_moveVerticesCMD;
        #endregion

        public TopoMakeCircularAlignCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_moveVerticesCMD != null)
                        m_moveVerticesCMD.Dispose();
                }

                base.Dispose(disposing);

            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            // No state is copied, so the copy has no move to undo.
            var cmd = new TopoMakeCircularAlignCmd(SubDExec);
            return cmd;
        }

        /// <summary>
        /// Counts how often a vertex appears as an edge endpoint in a loop: in a closed loop every
        /// vertex ends with a count of 2, while in an open chain the two ends have 1. The count is
        /// updated by removing and re-adding the key.
        /// </summary>
        protected void AddVertexToUniqueVerts(Dictionary<IwPolyVertex, int> uniqueVertsCounts, IwPolyVertex vert)
        {
            if (uniqueVertsCounts.ContainsKey(vert))
            {
                var count = uniqueVertsCounts[vert];
                ++count;

                uniqueVertsCounts.Remove(vert);
                uniqueVertsCounts.Add(vert, count);
            }
            else
                uniqueVertsCounts.Add(vert, 1);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            double dist = 0;
            SubDExec.Invalidate(ValidationTypes.BoundingTree);
            SubDExec.Invalidate(ValidationTypes.SubdTable);

            var selectedEdges = SubDExec.CurrentSelection as PolyEdgeSelection;
            var selectedFaces = SubDExec.CurrentSelection as PolyFaceSelection;

            /// move vertices dictionary
            var moveVertsDic = new Dictionary<IwPolyVertex, IwVector3d>();

            /// edges whose loops are aligned to circles
            IwTArray<IwPolyEdge> edges = null;

            /// collect all selected faces
            IwVector3d planeNormal = IwVector3d.Zero, planeCenter = IwVector3d.Zero;
            // For a face selection the loop edges are the selection's boundary. The plane normal
            // is the unitized sum of face normals and its centre is the mean face centre, and
            // every loop then uses this one plane.
            if (selectedFaces != null)
            {
                edges = selectedFaces.GetEdgesSurroundingSelection();
                var selectedPolyFaces = selectedFaces.GetSelectedFaces();

                foreach (var plyFace in selectedPolyFaces)
                {
                    var faceNormal = plyFace.GetNormal(true);
                    var faceCenter = plyFace.GetPoint(true);

                    planeNormal += faceNormal;
                    planeCenter += faceCenter;
                }
                
                planeCenter /= selectedPolyFaces.Size;
                planeNormal.Unitize();
            }

            /// collect all selected edges
            if (selectedEdges != null)
                edges = selectedEdges.GetSelectedEdges();

            // Neither edges nor faces selected: fail with an Error result before anything is
            // moved.
            if (edges==null)
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);

            var edgeLoops = IwPolyEdge.CreateEdgeLoops(edges);

            #region compile all unique edges

            foreach (var loop in edgeLoops)
            {
                /// compute average center
                double totalLen = 0;

                IwVector3d center = IwVector3d.Zero;
                foreach (var edge in loop)
                {
                    dist = edge.Length();
                    totalLen += 2.0 * dist;
                    center += dist * edge.StartPoint + dist * edge.EndPoint;
                }
                center /= totalLen;

                /// collect list of unique vertices
                Dictionary<IwPolyVertex, int> uniqueVertsCounts = new Dictionary<IwPolyVertex, int>();
                foreach (var edge in loop)
                {
                    AddVertexToUniqueVerts(uniqueVertsCounts, edge.StartVertex);
                    AddVertexToUniqueVerts(uniqueVertsCounts, edge.EndVertex);
                }

                IwTArray<IwVector3d> verts = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> boundLoop = new IwTArray<IwVector3d>();
                foreach (var vertAndCount in uniqueVertsCounts)
                {
                    verts.Add(vertAndCount.Key.Point);
                    if (vertAndCount.Value == 1)
                        boundLoop.Add(vertAndCount.Key.Point);
                }

                /// find best fit plane
                IwVector3d normal = planeNormal, center2 = planeCenter;
                // For edge selections each loop gets its own best-fit plane. A true return from
                // BestFitPlane is taken as failure and aborts the whole command, and since moves
                // are only applied after all loops, nothing has moved yet.
                if (selectedFaces == null)
                    if (IwGeometryUtilities.BestFitPlane(verts, null, ref normal, ref center2))
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);

                double maxDist = 0.0;
                double averageDistToCenter = 0.0;
                foreach (var edge in loop)
                {
                    // Distance from each start point to the axis line through center2 along
                    // normal; their mean becomes the circle radius.
                    IwGeometryUtilities.LinePointDistance(center2, normal, edge.StartPoint, ref dist);
                    averageDistToCenter += dist;
                    maxDist = Math.Max(maxDist, dist);
                }
                averageDistToCenter /= loop.Size;

                // compile the moved vertices location
                Dictionary<IwPolyVertex, IwVector3d> newVertexPositions = new Dictionary<IwPolyVertex, IwVector3d>();

                /// check for closed loops
                if (loop.FirstElement.StartVertex == loop.LastElement.EndVertex)
                {
                    // it is possible that the first point is not the closest one to the circle center
                    // we find the one which has the minimum distance from the centor and rotate the edge loop
                    double minVal = Double.MaxValue;
                    int minInd = 0;
                    // The edge whose start point lies nearest the target radius becomes the first
                    // edge, so the vertex placed at angle 0, which lies in that point's own
                    // direction, needs the smallest radial change.
                    for (int i = 0; i < loop.Size; ++i)
                    {
                        IwVector3d minInitVector = loop[i].StartPoint - center2;
                        double curVal = Math.Abs(minInitVector.Length() - averageDistToCenter);
                        if (curVal < minVal)
                        {
                            minVal = curVal;
                            minInd = i;
                        }
                    }
                    if (minInd > 0)
                        loop.RotateArray(minInd);

                    // do circle fitting
                    IwPolyEdge firstEdge = loop.FirstElement;
                    IwVector3d initVector = firstEdge.StartPoint - center2;
                    // The start direction is projected into the plane so the circle lies in it;
                    // the second axis built from normal and initVector completes the circle frame.
                    IwGeometryUtilities.VectorProjectToPlane(initVector, normal, ref initVector);
                    initVector.Unitize();
                    IwVector3d normalBinormal = normal*initVector;
                    normalBinormal.Unitize();

                    IwCircle circle = new IwCircle(center2, initVector, normalBinormal,
                                                    new IwPeriodicExtent1d(0, 360), averageDistToCenter);
                    // Closed loops share the full 360 degrees evenly; for example 8 edges give 45
                    // degree steps, with vertex k landing at k times 45.
                    double angle = 360.0 / loop.Size;

                    IwVector3d pos = default(IwVector3d);
                    circle.EvaluatePoint(0, ref pos);

                    IwVector3d firstEdgeStartVertexNormal = firstEdge.StartVertex.ComputeAverageNormal();
                    // The circle point is not used directly: the vertex moves to the point nearest
                    // its current position on the line through the circle point along the vertex's
                    // average normal.
                    IwVector3d firstEdgeProjectPoint = IwGeometryUtilities.LineClosestPoint(pos, firstEdgeStartVertexNormal, firstEdge.StartPoint);
                    newVertexPositions.Add(firstEdge.StartVertex, firstEdgeProjectPoint);

                    int count = 1;
                    foreach (var edge in loop)
                    {
                        // The last edge ends at the first vertex, which already has a target;
                        // adding it again would also throw on the duplicate dictionary key.
                        if (edge != loop.LastElement) // we dont need to move the start vertex cause the first one has already been moved
                        {
                            IwVector3d nextPos = default(IwVector3d);
                            circle.EvaluatePoint(count * angle, ref nextPos);
                            IwVector3d edgeEndVertexNormal = edge.EndVertex.ComputeAverageNormal();
                            IwVector3d edgeProjectPoint = IwGeometryUtilities.LineClosestPoint(nextPos, edgeEndVertexNormal, edge.EndPoint);
                            ++count;
                            newVertexPositions.Add(edge.EndVertex, edgeProjectPoint);
                        }
                    }
                }
                else
                {
                    IwVector3d avgEdgeNormal = IwVector3d.Zero;
                    for (int i = 1; i < loop.Size; ++i)
                    {
                        IwVector3d prevEdgeNormal = loop[i - 1].CCWVector;
                        IwVector3d currEdgeNormal = loop[i].CCWVector;

                        // Products of consecutive edges' CCWVector are summed to get the chain's
                        // turning direction; if it points against the plane normal, the normal is
                        // flipped so the circle runs the same way as the chain.
                        avgEdgeNormal += prevEdgeNormal * currEdgeNormal;
                    }
                    if (avgEdgeNormal.Dot(normal) < 0)
                        normal *= (-1.0);


                    IwPolyEdge firstEdge = loop.FirstElement;
                    IwVector3d initVector = firstEdge.StartPoint - center2;
                    initVector.Unitize();
                    IwVector3d normalBinormal = normal * initVector;
                    normalBinormal.Unitize();

                    IwCircle circle = new IwCircle(center2, initVector, normalBinormal,
                                                    new IwPeriodicExtent1d(0, 360), averageDistToCenter);
                    // we are looking at the closest distance to the circle (the end of the loop point) 
                    // and we will use it to calculate the new angle 
                    double lastPoint = circle.ClosestPoint(loop.LastElement.EndPoint);
                    // The arc up to the point nearest the chain's last end point is split evenly;
                    // for example if that point is at parameter 270 and the chain has 3 edges, the
                    // end vertices go to 90, 180 and 270.
                    double angle = lastPoint / loop.Size;

                    IwVector3d pos = default(IwVector3d);
                    circle.EvaluatePoint(0, ref pos);

                    IwVector3d firstEdgeStartVertexNormal = firstEdge.StartVertex.ComputeAverageNormal();
                    IwVector3d firstEdgeProjectPoint = IwGeometryUtilities.LineClosestPoint(pos, firstEdgeStartVertexNormal, firstEdge.StartPoint);
                    newVertexPositions.Add(firstEdge.StartVertex, firstEdgeProjectPoint);

                    int count = 1;
                    // Every edge's end vertex is placed here, including the last, since an open
                    // chain does not return to its start.
                    foreach (var edge in loop)
                    {
                        IwVector3d nextPos = default(IwVector3d);
                        circle.EvaluatePoint(count * angle, ref nextPos);
                        IwVector3d edgeEndVertexNormal = edge.EndVertex.ComputeAverageNormal();
                        IwVector3d edgeProjectPoint = IwGeometryUtilities.LineClosestPoint(nextPos, edgeEndVertexNormal, edge.EndPoint);
                        ++count;
                        newVertexPositions.Add(edge.EndVertex, edgeProjectPoint);
                    }
                }

                foreach (var vertAndCount in uniqueVertsCounts)
                {
                    /// don't add the same point
                    var curVert = vertAndCount.Key;
                    // Every unique vertex has a target because the loop start and every edge end
                    // were assigned above.
                    var newPos = newVertexPositions[curVert];

                    // A vertex shared by two loops keeps the offset from the first loop that
                    // reached it.
                    if (!moveVertsDic.ContainsKey(curVert))
                    {
                        var startPos = curVert.Point;
                        var delta = (newPos - startPos);
                        moveVertsDic.Add(curVert, delta);
                    }
                }
            }
            #endregion

            // The dictionary holds offsets from current positions, not absolute targets.
            m_moveVerticesCMD = new IwMoveVerticesPMO(moveVertsDic,false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            // Snapping uses the same offset dictionary after the move has been applied.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveVertsDic);

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            // Undo reverses only the vertex move; if no run reached the move, the field is still
            // null and nothing is undone.
            if (m_moveVerticesCMD != null)
                m_moveVerticesCMD.Undo(SubDExec.ControlMesh);

            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.AlignLinear;
        }
    }

}
