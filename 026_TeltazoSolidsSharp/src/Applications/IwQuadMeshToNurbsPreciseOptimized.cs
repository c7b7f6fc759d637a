/*
 * Turns a subdivided poly mesh into B-spline faces that are sewn into one brep.
 * ConvertOptimizedSubDMeshToBrepPrecise scales the mesh so its bounding box diagonal is 100, runs
 * the valence trace that clears IsSmooth on patch-boundary edges, and groups faces into composite
 * faces whose borders are traced into composite edges. For each composite face,
 * GetSurfaceEdgesOptimized collects two families of edge rows, and
 * CreateSurfaceFromPolyLinesOptimized turns the second family into a control grid. The outer ring
 * of that grid comes from neighbouring quads through ComputeEdgeOutsidePoint and
 * ComputeQuadCorners. Edge attributes and each composite face's Surface carry state from step to
 * step, so the steps must run in this order.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Adds variants of the base class's conversion steps. The persisted contract name with version
    /// 1 identifies the class when it is stored.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.applications.iwquadmeshtonurbspreciseoptimized", 1)]
    class IwQuadMeshToNurbsPreciseOptimized : IwQuadMeshToNurbsPrecise
    {
        #region ComputeQuadCorners

        /// <summary>
        /// Picks four corner vertices of the face holding edge. Each round walks the face loop once
        /// and keeps the start vertex of every edge whose positive CCW angle is below testAngle; a
        /// face with exactly four edges keeps every vertex. Too many corners lowers the threshold
        /// by 2 degrees and too few raises it, for at most 200 rounds. Example: a pentagon with
        /// angles 90, 90, 90, 90 and 140 gives five corners at 145, 143 and 141, then four at 139.
        /// </summary>
        internal IwTArray<IwPolyVertex> ComputeQuadCorners(IwPolyEdge edge, double testAngle = 145.0)
        {
            // Edge count of the face. It is compared with 4.0 both to skip the angle test and to
            // decide whether a short result is asserted.
            double edgeCount = edge.PolyFace.GetNumberOfPolyEdges();
            IwTArray<IwPolyVertex> corners = new IwTArray<IwPolyVertex>();
            int iterations = 0;
            // Repeats until four corners are found or the round cap is hit. If two vertices share
            // one angle, the count can jump between three and five, and only the cap ends the
            // loop.
            for (; corners.Size != 4; )
            {
                iterations++;
                if (iterations > 200)
                {
                    break;
                }
                // Each round starts from an empty list, so the new threshold alone decides the
                // count.
                corners.ReSet();
                IwPolyEdge currentEdge = edge;
                for (; ; )
                {
                    // Corners are collected in face-loop order, starting with the start vertex of
                    // the edge after edge. Edge's own start vertex, if it qualifies, comes last,
                    // because the walk stops after handling edge itself.
                    IwPolyEdge nextEdge = currentEdge.CCWPolyEdge;
                    if (edgeCount == 4.0)
                    {
                        corners.Add(nextEdge.StartVertex);
                    }
                    else if (nextEdge.CalculatePositiveCCWAngleDeg() < testAngle)
                    {
                        corners.Add(nextEdge.StartVertex);
                    }
                    if (nextEdge == edge)
                    {
                        break;
                    }
                    currentEdge = nextEdge;
                }
                // More than four corners lowers the threshold so that fewer angles pass, exactly
                // four ends the search, and fewer raises it.
                if (corners.Size > 4)
                {
                    testAngle -= 2.0;
                    continue;
                }
                if (corners.Size >= 4)
                {
                    break;
                }
                testAngle += 2.0;
            }
            // A face with fewer than four edges can return fewer than four corners without an
            // assertion, so callers must check the size.
            if (corners.Size != 4 && edgeCount >= 4.0)
            {
                IwAssert.Fails();
            }
            return corners;
        }

        #endregion

        #region ComputeEdgeOutsidePoint

        /// <summary>
        /// Returns the point on the far side of the face across edge that lies opposite edge's
        /// start (startPoint true) or its end. It takes the corners of the radial's face and
        /// projects the chosen vertex position onto the side corners[3]→corners[0]. The same
        /// parameter is then applied to the opposite side corners[2]→corners[1].
        /// CreateSurfaceFromPolyLinesOptimized uses the result as an outer-ring control point
        /// beyond the patch border.
        /// </summary>
        internal IwVector3d ComputeEdgeOutsidePoint(IwPolyEdge edge, bool startPoint)
        {
            IwPolyEdge radial = edge.Radial;
            // The corners come back ordered from the radial's successor around its face, which
            // fixes the roles of indices 0 to 3 below.
            IwTArray<IwPolyVertex> corners = this.ComputeQuadCorners(radial, 145.0);
            if (corners.Size != 4)
            {
                // A triangle across the edge gives three corners. Repeating corners[1] at index 1
                // turns [a, b, c] into [a, b, b, c], so the four-corner formulas below still have
                // four entries, one side having zero length.
                if (corners.Size == 3)
                {
                    corners.InsertAt(1, corners[1]);
                }
                else if (corners.Size > 4)
                {
                    corners = this.ComputeQuadCorners(radial, 145.0);
                }
                if (corners.Size != 4)
                {
                    IwAssert.Fails();
                }
            }
            if (startPoint)
            {
                // When the start vertex is itself corners[3], the point across the quad,
                // corners[2], is returned directly and no projection is done.
                if (edge.StartVertex == corners[3])
                {
                    return corners[2].Point;
                }
                // The parameter of edge's start point along corners[3]→corners[0] is reused on
                // corners[2]→corners[1]. For example, a parameter of 0.5 returns the midpoint of
                // corners[2] and corners[1].
                IwVector3d lineStart = corners[3].Point;
                IwVector3d lineDirection = corners[0].Point - lineStart;
                double param;
                IwGeometryUtilities.LineClosestPoint(lineStart, lineDirection, edge.StartPoint, out param);
                IwVector3d oppositeStart = corners[2].Point;
                IwVector3d oppositeDirection = corners[1].Point - oppositeStart;
                return oppositeStart + param * oppositeDirection;
            }
            else
            {
                // Mirrors the start case: an end vertex at corners[0] maps straight to corners[1],
                // its partner on the opposite side.
                if (edge.EndVertex == corners[0])
                {
                    return corners[1].Point;
                }
                // Same projection as the start case, applied to edge's end point.
                IwVector3d lineStart = corners[3].Point;
                IwVector3d lineDirection = corners[0].Point - lineStart;
                double param;
                IwGeometryUtilities.LineClosestPoint(lineStart, lineDirection, edge.EndPoint, out param);
                IwVector3d oppositeStart = corners[2].Point;
                IwVector3d oppositeDirection = corners[1].Point - oppositeStart;
                return oppositeStart + param * oppositeDirection;
            }
        }

        #endregion

        #region CreateSurfaceFromPolyLinesOptimized

        /// <summary>
        /// Builds one B-spline surface from rows of edge pairs. The grid has polyLines2.Size + 2
        /// rows and polyLines2[0].Size / 2 + 3 columns, and the rows' vertices fill rows 1 to n and
        /// columns 1 to colCount - 2. The outer ring is first extrapolated, then replaced by
        /// ComputeEdgeOutsidePoint wherever a neighbour face exists. The four corners are taken
        /// from diagonal mesh vertices and finally from limit points. Example: three lines of eight
        /// edges give a 5 by 7 grid.
        /// </summary>
        internal IwBSplineSurface CreateSurfaceFromPolyLinesOptimized(SymmetryDescription sym, IwTArray<IwTArray<IwPolyEdge>> polyLines2, IwTArray<IwOrientationType> polyLineOrients2, double knotRemoveTol, bool fixTopRow = false, int subdLevel = 0)
        {
            int rowCount = polyLines2.Size + 2;
            int colCount = polyLines2[0].Size / 2 + 3;
            IwVector3d[,] controlPoints = new IwVector3d[rowCount, colCount];
            // Vertices at the two ends of each row, in row order. They are used below to find the
            // edges running along the start and end sides of the patch.
            IwTArray<IwPolyVertex> startVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> endVertices = new IwTArray<IwPolyVertex>();
            for (int i = 0; i < polyLines2.Size; i++)
            {
                IwTArray<IwPolyEdge> polyLine = polyLines2[i];
                // An opposite-oriented line is reversed. Its first grid point then comes from the
                // end point of edge 0, and the rest come from the start points of each pair's
                // second edge, mirroring the same-oriented case.
                if (polyLineOrients2[i] == IwOrientationType.OppositeOrientation)
                {
                    polyLine.ReverseArray();
                }
                // Column 1 and the recorded end vertices first assume the same orientation; the
                // block below overwrites them for an opposite-oriented line.
                controlPoints[i + 1, 1] = polyLine[0].StartPoint;
                startVertices.Add(polyLine[0].StartVertex);
                endVertices.Add(polyLine.LastElement.EndVertex);
                if (polyLineOrients2[i] == IwOrientationType.OppositeOrientation)
                {
                    controlPoints[i + 1, 1] = polyLine[0].EndPoint;
                    startVertices.RemoveLast();
                    startVertices.Add(polyLine[0].EndVertex);
                    endVertices.RemoveLast();
                    endVertices.Add(polyLine.LastElement.StartVertex);
                }
                // One grid point per pair of edges, placed in column j / 2 + 2. Pairs at j = 0, 2,
                // 4 and 6 fill columns 2 to 5, which with column 1 makes the five interior points
                // of an eight-edge line.
                for (int j = 0; j < polyLine.Size; j += 2)
                {
                    if (polyLineOrients2[i] == IwOrientationType.OppositeOrientation)
                    {
                        controlPoints[i + 1, j / 2 + 2] = polyLine[j + 1].StartPoint;
                    }
                    else
                    {
                        controlPoints[i + 1, j / 2 + 2] = polyLine[j].EndPoint;
                    }
                }
                // Outer columns are first set by linear extrapolation, reflecting the second point
                // through the first. With column 1 at (1,0,0) and column 2 at (2,0,0), column 0
                // becomes (0,0,0).
                controlPoints[i + 1, 0] = 2.0 * controlPoints[i + 1, 1] - controlPoints[i + 1, 2];
                // The last column mirrors column colCount - 3 through column colCount - 2 in the
                // same way.
                controlPoints[i + 1, colCount - 1] = 2.0 * controlPoints[i + 1, colCount - 2] - controlPoints[i + 1, colCount - 3];
            }
            // Outer rows are extrapolated the same way for every column, including the two columns
            // just extrapolated, so the corners also get a first value here.
            for (int k = 0; k < colCount; k++)
            {
                controlPoints[0, k] = 2.0 * controlPoints[1, k] - controlPoints[2, k];
                controlPoints[rowCount - 1, k] = 2.0 * controlPoints[rowCount - 2, k] - controlPoints[rowCount - 3, k];
            }
            // Bottom row: for each pair of the first line, the face across the first edge supplies
            // the point beyond the pair's end. The first pair also supplies column 1, the point
            // beyond the line's start. Lamina edges, which have no face across, keep the
            // extrapolated value.
            IwTArray<IwPolyEdge> firstLine = polyLines2[0];
            for (int l = 0; l < firstLine.Size; l += 2)
            {
                IwPolyEdge firstEdge = firstLine[l];
                IwPolyEdge secondEdge = firstLine[l + 1];
                if (!firstEdge.IsLamina())
                {
                    double creaseValue;
                    // An edge reporting a crease value of exactly 100.0 keeps the extrapolated
                    // point. Edges with any other crease value, or none, use the neighbour.
                    if (!firstEdge.IsSubDCrease(out creaseValue) || creaseValue != 100.0)
                    {
                        if (l == 0)
                        {
                            IwVector3d startOutsidePoint = this.ComputeEdgeOutsidePoint(firstEdge, true);
                            controlPoints[0, 1] = startOutsidePoint;
                        }
                        IwVector3d outsidePoint = this.ComputeEdgeOutsidePoint(secondEdge, false);
                        controlPoints[0, l / 2 + 2] = outsidePoint;
                    }
                }
            }
            // Top row, built like the bottom row but with the start and end flags swapped. Only
            // the pair's first edge is tested for lamina or crease before its second edge is used.
            IwTArray<IwPolyEdge> lastLine = polyLines2.LastElement;
            for (int m = 0; m < lastLine.Size; m += 2)
            {
                IwPolyEdge lineEdge = lastLine[m];
                if (!lineEdge.IsLamina())
                {
                    double creaseValue;
                    if (!lineEdge.IsSubDCrease(out creaseValue) || creaseValue != 100.0)
                    {
                        if (m == 0)
                        {
                            IwVector3d startOutsidePoint = this.ComputeEdgeOutsidePoint(lineEdge, false);
                            controlPoints[rowCount - 1, 1] = startOutsidePoint;
                        }
                        IwVector3d outsidePoint = this.ComputeEdgeOutsidePoint(lastLine[m + 1], true);
                        controlPoints[rowCount - 1, m / 2 + 2] = outsidePoint;
                    }
                }
            }
            // The side columns need edges along the patch's start and end sides. Each consecutive
            // pair of row-end vertices is joined either by a direct mesh edge or by the first and
            // last edges of a minimal path between them.
            IwTArray<IwPolyEdge> startSideEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> endSideEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            for (int n = 1; n < startVertices.Size; n++)
            {
                IwPolyVertex vertex = startVertices[n];
                IwPolyVertex previousVertex = startVertices[n - 1];
                // The starting edges of vertex are searched for one that ends at the previous
                // row's start vertex, so the side edges run from later rows back toward earlier
                // ones.
                vertex.GetStartingPolyEdges(startingEdges);
                bool found = false;
                foreach (IwPolyEdge startingEdge in startingEdges)
                {
                    if (startingEdge.EndVertex == previousVertex)
                    {
                        // A direct edge is stored twice, so the list keeps the two-entry pair
                        // layout that the column loops read two at a time.
                        startSideEdges.Add(startingEdge);
                        startSideEdges.Add(startingEdge);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    // Without a direct edge, only the two ends of the path between the vertices
                    // are kept as the pair.
                    IwTArray<IwPolyEdge> path = new IwTArray<IwPolyEdge>();
                    IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(vertex, previousVertex, path, null, 1.7976931348623158E+307);
                    startSideEdges.Add(path.FirstElement);
                    startSideEdges.Add(path.LastElement);
                }
            }
            for (int k2 = 1; k2 < endVertices.Size; k2++)
            {
                IwPolyVertex previousVertex = endVertices[k2 - 1];
                IwPolyVertex vertex = endVertices[k2];
                // On the end side, the edge is looked up from the earlier row's vertex to the
                // later one, the opposite direction from the start side.
                previousVertex.GetStartingPolyEdges(startingEdges);
                bool found = false;
                foreach (IwPolyEdge startingEdge in startingEdges)
                {
                    if (startingEdge.EndVertex == vertex)
                    {
                        endSideEdges.Add(startingEdge);
                        endSideEdges.Add(startingEdge);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    IwTArray<IwPolyEdge> path = new IwTArray<IwPolyEdge>();
                    IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(previousVertex, vertex, path, null, 1.7976931348623158E+307);
                    // An empty path adds no pair for this gap.
                    if (path.Size > 0)
                    {
                        endSideEdges.Add(path.FirstElement);
                        endSideEdges.Add(path.LastElement);
                    }
                }
            }
            // Column 0 uses the same lamina and crease rule as the rows. The first pair also sets
            // row 1, and the pair at k3 sets row k3 / 2 + 2, so the gaps between rows 1 and 2, 2
            // and 3, and so on fill rows 2, 3 and onward.
            for (int k3 = 0; k3 < startSideEdges.Size; k3 += 2)
            {
                IwPolyEdge firstEdge = startSideEdges[k3];
                IwPolyEdge secondEdge = startSideEdges[k3 + 1];
                if (!firstEdge.IsLamina())
                {
                    double creaseValue;
                    if (!firstEdge.IsSubDCrease(out creaseValue) || creaseValue != 100.0)
                    {
                        if (k3 == 0)
                        {
                            IwVector3d startOutsidePoint = this.ComputeEdgeOutsidePoint(firstEdge, false);
                            controlPoints[1, 0] = startOutsidePoint;
                        }
                        IwVector3d outsidePoint = this.ComputeEdgeOutsidePoint(secondEdge, true);
                        controlPoints[k3 / 2 + 2, 0] = outsidePoint;
                    }
                }
            }
            // Last column, filled like column 0 but with the start and end flags swapped.
            for (int k4 = 0; k4 < endSideEdges.Size; k4 += 2)
            {
                IwPolyEdge firstEdge = endSideEdges[k4];
                IwPolyEdge secondEdge = endSideEdges[k4 + 1];
                if (!firstEdge.IsLamina())
                {
                    double creaseValue;
                    if (!firstEdge.IsSubDCrease(out creaseValue) || creaseValue != 100.0)
                    {
                        if (k4 == 0)
                        {
                            IwVector3d startOutsidePoint = this.ComputeEdgeOutsidePoint(firstEdge, true);
                            controlPoints[1, colCount - 1] = startOutsidePoint;
                        }
                        IwVector3d outsidePoint = this.ComputeEdgeOutsidePoint(secondEdge, false);
                        controlPoints[k4 / 2 + 2, colCount - 1] = outsidePoint;
                    }
                }
            }
            // Each corner completes a parallelogram from its two ring neighbours and the interior
            // corner: c[1,1] + (c[0,1] - c[1,1]) + (c[1,0] - c[1,1]). Example: with c[1,1] at
            // (0,0,0), c[0,1] at (0,-1,0) and c[1,0] at (-1,0,0), the corner is (-1,-1,0).
            controlPoints[0, 0] = controlPoints[1, 1] + controlPoints[0, 1] - controlPoints[1, 1] + controlPoints[1, 0] - controlPoints[1, 1];
            controlPoints[0, colCount - 1] = controlPoints[1, colCount - 2] + controlPoints[0, colCount - 2] - controlPoints[1, colCount - 2] + controlPoints[1, colCount - 1] - controlPoints[1, colCount - 2];
            controlPoints[rowCount - 1, 0] = controlPoints[rowCount - 2, 1] + controlPoints[rowCount - 1, 1] - controlPoints[rowCount - 2, 1] + controlPoints[rowCount - 2, 0] - controlPoints[rowCount - 2, 1];
            controlPoints[rowCount - 1, colCount - 1] = controlPoints[rowCount - 2, colCount - 2] + controlPoints[rowCount - 1, colCount - 2] - controlPoints[rowCount - 2, colCount - 2] + controlPoints[rowCount - 2, colCount - 1] - controlPoints[rowCount - 2, colCount - 2];
            // Where the first edge and the edge reached around the corner are both manifold, the
            // corner is replaced by the actual mesh vertex diagonal to the patch corner. That
            // vertex is reached through radial and CCW steps.
            IwPolyEdge firstLineStart = firstLine[0];
            if (firstLineStart.IsManifold() && firstLineStart.Radial.CCWPolyEdge.IsManifold())
            {
                IwPolyEdge firstLineStartOuter = firstLineStart.Radial.CCWPolyEdge.Radial;
                controlPoints[0, 0] = firstLineStartOuter.CWPolyEdge.StartPoint;
                // If that vertex is a T-vertex recorded against exactly this outer edge, the
                // corner moves one more edge back around the face.
                if (this.IsTVertex(firstLineStartOuter.StartVertex) && this.TVertices[firstLineStartOuter.StartVertex] == firstLineStartOuter)
                {
                    controlPoints[0, 0] = firstLineStartOuter.CWPolyEdge.CWPolyEdge.StartPoint;
                }
            }
            IwPolyEdge firstLineEnd = firstLine.LastElement;
            if (firstLineEnd.CCWPolyEdge.IsManifold() && firstLineEnd.CCWPolyEdge.Radial.CCWPolyEdge.IsManifold())
            {
                IwPolyEdge firstLineEndOuter = firstLineEnd.CCWPolyEdge.Radial.CCWPolyEdge.Radial.CWPolyEdge;
                controlPoints[0, colCount - 1] = firstLineEndOuter.StartPoint;
            }
            IwPolyEdge lastLineStart = polyLines2.LastElement.FirstElement;
            if (lastLineStart.IsManifold() && lastLineStart.Radial.CWPolyEdge.IsManifold())
            {
                IwPolyEdge lastLineStartOuter = lastLineStart.Radial.CWPolyEdge.Radial;
                controlPoints[rowCount - 1, 0] = lastLineStartOuter.CCWPolyEdge.EndPoint;
                // At this corner, the T-vertex test compares the recorded edge's CW neighbour with
                // the outer edge before switching to the recorded edge's CCW neighbour's end
                // point.
                if (this.IsTVertex(lastLineStartOuter.EndVertex))
                {
                    IwPolyEdge tVertexEdge = this.TVertices[lastLineStartOuter.EndVertex];
                    if (tVertexEdge.CWPolyEdge == lastLineStartOuter)
                    {
                        controlPoints[rowCount - 1, 0] = tVertexEdge.CCWPolyEdge.EndPoint;
                    }
                }
            }
            IwPolyEdge lastLineEnd = polyLines2.LastElement.LastElement;
            if (lastLineEnd.IsManifold() && lastLineEnd.Radial.CCWPolyEdge.IsManifold())
            {
                IwPolyEdge lastLineEndOuter = lastLineEnd.Radial.CCWPolyEdge.Radial;
                controlPoints[rowCount - 1, colCount - 1] = lastLineEndOuter.CWPolyEdge.StartPoint;
                // Here the T-vertex is the start of the edge two CW steps from the outer edge. The
                // corner becomes that vertex when the recorded edge is that same edge.
                if (this.IsTVertex(lastLineEndOuter.CWPolyEdge.CWPolyEdge.StartVertex))
                {
                    IwPolyEdge tVertexEdge = this.TVertices[lastLineEndOuter.CWPolyEdge.CWPolyEdge.StartVertex];
                    if (tVertexEdge == lastLineEndOuter.CWPolyEdge.CWPolyEdge)
                    {
                        controlPoints[rowCount - 1, colCount - 1] = tVertexEdge.StartPoint;
                    }
                }
            }
            // Optional top-row override for subdivision level 1. Columns 2 and 3 take the midpoint
            // and the start of the edge two CCW steps around the face across the row's first edge.
            // Column 4 takes the midpoint of the matching edge at the row's other end, so the grid
            // needs at least 5 columns.
            if (fixTopRow && subdLevel == 1)
            {
                IwTArray<IwPolyEdge> topLine = polyLines2.LastElement;
                IwPolyEdge topStartRadial = topLine[0].Radial;
                if (topStartRadial != null)
                {
                    IwPolyEdge topStartEdge = topStartRadial.CCWPolyEdge.CCWPolyEdge;
                    controlPoints[rowCount - 1, 2] = (topStartEdge.StartPoint + topStartEdge.EndPoint) / 2.0;
                    controlPoints[rowCount - 1, 3] = topStartEdge.StartPoint;
                }
                IwPolyEdge topEndRadial = topLine.LastElement.Radial;
                if (topEndRadial != null)
                {
                    IwPolyEdge topEndEdge = topEndRadial.CCWPolyEdge.CCWPolyEdge;
                    controlPoints[rowCount - 1, 4] = (topEndEdge.StartPoint + topEndEdge.EndPoint) / 2.0;
                }
            }
            // Clamping runs on the full grid before the corners are replaced, so the four corner
            // values set next are exactly what reaches BuildSurface.
            IwQuadMeshToNurbsPrecise.ClampKnots(controlPoints, rowCount, colCount, true, true);
            // Each grid corner becomes the limit position of the mesh vertex at that patch corner,
            // evaluated under the symmetry description.
            controlPoints[0, 0] = IwSSExec.EvaluatePointOnLimit(firstLine[0].StartVertex, sym);
            controlPoints[0, colCount - 1] = IwSSExec.EvaluatePointOnLimit(firstLine.LastElement.EndVertex, sym);
            controlPoints[rowCount - 1, 0] = IwSSExec.EvaluatePointOnLimit(lastLine[0].EndVertex, sym);
            controlPoints[rowCount - 1, colCount - 1] = IwSSExec.EvaluatePointOnLimit(lastLine.LastElement.StartVertex, sym);
            // knotRemoveTol goes to BuildSurface along with the clamped grid; the caller in this
            // file passes 1e-10.
            return IwQuadMeshToNurbsPrecise.BuildSurface(controlPoints, rowCount, colCount, knotRemoveTol, true);
        }

        #endregion

        #region SyncronizeCFEdgesOptimized

        /// <summary>
        /// Checks that every composite face across cf's border has a surface. For each poly edge of
        /// each composite edge with a manifold radial, it finds the composite face holding the
        /// radial's face, and asserts if there is none or if its surface is null. Each distinct
        /// surface, null included, is examined once thanks to the local set, and nothing else is
        /// written.
        /// </summary>
        internal void SyncronizeCFEdgesOptimized(IwMTNCompositeFace cf)
        {
            HashSet<IwSurface> visitedSurfaces = new HashSet<IwSurface>();
            // A face without its own surface is reported and skipped.
            if (cf.Surface == null)
            {
                IwAssert.Fails();
                return;
            }
            foreach (IwMTNCompositeEdge compositeEdge in cf.CompositeEdges)
            {
                foreach (IwPolyEdge polyEdge in compositeEdge.GetPolyEdges())
                {
                    IwPolyEdge radial = polyEdge.Radial;
                    if (radial != null && radial.IsManifold())
                    {
                        IwPolyFace polyFace = radial.PolyFace;
                        IwMTNCompositeFace adjacentFace = this.GetCompositeFaceOfFace(polyFace);
                        if (adjacentFace == null)
                        {
                            IwAssert.Fails();
                        }
                        else
                        {
                            IwSurface surface = adjacentFace.Surface;
                            if (!visitedSurfaces.Contains(surface))
                            {
                                visitedSurfaces.Add(surface);
                                if (surface == null)
                                {
                                    IwAssert.Fails();
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region SyncronizeAllSurfaceEdgesOptimized

        /// <summary>
        /// Numbers every composite face by its list position in UserIndex, then runs the border
        /// check on each face in the same order.
        /// </summary>
        internal void SyncronizeAllSurfaceEdgesOptimized()
        {
            IwTArray<IwMTNCompositeFace> compositeFaces = this.GetCompositeFaces();
            for (int i = 0; i < compositeFaces.Size; i++)
            {
                compositeFaces[i].UserIndex = i;
            }
            foreach (IwMTNCompositeFace compositeFace in compositeFaces)
            {
                this.SyncronizeCFEdgesOptimized(compositeFace);
            }
        }

        #endregion

        #region CreatePreciseSurfacesOptimized

        /// <summary>
        /// Builds a surface for each composite face that has none and is not a triangle patch
        /// inside quads. For each such face, both edge-row families are extracted. The surface is
        /// built from the second family only when all its rows have the same length, and its
        /// parameter directions are swapped before it is stored. Any failure, thrown or returned,
        /// leaves that face's Surface null, and the loop moves on.
        /// </summary>
        internal void CreatePreciseSurfacesOptimized(SymmetryDescription sym)
        {
            HashSet<IwMTNCompositeFace> processedFaces = new HashSet<IwMTNCompositeFace>();
            IwTArray<IwMTNCompositeFace> compositeFaces = this.GetCompositeFaces();
            IwTArray<IwMTNCompositeFace> triangleFaces = new IwTArray<IwMTNCompositeFace>();
            foreach (IwMTNCompositeFace compositeFace in compositeFaces)
            {
                if (compositeFace.ShapeType == IwMTNFaceShapeType.TriangleInsideQuads)
                {
                    triangleFaces.Add(compositeFace);
                }
            }
            int faceCount = compositeFaces.Size;
            for (int i = 0; i < faceCount; i++)
            {
                IwMTNCompositeFace compositeFace = compositeFaces[i];
                if (compositeFace.Surface == null && compositeFace.ShapeType != IwMTNFaceShapeType.TriangleInsideQuads && (compositeFace.ShapeType != IwMTNFaceShapeType.FiveSidedpatch || compositeFace.Surface == null) && !processedFaces.Contains(compositeFace))
                {
                    try
                    {
                        IwTArray<IwTArray<IwPolyEdge>> polyLines1 = new IwTArray<IwTArray<IwPolyEdge>>();
                        IwTArray<IwOrientationType> polyLineOrients1 = new IwTArray<IwOrientationType>();
                        IwTArray<IwTArray<IwPolyEdge>> polyLines2 = new IwTArray<IwTArray<IwPolyEdge>>();
                        IwTArray<IwOrientationType> polyLineOrients2 = new IwTArray<IwOrientationType>();
                        if (this.GetSurfaceEdgesOptimized(compositeFace, polyLines1, polyLineOrients1, polyLines2, polyLineOrients2) != IwStatus.Success)
                        {
                            IwAssert.Message("*************Surface Creation Failed*************");
                            compositeFace.Surface = null;
                        }
                        else
                        {
                            // Row lengths must match because the grid width comes from the first
                            // row alone. Example: rows of 8, 8 and 6 edges fail here, and the face
                            // gets no surface.
                            bool sizesMatch = true;
                            for (int j = 1; j < polyLines2.Size; j++)
                            {
                                int previousSize = polyLines2[j - 1].Size;
                                int currentSize = polyLines2[j].Size;
                                if (previousSize != currentSize)
                                {
                                    sizesMatch = false;
                                    break;
                                }
                            }
                            if (sizesMatch)
                            {
                                // Knot tolerance 1e-10, top-row override off, subdivision level 0.
                                IwBSplineSurface surface = this.CreateSurfaceFromPolyLinesOptimized(sym, polyLines2, polyLineOrients2, 1E-10, false, 0);
                                // The grid's rows follow the edge rows; SwapUV exchanges the two
                                // parameter directions of the result before it is stored.
                                surface.SwapUV();
                                compositeFace.Surface = surface;
                            }
                            else
                            {
                                IwAssert.Message("*************Surface Creation Failed*************");
                                compositeFace.Surface = null;
                            }
                        }
                    }
                    catch
                    {
                        // An exception from extraction or construction is reported and the face
                        // gets no surface. The loop continues with the next face.
                        IwAssert.Message("Failed to Create Precise Surface");
                        compositeFace.Surface = null;
                    }
                }
            }
        }

        #endregion

        #region ConvertOptimizedSubDMeshToBrepPrecise

        /// <summary>
        /// Runs the whole conversion on SubdividedPolyBrepInput and returns the sewn brep through
        /// resultingBrep. The mesh, the finer mesh, the constraint brep and the symmetry plane are
        /// first moved into a frame where the bounding box diagonal is 100. Edge detection,
        /// composite building and surface creation follow, then the faces are scaled back and sewn.
        /// A cancel wrapped as an inner exception is rethrown; other errors are reported and
        /// swallowed.
        /// </summary>
        internal void ConvertOptimizedSubDMeshToBrepPrecise(SymmetryDescription sym, out IwBrep resultingBrep)
        {
            IwPolyBrep polyBrep = this.SubdividedPolyBrepInput;
            IwBrep constraintBrep = this.ConstrantBrep;
            resultingBrep = null;
            // Without a supplied tracker, a default IwProgressPrinter is created and given the
            // outer task span 0 to 100.
            if (this.ProgressTracker == null)
            {
                this.ProgressTracker = new IwProgressPrinter();
                this.ProgressTracker.SetCurrentOuterTask("ConvertOrganicSubDMeshToBrep", 0.0, 100.0);
            }
            this.ProgressTracker.SetCurrentTask("SetUp", 0.0, 15.0);
            HiPerfTimer timer = new HiPerfTimer();
            timer.Start();
            IwExtent3d extent = default(IwExtent3d);
            polyBrep.CalculateBoundingBox(ref extent);
            double diagonal = extent.DiagonalVector.Length();
            this.ProgressTracker.UpdateCurrentTaskPercentage(0.05, null);
            // Scale that brings the bounding box diagonal to 100; its inverse is kept to undo it.
            // Example: a box from the origin to (2,0,0) has diagonal 2, so scale is 50 and the
            // scaled centre is (50,0,0). toOrigin then shifts by (-50,0,0), and fromOrigin shifts
            // by (1,0,0) with inverse scale 0.02.
            double scale = 100.0 / diagonal;
            IwVector3d scaleFactor = new IwVector3d(scale, scale, scale);
            IwVector3d inverseScaleFactor = new IwVector3d(1.0 / scale, 1.0 / scale, 1.0 / scale);
            IwVector3d center = extent.Evaluate(0.5, 0.5, 0.5);
            center *= scale;
            IwAxis2Placement toOrigin = new IwAxis2Placement(-center);
            IwAxis2Placement fromOrigin = new IwAxis2Placement(center / scale);
            // Carries the shift together with the scale factor, so the symmetry plane is moved
            // into the same frame as the mesh.
            IwAxis2Placement scaledPlacement = toOrigin;
            scaledPlacement.Scale = scaleFactor;
            if (sym.SymmetryType != IwSymmetryType.NoSymmetry)
            {
                sym.SymmetryPlane = sym.SymmetryPlane.TransformAxis2PlacementWithScale(scaledPlacement);
            }
            else
            {
                // Without symmetry, the plane is replaced by a new placement built with false.
                sym.SymmetryPlane = new IwAxis2Placement(false);
            }
            // The mesh, the finer mesh and the constraint brep are moved into the scaled frame.
            // Only the constraint brep is moved back, in the finally block.
            polyBrep.Transform(toOrigin, scaleFactor);
            if (this.FinerPolyBrep != null)
            {
                this.FinerPolyBrep.Transform(toOrigin, scaleFactor);
            }
            if (constraintBrep != null)
            {
                constraintBrep.Transform(toOrigin, new IwVector3d?(scaleFactor));
            }
            this.ProgressTracker.UpdateCurrentTaskPercentage(zeroAngleDeg, null);
            resultingBrep = null;
            // Settings for this path: no face expansion rings and an edge-angle limit of 180
            // degrees. The 30-degree quad extension angle is compared against in edge detection's
            // extension step, and the tangent tolerance is 1 degree.
            this.NumFaceExpansionRings = 0;
            this.MaxEdgeAngleDeg = 180.0;
            this.MaxQuadExtensionAngleDeg = 30.0;
            this.TangentSurfaceAngleToleranceDeg = 1.0;
            try
            {
                this.ProgressTracker.UpdateCurrentTaskPercentage(0.2, null);
                // Degenerate faces are removed with a threshold of 15 before the mesh is set up.
                polyBrep.RemoveDegenerateFaces(15.0);
                timer.ShowAndReStart("RemoveDegenerateFaces");
                this.ProgressTracker.UpdateCurrentTaskPercentage(0.25, null);
                timer.ShowAndReStart("RemoveInvisibleEdges");
                this.SetupMesh(polyBrep, false);
                timer.ShowAndReStart("SetupMesh");
                this.ProgressTracker.UpdateCurrentTaskPercentage(0.5, null);
                // Every edge starts smooth. Edge detection then clears IsSmooth on the edges that
                // become patch boundaries, so this reset must come first.
                foreach (IwPolyEdge polyEdge in polyBrep.GetPolyEdges())
                {
                    IwPolyEdgeMTNAttributes meshToNurbsAttr = polyEdge.Attr();
                    meshToNurbsAttr.IsSmooth = true;
                }
                this.ComputeVertexValences(false);
                this.ProgressTracker.UpdateCurrentTaskPercentage(0.7, null);
                timer.ShowAndReStart("ComputeVertexValences");
                // The high-valence vertex step gets a minimum edge count of 10, together with the
                // expansion ring count already configured.
                this.HighValenceVertexRemovalMinEdgeCount = 10;
                this.FixupHighValenceVertices(this.HighValenceVertexRemovalMinEdgeCount, this.HighValenceVertexRemovalExpansionRings);
                timer.ShowAndReStart("FixupHighValenceVertices");
                this.ProgressTracker.UpdateCurrentTaskPercentage(1.0, null);
                this.ProgressTracker.SetCurrentTask("Edge Detection", 30.0, 32.0);
                this.ProgressTracker.UpdateCurrentTaskPercentage(0.01, null);
                // A ratio of 0 skips the fillet-break stage of edge detection, which runs only for
                // positive ratios.
                this.EdgeDetectionByValenceTracePreciseOptimized(0.0);
                Gfx.Erase();
                this.Draw(0);
                this.ProgressTracker.UpdateCurrentTaskPercentage(1.0, null);
                timer.ShowAndReStart("EdgeDetectionByValenceTrace");
                // Composite faces are built next and have their composite edges rebuilt with
                // forceRebuildCompEdges true. Surface creation reads both.
                this.BuildAllCompositeFaces();
                this.BuildOrUpdateCompositesOptimized(-1, true, false, true, false);
                // A new brep with tolerance 0.001 in the scaled frame, where the model diagonal is
                // 100.
                this.FinalBrep = new IwBrep();
                this.FinalBrep.SetTolerance(0.001, false);
                // Surfaces are created before the border check so that the check sees every face's
                // Surface.
                this.CreatePreciseSurfacesOptimized(sym);
                this.SyncronizeAllSurfaceEdgesOptimized();
                // Each composite face with a surface becomes a brep face over the surface's
                // natural domain, unless its first original mesh face is invisible. A composite
                // with no original faces is still added. Faces and tags are appended in the same
                // step, so BrepTags.Faces and BackFaceTags stay index-aligned.
                foreach (IwMTNCompositeFace compositeFace in this.GetCompositeFaces())
                {
                    if (compositeFace.Surface != null)
                    {
                        IwFace face;
                        IwTArray<IwPolyFace> originalFaces = new IwTArray<IwPolyFace>();
                        compositeFace.GetOriginalFaces(originalFaces);
                        if (originalFaces.Size <= 0 || originalFaces[0].IsVisible)
                        {
                            this.FinalBrep.CreateFaceFromSurface(compositeFace.Surface, compositeFace.Surface.NaturalUVDomain, out face);
                            // The tag records the persistent ID of the first original mesh face,
                            // when there is one.
                            Teltazo.SolidsSharp.BrepOperations.FaceToSubDFaceTag tag = new Teltazo.SolidsSharp.BrepOperations.FaceToSubDFaceTag();
                            if (originalFaces.Size > 0)
                            {
                                tag.ControlIDs.Add(originalFaces[0].PersistentID);
                            }
                            this.BrepTags.Faces.Add(face);
                            this.BrepTags.BackFaceTags.Add(tag);
                        }
                    }
                }
                resultingBrep = this.FinalBrep;
                // The result is moved back to the input frame with the inverse shift and scale
                // before its tolerance is recomputed and it is sewn.
                resultingBrep.Transform(fromOrigin, new IwVector3d?(inverseScaleFactor));
                resultingBrep.SetTolerance();
                // Sewing uses the recomputed tolerance, nests regions, compares edges in fast
                // mode, ignores problems, splits edges at vertices and skips validation. It runs
                // in parallel up to the processor count.
                IwSew sew = new IwSew(new IwSewCallBack(), resultingBrep.Tolerance, true, true);
                sew.m_bDoRegionNesting = true;
                sew.m_bFastEdgeCompare = true;
                sew.m_bIgnoreProblems = true;
                sew.m_bSplitEdgesWithVertices = true;
                sew.m_bValidateResult = false;
                ParallelOptions parallelOptions = new ParallelOptions();
                parallelOptions.MaxDegreeOfParallelism = Environment.ProcessorCount;
                int resultCount1;
                int resultCount2;
                double resultValue2;
                double resultValue1;
                sew.DoSewing(resultingBrep, parallelOptions, null, null, out resultCount1, out resultCount2, out resultValue1, out resultValue2, false);
                // FinalBrep is cleared, so the result is held only through resultingBrep.
                this.FinalBrep = null;
                this.ProgressTracker.SetCurrentTask("Finalization", 90.0, 100.0);
            }
            catch (Exception ex)
            {
                // A cancel wrapped as the inner exception is rethrown unwrapped. Any other failure
                // is reported, and resultingBrep keeps its last value: null if the failure came
                // before the faces were gathered.
                if (ex.InnerException is IwCanceledImportException)
                {
                    throw ex.InnerException;
                }
                IwAssert.Message("Fatal Error in Mesh To NURBS conversion");
            }
            finally
            {
                // Runs on success or failure: the constraint brep goes back to the input frame and
                // the converter state is reset.
                if (constraintBrep != null)
                {
                    constraintBrep.Transform(fromOrigin, new IwVector3d?(inverseScaleFactor));
                }
                this.ReSet();
            }
        }

        #endregion

        #region BuildOrUpdateCompositesOptimized

        /// <summary>
        /// Refreshes the composite edges of every non-frozen composite face that has faces, and
        /// splits strips off some quad patches bounded by two composite edges. It reports any face
        /// whose composite edges meet at more than four distinct vertices.
        /// </summary>
        internal void BuildOrUpdateCompositesOptimized(int quadWrapLevel, bool forceRebuildAll, bool matchAdjacentFaces, bool forceRebuildCompEdges, bool NoDeleteInteriorEdges = false)
        {
            IwTArray<IwMTNCompositeFace> compositeFaces = this.GetCompositeFaces();
            foreach (IwMTNCompositeFace compositeFace in compositeFaces)
            {
                if (compositeFace.FacesOfComposite.Size > 0 && !compositeFace.Frozen)
                {
                    this.RebuildCompositeEdgesOptimized(compositeFace, forceRebuildCompEdges, matchAdjacentFaces, false);
                    IwTArray<IwMTNCompositeEdge> compositeEdges = compositeFace.CompositeEdges;
                    IwTArray<IwPolyVertex> cornerVertices = new IwTArray<IwPolyVertex>();
                    if (compositeEdges != null && compositeEdges.Size != 0)
                    {
                        // A quad patch bounded by only two composite edges is split when one of
                        // its edges qualifies: the first composite edge's first poly edge is tried
                        // first, then the second's. An edge qualifies if it is manifold and starts
                        // at a vertex of valence other than 4. Strips are then found through that
                        // poly edge and through poly edges 1 to Size / 2 - 1 of the same composite
                        // edge.
                        if (compositeEdges.Size == 2 && compositeFace.ShapeType == IwMTNFaceShapeType.Quadpatch)
                        {
                            IwPolyEdge firstPolyEdge = compositeEdges[0].GetFirstPolyEdge();
                            IwPolyEdge secondPolyEdge = compositeEdges[1].GetFirstPolyEdge();
                            IwTArray<IwPolyFace> stripFaces = null;
                            if (firstPolyEdge.IsManifold() && firstPolyEdge.StartVertex.ComputeValence() != 4)
                            {
                                stripFaces = this.FindStripOnCompositeFace(compositeFace, firstPolyEdge);
                                IwTArray<IwPolyEdge> polyEdges = compositeEdges[0].GetPolyEdges();
                                // Example: a composite edge of 8 poly edges adds strips for
                                // indices 1, 2 and 3 after the one for index 0, so only the first
                                // half of the edge is walked.
                                for (int i = 1; i < polyEdges.Size / 2; i++)
                                {
                                    stripFaces.Append(this.FindStripOnCompositeFace(compositeFace, polyEdges[i]));
                                }
                            }
                            else if (secondPolyEdge.IsManifold() && secondPolyEdge.StartVertex.ComputeValence() != 4)
                            {
                                stripFaces = this.FindStripOnCompositeFace(compositeFace, secondPolyEdge);
                                IwTArray<IwPolyEdge> polyEdges2 = compositeEdges[1].GetPolyEdges();
                                for (int j = 1; j < polyEdges2.Size / 2; j++)
                                {
                                    stripFaces.Append(this.FindStripOnCompositeFace(compositeFace, polyEdges2[j]));
                                }
                            }
                            if (stripFaces != null)
                            {
                                // The strip composite takes the original face's shape type. The
                                // original face's composite edges are then rebuilt with
                                // forceRebuild true.
                                IwMTNCompositeFace stripComposite = new IwMTNCompositeFace(this);
                                stripComposite.AddFacesToComposite(stripFaces);
                                stripComposite.RebuildCompositeEdges(true, matchAdjacentFaces);
                                stripComposite.ShapeType = compositeFace.ShapeType;
                                this.RebuildCompositeEdgesOptimized(compositeFace, true, matchAdjacentFaces, false);
                            }
                        }
                        // Endpoints are added uniquely, so a closed four-sided loop contributes
                        // four vertices.
                        foreach (IwMTNCompositeEdge compositeEdge in compositeEdges)
                        {
                            IwPolyVertex startPolyVertex = compositeEdge.GetStartPolyVertex();
                            cornerVertices.AddUnique(startPolyVertex);
                            IwPolyVertex endPolyVertex = compositeEdge.GetEndPolyVertex();
                            cornerVertices.AddUnique(endPolyVertex);
                        }
                        Gfx.Erase();
                        if (cornerVertices.Size > 4)
                        {
                            IwAssert.Message("Non 4 Sided Comp Face");
                        }
                        compositeFace.Draw(1);
                        Gfx.Show(false);
                    }
                }
            }
        }

        #endregion

        #region RebuildCompositeEdgesOptimized

        /// <summary>
        /// Shorthand that keeps the valence test.
        /// </summary>
        internal void RebuildCompositeEdgesOptimized(IwMTNCompositeFace cf, bool forceRebuild, bool matchAdjacentFaces)
        {
            this.RebuildCompositeEdgesOptimized(cf, forceRebuild, matchAdjacentFaces, false);
        }

        /// <summary>
        /// Replaces cf's composite edges by tracing its border edges. Unless forceRebuild is set, a
        /// face with at most four border edges keeps its current composite edges. Otherwise each
        /// border edge not yet consumed starts a trace; any composite edge already on it is
        /// disposed, and the traced edges are added and sorted into loops.
        /// </summary>
        internal void RebuildCompositeEdgesOptimized(IwMTNCompositeFace cf, bool forceRebuild, bool matchAdjacentFaces, bool ignoreValenceTest)
        {
            IwTArray<IwPolyEdge> borderEdges = new IwTArray<IwPolyEdge>();
            cf.GetEdgesOnBorderOfCompositeFace(borderEdges);
            if (forceRebuild)
            {
                cf.DeleteCompositeEdges();
            }
            // Example: a face made of one quad has four border edges and returns here unless
            // forceRebuild is set.
            if (borderEdges.Size <= 4 && !forceRebuild)
            {
                return;
            }
            // Set copy of the border, for constant-time membership tests during tracing.
            HashSet<IwPolyEdge> boundaryEdges = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> cfEdges = borderEdges;
            foreach (IwPolyEdge item in cfEdges)
            {
                boundaryEdges.Add(item);
            }
            // Shared by every trace in this call, so each border edge is claimed by at most one
            // composite edge.
            HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge polyEdge in cfEdges)
            {
                if (!usedEdges.Contains(polyEdge))
                {
                    IwMTNCompositeEdge existingEdge = polyEdge.GetMTNCompositeEdge();
                    if (existingEdge != null)
                    {
                        existingEdge.Dispose();
                    }
                    IwMTNCompositeEdge newEdge = this.BuildSingleCompositeEdgeOptimized(cf, polyEdge, boundaryEdges, matchAdjacentFaces, ignoreValenceTest, usedEdges);
                    if (newEdge != null)
                    {
                        cf.AddCompositeEdge(newEdge);
                    }
                }
            }
            cf.SortCompositeEdgesIntoLoops();
            if (cf.CompositeEdges != null && cf.CompositeEdges.Size > 4)
            {
                Gfx.Erase();
                cf.Draw(0);
                cf.Draw(1);
                Gfx.Show(false);
            }
        }

        /// <summary>
        /// Grows one composite edge from edgeToTrace along cf's border: first forward from its end,
        /// appending, then backward from its start, prepending, each pass stopping at a corner. A
        /// corner is a SubD corner, or a vertex where too many border edges meet. In the backward
        /// pass it can also be a brep vertex or a small lamina vertex. A turn inside one mesh face
        /// sharper than 120 degrees, or onto one of that face's quad corners, also counts.
        /// </summary>
        internal IwMTNCompositeEdge BuildSingleCompositeEdgeOptimized(IwMTNCompositeFace cf, IwPolyEdge edgeToTrace, HashSet<IwPolyEdge> boundaryEdges, bool matchAdjacentFaces, bool ignoreValenceTest, HashSet<IwPolyEdge> usedEdges)
        {
            bool isLaminaTrace = edgeToTrace.IsLamina();
            IwMTNCompositeEdge compositeEdge = new IwMTNCompositeEdge(cf.MeshToNurbs);
            IwPolyEdge currentEdge = edgeToTrace;
            bool done = false;
            double totalAngleDeg = 0.0;
            double turningAngleDeg = 0.0;
            IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
            while (!done)
            {
                // Stops at an edge claimed by this or an earlier trace, or one that already owns a
                // composite edge.
                if (usedEdges.Contains(currentEdge) || currentEdge.GetMTNCompositeEdge() != null)
                {
                    break;
                }
                usedEdges.Add(currentEdge);
                // A stale attribute with that id on an edge being claimed is reported and removed
                // before the edge is appended.
                IwAttribute staleAttribute = currentEdge.FindAttribute(10002);
                if (staleAttribute != null)
                {
                    IwAssert.Fails();
                    currentEdge.RemoveAttribute(staleAttribute);
                }
                compositeEdge.AddPolyEdgeToEnd(currentEdge);
                IwPolyEdge nextEdge = null;
                currentEdge.EndVertex.GetStartingPolyEdges(vertexEdges);
                // Counts the border edges starting at the end vertex, with a lamina current edge
                // counting once more. More than two ends the trace at this vertex.
                int boundaryCount = 0;
                foreach (IwPolyEdge item in vertexEdges)
                {
                    if (boundaryEdges.Contains(item))
                    {
                        boundaryCount++;
                    }
                }
                if (currentEdge.IsLamina())
                {
                    boundaryCount++;
                }
                if (boundaryCount > 2)
                {
                    break;
                }
                foreach (IwPolyEdge candidate in vertexEdges)
                {
                    // Takes the first starting border edge that is not the twin of the current
                    // edge, so the trace does not double back over it.
                    if (boundaryEdges.Contains(candidate) && candidate.Radial != currentEdge)
                    {
                        nextEdge = candidate;
                        break;
                    }
                }
                if (nextEdge == null)
                {
                    IwAssert.Fails();
                    break;
                }
                // The next edge is not taken when it starts at a SubD corner. It is also refused
                // when it lies in the same mesh face as the current edge and either its positive
                // CCW angle is under 120 degrees or its start vertex is one of that face's quad
                // corners.
                if (nextEdge.StartVertex.IsSubDCorner || (currentEdge.PolyFace == nextEdge.PolyFace && (nextEdge.CalculatePositiveCCWAngleDeg() < 120.0 || this.ComputeQuadCorners(nextEdge, 145.0).DoesContainElement(nextEdge.StartVertex))))
                {
                    break;
                }
                currentEdge = nextEdge;
            }
            // Backward pass from the seed. The seed itself is skipped in the first round because
            // the forward pass already appended it.
            currentEdge = edgeToTrace;
            while (!done)
            {
                if (currentEdge != edgeToTrace)
                {
                    // A lamina trace stops at its first non-lamina edge. A non-lamina trace stops
                    // at a lamina edge unless that edge ends at a T-vertex.
                    if (isLaminaTrace && !currentEdge.IsLamina() || !isLaminaTrace && currentEdge.IsLamina() && !currentEdge.EndVertex.IsTVertex() || usedEdges.Contains(currentEdge))
                    {
                        break;
                    }
                    IwMTNCompositeEdge existingEdge = currentEdge.GetMTNCompositeEdge();
                    // An edge that already belongs to a composite edge holding poly edges ends the
                    // pass.
                    if (existingEdge != null && existingEdge.m_edgeList != null && existingEdge.m_edgeList.Size > 0)
                    {
                        break;
                    }
                    usedEdges.Add(currentEdge);
                    IwAttribute staleAttribute = currentEdge.FindAttribute(10002);
                    if (staleAttribute != null)
                    {
                        IwAssert.Fails();
                        currentEdge.RemoveAttribute(staleAttribute);
                    }
                    compositeEdge.AddPolyEdgeToStart(currentEdge);
                }
                // Defaults to the CW neighbour in the same face. A border edge ending at the start
                // vertex, other than the twin, replaces it.
                IwPolyEdge previousEdge = currentEdge.CWPolyEdge;
                currentEdge.StartVertex.GetPolyEdges(vertexEdges);
                int boundaryCount = 0;
                foreach (IwPolyEdge item in vertexEdges)
                {
                    if (boundaryEdges.Contains(item))
                    {
                        boundaryCount++;
                    }
                }
                // Counted over all edges the vertex reports, with a limit of four, whereas the
                // forward pass counts only starting edges with a limit of two.
                if (boundaryCount > 4)
                {
                    break;
                }
                foreach (IwPolyEdge candidate in vertexEdges)
                {
                    if (candidate.EndVertex == currentEdge.StartVertex && boundaryEdges.Contains(candidate) && candidate.Radial != currentEdge)
                    {
                        previousEdge = candidate;
                        break;
                    }
                }
                // A lamina vertex with three or fewer edges ends the pass.
                if (vertexEdges.Size <= 3 && currentEdge.StartVertex.IsLaminaVertex())
                {
                    break;
                }
                // Same corner test as the forward pass, applied to the current edge and its start
                // vertex, plus a stop at brep vertices.
                if (currentEdge.StartVertex.Attr().isBrepVertex || currentEdge.StartVertex.IsSubDCorner || (currentEdge.PolyFace == previousEdge.PolyFace && (currentEdge.CalculatePositiveCCWAngleDeg() < 120.0 || this.ComputeQuadCorners(currentEdge, 145.0).DoesContainElement(currentEdge.StartVertex))))
                {
                    break;
                }
                currentEdge = previousEdge;
            }
            // The angle totals stay at 0, so a single-edge composite edge is marked Linear
            // whenever zeroAngleDeg is positive, and the stored turning angle is 0.
            compositeEdge.ShapeType = IwMTNEdgeShapeType.Unknown;
            if (totalAngleDeg < zeroAngleDeg && compositeEdge.GetMyPolyEdgeCount() == 1)
            {
                compositeEdge.ShapeType = IwMTNEdgeShapeType.Linear;
            }
            compositeEdge.EdgeTurningAngleDeg = turningAngleDeg;
            return compositeEdge;
        }

        #endregion

        #region EdgeDetectionByValenceTracePreciseOptimized

        /// <summary>
        /// Marks patch boundaries by clearing IsSmooth on edges and their twins. It seeds
        /// traceEdges and traceVertices from existing composite faces, material and visibility
        /// changes, strong creases, non-quad faces and irregular vertices.
        /// IwQuadMeshToNurbs.TraceOneLevel then extends the seed sets round by round until nothing
        /// changes. A second round seeds from valence-4 vertices where two sharp edges meet and
        /// from free edges next to composite corners. Optional fillet breaks and up to five rounds
        /// of quad extension follow.
        /// </summary>
        internal void EdgeDetectionByValenceTracePreciseOptimized(double filletBreakRatio)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwTArray<IwPolyEdge>> edgeSets = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<IwTArray<IwPolyEdge>> edgeSets2 = new IwTArray<IwTArray<IwPolyEdge>>();
            HashSet<IwPolyEdge> traceEdges = new HashSet<IwPolyEdge>();
            HashSet<IwPolyVertex> traceVertices = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> compositeCornerVertices = new HashSet<IwPolyVertex>();
            HashSet<IwPolyEdge> unassignedNeighborEdges = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> neighborEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwMTNCompositeFace> compositeFaces = this.GetCompositeFaces();
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            // For existing composite faces, the corners are remembered. The edge two steps out
            // from each of the first four composite edges (CW, across, CW, across) is kept if
            // neither face beside it belongs to a composite face. Composite edges 0 to 3 are
            // indexed, so each such face needs at least four.
            foreach (IwMTNCompositeFace compositeFace in compositeFaces)
            {
                if (compositeFace.CompositeEdges != null && compositeFace.CompositeEdges.Size > 0)
                {
                    foreach (IwMTNCompositeEdge compositeEdge in compositeFace.CompositeEdges)
                    {
                        compositeCornerVertices.Add(compositeEdge.GetStartPolyVertex());
                    }
                    IwMTNCompositeEdge firstCompositeEdge = compositeFace.CompositeEdges[0];
                    IwMTNCompositeEdge secondCompositeEdge = compositeFace.CompositeEdges[1];
                    IwMTNCompositeEdge thirdCompositeEdge = compositeFace.CompositeEdges[2];
                    IwMTNCompositeEdge fourthCompositeEdge = compositeFace.CompositeEdges[3];
                    neighborEdges.ReSet();
                    IwPolyEdge firstNeighbor = null;
                    if (firstCompositeEdge.GetFirstPolyEdge().CWPolyEdge.Radial != null)
                    {
                        firstNeighbor = firstCompositeEdge.GetFirstPolyEdge().CWPolyEdge.Radial.CWPolyEdge.Radial;
                    }
                    if (firstNeighbor != null)
                    {
                        neighborEdges.Add(firstNeighbor);
                    }
                    IwPolyEdge secondNeighbor = null;
                    if (secondCompositeEdge.GetFirstPolyEdge().CWPolyEdge.Radial != null)
                    {
                        secondNeighbor = secondCompositeEdge.GetFirstPolyEdge().CWPolyEdge.Radial.CWPolyEdge.Radial;
                    }
                    if (secondNeighbor != null)
                    {
                        neighborEdges.Add(secondNeighbor);
                    }
                    IwPolyEdge thirdNeighbor = null;
                    if (thirdCompositeEdge.GetFirstPolyEdge().CWPolyEdge.Radial != null)
                    {
                        thirdNeighbor = thirdCompositeEdge.GetFirstPolyEdge().CWPolyEdge.Radial.CWPolyEdge.Radial;
                    }
                    if (thirdNeighbor != null)
                    {
                        neighborEdges.Add(thirdNeighbor);
                    }
                    IwPolyEdge fourthNeighbor = null;
                    if (fourthCompositeEdge.GetFirstPolyEdge().CWPolyEdge.Radial != null)
                    {
                        fourthNeighbor = fourthCompositeEdge.GetFirstPolyEdge().CWPolyEdge.Radial.CWPolyEdge.Radial;
                    }
                    if (fourthNeighbor != null)
                    {
                        neighborEdges.Add(fourthNeighbor);
                    }
                    foreach (IwPolyEdge neighborEdge in neighborEdges)
                    {
                        if (this.GetCompositeFaceOfFace(neighborEdge.PolyFace) == null && (!neighborEdge.IsManifold() || this.GetCompositeFaceOfFace(neighborEdge.Radial.PolyFace) == null))
                        {
                            unassignedNeighborEdges.Add(neighborEdge);
                        }
                    }
                }
                // Every edge of a composite face's mesh faces counts as already traced. An edge
                // whose twin lies in another composite face, or in none, is made non-smooth on
                // both sides.
                foreach (IwPolyFace polyFace in compositeFace.FacesOfComposite)
                {
                    polyFace.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge faceEdge in faceEdges)
                    {
                        traceEdges.Add(faceEdge);
                        if (faceEdge.IsManifold())
                        {
                            IwPolyEdge radial = faceEdge.Radial;
                            IwPolyFace radialFace = radial.PolyFace;
                            IwMTNCompositeFace radialComposite = null;
                            if (this.FaceToCompositeMap.ContainsKey(radialFace))
                            {
                                radialComposite = this.FaceToCompositeMap[radialFace];
                            }
                            if (radialComposite != compositeFace)
                            {
                                faceEdge.Attr().IsSmooth = false;
                                radial.Attr().IsSmooth = false;
                            }
                        }
                        // Start vertices join traceVertices only when the composite has composite
                        // edges.
                        if (compositeFace.CompositeEdges != null)
                        {
                            traceVertices.Add(faceEdge.StartVertex);
                        }
                    }
                }
            }
            this.OrigMesh.GetPolyEdges(edges);
            int edgeCount = edges.Size;
            // Edges with faces on both sides become fixed boundaries when the faces differ in
            // material or visibility, or when either half has UserIndex1 -1. Such edges are traced
            // on both sides and made non-smooth, and their end vertices are excluded from valence
            // seeding.
            for (int i = 0; i < edgeCount; i++)
            {
                IwPolyEdge edge = edges[i];
                IwPolyEdge radial = edge.Radial;
                if (radial != null && radial.PolyFace != null)
                {
                    bool isBoundary = false;
                    if (edge.UserIndex1 == -1 || radial.UserIndex1 == -1)
                    {
                        isBoundary = true;
                    }
                    if (edge.PolyFace != null && radial.PolyFace != null)
                    {
                        if (edge.PolyFace.MaterialID != radial.PolyFace.MaterialID)
                        {
                            isBoundary = true;
                        }
                        if (edge.PolyFace.IsVisible != radial.PolyFace.IsVisible)
                        {
                            isBoundary = true;
                        }
                        if (isBoundary)
                        {
                            if (!traceEdges.Contains(edge))
                            {
                                traceEdges.Add(edge);
                            }
                            if (!traceEdges.Contains(radial))
                            {
                                traceEdges.Add(radial);
                            }
                            edge.StartVertex.Attr().skipValenceTrace = true;
                            edge.EndVertex.Attr().skipValenceTrace = true;
                            edge.Attr().IsSmooth = false;
                            if (edge.Radial != null)
                            {
                                edge.Radial.Attr().IsSmooth = false;
                            }
                        }
                    }
                }
            }
            IwPolyBrep originalInputPolyBrep = this.OriginalInputPolyBrep;
            // Edges whose matching edge in the original input is a crease at or above the
            // subdivision crease interval are traced and made non-smooth on both sides.
            for (int j = 0; j < edgeCount; j++)
            {
                IwPolyEdge edge = edges[j];
                IwPolyEdge radial = edge.Radial;
                if (radial != null)
                {
                    int uniqueId = edge.UniqueId;
                    IwPolyEdge originalEdge = originalInputPolyBrep.IDMappersGetPolyEdge(uniqueId);
                    double creaseValue;
                    if (originalEdge != null && originalEdge.IsSubDCrease(out creaseValue) && creaseValue >= IwSSExec.CreaseSubdivisionInterval)
                    {
                        lock (this)
                        {
                            if (!traceEdges.Contains(edge))
                            {
                                traceEdges.Add(edge);
                            }
                            if (!traceEdges.Contains(radial))
                            {
                                traceEdges.Add(radial);
                            }
                            edge.Attr().IsSmooth = false;
                            if (edge.Radial != null)
                            {
                                edge.Radial.Attr().IsSmooth = false;
                            }
                        }
                    }
                }
            }
            IwTArray<IwPolyFace> meshFaces = new IwTArray<IwPolyFace>();
            this.OrigMesh.GetPolyFaces(meshFaces);
            // For faces with fewer than four edges, the edges and their twins are traced and the
            // vertices are excluded from valence seeding. A vertex with more than two quads around
            // it is included again. The edge itself is made non-smooth only when the face across
            // it is a quad.
            foreach (IwPolyFace meshFace in meshFaces)
            {
                meshFace.GetPolyEdges(edges);
                if (edges.Size < 4)
                {
                    foreach (IwPolyEdge faceEdge in edges)
                    {
                        if (!traceEdges.Contains(faceEdge))
                        {
                            traceEdges.Add(faceEdge);
                        }
                        faceEdge.StartVertex.Attr().skipValenceTrace = true;
                        faceEdge.EndVertex.Attr().skipValenceTrace = true;
                        if (faceEdge.Radial != null && faceEdge.Radial.PolyFace != null)
                        {
                            if (!traceEdges.Contains(faceEdge.Radial))
                            {
                                traceEdges.Add(faceEdge.Radial);
                            }
                            if (faceEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                            {
                                faceEdge.Attr().IsSmooth = false;
                                faceEdge.Radial.Attr().IsSmooth = false;
                            }
                        }
                        faceEdge.StartVertex.GetPolyFaces(vertexFaces);
                        int quadCount = 0;
                        foreach (IwPolyFace vertexFace in vertexFaces)
                        {
                            if (vertexFace.GetNumberOfPolyEdges() == 4)
                            {
                                quadCount++;
                            }
                        }
                        if (quadCount > 2)
                        {
                            faceEdge.StartVertex.Attr().skipValenceTrace = false;
                        }
                        faceEdge.EndVertex.GetPolyFaces(vertexFaces);
                        quadCount = 0;
                        foreach (IwPolyFace vertexFace in vertexFaces)
                        {
                            if (vertexFace.GetNumberOfPolyEdges() == 4)
                            {
                                quadCount++;
                            }
                        }
                        if (quadCount > 2)
                        {
                            faceEdge.EndVertex.Attr().skipValenceTrace = false;
                        }
                    }
                }
            }
            this.OrigMesh.GetPolyEdges(edges);
            IwTArray<IwPolyVertex> polyVertices = this.OrigMesh.GetPolyVertices();
            HashSet<IwPolyVertex> creaseLaminaVertices = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> laminaVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            // Lamina vertices are collected. Those with other than two starting edges, or carrying
            // a crease, are treated below as valence 6.
            foreach (IwPolyVertex vertex in polyVertices)
            {
                if (vertex.IsLaminaVertex())
                {
                    laminaVertices.Add(vertex);
                    vertex.GetStartingPolyEdges(startingEdges);
                    double creaseValue = 0.0;
                    if (startingEdges.Size != 2)
                    {
                        creaseLaminaVertices.Add(vertex);
                    }
                    else if (vertex.IsSubDCrease(out creaseValue))
                    {
                        creaseLaminaVertices.Add(vertex);
                    }
                }
            }
            // Seeds from edges untraced on both sides at vertices not excluded: valence above 4
            // goes to edgeSets, valence 2 or 3 to edgeSets2, and other valences are not seeded. A
            // crease lamina vertex is seeded as if it had valence 6, while other lamina edges and
            // vertices are skipped. Example: an interior vertex of valence 5 seeds each of its
            // untraced starting edges.
            foreach (IwPolyEdge edge in edges)
            {
                if (!traceEdges.Contains(edge))
                {
                    if (edge.Radial == null || !traceEdges.Contains(edge.Radial))
                    {
                        IwPolyVertex startVertex = edge.StartVertex;
                        if (!startVertex.Attr().skipValenceTrace)
                        {
                            int valence = startVertex.Attr().valence;
                            if (creaseLaminaVertices.Contains(edge.StartVertex))
                            {
                                valence = 6;
                            }
                            else if (edge.IsLamina() || laminaVertices.Contains(edge.StartVertex))
                            {
                                continue;
                            }
                            if (valence > 4)
                            {
                                IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                                edgeSet.Add(edge);
                                edgeSets.Add(edgeSet);
                                if (!traceEdges.Contains(edge))
                                {
                                    traceEdges.Add(edge);
                                }
                                if (!traceVertices.Contains(edge.StartVertex))
                                {
                                    traceVertices.Add(edge.StartVertex);
                                }
                            }
                            else if (valence == 3 || valence == 2)
                            {
                                IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                                edgeSet.Add(edge);
                                edgeSets2.Add(edgeSet);
                                if (!traceEdges.Contains(edge))
                                {
                                    traceEdges.Add(edge);
                                }
                                if (!traceVertices.Contains(edge.StartVertex))
                                {
                                    traceVertices.Add(edge.StartVertex);
                                }
                            }
                        }
                    }
                }
            }
            // Edges flagged as breaking the transition edge ratio seed the twin of their CW
            // neighbour.
            foreach (IwPolyEdge edge in edges)
            {
                IwPolyVertex startVertex = edge.StartVertex;
                if (!startVertex.Attr().skipValenceTrace)
                {
                    if (edge.Attr().violatesMaxSubDTransitionEdgeRatio)
                    {
                        if (edge.CWPolyEdge.Radial != null)
                        {
                            IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                            edgeSet.Add(edge.CWPolyEdge.Radial);
                            edgeSets.Add(edgeSet);
                            if (!traceEdges.Contains(edge.CWPolyEdge.Radial))
                            {
                                traceEdges.Add(edge.CWPolyEdge.Radial);
                            }
                        }
                    }
                }
            }
            // If no trace vertex exists yet, the first edge's start vertex is used and each of its
            // starting edges becomes a seed set; this needs a mesh with at least one edge.
            if (traceVertices.Count == 0)
            {
                for (int k = 0; k < 1; k++)
                {
                    IwPolyVertex seedVertex = edges[0].StartVertex;
                    if (!traceVertices.Contains(seedVertex))
                    {
                        traceVertices.Add(seedVertex);
                        IwTArray<IwPolyEdge> seedEdges = new IwTArray<IwPolyEdge>();
                        seedVertex.GetStartingPolyEdges(seedEdges);
                        foreach (IwPolyEdge seedEdge in seedEdges)
                        {
                            IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                            edgeSet.Add(seedEdge);
                            if (!traceEdges.Contains(seedEdge))
                            {
                                traceEdges.Add(seedEdge);
                            }
                            edgeSets.Add(edgeSet);
                        }
                    }
                }
            }
            IwTArray<IwPolyVertex> allVertices = this.OrigMesh.GetPolyVertices();
            IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex vertex in allVertices)
            {
                // A SubD corner seeds every untraced non-lamina edge leaving it.
                if (vertex.IsSubDCorner)
                {
                    vertex.GetPolyEdges(vertexEdges);
                    foreach (IwPolyEdge vertexEdge in vertexEdges)
                    {
                        if (!vertexEdge.IsLamina() && vertexEdge.StartVertex == vertex && !traceEdges.Contains(vertexEdge))
                        {
                            IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                            edgeSet.Add(vertexEdge);
                            traceEdges.Add(vertexEdge);
                            edgeSets.Add(edgeSet);
                        }
                    }
                }
                else if (vertex.IsLaminaVertex())
                {
                    // A lamina vertex whose lamina edges are partly creased and partly not seeds
                    // its untraced non-lamina outgoing edges.
                    vertex.GetPolyEdges(vertexEdges);
                    bool hasCrease = false;
                    bool hasNonCrease = false;
                    foreach (IwPolyEdge vertexEdge in vertexEdges)
                    {
                        if (vertexEdge.IsLamina())
                        {
                            double creaseValue;
                            if (vertexEdge.IsSubDCrease(out creaseValue))
                            {
                                hasCrease = true;
                            }
                            else
                            {
                                hasNonCrease = true;
                            }
                        }
                    }
                    if (hasCrease && hasNonCrease)
                    {
                        foreach (IwPolyEdge vertexEdge in vertexEdges)
                        {
                            if (!vertexEdge.IsLamina() && vertexEdge.StartVertex == vertex && !traceEdges.Contains(vertexEdge))
                            {
                                IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                                edgeSet.Add(vertexEdge);
                                traceEdges.Add(vertexEdge);
                                edgeSets.Add(edgeSet);
                            }
                        }
                    }
                }
                else
                {
                    // An interior vertex with exactly one creased starting edge seeds each of its
                    // untraced starting edges.
                    vertex.GetStartingPolyEdges(vertexEdges);
                    int creaseCount = 0;
                    foreach (IwPolyEdge vertexEdge in vertexEdges)
                    {
                        double creaseValue;
                        if (vertexEdge.IsSubDCrease(out creaseValue))
                        {
                            creaseCount++;
                        }
                    }
                    if (creaseCount == 1)
                    {
                        foreach (IwPolyEdge vertexEdge in vertexEdges)
                        {
                            if (!traceEdges.Contains(vertexEdge))
                            {
                                IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                                edgeSet.Add(vertexEdge);
                                traceEdges.Add(vertexEdge);
                                edgeSets.Add(edgeSet);
                            }
                        }
                    }
                }
            }
            // Each seed set is traced until TraceOneLevel reports no change. The high-valence sets
            // go first and the low-valence sets second; both share traceEdges, so the second run
            // sees the edges claimed by the first.
            bool done = false;
            IwTArray<bool> activeFlags = new IwTArray<bool>();
            for (int l = 0; l < edgeSets.Size; l++)
            {
                activeFlags.Add(true);
            }
            while (!done)
            {
                done = true;
                bool changed;
                IwQuadMeshToNurbs.TraceOneLevel(edgeSets, activeFlags, traceEdges, traceVertices, out changed);
                if (changed)
                {
                    done = false;
                }
            }
            bool lowValenceDone = false;
            IwTArray<bool> activeFlags2 = new IwTArray<bool>();
            for (int m = 0; m < edgeSets2.Size; m++)
            {
                activeFlags2.Add(true);
            }
            while (!lowValenceDone)
            {
                lowValenceDone = true;
                bool changed;
                IwQuadMeshToNurbs.TraceOneLevel(edgeSets2, activeFlags2, traceEdges, traceVertices, out changed);
                if (changed)
                {
                    lowValenceDone = false;
                }
            }
            // Every edge the traces collected is made non-smooth on both sides, then the sets are
            // disposed and emptied for reuse.
            foreach (IwTArray<IwPolyEdge> edgeSet in edgeSets)
            {
                foreach (IwPolyEdge setEdge in edgeSet)
                {
                    setEdge.Attr().IsSmooth = false;
                    if (setEdge.Radial != null)
                    {
                        setEdge.Radial.Attr().IsSmooth = false;
                    }
                }
                edgeSet.Dispose();
            }
            edgeSets.ReSet();
            foreach (IwTArray<IwPolyEdge> edgeSet in edgeSets2)
            {
                foreach (IwPolyEdge setEdge in edgeSet)
                {
                    setEdge.Attr().IsSmooth = false;
                    if (setEdge.Radial != null)
                    {
                        setEdge.Radial.Attr().IsSmooth = false;
                    }
                }
                edgeSet.Dispose();
            }
            edgeSets2.ReSet();
            this.OrigMesh.GetPolyEdges(edges);
            // A valence-4 vertex outside the composite corners qualifies when exactly two of its
            // starting edges are sharp and manifold and one of those has a sharp CW neighbour.
            // Such a vertex seeds each of its starting edges.
            foreach (IwPolyEdge edge in edges)
            {
                IwPolyVertex startVertex = edge.StartVertex;
                if (startVertex.Attr().valence == 4)
                {
                    startVertex.GetStartingPolyEdges(startingEdges);
                    bool hasSharpNeighbor = false;
                    int sharpCount = 0;
                    foreach (IwPolyEdge startingEdge in startingEdges)
                    {
                        if (!startingEdge.Attr().IsSmooth && startingEdge.IsManifold())
                        {
                            sharpCount++;
                            if (!startingEdge.CWPolyEdge.Attr().IsSmooth)
                            {
                                hasSharpNeighbor = true;
                            }
                        }
                    }
                    if (hasSharpNeighbor && sharpCount == 2 && !compositeCornerVertices.Contains(startVertex))
                    {
                        IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                        edgeSet.Add(edge);
                        edgeSets.Add(edgeSet);
                        if (!traceEdges.Contains(edge))
                        {
                            traceEdges.Add(edge);
                        }
                        if (!traceVertices.Contains(edge.StartVertex))
                        {
                            traceVertices.Add(edge.StartVertex);
                        }
                    }
                }
            }
            // Free edges found next to composite corners are seeded too. The combined sets are
            // then traced and made non-smooth the same way.
            foreach (IwPolyEdge neighborEdge in unassignedNeighborEdges)
            {
                IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                edgeSet.Add(neighborEdge);
                edgeSets.Add(edgeSet);
                if (!traceEdges.Contains(neighborEdge))
                {
                    traceEdges.Add(neighborEdge);
                }
            }
            done = false;
            activeFlags.ReSet();
            for (int n = 0; n < edgeSets.Size; n++)
            {
                activeFlags.Add(true);
            }
            while (!done)
            {
                done = true;
                bool changed;
                IwQuadMeshToNurbs.TraceOneLevel(edgeSets, activeFlags, traceEdges, traceVertices, out changed);
                if (changed)
                {
                    done = false;
                }
            }
            foreach (IwTArray<IwPolyEdge> edgeSet in edgeSets)
            {
                foreach (IwPolyEdge setEdge in edgeSet)
                {
                    setEdge.Attr().IsSmooth = false;
                    if (setEdge.Radial != null)
                    {
                        setEdge.Radial.Attr().IsSmooth = false;
                    }
                }
                edgeSet.Dispose();
            }
            edgeSets.ReSet();
            // Fillet breaks, run only for a positive ratio. Along each connected run of marked
            // edges, an index where edge length crosses ratio times the run's longest edge starts
            // a trace from the twin of that edge's CW neighbour. Example: ratio 0.3 with lengths
            // 1, 1, 0.2, 0.2, 1 breaks at indices 2 and 4. Any break repeats the whole scan.
            if (filletBreakRatio > 0.0)
            {
                done = false;
                IwTArray<IwPolyEdge> connectedEdges = new IwTArray<IwPolyEdge>();
                IwTArray<double> edgeLengths = new IwTArray<double>();
                IwTArray<IwPolyEdge> breakEdges = new IwTArray<IwPolyEdge>();
                IwTArray<int> breakIndices = new IwTArray<int>();
                while (!done)
                {
                    done = true;
                    this.OrigMesh.GetPolyEdges(edges);
                    HashSet<IwPolyEdge> visitedEdges = new HashSet<IwPolyEdge>();
                    foreach (IwPolyEdge polyEdge in edges)
                    {
                        if (!polyEdge.StartVertex.Attr().skipValenceTrace)
                        {
                            if (!visitedEdges.Contains(polyEdge))
                            {
                                if (polyEdge.IsMarked())
                                {
                                    this.GetConnectedTraceEdges(polyEdge, connectedEdges, true);
                                    double minLength = 1.7976931348623158E+307;
                                    double maxLength = 0.0;
                                    edgeLengths.ReSet();
                                    foreach (IwPolyEdge connectedEdge in connectedEdges)
                                    {
                                        double length = connectedEdge.Length();
                                        edgeLengths.Add(length);
                                        if (length < minLength)
                                        {
                                            minLength = length;
                                        }
                                        if (length > maxLength)
                                        {
                                            maxLength = length;
                                        }
                                        visitedEdges.Add(connectedEdge);
                                    }
                                    if (minLength <= filletBreakRatio * maxLength)
                                    {
                                        breakIndices.ReSet();
                                        double previousLength = edgeLengths[0];
                                        for (int index = 1; index < edgeLengths.Size; index++)
                                        {
                                            double currentLength = edgeLengths[index];
                                            // A length exactly at the threshold counts as neither
                                            // side, so a step onto or off it is not a break.
                                            if (previousLength < filletBreakRatio * maxLength && currentLength > filletBreakRatio * maxLength)
                                            {
                                                breakIndices.Add(index);
                                            }
                                            if (previousLength > filletBreakRatio * maxLength && currentLength < filletBreakRatio * maxLength)
                                            {
                                                breakIndices.Add(index);
                                            }
                                            previousLength = currentLength;
                                        }
                                        if (breakIndices.Size > 0)
                                        {
                                            breakEdges.ReSet();
                                            for (int index = 0; index < breakIndices.Size; index++)
                                            {
                                                IwPolyEdge breakRadial = connectedEdges[breakIndices[index]].CWPolyEdge.Radial;
                                                if (breakRadial != null)
                                                {
                                                    breakEdges.Add(breakRadial);
                                                }
                                            }
                                            if (breakEdges.Size > 0)
                                            {
                                                done = false;
                                                this.EdgeDetectionByTracingEdges(breakEdges, traceEdges, traceVertices);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            IwTArray<IwPolyEdge> extensionEdges = new IwTArray<IwPolyEdge>();
            done = false;
            int iterationCount = 0;
            // Extends traces past valence-4 vertices where two traced edges meet at more than
            // MaxQuadExtensionAngleDeg. After a round that finds any extension, the check runs
            // again.
            while (!done)
            {
                // The loop stops after five rounds even if extensions keep appearing.
                iterationCount++;
                if (iterationCount > 5)
                {
                    break;
                }
                done = true;
                this.OrigMesh.GetPolyEdges(edges);
                extensionEdges.ReSet();
                foreach (IwPolyEdge edge in edges)
                {
                    if (traceEdges.Contains(edge))
                    {
                        if (!edge.StartVertex.Attr().skipValenceTrace)
                        {
                            if (edge.GetStartVertexValence() == 4)
                            {
                                IwPolyEdge cWPolyEdge = edge.CWPolyEdge;
                                if (edge.Radial != null)
                                {
                                    IwPolyEdge cCWPolyEdge = edge.Radial.CCWPolyEdge;
                                    if (cWPolyEdge.Radial != null)
                                    {
                                        // The candidate is the edge straight across the vertex
                                        // from the CW neighbour of a traced edge at a valence-4
                                        // vertex, where that CW neighbour and the twin's CCW
                                        // neighbour are both traced. It is added only when
                                        // untraced, when all four edges are present, and when the
                                        // two traced neighbours meet at more than the limit angle.
                                        IwPolyEdge oppositeEdge = cWPolyEdge.Radial.CWPolyEdge.Radial;
                                        if (traceEdges.Contains(cWPolyEdge) && traceEdges.Contains(cCWPolyEdge) && !traceEdges.Contains(oppositeEdge) && this.IsValence4VertexWithAllEdgesPresent(edge) && cWPolyEdge.AngleBetweenInDegrees(cCWPolyEdge) > this.MaxQuadExtensionAngleDeg)
                                        {
                                            extensionEdges.Add(oppositeEdge);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (extensionEdges.Size > 0)
                {
                    done = false;
                    this.EdgeDetectionByTracingEdges(extensionEdges, traceEdges, traceVertices);
                }
            }
        }

        /// <summary>
        /// Finds the last edge of edge's face on the same side. For a quad face or a valence-4 end
        /// vertex this is edge itself. Otherwise it walks CCW and returns the edge just before the
        /// first successor whose positive CCW angle is under 145 degrees.
        /// GetConnectedEdgeSetOptimized pairs each row edge with this result.
        /// </summary>
        internal static IwPolyEdge GetLastEdgeOfFaceOnBoundary(IwPolyEdge edge)
        {
            if (edge.EndVertex.ComputeValence() == 4)
            {
                return edge;
            }
            if (edge.PolyFace.GetNumberOfPolyEdges() == 4)
            {
                return edge;
            }
            IwPolyEdge nextEdge = edge;
            IwPolyEdge currentEdge;
            do
            {
                currentEdge = nextEdge;
                nextEdge = currentEdge.CCWPolyEdge;
            }
            while (!(nextEdge.CalculatePositiveCCWAngleDeg() < 145.0));
            return currentEdge;
        }

        /// <summary>
        /// Mirror of GetLastEdgeOfFaceOnBoundary, walking CW: it returns the first edge, starting
        /// from edge itself, whose own positive CCW angle is under 145 degrees.
        /// </summary>
        internal IwPolyEdge GetFirstEdgeOfFaceOnBoundary(IwPolyEdge edge)
        {
            if (edge.StartVertex.ComputeValence() == 4)
            {
                return edge;
            }
            if (edge.PolyFace.GetNumberOfPolyEdges() == 4)
            {
                return edge;
            }
            IwPolyEdge previousEdge = edge;
            IwPolyEdge currentEdge;
            do
            {
                currentEdge = previousEdge;
                previousEdge = currentEdge.CWPolyEdge;
            }
            while (!(currentEdge.CalculatePositiveCCWAngleDeg() < 145.0));
            return currentEdge;
        }

        /// <summary>
        /// Builds one row as a list of edge pairs across consecutive faces. It starts with
        /// edgeToStart paired with the first or last edge of its face on that side. Unless
        /// backwardTraverseOnly is set, the row grows at its end through CCW connectors; in both
        /// modes it grows at its front through CW connectors. Each connector is added together with
        /// its face's last or first border edge. Reaching edgeToStart again means a closed ring and
        /// returns at once.
        /// </summary>
        internal void GetConnectedEdgeSetOptimized(IwPolyEdge edgeToStart, int lastListSize, bool backwardTraverseOnly, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, HashSet<IwPolyVertex> boundaryVertices, IwTArray<IwPolyEdge> connectedEdgeList)
        {
            connectedEdgeList.ReSet();
            connectedEdgeList.Add(edgeToStart);
            if (backwardTraverseOnly)
            {
                connectedEdgeList.InsertAt(0, this.GetFirstEdgeOfFaceOnBoundary(edgeToStart));
            }
            else
            {
                connectedEdgeList.Add(IwQuadMeshToNurbsPreciseOptimized.GetLastEdgeOfFaceOnBoundary(edgeToStart));
            }
            // A row whose start edge lies on the boundary at both ends is cut to its first pair
            // when the previous row also had only one pair.
            if (boundaryVertices.Contains(edgeToStart.StartVertex) && boundaryVertices.Contains(edgeToStart.EndVertex) && lastListSize == 2)
            {
                return;
            }
            bool done = false;
            if (!backwardTraverseOnly)
            {
                while (!done)
                {
                    IwPolyEdge lastEdge = connectedEdgeList.LastElement;
                    if (cornerVertices.Contains(lastEdge.EndVertex))
                    {
                        break;
                    }
                    IwPolyEdge connector = IwMeshToNurbs.GetCCWConnectorOnCurve(lastEdge);
                    if (connector == null || !markedObjects.Contains(connector))
                    {
                        break;
                    }
                    if (connector == edgeToStart)
                    {
                        return;
                    }
                    // A connector in the same face as the row's last pair would revisit that face,
                    // so growth stops.
                    if (connector.PolyFace == null || connector.PolyFace == connectedEdgeList.LastElement.PolyFace)
                    {
                        break;
                    }
                    // End growth appends the connector and then its face's last border edge,
                    // keeping pairs in [edge, last] order. For a quad, both entries are the same
                    // edge.
                    connectedEdgeList.Add(connector);
                    connectedEdgeList.Add(IwQuadMeshToNurbsPreciseOptimized.GetLastEdgeOfFaceOnBoundary(connector));
                    // Exactly one end on the boundary means the row has just crossed onto or off
                    // the boundary. The pair is kept and growth stops.
                    if (boundaryVertices.Contains(connector.StartVertex) != boundaryVertices.Contains(connector.EndVertex))
                    {
                        break;
                    }
                }
            }
            while (!done)
            {
                IwPolyEdge firstEdge = connectedEdgeList.FirstElement;
                if (cornerVertices.Contains(firstEdge.StartVertex))
                {
                    break;
                }
                IwPolyEdge connector = IwMeshToNurbs.GetCWConnectorOnCurve(firstEdge);
                if (connector == null || !markedObjects.Contains(connector) || connector == connectedEdgeList.FirstElement || connector.PolyFace == null || connector.PolyFace == connectedEdgeList.FirstElement.PolyFace)
                {
                    break;
                }
                if (connector == edgeToStart)
                {
                    return;
                }
                // Front growth inserts the connector and then its face's first border edge before
                // it, so pairs stay in [first, edge] order.
                connectedEdgeList.InsertAt(0, connector);
                connectedEdgeList.InsertAt(0, this.GetFirstEdgeOfFaceOnBoundary(connector));
                if (boundaryVertices.Contains(connector.StartVertex) != boundaryVertices.Contains(connector.EndVertex))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Collects the two families of rows for cf. The mesh faces, their edges and those edges'
        /// twins form the marked set that traversal may not leave. Corner vertices are the starts
        /// of the ordered composite edges; boundary vertices are the starts of all their poly
        /// edges. The first family is extracted forward from the first composite edge's first poly
        /// edge and reversed at the end, and the second backward from that edge's CW neighbour.
        /// </summary>
        internal IwStatus GetSurfaceEdgesOptimized(IwMTNCompositeFace cf, IwTArray<IwTArray<IwPolyEdge>> polyLines1, IwTArray<IwOrientationType> polyLineOrients1, IwTArray<IwTArray<IwPolyEdge>> polyLines2, IwTArray<IwOrientationType> polyLineOrients2)
        {
            IwTArray<IwPolyFace> originalFaces = new IwTArray<IwPolyFace>();
            cf.GetOriginalFaces(originalFaces);
            HashSet<IwPolyFace> faceHash = new HashSet<IwPolyFace>();
            foreach (IwPolyFace item in originalFaces)
            {
                faceHash.Add(item);
            }
            int debugCount;
            // Draws cf for inspection only when the debug counter reads 0.
            new IwDebugCounter("GetSurfaceEdges", out debugCount);
            if (debugCount == 0)
            {
                Gfx.Erase();
                cf.Draw(0);
                cf.Draw(1);
                Gfx.Show(false);
            }
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
            HashSet<object> markedObjects = new HashSet<object>();
            this.OrigMesh.NewMark();
            foreach (IwPolyFace polyFace in originalFaces)
            {
                markedObjects.Add(polyFace);
                polyFace.GetPolyEdges(faceEdges);
                allEdges.Append(faceEdges);
            }
            foreach (IwPolyEdge polyEdge in allEdges)
            {
                markedObjects.Add(polyEdge);
                if (polyEdge.Radial != null && !markedObjects.Contains(polyEdge.Radial))
                {
                    markedObjects.Add(polyEdge.Radial);
                }
            }
            IwTArray<IwMTNCompositeEdge> orderedEdges = new IwTArray<IwMTNCompositeEdge>();
            cf.GetOrderdCompositeEdges(orderedEdges, true);
            // An empty composite edge list returns Error; row size mismatches below only produce a
            // message.
            if (orderedEdges.Size == 0)
            {
                return IwStatus.Error;
            }
            HashSet<IwPolyVertex> cornerVertices = new HashSet<IwPolyVertex>();
            foreach (IwMTNCompositeEdge compositeEdge in orderedEdges)
            {
                cornerVertices.Add(compositeEdge.GetFirstPolyEdge().StartVertex);
            }
            HashSet<IwPolyVertex> boundaryVertices = new HashSet<IwPolyVertex>();
            foreach (IwMTNCompositeEdge compositeEdge in orderedEdges)
            {
                foreach (IwPolyEdge polyEdge in compositeEdge.GetPolyEdges())
                {
                    boundaryVertices.Add(polyEdge.StartVertex);
                }
            }
            IwPolyEdge firstPolyEdge = orderedEdges[0].GetFirstPolyEdge();
            IwStatus status = this.ExtractDirectionalPolyEdgesOptimized(false, faceHash, firstPolyEdge, markedObjects, cornerVertices, boundaryVertices, polyLines1, polyLineOrients1);
            if (polyLines1.FirstElement.Size != polyLines1.LastElement.Size)
            {
                IwAssert.Message("GetSurfaceEdgesOptimized - Element Size Mismatch in polyLines1");
            }
            if (status != IwStatus.Success)
            {
                IwAssert.Message("GetSurfaceEdges Failure");
                return status;
            }
            status = this.ExtractDirectionalPolyEdgesOptimized(true, faceHash, firstPolyEdge.CWPolyEdge, markedObjects, cornerVertices, boundaryVertices, polyLines2, polyLineOrients2);
            if (polyLines2.FirstElement.Size != polyLines2.LastElement.Size)
            {
                IwAssert.Message("GetSurfaceEdgesOptimized - Element Size Mismatch in polyLines2");
            }
            if (status != IwStatus.Success)
            {
                IwAssert.Message("GetSurfaceEdges Failure");
                return status;
            }
            // Rows and orientations of the first family are reversed together, so they stay
            // index-aligned.
            polyLines1.ReverseArray();
            polyLineOrients1.ReverseArray();
            return IwStatus.Success;
        }

        /// <summary>
        /// Walks across the patch row by row. After each row from currentEdge, it steps to the
        /// first border edge before it and then to the edge before that, which for a quad is the
        /// side opposite currentEdge. It then crosses to that edge's twin in the neighbour face.
        /// When there is no usable twin, or the twin is edgeToStart, the opposite side starts a
        /// final row traced the other way and marked OppositeOrientation. Example: a stack of three
        /// quads yields four rows, one per lower side plus the top side.
        /// </summary>
        internal IwStatus ExtractDirectionalPolyEdgesOptimized(bool backwardTraverseOnly, HashSet<IwPolyFace> faceHash, IwPolyEdge edgeToStart, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, HashSet<IwPolyVertex> boundaryVertices, IwTArray<IwTArray<IwPolyEdge>> polyLines, IwTArray<IwOrientationType> polyLineOrientations)
        {
            polyLines.ReSet();
            polyLineOrientations.ReSet();
            // Starts large, so the single-pair cut in GetConnectedEdgeSetOptimized cannot apply to
            // the first row.
            int lastListSize = 99999999;
            bool done = false;
            IwPolyEdge currentEdge = edgeToStart;
            while (!done)
            {
                IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
                this.GetConnectedEdgeSetOptimized(currentEdge, lastListSize, backwardTraverseOnly, markedObjects, cornerVertices, boundaryVertices, edgeSet);
                lastListSize = edgeSet.Size;
                polyLines.Add(edgeSet);
                polyLineOrientations.Add(IwOrientationType.SameOrientation);
                if (backwardTraverseOnly)
                {
                    currentEdge = this.GetFirstEdgeOfFaceOnBoundary(currentEdge);
                }
                IwPolyEdge previousEdge = currentEdge.CWPolyEdge;
                previousEdge = this.GetFirstEdgeOfFaceOnBoundary(previousEdge);
                // If the side behind or the opposite side lies outside the marked set, the walk
                // ends without a closing row.
                if (!markedObjects.Contains(previousEdge))
                {
                    break;
                }
                IwPolyEdge acrossEdge = previousEdge.CWPolyEdge;
                if (!markedObjects.Contains(acrossEdge))
                {
                    break;
                }
                IwPolyEdge radial = acrossEdge.Radial;
                if (radial != null)
                {
                    // A twin in a face outside this composite counts as no twin, which closes the
                    // walk with a final row.
                    if (radial.PolyFace == null || !faceHash.Contains(radial.PolyFace))
                    {
                        radial = null;
                    }
                }
                if (radial == null || radial == edgeToStart || !markedObjects.Contains(radial))
                {
                    // A twin outside the marked set ends the walk without a closing row.
                    if (radial != null && !markedObjects.Contains(radial))
                    {
                        break;
                    }
                    done = true;
                    edgeSet = new IwTArray<IwPolyEdge>();
                    acrossEdge = this.GetFirstEdgeOfFaceOnBoundary(acrossEdge);
                    this.GetConnectedEdgeSetOptimized(acrossEdge, lastListSize, !backwardTraverseOnly, markedObjects, cornerVertices, boundaryVertices, edgeSet);
                    lastListSize = edgeSet.Size;
                    polyLines.Add(edgeSet);
                    polyLineOrientations.Add(IwOrientationType.OppositeOrientation);
                    break;
                }
                currentEdge = radial;
            }
            // Success is returned on every path, including the early exits.
            return IwStatus.Success;
        }

        #endregion
    }
}
