/*
 * Fits B-spline surfaces over a four-sided traced area of Exec.OrigPoly. The area's faces are
 * copied into SubsetBrep, reshaped toward a grid of quads and smoothed against Exec.Mesh, then
 * read row by row into a point grid that a surface is fitted through. Neighbouring areas are
 * reached through the mate links of boundary sub-edges, so BuildSubEdges must run before GetRings
 * or DrawSubsetsOfRings. BoundaryEdges is read as four sides, where 0/2 and 1/3 are opposite pairs
 * sharing one ratio flag. CreateSubsetBrep must run before any method that dereferences
 * SubsetBrep; it also fills OrigToSubsetRel, which CreateApproximatingSurface uses to find the
 * subset copy of a corner vertex.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications;

internal partial class IwTracedArea : IwAObject
{
    /// <summary>
    /// Collects two families of poly edge strings by calling Exec.ExtractDirectionalPolyEdges
    /// twice. The first call starts at the first poly edge of BoundaryEdges[0] with the flag false;
    /// the second starts at that edge's CW neighbour with the flag true. The same visited sets go
    /// to both calls. The first failing status is returned unchanged. On success the first family
    /// is reversed in place.
    /// </summary>
    internal IwStatus GetSurfaceEdges(HashSet<IwPolyFace> nonQuadFaces,
        IwTArray<IwTArray<IwPolyEdge>> polyLines1,
        IwTArray<IwOrientationType> polyLineOrients1,
        IwTArray<IwTArray<IwPolyEdge>> polyLines2,
        IwTArray<IwOrientationType> polyLineOrients2)
    {
        IwTArray<IwPolyFace> facesInArea = new(FacesInArea);
        HashSet<IwPolyFace> areaHashSet = [];

        foreach (IwPolyFace face in facesInArea)
        { areaHashSet.Add(face); }

        IwTArray<IwPolyEdge> polyEdges = [];
        IwTArray<IwPolyEdge> polyEdgesInArea = [];
        // Holds both faces and poly edges, hence object. The area faces, all of their edges and
        // the radial partner of each edge are seeded as visited before extraction.
        HashSet<object> visitedPolyEdges = [];

        Exec.OrigPoly.NewMark();

        foreach (IwPolyFace face in facesInArea)
        {
            visitedPolyEdges.Add(face);
            face.GetPolyEdges(polyEdges);
            polyEdgesInArea.Append(polyEdges);
        }

        foreach (IwPolyEdge polyEdge in polyEdgesInArea)
        {
            visitedPolyEdges.Add(polyEdge);

            // Radial partners lie in neighbouring faces, so this counts both sides of every area
            // edge as visited.
            if (polyEdge.Radial != null && !visitedPolyEdges.Contains(polyEdge.Radial))
            { visitedPolyEdges.Add(polyEdge.Radial); }
        }

        HashSet<IwPolyVertex> visitedPolyVertices = [];

        // Seeds the start vertex of each side's first poly edge.
        foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
        {
            visitedPolyVertices.Add(boundaryEdge.Edges.FirstElement.StartVertex);
        }

        // BoundaryEdges and its first side must be non-empty; this edge anchors both extractions.
        IwPolyEdge? polyEdgeStart = BoundaryEdges[0].Edges.FirstElement;
        IwStatus iwStatus = Exec.ExtractDirectionalPolyEdges(nonQuadFaces, false, areaHashSet, polyEdgeStart, visitedPolyEdges, visitedPolyVertices, polyLines1, polyLineOrients1);

        if (iwStatus != IwStatus.Success)
        {
            IwAssert.Message("GetSurfaceEdges Failure");
            return iwStatus;
        }

        iwStatus = Exec.ExtractDirectionalPolyEdges(nonQuadFaces, true, areaHashSet,
        polyEdgeStart.CWPolyEdge, visitedPolyEdges, visitedPolyVertices, polyLines2, polyLineOrients2);

        if (iwStatus != IwStatus.Success)
        {
            IwAssert.Message("GetSurfaceEdges Failure");
            return iwStatus;
        }

        // Strings and orientations are reversed together, so index i still pairs a string with its
        // orientation.
        polyLines1.ReverseArray();
        polyLineOrients1.ReverseArray();
        return IwStatus.Success;
    }

    /// <summary>
    /// Draws this area and every area within numRings mate steps in black. Each area uses its
    /// subset brep's edges where one exists and its own Draw(1) otherwise, and Gfx.Show(false) is
    /// called at the end.
    /// </summary>
    internal void DrawSubsetsOfRings(int numRings)
    {
        Gfx.Black();
        HashSet<IwTracedArea> ringedAreas = GetRings(numRings);

        foreach (IwTracedArea quadArea in ringedAreas)
        {
            if (quadArea.SubsetBrep != null)
            { quadArea.SubsetBrep.DrawEdges(); }
            else
            { quadArea.Draw(1); }
        }
        Gfx.Show(false);
    }

    /// <summary>
    /// Rebuilds the sub-edges of each side; GetRings and both sub-edge adjusters iterate those
    /// lists.
    /// </summary>
    internal void BuildSubEdges()
    {
        foreach(IwBoundaryEdge boundaryEdge in BoundaryEdges)
        {
            boundaryEdge.BuildSubEdges();
        }
    }

    /// <summary>
    /// Decides whether a side and its opposite side differ too much in edge count. The test is
    /// symmetric in the two counts, so it gives the same answer from either side.
    /// </summary>
    private bool DoesBoundaryEdgeHaveGoodRatio(IwBoundaryEdge be)
    {
        IwBoundaryEdge boundaryEdge = be;

        int firstNumEdges = boundaryEdge.Edges.Size;
        int oppositeNumEdges = boundaryEdge.OppositeBoundaryEdge.Edges.Size;
        int difference = Math.Abs(firstNumEdges - oppositeNumEdges);
        // If both sides have zero edges, the sum is 0 and the ratio is NaN; both comparisons below
        // are then false, so the result is true.
        double numberSum = firstNumEdges + oppositeNumEdges;
        double differenceRatio = (1 * difference) / numberSum;

        // A large gap both absolute and relative fails: 10 against 4 gives a difference of 6 and a
        // ratio of 6/14 ≈ 0.43, so false.
        if ((difference > 3) && (differenceRatio > 0.3))
        { return false; }

        // Short sides are judged on the ratio alone: 2 against 1 gives 1/3 ≈ 0.33, so false. By
        // contrast, 8 against 5 passes both tests with a difference of 3 and a ratio of 3/13 ≈
        // 0.23.
        if ((Math.Min(firstNumEdges, oppositeNumEdges) <= 3) && (differenceRatio > 0.3))
        { return false; }

        return true;
    }

    /// <summary>
    /// Reads only sides 0 and 1, because SetGoodRatioFlags copies their flags onto sides 2 and 3.
    /// The flags are only current if SetGoodRatioFlags ran first.
    /// </summary>
    internal bool HasGoodEdgeRatios()
    {
        if (BoundaryEdges[0].HasGoodRatio && BoundaryEdges[1].HasGoodRatio)
        { return true; }

        return false;
    }

    /// <summary>
    /// Evaluates each opposite pair once, from sides 0 and 1, and mirrors the flag onto sides 2 and
    /// 3.
    /// </summary>
    internal void SetGoodRatioFlags()
    {
        BoundaryEdges[0].HasGoodRatio = DoesBoundaryEdgeHaveGoodRatio(BoundaryEdges[0]);
        BoundaryEdges[2].HasGoodRatio = BoundaryEdges[0].HasGoodRatio;

        BoundaryEdges[1].HasGoodRatio = DoesBoundaryEdgeHaveGoodRatio(BoundaryEdges[1]);
        BoundaryEdges[3].HasGoodRatio = BoundaryEdges[1].HasGoodRatio;
    }

    /// <summary>
    /// Breadth-first walk over areas. Ring 0 is this area, and each pass adds the areas across the
    /// mate sub-edges of the previous ring's sides. ringAreas is also the visited set, so each area
    /// enters once, in the first ring that reaches it. numRings 0 returns only this area, and once
    /// a ring comes back empty the later passes add nothing.
    /// </summary>
    internal HashSet<IwTracedArea> GetRings(int numRings)
    {
        HashSet<IwTracedArea> ringAreas = [];
        ringAreas.Add(this);

        IwTArray<IwTracedArea> currentAreas = [];
        IwTArray<IwTracedArea> nextRing = [];
        currentAreas.Add(this);

        for (int ringNum = 0; ringNum < numRings; ringNum++)
        {
            nextRing.ReSet();

            for (int areaNum = 0; areaNum < currentAreas.Size; areaNum++)
            {
                IwTracedArea area = currentAreas[areaNum];

                foreach(IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                {
                    foreach (IwSubBoundaryEdge subBoundaryEdge in boundaryEdge.SubEdges)
                    {
                        if (subBoundaryEdge.MateSubEdge != null)
                        {
                            IwTracedArea ringArea = subBoundaryEdge.MateSubEdge.BoundaryEdge.Area;

                            if (!ringAreas.Contains(ringArea))
                            {
                                ringAreas.Add(ringArea);
                                nextRing.Add(ringArea);
                            }
                        }
                    }
                }
            }
            // The ring just found becomes the frontier for the next pass.
            currentAreas.ReSet();
            currentAreas.Append(nextRing);
        }
        return ringAreas;
    }

    /// <summary>
    /// Only draws this area and the two rings around it; no brep is changed.
    /// </summary>
    internal void ExtendSubSetBrep()
    {
        DrawSubsetsOfRings(2);
        return;
    }

    /// <summary>
    /// Rebuilds each side's curve, then resizes every sub-edge to about its length divided by
    /// Exec.QuadSize. Adding 0.5 before rounding makes most non-integer ratios round up: 2.3
    /// becomes 2.8, which rounds to 3. Exact integers land on a midpoint, which Math.Round resolves
    /// to even: ratio 1 gives 1.5 → 2, and ratio 2 gives 2.5 → 2.
    /// </summary>
    internal void AdjustSubEdgesToQuadSize()
    {
        foreach(IwBoundaryEdge boundaryEdge in BoundaryEdges)
        {
            boundaryEdge.CreateBoundaryEdgeCurve();

            foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
            {
                double curveLength = 0.0;

                foreach (IwPolyEdge polyEdge in subEdge.Edges)
                { curveLength += polyEdge.Length(); }

                int numSegments = (int)Math.Round(0.5 + (curveLength / Exec.QuadSize));

                // A side made of a single sub-edge gets two segments instead of one.
                if ((boundaryEdge.SubEdges.Size == 1) && (numSegments == 1))
                { numSegments = 2; }

                subEdge.AdjustToDesiredEdgeCount(numSegments);
            }
        }
    }

    /// <summary>
    /// Applies the NewEdgeCount already stored on each sub-edge, rather than deriving a count from
    /// length.
    /// </summary>
    internal void AdjustSubEdgesToNewCount()
    {
        foreach(IwBoundaryEdge boundaryEdge in BoundaryEdges)
        {
            foreach(IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
            {
                subEdge.AdjustToDesiredEdgeCount(subEdge.NewEdgeCount);
            }
        }
    }

    /// <summary>
    /// Walks along a boundary from startEdge, forward or backward, until a vertex has exactly one
    /// starting poly edge. A count of 2 continues the walk; any other count asserts and returns
    /// null. The returned list starts with startEdge and follows the walk order.
    /// </summary>
    private IwTArray<IwPolyEdge>? TraverseToNextCorner(IwPolyEdge startEdge, bool reverseTraversal)
    {
        IwTArray<IwPolyEdge> startPolyEdges = [];
        IwTArray<IwPolyEdge> traversedPolyEdges = [];

        if (!reverseTraversal)
        {
            traversedPolyEdges.Add(startEdge);

            while(true)
            {
                IwPolyEdge currentPolyEdge = traversedPolyEdges.LastElement;
                currentPolyEdge.EndVertex.GetStartingPolyEdges(startPolyEdges);

                if (startPolyEdges.Size == 1)
                { break; }

                if (startPolyEdges.Size != 2)
                {
                    IwAssert.Fails();
                    return null;
                }

                // CCW, then Radial into the neighbouring face, then CCW again gives the edge in
                // that face that starts at the current end vertex.
                IwPolyEdge nextEdge = currentPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                traversedPolyEdges.Add(nextEdge);
            }
        }

        if (reverseTraversal)
        {
            traversedPolyEdges.Add(startEdge);

            while(true)
            {
                IwPolyEdge currentPolyEdge = traversedPolyEdges.LastElement;
                currentPolyEdge.StartVertex.GetStartingPolyEdges(startPolyEdges);

                if (startPolyEdges.Size == 1)
                { break; }

                if (startPolyEdges.Size != 2)
                {
                    IwAssert.Fails();
                    return null;
                }

                // Mirror of the forward step: CW, Radial, CW gives the neighbouring face's edge
                // that ends at the current start vertex, so the list runs backwards.
                IwPolyEdge nextEdge = currentPolyEdge.CWPolyEdge.Radial.CWPolyEdge;
                traversedPolyEdges.Add(nextEdge);
            }
        }

        return traversedPolyEdges;
    }

    /// <summary>
    /// Walks backwards the same way as the reverse branch of TraverseToNextCorner, with stop rules
    /// that depend on topRow. When topRow is true, a count of 1 stops the walk and 2 continues.
    /// When it is false, 2 stops and 4 continues. Any other count returns null without asserting.
    /// </summary>
    private IwTArray<IwPolyEdge>? TraverseToOtherSide(IwPolyEdge startEdge, bool topRow)
    {
        IwTArray<IwPolyEdge> startPolyEdges = [];
        IwTArray<IwPolyEdge> traversedPolyEdges = [];

        traversedPolyEdges.Add(startEdge);

        while(true)
        {
            IwPolyEdge currentPolyEdge = traversedPolyEdges.LastElement;
            currentPolyEdge.StartVertex.GetStartingPolyEdges(startPolyEdges);

            if (topRow)
            {
                if (startPolyEdges.Size == 1)
                { break; }

                if (startPolyEdges.Size != 2)
                { return null; }
            }
            else //bottom Row
            {
                if (startPolyEdges.Size == 2)
                { break; }

                if (startPolyEdges.Size != 4)
                { return null; }
            }

            IwPolyEdge nextEdge = currentPolyEdge.CWPolyEdge.Radial.CWPolyEdge;
            traversedPolyEdges.Add(nextEdge);
        }
        return traversedPolyEdges;
    }

    /// <summary>
    /// Writes n+1 points into row rowNum for a row of n edges, so ctrlPoints needs at least
    /// row.Size + 1 columns. In a reversed row each edge ends where the previous one started, so
    /// the end points followed by the last start point are consecutive grid points.
    /// </summary>
    internal void ExtractPolyEdgeRowToControlPoints(IwTArray<IwPolyEdge> row, int rowNum, IwVector3d[,] ctrlPoints, bool reverseEdges)
    {
        if (!reverseEdges)
        {
            for (int i = 0; i < row.Size; i++)
            { ctrlPoints[rowNum, i] = row[i].StartPoint; }

            ctrlPoints[rowNum, row.Size] = row.LastElement.EndPoint;
        }
        else
        {
            for (int i = 0; i < row.Size; i++)
            { ctrlPoints[rowNum, i] = row[i].EndPoint; }

            ctrlPoints[rowNum, row.Size] = row.LastElement.StartPoint;
        }
    }

    /// <summary>
    /// Reads a quad grid into a point array from a corner that has exactly one starting edge. The
    /// top row is walked forward from that edge. The left column is walked backward from its CW
    /// neighbour, the edge ending at the corner.
    /// </summary>
    internal IwVector3d[,]? ExtractControlPointsFromQuadMesh(IwPolyVertex startCorner)
    {
        IwTArray<IwPolyEdge> startPolyEdges = [];
        startCorner.GetStartingPolyEdges(startPolyEdges);

        if (startPolyEdges.Size != 1)
        {
            IwAssert.Fails();
            return null;
        }

        IwPolyEdge startingEdge = startPolyEdges.FirstElement;

        IwTArray<IwPolyEdge>? topRow = TraverseToNextCorner(startingEdge, false);
        IwTArray<IwPolyEdge>? leftCol = TraverseToNextCorner(startingEdge.CWPolyEdge, true);

        if (topRow == null || leftCol == null)
        { return null; }

        // Example: a top row of 3 edges and a left column of 2 give a 3 by 4 grid.
        IwVector3d[,] result = new IwVector3d[leftCol.Size + 1, topRow.Size + 1];

        ExtractPolyEdgeRowToControlPoints(topRow, 0, result, false);

        // Row i+1 starts at the CW neighbour of the i-th left-column edge. Inner rows use the
        // interior stop rules, and the final row uses the topRow rules. A row whose walk returns
        // null is left unwritten, and the grid is still returned.
        for (int i = 0; i < leftCol.Size; i++)
        {
            IwPolyEdge polyEdge = leftCol[i].CWPolyEdge;

            if (i < leftCol.Size - 1)
            {
                IwTArray<IwPolyEdge>? nextRow = TraverseToOtherSide(polyEdge, false);
                if (nextRow != null)
                { ExtractPolyEdgeRowToControlPoints(nextRow, i+1, result, true); }
            }
            else
            {
                IwTArray<IwPolyEdge>? nextRow = TraverseToOtherSide(polyEdge, true);

                if (nextRow != null)
                {
                    ExtractPolyEdgeRowToControlPoints(nextRow, i + 1, result, true);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Edits SubsetBrep so its boundary suits grid extraction; it needs CreateSubsetBrep first.
    /// </summary>
    internal void MakeSubsetCompliantForApproximatingSurface()
    {
        foreach (IwPolyEdge laminaEdge in SubsetBrep!.GetLaminaEdges())
        {
            int valence = laminaEdge.StartVertex.ComputeValence();

            // At a lamina vertex of valence 4, otherSideEdge is the neighbouring face's edge that
            // starts at this vertex, and otherOtherSideEdge is its CW edge, which ends there. If
            // that face is a quad, it is split between otherSideEdge and its opposite edge. Then
            // both edges that meet at the vertex are removed. A non-quad face asserts instead.
            if (valence == 4)
            {
                IwPolyEdge otherSideEdge = laminaEdge.CWPolyEdge.Radial;
                IwPolyEdge otherOtherSideEdge = otherSideEdge.CWPolyEdge;

                if (otherSideEdge.PolyFace.GetNumberOfPolyEdges() == 4)
                {
                    otherSideEdge.PolyFace.MakeManifoldEdge(otherSideEdge, otherSideEdge.CCWPolyEdge.CCWPolyEdge,
                    false, out IwPolyEdge birth, out IwPolyLoop outboundLoop, out IwPolyFace childFace, false);

                    IwTArray<IwPolyEdge> temp = [];
                    temp.Add(otherSideEdge);
                    temp.Add(otherOtherSideEdge);
                    SubsetBrep.RemoveEdges(temp);
                }
                else
                { IwAssert.Fails(); }
            }

            // At a valence-2 lamina vertex on a five-sided face, a lamina edge whose positive CCW
            // angle exceeds 150 degrees is squeezed toward its end vertex.
            if (valence == 2 && laminaEdge.PolyFace.GetNumberOfPolyEdges() == 5
                && laminaEdge.CalculatePositiveCCWAngleDeg() > 150.0)
            {
                SubsetBrep.SqueezeEdge(laminaEdge, laminaEdge.EndVertex, false, true);
            }
        }
    }

    /// <summary>
    /// Passes only the lamina vertices of subset to DropVertexPointsToMesh with Exec.Mesh.
    /// </summary>
    internal void DropLaminaVertsToMesh(IwPolyBrep subset)
    {
        IwTArray<IwPolyVertex> vertices = subset.GetPolyVertices();
        IwTArray<IwPolyVertex> laminaVerts = [];

        foreach (IwPolyVertex vertex in vertices)
        { if (vertex.IsLaminaVertex()) { laminaVerts.Add(vertex); } }

        subset.DropVertexPointsToMesh(Exec.Mesh, laminaVerts, true);
    }

    /// <summary>
    /// Grows subset outward by numberOfRings strips along its sides, working from its corners. Each
    /// pass splits the faces along every side, pushes the boundary out, smooths it and evens out
    /// valence-3 boundary vertices. Lamina vertices are dropped to the mesh before and after all
    /// passes.
    /// </summary>
    internal void ExpandSubsetForApproximatingSurface(IwPolyBrep subset, int numberOfRings)
    {
        IwTArray<IwPolyEdge> polyEdges = [];
        double totalLaminaLength = 0.0;

        IwTArray<IwPolyEdge> edges = subset.GetPolyEdges();

        foreach (IwPolyEdge polyEdge in edges)
        { totalLaminaLength += polyEdge.Length(); }

        // Average length over all edges, not only lamina edges; it sets the outward step per ring.
        // Example: edges summing to 12.0 over 8 edges give 1.5.
        double avgDiameter = totalLaminaLength / edges.Size;

        DropLaminaVertsToMesh(subset);

        for (int ringNum = 0; ringNum < numberOfRings; ringNum++)
        {
            // Corners are the lamina vertices with at most one starting edge, found afresh each
            // pass because the previous pass changed the brep.
            IwTArray<IwPolyEdge> cornersStartPolyEdges = [];
            IwTArray<IwPolyVertex> vertices = subset.GetPolyVertices();
            IwTArray<IwPolyVertex> laminaVertices = [];

            foreach (IwPolyVertex polyVertex in vertices)
            {
                if (polyVertex.IsLaminaVertex())
                {
                    laminaVertices.Add(polyVertex);
                    polyVertex.GetStartingPolyEdges(polyEdges);

                    if (polyEdges.Size <= 1)
                    { cornersStartPolyEdges.Add(polyEdges.FirstElement); }
                }
            }

            foreach (IwPolyEdge startEdge in cornersStartPolyEdges)
            {
                IwTArray<IwPolyEdge>? polyEdgeLoop = TraverseToNextCorner(startEdge, false);

                if (polyEdgeLoop == null)
                { continue; }

                // otherSide is the face edge ending at the corner. It is split first, so the
                // corner also gets a new vertex.
                IwPolyEdge otherSide = polyEdgeLoop.FirstElement.CWPolyEdge;

                subset.MakeVertexSplitPolyEdge(otherSide, otherSide.Evaluate(0.5),
                    out IwPolyEdge newEdge, out IwPolyVertex newVertex);

                // For each side edge, the next face edge (CCW) is split at its midpoint. A
                // manifold edge then joins the edge before polyEdge to the edge two steps after
                // it, dividing each side face.
                foreach (IwPolyEdge polyEdge in polyEdgeLoop)
                {
                    IwPolyEdge CCWEdge = polyEdge.CCWPolyEdge;

                    subset.MakeVertexSplitPolyEdge(CCWEdge, CCWEdge.Evaluate(0.5),
                        null, out IwPolyEdge newBirth, out IwPolyVertex newOut);

                    CCWEdge.PolyFace.MakeManifoldEdge(polyEdge.CWPolyEdge, polyEdge.CCWPolyEdge.CCWPolyEdge, false,
                    out IwPolyEdge birth, out IwPolyLoop outBoundLoop, out IwPolyFace childFace, false);

                }

                IwPolyEdge cornerEdge = polyEdgeLoop.FirstElement;

                // Vertices on the inner line take the old boundary positions. Each boundary vertex
                // then moves by avgDiameter along the unit CWVector of the CCW edge, so each side
                // grows by about one average edge length per ring.
                IwVector3d offset = cornerEdge.CCWPolyEdge.CWVector;
                offset.Unitize();
                offset *= avgDiameter;

                cornerEdge.CWPolyEdge.StartVertex.Point = cornerEdge.StartPoint;
                cornerEdge.StartVertex.Point = cornerEdge.StartPoint + offset;

                foreach (IwPolyEdge polyEdge in polyEdgeLoop)
                {
                    IwVector3d offset2 = polyEdge.CCWPolyEdge.CWVector;
                    offset2.Unitize();
                    offset2 *= avgDiameter;

                    polyEdge.CCWPolyEdge.EndVertex.Point = polyEdge.EndPoint;
                    polyEdge.EndVertex.Point = polyEdge.EndPoint + offset2;
                }
            }

            IwTArray<IwPolyVertex> laminaVertices2 = [];

            foreach (IwPolyVertex polyVertex in subset.GetPolyVertices())
            {
                if(polyVertex.IsLaminaVertex())
                { laminaVertices2.Add(polyVertex); }
            }
            // Smooths the lamina vertices of the grown subset against Exec.Mesh, with the
            // arguments 4 and 0.5.
            subset.SmoothVertices(laminaVertices2, null, 4, 0.5, Exec.Mesh);

            // At valence-3 lamina vertices, this lamina edge is compared with the lamina edge
            // across the neighbouring face. The vertex moves to the midpoint of their far
            // endpoints if their CCW vectors are more than 90 degrees apart (negative dot
            // product). It also moves if one edge is over five times as long as the other, for
            // example 6.0 against 1.0.
            foreach (IwPolyEdge polyEdge in subset.GetLaminaEdges())
            {
                if(polyEdge.StartVertex.ComputeValence() == 3)
                {
                    IwPolyEdge nextSide = polyEdge.CWPolyEdge.Radial.CWPolyEdge;

                    if(nextSide.IsLamina())
                    {
                        double angleSum = polyEdge.CCWVector.Dot(nextSide.CCWVector);

                        if(angleSum < 0.0)
                        { polyEdge.StartVertex.Point = (polyEdge.EndPoint + nextSide.StartPoint)/2; }
                        else if(polyEdge.Length() > 5*nextSide.Length() ||
                        5*polyEdge.Length() < nextSide.Length())
                        { polyEdge.StartVertex.Point = (polyEdge.EndPoint + nextSide.StartPoint)/2; }
                    }
                    else
                    { IwAssert.Fails(); }
                }
            }
        }

        // Puts lamina vertices moved by smoothing and the midpoint fixes back onto the mesh.
        DropLaminaVertsToMesh(subset);
    }

    /// <summary>
    /// Replaces SubsetBrep with a copy of the area's faces, optionally grown by rings of
    /// neighbouring faces. The previous brep is disposed first.
    /// </summary>
    internal void CreateSubsetBrep(int rings = 0)
    {
        Dictionary<object,object> originalToSubset = [];
        Dictionary<object,object> subsetToOriginal = [];

        if (SubsetBrep != null)
        { SubsetBrep.Dispose(); }

        SubsetBrep = new  IwPolyBrep(Exec.OrigPoly.Tolerance);

        if (rings == 0)
        { SubsetBrep.CopyFacesFrom(Exec.OrigPoly, FacesInArea, false, false, originalToSubset, subsetToOriginal); }
        else //(rings != 0)
        {
            IwTArray<IwPolyFace> currentFaces = new IwTArray<IwPolyFace>(FacesInArea);
            IwTArray<IwPolyFace> addedFaces = IwPolyBrep.RingExpandFaceGroup(SubsetBrep, currentFaces, rings, null, true);

            // The area faces are appended to the expansion result so that both sets are copied.
            addedFaces.Append(currentFaces);

            SubsetBrep.CopyFacesFrom(Exec.OrigPoly, addedFaces, false, false, originalToSubset, subsetToOriginal);
        }

        // Only subset-to-original pairs are related. CreateApproximatingSurface later indexes
        // OrigToSubsetRel with an original vertex to get its subset copy.
        foreach (KeyValuePair<object,object> pair in subsetToOriginal)
        { OrigToSubsetRel.RelatePair(pair.Key, pair.Value); }

    }

    /// <summary>
    /// Applies only to four-sided areas. It builds a subset brep and makes it compliant, flattens
    /// T-vertex edges and fills faces of five or more sides. It then smooths all vertices, extracts
    /// a point grid from the corner and interpolates it.
    /// </summary>
    internal void CreateApproximatingSurface()
    {
        if (TypeOfArea == AreaType.FourSided)
        {
            CreateSubsetBrep(0);
            MakeSubsetCompliantForApproximatingSurface();

            Exec.TracerExec.FlattenTVertexEdges(SubsetBrep!);
            IwPolyVertex? polyVertex = BoundaryEdges[0].Edges.FirstElement.StartVertex;
            IwPolyVertex? startingCorner = null;

            // If no subset vertex is related to this corner, startingCorner stays null and no
            // surface is fitted.
            if (OrigToSubsetRel[polyVertex] is IwPolyVertex corner)
            { startingCorner = corner; }

            bool result;

            bool fillFailure;

            // Repeats passes over faces with more than four edges until a pass in which no fill
            // call reports true.
            do
            {
                fillFailure = false;

                foreach (IwPolyFace face in SubsetBrep!.GetPolyFaces())
                {
                    if (face.GetNumberOfPolyEdges() > 4)
                    {
                        Exec.TracerExec.FillInFiveSidedOrMoreSquareFace(face, out result);

                        if (result)
                        { fillFailure = true; }
                    }
                }
            } while (fillFailure);

            HashSet<IwPolyVertex> vertices = IwPolyBrep.GetVerticesOfFaces(SubsetBrep!.GetPolyFaces());

            IwTArray<IwPolyVertex> vertices1 = [];

            foreach(IwPolyVertex vertex in vertices)
            { vertices1.Add(vertex); }

            SubsetBrep.SmoothVertices(vertices1, null, 4, 0.5, Exec.Mesh);

            IwVector3d[,]? ctrlPoints = startingCorner != null ? ExtractControlPointsFromQuadMesh(startingCorner) : null;

            // Without a corner or an extracted grid, ApproximatingSurface keeps its previous
            // value.
            if (ctrlPoints == null)
            { return; }

            int rows = ctrlPoints.GetLength(0);
            int columns = ctrlPoints.GetLength(1);

            IwTArray<IwVector3d> ctrlPts = [];

            // Flattened row by row, matching the rows and columns passed to InterpolatePoints.
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                { ctrlPts.Add(ctrlPoints[i, j]); }
            }

            IwCurveParameterizationType paramType = IwCurveParameterizationType.ChordLength;

            IwBSplineSurface approximatingSurface;

            // Degree is capped at 3 and at one less than the point count in each direction, so a 3
            // by 4 grid gets degrees 2 and 3.
            IwBSplineSurface.InterpolatePoints(ctrlPts, rows, columns,
            Math.Min(3, rows - 1),
            Math.Min(3, columns - 1),
            null,null,null,paramType,
            out approximatingSurface);

            ApproximatingSurface = approximatingSurface;
        }
    }


    /// <summary>
    /// Follows a line of edges through successive faces until an edge has no radial. Each step goes
    /// to the next face edge, across its radial, and to the edge that starts (forward) or ends
    /// (reverse) at the shared vertex. The returned list begins with startOfString.
    /// </summary>
    internal IwTArray<IwPolyEdge> GetEdgeStringFromSubset(IwPolyEdge startOfString, bool reverseOrientation)
    {
        IwTArray<IwPolyEdge> vectorOfPolyEdges = [];
        vectorOfPolyEdges.Add(startOfString);

        while (true)
        {
            IwPolyEdge current = vectorOfPolyEdges.LastElement;

            if (!reverseOrientation)
            {
                IwPolyEdge nextPolyEdge = current.CCWPolyEdge.Radial;

                if (nextPolyEdge == null)
                { return vectorOfPolyEdges; }

                vectorOfPolyEdges.Add(nextPolyEdge.CCWPolyEdge);
            }
            else //(reverseOrientation == true)
            {
                IwPolyEdge nextPolyEdge = current.CWPolyEdge.Radial;

                if (nextPolyEdge == null)
                { return vectorOfPolyEdges; }

                vectorOfPolyEdges.Add(nextPolyEdge.CWPolyEdge);
            }
        }
    }

    /// <summary>
    /// Builds one edge string per grid row, starting at lowerLeftCorner and stepping across faces
    /// until the far side. It returns null if any row differs in length from the first. It then
    /// reads points and builds a clamped surface.
    /// </summary>
    internal IwBSplineSurface? CreateSurfaceFromSubsetBrep(IwPolyEdge lowerLeftCorner)
    {
        IwTArray<IwTArray<IwPolyEdge>> vectorOfVectorOfPolyEdges = [];
        IwTArray<bool> vectorOfOrientations = [];

        IwTArray<IwPolyEdge> vectorOfEdges = GetEdgeStringFromSubset(lowerLeftCorner, false);
        vectorOfVectorOfPolyEdges.Add(vectorOfEdges);
        vectorOfOrientations.Add(false);

        IwPolyEdge currentPolyEdge;

        while (true)
        {
            // CCW twice reaches the edge opposite the row's first edge in its face. Its radial, if
            // there is one, starts the next row.
            currentPolyEdge = vectorOfVectorOfPolyEdges.LastElement.FirstElement.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge otherSide = currentPolyEdge.Radial;

            if (otherSide == null)
            { break; }

            vectorOfEdges = GetEdgeStringFromSubset(otherSide, false);

            if (vectorOfEdges.Size != vectorOfVectorOfPolyEdges.FirstElement.Size)
            { return null; }

            vectorOfVectorOfPolyEdges.Add(vectorOfEdges);
            vectorOfOrientations.Add(false);
        }

        // currentPolyEdge is the far-side edge with no radial. Its string is walked in reverse and
        // read from end points, flagged true.
        vectorOfEdges = GetEdgeStringFromSubset(currentPolyEdge, true);

        if (vectorOfEdges.Size != vectorOfVectorOfPolyEdges.FirstElement.Size)
        { return null; }

        vectorOfVectorOfPolyEdges.Add(vectorOfEdges);
        vectorOfOrientations.Add(true);

        // Example: three strings of 3 edges give 3 rows by 4 columns.
        int numberOfColumns = vectorOfVectorOfPolyEdges.FirstElement.Size + 1;
        int numberOfRows = vectorOfVectorOfPolyEdges.Size;

        IwVector3d[,] ctrlPoints = new IwVector3d[numberOfRows, numberOfColumns];

        for (int i = 0; i < numberOfRows; i++)
        {
            IwTArray<IwPolyEdge> row = vectorOfVectorOfPolyEdges[i];
            bool orientation = vectorOfOrientations[i];

            for (int j = 0; j < numberOfColumns - 1; j++)
            {
                IwPolyEdge polyEdge = row[j];

                if (!orientation)
                { ctrlPoints[i, j] = polyEdge.StartPoint; }
                else
                { ctrlPoints[i, j] = polyEdge.EndPoint; }
            }

            if (!orientation)
            { ctrlPoints[i, numberOfColumns - 1] = row.LastElement.EndPoint; }
            else
            { ctrlPoints[i, numberOfColumns - 1] = row.LastElement.StartPoint; }
        }

        // Knots are clamped in both directions before BuildSurface fits the grid.
        IwQuadMeshToNurbsPrecise.ClampKnots(ctrlPoints, numberOfRows, numberOfColumns, true, true);

        IwBSplineSurface result = IwQuadMeshToNurbsPrecise.BuildSurface(ctrlPoints, numberOfRows, numberOfColumns,
        1.7976931348623158e+307, false);

        return result;
    }


}
