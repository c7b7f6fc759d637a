using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// An IwBrep is a boundary representation model that represents a 3D solid shape. 
    /// Most commonly an IwBrep is represented as a faceted model which means that the 
    /// surface of the 3D model comprises flat planar polygon faces. A stereolithography (STL) 
    /// model is one typical example of a faceted model. If the model was created 
    /// from a NURB model then the NURB surfaces have been faceted to generate the surface 
    /// of the model (this occurs during tessellation).
    /// </summary>
    /// <remarks>IwBrep objects are derived from IwTopology objects which are also referred to 
    /// as B-rep objects amongst other commonly used sought of itterchangeable names. 
    /// A topology object is a higher level construct that contains all the information that 
    /// describes a 3D solid model, its surfaces, curves and points. It also contains the 
    /// information needed to describe how a collection of surfaces, edges on those surfaces, 
    /// and points combine to form the perimeter boundaries of a face, loop, shell, region 
    /// and the whole 3D solid itself.</remarks>
    public partial class IwBrep : IwTopology, System.Runtime.Serialization.ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Mate Lamina Edge to Surface oreferms the operation of modifying a lamina edge attached
        /// to a face to use a different surface with the end result of the edge mating (at least within tolerance) with the surface.
        /// This operation can only be applied between faces as laminar edges. Make sure that EntityEditingLevel is set to
        /// StatePreparing when you invoke this function.
        /// </summary>
        /// <param name="pLaminaEdgeToModify">Lamina edge to modify in order that it shares the same surface.</param>
        /// <param name="crMatingSurface">Surface that will be the new mating surface that this lamina edge has to join to.</param>
        /// <param name="dSurfaceExtensionFactor">Surface Extension factor.</param>
        /// <param name="dUVCurveExtensionFactor">UVCurve Extension factor.</param>
        public void MateLaminaEdgeToSurface(IwEdge pLaminaEdgeToModify, IwSurface crMatingSurface,
            double dSurfaceExtensionFactor, double dUVCurveExtensionFactor)
        {
            // Only a lamina edge can be mated, and its two neighbouring edges must each be either
            // lamina or a seam on this face's surface, because both get extended and re-trimmed
            // below.
            if (!pLaminaEdgeToModify.IsLamina()) IwAssert.Fails();

            // P is for Primary
            IwEdgeuse peu = pLaminaEdgeToModify.PrimaryEdgeuse;
            IwFace pFace = peu.Face;
            IwAssert.NotNull(pFace);
            // Listeners are told before any edit. Note that the early return below, taken when the
            // edge already touches the surface, leaves without a matching post-edit notice.
            pFace.Notify(IwNotifyOperation.PreEditNotification, null, null);

            IwSurface pFaceSurface = pFace.Surface;
            IwEdgeuse CCpEdgeuse = peu.CCWEdgeuse; // CounterClockwise
            if (!CCpEdgeuse.Edge.IsLamina() && !CCpEdgeuse.Edge.IsSeam(pFaceSurface, false)) IwAssert.Fails();
            IwEdgeuse CWpEdgeuse = peu.CWEdgeuse; // Clockwise
            if (!CWpEdgeuse.Edge.IsLamina() && !CWpEdgeuse.Edge.IsSeam(pFaceSurface, false)) IwAssert.Fails();

            IwSurface pMateSurface;
            // The mating surface is copied so that enlarging a plane's domain never changes the
            // caller's surface.
            crMatingSurface.Copy(out pMateSurface);
            IwBSPlane pMatePlane = pMateSurface as IwBSPlane;
            if (pMatePlane != null)
            {
                // make the mating surface large enough, because the default
                // constrained plane is too small
                IwExtent2d surfaceExt = pMatePlane.STEPUVDomain;
                // Each side grows by its own diagonal component times the factor. For example, a 4
                // x 2 domain with factor 0.5 expands by 2 in u and 1 in v.
                surfaceExt.ExpandAbsolute(surfaceExt.DiagonalVector.x * dSurfaceExtensionFactor,
                    surfaceExt.DiagonalVector.y * dSurfaceExtensionFactor);
                pMatePlane.AdjustSTEPUVDomain(surfaceExt);
            }

            // now extend the curve so the pFace surface will definitely intersect the extended pMateSurface
            IwCurve laminarCurve = pLaminaEdgeToModify.Curve;
            // This interval is in the curve's natural parameters, so Evaluate(fraction) maps 0..1
            // onto it directly.
            IwExtent1d laminarIntervalToExtend = pLaminaEdgeToModify.Interval;
            IwSolutionArray aTemp = IwSolutionArray.RecycleSolution();
            double dMaxDistance = 0;
            try
            {
                // note that the interval should be in the natural interval of the curve, not the IwEdge.
                for (int ii = 0; ii <= 20; ii++)
                {
                    IwVector3d pt = new IwVector3d();
                    // calulate value to evaluate curve at. laminarIntervalToExtend is in natural coordinates
                    double curveValue = laminarIntervalToExtend.Evaluate(ii / 20.0);
                    laminarCurve.EvaluatePoint(curveValue, out pt);
                    pMateSurface.GlobalPointSolve(pMateSurface.NaturalUVDomain, IwSolverOperationType.Minimize,
                        pt, 1e-06, null, IwSolutionRequestedType.All, aTemp);
                    if (aTemp[0].m_vStart.m_dSolutionValue > dMaxDistance)
                        dMaxDistance = aTemp[0].m_vStart.m_dSolutionValue;
                }

                // If every sample already lies on the mating surface, nothing is changed.
                if (dMaxDistance < 1e-12)
                    return;    // the lamina edge touches the surface already. No need to mate the edge.
            }
            finally
            {
                // The solution array is recycled here; the curve intersections further down
                // take a fresh one.
                IwSolutionArray.RecycleSolution(aTemp);
            }
            aTemp = IwSolutionArray.RecycleSolution();

            IwSurface pExtendedSurface = null;
            IwBSplineSurface pOldBSplineSurface = pFaceSurface as IwBSplineSurface;
            IwExtent2d extendedSurfaceUVDomain = new IwExtent2d();
            if (pOldBSplineSurface != null)
            {
                IwBSplineSurface pExtendedBSS;
                // The extension distance scales with how far the edge is from the mating surface.
                // For example, a gap of 2 with factor 1.5 extends by 3.
                pOldBSplineSurface.CreateExtendedSurface(dMaxDistance * dSurfaceExtensionFactor,
                    IwContinuityType.GeometricContinuity1Ruled, out pExtendedBSS);
                IwAssert.NotNull(pExtendedBSS);
                extendedSurfaceUVDomain = pExtendedBSS.NaturalUVDomain;
                pExtendedSurface = pExtendedBSS;
            }
            else
            {
                // Only B-spline and offset faces can be extended. Any other surface type asserts.
                IwOffsetSurface pOldOffsetSurface = pFaceSurface as IwOffsetSurface;
                if (pOldOffsetSurface != null)
                {
                    IwSurface pTempOffsetSurface;
                    pOldOffsetSurface.Copy(out pTempOffsetSurface);
                    IwAssert.NotNull(pTempOffsetSurface);
                    IwOffsetSurface pNewOffsetSurface = pTempOffsetSurface as IwOffsetSurface;
                    pNewOffsetSurface.SetAllowExtension(true);
                    extendedSurfaceUVDomain = pNewOffsetSurface.NaturalUVDomain;
                    // An offset surface's domain grows by its full diagonal. For example, u 0..4
                    // and v 0..2 expand by 4 and 2.
                    extendedSurfaceUVDomain.ExpandAbsolute(extendedSurfaceUVDomain.DiagonalVector.x,
                        extendedSurfaceUVDomain.DiagonalVector.y);
                    pExtendedSurface = pNewOffsetSurface;
                }
                else
                {
                    IwAssert.Fails();
                }
            }

            IwCurve CCpTrimCurve = CCpEdgeuse.UVTrimCurve;
            if (CCpTrimCurve == null)
                CCpEdgeuse.CreateUVTrimCurve(out dMaxDistance, out CCpTrimCurve);
            else
            {
                // Existing trim curves are copied so that extending and trimming them leaves the
                // edgeuses' own curves untouched until they are reassigned.
                CCpTrimCurve.Copy(out IwCurve CCpTrimCopy);
                CCpTrimCurve = (IwBSplineCurve)CCpTrimCopy;
            }
            IwCurve CWpTrimCurve = CWpEdgeuse.UVTrimCurve;
            if (CWpTrimCurve == null)
                CWpEdgeuse.CreateUVTrimCurve(out dMaxDistance, out CWpTrimCurve);
            else
            {
                CWpTrimCurve.Copy(out IwCurve CWpTrimCopy);
                CWpTrimCurve = (IwBSplineCurve)CWpTrimCopy;
            }

            // Note that if the orientation of the edgeuse is
            // opposite to that of the curve, extend the front
            // of the curve.
            double dExtensionFactor = 10.0;
            IwExtent1d CCpCurveExt = CCpTrimCurve.NaturalInterval;
            // The CCW neighbour is extended at its start, or at its end when its orientation is
            // opposite.
            double extendValue = CCpCurveExt.Min - dExtensionFactor * CCpCurveExt.Length;
            if (CCpEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
                extendValue = CCpCurveExt.Max + dExtensionFactor * CCpCurveExt.Length;
            CCpTrimCurve.CreateExtendedCurve(extendValue, IwContinuityType.GeometricContinuity1, out IwBSplineCurve pExtCCpTrimCurve, false);
            pExtCCpTrimCurve.RemoveExtraKnots(1e-08);

            IwExtent1d CWpCurveExt = CWpTrimCurve.NaturalInterval;
            // The CW neighbour is mirrored: it is extended at its end, or at its start when
            // opposite.
            extendValue = CWpCurveExt.Max + dExtensionFactor * CWpCurveExt.Length;
            if (CWpEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
                extendValue = CWpCurveExt.Min - dExtensionFactor * CWpCurveExt.Length;
            CWpTrimCurve.CreateExtendedCurve(extendValue, IwContinuityType.GeometricContinuity1, out IwBSplineCurve pExtCWpTrimCurve, false);
            pExtCWpTrimCurve.RemoveExtraKnots(1e-08);

            // get the curve intersections between the extended lines in UV space and the extended surface
            double dAngularTolernace = 0.17453292519943295; // try to make the intersection angle more tool friendly               
            IwTArray<IwCurve> A3DIX = new IwTArray<IwCurve>(), A2DIX2 = new IwTArray<IwCurve>(), A2DIX1 = new IwTArray<IwCurve>();
            bool[] abUVCurvesGenerated = new bool[2] { true, true };            
            // The intersection works at a quarter of the brep tolerance.
            double average3dTolerance = Tolerance / 4;

            pExtendedSurface.GlobalSurfaceIntersect(extendedSurfaceUVDomain, pMateSurface, pMateSurface.NaturalUVDomain,
                abUVCurvesGenerated, average3dTolerance, dAngularTolernace, A3DIX, A2DIX1, A2DIX2, null, null);

            IwSolution newCCpOffsetCurveStart = new IwSolution();
            IwSolution newCWpOffsetCurveStart = new IwSolution();
            IwCurve offsetIntersectionCurve = null;
            IwBSplineCurve offsetIntersectionUVCurve = null;

            // This looks for the first intersection UV curve that crosses both extended
            // neighbours. Its 3D twin at the same index in A3DIX becomes the new edge curve.
            for (int ii = 0; ii < A2DIX1.Size; ii++)
            {
                IwCurve UV2 = A2DIX1[ii];

                pExtCCpTrimCurve.GlobalCurveIntersect(pExtCCpTrimCurve.NaturalInterval, UV2,
                    UV2.NaturalInterval, average3dTolerance, aTemp);

                if (aTemp.Size == 0)
                    continue;

                // Which end of the solution list is used depends on the edgeuse orientation. The
                // CW neighbour mirrors this rule.
                if (CCpEdgeuse.Orientation == IwOrientationType.SameOrientation)
                    newCCpOffsetCurveStart = aTemp[0];
                else
                    newCCpOffsetCurveStart = aTemp[aTemp.Size - 1];

                pExtCWpTrimCurve.GlobalCurveIntersect(pExtCWpTrimCurve.NaturalInterval, UV2,
                     UV2.NaturalInterval, average3dTolerance, aTemp);

                if (aTemp.Size == 0)
                    continue;

                if (CWpEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
                    newCWpOffsetCurveStart = aTemp[0];
                else
                    newCWpOffsetCurveStart = aTemp[aTemp.Size - 1];

                offsetIntersectionCurve = A3DIX[ii];
                // Entries are removed at ii only because the loop breaks right after, so the
                // shifted indices are never read.
                A3DIX.RemoveAt(ii, 1);
                offsetIntersectionUVCurve = (IwBSplineCurve)UV2;
                IwAssert.NotNull(offsetIntersectionUVCurve);
                A2DIX1.RemoveAt(ii, 1);

                break;
            }
            IwSolutionArray.RecycleSolution(aTemp);

            // If no intersection curve meets both neighbours, the operation asserts.
            if (offsetIntersectionCurve == null)
            {
                IwVertex pOneVertex = peu.Edge.StartVertex;
                IwVector3d P1 = pOneVertex.Point;
                IwVector3d P2 = peu.Edge.GetOtherVertex(pOneVertex).Point;
                IwAssert.Fails();
            }
            double t2 = newCCpOffsetCurveStart.m_vStart[0];
            IwExtent1d pExtCCpTrimInt = pExtCCpTrimCurve.NaturalInterval;
            // Each extended neighbour keeps the part between its far end and the new crossing
            // parameter t2.
            if (CCpEdgeuse.Orientation == IwOrientationType.SameOrientation)
                pExtCCpTrimInt.SetMinMax(t2, pExtCCpTrimInt.Max);
            else
                pExtCCpTrimInt.SetMinMax(pExtCCpTrimInt.Min, t2);

            // A failed trim propagates before the face's surface or any edge has been replaced. Only
            // the pre-edit notice has gone out.
            try
            {
                pExtCCpTrimCurve.Trim(ref pExtCCpTrimInt);
            }
            catch (Exception)
            {
                throw;
            }

            t2 = newCWpOffsetCurveStart.m_vStart[0];
            IwExtent1d pExtCWpTrimInt = pExtCWpTrimCurve.NaturalInterval;
            if (CWpEdgeuse.Orientation == IwOrientationType.SameOrientation)
                pExtCWpTrimInt.SetMinMax(pExtCWpTrimInt.Min, t2);
            else
                pExtCWpTrimInt.SetMinMax(t2, pExtCWpTrimInt.Max);

            try
            {
                pExtCWpTrimCurve.Trim(ref pExtCWpTrimInt);
            }
            catch(Exception)
            {
                throw;
            }

            // Index 1 of each solution is the parameter on the intersection curve. The new edge
            // spans between the two crossings, whatever their order.
            IwExtent1d offsetIntersectionCurveDomain = new IwExtent1d(newCCpOffsetCurveStart.m_vStart[1]);
            offsetIntersectionCurveDomain.AddValue(newCWpOffsetCurveStart.m_vStart[1]);

            IwOrientationType newOffsetCurveSense = IwOrientationType.SameOrientation;
            // The curve runs CW-to-CCW when the CCW crossing has the larger parameter. Otherwise
            // the edge is marked opposite.
            if (newCCpOffsetCurveStart.m_vStart[1] < newCWpOffsetCurveStart.m_vStart[1])
                newOffsetCurveSense = IwOrientationType.OppositeOrientation;

            offsetIntersectionCurve.Trim(ref offsetIntersectionCurveDomain);
            // The same domain trims both the 3D curve and the UV curve, so the pair is treated as
            // sharing one parameterisation.
            offsetIntersectionUVCurve.Trim(ref offsetIntersectionCurveDomain);

            // Now need to extend the surface to enclose extended loop.
            IwExtent3d boundingBox = new IwExtent3d();
            boundingBox.Init();
            IwExtent3d tempBoundingBox = new IwExtent3d();
            // No need to check clockwise and opposite ccw curves because end points of those curves are shared by both curves.
            pExtCWpTrimCurve.CalculateBoundingBox(pExtCWpTrimInt, ref tempBoundingBox);
            boundingBox.Union(tempBoundingBox, ref boundingBox);
            pExtCCpTrimCurve.CalculateBoundingBox(pExtCCpTrimInt, ref tempBoundingBox);
            boundingBox.Union(tempBoundingBox, ref boundingBox);
            offsetIntersectionUVCurve.CalculateBoundingBox(offsetIntersectionCurveDomain, ref tempBoundingBox);
            boundingBox.Union(tempBoundingBox, ref boundingBox);

            IwExtent2d pOldSurfaceDomain = pFaceSurface.NaturalUVDomain;
            IwExtent2d pNewSurfaceUVDomain = new IwExtent2d(boundingBox);
            // If the new loop leaves the surface's natural domain, the extended surface is trimmed
            // to the union and swapped in. Otherwise only the face domain is widened when needed.
            if (!pNewSurfaceUVDomain.IsContainedBy(pOldSurfaceDomain))
            {
                pNewSurfaceUVDomain.Union(pOldSurfaceDomain, ref pNewSurfaceUVDomain);
                pExtendedSurface.TrimWithDomain(pNewSurfaceUVDomain);
                ReplaceSurface(pFace, pExtendedSurface, false, null, false, true, true);
            }
            else if (!pNewSurfaceUVDomain.IsContainedBy(pFace.UVDomain))
            {
                pFace.UVDomain = pOldSurfaceDomain;
            }

            // connect everything up.

            if (laminarCurve.Owner == pLaminaEdgeToModify)
                laminarCurve.Dispose();
            else
            {
                IwCEdge cEdge = (IwCEdge)laminarCurve.Owner;
                IwAssert.NotNull(cEdge);
                cEdge.RemoveEdge(pLaminaEdgeToModify);
            }

            pLaminaEdgeToModify.Curve = offsetIntersectionCurve;
            offsetIntersectionCurve.SetOwner(pLaminaEdgeToModify);
            pLaminaEdgeToModify.Interval = offsetIntersectionCurveDomain;

            IwEdgeuse pPrimary = pLaminaEdgeToModify.PrimaryEdgeuse;
            pPrimary.SetUVTrimCurve(offsetIntersectionUVCurve, pLaminaEdgeToModify.Tolerance);

            pLaminaEdgeToModify.SetOrientation(newOffsetCurveSense);

            // Both vertices are moved onto the new curve's ends: parameter 0 of the primary
            // edgeuse and parameter 1 through its mate.
            IwVertex pTheVertex = pPrimary.Vertexuse.Vertex;
            IwStatus sss = pPrimary.NormalizedEvaluate(0, false, out IwVector3d theVector);
            pTheVertex.Point = theVector;
            pTheVertex = pPrimary.Mate.Vertexuse.Vertex;
            sss = pPrimary.NormalizedEvaluate(1, false, out theVector);
            pTheVertex.Point = theVector;

            // Now regenerate the coincident part of UVCurves.
            if (CCpCurveExt.ContainsValue(pExtCCpTrimInt.Min) && CCpCurveExt.ContainsValue(pExtCCpTrimInt.Max))
            {
                // No need to generate extended curves.
                CCpEdgeuse.Edge.Interval = pExtCCpTrimInt;
                IwCurve CCpUVTrim = CCpEdgeuse.UVTrimCurve;
                if (CCpUVTrim == null)
                {
                    CCpEdgeuse.CreateUVTrimCurve(out dMaxDistance, out CCpUVTrim);
                    CCpEdgeuse.SetUVTrimCurve(CCpUVTrim, dMaxDistance);
                }
                CCpUVTrim.Trim(ref pExtCCpTrimInt);
            }
            else
            {
                IwEdge pEdge = CCpEdgeuse.Edge;
                pExtendedSurface.LiftCurve(pFace.UVDomain, pExtCCpTrimCurve, pExtCCpTrimCurve.NaturalInterval,
                    pEdge.Tolerance / 4, out double dAverageError, out IwCurve PSplitElem3DCurve, true);
                // A shared curve owned by a composite edge is released from that composite before
                // the edge takes its own lifted curve.
                if (pEdge.Curve.Owner != pEdge)
                {
                    IwCEdge pOwnerCEdge = (IwCEdge)pEdge.Curve.Owner;
                    IwAssert.NotNull(pOwnerCEdge);
                    pOwnerCEdge.RemoveEdge(pEdge);
                }

                pEdge.Curve = PSplitElem3DCurve;
                PSplitElem3DCurve.SetOwner(pEdge);
                pEdge.Interval = PSplitElem3DCurve.NaturalInterval;
                CCpEdgeuse.SetUVTrimCurve(pExtCCpTrimCurve, dAverageError);
            }

            if (CWpCurveExt.ContainsValue(pExtCWpTrimInt.Min) && CWpCurveExt.ContainsValue(pExtCWpTrimInt.Max))
            {
                CWpEdgeuse.Edge.Interval = pExtCWpTrimInt;
                IwCurve CWpUVTrim = CWpEdgeuse.UVTrimCurve;
                if (CWpUVTrim == null)
                {
                    CWpEdgeuse.CreateUVTrimCurve(out dMaxDistance, out CWpUVTrim);
                    CWpEdgeuse.SetUVTrimCurve(CWpUVTrim, dMaxDistance);
                }
                CWpUVTrim.Trim(ref pExtCWpTrimInt);
            }
            else
            {
                IwEdge pEdge = CWpEdgeuse.Edge;
                pExtendedSurface.LiftCurve(pFace.UVDomain, pExtCWpTrimCurve, pExtCWpTrimCurve.NaturalInterval,
                    pEdge.Tolerance / 4, out double dAverageError, out IwCurve splitCurve, true);
                if (pEdge.Curve.Owner != pEdge)
                {
                    IwCEdge pOwnerCEdge = (IwCEdge)pEdge.Curve.Owner;
                    IwAssert.NotNull(pOwnerCEdge);
                    pOwnerCEdge.RemoveEdge(pEdge);
                }

                pEdge.Curve = splitCurve;
                splitCurve.SetOwner(pEdge);
                pEdge.Interval = splitCurve.NaturalInterval;
                CWpEdgeuse.SetUVTrimCurve(pExtCWpTrimCurve, dAverageError);
            }
        }

        /// <summary>
        /// Merge curves on surface enables you to merge a set of curves on a specific surface surface.
        /// Please note that all the 3d curves must be coincident with the surface and should have a corresponding optional UV curve
        /// that is in the UV space of the surface. You can pass in null for the UV curves in which case they will be calculated.
        /// WARNING: Make sure to supply UV curves for best results and performance, at least for closed seam curves.
        /// If UV curves are not supplied in case of closed seam curves, then the 3d curves are averaged for their seam curve counterpart
        /// and none of the relations to vertices are checked for during a seam curve line up. Improper results may occur in said case.
        /// </summary>
        /// <remarks> Make sure to call Curve.Orient on curves shared amongst multiple surfaces, because the faces
        /// do not have to share the same orientation of the edges being merged. Both Faces are assumed to be in their
        /// final and correct Orientation with respect to their Edges and not with respect to other supplied Curves.
        /// </remarks>
        public void MergeCurvesOnSurface(IwSurface crSurface,
                                         double d3DTolerance,
                                         IwTArray<IwCurve> cr3DCurves,
                                         IwTArray<IwCurve> cpOptUVCurves,
                                         IwTArray<IwFace> rNewFaces,
                                         IwTArray<IwEdge> rEdges,
                                         bool bUseProjection,
                                         bool bMergeSeamCurves,
                                         bool bSingleDirectionSeam = false)
        {
            // Editing and composite creation must both be enabled. The surface must belong to a
            // face of this brep.
            if (!EditingEnabled || !MakeComposites)
                IwAssert.Fails();

            IwAssert.IsTrue(crSurface.SurfaceOwner is IwFace);

            rNewFaces.ReSet();
            rEdges.ReSet();

            IwTArray<IwFace> NewEdges = new IwTArray<IwFace>(16);

            IwSurface pCheckedInSurface;
            // Classification works against this copy, not against the face's live surface.
            crSurface.Copy(out pCheckedInSurface);

            for (int iter = 0; iter < cr3DCurves.Size; iter++)
            {
                // iterate over each curve passed in ... make sure that it is the same curve and has the same topology.
                IwFace pProcessFace = (IwFace)crSurface.SurfaceOwner;
                IwAssert.IsTrue(pProcessFace.Brep == this);

                IwCurve pCurrent3DCurve = cr3DCurves[iter];
                // Curves no longer than the tolerance are skipped. Their length is estimated from
                // 10 samples.
                if (pCurrent3DCurve.ApproximateLength(pCurrent3DCurve.NaturalInterval, 10) <= d3DTolerance)
                    continue;     // ignore < d3DTolerance length curves.

                IwCurve pCurrentUVCurve = null;
                if (cpOptUVCurves != null)
                {
                    // A null UV curve is allowed, and classification then has to compute one.
                    pCurrentUVCurve = cpOptUVCurves[iter];  // can be null
                }

                IwCurveClass TheClass = new IwCurveClass(pCurrent3DCurve, pCurrent3DCurve.NaturalInterval, pCurrentUVCurve, d3DTolerance);

                TheClass.SetIsClosedSeamCurve(bMergeSeamCurves);

                // When bSingleDirectionSeam is set, only one half of a seam is classified.
                bool bothHalvesOfSeam = true;
                if (bSingleDirectionSeam == true)
                    bothHalvesOfSeam = false;

                pProcessFace.CurveOnClassify(bothHalvesOfSeam, TheClass, bUseProjection, pCheckedInSurface); // Assumes that the whole curve lies on the loop and not just parts.

                for (int ii = 0; ii < TheClass.Size; ii++)
                {
                    IwIntervalPosition position = IwIntervalPosition.Start;
                    // Intervals that may coincide with their neighbours are squeezed at the
                    // reported end before merging.
                    if (TheClass.AreCoincidentMaybe(TheClass, ii, out position))
                    {
                        TheClass.SqueezeInterval(ii, position, false);
                    }
                }

                TheClass.TestForPartialCoincidentEdges(TheClass, out double minDot, out IwCurve sharedCurve);

                // A negative minimum dot product means a partly coincident edge runs against the
                // curve, and this asserts.
                if (minDot < 0.0)
                    IwAssert.Fails();
                {
                    // Intervals are merged into new edges only when no shared curve was found.
                    // Otherwise the edges they already lie on are just collected.
                    if (sharedCurve == null)
                    {
                        TheClass.MergeIntervals(NewEdges, null, null);
                        rNewFaces.Append(NewEdges);
                        for (int ii = 0; ii < TheClass.Size; ii++)
                        {
                            IwCurveInterval posInt = TheClass[ii];
                            if (posInt.MidPointClass.PointClass == IwPointClassType.Edge)
                                rEdges.Add((IwEdge)posInt.MidPointClass.ObjectUsed);
                        }
                    }
                    else
                    {
                        for (int ii = 0; ii < TheClass.Size; ii++)
                        {
                            IwCurveInterval posInt = TheClass[ii];
                            if (posInt.MidPointClass.PointClass == IwPointClassType.Edge)
                                rEdges.Add((IwEdge)posInt.MidPointClass.ObjectUsed);
                        }
                    }
                }
            }
        } // end of MergeCurvesOnSurface()


        /// <summary>
        /// Can be used in the special case of a face where a face with a non linear 3d curve edge
        /// such as a seam or edge has a UV curve that also intersects with itself (e.g. an S curve in
        /// UV space). This function corrects the problem by taking the 3d curves that result from the UV
        /// space self intersections and extracts segments and merges those curves as edges with the other adjacent
        /// faces as edges.
        /// </summary>
        public void MergeSelfIntersectionCurves(IwSurface crSurface, double d3DTolerance,
            IwTArray<IwCurve> cr3DCurves, IwTArray<IwBSplineCurve> crUVCurves1, IwTArray<IwBSplineCurve> crUVCurves2, IwTArray<IwEdge> rNewEdges)
        {
            IwTArray<IwFace> NewEdges = new IwTArray<IwFace>();
            IwTArray<IwFace> m_FacesList = new IwTArray<IwFace>();
            IwFace pFace = (IwFace)crSurface.SurfaceOwner;
            m_FacesList.Add(pFace);

            for (int iter = 0; iter < cr3DCurves.Size; iter++)
            {
                double tolerance = d3DTolerance;
                IwCurve segmentCurve = cr3DCurves[iter];
                IwBSplineCurve segmentUVCurve = crUVCurves1[iter];

                // Classification is done in UV space, using the first UV curve as its own curve.
                IwCurveClass TheClass = new IwCurveClass(segmentUVCurve, segmentUVCurve.NaturalInterval, segmentUVCurve, tolerance);

                // Curve on classification has to happen for all faces only for 3D Surface case, because 
                // splitting does not have as much information at it's disposal
                // Hence during splitting the split edge does not know it's sense in it's entirety, but the whole
                // loop within a face can be used in an indirect fashion to determine that.
                for (int ii = 0; ii < m_FacesList.Size; ii++)
                {
                    m_FacesList[ii].CurveOnClassify(true, TheClass);
                }
                // The 3D curve is set after classification, so the merged edges get 3D geometry.
                TheClass.Curve = segmentCurve;
                TheClass.MergeIntervals(NewEdges, null, null);
                m_FacesList.Append(NewEdges);

                for (int ii = 0; ii < TheClass.Size; ii++)
                {
                    IwCurveInterval posInt = TheClass[ii];
                    if (posInt.MidPointClass.PointClass == IwPointClassType.Edge)
                    {
                        IwEdge pEdge = (IwEdge)posInt.MidPointClass.ObjectUsed;
                        IwExtent1d dInterval = posInt.Interval;

                        // The second UV curve is classified over the same interval to find the
                        // edge on the other side of the self-intersection.
                        IwCurveClass UVClass = new IwCurveClass(crUVCurves2[iter],
                            dInterval, crUVCurves2[iter], tolerance);
                        for (int jj = 0; jj < m_FacesList.Size; jj++)
                        {
                            m_FacesList[jj].CurveOnClassify(true, UVClass);
                        }
                        // Gluing happens only when that other side falls into exactly one
                        // interval.
                        if (UVClass.Size == 1)
                        {
                            IwTArray<IwEdge> ReallyNewEdges = new IwTArray<IwEdge>(16);
                            UVClass.Curve = segmentCurve;
                            UVClass.MergeIntervals(NewEdges, null, null);
                            m_FacesList.Append(NewEdges);

                            {
                                // Find the coincident part?
                                if (UVClass.Size != 1)
                                {
                                    IwAssert.Fails();
                                }
                                IwCurveInterval position = UVClass[0];

                                if (position.MidPointClass.PointClass != IwPointClassType.Edge)
                                {
                                    IwAssert.Message("Did not get a coincident edge in MergeSelfIntersectionCurves.");
                                }
                                else
                                {
                                    IwEdge pEdge2 = (IwEdge)position.MidPointClass.ObjectUsed;
                                    // The start vertices are glued, then the end vertices. The end
                                    // is skipped for a closed edge, where v1 equals v2.
                                    IwVertex v1 = pEdge.StartVertex;
                                    IwVertex v2 = pEdge.GetOtherVertex(v1);
                                    IwVertex v3 = pEdge2.StartVertex;
                                    IwVertex v4 = pEdge2.GetOtherVertex(v3);

                                    /*
                                     * The edges must be glued because the vertices that attach the edges are
                                     * not preserved. Real new vertices are created for pEdge2.
                                     */
                                    if (v1 != v3)
                                        GlueVertices(v1, v3, null);
                                    if (v1 != v2 && v2 != v4)
                                        GlueVertices(v2, v4, null);
                                    // Once their vertices are shared, the two coincident edges are
                                    // glued into one.
                                    if (pEdge != pEdge2)
                                        GlueEdgesGeneral(pEdge, IwOrientationType.SameOrientation,
                                            tolerance, false, pEdge2);

                                    rNewEdges.Add(pEdge);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// UserIndex1 of the owner is the slot index. An index beyond the array is reported and
        /// ignored.
        /// </summary>
        void SetProcessingPointer(IwTopology owner, IwTopology topology, IwTArray<IwTopology> parray)
        {
            int uidx = owner.UserIndex1;

            if (uidx >= parray.Size)
            {
                IwAssert.Message("Did not get a coincident edge in MergeSelfIntersectionCurves.");
                return;
            }

            parray[uidx] = topology;
        }

        /// <summary>
        /// Returns null when the owner's UserIndex1 lies beyond the array.
        /// </summary>
        IwTopology GetProcessingPointer(IwTopology owner, IwTArray<IwTopology> parray)
        {
            int uidx = owner.UserIndex1;

            if (uidx >= parray.Size)
                return null;

            return parray[uidx];
        }
    } // end of IwBrep

} // end of namespace Teltazo.SolidsSharp.Brep
