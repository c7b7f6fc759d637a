/*
 * Provides three IwBrep operations: cutting every face with a plane into 3D and UV section curves,
 * warping the whole solid through a space deformer, and removing a single edge while repairing the
 * surrounding topology. Sectioning runs face by face: the surface yields curve pairs, an optional
 * re-drop step fills missing UV partners, face trimming clips the pairs, and the results are
 * appended to caller arrays. Deformation handles surfaces, then edge curves, then vertices, and
 * replaces geometry only when a magnitude check passes. Edge deletion splices edgeuse rings for a
 * manifold edge, merging faces or splitting loops, and reshapes shells for a wire edge; it returns
 * pooled scratch arrays in a finally block.
 */
using System;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology
    {
        /// <summary>
        /// Intersects each face's surface with the plane through crPlanePoint with normal
        /// crPlaneNormal and appends the trimmed results to whichever output arrays are non-null. A
        /// face whose sectioning or trimming throws is skipped and adds nothing, and processing
        /// continues with the next face.
        /// </summary>
        public void CreatePlanarSectionCurves(
            IwVector3d crPlanePoint,
            IwVector3d crPlaneNormal,
            double cpdOpt3DApproximationTol,
            double cpdOptAngleTolRadians,
            IwTArray<IwCurve> pOpt3DSectionCurves,
            IwTArray<IwCurve> pOptUVSectionCurves,
            IwTArray<IwFace> pOptFaceOfUVCurves,
            bool bForceUVClassify)
        {
            // Only the 3D and UV outputs are reset here; pOptFaceOfUVCurves keeps any entries it
            // already had and is only appended to.
            if (pOpt3DSectionCurves != null)
                pOpt3DSectionCurves.ReSet();
            if (pOptUVSectionCurves != null)
                pOptUVSectionCurves.ReSet();

            // Scratch lists: CreateCurvesByTrimming fills pFaceSectionCurves and
            // pLiftedUVSectionCurves, each of which is cleared after being appended to its
            // matching output; pTempCurves receives the pieces produced by DropAndTrimCurve.
            IwTArray<IwCurve> pLiftedUVSectionCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pFaceSectionCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pTempCurves = new IwTArray<IwCurve>();
            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
            GetFaces(pFaces);
            IwTArray<IwCurve> pReversedCurves = new IwTArray<IwCurve>();
            for (int iFaceIdx = 0; iFaceIdx < pFaces.Size; ++iFaceIdx)
            {
                IwFace pFace = pFaces[iFaceIdx];
                // The face's UV domain bounds the sectioning and the later drop, lift and trim
                // calls, so every curve stays within this face's parameter range.
                IwExtent2d uvDomain = pFace.UVDomain;
                IwSurface pSurface = pFace.Surface;
                IwTArray<IwCurve> pUVCrvsInLeftFaceSpace = new IwTArray<IwCurve>();
                IwTArray<IwCurve> pUVCrvsInRightFaceSpace = new IwTArray<IwCurve>();
                try
                {
                    // Fills two index-aligned lists. The code treats a left entry as a 3D curve,
                    // since it drops a surface point onto it, and a right entry as its UV
                    // counterpart; a null right entry marks a curve without one.
                    pSurface.CreatePlanarSectionCurves(uvDomain, crPlanePoint, crPlaneNormal,
                        cpdOpt3DApproximationTol, cpdOptAngleTolRadians, pUVCrvsInLeftFaceSpace,
                        pUVCrvsInRightFaceSpace);
                }
                catch (Exception ex)
                {
                    continue;
                }

                // cCount is read once, so pairs appended at the bottom of this loop are not
                // revisited; degenerate curves are skipped but stay in the lists for trimming.
                for (int iCrIdx = 0, cCount = pUVCrvsInLeftFaceSpace.Size; iCrIdx < cCount; ++iCrIdx)
                {
                    IwCurve pCurve = pUVCrvsInLeftFaceSpace[iCrIdx];
                    if (pCurve.IsDegenerate())
                        continue;
                    // The re-drop path runs only when UV classification is forced and the caller
                    // wants UV output; otherwise null right-space entries go to
                    // CreateCurvesByTrimming unchanged.
                    if (bForceUVClassify && pOptUVSectionCurves != null)
                    {
                        if (pUVCrvsInRightFaceSpace[iCrIdx] == null)
                        {
                            double dPositionError;
                            double dTimeError;
                            try
                            {
                                // Projects the 3D curve into the face's parameter space at one
                                // third of the face tolerance, possibly as several pieces in
                                // pTempCurves; if this throws, only this curve stays without a UV
                                // partner.
                                pSurface.DropAndTrimCurve(uvDomain, pCurve, pCurve.NaturalInterval,
                                    pFace.Tolerance / 3.0, out dPositionError, out dTimeError,
                                    pTempCurves, true, true);
                            }
                            catch (Exception ex)
                            {
                                continue;
                            }

                            // Each dropped piece is tested and lifted back, and it is kept only if
                            // the lift error is within ten times the face tolerance. Example: with
                            // a face tolerance of 1e-3, the drop uses about 3.3e-4 and lift errors
                            // up to 1e-2 are accepted.
                            for (int iTmpIdx = 0; iTmpIdx < pTempCurves.Size; ++iTmpIdx)
                            {
                                IwCurve pNewHopeUVCurve = pTempCurves[iTmpIdx];
                                IwVector3d tmpPoint = new IwVector3d();
                                // Evaluates the UV piece at NaturalInterval.Evaluate(0.824), takes
                                // the x and y of that result as a (u,v) pair, and maps it onto the
                                // surface to get a 3D test point.
                                pNewHopeUVCurve.EvaluatePoint(pNewHopeUVCurve.NaturalInterval.Evaluate(0.824), out tmpPoint);
                                IwVector2d uvPoint = new IwVector2d(tmpPoint.x, tmpPoint.y);
                                pSurface.EvaluatePoint(uvPoint, out tmpPoint);
                                double dPositionParameter, dTimeParameter;
                                bool pbPointRelativeToPlane;
                                try
                                {
                                    // The test point must drop onto the original 3D curve within a
                                    // hundred times the face tolerance; if DropPoint throws, the
                                    // piece is disposed and the next piece is tried.
                                    pCurve.DropPoint(pCurve.NaturalInterval, tmpPoint, null,
                                        pFace.Tolerance * 100.0, null, out pbPointRelativeToPlane,
                                        out dPositionParameter, out dTimeParameter);
                                }
                                catch (Exception ex)
                                {
                                    pNewHopeUVCurve.Dispose();
                                    continue;
                                }

                                IwCurve pLiftedCurve;
                                pSurface.LiftCurve(uvDomain, pNewHopeUVCurve, pNewHopeUVCurve.NaturalInterval,
                                    pFace.Tolerance / 3.0, out dPositionError, out pLiftedCurve, true);
                                if (dPositionError <= pFace.Tolerance * 10.0)
                                {
                                    // The first accepted piece takes over the original slot. Its
                                    // UV curve fills the null right entry, the lifted curve
                                    // replaces the left entry, and the original 3D curve goes to
                                    // pReversedCurves. Later accepted pieces are appended as new
                                    // left and right pairs, so both lists keep the same length.
                                    if (iTmpIdx == 0)
                                    {
                                        pUVCrvsInRightFaceSpace[iCrIdx] = pNewHopeUVCurve;
                                        pReversedCurves.Add(pUVCrvsInLeftFaceSpace[iCrIdx]);
                                        pUVCrvsInLeftFaceSpace[iCrIdx] = pLiftedCurve;
                                        continue;
                                    }
                                    pUVCrvsInLeftFaceSpace.Add(pLiftedCurve);
                                    pUVCrvsInRightFaceSpace.Add(pNewHopeUVCurve);
                                }
                                else
                                {
                                    // A rejected piece is disposed, so only accepted pieces remain
                                    // referenced by the lists.
                                    pNewHopeUVCurve.Dispose();
                                }
                            }
                        }
                    }
                }

                try
                {
                    // Trims the left and right pairs against the face boundary, appending 3D
                    // results to pFaceSectionCurves and UV results to pLiftedUVSectionCurves; a
                    // throw drops this face's output entirely.
                    pFace.CreateCurvesByTrimming(cpdOpt3DApproximationTol, pUVCrvsInLeftFaceSpace, pUVCrvsInRightFaceSpace,
                        pFaceSectionCurves, pLiftedUVSectionCurves, bForceUVClassify);
                }
                catch (Exception ex)
                {
                    continue;
                }

                // Adds pFace once per entry now in pLiftedUVSectionCurves. Because that list is
                // cleared after being appended to pOptUVSectionCurves, the face list then lines up
                // index for index with the UV output. Example: if an earlier face gave 3 UV curves
                // and this face gives 2, entries 3 and 4 of both arrays refer to this face.
                if (pOptFaceOfUVCurves != null)
                {
                    var iCC = 0;
                    while (iCC < pLiftedUVSectionCurves.Size)
                    {
                        pOptFaceOfUVCurves.Add(pFace);
                        iCC++;
                    }
                }

                // Moves this face's results into the caller's array and clears the scratch list,
                // so the next face starts empty.
                if (pOpt3DSectionCurves != null)
                {
                    int iSize = pOpt3DSectionCurves.Append(pFaceSectionCurves);
                    pFaceSectionCurves.ReSet();
                }
                if (pOptUVSectionCurves != null)
                {
                    int iSize = pOptUVSectionCurves.Append(pLiftedUVSectionCurves);
                    pLiftedUVSectionCurves.ReSet();
                }
            }
        }


        /// <summary>
        /// Pushes the brep's surfaces, edge curves and vertex points through pSD. A surface or
        /// curve is replaced by its approximation only when CheckDeformationMagnitude passes with
        /// dChordErrorMax, but every vertex point is moved. rbPointsModified becomes true only when
        /// at least one surface or curve was replaced.
        /// </summary>
        public void DeformBrep(IwSpaceDeformer pSD, out bool rbPointsModified)
        {
            rbPointsModified = false;

            IwExtent3d pBox = new IwExtent3d();
            // The bounding box is computed before any change, so every tolerance below is derived
            // from the undeformed geometry.
            CalculateBoundingBox(ref pBox, true);

            double dStdTol = Tolerance;
            // Raises the brep tolerance to at least one millionth of the bounding-box diagonal.
            // Example: a diagonal of 200 gives dTolMin 2e-4, so a tolerance of 1e-5 becomes 2e-4,
            // while a tolerance of 5e-4 is kept.
            double dTolMin = pBox.DiagonalVector.Length() * 1e-06;
            if (dStdTol < dTolMin)
                SetTolerance(dTolMin);

            // dChordErrorMax follows dTolMin, not the possibly larger standing tolerance: with
            // dTolMin 2e-4 it is 4e-4. dTotalTol is (1 + the larger MaxDimension of the two box
            // corners) times 1e-3, so a value of 50 gives 0.051.
            var dChordErrorMax = dTolMin * 2.0;
            var dSknDpTol = 0.001;
            var dTotalTol = (1.0 + Math.Max(pBox.Min.MaxDimension, pBox.Max.MaxDimension)) * 1e-06 * 1000.0;
            var bDeformationAppleid = false;
            IwTArray<IwSurface> pSurfaces = new IwTArray<IwSurface>();
            GetSurfaces(pSurfaces);
            for (int i = 0; i < pSurfaces.Size; ++i)
            {
                IwSurface pSurface = pSurfaces[i];

                IwDeformedSurface pDeformedSurface =
                    new IwDeformedSurface(pSD, pSurface, false);

                // Subdivides at the surface's original knots and fits the sampled deformed surface
                // to Tolerance, read after any raise above. The fit is built before the magnitude
                // test, even when the test fails and the original surface is kept.
                IwSurfaceSampleGrid grid = new IwSurfaceSampleGrid(pDeformedSurface);
                grid.OriginalKnotsSubdivide();
                grid.ApproximateWithPoints(Tolerance);

                if (pDeformedSurface.CheckDeformationMagnitude(dChordErrorMax))
                {
                    bDeformationAppleid = true;

                    grid.GetBezierSurface(out IwBSplineSurface pDeformedBezierSurface);

                    // SurfaceOwner is cast to IwFace, and the Bezier surface from the grid
                    // replaces the original surface on that face.
                    IwFace pFace = pSurface.SurfaceOwner as IwFace;
                    ReplaceSurface(pFace, pDeformedBezierSurface, false, null,
                        true, false, true);
                }
            }

            // Curves are gathered after the surface replacements. Each one is treated as an
            // IwBSplineCurve and approximated over its whole natural interval.
            IwTArray<IwCurve> pCurves = new IwTArray<IwCurve>();
            GetCurves(pCurves);

            IwTArray<double> pKnots = new IwTArray<double>();
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
            for (int i = 0; i < pCurves.Size; ++i)
            {
                IwBSplineCurve pBezierCurve = pCurves[i] as IwBSplineCurve;
                IwExtent1d pCrvDomain = pBezierCurve.NaturalInterval;

                IwDeformedCurve pDeformedCurve = new IwDeformedCurve(3, dSknDpTol, dTotalTol, pCrvDomain, pBezierCurve, pSD);
                pKnots.ReSet();
                // The Hermite approximation receives only the two ends of the curve domain as
                // knots and is fitted to the current Tolerance.
                pKnots.Add(pCrvDomain.Min);
                pKnots.Add(pCrvDomain.Max);
                pDeformedCurve.ApproximateCurve(IwApproxAlgorithmType.Hermite, pKnots, Tolerance, out var dErr, out var pDeformedApproxCurve, false);
                if (pDeformedCurve.CheckDeformationMagnitude(dChordErrorMax))
                {
                    bDeformationAppleid = true;
                    // set the new curve
                    IwEdge pEdge = pBezierCurve.Owner as IwEdge;
                    // Only curves owned by an edge are reassigned. For a compound edge, the same
                    // approximated curve is set on every edge returned by GetEdges; otherwise it
                    // goes on pEdge itself.
                    if (pEdge != null)
                    {
                        pDeformedApproxCurve.SetOwner(pEdge);
                        pEdge.Curve = pDeformedApproxCurve;

                        pEdges.ReSet();
                        if (pEdge is IwCEdge dCEdge)
                            dCEdge.GetEdges(pEdges);
                        else
                            pEdges.Add(pEdge);
                        for (int j = 0; j < pEdges.Size; ++j)
                            pEdges[j].Curve = pDeformedApproxCurve;
                    }
                }
            }

            // All vertex points are mapped through pSD directly, independent of the magnitude
            // checks, so vertices move even when no surface or curve was replaced.
            IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>(256);
            GetVertices(pVertices);
            for (int i = 0; i < pVertices.Size; ++i)
            {
                IwVertex pBrepVertex = pVertices[i];
                IwVector3d point = pSD.DeformPoint(pBrepVertex.Point);
                pBrepVertex.Point = point;
            }

            if (bDeformationAppleid)
                rbPointsModified = true;
        }

        /// <summary>
        /// Removes one edge. A manifold edge is removed by splicing its edgeuse and radial sibling
        /// uses out of their loop rings, then merging the two adjacent faces, splitting one loop
        /// into two, or turning a one-edge or strut loop into a vertex loop. A wire edge is
        /// detached from its vertices, which may become isolated shell vertices, and unless
        /// skipTopologyTraversal is true the shell is split when the two ends no longer connect.
        /// Any other edge fails the assert.
        /// </summary>
        public void DeleteEdge(IwEdge pEdgeToDelete, bool skipTopologyTraversal = false)
        {
            // Editing must be enabled, and a pre-edit notification is sent before anything
            // changes.
            if (!EditingEnabled)
                IwAssert.Fails();
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            if (!pEdgeToDelete.IsWire() && !pEdgeToDelete.IsManifold())
            {
                IwAssert.Message(A.ac.ij(1922));
                IwAssert.Fails();
            }

            // Scratch arrays come from the type bins, and the finally block returns them on every
            // exit, including the early returns in the strut and orientation cases.
            IwTArray<IwVertexuse> pVertexuses = IwVertexuse.Bin.RecycleArray();
            IwTArray<IwLoop> pLoops = IwLoop.Bin.RecycleArray();
            IwTArray<IwFaceuse> pFaceuses = IwFaceuse.Bin.RecycleArray();
            IwTArray<IwEdgeuse> pEdgeuses = IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwEdge> pRemainingEdges = IwEdge.Bin.RecycleArray();
            try
            {
                // pEdgeuse and pMateEdgeuse are the edge's primary use and its mate; for a
                // manifold edge, pSiblingEdgeuse is the radial use on the other side and
                // pSiblingMateEdgeuse is its mate.
                var pEdgeuse = pEdgeToDelete.PrimaryEdgeuse;
                var pMateEdgeuse = pEdgeuse.Mate;

                bool bLoopsHadSameOrientation = true;

                if (pEdgeToDelete.IsManifold())
                {
                    IwEdgeuse pSiblingEdgeuse = pEdgeuse.Radial;
                    IwEdgeuse pSiblingMateEdgeuse = pSiblingEdgeuse.Mate;

                    var pLoopuse0 = pEdgeuse.Loopuse;
                    IwAssert.NotNull(pLoopuse0);
                    var pMateLoopuse0 = pMateEdgeuse.Loopuse;
                    IwAssert.NotNull(pMateLoopuse0);
                    var pLoopuse1 = pSiblingEdgeuse.Loopuse;
                    IwAssert.NotNull(pLoopuse1);
                    var pMateLoopuse1 = pSiblingMateEdgeuse.Loopuse;
                    IwAssert.NotNull(pMateLoopuse1);

                    var pFaceuse0 = pLoopuse0.Faceuse;
                    IwAssert.NotNull(pFaceuse0);
                    var pFace0 = pFaceuse0.Face;
                    IwAssert.NotNull(pFace0);
                    pFace0.Notify(IwNotifyOperation.PreEditNotification, null, null);

                    // bLoopsHadSameOrientation records whether pFaceuse0 is face0's upward
                    // faceuse; it later decides which faceuse receives which new loopuse when a
                    // loop is split.
                    if (pFace0.UpwardFaceuse != pFaceuse0)
                        bLoopsHadSameOrientation = false;

                    var pFaceuse1 = pLoopuse1.Faceuse;
                    var pFace1 = pFaceuse1.Face;
                    IwAssert.NotNull(pFace1);
                    pFace1.Notify(IwNotifyOperation.PreEditNotification, null, null);

                    // bFace0Consistent is false when the two sides reach the edge through faceuses
                    // of different orientation; loops moved from one face to the other are then
                    // switched to their other loopuse.
                    bool bFace0Consistent = true;
                    if (pLoopuse0.Faceuse.Orientation != pLoopuse1.Faceuse.Orientation)
                        bFace0Consistent = false;

                    // Strut flags are read before unlinking; they decide whether the end
                    // vertexuses are reused as vertex-loop children instead of being disposed.
                    bool bEdgeIsStrut = pEdgeuse.IsStrut();
                    bool bSiblingEdgeIsStrut = pSiblingEdgeuse.IsStrut();

                    // CW neighbours are saved before the rings are relinked. An edgeuse that is
                    // its own CW neighbour was alone in its ring, and these saved pointers later
                    // seed CollectEdgeuses.
                    IwEdgeuse pEdgeuseCW = pEdgeuse.CWEdgeuse;
                    IwEdgeuse pSiblingEdgeuseCW = pSiblingEdgeuse.CWEdgeuse;
                    IwEdgeuse pMateEdgeuseCW = pMateEdgeuse.CWEdgeuse;
                    IwEdgeuse pSiblingMateEdgeuseCW = pSiblingMateEdgeuse.CWEdgeuse;

                    bool bLoopHadOneEdge = false;
                    // A loop had one edge only when the two sides lie in different loopuses and
                    // each edgeuse is its own CCW neighbour; this flag is never set when both
                    // sides share a loopuse.
                    if (pLoopuse0 != pLoopuse1)
                        if (pEdgeuse.CCWEdgeuse == pEdgeuse)
                            if (pSiblingEdgeuse.CCWEdgeuse == pSiblingEdgeuse)
                                bLoopHadOneEdge = true;

                    // Need the face pointers later to replace the surface domains, so
                    // keep the pFace0 and pFace1 pointers safe until after the faces
                    // are possibly joined
                    if (pLoopuse0 != pLoopuse1 && pFace0.Surface != pFace1.Surface)
                    {
                        // Parameter-space curves are removed only when two different loops on
                        // different surfaces meet at this edge, because the faces may then be
                        // merged and loops moved onto the other face's surface.
                        pFace0.RemoveParameterSpaceCurves();
                        pFace1.RemoveParameterSpaceCurves();
                    }

                    // Three splices are possible. If the sibling is alone in its ring, only
                    // pEdgeuse and its mate are cut out; if pEdgeuse is alone, only the sibling
                    // pair is cut out. Otherwise each CW neighbour is linked to the other side's
                    // CCW neighbour, which joins two rings into one or, when both sides are in one
                    // ring, splits it into two.
                    if (pSiblingEdgeuseCW == pSiblingEdgeuse)
                    {
                        pEdgeuseCW.m_pCCW = pEdgeuse.CCWEdgeuse;
                        pEdgeuse.CCWEdgeuse.m_pCW = pEdgeuseCW;
                        pMateEdgeuseCW.m_pCCW = pMateEdgeuse.CCWEdgeuse;
                        pMateEdgeuse.CCWEdgeuse.m_pCW = pMateEdgeuseCW;
                    }
                    else if (pEdgeuseCW == pEdgeuse)
                    {
                        pSiblingEdgeuseCW.m_pCCW = pSiblingEdgeuse.CCWEdgeuse;
                        pSiblingEdgeuse.CCWEdgeuse.m_pCW = pSiblingEdgeuseCW;
                        pSiblingMateEdgeuseCW.m_pCCW = pSiblingMateEdgeuse.CCWEdgeuse;
                        pSiblingMateEdgeuse.CCWEdgeuse.m_pCW = pSiblingMateEdgeuseCW;
                    }
                    else
                    {
                        pEdgeuseCW.m_pCCW = pSiblingEdgeuse.CCWEdgeuse;
                        pEdgeuseCW.m_pCCW.m_pCW = pEdgeuseCW;

                        pSiblingEdgeuseCW.m_pCCW = pEdgeuse.CCWEdgeuse;
                        pSiblingEdgeuseCW.m_pCCW.m_pCW = pSiblingEdgeuseCW;

                        pMateEdgeuseCW.m_pCCW = pSiblingMateEdgeuse.CCWEdgeuse;
                        pMateEdgeuseCW.m_pCCW.m_pCW = pMateEdgeuseCW;

                        pSiblingMateEdgeuseCW.m_pCCW = pMateEdgeuse.CCWEdgeuse;
                        pSiblingMateEdgeuseCW.m_pCCW.m_pCW = pSiblingMateEdgeuseCW;
                    }

                    bool bDangling = false;

                    // Both sides in one loopuse means the splice split a loop. A new loop with a
                    // loopuse pair is created for the second ring, inserted into face0's faceuses
                    // and marked OppositeOrientation, and pLoopuse0 and pMateLoopuse1 then refer
                    // to the new pair. Since bLoopHadOneEdge is false here, the inner test always
                    // passes.
                    if (pLoopuse0 == pLoopuse1)
                    {
                        bDangling = true;

                        if (!bLoopHadOneEdge)
                        {
                            var pNewLoop = new IwLoop();

                            pLoopuse0 = new IwLoopuse();
                            pMateLoopuse1 = new IwLoopuse();

                            pLoopuse0.m_pLoop = pNewLoop;
                            pMateLoopuse1.m_pLoop = pNewLoop;
                            pLoopuse0.m_pOtherLoopuse = pMateLoopuse1;
                            pMateLoopuse1.m_pOtherLoopuse = pLoopuse0;

                            pNewLoop.loopuse = pLoopuse0;

                            pFace0.GetFaceuses(out var pFaceuse, out var pOtherFaceuse);

                            if (bLoopsHadSameOrientation)
                            {
                                pFaceuse.PostInsert(pLoopuse0);
                                pOtherFaceuse.PostInsert(pMateLoopuse1);
                            }
                            else
                            {
                                // When pFaceuse0 was not the upward faceuse, the new loopuses go
                                // to the opposite faceuses and pMateLoopuse1 becomes the loop's
                                // primary loopuse.
                                pNewLoop.loopuse = pMateLoopuse1;
                                pOtherFaceuse.PostInsert(pLoopuse0);
                                pFaceuse.PostInsert(pMateLoopuse1);
                            }

                            pLoopuse0.m_eOrientation = IwOrientationType.OppositeOrientation;
                            pMateLoopuse1.m_eOrientation = IwOrientationType.OppositeOrientation;
                        }
                    }

                    // In a one-edge loop or at a strut, pEdgeuse's vertexuse survives as the sole
                    // child of a loopuse, turning that loop into a vertex loop. For a one-edge
                    // loop, which loopuse receives it depends on whether pLoopuse0 is IwOK.
                    // Otherwise the vertexuse is removed from its vertex and disposed.
                    if (bLoopHadOneEdge || bEdgeIsStrut)
                    {
                        var pVertexuse0 = pEdgeuse.Vertexuse;
                        IwAssert.NotNull(pVertexuse0);
                        pVertexuse0.m_eTopologyType = IwTopologyType.IwLoopuse;

                        if (bLoopHadOneEdge && pLoopuse0.Orientation == IwOrientationType.IwOK)
                        {
                            pVertexuse0.m_pOwner = pLoopuse1;
                            pLoopuse1.m_eChildType = IwTopologyType.IwVertexuse;
                            pLoopuse1.m_pChild = pVertexuse0;
                        }
                        else
                        {
                            pVertexuse0.m_pOwner = pLoopuse0;
                            pLoopuse0.m_eChildType = IwTopologyType.IwVertexuse;
                            pLoopuse0.m_pChild = pVertexuse0;
                        }

                        var pVertexuse1 = pSiblingMateEdgeuse.Vertexuse;
                        IwAssert.NotNull(pVertexuse1);
                        pVertexuse1.m_eTopologyType = IwTopologyType.IwLoopuse;

                        if (bLoopHadOneEdge && pMateLoopuse1.Orientation == IwOrientationType.IwOK)
                        {
                            pVertexuse1.m_pOwner = pMateLoopuse0;
                            pMateLoopuse0.m_eChildType = IwTopologyType.IwVertexuse;
                            pMateLoopuse0.m_pChild = pVertexuse1;
                        }
                        else
                        {
                            pVertexuse1.m_pOwner = pMateLoopuse1;
                            pMateLoopuse1.m_eChildType = IwTopologyType.IwVertexuse;
                            pMateLoopuse1.m_pChild = pVertexuse1;
                        }
                    }
                    else
                    {
                        // pSiblingMateEdgeuse's vertexuse is removed from pVertex0, the vertex
                        // found through pEdgeuse, so both uses at this end are expected to sit on
                        // the same vertex.
                        var pVertexuse0 = pEdgeuse.Vertexuse;
                        IwAssert.NotNull(pVertexuse0);
                        var pVertex0 = pVertexuse0.Vertex;
                        IwAssert.NotNull(pVertex0);
                        pVertex0.Remove(pVertexuse0);
                        pVertexuse0.Dispose();

                        var pVertexuse1 = pSiblingMateEdgeuse.Vertexuse;
                        IwAssert.NotNull(pVertexuse1);
                        pVertex0.Remove(pVertexuse1);
                        pVertexuse1.Dispose();
                    }

                    // The other end is handled the same way with the mate and sibling vertexuses.
                    // If only the sibling is a strut, they go to pMateLoopuse1 and pLoopuse0; if
                    // both are struts, they go to pMateLoopuse0 and pLoopuse1.
                    if (bSiblingEdgeIsStrut && !bLoopHadOneEdge)
                    {
                        if (!bEdgeIsStrut)
                        {
                            var pVertexuse0 = pMateEdgeuse.Vertexuse;
                            IwAssert.NotNull(pVertexuse0);
                            pVertexuse0.m_eTopologyType = IwTopologyType.IwLoopuse;
                            pVertexuse0.m_pOwner = pMateLoopuse1;
                            pMateLoopuse1.m_eChildType = IwTopologyType.IwVertexuse;
                            pMateLoopuse1.m_pChild = pVertexuse0;

                            var pVertexuse1 = pSiblingEdgeuse.Vertexuse;
                            IwAssert.NotNull(pVertexuse1);
                            pVertexuse1.m_eTopologyType = IwTopologyType.IwLoopuse;
                            pVertexuse1.m_pOwner = pLoopuse0;
                            pLoopuse0.m_eChildType = IwTopologyType.IwVertexuse;
                            pLoopuse0.m_pChild = pVertexuse1;
                        }
                        else
                        {
                            var pVertexuse0 = pMateEdgeuse.Vertexuse;
                            IwAssert.NotNull(pVertexuse0);
                            pVertexuse0.m_eTopologyType = IwTopologyType.IwLoopuse;
                            pVertexuse0.m_pOwner = pMateLoopuse0;
                            pMateLoopuse0.m_eChildType = IwTopologyType.IwVertexuse;
                            pMateLoopuse0.m_pChild = pVertexuse0;

                            var pVertexuse1 = pSiblingEdgeuse.Vertexuse;
                            IwAssert.NotNull(pVertexuse1);
                            pVertexuse1.m_eTopologyType = IwTopologyType.IwLoopuse;
                            pVertexuse1.m_pOwner = pLoopuse1;
                            pLoopuse1.m_eChildType = IwTopologyType.IwVertexuse;
                            pLoopuse1.m_pChild = pVertexuse1;
                        }

                    }
                    else
                    {
                        // As at the first end, both vertexuses are removed from the vertex found
                        // through pMateEdgeuse.
                        var pVertexuse0 = pMateEdgeuse.Vertexuse;
                        IwAssert.NotNull(pVertexuse0);
                        var pVertex0 = pVertexuse0.Vertex;
                        IwAssert.NotNull(pVertex0);
                        pVertex0.Remove(pVertexuse0);
                        pVertexuse0.Dispose();

                        var pVertexuse1 = pSiblingEdgeuse.Vertexuse;
                        IwAssert.NotNull(pVertexuse1);
                        pVertex0.Remove(pVertexuse1);
                        pVertexuse1.Dispose();
                    }

                    // The four edgeuses are unlinked from the edge and disposed only after their
                    // vertexuses have been reassigned or freed.
                    pEdgeToDelete.Remove(pEdgeuse);
                    pEdgeToDelete.Remove(pMateEdgeuse);
                    pEdgeToDelete.Remove(pSiblingEdgeuse);
                    pEdgeToDelete.Remove(pSiblingMateEdgeuse);

                    pEdgeuse.Dispose();
                    pMateEdgeuse.Dispose();
                    pSiblingEdgeuse.Dispose();
                    pSiblingMateEdgeuse.Dispose();

                    // A saved CW pointer that was the edgeuse itself now refers to a disposed
                    // object, so it and its mate counterpart are nulled; the null checks below
                    // rely on this.
                    if (pEdgeuse == pEdgeuseCW)
                    {
                        pEdgeuseCW = null;
                        pMateEdgeuseCW = null;
                    }
                    if (pSiblingEdgeuseCW == pSiblingEdgeuse)
                    {
                        pSiblingEdgeuseCW = null;
                        pSiblingMateEdgeuseCW = null;
                    }

                    // The edge is unlinked from the brep's edge list before disposal.
                    RemoveFromEdgeListHead(pEdgeToDelete);

                    pEdgeToDelete.Dispose();

                    // With a strut, no faces are merged. The remaining rings are collected into
                    // loopuses from the non-strut side's saved CW pointers, nothing is collected
                    // when both are struts, and the method returns.
                    if (bEdgeIsStrut || bSiblingEdgeIsStrut)
                    {
                        if (!bEdgeIsStrut)
                        {
                            pMateLoopuse0.CollectEdgeuses(pSiblingMateEdgeuseCW);
                            pLoopuse1.CollectEdgeuses(pEdgeuseCW);
                        }

                        if (!bSiblingEdgeIsStrut)
                        {
                            pMateLoopuse0.CollectEdgeuses(pMateEdgeuseCW);
                            pLoopuse1.CollectEdgeuses(pSiblingEdgeuseCW);
                        }
                        return;
                    }

                    // Two different loops were joined into one ring, so one loop and its face are
                    // absorbed into the other. Both loopuses being OppositeOrientation fails.
                    if (!bDangling)
                    {
                        if (pLoopuse0.Orientation == IwOrientationType.OppositeOrientation)
                            if (pLoopuse1.Orientation == IwOrientationType.OppositeOrientation)
                                IwAssert.Fails();

                        var pLoopuseOK0 = pLoopuse0;
                        var pLoopuseOK1 = pLoopuse1;
                        // Example: if pLoopuse0 is IwOK and pLoopuse1 is not, pLoopuse1 becomes
                        // pLoopuseOK0 and is kept, while pLoopuse0's loop is discarded; in every
                        // other case pLoopuse0 is kept and pLoopuse1's loop goes.
                        if (pLoopuse0.Orientation != pLoopuse1.Orientation && pLoopuse0.Orientation == IwOrientationType.IwOK)
                        {
                            pLoopuseOK1 = pLoopuse0;
                            pLoopuseOK0 = pLoopuse1;
                        }
                        var pFace0OK = pLoopuseOK0.Faceuse.Face;
                        IwAssert.NotNull(pFace0OK);
                        // The joined ring is collected into the kept loopuse and its other
                        // loopuse, starting from pEdgeuseCW if it survived and otherwise from the
                        // sibling's saved pointer.
                        if (!bLoopHadOneEdge)
                        {
                            if (pEdgeuseCW != null)
                            {
                                pLoopuseOK0.CollectEdgeuses(pEdgeuseCW);
                                pLoopuseOK0.OtherLoopuse.CollectEdgeuses(pMateEdgeuseCW);
                            }
                            else if (pSiblingEdgeuseCW != null)
                            {
                                pLoopuseOK0.CollectEdgeuses(pSiblingEdgeuseCW);
                                pLoopuseOK0.OtherLoopuse.CollectEdgeuses(pSiblingMateEdgeuseCW);
                            }
                        }

                        // The discarded loop leaves its face before disposal. If both faces share
                        // a surface, face0OK's UV domain grows to the union: for example,
                        // [0,1]x[0,1] and [1,2]x[0,1] give [0,2]x[0,1].
                        var pLoop0 = pLoopuseOK1.Loop;
                        var pOtherLoopuse0 = pLoopuseOK1.OtherLoopuse;
                        var pFace1OK = pLoopuseOK1.Faceuse.Face;
                        pFace1OK.RemoveLoop(pLoop0);

                        if (pFace1OK.Surface == pFace0OK.Surface)
                        {
                            var uvDomain = new IwExtent2d();
                            var uv0 = pFace1OK.UVDomain;
                            uv0.Union(pFace0OK.UVDomain, ref uvDomain);
                            pFace0OK.UVDomain = uvDomain;
                        }

                        pLoop0.Dispose();
                        pOtherLoopuse0.Dispose();
                        pLoopuseOK1.Dispose();
                        // The remaining loops of face1OK move into face0OK; when the faceuse
                        // orientations differed, each loop switches to its other loopuse before
                        // insertion.
                        pFace1OK.GetLoops(pLoops);
                        for (int iLoopIdx = 0; iLoopIdx < pLoops.Size; ++iLoopIdx)
                        {
                            var pLoop1 = pLoops[iLoopIdx];
                            pFace1OK.RemoveLoop(pLoop1);
                            if (!bFace0Consistent)
                                pLoop1.loopuse = pLoop1.loopuse.OtherLoopuse;
                            pFace0OK.InsertLoop(pLoop1, false);
                        }

                        // If face1OK does not own its surface, the owner must be a compound face,
                        // which drops it; any other owner fails the assert. Then both faceuses
                        // leave their shells, and face1OK is unlinked and disposed.
                        var surfaceOwner = pFace1OK.Surface.SurfaceOwner;
                        if (surfaceOwner != pFace1OK)
                        {
                            if (surfaceOwner is IwCFace surfaceFace)
                            {
                                surfaceFace.RemoveFace(pFace1OK);
                            }
                            else
                            {
                                IwAssert.Fails();
                            }
                        }

                        pFace1OK.GetFaceuses(out var upFaceuse, out var downFaceuse);

                        upFaceuse.Shell.Remove(upFaceuse);
                        downFaceuse.Shell.Remove(downFaceuse);

                        upFaceuse.Dispose();
                        downFaceuse.Dispose();

                        RemoveFromFaceListHead(pFace1OK);
                        pFace1OK.Dispose();
                    }
                    else
                    {
                        // Split case: the ring from pEdgeuseCW goes to the new pLoopuse0 and the
                        // ring from pMateEdgeuseCW to pMateLoopuse0, while the sibling rings go to
                        // pLoopuse1 and pMateLoopuse1.
                        if (pEdgeuseCW != null)
                        {
                            pLoopuse0.CollectEdgeuses(pEdgeuseCW);
                            pMateLoopuse0.CollectEdgeuses(pMateEdgeuseCW);
                        }

                        if (pSiblingEdgeuseCW != null)
                        {
                            pLoopuse1.CollectEdgeuses(pSiblingEdgeuseCW);
                            pMateLoopuse1.CollectEdgeuses(pSiblingMateEdgeuseCW);
                        }

                        // If pMateLoopuse0 is marked IwOK but its loop's computed orientation on
                        // face0 is not IwOK, the assignment is redone with sibling rings to
                        // pLoopuse0 and pMateLoopuse0 and edgeuse rings to pLoopuse1 and
                        // pMateLoopuse1. A missing ring only reports a message.
                        if (pMateLoopuse0.Orientation == IwOrientationType.IwOK)
                        {

                            pFace0.ComputeLoopOrientation(pMateLoopuse0.Loop,
                                out var loopOrientation, null, false, out _);

                            if (loopOrientation != IwOrientationType.IwOK)
                            {
                                if (pSiblingEdgeuseCW != null)
                                {
                                    pLoopuse0.CollectEdgeuses(pSiblingEdgeuseCW);
                                    pMateLoopuse0.CollectEdgeuses(pSiblingMateEdgeuseCW);
                                }
                                else
                                {
                                    IwAssert.Message(A.ac.ij(4943));
                                }

                                if (pEdgeuseCW != null)
                                {
                                    pLoopuse1.CollectEdgeuses(pEdgeuseCW);
                                    pMateLoopuse1.CollectEdgeuses(pMateEdgeuseCW);
                                }
                                else
                                {
                                    IwAssert.Message(A.ac.ij(4943));
                                }

                                return;
                            }
                        }
                    }
                }

                else // wire edge
                {
                    // A wire edge's uses hang directly off a shell. Both edgeuses are removed and
                    // disposed; an end vertex left with no uses gets its vertexuse back as a
                    // shell-owned isolated vertex, and otherwise that vertexuse is disposed.
                    var pShell = pEdgeuse.Shell;
                    IwAssert.NotNull(pShell);

                    pEdgeToDelete.Remove(pEdgeuse);
                    pEdgeToDelete.Remove(pMateEdgeuse);

                    var pVertexuse0 = pEdgeuse.Vertexuse;
                    IwAssert.NotNull(pVertexuse0);
                    var pVertex0 = pVertexuse0.Vertex;
                    IwAssert.NotNull(pVertex0);
                    pVertex0.Remove(pVertexuse0);

                    var pVertexuse1 = pMateEdgeuse.Vertexuse;
                    IwAssert.NotNull(pVertexuse1);
                    var pVertex1 = pVertexuse1.Vertex;
                    IwAssert.NotNull(pVertex1);
                    pVertex1.Remove(pVertexuse1);

                    pEdgeuse.Dispose();
                    pMateEdgeuse.Dispose();

                    pVertex0.GetVertexuses(pVertexuses);
                    if (pVertexuses.Size == 0)
                    {
                        pVertex0.PostInsert(pVertexuse0);
                        pVertexuse0.m_eTopologyType = IwTopologyType.IwShell;
                        pVertexuse0.m_pOwner = pShell;
                    }
                    else
                        pVertexuse0.Dispose();

                    pVertex1.GetVertexuses(pVertexuses);
                    if (pVertexuses.Size == 0)
                    {
                        pVertex1.PostInsert(pVertexuse1);
                        pVertexuse1.m_eTopologyType = IwTopologyType.IwShell;
                        pVertexuse1.m_pOwner = pShell;
                    }
                    else
                        pVertexuse1.Dispose();

                    RemoveFromEdgeListHead(pEdgeToDelete);

                    pEdgeToDelete.Dispose();

                    // Shell heads are repaired, and shells are split if needed, only when the
                    // caller does not skip topology traversal.
                    if (!skipTopologyTraversal)
                    {
                        // For a closed wire edge, an isolated vertex turns the shell into a vertex
                        // shell; otherwise a wire shell's head is reset to the edgeuse reached
                        // from the vertex's primary vertexuse.
                        if (pVertex0 == pVertex1)
                        {
                            if (pVertex0.IsShellVertex())
                            {
                                pShell.ListHead = pVertex0.PrimaryVertexuse;
                                pShell.m_tShellType = IwTopologyType.IwVertexuse;
                            }
                            else
                            {
                                if (pShell.IsWireShell())
                                {
                                    var pEdgeUse = pVertex0.PrimaryVertexuse.Edgeuse;
                                    pShell.ListHead = pEdgeUse;
                                }
                            }
                        }
                        else
                        {
                            // When both ends are isolated, the original shell keeps pVertexuse0,
                            // and a new vertex shell for pVertexuse1 is added to the same region.
                            if (pVertex0.IsShellVertex() && pVertex1.IsShellVertex())
                            {
                                pShell.ListHead = pVertexuse0;
                                pShell.m_tShellType = IwTopologyType.IwVertexuse;
                                var pNewShell = new IwShell();
                                pNewShell.ListHead = pVertexuse1;
                                pVertexuse1.m_pOwner = pNewShell;
                                pNewShell.m_tShellType = IwTopologyType.IwVertexuse;
                                pShell.Region.PostInsert(pNewShell);
                            }
                            else if (pVertex0.IsShellVertex())
                            {
                                // Only pVertex0 is isolated: it moves to a new vertex shell. A
                                // wire shell's head moves to the first remaining edge at pVertex1,
                                // or to pVertex1's vertexuse if no edges remain.
                                if (!pVertex1.IsShellVertex())
                                {
                                    var pNewShell = new IwShell();
                                    pNewShell.ListHead = pVertexuse0;
                                    pVertexuse0.m_pOwner = pNewShell;
                                    pNewShell.m_tShellType = IwTopologyType.IwVertexuse;
                                    pShell.Region.PostInsert(pNewShell);

                                    if (pShell.IsWireShell())
                                    {
                                        pVertex1.GetEdges(pRemainingEdges);
                                        if (pRemainingEdges.Size > 0)
                                        {
                                            var pRemainingEdge = pRemainingEdges[0];
                                            pShell.ListHead = pRemainingEdge.PrimaryEdgeuse;
                                        }
                                        else
                                        {
                                            pShell.ListHead = pVertex1.PrimaryVertexuse;
                                            pShell.m_tShellType = IwTopologyType.IwVertexuse;
                                        }
                                    }
                                }
                            }
                            else if (pVertex1.IsShellVertex())
                            {
                                // Mirror of the case above with the roles of pVertex0 and pVertex1
                                // swapped.
                                if (!pVertex0.IsShellVertex())
                                {
                                    var pNewShell = new IwShell();
                                    pNewShell.ListHead = pVertexuse1;
                                    pVertexuse1.m_pOwner = pNewShell;
                                    pNewShell.m_tShellType = IwTopologyType.IwVertexuse;
                                    pShell.Region.PostInsert(pNewShell);
                                    if (pShell.IsWireShell())
                                    {
                                        pVertex0.GetEdges(pRemainingEdges);
                                        if (pRemainingEdges.Size > 0)
                                        {
                                            var pRemainingEdge = pRemainingEdges[0];
                                            pShell.ListHead = pRemainingEdge.PrimaryEdgeuse;
                                        }
                                        else
                                        {
                                            pShell.ListHead = pVertex0.PrimaryVertexuse;
                                            pShell.m_tShellType = IwTopologyType.IwVertexuse;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Neither end is isolated. A traversal from pVertex0 marks what is
                                // still connected; if pVertex1 is not reached, the part around
                                // pVertex1 moves to a new shell in the same region. That shell is
                                // headed by its first edgeuse when it has no faceuses, and finding
                                // no edgeuses either fails.
                                var dTraverser = new IwTopologyTraverser();
                                dTraverser.ShellTraversal(pVertex0, pShell, null, null);
                                if (!dTraverser.IsMarked(pVertex1))
                                {
                                    var pNewShell = new IwShell();
                                    pShell.Region.PostInsert(pNewShell);
                                    dTraverser.ShellTraversal(pVertex1, pShell,
                                        pEdgeuses, pFaceuses);
                                    if (pFaceuses.Size == 0)
                                    {
                                        if (pEdgeuses.Size == 0)
                                            IwAssert.Fails();
                                        var pEdgeUse = pEdgeuses[0];
                                        pNewShell.ListHead = pEdgeUse;
                                        pNewShell.m_tShellType = IwTopologyType.IwEdgeuse;
                                    }
                                    else
                                        pNewShell.m_tShellType = IwTopologyType.IwFaceuse;

                                    // Only shell-level edgeuses are re-owned by the new shell, and
                                    // each gathered faceuse is moved from the old shell's list to
                                    // the new one.
                                    for (int i = 0; i < pEdgeuses.Size; ++i)
                                    {
                                        var pEdgeUse = pEdgeuses[i];
                                        if (pEdgeUse.IsShellEdgeuse())
                                            pEdgeUse.m_pSorLU = pNewShell;
                                    }
                                    for (int i = 0; i < pFaceuses.Size; ++i)
                                    {
                                        var pFaceUse = pFaceuses[i];
                                        pShell.Remove(pFaceUse);
                                        pNewShell.PostInsert(pFaceUse);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Returns every scratch array to its bin, whatever path the method left by.
                IwVertexuse.Bin.RecycleArray(pVertexuses);
                IwLoop.Bin.RecycleArray(pLoops);
                IwFaceuse.Bin.RecycleArray(pFaceuses);
                IwEdgeuse.Bin.RecycleArray(pEdgeuses);
                IwEdge.Bin.RecycleArray(pRemainingEdges);
            }
        }
    }
}
