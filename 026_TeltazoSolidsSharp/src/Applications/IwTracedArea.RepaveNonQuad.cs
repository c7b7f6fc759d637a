/*
 * Rebuilds the faces of a four-sided traced area whose boundary sides have unequal edge counts, so
 * that the area can be filled with quads. RepaveNonQuadWithFaces chooses how the four
 * BoundaryEdges are oriented by rotating the array. It then either hands strongly unbalanced areas
 * to RepaveTriangularFace, or strips rows of quads off with RepaveAllButTopRow and recurses on the
 * leftover many-sided face as a new traced area. RepaveTriangularFace places two interior vertices
 * in the UV space of ApproximatingSurface, cuts the face into new faces, records vertex valences
 * in Exec.OriginalVertexValence and smooths the interior vertices. Every layout step reads the
 * sides as index 0 right, 1 top, 2 left and 3 bottom, so each rotation must be followed by reading
 * those four entries again.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications;

internal partial class IwTracedArea : IwAObject
{
    /// <summary>
    /// Calls DrawSubsetsOfRings with argument 1 and then CreateSubsetBrep; both must run first
    /// because the loops below read SubsetBrep.
    /// </summary>
    internal void CreatePreciseSurface()
    {
        DrawSubsetsOfRings(1);
        CreateSubsetBrep();

        IwTArray<IwBSplineSurface> laminaSurfaces = new();
        // A lamina edge whose start vertex touches only two edges marks a corner of the open
        // subset brep; every non-null surface built from such a corner is gathered in
        // laminaSurfaces.
        foreach (IwPolyEdge laminaEdge in SubsetBrep.GetLaminaEdges())
        {
            if (laminaEdge.StartVertex.ComputeValence() == 2)
            {
                IwBSplineSurface laminaSurface = CreateSurfaceFromSubsetBrep(laminaEdge);
                if (laminaSurface != null)
                {
                    laminaSurfaces.Add(laminaSurface);
                }
            }
        }

        // A second pass stores the first non-null surface in FinalSurface; if no corner yields
        // one, FinalSurface ends up null.
        foreach (IwPolyEdge laminaEdge in SubsetBrep.GetLaminaEdges())
        {
            if (laminaEdge.StartVertex.ComputeValence() == 2)
            {
                FinalSurface = CreateSurfaceFromSubsetBrep(laminaEdge);
                if (FinalSurface != null)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Handles a four-sided area where one opposite pair of sides already has matching counts: it
    /// paves rows between that pair and then detaches the leftover face.
    /// </summary>
    internal void RepaveNonQuadFacesToBoundary()
    {
        // A single-face area is flagged BlendingFace, but processing still continues.
        if (FacesInArea.Count == 1)
        {
            TypeOfArea = AreaType.BlendingFace;
        }

        // The right/top/left/bottom layout below needs exactly four sides; any other count leaves
        // the area untouched.
        if (BoundaryEdges.Size != 4)
        {
            return;
        }

        IwBoundaryEdge rightBdryEdge = BoundaryEdges[0];
        IwBoundaryEdge topBdryEdge = BoundaryEdges[1];
        IwBoundaryEdge leftBdryEdge = BoundaryEdges[2];
        IwBoundaryEdge bottomBdryEdge = BoundaryEdges[3];

        int rightCount = rightBdryEdge.Edges.Size;
        int leftCount = leftBdryEdge.Edges.Size;
        int topCount = topBdryEdge.Edges.Size;
        int bottomCount = bottomBdryEdge.Edges.Size;

        int diff1 = System.Math.Abs(rightCount - leftCount);
        int diff2 = System.Math.Abs(bottomCount - topCount);

        // If both opposite pairs differ, nothing is done.
        if (diff1 == 0 || diff2 == 0)
        {
            // Rotating a four-entry array by 2 swaps right with left and top with bottom, so a
            // larger left count moves to index 0; a rotation by 1 or 3 moves the unequal
            // top/bottom pair into the right/left slots.
            if (diff2 == 0)
            {
                if (leftCount > rightCount)
                {
                    BoundaryEdges.RotateArray(2);
                }
            }
            else if (diff1 == 0)
            {
                if (bottomCount > topCount)
                {
                    BoundaryEdges.RotateArray(3);
                }
                else
                {
                    BoundaryEdges.RotateArray(1);
                }
            }

            // The rotation reordered BoundaryEdges, so the four locals must be read again.
            rightBdryEdge = BoundaryEdges[0];
            topBdryEdge = BoundaryEdges[1];
            leftBdryEdge = BoundaryEdges[2];
            bottomBdryEdge = BoundaryEdges[3];

            // Arguments map to beRight = top, beLeft = bottom and beBottom = right, so rows span
            // top to bottom with one cell per right-side edge; the huge limit lets every row be
            // repaved.
            RepaveAllButTopRow(topBdryEdge, bottomBdryEdge, rightBdryEdge, 99999999);

            // The leftover face is the first one with more than four edges; if there is none, the
            // paving left only quads and nothing remains to detach.
            IwPolyFace biggestFace = null;
            foreach (IwPolyFace f in FacesInArea)
            {
                if (f.GetNumberOfPolyEdges() > 4)
                {
                    biggestFace = f;
                    break;
                }
            }

            if (biggestFace == null)
            {
                return;
            }

            // The leftover face leaves the area, and the display is erased so that the original
            // polybrep and that face can be drawn.
            RemoveFace(biggestFace);
            Gfx.Erase();

            Exec.OrigPoly.DrawAndShow();
            biggestFace.DrawAndShow();

            // The left side is unsewn and then takes the right side's NewEdgeCount, with an empty
            // set passed in.
            leftBdryEdge.UnsewAndDisconnect();
            HashSet<IwBoundaryEdge> remove = new();
            leftBdryEdge.PushNewEdgeCountToBoundaryEdge(rightBdryEdge.NewEdgeCount, remove);
        }
    }

    /// <summary>
    /// Splits an area whose opposite sides differ strongly by inserting two interior vertices and
    /// cutting six new faces around them, then repaves each part as its own four-sided area and
    /// smooths the result.
    /// </summary>
    internal void RepaveTriangularFace()
    {
        IwBoundaryEdge rightBdryEdge = BoundaryEdges[0];
        IwBoundaryEdge topBdryEdge = BoundaryEdges[1];
        IwBoundaryEdge leftBdryEdge = BoundaryEdges[2];
        IwBoundaryEdge bottomBdryEdge = BoundaryEdges[3];

        int rightCount = rightBdryEdge.Edges.Size;
        int leftCount = leftBdryEdge.Edges.Size;
        int topCount = topBdryEdge.Edges.Size;
        int bottomCount = bottomBdryEdge.Edges.Size;

        // Each ratio is min over max of an opposite pair, so 1 means balanced and smaller means
        // more uneven; for example, right 8 and left 4 give 0.5.
        double ratio1 = 1.0 * System.Math.Min(rightCount, leftCount) / System.Math.Max(rightCount, leftCount);
        double ratio2 = 1.0 * System.Math.Min(bottomCount, topCount) / System.Math.Max(bottomCount, topCount);

        // When left/right is the more uneven pair, it stays in slots 0 and 2 and is swapped if
        // left is larger; otherwise a rotation by 3 or 1, chosen by whether bottom exceeds top,
        // moves top/bottom into those slots.
        if (ratio1 < ratio2)
        {
            if (leftCount > rightCount)
            {
                BoundaryEdges.RotateArray(2);
            }
        }
        else if (bottomCount > topCount)
        {
            BoundaryEdges.RotateArray(3);
        }
        else
        {
            BoundaryEdges.RotateArray(1);
        }

        rightBdryEdge = BoundaryEdges[0];
        topBdryEdge = BoundaryEdges[1];
        leftBdryEdge = BoundaryEdges[2];
        bottomBdryEdge = BoundaryEdges[3];

        // Counts are read again because the rotation moved sides between slots.
        rightCount = rightBdryEdge.Edges.Size;
        leftCount = leftBdryEdge.Edges.Size;
        topCount = topBdryEdge.Edges.Size;
        bottomCount = bottomBdryEdge.Edges.Size;

        // The checks require right to exceed left by at least deltaH + 2, and reject an even
        // deltaH with an odd deltaV. Example: right 8, left 4, top 7, bottom 5 give deltaH 2,
        // deltaV 4 and diffH 2, which passes.
        int deltaH = System.Math.Abs(bottomCount - topCount);
        int deltaV = rightCount - leftCount;
        int diffH = deltaV - 2;
        int eOdd = 0;

        if (IwMath.IsOddNumber(deltaV))
        {
            eOdd = 1;
        }

        if (diffH < deltaH)
        {
            IwAssert.Fails("Bad Count");
            return;
        }
        if (IwMath.IsEvenNumber(deltaH) && IwMath.IsOddNumber(deltaV))
        {
            IwAssert.Fails("Bad Count");
            return;
        }

        if (deltaH == 0 && eOdd > 0)
        {
            IwAssert.Fails("Bad Count");
            return;
        }

        if (leftCount == 1)  // This should not happen  For 4 way nonquad
        {
            return;
        }

        // Tiny areas (one face, at most two edges on top and bottom) go to the general quad paver
        // instead. Its faces are copied into OrigPoly in place of the replaced ones and sewn, and
        // the copies become this area's faces before the boundary is rebuilt.
        if (bottomCount <= 2 && topCount <= 2 && FacesInArea.Count == 1)
        {
            IwTArray<IwPolyFace> areaFaces = new(FacesInArea);
            IwQuadPaving.QuadFillFacesWithPaving(Exec.OrigPoly, Exec.Mesh, 10, 2.0, areaFaces, false, true, out bool _, out bool _,
                                                 out IwPolyBrep pavedBrep, out IwTArray<IwPolyFace> replacedFaces, false, true);
            Exec.OrigPoly.DeletePolyFaces(replacedFaces, false, true, true);

            Dictionary<object, object> copiedObjects = new();
            Dictionary<object, object> sourceObjects = new();
            Exec.OrigPoly.CopyFacesFrom(pavedBrep, pavedBrep.GetPolyFaces(), false, false, sourceObjects, copiedObjects, false, false);
            Exec.OrigPoly.Sew(Exec.OrigPoly.Tolerance, true, false, false, out int _, out int _, false, false, null, true);

            // Only the first replaced face is removed, since this branch is reached with a single
            // face in the area.
            FacesInArea.Remove(replacedFaces.FirstElement);
            foreach (KeyValuePair<object, object> copied in copiedObjects)
            {
                if (copied.Value is IwPolyFace copiedFace)
                {
                    AddFace(copiedFace);
                }
            }

            CreateBoundaryEdges();
            return;
        }

        // Splits the side counts into segment counts around the two new vertices. Example right 8,
        // left 4, top 7: newVCountObottom 2, newHcountRight 2, restV 4, newVCountOTop 2,
        // newVCountObottom2 2, vOffset 4, newHcountLeft 1.
        int newVCountObottom = leftCount / 2;
        int newHcountRight = leftCount - newVCountObottom;
        int restV = rightCount - newVCountObottom - newHcountRight;
        int newVCountOTop = restV / 2;
        int newVCountObottom2 = restV - newVCountOTop;
        int vOffset = newVCountObottom + newHcountRight;
        int newHcountLeft = topCount - vOffset - newVCountOTop;

        // If vOffset is under half of the rest of the top, it is reset to a third of that rest and
        // newHcountLeft is recomputed; in the example, 4 < 0 is false, so nothing changes.
        if (vOffset < newHcountLeft / 2)
        {
            vOffset = newHcountLeft / 3;
            newHcountLeft = topCount - vOffset - newVCountOTop;
        }

        // vOffset and newHcountLeft are expressed as fractions of the mean of the top and bottom
        // counts, here 4/6 ≈ 0.667 and 1/6 ≈ 0.167; they become V parameters of the new vertices.
        double hRatio = 1.0 * vOffset / ((bottomCount + topCount) / 2.0);
        double vRatio = 1.0 * newHcountLeft / ((bottomCount + topCount) / 2.0);

        // bedge is the right-side edge at index newVCountObottom + newVCountOTop (4 in the
        // example), and cedge is the left-side edge newVCountObottom from the end (index 2 of 4).
        int sharedStartIndex = newVCountObottom + newVCountOTop;
        IwPolyEdge bedge = rightBdryEdge.Edges[sharedStartIndex];

        IwPolyEdge cedge = leftBdryEdge.Edges[leftBdryEdge.Edges.Size - newVCountObottom];

        IwVector3d pb = bedge.StartVertex.Point;
        ApproximatingSurface.DropPoint(pb, out IwVector2d uvB);

        // If B projects with U outside 0.1 to 0.9, the surface's U and V are swapped; then V is
        // reversed if it is above 0.9. Each change re-parameterizes the surface, so B is dropped
        // again after each one.
        if (uvB.x > .9 || uvB.x < .1)  // Swap UV
        {
            ApproximatingSurface.SwapUV();
        }

        ApproximatingSurface.DropPoint(pb, out uvB);
        if (uvB.y > .9)
        {
            ApproximatingSurface.Reverse(IwSrfParamType.VDirection);
        }

        ApproximatingSurface.DropPoint(pb, out uvB);

        // Bplus and Cplus are verticies of middle quad
        IwVector2d uvBplus = new(uvB.x, vRatio * .85);
        IwVector3d pc = cedge.StartVertex.Point;
        ApproximatingSurface.DropPoint(pc, out IwVector2d uvC);
        IwVector2d uvCPlus = new(uvC.x, 1.0 - hRatio);
        // The two points first take B's and C's U, with V = 0.85·vRatio and V = 1 − hRatio (about
        // 0.142 and 0.333 in the example); both then take the mean U so they lie on one U line.
        double avgU = (uvBplus.x + uvCPlus.x) / 2;
        uvBplus.x = avgU;
        uvCPlus.x = avgU;
        ApproximatingSurface.EvaluatePoint(uvBplus, out IwVector3d newPointB);
        ApproximatingSurface.EvaluatePoint(uvCPlus, out IwVector3d newPointC);

        newPointB.DrawAndShow();
        newPointC.DrawAndShow();

        double tolerance = Exec.OrigPoly.Tolerance;
        // Each new point is first added to a face as an isolated vertex loop and then joined by an
        // edge at bedge or cedge; newEB and newEBMRight are those joining edges.
        bedge.PolyFace.MakeSingleVertexLoop(newPointB, tolerance, out IwPolyVertex newVbs, out IwPolyEdge edge2, out IwPolyLoop loop2);
        bedge.PolyFace.MakeEdgeToSingleVertexLoop(bedge, newVbs, out IwPolyEdge newEB);
        cedge.PolyFace.MakeSingleVertexLoop(newPointC, tolerance, out IwPolyVertex newVBMTop, out edge2, out loop2);
        bedge.PolyFace.MakeEdgeToSingleVertexLoop(cedge, newVBMTop, out IwPolyEdge newEBMRight);

        // Adds intermediate vertices along the two joining edges: newHcountLeft − 1 on newEB and
        // vOffset − 1 on newEBMRight, evaluated in UV between the new point and B or C.
        SubdivideEdge(newHcountLeft - 1, newEB, uvBplus, uvB);
        SubdivideEdge(vOffset - 1, newEBMRight, uvCPlus, uvC);

        IwTArray<IwPolyFace> newFaces = new();

        // Each block below cuts the face with a manifold edge from a chosen boundary edge to one
        // of the joining edges, subdivides the cut in UV toward the matching new point, and keeps
        // the face split off.
        IwPolyEdge edgeRightMax = rightBdryEdge.Edges[newVCountObottom];
        ApproximatingSurface.DropPoint(edgeRightMax.StartPoint, out IwVector2d uvEdgeRight);
        edgeRightMax.PolyFace.MakeManifoldEdge(edgeRightMax, newEBMRight, false, out IwPolyEdge newEdgeRight, out loop2, out IwPolyFace newFace, false);

        SubdivideEdge(newHcountLeft - 1 + newVCountObottom2, newEdgeRight, uvEdgeRight, uvCPlus);
        newFaces.Add(newFace);

        // hTopRight is reached from newEBMRight through its radial partner and gives the edge that
        // the second cut runs to.
        IwPolyEdge hTopRight = newEBMRight.Radial.CCWPolyEdge;
        IwPolyEdge eMax = rightBdryEdge.Edges[rightBdryEdge.Edges.Size - newHcountRight];
        ApproximatingSurface.DropPoint(eMax.StartPoint, out IwVector2d uvRighth);

        eMax.PolyFace.MakeManifoldEdge(eMax, hTopRight, false, out IwPolyEdge newRightHBot, out loop2, out newFace, false);

        SubdivideEdge(newHcountLeft - 1 + newVCountOTop, newRightHBot, uvRighth, uvCPlus);
        newFaces.Add(newFace);

        IwPolyEdge theBotRight = bottomBdryEdge.Edges[vOffset];
        ApproximatingSurface.DropPoint(theBotRight.StartPoint, out IwVector2d uvBR);

        theBotRight.PolyFace.MakeManifoldEdge(theBotRight, newEBMRight, false, out IwPolyEdge newBOBR, out loop2, out newFace, false);

        SubdivideEdge(newVCountObottom - 1, newBOBR, uvBR, uvCPlus);
        newFaces.Add(newFace);

        IwPolyEdge bottomL = topBdryEdge.Edges[topBdryEdge.Edges.Size - vOffset];
        ApproximatingSurface.DropPoint(bottomL.StartPoint, out IwVector2d uvBL);

        bottomL.PolyFace.MakeManifoldEdge(bottomL, newEBMRight.Radial.CCWPolyEdge, false, out IwPolyEdge newBLBR, out loop2, out newFace, false);
        SubdivideEdge(newHcountRight - 1, newBLBR, uvBL, uvCPlus);
        newFaces.Add(newFace);
        // top and leftTopWalker are found by walking the rebuilt loops from newEBMRight: top moves
        // newVCountObottom2 edges CCW and leftTopWalker moves newVCountOTop − 1 edges CW, reaching
        // the edges where the last two cuts to newEB start.
        IwPolyEdge top = newEBMRight.CWPolyEdge.Radial.CWPolyEdge.Radial;
        IwPolyEdge leftTopWalker = top.CWPolyEdge;

        for (int i = 0; i < newVCountObottom2; i++)
        {
            top = top.CCWPolyEdge;
        }

        for (int i = 0; i < newVCountOTop - 1; i++)
        {
            leftTopWalker = leftTopWalker.CWPolyEdge;
        }

        top.PolyFace.MakeManifoldEdge(top, newEB, false, out IwPolyEdge ntop, out loop2, out newFace, false);
        ApproximatingSurface.DropPoint(top.StartPoint, out IwVector2d uvT);
        SubdivideEdge(newVCountObottom2 - 1, ntop, uvT, uvBplus);

        newFaces.Add(newFace);

        leftTopWalker.PolyFace.MakeManifoldEdge(leftTopWalker, newEB, false, out IwPolyEdge ntopLeft, out loop2, out newFace, false);
        ApproximatingSurface.DropPoint(leftTopWalker.StartPoint, out IwVector2d uvTL);
        SubdivideEdge(newVCountOTop - 1, ntopLeft, uvTL, uvBplus);

        newFaces.Add(newFace);

        // Valences are stored for RepaveNonQuadWithFaces, which treats unrecorded vertices as 4
        // and reacts to 3: newEBMRight's start vertex gets 5, newEB's gets 3 and the cut endpoints
        // get 4.
        Exec.AddOriginalVertexValence(newEBMRight.StartVertex, 5);
        Exec.AddOriginalVertexValence(newEB.StartVertex, 3);
        Exec.AddOriginalVertexValence(top.StartVertex, 4);
        Exec.AddOriginalVertexValence(leftTopWalker.StartVertex, 4);
        Exec.AddOriginalVertexValence(theBotRight.StartVertex, 4);
        Exec.AddOriginalVertexValence(bottomL.StartVertex, 4);

        Exec.AddOriginalVertexValence(theBotRight.StartVertex, 4);
        Exec.AddOriginalVertexValence(bottomL.StartVertex, 4);
        Exec.AddOriginalVertexValence(bedge.StartVertex, 4);
        Exec.AddOriginalVertexValence(edgeRightMax.StartVertex, 4);
        Exec.AddOriginalVertexValence(eMax.StartVertex, 4);

        // This area, now holding the remaining big face, is relabelled FourSided and repaved
        // before the split-off faces are processed.
        CreateBoundaryEdgesOfBigFace();
        BuildSubEdges();
        TypeOfArea = AreaType.FourSided;
        RepaveWithFaces();

        IwTArray<IwTracedArea> addReplacementAreas = new();

        // Each of the six split-off faces becomes its own traced area with a copy of
        // ApproximatingSurface and is repaved; it falls back to BlendingFace when repaving leaves
        // it a single face.
        for (int i = 0; i < newFaces.Size; i++)
        {
            IwTArray<IwPolyFace> newArray = new();
            newArray.Add(newFaces[i]);

            newFaces[i].ComputeFaceNormal(true, true);

            IwTracedArea aNewArea = new(Exec, newArray);
            aNewArea.TypeOfArea = AreaType.FourSided;
            aNewArea.ApproximatingSurface = new(ApproximatingSurface);
            addReplacementAreas.Add(aNewArea);

            aNewArea.CreateBoundaryEdgesOfBigFace();
            aNewArea.BuildSubEdges();
            aNewArea.RepaveWithFaces();

            if (aNewArea.FacesInArea.Count == 1)
            {
                aNewArea.TypeOfArea = AreaType.BlendingFace;
            }
        }

        HashSet<IwPolyFace> allInterestingFaces = new();

        // This area joins the list so that its boundary is rebuilt along with the new ones and its
        // faces take part in smoothing.
        addReplacementAreas.Add(this);

        foreach (IwTracedArea area in addReplacementAreas)
        {
            allInterestingFaces.UnionWith(area.FacesInArea);
            area.CreateBoundaryEdges();
            area.BuildSubEdges();
        }

        HashSet<IwPolyVertex> interiorVertices = new();
        HashSet<IwPolyVertex> boundaryVertices = new();

        // Only vertices interior to the union of all affected faces are passed to smoothing;
        // boundary vertices are collected but not moved here.
        IwPolyBrep.FindInteriorAndBoundaryVerticesOfFaces(allInterestingFaces, interiorVertices, boundaryVertices);

        IwTArray<IwPolyVertex> interiorVArray = new(interiorVertices);

        // Smoothing runs against ApproximatingSurface with argument 5, or without a surface with
        // 50; a last pass then runs against Exec.Mesh with 5 and 0.5.
        if (ApproximatingSurface != null)
        {
            Exec.OrigPoly.SmoothVerticesWithIntersection(interiorVArray, ApproximatingSurface, 5);
        }
        else
        {
            Exec.OrigPoly.SmoothVerticesWithIntersection(interiorVArray, null, 50);
        }

        Exec.OrigPoly.SmoothVerticesWithIntersection(interiorVArray, null, 5, 0.5, Exec.Mesh);
    }

    /// <summary>
    /// Inserts numberOfNewVertices evenly spaced vertices into edgeToSubdivide, at points evaluated
    /// on ApproximatingSurface along the straight UV segment from endUV toward startUV. With 3, the
    /// factors are 0.25, 0.5 and 0.75; zero or negative counts add nothing. Each split is made on
    /// the same edge object.
    /// </summary>
    internal void SubdivideEdge(int numberOfNewVertices, IwPolyEdge edgeToSubdivide, IwVector2d startUV, IwVector2d endUV)
    {
        for (int i = 1; i <= numberOfNewVertices; i++)
        {
            double changeFactor = i / (numberOfNewVertices + 1.0);
            IwVector2d newUV = endUV + changeFactor * (startUV - endUV);
            ApproximatingSurface.EvaluatePoint(newUV, out IwVector3d newPoint);
            edgeToSubdivide.PolyBrep.MakeVertexSplitPolyEdge(edgeToSubdivide, newPoint, out IwPolyEdge edge2, out IwPolyVertex vertex);
        }
    }

    /// <summary>
    /// Main entry for non-quad four-sided areas: it chooses an orientation and a number of rows,
    /// paves them, and recurses on the leftover face.
    /// </summary>
    internal void RepaveNonQuadWithFaces()
    {
        if (FacesInArea.Count == 1)
        {
            TypeOfArea = AreaType.BlendingFace;
        }

        if (BoundaryEdges.Size != 4)
        {
            return;
        }

        IwBoundaryEdge rightBdryEdge = BoundaryEdges[0];
        IwBoundaryEdge topBdryEdge = BoundaryEdges[1];
        IwBoundaryEdge leftBdryEdge = BoundaryEdges[2];
        IwBoundaryEdge bottomBdryEdge = BoundaryEdges[3];

        int rightCount = rightBdryEdge.Edges.Size;
        int leftCount = leftBdryEdge.Edges.Size;
        int topCount = topBdryEdge.Edges.Size;
        int bottomCount = bottomBdryEdge.Edges.Size;

        double ratio1 = 1.0 * System.Math.Min(rightCount, leftCount) / System.Math.Max(rightCount, leftCount);
        double ratio2 = 1.0 * System.Math.Min(bottomCount, topCount) / System.Math.Max(bottomCount, topCount);

        // Asymmetry is the worse of the two min/max ratios; below 0.6 (for example, right 8 and
        // left 4 give 0.5) the triangular split handles the area instead.
        double assymetry = System.Math.Min(ratio1, ratio2);

        if (assymetry < 0.6) // Do triangle Replace
        {
            RepaveTriangularFace();
            return;
        }

        // If both sides of either opposite pair have three edges or fewer, the area is left
        // unchanged.
        if (rightCount <= 3 && leftCount <= 3)
        {
            return;
        }
        if (topCount <= 3 && bottomCount <= 3)
        {
            return;
        }

        // diffRatio measures a pair's count difference against its total; for example, 6 and 4
        // give 0.2.
        int diff1 = System.Math.Abs(rightCount - leftCount);
        int diff2 = System.Math.Abs(bottomCount - topCount);
        double diffRatio = 1.0 * diff1 / (rightCount + leftCount);
        double diffRatio2 = 1.0 * diff2 / (bottomCount + topCount);

        int smallerV = System.Math.Min(leftCount, rightCount);
        int smallerH = System.Math.Min(bottomCount, topCount);

        int paveThisMuch = 0;

        bool changeDirection = false;

        // If one pair's smaller count is under half the other pair's, that short pair ends in
        // slots 0 and 2; otherwise the more uneven pair goes there. changeDirection marks the
        // first two branches only when they rotated.
        if (smallerV * 2 < smallerH)
        {
            if (leftCount > rightCount)
            {
                BoundaryEdges.RotateArray(2);
                changeDirection = true;
            }
        }
        else if (smallerH * 2 < smallerV)
        {
            changeDirection = true;
            if (bottomCount > topCount)
            {
                BoundaryEdges.RotateArray(3);
            }
            else
            {
                BoundaryEdges.RotateArray(1);
            }
        }
        else if (diffRatio < diffRatio2)
        {
            if (bottomCount > topCount)
            {
                BoundaryEdges.RotateArray(3);
            }
            else
            {
                BoundaryEdges.RotateArray(1);
            }
        }
        else if (leftCount > rightCount)
        {
            BoundaryEdges.RotateArray(2);
        }

        rightBdryEdge = BoundaryEdges[0];
        topBdryEdge = BoundaryEdges[1];
        leftBdryEdge = BoundaryEdges[2];
        bottomBdryEdge = BoundaryEdges[3];

        // The first edge of each side; their start vertices are the four corners tested below.
        IwPolyEdge v1 = rightBdryEdge.Edges.FirstElement;
        IwPolyEdge vh1 = topBdryEdge.Edges.FirstElement;
        IwPolyEdge v2 = leftBdryEdge.Edges.FirstElement;
        IwPolyEdge vh2 = bottomBdryEdge.Edges.FirstElement;

        // When some side has a single edge, corner angles are measured between each first edge and
        // its CW neighbour; an area with one corner above 125 degrees and another below 55 degrees
        // is left alone.
        if (smallerV == 1 || smallerH == 1)
        {
            double a1 = v1.CCWVector.AngleBetweenInDegrees(v1.CWPolyEdge.CWVector);
            double a2 = vh1.CCWVector.AngleBetweenInDegrees(vh1.CWPolyEdge.CWVector);
            double a3 = v2.CCWVector.AngleBetweenInDegrees(v2.CWPolyEdge.CWVector);
            double a4 = vh2.CCWVector.AngleBetweenInDegrees(vh2.CWPolyEdge.CWVector);
            double maxA = System.Math.Max(System.Math.Max(a1, a2), System.Math.Max(a3, a4));
            double minA = System.Math.Min(System.Math.Min(a1, a2), System.Math.Min(a3, a4));

            if (maxA > 125 && minA < 55)
            {
                return;
            }
        }

        // Corner valences come from Exec.OriginalVertexValence and default to 4 for vertices that
        // were never recorded.
        int valency1 = 4;
        if (Exec.OriginalVertexValence.ContainsKey(v1.StartVertex))
        {
            valency1 = Exec.OriginalVertexValence[v1.StartVertex];
        }

        int valency2 = 4;
        if (Exec.OriginalVertexValence.ContainsKey(vh1.StartVertex))
        {
            valency2 = Exec.OriginalVertexValence[vh1.StartVertex];
        }

        int valency3 = 4;
        if (Exec.OriginalVertexValence.ContainsKey(v2.StartVertex))
        {
            valency3 = Exec.OriginalVertexValence[v2.StartVertex];
        }

        int valency4 = 4;
        if (Exec.OriginalVertexValence.ContainsKey(vh2.StartVertex))
        {
            valency4 = Exec.OriginalVertexValence[vh2.StartVertex];
        }

        // A valence-3 corner fixes the depth at 3 rows and may rotate by 2, 1 or 3 to move those
        // corners; for example, valence 3 at v2 or vh2 with 4 at v1 and vh1 rotates by 2.
        if (changeDirection)
        {
            if (valency4 == 3 || valency3 == 3)
            {
                if (valency2 != 3 && valency1 != 3)
                {
                    paveThisMuch = 3;
                    BoundaryEdges.RotateArray(2);
                }
            }
            if (valency2 == 3 || valency1 == 3)
            {
                paveThisMuch = 3;
            }
        }
        else if (valency4 == 3 || valency3 == 3) // 4 way
        {
            if (valency2 == 4 && valency1 == 4)
            {
                paveThisMuch = 3;
                BoundaryEdges.RotateArray(2);
            }
            else if (valency2 == 3 && valency3 == 3)
            {
                paveThisMuch = 3;
                BoundaryEdges.RotateArray(1);
            }
            else if (valency1 == 3 && valency4 == 3)
            {
                paveThisMuch = 3;
                BoundaryEdges.RotateArray(3);
            }
            else
            {
                paveThisMuch = 3;
            }
        }

        // The valence rotations may have moved the sides again, so they are read once more.
        rightBdryEdge = BoundaryEdges[0];
        topBdryEdge = BoundaryEdges[1];
        leftBdryEdge = BoundaryEdges[2];
        bottomBdryEdge = BoundaryEdges[3];

        // With no valence-3 corner, the depth comes from bottom and top. Equal counts give bc − 2;
        // otherwise the difference against their mean gives no paving above 0.5, about half above
        // 0.3, or else bc − 3. Example: bc 10, tc 7 gives 3/8.5 ≈ 0.35, so 10 − 5 = 5.
        if (paveThisMuch == 0)
        {
            int bc = bottomBdryEdge.Edges.Size;
            int tc = topBdryEdge.Edges.Size;

            if (bc == tc)
            {
                paveThisMuch = bc - 2;
            }
            else
            {
                double diffRatio3 = System.Math.Abs(bc - tc) / ((bc + tc) / 2.0);

                if (diffRatio3 > .5)
                {
                    return;
                }
                else if (diffRatio3 > .3)
                {
                    paveThisMuch = bc - bc / 2;
                }
                else
                {
                    paveThisMuch = bc - 3;
                }
            }
        }

        // Depths of 2 or less do no paving; top and bottom are the row ends, and right sets the
        // cells per row.
        if (paveThisMuch > 2)
        {
            RepaveAllButTopRow(topBdryEdge, bottomBdryEdge, rightBdryEdge, paveThisMuch);
        }

        if (FacesInArea.Count == 1)
        {
            return;  // Totally left alone
        }

        // The first face with more than four edges moves out of this area into a new traced area
        // that has its own copy of the approximating surface.
        IwPolyFace biggestFace = null;
        foreach (IwPolyFace f1 in FacesInArea)
        {
            if (f1.GetNumberOfPolyEdges() > 4)
            {
                biggestFace = f1;
                break;
            }
        }

        if (biggestFace == null)
        {
            return;
        }

        RemoveFace(biggestFace);

        IwTArray<IwPolyFace> faces = new();
        faces.Add(biggestFace);

        biggestFace.ComputeFaceNormal(true, true);

        IwTracedArea aNewArea = new(Exec, faces);
        aNewArea.ApproximatingSurface = new(ApproximatingSurface);

        // This area's boundary is rebuilt after the removal; the new area then runs this same
        // method, so repaving recurses on each leftover face.
        CreateBoundaryEdges();
        BuildSubEdges();

        aNewArea.CreateBoundaryEdgesOfBigFace();
        aNewArea.BuildSubEdges();
        aNewArea.RepaveNonQuadWithFaces();

        // Rebuilt again because the recursive call changed the new area's faces.
        aNewArea.CreateBoundaryEdgesOfBigFace();
        aNewArea.BuildSubEdges();

        if (aNewArea.FacesInArea.Count == 1)
        {
            aNewArea.TypeOfArea = AreaType.BlendingFace;
        }
    }

    /// <summary>
    /// Fills rows of quads between beRight and beLeft, one row per edge of the shorter side minus
    /// one and at most maxRowsToRepave. Each row starts at beRight.Edges[i], ends at the beLeft
    /// edge counted from its end, and gets beBottom.Edges.Size cells.
    /// </summary>
    internal void RepaveAllButTopRow(IwBoundaryEdge beRight, IwBoundaryEdge beLeft, IwBoundaryEdge beBottom, int maxRowsToRepave = 99999999)
    {
        // Example: sides of 5 and 6 edges give 4 rows, and a bottom of 4 edges gives 3 inner
        // vertices per row.
        int rows = System.Math.Min(beRight.Edges.Size, beLeft.Edges.Size) - 1;
        int sharedEdgesBottom = beBottom.Edges.Size - 1;

        for (int i = 0; i < rows; i++)
        {
            if (i >= maxRowsToRepave)
            {
                break;
            }
            IwPolyEdge e = beRight.Edges[i];
            int pos = beLeft.Edges.Size - i - 1;

            // Keeps the index from falling below 0 when counting from the end of beLeft.
            if (pos < 0) { pos = 0; }

            IwPolyEdge eRed = beLeft.Edges[pos];
            IwVector3d pVS = e.EndPoint;
            IwVector3d pVE = eRed.StartPoint;

            IwVector2d uvVE = IwVector2d.Zero;
            IwVector2d uvVS = IwVector2d.Zero;
            IwTArray<IwVector3d> newPoints = new();

            // With a surface, the straight UV segment from pVS to pVE is sampled
            // 3·sharedEdgesBottom times plus its endpoint, fitted with a B-spline and resampled
            // into sharedEdgesBottom + 1 equally spaced points; entries 1 through
            // sharedEdgesBottom become new vertices. Example: 3 gives 10 samples and 4 points.
            if (ApproximatingSurface != null)
            {
                ApproximatingSurface.ClosestPoint(pVS, out _, out _, out uvVS);
                ApproximatingSurface.ClosestPoint(pVE, out _, out _, out uvVE);

                IwVector2d delta = uvVE - uvVS;

                IwTArray<IwVector3d> tmp = new();
                for (int j = 0; j < sharedEdgesBottom * 3; j++)
                {
                    double change = 1.0 * j / (sharedEdgesBottom * 3.0);
                    IwVector2d next = uvVS + change * delta;
                    ApproximatingSurface.EvaluatePoint(next, out IwVector3d tmpPoint);
                    tmp.Add(tmpPoint);
                }

                ApproximatingSurface.EvaluatePoint(uvVE, out IwVector3d final);
                tmp.Add(final);

                // A tenth of Exec.QuadSize is handed to EquallySpacedPoints with the fitted curve.
                double mLength = Exec.QuadSize / 10.0;
                IwBSplineCurve.CreateApproximatingCurve(System.Math.Max(5, sharedEdgesBottom * 2), IwCurveParameterizationType.ChordLength,
                                                        3, 3, tmp, null, null, null, out IwBSplineCurve tmpCrv);
                IwExtent1d interval = tmpCrv.NaturalInterval;
                tmpCrv.EquallySpacedPoints(interval.Min, interval.Max, sharedEdgesBottom + 1, mLength, newPoints, null);
            }

            // Each pass builds one quad. It places a vertex (a surface point, or else the previous
            // row's vertex moved by e's vector and snapped to the mesh when found), joins it to
            // e.CCWPolyEdge, then cuts across to eBase; e moves to the cut's radial partner to
            // continue along the row.
            for (int j = 0; j < sharedEdgesBottom; j++)
            {
                IwPolyEdge eBase = e.CWPolyEdge;
                IwVector3d pToAdd = eBase.StartPoint + e.CCWVector;
                IwPolyFace f = e.PolyFace;
                if (ApproximatingSurface != null)
                {
                    pToAdd = newPoints[j + 1];
                }
                else if (Exec.Mesh != null)
                {
                    Exec.Mesh.ClosestPoint(pToAdd, Exec.Mesh.Tolerance, out bool bResult, out IwVector3d closestPoint);
                    if (bResult)
                    {
                        pToAdd = closestPoint;
                    }
                }

                f.MakeSingleVertexLoop(pToAdd, f.Tolerance, out IwPolyVertex newV, out IwPolyEdge newe, out IwPolyLoop newloop);
                f.MakeEdgeToSingleVertexLoop(e.CCWPolyEdge, newV, out IwPolyEdge newe2);
                f.MakeManifoldEdge(newe2, eBase, false, out IwPolyEdge newe3, out newloop, out IwPolyFace newFace, false);

                if (newFace == null)
                {
                    IwAssert.Fails();
                }

                AddFace(newFace);

                e = newe3.Radial;
            }

            // After the inner vertices, one more manifold edge closes the last cell of the row
            // against the remaining face.
            e.PolyFace.MakeManifoldEdge(e.CCWPolyEdge, e.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge lastEdge, out IwPolyLoop lastLoop, out IwPolyFace newFace2, false);
            AddFace(newFace2);
        }
    }
}
