/*
 * Builds B-spline curves and composite faces for the mesh-to-NURBS conversion from runs of polygon
 * edges on the original mesh. ExtractDirectionalCurves walks rows of quads across marked edges and
 * gathers each row's connected edges through GetConnectedEdgeSet. It turns every row into a curve
 * with GetBestCurveFromPolyEdges and measures where the row's edges fall along it with
 * GetCrossingKnotsOfPolyEdges. The edgeuse-to-polyedge relation in m_edgeuseToOrigPolyEdge is
 * shared state: it is changed under a lock on that object and read by the nearest-point lookups.
 * Composite faces are grown over OrigMesh faces not yet listed in FaceToCompositeMap, checked for
 * gaps, and split along strips of faces.
 */
#pragma warning disable CS8602, CS8604, CS0108, CS0114
namespace Teltazo.SolidsSharp.Applications;
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
public partial class IwMeshToNurbs : Teltazo.SolidsSharp.Core.IwAObject
{
    /// <summary>
    /// Returns a uniform-knot Hermite B-spline for a run of poly edges, in most paths parameterised
    /// from 0. When every edge carries the same base curve, the curve is cut from that base curve
    /// over the edges' parameter span; otherwise it is fitted through
    /// MakeUniformCurveFromPolyEdges. Intermediate curves built along the way are disposed before
    /// returning. Returns null when the fitting step yields nothing.
    /// </summary>
    internal Teltazo.SolidsSharp.Curve.IwCurve GetBestCurveFromPolyEdges(int quadWrapLevel, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> polyEdges)
    {
        Teltazo.SolidsSharp.Curve.IwCurve baseCurve = null;
        Teltazo.SolidsSharp.Core.IwExtent1d paramRange;
        paramRange = default(Teltazo.SolidsSharp.Core.IwExtent1d);
        // Orientation is taken from the first edge alone: if that edge runs toward lower
        // parameters, the whole run counts as reversed. Example: a first edge from 0.6 to 0.4
        // gives OppositeOrientation.
        Teltazo.SolidsSharp.Core.IwOrientationType overallOrientation = Teltazo.SolidsSharp.Core.IwOrientationType.SameOrientation;
        // An empty array skips the loop and leaves baseCurve null, so the fitted-curve path at the
        // end is used.
        for (int index = 0; index < polyEdges.Size; index++)
        {
            Teltazo.SolidsSharp.Polygon.IwPolyEdge polyEdge = polyEdges[index];
            if (index == 0)
            {
                baseCurve = polyEdge.Attr().baseCurve;
                if (baseCurve == null)
                {
                    break;
                }
                // The range starts as the single point at the first start parameter and widens to
                // cover both ends of each edge, whatever their direction; edges 0.2→0.5 and
                // 0.5→0.7 give [0.2, 0.7].
                paramRange.SetMinMax(polyEdge.Attr().startParameter, polyEdge.Attr().startParameter);
                paramRange.AddValue(polyEdge.Attr().endParameter);
                if (polyEdge.Attr().endParameter < polyEdge.Attr().startParameter)
                {
                    overallOrientation = Teltazo.SolidsSharp.Core.IwOrientationType.OppositeOrientation;
                }
            }
            else
            {
                // One edge on a different base curve, or on none, sends the whole run to the
                // fitted path, because a single base curve cannot represent it.
                if (polyEdge.Attr().baseCurve != baseCurve)
                {
                    baseCurve = null;
                    break;
                }
                paramRange.AddValue(polyEdge.Attr().startParameter);
                paramRange.AddValue(polyEdge.Attr().endParameter);
            }
        }
        bool addUniformFA = false;
        Teltazo.SolidsSharp.Curve.IwBSplineCurve leftovers;
        int extraDivisions = 0;
        // Quad-wrap meshes get two extra divisions in every Hermite curve built below.
        if (UsingQuadWrapMesh)
        {
            extraDivisions = 2;
        }
        if (baseCurve != null)
        {
            // On a periodic base curve, the min/max range cannot tell a span inside one period
            // from one that crosses the seam. The first edge's start and the last edge's end
            // decide which span is meant.
            if (baseCurve.IsPeriodic())
            {
                Teltazo.SolidsSharp.Curve.IwCurve createdSwitchCurve;
                Teltazo.SolidsSharp.Core.IwExtent1d closedInterval;
                // A forward run whose start is below its end lies within one period and is cut
                // directly from start to end. Example: edges from 1.0 to 3.0 give [1.0, 3.0],
                // which is reparameterised to [0, 2.0].
                if (overallOrientation == Teltazo.SolidsSharp.Core.IwOrientationType.SameOrientation && polyEdges[0].Attr().startParameter < polyEdges.LastElement.Attr().endParameter)
                {
                    Teltazo.SolidsSharp.Core.IwExtent1d tempInterval = new Teltazo.SolidsSharp.Core.IwExtent1d(polyEdges[0].Attr().startParameter, polyEdges.LastElement.Attr().endParameter);
                    Teltazo.SolidsSharp.Curve.IwBSplineCurve newBcurve = baseCurve.CreateHermiteWithUniformKnots(tempInterval, extraDivisions);
                    Teltazo.SolidsSharp.Core.IwExtent1d newCurveParams = newBcurve.NaturalInterval;
                    // The natural interval is shifted to begin at 0 while keeping its length. This
                    // matches the knot list from GetCrossingKnotsOfPolyEdges, which also starts at
                    // 0.
                    newCurveParams.SetMinMax(0.0, newCurveParams.Max - newCurveParams.Min);
                    newBcurve.EditParameterization(newCurveParams);
                    return newBcurve;
                }
                else
                {
                    // A reversed run whose start is above its end also lies within one period. It
                    // is cut from the lower end parameter to the higher start parameter, then
                    // reversed so the curve runs in the edges' direction.
                    if (overallOrientation == Teltazo.SolidsSharp.Core.IwOrientationType.OppositeOrientation && polyEdges[0].Attr().startParameter > polyEdges.LastElement.Attr().endParameter)
                    {
                        Teltazo.SolidsSharp.Core.IwExtent1d tempInterval = new Teltazo.SolidsSharp.Core.IwExtent1d(polyEdges.LastElement.Attr().endParameter, polyEdges[0].Attr().startParameter);
                        Teltazo.SolidsSharp.Curve.IwBSplineCurve newBcurve = baseCurve.CreateHermiteWithUniformKnots(tempInterval, extraDivisions);
                        newBcurve.ReverseParameterization();
                        Teltazo.SolidsSharp.Core.IwExtent1d newCurveParams = newBcurve.NaturalInterval;
                        newCurveParams.SetMinMax(0.0, newCurveParams.Max - newCurveParams.Min);
                        newBcurve.EditParameterization(newCurveParams);
                        return newBcurve;
                    }
                    // The remaining cases cross the seam. A curve fitted to the edges supplies the
                    // target end points in space; on every later exit, createdSwitchCurve is
                    // disposed by the finally block below.
                    createdSwitchCurve = this.MakeUniformCurveFromPolyEdges(polyEdges, false, addUniformFA, out leftovers);
                    if (createdSwitchCurve == null)
                    {
                        return null;
                    }
                    closedInterval = createdSwitchCurve.NaturalInterval;
                }
                try
                {
                    Teltazo.SolidsSharp.Curve.IwCurve closedCurve;
                    // The split and join runs on the result of Copy rather than on baseCurve
                    // itself.
                    baseCurve.Copy(out closedCurve);
                    Teltazo.SolidsSharp.Curve.IwBSplineCurve closedBaseCurve = closedCurve as Teltazo.SolidsSharp.Curve.IwBSplineCurve;
                    double junkParameter = polyEdges[0].Attr().startParameter;
                    Teltazo.SolidsSharp.Curve.IwCurve tempCurvePart;
                    // The closed curve is split and rejoined at the first edge's start parameter,
                    // so the wrapping span can be found on it as one interval; the result replaces
                    // closedCurve for the projections below.
                    closedBaseCurve.CreateBySplitAndJoinClosed(junkParameter, out tempCurvePart);
                    // closedBaseCurve is disposed once the split result takes its place.
                    // closedCurve is disposed on each return path below, and createdSwitchCurve is
                    // disposed in the finally block.
                    closedBaseCurve.Dispose();
                    closedCurve = tempCurvePart;
                    Teltazo.SolidsSharp.Core.IwExtent1d naturalRange = closedCurve.NaturalInterval;
                    Teltazo.SolidsSharp.Core.IwExtent1d newOrder = new Teltazo.SolidsSharp.Core.IwExtent1d(0.0, naturalRange.Max - naturalRange.Min);
                    Teltazo.SolidsSharp.Core.IwVector3d desiredWireEndPt;
                    Teltazo.SolidsSharp.Core.IwVector3d junkTanVectorD;
                    // The fitted curve's start point and tangent are dropped onto the closed
                    // curve, within 50 times the geometry tolerance, to find where the run begins
                    // on it.
                    createdSwitchCurve.Evaluate1st(closedInterval.Min, true, out desiredWireEndPt, out junkTanVectorD);
                    // For a reversed run, the closed curve is reversed before either projection,
                    // so its parameter increases in the run's direction.
                    if (overallOrientation == Teltazo.SolidsSharp.Core.IwOrientationType.OppositeOrientation)
                    {
                        closedCurve.ReverseParameterization();
                    }
                    double goalMinParamWireOnClosedCurve;
                    bool bGoalMinFound;
                    closedCurve.DropPoint(closedCurve.NaturalInterval, desiredWireEndPt, junkTanVectorD, BrepGeometryTolerance * 50.0, null, out bGoalMinFound, out goalMinParamWireOnClosedCurve, out junkParameter);
                    createdSwitchCurve.Evaluate1st(closedInterval.Max, true, out desiredWireEndPt, out junkTanVectorD);
                    // At the end point the negated tangent is passed, so the end is matched
                    // looking back along the fitted curve.
                    junkTanVectorD = (-junkTanVectorD);
                    double goalMaxParamWireOnClosedCurve;
                    bool bGoalMaxFound;
                    closedCurve.DropPoint(closedCurve.NaturalInterval, desiredWireEndPt, junkTanVectorD, BrepGeometryTolerance * 50.0, null, out bGoalMaxFound, out goalMaxParamWireOnClosedCurve, out junkParameter);
                    // The cut is taken from the closed curve only when both projections succeed;
                    // otherwise the fitted curve itself is converted to Hermite form below.
                    if (bGoalMinFound && bGoalMaxFound)
                    {
                        bool needReverse = false;
                        // If the start lands at or after the end, the two parameters are swapped
                        // to form a valid interval. The result is reversed afterwards to keep the
                        // run's direction, and the assert message reports the case.
                        if (goalMinParamWireOnClosedCurve >= goalMaxParamWireOnClosedCurve)
                        {
                            Teltazo.SolidsSharp.Core.IwAssert.Message("Issue With CreateBySplitAndJoinClosedCurve");
                            needReverse = true;
                            IwMath.Swap(ref goalMinParamWireOnClosedCurve, ref goalMaxParamWireOnClosedCurve);
                        }
                        Teltazo.SolidsSharp.Core.IwExtent1d goalIvl = new Teltazo.SolidsSharp.Core.IwExtent1d(goalMinParamWireOnClosedCurve, goalMaxParamWireOnClosedCurve);
                        Teltazo.SolidsSharp.Curve.IwBSplineCurve newBcurveSub = closedCurve.CreateHermiteWithUniformKnots(goalIvl, extraDivisions);
                        Teltazo.SolidsSharp.Core.IwExtent1d newCurveParamsSub = newBcurveSub.NaturalInterval;
                        newCurveParamsSub.SetMinMax(0.0, newCurveParamsSub.Max - newCurveParamsSub.Min);
                        newBcurveSub.EditParameterization(newCurveParamsSub);
                        if (needReverse)
                        {
                            newBcurveSub.ReverseParameterization();
                        }
                        closedCurve.Dispose();
                        return newBcurveSub;
                    }
                    closedCurve.Dispose();
                    // Fallback path: the Hermite form of the fitted curve over its own natural
                    // interval, without the shift to 0.
                    return createdSwitchCurve.CreateHermiteWithUniformKnots(createdSwitchCurve.NaturalInterval, extraDivisions);
                }
                finally
                {
                    createdSwitchCurve.Dispose();
                }
            }
            // For a non-periodic base curve, the curve is cut over the edges' full parameter
            // range, trimmed to it, reversed for a reversed run, then shifted to [0, length].
            // Example: a reversed range [2, 5] gives a curve on [0, 3] that runs from base
            // parameter 5 back to 2.
            Teltazo.SolidsSharp.Curve.IwBSplineCurve bcurveb = baseCurve.CreateHermiteWithUniformKnots(paramRange, extraDivisions);
            bcurveb.Trim(ref paramRange);
            if (overallOrientation == Teltazo.SolidsSharp.Core.IwOrientationType.OppositeOrientation)
            {
                bcurveb.ReverseParameterization();
            }
            Teltazo.SolidsSharp.Core.IwExtent1d newCurveParamsb = bcurveb.NaturalInterval;
            newCurveParamsb.SetMinMax(0.0, newCurveParamsb.Max - newCurveParamsb.Min);
            bcurveb.EditParameterization(newCurveParamsb);
            return bcurveb;
        }
        // With no shared base curve, a curve is fitted through the edges and its Hermite form is
        // returned; the fitted curve is disposed once converted.
        Teltazo.SolidsSharp.Curve.IwCurve createdSwitchCurvec = this.MakeUniformCurveFromPolyEdges(polyEdges, false, addUniformFA, out leftovers);
        if (createdSwitchCurvec != null)
        {
            Teltazo.SolidsSharp.Curve.IwBSplineCurve newBcurvec = createdSwitchCurvec.CreateHermiteWithUniformKnots(createdSwitchCurvec.NaturalInterval, extraDivisions);
            createdSwitchCurvec.Dispose();
            return newBcurvec;
        }
        return null;
    }

    /// <summary>
    /// Fills crossKnots with the cumulative parameter lengths of the edges, starting at 0, one knot
    /// per edge end. Example: edges 0.2→0.5 and 0.9→0.4 give [0, 0.3, 0.8]. When reverseOrientation
    /// is set, the edge array is reversed only for the duration of the call; the finally block
    /// restores it even if an exception escapes.
    /// </summary>
    internal static void GetCrossingKnotsOfPolyEdges(int quadWrapLevel, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> polyEdges, bool reverseOrientation, Teltazo.SolidsSharp.Curve.IwCurve curve, Teltazo.SolidsSharp.Core.IwTArray<double> crossKnots)
    {
        if (reverseOrientation)
        {
            polyEdges.ReverseArray();
        }
        try
        {
            crossKnots.ReSet();
            crossKnots.Add(0.0);
            double paramRange = 0.0;
            for (int i = 0; i < polyEdges.Size; i++)
            {
                // An edge with no base curve has no parameter span to add, so crossKnots is handed
                // to curve.GetKnots and the loop stops.
                if (polyEdges[i].Attr().baseCurve == null)
                {
                    curve.GetKnots(crossKnots);
                    break;
                }
                paramRange += Math.Abs(polyEdges[i].Attr().endParameter - polyEdges[i].Attr().startParameter);
                crossKnots.Add(crossKnots.LastElement + paramRange);
                // paramRange is cleared after each edge, so each step adds only that edge's own
                // length to the previous knot.
                paramRange = 0.0;
            }
        }
        finally
        {
            if (reverseOrientation)
            {
                polyEdges.ReverseArray();
            }
        }
    }

    /// <summary>
    /// Builds a curve through samples of curve, mapped to a parameter space in which each input
    /// knot sits at its index. Each knot is sampled, plus nine evenly spaced interior points of
    /// each span at v + i/10. Example: knots [0, 2.5, 4] give 21 points at parameters 0, 0.1, …, 2,
    /// with the 2.5 knot at 1. newKnots receives only the integer parameters 0 to n-1.
    /// </summary>
    internal Teltazo.SolidsSharp.Curve.IwCurve RecreateVBCurveWithUniformKnots(Teltazo.SolidsSharp.Curve.IwCurve curve, Teltazo.SolidsSharp.Core.IwTArray<double> knots, Teltazo.SolidsSharp.Core.IwTArray<double> newKnots)
    {
        Teltazo.SolidsSharp.Core.IwTArray<double> knotList = new Teltazo.SolidsSharp.Core.IwTArray<double>();
        newKnots.ReSet();
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> positionList = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> vectorList = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();
        for (int v = 0; v < knots.Size; v++)
        {
            double parameter = knots[v];
            Teltazo.SolidsSharp.Core.IwVector3d position;
            Teltazo.SolidsSharp.Core.IwVector3d junk;
            // Position comes from Evaluate1st and the derivative is discarded. vectorList stays
            // empty, so CreateVBCurve gets positions only.
            curve.Evaluate1st(parameter, true, out position, out junk);
            positionList.Add(position);
            newKnots.Add(v * 1.0);
            knotList.Add(v * 1.0);
            if (v < knots.Size - 1)
            {
                Teltazo.SolidsSharp.Core.IwExtent1d tempInterval = new Teltazo.SolidsSharp.Core.IwExtent1d(parameter, knots[v + 1]);
                for (int i = 1; i < 10; i++)
                {
                    double tp = tempInterval.Evaluate(i / 10.0);
                    curve.EvaluatePoint(tp, out position);
                    positionList.Add(position);
                    knotList.Add(v * 1.0 + i / 10.0);
                }
            }
        }
        return CreateVBCurve(null, positionList, vectorList, null, knotList, BrepGeometryTolerance);
    }

    /// <summary>
    /// Walks rows of quads from edgeToStart and collects one connected edge set per row, each
    /// marked SameOrientation. For a quad, two clockwise steps reach the opposite edge of the face,
    /// and that edge's radial on a neighbouring face in faceHash starts the next row. When no
    /// usable radial exists, or the walk returns to edgeToStart, the opposite edge's set is
    /// gathered in the other traversal direction and appended as OppositeOrientation, and the walk
    /// ends. Always returns Success.
    /// </summary>
    internal Teltazo.SolidsSharp.Core.IwStatus ExtractDirectionalPolyEdges(bool backwardTraverseOnly, HashSet<Teltazo.SolidsSharp.Polygon.IwPolyFace> faceHash, Teltazo.SolidsSharp.Polygon.IwPolyEdge edgeToStart, HashSet<object> markedObjects, HashSet<Teltazo.SolidsSharp.Polygon.IwPolyVertex> cornerVertices, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>> polyLines, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwOrientationType> polyLineOrientations)
    {
        polyLines.ReSet();
        polyLineOrientations.ReSet();
        bool hitDeadEnd = false;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge current = edgeToStart;
        while (!hitDeadEnd)
        {
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> polyLine = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
            this.GetConnectedEdgeSet(current, backwardTraverseOnly, markedObjects, cornerVertices, polyLine);
            polyLines.Add(polyLine);
            polyLineOrientations.Add(Teltazo.SolidsSharp.Core.IwOrientationType.SameOrientation);
            Teltazo.SolidsSharp.Polygon.IwPolyEdge testedge1sub1 = current.CWPolyEdge;
            // Both steps must land on marked edges; otherwise the walk stops without the closing
            // opposite row.
            if (!markedObjects.Contains(testedge1sub1))
            {
                break;
            }
            Teltazo.SolidsSharp.Polygon.IwPolyEdge testedge2sub1 = testedge1sub1.CWPolyEdge;
            if (!markedObjects.Contains(testedge2sub1))
            {
                break;
            }
            Teltazo.SolidsSharp.Polygon.IwPolyEdge radialEdge;
            Teltazo.SolidsSharp.Polygon.IwPolyEdge testRadial = radialEdge = testedge2sub1.Radial;
            // A radial on a face outside faceHash, or with no face at all, counts as no radial.
            if (radialEdge != null && (radialEdge.PolyFace == null || !faceHash.Contains(radialEdge.PolyFace)))
            {
                testRadial = null;
            }
            if (testRadial == null || testRadial == edgeToStart || !markedObjects.Contains(testRadial))
            {
                // A radial that exists but is unmarked ends the walk with no closing row, unlike a
                // missing radial or a return to edgeToStart.
                if (testRadial != null && !markedObjects.Contains(testRadial))
                {
                    break;
                }
                hitDeadEnd = true;
                Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> reverseTraversePolyLine = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
                this.GetConnectedEdgeSet(testedge2sub1, !backwardTraverseOnly, markedObjects, cornerVertices, reverseTraversePolyLine);
                polyLines.Add(reverseTraversePolyLine);
                polyLineOrientations.Add(Teltazo.SolidsSharp.Core.IwOrientationType.OppositeOrientation);
                break;
            }
            current = testRadial;
        }
        return Teltazo.SolidsSharp.Core.IwStatus.Success;
    }

    /// <summary>
    /// Follows the same row walk as ExtractDirectionalPolyEdges, but also turns each row into a
    /// curve with GetBestCurveFromPolyEdges and gives it crossing knots. crossingKnots is appended
    /// to without being reset. Returns Error when a curve cannot be built or a row's knot count
    /// differs from the first entry's; the outputs keep what was filled so far.
    /// </summary>
    internal Teltazo.SolidsSharp.Core.IwStatus ExtractDirectionalCurves(bool backwardTraverseOnly, HashSet<Teltazo.SolidsSharp.Polygon.IwPolyFace> faceHash, int quadWrapLevel, Teltazo.SolidsSharp.Polygon.IwPolyEdge edgeToStart, HashSet<object> markedObjects, HashSet<Teltazo.SolidsSharp.Polygon.IwPolyVertex> cornerVertices, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Curve.IwCurve> curves, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwTArray<double>> crossingKnots, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>> polyLines, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwOrientationType> polyLineOrientations)
    {
        polyLines.ReSet();
        polyLineOrientations.ReSet();
        curves.ReSet();
        bool hitDeadEnd = false;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge current = edgeToStart;
        while (!hitDeadEnd)
        {
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> polyLine = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
            this.GetConnectedEdgeSet(current, backwardTraverseOnly, markedObjects, cornerVertices, polyLine);
            polyLines.Add(polyLine);
            polyLineOrientations.Add(Teltazo.SolidsSharp.Core.IwOrientationType.SameOrientation);
            Teltazo.SolidsSharp.Curve.IwCurve tempCurve = GetBestCurveFromPolyEdges(quadWrapLevel, polyLine);
            if (tempCurve == null)
            {
                return Teltazo.SolidsSharp.Core.IwStatus.Error;
            }
            Teltazo.SolidsSharp.Core.IwTArray<double> knots = new Teltazo.SolidsSharp.Core.IwTArray<double>();
            GetCrossingKnotsOfPolyEdges(quadWrapLevel, polyLine, reverseOrientation: false, tempCurve, knots);
            // The first entry in crossingKnots sets the knot count, and every later row must match
            // it.
            if (crossingKnots.Size > 0 && knots.Size != crossingKnots[0].Size)
            {
                return Teltazo.SolidsSharp.Core.IwStatus.Error;
            }
            crossingKnots.Add(knots);
            Teltazo.SolidsSharp.Core.IwAssert.NotNull(tempCurve);
            curves.Add(tempCurve);
            Teltazo.SolidsSharp.Polygon.IwPolyEdge nextEdge = current.CWPolyEdge;
            if (!markedObjects.Contains(nextEdge))
            {
                break;
            }
            Teltazo.SolidsSharp.Polygon.IwPolyEdge secondNextEdge = nextEdge.CWPolyEdge;
            if (!markedObjects.Contains(secondNextEdge))
            {
                break;
            }
            Teltazo.SolidsSharp.Polygon.IwPolyEdge radialEdge = secondNextEdge.Radial;
            if (radialEdge != null && (radialEdge.PolyFace == null || !faceHash.Contains(radialEdge.PolyFace)))
            {
                radialEdge = null;
            }
            // A marked radial other than edgeToStart starts the next row. An unmarked radial stops
            // the walk. A missing radial, or a return to edgeToStart, leads to the closing
            // opposite row.
            if (radialEdge != null && radialEdge != edgeToStart && markedObjects.Contains(radialEdge))
            {
                current = radialEdge;
                continue;
            }
            if (radialEdge != null && !markedObjects.Contains(radialEdge))
            {
                break;
            }
            hitDeadEnd = true;
            polyLine = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
            this.GetConnectedEdgeSet(secondNextEdge, !backwardTraverseOnly, markedObjects, cornerVertices, polyLine);
            polyLines.Add(polyLine);
            polyLineOrientations.Add(Teltazo.SolidsSharp.Core.IwOrientationType.OppositeOrientation);
            tempCurve = GetBestCurveFromPolyEdges(quadWrapLevel, polyLine);
            if (tempCurve == null)
            {
                return Teltazo.SolidsSharp.Core.IwStatus.Error;
            }
            // The closing row was gathered in the other direction. Its curve is therefore
            // reversed, and its knots are computed over the reversed edge array, so it runs the
            // same way as the other rows.
            tempCurve.ReverseParameterization();
            Teltazo.SolidsSharp.Core.IwTArray<double> knots2 = new Teltazo.SolidsSharp.Core.IwTArray<double>();
            GetCrossingKnotsOfPolyEdges(quadWrapLevel, polyLine, reverseOrientation: true, tempCurve, knots2);
            if (crossingKnots.Size > 0 && knots2.Size != crossingKnots[0].Size)
            {
                return Teltazo.SolidsSharp.Core.IwStatus.Error;
            }
            crossingKnots.Add(knots2);
            curves.Add(tempCurve);
            break;
        }
        return Teltazo.SolidsSharp.Core.IwStatus.Success;
    }

    /// <summary>
    /// Picks, among the poly edges related to edgeuse, the one whose start point lies nearest the
    /// edgeuse's vertex. If the nearest distance exceeds ten times the geometry tolerance, an
    /// assert fires but the edge is still returned. With no related edges the result is null, and
    /// the assert fires as well.
    /// </summary>
    internal Teltazo.SolidsSharp.Polygon.IwPolyEdge GetRelatedStartingPolyEdge(Teltazo.SolidsSharp.Brep.IwEdgeuse edgeuse)
    {
        Teltazo.SolidsSharp.Core.IwVector3d checkStartPos = edgeuse.Vertexuse.Vertex.Point;
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> polyEdges = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
        this.GetPolyedgesOfEdgeuse(edgeuse, polyEdges);
        // The start value is very large, so any finite distance replaces it.
        double bestDist = 1.7976931348623158e+307;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge bestEdge = null;
        foreach (Teltazo.SolidsSharp.Polygon.IwPolyEdge polyedge in polyEdges)
        {
            Teltazo.SolidsSharp.Core.IwVector3d polyStartPos = polyedge.StartPoint;
            double tempDist = polyStartPos.DistanceBetween(checkStartPos);
            // Strict less-than keeps the earliest edge when two are equally near.
            if (tempDist < bestDist)
            {
                bestDist = tempDist;
                bestEdge = polyedge;
            }
        }
        if (bestDist > BrepGeometryTolerance * 10.0)
        {
            Teltazo.SolidsSharp.Core.IwAssert.Fails();
        }
        return bestEdge;
    }

    internal Teltazo.SolidsSharp.Polygon.IwPolyEdge GetRelatedEndingPolyEdge(Teltazo.SolidsSharp.Brep.IwEdgeuse edgeuse)
    {
        // The end position is taken from the vertex of the next edgeuse counterclockwise. Each
        // poly edge's end point is matched against it, in the same way the start version matches
        // start points.
        Teltazo.SolidsSharp.Core.IwVector3d checkEndPos = edgeuse.CCWEdgeuse.Vertexuse.Vertex.Point;
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> polyEdges = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
        this.GetPolyedgesOfEdgeuse(edgeuse, polyEdges);
        double bestDist = 1.7976931348623158e+307;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge bestEdge = null;
        foreach (Teltazo.SolidsSharp.Polygon.IwPolyEdge polyedge in polyEdges)
        {
            Teltazo.SolidsSharp.Core.IwVector3d polyEndPos = polyedge.EndPoint;
            double tempDist = polyEndPos.DistanceBetween(checkEndPos);
            if (tempDist < bestDist)
            {
                bestDist = tempDist;
                bestEdge = polyedge;
            }
        }
        if (bestDist > BrepGeometryTolerance * 10.0)
        {
            Teltazo.SolidsSharp.Core.IwAssert.Fails();
        }
        return bestEdge;
    }

    /// <summary>
    /// Relates an edgeuse to one of its original poly edges. GetPolyedgesOfEdgeuse reads back all
    /// poly edges of an edgeuse, while GetFirst returns a single edgeuse for a poly edge.
    /// </summary>
    internal void RelateEdgeuseOrigPolyEdge(Teltazo.SolidsSharp.Brep.IwEdgeuse edgeuse, Teltazo.SolidsSharp.Polygon.IwPolyEdge polyEdge)
    {
        // Changes to m_edgeuseToOrigPolyEdge are serialised by locking the relation object; the
        // two lookups below take no lock.
        lock (m_edgeuseToOrigPolyEdge)
        {
            m_edgeuseToOrigPolyEdge.RelatePair(edgeuse, polyEdge);
        }
    }

    internal Teltazo.SolidsSharp.Brep.IwEdgeuse GetEdgeuseOfOrigPolyEdge(Teltazo.SolidsSharp.Polygon.IwPolyEdge polyEdge)
    {
        return m_edgeuseToOrigPolyEdge.GetFirst(polyEdge);
    }

    internal void GetPolyedgesOfEdgeuse(Teltazo.SolidsSharp.Brep.IwEdgeuse edgeuse, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> polyEdges)
    {
        m_edgeuseToOrigPolyEdge.GetSeconds(edgeuse, polyEdges);
    }

    internal void RemovePolyEdgeEdgeuseRelation(Teltazo.SolidsSharp.Polygon.IwPolyEdge polyEdge)
    {
        lock (m_edgeuseToOrigPolyEdge)
        {
            m_edgeuseToOrigPolyEdge.RemoveSecond(polyEdge);
        }
    }

    internal void RemoveEdgeuseFromRelation(Teltazo.SolidsSharp.Brep.IwEdgeuse edgeuse)
    {
        lock (m_edgeuseToOrigPolyEdge)
        {
            m_edgeuseToOrigPolyEdge.RemoveFirst(edgeuse);
        }
    }

    /// <summary>
    /// A radius counts as flat when it exceeds 100 times ObjectSize. Example: for ObjectSize 2, any
    /// radius above 200 is flat, and exactly 200 is not.
    /// </summary>
    internal bool IsFlatRadiusOfCurvature(double radiusOfCurvature)
    {
        if (radiusOfCurvature > ObjectSize * 100.0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Smooths Gaussian curvature by replacing each vertex's value with the mean over the vertices
    /// within two adjacent rings. All means are computed before any is written, so every mean uses
    /// the values as they were before this pass. recycArray is reused for each vertex's ring.
    /// </summary>
    internal void AverageOutVertexCurvatures(int numRingsToAverage)
    {
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex> allPolyvertices = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex>();
        OrigMesh.GetPolyVertices(allPolyvertices);
        Teltazo.SolidsSharp.Core.IwTArray<double> averageKs = new Teltazo.SolidsSharp.Core.IwTArray<double>();
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex> recycArray = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex>();
        foreach (Teltazo.SolidsSharp.Polygon.IwPolyVertex polyvertVertex in allPolyvertices)
        {
            polyvertVertex.GetAdjacentVertexRings(2, recycArray);
            double avgGaussK = 0.0;
            foreach (Teltazo.SolidsSharp.Polygon.IwPolyVertex polyvertex in recycArray)
            {
                avgGaussK += polyvertex.Attr().K().gaussK;
            }
            avgGaussK /= recycArray.Size;
            averageKs.Add(avgGaussK);
        }
        // averageKs is index-aligned with allPolyvertices, because both were filled in the same
        // order.
        for (int i = 0; i < allPolyvertices.Size; i++)
        {
            allPolyvertices[i].Attr().K().gaussK = averageKs[i];
        }
    }

    internal bool IsFaceInComposite(Teltazo.SolidsSharp.Polygon.IwPolyFace face)
    {
        if (FaceToCompositeMap.ContainsKey(face))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Creates a composite for each OrigMesh face that no composite holds yet and grows it outward
    /// from that face with GrowSubDQuadsByFaceCollecting. Membership is checked through
    /// IsFaceInComposite at each face's turn, so a face already in FaceToCompositeMap is skipped.
    /// </summary>
    internal void BuildAllCompositeFaces()
    {
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> polyFaces = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>();
        OrigMesh.GetPolyFaces(polyFaces);
        int polyFacesSize;
        Teltazo.SolidsSharp.Core.IwTArray<IwMTNCompositeFace> cFaceList;
        polyFacesSize = polyFaces.Size;
        for (int i = 0; i < polyFacesSize; i++)
        {
            Teltazo.SolidsSharp.Polygon.IwPolyFace face = polyFaces[i];
            if (!IsFaceInComposite(face))
            {
                IwMTNCompositeFace tempcFace = new IwMTNCompositeFace(this);
                tempcFace.GrowSubDQuadsByFaceCollecting(face);
            }
        }
        cFaceList = new Teltazo.SolidsSharp.Core.IwTArray<IwMTNCompositeFace>();
        GetCompositeFaces(cFaceList);
    }

    /// <summary>
    /// Reports a composite face as broken when any of its composite edges has no poly edges, or
    /// when consecutive composite edges fail to meet within 1e-6. The check wraps and pairs the
    /// last edge with the first; with four edges, edge 3 is checked against edge 0. A face with no
    /// composite edges is not broken.
    /// </summary>
    internal bool IsBrokenCompositeEdgeFace(IwMTNCompositeFace pCF)
    {
        bool result = false;
        Teltazo.SolidsSharp.Core.IwTArray<IwMTNCompositeEdge> pCEs = new Teltazo.SolidsSharp.Core.IwTArray<IwMTNCompositeEdge>();
        // The empty array created above is replaced by the face's own CompositeEdges list.
        pCEs = pCF.CompositeEdges;
        int i = pCEs.Size;
        for (int j = 0; j < i; j++)
        {
            IwMTNCompositeEdge editIter = pCEs[j];
            if (editIter.m_edgeList == null || editIter.m_edgeList.Size == 0)
            {
                result = true;
                break;
            }
        }
        if (!result)
        {
            for (int j = 0; j < i; j++)
            {
                IwMTNCompositeEdge p_1stCE = pCEs[j];
                IwMTNCompositeEdge p_2ndCE = pCEs[(j + 1) % i];
                Teltazo.SolidsSharp.Core.IwVector3d lastPool = p_1stCE.GetEndPoint();
                Teltazo.SolidsSharp.Core.IwVector3d currFront = p_2ndCE.GetStartPoint();
                if (lastPool.DistanceBetween(currFront) >= 1E-06)
                {
                    result = true;
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Collects the faces in a row across the composite, starting at the given edge's face and
    /// stepping to the opposite edge (two steps counterclockwise) and over its radial. It stops at
    /// a face outside the composite or at a non-manifold edge; on a closed loop it ends when it
    /// returns to the start edge.
    /// </summary>
    internal Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> FindStripOnCompositeFace(IwMTNCompositeFace cf, IwPolyEdge edgeForStrip)
    {
        // The composite's faces go into a hash set for fast membership tests while the strip is
        // walked.
        HashSet<Teltazo.SolidsSharp.Polygon.IwPolyFace> cfFacesHash = cf.FacesOfComposite.CreateHashSet();
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> edgeStrip = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>();
        Teltazo.SolidsSharp.Polygon.IwPolyEdge currEdge = edgeForStrip;
        while (true)
        {
            Teltazo.SolidsSharp.Polygon.IwPolyFace polyFace = currEdge.PolyFace;
            if (!cfFacesHash.Contains(polyFace))
            {
                break;
            }
            edgeStrip.Add(polyFace);
            // Two counterclockwise steps reach the opposite side of a quad; its radial is the
            // matching edge on the next face of the strip.
            Teltazo.SolidsSharp.Polygon.IwPolyEdge nextEdge = currEdge.CCWPolyEdge.CCWPolyEdge;
            // The strip ends at a non-manifold edge, before Radial is read.
            if (!nextEdge.IsManifold())
            {
                break;
            }
            currEdge = nextEdge.Radial;
            // A return to the starting edge means the strip has closed into a ring, so the walk
            // stops before faces are added a second time.
            if (currEdge == edgeForStrip)
            {
                break;
            }
        }
        return edgeStrip;
    }

    /// <summary>
    /// Rebuilds the composite edges of each composite that has faces and is not frozen. A quad
    /// patch bounded by only two composite edges, where a side starts at a vertex of valence other
    /// than 4, is split. Strips of faces running from the first poly edges of that side form a new
    /// composite with the same shape type, and the edges of both composites are rebuilt with
    /// forceRebuild.
    /// </summary>
    internal void BuildOrUpdateComposites(int quadWrapLevel, bool forceRebuildAll, bool matchAdjacentFaces, bool forceRebuildCompEdges = false, bool NoDeleteInteriorEdges = false)
    {
        foreach (IwMTNCompositeFace iter in GetCompositeFaces())
        {
            if (iter.FacesOfComposite.Size <= 0 || iter.Frozen)
            {
                continue;
            }
            iter.RebuildCompositeEdges(forceRebuildCompEdges, matchAdjacentFaces);
            Teltazo.SolidsSharp.Core.IwTArray<IwMTNCompositeEdge> allCEdges = iter.CompositeEdges;
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex> pVCorners = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex>();
            if (allCEdges == null || allCEdges.Size == 0)
            {
                continue;
            }
            if (allCEdges.Size == 2 && iter.ShapeType == IwMTNFaceShapeType.Quadpatch)
            {
                IwPolyEdge pPolEd = allCEdges[0].GetFirstPolyEdge();
                IwPolyEdge pPolEdOff = allCEdges[1].GetFirstPolyEdge();
                Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> strip1 = null;
                // The first composite edge is tried first. The second is used only when the first
                // fails the manifold or valence test.
                if (pPolEd.IsManifold() && pPolEd.StartVertex.ComputeValence() != 4)
                {
                    strip1 = FindStripOnCompositeFace(iter, pPolEd);
                    Teltazo.SolidsSharp.Core.IwTArray<IwPolyEdge> pEdgesA = allCEdges[0].GetPolyEdges();
                    // After the strip from GetFirstPolyEdge, strips start from poly edges 1 up to
                    // but not including Size/2, using integer division. Example: 6 poly edges add
                    // strips from indices 1 and 2, while 5 add only index 1.
                    for (int i = 1; i < pEdgesA.Size / 2; i++)
                    {
                        strip1.Append(FindStripOnCompositeFace(iter, pEdgesA[i]));
                    }
                }
                else if (pPolEdOff.IsManifold() && pPolEdOff.StartVertex.ComputeValence() != 4)
                {
                    strip1 = FindStripOnCompositeFace(iter, pPolEdOff);
                    Teltazo.SolidsSharp.Core.IwTArray<IwPolyEdge> pEdgesB = allCEdges[1].GetPolyEdges();
                    for (int i = 1; i < pEdgesB.Size / 2; i++)
                    {
                        strip1.Append(FindStripOnCompositeFace(iter, pEdgesB[i]));
                    }
                }
                if (strip1 != null)
                {
                    IwMTNCompositeFace secondCF = new IwMTNCompositeFace(this);
                    secondCF.AddFacesToComposite(strip1);
                    secondCF.RebuildCompositeEdges(forceRebuild: true, matchAdjacentFaces);
                    secondCF.ShapeType = iter.ShapeType;
                    iter.RebuildCompositeEdges(forceRebuild: true, matchAdjacentFaces);
                }
            }
            // The start and end vertices of every composite edge are gathered into pVCorners;
            // AddUnique keeps a corner shared by two edges only once.
            foreach (IwMTNCompositeEdge cEiter in allCEdges)
            {
                IwPolyVertex p_cVert = cEiter.GetStartPolyVertex();
                pVCorners.AddUnique(p_cVert);
                p_cVert = cEiter.GetEndPolyVertex();
                pVCorners.AddUnique(p_cVert);
            }
        }
    }

    /// <summary>
    /// Returns the curve's natural interval shrunk at each end by a step-back distance. The
    /// distance is converted to parameter units by dividing by the tangent length at that end, and
    /// capped at a twentieth of the interval length. Example: a step-back of 0.5 with tangent
    /// length 10 gives 0.05; on an interval of length 2 the cap is 0.1, so 0.05 is trimmed.
    /// </summary>
    internal void ComputeCurveTrimBack(Teltazo.SolidsSharp.Curve.IwCurve curve3D, out Teltazo.SolidsSharp.Core.IwExtent1d trimIvl)
    {
        double trimback = ObjectSize * TrimStepBack;
        // With trimback set to 0 here, each trim amount is min(length/20, 0), which is 0 for a
        // nonzero tangent, so trimIvl keeps the natural interval's ends.
        trimback = 0.0;
        trimIvl = curve3D.NaturalInterval;
        Teltazo.SolidsSharp.Core.IwVector3d junkPos;
        Teltazo.SolidsSharp.Core.IwVector3d objSize;
        curve3D.Evaluate1st(trimIvl.Min, true, out junkPos, out objSize);
        double tangentSize = objSize.Length();
        double trimbackCurveParam = trimback / tangentSize;
        double maxTrimBackToAdd = trimbackCurveParam;
        double curveRange = trimIvl.Length;
        // Each end is capped separately at a twentieth of the interval. Together they remove at
        // most a tenth, so newStart stays below newEnd for an interval of positive length.
        double trimAmountA = Math.Min(curveRange / 20.0, maxTrimBackToAdd);
        double newStart = trimIvl.Min + trimAmountA;
        curve3D.Evaluate1st(trimIvl.Max, true, out junkPos, out objSize);
        tangentSize = objSize.Length();
        trimbackCurveParam = trimback / tangentSize;
        maxTrimBackToAdd = trimbackCurveParam;
        double trimAmountB = Math.Min(curveRange / 20.0, maxTrimBackToAdd);
        double newEnd = trimIvl.Max - trimAmountB;
        trimIvl.SetMinMax(newStart, newEnd);
    }

}
#pragma warning restore
