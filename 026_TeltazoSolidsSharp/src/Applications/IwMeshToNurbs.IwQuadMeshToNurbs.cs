/*
 * Extends the quad-mesh-to-NURBS converter with two passes over OrigMesh.
 * EdgeDetectionByValenceTrace decides which edges become sharp by clearing IsSmooth: it seeds
 * trace sets from composite-face borders, split or material edges, non-quad faces,
 * irregular-valence vertices, edges over the transition ratio and interior crease ends.
 * TraceOneLevel, EdgeDetectionByTracingEdges and GetConnectedTraceEdges then grow those seeds. A
 * shared touchedEdges/touchedVertices pair stops any edge from being claimed twice.
 * FixupValenceVertices gathers the quad faces around each vertex whose valence is not 4 into
 * frozen composite faces. Both methods read the per-vertex valence attribute and never compute it,
 * so it must be filled in before they run.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {

        /// <summary>
        /// Works in stages, and the order matters. First it fixes hard edges that come from the
        /// input. It then seeds level-1 traces (high valence, crease ends, hard corners) and
        /// level-2 traces (valence 2 or 3), grows them, and makes every traced edge sharp. The
        /// optional fillet-break rounds and the quad-extension rounds run last. filletBreakRatio at
        /// or below 0 turns off the fillet-break stage.
        /// </summary>
        internal void EdgeDetectionByValenceTrace(double filletBreakRatio)
        {
            IwTArray<IwPolyEdge> edgesOfComposite = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> facesOfComposite = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> tempTouchedEdges;
            // Each entry is one trace set that begins with a single seed edge; the set is grown in
            // place and later every edge in it is made non-smooth.
            IwTArray<IwTArray<IwPolyEdge>> levels1Trace = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<IwTArray<IwPolyEdge>> levels2Trace = new IwTArray<IwTArray<IwPolyEdge>>();
            // Edges already claimed by a composite face, a hard feature or a trace. Later stages
            // and the tracing helpers skip or extend from these.
            HashSet<IwPolyEdge> touchedEdges = new HashSet<IwPolyEdge>();
            HashSet<IwPolyVertex> touchedVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwMTNCompositeFace> compFaces = GetCompositeFaces();
            int i;
            IwTArray<IwPolyEdge> adjEdges = new IwTArray<IwPolyEdge>();

            // Fences off every composite face, so that no trace starts from or runs through an
            // edge that touches one.
            foreach (IwMTNCompositeFace compFace in compFaces)
            {
                foreach (IwPolyFace polyFace in compFace.FacesOfComposite)
                {
                    polyFace.GetPolyEdges(adjEdges);
                    foreach (IwPolyEdge polyEdge in adjEdges)
                    {
                        touchedEdges.Add(polyEdge); //keeps from tracing any edge that is next to a composite face

                        //confirm outside edge neighbors are nonsmooth otherwise break things
                        if (polyEdge.IsManifold())
                        {
                            IwPolyEdge radEdge = polyEdge.Radial;
                            IwPolyFace radFace = radEdge.PolyFace;
                            IwMTNCompositeFace radCompFace = null;

                            if (FaceToCompositeMap.ContainsKey(radFace))
                                radCompFace = FaceToCompositeMap[radFace];
                            // A radial face that is missing from FaceToCompositeMap leaves
                            // radCompFace null. That never equals compFace, so a border to any
                            // plain face or to another composite is made sharp on both sides.
                            if (radCompFace != compFace)
                            {
                                polyEdge.Attr().IsSmooth = false;
                                radEdge.Attr().IsSmooth = false;
                            }
                        }
                        touchedVertices.Add(polyEdge.StartVertex); //Vertices of touchedEdges don't get used again
                    }
                }
            }

            OrigMesh.GetPolyEdges(edgesOfComposite);
            i = edgesOfComposite.Size;

            for (i = 0; i < edgesOfComposite.Size; i++)
            {
                IwPolyEdge polyEdge = edgesOfComposite[i];
                IwPolyEdge radEdge = polyEdge.Radial;

                // Boundary edges have no radial face and are skipped here.
                if (radEdge == null || radEdge.PolyFace == null)
                    continue;

                bool isSplitEdge = false;

                IwPolyEdge lowerEdge = polyEdge;
                // An edge is treated as a split when either side has UserIndex1 of -1, or when the
                // faces on its two sides carry different MaterialID values. Both half-edges are
                // then touched and made sharp.
                if (lowerEdge.UserIndex1 == -1 || radEdge.UserIndex1 == -1)
                    isSplitEdge = true;

                if (lowerEdge.PolyFace == null || radEdge.PolyFace == null)
                    continue;

                if (lowerEdge.PolyFace.MaterialID != radEdge.PolyFace.MaterialID)
                    isSplitEdge = true;

                if (isSplitEdge == true)
                {
                    lock (this)
                    {
                        if (!touchedEdges.Contains(polyEdge))
                            touchedEdges.Add(polyEdge);
                        if (!touchedEdges.Contains(radEdge))
                            touchedEdges.Add(radEdge);
                    }
                    lowerEdge.Attr().IsSmooth = false;
                    if (lowerEdge.Radial != null)
                        lowerEdge.Radial.Attr().IsSmooth = false;
                }
            }

            int j = edgesOfComposite.Size;

            IwPolyBrep testInPolyBrep4 = OriginalInputPolyBrep;
            for (i = 0; i < j; i++)
            {
                IwPolyEdge mpe = edgesOfComposite[i];

                if (mpe.Radial == null)
                    continue;

                IwPolyEdge initEdge = mpe; ;
                if (mpe == null) { IwAssert.Fails(); }
                int edgeID = mpe.UniqueId;
                IwPolyEdge testEdge = testInPolyBrep4.IDMappersGetPolyEdge(edgeID);
                if (testEdge != null)
                {
                    Polygon.ExtensionMethodsForSubDModeling.IsSubDCrease(testEdge, out double gradeSize);
                }
            }

            // edges of non-quad faces are not smoothed
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            // Faces with more than 4 edges make all of their edges sharp. Faces with fewer than 4
            // edges are handled further down. Quads pass through unchanged.
            OrigMesh.GetPolyFaces(polyFaces);
            foreach (IwPolyFace polyFace in polyFaces)
            {
                polyFace.GetPolyEdges(edgesOfComposite);
                if (edgesOfComposite.Size > 4)
                {
                    foreach (IwPolyEdge bpe in edgesOfComposite)
                    {
                        if (!touchedEdges.Contains(bpe))
                            touchedEdges.Add(bpe);
                        IwPolyEdge lowerEdge = bpe;
                        lowerEdge.Attr().IsSmooth = false;
                        if (lowerEdge.Radial != null)
                            lowerEdge.Radial.Attr().IsSmooth = false;
                    }
                }

                // For faces with fewer than 4 edges, such as triangles, the corner vertices first
                // get skipValenceTrace. An edge is made sharp only where the face across it is a
                // quad.
                if (edgesOfComposite.Size < 4)
                {
                    foreach (IwPolyEdge bpe in edgesOfComposite)
                    {
                        if (!touchedEdges.Contains(bpe))
                            touchedEdges.Add(bpe);
                        IwPolyEdge lowerEdge = bpe;
                        lowerEdge.StartVertex.Attr().skipValenceTrace = true;
                        lowerEdge.EndVertex.Attr().skipValenceTrace = true;
                        if (bpe.Radial != null)
                        {
                            if (!touchedEdges.Contains(bpe.Radial))
                                touchedEdges.Add(bpe.Radial);
                            IwPolyFace radFace = bpe.Radial.PolyFace;

                            if (radFace != null && radFace.GetNumberOfPolyEdges() == 4)
                            {
                                lowerEdge.Attr().IsSmooth = false;
                                lowerEdge.Radial.Attr().IsSmooth = false;
                            }
                        }
                        // Clears the skip flag again when more than 2 quads meet at the vertex.
                        // For example, a triangle corner that touches 3 quads counts 3 and stays
                        // traceable, while one that touches only 2 quads stays skipped.
                        lowerEdge.StartVertex.GetPolyFaces(facesOfComposite);
                        int numInValidQuadPatch = 0;
                        foreach (IwPolyFace testFace in facesOfComposite)
                        {
                            if (testFace.GetNumberOfPolyEdges() == 4)
                                numInValidQuadPatch++;
                        }
                        if (numInValidQuadPatch > 2)
                            lowerEdge.StartVertex.Attr().skipValenceTrace = false;

                        lowerEdge.EndVertex.GetPolyFaces(facesOfComposite);
                        numInValidQuadPatch = 0;
                        foreach (IwPolyFace testFace in facesOfComposite)
                        {
                            if (testFace.GetNumberOfPolyEdges() == 4)
                                numInValidQuadPatch++;
                        }
                        if (numInValidQuadPatch > 2)
                            lowerEdge.EndVertex.Attr().skipValenceTrace = false;
                    }
                }
            }
            // feature polygon tagging for t-spline nurbsification
            OrigMesh.GetPolyEdges(edgesOfComposite);
            IwTArray<IwPolyVertex> origMeshPolyVertices = OrigMesh.GetPolyVertices();
            HashSet<IwPolyVertex> laminaVertices = new HashSet<IwPolyVertex>();
            foreach (IwPolyVertex polyVertex in origMeshPolyVertices)
            {
                if (polyVertex.IsLaminaVertex())
                {
                    laminaVertices.Add(polyVertex);
                }
            }

            // Seeds traces from the start vertex of each untouched, non-skipped edge, based on its
            // valence. Valence above 4 goes to level 1, valence 2 or 3 goes to level 2, and
            // valence 4 or any other value is not seeded.
            foreach (IwPolyEdge polyEdge in edgesOfComposite)
            {
                if (touchedEdges.Contains(polyEdge))
                    continue;
                if (polyEdge.Radial != null && touchedEdges.Contains(polyEdge.Radial))
                    continue;
                IwPolyVertex vert = polyEdge.StartVertex;
                if (vert.Attr().skipValenceTrace)
                    continue;
                int valence = vert.Attr().valence;

                // A lamina vertex with NonValence4BitFlag is always treated as valence 6, even on
                // a lamina edge. Any other lamina vertex below valence 4 is dropped, and one at 4
                // or above is raised to 6. Lamina edges are then skipped unless the flag case
                // applied.
                if (laminaVertices.Contains(polyEdge.StartVertex) &&
                    polyEdge.StartVertex.TestFlag(ListNodeBitFlags.NonValence4BitFlag))
                {
                    // if any polyedge is one which is adjacent to a trimmed off crossing edge
                    // this vertex goes thru the extremely high valence trace
                    valence = 6;
                }
                else
                {
                    if (laminaVertices.Contains(polyEdge.StartVertex) == true)
                    {
                        if (valence < 4)
                            continue;
                        valence = 6;
                    }

                    if (polyEdge.IsLamina())
                        continue;
                }
                if (valence > 4)
                {
                    // Each seed gets its own one-edge trace set, so each one is grown on its own.
                    tempTouchedEdges = new IwTArray<IwPolyEdge>();
                    tempTouchedEdges.Add(polyEdge);
                    levels1Trace.Add(tempTouchedEdges);

                    if (!touchedEdges.Contains(polyEdge))
                        touchedEdges.Add(polyEdge);
                    if (!touchedVertices.Contains(polyEdge.StartVertex))
                        touchedVertices.Add(polyEdge.StartVertex);
                }
                else if (valence == 3 || valence == 2)
                {
                    tempTouchedEdges = new IwTArray<IwPolyEdge>();
                    tempTouchedEdges.Add(polyEdge);
                    levels2Trace.Add(tempTouchedEdges);

                    if (!touchedEdges.Contains(polyEdge))
                        touchedEdges.Add(polyEdge);
                    if (!touchedVertices.Contains(polyEdge.StartVertex))
                        touchedVertices.Add(polyEdge.StartVertex);
                }
            }

            // smoothness flags for T-Splines
            foreach (IwPolyEdge polyEdge in edgesOfComposite)
            {
                var testME = polyEdge;
                var testV = testME.StartVertex;
                if (testV.Attr().skipValenceTrace)
                    continue;
                int valence = testV.Attr().valence;
                if (testME.Attr().violatesMaxSubDTransitionEdgeRatio)
                {
                    tempTouchedEdges = new IwTArray<IwPolyEdge>();
                    if (polyEdge.CWPolyEdge.Radial != null)
                    {
                        tempTouchedEdges = new IwTArray<IwPolyEdge>();
                        tempTouchedEdges.Add(polyEdge.CWPolyEdge.Radial);
                        levels1Trace.Add(tempTouchedEdges);
                        if (!touchedEdges.Contains(polyEdge.CWPolyEdge.Radial))
                            touchedEdges.Add(polyEdge.CWPolyEdge.Radial);
                    }
                }
            }

            // When nothing so far has touched a vertex, the start vertex of the first mesh edge is
            // used. Every edge leaving it becomes a level-1 seed, so tracing still has a place to
            // start.
            if (touchedVertices.Count == 0)
                for (int j3 = 0; j3 < 1; j3++)
                {
                    IwPolyVertex mpv = edgesOfComposite[0].StartVertex;

                    if (j3 == 1)
                        mpv = edgesOfComposite.LastElement.StartVertex;

                    if (j3 == 2)
                        mpv = edgesOfComposite[edgesOfComposite.Size / 3].StartVertex;

                    if (j3 == 3)
                        mpv = edgesOfComposite[(2 * edgesOfComposite.Size) / 3].StartVertex;

                    if (!touchedVertices.Contains(mpv))
                    {
                        touchedVertices.Add(mpv);
                        IwTArray<IwPolyEdge> adjPolyEdges = new IwTArray<IwPolyEdge>();
                        mpv.GetStartingPolyEdges(adjPolyEdges);
                        foreach (IwPolyEdge curEdge in adjPolyEdges)
                        {
                            tempTouchedEdges = new IwTArray<IwPolyEdge>();
                            tempTouchedEdges.Add(curEdge);
                            if (!touchedEdges.Contains(curEdge))
                                touchedEdges.Add(curEdge);
                            levels1Trace.Add(tempTouchedEdges);
                        }
                    }
                }

            //Trace edges of interior vertices where a single crease ends
            IwTArray<IwPolyVertex> polyVertices = OrigMesh.GetPolyVertices();
            IwTArray<IwPolyEdge> connectedEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex polyVertex in polyVertices)
            {
                if (!polyVertex.IsLaminaVertex())
                {
                    polyVertex.GetStartingPolyEdges(connectedEdges);
                    int numManifold = 0;
                    foreach (IwPolyEdge polyEdge in connectedEdges)
                    {
                        if (Polygon.ExtensionMethodsForSubDModeling.IsSubDCrease(polyEdge, out double foo))
                            numManifold++;
                    }
                    if (numManifold == 1)
                    {
                        foreach (IwPolyEdge polyEdge in connectedEdges)
                        {
                            if (!touchedEdges.Contains(polyEdge))
                            {
                                tempTouchedEdges = new IwTArray<IwPolyEdge>();
                                tempTouchedEdges.Add(polyEdge);
                                touchedEdges.Add(polyEdge);
                                levels1Trace.Add(tempTouchedEdges);
                            }
                        }
                    }
                }
            }

            bool found = false;
            // One true entry per level-1 trace set, handed to TraceOneLevel alongside the sets.
            IwTArray<bool> whichTraceMap = new IwTArray<bool>();
            for (i = 0; i < levels1Trace.Size; i++) whichTraceMap.Add(true);
            // TraceOneLevel is called again and again until it reports that it found no further
            // edge. All level-1 traces are grown fully before level 2 starts, so level 1 claims
            // shared edges first through touchedEdges.
            while (!found)
            {
                found = true;
                bool foundLevel1Edge;
                TraceOneLevel(levels1Trace, whichTraceMap, touchedEdges, touchedVertices, out foundLevel1Edge);
                if (foundLevel1Edge)
                    found = false;
            }

            found = false;
            IwTArray<bool> whichTraceMap2 = new IwTArray<bool>();
            for (i = 0; i < levels2Trace.Size; i++) whichTraceMap2.Add(true);
            while (!found)
            {
                found = true;
                bool foundLevel2Edge;
                TraceOneLevel(levels2Trace, whichTraceMap2, touchedEdges, touchedVertices, out foundLevel2Edge);
                if (foundLevel2Edge)
                    found = false;
            }

            // Makes both half-edges of every traced edge sharp. Each trace set is then disposed
            // and the outer list reset, so that level1Trace can be filled again below.
            foreach (IwTArray<IwPolyEdge> traceSet in levels1Trace)
            {
                foreach (IwPolyEdge polyEdge in traceSet)
                {
                    var lowerEdge = polyEdge.Attr(); lowerEdge.IsSmooth = false;
                    if (polyEdge.Radial != null)
                        polyEdge.Radial.Attr().IsSmooth = false;
                }
                traceSet.Dispose();
            }
            levels1Trace.ReSet();

            foreach (IwTArray<IwPolyEdge> traceSet in levels2Trace)
            {
                foreach (IwPolyEdge polyEdge in traceSet)
                {
                    var lowerEdge = polyEdge.Attr(); lowerEdge.IsSmooth = false;
                    if (polyEdge.Radial != null)
                        polyEdge.Radial.Attr().IsSmooth = false;
                }
                traceSet.Dispose();
            }
            levels2Trace.ReSet();

            // After the first tracing, a valence-4 vertex counts the manifold starting edges that
            // are now sharp. If there are exactly 2, and at least one of them has a sharp
            // clockwise neighbour, the edge from that vertex is seeded again at level 1.
            OrigMesh.GetPolyEdges(edgesOfComposite);
            IwTArray<IwPolyEdge> connectedEdges2 = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge poly in edgesOfComposite)
            {
                IwPolyVertex myVert = poly.StartVertex;
                if (myVert.Attr().valence == 4)
                {
                    myVert.GetStartingPolyEdges(connectedEdges2);
                    bool hasHardSide = false;
                    int numSharpEdges = 0;
                    foreach (IwPolyEdge adjEdge in connectedEdges2)
                    {
                        if (!(adjEdge.Attr().IsSmooth) && adjEdge.IsManifold())
                        {
                            numSharpEdges++;
                            if (!(adjEdge.CWPolyEdge.Attr().IsSmooth))
                                hasHardSide = true;
                        }
                    }
                    if (hasHardSide && numSharpEdges == 2)
                    {
                        tempTouchedEdges = new IwTArray<IwPolyEdge>();
                        tempTouchedEdges.Add(poly);
                        levels1Trace.Add(tempTouchedEdges);
                        if (!touchedEdges.Contains(poly))
                            touchedEdges.Add(poly);
                        if (!touchedVertices.Contains(poly.StartVertex))
                            touchedVertices.Add(poly.StartVertex);
                    }
                }
            }

            found = false;
            // whichTraceMap is reset and rebuilt, so that its size matches the new number of
            // level-1 trace sets before tracing resumes.
            whichTraceMap.ReSet();
            for (i = 0; i < levels1Trace.Size; i++) whichTraceMap.Add(true);
            while (!found)
            {
                found = true;
                bool foundLevel1Edge;
                TraceOneLevel(levels1Trace, whichTraceMap, touchedEdges, touchedVertices, out foundLevel1Edge);
                if (foundLevel1Edge)
                    found = false;
            }
            foreach (IwTArray<IwPolyEdge> traceSet in levels1Trace)
            {
                foreach (IwPolyEdge polyEdge in traceSet)
                {
                    var lowerEdge = polyEdge.Attr(); lowerEdge.IsSmooth = false;
                    if (polyEdge.Radial != null)
                        polyEdge.Radial.Attr().IsSmooth = false;
                }
                traceSet.Dispose();
            }
            levels1Trace.ReSet();

            // Each pass checks the chain of edges joined to a marked edge. It skips the chain when
            // its shortest edge is above filletBreakRatio times the longest. Otherwise it records
            // each index where consecutive lengths cross that threshold.
            if (filletBreakRatio > 0.0)
            {
                //will be used to prevent extremely tall bumps added due having two different
                // sized filets on either sides of the "horizontal" edge of a T Vertex within a tripatch
                found = false;

                IwTArray<IwPolyEdge> edgesOfAVert = new IwTArray<IwPolyEdge>();
                IwTArray<double> arclength = new IwTArray<double>();
                IwTArray<IwPolyEdge> foundTracesTemp = new IwTArray<IwPolyEdge>();
                IwTArray<int> posWhereBumpGrows = new IwTArray<int>();

                while (!found)
                {
                    found = true;
                    OrigMesh.GetPolyEdges(edgesOfComposite);
                    HashSet<IwPolyEdge> checkedEdgesList = new HashSet<IwPolyEdge>();

                    foreach (IwPolyEdge mpe in edgesOfComposite)
                    {
                        if (mpe.StartVertex.Attr().skipValenceTrace)
                            continue;
                        if (checkedEdgesList.Contains(mpe)) continue;
                        if (mpe.IsMarked())
                        {
                            GetConnectedTraceEdges(mpe, edgesOfAVert, true);
                            // Starts minLenth at a very large value, so that the first edge length
                            // replaces it.
                            double minLenth = 1.7976931348623158e+307, maxLength = 0.0;
                            arclength.ReSet();
                            foreach (IwPolyEdge mpeInner in edgesOfAVert)
                            {
                                double length = mpeInner.Length();
                                arclength.Add(length);
                                if (length < minLenth) minLenth = length;
                                if (length > maxLength) maxLength = length;
                                checkedEdgesList.Add(mpeInner);
                            }
                            // Example with ratio 0.5 and lengths 3 and 4: the threshold is 2, and
                            // 3 > 2, so the chain is left alone.
                            if (minLenth > filletBreakRatio * maxLength)
                                continue;

                            //if the trace  smallest value is below the number go on
                            posWhereBumpGrows.ReSet();
                            // Example with ratio 0.5 and lengths 1,1,4,4: the threshold is 2. The
                            // step from 1 to 4 at index 2 is recorded. A length exactly on the
                            // threshold never counts, because both tests are strict.
                            double compareVal = arclength[0];
                            for (int j2 = 1; j2 < arclength.Size; j2++)
                            {
                                double currentLength = arclength[j2];
                                if (compareVal < filletBreakRatio * maxLength && currentLength > filletBreakRatio * maxLength)
                                    posWhereBumpGrows.Add(j2);

                                if (compareVal > filletBreakRatio * maxLength && currentLength < filletBreakRatio * maxLength)
                                    posWhereBumpGrows.Add(j2);
                                compareVal = currentLength;
                            }
                            if (posWhereBumpGrows.Size > 0)
                            {
                                // found one of the bumps
                                foundTracesTemp.ReSet();
                                for (int j3 = 0; j3 < posWhereBumpGrows.Size; j3++)
                                {
                                    // At each crossing, the radial of that chain edge's clockwise
                                    // neighbour becomes a new trace start.
                                    IwPolyEdge temp = edgesOfAVert[posWhereBumpGrows[j3]].CWPolyEdge.Radial;
                                    if (temp != null)
                                        foundTracesTemp.Add(temp);
                                }
                                // When new traces are added, the whole edge scan repeats, since
                                // extending traces can create new crossings. The loop ends after a
                                // full pass that adds nothing.
                                if (foundTracesTemp.Size > 0)
                                {
                                    found = false;

                                    // increase the traces
                                    EdgeDetectionByTracingEdges(foundTracesTemp, touchedEdges, touchedVertices);
                                }
                            }
                        }
                    }
                }
            }

            IwTArray<IwPolyEdge> newTouchedLevel1Edges = new IwTArray<IwPolyEdge>();

            found = false;
            int counter = 0;
            // At most 5 rounds. After a round that adds edges, the check runs again.
            while (!found)
            {
                counter++;
                if (counter > 5)
                    break;

                found = true;
                OrigMesh.GetPolyEdges(edgesOfComposite);
                newTouchedLevel1Edges.ReSet();
                // Only touched edges whose start vertex is regular (valence 4), not skipped and
                // not on the boundary are checked. cw and ccw are the neighbours on either side of
                // checkEdge. checkEdge2 is reached from cw through its radial, then that edge's
                // clockwise neighbour, then its radial.
                foreach (IwPolyEdge checkEdge in edgesOfComposite)
                {
                    if (!touchedEdges.Contains(checkEdge))
                        continue;
                    if (checkEdge.StartVertex.Attr().skipValenceTrace)
                        continue;

                    var valence = checkEdge.GetStartVertexValence();
                    if (valence == 4)
                    {
                        IwPolyEdge cw = checkEdge.CWPolyEdge;

                        //If we are not a boundary because we would want to skip those
                        if (checkEdge.Radial != null)
                        {
                            IwPolyEdge ccw = checkEdge.Radial.CCWPolyEdge;

                            if (cw.Radial != null)
                            {
                                IwPolyEdge checkEdge2 = cw.Radial.CWPolyEdge.Radial;

                                // When both neighbours are already touched and checkEdge2 is not,
                                // checkEdge2 is queued to extend the trace. It is queued only if
                                // all four edges of the vertex are present and cw and ccw meet at
                                // more than MaxQuadExtensionAngleDeg.
                                if (touchedEdges.Contains(cw) && touchedEdges.Contains(ccw) && !touchedEdges.Contains(checkEdge2) &&
                                    this.IsValence4VertexWithAllEdgesPresent(checkEdge))
                                {
                                    // see if edge is at too acute of an angle for adding subd creases....
                                    if (cw.AngleBetweenInDegrees(ccw) > MaxQuadExtensionAngleDeg)
                                        newTouchedLevel1Edges.Add(checkEdge2);
                                }
                            }
                        }
                    }
                }

                // Queued edges are traced together, then the scan repeats so that the extension
                // can carry on through the next regular vertex.
                if (newTouchedLevel1Edges.Size > 0)
                {
                    found = false;
                    EdgeDetectionByTracingEdges(newTouchedLevel1Edges, touchedEdges, touchedVertices);
                }

            }
        }

        /// <summary>
        /// Grows a patch of quad faces around each vertex whose valence is not 4 and turns the
        /// patch into a frozen composite face. After each composite is built, the scan starts again
        /// from the first edge. Marks made since the NewMark call last across restarts, so edges
        /// already claimed stay skipped. The method returns after a full scan builds nothing.
        /// </summary>
        internal void FixupValenceVertices()
        {

            OrigMesh.NewMark();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> newPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> adjPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> adjPolyEdges2 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> newPolyVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            bool nonValenceVertexTagged = false;
            // Cleared whenever a composite is built, which starts a fresh scan of all edges.
            while (nonValenceVertexTagged == false)
            {
                nonValenceVertexTagged = true;
                OrigMesh.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (polyEdge.IsMarked())
                        continue;
                    var vert = polyEdge.StartVertex;
                    if (vert.Attr().valence != 4)
                    {
                        // The growth radius in rings is 3 for a valence-3 vertex and 1 for every
                        // other valence except 4.
                        int diam = 1;
                        if (vert.Attr().valence == 3)
                            diam = 3;

                        IwPolyVertex startV = polyEdge.StartVertex;
                        startV.Mark();
                        polyVertices.ReSet();
                        polyVertices.Add(startV);
                        newPolyEdges.ReSet();
                        polyFaces.ReSet();
                        // Breadth-first growth. Each ring marks the unmarked edges at the current
                        // vertices, collects the unmarked quad faces on both sides of each such
                        // edge, and gathers the edge endpoints as the next ring.
                        for (int j = 0; j < diam; j++)
                        {
                            newPolyVertices.ReSet();
                            foreach (IwPolyVertex polyVertex2 in polyVertices)
                            {
                                polyVertex2.GetPolyEdges(adjPolyEdges);
                                int marked = 0;
                                foreach (IwPolyEdge polyEdge2 in adjPolyEdges)
                                {
                                    if (polyEdge2.IsMarked())
                                        marked++;
                                }
                                // From the third ring on, a vertex with fewer than 4 marked edges
                                // is not grown from. This keeps the valence-3 patch from spreading
                                // past its regular part.
                                if (j > 1 && marked < 4)
                                    continue;

                                foreach (IwPolyEdge adjPolyEdge in adjPolyEdges)
                                {
                                    if (!adjPolyEdge.IsMarked())
                                    {
                                        adjPolyEdge.Mark();
                                        newPolyEdges.Add(adjPolyEdge);

                                        IwPolyFace adjPolyFace = adjPolyEdge.PolyFace;
                                        adjPolyFace.GetPolyEdges(adjPolyEdges2);
                                        if (adjPolyEdges2.Size == 4 && !adjPolyFace.IsMarked())
                                        {
                                            adjPolyFace.Mark();
                                            polyFaces.Add(adjPolyFace);
                                        }

                                        IwPolyEdge radialPE = adjPolyEdge.Radial;
                                        if (radialPE != null)
                                        {
                                            // A boundary edge has no radial, so only its own face
                                            // is considered.
                                            IwPolyFace radPolyFace = radialPE.PolyFace;
                                            radPolyFace.GetPolyEdges(adjPolyEdges2);
                                            if (adjPolyEdges2.Size == 4 && !radPolyFace.IsMarked())
                                            {
                                                radPolyFace.Mark();
                                                polyFaces.Add(radPolyFace);
                                            }
                                        }

                                        newPolyVertices.AddUnique(adjPolyEdge.StartVertex);
                                        newPolyVertices.AddUnique(adjPolyEdge.EndVertex);
                                    }
                                }
                            }
                            polyVertices.ReSet();
                            polyVertices.Append(newPolyVertices);
                        }
                        // A patch of just one quad is not turned into a composite. Its edges stay
                        // marked, and the scan goes on to the next edge.
                        if (polyFaces.Size > 1)
                        {
                            IwMTNCompositeFace newCompFace = new IwMTNCompositeFace(this);
                            newCompFace.AddFacesToComposite(polyFaces);
                            newPolyEdges.ReSet();
                            newCompFace.FindInteriorEdgesOfAdjFaces(polyFaces, newPolyEdges);
                            IwPolyFace.CalculateAveNormalOfFaces(polyFaces);
                            // Frozen is set so that later passes keep this group as it is.
                            newCompFace.Frozen = true;
                            //For IwMTNsChooseNurbsSurfaceForFace to work correctly
                            newCompFace.ShapeType = IwMTNFaceShapeType.Unknown;
                            nonValenceVertexTagged = false;
                            // Leaves the edge loop at once, because the new composite changes
                            // which edges are free. The while loop then reloads the edges and
                            // scans again.
                            break;
                        }

                    }
                }
            }
        }
    }

}
