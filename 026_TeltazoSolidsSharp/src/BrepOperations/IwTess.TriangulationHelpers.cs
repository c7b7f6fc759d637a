/*
 * Helpers for the IwTess tessellator that work on the polygon mesh of a face. TraceQuads walks
 * strips of triangle pairs in two opposite directions and records one vertex pair per
 * cross-section. ComputeInteriorAngleScores, DeleteUnnecessary and ComputeAdvancedScores rate
 * corners and keep an index list sorted by score. They share state through each edge's UserIndex1
 * (a slot in the score arrays) and UniqueId (a stage counter that the angle scorer resets to 0 and
 * the advanced scorer advances). Further helpers do binary searches on coordinate-sorted vertex
 * arrays, pair a loop's corners or extreme points with nearby face vertices, rebuild a face from
 * edge cycles, and query 2D grids.
 */
namespace Teltazo.SolidsSharp.BrepOperations;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Text;

public partial class IwTess : IwAObject
{
    /// <summary>
    /// Clears the three outputs, then builds a strip of quads from pStartFace. Each quad is the
    /// current face plus its neighbour across its longest manifold edge. rTracedFaces gets both
    /// faces of each quad, and rMinVerts and rMaxVerts get matching vertex pairs, one pair per
    /// cross-section of the strip. Pass 0 walks one way and pass 1 walks the opposite way from the
    /// start quad; a pass stops at a marked or already visited face, a boundary edge, or a face
    /// that does not split into a quad.
    /// </summary>
    public void TraceQuads(HashSet<IwPolyFace> markedFaces, IwSrfParamType eDirection, IwPolyFace pStartFace, bool bForce3DPlanarity, IwTArray<IwPolyFace> rTracedFaces, IwTArray<IwPolyVertex> rMinVerts, IwTArray<IwPolyVertex> rMaxVerts)
    {
        rTracedFaces.ReSet();
        rMinVerts.ReSet();
        rMaxVerts.ReSet();
        // Reused buffer that GetPolyEdges refills for each face.
        IwTArray<IwPolyEdge> edges = new(0x40);
        // Shared by both passes, so pass 1 stops when it runs back into faces that pass 0 already
        // took.
        HashSet<IwPolyFace> visitedFaces = new();
        IwPolyEdge seedLeftEdge = null;
        IwPolyEdge seedBottomEdge = null;
        IwPolyFace stitchFace = pStartFace;
        for (int passIndex = 0; passIndex < 2; passIndex++)
        {
            if (passIndex == 1)
            {
                // If pass 0 traced nothing, seedLeftEdge and seedBottomEdge were never set, so there is no face to
                // start pass 1 from.
                if (rTracedFaces.Size == 0)
                {
                    break;
                }
                // Reverses the pass 0 pairs so pass 1 appends at the start-quad end; the final
                // reversal restores the order. For example, pass 0 gives [a,b,c], this makes
                // [c,b,a], pass 1 appends d and e to make [c,b,a,d,e], and the end turns it into
                // [e,d,a,b,c].
                rMinVerts.ReverseArray(0, rMinVerts.Size - 0);
                rMaxVerts.ReverseArray(0, rMaxVerts.Size - 0);
                if (eDirection == IwSrfParamType.UDir)
                {
                    // Pass 1 starts on the face across the start quad's left edge (U direction) or
                    // bottom edge (V direction), which are the opposite sides from where pass 0
                    // left.
                    IwPolyEdge radial = seedLeftEdge.Radial;
                    if (radial == null)
                    {
                        break;
                    }
                    stitchFace = radial.PolyFace;
                }
                else
                {
                    IwPolyEdge seedRadial = seedBottomEdge.Radial;
                    if (seedRadial == null)
                    {
                        break;
                    }
                    stitchFace = seedRadial.PolyFace;
                }
            }
            bool traceDone = false;
            while (!traceDone)
            {
                traceDone = true;
                stitchFace.GetPolyEdges(edges);
                // Edges are fetched before this check, but a marked or visited face ends the pass
                // without using them.
                if (markedFaces.Contains(stitchFace) || visitedFaces.Contains(stitchFace))
                {
                    break;
                }
                // Starts at -1 so that staying negative after the loop means no edge of the face
                // is manifold. On equal lengths, the first edge found is kept.
                double longestLengthSq = -1.0;
                int longestIndex = 0;
                for (int j = 0; j < edges.Size; j++)
                {
                    IwPolyEdge candidateEdge = edges[j];
                    if (candidateEdge.IsManifold())
                    {
                        IwPolyVertex startVertex = candidateEdge.StartVertex;
                        IwVector3d edgeVector = candidateEdge.GetOtherVertex(startVertex).Point - startVertex.Point;
                        double lengthSq = edgeVector.LengthSquared();
                        if (lengthSq > longestLengthSq)
                        {
                            longestLengthSq = lengthSq;
                            longestIndex = j;
                        }
                    }
                }
                if (longestLengthSq < 0.0)
                {
                    break;
                }
                IwPolyEdge longestEdge = edges[longestIndex];
                // When this returns false the face does not form a quad across its longest edge,
                // and this pass ends.
                if (this.IsQuadSplittingEdge(longestEdge, out IwPolyEdge nextEdgeA, out IwPolyEdge rightEdge, out IwPolyEdge nextEdgeB, out IwPolyEdge leftEdge))
                {
                    // Seeds are taken only from the start quad, so pass 1 always starts next to
                    // it.
                    if (stitchFace == pStartFace)
                    {
                        seedLeftEdge = leftEdge;
                        seedBottomEdge = nextEdgeA;
                    }
                    IwPolyFace otherHalfFace = longestEdge.Radial.PolyFace;
                    // Stops before adding either face, so a quad is never recorded half.
                    if (markedFaces.Contains(otherHalfFace) || visitedFaces.Contains(otherHalfFace))
                    {
                        break;
                    }
                    _ = visitedFaces.Add(stitchFace);
                    _ = visitedFaces.Add(otherHalfFace);
                    rTracedFaces.Add(stitchFace);
                    rTracedFaces.Add(otherHalfFace);
                    if (eDirection == IwSrfParamType.UDir)
                    {
                        // The first quad also records the pair on its entry side. Pass 0 thus
                        // yields n+1 pairs for n quads, and each later quad adds the one pair on
                        // the side it leaves through.
                        if (rMinVerts.Size == 0)
                        {
                            rMinVerts.Add(nextEdgeA.StartVertex);
                            rMaxVerts.Add(leftEdge.StartVertex);
                        }
                        if (passIndex == 1)
                        {
                            rMinVerts.Add(nextEdgeA.StartVertex);
                            rMaxVerts.Add(leftEdge.StartVertex);
                        }
                        else
                        {
                            rMinVerts.Add(rightEdge.StartVertex);
                            rMaxVerts.Add(nextEdgeB.StartVertex);
                        }
                        // U direction: pass 0 steps across the right edge and pass 1 across the
                        // left edge; a boundary edge (no radial) ends the pass.
                        if (passIndex == 0)
                        {
                            IwPolyEdge rightRadial = rightEdge.Radial;
                            if (rightRadial == null)
                            {
                                break;
                            }
                            stitchFace = rightRadial.PolyFace;
                        }
                        else
                        {
                            IwPolyEdge leftRadial = leftEdge.Radial;
                            if (leftRadial == null)
                            {
                                break;
                            }
                            stitchFace = leftRadial.PolyFace;
                        }
                    }
                    else
                    {
                        // V direction uses the same scheme with the bottom and top edges:
                        // nextEdgeA with rightEdge on the entry side, leftEdge with nextEdgeB on
                        // the far side.
                        if (rMinVerts.Size == 0)
                        {
                            rMinVerts.Add(nextEdgeA.StartVertex);
                            rMaxVerts.Add(rightEdge.StartVertex);
                        }
                        if (passIndex == 1)
                        {
                            rMinVerts.Add(nextEdgeA.StartVertex);
                            rMaxVerts.Add(rightEdge.StartVertex);
                        }
                        else
                        {
                            rMinVerts.Add(leftEdge.StartVertex);
                            rMaxVerts.Add(nextEdgeB.StartVertex);
                        }
                        // Pass 0 steps across the top edge (nextEdgeB) and pass 1 across the
                        // bottom edge (nextEdgeA).
                        if (passIndex == 0)
                        {
                            IwPolyEdge topRadial = nextEdgeB.Radial;
                            if (topRadial == null)
                            {
                                break;
                            }
                            stitchFace = topRadial.PolyFace;
                        }
                        else
                        {
                            IwPolyEdge bottomRadial = nextEdgeA.Radial;
                            if (bottomRadial == null)
                            {
                                break;
                            }
                            stitchFace = bottomRadial.PolyFace;
                        }
                    }
                    traceDone = false;
                }
                else
                {
                    traceDone = true;
                }
            }
        }
        // If pass 1 broke right after its reversal, this reverses again and restores pass 0's own
        // order.
        if (rMinVerts.Size > 0)
        {
            rMinVerts.ReverseArray(0, rMinVerts.Size - 0);
            rMaxVerts.ReverseArray(0, rMaxVerts.Size - 0);
        }
    }

    /// <summary>
    /// Adds the edge's start vertex to the grid as a point entry that refers back to the edge.
    /// </summary>
    public static void AddEdgeStartVertexToVertexTree(IwPolyEdge pNewEdge, IwPolygonGrid2D pVertexGrid)
    {
        IwPolyVertex startVertex = pNewEdge.StartVertex;
        IwExtent2d pExtent = new(new IwVector2d(startVertex.Point));
        // Grows the box by the vertex tolerance on both axes, so box queries that come within
        // tolerance of the point find it.
        pExtent.ExpandAbsolute(startVertex.Tolerance, startVertex.Tolerance);
        pVertexGrid.AddObject(new IwSimple2DLineOrPoint(startVertex.Point, pNewEdge, startVertex.Tolerance), pExtent);
    }

    /// <summary>
    /// Writes the corner score of p and its sine value into slot p.UserIndex1 of scores and
    /// sinValue, and clears the same slot of windows.
    /// </summary>
    private void ComputeInteriorAngleScores(IwPolyEdge p, IwVector3d normal, IwPolyVertex start, double[] scores, IwPolyEdge[] windows, double[] sinValue)
    {
        // Resets the stage counter so that ComputeAdvancedScores runs all of its checks again on
        // this corner.
        p.UniqueId = 0;
        int index = p.UserIndex1;
        windows[index] = null;
        IwPolyEdge pPolyEdge = p.CWPolyEdge;
        IwPolyEdge polyEdge2 = p.CCWPolyEdge;
        IwPolyVertex vertex = pPolyEdge.StartVertex;
        IwPolyVertex vertex2 = polyEdge2.StartVertex;
        _ = pPolyEdge.CWPolyEdge;
        double cornerScore = 0.0;
        // A corner that is not convex gets the sentinel 999999 and keeps it, because the angle and
        // snapping steps below skip it.
        if (!p.IsConvexCorner(normal, out double degreesValue, out double sinM))
        {
            cornerScore = 999999.0;
        }
        if (cornerScore != 999999.0)
        {
            // Adding 360 to the corner at start ranks it after every ordinary convex corner. For
            // example, 45 degrees becomes 405.
            if (p.StartVertex == start)
            {
                degreesValue = 360.0 + degreesValue;
            }
            cornerScore += degreesValue;
        }
        // Scores within 20 of a right angle snap to 90. For example, 105 and 72 both become 90,
        // while 115 stays 115.
        if (Math.Abs((double)(cornerScore - 90.0)) < 20.0)
        {
            cornerScore = 90.0;
        }
        scores[index] = cornerScore;
        sinValue[index] = sinM;
    }

    /// <summary>
    /// Removes the first occurrence of testVal by shifting later entries left and reducing Size;
    /// does nothing if the value is absent.
    /// </summary>
    private void DeleteFromArray(int testVal, ref int Size, int[] arr)
    {
        for (int i = 0; i < Size; i++)
        {
            if (testVal == arr[i])
            {
                for (int shiftIndex = i; shiftIndex < (Size - 1); shiftIndex++)
                {
                    arr[shiftIndex] = arr[shiftIndex + 1];
                }
                Size--;
                return;
            }
        }
    }

    /// <summary>
    /// Moves p's slot index to its correct place in sortedIndicies after its score changed. The
    /// list is ascending by score, and ties are ascending by sinValue. It never holds more than
    /// sizeArrays entries, and an entry pushed past that limit is dropped.
    /// </summary>
    private void DeleteUnnecessary(IwPolyEdge p, double[] scores, double[] sinValue, ref int sizeList, int sizeArrays, int[] sortedIndicies)
    {
        int index = p.UserIndex1;
        // Removes the stale position first, so the index cannot appear twice.
        this.DeleteFromArray(index, ref sizeList, sortedIndicies);
        if (sizeList == 0)
        {
            sortedIndicies[0] = index;
            sizeList = 1;
        }
        else
        {
            double lastScore = scores[sortedIndicies[sizeList - 1]];
            int newIndex = p.UserIndex1;
            double newScore = scores[newIndex];
            double newSinValue = sinValue[newIndex];
            // Fast path for a score above the last entry: it is appended, or dropped if the list
            // is full.
            if (newScore > lastScore)
            {
                if (sizeList < sizeArrays)
                {
                    sortedIndicies[sizeList++] = index;
                }
            }
            else
            {
                // Counts the entries that sort before the new one: those with a lower score, and
                // those with an equal score but a smaller sine. For example, with [30, 90 (sin
                // 0.5), 120], a new 90 with sin 0.7 gets insertPos 2.
                int insertPos = 0;
                int pos = 0;
                while (pos < sizeList)
                {
                    int entryIndex = sortedIndicies[pos];
                    double entryScore = scores[entryIndex];
                    double entrySinValue = sinValue[entryIndex];
                    if (newScore > entryScore)
                    {
                        insertPos++;
                    }
                    else
                    {
                        if ((newScore != entryScore) || (newSinValue <= entrySinValue))
                        {
                            break;
                        }
                        insertPos++;
                    }
                    pos++;
                }
                if (insertPos < sizeArrays)
                {
                    // Shifts the tail right by one to open slot insertPos. Writes at or past sizeArrays
                    // are skipped, which drops the last entry when the list is full.
                    for (int i = sizeList; i > insertPos; i--)
                    {
                        if (i < sizeArrays)
                        {
                            sortedIndicies[i] = sortedIndicies[i - 1];
                        }
                    }
                    sortedIndicies[insertPos] = index;
                    if (sizeList < sizeArrays)
                    {
                        sizeList += 1;
                    }
                }
            }
        }
        // Checks that the list is still ascending by score.
        for (int j = 1; j < sizeList; j++)
        {
            double prevScore = scores[sortedIndicies[j - 1]];
            if (scores[sortedIndicies[j]] < prevScore)
            {
                IwAssert.Fails();
            }
        }
    }

    /// <summary>
    /// Multiplies component by component; callers pass invScale to rescale a point.
    /// </summary>
    private IwVector3d EleDiv(IwVector3d vec1, IwVector3d vec2) => 
        new((vec1.x * vec2.x), (vec1.y * vec2.y), (vec1.z * vec2.z));

    /// <summary>
    /// Runs costlier checks on the corner at pBestEdge in stages, with UniqueId storing the next
    /// stage (0, 1, 2). Stages that pass fall through to the next one in the same call. The first
    /// stage that penalises returns true with newScore, and later calls resume at the following
    /// stage. It returns false once every stage has passed.
    /// </summary>
    public bool ComputeAdvancedScores(IwPolyEdge pBestEdge, IwVector3d invScale, IwPolyFace pFace, IwTessSrfCache pTessCache, double lBestScore, IwPolygonGrid2D pVertexGrid, IwTArray<IwPolyEdge> sInsideVertices, out double newScore, out IwPolyEdge vertexClosestToCorner)
    {
        newScore = lBestScore;
        vertexClosestToCorner = null;
        double entryScore = lBestScore;
        IwPolyEdge cWPolyEdge = pBestEdge.CWPolyEdge;
        IwPolyEdge cCWPolyEdge = pBestEdge.CCWPolyEdge;
        IwPolyVertex startVertex = cWPolyEdge.StartVertex;
        IwPolyVertex vertex3 = cCWPolyEdge.StartVertex;
        if (pBestEdge.UniqueId == 0)
        {
            pBestEdge.UniqueId = 1;
            int pHitCountOut = 0;
            // Tests the segment that closes the corner's triangle, from the CCW neighbour's start
            // vertex to the CW neighbour's start vertex, against the surface cache after rescaling
            // both points.
            this.CheckAgainstSurfaceCache(pTessCache, this.EleDiv(vertex3.Point, invScale), this.EleDiv(startVertex.Point, invScale), 1.1, true, out pHitCountOut);
            // Low scores tolerate one hit. For example, 15 with 1 hit stays 15, 15 with 2 hits
            // becomes 2015, and 30 with 1 hit becomes 1030.
            if ((pHitCountOut > 0) && (lBestScore > 20.0))
            {
                lBestScore += pHitCountOut * 1000;
            }
            else if (pHitCountOut > 1)
            {
                lBestScore += pHitCountOut * 1000;
            }
            if (lBestScore != entryScore)
            {
                newScore = lBestScore;
                return true;
            }
        }
        if (pBestEdge.UniqueId == 1)
        {
            pBestEdge.UniqueId = 2;
            // Looks for mesh vertices inside the 2D triangle made by the corner and its two
            // neighbours.
            pFace.FindVerticesInTriangle2D(pBestEdge, cCWPolyEdge, cWPolyEdge, pVertexGrid, sInsideVertices, out bool bOnMaxEdgesOut, out IwPolyEdge closestVertexOnEdge);
            if (sInsideVertices.Size > 0)
            {
                // Any vertex inside the triangle replaces the score with the sentinel instead of
                // adding to it.
                lBestScore = 999999.0;
                newScore = lBestScore;
                return true;
            }
            if (bOnMaxEdgesOut)
            {
                lBestScore += 10000.0;
                newScore = lBestScore;
                return true;
            }
        }
        if (pBestEdge.UniqueId == 2)
        {
            pBestEdge.UniqueId = 3;
            // entryScore is the score on entry, so earlier penalties in this same call do not count here.
            // The modulo strips the 1000-per-hit penalties, so only the base angle part must
            // exceed 149. For example, 2155 gives 155 and triggers the 3D convexity check, while
            // the sentinel 999999 is excluded.
            if (((entryScore % 1000.0) > 149.0) && (entryScore < 999999.0))
            {
                double num3;
                // A corner that fails the 3D convexity check returns true, but its score stays as
                // it was.
                if (!this.Is3DConvexCorner(pBestEdge, invScale, out num3))
                {
                    newScore = lBestScore;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Debug drawing: draws the face and writes each edge's value from faceAndEdge, taken at its
    /// UserIndex1 slot, at the edge's start point.
    /// </summary>
    private void DrawFaceAndEdge(IwPolyFace pFace, IwTArray<double> faceAndEdge)
    {
        pFace.Draw();
        IwExtent3d box = default(IwExtent3d);
        pFace.CalculateBoundingBox(ref box);
        double diagonalLength = box.DiagonalVector.Length();
        foreach (IwPolyEdge pPolyEdge in pFace.GetPolyEdges())
        {
            double edgeValue = faceAndEdge[pPolyEdge.UserIndex1];
            StringBuilder builder = new();
            builder.AppendFormat("{0}", edgeValue);
            // Text size is 1/250 of the face's bounding-box diagonal, so labels scale with the
            // face.
            Gfx.DrawString(builder.ToString(), pPolyEdge.StartPoint, (diagonalLength / 250.0));
        }
    }

    public int FindIndexGreaterThen(double testValue, IwTArray<IwLinearSortedEdge> sortedEdges)
    {
        // The search keeps sortedEdges[index] <= testValue+1e-6 < sortedEdges[upper] and returns
        // upper. It assumes m_sortValue is ascending and the array has at least one entry.
        testValue += 1E-06;
        int index = 0;
        int upper = sortedEdges.Size - 1;
        while (true)
        {
            // Example with values [1,2,3,4] and test 2.5: mid 1 (value 2) sets index to 1, mid 2
            // (value 3) sets upper to 2, and it returns 2. A test of exactly 2 also returns 2,
            // because of the 1e-6 shift.
            if ((upper - index) < 2)
            {
                return upper;
            }
            int mid = (index + upper) / 2;
            IwLinearSortedEdge edge = sortedEdges[mid];
            double midValue = edge.m_sortValue;
            if (testValue >= midValue)
            {
                index = mid;
            }
            if (testValue < midValue)
            {
                upper = mid;
            }
        }
    }

    /// <summary>
    /// Mirror of FindIndexGreaterThen: it keeps sortedEdges[index] &lt; testValue-1e-6 &lt;=
    /// sortedEdges[upper] and returns index, on a non-empty array in ascending order. For example,
    /// with [1,2,3,4], 2.5 returns 1 and 2 returns 0.
    /// </summary>
    public int FindIndexLessThen(double testValue, IwTArray<IwLinearSortedEdge> sortedEdges)
    {
        testValue -= 1E-06;
        int index = 0;
        int upper = sortedEdges.Size - 1;
        while (true)
        {
            if ((upper - index) < 2)
            {
                return index;
            }
            int mid = (index + upper) / 2;
            IwLinearSortedEdge edge = sortedEdges[mid];
            double midValue = edge.m_sortValue;
            if (testValue <= midValue)
            {
                upper = mid;
            }
            if (testValue > midValue)
            {
                index = mid;
            }
        }
    }

    /// <summary>
    /// Picks sharp corners of the loop and pairs each with the nearest start vertex of a face edge
    /// that lies on another loop of the same face. loopEdgesFound[i] and faceEdgesFound[i] make one
    /// pair. An empty loop fails the assertion and leaves both outputs empty.
    /// </summary>
    public void FindClosestPointsToCorners(IwPolyLoop loop, IwTArray<IwLinearSortedEdge> sortedInXVerts, IwTArray<IwLinearSortedEdge> sortedInYVerts, IwTArray<IwPolyEdge> loopEdgesFound, IwTArray<IwPolyEdge> faceEdgesFound)
    {
        loopEdgesFound.ReSet();
        faceEdgesFound.ReSet();
        IwTArray<IwPolyEdge> cornerEdges = new();
        IwTArray<IwPolyEdge> pPolyEdgesOut = new(0x100);
        loop.GetPolyEdges(pPolyEdgesOut);
        if (pPolyEdgesOut.Size == 0)
        {
            IwAssert.Fails();
        }
        else
        {
            if (pPolyEdgesOut.Size == 1)
            {
                cornerEdges.Add(pPolyEdgesOut[0]);
            }
            else
            {
                // A corner is an edge whose direction turns by more than 85 degrees from its CW
                // neighbour's direction.
                for (int i = 1; i < pPolyEdgesOut.Size; i++)
                {
                    IwPolyEdge loopEdge = pPolyEdgesOut[i];
                    IwPolyEdge cWPolyEdge = loopEdge.CWPolyEdge;
                    IwVector3d cCWVector = loopEdge.CCWVector;
                    if (cCWVector.AngleBetweenInDegrees(cWPolyEdge.CCWVector) > 85.0)
                    {
                        cornerEdges.Add(loopEdge);
                    }
                }
            }
            IwTArray<IwPolyEdge> polyEdgesOut = new(0x100);
            loop.PolyFace.GetPolyEdges(polyEdgesOut);
            IwTArray<double> bestDistances = new();
            bestDistances.SetSize(cornerEdges.Size);
            for (int j = 0; j < bestDistances.Size; j++)
            {
                // A very large starting distance, so the first candidate always wins.
                bestDistances[j] = 1.7976931348623158E+307;
            }
            IwTArray<IwPolyEdge> closestEdges = new();
            closestEdges.SetSize(cornerEdges.Size);
            foreach (IwPolyEdge edge in polyEdgesOut)
            {
                IwVector3d point1 = edge.StartPoint;
                // Only vertices on other loops qualify, and a vertex shared with the corner itself
                // is skipped.
                if (edge.PolyLoop != loop)
                {
                    for (int k = 0; k < cornerEdges.Size; k++)
                    {
                        IwPolyEdge cornerEdge = cornerEdges[k];
                        if (cornerEdge.StartVertex != edge.StartVertex)
                        {
                            double bestDistance = bestDistances[k];
                            IwVector3d startPoint = cornerEdge.StartPoint;
                            double distance = startPoint.DistanceBetween(point1);
                            if (distance < bestDistance)
                            {
                                bestDistances[k] = distance;
                                closestEdges[k] = edge;
                            }
                        }
                    }
                }
            }
            // Corners with no candidate are left out, so the outputs stay paired.
            for (int s = 0; s < closestEdges.Size; s++)
            {
                IwPolyEdge closestEdge = closestEdges[s];
                if (closestEdge != null)
                {
                    faceEdgesFound.Add(closestEdge);
                    loopEdgesFound.Add(cornerEdges[s]);
                }
            }
        }
    }

    /// <summary>
    /// Finds the loop vertices with the smallest and largest x and y, then pairs each with the
    /// nearest vertex in the sorted arrays. Both arrays must be non-empty and ascending by
    /// m_sortValue. Pairs are appended in the order min x, max x, min y, max y, and a loop edge can
    /// appear more than once.
    /// </summary>
    public void FindClosestPointsToMinMaxOfLoop(IwPolyLoop loop, IwTArray<IwLinearSortedEdge> sortedInXVerts, IwTArray<IwLinearSortedEdge> sortedInYVerts, IwTArray<IwPolyEdge> loopEdgesFound, IwTArray<IwPolyEdge> faceEdgesFound)
    {
        loopEdgesFound.ReSet();
        faceEdgesFound.ReSet();
        IwPolyEdge minXEdge = null;
        IwPolyEdge minYEdge = null;
        IwPolyEdge maxXEdge = null;
        IwPolyEdge maxYEdge = null;
        IwTArray<IwPolyEdge> pPolyEdgesOut = new(0x100);
        loop.GetPolyEdges(pPolyEdgesOut);
        if (pPolyEdgesOut.Size == 0)
        {
            IwAssert.Fails();
        }
        else
        {
            IwPolyEdge firstEdge = pPolyEdgesOut[0];
            maxYEdge = firstEdge;
            minYEdge = firstEdge;
            maxXEdge = firstEdge;
            minXEdge = firstEdge;
            // The first edge seeds all four extremes; on ties the earlier edge is kept.
            for (int i = 1; i < pPolyEdgesOut.Size; i++)
            {
                IwPolyEdge edgeB = pPolyEdgesOut[i];
                IwVector3d startPoint = edgeB.StartPoint;
                IwVector3d minXPoint = minXEdge.StartPoint;
                if (startPoint.x < minXPoint.x)
                {
                    minXEdge = edgeB;
                }
                else if (startPoint.x > maxXEdge.StartPoint.x)
                {
                    maxXEdge = edgeB;
                }
                if (startPoint.y < minYEdge.StartPoint.y)
                {
                    minYEdge = edgeB;
                }
                else if (startPoint.y > maxYEdge.StartPoint.y)
                {
                    maxYEdge = edgeB;
                }
            }
            IwTArray<IwPolyEdge> polyEdgesOut = new(0x100);
            loop.PolyFace.GetPolyEdges(polyEdgesOut);
            IwPolyEdge closestToMinX = null;
            IwPolyEdge closestToMinY = null;
            IwPolyEdge closestToMaxX = null;
            IwPolyEdge closestToMaxY = null;
            IwVector3d vectorNative = minXEdge.StartPoint;
            IwVector3d minYPoint = minYEdge.StartPoint;
            IwVector3d maxXPoint = maxXEdge.StartPoint;
            IwVector3d maxYPoint = maxYEdge.StartPoint;
            // Walks down from the last entry that is strictly below the min x. The x gap is a
            // lower bound on the 3D distance, so the walk stops once that gap is larger than the
            // best distance found.
            int index = this.FindIndexLessThen(vectorNative.x, sortedInXVerts);
            double bestDistance = 1.7976931348623158E+307;
            while (index >= 0)
            {
                IwLinearSortedEdge minXEntry = sortedInXVerts[index];
                IwPolyEdge edge14 = minXEntry.m_edge;
                if ((vectorNative.x - minXEntry.m_sortValue) > bestDistance)
                {
                    break;
                }
                index--;
                IwVector3d startPoint = edge14.StartPoint;
                double candidateDistance = startPoint.DistanceBetween(vectorNative);
                if (candidateDistance < bestDistance)
                {
                    bestDistance = candidateDistance;
                    closestToMinX = minXEntry.m_edge;
                }
            }
            index = this.FindIndexLessThen(minYPoint.y, sortedInYVerts);
            bestDistance = 1.7976931348623158E+307;
            while (index >= 0)
            {
                IwLinearSortedEdge minYEntry = sortedInYVerts[index];
                IwPolyEdge edge17 = minYEntry.m_edge;
                if ((minYPoint.y - minYEntry.m_sortValue) > bestDistance)
                {
                    break;
                }
                index--;
                IwVector3d startPoint = edge17.StartPoint;
                double candidateDistance = startPoint.DistanceBetween(minYPoint);
                if (candidateDistance < bestDistance)
                {
                    bestDistance = candidateDistance;
                    closestToMinY = minYEntry.m_edge;
                }
            }
            // Same search upward from the first entry above the max x; the y searches below work
            // the same way.
            index = this.FindIndexGreaterThen(maxXPoint.x, sortedInXVerts);
            bestDistance = 1.7976931348623158E+307;
            while (index < sortedInXVerts.Size)
            {
                IwLinearSortedEdge maxXEntry = sortedInXVerts[index];
                IwPolyEdge edge19 = maxXEntry.m_edge;
                if ((maxXEntry.m_sortValue - maxXPoint.x) > bestDistance)
                {
                    break;
                }
                index++;
                IwVector3d startPoint = edge19.StartPoint;
                double candidateDistance = startPoint.DistanceBetween(maxXPoint);
                if (candidateDistance < bestDistance)
                {
                    bestDistance = candidateDistance;
                    closestToMaxX = maxXEntry.m_edge;
                }
            }
            index = this.FindIndexGreaterThen(maxYPoint.y, sortedInYVerts);
            bestDistance = 1.7976931348623158E+307;
            while (index < sortedInYVerts.Size)
            {
                IwLinearSortedEdge maxYEntry = sortedInYVerts[index];
                IwPolyEdge edge21 = maxYEntry.m_edge;
                if ((maxYEntry.m_sortValue - maxYPoint.y) > bestDistance)
                {
                    break;
                }
                index++;
                IwVector3d startPoint = edge21.StartPoint;
                double candidateDistance = startPoint.DistanceBetween(maxYPoint);
                if (candidateDistance < bestDistance)
                {
                    bestDistance = candidateDistance;
                    closestToMaxY = maxYEntry.m_edge;
                }
            }
            if (closestToMinX != null)
            {
                loopEdgesFound.Add(minXEdge);
                faceEdgesFound.Add(closestToMinX);
            }
            if (closestToMaxX != null)
            {
                loopEdgesFound.Add(maxXEdge);
                faceEdgesFound.Add(closestToMaxX);
            }
            if (closestToMinY != null)
            {
                loopEdgesFound.Add(minYEdge);
                faceEdgesFound.Add(closestToMinY);
            }
            if (closestToMaxY != null)
            {
                loopEdgesFound.Add(maxYEdge);
                faceEdgesFound.Add(closestToMaxY);
            }
        }
    }

    /// <summary>
    /// Replaces oldFace with one new face for each CCW cycle in edges. Every edge's CCWPolyEdge
    /// chain must return to that edge, or the cycle walk never ends. New faces share the old face's
    /// shell and brep tolerance and take its original face; oldFace is disposed at the end.
    /// </summary>
    private void InsertFacesIntoBrep(IwPolyFace oldFace, IwTArray<IwPolyEdge> edges, IwTArray<IwPolyFace> newFaceList)
    {
        newFaceList.ReSet();
        IwPolyBrep polyBrep = oldFace.PolyBrep;
        IwPolyShell polyShell = oldFace.PolyShell;
        IwTArray<IwTArray<IwPolyEdge>> newFaceArrayList = new();
        HashSet<IwPolyEdge> set = new();
        IEnumerator<IwPolyEdge> enumerator = edges.GetEnumerator();
        try
        {
            // First pass: groups the edges into cycles while they still belong to their old loops.
            // The set keeps each cycle from being collected again from another of its edges.
            while (enumerator.MoveNext())
            {
                IwPolyEdge cycleStartEdge = enumerator.Current;
                if (!set.Contains(cycleStartEdge))
                {
                    IwTArray<IwPolyEdge> cycleEdgeList = new()
                    {
                        cycleStartEdge
                    };
                    _ = set.Add(cycleStartEdge);
                    IwPolyEdge cCWPolyEdge = cycleStartEdge;
                    while (cCWPolyEdge.CCWPolyEdge != cycleStartEdge)
                    {
                        cCWPolyEdge = cCWPolyEdge.CCWPolyEdge;
                        cycleEdgeList.Add(cCWPolyEdge);
                        _ = set.Add(cCWPolyEdge);
                    }
                    newFaceArrayList.Add(cycleEdgeList);
                }
            }
        }
        finally
        {
            if (enumerator != null)
            {
                enumerator.Dispose();
            }
        }
        // Second pass: detaches every edge that still has a loop, before any edge is inserted into
        // a new loop.
        enumerator = edges.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                IwPolyEdge current = enumerator.Current;
                if (current.PolyLoop != null)
                {
                    current.PolyLoop.Remove(current);
                }
            }
        }
        finally
        {
            if (enumerator != null)
            {
                enumerator.Dispose();
            }
        }
        foreach (IwTArray<IwPolyEdge> faceCycle in newFaceArrayList)
        {
            IwPolyFace newFace = new(polyBrep.Tolerance, null, null, polyShell);
            newFace.SetOriginalFace(oldFace.GetOriginalFace());
            IwPolyLoop loop = new(newFace);
            foreach (IwPolyEdge cycleEdge in faceCycle)
            {
                loop.PostInsert(cycleEdge);
            }
            newFaceList.Add(newFace);
        }
        // Empties the old loops so they no longer list the moved edges before oldFace is disposed.
        foreach (IwPolyLoop oldLoop in oldFace.GetPolyLoops())
        {
            if (oldLoop.ListHead != null)
            {
                oldLoop.ListHead = null;
                oldLoop.ListCount = 0;
            }
        }
        oldFace.Dispose();
        newFaceArrayList.DisposeContents<IwTArray<IwPolyEdge>>();
    }

    /// <summary>
    /// Returns true if the segment crosses any grid entry. The grid is first queried with the
    /// segment's bounding box, and the exact crossing test runs only on the entries found.
    /// </summary>
    public bool DoesSegIntersectPreviousSeg(IwPolygonGrid2D newEdgeGrid, IwVector3d startPt, IwVector3d endPt)
    {
        IwExtent2d pExtent = new(new IwVector2d(startPt));
        pExtent.AddPoint2d(new IwVector2d(endPt));
        IwTArray<IwSimple2DLineOrPoint> pCollectedEdges = new();
        newEdgeGrid.GetObjectsInBox(pExtent, pCollectedEdges);
        IEnumerator<IwSimple2DLineOrPoint> enumerator = pCollectedEdges.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                if (enumerator.Current.DoesIntersectSegment(startPt, endPt))
                {
                    return true;
                }
            }
        }
        finally
        {
            if (enumerator != null)
            {
                enumerator.Dispose();
            }
        }
        return false;
    }

    /// <summary>
    /// Clears both outputs once, then fires rays from the single vertex in the order +X, -X, +Y,
    /// -Y, with all four results going into the same pair of arrays.
    /// </summary>
    public void FindClosestIsoRayFirePointsOfVertexLoop(IwPolyLoop singleVertexLoop, IwPolygonGrid2D polygonGrid, IwTArray<IwPolyEdge> loopEdges, IwTArray<IwPolyEdge> faceEdges)
    {
        loopEdges.ReSet();
        faceEdges.ReSet();
        IwVector3d xAxis = IwVector3d.UnitX;
        IwVector3d yAxis = IwVector3d.UnitY;
        this.FireSingleRayFromSingleVertexLoop(singleVertexLoop, xAxis, polygonGrid, loopEdges, faceEdges);
        this.FireSingleRayFromSingleVertexLoop(singleVertexLoop, -xAxis, polygonGrid, loopEdges, faceEdges);
        this.FireSingleRayFromSingleVertexLoop(singleVertexLoop, yAxis, polygonGrid, loopEdges, faceEdges);
        this.FireSingleRayFromSingleVertexLoop(singleVertexLoop, -yAxis, polygonGrid, loopEdges, faceEdges);
    }
}
