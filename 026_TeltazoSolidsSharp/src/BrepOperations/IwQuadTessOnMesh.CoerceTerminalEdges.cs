/*
 * Reduces many-sided polygon faces toward quads. It picks a dangling corner on a face and hands
 * that corner to TessellateAndVanish. The per-edge overload screens one corner using its turn
 * angle, its edge lengths, the fan of edges around the vertex and the stitching distance. The
 * per-face overload keeps choosing the best remaining corner until the face has four or fewer
 * edges, no candidate is left, no face comes back, or more than twenty rounds have run. The list
 * overload runs that over many faces and then repairs topology. A second path squeezes the nearest
 * edge pair between an outer loop and its holes, or between edges of different many-sided faces,
 * through DoubleSqueezeFacing, then reruns the list overload on the resulting faces.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {
        private bool CoerceTerminalEdgesToParallelIfDangling(IwPolyEdge leftForwardEdge, IwVector3d faceNormalDir,
            IwTArray<IwPolyEdge> startingEdges, bool ortho, bool analyzerEdges, out double danglingAngle,
            out bool vertexIsOk, out bool droppedAgeBump)
        {
            // All three outputs are set before any early return, so every rejected corner reports
            // angle 0, vertexIsOk false and droppedAgeBump false.
            vertexIsOk = false;
            droppedAgeBump = false;
            danglingAngle = 0.0;
            // A face with four or fewer edges needs no further coercion, so its corners are never
            // candidates.
            if (leftForwardEdge.PolyFace.GetNumberOfPolyEdges() <= 4)
            {
                return false;
            }
            var thisEdge = leftForwardEdge;
            var thisCWEdge = thisEdge.CWPolyEdge;
            var thisDir = GetPoint(thisEdge.EndVertex) - GetPoint(thisEdge.StartVertex);
            // thisDir runs from the edge's start to its end, while thisCWDir runs from the
            // clockwise edge's end back to its start; the dangling angle below is the signed
            // counter-clockwise turn between them about faceNormalDir.
            var thisCWDir = GetPoint(thisCWEdge.StartVertex) - GetPoint(thisCWEdge.EndVertex);
            var tDist2 = thisDir.LengthSquared();
            var tCWDist2 = thisCWDir.LengthSquared();
            // A squared length under 1e-24 means a length under 1e-12, which would make the ratio
            // and the angle meaningless.
            if (tDist2 < 1.0e-24 || tCWDist2 < 1.0e-24)
                return false;
            // For example, lengths 3 and 1 give ratio 3, and lengths 1 and 3 give about 0.33; both
            // fall outside 0.4..2.5, so vertexIsOk marks the corner as having strongly unequal
            // edges. Equal lengths give 1 and leave it false.
            var edgeLengthRatio = Math.Sqrt(tDist2 / tCWDist2);
            vertexIsOk = edgeLengthRatio > 2.5 || edgeLengthRatio < 0.4;
            danglingAngle = faceNormalDir.CCWAngleBetweenInDegrees(thisDir, thisCWDir);
            var innerEdges = new IwTArray<IwPolyEdge>(64);
            // Edges arriving at the start vertex that have a radial partner are removed.
            // RemoveAt(i--) steps the index back, so the element shifted into slot i is still
            // tested.
            thisEdge.StartVertex.GetPolyEdges(innerEdges);
            for (int i = 0; i < innerEdges.Size; i++)
            {
                var innerEdge = innerEdges[i];
                if(innerEdge.EndVertex == thisEdge.StartVertex)
                    if (innerEdge.Radial != null)
                        innerEdges.RemoveAt(i--);
            }
            var numInnerEdges = innerEdges.Size;
            if(numInnerEdges<3)
                return false;
            const double maxdanglingAngle = 60.0;
            const double dropAgeDanglingAngle = 45.0;
            // Accepted range of the signed angle: anything above 60 fails. Between -60 and -120,
            // the corner fails only when it is not ortho and exactly three edges remain. Below
            // -120, it always fails. For example, -90 with four inner edges survives these checks.
            if (danglingAngle > maxdanglingAngle)
                return false;
            if (danglingAngle < -maxdanglingAngle && !ortho && numInnerEdges == 3)
                return false;
            if (danglingAngle < -2.0 * maxdanglingAngle)
                return false;
            if (ortho && danglingAngle < -120.0)
                return false;
            // The caller's startingEdges array is refilled here with the edges leaving the start
            // vertex, and its size sets the threshold below.
            thisEdge.StartVertex.GetStartingPolyEdges(startingEdges);
            var numStartEdges = startingEdges.Size;
            // The positive limit is 45 degrees, raised to 60 at vertices with five or more
            // starting edges. A 50-degree corner therefore passes only at such a busy vertex.
            double danglingAngleThresh = dropAgeDanglingAngle;
            if (numStartEdges >= 5)
                danglingAngleThresh = maxdanglingAngle;
            if (danglingAngle > danglingAngleThresh)
                return false;
            // Between 45 and 60 degrees the neighbouring face across the clockwise edge is
            // checked; a direction turn beyond 135 degrees there rejects the stitch. The check is
            // skipped when the clockwise edge has no radial face.
            if (danglingAngle > dropAgeDanglingAngle && thisEdge.CWPolyEdge.Radial != null)  // check vec to right of this
            {
                var thisRadialCWVec = thisEdge.CWPolyEdge.Radial.CWPolyEdge.CWVector;
                if(thisDir.AngleBetweenInDegrees(thisRadialCWVec)>135.0)
                    return false;
            }
            // For a negative turn, the positive counter-clockwise angles between successive edges
            // around the start vertex are summed. If the fan closes to within 10 degrees of a full
            // 360, the corner is rejected. Degenerate pairs are skipped, and a pair whose
            // neighbour lookup throws is skipped too.
            if (danglingAngle < 0.0)
            {
                thisEdge.StartVertex.GetStartingPolyEdges(startingEdges);
                var ccwacross = 0.0;
                foreach (var thatInner in startingEdges)
                {
                    try
                    {
                        var ccwvec = thatInner.CCWVector;
                        var cwvec = thatInner.CWPolyEdge.CWVector;
                        if (ccwvec.LengthSquared() < 1.0e-24 || cwvec.LengthSquared() < 1.0e-24)
                            continue;
                        var ccwDihedral = faceNormalDir.CCWPositiveAngleBetweenInDegrees(ccwvec, cwvec);
                        ccwacross += ccwDihedral;
                    }
                    catch
                    {
                        IwAssert.Message("Skip");
                    }
                }
                if (Math.Abs(ccwacross - 360.0) < 10.0)
                    return false;
                // Outside ortho mode, negative turns are held to the same 45-degree magnitude as
                // positive ones.
                if (!ortho)
                {
                    if (Math.Abs(danglingAngle) > dropAgeDanglingAngle)
                        return false;
                }
            }
            // For turns above 20 degrees, the two edges must be within a factor of three of each
            // other. For example, lengths 10 and 2.5 are rejected, and 6 and 2.5 pass.
            if (danglingAngle > 0.0 && danglingAngle > 20)
            {
                var leftEdgeLength = leftForwardEdge.Length();
                var rightEdgeLength = leftForwardEdge.CWPolyEdge.Length();
                if (leftEdgeLength > 3 * rightEdgeLength || rightEdgeLength > 3 * leftEdgeLength)
                    return false;
            }
            // The free end of this edge and the start of the clockwise edge must be close enough
            // to stitch before collinearity is even considered.
            if(!StitchingDistanceOk(leftForwardEdge.EndVertex.Point,leftForwardEdge.CWPolyEdge.StartVertex.Point))
                return false;
            int lenthierEdge;
            var candidateParallelStitching = TryToAgeEmanatingCollinearity(true, leftForwardEdge.EndVertex,leftForwardEdge.CWPolyEdge.StartVertex,out lenthierEdge); 
            if (!candidateParallelStitching)
            {
                // When the ages give no parallel candidate, a prior two-edge angle above 180 or
                // below 45 still admits the corner.
                var priorDanglingAng = CalculateTwoEdgeDanglingAngle(leftForwardEdge);
                if (priorDanglingAng > 180.0 || priorDanglingAng < dropAgeDanglingAngle)
                    candidateParallelStitching = true;
            }
            if (!candidateParallelStitching)
                return false;
            return true;
        }

        /// <summary>
        /// Repeats corner selection on one face. resultFaces starts with the input face; after each
        /// successful round it is reset and receives the new face. triedLessageSqueeze holds edges
        /// whose TessellateAndVanish failed, so they are not picked again. priorLastAge holds the
        /// value for the last vertex aged in the previous round.
        /// </summary>
        private bool CoerceTerminalEdgesToParallelIfDangling(IwPolyFace polyFace,
            IwTArray<IwPolyFace> resultFaces, bool ortho, bool analyzerEdges, bool noOptimization = false)
        {
            var result = false;
            var upToFour = new IwTArray<IwPolyFace>();
            resultFaces.ReSet();
            resultFaces.Add(polyFace);
            var allNewEdges = new IwTArray<IwPolyEdge>();
            var lowerEdges = new IwTArray<IwPolyEdge>();
            var danglingEdges = new IwTArray<IwPolyEdge>();
            var agedVertices= new IwTArray<IwPolyVertex>();
            var iterationCount = 0;
            var priorLastAge = -1;
            var kep = true;
            var triedLessageSqueeze = new HashSet<IwPolyEdge>();
            while (kep)
            {
                kep = false;
                polyFace.GetPolyEdges(lowerEdges);
                if (lowerEdges.Size <= 4)
                    break;
                // Two candidate pools are kept, each tracking its smallest dangling angle: corners
                // with balanced edge lengths (lamEdge) and corners with unbalanced ones
                // (lamEdgeTwo).
                var neu = double.MaxValue / 10.0;
                IwPolyEdge lamEdge = null;
                var neutwo = double.MaxValue / 10.0;
                IwPolyEdge lamEdgeTwo = null;
                IwPolyEdge theLeftEdge = null;
                var leftIsOkTwo = false;
                var leftIsOk = false;
                foreach (var leftEdge in lowerEdges)
                {
                    if (triedLessageSqueeze.Contains(leftEdge))
                        continue;
                    bool lionInner;
                    var outerAngle = GetDanglingAngleIfAny(leftEdge, out lionInner);
                    // When the edge's end already coincides with the clockwise edge's start, that
                    // edge is squeezed away on the spot and not scored.
                    if (lionInner)
                    {
                        if (leftEdge.EndVertex == leftEdge.CWPolyEdge.StartVertex)
                        {
                            IwAssert.Message("Selfnote: this exception would appear to make arbitrary squeezing unneccesary.");
                            PolyBrep.SqueezeEdge(leftEdge,leftEdge.EndVertex,false,true);
                            continue;
                        }
                    }
                    double danglingAngle;
                    bool vertIsOk, dropAge;
                    if (!CoerceTerminalEdgesToParallelIfDangling(leftEdge, outerAngle, danglingEdges, ortho, analyzerEdges,
                        out danglingAngle, out vertIsOk, out dropAge))
                        continue;
                    // A corner whose start vertex yields the same value recorded for the previous
                    // round's last aged vertex is passed over.
                    if (TryToAgeEmanatingCollinearity(leftEdge.StartVertex) == priorLastAge)
                        continue;
                    if (vertIsOk)
                    {
                        if (danglingAngle < neutwo)
                        {
                            neutwo = danglingAngle;
                            lamEdgeTwo = leftEdge;
                            leftIsOkTwo = dropAge;
                        }
                    }
                    else
                    {
                        if (danglingAngle < neu)
                        {
                            neu = danglingAngle;
                            lamEdge = leftEdge;
                            leftIsOk = dropAge;
                        }
                    }
                }
                // The balanced pool wins whenever it has any corner. For example, a balanced
                // corner at 30 degrees is chosen over an unbalanced one at -10; the unbalanced
                // pool is used only when the balanced one is empty.
                if (lamEdge != null)
                    theLeftEdge = lamEdge;
                else
                {
                    theLeftEdge = lamEdgeTwo;
                    leftIsOk = leftIsOkTwo;
                }
                if (theLeftEdge != null)
                {
                    if (!theLeftEdge.IsDisposed)
                    {
                        if (!theLeftEdge.IsWire())
                        {
                            result = !leftIsOk;
                            kep = true;
                            resultFaces.ReSet();
                            var dangEdges = new IwTArray<IwPolyEdge>();
                            // The boundary move counter is cleared before each attempt, so the
                            // count starts fresh per chosen corner.
                            m_iBoundaryMoveCallCount = 0;
                            if (!TessellateAndVanish(theLeftEdge, analyzerEdges, neutwo, upToFour, agedVertices, allNewEdges, dangEdges, noOptimization))
                            {
                                // A failed attempt records the edge so the next round skips it;
                                // the loop still continues with kep set.
                                var hir = triedLessageSqueeze.Add(theLeftEdge);
                            }
                            // Vertices aged by the attempt are incremented at
                            // SmoothingVertexLevels, the last one's value is kept for the next
                            // round's skip test, and the list is cleared.
                            IncrementUnageable(agedVertices, SmoothingVertexLevels, false);
                            priorLastAge = TryToAgeEmanatingCollinearity(agedVertices.LastElement);
                            agedVertices.ReSet();
                            // More than one face coming back from a single corner is treated as
                            // invalid data and throws.
                            if (upToFour.Size > 1)
                            {
                                IwAssert.Fails();
                                IwAssert.Throw(IwThrowExceptions.InvalidData);
                            }
                            // With no face returned, there is nothing left to coerce, and the
                            // current result is reported.
                            if (upToFour.Size == 0)
                                return result;
                            polyFace = upToFour[0];
                            resultFaces.Add(polyFace);
                            iterationCount++;
                            // Stops after twenty-one rounds on the same lineage of faces and
                            // reports false.
                            if (iterationCount > 20)
                                return false;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the per-face overload on every face and collects each one's returned faces.
        /// upToFour is reset inside each call, so only that face's outputs are appended. Topology
        /// is repaired over all collected faces, and the input list is then replaced in place. The
        /// result is true if any face reported true.
        /// </summary>
        private bool CoerceTerminalEdgesToParallelIfDangling(IwTArray<IwPolyFace> polyFaces, bool ortho, bool analyzerEdges, bool noOptimization = false)
        {
            var result = false;
            var upToFour = new IwTArray<IwPolyFace>();
            var collected = new IwTArray<IwPolyFace>();
            foreach (var upEd in polyFaces)
            {
                var cog = CoerceTerminalEdgesToParallelIfDangling(upEd, upToFour, ortho, analyzerEdges, noOptimization);
                result |= cog;
                var kem = collected.Append(upToFour);
            }
            RepairTopology(collected);
            polyFaces.ReSet();
            var kel = polyFaces.Append(collected);
            return result;
        }
        /// <summary>
        /// Considers each of ped and ckd together with its two neighbours, giving nine pairs. It
        /// rejects identical or adjacent pairs, pairs where either joint would pair two zero-age
        /// vertices, and pairs sharing a start vertex. From the rest it keeps the pair whose start
        /// vertices are closest. For example, if ped's start lies 1.0 from ckd.CCWPolyEdge's start
        /// and every other pair is farther, pede is ped and pfed is that edge. With no valid pair,
        /// both outputs stay null and minDiff is double.MaxValue/10.
        /// </summary>
        private void PickLenggestTwinPolyEdges(IwPolyEdge ped, IwPolyEdge ckd, out IwPolyEdge pede, out IwPolyEdge pfed, out double minDiff)
        {
            pede = null;
            pfed = null;
            var sum = (Get3DLengthOf2DPolyEdge(ped) + Get3DLengthOf2DPolyEdge(ckd)) / 2.0;
            var dadif = double.MaxValue / 10.0;
            var potentialStarts = new IwTArray<IwPolyEdge>();
            var potentialEnds = new IwTArray<IwPolyEdge>();
            potentialStarts.Add(ped.CWPolyEdge);
            potentialStarts.Add(ped);
            potentialStarts.Add(ped.CCWPolyEdge);
            potentialEnds.Add(ckd.CWPolyEdge);
            potentialEnds.Add(ckd);
            potentialEnds.Add(ckd.CCWPolyEdge);
            foreach (var st in potentialStarts)
            {
                foreach (var en in potentialEnds)
                {
                    if (st == en) continue;
                    if (st == en.CCWPolyEdge) continue;
                    if (st == en.CWPolyEdge) continue;
                    if (st.StartVertex.GetAge() + en.EndVertex.GetAge() == 0) continue;
                    if (st.EndVertex.GetAge() + en.StartVertex.GetAge() == 0) continue;
                    var sta = GetPoint(st.StartVertex);
                    var dif = sta.DistanceBetween(GetPoint(en.StartVertex));
                    if (!(dif < dadif))
                        continue;
                    if (st.StartVertex == en.StartVertex)
                        continue;
                    dadif = dif;
                    pede = st;
                    pfed = en;
                }
            }
            minDiff = dadif;
        }
        /// <summary>
        /// Positions come straight from the vertex with no projection.
        /// </summary>
        public override IwVector3d GetPoint(IwPolyVertex vertex)
        {
            return vertex.Point;
        }
        private void DoubleSqueezeFacing(IwPolyEdge pede, IwPolyEdge pfed, IwTArray<IwPolyFace> outfaces)
        {
            var startVertex = pede.StartVertex;
            var endVertex = pfed.EndVertex;
            // The same nonzero-age rule used when picking the pair is asserted here before
            // squeezing.
            IwAssert.IsTrue(startVertex.GetAge() + endVertex.GetAge() != 0);
            if (startVertex.GetAge() == 0 || endVertex.GetAge() == 0)
            {
                IwAssert.IsTrue(true);
            }
            var replacedFaces = new IwTArray<IwPolyEdge>();
            // CurveSqueezeEdges squeezes the two edges together, and the resulting faces are added
            // to outfaces.
            CurveSqueezeEdges(2, pede, pfed, outfaces, replacedFaces);
        }
        /// <summary>
        /// Handles a face with holes. For each inner loop whose bounding box lies inside the outer
        /// loop's box, it finds the outer edge start nearest an inner edge end, refines the pair
        /// with PickLenggestTwinPolyEdges, squeezes them, and reruns coercion on the outcome. It
        /// returns true whenever there are at least two loops.
        /// </summary>
        private bool CoerceTerminalEdgesToParallelIfDangling(IwPavingRow rowKind, IwPolyFace pface)
        {
            var interloopers = new IwTArray<IwPolyLoop>();
            var kederEdges = new IwTArray<IwPolyEdge>();
            pface.GetPolyLoops(interloopers);
            if (interloopers.Size < 2)
                return false;
            // The loop list is rotated at the first SameOrientation loop, because later inner-loop
            // tests need outerBox and outerLoopEdges already set.
            for (var i = 0; i < interloopers.Size; i++)
            {
                if (interloopers[i].Orientation == IwOrientationType.SameOrientation)
                {
                    interloopers.RotateArray(i);
                    break;
                }
            }
            var outerBox = new IwExtent3d();
            IwTArray<IwPolyEdge> outerLoopEdges = null;
            foreach (var ope in interloopers)
            {
                ope.GetPolyEdges(kederEdges);
                // A loop's box is the union of the boxes of all its edges.
                var kat = new IwExtent3d();
                kat.Init();
                foreach (var ver in kederEdges)
                {
                    var cat = new IwExtent3d();
                    cat.Init();
                    ver.CalculateBoundingBox(ref cat);
                    kat.Union(cat, ref kat);
                }
                if (ope.Orientation == IwOrientationType.SameOrientation)
                {
                    outerBox = kat;
                    outerLoopEdges = new IwTArray<IwPolyEdge>(kederEdges);
                }
                else 
                {
                    if(!kat.IsContainedBy(outerBox))
                        continue;
                    var dist = double.MaxValue / 10.0;
                    IwPolyEdge lowEdge = null, walEdge = null;
                    foreach (var outerEdge in outerLoopEdges)
                    {
                        foreach (var cedge in kederEdges)
                        {
                            var ostart = GetPoint(outerEdge.StartVertex);
                            var cend = GetPoint(cedge.EndVertex);
                            var toll = ostart.DistanceBetweenSquared(cend);
                            if (!(toll < dist))
                                continue;
                            lowEdge = cedge;
                            walEdge = outerEdge;
                            dist = toll;
                        }
                    }
                    var mit = new IwTArray<IwPolyFace>();
                    double cosine;
                    IwPolyEdge wanEdge, lisEdge;
                    PickLenggestTwinPolyEdges(lowEdge, walEdge, out wanEdge, out lisEdge, out cosine);
                    if (wanEdge == null || lisEdge == null)
                        continue;
                    DoubleSqueezeFacing(wanEdge, lisEdge, mit);
                    var bop = CoerceTerminalEdgesToParallelIfDangling(mit, true, true, true);
                }
            }
            return true;
        }

        /// <summary>
        /// Only faces with six or more edges are collected.
        /// </summary>
        private IwTArray<IwPolyFace> GetPolyFacesWithMoreThanFiveEdges()
        {
            var federalFaces = PolyBrep.GetPolyFaces();
            var wrinklyFaces = new IwTArray<IwPolyFace>();
            foreach (var polyFace in federalFaces)
            {
                if (polyFace.GetNumberOfPolyEdges() > 5)
                    wrinklyFaces.Add(polyFace);
            }
            return wrinklyFaces;
        }

        /// <summary>
        /// Builds a spatial tree over the edges of other faces with six or more edges, then tests
        /// each edge of agingPFace against nearby edges. The last edge of agingPFace is never
        /// tested. Each tested edge is inserted after its query, so later edges of the same face
        /// are compared with it too. The closest qualifying pair is squeezed, and the resulting
        /// faces are coerced again.
        /// </summary>
        private bool TessellateAndVanish(IwPavingRow agingRow, IwPolyFace agingPFace, IwTArray<IwPolyFace> agingPFaces)
        {
            int igaIndexCounter;
            var feustal = new IwDebugCounter("DrawTesselartionDebug", out igaIndexCounter);
            // Only the first call seen by the debug counter redraws the scene.
            if (igaIndexCounter == 0)
            {
                Gfx.Erase();
                Draw();
                Gfx.Show(false);
            }
            agingPFaces.ReSet();
            var uptp = new IwTArray<IwPolyEdge>();
            var yup = new IwTArray<IwPolyEdge>(200);
            agingPFace.GetPolyEdges(uptp);
            IwPolyEdge fiinoe = null, witrio = null;
            var kim = double.MaxValue / 10.0;
            var gravel = new IwExtent3d(); 
            agingPFace.CalculateBoundingBox(ref gravel);
            // The tree covers the face's box expanded by a relative 0.01; edge boxes inserted into
            // it are expanded by 0.2.
            gravel.ExpandRelative(0.01);
            var tmp = false;
            IwTree<IwPolyEdge> mondo = null;
            do
            {
                tmp = false;
                if(mondo != null)
                    mondo.Dispose();
                mondo = new IwTree<IwPolyEdge>(gravel);
                mondo.MaxElementsPerNode = 10;
                var olg = GetPolyFacesWithMoreThanFiveEdges();
                foreach (var pface in olg)
                {
                    if (pface != agingPFace)
                    {
                        pface.GetPolyEdges(yup);
                        foreach (var o in yup)
                        {
                            var tmbdy = new IwExtent3d(o.StartPoint);
                            tmbdy.AddPoint3d(o.EndPoint);
                            tmbdy.ExpandRelative(0.2);
                            mondo.AddToSpatialTree(tmbdy, o);
                        }
                    }
                }
                for (var ago = 0; ago < uptp.Size - 1 && !tmp; ago++)
                {
                    var fiinoa = uptp[ago];
                    var smoky = new IwExtent3d(fiinoa.StartPoint);
                    smoky.AddPoint3d(fiinoa.EndPoint);
                    mondo.GetObjectsInBox(smoky, yup);
                    smoky.ExpandRelative(0.2);
                    mondo.AddToSpatialTree(smoky, fiinoa);
                    var fiinoaccw = fiinoa.CCWPolyEdge;
                    var fiinoacw = fiinoa.CWPolyEdge;
                    var fiinoaccwccw = fiinoaccw.CCWPolyEdge;
                    var fiinoacwcw = fiinoacw.CWPolyEdge;
                    for (var hil = 0; hil < yup.Size; hil++)
                    {
                        var hilda = false;
                        var witrioa = yup[hil];
                        // The edge itself and its neighbours up to two steps either way are never
                        // paired with it.
                        if (witrioa == fiinoaccw || witrioa == fiinoacw || witrioa == fiinoaccwccw || witrioa == fiinoacwcw || witrioa == fiinoa)
                            continue;
                        var wimin = new IwExtent3d(witrioa.StartPoint);
                        wimin.AddPoint3d(witrioa.EndPoint);
                        wimin.ExpandRelative(0.2);
                        if (wimin.AreDisjoint(smoky))
                            continue;
                        var mounder = new[] { 0.0, 0.0, 0.0, 0.0 };
                        var matan = new[] { 0.0, 0.0, 0.0, 0.0 };
                        var yisFist = new[] { 0.0, 0.0, 0.0, 0.0 };
                        var couns = 0;
                        IwGeometryUtilities.SegmentSegmentClosestPoint(
                            fiinoa.StartPoint, fiinoa.EndPoint, 
                            witrioa.StartPoint, witrioa.EndPoint,
                            fiinoa.Tolerance,
                            out couns, mounder, matan, yisFist);
                        var cfrowlom = false;
                        // A closest-point pair counts as close when its distance is under
                        // Maximum3DEdgeLength/5 and under one third of the longer edge. It also
                        // counts when both parameters lie strictly inside their segments and the
                        // distance is under Maximum3DEdgeLength/5. hilda marks the
                        // interior-on-both case.
                        if (couns > 0)
                        {
                            for (var qwe = 0; qwe < couns; qwe++)
                            {
                                var naff = mounder[qwe];
                                var nam = matan[qwe];
                                var cc2 = false;
                                if (naff > 1.0e-12 && naff < 1.0 - 1.0e-12)
                                    cc2 = true;
                                var cc3 = false;
                                if (nam > 1.0e-12 && nam < 1.0 - 1.0e-12)
                                    cc3 = true;
                                var blis = yisFist[qwe];
                                if (blis < Maximum3DEdgeLength / 5.0)
                                {
                                    var nis = fiinoa.Length();
                                    var nisCW = witrioa.Length();
                                    var hordesMax = Math.Max(nis / 3.0, nisCW/3.0);
                                    if (blis < hordesMax)
                                    {
                                        cfrowlom = true;
                                        if (cc2 && cc3)
                                        {
                                            hilda = true;
                                        }
                                    }
                                }
                                if (cfrowlom == false && (cc2 && cc3))
                                {
                                    var pof = fiinoa.Evaluate(mounder[qwe]);
                                    var pifoc = witrioa.Evaluate(matan[qwe]);
                                    bool feist;
                                    IwVector3d wefelly;
                                    Mesh.ClosestPoint(pof,1e-12, out feist, out wefelly);
                                    IwVector3d kis;
                                    Mesh.ClosestPoint(pifoc, 1e-12, out feist, out kis);
                                    if (blis < Maximum3DEdgeLength/5.0)
                                    {
                                        cfrowlom = true;
                                        hilda = true;
                                    }
                                }
                            }
                        }
                        if (cfrowlom)
                        {
                            // Edges sharing a vertex are never squeezed together, and the same
                            // test is repeated on the refined pair.
                            if (fiinoa.StartVertex != witrioa.StartVertex && fiinoa.StartVertex != witrioa.EndVertex &&
                                fiinoa.EndVertex != witrioa.StartVertex && fiinoa.EndVertex != witrioa.EndVertex)
                            {
                                IwPolyEdge wanEdge, lisEdge;
                                double ledsurgyOp;
                                PickLenggestTwinPolyEdges(fiinoa, witrioa, out wanEdge, out lisEdge, out ledsurgyOp);
                                if (wanEdge != null && lisEdge != null)
                                {
                                    if (wanEdge.StartVertex != lisEdge.StartVertex && wanEdge.StartVertex != lisEdge.EndVertex &&
                                        wanEdge.EndVertex != lisEdge.StartVertex && wanEdge.EndVertex != lisEdge.EndVertex)
                                    {
                                        // Pairs without an interior closest point have their score
                                        // multiplied by 100. For example, such a pair at 0.02
                                        // scores 2.0 and loses to an interior pair at 0.5.
                                        if (!hilda)
                                            ledsurgyOp *= 100.0;
                                        if (ledsurgyOp < kim)
                                        {
                                            kim = ledsurgyOp;
                                            witrio = wanEdge;
                                            fiinoe = lisEdge;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } while (tmp);
                mondo.Dispose();
                // No qualifying pair means no squeeze and false; otherwise the pair is squeezed,
                // its faces are coerced, and true is returned.
                if (witrio == null)
                {
                    return false;
                }
                if (witrio.IsWire() || fiinoe.IsWire())
                {
                    IwAssert.Fails();
                }
                DoubleSqueezeFacing(
                    witrio, fiinoe, agingPFaces);
                const bool kilda = true;
                var kep = CoerceTerminalEdgesToParallelIfDangling(agingPFaces, true, true, true);
                return kilda;
        }

        /// <summary>
        /// Works through the list as a stack from its end. A face that is squeezed has its new
        /// faces pushed back for another pass, and a face that is not is set aside. At the end, the
        /// list holds only the set-aside faces, and the return value tells whether any squeeze
        /// happened.
        /// </summary>
        private bool CoerceTerminalEdgesToParallelIfDangling(IwPavingRow agingRow, IwTArray<IwPolyFace> agingPFaces)
        {
            var resetValue = false;
            var yMbW = new IwTArray<IwPolyFace>();
            var beaVei = new IwTArray<IwPolyFace>();
            while (agingPFaces.Size > 0)
            {
                var lastFace = agingPFaces.LastElement;
                agingPFaces.RemoveLast();
                if (TessellateAndVanish(agingRow, lastFace, yMbW))
                {
                    resetValue = true;
                    var zip = agingPFaces.Append(yMbW);
                    continue;
                }
                beaVei.Add(lastFace);
            }
            agingPFaces.ReSet();
            var zap = agingPFaces.Append(beaVei);
            return resetValue;
        }

        /// <summary>
        /// Draws the brep, then draws the mesh in gray inside the brep's bounding box expanded by a
        /// relative 0.1.
        /// </summary>
        public void DrawWithMesh()
        {
            Gfx.Erase();
            Draw();
            var extent = new IwExtent3d();
            PolyBrep.CalculateBoundingBox(ref extent);
            extent.ExpandRelative(0.1);
            Gfx.Gray();
            Mesh.DrawInside(extent.Min, extent.Max);
            Gfx.Show(false);
        }
    }
}
