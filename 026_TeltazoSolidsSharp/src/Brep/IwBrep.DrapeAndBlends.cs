using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// This routine creates a IwBSplineCurve on the face by following a given curve.
        /// </summary>
        /// <param name="crOrigCurve">The curve to drape onto the surface of the brep.
        /// This curve is tessellated based on dChordHeightand dAngleTolerance.
        /// On each point of the tessellation the solver is used to find a closest face
        /// and event to create an drape curve on the surface for each point. Points
        /// that are not close to a face of the brep are skipped and one curve is
        /// fit through the remaining points.</param>
        /// <param name="dRightSideOffsetDistance">The distance to the right side of the curve to
        /// project the tessellated point onto the face of the brep. This can be used
        /// to offset the curve slightly in the air from the surface if needed.</param>
        /// <param name="lNumPoints">The number of tessellated points to create, used if
        /// the function is called with a tessellation type of
        /// SPW_IW_TESSELLATED_METHOD_ProportionalNumPoints. Suggested value is 20-50 points.</param>
        /// <param name="lUDegree">Reserved; the fit curve is always created with degree 3.</param>
        /// <param name="dChordHeight">The maximum chord height allowed in the tesselation if 
        /// SPW_IW_TESSELLATED_METHOD_ChordHeight is used.</param>
        /// <param name="dAngleTolerance">The maximum angle in radians between tangent
        /// segments, if tessellation type of SPW_IW_TESSELLATED_METHOD_AngleTolerance is
        /// used.  For example, a of 0.1 creates a tessellated point approximately every
        /// 5.730 degrees.</param>
        /// <param name="crDrapeBrep">The brep the curve will be draped upon.</param>
        /// <param name="bExtendCurveStart">If the curve starts outside the brep, this will
        /// extend the fit curve.  If there is not any points close to the brep, no
        /// curve will be extend, this will only extend a curve that is ending near a
        /// brep.</param>
        /// <param name="bExtendCurveEnd">If the curve ends outside the brep, this will
        /// extend the fit curve.  If there is not any points close to the brep, no
        /// curve will be extend, this will only extend a curve that is ending near a
        /// brep.</param>
        ///  <param name="rNewCurves">The new drape curves created.</param>
        public static void CreateDrapeCurve(
          IwCurve crOrigCurve,
          double dRightSideOffsetDistance,
          int lNumPoints,
          int lUDegree,
          double dChordHeight,
          double dAngleTolerance,
          IwBrep crDrapeBrep,
          bool bExtendCurveStart,
          bool bExtendCurveEnd,
          IwTArray<IwBSplineCurve> rNewCurves)
        {
            // Any curves left in the output from a previous call are dropped first, so the output
            // holds only this call's result: one curve on success.
            rNewCurves.ReSet();
            // Editing is switched off for the duration of the many solver queries and restored in
            // the finally block, so the brep's flag is left as it was even if a step throws.
            var originalEditingEnabled = crDrapeBrep.EditingEnabled;
            crDrapeBrep.EditingEnabled = false;

            try
            {
                IwTArray<double> tessParams = new IwTArray<double>();
                IwTArray<IwVector3d> tessPoints = new IwTArray<IwVector3d>();

                // The method argument is not passed here, so which of chord height, angle
                // tolerance or point count controls the spacing is decided inside Tessellate; all
                // three limits are handed over.
                crOrigCurve.Tessellate(
                    crOrigCurve.NaturalInterval,
                    dChordHeight,
                    dAngleTolerance,
                    lNumPoints,
                    tessParams,
                    tessPoints);

                // The same solution array is reused for every solver query, including the offset
                // query, so it must be read before the next BrepPointSolve call refills it.
                IwSolutionArray solutions = new IwSolutionArray(4);
                bool addedSomething = false;
                bool haventHitEnd = true;

                IwTArray<IwVector3d> drapePoints = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> drapeTangents = new IwTArray<IwVector3d>();

                for (int i = 0; i < tessParams.Size; i++)
                {
                    double t = tessParams[i];
                    IwVector3d pt = tessPoints[i];

                    IwTopologySolver.BrepPointSolve(
                        crDrapeBrep,
                        pt,
                        IwSolverOperationType.Minimize,
                        IwSolutionRequestedType.Single,
                        crDrapeBrep.Tolerance,
                        1.7976931348623158e+307,
                        null,
                        solutions);

                    if (solutions.Size == 0)
                    {
                        continue;
                    }
                    else
                    {
                        IwSolution firstSol = solutions[0];
                        // A closest hit can be an edge or a vertex rather than a face; those
                        // points are skipped because a surface and its UV are needed below.
                        IwFace face = firstSol.m_apObjects[0] as IwFace;
                        if (face == null)
                        {
                            continue;
                        }

                        // The first two entries of the solution start vector are taken as the face
                        // UV of the closest point.
                        IwVector2d uv = new IwVector2d(firstSol.m_vStart[0], firstSol.m_vStart[1]);
                        IwSurface surf = face.Surface;

                        IwVector3d point = new IwVector3d();
                        IwVector3d dU = new IwVector3d();
                        IwVector3d dV = new IwVector3d();
                        surf.Evaluate1stDerivatives(uv, true, true, out point, out dU, out dV);

                        IwVector3d[] drapeDers = new IwVector3d[2];
                        // Index 1 of the derivative array is the original curve's first derivative
                        // at t; it is dropped into the face's UV tangent plane so the drape
                        // tangent lies on the surface.
                        crOrigCurve.Evaluate(t, 1, true, drapeDers);

                        IwVector2d drapeSurfDir;
                        IwStatus st = surf.DropVector(uv, true, true, drapeDers[1], out drapeSurfDir);

                        // The drape tangent is rebuilt in 3D from the UV direction and the surface
                        // partials, so its length follows the surface parameterization, not the
                        // original curve's speed.
                        IwVector3d drapeTan = drapeSurfDir.x * dU + drapeSurfDir.y * dV;
                        if (dRightSideOffsetDistance != 0.0)
                        {
                            // The * operator on vectors is used here as a cross product: dU x dV
                            // is the surface normal, and tangent x normal points to the right side
                            // of the travel direction.
                            IwVector3d normal = dU * dV;
                            IwVector3d purp = drapeTan * normal;
                            // Unitize makes the offset exactly dRightSideOffsetDistance long; a
                            // negative distance offsets to the left instead.
                            purp.Unitize();
                            IwVector3d rightPoint = point + dRightSideOffsetDistance * purp;

                            // The offset point is solved back onto the brep, so the stored point
                            // lies on a face, possibly a different face, while the stored tangent
                            // still comes from the original face.
                            IwTopologySolver.BrepPointSolve(
                                crDrapeBrep,
                                rightPoint,
                                IwSolverOperationType.Minimize,
                                IwSolutionRequestedType.Single,
                                crDrapeBrep.Tolerance,
                                1.7976931348623158e+307,
                                null,
                                solutions);

                            if (solutions.Size == 0)
                            {
                                // If the offset point has no face, the whole sample is skipped,
                                // even though the unoffset point was found.
                                continue;
                            }

                            IwSolution offsetSol = solutions[0];
                            IwFace offsetFace = offsetSol.m_apObjects[0] as IwFace;
                            if (offsetFace == null)
                            {
                                continue;
                            }

                            IwVector2d offUv = new IwVector2d(offsetSol.m_vStart[0], offsetSol.m_vStart[1]);
                            offsetFace.Surface.EvaluatePoint(offUv, out point);
                        }

                        drapePoints.Add(point);
                        drapeTangents.Add(drapeTan);

                        // A hit at index 0 does not set this flag; the start is extended only if
                        // the first draped point comes after index 0, that is when the curve
                        // starts outside the brep.
                        if (i > 0 && drapePoints.Size == 1)
                        {
                            addedSomething = true;
                        }
                        // Reaching the last tessellated point clears the flag, so the end is
                        // extended only when the final sample missed the brep, that is when the
                        // curve leaves it.
                        if (i == tessParams.Size - 1)
                        {
                            haventHitEnd = false;
                        }
                    }
                }

                IwBSplineCurve drapeCurve;
                // The fit is always cubic with end tangents taken from each sample, whatever
                // lUDegree says; it gets every kept point, so gaps where points were skipped are
                // bridged by one curve.
                IwBSplineCurve.CreateInterpolatingCurve(
                    IwCurveParameterizationType.Centripetal,
                    3,
                    3,
                    drapePoints,
                    drapeTangents,
                    null,
                    true,
                    out drapeCurve);

                // Each extension adds 20% of the current parameter length, so an interval of [0,
                // 10] is extended to -2 at the start and 12 at the end.
                var natInt = drapeCurve.NaturalInterval;
                double extendStart = natInt.Min - 0.2 * natInt.Length;
                double extendEnd = natInt.Max + 0.2 * natInt.Length;

                if (bExtendCurveStart && addedSomething)
                {
                    // The extended curve replaces the fit curve, which is disposed; the end
                    // extension then works on this new curve but still uses extendEnd computed
                    // from the unextended interval.
                    IwBSplineCurve newCurve;
                    drapeCurve.CreateExtendedCurve(
                        extendStart,
                        IwContinuityType.GeometricContinuity1,
                        out newCurve,
                        false);

                    IwAssert.NotNull(newCurve);
                    drapeCurve.Dispose();
                    drapeCurve = newCurve;
                }

                if (bExtendCurveEnd && haventHitEnd)
                {
                    IwBSplineCurve newCurve;
                    drapeCurve.CreateExtendedCurve(
                        extendEnd,
                        IwContinuityType.GeometricContinuity1,
                        out newCurve,
                        false);

                    IwAssert.NotNull(newCurve);
                    drapeCurve.Dispose();
                    drapeCurve = newCurve;
                }

                rNewCurves.Add(drapeCurve);
            }
            finally
            {
                crDrapeBrep.EditingEnabled = originalEditingEnabled;
            }
        }

        /// <summary>
        ///  This routine creates a IwBSplineSurface by using a given surface, direction
        ///  and set of brep and polybreps to intersect.The source surface is
        ///  tessellated based on the number of U and V points given to define a grid and
        ///  then each grid point is projected through the brep.The first intersection of
        ///  the brep is used to trim the surface.
        /// </summary>
        /// <param name="crOrigSurface">The surface to use for the creation of the new planar trim surface.</param>
        /// <param name="bLockBorder">Reserved; currently not used.</param>
        /// <param name="bLockTangents">Reserved; currently not used.</param>
        /// <param name="lNumUPoints">The number of grid points in the U direction. More points usually
        /// creates an accurate surface especially with angled caps.</param>
        /// <param name="lUDegree">Reserved; the surface is always created with degree 3 in U.</param>
        /// <param name="lNumVPoints">The number of direction points in the V direction. More points usually
        /// create an accurate surface especially with angled caps.</param>
        /// <param name="lVDegree">Reserved; the surface is always created with degree 3 in V.</param>
        /// <param name="crDirection">The direction to project the grid points from the surface
        /// through the part. This can be used to make the brep flat or angled.</param>
        /// <param name="bUseSurfaceNormals">Use the normals of the supplied surface instead of
        /// just a projection direction to project through the part.</param>
        /// <param name="bFlipNormal">Flips the normal of the supplied surface if bUseSurfaceNormals is true.</param>
        /// <param name="dStepBackDistance">The solid found from the raycasting will be closer to
        /// the original surface than needed, stepping the points back over the the projection
        /// slightly with this value limits the risk of the solids being coincident.</param>
        /// <param name="crDrapeBreps">The solids to use for the creation of the new trim
        /// surface. There can be 0 brep's passed in or more than 1. If more
        /// than one solid is expected to be used the very first ray casted
        /// will be used to intersect against at a location. It is important to
        /// note that the surface will only be proved accurate for the very first
        /// solid that it is hit by.</param>
        /// <param name="crDrapePolys">The poly bodies to use for the creation of the new trim
        /// surface. There can be 0 brep's passed in or more than 1. If more
        /// than one solid is expected to be used the very first ray casted
        /// will be used to intersect against at a location. It is important to
        /// note that the surface will only be proved accurate for the very first
        /// solid that it is hit by.</param>
        /// <param name="rpNewSurface">The new fit surface generated.</param>
        public static void CreateDrapeSurface(
          IwSurface crOrigSurface,
          bool bLockBorder,
          bool bLockTangents,
          int lNumUPoints,
          int lUDegree,
          int lNumVPoints,
          int lVDegree,
          IwVector3d crDirection,
          bool bUseSurfaceNormals,
          bool bFlipNormal,
          double dStepBackDistance,
          IwTArray<IwBrep> crDrapeBreps,
          IwTArray<IwPolyBrep> crDrapePolys,
          out IwBSplineSurface rpNewSurface)
        {
            IwVector3d drapeDir = crDirection;
            // drapeDir is unitized for the offset arithmetic below, while the tracer gets the raw
            // crDirection.
            drapeDir.Unitize();
            IwTArray<IwGridElement> mesh = new IwTArray<IwGridElement>();
            IwTArray<double> intPts = new IwTArray<double>();
            IwTArray<double> intCrvs = new IwTArray<double>();

            IwRayTracer tracer;
            IwRayTracer.CreateRayTracer(crDrapeBreps, crDrapePolys, crDirection, 1, out tracer);
            IwExtent3d exBoundingBox = tracer.GetBoundingBox();
            IwVector3d vcSphereCent = new IwVector3d();
            double dSphereRadius;

            // The bounding sphere of all breps and poly bodies gives a start point for every ray
            // that lies outside the bodies.
            exBoundingBox.ComputeSphereBound(out vcSphereCent, out dSphereRadius);
            IwTArray<IwVector3d> fitPoints = new IwTArray<IwVector3d>(64);
            IwExtent2d uvDomain = crOrigSurface.NaturalUVDomain;
            IwSolution raySolution = new IwSolution();

            // Both loops run inclusive of the last index, so the grid has (lNumVPoints + 1) x
            // (lNumUPoints + 1) samples, for example 11 x 11 = 121 points for 10 and 10; a zero
            // count divides by zero in this parameter step.
            for (int j = 0; j <= lNumVPoints; j++)
            {
                double v = (j * 1.0) / (lNumVPoints * 1.0);
                // U varies fastest, so fitPoints are stored row by row in V, which is the order
                // the interpolation below reads them in.
                for (int k = 0; k <= lNumUPoints; k++)
                {
                    double u = (k * 1.0) / (lNumUPoints * 1.0);

                    IwVector2d paramUV = uvDomain.Evaluate(u, v);

                    IwVector3d pt = new IwVector3d();
                    crOrigSurface.EvaluatePoint(paramUV, out pt);

                    IwVector3d pos = new IwVector3d();
                    if (bUseSurfaceNormals)
                    {
                        IwVector3d norm = new IwVector3d();
                        crOrigSurface.EvaluateNormal(
                          paramUV,
                          true,
                          true,
                          out norm);

                        if (bFlipNormal)
                        {
                            norm = -norm;
                        }
                        pos = pt;
                        // In normal mode drapeDir is overwritten on each sample, and the ray
                        // starts at the surface point itself rather than outside the bodies.
                        drapeDir = norm;
                    }
                    else
                    {
                        double distAlongLine;
                        IwGeometryUtilities.LineClosestPoint(
                          pt,
                          drapeDir,
                          vcSphereCent,
                          out distAlongLine);
                        // The ray start is moved to the point on the line nearest the sphere
                        // centre, then two radii back against the direction, so it starts outside
                        // the whole bounding sphere.
                        pos = pt + (distAlongLine * drapeDir) - 2 * dSphereRadius * drapeDir;
                    }

                    bool bDidFire;
                    tracer.FireRay(
                      pos,
                      drapeDir,
                      1.7976931348623158e+307,
                      out bDidFire,
                      ref raySolution,
                      mesh,
                      intPts,
                      intCrvs);

                    if (bDidFire)
                    {
                        // Entries 3 to 5 of the solution start vector are read as the 3D hit point
                        // of the first intersection.
                        IwVector3d vectorSolutionPoint =
                        new IwVector3d(raySolution.m_vStart[3], raySolution.m_vStart[4], raySolution.m_vStart[5]);
                        // The hit is pulled back along the ray by the step-back distance so the
                        // fitted surface sits just off the solid instead of coinciding with it.
                        vectorSolutionPoint -= (dStepBackDistance * drapeDir);
                        fitPoints.Add(vectorSolutionPoint);
                    }
                    else
                    {
                        // A missed ray keeps the original surface point, so the grid stays
                        // complete and the interpolation's point count always matches.
                        fitPoints.Add(pt);
                    }
                }
            }

            // Rows are passed as V count then U count to match the fill order; the degree is
            // always 3 in each direction, so each direction needs at least 4 points.
            IwBSplineSurface.InterpolatePoints(
              fitPoints,
              lNumVPoints + 1,
              lNumUPoints + 1,
              3,
              3,
              null,
              null,
              null,
              IwCurveParameterizationType.Centripetal,
              out rpNewSurface);
        }

        /// <summary>
        /// Samples both curves at matching normalized parameters and returns the maximum gap plus
        /// the mean of the running maximum; lower values mean better matched parameterizations and
        /// are only used for comparison.
        /// </summary>
        private static double ComputeCurveDeviation(int lDiscretization, IwCurve pCrv1, IwCurve pCrv2)
        {
            double ds_max = 0;
            IwExtent1d intCrv1 = pCrv1.NaturalInterval;
            IwExtent1d intCrv2 = pCrv2.NaturalInterval;
            double dsAcc = 0;
            for (int i = 0; i <= lDiscretization; i++)
            {
                double t1 = (i * 1.0) / (lDiscretization * 1.0);
                if (i == lDiscretization)
                {
                    t1 = 1.0;
                }

                IwVector3d point = new IwVector3d();
                pCrv1.EvaluatePoint(intCrv1.Evaluate(t1), out point);
                IwVector3d pointc = new IwVector3d();
                pCrv2.EvaluatePoint(intCrv2.Evaluate(t1), out pointc);

                double ds = point.DistanceBetweenSquared(pointc);

                if (ds > ds_max)
                {
                    ds_max = ds;
                }
                // The running maximum is accumulated here rather than each sample's own distance,
                // so the mean term is weighted toward early large gaps.
                dsAcc += IwMath.Sqrt(ds_max);

            }

            return IwMath.Sqrt(ds_max) + dsAcc / (lDiscretization + 1);

        }

        /// <summary>
        /// Returns true when the vertex touches at most two lamina edges and, if there are two,
        /// their tangents at the vertex are within 1 degree; a third lamina edge always gives
        /// false.
        /// </summary>
        public bool HasTangentLaminaVertex(IwVertex vertex)
        {
            IwTArray<IwVertexuse> cVertexUses = new IwTArray<IwVertexuse>();
            vertex.GetVertexuses(cVertexUses);
            int iLaminaCount = 0;
            IwVector3d normal1 = IwVector3d.Zero;

            using (IEnumerator<IwVertexuse> enumerator = cVertexUses.GetEnumerator())
            {
                while(enumerator.MoveNext())
                {
                    var vertexUse = enumerator.Current;
                    IwEdgeuse edgeUse = vertexUse.Edgeuse;
                    IwEdge edge = edgeUse.Edge;

                    if (edge.IsLamina())
                    {
                        iLaminaCount++;
                        IwExtent1d intval = edge.Interval;
                        double vertexu = intval.Min;
                        // For an oppositely oriented use the vertex is at the interval maximum, so
                        // the tangent is taken at that end.
                        if (edgeUse.Orientation == IwOrientationType.OppositeOrientation)
                        {
                            vertexu = intval.Max;
                        }

                        IwVector3d tangent, binormal,normal2,position;
                        edgeUse.EvaluateBinormal(vertexu, true, out normal2, out tangent, out binormal, out position);
                        switch (iLaminaCount)
                        {
                            case 1:
                                normal1 = tangent;
                                break;
                            case 2:
                                // The tangents are compared as directed vectors, so two lamina
                                // edges meeting head to head at about 180 degrees count as not
                                // tangent.
                                if (normal1.AngleBetweenInDegrees(tangent) > 1)
                                {
                                    return false;
                                }
                                break;
                            default:
                                return false;
                        }
                    }
                }
            }
                return true;
            
        }

        /// <summary>
        /// Both ends of the lamina edge use, its own vertex and the vertex of the next use, must
        /// pass the tangent test.
        /// </summary>
        public bool HasTangentLaminaEnds(IwEdgeuse laminaEdgeuse)
        {
            IwVertex vertex = laminaEdgeuse.Vertexuse.Vertex;
            IwVertex ccwVertex = laminaEdgeuse.CCWEdgeuse.Vertexuse.Vertex;
            if (!HasTangentLaminaVertex(vertex))
            {
                return false;
            }
            if (!HasTangentLaminaVertex(ccwVertex))
            {
                return false;
            }
            return true;

        }

        public void CreateEdgeEdgeBlend(
          IwEdgeEdgeBlend crEEBlend,
          IwEdgeuse cpEdgeuse1,
          IwEdgeuse cpEdgeuse2,
          out IwSurface rpBlendSurface)
        {
            rpBlendSurface = null;
            // Blend type 0 means no blend; the output stays null.
            if (crEEBlend.m_lBlendType == 0)
            {
                return;
            }

            IwBSplineCurve bCurve1 = cpEdgeuse1.Edge.CreateNURBSTrimmedCurve();
            IwExtent1d intv1;

            // Rational curves are approximated by non-rational ones within the brep tolerance so
            // that later compatibility and synchronization work on polynomial curves.
            if (bCurve1.IsRational)
            { 
                IwBSplineCurve nnc;
                bCurve1.ApproximateRationalCurve(this.Tolerance, out nnc);
                bCurve1.Dispose();
                bCurve1 = nnc;
            }
            intv1 = bCurve1.NaturalInterval;
            if (cpEdgeuse1.Orientation == IwOrientationType.OppositeOrientation)
            {
                bCurve1.ReverseParameterization(intv1, ref intv1);
            }

            IwBSplineCurve bCurve2 = cpEdgeuse2.Edge.CreateNURBSTrimmedCurve();

            IwExtent1d intv2;
            if (bCurve2.IsRational)
            {
                IwBSplineCurve nnc;
                bCurve2.ApproximateRationalCurve(this.Tolerance, out nnc);
                bCurve2.Dispose();
                bCurve2 = nnc;
            }

            intv2 = bCurve2.NaturalInterval;
            if (cpEdgeuse2.Orientation == IwOrientationType.OppositeOrientation)
            {
                bCurve2.ReverseParameterization(intv2, ref intv2);
            }

            var pts1 = new IwVector3d[2];
            var pts2 = new IwVector3d[2];
            bCurve1.Evaluate(intv1.Evaluate(0.5), 1, true, pts1);
            bCurve2.Evaluate(intv2.Evaluate(0.5), 1, true, pts2);
            // A negative dot product of the mid tangents means the curves run opposite ways;
            // reversing the second one keeps the blend from twisting.
            if (pts1[1].Dot(pts2[1]) < 0.0)
            {
                bCurve2.ReverseParameterization(intv2, ref intv2);
            }

            IwTArray<IwBSplineCurve> curvesToMakeCompatible = new IwTArray<IwBSplineCurve>();
            curvesToMakeCompatible.Add(bCurve1);
            curvesToMakeCompatible.Add(bCurve2);


            IwTArray<IwBSplineCurve> bCurve1and2 = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> newBCurves = new IwTArray<IwBSplineCurve>();

            IwBSplineCurve.MakeCurvesCompatible(
              new IwTArray<IwBSplineCurve>()
              {
              bCurve1,bCurve2
              },
              this.m_dTol / 100.0);

            if (!crEEBlend.m_bSkipSyncronizations)
            {
                double dCurrentLength = bCurve1.ApproximateLength(bCurve1.NaturalInterval, 10);
                IwVector3d p1, p2, p3, p4;
                bCurve1.GetEnds(out p1, out p2);
                bCurve2.GetEnds(out p3, out p4);

                // Edge length over mean end gap gives the subdivision count, then it is divided by
                // 3; for example length 30 and gap 2 give 15, then 5. A ratio under 3 gives 0, and
                // equal end points give a zero gap and an infinite ratio.
                double dAverageDistance = (p1.DistanceBetween(p3) + p2.DistanceBetween(p4)) / 2;
                double ppp = dCurrentLength / dAverageDistance;
                int lSubDivisions = (int)Math.Max(1.0, ppp);

                lSubDivisions = lSubDivisions / 3;
                

                // Synchronization is tried in both curve orders and against arc-length
                // parameterization, and the variant with the lowest deviation is kept.
                IwBSplineCurve.SyncronizeByPurpendiculars(curvesToMakeCompatible, lSubDivisions, bCurve1and2);
                if (bCurve1.Degree > 2 || bCurve2.Degree > 2)
                {
                    IwBSplineCurve.MakeCurvesCompatible(
                      new IwTArray<IwBSplineCurve>()
                      {
                        bCurve1and2[0], bCurve1and2[1]
                      },
                      this.m_dTol / 100.0);
                }

                double bestDelta = ComputeCurveDeviation(100, bCurve1and2[0], bCurve1and2[1]);

                int size1 = newBCurves.Append(bCurve1and2);
                bCurve1and2.ReSet();

                curvesToMakeCompatible.ReSet();
                curvesToMakeCompatible.Add(bCurve2);
                curvesToMakeCompatible.Add(bCurve1);

                IwBSplineCurve.SyncronizeByPurpendiculars(curvesToMakeCompatible, lSubDivisions, bCurve1and2);
                if (bCurve1.Degree > 2 || bCurve2.Degree > 2)
                {
                    IwBSplineCurve.MakeCurvesCompatible(
                      new IwTArray<IwBSplineCurve>()
                      {
                        bCurve1and2[1], bCurve1and2[0]
                      },
                      this.m_dTol / 100.0);
                }

                double newDelta = ComputeCurveDeviation(100, bCurve1and2[0], bCurve1and2[1]);

                if (newDelta < bestDelta)
                {
                    bestDelta = newDelta;
                    newBCurves[0].Dispose();
                    newBCurves[1].Dispose();
                    newBCurves.ReSet();
                    // The second run took the curves in swapped order, so its results are put back
                    // in the order curve 1 then curve 2.
                    newBCurves.Add(bCurve1and2[1]);
                    newBCurves.Add(bCurve1and2[0]);
                }
                else
                {
                    bCurve1and2[0].Dispose();
                    bCurve1and2[1].Dispose();
                }
                bCurve1and2.ReSet();

                IwBSplineCurve bCurve3 = new IwBSplineCurve(bCurve1);
                bCurve3.ReparametrizeWithArcLength();
                IwBSplineCurve bCurve4 = new IwBSplineCurve(bCurve2);
                bCurve4.ReparametrizeWithArcLength();

                var newDelta1 = ComputeCurveDeviation(100, bCurve3, bCurve4);

                if (newDelta1 < bestDelta)
                {
                    bestDelta = newDelta1;
                    newBCurves[0].Dispose();
                    newBCurves[1].Dispose();
                    newBCurves.ReSet();
                    newBCurves.Add(bCurve3);
                    newBCurves.Add(bCurve4);
                }

                // The synchronized pair replaces the original only if it cuts the deviation by
                // more than 5%, so small gains do not alter the edges.
                if (ComputeCurveDeviation(100, bCurve1, bCurve2) * 0.95 > bestDelta)
                {
                    if (newBCurves.Size > 1)
                    {
                        bCurve1.Dispose();
                        bCurve2.Dispose();
                        bCurve1 = newBCurves[0];
                        bCurve2 = newBCurves[1];
                    }
                }

                if (bCurve1.Degree > 2 || bCurve2.Degree > 2)
                {
                    IwBSplineCurve.MakeCurvesCompatible(
                      new IwTArray<IwBSplineCurve>()
                      {
                        bCurve1, bCurve2
                      },
                      0.000001);
                }

            }
            IwBSplineSurface guideSurface = null;
            IwBSplineSurface guideSurface2 = null;

            int lNumSamples = 50;
            IwBSplineSurface newGuideSurface = null;
            IwDerivSurfDefinition DSurf = new IwDerivSurfDefinition();
            {
                DSurf.m_lNumSamples = lNumSamples;
                DSurf.m_eCurvatureType = IwCurvatureType.G3FromSurface;

                if (crEEBlend.m_dAngleEdge1 != 0)
                {
                    DSurf.m_eCurvatureType = IwCurvatureType.NoCurvature;
                }

                IwDerivMorph derivMorph = default(IwDerivMorph);
                derivMorph.m_dParameter = 0;
                derivMorph.m_dTanLength = crEEBlend.m_dStrengthEdge1;
                // A tangent strength is only used when both ends of the edge touch at most one
                // tangent lamina; otherwise the strength is zeroed and no guide surface is built
                // for that side.
                if (derivMorph.m_dTanLength > 0.0 && !HasTangentLaminaEnds(cpEdgeuse1))
                {
                    derivMorph.m_dTanLength = 0.0;
                }
                derivMorph.m_dRotationAroundCurveDeg = crEEBlend.m_dAngleEdge1;
                derivMorph.m_dRotationAlongCurveDeg = 0;
                derivMorph.m_dRadiusOfCurvature = 0.0;
                derivMorph.m_dAccelaration = 0.0;
                DSurf.m_vMorphs.Add(derivMorph);
                // This setting overrides the curvature type chosen above, so the first derivative
                // surface is always built without curvature.
                DSurf.m_eCurvatureType = IwCurvatureType.NoCurvature;

                if (crEEBlend.m_lBlendType > 1 && derivMorph.m_dTanLength > 0.0)
                {
                    cpEdgeuse1.CreateDirectedDerivativeSurface(DSurf, bCurve1, bCurve2, false, out newGuideSurface);
                }

                DSurf.m_eCurvatureType = IwCurvatureType.G3FromSurface;

                if (crEEBlend.m_dAngleEdge1 != 0)
                {
                    DSurf.m_eCurvatureType = IwCurvatureType.NoCurvature;
                }

                DSurf.m_vMorphs.ReSet();
                derivMorph.m_dTanLength = crEEBlend.m_dStrengthEdge2;
                if (derivMorph.m_dTanLength > 0.0 && !HasTangentLaminaEnds(cpEdgeuse2))
                {
                    derivMorph.m_dTanLength = 0.0;
                }
                derivMorph.m_dRotationAroundCurveDeg = crEEBlend.m_dAngleEdge2;
                DSurf.m_vMorphs.Add(derivMorph);

                if (crEEBlend.m_lBlendType > 1 && derivMorph.m_dTanLength > 0.0)
                {
                    cpEdgeuse2.CreateDirectedDerivativeSurface(DSurf, bCurve2, bCurve1, false, out guideSurface2);
                }
            }

            // A null guide surface is passed on when no derivative surface was built for that
            // edge.
            IwBlendSection lBlendSection = new IwBlendSection(bCurve1, newGuideSurface, IwSrfParamType.VDirection, false);
            lBlendSection.SetTangentScale(crEEBlend.m_dStrengthEdge1);

            IwBlendSection rBlendSection = new IwBlendSection(bCurve2, guideSurface2, IwSrfParamType.VDirection, false);
            rBlendSection.SetTangentScale(crEEBlend.m_dStrengthEdge2);
            // The second section's surface tangent is flipped because that guide surface was built
            // from the opposite edge toward the first.
            rBlendSection.FlipSurfaceTangentDirectionFlag = true;

            IwTArray<IwBlendSection> BlendSections = new IwTArray<IwBlendSection>();
            BlendSections.Add(lBlendSection);
            BlendSections.Add(rBlendSection);


            IwBlendSurface blendSrf = new IwBlendSurface(crEEBlend.m_dApproximationTol / 10.0, crEEBlend.m_dAngleTol, 0.0, 0.0);
            blendSrf.SetNumberRailSteps(1);
            blendSrf.SetSurfaceInterpolation(IwSurfaceInterpolationType.Addaptive);
            blendSrf.SetBlendType(1);
            blendSrf.SetAutoOrientTangents(false);
            blendSrf.SetAutoOrientCurves(false);
            blendSrf.SetMaxSubdivisionLevel(8);
            blendSrf.SetTwoSidedBlend(crEEBlend.m_bTwoSidedBlend);
            blendSrf.SetTwoSidedMiddleBulge(crEEBlend.m_dTwoSidedMiddleBulge);
            blendSrf.SetTwoSidedStartSize(crEEBlend.m_dTwoSidedStartSize);
            blendSrf.SetTwoSidedEndSize(crEEBlend.m_dTwoSidedEndSize);
            blendSrf.SetFadeOutTwoSided(false);
            blendSrf.SetProportionalBlending(false);
            blendSrf.set_poor_blend_quality(crEEBlend.m_bPreventInflection);

            int lExactDegree = 1;
            int lRailUsage = crEEBlend.m_lRailUsage;
            bool bCenteredBlend = false;
            double dMinBlendWidth = 1.0;
            // Blend types 1 to 3 map to continuity 0 to 2.
            blendSrf.SetContinuity(crEEBlend.m_lBlendType - 1);
            blendSrf.InterpolateCurves(BlendSections, lExactDegree, lRailUsage, bCenteredBlend, dMinBlendWidth, out guideSurface);
            rpBlendSurface = guideSurface;
        }

        public void CreateEdgePointBlend(
int lBlendDegree,
double dBlendScale,
IwEdgeuse cpEdgeuse1,
IwVector3d crPoint,
out IwSurface rpBlendSurface)
        {
            rpBlendSurface = null;

            IwBSplineCurve pEdgeCurve = cpEdgeuse1.Edge.CreateNURBSTrimmedCurve();

            // Knot dampening only applies to cubic edge curves.
            if (pEdgeCurve.Degree == 3)
            {
                pEdgeCurve.DampenKnotSpacing(2.0, 3);
            }

            IwBSplineCurve pCollapsedCurve = new IwBSplineCurve(pEdgeCurve);

            {
                int lNumControlPoints = pCollapsedCurve.NumberControlPoints;
                for (int j = 0; j < lNumControlPoints; j++)
                {
                    IwVector3d vPoint = IwVector3d.Zero;
                    double dWeight;
                    pCollapsedCurve.GetControlPoint(IwControlPointFormType.HomogeneousRational, j, ref vPoint, out dWeight);

                    // Every control point of the copy is moved to the target point with weight 1,
                    // collapsing it to that point while it keeps the edge curve's knots.
                    pCollapsedCurve.SetControlPoint(IwControlPointFormType.HomogeneousRational, j, crPoint, 1.0);
                }
            }

            // Only degree 1, a ruled surface from the edge to the point, is built; any other
            // degree leaves the output null.
            if (lBlendDegree == 1)
            {
                IwBSplineSurface newndSurface;
                IwBSplineSurface.CreateRuledSurface(pEdgeCurve, pCollapsedCurve, IwSrfParamType.UDirection, out newndSurface);

                rpBlendSurface = newndSurface;

                return;
            }
        }

        public void CreateFaceFromSurface(
          IwSurface pSurface,
          IwExtent2d crUVDomain,
          out IwFace rpNewFace)
        {
            IwShell pShell;
            this.CreateFaceInRegionFromSurface(
              this.InfiniteRegion,
              pSurface,
              crUVDomain,
              out pShell,
              out rpNewFace);

        }
    }
}
