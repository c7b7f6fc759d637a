/*
 * Part of IwQuadMeshToNurbs that refines the B-spline surfaces of brep faces along constraint
 * edges, copies control points between surfaces, and makes neighbouring surfaces tangent where
 * they meet at knots. ComputeFinerSurfacesForFacesWithBrepConstraintEdges takes constraint edges
 * through iso segments and Hermite surface grids into finer surfaces, and inserts extra knots
 * mid-segment where candidates are found. MatchSurfaces then copies bands of control points from
 * those finer surfaces into each face's own surface in parallel, using
 * DetermineControlPointCopyIndex for the band. FixSurfaceTangenciesAtKnot picks mesh edges at
 * irregular, creased or lamina vertices and fixes them in parallel rounds. A shared, locked set of
 * surfaces keeps two tasks from editing the same surface at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Container class for a method to convert a closed
    /// 3d triangular mesh into a closed B-Spline brep.
    /// </summary>
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {
        // This function does the knot insertion and adjustment
        private void ComputeFinerSurfacesForFacesWithBrepConstraintEdges(double stepOffDistance, double angleDegreeTol, IwTArray<IwFace> rInsertKnotFaces, Dictionary<IwFace, IwBSplineSurface> rFaceToFinerSurfaceMap, Dictionary<IwFace, IwSurfaceSubdivisionType> rFaceInsertKnotDirectionMap, Dictionary<IwFace, IwTArray<IwParameterSide>> rFaceDirectionSideMap)
        {
            // The output map rFaceToFinerSurfaceMap is only written at the two exits further down,
            // so when no constraint edges exist the method returns and every map passed in is left
            // as it was.
            IwTArray<IwPolyEdge> rAllBrepBndryEdges = new IwTArray<IwPolyEdge>();

            // get boundary edges that were mapped to the original b-rep
            FindBrepConstraintEdges(OrigMesh, rAllBrepBndryEdges);

            // Check if any boundary edges are brep constraints
            if (rAllBrepBndryEdges.Size == 0)
            {
                // No BrepConstraintEdges found, no surfaces modified
                return; // No boundary edges found
            }
            // Links each iso segment back to the poly edge it was built from; only the first
            // start/end grid adjustment receives it, and the second pass passes null instead.
            Dictionary<IwSurfaceIsoSegment, IwPolyEdge> lIsoSegmentToPolyEdge = new Dictionary<IwSurfaceIsoSegment, IwPolyEdge>();

            //For each boundary edges mapped to the original B-rep, check if they were
            //made tangent of not.  If tagged for tangency, they are replaced by an
            //extra iso curve.  If not, an iso segment is used to fit the poly edge.
            //Extra iso curve are created if slightly away from a mesh boundary to prevent
            //tangency problems.

            //This function does the initial pre-processing of the boundary edges and creates
            //iso segments and faces with pre-computed data for a finer b-spline surface.
            Dictionary<IwFace, IwBSplineSurface> lFaceToNurbsSrfMap = new Dictionary<IwFace, IwBSplineSurface>();
            // Every later step walks this array: the grid adjustments, the surface repointing loop
            // and the candidate search.
            IwTArray<IwSurfaceIsoSegment> lIsoSegmentArray = new IwTArray<IwSurfaceIsoSegment>();
            CreateIsoSegmentsForBrepConstraintEdges(rAllBrepBndryEdges, lIsoSegmentArray, rInsertKnotFaces, lFaceToNurbsSrfMap, rFaceInsertKnotDirectionMap, lIsoSegmentToPolyEdge, rFaceDirectionSideMap);

            //This function transfers the computed information to surface grids that
            //can then be used for the insertion of knots.
            Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> lSurfaceToHSGridMap = new Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid>();
            // Builds one Hermite grid per B-spline surface in lFaceToNurbsSrfMap, keyed by that
            // surface, so the adjustments below can find a segment's grid from its NurbSurface.
            CreateSurfaceGridForEachFace(rInsertKnotFaces, lFaceToNurbsSrfMap, lSurfaceToHSGridMap);

            //This function modifies the surface grid using the iso segments
            //so that the final surface represents that they are tagged for
            //tangency.
            AdjustSurfaceGridByIsoSegmentsStartEnd(lIsoSegmentArray, lSurfaceToHSGridMap, lIsoSegmentToPolyEdge);

            // CreateAndReplaceFinerSurface fills this map from each old surface to the surface
            // that replaced it; the loop below relies on every iso segment's surface having an
            // entry, since the dictionary indexer throws KeyNotFoundException otherwise.
            Dictionary<IwBSplineSurface, IwBSplineSurface> lSurfaceToSurfaceMapForTangency = new Dictionary<IwBSplineSurface, IwBSplineSurface>();
            CreateAndReplaceFinerSurface(rInsertKnotFaces, lFaceToNurbsSrfMap, lSurfaceToHSGridMap, lSurfaceToSurfaceMapForTangency);

            // Repoints each segment at the replacement surface, so the candidate search evaluates
            // the new geometry rather than the surfaces the segments were built on.
            int iCount = lIsoSegmentArray.Size;
            for (int i = 0; i < iCount; i++)
            {
                IwSurfaceIsoSegment lCurIsoSeg = lIsoSegmentArray[i];
                IwBSplineSurface lFaceSrf = lSurfaceToSurfaceMapForTangency[lCurIsoSeg.NurbSurface];
                lCurIsoSeg.NurbSurface = lFaceSrf;
            }

            // lIsoSegs is one output buffer shared by every call; its contents are appended to the
            // candidates only when the call flags the current segment as a candidate.
            IwTArray<IwSurfaceIsoSegment> lCandidateIsoSegs = new IwTArray<IwSurfaceIsoSegment>();
            IwTArray<IwSurfaceIsoSegment> lIsoSegs = new IwTArray<IwSurfaceIsoSegment>();
            for (int i = 0; i < iCount; i++)
            {
                // this function determines at which iso segment the insert knot ends up at
                IwSurfaceIsoSegment lCurIsoSeg = lIsoSegmentArray[i];
                bool lIsCandidateIsoSeg = false;
                FindCandidateInsertKnotSegments(lCurIsoSeg, angleDegreeTol, stepOffDistance, lIsoSegs, out lIsCandidateIsoSeg);
                if (lIsCandidateIsoSeg == true)
                {
                    lCandidateIsoSegs.Append(lIsoSegs);
                }
            }

            //Finish up the last step
            int iCountFinal = lCandidateIsoSegs.Size;
            // With no candidates, the surfaces from the first CreateAndReplaceFinerSurface pass
            // are handed back unchanged and no extra knots are inserted.
            if (iCountFinal == 0)
            {
                CopyFaceToSurfDictionary(lFaceToNurbsSrfMap, rFaceToFinerSurfaceMap);
                return;
            }

            // Insert mid-iso-segment knots at candidate locations
            for (int i = 0; i < iCountFinal; i++)
            {
                // Each candidate gets a knot at the middle of its parameter range, inserted into
                // the surface it now points to.
                IwSurfaceIsoSegment lCurIsoSeg = lCandidateIsoSegs[i];
                IwBSplineSurface srf = lCurIsoSeg.NurbSurface;
                IwSrfParamType isoSegDir = lCurIsoSeg.IsoCurveDirection;

                // Example: a segment running from 0.2 to 0.6 gives 0.4. The value 99999999 is the
                // not-found result of FindIdxInDoubleArray, so the knot is only inserted when 0.4
                // is not already in the knot vector. This also stops two candidates with the same
                // midpoint from inserting it twice.
                double lMiddleParam = (lCurIsoSeg.StartParameter + lCurIsoSeg.EndParameter) / 2.0;
                int lIdx = 99999999;
                // A U-direction segment looks up the u knot vector and a V-direction segment the v
                // knot vector, matching the direction passed to InsertOneKnot.
                if (isoSegDir == IwSrfParamType.UDirection)
                {
                    lIdx = FindIdxInDoubleArray(srf.NurbPointer.m_uBasis.KnotVector, lMiddleParam);
                }
                else
                {
                    lIdx = FindIdxInDoubleArray(srf.NurbPointer.m_vBasis.KnotVector, lMiddleParam);
                }
                if (lIdx == 99999999)
                {
                    srf.InsertOneKnot(lMiddleParam, 3, isoSegDir);
                }
            }

            // Second pass on the surfaces that now hold the extra knots: fresh grids are built,
            // mid-segment adjustments are applied before the start/end ones, and no poly-edge map
            // or replacement map is collected this time.
            Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> lSurfaceToHSGridMap_Candidate = new Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid>();
            CreateSurfaceGridForEachFace(rInsertKnotFaces, lFaceToNurbsSrfMap, lSurfaceToHSGridMap_Candidate);
            AdjustSurfaceGridByIsoSegmentsMid(lCandidateIsoSegs, lSurfaceToHSGridMap_Candidate);
            AdjustSurfaceGridByIsoSegmentsStartEnd(lIsoSegmentArray, lSurfaceToHSGridMap_Candidate, null);

            CreateAndReplaceFinerSurface(rInsertKnotFaces, lFaceToNurbsSrfMap, lSurfaceToHSGridMap_Candidate, null);

            CopyFaceToSurfDictionary(lFaceToNurbsSrfMap, rFaceToFinerSurfaceMap);
        }

        /// <summary>
        /// Copies control points from each face's finer surface into the face's own surface, per
        /// direction. faceInsertKnotDirectionMap chooses U, V or both; entry 0 of the face's side
        /// list gives the side for U and entry 1 the side for V. Faces run in parallel, and a
        /// failed copy is only written to the console while the other faces carry on.
        /// </summary>
        private void MatchSurfaces(IwTArray<IwFace> insertKnotFaces,
            Dictionary<IwFace, IwBSplineSurface> faceToFinerSurfaceMap,
            Dictionary<IwFace, IwSurfaceSubdivisionType> faceInsertKnotDirectionMap,
            Dictionary<IwFace, IwTArray<IwParameterSide>> FaceDirectionSideMap)
        {
            int size = insertKnotFaces.Size;
            if (size == 0)
            {
                return;
            }

            // Thread count is the smaller of ProcessorCount and MaximumNumberThreads; for example
            // 16 cores with a cap of 8 gives 8. The options are stored in the ParallelOptions
            // member, which the secondary-face pass of FixSurfaceTangenciesAtKnot also passes to
            // Parallel.For.
            int maxThreads = System.Environment.ProcessorCount;
            maxThreads = Math.Min(maxThreads, MaximumNumberThreads);

            ParallelOptions = new ParallelOptions { MaxDegreeOfParallelism = maxThreads };
            // Keeps the first two and last two rows (or columns) across the replace direction
            // untouched; with 10 rows only rows 2 to 7 are copied.
            int lSkipRowColumn = 2;

            Parallel.For(0, size, ParallelOptions, (i) =>
            {
                // Do replace two steps in only one parallel for
                IwFace lCurFace = insertKnotFaces[i];
                IwBSplineSurface lCurSurf = lCurFace.Surface as IwBSplineSurface;
                IwBSplineSurface lBSplineSurface = faceToFinerSurfaceMap[lCurFace];
                IwTArray<IwParameterSide> rDirectionSide = FaceDirectionSideMap[lCurFace];

                // BothDirections enters both branches below, so U is copied before V on the same
                // surface.
                IwSurfaceSubdivisionType insertKnotDirection = faceInsertKnotDirectionMap[lCurFace];
                if ((insertKnotDirection == IwSurfaceSubdivisionType.UDirection) || (insertKnotDirection == IwSurfaceSubdivisionType.BothDirections))
                {
                    if (ReplaceSurfaceControlPoints(lCurSurf, lBSplineSurface, IwSrfParamType.UDirection, lSkipRowColumn, rDirectionSide[0]) != IwStatus.Success)
                    {
                        System.Console.WriteLine("Replace surface control points wrong");
                    }
                }
                if ((insertKnotDirection == IwSurfaceSubdivisionType.VDirection) || (insertKnotDirection == IwSurfaceSubdivisionType.BothDirections))
                {
                    if (ReplaceSurfaceControlPoints(lCurSurf, lBSplineSurface, IwSrfParamType.VDirection, lSkipRowColumn, rDirectionSide[1]) != IwStatus.Success)
                    {
                        System.Console.WriteLine("Replace surface control points wrong");
                    }
                }
            });

        }

        /// <summary>
        /// Resets fixEdges, then fills it with mesh edges that have a composite edge and sit at
        /// valence-3, valence-above-4, crease-front or lamina start vertices. It then makes the two
        /// surfaces on either side of each edge tangent at their knots, in parallel rounds. Finally
        /// it optionally runs a secondary tangency pass on the brep faces next to quadpatch fix
        /// edges.
        /// </summary>
        internal void FixSurfaceTangenciesAtKnot(int quadWrapLevel, double knotSteppoff, IwTArray<IwPolyEdge> fixEdges)
        {
            // do fix surface tangencies
            fixEdges.ReSet();

            IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
            // Only edges linked to a composite edge can be fixed, since every later step reaches
            // the surfaces through that link.
            OrigMesh.GetPolyEdges(allEdges); // no duplicates
            IwTArray<IwPolyEdge> candidateEdges = new IwTArray<IwPolyEdge>();
            foreach (var e in allEdges)
            {
                if (e.GetMTNCompositeEdge() != null)
                    candidateEdges.Add(e);
            }

            OrigMesh.NewMark();
            HashSet<IwPolyEdge> frontEdgeMarked = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> starts = new IwTArray<IwPolyEdge>();
            IwPolyEdge origPolyEdge;
            foreach (var e1 in candidateEdges)
            {
                int iID = e1.UniqueId;
                origPolyEdge = OriginalInputPolyBrep.IDMappersGetPolyEdge(iID);
                double currentPpoint;
                // Only crease edges whose crease value is not below 100 seed the front; for
                // example a value of 100 qualifies and 50 does not.
                if (origPolyEdge != null && ExtensionMethodsForSubDModeling.IsSubDCrease(origPolyEdge, out currentPpoint) && !(currentPpoint < 100.0))
                {
                    // starts is refilled for each crease edge with the edges leaving its start
                    // vertex.
                    e1.StartVertex.GetStartingPolyEdges(starts);
                    foreach (var e2 in starts)
                    {
                        if (e2 != e1)
                        {
                            bool currentMarked = false;
                            int iID2 = e2.UniqueId;
                            origPolyEdge = OriginalInputPolyBrep.IDMappersGetPolyEdge(iID2);
                            // Neighbours that are creases of any value stay unmarked, so only the
                            // non-crease edges fanning out from a strong crease's start vertex
                            // enter frontEdgeMarked.
                            if (origPolyEdge != null && ExtensionMethodsForSubDModeling.IsSubDCrease(origPolyEdge, out currentPpoint))
                                currentMarked = true;
                            if (!currentMarked)
                            {
                                IwPolyEdge connectEdge = e2;
                                if (connectEdge != null && !frontEdgeMarked.Contains(connectEdge))
                                    frontEdgeMarked.Add(connectEdge);
                            }


                        }
                    }

                }
            }

            IwTArray<IwPolyEdge> laminaEdgeStartVertex = new IwTArray<IwPolyEdge>();

            foreach (var e in candidateEdges)
            {
                var attr = e.StartVertex.FindAttribute(325);
                // Edges whose start vertex carries a BrepConstraintAttribute are left out
                // entirely.
                if (attr is BrepConstraintAttribute)
                {
                    continue;
                }

                try
                {
                    // Valence-4 start vertices are skipped here unless the edge was marked as a
                    // crease front in the pass above.
                    if (e.GetStartVertexValence() > 4 || e.GetStartVertexValence() == 3 || frontEdgeMarked.Contains(e))
                    {
                        IwPolyEdge sym = e.Radial;
                        if (sym == null)
                            continue;
                        if (sym.GetMTNCompositeEdge() == null || sym.GetMTNCompositeEdge().GetCompositeFace() == null)
                            continue;
                        if (e.GetMTNCompositeEdge() == null || e.GetMTNCompositeEdge().GetCompositeFace() == null)
                            continue;
                        // The edge is kept when at least one of the two composite faces is a
                        // quadpatch; it is skipped only when both are not.
                        if (e.GetMTNCompositeEdge().GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch && sym != null && sym.GetMTNCompositeEdge().GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch)
                            continue;

                        // apply this code to irregular valence, but for valence 4, mostly regular patches, too noisy so far
                        IwPolyEdge e1 = e;
                        double angle = 0;
                        if (sym != null)
                            angle = e1.CalculateFaceDifferenceRadialAngleInDegrees();
                        // sym is never null at this point, so the angle is always computed; an
                        // edge is kept only when the radial angle is below 360 degrees.
                        if (angle < 360)
                        {
                            fixEdges.Add(e); // for mixed quads and tris, we use all irregular valence we see so far.
                        }
                    }
                    else if (e.StartVertex.IsLaminaVertex())
                    {
                        // this is a lamina edge in a quad mesh
                        e.StartVertex.GetStartingPolyEdges(laminaEdgeStartVertex);
                        // A lamina vertex with exactly two starting edges, on a manifold edge, is
                        // fixed through the same composite-face checks as above.
                        if (laminaEdgeStartVertex.Size == 2 && e.IsManifold())
                        {
                            IwPolyEdge sym = e.Radial;
                            if (sym.GetMTNCompositeEdge() == null || sym.GetMTNCompositeEdge().GetCompositeFace() == null)
                                continue;
                            if (e.GetMTNCompositeEdge() == null || e.GetMTNCompositeEdge().GetCompositeFace() == null)
                                continue;
                            if (e.GetMTNCompositeEdge().GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch && sym != null && sym.GetMTNCompositeEdge().GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch)
                                continue;

                            fixEdges.Add(e);
                        }
                    }
                }
                catch
                {
                    // A failure while testing one edge is reported and that edge is simply not
                    // added.
                    IwAssert.Message($"Catch from InsertExtraKnots");

                }
            }

            // Rounds repeat until every edge is handled or numFixEdges rounds have run. Edges
            // dropped by an early continue before the lock are never nulled, so they are retried
            // each round and only the round limit stops the loop.
            int numFixEdges = fixEdges.Size;
            int counter = 0;

            HashSet<IwSurface> workingSurfaces = new HashSet<IwSurface>();

            int lCallCount = 0;
            // The copy is emptied entry by entry as edges are handled, while fixEdges keeps the
            // full list for the secondary-face collection below.
            IwTArray<IwPolyEdge> fixEdgesCopy = new IwTArray<IwPolyEdge>(fixEdges);

            while (counter < numFixEdges && lCallCount < numFixEdges)
            {
                lCallCount++;
                workingSurfaces.Clear();

                Parallel.For(0, numFixEdges, i =>
                {
                    // The single-pass loop lets break and continue act as an early exit for this
                    // one edge.
                    for (int j = 0; j < 1; j++) {
                        try
                        {
                            IwPolyEdge currentEdge = fixEdgesCopy[i];
                            if (currentEdge == null)
                                break;
                            IwPolyEdge symEdge = currentEdge.Radial;
                            if (symEdge == null)
                                continue;
                            IwPolyFace currentFace = currentEdge.PolyFace;
                            IwPolyFace symFace = symEdge.PolyFace;
                            IwMTNCompositeFace currentComposite = GetCompositeFaceOfFace(currentFace);
                            IwMTNCompositeFace symComposite = GetCompositeFaceOfFace(symFace);
                            if (currentComposite == null)
                                continue;
                            if (symComposite == null)
                                continue;

                            IwBSplineSurface currentSurf = currentComposite.Surface as IwBSplineSurface;
                            IwBSplineSurface symSurf = symComposite.Surface as IwBSplineSurface;
                            if (currentSurf == null)
                                continue;
                            if (symSurf == null)
                                continue;
                            if (currentSurf == symSurf)
                                continue;



                            // Claiming both surfaces under the lock stops two tasks in the same
                            // round from editing one surface. An edge whose surfaces are already
                            // claimed is skipped until a later round, and a handled edge is nulled
                            // so it is not processed again.
                            lock (workingSurfaces)
                            {
                                if (workingSurfaces.Contains(currentSurf) || workingSurfaces.Contains(symSurf))
                                    continue;
                                workingSurfaces.Add(currentSurf);
                                workingSurfaces.Add(symSurf);
                                counter++;
                                fixEdgesCopy[i] = null;
                            }

                            try
                            {
                                // Progress is counter plus one over the edge count; with 4 of 10
                                // handled it reports 0.5. counter is read here outside the lock.
                                double progress = ((counter + 1) / (double)numFixEdges);
                                ProgressTracker.UpdateCurrentTaskPercentageThreaded(progress);

                                IwBSplineSurface currentSurfCopy = null;
                                IwBSplineSurface symSurfCopy = null;

                                // Tangency work is done on copies; each original surface takes the
                                // new net through SwapNurbs only when MakeSurfacesTangentAtKnots
                                // sets its out flag, and both copies are disposed afterwards.
                                currentSurfCopy = new IwBSplineSurface(currentSurf);

                                if (symSurf != null)
                                {
                                    symSurfCopy = new IwBSplineSurface(symSurf);
                                }


                                bool currentVPrime22 = false;
                                bool symVPrime22 = false;

                                new IwDebugCounter("FixSurfaceTangenciesAtKnot", out int debugCount);
                                MakeSurfacesTangentAtKnots(currentEdge, knotSteppoff, currentSurfCopy, symSurfCopy, out currentVPrime22, out symVPrime22);

                                if (currentVPrime22)
                                    currentSurf.SwapNurbs(currentSurfCopy);

                                if (symSurf != null)
                                {
                                    if (symVPrime22)
                                        symSurf.SwapNurbs(symSurfCopy);
                                }

                                currentSurfCopy.Dispose();
                                if (symSurfCopy != null)
                                    symSurfCopy.Dispose();

                             }
                            finally
                            {
                                // Releasing in finally frees both surfaces even when the tangency
                                // step throws, so other edges in this round or later rounds can
                                // claim them.
                                lock (workingSurfaces)
                                {
                                    // make sure to unmark surfaces
                                    workingSurfaces.Remove(currentSurf);
                                    workingSurfaces.Remove(symSurf);
                                }
                            }
                        }
                        catch
                        {
                            IwAssert.Message($"Catch from MakeSurfaceTangenciesAtKnots");
                        }

                    }
                });
            }

            // Used as a set of brep faces: each face on either side of a quadpatch fix edge is
            // added once, however many fix edges touch it.
            Dictionary<IwFace, IwFace> uniqueSecondaryFaceSet = new Dictionary<IwFace, IwFace>(); // quicker fetching list
            foreach (IwPolyEdge ed in fixEdges)
            {
                //There are 2 criteria that need to be implemented....
                //Only change surfaces on the the fixEdges list.
                //Only change surfaces that have base surfaces that are quadpatches, and not trims.
                if (ed.GetMTNCompositeEdge().GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
                {
                    IwPolyEdge sym = ed.Radial;
                    if (sym != null)
                    {
                        IwEdgeuse eLeft = GetEdgeuseOfOrigPolyEdge(ed);
                        if (eLeft != null)
                        {
                            IwFace currentFace = eLeft.Face;
                            if (!uniqueSecondaryFaceSet.ContainsKey(currentFace))
                                uniqueSecondaryFaceSet.Add(currentFace, currentFace);
                        }

                        IwEdgeuse eRight = GetEdgeuseOfOrigPolyEdge(sym);
                        if (eRight != null)
                        {
                            IwFace currentFace = eRight.Face;
                            if (!uniqueSecondaryFaceSet.ContainsKey(currentFace))
                                uniqueSecondaryFaceSet.Add(currentFace, currentFace);
                        }
                    }
                }

            }

            // Turned into an indexed array so Parallel.For can address each face by position.
            IwTArray<IwFace> lInsertKnotFacesToFix = new IwTArray<IwFace>();
            foreach (KeyValuePair<IwFace, IwFace> sKeyValue in uniqueSecondaryFaceSet)
            {
                lInsertKnotFacesToFix.Add(sKeyValue.Value);
            }

            //Fix surface tangencies on secondary faces adjacent to the primary faces.
            if (FixSecondarySurfaceTangencies)
            {
                // deal with secondary faces
                int faceCount = lInsertKnotFacesToFix.Size;

                counter = 0;

                Parallel.For(0, faceCount, ParallelOptions, (i) =>
                {
                    // counter here only drives a console progress line every 20 faces; a failure
                    // on one face is reported and the other faces continue.
                    counter++;
                    if (counter % 20 == 0)
                    {
                        System.Console.WriteLine($"Fix Secondary SurfaceTangencies {counter} of {lInsertKnotFacesToFix.Size}");
                    }
                    try
                    {
                        IwFace lCurrentFace = lInsertKnotFacesToFix[i];
                        MakeOneSurfaceTangentToAdjacentSurfaces(lCurrentFace, knotSteppoff);
                    }
                    catch
                    {
                        IwAssert.Message($"Catch from Fix Secondary SurfaceTangencie");
                    }

                });
            }
        }
        /// <summary>
        /// Computes an inclusive band of control-point indices along the direction other than
        /// replaceDirection. Its knots are read, and for UDirection the band runs over columns
        /// (dimension 1) and for VDirection over rows (dimension 0). MinimumSide runs from 0 to
        /// three times the index of the knot at first knot plus stepOffKnot. MaximumSide ends at
        /// the last index and reaches back three per knot after last knot minus stepOffKnot.
        /// BothSides spans everything. A step-off that lands on no knot returns Error.
        /// </summary>
        private IwStatus DetermineControlPointCopyIndex(IwNurbsSurface nurbSurf, IwSrfParamType replaceDirection, IwParameterSide modifyTangentSide, double stepOffKnot, out int rStartIdx, out int rEndIdx)
        {

            rStartIdx = 99999999;
            rEndIdx = 99999999;
            IwTArray<double> knots = new IwTArray<double>();
            if (replaceDirection == IwSrfParamType.UDirection) // use the knots of the other direction
            {
                nurbSurf.GetKnots(IwSrfParamType.VDirection, knots);
            }
            else
            {
                nurbSurf.GetKnots(IwSrfParamType.UDirection, knots);
            }


            if (modifyTangentSide == IwParameterSide.MinimumSide)
            {

                // Example: knots [0,1,2,3] and a step-off of 1 give 1; if FindIdxInDoubleArray
                // returns index 1, the band is 0 to 3.
                double parmVal = knots[0] + stepOffKnot;
                int idx = FindIdxInDoubleArray(knots, parmVal);
                if (idx == 99999999)
                {
                    return IwStatus.Error;
                }

                rStartIdx = 0;
                rEndIdx = idx * 3;
                // Start and end index in control points are the same here for the min side
            }
            else if (modifyTangentSide == IwParameterSide.MaximumSide)
            {
                // Example: knots [0,1,2,3,4], a step-off of 1 and 10 columns give 3 at index 3,
                // one knot after it, so the band is 6 to 9.
                double parmVal = knots.LastElement - stepOffKnot;
                int idx = FindIdxInDoubleArray(knots, parmVal);
                if (idx == 99999999)
                {
                    return IwStatus.Error;
                }
                int multiplicity = knots.Size - 1 - idx;

                int lCtrPtLength;
                if (replaceDirection == IwSrfParamType.UDirection)
                {
                    lCtrPtLength = nurbSurf.ControlPoints.GetLength(1);
                }
                else
                {
                    lCtrPtLength = nurbSurf.ControlPoints.GetLength(0);
                }

                rEndIdx = lCtrPtLength - 1;
                rStartIdx = rEndIdx - multiplicity * 3;

            }
            else if (modifyTangentSide == IwParameterSide.BothSides)
            {
                rStartIdx = 0;
                if (replaceDirection == IwSrfParamType.UDirection)
                {
                    rEndIdx = nurbSurf.ControlPoints.GetLength(1) - 1;
                }
                else
                {
                    rEndIdx = nurbSurf.ControlPoints.GetLength(0) - 1;
                }

            }

            return IwStatus.Success;

        }
        /// <summary>
        /// Copies the band picked by DetermineControlPointCopyIndex from sourceSurf into orgSurf.
        /// The rows (for U) or columns (for V) within lSkipRowColumn of either edge are left
        /// untouched.
        /// </summary>
        private IwStatus ReplaceSurfaceControlPoints(IwBSplineSurface orgSurf, IwBSplineSurface sourceSurf, IwSrfParamType replaceDirection, int lSkipRowColumn, IwParameterSide modifyTangentSide)
        {
            // --sync Knot--
            orgSurf.SyncronizeSurfaceKnots(sourceSurf, IwSrfParamType.UDirection);
            // Knots are synchronised in both directions first, so both control nets share one
            // layout before indices from one are used on the other.
            orgSurf.SyncronizeSurfaceKnots(sourceSurf, IwSrfParamType.VDirection);
            // ---
            IwNurbsSurface orgNurbSurf = orgSurf.NurbPointer;
            IwNurbsSurface sourceNurbSurf = sourceSurf.NurbPointer;
            // 1st dimension: rows
            int orgRowLength = orgNurbSurf.ControlPoints.GetLength(0);
            // 2nd dimension: columns
            int orgColLength = orgNurbSurf.ControlPoints.GetLength(1);

            // Comment:
            // Note this procedure may modify more control points then needed. Instead of replacing the restricted 1st or last column of control points,
            // any rectangular subsection of control points starting at the 0th or last column could in principal have values replaced depending on the BrepConstraintEdges.

            int lStartIdx, lEndIdx;
            // The step-off is fixed at 1.0 in knot units; if that value is not a knot on the
            // chosen side, nothing is copied and Error is returned.
            if (DetermineControlPointCopyIndex(orgNurbSurf, replaceDirection, modifyTangentSide, 1.0, out lStartIdx, out lEndIdx) != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            if (replaceDirection == IwSrfParamType.UDirection)
            {

                // For U the band is a column range applied to every row between the skipped edge
                // rows; the V branch swaps the roles of the two indices.
                for (int i = lSkipRowColumn; i < orgRowLength - lSkipRowColumn; i++)
                {
                    for (int j = lStartIdx; j <= lEndIdx; j++)
                    {
                        orgNurbSurf.ControlPoints[i, j] = sourceNurbSurf.ControlPoints[i, j];
                    }
                }
            }
            else
            {
                for (int i = lSkipRowColumn; i < orgColLength - lSkipRowColumn; i++)
                {
                    for (int j = lStartIdx; j <= lEndIdx; j++)
                    {
                        orgNurbSurf.ControlPoints[j, i] = sourceNurbSurf.ControlPoints[j, i];
                    }
                }
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Sums, in degrees, the angle between the normals of the iso segments paired by index in
        /// the two arrays. It walks the count of isoSegs1, so isoSegs2 must hold at least as many.
        /// </summary>
        internal double GetTotalAngleError(IwTArray<IwSurfaceIsoSegment> isoSegs1, IwTArray<IwSurfaceIsoSegment> isoSegs2, double knotStepOff)
        {
            double totalAngleDeltaError = 0.0;
            for (int i = 0; i < isoSegs1.Size; i++)
            {
                IwSurfaceIsoSegment isoSeg1 = isoSegs1[i];
                IwSurfaceIsoSegment isoSeg2 = isoSegs2[i];

                // evaluate at a parameter a little bit away from the C2 mesh segment
                IwVector2d midParameter1 = isoSeg1.Evaluate(knotStepOff / 1.5);
                IwVector2d midParameter2 = isoSeg2.Evaluate(knotStepOff / 1.5);

                IwVector3d normal1;
                isoSeg1.NurbSurface.EvaluateNormal(midParameter1, true, true, out normal1);
                IwVector3d normal2;
                isoSeg2.NurbSurface.EvaluateNormal(midParameter2, true, true, out normal2);
                IwVector3d point1;
                isoSeg1.NurbSurface.EvaluatePoint(midParameter1, out point1);
                IwVector3d point2;
                isoSeg2.NurbSurface.EvaluatePoint(midParameter2, out point2);
                totalAngleDeltaError += normal1.AngleBetweenInDegrees(normal2);
            }
            return totalAngleDeltaError;
        }
        /// <summary>
        /// Returns a zero vector when any neighbouring edge link it checks is missing. Otherwise it
        /// takes the two points across the edge's faces and the two diagonal points, and returns
        /// (vF0B + vF1B - diag1 - diag0) / 4. Because the two diagonals are subtracted from the two
        /// side points, the result is zero whenever they balance.
        /// </summary>
        internal IwVector3d ComputeEdgeTwistFromMesh(IwPolyEdge edge) // Computes and edge twist vector from the SubD mesh through convolution
        {
            if (edge.Radial == null || edge.Radial.CWPolyEdge == null || edge.Radial.CCWPolyEdge == null ||
                edge.Radial.CCWPolyEdge.Radial == null || edge.Radial.CCWPolyEdge.Radial.CWPolyEdge == null ||
                edge.CWPolyEdge == null || edge.CWPolyEdge.Radial == null || edge.CWPolyEdge.Radial.CCWPolyEdge == null)
            {
                return new IwVector3d(0, 0, 0);
            }

            IwVector3d diag0 = edge.CCWPolyEdge.EndPoint;
            IwVector3d vF0B = edge.Radial.CWPolyEdge.StartPoint;
            IwVector3d diag1 = edge.Radial.CCWPolyEdge.Radial.CWPolyEdge.StartPoint;
            IwVector3d vF1B = edge.CWPolyEdge.Radial.CCWPolyEdge.EndPoint;
            double UorV1_2 = 4;
            IwVector3d vprimeT_2 = (vF0B + vF1B - diag1 - diag0) / UorV1_2;
            return vprimeT_2;
        }

        /// <summary>
        /// True only when the vertex attribute reports valence 4, exactly four edges start at the
        /// vertex and every face of those edges has four edges. work is overwritten as scratch
        /// output.
        /// </summary>
        internal bool IsCenterOfValence4Quads(IwPolyVertex v, IwTArray<IwPolyEdge> work)
        {
            // need 4 edges
            if (ExtensionMethodsMeshToNurbs.Attr(v).valence != 4)
                return false;
            v.GetStartingPolyEdges(work);
            if (work.Size != 4)
                return false;
            foreach (IwPolyEdge e in work)
            {
                if (e.PolyFace.GetNumberOfPolyEdges() != 4)
                    return false;
            }
            return true;
        }
    }
}
