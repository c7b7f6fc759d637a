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
    /// Traces a strip of paired faces from pStartFace in one direction, then runs a second pass the
    /// other way from the start face. Faces in markedFaces stop the trace. rMinVerts and rMaxVerts
    /// always grow together, so they stay the same length.
    /// </summary>
    public void TraceQuads(HashSet<IwPolyFace> markedFaces, IwSrfParamType eDirection, IwPolyFace pStartFace, bool bForce3DPlanarity, IwTArray<IwPolyFace> rTracedFaces, IwTArray<IwPolyVertex> rMinVerts, IwTArray<IwPolyVertex> rMaxVerts)
    {
        rTracedFaces.ReSet();
        rMinVerts.ReSet();
        rMaxVerts.ReSet();
        IwTArray<IwPolyEdge> edges = new(0x40);
        HashSet<IwPolyFace> visitedFaces = new();
        IwPolyEdge edge = null;
        IwPolyEdge edge2 = null;
        IwPolyFace stitchFace = pStartFace;
        // Pass 0 walks forward from pStartFace. Pass 1 walks backward, starting from the face on
        // the far side of the edge recorded at the start face.
        for (int num = 0; num < 2; num++)
        {
            if (num == 1)
            {
                // If pass 0 traced nothing, edge and edge2 were never set, so there is no face to
                // start pass 1 from.
                if (rTracedFaces.Size == 0)
                {
                    break;
                }
                // The lists are reversed before pass 1 so that pass 1 appends to the end that was
                // the start. After the final reversal, the list then runs from the pass-1 end to
                // the pass-0 end.
                rMinVerts.ReverseArray(0, rMinVerts.Size - 0);
                rMaxVerts.ReverseArray(0, rMaxVerts.Size - 0);
                if (eDirection == IwSrfParamType.UDir)
                {
                    IwPolyEdge radial = edge.Radial;
                    if (radial == null)
                    {
                        break;
                    }
                    stitchFace = radial.PolyFace;
                }
                else
                {
                    IwPolyEdge edge5 = edge2.Radial;
                    if (edge5 == null)
                    {
                        break;
                    }
                    stitchFace = edge5.PolyFace;
                }
            }
            bool flag = false;
            // Each pass of this loop handles one quad made of two faces. The loop only repeats
            // when a split edge was found and the next face exists.
            while (!flag)
            {
                flag = true;
                stitchFace.GetPolyEdges(edges);
                // Checked after GetPolyEdges, so edges is refreshed even when the trace stops
                // here.
                if (markedFaces.Contains(stitchFace) || visitedFaces.Contains(stitchFace))
                {
                    break;
                }
                // The start value of -1 marks the case where no manifold edge was seen. Any real
                // squared length is at least 0, so it replaces -1.
                double num2 = -1.0;
                int num3 = 0;
                for (int j = 0; j < edges.Size; j++)
                {
                    IwPolyEdge edge6 = edges[j];
                    if (edge6.IsManifold())
                    {
                        IwPolyVertex startVertex = edge6.StartVertex;
                        IwVector3d vector = edge6.GetOtherVertex(startVertex).Point - startVertex.Point;
                        double num6 = vector.LengthSquared();
                        if (num6 > num2)
                        {
                            num2 = num6;
                            num3 = j;
                        }
                    }
                }
                // No manifold edge means the face has no neighbour across any edge, so the strip
                // cannot continue.
                if (num2 < 0.0)
                {
                    break;
                }
                IwPolyEdge longestEdge = edges[num3];
                if (this.IsQuadSplittingEdge(longestEdge, out IwPolyEdge nextEdgeA, out IwPolyEdge edge5, out IwPolyEdge nextEdgeB, out IwPolyEdge edge8))
                {
                    // The edges that seed pass 1 come from the start face only. Later faces in
                    // pass 0 do not overwrite them.
                    if (stitchFace == pStartFace)
                    {
                        edge = edge8;
                        edge2 = nextEdgeA;
                    }
                    // IsQuadSplittingEdge returning true is taken to mean longestEdge has a radial
                    // partner. The face across it is the other half of the quad.
                    IwPolyFace item = longestEdge.Radial.PolyFace;
                    if (markedFaces.Contains(item) || visitedFaces.Contains(item))
                    {
                        break;
                    }
                    _ = visitedFaces.Add(stitchFace);
                    _ = visitedFaces.Add(item);
                    rTracedFaces.Add(stitchFace);
                    rTracedFaces.Add(item);
                    if (eDirection == IwSrfParamType.UDir)
                    {
                        // The first quad adds one extra min/max pair for its leading side. After
                        // that, each quad adds only its trailing side.
                        if (rMinVerts.Size == 0)
                        {
                            rMinVerts.Add(nextEdgeA.StartVertex);
                            rMaxVerts.Add(edge8.StartVertex);
                        }
                        // Pass 1 walks backward, so it takes the opposite side of the quad from
                        // the one pass 0 takes.
                        if (num == 1)
                        {
                            rMinVerts.Add(nextEdgeA.StartVertex);
                            rMaxVerts.Add(edge8.StartVertex);
                        }
                        else
                        {
                            rMinVerts.Add(edge5.StartVertex);
                            rMaxVerts.Add(nextEdgeB.StartVertex);
                        }
                        if (num == 0)
                        {
                            IwPolyEdge edge9 = edge5.Radial;
                            if (edge9 == null)
                            {
                                break;
                            }
                            stitchFace = edge9.PolyFace;
                        }
                        else
                        {
                            IwPolyEdge edge10 = edge8.Radial;
                            if (edge10 == null)
                            {
                                break;
                            }
                            stitchFace = edge10.PolyFace;
                        }
                    }
                    else
                    {
                        if (rMinVerts.Size == 0)
                        {
                            rMinVerts.Add(nextEdgeA.StartVertex);
                            rMaxVerts.Add(edge5.StartVertex);
                        }
                        if (num == 1)
                        {
                            rMinVerts.Add(nextEdgeA.StartVertex);
                            rMaxVerts.Add(edge5.StartVertex);
                        }
                        else
                        {
                            rMinVerts.Add(edge8.StartVertex);
                            rMaxVerts.Add(nextEdgeB.StartVertex);
                        }
                        if (num == 0)
                        {
                            IwPolyEdge edge11 = nextEdgeB.Radial;
                            if (edge11 == null)
                            {
                                break;
                            }
                            stitchFace = edge11.PolyFace;
                        }
                        else
                        {
                            IwPolyEdge edge12 = nextEdgeA.Radial;
                            if (edge12 == null)
                            {
                                break;
                            }
                            stitchFace = edge12.PolyFace;
                        }
                    }
                    flag = false;
                }
                else
                {
                    flag = true;
                }
            }
        }
        // Final reversal. With pass 1 this undoes the earlier reversal, and with pass 0 only it
        // sets the order in which callers receive the lists.
        if (rMinVerts.Size > 0)
        {
            rMinVerts.ReverseArray(0, rMinVerts.Size - 0);
            rMaxVerts.ReverseArray(0, rMaxVerts.Size - 0);
        }
    }

    /// <summary>
    /// Inserts the start vertex of pNewEdge into the grid. Its box is the vertex point widened by
    /// its own tolerance on both axes, so queries within that tolerance still find it.
    /// </summary>
    public static void AddEdgeStartVertexToVertexTree(IwPolyEdge pNewEdge, IwPolygonGrid2D pVertexGrid)
    {
        IwPolyVertex startVertex = pNewEdge.StartVertex;
        IwExtent2d pExtent = new(new IwVector2d(startVertex.Point));
        pExtent.ExpandAbsolute(startVertex.Tolerance, startVertex.Tolerance);
        pVertexGrid.AddObject(new IwSimple2DLineOrPoint(startVertex.Point, pNewEdge, startVertex.Tolerance), pExtent);
    }

    /// <summary>
    /// Gives the corner at p a score in windows, scores and sinValue, at slot p.UserIndex1. It also
    /// sets p.UniqueId to 0 so that ComputeAdvancedScores starts its staged checks again for this
    /// corner.
    /// </summary>
    private void ComputeInteriorAngleScores(IwPolyEdge p, IwVector3d normal, IwPolyVertex start, double[] scores, IwPolyEdge[] windows, double[] sinValue)
    {
        p.UniqueId = 0;
        int index = p.UserIndex1;
        windows[index] = null;
        IwPolyEdge pPolyEdge = p.CWPolyEdge;
        IwPolyEdge polyEdge2 = p.CCWPolyEdge;
        IwPolyVertex vertex = pPolyEdge.StartVertex;
        IwPolyVertex vertex2 = polyEdge2.StartVertex;
        _ = pPolyEdge.CWPolyEdge;
        double num2 = 0.0;
        if (!p.IsConvexCorner(normal, out double degreesValue, out double sinM))
        {
            // A non-convex corner gets the 999999 sentinel. This ranks it behind every real angle
            // score.
            num2 = 999999.0;
        }
        if (num2 != 999999.0)
        {
            if (p.StartVertex == start)
            {
                // The corner at the start vertex has 360 added, so it sorts after all ordinary
                // convex corners.
                degreesValue = 360.0 + degreesValue;
            }
            num2 += degreesValue;
        }
        // Angles within 20 degrees of a right angle snap to exactly 90. For example, 75 or 108
        // both score 90, so near-square corners tie and are then ordered by sinValue.
        if (Math.Abs((double)(num2 - 90.0)) < 20.0)
        {
            num2 = 90.0;
        }
        scores[index] = num2;
        sinValue[index] = sinM;
    }

    /// <summary>
    /// Removes the first occurrence of testVal by shifting the rest of the list left. If the value
    /// is not present, the array and Size are left unchanged.
    /// </summary>
    private void DeleteFromArray(int testVal, ref int Size, int[] arr)
    {
        for (int i = 0; i < Size; i++)
        {
            if (testVal == arr[i])
            {
                for (int num2 = i; num2 < (Size - 1); num2++)
                {
                    arr[num2] = arr[num2 + 1];
                }
                Size--;
                return;
            }
        }
    }

    /// <summary>
    /// Moves p's index to its new sorted position in sortedIndicies. The order is ascending by
    /// score, and on equal scores the higher sinValue comes later. The list never grows past
    /// sizeArrays, and entries pushed past the end are dropped.
    /// </summary>
    private void DeleteUnnecessary(IwPolyEdge p, double[] scores, double[] sinValue, ref int sizeList, int sizeArrays, int[] sortedIndicies)
    {
        int index = p.UserIndex1;
        this.DeleteFromArray(index, ref sizeList, sortedIndicies);
        if (sizeList == 0)
        {
            sortedIndicies[0] = index;
            sizeList = 1;
        }
        else
        {
            double num2 = scores[sortedIndicies[sizeList - 1]];
            int num3 = p.UserIndex1;
            double num4 = scores[num3];
            double num6 = sinValue[num3];
            // A score above the current last entry goes at the end, but only if there is room.
            if (num4 > num2)
            {
                if (sizeList < sizeArrays)
                {
                    sortedIndicies[sizeList++] = index;
                }
            }
            else
            {
                int num8 = 0;
                int num9 = 0;
                while (num9 < sizeList)
                {
                    int num10 = sortedIndicies[num9];
                    double num11 = scores[num10];
                    double num12 = sinValue[num10];
                    if (num4 > num11)
                    {
                        num8++;
                    }
                    else
                    {
                        // On equal scores, the new entry moves past entries whose sinValue is
                        // smaller.
                        if ((num4 != num11) || (num6 <= num12))
                        {
                            break;
                        }
                        num8++;
                    }
                    num9++;
                }
                if (num8 < sizeArrays)
                {
                    // Shifts the tail right by one to open slot num8. Writes at or past sizeArrays
                    // are skipped, which drops the last entry when the list is full.
                    for (int i = sizeList; i > num8; i--)
                    {
                        if (i < sizeArrays)
                        {
                            sortedIndicies[i] = sortedIndicies[i - 1];
                        }
                    }
                    sortedIndicies[num8] = index;
                    if (sizeList < sizeArrays)
                    {
                        sizeList += 1;
                    }
                }
            }
        }
        // Checks the list is still sorted ascending by score.
        for (int j = 1; j < sizeList; j++)
        {
            double num14 = scores[sortedIndicies[j - 1]];
            if (scores[sortedIndicies[j]] < num14)
            {
                IwAssert.Fails();
            }
        }
    }

    /// <summary>
    /// The product is element-wise, not a division. Callers pass an inverse scale, so the result is
    /// the point divided by the scale per axis.
    /// </summary>
    private IwVector3d EleDiv(IwVector3d vec1, IwVector3d vec2) => 
        new((vec1.x * vec2.x), (vec1.y * vec2.y), (vec1.z * vec2.z));

    /// <summary>
    /// Runs at most one further penalty stage per call, moving through the stages with
    /// pBestEdge.UniqueId 0, 1, 2 and 3. It returns true with newScore as soon as a stage changes
    /// the score, so the caller can re-sort and try again. It returns false once no stage applies.
    /// </summary>
    public bool ComputeAdvancedScores(IwPolyEdge pBestEdge, IwVector3d invScale, IwPolyFace pFace, IwTessSrfCache pTessCache, double lBestScore, IwPolygonGrid2D pVertexGrid, IwTArray<IwPolyEdge> sInsideVertices, out double newScore, out IwPolyEdge vertexClosestToCorner)
    {
        newScore = lBestScore;
        vertexClosestToCorner = null;
        double num = lBestScore;
        IwPolyEdge cWPolyEdge = pBestEdge.CWPolyEdge;
        IwPolyEdge cCWPolyEdge = pBestEdge.CCWPolyEdge;
        IwPolyVertex startVertex = cWPolyEdge.StartVertex;
        IwPolyVertex vertex3 = cCWPolyEdge.StartVertex;
        if (pBestEdge.UniqueId == 0)
        {
            pBestEdge.UniqueId = 1;
            int pHitCountOut = 0;
            this.CheckAgainstSurfaceCache(pTessCache, this.EleDiv(vertex3.Point, invScale), this.EleDiv(startVertex.Point, invScale), 1.1, true, out pHitCountOut);
            // Surface-cache hits along the closing segment add 1000 per hit. When the base score
            // is 20 or less, one hit is allowed, so only two or more hits are penalised.
            if ((pHitCountOut > 0) && (lBestScore > 20.0))
            {
                lBestScore += pHitCountOut * 1000;
            }
            else if (pHitCountOut > 1)
            {
                lBestScore += pHitCountOut * 1000;
            }
            if (lBestScore != num)
            {
                newScore = lBestScore;
                return true;
            }
        }
        if (pBestEdge.UniqueId == 1)
        {
            pBestEdge.UniqueId = 2;
            pFace.FindVerticesInTriangle2D(pBestEdge, cCWPolyEdge, cWPolyEdge, pVertexGrid, sInsideVertices, out bool bOnMaxEdgesOut, out IwPolyEdge closestVertexOnEdge);
            // Any face vertex inside the candidate triangle rules the corner out with the sentinel
            // score.
            if (sInsideVertices.Size > 0)
            {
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
            // Num is the score on entry, so earlier penalties in this same call do not count here.
            // The modulo strips the 1000-per-hit penalties, so only the base angle part must
            // exceed 149. For example, 2155 gives 155 and triggers the 3D convexity check, while
            // the sentinel 999999 is excluded.
            if (((num % 1000.0) > 149.0) && (num < 999999.0))
            {
                double num3;
                if (!this.Is3DConvexCorner(pBestEdge, invScale, out num3))
                {
                    newScore = lBestScore;
                    return true;
                }
            }
        }
        return false;
    }

    private void DrawFaceAndEdge(IwPolyFace pFace, IwTArray<double> faceAndEdge)
    {
        pFace.Draw();
        IwExtent3d box = default(IwExtent3d);
        pFace.CalculateBoundingBox(ref box);
        double num = box.DiagonalVector.Length();
        foreach (IwPolyEdge pPolyEdge in pFace.GetPolyEdges())
        {
            double num2 = faceAndEdge[pPolyEdge.UserIndex1];
            StringBuilder builder = new();
            builder.AppendFormat("{0}", num2);
            Gfx.DrawString(builder.ToString(), pPolyEdge.StartPoint, (num / 250.0));
        }
    }

    public int FindIndexGreaterThen(double testValue, IwTArray<IwLinearSortedEdge> sortedEdges)
    {
        // The search keeps sortedEdges[index] <= testValue+1e-6 < sortedEdges[num2] and returns
        // num2. It assumes m_sortValue is ascending and the array has at least one entry.
        testValue += 1E-06;
        int index = 0;
        int num2 = sortedEdges.Size - 1;
        while (true)
        {
            if ((num2 - index) < 2)
            {
                return num2;
            }
            int num3 = (index + num2) / 2;
            IwLinearSortedEdge edge = sortedEdges[num3];
            double num4 = edge.m_sortValue;
            if (testValue >= num4)
            {
                index = num3;
            }
            if (testValue < num4)
            {
                num2 = num3;
            }
        }
    }

    public int FindIndexLessThen(double testValue, IwTArray<IwLinearSortedEdge> sortedEdges)
    {
        // Mirror of FindIndexGreaterThen. It returns the lower bound, index, whose value is below
        // testValue-1e-6 if such an entry exists.
        testValue -= 1E-06;
        int index = 0;
        int num2 = sortedEdges.Size - 1;
        while (true)
        {
            if ((num2 - index) < 2)
            {
                return index;
            }
            int num3 = (index + num2) / 2;
            IwLinearSortedEdge edge = sortedEdges[num3];
            double num4 = edge.m_sortValue;
            if (testValue <= num4)
            {
                num2 = num3;
            }
            if (testValue > num4)
            {
                index = num3;
            }
        }
    }

    public void FindClosestPointsToCorners(IwPolyLoop loop, IwTArray<IwLinearSortedEdge> sortedInXVerts, IwTArray<IwLinearSortedEdge> sortedInYVerts, IwTArray<IwPolyEdge> loopEdgesFound, IwTArray<IwPolyEdge> faceEdgesFound)
    {
        loopEdgesFound.ReSet();
        faceEdgesFound.ReSet();
        IwTArray<IwPolyEdge> array = new();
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
                array.Add(pPolyEdgesOut[0]);
            }
            else
            {
                // Starts at 1, so the first loop edge is never tested as a corner. Only edges
                // turning more than 85 degrees from the previous edge count as corners.
                for (int i = 1; i < pPolyEdgesOut.Size; i++)
                {
                    IwPolyEdge item = pPolyEdgesOut[i];
                    IwPolyEdge cWPolyEdge = item.CWPolyEdge;
                    IwVector3d cCWVector = item.CCWVector;
                    if (cCWVector.AngleBetweenInDegrees(cWPolyEdge.CCWVector) > 85.0)
                    {
                        array.Add(item);
                    }
                }
            }
            IwTArray<IwPolyEdge> polyEdgesOut = new(0x100);
            loop.PolyFace.GetPolyEdges(polyEdgesOut);
            IwTArray<double> list3 = new();
            list3.SetSize(array.Size);
            for (int j = 0; j < list3.Size; j++)
            {
                list3[j] = 1.7976931348623158E+307;
            }
            IwTArray<IwPolyEdge> edges3 = new();
            edges3.SetSize(array.Size);
            foreach (IwPolyEdge edge in polyEdgesOut)
            {
                IwVector3d point1 = edge.StartPoint;
                // Vertices of the loop itself are skipped, so every match comes from another loop
                // of the same face.
                if (edge.PolyLoop != loop)
                {
                    for (int k = 0; k < array.Size; k++)
                    {
                        IwPolyEdge edge2 = array[k];
                        // Corners whose vertex is shared with the candidate face edge are not
                        // matched to themselves.
                        if (edge2.StartVertex != edge.StartVertex)
                        {
                            double num9 = list3[k];
                            IwVector3d startPoint = edge2.StartPoint;
                            double num10 = startPoint.DistanceBetween(point1);
                            if (num10 < num9)
                            {
                                list3[k] = num10;
                                edges3[k] = edge;
                            }
                        }
                    }
                }
            }
            // Corners with no candidate are left out, so the two output lists stay paired index by
            // index.
            for (int s = 0; s < edges3.Size; s++)
            {
                IwPolyEdge edge3 = edges3[s];
                if (edge3 != null)
                {
                    faceEdgesFound.Add(edge3);
                    loopEdgesFound.Add(array[s]);
                }
            }
        }
    }

    public void FindClosestPointsToMinMaxOfLoop(IwPolyLoop loop, IwTArray<IwLinearSortedEdge> sortedInXVerts, IwTArray<IwLinearSortedEdge> sortedInYVerts, IwTArray<IwPolyEdge> loopEdgesFound, IwTArray<IwPolyEdge> faceEdgesFound)
    {
        loopEdgesFound.ReSet();
        faceEdgesFound.ReSet();
        IwPolyEdge item = null;
        IwPolyEdge edge3 = null;
        IwPolyEdge edge4 = null;
        IwPolyEdge edge5 = null;
        IwTArray<IwPolyEdge> pPolyEdgesOut = new(0x100);
        loop.GetPolyEdges(pPolyEdgesOut);
        if (pPolyEdgesOut.Size == 0)
        {
            IwAssert.Fails();
        }
        else
        {
            IwPolyEdge edge7 = pPolyEdgesOut[0];
            edge5 = edge7;
            edge3 = edge7;
            edge4 = edge7;
            item = edge7;
            for (int i = 1; i < pPolyEdgesOut.Size; i++)
            {
                IwPolyEdge edgeB = pPolyEdgesOut[i];
                IwVector3d startPoint = edgeB.StartPoint;
                IwVector3d minXPoint = item.StartPoint;
                // Uses else-if, so an edge that sets a new minimum is not also tested for the
                // maximum. The first edge seeds all four extremes.
                if (startPoint.x < minXPoint.x)
                {
                    item = edgeB;
                }
                else if (startPoint.x > edge4.StartPoint.x)
                {
                    edge4 = edgeB;
                }
                if (startPoint.y < edge3.StartPoint.y)
                {
                    edge3 = edgeB;
                }
                else if (startPoint.y > edge5.StartPoint.y)
                {
                    edge5 = edgeB;
                }
            }
            IwTArray<IwPolyEdge> polyEdgesOut = new(0x100);
            loop.PolyFace.GetPolyEdges(polyEdgesOut);
            IwPolyEdge edge9 = null;
            IwPolyEdge edge10 = null;
            IwPolyEdge edge11 = null;
            IwPolyEdge edge12 = null;
            IwVector3d vectorNative = item.StartPoint;
            IwVector3d point2 = edge3.StartPoint;
            IwVector3d point3 = edge4.StartPoint;
            IwVector3d point4 = edge5.StartPoint;
            int index = this.FindIndexLessThen(vectorNative.x, sortedInXVerts);
            double num5 = 1.7976931348623158E+307;
            // Scans outward from the sorted position. It stops once the gap along the sort axis
            // alone is larger than the best full distance found so far, since no farther entry can
            // be closer.
            while (index >= 0)
            {
                IwLinearSortedEdge edge13 = sortedInXVerts[index];
                IwPolyEdge edge14 = edge13.m_edge;
                if ((vectorNative.x - edge13.m_sortValue) > num5)
                {
                    break;
                }
                index--;
                IwVector3d startPoint = edge14.StartPoint;
                double num11 = startPoint.DistanceBetween(vectorNative);
                if (num11 < num5)
                {
                    num5 = num11;
                    edge9 = edge13.m_edge;
                }
            }
            index = this.FindIndexLessThen(point2.y, sortedInYVerts);
            num5 = 1.7976931348623158E+307;
            while (index >= 0)
            {
                IwLinearSortedEdge edge16 = sortedInYVerts[index];
                IwPolyEdge edge17 = edge16.m_edge;
                if ((point2.y - edge16.m_sortValue) > num5)
                {
                    break;
                }
                index--;
                IwVector3d startPoint = edge17.StartPoint;
                double num11 = startPoint.DistanceBetween(point2);
                if (num11 < num5)
                {
                    num5 = num11;
                    edge10 = edge16.m_edge;
                }
            }
            index = this.FindIndexGreaterThen(point3.x, sortedInXVerts);
            num5 = 1.7976931348623158E+307;
            while (index < sortedInXVerts.Size)
            {
                IwLinearSortedEdge edge18 = sortedInXVerts[index];
                IwPolyEdge edge19 = edge18.m_edge;
                if ((edge18.m_sortValue - point3.x) > num5)
                {
                    break;
                }
                index++;
                IwVector3d startPoint = edge19.StartPoint;
                double num11 = startPoint.DistanceBetween(point3);
                if (num11 < num5)
                {
                    num5 = num11;
                    edge11 = edge18.m_edge;
                }
            }
            index = this.FindIndexGreaterThen(point4.y, sortedInYVerts);
            num5 = 1.7976931348623158E+307;
            while (index < sortedInYVerts.Size)
            {
                IwLinearSortedEdge edge20 = sortedInYVerts[index];
                IwPolyEdge edge21 = edge20.m_edge;
                if ((edge20.m_sortValue - point4.y) > num5)
                {
                    break;
                }
                index++;
                IwVector3d startPoint = edge21.StartPoint;
                double num11 = startPoint.DistanceBetween(point4);
                if (num11 < num5)
                {
                    num5 = num11;
                    edge12 = edge20.m_edge;
                }
            }
            // Output pairs are added in the order minX, maxX, minY, maxY. Extremes with no match
            // are skipped, and lists stay paired.
            if (edge9 != null)
            {
                loopEdgesFound.Add(item);
                faceEdgesFound.Add(edge9);
            }
            if (edge11 != null)
            {
                loopEdgesFound.Add(edge4);
                faceEdgesFound.Add(edge11);
            }
            if (edge10 != null)
            {
                loopEdgesFound.Add(edge3);
                faceEdgesFound.Add(edge10);
            }
            if (edge12 != null)
            {
                loopEdgesFound.Add(edge5);
                faceEdgesFound.Add(edge12);
            }
        }
    }

    /// <summary>
    /// Groups edges into closed CCW cycles, and each cycle becomes one new face in the shell of
    /// oldFace. Every cycle must close back on its first edge, or the inner walk will not end.
    /// oldFace is disposed at the end.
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
            while (enumerator.MoveNext())
            {
                IwPolyEdge arrayOutside = enumerator.Current;
                if (!set.Contains(arrayOutside))
                {
                    IwTArray<IwPolyEdge> item = new()
                    {
                        arrayOutside
                    };
                    _ = set.Add(arrayOutside);
                    IwPolyEdge cCWPolyEdge = arrayOutside;
                    while (cCWPolyEdge.CCWPolyEdge != arrayOutside)
                    {
                        cCWPolyEdge = cCWPolyEdge.CCWPolyEdge;
                        item.Add(cCWPolyEdge);
                        _ = set.Add(cCWPolyEdge);
                    }
                    newFaceArrayList.Add(item);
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
        // Edges are removed from their old loops only after every cycle is collected, because the
        // collection walks CCWPolyEdge links.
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
        foreach (IwTArray<IwPolyEdge> edge2 in newFaceArrayList)
        {
            IwPolyFace face2 = new(polyBrep.Tolerance, null, null, polyShell);
            face2.SetOriginalFace(oldFace.GetOriginalFace());
            IwPolyLoop loop = new(face2);
            foreach (IwPolyEdge edge3 in edge2)
            {
                loop.PostInsert(edge3);
            }
            newFaceList.Add(face2);
        }
        foreach (IwPolyLoop loop2 in oldFace.GetPolyLoops())
        {
            // The old loops are cleared before disposal so that disposing oldFace leaves the moved
            // edges alone.
            if (loop2.ListHead != null)
            {
                loop2.ListHead = null;
                loop2.ListCount = 0;
            }
        }
        oldFace.Dispose();
        newFaceArrayList.DisposeContents<IwTArray<IwPolyEdge>>();
    }

    /// <summary>
    /// Reports whether the segment crosses any segment already in the grid. The grid is queried
    /// only with the segment's bounding box.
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
    /// Fires axis-aligned rays in +X, -X, +Y and -Y, in that order. The results of all four are
    /// collected into the same output lists.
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
