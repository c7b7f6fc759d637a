/*
 * Bridges two chains of polygon-mesh edges with a band of new faces and supplies helpers for the
 * edge lists involved. BridgeSynchronizedEdges copies the chain vertices into a temporary brep
 * with MakeTempBrepVertsFromEdgeLists and fills the gap with a strip of quads or triangles. For
 * closed chains of equal size it tries every rotation and keeps the one whose quads twist least,
 * as measured by ComputeQuadFaceLaminaTwistAngle. It then orders the rungs that join the two
 * sides, optionally splits them into segments along a Hermite-shaped profile and links the new
 * middle vertices, and copies the faces into the target brep, recording undo ids. The other
 * helpers add wire edges on open lamina edges, rotate closed edge arrays, sort edges into a loop
 * and classify a list as closed or reversed.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;

using System;
using System.Linq;

namespace Teltazo.SubCommands;
public abstract partial class IwPolyModelingOperation : IwUndoableOperation
{
    /// <summary>
    /// For each edge of each given face, adds a wire edge when the edge is a lamina with no radial
    /// partner. When undo is enabled it records the new wire's id. It reports Success whatever
    /// CreateWireEdgeOnLamina produced.
    /// </summary>
    public IwModelerErrorCodes CreateWiresOnLaminasOfFaces(IwPolyBrep polyBrep, IwTArray<IwPolyFace> faces)
    {
        // One array is reused for the edges of every face, so GetPolyEdges refills it on each
        // pass.
        IwTArray<IwPolyEdge> edges = [];
        IwPolyEdge? wireEdge = null;
        foreach (IwPolyFace polyFace in faces)
        {
            polyFace.GetPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                if (edge.IsLamina() && (edge.Radial == null))
                {
                    polyBrep.CreateWireEdgeOnLamina(edge, out wireEdge);
                    // A null wire is skipped, so only wires that were created go to the undo list.
                    if ((wireEdge != null) && !UndoDisabled)
                    {
                        NewWireEdgeHalfsUndoGet().Add(wireEdge.UniqueId);
                    }
                }
            }
        }
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Measures, in degrees, how far a quad's lamina side and its opposite side turn against each
    /// other about the line that joins their midpoints. It returns 0 when neither of the first two
    /// edges is a lamina, when the midpoints coincide, or when a direction vanishes after
    /// projection.
    /// </summary>
    protected double ComputeQuadFaceLaminaTwistAngle(IwPolyFace f)
    {
        IwPolyEdge e = f.GetFirstPolyEdge();
        // Only the first edge and its CCW neighbour are tried, which is enough to find one lamina
        // side on a bridge quad.
        if (!e.IsLamina())
            e = e.CCWPolyEdge;
        if (!e.IsLamina())
            return 0.0;

        // Two CCW steps from a side of a quad reach the side across from it.
        IwPolyEdge opposite = e.CCWPolyEdge.CCWPolyEdge;

        IwVector3d midA = e.Evaluate(0.5);

        IwVector3d midDir = opposite.Evaluate(0.5) - midA;
        // A squared length below 1e-24 means the midpoints are within about 1e-12 of each other,
        // so no usable axis exists.
        if (midDir.LengthSquared() < 1e-24)
            return 0.0;

        midDir.Unitize();

        IwVector3d directionA = e.CCWVector;
        IwVector3d directionB = opposite.CWVector;

        // Projecting onto the plane normal to midDir drops any lean along the bridge. Only
        // rotation about the bridge axis is left, so an untwisted quad yields 0.
        directionA = directionA.ProjectToPlane(midDir);
        directionB = directionB.ProjectToPlane(midDir);

        if (directionA.LengthSquared() < 1e-24 || directionB.LengthSquared() < 1e-24)
            return 0.0;

        return directionA.AngleBetweenInDegrees(directionB);
    }
    // helper function
    protected IwPolyBrep MakeTempBrepVertsFromEdgeLists(double tol,
        IwTArray<IwPolyEdge> edgeList1, bool reversed1,
        IwTArray<IwPolyEdge> edgeList2, bool reversed2,
        IwTArray<IwPolyVertex> verts1, IwTArray<IwPolyVertex> verts2,
        out IwPolyShell? pNewShell)
    {
        // Fills verts1 and verts2 with standalone copies of the chain vertices in a new temporary
        // brep and returns that brep, together with a new shell in it; the caller must dispose the
        // brep. Each edge adds its start vertex, or its end vertex when reversed. The list is then
        // finished with the closing vertex: the first copy again if the chain is closed, otherwise
        // a copy of the far end. So a closed chain a→b→c→a gives [a,b,c,a], with edges+1 entries.
        verts1.ReSet();
        verts2.ReSet();

        // we disassemble the sheets to get their vert ordering
        IwPolyBrep tempBrep = new(tol);
        IwPolyRegion tempRegion = new(tempBrep);
        pNewShell = new IwPolyShell(tempRegion);

        // create verts from edgeList1
        IwPolyVertex? newPolyVertex;
        foreach (IwPolyEdge edge in edgeList1)
        {
            IwPolyVertex tempPolyVertex = edge.StartVertex;
            if (reversed1)
                tempPolyVertex = edge.EndVertex;

            // we don't want geometry any where near linked entities
            tempBrep.MakeStandalonePolyVertex(tempPolyVertex.Point, tol, out newPolyVertex);
            // Copying the source UniqueId lets the temporary vertex be matched back to its source
            // when the faces are later copied with CopyFacesFromWithVertexIDHelp.
            newPolyVertex.UniqueId = tempPolyVertex.UniqueId;
            verts1.Add(newPolyVertex);
        }
        if (reversed1)
        {
            // Repeating the same vertex object, rather than a new copy, closes the strip onto
            // itself.
            if (edgeList1[0].EndVertex == edgeList1.LastElement.StartVertex)
                verts1.Add(verts1[0]);
            else
            {
                tempBrep.MakeStandalonePolyVertex(edgeList1.LastElement.StartPoint, tol, out newPolyVertex);
                newPolyVertex.UniqueId = edgeList1.LastElement.StartVertex.UniqueId;
                verts1.Add(newPolyVertex);
            }
        }
        else
        {
            if (edgeList1[0].StartVertex == edgeList1.LastElement.EndVertex)
                verts1.Add(verts1[0]);
            else
            {
                tempBrep.MakeStandalonePolyVertex(edgeList1.LastElement.EndPoint, tol, out newPolyVertex);
                newPolyVertex.UniqueId = edgeList1.LastElement.EndVertex.UniqueId;
                verts1.Add(newPolyVertex);
            }
        }

        // create verts from edgeList2
        foreach (IwPolyEdge edge in edgeList2)
        {
            IwPolyVertex tempPolyVertex = edge.StartVertex;
            if (reversed2)
                tempPolyVertex = edge.EndVertex;

            // we don't want geometry any where near linked entities
            tempBrep.MakeStandalonePolyVertex(tempPolyVertex.Point, tol, out newPolyVertex);
            newPolyVertex.UniqueId = tempPolyVertex.UniqueId;
            verts2.Add(newPolyVertex);
        }
        if (reversed2)
        {
            if (edgeList2[0].EndVertex == edgeList2.LastElement.StartVertex)
                verts2.Add(verts2[0]);
            else
            {
                tempBrep.MakeStandalonePolyVertex(edgeList2.LastElement.StartPoint, tol, out newPolyVertex);
                newPolyVertex.UniqueId = edgeList2.LastElement.StartVertex.UniqueId;
                verts2.Add(newPolyVertex);
            }
        }
        else
        {
            if (edgeList2[0].StartVertex == edgeList2.LastElement.EndVertex)
                verts2.Add(verts2[0]);
            else
            {
                tempBrep.MakeStandalonePolyVertex(edgeList2.LastElement.EndPoint, tol, out newPolyVertex);
                newPolyVertex.UniqueId = edgeList2.LastElement.EndVertex.UniqueId;
                verts2.Add(newPolyVertex);
            }
        }

        // The two lists end up running in opposite directions, which is the ordering the strip
        // builders are called with.
        if (reversed1)
            verts1.ReverseArray();
        if (!reversed2)
            verts2.ReverseArray();

        return tempBrep;
    }

    /// <summary>
    /// Fills newFaces with the bridge faces that join edgeList1 and edgeList2 in polyBrep.
    /// numSegments is raised to 2 when the normals nearly oppose on closed chains. weight1 and
    /// weight2 scale the normal tangents, as percentages of the average rung length. Returns
    /// Success once the faces are copied, or UnknownError if the middle-vertex rows differ in size.
    /// </summary>
    public IwModelerErrorCodes BridgeSynchronizedEdges(IwPolyBrep polyBrep,
        IwTArray<IwPolyEdge> edgeList1, bool reversed1,
        IwTArray<IwPolyEdge> edgeList2, bool reversed2,
        bool openEdges,
        ref int numSegments,
        double weight1, double weight2,
        IwVector3d norm1,
        IwVector3d norm2,
        IwTArray<IwPolyFace> newFaces)
    {
        // newFaces is cleared, so on return it holds only the faces copied by this call.
        newFaces.ReSet();

        double tol = polyBrep.Tolerance;

        // find midpoint of edge lists
        IwVector3d midPoint1 = IwVector3d.Zero;
        foreach (IwPolyEdge edge in edgeList1)
        {
            midPoint1 += edge.Evaluate(0.5);
        }
        midPoint1 /= edgeList1.Size;

        IwVector3d midPoint2 = IwVector3d.Zero;
        foreach (IwPolyEdge edge in edgeList2)
        {
            midPoint2 += edge.Evaluate(0.5);
        }
        midPoint2 /= edgeList2.Size;

        // diff runs from the centre of the first chain to the centre of the second. Each normal is
        // flipped to point along diff, so both Hermite tangents head from side 1 toward side 2.
        IwVector3d diff = midPoint2 - midPoint1;

        // swap normal directions if they're facing backwards
        if (diff.Dot(norm1) < 0.0)
            norm1 = -norm1;
        if (diff.Dot(norm2) < 0.0)
            norm2 = -norm2;

        // if normals are too diverging, then force a minimum of 2 segments
        if ((norm1.LengthSquared() > 1e-24) &&
            (norm2.LengthSquared() > 1e-24) &&
            (norm1.AngleBetweenInDegrees(norm2) > 175.0) &&
            !openEdges)
        {
            // Even after flipping, an angle above 175 degrees means the normals still face each
            // other. Forcing two segments inserts a middle row instead of one straight span.
            numSegments = Math.Max(2, numSegments);
        }

        // True only when the first list has more than one edge and both chains close in their
        // given direction. It later lets the last row of middle vertices connect back to the
        // first.
        bool isSingleCyclic = false;
        if (edgeList1.Size > 1)
        {
            bool edges1Closed = false;
            if (reversed1)
            {
                if (edgeList1.FirstElement.EndVertex == edgeList1.LastElement.StartVertex)
                    edges1Closed = true;
            }
            else
            {
                if (edgeList1.FirstElement.StartVertex == edgeList1.LastElement.EndVertex)
                    edges1Closed = true;
            }

            bool edges2Closed = false;
            if (reversed2)
            {
                if (edgeList2.FirstElement.EndVertex == edgeList2.LastElement.StartVertex)
                    edges2Closed = true;
            }
            else
            {
                if (edgeList2.FirstElement.StartVertex == edgeList2.LastElement.EndVertex)
                    edges2Closed = true;
            }

            if (edges1Closed && edges2Closed)
                isSingleCyclic = true;
        }


        IwTArray<IwPolyVertex> s1 = [];
        IwTArray<IwPolyVertex> s2 = [];
        IwTArray<IwPolyEdge> mergedEdgeArray = [];
        IwPolyBrep? tempBrep = null;
        IwPolyShell? tempShell;
        // origEdges holds both chains and is passed when copying faces back, so the copies can
        // attach to the original edges.
        IwTArray<IwPolyEdge> origEdges = new(edgeList1);

        origEdges.Append(edgeList2);

        IwTArray<IwPolyVertex> k1 = [];
        IwTArray<IwPolyVertex> k2 = [];
        IwTArray<IwPolyEdge> edgesToConnectWires = [];
        IwTArray<bool> edgesToConnectWires_reversed = [];
        // Closed chains of equal size can be paired at any cyclic offset. Each offset is tried,
        // and the one whose quads twist least in total is kept.
        if (!openEdges && (edgeList1.Size == edgeList2.Size))
        {
            IwPolyBrep? bestTempBrep = null;
            double bestMaxTwist = 1.7976931348623158e+307;
            for (int rOffset = 0; rOffset < edgeList1.Size; rOffset++)
            {
                // A fresh temporary brep is built on every pass because
                // CreateQuadStripWithVertices changes it. The call also refills s1 and s2.
                IwPolyBrep? thisTempBrep = MakeTempBrepVertsFromEdgeLists(tol,
                    edgeList1, reversed1,
                    edgeList2, reversed2,
                    s1, s2,
                    out tempShell);

                IwTArray<IwPolyFace> newQuads = [];
                if (rOffset > 0)
                {
                    // The repeated closing vertex is removed before rotating and re-added from the
                    // new first element. This keeps s1 closed at its new start, for example
                    // [a,b,c,a] becomes a rotation of [a,b,c] followed by its first vertex.
                    s1.RemoveLast();
                    s1.RotateArray(rOffset);
                    s1.Add(s1.FirstElement!);
                }

                thisTempBrep.CreateQuadStripWithVertices(tempShell!, s1, s2, newQuads);

                // Despite its name, this holds the sum of every quad's twist, not the largest one.
                double thisMaxTwist = 0.0;
                foreach (IwPolyFace f in newQuads)
                    thisMaxTwist += ComputeQuadFaceLaminaTwistAngle(f);

                // The comparison is strict, so among equal totals the earliest offset, starting
                // with offset 0, is kept.
                if (thisMaxTwist < bestMaxTwist)
                {
                    bestMaxTwist = thisMaxTwist;
                    // Only the winning brep survives. The previous best and every losing brep are
                    // disposed here.
                    bestTempBrep?.Dispose();
                    bestTempBrep = thisTempBrep;

                    // k1 and k2 keep the winning vertex order without the trailing closing vertex,
                    // and are used later to recognise rungs.
                    k1 = new(s1);
                    k1.RemoveLast();

                    k2 = new(s2);
                    k2.RemoveLast();
                }
                else
                {
                    thisTempBrep.Dispose();
                }
            }
            if (bestTempBrep != null)
            {
                tempBrep = bestTempBrep;
                foreach (IwPolyVertex vert in k1)
                {
                    vert.GetStartingPolyEdges(mergedEdgeArray);
                    foreach (IwPolyEdge tempEdge in mergedEdgeArray)
                    {
                        if (tempEdge.IsManifold())
                        {
                            edgesToConnectWires.Add(tempEdge);
                            edgesToConnectWires_reversed.Add(false);
                        }
                    }
                }
            }
        }

        // Reached for open chains, chains of different size, or when no rotation produced a brep.
        // One triangle strip is built and then merged into quads.
        if (tempBrep == null)
        {
            tempBrep = MakeTempBrepVertsFromEdgeLists(tol,
                edgeList1, reversed1,
                edgeList2, reversed2,
                s1, s2,
                out tempShell);

            // Here k1 and k2 keep every vertex, including the closing one.
            k1 = new(s1);
            k2 = new(s2);

            IwTArray<IwPolyEdge> newEdges = [];

            // The first and last new edges of the strip are handed to the quad conversion as
            // s1s2edges whenever the strip has more than one edge.
            if (openEdges && (s1.Size == s2.Size))
            {
                tempBrep.CreateTriangleStripWithMatchingVertices(tempShell!, s1, s2, null, null, newEdges);
                IwTArray<IwPolyEdge> s1s2edges = [];
                if (newEdges.Size > 1)
                {
                    s1s2edges.Add(newEdges[0]);
                    s1s2edges.Add(newEdges.LastElement);
                }
                tempBrep.ConvertTrianglesToQuadsNonOptimal(newEdges, s1s2edges, edgesToConnectWires);
            }
            else
            {
                tempBrep.CreateTriangleStripWithVertices(tempShell!, s1, s2, null, null, newEdges);
                IwTArray<IwPolyEdge> s1s2edges = [];
                if (newEdges.Size > 1)
                {
                    s1s2edges.Add(newEdges[0]);
                    s1s2edges.Add(newEdges.LastElement);
                }

                tempBrep.ConvertTrianglesToQuadsOptimally(newEdges, 180.0, 75.0, s1s2edges, edgesToConnectWires);
            }

        }

        // determine the edges that still need wires (and of those edges, the edges that are reversed)
        // after this section, edgesToConnectWires are sorted together into a loop, and edgesToConnectWires_reversed[x] corresponds to edgesToConnectWires[x]
        edgesToConnectWires.ReSet();
        edgesToConnectWires_reversed.ReSet();
        // A rung is a temporary edge with one end on each side. A k1→k2 half-edge is taken as
        // forward, and a k2→k1 half-edge only when it is a lamina, where no k1→k2 partner exists.
        // This gives each rung one entry, with a flag telling whether it runs from side 2 to side
        // 1.
        foreach (IwPolyEdge e in tempBrep.GetPolyEdges())
        {
            IwPolyVertex a = e.StartVertex;
            IwPolyVertex b = e.EndVertex;

            if (k1.Contains(a) && k2.Contains(b))
            {
                edgesToConnectWires.Add(e);
                edgesToConnectWires_reversed.Add(false);
            }

            if (k2.Contains(a) && k1.Contains(b) && e.IsLamina())
            {
                edgesToConnectWires.Add(e);
                edgesToConnectWires_reversed.Add(true);
            }

        }
        IwTArray<IwPolyEdge> chosenEdgelist = [];
        IwTArray<bool> chosenReversedlist = [];

        // The chain is seeded with the last candidate found, and its flag moves in step with it so
        // both lists stay parallel.
        chosenEdgelist.Add(edgesToConnectWires.LastElement!);
        edgesToConnectWires.RemoveLast();
        chosenReversedlist.Add(edgesToConnectWires_reversed.LastElement!);
        edgesToConnectWires_reversed.RemoveLast();
        bool done = false;
        while (!done)
        {
            // Two CCW steps from a rung inside a quad reach the rung across that face. That
            // half-edge, or its radial twin, is the next link forward.
            IwPolyEdge ccwEdge = chosenEdgelist.LastElement!.CCWPolyEdge.CCWPolyEdge;
            int j;
            if (edgesToConnectWires.FindElement(ccwEdge, out j))
            {
                chosenEdgelist.Add(ccwEdge);
                chosenReversedlist.Add(edgesToConnectWires_reversed[j]);
                edgesToConnectWires.RemoveAt(j);
                edgesToConnectWires_reversed.RemoveAt(j);
                continue;
            }
            IwPolyEdge nradial = ccwEdge.Radial!;
            if (nradial != null && edgesToConnectWires.FindElement(nradial, out j))
            {
                chosenEdgelist.Add(nradial);
                chosenReversedlist.Add(edgesToConnectWires_reversed[j]);
                edgesToConnectWires.RemoveAt(j);
                edgesToConnectWires_reversed.RemoveAt(j);
                continue;
            }
            // When forward growth stalls, the chain is extended at its front by crossing from the
            // first rung's radial face to the rung opposite it.
            IwPolyEdge radial = chosenEdgelist.FirstElement!.Radial!;
            if (radial != null)
            {
                IwPolyEdge w = radial.CCWPolyEdge.CCWPolyEdge;
                if (edgesToConnectWires.FindElement(w, out j))
                {
                    chosenEdgelist.InsertAt(0, w);
                    chosenReversedlist.InsertAt(0, edgesToConnectWires_reversed[j]);
                    edgesToConnectWires.RemoveAt(j);
                    edgesToConnectWires_reversed.RemoveAt(j);
                    continue;
                }
                else
                {
                    IwPolyEdge wradial = w.Radial!;
                    if (wradial != null && edgesToConnectWires.FindElement(wradial, out j))
                    {
                        chosenEdgelist.InsertAt(0, wradial);
                        chosenReversedlist.InsertAt(0, edgesToConnectWires_reversed[j]);
                        edgesToConnectWires.RemoveAt(j);
                        edgesToConnectWires_reversed.RemoveAt(j);
                        continue;
                    }
                    else
                    {
                        // The loop stops once neither end can grow. Candidates never reached are
                        // dropped when the arrays are rebuilt below.
                        done = true;
                        continue;
                    }
                }
            }
            else
            {
                done = true;
            }
        }
        // redefine the array with an (possibly reordered) copy of the found edges
        edgesToConnectWires.ReSet();
        edgesToConnectWires_reversed.ReSet();
        edgesToConnectWires.Append(chosenEdgelist);
        edgesToConnectWires_reversed.Append(chosenReversedlist);


        // With one segment the rungs stay as single edges, and the faces are copied as built.
        if (numSegments > 1)
        {
            IwTArray<IwVector3d> controlPoints = [];
            IwTArray<IwTArray<IwPolyVertex>> createdMiddleVerts = [];
            IwVector3d outwardInterpolatedFirstPoint = IwVector3d.Zero;
            IwVector3d outwardInterpolatedLastPoint = IwVector3d.Zero;
            double avgLength = 0.0;
            // Averages rung length and both rung ends. The flag is used so that "first" is always
            // the side-1 end, giving average start and end points for the shared profile curve.
            for (int i = 0; i < edgesToConnectWires.Size; i++)
            {
                IwPolyEdge edge = edgesToConnectWires[i];
                bool reversed = chosenReversedlist[i];

                avgLength += edge.Length();

                IwVector3d outwardInterpolatedFirst = edge.StartPoint;
                IwVector3d outwardInterpolatedLast = edge.EndPoint;
                if (reversed)
                {
                    outwardInterpolatedFirst = edge.EndPoint;
                    outwardInterpolatedLast = edge.StartPoint;
                }


                // control points
                outwardInterpolatedFirstPoint += outwardInterpolatedFirst;
                outwardInterpolatedLastPoint += outwardInterpolatedLast;
            }

            avgLength /= edgesToConnectWires.Size;
            outwardInterpolatedFirstPoint /= edgesToConnectWires.Size;
            outwardInterpolatedLastPoint /= edgesToConnectWires.Size;
            // The weights act as percentages of the average rung length, for example weight1 = 50
            // with avgLength 2 gives a tangent of length 1 along norm1.
            double norm1Length = weight1 * avgLength / 100.0;
            double norm2Length = weight2 * avgLength / 100.0;
            // This single curve from the averaged side-1 point to the averaged side-2 point sets
            // the shape that every rung follows.
            IwHermiteCurve controlPointsCurve =
                new(outwardInterpolatedFirstPoint, norm1Length * norm1,
                outwardInterpolatedLastPoint, norm2Length * norm2, 3);

            for (int i = 0; i < edgesToConnectWires.Size; i++)
            {
                IwPolyEdge edge = edgesToConnectWires[i];
                bool reversed = chosenReversedlist[i];

                double len = edge.Length();

                // get differentiate internal Edge-points along Hermite
                IwVector3d tempip1 = edge.StartPoint;
                IwVector3d tempip2 = edge.EndPoint;
                if (reversed)
                {
                    tempip1 = edge.EndPoint;
                    tempip2 = edge.StartPoint;
                }

                if ((weight1 <= 0.01) && (weight2 < 0.01))
                {
                    IwBSplineCurve? tempcurve = null;
                    IwBSplineCurve.CreateLineSegment(3, tempip1, tempip2, out tempcurve);
                }
                else
                {
                    IwHermiteCurve tempcurve =
                        new(tempip1, norm1Length * norm1, tempip2, norm2Length * norm2, 3);
                }

                // create middle verts
                controlPoints.ReSet();
                IwVector3d curveStart = default, curveEnd = default, tempn1 = default, tempn2 = default, te1 = default, te2 = default;
                // The unit tangents at both ends of the profile are the references for how far the
                // curve has turned at each sample.
                controlPointsCurve.Evaluate1stNormalized(0.0, true, out curveStart, out te1);
                controlPointsCurve.Evaluate1stNormalized(1.0, true, out curveEnd, out te2);

                // Samples the profile at j/numSegments for j = 1 … numSegments-1, for example 1/3
                // and 2/3 when numSegments is 3, giving numSegments-1 interior points per rung.
                for (int j = 1; j < numSegments; j++)
                {
                    double edgeProportion = 1.0 * j / (numSegments * 1.0);

                    controlPointsCurve.Evaluate1stNormalized(edgeProportion, true, out tempn1, out tempn2);
                    // Each rotation axis is built from an end tangent and the tangent at the
                    // sample, and each angle is the turn between them about that axis.
                    IwVector3d axis1 = te1 * tempn2;
                    axis1.Unitize();
                    IwVector3d axis2 = tempn2 * te2;
                    axis2.Unitize();

                    IwVector3d outwardInterpolated = tempn1 - curveStart;
                    IwVector3d inwardInterpolated = tempn1 - curveEnd;

                    double angle1 = axis1.CCWAngleBetweenInDegrees(te1, tempn2),
                        angle2 = axis2.CCWAngleBetweenInDegrees(te2, tempn2);

                    // p1 turns this rung's side-1 end about the profile start by the start-side
                    // angle and shifts it by the sample's offset from the start. p2 does the same
                    // from the side-2 end, and their midpoint blends the two estimates.
                    IwAxis2Placement c1 = new(false);
                    c1.RotateAboutAxisAtPointDegrees(angle1, curveStart, axis1);
                    IwVector3d p1 = c1.TransformPoint(tempip1) + outwardInterpolated;

                    IwAxis2Placement c2 = new(false);
                    c2.RotateAboutAxisAtPointDegrees(angle2, curveEnd, axis2);
                    IwVector3d p2 = c2.TransformPoint(tempip2) + inwardInterpolated;

                    controlPoints.Add(0.5 * (p1 + p2));
                }
                IwTArray<IwPolyVertex> tempList = [];
                createdMiddleVerts.Add(tempList);
                // Points are consumed from the end of the list, so the one nearest the edge's end
                // vertex is split off first. For reversed rungs the list is reversed before and
                // after, so every tempList holds its vertices in the same order, from the last
                // sample to the first.
                if (!reversed)
                {
                    while (controlPoints.Size > 0)
                    {
                        tempBrep.MakeVertexSplitPolyEdge(edge,
                            controlPoints.LastElement!,
                            out _,
                            out IwPolyVertex newVertex);
                        tempList.Add(newVertex);
                        controlPoints.RemoveLast();
                    }
                }
                else
                {
                    controlPoints.ReverseArray();
                    while (controlPoints.Size > 0)
                    {
                        tempBrep.MakeVertexSplitPolyEdge(edge,
                            controlPoints.LastElement!,
                            out _,
                            out IwPolyVertex newVertex);
                        tempList.Add(newVertex);
                        controlPoints.RemoveLast();
                    }
                    tempList.ReverseArray();
                }
            }

            IwPolyEdge? fromEdge = null, toEdge = null;
            // Joins the j-th middle vertex of each rung to the j-th of the previous rung, which
            // divides the bridge into numSegments rows. Rung 0 joins the last rung only on a
            // closed cyclic bridge, and unequal row sizes stop with UnknownError.
            for (int i = 0; i < createdMiddleVerts.Size; i++)
            {
                if (isSingleCyclic || (i != 0))
                {
                    IwTArray<IwPolyVertex> curMidArray = createdMiddleVerts[i];
                    IwTArray<IwPolyVertex>? prevMidArray = null;
                    int prevIndex;
                    if (i == 0)
                    {
                        prevMidArray = createdMiddleVerts.LastElement!;
                    }
                    else
                    {
                        prevIndex = i - 1;
                        prevMidArray = createdMiddleVerts[prevIndex];
                    }
                    if (prevMidArray.Size != curMidArray.Size)
                    {
                        IwAssert.Fails();
                        return IwModelerErrorCodes.UnknownError;
                    }
                    for (int j = 0; j < curMidArray.Size; j++)
                    {
                        IwPolyVertex curMidVert = curMidArray[j];
                        IwPolyVertex prevMidVert = prevMidArray[j];
                        // An edge is added only when both vertices lie on a shared face, reported
                        // through fromEdge and toEdge. It is then made inside the face that owns
                        // fromEdge.
                        if (tempBrep.CanMakeEdgeBetweenVerticesNoGeometryCheck(curMidVert, prevMidVert, ref fromEdge, ref toEdge))
                        {
                            fromEdge!.PolyFace.MakeManifoldEdge(fromEdge,
                                toEdge,
                                false,
                                out _,
                                out _,
                                out _,
                                false);
                        }
                    }
                }
            }
        }

        // copy the faces
        IwTArray<IwPolyFace> tempFaces = [];
        // All temporary faces, original and split, are copied into polyBrep. The copied vertex ids
        // and origEdges let them join the existing geometry.
        tempBrep.GetPolyFaces(tempFaces);
        polyBrep.CopyFacesFromWithVertexIDHelp(tempBrep, tempFaces, origEdges, newFaces, false);

        foreach (IwPolyFace f in newFaces)
        {
            if (!UndoDisabled)
            {
                // Ids of the faces in polyBrep, not the temporary ones, are recorded for undo.
                MakeFacesUndoGet().Add(f.UniqueId);
            }
        }

        // The temporary brep is disposed only after the copy, since CopyFacesFromWithVertexIDHelp
        // reads from it.
        tempBrep.Dispose();
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Rotates a closed edge array so it starts at the edge whose midpoint scores lowest. The score
    /// is ten times the value LineClosestPoint gives on the y line plus the value on the z line,
    /// with both lines through edge 0's midpoint. Edge 0 therefore scores 0, and only a negative
    /// score moves the start, for example y = -0.5 and z = 1 give -4.
    /// </summary>
    public static void RotateClosedEdgeArrayToMinimum(IwTArray<IwPolyEdge> edges, bool reversed, IwVector3d yAxis, IwVector3d zAxis)
    {
        double closestScore = 0.0;
        int closestRotation = 0;

        IwVector3d pointAt = edges[0].Evaluate(0.5);
        for (int i = 1; i < edges.Size; i++)
        {

            IwVector3d p = edges[i].Evaluate(0.5);
            IwGeometryUtilities.LineClosestPoint(pointAt, yAxis, p, out double yclosestTo1);
            IwGeometryUtilities.LineClosestPoint(pointAt, zAxis, p, out double zclosestTo1);

            if (((yclosestTo1 * 10) + zclosestTo1) < closestScore)
            {
                closestScore = ((yclosestTo1 * 10) + zclosestTo1);
                closestRotation = i;
            }
        }
        if (closestRotation > 0)
        {
            edges.RotateArray(closestRotation);
        }
    }

    /// <summary>
    /// Rotates by a signed count. A negative count is turned into a positive count of the same
    /// effect, for example size 5 and rotation -2 gives 3, and 0 leaves the array as it is.
    /// </summary>
    public static void RotateClosedEdgeArrayByIndex(IwTArray<IwPolyEdge> edges, int rotation)
    {
        if (rotation == 0)
            return;

        int rotation2;
        if (rotation < 0)
        {
            int a = Math.Abs(rotation);
            rotation2 = edges.Size - a;
        }
        else
        {
            rotation2 = Math.Abs(rotation);
        }
        edges.RotateArray(rotation2);
    }

    /// <summary>
    /// Reorders edgeList in place into one chain, starting from its first edge. Each step appends
    /// an edge that starts where the chain ends, the last match in the scan winning, or else
    /// prepends one that ends where the chain starts. If neither exists it asserts and stops, and
    /// the edges not yet placed are left out of edgeList.
    /// </summary>
    public void SortEdgesIntoLoop(IwTArray<IwPolyEdge> edgeList)
    {
        IwTArray<IwPolyEdge> tempCopy = new(edgeList);
        edgeList.ReSet();
        edgeList.Add(tempCopy[0]);
        tempCopy[0] = null!;
        tempCopy.RemoveFirst();
        while (tempCopy.Size > 0)
        {
            IwPolyVertex currentEndVert = edgeList.LastElement!.EndVertex;
            int nextIndex = -1;
            for (int i = 0; i < tempCopy.Size; i++)
            {
                if (tempCopy[i].StartVertex == currentEndVert)
                {
                    nextIndex = i;
                }
            }
            if (nextIndex != -1)
            {
                edgeList.Add(tempCopy[nextIndex]);
                tempCopy.RemoveAt(nextIndex);
            }
            else
            {
                IwPolyVertex firstFoundVertex = edgeList[0].StartVertex;

                nextIndex = -1;
                for (int i = 0; i < tempCopy.Size; i++)
                {
                    if (tempCopy[i].EndVertex == firstFoundVertex)
                    {
                        nextIndex = i;
                    }
                }
                if (nextIndex != -1)
                {
                    edgeList.InsertAt(0, tempCopy[nextIndex]);
                    tempCopy.RemoveAt(nextIndex);
                }
                else
                {
                    // failure
                    IwAssert.Fails();
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Classifies an edge list, comparing each edge with the next one and wrapping at the end. If
    /// every end meets the next start, it is closed and not reversed. Otherwise the test is run
    /// with starts against ends: a full match is closed and reversed, for example c→a, b→c, a→b. A
    /// break only at the wrap is open and reversed, for example b→a, c→b. Any other break gives
    /// open and not reversed.
    /// </summary>
    private void GetEdgeListInfo(IwTArray<IwPolyEdge> edges, out bool closed, out bool reversed)
    {
        closed = true;
        reversed = false;
        int size = edges.Size;
        bool reverseTested = false;
        for (int i = 0; i < size; i++)
        {
            if (edges[i].EndVertex != edges[(i + 1) % size].StartVertex)
            {
                closed = false;
                reverseTested = true;
                break;
            }
        }
        if (reverseTested)
        {
            closed = true;
            reversed = true;
            for (int i = 0; i < size; i++)
            {
                if (edges[i].StartVertex != edges[(i + 1) % size].EndVertex)
                {
                    closed = false;
                    if (i + 1 == size)
                        break;
                    else
                    {
                        reversed = false;
                        return;
                    }
                }
            }
        }
    }
}
