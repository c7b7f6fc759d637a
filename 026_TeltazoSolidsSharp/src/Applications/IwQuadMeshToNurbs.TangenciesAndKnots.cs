/*
 * Adjusts NURBS surfaces fitted to a quad mesh so that neighbouring patches meet smoothly. It
 * inserts knots and overwrites control points from a finer mesh, rebuilds non-quad composite
 * faces, drops redundant knots after checking the change stays within tolerance, and re-lifts 3D
 * edge curves from UV trim curves. FixSurfaceTangencies runs the tangency passes at step-offs 0.5,
 * 0.25, 0.125 and 0.0625, which fill a shared edge list. That list is then processed in parallel,
 * with a lock on each surface. FixNonQuadTangencies and RemoveTrippleKnots both work on the
 * composite faces returned by GetCompositeFaces and use Parallel.For. Binary searches over sorted
 * doubles and a closest-vertex query serve as helpers.
 */
namespace Teltazo.SolidsSharp.Applications;

using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Brep;
using Brep = Teltazo.SolidsSharp.Brep.IwBrep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {
    /// <summary>
    /// surface2 may be null when only one surface borders the edge. Both out flags stay false on
    /// every early return and are both true whenever control reaches knot insertion, even if
    /// surface2 is null.
    /// </summary>
    internal void MakeSurfacesTangentAtKnots(IwPolyEdge edgeBetweenSurfaces, double knotStepOff, IwBSplineSurface surface1, IwBSplineSurface surface2, out bool surface1Modified, out bool surface2Modified)
        {
        // Out parameters must be assigned before the first early return below.
        surface1Modified = false;
        surface2Modified = false;

        //  if it's not a cubic surface, then there won't be derivatives to make tangent 
        if (surface1.GetDegree(IwSrfParamType.UDirection) != 3)
            return;
        if (surface1.GetDegree(IwSrfParamType.VDirection) != 3)
            return;
        if (surface2 is not null)
            {
            if (surface2.GetDegree(IwSrfParamType.UDirection) != 3)
                return;
            if (surface2.GetDegree(IwSrfParamType.VDirection) != 3)
                return;
            }

        //  only mess with the surface if >1 isoparam segment exists
        bool numIsoParamSegs1le1 = true;
        // The iso segment is built only when the edge's composite face is a Quadpatch. Otherwise
        // the flag stays true and the method returns before the segment is used.
        IwSurfaceIsoSegment quadSurface1IsoSeg = null;

        // The constructor reports through its out argument whether the edge spans at most one
        // iso-parameter segment of surface1.
        if (edgeBetweenSurfaces.GetMTNCompositeEdge().GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
            quadSurface1IsoSeg = new IwSurfaceIsoSegment(surface1, edgeBetweenSurfaces.StartPoint, edgeBetweenSurfaces.EndPoint, BrepGeometryTolerance, out numIsoParamSegs1le1);

        IwSurfaceIsoSegment quadSurface2IsoSeg = null;
        if (surface2 is not null)
            {
            // Radial is the edge on the other side. Its composite face decides whether surface2
            // gets an iso segment, which is built from the same start and end points as
            // surface1's.
            var mEdge = edgeBetweenSurfaces.Radial;
            var numIsoParamSeqs2le1 = true;
            if (mEdge.GetMTNCompositeEdge().GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
                quadSurface2IsoSeg = new IwSurfaceIsoSegment(surface2, edgeBetweenSurfaces.StartPoint, edgeBetweenSurfaces.EndPoint, BrepGeometryTolerance, out numIsoParamSeqs2le1);

            // With two surfaces, a single segment on either side is enough to leave both
            // untouched.
            if (numIsoParamSegs1le1 || numIsoParamSeqs2le1)
                return;
            }

        // This check matters only for the single-surface case; with two surfaces the check above
        // has already run.
        if (numIsoParamSegs1le1)
            return;

        // Each level's threshold sits just under its step (0.49, 0.24, 0.124), so a step equal to
        // 0.5, 0.25 or 0.125 keeps finer-mesh subdivision on. For example, level 2 with step 0.25
        // keeps it, and level 2 with step 0.125 turns it off. Level 0 always turns it off, and
        // levels above 3 always keep it.
        bool useBezSubdiv = true;
        if (FinerSubdivisionLevel == 0)
            useBezSubdiv = false;
        if (FinerSubdivisionLevel == 1 && knotStepOff < 0.49)
            useBezSubdiv = false;
        if (FinerSubdivisionLevel == 2 && knotStepOff < 0.24)
            useBezSubdiv = false;
        if (FinerSubdivisionLevel == 3 && knotStepOff < 0.124)
            useBezSubdiv = false;

        // When the finer mesh will not be used and the two surfaces already meet tangentially
        // along their iso segments, nothing is changed and both flags stay false.
        if ((surface2 is not null) && (!useBezSubdiv))
            {
            if (AreSurfacesTangentAlongIsoSegs(surface1, surface2, quadSurface1IsoSeg, quadSurface2IsoSeg))
                return;
            }

        // Knots go into each whole surface before the iso segments are narrowed to one step and
        // their control points are written.
        InsertKnotsIfNeeded(knotStepOff, surface1, out bool modified1);
        if (surface2 is not null)
            InsertKnotsIfNeeded(knotStepOff, surface2, out bool modified2);

        //  if the isocurve goes from min -> max then we're going to go up from the min by knotstepoff
        if (quadSurface1IsoSeg.StartParameter < quadSurface1IsoSeg.EndParameter)
            quadSurface1IsoSeg.EndParameter = quadSurface1IsoSeg.StartParameter + knotStepOff;
        //  if the isocurve goes from max -> min then we're going to go down from the max by knotstepoff
        else
            quadSurface1IsoSeg.EndParameter = quadSurface1IsoSeg.StartParameter - knotStepOff;
        // Surface2's segment is narrowed the same way. For example, start 1 and end 0 with step
        // 0.25 gives end 0.75.
        if (surface2 is not null)
            {
            if (quadSurface2IsoSeg.StartParameter < quadSurface2IsoSeg.EndParameter)
                quadSurface2IsoSeg.EndParameter = quadSurface2IsoSeg.StartParameter + knotStepOff;
            else
                quadSurface2IsoSeg.EndParameter = quadSurface2IsoSeg.StartParameter - knotStepOff;
            }

        // The finer-mesh path needs the finer vertex at the edge start. It comes from
        // FinerVertexMap when the map has it, otherwise from a nearest-distance scan of every
        // finer vertex.
        if (useBezSubdiv && (FinerPolyBrep is not null))
            {
            var meshEdge = edgeBetweenSurfaces;
            IwPolyVertex fVert = null;
            if (FinerVertexMap.ContainsKey(meshEdge.StartVertex) == false)
                {
                var fMeshVertices = FinerPolyBrep.GetPolyVertices();
                var fStartPointVertices = new IwTArray<IwPolyVertex>();
                // Starts near the largest double so the first vertex scanned always becomes the
                // current nearest.
                double shortestDist = 1.7976931348623158e307;
                IwVector3d startPt = meshEdge.StartPoint;
                foreach (IwPolyVertex fv in fMeshVertices)
                    {
                    // A vertex whose distance is within its own tolerance of the current best
                    // joins the tie list. A strictly closer one clears the list and starts a new
                    // one, so the result depends on the order of the scan.
                    var d = fv.Point.DistanceBetween(startPt);
                    //  check if this point equals the one in the start point vertices array
                    if (Math.Abs(d - shortestDist) < fv.Tolerance)
                        {
                        fStartPointVertices.Add(fv);
                        continue;
                        }
                    else if (d < shortestDist)
                        {
                        shortestDist = d;
                        fStartPointVertices.ReSet();
                        fStartPointVertices.Add(fv);
                        continue;
                        }
                    }
                // An empty finer mesh leaves the list empty, the tie loop does nothing, and fVert
                // stays null for the check below.
                if (fStartPointVertices.Size == 1)
                    fVert = fStartPointVertices[0];
                else
                    {
                    // On a tie, the vertex with an outgoing edge closest in direction to the edge
                    // is picked.
                    double bestAngle = double.MaxValue;
                    foreach (IwPolyVertex fsv in fStartPointVertices)
                        {
                        // FindEdgeInDirection returns the angle between fsv's closest outgoing
                        // edge and the coarse edge's CCW vector; the smallest angle wins.
                        var fCCWVector = meshEdge.CCWVector;
                        var fe = FindEdgeInDirection(fsv, fCCWVector, out var fAngle);
                        if (fAngle < bestAngle)
                            {
                            bestAngle = fAngle;
                            fVert = fsv;
                            }
                        }
                    }
                }
            else
                fVert = FinerVertexMap[meshEdge.StartVertex];

            // A missing finer vertex raises an assertion and returns with both flags still false.
            if (fVert is null)
                {
                IwAssert.Fails("Issue with FinerVertexMap");
                return;
                }

            double minCCWAngleDegrees1;
            // minEdge1 is the finer edge leaving fVert closest to the coarse edge's direction.
            // Stepping along it by knotStepOff gives the edge whose end point lands at the
            // inserted knot.
            var minEdge1 = FindEdgeInDirection(fVert, meshEdge.CCWVector, out minCCWAngleDegrees1);
            var nextEdge = StepAlongEdge(minEdge1, knotStepOff);
            if (nextEdge is not null)
                {
                var minVert1StepAlong = nextEdge.EndPoint;
                // Both surfaces receive the same (3,0) point, so they share a position at the
                // knot.
                quadSurface1IsoSeg.SetCtrlPnt(3, 0, minVert1StepAlong);
                if (surface2 is not null)
                    quadSurface2IsoSeg.SetCtrlPnt(3, 0, minVert1StepAlong);

                if (nextEdge.Radial is not null)
                    {
                    // The u, v and cross derivatives come from the finer faces around the radial
                    // of the stepped edge.
                    CalculateSurroundingDerivatives(nextEdge.Radial, knotStepOff, out var uDeriv, out var vDeriv, out var crossDeriv);

                    //  surface1
                    double multiplier = 1;

                    //  there's a bug in the MTN curv/surf match code that only sets odd interior derivatives. 
                    //      this made the the lookups here fail unless set evenly timesed the knot stepoff
                    //      to match normals (the normals are set properly) adjust the derivative post match
                    if ((FinerSubdivisionLevel == 2) && (knotStepOff == 0.5))
                        multiplier = 2;
                    if ((FinerSubdivisionLevel == 3) && (knotStepOff == 0.5))
                        multiplier = 4;
                    if ((FinerSubdivisionLevel == 3) && (knotStepOff == 0.25))
                        multiplier = 4;

                    CalculateCurveTangent(minEdge1, out IwVector3d minEdgeTangent);
                    // A cubic Bezier's first inner control point lies one third of the end
                    // derivative away from the end point. With tangent (3,0,0) and multiplier 1 it
                    // sits at start + (1,0,0); with multiplier 2 it sits at start + (2,0,0).
                    var surfTangentPt1 = minEdge1.StartPoint + ((minEdgeTangent * multiplier) / 3.0d);
                    quadSurface1IsoSeg.SetCtrlPnt(1, 0, surfTangentPt1);

                    //  surface2
                    if (surface2 is not null)
                        quadSurface2IsoSeg.SetCtrlPnt(1, 0, surfTangentPt1);

                    // tVect1 runs from the edge start to control point (0,1) and tVect2 is the
                    // scaled tangent third. Their normalised sum bisects the corner between them.
                    var oPoint1 = quadSurface1IsoSeg.GetCtrlPnt(0, 1);
                    var tVect1 = oPoint1 - minEdge1.StartPoint;
                    var tVect2 = (minEdgeTangent * multiplier) / 3.0d;
                    var cVec1 = tVect2 + tVect1;
                    cVec1.Unitize();

                    var angle = tVect2.AngleBetweenInDegrees(tVect1);
                    // The length is the mean of the two vector lengths divided by the cosine of
                    // half the corner angle. Two unit vectors 60 degrees apart give 1/cos(30°) ≈
                    // 1.155; parallel ones give 1.
                    var length = ((tVect1.Length() + tVect2.Length()) / 2.0) / Math.Cos(IwMath.DegreesToRadians(angle / 2));

                    cVec1 *= length;

                    var setPoint1 = fVert.Point + cVec1;

                    // At corners of 10 degrees or more, the twist point (1,1) becomes the plain
                    // average of control points (0,1), (1,0), (1,2) and (2,1). The cross term is
                    // scaled by zero, so it adds nothing. Sharper corners keep the bisector point.
                    if (angle >= 10.0)
                        {
                        var crossVec1 = quadSurface1IsoSeg.GetCtrlPnt(3, 0) + quadSurface1IsoSeg.GetCtrlPnt(0, 3) - quadSurface1IsoSeg.GetCtrlPnt(0, 0) - quadSurface1IsoSeg.GetCtrlPnt(3, 3);
                        setPoint1 = fVert.Point + (1.0 * (tVect1 + ((minEdgeTangent * multiplier) / 3.0d)));
                        crossVec1 = -crossVec1 / (4.5);
                        crossVec1 = crossVec1 * 0;

                        setPoint1 = (quadSurface1IsoSeg.GetCtrlPnt(0, 1) + quadSurface1IsoSeg.GetCtrlPnt(1, 0) + quadSurface1IsoSeg.GetCtrlPnt(1, 2) + quadSurface1IsoSeg.GetCtrlPnt(2, 1)) / 4.0;
                        setPoint1 = setPoint1 + crossVec1;

                        quadSurface1IsoSeg.SetCtrlPnt(1, 1, setPoint1);
                        }
                    else if (angle < 10.0)
                        quadSurface1IsoSeg.SetCtrlPnt(1, 1, setPoint1);

                    // Surface2 repeats the twist construction with its own (0,1) control point but
                    // the shared tangent point.
                    if (surface2 is not null)
                        {
                        //  surface2
                        var oPoint2 = quadSurface2IsoSeg.GetCtrlPnt(0, 1);
                        tVect1 = oPoint2 - minEdge1.StartPoint;
                        tVect2 = (minEdgeTangent * multiplier) / 3.0d;
                        cVec1 = tVect2 + tVect1;
                        cVec1.Unitize();

                        angle = tVect2.AngleBetweenInDegrees(tVect1);
                        length = ((tVect1.Length() + tVect2.Length()) / 2.0) / Math.Cos(IwMath.DegreesToRadians(angle / 2));
                        cVec1 *= length;
                        var setPoint2 = fVert.Point + cVec1;

                        if (angle >= 10.0)
                            {
                            setPoint2 = fVert.Point + (1.0 * (tVect1 + ((minEdgeTangent * multiplier) / 3.0d)));
                            var crossVec2 = quadSurface2IsoSeg.GetCtrlPnt(3, 0) + quadSurface2IsoSeg.GetCtrlPnt(0, 3) - quadSurface2IsoSeg.GetCtrlPnt(0, 0) - quadSurface2IsoSeg.GetCtrlPnt(3, 3);
                            crossVec2 = -crossVec2 / (4.5);
                            crossVec2 = crossVec2 * 0;

                            setPoint2 = (quadSurface2IsoSeg.GetCtrlPnt(0, 1) + quadSurface2IsoSeg.GetCtrlPnt(1, 0) + quadSurface2IsoSeg.GetCtrlPnt(1, 2) + quadSurface2IsoSeg.GetCtrlPnt(2, 1)) / 4.0;
                            setPoint2 = setPoint2 + crossVec2;
                            quadSurface2IsoSeg.SetCtrlPnt(1, 1, setPoint2);
                            }
                        else if (angle < 10.0)
                            quadSurface2IsoSeg.SetCtrlPnt(1, 1, setPoint2);
                        }

                    //  these along the isoparam line
                    quadSurface1IsoSeg.SetCtrlPnt(2, 0, minVert1StepAlong + uDeriv);
                    // (2,0) and (4,0) sit at ±uDeriv around the shared point (3,0). The three
                    // points are collinear, which keeps the u direction continuous through the
                    // knot.
                    quadSurface1IsoSeg.SetCtrlPnt(4, 0, minVert1StepAlong - uDeriv);
                    if (surface2 is not null)
                        {
                        quadSurface2IsoSeg.SetCtrlPnt(2, 0, minVert1StepAlong + uDeriv);
                        quadSurface2IsoSeg.SetCtrlPnt(4, 0, minVert1StepAlong - uDeriv);
                        }
                    // Surface1 steps to -vDeriv and surface2 to +vDeriv from the shared point. The
                    // three points are collinear, so the v tangent is the same on both sides of
                    // the edge.
                    quadSurface1IsoSeg.SetCtrlPnt(3, 1, minVert1StepAlong - vDeriv);
                    if (surface2 is not null)
                        quadSurface2IsoSeg.SetCtrlPnt(3, 1, minVert1StepAlong + vDeriv);

                    //  these points are just to get as natural a curve as possible
                    quadSurface1IsoSeg.SetCtrlPnt(2, 1, minVert1StepAlong + uDeriv - vDeriv + crossDeriv);
                    // The diagonal neighbours combine u, v and cross derivatives, with signs
                    // matching the quadrant each point occupies.
                    quadSurface1IsoSeg.SetCtrlPnt(4, 1, minVert1StepAlong - uDeriv - vDeriv - crossDeriv);
                    if (surface2 is not null)
                        {
                        quadSurface2IsoSeg.SetCtrlPnt(2, 1, minVert1StepAlong + uDeriv + vDeriv - crossDeriv);
                        quadSurface2IsoSeg.SetCtrlPnt(4, 1, minVert1StepAlong - uDeriv + vDeriv + crossDeriv);
                        }
                    }

                // The second corner is found from the stepped edge's CCWPolyEdge, stepped again by
                // knotStepOff. Its end point and derivatives set (3,3) and the eight control
                // points around it on surface1.
                var cwEdge = nextEdge.CCWPolyEdge;
                var nextCWEdge = StepAlongEdge(cwEdge, knotStepOff);
                if (nextCWEdge is not null)
                    if (nextCWEdge.Radial is not null)
                        {
                        CalculateSurroundingDerivatives(nextCWEdge.Radial, knotStepOff, out var uDeriv, out var vDeriv, out var crossDeriv);
                        var tempVert = nextCWEdge.EndPoint;

                        quadSurface1IsoSeg.SetCtrlPnt(3, 3, tempVert);

                        // This is the same stencil as at (3,0): ±uDeriv along one index, ∓vDeriv
                        // along the other, and diagonals combining all three derivatives.
                        quadSurface1IsoSeg.SetCtrlPnt(3, 2, tempVert + uDeriv);
                        quadSurface1IsoSeg.SetCtrlPnt(3, 4, tempVert - uDeriv);
                        quadSurface1IsoSeg.SetCtrlPnt(2, 3, tempVert - vDeriv);
                        quadSurface1IsoSeg.SetCtrlPnt(4, 3, tempVert + vDeriv);

                        quadSurface1IsoSeg.SetCtrlPnt(2, 2, tempVert + uDeriv - vDeriv + crossDeriv);
                        quadSurface1IsoSeg.SetCtrlPnt(4, 4, tempVert - uDeriv + vDeriv + crossDeriv);
                        quadSurface1IsoSeg.SetCtrlPnt(2, 4, tempVert - uDeriv - vDeriv - crossDeriv);
                        quadSurface1IsoSeg.SetCtrlPnt(4, 2, tempVert + uDeriv + vDeriv - crossDeriv);
                        }

                if (surface2 is not null)
                    {
                    // For surface2 the path runs radial, then CW edge, then radial, then a step,
                    // then radial again. A null at any link skips surface2's (3,3) stencil, whose
                    // v signs are the reverse of surface1's.
                    var nextNextCWEdge = nextEdge.Radial;
                    if (nextNextCWEdge is not null)
                        {
                        var nextNextSecondCWEdge = nextNextCWEdge.CWPolyEdge;
                        if (nextNextSecondCWEdge is not null)
                            {
                            var nextNextSecondCWRadialEdge = nextNextSecondCWEdge.Radial;
                            if (nextNextSecondCWRadialEdge is not null)
                                {
                                var nextNextSecondCWRadialEdge2 = StepAlongEdge(nextNextSecondCWRadialEdge, knotStepOff);
                                if (nextNextSecondCWRadialEdge2 is not null)
                                    {
                                    if (nextNextSecondCWRadialEdge2.Radial is not null)
                                        {
                                        CalculateSurroundingDerivatives(nextNextSecondCWRadialEdge2.Radial, knotStepOff, out var uDeriv, out var vDeriv, out var crossDeriv);
                                        var tempVert = nextNextSecondCWRadialEdge2.EndPoint;
                                        quadSurface2IsoSeg.SetCtrlPnt(3, 3, tempVert);
                                        quadSurface2IsoSeg.SetCtrlPnt(3, 3, tempVert);

                                        quadSurface2IsoSeg.SetCtrlPnt(3, 2, tempVert + uDeriv);
                                        quadSurface2IsoSeg.SetCtrlPnt(3, 4, tempVert - uDeriv);
                                        quadSurface2IsoSeg.SetCtrlPnt(2, 3, tempVert + vDeriv);
                                        quadSurface2IsoSeg.SetCtrlPnt(4, 3, tempVert - vDeriv);

                                        quadSurface2IsoSeg.SetCtrlPnt(2, 2, tempVert + uDeriv + vDeriv - crossDeriv);
                                        quadSurface2IsoSeg.SetCtrlPnt(4, 4, tempVert - uDeriv - vDeriv - crossDeriv);
                                        quadSurface2IsoSeg.SetCtrlPnt(2, 4, tempVert - uDeriv + vDeriv + crossDeriv);
                                        quadSurface2IsoSeg.SetCtrlPnt(4, 2, tempVert + uDeriv - vDeriv + crossDeriv);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            // Reached whether or not any stepped edge was found, so the flags mean the surfaces
            // went through knot insertion, not that every control point was set.
            surface1Modified = true;
            surface2Modified = true;
            }

        surface1Modified = true;
        surface2Modified = true;
        }

    /// <summary>
    /// Works in two phases over General, Ruled and Blendcorner composite faces. First it deletes
    /// their existing faces from the brep in one batch. Then, in parallel, it builds a new surface
    /// and face for each. Faces marked by a brep constraint with a non-zero SurfaceFaceID are left
    /// alone in both phases.
    /// </summary>
    internal void FixNonQuadTangencies(int quadWrapLevel)
        {
        //  any small surfaces in the triangle patch regions need to get
        //      their edges removed
        var removedEdgeuses = new IwTArray<IwEdgeuse>();
        IwTArray<IwMTNCompositeFace> compFaces = new IwTArray<IwMTNCompositeFace>();
        // The composite-face list is gathered once and indexed by both the deletion loop and the
        // parallel rebuild.
        GetCompositeFaces(compFaces);

        var compFacesSize = compFaces.Size;
        var finalBuild = 0;

        IwTArray<IwFace> facesToDelete = new IwTArray<IwFace>();
        foreach (IwMTNCompositeFace mCompFace in compFaces)
            {
            if ((mCompFace.ShapeType == IwMTNFaceShapeType.General)
                || (mCompFace.ShapeType == IwMTNFaceShapeType.Ruled)
                || (mCompFace.ShapeType == IwMTNFaceShapeType.Blendcorner))
                {
                if (mCompFace.Surface is not null)
                    {
                    //  if this is a brepbrep constraint curve, then don't mess with it
                    var origFaces = new IwTArray<IwPolyFace>();
                    mCompFace.GetOriginalFaces(origFaces);
                    if (origFaces.Size > 0)
                        {
                        // Only the first original poly face is checked for the constraint
                        // attribute.
                        if (origFaces[0].FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute brepConstraintAttr)
                            if (brepConstraintAttr.SurfaceFaceID != 0)
                                continue;
                        }

                    // Surfaces owned by an IwCFace are not deleted here, although the parallel
                    // phase still rebuilds them.
                    if (mCompFace.Surface.SurfaceOwner is not IwCFace)
                        {
                        IwFace face = mCompFace.Surface.SurfaceOwner as IwFace;
                        if (face is not null)
                            {
                            var edges = new IwTArray<IwEdge>();
                            face.GetEdges(edges);
                            // Clears the owner of each edge's curve before the face is queued for
                            // deletion.
                            foreach (var e in edges)
                                e.Curve.SetOwner(null);

                            facesToDelete.Add(face);

                            // The face's edgeuses are taken out of the relation before the face
                            // itself is deleted below.
                            face.UpwardFaceuse.GetEdgeuses(removedEdgeuses);
                            foreach (IwEdgeuse eu in removedEdgeuses)
                                RemoveEdgeuseFromRelation(eu);
                            }
                        }
                    }
                }
            }

        if (facesToDelete.Size > 0)
            {
            // The brep comes from the first queued face, and editing is enabled on it before the
            // batch delete.
            Brep b = facesToDelete[0].Brep;
            b.EditingEnabled = true;

            b.DeleteFacesAndSurroundingWireEdgesVertices(facesToDelete, false, true);

            }

        // Each composite face is rebuilt on its own thread. Any exception is caught and logged, so
        // one failing face does not stop the loop.
        Parallel.For(0, compFacesSize, ParallelOptions, i =>
        {
            var mCompFace = compFaces[i];
            if ((mCompFace.ShapeType == IwMTNFaceShapeType.General)
                || (mCompFace.ShapeType == IwMTNFaceShapeType.Ruled)
                || (mCompFace.ShapeType == IwMTNFaceShapeType.Blendcorner))
                {
                try
                    {
                    //  if this is a brepbrep constraint curve, then don't mess with it
                    IwTArray<IwPolyFace> origFaces = new IwTArray<IwPolyFace>();
                    mCompFace.GetOriginalFaces(origFaces);
                    if (origFaces.Size > 0)
                        {
                        if (origFaces[0].FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute brepConstraintAttr)
                            if (brepConstraintAttr.SurfaceFaceID != 0)
                                return;
                        }

                    double trimTol;
                    IwSurface surf = mCompFace.BuildSurface(quadWrapLevel, out trimTol);
                    if (surf is not null)
                        {
                        mCompFace.Surface = surf;
                        // The new surface is assigned and frozen before BuildFace adds the face to
                        // FinalBrep.
                        mCompFace.Frozen = true;
                        mCompFace.BuildFace(mCompFace.Surface, trimTol, FinalBrep, out IwFace face);
                        }
                    }
                catch
                    {
                    Console.WriteLine("***********************************FixNonQuadTangencies - FAILED ");
                    }

                // Logged for every qualifying face that gets past the constraint check, including
                // ones whose build failed.
                Console.WriteLine("FixNonQuadTangencies {0} ", ++finalBuild);
                }
        });
        }

    /// <summary>
    /// Returns true only if, at both uv1 and uv2, the points lie within tolerance of each other and
    /// the u and v derivatives each differ by at most 0.5 degrees in direction. Derivative lengths
    /// are not compared.
    /// </summary>
    internal static bool DoPointsSatisfyRemovalTolerance(IwBSplineSurface surf1, IwBSplineSurface surf2, IwVector2d uv1, IwVector2d uv2, double tolerance)
        {
        //  evaluate 3d points
        surf1.Evaluate1stDerivatives(uv1, true, true, out IwVector3d PointOnSrfA, out IwVector3d DerivUOnSurfA, out IwVector3d DerivVOnSurfA);
        surf2.Evaluate1stDerivatives(uv1, true, true, out IwVector3d PointOnSrfB, out IwVector3d DerivUOnSurfB, out IwVector3d DerivVOnSurfB);
        if (PointOnSrfA.DistanceBetween(PointOnSrfB) > tolerance)
            return false;
        if (DerivUOnSurfA.AngleBetweenInDegrees(DerivUOnSurfB) > 0.5)
            return false;
        if (DerivVOnSurfA.AngleBetweenInDegrees(DerivVOnSurfB) > 0.5)
            return false;

        //  evaluate 3d points
        surf1.Evaluate1stDerivatives(uv2, true, true, out PointOnSrfA, out DerivUOnSurfA, out DerivVOnSurfA);
        surf2.Evaluate1stDerivatives(uv2, true, true, out PointOnSrfB, out DerivUOnSurfB, out DerivVOnSurfB);
        if (PointOnSrfA.DistanceBetween(PointOnSrfB) > tolerance)
            return false;
        if (DerivUOnSurfA.AngleBetweenInDegrees(DerivUOnSurfB) > 0.5)
            return false;
        if (DerivVOnSurfA.AngleBetweenInDegrees(DerivVOnSurfB) > 0.5)
            return false;

        return true;
        }

    /// <summary>
    /// Removes the knot from a copy of the surface and checks six sample points against the
    /// original. The copy's geometry is swapped into surf only if all three point pairs pass;
    /// otherwise surf is unchanged.
    /// </summary>
    internal static void TryRemoveOneKnot(IwBSplineSurface surf, double knot, int mult, IwSrfParamType direction, double tolerance)
        {
        IwExtent2d domain = surf.NaturalUVDomain;
        IwVector2d uv1 = domain.Min, uv2 = domain.Max;
        IwVector2d uv3 = domain.Min, uv4 = domain.Max;
        IwVector2d uv5 = domain.Min, uv6 = domain.Max;
        // All six sample points start at the domain's min and max corners. Only the coordinate in
        // the removal direction is moved below.
        IwBSplineSurface untrimmedSurface = new(surf);
        untrimmedSurface.RemoveOneKnot(knot, mult, direction, -1, out int _);
        // In U, the checks use the knot and knot ± 0.5 along the min-v and max-v sides. In V, the
        // checks use the knot and knot ± 0.5 along the min-u and max-u sides.
        if (direction == IwSrfParamType.UDirection)
            {
            // For example, a knot of 2 in U on a domain with v in [0,1] samples (2,0),(2,1),
            // (2.5,0),(2.5,1) and (1.5,0),(1.5,1). The ±0.5 is in parameter units, whatever the
            // span width.
            uv1.x = uv2.x = knot;
            uv3.x = uv4.x = knot + 0.5;
            uv5.x = uv6.x = knot - 0.5;
            }
        else
            {
            uv1.y = uv2.y = knot;
            uv3.y = uv4.y = knot + 0.5;
            uv5.y = uv6.y = knot - 0.5;
            }

        // Tests run in order and stop at the first pair that fails.
        if (DoPointsSatisfyRemovalTolerance(untrimmedSurface, surf, uv1, uv2, tolerance))
            {
            if (DoPointsSatisfyRemovalTolerance(untrimmedSurface, surf, uv3, uv4, tolerance))
                {
                if (DoPointsSatisfyRemovalTolerance(untrimmedSurface, surf, uv5, uv6, tolerance))
                    surf.SwapNurbs(untrimmedSurface);
                }
            }

        // The copy is disposed whether or not the swap happened.
        untrimmedSurface.Dispose();
        }

    /// <summary>
    /// Each composite face is handled independently in parallel. Faces whose surface is not a
    /// B-spline are skipped.
    /// </summary>
    internal void RemoveTrippleKnots()
        {
        IwTArray<IwMTNCompositeFace> compFaces = new IwTArray<IwMTNCompositeFace>();
        GetCompositeFaces(compFaces);

        var arraySize = compFaces.Size;

        Parallel.For(0, arraySize, ParallelOptions, i =>
        {
            if (compFaces[i].Surface is not IwBSplineSurface newSurf)
                return;

            RemoveTrippleKnotsOnSurface(newSurf);
        });
        }

    internal void RemoveTrippleKnotsOnSurface(IwBSplineSurface surf)
        {
        var bbox = surf.CalculateBoundingBox();
        double tol;

        var diag = bbox.DiagonalVector.Length();

        // The tolerance scales with the model size. A bounding-box diagonal of 100 gives 1e-10.
        tol = diag * 1e-12;

        // When multiple-knot removal is off, only the tolerance-based RemoveKnots runs and nothing
        // is inserted.
        if (!RemoveMultipleKnots)
            {
            surf.RemoveKnots(tol, true, true);
            return;
            }

        // A midpoint goes between every consecutive pair in the full knot vector. For knots
        // [0,0,0,0,1,2,2,2,2] the U list is 0,0,0,0.5,1.5,2,2,2, so equal pairs add copies of the
        // repeated knot itself.
        IwTArray<double> halfUStepOffs = new IwTArray<double>();
        IwTArray<double> halfVStepOffs = new IwTArray<double>();

        var uKnots = surf.GetKnots(IwSrfParamType.UDirection);
        var vKnots = surf.GetKnots(IwSrfParamType.VDirection);

        for (int i = 1; i < uKnots.Size; i++)
            halfUStepOffs.Add((uKnots[i - 1] + uKnots[i]) / 2.0);

        for (int i = 1; i < vKnots.Size; i++)
            halfVStepOffs.Add((vKnots[i - 1] + vKnots[i]) / 2.0);

        // All midpoints are inserted in both directions before RemoveMulitpleKnots runs on the
        // refined surface.
        surf.InsertKnots(IwSrfParamType.UDirection, halfUStepOffs);
        surf.InsertKnots(IwSrfParamType.VDirection, halfVStepOffs);

        surf.RemoveMulitpleKnots();
        }

    /// <summary>
    /// Recomputes finer cubic surfaces for faces touching brep constraint edges, then matches them.
    /// The four collections are filled by the first call and read by the second.
    /// </summary>
    internal void FixConstrainedSurfaces()
        {
        //  get the subdiv surface for all surfaces touching brep constraint curves
        IwTArray<IwFace> FacesOfRecalcedSurfaces = new IwTArray<IwFace>();
        var FaceToRecalcedCubicSurfacesMap = new Dictionary<IwFace, IwBSplineSurface>();
        var FacesToRecalcedSrfSubType = new Dictionary<IwFace, IwSurfaceSubdivisionType>();
        var FaceEdgesToRecalcedSurfaceSidesMap = new Dictionary<IwFace, IwTArray<IwParameterSide>>();
        // 0.5 is passed as the tolerance argument to the recompute call.
        var tol = 0.5;

        //  compute new subdiv cubic surfaces for surfaces touching the brep curvces
        ComputeFinerSurfacesForFacesWithBrepConstraintEdges(tol,
                                                             1.0,
                                                             FacesOfRecalcedSurfaces,
                                                             FaceToRecalcedCubicSurfacesMap,
                                                             FacesToRecalcedSrfSubType,
                                                             FaceEdgesToRecalcedSurfaceSidesMap);

        MatchSurfaces(FacesOfRecalcedSurfaces,
                               FaceToRecalcedCubicSurfacesMap,
                               FacesToRecalcedSrfSubType,
                               FaceEdgesToRecalcedSurfaceSidesMap);

        }

    /// <summary>
    /// numberRefinements 1 runs step 0.5, 2 adds 0.25, and 3 adds 0.125. The 0.0625 pass depends on
    /// FixedTangenciesRefinementLevel, not numberRefinements. maxStepoff ends as the smallest step
    /// run, and that value is used for the corner adjustment.
    /// </summary>
    internal void FixSurfaceTangencies(int numberRefinements)
        {
        IwTArray<IwPolyEdge> fixEdges;
        double maxStepoff;

        var maxEdgeIndex = -1;

        var tangencyRefinement = numberRefinements;
        // Zero or negative refinements do nothing at all.
        if (tangencyRefinement > 0)
            {
            fixEdges = new IwTArray<IwPolyEdge>();

            ProgressTracker.SetCurrentTask("Fix Tangency Level 1", 55.0, 70.0);
            FixSurfaceTangenciesAtKnot(maxEdgeIndex, 0.5, fixEdges);
            maxStepoff = 0.5;
            ProgressTracker.UpdateCurrentTaskPercentage(1.0);
            ProgressTracker.ItterateToTaskEnd();
            if (tangencyRefinement > 1)
                {
                ProgressTracker.SetCurrentTask("Fix Tangency Level 2", 70.0, 85.0);
                FixSurfaceTangenciesAtKnot(maxEdgeIndex, 0.25, fixEdges);
                ProgressTracker.UpdateCurrentTaskPercentage(1.0);
                ProgressTracker.ItterateToTaskEnd();
                maxStepoff = 0.25;
                if (tangencyRefinement > 2)
                    {
                    FixSurfaceTangenciesAtKnot(maxEdgeIndex, 0.125, fixEdges);
                    maxStepoff = 0.125;
                    ProgressTracker.ItterateToTaskEnd();

                    if (FixedTangenciesRefinementLevel > 3)
                        {
                        FixSurfaceTangenciesAtKnot(maxEdgeIndex, 0.0625, fixEdges);
                        maxStepoff = 0.0625;
                        }
                    }
                }

            // The corner-vertex pass is skipped for quad-wrap meshes and when no pass recorded an
            // edge.
            if ((fixEdges.Size > 0) && (!UsingQuadWrapMesh))
                {
                // Create partitions of appropriate size
                var processors = Environment.ProcessorCount;
                // Each range holds edge count / processor count items, at least 1. For example,
                // 100 edges on 8 processors gives ranges of 12: [0,12) up to [84,96), then
                // [96,100).
                var rangePartitioner = Partitioner.Create(0, fixEdges.Size, Math.Max(1, fixEdges.Size / processors));

                var parallelLoopOptions = new ParallelOptions();
                Parallel.ForEach(rangePartitioner, parallelLoopOptions, (range, state) =>
                {
                    var startIndex = range.Item1;
                    var endIndex = range.Item2;
                    for (int i = startIndex; i < endIndex; i++)
                        {
                        var finerMeshEdge = fixEdges[i];
                        var iFace = finerMeshEdge.PolyFace;
                        var compFace = GetCompositeFaceOfFace(iFace);
                        if (compFace is not null)
                            if (compFace.Surface is IwBSplineSurface surface)
                                {
                                // Edges whose faces share a surface are serialised by locking that
                                // surface, while different surfaces proceed in parallel.
                                lock (surface)
                                    {
                                    AdjustInteriorCornerVertex(finerMeshEdge, maxStepoff, surface);
                                    }
                                }
                        }
                });
                }
            }
        }

    /// <summary>
    /// For each edgeuse of the face, lifts the UV trim curve onto the face surface and makes it the
    /// edge's 3D curve. The edge interval and both vertex points are moved to match the new curve.
    /// </summary>
    internal void ReCreate3DCurves(IwFace face)
        {
        IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
        face.UpwardFaceuse.GetEdgeuses(edgeuses);
        //  foreach edgeuse of this face
        foreach (IwEdgeuse eu in edgeuses)
            {
            var ptc = eu.UVTrimCurve;

            //  relift the curve
            face.Surface.LiftCurve(ptc, face.Tolerance, out double iSurfTol, out IwCurve newCurve);
            // The old curve is kept until the edge points at the new one, then disposed.
            var oldCurve = eu.Edge.Curve;
            eu.Edge.Curve = newCurve;
            newCurve.SetOwner(eu.Edge);
            eu.Edge.Interval = newCurve.NaturalInterval;
            //  update the vertices
            newCurve.EvaluatePointNormalized(0, out var startPoint);
            newCurve.EvaluatePointNormalized(1, out var endPoint);
            eu.Edge.StartVertex.Point = startPoint;
            eu.Edge.EndVertex.Point = endPoint;

            oldCurve.Dispose();
            }
        }


    /// <summary>
    /// Binary search over an array sorted in ascending order, matching within 1e-6. Returns
    /// 99999999 when nothing matches, including for an empty array. The loop exits only through its
    /// breaks.
    /// </summary>
    private int FindIdxInDoubleArray(double[] arr, double value)
        {
        var idx = 99999999;

        var iStart = 0;
        var iEnd = arr.Length - 1;
        var done = false;
        while (!done)
            {
            if (iEnd < iStart)
                break;

            int c = (iStart + iEnd) / 2;
            var k = arr[c];
            // For [0,0.5,1] and 0.7: the probe at 1 moves the start to 2, the probe at 2 moves the
            // end to 1, and the search returns 99999999. With duplicate knots, the first matching
            // probe wins, not the first occurrence.
            if (Math.Abs(k - value) <= 1.0e-6)
                {
                idx = c;
                break;
                }
            else if (k > value)
                iEnd = c - 1;
            else if (k < value)
                iStart = c + 1;
            }

        return idx;
        }

    /// <summary>
    /// Same search over an IwTArray.
    /// </summary>
    private int FindIdxInDoubleArray(IwTArray<double> arr, double value)
        {
        var idx = 99999999;

        var iStart = 0;
        var iEnd = arr.Size - 1;
        var done = false;
        while (!done)
            {
            if (iEnd < iStart)
                break;

            int c = (iStart + iEnd) / 2;
            var k = arr[c];
            if (Math.Abs(k - value) <= 1.0e-6)
                {
                idx = c;
                break;
                }
            else if (k > value)
                iEnd = c - 1;
            else if (k < value)
                iStart = c + 1;
            }

        return idx;
        }

    /// <summary>
    /// Fills vertices with the mesh vertices closest to point. Returns Error only when the solver
    /// finds nothing. One solution yields Success even if it is not a vertex and so adds nothing.
    /// </summary>
    private IwStatus FindClosestVertex(IwPolyBrep mesh, IwVector3d point, IwTArray<IwPolyVertex> vertices)
        {
        vertices.ReSet();
        double tol = mesh.Tolerance;

        // The solver searches within 100 times the mesh tolerance; 8 is the array's starting
        // capacity.
        IwSolutionArray solns = new IwSolutionArray(8);
        IwPolySolver.PolyBrepPointSolve(mesh, point, IwSolverOperationType.Minimize,
                                         IwSolutionRequestedType.All, tol * 100, 1.7976931348623158e307, null,
                                         true, false, false, solns);
        int numSolns = solns.Size;

        if (solns.Size <= 0)
            return IwStatus.Error;
        else if (numSolns == 1)
            {
            IwSolution soln = solns[0];
            var v = soln.Objects[0] as IwPolyVertex;
            if (v is not null)
                vertices.Add(v);

            return IwStatus.Success;
            }

        // The shortest distance is taken over every solution, vertex or not.
        double shortestDist = 1.7976931348623158e307;
        for (int i = 0; i < numSolns; ++i)
            {
            IwSolution soln = solns[i];
            double dist = soln.StartValues.SolutionValue;
            if (dist < shortestDist)
                shortestDist = dist;
            }

        for (int i = 0; i < numSolns; ++i)
            {
            IwSolution soln = solns[i];
            if (soln.Objects[0] is not IwPolyVertex v)
                continue;

            double dist = soln.StartValues.SolutionValue;
            // Vertices within 1% of the mesh tolerance of the shortest distance all count as
            // closest. With tolerance 0.001 and distances 0.5, 0.500005 and 0.6, the first two are
            // kept.
            if (Math.Abs(shortestDist - dist) < (0.01 * tol))
                vertices.Add(v);
            }

        return IwStatus.Success;
        }
    }
