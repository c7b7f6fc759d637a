/*
 * Supplies the geometry for a straight sweep along one fixed vector. Vertices become line segments
 * or translated points, and edges become translated curve copies or linear-sweep surfaces. A
 * linear-sweep surface comes with four trimming boundaries and the curves for its start and end
 * vertices. Faces become translated surface copies. Each method first requires the sweep length to
 * be more than twice the relevant tolerance, and new tolerances are copied from the originals.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwTranslationalSweepGeometry : IwSweepGeometryCreation
    {
        /// <summary>
        /// The parameterless constructor leaves this at its default value, so every method depends
        /// on the vector-taking constructor having set it.
        /// </summary>
        IwVector3d m_sweepVector;
        
        public IwTranslationalSweepGeometry()
        {
        }
        
        public IwTranslationalSweepGeometry(IwVector3d sweepVect)
        {
            m_sweepVector = sweepVect;
        }

        public override void VertexSweepHigher(IwVertex pOriginalVertex, out IwCurve newCurve, out double rdNewEdgeTolerance)
        {
            IwVector3d origVtxPt = pOriginalVertex.Point;
            // The swept end point is the start point plus the whole sweep vector. For example,
            // (1,2,0) plus (0,0,5) gives (1,2,5).
            IwVector3d vtxSweepPtEnd = origVtxPt + m_sweepVector;
            double rdSweepTolerance = pOriginalVertex.Tolerance;

            // The sweep vector's length must exceed twice the tolerance. With a vertex tolerance
            // of 0.01 the vector must be longer than 0.02, otherwise the assertion fails.
            if (m_sweepVector.Length() < (2.0 * rdSweepTolerance))
            {
                IwAssert.Fails(); // seems too small based on tolerance
            }

            IwLine newCrv;
            IwLine.CreateLineSegment(3, origVtxPt, vtxSweepPtEnd, out newCrv);
            IwAssert.NotNull(newCrv);
            newCurve = newCrv;
            rdNewEdgeTolerance = rdSweepTolerance;
        }

        public override void VertexSweepSame(IwVertex pOriginalVertex, out IwVector3d rPoint, out double rdNewPointTolerance)
        {
            IwVector3d origVtxPt = new IwVector3d(pOriginalVertex.Point);
            IwVector3d vtxSweepPtEnd = new IwVector3d(origVtxPt + m_sweepVector);
            double rdSweepTolerance = pOriginalVertex.Tolerance;

            if (m_sweepVector.Length() < (2.0 * rdSweepTolerance))
            {
                IwAssert.Fails(); // seems too small based on tolerance
            }

            rPoint = vtxSweepPtEnd;
            rdNewPointTolerance = rdSweepTolerance;
        }

        public override void EdgeSweepHigher(IwEdge pOriginalEdge, out IwSurface newSurface, out double rdNewFaceTolerance,
            out IwCurve startCurve, out double rdStartCurveTolerance, out IwCurve startVertexCurve,
            out double rdNewSVEdgeTolerance, out IwCurve rpEndVertexCurve, out double rdNewEVEdgeTolerance,
            out IwCurve newEdgeCurve, out double rdNewEdgeTolerance, IwTArray<IwCurve> r3DTrimmingCurves,
            IwTArray<IwCurve> rUVTrimmingCurves, IwTArray<IwOrientationType> rOrients, IwVector3d rsSurfNormalStVtx)
        {
            // Set up these outputs first.
            startVertexCurve = null;
            // Only one of the start-vertex and end-vertex curve pairs is filled in each branch
            // below, so both pairs start out null or zero.
            rdNewSVEdgeTolerance = 0.0;
            rpEndVertexCurve = null;
            rdNewEVEdgeTolerance = 0.0;

            // The caller's arrays are emptied, so they end up holding exactly four boundaries:
            // Umin, Vmin, Umax and Vmax, in that order.
            r3DTrimmingCurves.ReSet();
            rUVTrimmingCurves.ReSet();
            rOrients.ReSet();

            IwAssert.NotNull(pOriginalEdge);

            IwCurve edgeCurve = pOriginalEdge.Curve;
            IwAssert.NotNull(edgeCurve);

            edgeCurve.Copy(out startCurve);
            
            IwExtent1d edgeIntrv = pOriginalEdge.Interval;
            startCurve.Trim(ref edgeIntrv);

            _ = pOriginalEdge.Brep.Tolerance;

            IwVertex stvtx = pOriginalEdge.StartVertex;
            double stVtxTol = stvtx.Tolerance;

            IwVertex otvt = pOriginalEdge.GetOtherVertex(stvtx);
            double otVtxTol = otvt.Tolerance;

            // A closed edge has the same vertex at both ends. Its other-vertex tolerance is zeroed
            // so that the length check depends only on the start vertex and edge tolerances.
            if (ReferenceEquals(otvt, stvtx))
                otVtxTol = 0.0;

            double rdSwptTol = pOriginalEdge.Tolerance;

            double sweepVectLen = m_sweepVector.Length();

            if (!((sweepVectLen > (2.0 * stVtxTol)) && sweepVectLen > (2.0 * otVtxTol)
                                                    && (sweepVectLen > (2.0 * rdSwptTol))))
            {
                // The sweep length seems too small relative to the tolerances.
                // Consider using a smaller tolerance.
                IwAssert.Fails();
            }

            rdNewFaceTolerance = rdSwptTol;

            // Create the swept surface now.

            IwBSplineSurface planarNewSpl = null;
            IwBSplineCurve pSplStCur = startCurve.GetNURBS(false);

            bool orientationReversed = false;

            // For a lamina edge, the edgeuse taken is the mate when the primary faceuse has
            // orientation 0. If the chosen edgeuse also has orientation 0, the spline is reversed
            // before sweeping, so the surface follows that edgeuse's direction.
            if (pOriginalEdge.IsLamina())
            {
                IwEdgeuse firstEUse = pOriginalEdge.PrimaryEdgeuse;

                if (pOriginalEdge.PrimaryEdgeuse.Faceuse.Orientation == 0)
                {
                    firstEUse = pOriginalEdge.PrimaryEdgeuse.Mate;
                }

                if (firstEUse.Orientation == 0)
                {
                    IwExtent1d cvIntrv = pSplStCur.NaturalInterval;
                    pSplStCur.ReverseParameterization(cvIntrv, ref cvIntrv);

                    orientationReversed = true;
                }
            }

            IwAssert.NotNull(pSplStCur);

            IwBSplineSurface.CreateLinearSweep(pSplStCur, m_sweepVector, out planarNewSpl);

            IwAssert.NotNull(planarNewSpl);

            // The reversal is undone after the sweep so that pSplStCur gets back its original
            // parameter direction.
            if (orientationReversed)
            {
                IwExtent1d prmrg2 = pSplStCur.NaturalInterval;
                pSplStCur.ReverseParameterization(prmrg2, ref prmrg2);
            }

            if (m_bMakeAnalytics)
            {
                IwSurface newAnalyticSurface;
                planarNewSpl.CopyAndAddAnalytics(out newAnalyticSurface);
                planarNewSpl = (IwBSplineSurface)newAnalyticSurface;
            }

            // Program this by evaluation in UV space.
            IwExtent2d swedParOutDom = planarNewSpl.NaturalUVDomain;
            // The swept curve runs along U and the sweep runs along V. Both corners at Vmin are
            // therefore points on the original edge curve.
            IwVector3d pt1 = new IwVector3d(), pt2 = new IwVector3d();

            // Evaluate the swept surface at the min and max corners on
            // one UV edge.
            planarNewSpl.EvaluatePoint(swedParOutDom.Min, out pt1);
            // Evaluate(1,0) is the corner at Umax, Vmin. The start vertex is matched to whichever
            // of the two Vmin corners lies closer.
            planarNewSpl.EvaluatePoint(swedParOutDom.Evaluate(1.0, 0.0), out pt2);

            // Get the 3D point where the new surface was created from.
            IwVector3d crvSt = stvtx.Point;

            // Compute the distance between this point and each of the 2 surface corners.
            double pt1Diff = (pt1 - (crvSt)).Length();
            double pt2Diff = (pt2 - (crvSt)).Length();

            // Temporary parameters for minimum distance.
            double dDist = pt1Diff;
            IwVector2d prm = swedParOutDom.Min;

            // Set the orientation.
            bool suWasSwapped = false;

            // A closed edge keeps the Umin corner, because its start vertex lies at both ends of
            // the curve. For example, distances of 3.0 to the Umin corner and 0.0 to the Umax
            // corner on an open edge select Umax.
            if (pt2Diff < dDist && !pOriginalEdge.IsClosed())
            {
                suWasSwapped = true;
                prm = swedParOutDom.Evaluate(1.0, 0.0);
                dDist = pt2Diff;
            }

            // This gives the surface normal at whichever Vmin corner was matched to the start
            // vertex.
            planarNewSpl.EvaluateNormal(prm, true, true, out rsSurfNormalStVtx);

            // Create a surface edge curve.
            planarNewSpl.CreateIsoParametricCurve(IwSrfParamType.UDirection,
                swedParOutDom.Min.x, rdSwptTol, out IwCurve splCur);

            IwCurve edgeStCurve = splCur;

            IwLine topLine;
            IwLine.CreateLineSegment(2, new IwVector3d(swedParOutDom.Evaluate(0.0, 0.0)),
                new IwVector3d(swedParOutDom.Evaluate(0.0, 1.0)), out topLine);

            r3DTrimmingCurves.Add(edgeStCurve);
            rUVTrimmingCurves.Add(topLine);
            // The orientation flags make the four sides form one loop around the UV rectangle:
            // (0,0) to (1,0) to (1,1) to (0,1) and back. The bottom and right sides follow their
            // UV lines, while the top and left sides run against them.
            rOrients.Add(IwOrientationType.OppositeOrientation);

            // The Umin side belongs to the start vertex unless the corners were swapped, in which
            // case it belongs to the end vertex.
            if (!suWasSwapped)
            {
                rdNewSVEdgeTolerance = stVtxTol;
                startVertexCurve = edgeStCurve;
            }
            else
            {
                rdNewEVEdgeTolerance = otVtxTol;
                rpEndVertexCurve = edgeStCurve;
            }

            IwLine.CreateLineSegment(2, new IwVector3d(swedParOutDom.Evaluate(0.0, 0.0)),
                new IwVector3d(swedParOutDom.Evaluate(1.0, 0.0)), out topLine);

            // The bottom side is the trimmed copy of the original edge. If the spline was reversed
            // for a lamina edge, it runs against its UV line.
            r3DTrimmingCurves.Add(startCurve);
            rUVTrimmingCurves.Add(topLine);
            if (!orientationReversed)
            {
                rOrients.Add(IwOrientationType.SameOrientation);
            }
            else
            {
                rOrients.Add(IwOrientationType.OppositeOrientation);
            }

            rdStartCurveTolerance = rdSwptTol;

            planarNewSpl.CreateIsoParametricCurve(IwSrfParamType.UDirection, swedParOutDom.Max.x,
                rdSwptTol, out splCur);

            IwLine.CreateLineSegment(2, new IwVector3d(swedParOutDom.Evaluate(1.0, 0.0)),
                new IwVector3d(swedParOutDom.Evaluate(1.0, 1.0)), out topLine);

            r3DTrimmingCurves.Add(splCur);
            rUVTrimmingCurves.Add(topLine);
            rOrients.Add(IwOrientationType.SameOrientation);

            // The Umax side takes the vertex role that the Umin side did not take.
            if (suWasSwapped)
            {
                rdNewSVEdgeTolerance = stVtxTol;
                startVertexCurve = splCur;
            }
            else
            {
                rdNewEVEdgeTolerance = otVtxTol;
                rpEndVertexCurve = splCur;
            }

            // The Vmax iso curve is the translated copy of the edge. It closes the loop and is
            // also returned as the new edge curve.
            planarNewSpl.CreateIsoParametricCurve(IwSrfParamType.VDirection, swedParOutDom.Max.y,
                rdSwptTol, out splCur);

            IwLine.CreateLineSegment(2, new IwVector3d(swedParOutDom.Evaluate(0.0, 1.0)),
                new IwVector3d(swedParOutDom.Evaluate(1.0, 1.0)), out topLine);

            r3DTrimmingCurves.Add(splCur);
            rUVTrimmingCurves.Add(topLine);
            rOrients.Add(IwOrientationType.OppositeOrientation);

            rdNewEdgeTolerance = rdSwptTol;
            newEdgeCurve = splCur;

            // A closed edge has no separate end vertex, so its end-vertex curve is cleared. Any
            // tolerance that was set for it stays in place.
            if (pOriginalEdge.IsClosed())
            {
                rpEndVertexCurve = null;
            }

            newSurface = planarNewSpl;
        }

        /// <summary>
        /// The new curve keeps only the edge's used interval and is then shifted by the sweep
        /// vector. It keeps the original edge tolerance.
        /// </summary>
        public override void EdgeSweepSame(IwEdge pOriginalEdge, out IwCurve newCurve, out double rdNewEdgeTolerance)
        {
            IwCurve oldEdge = pOriginalEdge.Curve;
            double oldEdgeTol = pOriginalEdge.Tolerance;

            if (m_sweepVector.Length() < (2.0 * oldEdgeTol))
            {
                IwAssert.Fails(); // seems too small based on tolerance
            }

            oldEdge.Copy(out IwCurve newEdgeCurve);
            
            IwExtent1d cCrvRng = pOriginalEdge.Interval;
            newEdgeCurve.Trim(ref cCrvRng);

            IwAxis2Placement move = new IwAxis2Placement(false);

            move.Translate(m_sweepVector);
            newEdgeCurve.Transform(move);

            newCurve = newEdgeCurve;
            rdNewEdgeTolerance = oldEdgeTol;
        }

        /// <summary>
        /// The face surface is copied with analytics added and then shifted by the sweep vector.
        /// The face's trimming is not applied to it, and it keeps the original face tolerance.
        /// </summary>
        public override void FaceSweepSame(IwFace pOriginalFace, out IwSurface newSurface, out double rdNewFaceTolerance)
        {
            double oldFaceTol = pOriginalFace.Tolerance;

            if (m_sweepVector.Length() < (2.0 * oldFaceTol))
            {
                IwAssert.Fails(); // seems too small based on tolerance
            }

            // Copy the original face and adjust the shape.
            pOriginalFace.Surface.CopyAndAddAnalytics(out IwSurface copiedSurface);
            IwAssert.NotNull(copiedSurface);

            IwAxis2Placement move = new IwAxis2Placement(false);

            move.Translate(m_sweepVector);
            copiedSurface.Transform(move, default);

            newSurface = copiedSurface;
            rdNewFaceTolerance = oldFaceTol;
        }
    }
}
