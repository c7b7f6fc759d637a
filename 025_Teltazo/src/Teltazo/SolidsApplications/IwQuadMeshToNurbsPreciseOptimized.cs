/*
 * Converts a subdivided polygon mesh into a B-rep made of B-spline faces.
 * ConvertOptimizedSubDMeshToBrepPrecise drives the pipeline in a fixed order. It scales the mesh
 * to a standard size and marks boundary edges by tracing. It groups faces into composite faces
 * whose borders are split into composite edges, and builds one surface per composite face from two
 * families of edge polylines. It then sews the faces and scales the result back. The steps
 * communicate through state kept on the inherited base: composite faces and their edges, the
 * IsSmooth and skipValenceTrace attributes on mesh edges and vertices, TVertices and FinalBrep.
 * Each step relies on the attributes left by the one before it, so the order cannot be changed
 * freely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsApplications
{
    // Extends IwQuadMeshToNurbsPrecise and reuses its mesh references, composite-face maps,
    // tolerances and helpers such as ClampKnots, BuildSurface, IsTVertex and
    // GetCompositeFaceOfFace. All methods below read or write that inherited state rather than
    // keeping their own.
    [Serializable()]
    #region IwQuadMeshToNurbsPreciseOptimized
    public class IwQuadMeshToNurbsPreciseOptimized : IwQuadMeshToNurbsPrecise
    {
        #region Optimized Methods
        /// <summary>
        /// Finds the four corner vertices of the polygon that owns edge. It walks the face
        /// counter-clockwise, starting with the edge after edge, and keeps each edge's start vertex
        /// whose positive CCW angle is below testAngle. The array therefore begins at edge's end
        /// vertex and ends at edge's start vertex whenever those qualify. If more than four
        /// vertices pass, the threshold drops by 2 degrees; if fewer pass, it rises by 2. The walk
        /// then repeats. Example: a hexagon with angles 90, 90, 170, 90, 150, 90 gives four corners
        /// at 145 on the first pass.
        /// </summary>
        internal IwTArray<IwPolyVertex> ComputeQuadCorners(IwPolyEdge edge, double testAngle = 145)
        {
            // The side count is read once, before any walk. A face with exactly four sides takes
            // all its vertices and skips the angle test.
            double originalNumberOfSides = edge.PolyFace.GetNumberOfPolyEdges();
            IwTArray<IwPolyVertex> corners = new IwTArray<IwPolyVertex>();
            int slugCounter = 0;
            while (corners.Size != 4)
            {
                slugCounter = slugCounter + 1;
                // Caps the threshold search at 200 rounds. A face whose counts jump between 3 and
                // 5 as the threshold moves by 2 would otherwise keep adjusting. After the cap, the
                // corners from the last pass are returned.
                if (slugCounter > 200) { break; }

                //find corner vertices
                corners.ReSet();
                IwPolyEdge tparam = edge;
                while (true)
                {
                    IwPolyEdge nextPolyEdge = tparam.CCWPolyEdge;
                    // For a quad every start vertex is added, so the first pass yields four
                    // corners and the outer loop ends at once.
                    if (originalNumberOfSides == 4) { corners.Add(nextPolyEdge.StartVertex); }
                    else if (nextPolyEdge.CalculatePositiveCCWAngleDeg() < testAngle) { corners.Add(nextPolyEdge.StartVertex); }

                    // Casting both sides to object forces a reference comparison. The walk stops
                    // once the loop has come back round to the starting edge, after adding that
                    // edge's own start vertex.
                    if ((nextPolyEdge as object) == (edge as object)) { break; }
                    tparam = nextPolyEdge;
                }
                // Lowering the threshold lets fewer vertices count as corners. Example: at 145 a
                // vertex of 144 degrees is a corner, but after one step to 143 it is not.
                if (corners.Size > 4) { testAngle = testAngle - 2; }
                else if (corners.Size < 4) { testAngle = testAngle + 2; }
                else { break; }
            }
            // Only faces with four or more sides assert on a wrong count. A triangle ends with at
            // most three corners, and callers such as ComputeEdgeOutsidePoint must handle that.
            if (corners.Size != 4 && originalNumberOfSides >= 4) { IwAssert.Fails(); }
            return corners;
        }

        /// <summary>
        /// Gives a control point outside a composite face for the border edge edge. It moves to the
        /// face across the border (edge.Radial) and finds that face's four corners. The chosen
        /// endpoint of edge is projected onto the line from corner 3 to corner 0, giving a
        /// parameter u. The same u is then applied to the parallel line from corner 2 to corner 1.
        /// Example: corners 3=(0,0), 0=(1,0), 2=(0,1), 1=(1,1) and a start point (0.25,0) give
        /// u=0.25 and return (0.25,1), the matching point on the far side of the neighbouring face.
        /// </summary>
        internal IwVector3d ComputeEdgeOutsidePoint(IwPolyEdge edge, bool startPoint)
        {
            // the edge is inside a cent composite face and is a boundary of the comp face

            IwPolyEdge edgeADJ = edge.Radial;

            // The corners come from the neighbouring face, ordered by the CCW walk that starts
            // after edgeADJ, so their indexes depend on which edge of that face borders the
            // composite face.
            IwTArray<IwPolyVertex> corners = ComputeQuadCorners(edgeADJ);
            if (corners.Size != 4)
            {
                // A triangular neighbour is padded by repeating corner 1, giving [c0, c1, c1, c2].
                // The face is treated as a quad with one collapsed side, so the index-based lines
                // below still apply.
                if (corners.Size == 3) { corners.InsertAt(1, corners[1]); }
                else if (corners.Size > 4) { corners = ComputeQuadCorners(edgeADJ); }
                if (corners.Size != 4) { IwAssert.Fails(); }
            }
            if (startPoint)
            {
                // If the start vertex is already corner 3, the projection is skipped and corner 2,
                // the point directly across from it, is returned.
                if ((edge.StartVertex as object) == (corners[3] as object)) { return corners[2].Point; }

                // u is used as the parameter of P0 + u·V0 on the corner 3 to corner 0 side, as the
                // return expression applies it the same way to P1 + u·V1. u = 0 maps to corner 2
                // and u = 1 maps to corner 1.
                IwVector3d P0 = corners[3].Point;
                IwVector3d V0 = corners[0].Point - P0;
                double u;
                IwGeometryUtilities.LineClosestPoint(P0, V0, edge.StartPoint, out u);

                IwVector3d P1 = corners[2].Point;
                IwVector3d V1 = corners[1].Point - P1;

                return P1 + (u * V1);
            }
            else
            {
                // Mirror of the start-point case. When the end vertex already is corner 0, its
                // opposite point, corner 1, is returned with no projection.
                if ((edge.EndVertex as object) == (corners[0] as object)) { return corners[1].Point; }

                IwVector3d P0 = corners[3].Point;
                IwVector3d V0 = corners[0].Point - P0;
                double u;
                IwGeometryUtilities.LineClosestPoint(P0, V0, edge.EndPoint, out u);

                IwVector3d P1 = corners[2].Point;
                IwVector3d V1 = corners[1].Point - P1;

                return P1 + (u * V1);
            }

        }

        /// <summary>
        /// Builds a B-spline surface from a grid of control points. Each polyline in polyLines2
        /// becomes one inner row. Column 1 is the row's first vertex, and each further column is
        /// the shared vertex of one pair of half-edges. The outer ring (row 0, last row, column 0
        /// and last column) is first filled by linear extrapolation. Entries are then replaced by
        /// points taken from neighbouring faces wherever the border edge is neither lamina nor a
        /// crease reporting 100. Finally the corners are completed, and ClampKnots and BuildSurface
        /// produce the surface.
        /// </summary>
        internal IwBSplineSurface CreateSurfaceFromPolyLinesOptimized(SymmetryDescription sym, IwTArray<IwTArray<IwPolyEdge>> polyLines2
            , IwTArray<IwOrientationType> polyLineOrients2, double knotRemoveTol, bool fixTopRow = false, int subdLevel = 0)
        {
            // Example: three polylines of six half-edges each give 5 rows and 6/2 + 3 = 6 columns.
            // These are outer column 0, the start column 1, columns 2 to 4 from edge pairs j = 0,
            // 2 and 4, and outer column 5.
            int numRows = polyLines2.Size + 2;
            int numCols = polyLines2[0].Size / 2 + 3;
            IwVector3d[,] cPoints = new IwVector3d[numRows, numCols];
            IwTArray<IwPolyVertex> boundaryCornerVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> lastSidePolyVertices = new IwTArray<IwPolyVertex>();


            for (int i = 0; i < polyLines2.Size; i++)
            {
                IwTArray<IwPolyEdge> polyLine = polyLines2[i];
                // The reversal is done in place on the array stored in polyLines2. Later reads of
                // polyLines2[0] and polyLines2.LastElement, and the caller's arrays, therefore see
                // the reversed order.
                if (polyLineOrients2[i] == IwOrientationType.kOppositeOrientationType)
                {
                    polyLine.ReverseArray();
                }

                // this will not work if the first halfedge is degenerate
                cPoints[i + 1, 1] = polyLine[0].StartPoint;
                // These vertex lists record the first and last mesh vertex of every row. They are
                // used later to find the mesh edges that run along the left and right sides of the
                // grid.
                boundaryCornerVertices.Add(polyLine[0].StartVertex);
                lastSidePolyVertices.Add(polyLine.LastElement.EndVertex);
                // After reversal an opposite-oriented polyline runs backwards edge by edge. Its
                // row therefore begins at edge 0's end vertex and finishes at the last edge's
                // start vertex, and the values just added are replaced.
                if (polyLineOrients2[i] == IwOrientationType.kOppositeOrientationType)
                {
                    cPoints[i + 1, 1] = polyLine[0].EndPoint;
                    boundaryCornerVertices.RemoveLast();
                    boundaryCornerVertices.Add(polyLine[0].EndVertex);
                    lastSidePolyVertices.RemoveLast();
                    lastSidePolyVertices.Add(polyLine.LastElement.StartVertex);

                }

                // Stepping by 2 consumes one face's pair of half-edges per column. The shared
                // vertex is the end of the first edge in the pair, or the start of the second edge
                // when the line is reversed.
                for (int j = 0; j < polyLine.Size; j += 2)
                {
                    if (polyLineOrients2[i] == IwOrientationType.kOppositeOrientationType)
                    {
                        cPoints[i + 1, (j / 2) + 2] = polyLine[j + 1].StartPoint;
                    }
                    else
                    {
                        cPoints[i + 1, (j / 2) + 2] = polyLine[j].EndPoint;
                    }
                }

                //linear extensions to subdivide the surface
                cPoints[i + 1, 0] = 2.0 * cPoints[i + 1, 1] - cPoints[i + 1, 2];
                // The outer columns mirror the second column through the first. Example: column 1
                // at (1,0) and column 2 at (2,0) give column 0 at 2·(1,0) − (2,0) = (0,0).
                cPoints[i + 1, numCols - 1] = 2.0 * cPoints[i + 1, numCols - 2] - cPoints[i + 1, numCols - 3];

            }

            //linear extensions to subdivide the surface
            for (int j = 0; j < numCols; j++)
            {
                // This runs after every inner row is filled, so rows 1, 2 and the last two inner
                // rows already hold values. Row 0 and the last row extend each column linearly
                // past the border.
                cPoints[0, j] = 2.0 * cPoints[1, j] - cPoints[2, j];
                cPoints[numRows - 1, j] = 2.0 * cPoints[numRows - 2, j] - cPoints[numRows - 3, j];
            }

            // extend first and last poly edges
            IwTArray<IwPolyEdge> polyLine1 = polyLines2[0];
            // Replaces the linear outer row 0 with points from the faces beyond the first
            // polyline. For j = 0 the start of the first edge gives the corner column 1. For each
            // pair, the end of the second edge gives column j/2 + 2.
            for (int j = 0; j < polyLine1.Size; j += 2)
            {
                IwPolyEdge edgeToOutSide = polyLine1[j];
                IwPolyEdge edgeToOutSideAlt = polyLine1[j + 1];
                if (edgeToOutSide.IsLamina() == false)
                {
                    // make sure not a crease. If it is, do not add linear figmet extensions in crease direction
                    double par;
                    // Lamina edges have no face beyond them, and creases reporting exactly 100
                    // keep their linear extension. Any other edge, including a crease with another
                    // value, takes the neighbour-derived point.
                    if (edgeToOutSide.IsSubDCrease(out par) == false || par != 100)
                    {
                        if (j == 0)
                        {
                            IwVector3d outsidePoint = ComputeEdgeOutsidePoint(edgeToOutSide, true);
                            cPoints[0, 1] = outsidePoint;
                        }

                        IwVector3d outsidePointAlt = ComputeEdgeOutsidePoint(edgeToOutSideAlt, false);
                        cPoints[0, (j / 2) + 2] = outsidePointAlt;

                    }
                }

            }


            // Same replacement for the last row. The start/end flags are swapped relative to row 0
            // because this polyline borders the composite face from the other side.
            IwTArray<IwPolyEdge> polyLine2 = polyLines2.LastElement;
            for (int j = 0; j < polyLine2.Size; j += 2)
            {
                IwPolyEdge edgeToOutSide = polyLine2[j];
                IwPolyEdge edgeToOutSideAlt = polyLine2[j + 1];
                if (edgeToOutSide.IsLamina() == false)
                {
                    // make sure not a crease. If it is, do not add linear figmet extensions in crease direction
                    double par;
                    if (edgeToOutSide.IsSubDCrease(out par) == false || par != 100)
                    {
                        if (j == 0)
                        {
                            IwVector3d outsidePoint = ComputeEdgeOutsidePoint(edgeToOutSide, false);
                            cPoints[numRows - 1, 1] = outsidePoint;
                        }

                        // This call passes edgeToOutSideAlt, as does the matching step for the first
                        // polyline.
                        IwVector3d outsidePointAlt = ComputeEdgeOutsidePoint(edgeToOutSideAlt, true);
                        cPoints[numRows - 1, (j / 2) + 2] = outsidePointAlt;

                    }
                }
            }

            // extend top and bottom polyedges
            IwTArray<IwPolyEdge> edgesAtNegativeEdge = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesAtLastEdge = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesToExtend = new IwTArray<IwPolyEdge>();
            // Finds the mesh edges that run between the first vertices of consecutive rows, for
            // the left outer column. A direct edge from the later vertex back to the earlier one
            // is stored twice, so the pair loop below reads it as both edgeToOutSide and its
            // alternate. Without a direct edge, a minimal path supplies its first and last edges.
            // Example: three rows give two pairs here.
            for (int i = 1; i < boundaryCornerVertices.Size; i++)
            {
                IwPolyVertex tv = boundaryCornerVertices[i];
                IwPolyVertex lv = boundaryCornerVertices[i - 1];
                tv.GetStartingPolyEdges(edgesToExtend);
                bool found = false;
                foreach (IwPolyEdge edge in edgesToExtend)
                {
                    if (edge.EndVertex == lv)
                    {
                        edgesAtNegativeEdge.Add(edge);
                        edgesAtNegativeEdge.Add(edge);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
                    IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(tv, lv, newEdges, null);
                    edgesAtNegativeEdge.Add(newEdges.FirstElement);
                    edgesAtNegativeEdge.Add(newEdges.LastElement);
                }
            }
            for (int i = 1; i < lastSidePolyVertices.Size; i++)
            {
                IwPolyVertex lv = lastSidePolyVertices[i - 1];
                IwPolyVertex tv = lastSidePolyVertices[i];
                // The right side walks from the earlier row's last vertex to the later one, the
                // reverse of the left side. When the minimal path is empty, no pair is added for
                // that gap.
                lv.GetStartingPolyEdges(edgesToExtend);
                bool found = false;
                foreach (IwPolyEdge edge in edgesToExtend)
                {
                    if (edge.EndVertex == tv)
                    {
                        edgesAtLastEdge.Add(edge);
                        edgesAtLastEdge.Add(edge);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
                    IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(lv, tv, newEdges, null);
                    if (newEdges.Size > 0)
                    {
                        edgesAtLastEdge.Add(newEdges.FirstElement);
                        edgesAtLastEdge.Add(newEdges.LastElement);
                    }
                }
            }




            // Fills outer column 0 in the same way. For j = 0 the first edge gives row 1, and each
            // pair's alternate edge gives row j/2 + 2. Example: two pairs (j = 0 and 2) fill rows
            // 1, 2 and 3.
            for (int j = 0; j < edgesAtNegativeEdge.Size; j += 2)
            {
                IwPolyEdge edgeToOutSide = edgesAtNegativeEdge[j];
                IwPolyEdge edgeToOutSideAlt = edgesAtNegativeEdge[j + 1];
                if (edgeToOutSide.IsLamina() == false)
                {
                    // make sure not a crease. If it is, do not add linear figmet extensions in crease direction
                    double par;
                    if (edgeToOutSide.IsSubDCrease(out par) == false || par != 100)
                    {
                        if (j == 0)
                        {
                            IwVector3d outsidePoint = ComputeEdgeOutsidePoint(edgeToOutSide, false);
                            cPoints[1, 0] = outsidePoint;
                        }

                        IwVector3d outsidePointAlt = ComputeEdgeOutsidePoint(edgeToOutSideAlt, true);
                        cPoints[(j / 2) + 2, 0] = outsidePointAlt;

                    }
                }
            }

            // Fills the last outer column from the right-side edges, with the start/end flags
            // swapped relative to the left side.
            for (int j = 0; j < edgesAtLastEdge.Size; j += 2)
            {
                IwPolyEdge edgeToOutSide = edgesAtLastEdge[j];
                IwPolyEdge edgeToOutSideAlt = edgesAtLastEdge[j + 1];
                if (edgeToOutSide.IsLamina() == false)
                {
                    // make sure not a crease. If it is, do not add linear figmet extensions in crease direction
                    double par;
                    if (edgeToOutSide.IsSubDCrease(out par) == false || par != 100)
                    {
                        if (j == 0)
                        {
                            IwVector3d outsidePoint = ComputeEdgeOutsidePoint(edgeToOutSide, true);
                            cPoints[1, numCols - 1] = outsidePoint;
                        }

                        IwVector3d outsidePointAlt = ComputeEdgeOutsidePoint(edgeToOutSideAlt, false);
                        cPoints[(j / 2) + 2, numCols - 1] = outsidePointAlt;

                    }
                }
            }
            //corner figmets
            cPoints[0, 0] = cPoints[1, 1] + cPoints[0, 1] - cPoints[1, 1] + cPoints[1, 0] - cPoints[1, 1];
            // The four outer corners complete a parallelogram from their two outer neighbours and
            // the inner diagonal point. For corner [0,0] the expression reduces to [0,1] + [1,0] −
            // [1,1]. Example: [1,1]=(1,1), [0,1]=(1,0) and [1,0]=(0,1) give (0,0).
            cPoints[0, numCols - 1] = cPoints[1, numCols - 2] + cPoints[0, numCols - 2] - cPoints[1, numCols - 2] + cPoints[1, numCols - 1] - cPoints[1, numCols - 2];
            cPoints[numRows - 1, 0] = cPoints[numRows - 2, 1] + cPoints[numRows - 1, 1] - cPoints[numRows - 2, 1] + cPoints[numRows - 2, 0] - cPoints[numRows - 2, 1];
            cPoints[numRows - 1, numCols - 1] = cPoints[numRows - 2, numCols - 2] + cPoints[numRows - 1, numCols - 2] - cPoints[numRows - 2, numCols - 2] + cPoints[numRows - 2, numCols - 1] - cPoints[numRows - 2, numCols - 2];





            // now check respective tvertex corners
            IwPolyEdge firstEdg = polyLine1[0];
            // When both edges on the way are manifold, corner [0,0] is replaced by a real mesh
            // vertex. The path crosses the first edge, steps CCW in the neighbour face, crosses
            // again, and takes the start of that edge's CW neighbour. If the reached vertex is a
            // T-vertex whose recorded edge is tedge, the point moves one more CW edge along.
            if (firstEdg.IsManifold() && firstEdg.Radial.CCWPolyEdge.IsManifold() == true)
            {
                IwPolyEdge tedge = firstEdg.Radial.CCWPolyEdge.Radial;
                cPoints[0, 0] = tedge.CWPolyEdge.StartPoint;
                if (IsTVertex(tedge.StartVertex) && TVertices[tedge.StartVertex] == tedge)
                {
                    cPoints[0, 0] = tedge.CWPolyEdge.CWPolyEdge.StartPoint;
                }
            }

            // Top-right corner: from the last edge of the first row, the path goes CCW, across,
            // CCW and across again. The start of the CW neighbour there becomes the corner point.
            IwPolyEdge lastEdg = polyLine1.LastElement;
            if (lastEdg.CCWPolyEdge.IsManifold() == true && lastEdg.CCWPolyEdge.Radial.CCWPolyEdge.IsManifold())
            {
                IwPolyEdge tedge = lastEdg.CCWPolyEdge.Radial.CCWPolyEdge.Radial.CWPolyEdge;
                cPoints[0, numCols - 1] = tedge.StartPoint;

                IwPolyVertex tv = tedge.StartVertex;
                if (IsTVertex(tv))
                {
                    IwPolyEdge xedge = TVertices[tv];
                }
            }

            // Bottom-left corner of the last row: the path crosses the first edge, steps CW,
            // crosses again and takes the end of the CCW neighbour. When that end is a T-vertex
            // whose recorded edge's CW neighbour is tedge, the recorded edge's CCW neighbour end
            // is used instead.
            IwPolyEdge firstEdg1 = polyLines2.LastElement.FirstElement;
            if (firstEdg1.IsManifold() && firstEdg1.Radial.CWPolyEdge.IsManifold() == true)
            {
                IwPolyEdge tedge = firstEdg1.Radial.CWPolyEdge.Radial;
                cPoints[numRows - 1, 0] = tedge.CCWPolyEdge.EndPoint;
                if (IsTVertex(tedge.EndVertex))
                {
                    IwPolyEdge xedge = TVertices[tedge.EndVertex];
                    if (xedge.CWPolyEdge == tedge)
                    {
                        cPoints[numRows - 1, 0] = xedge.CCWPolyEdge.EndPoint;
                    }
                }
            }

            // Bottom-right corner: the start of tedge's CW neighbour becomes the corner. It is
            // replaced by the T-vertex's recorded edge start when that recorded edge is the vertex
            // two CW steps back.
            IwPolyEdge lastEdg1 = polyLines2.LastElement.LastElement;
            if (lastEdg1.IsManifold() && lastEdg1.Radial.CCWPolyEdge.IsManifold() == true)
            {
                IwPolyEdge tedge = lastEdg1.Radial.CCWPolyEdge.Radial;
                cPoints[numRows - 1, numCols - 1] = tedge.CWPolyEdge.StartPoint;
                IwPolyVertex tv = tedge.CWPolyEdge.CWPolyEdge.StartVertex;
                if (IsTVertex(tv))
                {
                    IwPolyEdge xedg = TVertices[tv];
                    if (xedg == tedge.CWPolyEdge.CWPolyEdge)
                    { cPoints[numRows - 1, numCols - 1] = xedg.StartPoint; }
                }
            }

            //subd level 1 row fixup
            if (fixTopRow && subdLevel == 1)
            {
                // Runs only when the caller sets fixTopRow and passes subdLevel 1. Both default to
                // off. In a quad neighbour, two CCW steps from the radial edge reach the opposite
                // side. That side's midpoint and start are written into columns 2 and 3 of the
                // last row, and the last-edge side's midpoint into column 4. The grid must
                // therefore have at least five columns.
                IwTArray<IwPolyEdge> edges = polyLines2.LastElement;
                IwPolyEdge firstEdge = edges[0];
                IwPolyEdge firstAdjEdge = firstEdge.Radial;
                if (firstAdjEdge != null)
                {
                    IwPolyEdge secondEdge = firstAdjEdge.CCWPolyEdge.CCWPolyEdge;
                    cPoints[numRows - 1, 2] = (secondEdge.StartPoint + secondEdge.EndPoint) / 2;
                    cPoints[numRows - 1, 3] = secondEdge.StartPoint;
                }


                IwPolyEdge lastEdge = edges.LastElement;
                IwPolyEdge lastAdjEdge = lastEdge.Radial;
                if (lastAdjEdge != null)
                {
                    IwPolyEdge secondEdge = lastAdjEdge.CCWPolyEdge.CCWPolyEdge;
                    cPoints[numRows - 1, 4] = (secondEdge.StartPoint + secondEdge.EndPoint) / 2;

                }
            }


            // The whole grid, outer ring included, goes through ClampKnots. The four corner
            // entries are then overwritten. Whatever ClampKnots did to them, the surface corners
            // become the limit-surface positions of the four extreme mesh vertices, evaluated with
            // the symmetry description.
            ClampKnots(cPoints, numRows, numCols, true, true);

            // now set the end points to the exact value
            cPoints[0, 0] = IwSSExec.EvaluatePointOnLimitOptimized(polyLines2[0][0].StartVertex, sym);
            cPoints[0, numCols - 1] = IwSSExec.EvaluatePointOnLimitOptimized(polyLines2[0].LastElement.EndVertex, sym);
            // The last row's corners use edge 0's end and the last edge's start. This matches the
            // reversed order that an opposite-oriented last polyline has after the loop above.
            cPoints[numRows - 1, 0] = IwSSExec.EvaluatePointOnLimitOptimized(polyLines2.LastElement[0].EndVertex, sym);
            cPoints[numRows - 1, numCols - 1] = IwSSExec.EvaluatePointOnLimitOptimized(polyLines2.LastElement.LastElement.StartVertex, sym);




            // The knot-removal tolerance passed in by the caller (1e-10 from
            // CreatePreciseSurfacesOptimized) goes to BuildSurface, which returns the final
            // surface.
            return BuildSurface(cPoints, numRows, numCols, knotRemoveTol, true);
        }

        /// <summary>
        /// Checks the neighbours of one composite face. For every poly edge on its composite edges,
        /// it looks across manifold edges to the neighbouring composite face. It asserts when that
        /// face cannot be found or has no surface. The surfaces seen are kept only in a local set,
        /// and nothing on the mesh or surfaces is changed.
        /// </summary>
        internal void SyncronizeCFEdgesOptimized(IwMTNCompositeFace cf)
        {
            HashSet<IwSurface> processedSurfaces = new HashSet<IwSurface>();

            // Without a surface on cf itself, nothing is checked.
            if (cf.Surface == null) { IwAssert.Fails(); return; }

            foreach (IwMTNCompositeEdge ce in cf.CompositeEdges)
            {
                foreach (IwPolyEdge edg in ce.GetPolyEdges())
                {
                    IwPolyEdge edgeAdj = edg.Radial;
                    if (edgeAdj != null && edgeAdj.IsManifold())
                    {

                        IwPolyFace adjFace = edgeAdj.PolyFace;
                        IwMTNCompositeFace cff = GetCompositeFaceOfFace(adjFace);
                        if (cff == null) { IwAssert.Fails(); continue; }

                        IwSurface surfadj = cff.Surface;
                        if (processedSurfaces.Contains(surfadj) == false)
                        {
                            processedSurfaces.Add(surfadj);
                            // A null neighbour surface is added to the set like any other. Further
                            // edges bordering surfaceless neighbours are then skipped, so the
                            // assert fires at most once per composite face.
                            if (surfadj == null) { IwAssert.Fails(); }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Numbers the composite faces by their position in the array, storing it in UserIndex,
        /// then runs the neighbour check on each face in that order.
        /// </summary>
        internal void SyncronizeAllSurfaceEdgesOptimized()
        {
            IwTArray<IwMTNCompositeFace> compositeFaces = GetCompositeFaces();

            for (int i = 0; i < compositeFaces.Size; i++) { compositeFaces[i].UserIndex = i; }


            foreach (IwMTNCompositeFace cf in compositeFaces)
            {
                SyncronizeCFEdgesOptimized(cf);
            }


        }

        /// <summary>
        /// Creates a B-spline surface for each composite face that has none yet and is not of type
        /// TriangleInsideQuads. It extracts two polyline families with GetSurfaceEdgesOptimized and
        /// builds the surface from the second family. Any failure, whether a bad status, rows of
        /// unequal length or an exception, leaves the face's Surface null and moves on to the next
        /// face.
        /// </summary>
        internal void CreatePreciseSurfacesOptimized(SymmetryDescription sym)
        {
            {
                HashSet<IwMTNCompositeFace> skipSet = new HashSet<IwMTNCompositeFace>();
                IwTArray<IwMTNCompositeFace> compositeFaces = GetCompositeFaces();
                //non triangle inside quads first



                IwTArray<IwMTNCompositeFace> triangleInQuads = new IwTArray<IwMTNCompositeFace>();
                foreach (IwMTNCompositeFace cf in compositeFaces)
                {
                    if (cf.ShapeType == IwMTNFaceShapeType.TriangleInsideQuads) { triangleInQuads.Add(cf); }

                }
                // The count is taken once, so the loop covers exactly the faces present when it
                // starts.
                int size = compositeFaces.Size;
                for (int cfInd = 0; cfInd < size; cfInd++)
                {
                    IwMTNCompositeFace cf = compositeFaces[cfInd];
                    // possibility that this face already has a surface from a neighbor
                    if (cf.Surface != null || cf.ShapeType == IwMTNFaceShapeType.TriangleInsideQuads) { continue; }
                    if (cf.ShapeType == IwMTNFaceShapeType.FiveSidedpatch && cf.Surface != null) { continue; }
                    if (skipSet.Contains(cf)) { continue; }

                    try
                    {



                        IwTArray<IwTArray<IwPolyEdge>> polyLines1 = new IwTArray<IwTArray<IwPolyEdge>>();
                        IwTArray<IwOrientationType> polyLine1Orients = new IwTArray<IwOrientationType>();
                        IwTArray<IwTArray<IwPolyEdge>> polyLines2 = new IwTArray<IwTArray<IwPolyEdge>>();
                        IwTArray<IwOrientationType> polyLine2Orients = new IwTArray<IwOrientationType>();

                        IwStatus status = GetSurfaceEdgesOptimized(cf, polyLines1, polyLine1Orients, polyLines2, polyLine2Orients);
                        if (status != IwStatus.kOK)
                        {
                            IwAssert.Message("*************Surface Creation Failed*************");
                            cf.Surface = null;
                            continue;
                        }

                        // The grid in CreateSurfaceFromPolyLinesOptimized takes its column count
                        // from the first polyline, so all polylines must have the same number of
                        // edges. Example: sizes 6, 6 and 4 stop at the third line and no surface
                        // is built.
                        bool nonMatched = false;
                        for (int pind = 1; pind < polyLines2.Size; pind++)
                        {
                            int n1 = polyLines2[pind - 1].Size; int n2 = polyLines2[pind].Size;
                            if (n1 != n2) { nonMatched = true; break; }
                        }
                        if (nonMatched)
                        {
                            IwAssert.Message("*************Surface Creation Failed*************");
                            cf.Surface = null;

                        }
                        else
                        {

                            IwBSplineSurface newSurface = CreateSurfaceFromPolyLinesOptimized(sym, polyLines2, polyLine2Orients, 1e-10);
                            // U and V are exchanged on the finished surface, so its U direction
                            // runs across the polylines rather than along them.
                            newSurface.SwapUV();
                            cf.Surface = newSurface;
                       }
                    }
                    catch
                    {
                        // Any exception from extraction or surface building is caught here, so one
                        // bad composite face does not stop the faces after it.
                        IwAssert.Message("Failed to Create Precise Surface");
                        cf.Surface = null;
                    }
                }
            }
        }
        #endregion
        #region ConvertOptimizedSubDMeshToBrepPrecise

        /// <summary>
        /// Main entry point. It scales the subdivided input so its bounding diagonal is 100, cleans
        /// and prepares the mesh, and detects edges. It builds composite faces and edges and
        /// creates one surface per composite face. It then adds the visible ones to a new B-rep
        /// with face tags, scales that B-rep back and sews it. resultingBrep stays null unless the
        /// steps up to the assignment succeed. Cancellation is rethrown, while other errors only
        /// log a message.
        /// </summary>
        public void ConvertOptimizedSubDMeshToBrepPrecise(SymmetryDescription sym, out IwBrep resultingBrep)
        {
            IwPolyBrep polyBrep = SubdividedPolyBrepInput;
            IwBrep constraintBrep = ConstrantBrep;
            resultingBrep = null;


            // A default progress printer is created only when none was supplied, and it gets the
            // outer task range 0 to 100.
            if (ProgressTracker == null) { ProgressTracker = new IwProgressPrinter(); ProgressTracker.SetCurrentOuterTask("ConvertOrganicSubDMeshToBrep", 0.0, 100.0); }


            ProgressTracker.SetCurrentTask("SetUp", 0.0, 15.0);


            HiPerfTimer profileTimer = new HiPerfTimer();
            profileTimer.Start();




            // lets rescale the whole input object so that it's diagonal corners are some constant length. This will avoid any tolerance related size problems.
            IwExtent3d bbox = new IwExtent3d();
            polyBrep.CalculateBoundingBox(ref bbox);
            IwVector3d diag = bbox.DiagonalVector;
            double length = diag.Length();

            ProgressTracker.UpdateCurrentTaskPercentage(0.05);
            // Example: a diagonal of length 250 gives scaleFactor 0.4, so the scaled diagonal
            // measures 100 whatever the input size.
            double scaleFactor = 100.0 / length;
            IwVector3d scaleVector = new IwVector3d(scaleFactor, scaleFactor, scaleFactor);
            // The shift uses the bounding-box centre times scaleFactor. If the scale is applied
            // before the shift, a point p maps to s·(p − c). origin1 with scale 1/s then maps it
            // back to p.
            IwVector3d centerVector = bbox.Evaluate(0.5, 0.5, 0.5);
            centerVector = centerVector * scaleFactor;
            IwAxis2Placement origin = new IwAxis2Placement(-centerVector);
            IwAxis2Placement origin1 = new IwAxis2Placement(centerVector / scaleFactor);
            IwVector3d scaleVectora = new IwVector3d(1, 1, 1);
            IwAxis2Placement transf = origin;
            transf.Scale = scaleVector;

            // The symmetry plane gets the same scale and shift so it stays aligned with the scaled
            // mesh. Without symmetry a default placement is stored.
            if (sym.SymmetryType != IwSymmetryType.NoSymmetry) { sym.SymmetryPlane = sym.SymmetryPlane.TransformAxis2PlacementWithScale(transf); }
            else { sym.SymmetryPlane = new IwAxis2Placement(false); }
            // Now change the size of the poly object
            polyBrep.Transform(origin, scaleVector);
            // The finer mesh and the constraint B-rep are scaled with the input so all geometry
            // shares one frame. The constraint B-rep is scaled back in the finally block.
            if (FinerPolyBrep != null) { FinerPolyBrep.Transform(origin, scaleVector); }
            if (constraintBrep != null) { constraintBrep.Transform(origin, scaleVector); }





            ProgressTracker.UpdateCurrentTaskPercentage(zeroAngleDeg);
            resultingBrep = null;


            // Presets for the precise conversion. MaxQuadExtensionAngleDeg = 30 is the threshold
            // used by the last angle check in EdgeDetectionByValenceTracePreciseOptimized.
            NumFaceExpansionRings = 0;
            // lets do the appropriate presets
            // prec settings
            MaxEdgeAngleDeg = 180;
            MaxQuadExtensionAngleDeg = 30.0;
            TangentSurfaceAngleToleranceDeg = 1;


            try
            {
                ProgressTracker.UpdateCurrentTaskPercentage(0.2);

                // The degenerate-face tolerance is 150 times the mesh tolerance, measured after
                // rescaling.
                polyBrep.RemoveDegenerateFaces(polyBrep.Tolerance * 150.0);// just in case
                profileTimer.ShowAndReStart("RemoveDegenerateFaces");

                ProgressTracker.UpdateCurrentTaskPercentage(0.25);
                polyBrep.RemoveInvisibleEdges(false);
                profileTimer.ShowAndReStart("RemoveInvisibleEdges");


                //preprocess the brep. Delete all nonexistent faces. Even if there is a single invibible edge, make it to as it is an indentation
                this.SetupMesh(polyBrep, checkForValidInput: false);


                profileTimer.ShowAndReStart("SetupMesh");


                ProgressTracker.UpdateCurrentTaskPercentage(0.5);







                // mark all edges as smooth before diagnostic
                foreach (IwPolyEdge edge in polyBrep.GetPolyEdges()) { edge.Attr().IsSmooth = true; }
                // Every edge was just set to smooth. Edge detection later clears IsSmooth only on
                // edges it marks as boundaries, so any edge it leaves alone counts as interior.
                this.ComputeVertexValences();
                ProgressTracker.UpdateCurrentTaskPercentage(0.7);
                profileTimer.ShowAndReStart("ComputeVertexValences");


                // this will do it only if necessary. Called by highelvelOperation  
                HighValenceVertexRemovalMinEdgeCount = 10;
                // The minimum edge count is set to 10 just before the call, so any earlier value
                // of HighValenceVertexRemovalMinEdgeCount is replaced.
                this.FixupHighValenceVertices(HighValenceVertexRemovalMinEdgeCount, HighValenceVertexRemovalExpansionRings);
                profileTimer.ShowAndReStart("FixupHighValenceVertices");


                ProgressTracker.UpdateCurrentTaskPercentage(1.0);

                ProgressTracker.SetCurrentTask("Edge Detection", 30.0, 32.0);







                ProgressTracker.UpdateCurrentTaskPercentage(0.01);

                // A fillet break ratio of 0 skips the fillet-break pass inside edge detection,
                // which runs only for a positive ratio.
                this.EdgeDetectionByValenceTracePreciseOptimized(0);



                // Debug drawing: clears the graphics and draws the current mesh state.
                Gfx.Erase();
                this.Draw();
                ProgressTracker.UpdateCurrentTaskPercentage(1.0);
                profileTimer.ShowAndReStart("EdgeDetectionByValenceTrace");



                // create composite edges and then nurbs surface. Note that currently we only support 4 sided HALF EDGES

                BuildAllCompositeFaces();

                // Composite edges are forced to rebuild (last-but-one argument true) without
                // matching adjacent faces, so they reflect the edges just detected.
                BuildOrUpdateCompositesOptimized(-1, true, false, true,false);

               

                // build surface connectivity

                this.FinalBrep = new IwBrep();
                this.FinalBrep.SetTolerance(0.001);// this is the ek28 tol. Need to calcuate tolerance differently (tol*xform scale = pb tol)

                // Surfaces must exist before the neighbour check that follows, which asserts on
                // composite faces still lacking one.
                CreatePreciseSurfacesOptimized(sym);


                SyncronizeAllSurfaceEdgesOptimized();

                IwFace foundFace = null;
                // Composite faces without a surface are left out. So are faces whose first
                // original mesh face is invisible. Each remaining face gets a backward tag holding
                // that first original face's persistent ID, and BrepTags keeps faces and tags at
                // matching indexes.
                foreach (IwMTNCompositeFace cf in GetCompositeFaces())
                {
                    if (cf.Surface == null) { continue; }
                    IwTArray<IwPolyFace> originalFaces = new IwTArray<IwPolyFace>();
                    cf.GetOriginalFaces(originalFaces);
                    if(originalFaces.Size > 0) { if(originalFaces[0].IsVisible == false) { continue; }  }

                    this.FinalBrep.CreateFaceFromSurface(cf.Surface, cf.Surface.NaturalUVDomain, ref foundFace);
                    BackwardsFaceTagging ft = new BackwardsFaceTagging();
                    ft.ControlIDs.Add(originalFaces[0].PersistentID);
                    BrepTags.Faces.Add(foundFace);
                    BrepTags.BackFaceTags.Add(ft);
                }
               
                resultingBrep = this.FinalBrep;

                // The inverse of the earlier transform: a shift by the original centre with scale
                // 1/scaleFactor returns the B-rep to input coordinates. The tolerance is then
                // reset for that size.
                resultingBrep.Transform(origin1, scaleVectora / scaleFactor);
                resultingBrep.SetTolerance();

                // Sewing runs with problem reporting and result validation off and edge splitting
                // at vertices on. The parallel options allow one worker per processor.
                IwSew sew = new IwSew(new IwSewCallBack(), resultingBrep.Tolerance, true, true);
                sew.m_doRegionNesting = true;
                sew.m_fastEdgeCompare = true;
                sew.m_ignoreProblems = true;
                sew.m_splitEdgesWithVertices = true;
                sew.m_validateResult = false;
                ParallelOptions po = new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount };
                sew.DoSewing(resultingBrep, po);
           

               
                // FinalBrep is cleared so only resultingBrep refers to the new B-rep.
                this.FinalBrep = null;

                ProgressTracker.SetCurrentTask("Finalization", 90, 100);
            }
            catch (IwCanceledImportException ex)
            {
                
                throw ex;
              
            }
            catch (Exception e)
            {
                // An exception that wraps a cancellation is unwrapped so callers see the
                // cancellation itself. Any other error is only reported, and resultingBrep keeps
                // whatever it held at that moment.
                if (e.InnerException is IwCanceledImportException) {  throw e.InnerException;   }
                

                IwAssert.Message("Fatal Error in Mesh To NURBS conversion");
            }
            finally
            {
                // transform back the object

                if (constraintBrep != null)
                {
                    constraintBrep.Transform(origin1, scaleVectora / scaleFactor);
                }

                // Runs on every exit path, including rethrown cancellations, after the constraint
                // B-rep is scaled back.
                Dispose();
            }




        }



        #endregion
        /// <summary>
        /// Rebuilds the composite edges of each non-frozen, non-empty composite face. A quad patch
        /// left with only two composite edges has strips of faces split off into a new composite
        /// face. This happens when the start vertex of one side's first edge does not have valence
        /// 4. The distinct end vertices of the face's composite edges are then collected, and a
        /// message is logged when there are more than four.
        /// </summary>
        public void BuildOrUpdateCompositesOptimized(int quadWrapLevel, bool forceRebuildAll, bool matchAdjacentFaces, bool forceRebuildCompEdges, bool NoDeleteInteriorEdges = false)
        {

            foreach (IwMTNCompositeFace cf in GetCompositeFaces())
            {
                if (cf.FacesOfComposite.Size > 0 && !cf.Frozen)
                {
                    RebuildCompositeEdgesOptimized(cf, forceRebuildCompEdges, matchAdjacentFaces);
                    IwTArray<IwMTNCompositeEdge> cedges = cf.CompositeEdges;
                    IwTArray<IwPolyVertex> vertsOfCf = new IwTArray<IwPolyVertex>();

                    if (cedges != null && cedges.Size > 0)
                    {
                        // Two composite edges on a quad patch means its border was not split into
                        // four sides. The first side whose first edge is manifold and starts at a
                        // vertex of valence other than 4 decides where strips are taken.
                        if ((cedges.Size == 2) && (cf.ShapeType == IwMTNFaceShapeType.Quadpatch))
                        {

                            IwPolyEdge edge1 = cedges[0].GetFirstPolyEdge();
                            IwPolyEdge edge2 = cedges[1].GetFirstPolyEdge();
                            IwTArray<IwPolyFace> additionalFaces = null;
                            if (edge1.IsManifold() && edge1.StartVertex.ComputeValence() != 4)
                            {
                                additionalFaces = FindStripOnCompositeFace(cf, edge1);
                                IwTArray<IwPolyEdge> edgs1 = cedges[0].GetPolyEdges();
                                // One strip is taken per edge for the first half of the side's
                                // edges. Example: six poly edges give strips from edges 0, 1 and
                                // 2, since i runs 1 to 2 and edge 0 was taken above.
                                for (int i = 1; i < edgs1.Size / 2; i++)
                                {
                                    additionalFaces.Append(FindStripOnCompositeFace(cf, edgs1[i]));
                                }
                            }
                            else if (edge2.IsManifold() && edge2.StartVertex.ComputeValence() != 4)
                            {
                                additionalFaces = FindStripOnCompositeFace(cf, edge2);
                                IwTArray<IwPolyEdge> edgs1 = cedges[1].GetPolyEdges();
                                for (int i = 1; i < edgs1.Size / 2; i++)
                                {
                                    additionalFaces.Append(FindStripOnCompositeFace(cf, edgs1[i]));
                                }
                            }
                            if (additionalFaces != null)
                            {
                                // The strip faces form a new composite face of the same shape
                                // type. cf's composite edges are then rebuilt with force on, so
                                // its border is recomputed after the strip has gone into the new
                                // face.
                                IwMTNCompositeFace newcface = new IwMTNCompositeFace(this);
                                newcface.AddFacesToComposite(additionalFaces);
                                newcface.RebuildCompositeEdges(true, matchAdjacentFaces);
                                newcface.ShapeType = cf.ShapeType;
                                RebuildCompositeEdgesOptimized(cf, true, matchAdjacentFaces);
                            }

                        }

                        foreach (IwMTNCompositeEdge ce in cedges)
                        {
                            IwPolyVertex v1 = ce.GetStartPolyVertex();
                            vertsOfCf.AddUnique(v1);
                            IwPolyVertex v2 = ce.GetEndPolyVertex();
                            vertsOfCf.AddUnique(v2);

                        }

                        Gfx.Erase();
                        // Four distinct end vertices are expected. More only produces a message,
                        // and the face is still drawn and kept.
                        if (vertsOfCf.Size > 4)
                        {
                            IwAssert.Message("Non 4 Sided Comp Face");
                        }
                        cf.Draw(1);
                        Gfx.Show(false);

                    }

                }
            }
        }

        /// <summary>
        /// Same as the four-argument overload with the valence test on (ignoreValenceTest false).
        /// </summary>
        public void RebuildCompositeEdgesOptimized(IwMTNCompositeFace cf, bool forceRebuild, bool matchAdjacentFaces)
        {
            RebuildCompositeEdgesOptimized(cf, forceRebuild, matchAdjacentFaces, false);
        }

        /// <summary>
        /// Splits the border of a composite face into composite edges. Each border edge not yet
        /// consumed starts a trace with BuildSingleCompositeEdgeOptimized. The shared used set then
        /// keeps later traces from taking its edges again. Any composite edge already on the
        /// starting edge is disposed first. The new edges are finally sorted into loops.
        /// </summary>
        public void RebuildCompositeEdgesOptimized(IwMTNCompositeFace cf, bool forceRebuild, bool matchAdjacentFaces, bool ignoreValenceTest)
        {
            IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();
            cf.GetEdgesOnBorderOfCompositeFace(boundaryEdges);
            if (forceRebuild) { cf.DeleteCompositeEdges(); }
            // Old edges are deleted only when forced. An unforced call with four or fewer border
            // edges keeps the current composite edges untouched.
            if (boundaryEdges.Size <= 4 && forceRebuild == false) { return; }

            HashSet<IwPolyEdge> boundarySet = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge edge in boundaryEdges)
            { boundarySet.Add(edge); }


            HashSet<IwPolyEdge> used = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge edgeI in boundaryEdges)
            {

                if (used.Contains(edgeI)) { continue; }
                IwMTNCompositeEdge ce = edgeI.GetMTNCompositeEdge();

                if (ce != null) { ce.Dispose(); }

                // Each trace adds an edge only after checking used and then records it there. No
                // poly edge ends up in two composite edges built by this loop.
                IwMTNCompositeEdge newCE = BuildSingleCompositeEdgeOptimized(cf, edgeI, boundarySet, matchAdjacentFaces, ignoreValenceTest, used);
                if (newCE != null) { cf.AddCompositeEdge(newCE); }
            }
            cf.SortCompositeEdgesIntoLoops();
            // Debug drawing for faces that still end up with more than four composite edges.
            if (cf.CompositeEdges != null && cf.CompositeEdges.Size > 4)
            {
                Gfx.Erase();
                cf.Draw(0);
                cf.Draw(1);
                Gfx.Show(false);
            }

        }
        /// <summary>
        /// Grows one composite edge along the border set, from edgeToTrace. The forward pass
        /// appends edges through each end vertex. It stops at a branch, a SubD corner or a corner
        /// of the current face. The backward pass prepends edges through each start vertex. It
        /// stops when the lamina status changes, at a brep or SubD corner, at a small lamina vertex
        /// or at a corner. turningAngle stays 0.0 here, so the Linear tag depends only on
        /// zeroAngleDeg being positive and the edge holding one poly edge.
        /// </summary>
        public IwMTNCompositeEdge BuildSingleCompositeEdgeOptimized(IwMTNCompositeFace cf, IwPolyEdge edgeToTrace, HashSet<IwPolyEdge> boundaryEdges, bool matchAdjacentFaces, bool ignoreValenceTest,
            HashSet<IwPolyEdge> usedEdges)
        {
            bool isLamina = edgeToTrace.IsLamina();
            IwMTNCompositeEdge ce = new IwMTNCompositeEdge(cf.MeshToNurbs);

            // build fwd   - 
            IwPolyEdge tedge = edgeToTrace;
            bool done = false;
            double turningAngle = 0.0;
            IwTArray<IwPolyEdge> boundaryAroundVertex = new IwTArray<IwPolyEdge>();

            while (done == false)
            {
                // The forward walk ends at an edge already taken by this face's traces or already
                // owned by a composite edge. If that is edgeToTrace itself, it is never appended.
                if (usedEdges.Contains(tedge) || tedge.GetMTNCompositeEdge() != null) { break; }

                { usedEdges.Add(tedge); } // just to be safe only. this set is not really used in this context
                // An attribute with id 10002 left on the edge triggers an assert and is removed
                // before the edge is appended.
                IwAttribute att = tedge.FindAttribute(10002);
                if (att != null) { IwAssert.Fails(); tedge.RemoveAttribute(att); }
                ce.AddPolyEdgeToEnd(tedge);

                IwPolyEdge toContinue = null;
                tedge.EndVertex.GetStartingPolyEdges(boundaryAroundVertex);
                int nbCount = 0;
                foreach (IwPolyEdge ed in boundaryAroundVertex)
                { if (boundaryEdges.Contains(ed)) { nbCount++; } }
                // A lamina edge adds one to the count of boundary edges leaving its end vertex.
                // Example: two outgoing boundary edges plus the lamina extra make 3, which exceeds
                // 2 and ends the trace.
                if (tedge.IsLamina()) { nbCount++; }
                if (nbCount > 2) { break; }


                foreach (IwPolyEdge ed in boundaryAroundVertex)
                {
                    // The radial of the current edge is excluded so the walk does not turn back
                    // along the same mesh edge.
                    if (boundaryEdges.Contains(ed) && ed.Radial != tedge) { toContinue = ed; break; }
                }
                if (toContinue == null) { IwAssert.Fails(); break; }

                // The trace stops before a SubD corner, or when the next edge stays in the same
                // face and its start is a corner of that face. A corner here means either an angle
                // under 120 degrees or one of the face's four corners from ComputeQuadCorners.
                // Example: a 90-degree turn inside one face ends the composite edge.
                if ((toContinue.StartVertex.IsSubDCorner)
                    || (tedge.PolyFace == toContinue.PolyFace && ((toContinue.CalculatePositiveCCWAngleDeg() < 120) || ComputeQuadCorners(toContinue).DoesContainElement(toContinue.StartVertex))))
                {
                    break;
                }
                else { tedge = toContinue; }
            }

            // build back
            IwPolyEdge tedge2 = edgeToTrace;
            while (done == false)
            {
                // edgeToTrace was already handled by the forward pass, so only edges reached
                // further back are checked and prepended.
                if (tedge2 != edgeToTrace)
                {
                    // Lamina and non-lamina edges are not mixed. The one exception is that a
                    // non-lamina trace may pass through a lamina edge whose end vertex is a
                    // T-vertex.
                    if ((isLamina && !tedge2.IsLamina()) || (!isLamina && tedge2.IsLamina() && !tedge2.EndVertex.IsTVertex()) || usedEdges.Contains(tedge2)) { break; }
                    IwMTNCompositeEdge existingCE = tedge2.GetMTNCompositeEdge();
                    if (existingCE != null && existingCE.m_edgeList != null && existingCE.m_edgeList.Size > 0) { break; }
                    usedEdges.Add(tedge2);// just to be safe only. this set is not really used in this context
                    IwAttribute att = tedge2.FindAttribute(10002);
                    if (att != null) { IwAssert.Fails(); tedge2.RemoveAttribute(att); }
                    ce.AddPolyEdgeToStart(tedge2);
                }

                // The CW neighbour in the same face is the default next edge when no other
                // boundary edge ends at the start vertex.
                IwPolyEdge lastedge = tedge2.CWPolyEdge;
                // This counts all edges at the start vertex, incoming and outgoing, that are in
                // the border set. The stop limit of 4 therefore counts edges in both directions,
                // unlike the forward limit of 2.
                tedge2.StartVertex.GetPolyEdges(boundaryAroundVertex);
                int nbCount = 0;
                foreach (IwPolyEdge ed in boundaryAroundVertex)
                { if (boundaryEdges.Contains(ed)) { nbCount++; } }
                if (nbCount > 4) { break; }


                IwPolyEdge toContinue =  lastedge;
                foreach (IwPolyEdge ed in boundaryAroundVertex)
                {
                    // The next edge must end at the current start vertex, lie on the border and
                    // not be the radial of the current edge.
                    if (ed.EndVertex == tedge2.StartVertex && boundaryEdges.Contains(ed) && ed.Radial != tedge2) { toContinue = ed; break; }
                }

                // A lamina vertex with at most three edges ends the backward trace.
                if (boundaryAroundVertex.Size <= 3 && tedge2.StartVertex.IsLaminaVertex())
                {
                   
                    break;
                }

                {
                    // Unlike the forward test, the angle is taken from the current edge tedge2
                    // rather than from the candidate. A brep vertex also stops the trace here.
                    if (tedge2.StartVertex.Attr().isBrepVertex || tedge2.StartVertex.IsSubDCorner
                        || (tedge2.PolyFace == toContinue.PolyFace && ((tedge2.CalculatePositiveCCWAngleDeg() < 120) || ComputeQuadCorners(tedge2).DoesContainElement(tedge2.StartVertex))))
                    {
                        break;
                    }

                    tedge2 = toContinue;
                }

            }

            ce.ShapeType = IwMTNEdgeShapeType.Unknown;
            // The Linear tag needs a single poly edge and a turning angle below zeroAngleDeg.
            // Otherwise the shape stays Unknown.
            if (turningAngle < zeroAngleDeg && ce.GetMyPolyEdgeCount() == 1) { ce.ShapeType = IwMTNEdgeShapeType.Linear; }
            ce.EdgeTurningAngleDeg = turningAngle;
            return ce;
        }


        /// <summary>
        /// Decides which mesh edges are boundaries between future surfaces and clears IsSmooth on
        /// them. Seeds are gathered into polyEdgeHash and into single-edge trace arrays. They come
        /// from existing composite faces, material or visibility changes, creases, non-quad faces,
        /// irregular valences, transition edges, corners and direct corner edges. TraceOneLevel
        /// then extends the traces until it reports no further work. A second seeding and tracing
        /// round, an optional fillet-break pass and up to five angle-check rounds follow.
        /// </summary>
        internal void EdgeDetectionByValenceTracePreciseOptimized(double filletBreakRatio)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> facesAroundVertex = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> tempArray;


            IwTArray<IwTArray<IwPolyEdge>> skipLevelTraces = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<IwTArray<IwPolyEdge>> regionTraces = new IwTArray<IwTArray<IwPolyEdge>>();
            HashSet<IwPolyEdge> polyEdgeHash = new HashSet<IwPolyEdge>();
            HashSet<IwPolyVertex> minimalPointSet = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> compositeCornerVertices = new HashSet<IwPolyVertex>();
            HashSet<IwPolyEdge> directEdgeSet = new HashSet<IwPolyEdge>();
         
            IwTArray<IwPolyEdge> directEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwMTNCompositeFace> cformlist = GetCompositeFaces();
            IwTArray<IwPolyEdge> semiHandle = new IwTArray<IwPolyEdge>();

            int slugCounter = 0;

            // Existing composite faces supply their corner vertices and marks on their borders.
            // They also supply candidate direct edges just outside each corner.
            foreach (IwMTNCompositeFace cf in cformlist)
            {
                if (cf.CompositeEdges != null && cf.CompositeEdges.Size > 0)
                {
                    foreach (IwMTNCompositeEdge ce in cf.CompositeEdges)
                    {
                        compositeCornerVertices.Add(ce.GetStartPolyVertex());
                    }

                    // The first four composite edges are read as the four sides of the face.
                    IwMTNCompositeEdge cA = cf.CompositeEdges[0];
                    IwMTNCompositeEdge cB = cf.CompositeEdges[1];
                    IwMTNCompositeEdge cC = cf.CompositeEdges[2];
                    IwMTNCompositeEdge cD = cf.CompositeEdges[3];

                    directEdges.ReSet();
                    IwPolyEdge minA = null;
                    // From each side's first edge, the path takes the CW neighbour, crosses, takes
                    // that face's CW edge and crosses again. This reaches the edge diagonally
                    // outside the corner, when the first crossing exists.
                    if (cA.GetFirstPolyEdge().CWPolyEdge.Radial != null) { minA = cA.GetFirstPolyEdge().CWPolyEdge.Radial.CWPolyEdge.Radial; }
                    if (minA != null) { directEdges.Add(minA); }

                    IwPolyEdge minB = null;
                    if (cB.GetFirstPolyEdge().CWPolyEdge.Radial != null) { minB = cB.GetFirstPolyEdge().CWPolyEdge.Radial.CWPolyEdge.Radial; }
                    if (minB != null) { directEdges.Add(minB); }

                    IwPolyEdge minC = null;
                    if (cC.GetFirstPolyEdge().CWPolyEdge.Radial != null) { minC = cC.GetFirstPolyEdge().CWPolyEdge.Radial.CWPolyEdge.Radial; }
                    if (minC != null) { directEdges.Add(minC); }

                    IwPolyEdge minD = null;
                    if (cD.GetFirstPolyEdge().CWPolyEdge.Radial != null) { minD = cD.GetFirstPolyEdge().CWPolyEdge.Radial.CWPolyEdge.Radial; }
                    if (minD != null) { directEdges.Add(minD); }

                    foreach (IwPolyEdge edg in directEdges)
                    {
                        // A direct edge is kept only when neither its face nor, for a manifold
                        // edge, the face across belongs to any composite face.
                        if (GetCompositeFaceOfFace(edg.PolyFace) == null && (edg.IsManifold() == false || GetCompositeFaceOfFace(edg.Radial.PolyFace) == null))
                        {
                            directEdgeSet.Add(edg);
                        }
                    }



                }



                // Every edge of the composite face joins the hash. An edge whose radial face
                // belongs to another composite face, or to none, is made non-smooth on both sides.
                // Example: a radial face missing from FaceToCompositeMap gives radialCf null,
                // which differs from cf.
                foreach (IwPolyFace face in cf.FacesOfComposite)
                {
                    face.GetPolyEdges(semiHandle);
                    foreach (IwPolyEdge edge in semiHandle)
                    {
                        polyEdgeHash.Add(edge);
                        if (edge.IsManifold())
                        {
                            IwPolyEdge radialEdge = edge.Radial;
                            IwPolyFace radialFace = radialEdge.PolyFace;
                            IwMTNCompositeFace radialCf = null;
                            if (FaceToCompositeMap.ContainsKey(radialFace))
                            {
                                radialCf = FaceToCompositeMap[radialFace];
                            }
                            if (radialCf != cf)
                            {
                                edge.Attr().IsSmooth = false;
                                radialEdge.Attr().IsSmooth = false;
                            }
                        }
                        // Start vertices become trace start points only for composite faces that
                        // already have composite edges.
                        if (cf.CompositeEdges != null)
                        {
                            minimalPointSet.Add(edge.StartVertex);

                        }
                    }
                }

            }


           




            // then add all edges between faces of different material or visibility
            // first add from mesh then from brep
            OrigMesh.GetPolyEdges(polyEdges);
            int sizc = polyEdges.Size;
            for (int slg = 0; slg < sizc; slg++)
            {
                IwPolyEdge edg = polyEdges[slg];
                IwPolyEdge edgeAdj = edg.Radial;
                if (edgeAdj == null) { continue; }
                if (edg.PolyFace == null || edgeAdj.PolyFace == null) { continue; }
                bool contributesToCompositeFaceEdges = false;

                // A UserIndex1 of −1 on either side, a material change or a visibility change
                // makes the edge a boundary.
                if (edg.UserIndex1 == -1 || edgeAdj.UserIndex1 == -1) { contributesToCompositeFaceEdges = true; }
                if (edg.PolyFace != null && edgeAdj.PolyFace != null)
                {
                    if (edg.PolyFace.MaterialID != edgeAdj.PolyFace.MaterialID) { contributesToCompositeFaceEdges = true; }
                    if (edg.PolyFace.IsVisible != edgeAdj.PolyFace.IsVisible) { contributesToCompositeFaceEdges = true; }
                    if (contributesToCompositeFaceEdges)
                    {
                        if (polyEdgeHash.Contains(edg) == false) { polyEdgeHash.Add(edg); }
                        if (polyEdgeHash.Contains(edgeAdj) == false) { polyEdgeHash.Add(edgeAdj); }
                        // skipValenceTrace keeps these vertices out of the valence-based seeding
                        // and the angle checks further down.
                        edg.StartVertex.Attr().skipValenceTrace = true;
                        edg.EndVertex.Attr().skipValenceTrace = true;
                        edg.Attr().IsSmooth = false;
                        if (edg.Radial != null) { edg.Radial.Attr().IsSmooth = false; }

                    }
                }
            }


            int nobedges = polyEdges.Size;

            // now we add crease edges of the subd polybrep
            IwPolyBrep oPolyBrep = OriginalInputPolyBrep;

            for (int slg = 0; slg < nobedges; slg++)
            {

                IwPolyEdge edg = polyEdges[slg];
                IwPolyEdge edgeAdj = edg.Radial;
                if (edgeAdj == null) { continue; }
                if (edg == null) { IwAssert.Fails(); }
                int edgeid = edg.UniqueId;
                // The crease test reads the matching edge in the original input brep, looked up by
                // the same unique id. Only creases whose parameter is at least
                // CreaseSubdivisionInterval count.
                IwPolyEdge origedg = oPolyBrep.IDMappersGetPolyEdge(edgeid);
                double par;
                if (origedg != null && origedg.IsSubDCrease(out par) && par >= IwSSExec.CreaseSubdivisionInterval)
                {
                    lock (this)
                    {
                        if (polyEdgeHash.Contains(edg) == false) { polyEdgeHash.Add(edg); }
                        if (polyEdgeHash.Contains(edgeAdj) == false) { polyEdgeHash.Add(edgeAdj); }
                        
                        edg.Attr().IsSmooth = false;
                        if (edg.Radial != null) { edg.Radial.Attr().IsSmooth = false; }
                    }
                }
            }







            // now the handling of small valences
            IwTArray<IwPolyFace> tface = new IwTArray<IwPolyFace>();
            // Faces with fewer than four edges have all their edges marked as boundaries. Their
            // vertices start with skipValenceTrace set. An edge shared with a quad neighbour is
            // also made non-smooth on both sides.
            OrigMesh.GetPolyFaces(tface);
            foreach (IwPolyFace tf in tface)
            {
                tf.GetPolyEdges(polyEdges);
                if (polyEdges.Size < 4)
                {
                    foreach (IwPolyEdge edg in polyEdges)
                    {
                        if (polyEdgeHash.Contains(edg) == false) { polyEdgeHash.Add(edg); }
                        IwPolyEdge trim = edg;
                        trim.StartVertex.Attr().skipValenceTrace = true;
                        trim.EndVertex.Attr().skipValenceTrace = true;
                        if (edg.Radial != null && edg.Radial.PolyFace != null)
                        {
                            if (polyEdgeHash.Contains(edg.Radial) == false) { polyEdgeHash.Add(edg.Radial); }
                            if (edg.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                            {

                                trim.Attr().IsSmooth = false;
                                trim.Radial.Attr().IsSmooth = false;
                            }
                        }
                        trim.StartVertex.GetPolyFaces(facesAroundVertex);
                        int count = 0;
                        foreach (IwPolyFace txface in facesAroundVertex)
                        {
                            if (txface.GetNumberOfPolyEdges() == 4)
                            { count++; }
                        }
                        // The skip flag is cleared again when more than two quads surround the
                        // vertex. Example: a triangle vertex with three quad neighbours counts 3
                        // and stays open to valence tracing.
                        if (count > 2) { trim.StartVertex.Attr().skipValenceTrace = false; }


                        trim.EndVertex.GetPolyFaces(facesAroundVertex);
                        count = 0;
                        foreach (IwPolyFace txface in facesAroundVertex)
                        {
                            if (txface.GetNumberOfPolyEdges() == 4)
                            { count++; }
                        }
                        if (count > 2) { trim.EndVertex.Attr().skipValenceTrace = false; }
                    }

                }
            }






            // now all non-quad half edges and non-all valence 4 boundaries that do not have smooth attribute set


            OrigMesh.GetPolyEdges(polyEdges);
            IwTArray<IwPolyVertex> allorigVertices = OrigMesh.GetPolyVertices();
            HashSet<IwPolyVertex> foundBoundaryPointSet = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> tanyBoundaryPointSet = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();



            // Lamina vertices are collected. Those with other than two outgoing edges, or with a
            // crease, are treated as irregular boundary points.
            foreach (IwPolyVertex v in allorigVertices)
            {
                if (v.IsLaminaVertex())
                {
                    tanyBoundaryPointSet.Add(v);
                    v.GetStartingPolyEdges(startingEdges);
                    double par = 0;
                    if (startingEdges.Size != 2) { foundBoundaryPointSet.Add(v); }
                    else if (v.IsSubDCrease(out par)) { foundBoundaryPointSet.Add(v); }
                }
            }


            // Seeds traces at irregular vertices for edges not yet marked on either side. Vertices
            // in the irregular boundary set count as valence 6. Other boundary vertices and lamina
            // edges are skipped. Valence above 4 gives a skip-level trace, and valence 2 or 3
            // gives a region trace.
            foreach (IwPolyEdge edg in polyEdges)
            {
                if (polyEdgeHash.Contains(edg) == false)
                {
                    if (edg.Radial != null)
                    {
                        if (polyEdgeHash.Contains(edg.Radial)) { continue; }
                    }
                    IwPolyVertex piv = edg.StartVertex;
                    if (piv.Attr().skipValenceTrace) { continue; }

                    int v = piv.Attr().valence;

                    if (foundBoundaryPointSet.Contains(edg.StartVertex)) { v = 6; }
                    else if (edg.IsLamina() || tanyBoundaryPointSet.Contains(edg.StartVertex)) { continue; }

                    if (v > 4)
                    {
                        tempArray = new IwTArray<IwPolyEdge>();
                        tempArray.Add(edg);
                        skipLevelTraces.Add(tempArray);

                        if (polyEdgeHash.Contains(edg) == false) { polyEdgeHash.Add(edg); }
                        if (minimalPointSet.Contains(edg.StartVertex) == false) { minimalPointSet.Add(edg.StartVertex); }

                    }
                    else if (v == 3 || v == 2)
                    {
                        tempArray = new IwTArray<IwPolyEdge>();
                        tempArray.Add(edg);
                        regionTraces.Add(tempArray);
                        if (polyEdgeHash.Contains(edg) == false) { polyEdgeHash.Add(edg); }
                        if (minimalPointSet.Contains(edg.StartVertex) == false) { minimalPointSet.Add(edg.StartVertex); }
                    }
                }
            }



            // now the polyedges around the directionality 



            foreach (IwPolyEdge edg in polyEdges)
            {
                IwPolyEdge trim = edg;
                IwPolyVertex piv = trim.StartVertex;
                if (piv.Attr().skipValenceTrace) { continue; }

                // Each edge flagged as breaking the SubD transition edge ratio seeds a trace on
                // the radial of its CW neighbour.
                if (trim.Attr().violatesMaxSubDTransitionEdgeRatio)
                {
                    tempArray = new IwTArray<IwPolyEdge>();

                    if (trim.CWPolyEdge.Radial != null)
                    {
                        tempArray = new IwTArray<IwPolyEdge>();
                        tempArray.Add(trim.CWPolyEdge.Radial);
                        skipLevelTraces.Add(tempArray);
                        if (polyEdgeHash.Contains(trim.CWPolyEdge.Radial) == false) { polyEdgeHash.Add(trim.CWPolyEdge.Radial); }
                    }

                    continue;
                }
            }





            // start all-valence 4 trace from this point


            // at least one start must be found now. If not, take the vertex after the last polyvertex in the polyvertexarray
            if (minimalPointSet.Count == 0)
            {
                // When no start point exists, the start vertex of the mesh's first poly edge
                // becomes one. Every edge leaving it seeds a trace, so tracing has somewhere to
                // begin.
                for (int i = 0; i < 1; i++)
                {

                    IwPolyVertex piv = polyEdges[0].StartVertex;
                    if (i == 1) { piv = polyEdges.LastElement.StartVertex; }
                    if (i == 2) { piv = polyEdges[polyEdges.Size / 3].StartVertex; }
                    if (i == 3) { piv = polyEdges[2 * polyEdges.Size / 3].StartVertex; }
                    if (minimalPointSet.Contains(piv) == false)
                    {
                        minimalPointSet.Add(piv);
                        IwTArray<IwPolyEdge> pArrEdg = new IwTArray<IwPolyEdge>();
                        piv.GetStartingPolyEdges(pArrEdg);
                        foreach (IwPolyEdge e in pArrEdg)
                        {
                            tempArray = new IwTArray<IwPolyEdge>();
                            tempArray.Add(e);
                            if (polyEdgeHash.Contains(e) == false) { polyEdgeHash.Add(e); }
                            skipLevelTraces.Add(tempArray);
                        }
                    }
                }
            }


            #region subdpolybrid mesh no k = 0


            IwTArray<IwPolyVertex> origVertices = OrigMesh.GetPolyVertices();
            tempArray = new IwTArray<IwPolyEdge>();

            // first we handle obvious corners. All we are doing is to see if there are existing crease edges that we are tracing from there
            foreach (IwPolyVertex v in origVertices)
            {
                // A SubD corner seeds every non-lamina edge leaving it that is not already marked.
                if (v.IsSubDCorner)
                {
                    v.GetPolyEdges(tempArray);
                    foreach (IwPolyEdge trim in tempArray)
                    {
                        if (trim.IsLamina()) { continue; }
                        if ((trim.StartVertex != v)) { continue; }
                        if (polyEdgeHash.Contains(trim)) { continue; }
                        IwTArray<IwPolyEdge> toAdd = new IwTArray<IwPolyEdge>();
                        toAdd.Add(trim);
                        polyEdgeHash.Add(trim);
                        skipLevelTraces.Add(toAdd);
                    }
                }
                else if (v.IsLaminaVertex())
                {



                    v.GetPolyEdges(tempArray);

                    // A lamina vertex is seeded only when its lamina edges include both creases
                    // and non-creases, where a crease boundary meets a plain border.
                    bool diffLaminas = false;
                    bool hasLamina = false;
                    foreach (IwPolyEdge ped in tempArray)
                    {
                        if (ped.IsLamina())
                        {
                            double par1;
                            if (ped.IsSubDCrease(out par1))
                            {
                                diffLaminas = true;
                            }
                            else
                            {
                                hasLamina = true;
                            }
                        }
                    }
                    if (diffLaminas && hasLamina)
                    {
                        foreach (IwPolyEdge trim in tempArray)
                        {
                            if (trim.IsLamina()) { continue; }
                            if ((trim.StartVertex != v)) { continue; }
                            if (polyEdgeHash.Contains(trim)) { continue; }
                            IwTArray<IwPolyEdge> toAdd = new IwTArray<IwPolyEdge>();
                            toAdd.Add(trim);
                            polyEdgeHash.Add(trim);
                            skipLevelTraces.Add(toAdd);
                        }
                    }
                }
                else
                {
                    v.GetStartingPolyEdges(tempArray);
                    int creaseCount = 0;
                    foreach (IwPolyEdge ped in tempArray)
                    {
                        double par1;

                        if (ped.IsSubDCrease(out par1))
                        {
                            creaseCount++;
                        }
                    }
                    // An interior vertex with exactly one crease edge leaving it seeds all its
                    // unmarked outgoing edges, so the lone crease is continued by tracing.
                    if (creaseCount == 1)
                    {
                        foreach (IwPolyEdge trim in tempArray)
                        {
                            if (polyEdgeHash.Contains(trim)) { continue; }
                            IwTArray<IwPolyEdge> toAdd = new IwTArray<IwPolyEdge>();
                            toAdd.Add(trim);
                            polyEdgeHash.Add(trim);
                            skipLevelTraces.Add(toAdd);
                        }
                    }
                }


            }







            // One sliver flag per seed starts true. TraceOneLevel is repeated while its out flag
            // reports more work, so the loop ends on the first call that returns false.
            bool reTrace = false;
            IwTArray<bool> sliverTrace = new IwTArray<bool>();
            for (int i = 0; i < skipLevelTraces.Size; i++) { sliverTrace.Add(true); }
            while (reTrace == false)
            {
                reTrace = true;
                bool retrace;
                IwQuadMeshToNurbs.TraceOneLevel(skipLevelTraces, sliverTrace, polyEdgeHash, minimalPointSet, out retrace);
                if (retrace == true) { reTrace = false; }

            }


            reTrace = false;
            IwTArray<bool> sliver = new IwTArray<bool>();
            for (int i = 0; i < regionTraces.Size; i++) { sliver.Add(true); }
            while (reTrace == false)
            {
                reTrace = true;
                bool retrace;
                IwQuadMeshToNurbs.TraceOneLevel(regionTraces, sliver, polyEdgeHash, minimalPointSet, out retrace);
                if (retrace == true) { reTrace = false; }

            }



            // Every traced edge and its radial lose IsSmooth. The trace arrays are disposed and
            // the list emptied for the second round.
            foreach (IwTArray<IwPolyEdge> temp in skipLevelTraces)
            {
                foreach (IwPolyEdge edge in temp)
                {
                    edge.Attr().IsSmooth = false;
                    if (edge.Radial != null) { edge.Radial.Attr().IsSmooth = false; }
                }
                temp.Dispose();
            }
            skipLevelTraces.ReSet();

            foreach (IwTArray<IwPolyEdge> tempr in regionTraces)
            {
                foreach (IwPolyEdge edge in tempr)
                {
                    edge.Attr().IsSmooth = false;
                    if (edge.Radial != null) { edge.Radial.Attr().IsSmooth = false; }
                }
                tempr.Dispose();
            }
            regionTraces.ReSet();


            // Looks for valence-4 vertices that are not composite corners, where exactly two
            // manifold outgoing edges are non-smooth and at least one has a non-smooth CW
            // neighbour. The current edge from such a vertex becomes a new seed.
            OrigMesh.GetPolyEdges(polyEdges);
            foreach (IwPolyEdge ed in polyEdges)
            {
                IwPolyVertex sv = ed.StartVertex;
                if (sv.Attr().valence == 4)
                {
                    sv.GetStartingPolyEdges(startingEdges);
                    bool smoothBounds = false;
                    int boundCount = 0;
                    foreach (IwPolyEdge tedge in startingEdges)
                    {
                        if (tedge.Attr().IsSmooth == false && tedge.IsManifold())
                        {
                            boundCount++;
                            if (tedge.CWPolyEdge.Attr().IsSmooth == false) { smoothBounds = true; }
                        }
                    }
                    if (smoothBounds && boundCount == 2)
                    {
                        if (compositeCornerVertices.Contains(sv) == false)
                        {
                            {
                                tempArray = new IwTArray<IwPolyEdge>();
                                tempArray.Add(ed);
                                skipLevelTraces.Add(tempArray);
                                if (polyEdgeHash.Contains(ed) == false) { polyEdgeHash.Add(ed); }
                                if (minimalPointSet.Contains(ed.StartVertex) == false) { minimalPointSet.Add(ed.StartVertex); }
                            }
                        }
                    }
                }
            }




            // The direct corner edges found at the start are seeded only now, after the first
            // tracing round.
            foreach (IwPolyEdge trim in directEdgeSet)
            {
                tempArray = new IwTArray<IwPolyEdge>();
                tempArray.Add(trim);
                skipLevelTraces.Add(tempArray);
                if (polyEdgeHash.Contains(trim) == false) { polyEdgeHash.Add(trim); }
            }



            // The sliver flags are rebuilt to match the new seed count before the second tracing
            // round.
            reTrace = false;
            sliverTrace.ReSet();
            for (int i = 0; i < skipLevelTraces.Size; i++) { sliverTrace.Add(true); }
            while (reTrace == false)
            {
                reTrace = true;
                bool retrace;
                IwQuadMeshToNurbs.TraceOneLevel(skipLevelTraces, sliverTrace, polyEdgeHash, minimalPointSet, out retrace);
                if (retrace == true) { reTrace = false; }

            }


            foreach (IwTArray<IwPolyEdge> tempr in skipLevelTraces)
            {
                foreach (IwPolyEdge edge in tempr)
                {
                    edge.Attr().IsSmooth = false;
                    if (edge.Radial != null) { edge.Radial.Attr().IsSmooth = false; }
                }
                tempr.Dispose();
            }
            skipLevelTraces.ReSet();


            #endregion


            // Runs only for a positive ratio. Each marked chain of connected trace edges is
            // checked for a jump in edge length across ratio·max. Example: ratio 0.5 and lengths
            // 4, 4, 1, 1, 4 give a threshold of 2 and breaks at indexes 2 and 4. The radial of
            // each break edge's CW neighbour is traced, and the pass repeats until a round finds
            // no breaks.
            if (filletBreakRatio > 0)
            {
                reTrace = false;
                IwTArray<IwPolyEdge> connEdges = new IwTArray<IwPolyEdge>();
                IwTArray<double> eLength = new IwTArray<double>();
                IwTArray<IwPolyEdge> fpedge = new IwTArray<IwPolyEdge>();
                IwTArray<int> breakList = new IwTArray<int>();
                while (reTrace == false)
                {
                    reTrace = true;
                    OrigMesh.GetPolyEdges(polyEdges);
                    HashSet<IwPolyEdge> usedHash = new HashSet<IwPolyEdge>();

                    foreach (IwPolyEdge trim in polyEdges)
                    {
                        if (trim.StartVertex.Attr().skipValenceTrace)
                        { continue; }

                        if (usedHash.Contains(trim)) { continue; }
                        if (trim.IsMarked() == false) { continue; }
                        // usedHash stops later edges of the same chain from starting a second
                        // check within one round.
                        GetConnectedTraceEdges(trim, connEdges, true);

                        double minl = 1.7976931348623158e+307;
                        double maxl = 0;
                        eLength.ReSet();
                        foreach (IwPolyEdge te in connEdges)
                        {
                            double ipl = te.Length(); eLength.Add(ipl);
                            if (ipl < minl) { minl = ipl; }
                            if (ipl > maxl) { maxl = ipl; }
                            usedHash.Add(te);
                        }

                        // A chain whose shortest edge is above ratio times its longest is uniform
                        // enough to skip.
                        if (minl > filletBreakRatio * maxl) { continue; }

                        breakList.ReSet();
                        double par_last = eLength[0];
                        for (int i = 1; i < eLength.Size; i++)
                        {
                            double par = eLength[i];
                            if (par_last < filletBreakRatio * maxl && par > filletBreakRatio * maxl)
                            { breakList.Add(i); }
                            if (par_last > filletBreakRatio * maxl && par < filletBreakRatio * maxl)
                            { breakList.Add(i); }

                            par_last = par;
                        }

                        if (breakList.Size > 0)
                        {
                            fpedge.ReSet();
                            for (int i = 0; i < breakList.Size; i++)
                            {
                                IwPolyEdge breakEdge = connEdges[breakList[i]].CWPolyEdge.Radial;
                                if (breakEdge != null) { fpedge.Add(breakEdge); }
                            }

                            if (fpedge.Size > 0)
                            {
                                reTrace = false;
                                EdgeDetectionByTracingEdges(fpedge, polyEdgeHash, minimalPointSet);
                            }
                        }
                    }
                }
            }



            // check all-valence-4 angle deviations

            {
                // For each marked edge leaving a valence-4 vertex, the vertex's edges are checked.
                // If the CW neighbour and the radial's CCW neighbour are both marked but the edge
                // opposite is not, that edge is traced. This requires all four edges present and
                // an angle between the two marked edges above MaxQuadExtensionAngleDeg.
                IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();
                reTrace = false;
                slugCounter = 0;
                while (reTrace == false)
                {
                    slugCounter++;
                    // At most five rounds are attempted; a round that finds edges is followed by
                    // another.
                    if (slugCounter > 5) { break; }
                    reTrace = true;
                    OrigMesh.GetPolyEdges(polyEdges);
                    boundaryEdges.ReSet();
                    foreach (IwPolyEdge trim in polyEdges)
                    {
                        if (polyEdgeHash.Contains(trim) == false) { continue; }
                        if (trim.StartVertex.Attr().skipValenceTrace) { continue; }
                        if (trim.GetStartVertexValence() == 4)
                        {
                            IwPolyEdge ccw = trim.CWPolyEdge;
                            if (trim.Radial != null)
                            {
                                IwPolyEdge ccw2 = trim.Radial.CCWPolyEdge;
                                if (ccw.Radial != null)
                                {
                                    IwPolyEdge ccw3 = ccw.Radial.CWPolyEdge.Radial;
                                    {
                                        if (polyEdgeHash.Contains(ccw) && polyEdgeHash.Contains(ccw2) && polyEdgeHash.Contains(ccw3) == false &&
                                        IsValence4VertexWithAllEdgesPresent(trim) && ccw.AngleBetweenInDegrees(ccw2) > MaxQuadExtensionAngleDeg)
                                        {
                                            boundaryEdges.Add(ccw3);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (boundaryEdges.Size > 0)
                    {
                        reTrace = false;
                        EdgeDetectionByTracingEdges(boundaryEdges, polyEdgeHash, minimalPointSet);
                    }

                }


            }


        }


        /// <summary>
        /// Returns the last edge of this face's side that contains edge. It returns edge itself
        /// when its end vertex has valence 4 or the face is a quad. Otherwise it walks CCW until
        /// the following edge has an angle under 145 degrees, which marks a corner, and returns the
        /// edge just before it.
        /// </summary>
        public static IwPolyEdge GetLastEdgeOfFaceOnBoundary(IwPolyEdge edge)
        {
            // we have this start edge calculation so that the face starting another chorddirection
            // basically returns the last face before valence-4 vertex or original mesh face
            if (edge.EndVertex.ComputeValence() == 4) { return edge; }
            if (edge.PolyFace.GetNumberOfPolyEdges() == 4) { return edge; }
            IwPolyEdge passEdge = edge;

            // Example: if edge.CCW turns by 170 degrees and the next by 90, the loop stops on the
            // second step and returns edge.CCW.
            while (true)
            {
                edge = passEdge;
                passEdge = edge.CCWPolyEdge;
                double ang = passEdge.CalculatePositiveCCWAngleDeg();
                if (ang < 145) { break; }
            }
            return edge;

        }

        /// <summary>
        /// Counterpart of GetLastEdgeOfFaceOnBoundary. It walks CW, and the angle is tested on each
        /// visited edge itself rather than the next one. So the returned edge is the first whose
        /// own angle is below 145 degrees.
        /// </summary>
        public IwPolyEdge GetFirstEdgeOfFaceOnBoundary(IwPolyEdge edge)
        {
            // we have this start edge calculation so that the face starting another chorddirection
            // basically returns the last face before valence-4 vertex or original mesh face
            if (edge.StartVertex.ComputeValence() == 4) { return edge; }
            if (edge.PolyFace.GetNumberOfPolyEdges() == 4) { return edge; }
            IwPolyEdge passEdge = edge;

            while (true)
            {
                edge = passEdge;
                passEdge = edge.CWPolyEdge;
                double ang = edge.CalculatePositiveCCWAngleDeg();
                if (ang < 145) { break; }
            }
            return edge;

        }

        /// <summary>
        /// Builds one polyline as pairs of half-edges, two per face. In forward mode each pair is
        /// an edge followed by the last edge of its side; in backward mode, the first edge of its
        /// side followed by the edge. For a quad both members are the same edge, which is why
        /// CreateSurfaceFromPolyLinesOptimized steps by 2. Forward mode extends the end through CCW
        /// connectors, and both modes extend the start through CW connectors. Extension stops at
        /// corners, unmarked edges, a face reused or a border crossing.
        /// </summary>
        public void GetConnectedEdgeSetOptimized(IwPolyEdge edgeToStart, int lastListSize, bool backwardTraverseOnly, HashSet<object> markedObjects,
            HashSet<IwPolyVertex> cornerVertices, HashSet<IwPolyVertex> boundaryVertices, IwTArray<IwPolyEdge> connectedEdgeList)
        {



            connectedEdgeList.ReSet();
            connectedEdgeList.Add(edgeToStart);
            if (backwardTraverseOnly) { connectedEdgeList.InsertAt(0, GetFirstEdgeOfFaceOnBoundary(edgeToStart)); }
            else { connectedEdgeList.Add(GetLastEdgeOfFaceOnBoundary(edgeToStart)); }

            // The list stays at its first pair when both ends of the starting edge are border
            // vertices and the previous polyline had only two entries.
            if (boundaryVertices.Contains(edgeToStart.StartVertex) && boundaryVertices.Contains(edgeToStart.EndVertex) && lastListSize == 2) { return; }

            bool endMe = false;

            if (backwardTraverseOnly == false)
            {
                while (endMe == false)
                {
                    IwPolyEdge lastAdded = connectedEdgeList.LastElement;
                    // if this vertex is a corner we stop
                    if (cornerVertices.Contains(lastAdded.EndVertex)) { break; }
                    IwPolyEdge last = IwMeshToNurbs.GetCCWConnectorOnCurve(lastAdded);
                    if (last == null || markedObjects.Contains(last) == false) { break; }
                    // Reaching the starting edge again means the chain closed on itself, so the
                    // whole method returns without extending the start.
                    if (last == edgeToStart) { return; } // do not break. We could have connectedEdge size different (one is a corner, the other does not)

                    if (last.PolyFace != null && last.PolyFace != connectedEdgeList.LastElement.PolyFace)
                    {
                        connectedEdgeList.Add(last);

                        connectedEdgeList.Add(GetLastEdgeOfFaceOnBoundary(last));
                        // An edge with exactly one end on the border leaves the boundary, so the
                        // chain ends there.
                        if (boundaryVertices.Contains(last.StartVertex) != boundaryVertices.Contains(last.EndVertex))
                        {
                            break; // we reached to the edge that follows a valence3 vertex
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            while (endMe == false)
            {
                IwPolyEdge firstAdded = connectedEdgeList.FirstElement;
                // if this vertex is a corner we stop
                if (cornerVertices.Contains(firstAdded.StartVertex)) { break; }
                IwPolyEdge first = IwMeshToNurbs.GetCWConnectorOnCurve(firstAdded);
                // Backward extension needs a marked connector in a new face, different from the
                // current first entry.
                if (first == null || markedObjects.Contains(first) == false || first == connectedEdgeList.FirstElement || first.PolyFace == null ||
                    first.PolyFace == connectedEdgeList.FirstElement.PolyFace) { break; }
                if (first == edgeToStart) { return; }
                connectedEdgeList.InsertAt(0, first);
                connectedEdgeList.InsertAt(0, GetFirstEdgeOfFaceOnBoundary(first));
                if (boundaryVertices.Contains(first.StartVertex) != boundaryVertices.Contains(first.EndVertex))
                {
                    break; // we reached to the edge that follows a valence3 vertex
                }

                // we continue if we have reached to a valence3 or insertion corner - ** we know the subsequent vertex is an all-valence 4 vertex
                // more of insurance or if two faces connected only by a vertex

            }
        }

        /// <summary>
        /// Extracts the two polyline families for one composite face. Its faces and edges, plus
        /// their radials, are marked. Corner vertices are the starts of the ordered composite
        /// edges, and border vertices are the starts of all their poly edges. Family 1 starts from
        /// the first composite edge's first poly edge, going forward. Family 2 starts from that
        /// edge's CW neighbour, going backward. kError is returned when the face has no composite
        /// edges.
        /// </summary>
        public IwStatus GetSurfaceEdgesOptimized(IwMTNCompositeFace cf, IwTArray<IwTArray<IwPolyEdge>> polyLines1, IwTArray<IwOrientationType> polyLineOrients1, IwTArray<IwTArray<IwPolyEdge>> polyLines2, IwTArray<IwOrientationType> polyLineOrients2)
        {
            IwTArray<IwPolyFace> cformFaces = new IwTArray<IwPolyFace>();
            cf.GetOriginalFaces(cformFaces);
            HashSet<IwPolyFace> cformHash = new HashSet<IwPolyFace>();
            foreach (IwPolyFace cformFace in cformFaces) { cformHash.Add(cformFace); }

            int counter;
            // Debug drawing happens only while the named debug counter reports 0.
            new IwDebugCounter("GetSurfaceEdges", out counter);
            // now we have to visit all polyfaces in comp face and all polyedges
            if (counter == 0)
            {
                Gfx.Erase();
                cf.Draw(0);
                cf.Draw(1);

                Gfx.Show(false);
            }


            IwTArray<IwPolyEdge> tempArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> tempArray2 = new IwTArray<IwPolyEdge>();
            HashSet<object> markedObjects = new HashSet<object>();
            OrigMesh.NewMark(); // this could happen multiple places, maybe not a problem

            // markedObjects is the set ExtractDirectionalPolyEdgesOptimized and
            // GetConnectedEdgeSetOptimized use to stay inside this composite face.
            foreach (IwPolyFace cformFace in cformFaces)
            {

                markedObjects.Add(cformFace);
                cformFace.GetPolyEdges(tempArray);
                tempArray2.Append(tempArray);
            }

            foreach (IwPolyEdge edge in tempArray2)
            {
                markedObjects.Add(edge);
                if (edge.Radial != null && markedObjects.Contains(edge.Radial) == false)
                { markedObjects.Add(edge.Radial); }
            }

            IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();
            cf.GetOrderdCompositeEdges(compEdges, true);
            if (compEdges.Size == 0)
            {
                return IwStatus.kError; // surface edges failed
            }

            HashSet<IwPolyVertex> cornerVertices = new HashSet<IwPolyVertex>();
            foreach (IwMTNCompositeEdge eitherCompEdge in compEdges)
            {
                cornerVertices.Add(eitherCompEdge.GetFirstPolyEdge().StartVertex);
            }
            HashSet<IwPolyVertex> boundaryVertices = new HashSet<IwPolyVertex>();
            foreach (IwMTNCompositeEdge compEdge in compEdges)
            {
                foreach (IwPolyEdge edge in compEdge.GetPolyEdges())
                {
                    boundaryVertices.Add(edge.StartVertex);
                }
            }
            // start from -no the corners
            IwPolyEdge firstMTNEdge = compEdges[0].GetFirstPolyEdge();
            // A size mismatch between the first and last polyline only logs a message. A bad
            // status returns at once.
            IwStatus status = ExtractDirectionalPolyEdgesOptimized(false, cformHash, firstMTNEdge, markedObjects, cornerVertices, boundaryVertices, polyLines1, polyLineOrients1);
            if (polyLines1.FirstElement.Size != polyLines1.LastElement.Size) { IwAssert.Message("GetSurfaceEdgesOptimized - Element Size Mismatch in polyLines1"); }
            if (status != IwStatus.kOK)
            {
                IwAssert.Message("GetSurfaceEdges Failure");
                return status;

            }

            // start from + - the corners
            status = ExtractDirectionalPolyEdgesOptimized(true, cformHash, firstMTNEdge.CWPolyEdge, markedObjects, cornerVertices, boundaryVertices, polyLines2, polyLineOrients2);
            if (polyLines2.FirstElement.Size != polyLines2.LastElement.Size) { IwAssert.Message("GetSurfaceEdgesOptimized - Element Size Mismatch in polyLines2"); }
            if (status != IwStatus.kOK)
            {
                IwAssert.Message("GetSurfaceEdges Failure");
                return status;

            }
            // flip things around so U is the longer set of edges
            polyLines1.ReverseArray();
            // The orientations are reversed with the polylines so each orientation keeps the index
            // of its polyline.
            polyLineOrients1.ReverseArray();

            return IwStatus.kOK;
        }

        /// <summary>
        /// Collects parallel polylines across the composite face, one per row of faces. Each round
        /// calls GetConnectedEdgeSetOptimized on the current start edge, then steps to the next
        /// row. The step takes the CW edge, the first edge of that side, its CW neighbour on the
        /// opposite side, and finally the radial into a face of faceHash. When no next row exists,
        /// the opposite side is traced in the other direction and added as a final
        /// kOppositeOrientationType line. Unmarked edges end the scan without that line. The status
        /// returned is always kOK.
        /// </summary>
        public IwStatus ExtractDirectionalPolyEdgesOptimized(bool backwardTraverseOnly, HashSet<IwPolyFace> faceHash, IwPolyEdge edgeToStart, HashSet<object> markedObjects,
            HashSet<IwPolyVertex> cornerVertices, HashSet<IwPolyVertex> boundaryVertices, IwTArray<IwTArray<IwPolyEdge>> polyLines, IwTArray<IwOrientationType> polyLineOrientations)
        {
            // each time we instantiate this operator, local connected Index count should be set to 0
            polyLines.ReSet();
            polyLineOrientations.ReSet();
            // The large initial value keeps the size-2 early return in
            // GetConnectedEdgeSetOptimized from cutting short the first polyline.
            int lastListSize = 99999999;

            bool ending_scan = false;
            IwPolyEdge startingChorded = edgeToStart;
            while (ending_scan == false)
            {
                IwTArray<IwPolyEdge> mdocEdges = new IwTArray<IwPolyEdge>();

                GetConnectedEdgeSetOptimized(startingChorded, lastListSize, backwardTraverseOnly, markedObjects, cornerVertices, boundaryVertices,mdocEdges);
                lastListSize = mdocEdges.Size;
                polyLines.Add(mdocEdges);
                polyLineOrientations.Add(IwOrientationType.kDefaultOrientationType);



                if (backwardTraverseOnly)
                {
                    // In backward mode the start edge first moves to the beginning of its side, so
                    // the step across begins from a corner of the face.
                    startingChorded = this.GetFirstEdgeOfFaceOnBoundary(startingChorded);

                }
                // check the edge across. "next is the edge with 3,4,5 valence


                IwPolyEdge nextCCW = startingChorded.CWPolyEdge;

                nextCCW = this.GetFirstEdgeOfFaceOnBoundary(nextCCW);
                if (markedObjects.Contains(nextCCW) == false) { break; }
                IwPolyEdge nextCCWOpposite = nextCCW.CWPolyEdge;
                if (markedObjects.Contains(nextCCWOpposite) == false) { break; }

                IwPolyEdge otherEdgeThatEndsAtNext = nextCCWOpposite.Radial;
                if (otherEdgeThatEndsAtNext != null)
                {
                    // A radial whose face is missing or outside the composite face is treated as
                    // no neighbour.
                    if (otherEdgeThatEndsAtNext.PolyFace == null || faceHash.Contains(otherEdgeThatEndsAtNext.PolyFace) == false) { otherEdgeThatEndsAtNext = null; }
                }
                // The scan ends when there is no neighbour row or it loops back to edgeToStart. An
                // existing but unmarked neighbour breaks out with no final line.
                if (otherEdgeThatEndsAtNext == null || otherEdgeThatEndsAtNext == edgeToStart || markedObjects.Contains(otherEdgeThatEndsAtNext) == false)
                {

                    if (otherEdgeThatEndsAtNext != null)
                    {
                        if (markedObjects.Contains(otherEdgeThatEndsAtNext) == false)
                        {
                            break;
                        }

                    }
                    ending_scan = true; // this is the end

                    IwTArray<IwPolyEdge> listForPosDir = new IwTArray<IwPolyEdge>();


                    // The final line starts from the first edge of the opposite side and is traced
                    // with the direction flag flipped. It runs against the other rows, which is
                    // why it is tagged opposite.
                    nextCCWOpposite = this.GetFirstEdgeOfFaceOnBoundary(nextCCWOpposite);


                    GetConnectedEdgeSetOptimized(nextCCWOpposite, lastListSize, !backwardTraverseOnly, markedObjects, cornerVertices, boundaryVertices, listForPosDir);

                    lastListSize = listForPosDir.Size;
                    polyLines.Add(listForPosDir);
                    polyLineOrientations.Add(IwOrientationType.kOppositeOrientationType);
                    continue;
                }
                else
                {
                    // The neighbour edge becomes the start of the next row's polyline.
                    startingChorded = otherEdgeThatEndsAtNext;
                }



            }
            return IwStatus.kOK;
        }
    }
    #endregion
}
