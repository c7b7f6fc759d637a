/*
 * Builds trimmed B-rep faces from a surface and closed loops of trim curves, given either in model
 * space or in the surface's uv space, and then repairs and checks them. The trimming entry points
 * make one face through the brep's MakeFaceWithCurves when the surface passes the continuity test,
 * and possibly several through MakeFacesWithCurves otherwise. Afterwards they can split faces
 * along closed-surface seams, make per-edgeuse uv trim curves, close tiny uv gaps, correct loop
 * order and orientation, and finish with CheckFaces. The seam-rotating entry point first runs
 * trial trims on copies in throwaway breps to pick the surface orientation and a shifted seam that
 * yields fewer faces. Many helpers change shared brep topology in place and switch the brep's
 * EditingEnabled and MakeComposites flags, restoring them in finally blocks. uv trim curves must
 * exist before any helper that reads them through GetEdgeUVExtremes, which asserts when a trim is
 * missing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Holds only static helpers and no fields, so the constructor has nothing to set up; every
    /// method works on the brep, face, loop or curve objects passed to it.
    /// </summary>
    public class IwTrimmingTools
    {
        public IwTrimmingTools()
        {
        }
        /// <summary>
        /// Returns a new array holding a Copy of each curve, in order, so trial trims in throwaway
        /// breps get their own curve objects while the originals are kept for the real trim. An
        /// empty input gives an empty array.
        /// </summary>
        public static IwTArray<IwCurve> Copy3DTrimCUrves(IwTArray<IwCurve> curves)
        {
            IwTArray<IwCurve> copies = new IwTArray<IwCurve>();

            foreach (IwCurve curve3D in curves)
            {
                curve3D.Copy(out IwCurve copy);
                copies.Add(copy);
            }
            return copies;
        }

        /// <summary>
        /// Trims like TrimSurfaceWithModelSpaceCurves, but when the surface is closed in u or v it
        /// first runs trial trims to choose the surface orientation and to move the seam. The final
        /// trim uses the brep's own tolerance and the chosen surface's natural uv domain, and the
        /// chosen surface is handed back through resultingSurface.
        /// </summary>
        public static void TrimSurfaceWithModelSpaceCurvesRotateSeam(IwRegion pRegion,
                                                                     double d3DTolerance,
                                                                     IwTArray<int> curveLoops,
                                                                     IwTArray<IwCurve> curves3D,
                                                                     IwTArray<IwOrientationType> curveOrientations,
                                                                     IwTArray<IwVector3d> loopPoints,
                                                                     IwSurface pSurface,
                                                                     IwExtent2d crUVDomain,
                                                                     IwOrientationType surfOrientation,
                                                                     bool bFirstLoopIsOuterLoop,
                                                                     bool bLoopsAreOrientedCorrectly,
                                                                     bool bLoopMayCrossASeam,
                                                                     bool bSkipAdvancedChecks,
                                                                     out IwSurface resultingSurface)
        {
            // surface starts as pSurface and is replaced by each seam search result in turn.
            IwSurface surface = pSurface;
            IwBrep brep = pRegion.Brep;

            // Closure is tested over the whole natural domain; an open surface skips both the
            // orientation trial and the seam search and goes straight to the final trim with
            // pSurface.
            bool uIsClosed = surface.IsClosed(surface.NaturalUVDomain, IwSrfParamType.UDirection);
            bool vIsClosed = surface.IsClosed(surface.NaturalUVDomain, IwSrfParamType.VDirection);

            if (uIsClosed || vIsClosed)
            {
                // The trial works on a surface copy and curve copies inside a brep that is
                // disposed at the end of the using block, so nothing from it reaches pRegion.
                surface.Copy(out IwSurface copySurface);
                IwTArray<IwCurve> curvesCopies = Copy3DTrimCUrves(curves3D);
                using (IwBrep testingBrep = new IwBrep())
                {
                    // Accumulates the union of the curves' bounding boxes: Init empties the
                    // extent, then each box's Min and Max corners are added, giving one box
                    // enclosing all trim curves.
                    IwExtent3d curveExtent = new IwExtent3d();
                    curveExtent.Init();
                    foreach (IwCurve curve3D in curves3D)
                    {
                        IwExtent3d boundingBox = new IwExtent3d();
                        curve3D.CalculateBoundingBox(ref boundingBox);
                        curveExtent.AddPoint3d(boundingBox.Min);
                        curveExtent.AddPoint3d(boundingBox.Max);
                    }

                    testingBrep.SetTolerance(brep.Tolerance);
                    // The trial skips the advanced checks (last argument true), since only its
                    // bounding box and edge count are read afterwards.
                    IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(testingBrep.InfiniteRegion, testingBrep.Tolerance, curveLoops,
                                                                    curvesCopies, curveOrientations, loopPoints,
                                                                    copySurface, copySurface.NaturalUVDomain,
                                                                    surfOrientation,
                                                                    bFirstLoopIsOuterLoop, bLoopsAreOrientedCorrectly,
                                                                    bLoopMayCrossASeam, true);

                    IwExtent3d faceBox = new IwExtent3d();
                    testingBrep.CalculateBoundingBox(ref faceBox, true);
                    IwTArray<IwEdge> faceEdges = new IwTArray<IwEdge>();
                    testingBrep.GetEdges(faceEdges);

                    // A trial result whose box diagonal exceeds twice the curves' diagonal and
                    // which has more edges than there are trim curves is taken as trimmed on the
                    // wrong side, so the orientation passed on is toggled. Example: the curves
                    // span a diagonal of 10 and the trial brep 25, which is more than 20, with 6
                    // edges for 4 curves, so SameOrientation becomes OppositeOrientation. If
                    // either test fails, surfOrientation is kept.
                    if (faceBox.DiagonalVector.Length() > 2.0 * curveExtent.DiagonalVector.Length())
                    {
                        if (faceEdges.Size > curves3D.Size)
                        {
                            if (surfOrientation == IwOrientationType.OppositeOrientation)
                                surfOrientation = IwOrientationType.SameOrientation;
                            else
                                surfOrientation = IwOrientationType.OppositeOrientation;
                        }
                    }
                }
            }

            // The u search runs first and the v search starts from its result, so a surface closed
            // in both directions can have both seams moved.
            if (uIsClosed)
            {
                FindBetterSeamLocation(brep.Tolerance, curveLoops, curves3D, curveOrientations, loopPoints, surface, crUVDomain,
                                        surfOrientation, IwSrfParamType.UDirection, out IwSurface improvedSurface);
                surface = improvedSurface;
            }
            if (vIsClosed)
            {
                FindBetterSeamLocation(brep.Tolerance, curveLoops, curves3D, curveOrientations, loopPoints, surface, crUVDomain,
                                       surfOrientation, IwSrfParamType.VDirection, out IwSurface improvedSurface);
                surface = improvedSurface;
            }
            // resultingSurface is set before the final trim, so the caller gets the surface the
            // face is built on, which is pSurface itself when neither direction is closed.
            resultingSurface = surface;
            IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(pRegion, brep.Tolerance, curveLoops, curves3D, curveOrientations, loopPoints,
                                                            surface, surface.NaturalUVDomain, surfOrientation,
                                                            bFirstLoopIsOuterLoop, bLoopsAreOrientedCorrectly,
                                                            bLoopMayCrossASeam, bSkipAdvancedChecks);
        }

        /// <summary>
        /// Tries moving the closed seam in seamDir to 25%, 50% and 75% of the domain and keeps the
        /// variant whose trial trim gives the fewest faces. The baseline face count comes from
        /// trimming an unmodified copy; resultingSurface starts as another copy and is replaced
        /// only when a variant does strictly better. Only B-spline surfaces are varied, and only
        /// when the baseline trim left an IwCFace owner; otherwise the unmodified copy is returned.
        /// </summary>
        static void FindBetterSeamLocation(double tolerance,
                                           IwTArray<int> curveLoops,
                                           IwTArray<IwCurve> curves3D,
                                           IwTArray<IwOrientationType> curveOrientations,
                                           IwTArray<IwVector3d> loopPoints,
                                           IwSurface pSurface,
                                           IwExtent2d crUVDomain,
                                           IwOrientationType surfOrientation,
                                           IwSrfParamType seamDir,
                                           out IwSurface resultingSurface)
        {
            IwTArray<double> percentages = new IwTArray<double>();
            percentages.Add(0.25);
            percentages.Add(0.50);
            percentages.Add(0.75);

            IwSurface parameter;
            using (IwBrep testingBrep = new IwBrep())
            {
                testingBrep.SetTolerance(tolerance);
                pSurface.Copy(out IwSurface backup);
                resultingSurface = backup;
                pSurface.Copy(out parameter);
                IwTArray<IwCurve> curvesCopies = Copy3DTrimCUrves(curves3D);
                // Baseline trial: the four flags set to true mean first loop outer, loops
                // oriented, seam crossing allowed and advanced checks skipped, which keeps the
                // trial cheap.
                IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(testingBrep.InfiniteRegion, testingBrep.Tolerance, curveLoops,
                                                                curvesCopies, curveOrientations, loopPoints,
                                                                parameter, parameter.NaturalUVDomain,
                                                                surfOrientation,
                                                                true, true,
                                                                true, true);
                if (parameter.SurfaceOwner is IwCFace)
                {
                    int minFaces = (parameter.SurfaceOwner as IwCFace).GetNumberOfFaces();
                    if (pSurface is IwBSplineSurface)
                    {
                        foreach (var percentage in percentages)
                        {
                            pSurface.Copy(out IwSurface copy);
                            IwBSplineSurface singleParamCopy = copy as IwBSplineSurface;
                            // CreateBySplitAndJoinClosed yields a new surface split at the given
                            // fraction of seamDir and rejoined there, so its seam sits at that
                            // fraction; the intermediate copy is disposed at once because only
                            // singleParam is trimmed.
                            singleParamCopy.CreateBySplitAndJoinClosed(seamDir, percentage, out IwBSplineSurface singleParam);
                            singleParamCopy.Dispose();
                            // Each trial needs fresh curve copies, because the earlier trials in
                            // the same brep already used a set.
                            IwTArray<IwCurve> curvesAgain = Copy3DTrimCUrves(curves3D);
                            IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(testingBrep.InfiniteRegion, testingBrep.Tolerance, curveLoops,
                                            curvesAgain, curveOrientations, loopPoints,
                                            singleParam, singleParam.NaturalUVDomain, surfOrientation,
                                            true, true,
                                            true, true);
                            IwCFace singleParamFace = singleParam.SurfaceOwner as IwCFace;
                            int singleFaces = 0;
                            if (singleParamFace != null)
                            {
                                singleFaces = singleParamFace.GetNumberOfFaces();
                            }
                            // A variant with no IwCFace owner counts as zero faces and is kept.
                            // Example: baseline 3 faces, 25% gives 2 (kept), 50% gives 1 (kept),
                            // 75% gives 1 (not fewer, so 50% stays). The previous choice is
                            // disposed before it is replaced.
                            if (singleParamFace == null || singleFaces < minFaces)
                            {
                                minFaces = singleFaces;
                                singleParam.Copy(out IwSurface same);
                                if (resultingSurface != null)
                                    resultingSurface.Dispose();
                                resultingSurface = same as IwBSplineSurface;
                            }
                            // Zero faces cannot be beaten, so the remaining fractions are not
                            // tried.
                            if (minFaces == 0) break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Core model-space trim: builds one or more faces in pRegion's brep from 3D curve loops,
        /// optionally splits them at seams, and unless bSkipAdvancedChecks is set, repairs and
        /// checks each resulting face. Returns before any of that when the single-face path yields
        /// no face.
        /// </summary>
        public static void TrimSurfaceWithModelSpaceCurves(IwRegion pRegion,
                                                           double d3DTolerance,
                                                           IwTArray<int> crCurveLoops,
                                                           IwTArray<IwCurve> cp3DCurves,
                                                           IwTArray<IwOrientationType> crCurveOrientations,
                                                           IwTArray<IwVector3d> crLoopPoints,
                                                           IwSurface pSurface,
                                                           IwExtent2d crUVDomain,
                                                           IwOrientationType eSurfaceOrientation,
                                                           bool bFirstLoopIsOuterLoop,
                                                           bool bLoopsAreOrientedCorrectly,
                                                           bool bLoopMayCrossASeam,
                                                           bool bSkipAdvancedChecks)
        {
            IwAssert.NotNull(pRegion);
            IwBrep brep = pRegion.Brep;
            IwAssert.NotNull(brep);
            // At least one of the two flags must hold, since otherwise nothing decides which side
            // of a loop to keep; seam crossing further requires oriented loops.
            IwAssert.IsTrue(bLoopsAreOrientedCorrectly || bFirstLoopIsOuterLoop);
            if (bLoopMayCrossASeam)
                IwAssert.IsTrue(bLoopsAreOrientedCorrectly);

            // The tolerance is set on the whole target brep, so any faces already in it share the
            // new value.
            brep.SetTolerance(d3DTolerance);

            SurfaceContinuityCheck(pSurface, out bool bSurfaceIsAtLeastG1);
            // A surface failing the continuity test can only be trimmed with loops that are
            // already oriented correctly.
            if (!bSurfaceIsAtLeastG1 && !bLoopsAreOrientedCorrectly)
                IwAssert.Fails();

            IwRegion pNewRegion;
            IwShell pOuterShell;
            IwTArray<IwFace> rpNewFaces = new IwTArray<IwFace>();
            if (bSurfaceIsAtLeastG1)
            {
                // When the continuity test passes, one face is made; the 3D curves are passed in
                // and the uv-curve argument is null, so the uv side comes from the brep.
                brep.MakeFaceWithCurves(pRegion,
                                        crCurveLoops,
                                        cp3DCurves,
                                        null,
                                        crCurveOrientations,
                                        crLoopPoints,
                                        pSurface,
                                        crUVDomain,
                                        eSurfaceOrientation,
                                        out pNewRegion, out pOuterShell, out IwFace pFace);
                if (pFace == null)
                    return;
                rpNewFaces.Add(pFace);
            }
            else
            {
                // Otherwise the brep may produce several faces. Their uv trims are cleared at
                // once; the seam split or the advanced checks below create them again when they
                // find none.
                brep.MakeFacesWithCurves(pRegion,
                                         crCurveLoops,
                                         cp3DCurves,
                                         null,
                                         crCurveOrientations,
                                         crLoopPoints,
                                         pSurface,
                                         crUVDomain,
                                         eSurfaceOrientation,
                                         out pNewRegion, out pOuterShell, rpNewFaces);
                for (int ii = 0; ii < rpNewFaces.Size; ii++)
                    ClearUVTrimCurves(rpNewFaces[ii]);
            }

            if (bLoopMayCrossASeam)
            {
                IwTArray<IwFace> rpMoreNewFaces = new IwTArray<IwFace>();
                // The loop walks a snapshot of the faces, so faces appended by splitting are not
                // split again in this pass.
                IwTArray<IwFace> rpFacesToCheck = new IwTArray<IwFace>(rpNewFaces);
                foreach (IwFace pFaceToCheck in rpFacesToCheck)
                {
                    if (!(pFaceToCheck == null))
                    {
                        rpMoreNewFaces.ReSet();
                        // Splits only at the seams themselves, not at the middle of closed
                        // directions; the faces collected in rpMoreNewFaces are appended to
                        // rpNewFaces so they also get the advanced checks.
                        SplitAtSeams(pFaceToCheck.Tolerance, pFaceToCheck, rpMoreNewFaces, false);
                        if (rpMoreNewFaces.Size > 0)
                        {
                            int iAppendOutcome = rpNewFaces.Append(rpMoreNewFaces);
                        }
                    }
                }
            }

            if (bSkipAdvancedChecks == false)
            {
                int ii;
                for (ii = 0; ii < rpNewFaces.Size; ii++)
                {
                    // uv trims are made first because each repair below reads them through
                    // GetEdgeUVExtremes, which asserts when a trim is missing.
                    if (!UVTrimCurvesExist(rpNewFaces[ii]))
                        CreateUVTrimCurves(rpNewFaces[ii]);

                    if (bLoopsAreOrientedCorrectly == true)
                    {
                        // With oriented loops, only tiny uv gaps (up to twice 0.000001) are
                        // closed, and then the loop order is checked.
                        FixTrimLoopTinyParameterSpaceGaps(rpNewFaces[ii], 0.000001, out bool bModelRepaired);

                        // only to be extra safe, call this to deal with loops in the wrong order
                        FixTrimLoopOrder(rpNewFaces[ii], out bool outOfOrderLoopsReordered);
                    }
                    else
                    {
                        // For unoriented loops, the outer loop is first checked for lying
                        // backwards on a seam, then gaps are closed, then every loop is made to
                        // follow the rule that the first loop is outer.
                        FixBackwardsOuterLoopOnSeam(rpNewFaces[ii], out bool bFixRepairMade);
                        FixTrimLoopTinyParameterSpaceGaps(rpNewFaces[ii], 0.000001, out bool bModelRepaired);
                        FixTrimLoopOrientation(rpNewFaces[ii], out int iNumberLoopsReoriented);
                    }
                }
                // Checks run on every face, including those from seam splitting, and may flip,
                // reorder or delete faces.
                CheckFaces(rpNewFaces, d3DTolerance);
            }
        }

        /// <summary>
        /// Converts 3D curve loops to uv curve loops and trims the surface. Using 3D curves is very stable, however
        /// to use this function you must be extremely confident that the 3D endpoints of the trims are well within
        /// tolerance of each other (less than 1/10 space model tolerance). Beware of trim loops that contain small
        /// curves that are longer in u or v than they are in 3d, which makes this function fail on loops with self-
        /// intersections that are otherwise acceptable. If you have problems, use the function that trims with
        /// parameter space curves.
        /// </summary>
        /// <param name="d3DTolerance"> This tolerance routinely too loose, causing the whole face to be located in
        /// the wrong parameter space locations. Don't use a loose tolerance.</param>
        /// <param name="crCurveLoops">An array that has the number of curves for loop index N.</param>
        /// <param name="cp3DCurves">Nurbs curves that do not have a trim curve in uv space.</param>
        /// <param name="crCurveOrientations">Sense or orientation of each of the curves considering their place in each loop.</param>
        /// <param name="crLoopPoints">Does not influence the trimming. Only matters in a debug build asserting. Leave it alone.</param>
        /// <param name="pSurface">Surface to be trimmed, and used by the face made from this function.</param>
        /// <param name="crUVDomain">The parameter space trimmed by the 3D curves will be the domain of this surface.</param>
        /// <param name="eSurfaceOrientation">Leave it alone.</param>
        /// <param name="bFirstLoopIsOuterLoop">Important because each loop must be oriented consistently to determine which side to trim.</param>
        /// <param name="bLoopsAreOrientedCorrectly">If this is true, then the loops are oriented consistently. Each loop must fulfill the right-hand-rule.</param>
        /// <param name="bLoopMayCrossASeam">Will also split the face at the periodic seam, producing two faces when trimming on the wrong side of the seam.</param>
        /// <param name="rpBrep">A new brep that holds only the faces created from this function.</param>
        public static void TrimSurfaceWithModelSpaceCurves(double d3DTolerance,
                                                           IwTArray<int> crCurveLoops,
                                                           IwTArray<IwCurve> cp3DCurves,
                                                           IwTArray<IwOrientationType> crCurveOrientations,
                                                           IwTArray<IwVector3d> crLoopPoints,
                                                           IwSurface pSurface,
                                                           IwExtent2d crUVDomain,
                                                           IwOrientationType eSurfaceOrientation,
                                                           bool bFirstLoopIsOuterLoop,
                                                           bool bLoopsAreOrientedCorrectly,
                                                           bool bLoopMayCrossASeam,
                                                           out IwBrep rpBrep)
        {
            // Creates the brep that receives the faces, sets its tolerance and trims into its
            // infinite region with the advanced checks enabled (last argument false).
            rpBrep = new IwBrep();
            if (rpBrep == null)
                IwAssert.Fails();
            rpBrep.SetTolerance(d3DTolerance);
            IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(rpBrep.InfiniteRegion,
                                                            d3DTolerance, crCurveLoops,
                                                            cp3DCurves,
                                                            crCurveOrientations,
                                                            crLoopPoints, pSurface, crUVDomain,
                                                            eSurfaceOrientation,
                                                            bFirstLoopIsOuterLoop, bLoopsAreOrientedCorrectly,
                                                            bLoopMayCrossASeam, false);
        }

        /// <summary>
        /// Converts uv-space nurbs curves into iwfaces with trims. The loops are assumed to be satisfying the
        /// right hand rule, with the outer loop being oriented counter-clockwise. Additional checks are made 
        /// to ensure the orientation is correct, and the order of orientations is also checked and corrected, if 
        /// necessary. This operation results in at least one face, and possibly even more. The checks are made
        /// for all faces. Care must be taken to ensure the uv-space curves form closed loops, with the end of one
        /// curve matching to the start of the next. Start and end need not be within tolerance of each other in 3d
        /// after the uv-curves fall on the surface.
        /// </summary>
        /// <param name="pRegion">Region of the brep in which the faces are made.</param>
        /// <param name="d3DTolerance">It must be consistent with the tolerance of the parameter-space curves and the surface itself. Remember to test that an outer-loop is an outer loop, and an inner loop is an inner loop, including the slope of the tangents of the curve.</param>
        /// <param name="crCurveLoops">An array that has the number of curves for loop index N.</param>
        /// <param name="cpUVCurves">Nurbs curves that have a trim curve in uv space.</param>
        /// <param name="crCurveOrientations">Sense or orientation of each of the curves considering their place in each loop.</param>
        /// <param name="crLoopPoints">Does not influence the trimming. Only matters in a debug build asserting. Leave it alone.</param>
        /// <param name="pSurface">Surface to be trimmed, and used by the face made from this function.</param>
        /// <param name="crUVDomain">The parameter space trimmed by the 3D curves will be the domain of this surface.</param>
        /// <param name="eSurfaceOrientation">Leave it alone.</param>
        /// <param name="bFirstLoopIsOuterLoop">Important because each loop must be oriented consistently to determine which side to trim.</param>
        /// <param name="bLoopsAreOrientedCorrectly">If this is true, then the loops are oriented consistently. Each loop must fulfill the right-hand-rule.</param>
        public static void TrimSurfaceWithParameterSpaceCurves(IwRegion pRegion,
                                                               double d3DTolerance,
                                                               IwTArray<int> crCurveLoops,
                                                               IwTArray<IwCurve> cpUVCurves,
                                                               IwTArray<IwOrientationType> crCurveOrientations,
                                                               IwTArray<IwVector3d> crLoopPoints,
                                                               IwSurface pSurface,
                                                               IwExtent2d crUVDomain,
                                                               IwOrientationType eSurfaceOrientation,
                                                               bool bFirstLoopIsOuterLoop,
                                                               bool bLoopsAreOrientedCorrectly)
        {
            IwAssert.NotNull(pRegion);
            IwBrep brep = pRegion.Brep;
            IwAssert.NotNull(brep);
            IwAssert.IsTrue(bLoopsAreOrientedCorrectly || bFirstLoopIsOuterLoop);

            IwTArray<int> loop_curve_counts = new IwTArray<int>();
            IwTArray<IwCurve> uv_curves = new IwTArray<IwCurve>();
            IwTArray<IwOrientationType> curve_orientations = new IwTArray<IwOrientationType>();
            IwTArray<IwCurve> cp3DCurves = new IwTArray<IwCurve>();
            // The uv curves are gathered into a local array that CopyNonDegenerate then filters;
            // degenerate curves are dropped from their loops and each loop's count is recomputed.
            cp3DCurves.Append(cpUVCurves);
            CopyNonDegenerate(crCurveLoops, cp3DCurves, crCurveOrientations,
                              pSurface, d3DTolerance, loop_curve_counts, uv_curves, curve_orientations);
            // Loop orientation is set in the curve arrays before any face is built, so the brep
            // receives loops where the first is outer and the rest inner.
            if (!bLoopsAreOrientedCorrectly)
                OrientUVLoops(loop_curve_counts, uv_curves, curve_orientations);
            SurfaceContinuityCheck(pSurface, out bool bSurfaceIsAtLeastG1);

            IwRegion pNewRegion;
            IwShell pOuterShell;
            IwTArray<IwFace> rpNewFaces = new IwTArray<IwFace>();
            if (bSurfaceIsAtLeastG1)
            {
                // Here the 3D-curve argument is null and the uv curves are given, the reverse of
                // the model-space trim.
                brep.MakeFaceWithCurves(pRegion,
                                        loop_curve_counts,
                                        null,
                                        uv_curves,
                                        curve_orientations,
                                        crLoopPoints,
                                        pSurface,
                                        crUVDomain,
                                        eSurfaceOrientation,
                                        out pNewRegion, out pOuterShell, out IwFace pFace);
                if (pFace == null)
                    return;
                rpNewFaces.Add(pFace);
            }
            else
            {
                brep.MakeFacesWithCurves(pRegion, loop_curve_counts,
                                         null, uv_curves, curve_orientations, crLoopPoints,
                                         pSurface, crUVDomain, eSurfaceOrientation,
                                         out pNewRegion, out pOuterShell, rpNewFaces);
                // Faces from the multi-face path get fresh uv trims from their edges, then gaps up
                // to twice 0.000001 are closed.
                for (int ii = 0; ii < rpNewFaces.Size; ii++)
                {
                    IwTrimmingTools.RedropUVTrimCurves(rpNewFaces[ii]);
                    IwTrimmingTools.FixTrimLoopTinyParameterSpaceGaps(rpNewFaces[ii], 0.000001, out bool bFixRepairMade);
                }
            }

            // For every face made, loop order is checked when the loops were declared oriented;
            // otherwise each loop's orientation is checked, with the first loop taken as outer.
            for (int ii = 0; ii < rpNewFaces.Size; ii++)
            {
                if (bLoopsAreOrientedCorrectly == true)
                {
                    // Only to be extra safe, call this to deal with loops in the wrong order
                    IwTrimmingTools.FixTrimLoopOrder(rpNewFaces[ii], out bool orderCorrected);
                }
                else
                {
                    IwTrimmingTools.FixTrimLoopOrientation(rpNewFaces[ii], out int iNumberLoopsReoriented);
                }
            }
            CheckFaces(rpNewFaces, d3DTolerance);
        }

        /// <summary>
        /// Converts uv-space nurbs curves into iwfaces with trims in a new brep.
        /// </summary>
        public static void TrimSurfaceWithParameterSpaceCurves(double d3DTolerance,
                                                               IwTArray<int> crCurveLoops,
                                                               IwTArray<IwCurve> cpUVCurves,
                                                               IwTArray<IwOrientationType> crCurveOrientations,
                                                               IwTArray<IwVector3d> crLoopPoints,
                                                               IwSurface pSurface,
                                                               IwExtent2d crUVDomain,
                                                               IwOrientationType eSurfaceOrientation,
                                                               bool bFirstLoopIsOuterLoop,
                                                               bool bLoopsAreOrientedCorrectly,
                                                               IwBrep rpBrep)
        {
            // Builds a new brep with the given tolerance and trims into its infinite region.
            rpBrep = new IwBrep();
            rpBrep.SetTolerance(d3DTolerance);
            TrimSurfaceWithParameterSpaceCurves(rpBrep.InfiniteRegion,
                                                d3DTolerance, crCurveLoops,
                                                cpUVCurves,
                                                crCurveOrientations,
                                                crLoopPoints, pSurface, crUVDomain,
                                                eSurfaceOrientation,
                                                bFirstLoopIsOuterLoop,
                                                bLoopsAreOrientedCorrectly);
        }

        /// <summary>
        /// True when every edgeuse of the loop's first loopuse has a uv trim curve; the second
        /// loopuse is not inspected. A loop with no edgeuses counts as having all its trims.
        /// </summary>
        static bool UVTrimCurvesExist(IwLoop pLoop)
        {
            pLoop.GetLoopuses(out IwLoopuse loopuse1, out IwLoopuse loopuse2);
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            loopuse1.GetEdgeuses(edgeuses);
            for (int ii = 0; ii < edgeuses.Size; ii++)
            {
                if (edgeuses[ii].UVTrimCurve == null)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// True only if every loop passes; a face without loops gives true.
        /// </summary>
        static bool UVTrimCurvesExist(IwFace pFace)
        {
            IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>();
            pFace.GetLoops(pLoops);
            for (int ii = 0; ii < pLoops.Size; ii++)
            {
                if (!UVTrimCurvesExist(pLoops[ii]))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// True only if every face passes; an empty brep gives true.
        /// </summary>
        static bool UVTrimCurvesExist(IwBrep pBrep)
        {
            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
            pBrep.GetFaces(pFaces);
            for (int ii = 0; ii < pFaces.Size; ii++)
            {
                if (!UVTrimCurvesExist(pFaces[ii]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Makes the face's uv trim curves with CreateTrimCurves; the complexity and mismatch
        /// figures it reports are discarded.
        /// </summary>
        public static void CreateUVTrimCurves(IwFace pFace)
        {
            pFace.CreateTrimCurves(false, null, null,
                                   out double complexity, out double minMismatchAllowed3d,
                                   out double minMismatchAllowed2d, out double maximumCurveLengthIn3d,
                                   out double totalMismatchIn3d, out double maximumMismatchIn3d);
        }

        /// <summary>
        /// Makes uv trim curves for all faces of the brep in parallel. Null face slots are matched
        /// against the brep's face list, and the matching faces are deleted after the parallel
        /// loop. An empty brep returns at once.
        /// </summary>
        public static void CreateUVTrimCurves(IwBrep pBrep)
        {
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            pBrep.GetFaces(faces);
            int iterations = faces.Size;
            if (iterations == 0)
                return;

            int processors = Environment.ProcessorCount;
            // Each range holds at least one face. Example: 10 faces on 4 processors give a chunk
            // size of 10 / 4 = 2 and ranges 0-2, 2-4, 4-6, 6-8 and 8-10; with fewer faces than
            // processors the chunk size is 1.
            var rangePartitioner = Partitioner.Create(0, iterations, Math.Max(1, iterations / processors));
            IwTArray<IwFace> failingFaces = new IwTArray<IwFace>();

            ParallelLoopResult result = Parallel.ForEach(rangePartitioner, range =>
            {
                for (int ii = range.Item1; ii < range.Item2; ii++)
                {
                    if (faces[ii] != null)
                    {
                        // Ranges run on separate threads, so CreateTrimCurves can be called on
                        // different faces of the same brep at the same time.
                        faces[ii].CreateTrimCurves(false, null, null,
                                                   out double complexity, out double minMismatchAllowed3d,
                                                   out double minMismatchAllowed2d, out double maximumCurveLengthIn3d,
                                                   out double totalMismatchIn3d, out double maximumMismatchIn3d);
                    }
                    else
                    {
                        for (int jj = 0; jj < pBrep.GetFaces().Size; jj++)
                        {
                            if (faces[ii] == pBrep.GetFaces()[jj])
                            {
                                // The lock guards Add on the shared list, since several ranges can
                                // reach this branch at once.
                                lock (failingFaces)
                                {
                                    failingFaces.Add(faces[jj]);
                                }
                                break;
                            }
                        }
                    }
                }
            });

            // Deletion happens after Parallel.ForEach has returned, so the brep's face set is
            // changed only on the calling thread.
            if (failingFaces.Size > 0)
            {
                foreach (IwFace face in failingFaces)
                {
                    pBrep.DeleteFace(face);
                }
            }
        }
        /// <summary>
        /// Clears the uv trims of this face's edgeuses by walking its edges and every edgeuse of
        /// each edge, setting the trim to null with a value of 0.0.
        /// </summary>
        public static void ClearUVTrimCurves(IwFace pFace)
        {
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            pFace.GetEdges(edges);
            for (int ii = 0; ii < edges.Size; ii++)
            {
                IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
                edges[ii].GetEdgeuses(edgeuses);
                for (int jj = 0; jj < edgeuses.Size; jj++)
                {
                    // Only this face's uses of the edge are cleared: the trims of neighbouring
                    // faces that share the edge stay, as only this face's are made again.
                    if (edgeuses[jj].Face == pFace)
                    {
                        edgeuses[jj].SetUVTrimCurve(null, 0.0);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the uv trims of every face of the brep, one face at a time.
        /// </summary>
        public static void ClearUVTrimCurves(IwBrep pBrep)
        {
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            pBrep.GetFaces(faces);
            for (int ii = 0; ii < faces.Size; ii++)
            {
                ClearUVTrimCurves(faces[ii]);
            }
        }

        /// <summary>
        /// Rebuilds the face's uv trims; clearing first means CreateUVTrimCurves starts from
        /// edgeuses that have no trims.
        /// </summary>
        public static void RedropUVTrimCurves(IwFace pFace)
        {
            ClearUVTrimCurves(pFace);
            CreateUVTrimCurves(pFace);
        }

        /// <summary>
        /// Brep-wide version: every trim is cleared before any is created, and the creation then
        /// runs in parallel.
        /// </summary>
        public static void RedropUVTrimCurves(IwBrep pBrep)
        {
            ClearUVTrimCurves(pBrep);
            CreateUVTrimCurves(pBrep);
        }

        /// <summary>
        /// Splits the face's edges where they pass through a singular corner of the surface, so
        /// that the pole becomes a vertex. Only the corners at (min u, min v) and (max u, max v) of
        /// the natural domain are tested. The brep's editing flag is forced on and restored in
        /// finally, even if a step throws.
        /// </summary>
        public static void SplitFaceEdgesAtPoles(IwFace pFace)
        {
            double dTol = pFace.Tolerance;
            IwBrep brep = pFace.Brep;
            bool bBrepWasEditable = brep.EditingEnabled;
            brep.EditingEnabled = true;
            try
            {
                IwSurface surface = pFace.Surface;
                IwAssert.NotNull(surface);
                IwExtent2d domain = surface.NaturalUVDomain;
                IwVector2d[] vCornerUV = new IwVector2d[2];
                vCornerUV[0] = domain.Evaluate(0, 0);
                vCornerUV[1] = domain.Evaluate(1, 1);
                for (int ii = 0; ii < 2; ii++)
                {
                    bool bSingularity = surface.IsSingularity(vCornerUV[ii], out IwSrfParamType eSingularityCausedBy);
                    if (bSingularity)
                    {
                        surface.EvaluatePoint(vCornerUV[ii], out IwVector3d vCornerPoint);
                        IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
                        pFace.GetEdges(pEdges);
                        // The edge list is read once per corner, so edges created by a split here
                        // are not examined again for that corner.
                        for (int jj = 0; jj < pEdges.Size; jj++)
                        {
                            IwEdge pEdge = pEdges[jj];
                            IwCurve edge3DCurve = pEdge.Curve;
                            IwAssert.NotNull(edge3DCurve);
                            IwVertex pStartVertex = pEdge.Vertex;
                            IwVertex pEndVertex = pEdge.GetOtherVertex(pStartVertex);
                            // Edges that already end at the pole point, within that vertex's
                            // tolerance, need no split.
                            if (vCornerPoint.DistanceBetween(pStartVertex.Point) < pStartVertex.Tolerance)
                                continue;
                            if (vCornerPoint.DistanceBetween(pEndVertex.Point) < pEndVertex.Tolerance)
                                continue;
                            IwExtent1d edgeInterval = pEdge.Interval;
                            // Projects the pole point onto the edge's 3D curve over the edge
                            // interval, within the face tolerance.
                            edge3DCurve.DropPoint(edgeInterval, vCornerPoint, null, dTol, null,
                                                  out bool bSuccessfulDrop, out double dCornerPointParameter, out double max3DMismatch);
                            if (bSuccessfulDrop)
                            {
                                // A parameter within 0.000001 of either interval end would leave a
                                // near-zero piece, so only interior parameters split the edge.
                                if (!edgeInterval.IsValueOnBoundary(dCornerPointParameter, 0.000001))
                                {
                                    IwStatus sc = brep.MakeVertexSplitEdge(pEdge, dCornerPointParameter,
                                                                           out IwEdge pResultingFirstEdge, out IwEdge pResultingSecondEdge,
                                                                           out IwVertex pNewVertex);
                                }
                            }
                            continue;
                        }
                    }
                }
            }
            finally
            {
                brep.EditingEnabled = bBrepWasEditable;
            }
        }

        /// <summary>
        /// Raises the edge's tolerance to cover the 3D distance from its sampled points to the
        /// face's surface. Samples come from tessellating the edge curve, or a single point at the
        /// interval start when the curve is degenerate. The tolerance only grows. Example:
        /// tolerance 0.001 and samples 0.0005, 0.003 and 0.002 off the surface give 0.003, which is
        /// then set with update of child topology.
        /// </summary>
        public static void my_adjust_edge_tolerance(IwEdge pE, IwFace pFace)
        {
            const int nearest_point_per_curve = 100;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>(nearest_point_per_curve);
            IwCurve curve = pE.Curve;
            if (curve.IsDegenerate())
            {
                IwVector3d temp = new IwVector3d();
                curve.EvaluatePoint(pE.Interval.Min, out temp);
                points.Add(temp);
            }
            else
            {
                double delta_theta = 0.0;
                double max_allowed_delta_theta = 20.0;
                curve.Tessellate(pE.Interval, delta_theta, max_allowed_delta_theta, 3, null, points);
            }
            double edge_tolerance = pE.Tolerance;
            var surface = pFace.Surface;
            // The surface cache is checked out and its PointTestEnabled and
            // ProcessBoundaryCurvesFlag are changed for the closest-point queries; the finally
            // block restores both flags and checks the cache back in, even if a query throws.
            var cache = IwSurface.GetSurfaceCacheRef(surface);
            IwAssert.NotNull(cache);
            IwCacheMgr.CheckOutCache(cache);
            bool point_test_enabled_save = cache.PointTestEnabled;
            bool process_boundary_curves_save = cache.ProcessBoundaryCurvesFlag;
            cache.PointTestEnabled = false;
            cache.ProcessBoundaryCurvesFlag = true;
            try
            {
                int count = 0;
                for (int ii = 0; ii < points.Size; ii++)
                {
                    bool success = false;
                    double max_distance;
                    IwVector2d uv;
                    surface.ClosestPoint(points[ii], out success, out max_distance, out uv);
                    if (success && max_distance > edge_tolerance)
                    {
                        // When the closest point lands on the face's uv boundary, the sample may
                        // lie beside the surface rather than above it, and its distance from the
                        // normal line at that point tells which. A sample off that line by more
                        // than the tolerance is skipped instead of widening the tolerance, and a
                        // message is raised once per call.
                        if (pFace.UVDomain.IsPoint2dOnBoundary(uv))
                        {
                            IwVector3d normal;
                            surface.EvaluateNormal(uv, true, true, out normal);
                            IwVector3d offset;
                            surface.EvaluatePoint(uv, out offset);
                            double distance;
                            IwGeometryUtilities.LinePointDistance(offset, normal, points[ii], out distance);
                            if (distance > edge_tolerance)
                            {
                                if (count == 0)
                                {
                                    ++count;
                                    IwAssert.Message("edge's tolerance was adjusted");
                                }
                                continue;
                            }
                        }
                        edge_tolerance = max_distance;
                    }
                }
            }
            finally
            {
                cache.PointTestEnabled = point_test_enabled_save;
                cache.ProcessBoundaryCurvesFlag = process_boundary_curves_save;
                IwCacheMgr.CheckInCache(cache);
            }
            bool update_children = true;
            pE.SetTolerance(edge_tolerance, update_children);
        }

        /// <summary>
        /// Splits a face along the seam isoparametric curves of each closed direction, and
        /// optionally also at the mid parameter, putting the new faces into rpNewFaces. Curves that
        /// meet the face's edges or vertices are merged separately from those that do not.
        /// EditingEnabled is set true here and stays true afterwards, since the later save and
        /// restore keep that value.
        /// </summary>
        public static void SplitAtSeams(double d3DTolerance, 
                                        IwFace pFace,
                                        IwTArray<IwFace> rpNewFaces,
                                        bool bAlsoSplitAtMiddleOfClosedSurfaces)
        {
            IwBrep Brep = pFace.Brep;
            // Closure is tested at ten times the brep tolerance; a brep tolerance of 0.001 gives
            // 0.01.
            double dClosureTolerance = Brep.Tolerance * 10;

            Brep.EditingEnabled = true;

            IwSurface pSurface = pFace.Surface;
            if (pSurface == null)
                IwAssert.Fails();

            // array of curves implementing the various isoparametric curves across the surface
            IwTArray<IwCurve> pIsoparametricCurves = new IwTArray<IwCurve>();
            // bool identifying whether the curve is a seam
            IwTArray<bool> bIsSeam = new IwTArray<bool>();

            IwExtent2d UVDomain = pSurface.NaturalUVDomain;
            // go through each direction (U and V) checking for closure
            if (pSurface.IsClosed(UVDomain, 
                                  IwSrfParamType.UDirection, 
                                  dClosureTolerance))
            {
                // Seam curve along the u direction at the domain's minimum u. Its parameterization
                // is reversed before use, and it stays unflagged until it is found to touch the
                // face.
                pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, 
                                                  UVDomain.Min[0], 
                                                  d3DTolerance, 
                                                  out IwCurve pNewCurve);
                IwExtent1d newCurveInterval = pNewCurve.NaturalInterval;
                pNewCurve.ReverseParameterization(newCurveInterval, ref newCurveInterval);
                pIsoparametricCurves.Add(pNewCurve);
                bIsSeam.Add(false);

                if (bAlsoSplitAtMiddleOfClosedSurfaces) 
                {
                    // Mid split: Evaluate(0.5, 0.5) picks the domain centre, so for u in [0, 4]
                    // this curve lies at u = 2.
                    pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, UVDomain.Evaluate(0.5, 0.5)[0],
                                                      d3DTolerance, out pNewCurve);
                    IwExtent1d newCurveInterval2 = pNewCurve.NaturalInterval;
                    pNewCurve.ReverseParameterization(newCurveInterval2, ref newCurveInterval2);
                    pIsoparametricCurves.Add(pNewCurve);
                    bIsSeam.Add(false);

                }
            }

            if (pSurface.IsClosed(UVDomain, 
                                  IwSrfParamType.VDirection, 
                                  dClosureTolerance))
            {
                pSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, 
                                                  UVDomain.Min[1], 
                                                  d3DTolerance, 
                                                  out IwCurve pNewCurve);
                IwExtent1d newCurveInterval = pNewCurve.NaturalInterval;
                pNewCurve.ReverseParameterization(newCurveInterval, ref newCurveInterval);
                pIsoparametricCurves.Add(pNewCurve);
                bIsSeam.Add(false);

                if (bAlsoSplitAtMiddleOfClosedSurfaces) 
                {
                    pSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, 
                                                      UVDomain.Evaluate(0.5, 0.5)[1],
                                                      d3DTolerance, out pNewCurve);
                    IwExtent1d newCurveInterval2 = pNewCurve.NaturalInterval;
                    pNewCurve.ReverseParameterization(newCurveInterval2, ref newCurveInterval2);
                    pIsoparametricCurves.Add(pNewCurve);
                    bIsSeam.Add(false);
                }
            }
            
            if (pIsoparametricCurves.Size > 0)
            {
                // A new mark is taken on the face before the loops touched by seam curves are
                // marked below.
                int iLoopMark = pFace.NewMark();
                
                IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>(30);// 30 is an arbitrary guess
                IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>(30);// 30 is an arbitrary guess
                pFace.GetVertices(pVertices);
                pFace.GetEdges(pEdges);
                
                // go through the edges and adjust their tolerances to the face
                for (int edge_index = 0; edge_index < pEdges.Size; edge_index++)
                {
                    // Edge tolerances are widened to fit this face's surface first, so the
                    // classification below sees edges lying on it within tolerance.
                    my_adjust_edge_tolerance(pEdges[edge_index], pFace);
                }
                IwLoop temp_loop = null;
                for (int ii = 0; ii < pIsoparametricCurves.Size; ii++)
                {
                    IwCurve pSeamCurve = pIsoparametricCurves[ii];
                    IwCurve pSeamCurve2_temp = pSeamCurve;
                    IwCurve pSeamCurve2 = pSeamCurve2_temp;
                    // Classifies the seam curve against the face's vertices and edges at a tenth
                    // of the 3D tolerance, breaking it into intervals whose ends record what they
                    // hit.
                    IwCurveClass Program = new IwCurveClass(pSeamCurve2, pSeamCurve2.NaturalInterval, 
                                                            (IwCurve)null, d3DTolerance / 10.0);
                    // classify the seam curve against the vertices and edges of the face
                    IwSurface pSeamSurface = pFace.Surface;
                    Program.IntersectVertices(pVertices, pSeamSurface, true, null);
                    Program.IntersectEdges(pEdges, pSeamSurface, true, null, false);
                    pSeamCurve2_temp.Notify(IwNotifyOperation.PreEditNotification, null, null);

                    for (int spli = 0; spli < Program.Size; spli++)
                    {
                        IwCurveInterval ithInterval = Program[spli];

                        // An interval end on an edge marks the loop of this face's use of that
                        // edge. When the primary edgeuse belongs to another face, its radial
                        // partner is used, and an edge not on this face asserts. The curve is then
                        // flagged as touching the face boundary.
                        if (ithInterval.StartPointClass.PointClass == IwPointClassType.Edge)
                        {
                            IwEdgeuse pEdgeuse = ((IwEdge)ithInterval.StartPointClass.ObjectUsed).PrimaryEdgeuse;
                            if (pEdgeuse.Face != pFace)
                            {
                                pEdgeuse = pEdgeuse.Radial;
                                if (pEdgeuse.Face != pFace)
                                {
                                    IwAssert.Fails();
                                }
                            }
                            temp_loop = pEdgeuse.Loopuse.Loop;
                            temp_loop.Mark();
                            bIsSeam[ii] = true;
                        }
                        else if (ithInterval.StartPointClass.PointClass == IwPointClassType.Vertex)
                        {
                            // An end on a vertex marks the loop of the first vertexuse that
                            // belongs to this face through a faceuse; vertexuses without a faceuse
                            // are skipped.
                            IwVertex iwVertexStart = (IwVertex)ithInterval.StartPointClass.ObjectUsed;
                            IwTArray<IwVertexuse> pVertexuses = new IwTArray<IwVertexuse>();
                            iwVertexStart.GetVertexuses(pVertexuses);
                            for (int vert_index = 0; vert_index < pVertexuses.Size; vert_index++)
                            {
                                IwVertexuse pVertexuse = pVertexuses[vert_index];
                                if (pVertexuse.Faceuse != null)
                                {
                                    if (pVertexuse.Faceuse.Face == pFace)
                                    {
                                        temp_loop = pVertexuse.Loopuse.Loop;
                                        temp_loop.Mark();
                                        bIsSeam[ii] = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // End points are classified like start points, so one interval can mark
                        // two loops; temp_loop keeps the last loop marked.
                        if (ithInterval.EndPointClass.PointClass == IwPointClassType.Edge)
                        {
                            IwEdgeuse pEdgeuse = ((IwEdge)ithInterval.EndPointClass.ObjectUsed).PrimaryEdgeuse;
                            if (pEdgeuse.Face != pFace)
                            {
                                pEdgeuse = pEdgeuse.Radial;
                                if (pEdgeuse.Face != pFace)
                                {
                                    IwAssert.Fails();
                                }
                            }
                            temp_loop = pEdgeuse.Loopuse.Loop;
                            temp_loop.Mark();
                            bIsSeam[ii] = true;
                        }
                        else if (ithInterval.EndPointClass.PointClass == IwPointClassType.Vertex)
                        {
                            IwVertex iwVertexEnd = (IwVertex)ithInterval.EndPointClass.ObjectUsed;
                            IwTArray<IwVertexuse> pVertexuses = new IwTArray<IwVertexuse>();
                            iwVertexEnd.GetVertexuses(pVertexuses);
                            for (int vert_index = 0; vert_index < pVertexuses.Size; vert_index++)
                            {
                                IwVertexuse pVertexuse = pVertexuses[vert_index];
                                if (pVertexuse.Faceuse != null)
                                {
                                    if (pVertexuse.Faceuse.Face == pFace)
                                    {
                                        temp_loop = pVertexuse.Loopuse.Loop;
                                        temp_loop.Mark();
                                        bIsSeam[ii] = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // check the loops.
                IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>(16);// shouldn't have that many loops in a face
                pFace.GetLoops(pLoops);
                // No seam curve touched the face, so the outer loop is looked up by orientation
                // instead. A face with a single loop of SameOrientation is left unsplit and the
                // method returns early; a second loop with SameOrientation asserts.
                if (temp_loop == null)
                {
                    IwLoop pOriginalOuterLoop = null;
                    for (int ii = 0; ii < pLoops.Size; ii++)
                    {
                        IwLoop pLoop = pLoops[ii];
                        // Orientation is computed with the flag true first and, if that gives
                        // UnknownOrientation, again with false.
                        pFace.ComputeLoopOrientation(pLoop, out IwOrientationType Orient, null, true,
                                                     out bool bDegenerate);
                        if (Orient == IwOrientationType.UnknownOrientation)
                            pFace.ComputeLoopOrientation(pLoop, out Orient, null, false, 
                                                         out bDegenerate);
                        if (Orient == IwOrientationType.SameOrientation)
                        {
                            if (temp_loop == null)
                            {
                                temp_loop = pLoop;
                                if (pLoops.Size == 1)
                                    return;
                            }
                            else
                            {
                                IwAssert.Fails();
                            }
                        }
                        if (Orient == IwOrientationType.UnknownOrientation)
                        {
                            pOriginalOuterLoop = pLoop;
                        }
                    }
                    // With neither an outer loop nor an undetermined one, a loop bounding the
                    // whole natural domain is taken from a temporary full face built on a surface
                    // copy, moved into this face, and the temporary face is deleted.
                    if (temp_loop == null && pOriginalOuterLoop == null)
                    {
                        pSurface.Copy(out IwSurface pSurfaceCopy);
                        Brep.CreateFaceFromSurface(pSurfaceCopy, pSurfaceCopy.NaturalUVDomain, out IwFace temp_face);
                        temp_face.GetLoops(pLoops);

                        temp_loop = pLoops[0];
                        temp_face.RemoveLoop(temp_loop);
                        pFace.InsertLoop(temp_loop, false);
                        Brep.DeleteFace(temp_face);
                    }
                }

                // The chosen loop becomes the outer loop, with SameOrientation on both loopuses;
                // every other loop is set to OppositeOrientation, then removed and reinserted with
                // false.
                if (temp_loop != null)
                {
                    temp_loop.GetLoopuses(out IwLoopuse loopuse1, out IwLoopuse loopuse2);
                    loopuse1.SetOrientation(IwOrientationType.SameOrientation);
                    loopuse2.SetOrientation(IwOrientationType.SameOrientation);

                    pFace.GetLoops(pLoops);
                    for (int ii = 0; ii < pLoops.Size; ii++)
                    {
                        IwLoop pOtherLoop = pLoops[ii];
                        if (pOtherLoop != temp_loop)
                        {
                            pOtherLoop.GetLoopuses(out loopuse1, out loopuse2);
                            loopuse1.SetOrientation(IwOrientationType.OppositeOrientation);
                            loopuse2.SetOrientation(IwOrientationType.OppositeOrientation);
                            pFace.RemoveLoop(pOtherLoop);
                            pFace.InsertLoop(pOtherLoop, false);
                        }
                    }
                }

                // Editing and composite making are switched on for the merges and restored in
                // finally.
                bool bOldEditingEnabled = Brep.EditingEnabled;
                Brep.EditingEnabled = true;
                bool bOldMakeComposites = Brep.MakeComposites;
                Brep.MakeComposites = true;
                try 
                {
                    IwTArray<IwEdge> pNewEdges = new IwTArray<IwEdge>();
                    IwTArray<IwCurve> pNormalCurves = new IwTArray<IwCurve>();
                    IwTArray<IwCurve> pVariationalCurves = new IwTArray<IwCurve>();
                    // Curves that touched the face boundary are merged first, into rpNewFaces; the
                    // rest are merged into a separate list that is then appended, so rpNewFaces
                    // ends with the faces from both merges.
                    for (int ii = 0; ii < pIsoparametricCurves.Size; ii++)
                    {
                        if (bIsSeam[ii])
                            pNormalCurves.Add(pIsoparametricCurves[ii]);
                        else
                            pVariationalCurves.Add(pIsoparametricCurves[ii]);
                    }

                    Brep.MergeCurvesOnSurface(pSurface, d3DTolerance, pNormalCurves, null,
                                              rpNewFaces, pNewEdges, true, false, false);

                    IwTArray<IwFace> pVariationalFaces = new IwTArray<IwFace>();
                    Brep.MergeCurvesOnSurface(pSurface, d3DTolerance, pVariationalCurves, null,
                                              pVariationalFaces, pNewEdges, true, false, false);
                    int iAppendOutcome = rpNewFaces.Append(pVariationalFaces);
                    
                    // Pole splitting and uv trim creation run on the original face and on every
                    // new face, since the merges change their edges.
                    SplitFaceEdgesAtPoles(pFace);// this works when the seam goes through a singularity.
                    CreateUVTrimCurves(pFace);
                    
                    for (int ii = 0; ii < rpNewFaces.Size; ii++)
                    {
                        SplitFaceEdgesAtPoles(rpNewFaces[ii]);
                        CreateUVTrimCurves(rpNewFaces[ii]);
                    }
                }
                finally// because pFace and pNewFaces are in brep
                {
                    Brep.EditingEnabled = bOldEditingEnabled;
                    Brep.MakeComposites = bOldMakeComposites;
                }
            }
        }

        /// <summary>
        /// Runs the touching-corner split on each face of the brep with the brep tolerance. New
        /// faces go into rpNewFaces when it is given, else into a local list that is then dropped.
        /// The face list is taken before splitting, so new faces are not split again.
        /// </summary>
        public static void SplitAtTouchingCorners(IwBrep brep, IwTArray<IwFace> rpNewFaces = null)
        {
            IwTArray<IwFace> faces = brep.GetFaces();
            IwTArray<IwFace> faces2 = rpNewFaces ?? new IwTArray<IwFace>();

            foreach (IwFace pFace in faces)
            {
                SplitAtTouchingCorners(brep.Tolerance, pFace, faces2);
            }
        }

        /// <summary>
        /// Splits a face whose domain corners coincide in 3D, by adding mid-parameter curves.
        /// Corner coincidence is tested at ten times the brep tolerance; with no coincidence the
        /// method returns before touching the face. Only curves that meet the face's edges or
        /// vertices are merged, with MakeComposites off.
        /// </summary>
        public static void SplitAtTouchingCorners(double d3DTolerance,
                                                  IwFace pFace,
                                                  IwTArray<IwFace> rpNewFaces)
        {
            IwBrep Brep = pFace.Brep;
            double dClosureTolerance = Brep.Tolerance * 10;
            // EditingEnabled is switched on here and stays on after the method, because the later
            // save and restore keep that value.
            Brep.EditingEnabled = true;
            IwSurface pSurface = pFace.Surface;
            if (pSurface == null)
                IwAssert.Fails();
            // array of curves implementing the various isoparametric curves across the surface
            IwTArray<IwCurve> pIsoparametricCurves = new IwTArray<IwCurve>();
            // bool identifying whether the curve is a seam
            IwTArray<bool> bIsSeam = new IwTArray<bool>();
            IwExtent2d UVDomain = pSurface.NaturalUVDomain;

            pSurface.EvaluatePoint(UVDomain.Evaluate(0.0, 0.0), out IwVector3d topLeftPoint);
            pSurface.EvaluatePoint(UVDomain.Evaluate(1.0, 0.0), out IwVector3d topRightPoint);
            pSurface.EvaluatePoint(UVDomain.Evaluate(0.0, 1.0), out IwVector3d bottomLeftPoint);
            pSurface.EvaluatePoint(UVDomain.Evaluate(1.0, 1.0), out IwVector3d bottomRightPoint);

            bool bVSeamTouchesItself = false;
            bool bUSeamTouchesItself = false;
            // If corners (0,0)-(1,0) or (0,1)-(1,1) coincide, the corners at min u and max u meet,
            // and a u-direction curve at mid u is added. If (0,0)-(0,1) or (1,0)-(1,1) coincide, a
            // v-direction curve at mid v is added, and a coinciding diagonal pair adds both.
            // Example: brep tolerance 0.001 gives 0.01, so corners 0.004 apart count as
            // coinciding.
            if (topLeftPoint.DistanceBetween(topRightPoint) < dClosureTolerance ||
                bottomLeftPoint.DistanceBetween(bottomRightPoint) < dClosureTolerance)
            {
                bVSeamTouchesItself = true;
            }
            if (topLeftPoint.DistanceBetween(bottomLeftPoint) < dClosureTolerance ||
                topRightPoint.DistanceBetween(bottomRightPoint) < dClosureTolerance)
            {
                bUSeamTouchesItself = true;
            }
            if (topLeftPoint.DistanceBetween(bottomRightPoint) < dClosureTolerance ||
                topRightPoint.DistanceBetween(bottomLeftPoint) < dClosureTolerance)
            {
                bVSeamTouchesItself = true;
                bUSeamTouchesItself = true;
            }

            if (bVSeamTouchesItself == false &&
                bUSeamTouchesItself == false)
                return;

            // uv trims are cleared before the split and created again for the face and all new
            // faces at the end.
            ClearUVTrimCurves(pFace);

            if (bVSeamTouchesItself)
            {
                pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection,
                                                  UVDomain.Evaluate(0.5, 0.5)[0],
                                                  d3DTolerance,
                                                  out IwCurve pNewCurve);
                IwExtent1d newCurveInterval = pNewCurve.NaturalInterval;
                pNewCurve.ReverseParameterization(newCurveInterval, ref newCurveInterval);
                pIsoparametricCurves.Add(pNewCurve);
                bIsSeam.Add(false);
            }

            if (bUSeamTouchesItself)
            {
                pSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection,
                                                  UVDomain.Evaluate(0.5, 0.5)[1],
                                                  d3DTolerance,
                                                  out IwCurve pNewCurve);
                IwExtent1d newCurveInterval = pNewCurve.NaturalInterval;
                pNewCurve.ReverseParameterization(newCurveInterval, ref newCurveInterval);
                pIsoparametricCurves.Add(pNewCurve);
                bIsSeam.Add(false);
            }

            if (pIsoparametricCurves.Size > 0)
            {
                IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>(30);// 30 is an arbitrary guess
                IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>(30);// 30 is an arbitrary guess
                pFace.GetVertices(pVertices);
                pFace.GetEdges(pEdges);

                // go through the edges and adjust their tolerances to the face
                for (int edge_index = 0; edge_index < pEdges.Size; edge_index++)
                {
                    my_adjust_edge_tolerance(pEdges[edge_index], pFace);
                }

                for (int ii = 0; ii < pIsoparametricCurves.Size; ii++)
                {
                    IwCurve pSeamCurve = pIsoparametricCurves[ii];
                    IwCurve pSeamCurve2_temp = pSeamCurve;
                    IwCurve pSeamCurve2 = pSeamCurve2_temp;
                    IwCurveClass Program = new IwCurveClass(pSeamCurve2, pSeamCurve2.NaturalInterval,
                                                            (IwCurve)null, d3DTolerance / 10.0);
                    // classify the seam curve against the vertices and edges of the face
                    IwSurface pSeamSurface = pFace.Surface;
                    // Classification here passes false where SplitAtSeams passes true; an interval
                    // end on this face's edge or vertex only flags the curve for merging.
                    Program.IntersectVertices(pVertices, pSeamSurface, false, null);
                    Program.IntersectEdges(pEdges, pSeamSurface, false, null, false);
                    pSeamCurve2_temp.Notify(IwNotifyOperation.PreEditNotification, null, null);

                    for (int spli = 0; spli < Program.Size; spli++)
                    {
                        IwCurveInterval ithInterval = Program[spli];

                        if (ithInterval.StartPointClass.PointClass == IwPointClassType.Edge)
                        {
                            IwEdgeuse pEdgeuse = ((IwEdge)ithInterval.StartPointClass.ObjectUsed).PrimaryEdgeuse;
                            if (pEdgeuse.Face != pFace)
                            {
                                pEdgeuse = pEdgeuse.Radial;
                                if (pEdgeuse.Face != pFace)
                                {
                                    IwAssert.Fails();
                                }
                            }
                            IwLoop temp_loop = pEdgeuse.Loopuse.Loop;
                            bIsSeam[ii] = true;
                        }
                        else if (ithInterval.StartPointClass.PointClass == IwPointClassType.Vertex)
                        {
                            IwVertex iwVertexStart = (IwVertex)ithInterval.StartPointClass.ObjectUsed;
                            IwTArray<IwVertexuse> pVertexuses = new IwTArray<IwVertexuse>();
                            iwVertexStart.GetVertexuses(pVertexuses);
                            for (int vert_index = 0; vert_index < pVertexuses.Size; vert_index++)
                            {
                                IwVertexuse pVertexuse = pVertexuses[vert_index];
                                if (pVertexuse.Faceuse != null)
                                {
                                    if (pVertexuse.Faceuse.Face == pFace)
                                    {
                                        IwLoop temp_loop = pVertexuse.Loopuse.Loop;
                                        bIsSeam[ii] = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (ithInterval.EndPointClass.PointClass == IwPointClassType.Edge)
                        {
                            IwEdgeuse pEdgeuse = ((IwEdge)ithInterval.EndPointClass.ObjectUsed).PrimaryEdgeuse;
                            if (pEdgeuse.Face != pFace)
                            {
                                pEdgeuse = pEdgeuse.Radial;
                                if (pEdgeuse.Face != pFace)
                                {
                                    IwAssert.Fails();
                                }
                            }
                            IwLoop temp_loop = pEdgeuse.Loopuse.Loop;
                            bIsSeam[ii] = true;
                        }
                        else if (ithInterval.EndPointClass.PointClass == IwPointClassType.Vertex)
                        {
                            IwVertex iwVertexEnd = (IwVertex)ithInterval.EndPointClass.ObjectUsed;
                            IwTArray<IwVertexuse> pVertexuses = new IwTArray<IwVertexuse>();
                            iwVertexEnd.GetVertexuses(pVertexuses);
                            for (int vert_index = 0; vert_index < pVertexuses.Size; vert_index++)
                            {
                                IwVertexuse pVertexuse = pVertexuses[vert_index];
                                if (pVertexuse.Faceuse != null)
                                {
                                    if (pVertexuse.Faceuse.Face == pFace)
                                    {
                                        IwLoop temp_loop = pVertexuse.Loopuse.Loop;
                                        bIsSeam[ii] = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                bool bOldEditingEnabled = Brep.EditingEnabled;
                Brep.EditingEnabled = true;
                bool bOldMakeComposites = Brep.MakeComposites;

                try
                {
                    // Composites are switched off for this merge, and the previous setting comes
                    // back in finally.
                    Brep.MakeComposites = false;
                    IwTArray<IwEdge> pNewEdges = new IwTArray<IwEdge>();
                    IwTArray<IwCurve> pVariationalCurves = new IwTArray<IwCurve>();
                    for (int ii = 0; ii < pIsoparametricCurves.Size; ii++)
                    {
                        if (bIsSeam[ii])
                            pVariationalCurves.Add(pIsoparametricCurves[ii]);
                    }

                    // Only curves that touched the face boundary are merged; a mid curve that
                    // meets no edge or vertex of the face is not used.
                    Brep.MergeCurvesOnSurface(pSurface, d3DTolerance, pVariationalCurves, null,
                                              rpNewFaces, pNewEdges, false, true, false);

                    CreateUVTrimCurves(pFace);

                    for (int ii = 0; ii < rpNewFaces.Size; ii++)
                    {
                        CreateUVTrimCurves(rpNewFaces[ii]);
                    }
                }
                finally// because pFace and pNewFaces are in brep
                {
                    Brep.EditingEnabled = bOldEditingEnabled;
                    Brep.MakeComposites = bOldMakeComposites;
                }
            }
        }

        /// <summary>
        /// Brep-wide seam split: all uv trims are cleared first, then the brep's own SplitAtSeams
        /// does the work and puts the new faces into rpNewFaces.
        /// </summary>
        public static void SplitAtSeams(double d3DTolerance, 
                                        IwBrep pBrep, 
                                        IwTArray<IwFace> rpNewFaces,
                                        bool bAlsoSplitAtMiddleOfClosedSurfaces)
        {
            IwTrimmingTools.ClearUVTrimCurves(pBrep);
            pBrep.SplitAtSeams(bAlsoSplitAtMiddleOfClosedSurfaces, rpNewFaces, false, false);
        }
        /// <summary>
        /// Sets the flag true unless either direction's worst continuity is MathContinuity0; a
        /// surface that is Discontinuous in either direction asserts first. The arrays passed for
        /// per-knot results are fresh and are not read afterwards.
        /// </summary>
        public static void SurfaceContinuityCheck(IwSurface pSurface,
                                                  out bool rbSurfaceIsAtLeastG1)
        {
            pSurface.CalculateContinuities(IwSrfParamType.UDirection, out IwContinuityType uDirectionContinuityIsNoBetterThan, new IwTArray<IwContinuityType>());
            pSurface.CalculateContinuities(IwSrfParamType.VDirection, out IwContinuityType vDirectionContinuityIsNoBetterThan, new IwTArray<IwContinuityType>());
            if (uDirectionContinuityIsNoBetterThan == IwContinuityType.Discontinuous ||
                vDirectionContinuityIsNoBetterThan == IwContinuityType.Discontinuous)
            {
                IwAssert.Fails();
            }
            rbSurfaceIsAtLeastG1 = uDirectionContinuityIsNoBetterThan != IwContinuityType.MathContinuity0 &&
                                   vDirectionContinuityIsNoBetterThan != IwContinuityType.MathContinuity0;
        }
        /// <summary>
        /// Computes the orientation of the loop formed by curves from iIndexBegin up to, but not
        /// including, iIndexEnd, projected along +Z. A curve's sense is true when its orientation
        /// is OppositeOrientation, and curves past the end of the orientation array default to
        /// false. Example: begin 3 and end 5 pass curves 3 and 4.
        /// </summary>
        public static void ComputeLoopOrientation(IwTArray<IwCurve> crpAllUVCurves,
                                                  IwTArray<IwOrientationType> creAllCurveSenses,
                                                  int iIndexBegin, int iIndexEnd,
                                                  out IwOrientationType rOrientation)
        {
            IwTArray<IwCurve> crpUVCurves = new IwTArray<IwCurve>();
            crpUVCurves.SetSize(iIndexEnd - iIndexBegin);
            IwTArray<bool> creCurveSenses = new IwTArray<bool>();
            creCurveSenses.SetSize(iIndexEnd - iIndexBegin);

            for (int ii = iIndexBegin; ii < iIndexEnd; ii++)
            {
                crpUVCurves[ii - iIndexBegin] = crpAllUVCurves[ii];
                if (ii < creAllCurveSenses.Size)
                    creCurveSenses[ii - iIndexBegin] = creAllCurveSenses[ii] == IwOrientationType.OppositeOrientation;
                else
                    creCurveSenses[ii - iIndexBegin] = false;
            }
            IwVector3d vPlaneDirection = new IwVector3d(0.0, 0.0, 1.0);
            IwExtent2d BoxUVExtent = new IwExtent2d();
            IwCompositeCurve.ComputeProjectedLoopOrientation(crpUVCurves,
                                                             creCurveSenses,
                                                             vPlaneDirection,
                                                             out rOrientation,
                                                             ref BoxUVExtent,
                                                             out bool rbDegenerate);
        }

        /// <summary>
        /// Closes uv gaps between consecutive edgeuses of the loop's first loopuse, wrapping from
        /// the last edgeuse to the first. A gap above 0.000000000001 and below twice d2DTolerance
        /// is closed by moving both trim ends to their midpoint; larger gaps are left. Example:
        /// with d2DTolerance 0.000001, ends at (0.5, 0.3) and (0.5000015, 0.3) are 0.0000015 apart,
        /// under 0.000002, so both move to (0.50000075, 0.3).
        /// </summary>
        public static void FixTrimLoopTinyParameterSpaceGaps(IwLoop pLoop,
                                                             double d2DTolerance,
                                                             out bool rbRepairsMade)
        {
            rbRepairsMade = false;
            pLoop.GetLoopuses(out IwLoopuse pLoopuse1, out IwLoopuse pLoopuse2);
            IwTArray<IwEdgeuse> pEdgeuses = new IwTArray<IwEdgeuse>();
            pLoopuse1.GetEdgeuses(pEdgeuses);
            for (int ii = 0; ii < pEdgeuses.Size; ii++)
            {
                int iPrevEdgeusePos = ii == 0 ? pEdgeuses.Size - 1 : ii - 1;
                IwVector2d eEndPoint1 = new IwVector2d();
                IwVector2d eEndPoint2 = new IwVector2d();
                GetEdgeUVExtremes(pEdgeuses[iPrevEdgeusePos], ref eEndPoint1, out double dE1Weight2, ref eEndPoint2,
                                  out double dE2Weight2);
                IwVector2d eStartPoint1 = new IwVector2d();
                IwVector2d eStartPoint2 = new IwVector2d();
                GetEdgeUVExtremes(pEdgeuses[ii], ref eStartPoint1, out double dS1Weight1, ref eStartPoint2,
                                  out double dS2Weight1);
                double dErrorInUVSpace = eEndPoint2.DistanceBetween(eStartPoint1);
                if (0.000000000001 < dErrorInUVSpace && dErrorInUVSpace < 2.0 * d2DTolerance)
                {
                    // Midpoint of the previous edgeuse's end and this edgeuse's start, widened to
                    // a 3D vector for EditEndPoint.
                    IwVector3d newVertexPoint = (IwVector3d)((eEndPoint2 + eStartPoint1) / 2.0);
                    bool flipCurve;
                    if (pEdgeuses[iPrevEdgeusePos].Orientation == IwOrientationType.OppositeOrientation)
                        flipCurve = true;
                    else
                        flipCurve = false;
                    // Each trim end is written as the midpoint times that end's weight. The flag
                    // follows the edgeuse orientation, matching how GetEdgeUVExtremes swapped the
                    // ends: for the previous edgeuse it is set when the use runs against its
                    // curve, and for the current one when the use runs with its curve.
                    pEdgeuses[iPrevEdgeusePos].UVTrimCurve.EditEndPoint(newVertexPoint * dE2Weight2, flipCurve, null);

                    if (pEdgeuses[ii].Orientation == IwOrientationType.SameOrientation)
                        flipCurve = true;
                    else
                        flipCurve = false;
                    pEdgeuses[ii].UVTrimCurve.EditEndPoint(newVertexPoint * dS1Weight1, flipCurve, null);
                    rbRepairsMade = true;
                }
            }
        }
        /// <summary>
        /// Closes gaps in every loop of the face and reports whether any loop changed.
        /// </summary>
        public static void FixTrimLoopTinyParameterSpaceGaps(IwFace pFace,
                                                             double d2DTolerance,
                                                             out bool rbRepairsMade)
        {
            rbRepairsMade = false;
            IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>();
            pFace.GetLoops(pLoops);
            for (int ii = 0; ii < pLoops.Size; ii++)
            {
                FixTrimLoopTinyParameterSpaceGaps(pLoops[ii], d2DTolerance, out bool loopRepaired);
                if (loopRepaired)
                {
                    rbRepairsMade = true;
                }
            }
        }

        /// <summary>
        /// For a surface closed in u or v, finds trims of the outer loop drawn on the wrong side of
        /// the seam and mirrors them to the other side. It first lets EnsureLastEdgeuseUVCorrect
        /// rotate the edgeuse list, and returns if that reports nothing to do. Faces on open
        /// surfaces return at once.
        /// </summary>
        public static void FixBackwardsOuterLoopOnSeam(IwFace pFace, out bool rbRepairMade)
        {
            rbRepairMade = false;
            IwSurface srf = pFace.Surface;
            IwExtent2d surfaceUVBox = srf.NaturalUVDomain;
            bool[] surfIsClosed = new bool[2];
            surfIsClosed[0] = srf.IsClosed(surfaceUVBox, IwSrfParamType.UDirection) ? true : false;
            surfIsClosed[1] = srf.IsClosed(surfaceUVBox, IwSrfParamType.VDirection) ? true : false;
            if (!surfIsClosed[0] && !surfIsClosed[1])
                return;
            IwVector2d minUV = surfaceUVBox.Min;
            IwVector2d maxUV = surfaceUVBox.Max;
            // A joint counts as a jump across the surface when its uv gap exceeds half the shorter
            // domain side, and smalls is a thousandth of each side. Example: a domain of [0,1] by
            // [0,2] gives 0.5 and (0.001, 0.002).
            double surfMaxCoord = getMin(maxUV[0] - minUV[0], maxUV[1] - minUV[1]) / 2.0;
            IwVector2d smalls = new IwVector2d((maxUV[0] - minUV[0]) / 1000.0, (maxUV[1] - minUV[1]) / 1000.0);

            IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>();
            pFace.GetLoops(pLoops);
            // Only the first loop is examined as the outer loop, through its first loopuse.
            pLoops[0].GetLoopuses(out IwLoopuse uOuterLoop, out IwLoopuse vOuterLoop);
            IwTArray<IwEdgeuse> pOuterEdgeuses = new IwTArray<IwEdgeuse>();
            uOuterLoop.GetEdgeuses(pOuterEdgeuses);
            EnsureLastEdgeuseUVCorrect(srf, pOuterEdgeuses, out bool success);
            if (success)
                return;
            for (int ii = 0; ii < pOuterEdgeuses.Size; ii++)
            {
                int iPrevEdgeusePos = ii == 0 ? pOuterEdgeuses.Size - 1 : ii - 1;
                IwVector2d eEndPoint1 = new IwVector2d();
                IwVector2d eEndPoint2 = new IwVector2d();
                GetEdgeUVExtremes(pOuterEdgeuses[iPrevEdgeusePos], ref eEndPoint1, ref eEndPoint2);
                IwVector2d eStartPoint1 = new IwVector2d();
                IwVector2d eStartPoint2 = new IwVector2d();
                GetEdgeUVExtremes(pOuterEdgeuses[ii], ref eStartPoint1, ref eStartPoint2);
                if (eEndPoint2.DistanceBetween(eStartPoint1) > surfMaxCoord)
                {
                    for (int jj = 0; jj < 2; jj++)
                    {
                        // In each closed direction, a current trim that is constant in that
                        // coordinate lies along a seam line. If it sits at the max side, min and
                        // max are swapped so the next test treats that side as the near one; the
                        // swap is undone at the end of the pass.
                        if (surfIsClosed[jj] && Math.Abs(eStartPoint1[jj] - eStartPoint2[jj]) < smalls[jj])
                        {
                            if (Math.Abs(eStartPoint1[jj] - maxUV[jj]) < smalls[jj])
                            {
                                double swapTemp = minUV[jj];
                                minUV[jj] = maxUV[jj];
                                maxUV[jj] = swapTemp;
                            }
                            // The trim is mirrored only when the previous edgeuse ends at the same
                            // point moved to the opposite seam side, and the trim is degenerate in
                            // this direction at that side. Example: with u in [0,1], a trim at u =
                            // 0 whose previous edge ends at u = 1 with the same v is mirrored from
                            // u = 0 to u = 1.
                            if (Math.Abs(eStartPoint1[jj] - minUV[jj]) < smalls[jj])
                            {
                                IwVector2d endpointTemp = eStartPoint1;
                                endpointTemp[jj] = maxUV[jj];
                                if (eEndPoint2.DistanceBetween(endpointTemp) < smalls[jj])
                                {
                                    if (isDegenerate(pOuterEdgeuses[ii].UVTrimCurve,
                                                     jj == 0 ? IwSrfParamType.UDirection :
                                                     IwSrfParamType.VDirection,
                                                     minUV[jj], smalls[jj]))
                                    {
                                        MirrorCurve(pOuterEdgeuses[ii].UVTrimCurve.GetNURBS(true),
                                                    jj == 0 ? IwSrfParamType.UDirection : IwSrfParamType.VDirection,
                                                    minUV[jj], maxUV[jj], smalls[jj]);
                                        rbRepairMade = true;
                                    }
                                }
                            }
                            // Puts min back below max when the earlier swap was made, so the next
                            // direction and the next joint see the true bounds.
                            if (maxUV[jj] < minUV[jj])
                            {
                                double swapTemp = minUV[jj];
                                minUV[jj] = maxUV[jj];
                                maxUV[jj] = swapTemp;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks one loop against its expected orientation: SameOrientation for the outer loop,
        /// OppositeOrientation for inner loops. A wrong outer loop flips the whole face, while a
        /// wrong inner loop flips only that loop.
        /// </summary>
        public static void FixTrimLoopOrientation(IwFace pFace,
                                                  IwLoop pLoop, bool bOuterLoop,
                                                  out bool rbLoopReoriented)
        {
            rbLoopReoriented = false;
            IwOrientationType correspondingOrientation = bOuterLoop ? IwOrientationType.SameOrientation : IwOrientationType.OppositeOrientation;
            pFace.ComputeLoopOrientation(pLoop, out IwOrientationType orient, null, false,
                                         out bool degenerate);
            if (orient != correspondingOrientation)
            {
                if (bOuterLoop)
                {
                    pFace.FlipFaceOrientation();
                }
                else
                {
                    pLoop.FlipLoopOrientation();
                }
                rbLoopReoriented = true;
            }
        }
        /// <summary>
        /// Treats loop 0 as the outer loop and every later loop as inner, counting how many were
        /// changed. A face flip caused by loop 0 happens before the inner loops are checked, so
        /// they are judged against the flipped face.
        /// </summary>
        public static void FixTrimLoopOrientation(IwFace pFace,
                                                  out int iNumberLoopsReoriented)
        {
            iNumberLoopsReoriented = 0;
            IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>();
            pFace.GetLoops(pLoops);
            for (int ii = 0; ii < pLoops.Size; ii++)
            {
                FixTrimLoopOrientation(pFace, pLoops[ii], ii == 0, out bool orientationChanged);
                if (orientationChanged)
                {
                    iNumberLoopsReoriented += 1;
                }
            }
        }
        /// <summary>
        /// Makes the correctly oriented outer loop the first loop. If loop 0 already has
        /// SameOrientation, nothing changes. Otherwise exactly one other loop with SameOrientation
        /// is moved to the front of both faceuses, all loops are set to OppositeOrientation and
        /// then that loop to SameOrientation; more than one such loop asserts.
        /// </summary>
        public static void FixTrimLoopOrder(IwFace pFace,
                                            out bool rbLoopsReordered)
        {
            rbLoopsReordered = false;
            IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>();
            pFace.GetLoops(pLoops);
            if (pLoops.Size == 0)
                IwAssert.Fails();
            // Loop 0 is tried with the flag true and retried with false when the result is not
            // SameOrientation; the other loops are retried only when the result is
            // UnknownOrientation.
            pFace.ComputeLoopOrientation(pLoops[0], out IwOrientationType orient, null, true,
                                         out bool degenerate);
            if (orient != IwOrientationType.SameOrientation)
            {
                pFace.ComputeLoopOrientation(pLoops[0], out orient, null, false, out degenerate);
            }
            if (orient == IwOrientationType.SameOrientation)
                return; // don't do any thing. assume this face is correct
            IwLoop pCorrectLoop = null;
            int iLoopsCorrect = 0;
            for (int ii = 1; ii < pLoops.Size; ii++)
            {
                pFace.ComputeLoopOrientation(pLoops[ii], out orient, null, true, out degenerate);
                if (orient == IwOrientationType.UnknownOrientation)
                {
                    pFace.ComputeLoopOrientation(pLoops[ii], out orient, null, false, out degenerate);
                }
                if (orient == IwOrientationType.SameOrientation)
                {
                    pCorrectLoop = pLoops[ii];
                    ++iLoopsCorrect;
                }
            }
            if (iLoopsCorrect > 1)
                IwAssert.Fails();
            // When no loop is correct, a lone loop is reoriented by flipping the face. If that
            // changes nothing, or there are several loops, the method asserts.
            if (pCorrectLoop == null)// then none of the loops follows the right hand evaluation rule
            {
                if (pLoops.Size == 1)
                {
                    FixTrimLoopOrientation(pFace, pLoops[0], true, out bool orientationChanged);
                    if (orientationChanged)
                        return;
                }
                IwAssert.Fails();
                return;
            }
            pCorrectLoop.GetLoopuses(out IwLoopuse pForwardLoopuse, out IwLoopuse pReverseLoopuse);
            IwFaceuse pForwardFaceuse = pForwardLoopuse.Faceuse;
            IwAssert.NotNull(pForwardFaceuse);
            IwFaceuse pReverseFaceuse = pReverseLoopuse.Faceuse;
            IwAssert.NotNull(pReverseFaceuse);
            // Removing and PreInserting both loopuses puts the loop first in each faceuse. The
            // orientations are set afterwards, all to OppositeOrientation first, so the chosen
            // loop's SameOrientation is the last write.
            pForwardFaceuse.Remove(pForwardLoopuse);
            pReverseFaceuse.Remove(pReverseLoopuse);
            pForwardFaceuse.PreInsert(pForwardLoopuse);
            pReverseFaceuse.PreInsert(pReverseLoopuse);
            for (int ii = 0; ii < pLoops.Size; ii++)
            {
                pLoops[ii].GetLoopuses(out pForwardLoopuse, out pReverseLoopuse);
                pForwardLoopuse.SetOrientation(IwOrientationType.OppositeOrientation);
                pReverseLoopuse.SetOrientation(IwOrientationType.OppositeOrientation);
            }
            pCorrectLoop.GetLoopuses(out pForwardLoopuse, out pReverseLoopuse);
            pForwardLoopuse.SetOrientation(IwOrientationType.SameOrientation);
            pReverseLoopuse.SetOrientation(IwOrientationType.SameOrientation);
            rbLoopsReordered = true;
        }

        /// <summary>
        /// Asserts on any closed edge of the loop (one whose two vertices are the same) whose
        /// approximate length from 11 samples is below 0.001. Loops with a single edge are not
        /// checked.
        /// </summary>
        public static void CheckLoopForMiniHourglass(IwLoop pLoop)
        {
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
            pLoop.GetEdges(pEdges);
            if (pEdges.Size > 1)
            {
                double dGlobalMin = 10000000.0;
                for (int ii = 0; ii < pEdges.Size; ii++)
                {
                    IwVertex w1 = pEdges[ii].Vertex;
                    IwVertex w2 = pEdges[ii].GetOtherVertex(w1);
                    if (w1 == w2)
                    {
                        double dLen = pEdges[ii].Curve.ApproximateLength(pEdges[ii].Interval, 11);
                        if (dGlobalMin > dLen)
                            dGlobalMin = dLen;
                        if (dLen < 0.001)
                            IwAssert.Fails();
                    }
                }
            }
        }

        /// <summary>
        /// Checks every loop of the face and sets the loop roles right where it can. uv trims are
        /// made first if missing. Each loop is checked for 3D closure, classed as outer when its
        /// orientation is SameOrientation and inner otherwise, and flagged for repair when loop 0
        /// is not outer or a later loop is not inner.
        /// </summary>
        public static void CheckFace(IwFace pFace, double d3DTolerance)
        {
            if (!UVTrimCurvesExist(pFace))
                CreateUVTrimCurves(pFace);

            IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>();
            pFace.GetLoops(pLoops);
            if (pLoops.Size == 0)
                IwAssert.Fails();
            IwTArray<int> outerLoops = new IwTArray<int>();
            IwTArray<int> innerLoops = new IwTArray<int>();
            bool loopsNeedReordering = false;
            for (int jj = 0; jj < pLoops.Size; jj++)
            {
                CheckLoop(pFace.Surface, pLoops[jj], d3DTolerance);
                pFace.ComputeLoopOrientation(pLoops[jj], out IwOrientationType orient, null, false,
                                             out bool degenerateLoop);
                if (degenerateLoop)
                {
                    IwAssert.Message("Some interval's start point does not equal it's end point.");
                    // A degenerate face made of one loop with two straight edges is deleted. When
                    // both edges are manifold, the edges of their radial partners in the
                    // neighbouring faces are glued together, with SameOrientation when they share
                    // a start vertex.
                    if (pLoops.Size == 1) // just an outer loop
                    {
                        IwTArray<IwEdgeuse> pEdgeuses = pFace.GetUpwardLoopuses()[0].GetEdgeuses();
                        if (pEdgeuses.Size == 2)
                        {
                            if (pEdgeuses[0].Edge.Curve.IsLine(10, pFace.Tolerance, out IwVector3d v1, out IwVector3d v2))
                            {
                                if (pEdgeuses[1].Edge.Curve.IsLine(10, pFace.Tolerance, out v1, out v2))
                                {
                                    IwEdgeuse pRadial1 = null;
                                    IwEdgeuse pRadial2 = null;
                                    if (pEdgeuses[0].Edge.IsManifold())
                                    {
                                        if (pEdgeuses[1].Edge.IsManifold())
                                        {
                                            pRadial1 = pEdgeuses[0].Radial;
                                            pRadial2 = pEdgeuses[1].Radial;
                                        }
                                    }
                                    IwBrep pBrep = pFace.Brep;
                                    pBrep.DeleteFace(pFace);
                                    IwAssert.Message("Face contained 2 antiparallel (antipodal) edges. Deleted face.");
                                    if (pRadial1 != null && pRadial2 != null)
                                    {
                                        IwOrientationType gluingOrient = IwOrientationType.OppositeOrientation;
                                        if (pRadial1.Edge.StartVertex == pRadial2.Edge.StartVertex)
                                            gluingOrient = IwOrientationType.SameOrientation;
                                        pBrep.GlueEdges(pRadial1.Edge, gluingOrient, 0.0, pRadial2.Edge);
                                    }
                                }
                            }
                        }
                    }
                }
                if (orient == IwOrientationType.SameOrientation)
                {
                    outerLoops.Add(jj);
                }
                else
                {
                    innerLoops.Add(jj);
                }
                if (orient != (jj == 0 ? IwOrientationType.SameOrientation : IwOrientationType.OppositeOrientation))
                    loopsNeedReordering = true;
            }
            if (loopsNeedReordering)
            {
                // First repair case: with at least one outer loop and exactly one inner loop, the
                // face is flipped and the inner loop becomes the first loop with SameOrientation,
                // while every loop classed as outer becomes OppositeOrientation. Example: loop 0
                // Opposite and loop 1 Same end with the former loop 0 first as Same and the former
                // loop 1 as Opposite.
                if (outerLoops.Size > 0)
                {
                    if (innerLoops.Size == 1)
                    {
                        pFace.FlipFaceOrientation();
                        IwLoop pNewOuterLoop = pLoops[innerLoops[0]];
                        pFace.RemoveLoop(pNewOuterLoop);
                        pFace.InsertLoop(pNewOuterLoop, true);
                        pNewOuterLoop.SetLoopOrientation(IwOrientationType.SameOrientation);
                        for (int jj = 0; jj < outerLoops.Size; jj++)
                        {
                            pLoops[outerLoops[jj]].SetLoopOrientation(IwOrientationType.OppositeOrientation);
                        }
                        return;
                    }
                }
                // Second repair case: with several outer loops, the one with the most edges
                // becomes the outer loop and is moved first if needed, with ties keeping the
                // earliest. Every other outer loop is flipped and set to OppositeOrientation.
                if (outerLoops.Size > 1)
                {
                    IwLoop pNewOuterLoop = null;
                    int iLoopLength = 0;
                    IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
                    for (int ii = 0; ii < outerLoops.Size; ii++)
                    {
                        IwLoop pOtherLoop = pLoops[outerLoops[ii]];
                        pOtherLoop.GetEdges(pEdges);
                        int iOtherEdgesNum = pEdges.Size;
                        if (iOtherEdgesNum > iLoopLength)
                        {
                            iLoopLength = iOtherEdgesNum;
                            pNewOuterLoop = pOtherLoop;
                        }
                    }
                    for (int ii = 0; ii < outerLoops.Size; ii++)
                    {
                        if (pNewOuterLoop == pLoops[outerLoops[ii]])
                        {
                            if (outerLoops[ii] > 0)
                            {
                                pFace.RemoveLoop(pNewOuterLoop);
                                pFace.InsertLoop(pNewOuterLoop, true);
                                pNewOuterLoop.SetLoopOrientation(IwOrientationType.SameOrientation);
                            }
                            pFace.ComputeLoopOrientation(pLoops[ii], out IwOrientationType orient,
                                                         null, false, out bool degenerate);
                        }
                        else
                        {
                            IwLoop pNewInnerLoop = pLoops[outerLoops[ii]];
                            pNewInnerLoop.FlipLoopOrientation();
                            pNewInnerLoop.SetLoopOrientation(IwOrientationType.OppositeOrientation);
                            pFace.ComputeLoopOrientation(pLoops[ii], out IwOrientationType orient,
                                                         null, false, out bool degenerate);
                        }
                    }
                    return;
                }
                // Any other combination only reports a message and leaves the loops as they are.
                IwAssert.Message("Face contains no outer loop.");
            }
        }

        /// <summary>
        /// Runs CheckFace on each face in order.
        /// </summary>
        public static void CheckFaces(IwTArray<IwFace> crpFaces, double d3DTolerance)
        {
            for (int ii = 0; ii < crpFaces.Size; ii++)
                CheckFace(crpFaces[ii], d3DTolerance);
        }

        /// <summary>
        /// Asserts when consecutive edgeuses of the loop's first loopuse leave a uv gap over
        /// 0.0000000001 whose two ends evaluate on the surface more than d3DTolerance apart. uv
        /// gaps that map to one 3D point, as across a closed seam, pass.
        /// </summary>
        public static void CheckLoop(IwSurface pSurface, IwLoop pLoop,
                                     double d3DTolerance)
        {
            pLoop.GetLoopuses(out IwLoopuse pLoopuse1, out IwLoopuse pLoopuse2);
            IwTArray<IwEdgeuse> pEdgeuses = new IwTArray<IwEdgeuse>();
            pLoopuse1.GetEdgeuses(pEdgeuses);
            for (int ii = 0; ii < pEdgeuses.Size; ii++)
            {
                int iPrevEdgeusePos = ii == 0 ? pEdgeuses.Size - 1 : ii - 1;
                IwVector2d eEndPoint1 = new IwVector2d();
                IwVector2d eEndPoint2 = new IwVector2d();
                GetEdgeUVExtremes(pEdgeuses[iPrevEdgeusePos], ref eEndPoint1, ref eEndPoint2);
                IwVector2d eStartPoint1 = new IwVector2d();
                IwVector2d eStartPoint2 = new IwVector2d();
                GetEdgeUVExtremes(pEdgeuses[ii], ref eStartPoint1, ref eStartPoint2);
                if (eEndPoint2.DistanceBetween(eStartPoint1) > 0.0000000001)
                {
                    IwVector3d vEndPoint;
                    IwVector3d vStartPoint;
                    pSurface.EvaluatePoint(eEndPoint2, out vEndPoint);
                    pSurface.EvaluatePoint(eStartPoint1, out vStartPoint);
                    if (vEndPoint.DistanceBetween(vStartPoint) > d3DTolerance)
                    {
                        IwAssert.Fails();
                    }
                }
            }
        }
        /// <summary>
        /// Returns the uv start and end of the edgeuse's trim curve, and the weights at those ends,
        /// in the edgeuse's own direction: for an OppositeOrientation use, start and end are
        /// swapped together with their weights. Asserts when the edgeuse has no trim curve.
        /// </summary>
        public static void GetEdgeUVExtremes(IwEdgeuse pEdgeuse,
                                             ref IwVector2d rStart,
                                             out double rdStartWeight, ref IwVector2d rEnd, out double rdEndWeight)
        {
            bool bFlipCurve = false;
            if (pEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                bFlipCurve = true;
            }
            IwCurve pUVCurve = pEdgeuse.UVTrimCurve;
            IwAssert.IsTrue(pUVCurve != null);
            pUVCurve.GetEndsWithWeights(out IwVector3d vStart, out IwVector3d vEnd,
                                        out rdStartWeight, out rdEndWeight);
            rStart = new IwVector2d(vStart[0], vStart[1]);
            rEnd = new IwVector2d(vEnd[0], vEnd[1]);
            if (bFlipCurve)
            {
                swap(ref rStart, ref rEnd);
                swap(ref rdStartWeight, ref rdEndWeight);
            }
        }

        /// <summary>
        /// Same as above, with the weights discarded.
        /// </summary>
        public static void GetEdgeUVExtremes(IwEdgeuse pEdgeuse, ref IwVector2d rStart,
                                             ref IwVector2d rEnd)
        {
            GetEdgeUVExtremes(pEdgeuse, ref rStart, out double ignored1, ref rEnd, out double ignored2);
        }

        /// <summary>
        /// Approximates the 3D length of a uv curve by mapping evenly spaced samples through the
        /// surface and summing chord lengths. Samples are taken at normalised fractions 0, 1/(n-1)
        /// and so on of the curve's natural interval. Example: n = 3 gives fractions 0, 0.5 and 1,
        /// and two chords.
        /// </summary>
        public static void ApproximateLengthThroughSurface(IwCurve cpUVCurve,
                                                           IwSurface pSurface,
                                                           int iNumberSamples,
                                                           out double rdApproximateLength)
        {
            // At least two samples are needed, otherwise the spacing 1/(n-1) divides by zero or
            // turns negative.
            IwAssert.IsTrue(iNumberSamples > 1);
            rdApproximateLength = 0.0;
            IwExtent1d UVCurveDomain = cpUVCurve.NaturalInterval;
            double dUVSpacing = 1.0 / (iNumberSamples - 1);
            double dUVParameter = 0.0;
            IwVector3d vUVPoint = new IwVector3d();
            cpUVCurve.EvaluatePoint(UVCurveDomain.Evaluate(dUVParameter), out vUVPoint);
            IwVector3d v3DStartPoint = new IwVector3d();
            pSurface.EvaluatePoint(new IwVector2d(vUVPoint[0], vUVPoint[1]),
                                    out v3DStartPoint);
            dUVParameter += dUVSpacing;
            for (int ii = 1; ii < iNumberSamples; ii++)
            {
                cpUVCurve.EvaluatePoint(UVCurveDomain.Evaluate(dUVParameter), out vUVPoint);
                IwVector3d v3DNextPoint = new IwVector3d();
                pSurface.EvaluatePoint(new IwVector2d(vUVPoint[0], vUVPoint[1]),
                                       out v3DNextPoint);
                rdApproximateLength += v3DStartPoint.DistanceBetween(v3DNextPoint);
                dUVParameter += dUVSpacing;
                v3DStartPoint = v3DNextPoint;
            }
        }

        /// <summary>
        /// Two-stage test. Three samples give a cheap length, and a length over ten times the
        /// tolerance means the curve is not degenerate; otherwise seven samples are used, and any
        /// length over the tolerance also clears it. Example: with tolerance 0.01, a three-sample
        /// length of 0.05 is under 0.1, so seven samples are taken, and a result of 0.008 makes the
        /// curve degenerate.
        /// </summary>
        public static void IsCurveOnSurfaceDegenerate(IwCurve cpUVCurve, IwSurface pSurface,
                                                      double d3DTolerance, out bool rbCurveisDegenerate)
        {
            ApproximateLengthThroughSurface(cpUVCurve, pSurface, 3, out double dApproximateLength);
            if (dApproximateLength > 10.0 * d3DTolerance)
            {
                rbCurveisDegenerate = false;
                return;
            }
            ApproximateLengthThroughSurface(cpUVCurve, pSurface, 7, out dApproximateLength);
            if (dApproximateLength > d3DTolerance) // conservative, for faster execution
            {
                rbCurveisDegenerate = false;
                return;
            }
            rbCurveisDegenerate = true;
            return;
        }

        /// <summary>
        /// Checks u, then v, for a trim whose two ends share that coordinate within 0.000001. The
        /// shared value is taken as their average, and the curve counts as degenerate when
        /// isDegenerate confirms it lies along that line. The outputs keep the last candidate
        /// tested, even when false is returned.
        /// </summary>
        static bool getDegenerateData(IwCurve pCurve, out IwSrfParamType rWhichSide, out double rdLocationAcrossSurface)
        {
            rWhichSide = IwSrfParamType.UDirection;
            rdLocationAcrossSurface = 0;
            double dTolerance = 0.000001;
            IwVector3d vStart, vEnd;
            pCurve.GetEndsWithWeights(out vStart, out vEnd, out double dStartWeight, out double dEndWeight);
            for (int ii = 0; ii < 2; ii++)
            {
                if (Math.Abs(vStart[ii] - vEnd[ii]) < dTolerance)
                {
                    rWhichSide = (ii == 0 ? IwSrfParamType.UDirection : IwSrfParamType.VDirection);
                    rdLocationAcrossSurface = (vStart[ii] + vEnd[ii]) / 2.0;
                    if (isDegenerate(pCurve, rWhichSide, rdLocationAcrossSurface, dTolerance))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For a B-spline curve, every control point's chosen coordinate must lie within dTolerance
        /// of the location. A line passes when its ends match in x or in y, whatever the side. Any
        /// other curve type returns true.
        /// </summary>
        static bool isDegenerate(IwCurve pCurve, IwSrfParamType whichSide, double locationAcrossSurface, double dTolerance)
        {
            if (pCurve is IwBSplineCurve)
            {
                IwBSplineCurve copy = pCurve as IwBSplineCurve;
                IwTArray<IwVector3d> controlPoints = new IwTArray<IwVector3d>();
                IwTArray<int> knotMults = new IwTArray<int>();
                IwTArray<double> knots = new IwTArray<double>();
                IwTArray<double> weights = new IwTArray<double>();
                copy.GetCanonical(out int degree, out int controlPointCount, controlPoints, out IwBSplineCurveForm form,
                                  knotMults, knots, out IwKnotType knotType, weights);
                int whichParameter = whichSide == IwSrfParamType.UDirection ? 0 : 1;
                for (int ii = 0; ii < controlPoints.Size; ii++)
                {
                    if (Math.Abs(controlPoints[ii][whichParameter] - locationAcrossSurface) > dTolerance)
                        return false;
                }
            }
            else if (pCurve is IwLine)
            {
                pCurve.GetEnds(out IwVector3d first, out IwVector3d last);
                return IwMath.AreSame(first.x, last.x, dTolerance) || 
                       IwMath.AreSame(first.y, last.y, dTolerance);
            }
            return true;
        }

        /// <summary>
        /// True when the trim lies along a constant u or v line within a thousandth of the domain
        /// length from either end of that direction, and the surface is closed in that direction,
        /// so the trim lies on the seam. Example: u in [0, 2] gives a margin of 0.002.
        /// </summary>
        static bool getTrimIsOnLine(IwCurve pCurve, IwSurface pSurface, out IwSrfParamType rWhichSide, out double rdLocationAcrossSurface)
        {
            rWhichSide = IwSrfParamType.UDirection;
            rdLocationAcrossSurface = 0;
            if (!getDegenerateData(pCurve, out rWhichSide, out rdLocationAcrossSurface))
                return false;
            int i = rWhichSide == IwSrfParamType.UDirection ? 0 : 1;
            IwExtent2d surfaceBox = pSurface.NaturalUVDomain;
            bool surfIsClosed = pSurface.IsClosed(surfaceBox, rWhichSide) ? true : false;
            IwExtent1d surfaceSizeInDirection = new IwExtent1d(surfaceBox.Min[i], surfaceBox.Max[i]);
            double dSmallMovement = surfaceSizeInDirection.Length / 1000.0;
            if (surfIsClosed)
            {
                if (Math.Abs(rdLocationAcrossSurface - surfaceSizeInDirection.Min) < dSmallMovement ||
                    Math.Abs(rdLocationAcrossSurface - surfaceSizeInDirection.Max) < dSmallMovement)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies each loop's curves that are not degenerate on the surface into the output arrays
        /// and records how many each loop kept; crCurveLoops gives the curve count per loop, in
        /// order. Degenerate curves are disposed and their slots in cpUVCurves set to null, and a
        /// loop left with no curves asserts. Example: counts [3, 2] with curve 1 degenerate give
        /// counts [2, 2].
        /// </summary>
        public static void CopyNonDegenerate(IwTArray<int> crCurveLoops,
                                      IwTArray<IwCurve> cpUVCurves,
                                      IwTArray<IwOrientationType> crCurveOrientations,
                                      IwSurface pSurface,
                                      double d3DTolerance,
                                      IwTArray<int> loop_curve_counts,
                                      IwTArray<IwCurve> uv_curves,
                                      IwTArray<IwOrientationType> curve_orientations)
        {
            int index = 0;
            for (int ii = 0; ii < crCurveLoops.Size; ii++)
            {
                int start_size = uv_curves.Size;
                int end = index + crCurveLoops[ii];
                for (int jj = index; jj < end; ++jj)
                {
                    bool bIsDegenerate;
                    IsCurveOnSurfaceDegenerate(cpUVCurves[jj], pSurface, d3DTolerance, out bIsDegenerate);
                    if (bIsDegenerate == false)
                    {
                        uv_curves.Add(cpUVCurves[jj]);
                        curve_orientations.Add(crCurveOrientations[jj]);
                    }
                    else
                    {
                        cpUVCurves[jj].Dispose();
                        cpUVCurves[jj] = null;
                    }
                }
                if (start_size == uv_curves.Size)
                    IwAssert.Fails();
                loop_curve_counts.Add(uv_curves.Size - start_size);
                index = end;
            }
        }

        /// <summary>
        /// Reverses any loop whose orientation breaks the rule that loop 0 is not
        /// OppositeOrientation and later loops are not SameOrientation. A loop is reversed by
        /// reversing the order of its curves and orientations and toggling each orientation, so the
        /// same curves are traversed backwards.
        /// </summary>
        public static void OrientUVLoops(IwTArray<int> loop_curve_counts,
                                         IwTArray<IwCurve> uv_curves,
                                         IwTArray<IwOrientationType> curve_orientations)
        {
            // Currently assumes that the first loop is the outer trimming loop, which is probably OK.
            int index = 0;
            for (int ii = 0; ii < loop_curve_counts.Size; ii++)
            {
                int end = index + loop_curve_counts[ii];
                ComputeLoopOrientation(uv_curves, curve_orientations, index, end, out IwOrientationType orient);

                if ((ii == 0 && orient == IwOrientationType.OppositeOrientation) ||
                    (ii > 0 && orient == IwOrientationType.SameOrientation))
                {
                    reverse(uv_curves, index, end);
                    reverse(curve_orientations, index, end);
                    for (int jj = index; jj < end; ++jj)
                    {
                        if (curve_orientations[jj] == IwOrientationType.SameOrientation)
                            curve_orientations[jj] = IwOrientationType.OppositeOrientation;
                        else
                            curve_orientations[jj] = IwOrientationType.SameOrientation;
                    }
                }
                index = end;
            }
        }

        /// <summary>
        /// Finds the first seam-lying trim and left-rotates the edgeuse list to one past the last
        /// non-seam trim seen up to the stopping point. It reports true, with no rotation, when no
        /// trim lies on a seam or every trim does. Example: [N, S, N, N] stops at index 1 with
        /// position 0 and rotates by 1 to [S, N, N, N]; [S, N, N] stops at index 1 with position 1
        /// and rotates by 2.
        /// </summary>
        public static void EnsureLastEdgeuseUVCorrect(IwSurface pSurface,
                                                      IwTArray<IwEdgeuse> rpEdgeuses,
                                                      out bool rbAllEdgeusesCorrect)
        {
            // This utility function checks whether the last edge use must be rotated by one edgeuse in the list.
            rbAllEdgeusesCorrect = false;
            int position = rpEdgeuses.Size;
            bool falseFound = false;
            for (int ii = 0; ii < rpEdgeuses.Size; ii++)
            {
                IwCurve pUVCurve = rpEdgeuses[ii].UVTrimCurve;
                if (getTrimIsOnLine(pUVCurve, pSurface, out IwSrfParamType whichSide, out double locationAcrossSurface))
                {
                    falseFound = true;
                }
                else
                {
                    position = ii;
                }
                if (falseFound && position < rpEdgeuses.Size)
                {
                    break;
                }
            }
            if (falseFound == false)
            {
                rbAllEdgeusesCorrect = true;
                return;
            }
            if (position == rpEdgeuses.Size)
            {
                // every edge-use was false, so we can't detect the seam value
                rbAllEdgeusesCorrect = true;
                return;
            }
            left_rotate(rpEdgeuses, position + 1 < rpEdgeuses.Size ? position + 1 : 0);
        }

        /// <summary>
        /// Reflects the chosen coordinate of every control point within [low, high] by x' = high -
        /// (x - low). For a rational curve it then divides each point by its weight, writes the
        /// data back with SetCanonical and converts the curve to 2D. Example: low 0 and high 1 send
        /// 0 to 1 and 0.2 to 0.8.
        /// </summary>
        public static void MirrorCurve(IwBSplineCurve curve, IwSrfParamType side, double low, double high, double tolerance)
        {
            int whichSide = side == IwSrfParamType.UDirection ? 0 : 1;

            IwTArray<IwVector3d> controlPoints = new IwTArray<IwVector3d>();
            IwTArray<int> pKnotMults = new IwTArray<int>();
            IwTArray<double> pReducedKnots = new IwTArray<double>();
            IwTArray<double> controlWeights = new IwTArray<double>();
            curve.GetCanonical(out int degree, out int controlPointCount, controlPoints, out IwBSplineCurveForm eForm,
                               pKnotMults, pReducedKnots, out IwKnotType eKnotType, controlWeights);
            for (int ii = 0; ii < controlPoints.Size; ii++)
            {
                controlPoints.DataArray[ii][whichSide] = high - (controlPoints[ii][whichSide] - low);
                if (ii < controlWeights.Size)
                {
                    controlPoints[ii] = controlPoints[ii] / controlWeights[ii];
                }
            }
            curve.SetCanonical(degree, controlPointCount, controlPoints, eForm, pKnotMults,
                               pReducedKnots, eKnotType,
                               controlWeights.Size > 0 ? controlWeights : null, null);
            curve.ConvertTo2D();
        }

        static double getMin(double a, double b)
        {
            return a < b ? a : b;
        }

        static void swap<T0>(ref T0 a, ref T0 b)
        {
            T0 temp = a; a = b; b = temp;
        }

        /// <summary>
        /// Reverses the elements in [piBegin, piEnd) in place by swapping from both ends inward; an
        /// empty or one-element range is left alone.
        /// </summary>
        static void reverse(IwTArray<IwEdgeuse> crArray, int piBegin, int piEnd)
        {
            while (piBegin < piEnd)
                swap(ref crArray.DataArray[piBegin++], ref crArray.DataArray[--piEnd]);
        }
        /// <summary>
        /// The same in-place reversal for curve arrays, used by OrientUVLoops.
        /// </summary>
        static void reverse(IwTArray<IwCurve> crArray, int piBegin, int piEnd)
        {
            while (piBegin < piEnd)
                swap(ref crArray.DataArray[piBegin++], ref crArray.DataArray[--piEnd]);
        }
        /// <summary>
        /// The same in-place reversal for orientation arrays, used alongside the curve reversal so
        /// each curve keeps its own orientation.
        /// </summary>
        static void reverse(IwTArray<IwOrientationType> crArray, int piBegin, int piEnd)
        {
            while (piBegin < piEnd)
                swap(ref crArray.DataArray[piBegin++], ref crArray.DataArray[--piEnd]);
        }

        /// <summary>
        /// Rotates the list left by position using three reversals: the whole list, then the first
        /// Size - position elements, then the rest. Example: [a, b, c, d] with position 1 becomes
        /// [d, c, b, a], then [b, c, d, a]. position must be below Size.
        /// </summary>
        static void left_rotate(IwTArray<IwEdgeuse> crpEdgeuses, int position)
        {
            IwAssert.IsTrue(position < crpEdgeuses.Size);
            reverse(crpEdgeuses, 0, crpEdgeuses.Size);
            reverse(crpEdgeuses, 0, crpEdgeuses.Size - position);
            reverse(crpEdgeuses, crpEdgeuses.Size - position, crpEdgeuses.Size);

            return;
        }
    }
}
