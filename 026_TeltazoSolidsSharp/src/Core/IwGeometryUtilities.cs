using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Core {
    public partial class IwGeometryUtilities {

        public IwGeometryUtilities() {}

        /// <summary>Provide a point given an origin, angle, and radius.</summary>
        public static IwVector3d PolarCoordinate2D(IwVector3d origin, double xAngle, double radius) {
            IwAxis2Placement coord_system = IwAxis2Placement.Identity;
            // The angle is in degrees about +Z. The point lies radius along the rotated X axis
            // from origin.
            coord_system.RotateAboutAxisDegrees(xAngle, IwVector3d.UnitZ);
            IwVector3d xaxis = coord_system.XAxis;
            return origin + radius * xaxis;
        }

        /// <summary>
        /// A triangle defined by three points is tested against a query point.
        /// If the triangle is degenerate, foundPoint will return false.
        /// Returns the distance point_to_closestpoint_on_triangle_boundary^2.
        /// If a triangle edge or vertex is the closest point, the closest point will be marked.
        /// </summary>
        public static void ClosestPointToTriangle(IwExtent3d bbox, IwVector3d p0, IwVector3d p1, IwVector3d p2, 
                                                  IwVector3d testPoint, out bool foundPoint, out double closestDistanceSquared, out IwVector3d closestPoint) {
            foundPoint = false;
            closestDistanceSquared = 0.0;
            closestPoint = IwVector3d.Zero;

            // Avoid the degenerate case.
            IwVector3d normal = (p0 - p2) * (p1 - p2);
            // The squared-length threshold 1e-24 means a cross product shorter than 1e-12. Such
            // triangles leave foundPoint false and the outputs zeroed.
            if (normal.LengthSquared() < 1.0e-24) {
                return;
            }
            normal.Unitize();

            // Pt closest to testPoint in the plane of the triangle.
            IwVector3d ptInPlane = LineClosestPoint(testPoint, normal, p0);

            // Clamping factor.  Used for handling numerical noise.
            double clampFactor = 1.0e-12;

            //
            // Case 1) 
            // Set the closestPoint to the point in the triangle that is closest to testPoint.
            // If the testPoint is outside the triangle, this will be consistent with one of
            // the other three cases of closestE2Edge, closestE1Edge, or closestE0Edge.  These
            // three cases will also handle non-convex triangles.
            //
            if (bbox.ContainsPoint3d(ptInPlane, clampFactor)) {
                IwVector3d barycentric;
                // Only a projected point inside the box is tested with barycentrics. Anything
                // outside falls through to the edge and vertex search, so bbox must contain the
                // triangle for interior hits to be found.
                if (IsPointInTriangleFast(p0, p1, p2, ptInPlane, out barycentric)) {
                    foundPoint = true;
                    closestDistanceSquared = testPoint.DistanceBetweenSquared(ptInPlane);
                    closestPoint = ptInPlane;
                    return;
                }
            }

            //
            // It is cheaper to test the triangle edges than to track which edges should be tested
            // based on the new bbox.
            //
            IwVector3d edgeV0 = p1 - p0;
            IwVector3d edgeV1 = p2 - p1;
            IwVector3d edgeV2 = p0 - p2;

            // Case 2) Test edge0 
            // Is the closest point the projection of testPoint onto edge0?
            double edge0Parameter;
            LineClosestPoint(p0, edgeV0, testPoint, out edge0Parameter);

            // Case 3) Test edge1
            // Is the closest point the projection of testPoint onto edge1?
            double edge1Parameter;
            LineClosestPoint(p1, edgeV1, testPoint, out edge1Parameter);

            // Case 4) Test edge2
            // Is the closest point the projection of testPoint onto edge2?
            double edge2Parameter;
            LineClosestPoint(p2, edgeV2, testPoint, out edge2Parameter);

            //
            // Find the closest
            //
            closestPoint = p0;
            closestDistanceSquared = p0.DistanceBetweenSquared(testPoint);

            // Compare edge0
            if (edge0Parameter >= 1.0) {
                // edge0's closest point is p1
                double currentDistanceSquared = p1.DistanceBetweenSquared(testPoint);
                if (currentDistanceSquared < closestDistanceSquared) {
                    closestDistanceSquared = currentDistanceSquared;
                    closestPoint = p1;
                }
            }
            else 
            if (edge0Parameter > 0.0) {
                // edge0's closest point is a point in the interior of edge0
                IwVector3d closestPointOnEdge0 = p0 + edge0Parameter * edgeV0;
                double currentDistanceSquared = closestPointOnEdge0.DistanceBetweenSquared(testPoint);
                if (currentDistanceSquared < closestDistanceSquared) {
                    closestDistanceSquared = currentDistanceSquared;
                    closestPoint = closestPointOnEdge0;
                }
            }

            // Compare edge1
            if (edge1Parameter >= 1.0) {
                // edge1's closest point is p2
                double currentDistanceSquared = p2.DistanceBetweenSquared(testPoint);
                if (currentDistanceSquared < closestDistanceSquared) {
                    closestDistanceSquared = currentDistanceSquared;
                    closestPoint = p2;
                }
            }
            else
            if (edge1Parameter > 0.0) {
                // edge1's closest point is a point in the interior of edge1
                IwVector3d closestPointOnEdge1 = p1 + edge1Parameter * edgeV1;
                double currentDistanceSquared = closestPointOnEdge1.DistanceBetweenSquared(testPoint);
                if (currentDistanceSquared < closestDistanceSquared) {
                    closestDistanceSquared = currentDistanceSquared;
                    closestPoint = closestPointOnEdge1;
                }
            }

            // Compare edge2
            if (edge2Parameter > 0.0 && edge2Parameter < 1.0) {
                // edge2's closest point is a point in the interior of edge2
                IwVector3d closestPointOnEdge2 = p2 + edge2Parameter * edgeV2;
                double currentDistanceSquared = closestPointOnEdge2.DistanceBetweenSquared(testPoint);
                if (currentDistanceSquared < closestDistanceSquared) {
                    closestDistanceSquared = currentDistanceSquared;
                    closestPoint = closestPointOnEdge2;
                }
            }

            foundPoint = true;
        }

        /// <summary>Calculate a barycentric coordinate.</summary>
        public static IwVector3d ComputeBaryCentricCoordinate(IwTArray<IwVector3d> crFaceVects, IwTArray<double> rWeights) {
            IwVector3d bcco = new IwVector3d(0, 0, 0);
            for (int i = 0; i < crFaceVects.Size; i++) {
                bcco += crFaceVects[i] * rWeights[i];
            }
            return bcco;
        }

        /// <summary>Find the cotangent between vector A and B.</summary>
        public static double CoTangent(IwVector3d crVecA, IwVector3d crVecB, IwVector3d crVecC) {
            IwVector3d A = crVecA - crVecB;
            IwVector3d B = crVecC - crVecB;
            IwVector3d AB_normal = B * A;
            // Collinear vectors return 1 instead of dividing by a near-zero cross product.
            if (AB_normal.Length() < 1.0e-12) {
                return 1.0;
            }
            // Cotangent of the angle at crVecB between A and C, computed as dot over cross length.
            // Example: A = (1,0,0), B at the origin, C = (1,1,0) gives 1 / 1 = 1, which is 45°.
            return B.Dot(A) / AB_normal.Length();
        }

        /// <summary>Obtain barycentric weights.</summary>
        public static void ComputeBaryCentricWeights(IwVector3d point, IwTArray<IwVector3d> crFaceVects, IwTArray<double> rWeights) {
            int num_pts = crFaceVects.Size;
            double totalWeight = 0.0;
            rWeights.SetSize(num_pts);
            for (int i = 0; i < num_pts; i++) {
                rWeights[i] = 0.0;
            }

            for (int a = 0; a < num_pts; a++) {
                int d = (a + 1) % num_pts;

                IwVector3d AB = crFaceVects[d] - crFaceVects[a];
                IwVector3d AX = point - crFaceVects[a];
                double tol = 1.0e-12 * (1 + point.MaxDimension);
                IwVector3d crossProd = AB * AX;
                // A point on the line through an edge gets linear weights on that edge's two
                // vertices, and all other weights stay zero. Example: the midpoint of an edge gets
                // 0.5 and 0.5. The test is against the infinite line, so the first edge whose line
                // passes through the point wins.
                if (crossProd.Length() < tol) {
                    double dist_AX = point.DistanceBetween(crFaceVects[a]);
                    double dist_XB = point.DistanceBetween(crFaceVects[d]);
                    double dsum = dist_AX + dist_XB;
                    rWeights[a] = dist_XB / dsum;
                    rWeights[d] = dist_AX / dsum;

                    /// note: In this case we are assured all the other weights are zero.
                    return;
                }
            }

            for (int i = 0; i < num_pts; i++) {
                int before = (i + num_pts - 1) % num_pts;
                int after = (i + 1) % num_pts;

                // check to see whether the point is on an end point.
                double xx;
                IwVector3d X = point - crFaceVects[i];
                xx = X.LengthSquared();
                // A point on a vertex is caught by the edge test above. This guard only keeps a
                // near-zero squared distance from becoming a divisor.
                if (xx < 1.0e-24) {
                    continue;
                }

                IwVector3d pointI = crFaceVects[i];
                IwVector3d pointB = crFaceVects[before];
                IwVector3d pointA = crFaceVects[after];
                // Weight of vertex i: the sum of the cotangents of the angles at vertex i toward
                // its two neighbours, divided by the squared distance to the point.
                rWeights[i] = (CoTangent(point, pointI, pointB) + CoTangent(point, pointI, pointA)) / xx;
                totalWeight += rWeights[i];
            }

            for (int i = 0; i < num_pts; i++) {
                // Normalised to sum to 1. If every term was skipped, totalWeight is 0 and the
                // weights become non-finite.
                rWeights[i] = rWeights[i] / totalWeight;
            }
        }

        /// <summary>Sorts a set of points along a line.</summary>
        public static void SortPointsAlongLine(IwVector3d crLinePoint, IwVector3d crLineVector, IwTArray<IwVector3d> crPoints, IwTArray<int> rSortedIndex) {
            rSortedIndex.ReSet();
            IwTArray<double> paramArray = new IwTArray<double>();
            for (int i = 0; i < crPoints.Size; i++) {
                double paramLoc;
                LineClosestPoint(crLinePoint, crLineVector, crPoints[i], out paramLoc);
                paramArray.Add(paramLoc);
            }

            for (int i = 0; i < paramArray.Size; i++) {
                double param = paramArray[i];

                // Special first case.
                if (rSortedIndex.Size == 0) {
                    rSortedIndex.Add(i);
                }

                // Try to add to the end.
                else {
                    // do a binary search instead.
                    int s = 0;
                    int e = rSortedIndex.Size - 1;
                    // Equal parameters append after the last element or go before the first, so
                    // the relative order of ties at either end depends on which test matches
                    // first.
                    if (param >= paramArray[rSortedIndex.LastElement]) {
                        rSortedIndex.Add(i);
                    }
                    else if (param <= paramArray[rSortedIndex[0]]) {
                        rSortedIndex.InsertAt(0, i);
                    }
                    else {
                        // Invariant: params[sorted[s]] < param <= params[sorted[e]]. Narrowing
                        // stops when s and e are adjacent, and inserting at e keeps ascending
                        // order. Example: sorted params 0, 2, 5 and param 3 stop at s = 1, e = 2,
                        // and the new index goes between 2 and 5.
                        while ((s != e - 1) && (s != e)) {
                            int h = (s + e) / 2;
                            if (param > paramArray[rSortedIndex[h]]) {
                                s = h;
                            }
                            else {
                                e = h;
                            }
                        }

                        rSortedIndex.InsertAt(e, i);
                    }
                }
            }
        }

        /// <summary>Sort an array of doubles.</summary>
        public static void BubbleSortDoubleArray(IwTArray<double> rDoubles) {
            // Exchange sort in ascending order, O(n²), done in place.
            for (int i = 0; i < rDoubles.Size; i++) {
                for (int j = (i + 1); j < rDoubles.Size; j++) {
                    double u = rDoubles[i];
                    double w = rDoubles[j];
                    if (u > w) {
                        double t = rDoubles[i];
                        rDoubles[i] = rDoubles[j];
                        rDoubles[j] = t;
                    }
                }
            }
        }

        /// <summary>Reverse a vector about an grid plane.</summary>
        public static IwVector3d VectorMirror(IwVector3d crVector, IwVector3d crPlaneNormal) {
            IwVector3d unitPlaneNormal = crPlaneNormal;
            if (unitPlaneNormal.LengthSquared() > 1.0e-24) {
                unitPlaneNormal.Unitize();
                IwVector3d PerpendicularComponent = new IwVector3d(0, 0, 0);
                VectorProjectToPlane(crVector, unitPlaneNormal, out PerpendicularComponent);
                // Keeps the in-plane part of the vector and negates the part along the normal. A
                // near-zero normal returns the vector unchanged.
                IwVector3d normalComponent = unitPlaneNormal * unitPlaneNormal.Dot(crVector);
                normalComponent = -normalComponent;
                return (PerpendicularComponent + normalComponent);
            }
            else {
                return crVector;
            }
        }

        /// <summary>Dampens the knots causing more uniformly spaced knots.</summary>
        public static void DampenKnots(double dMaximumDeltaFactor, int lMultiplicityOfNewKnots, IwTArray<double> rKnotVector, IwTArray<double> rNewKnots) {
            bool bFinished = false;
            while (!bFinished) {
                bFinished = true;
                for (int i = 0; i < rKnotVector.Size - 1; i++) {
                    bool bInsert = false;
                    double dKnotInterval = rKnotVector[i + 1] - rKnotVector[i];
                    // Zero-length intervals (repeated knots) are left alone and are never compared
                    // as the current interval. As a neighbour they are skipped as well, so they
                    // never force a split.
                    if (dKnotInterval < 1.0e-12) {
                        continue;
                    }

                    if (i > 0) {
                        double dForeInterval = rKnotVector[i] - rKnotVector[i - 1];
                        // An interval more than dMaximumDeltaFactor times a neighbour is halved.
                        // Equal neighbours have ratio 1, so the loop only settles when the factor
                        // exceeds 1.
                        if (dForeInterval >= 1.0e-12 && dKnotInterval / dForeInterval > dMaximumDeltaFactor) {
                            bInsert = true;
                        }
                    }

                    if (i < rKnotVector.Size - 2) {
                        double dAftInterval = rKnotVector[i + 2] - rKnotVector[i + 1];
                        if (dAftInterval >= 1.0e-12 && dKnotInterval / dAftInterval > dMaximumDeltaFactor) {
                            bInsert = true;
                        }
                    }

                    if (bInsert) {
                        bFinished = false;
                        double dNewKnot = (rKnotVector[i + 1] + rKnotVector[i]) / 2.0;
                        // Inserting mid-loop shifts the vector, so i + 1 now indexes the new left
                        // half. Passes repeat until a full pass inserts nothing.
                        rKnotVector.InsertAt(i + 1, dNewKnot, 1);

                        // Insert the knot in order into list of new knots
                        int lNewKnotInsertAtIdx = rNewKnots.Size;
                        for (int j = 0; j < rNewKnots.Size; j++) {
                            if (rNewKnots[j] > dNewKnot) {
                                lNewKnotInsertAtIdx = j;
                                break;
                            }
                        }
                        // rNewKnots is kept in ascending order, and each new knot is added
                        // lMultiplicityOfNewKnots times.
                        rNewKnots.InsertAt(lNewKnotInsertAtIdx, dNewKnot, lMultiplicityOfNewKnots);
                    }
                }
            }
        }

        /// <summary>Find a best fit circular arc from two points and their tangents.</summary>
        public static void BestFitCircleFromPointsTangents(IwVector3d sP1, IwVector3d sTan1, IwVector3d sP2, IwVector3d sTan2, 
                                                           double dAngleTolDeg, ref IwAxis2Placement rPlacement, out double rdRadius, out double rdStartAngleDeg, out double rdEndAngleDeg) {
            IwVector3d T1, T2;

            T1 = sTan1;
            T2 = sTan2;
            IwVector3d NT12 = T1 * T2;
            // Parallel tangents: the arc is taken as a half circle (0 to 180 degrees) centred
            // midway between the points. Coincident points trip the assert.
            if (NT12.LengthSquared() < 1.0e-24) {
                IwVector3d center_point = (sP1 + sP2) * 0.5;
                IwVector3d z_axis = sP1 - center_point;
                rdRadius = z_axis.Length();
                if (rdRadius < 1.0e-12) {
                    IwAssert.Fails();
                }
                z_axis /= rdRadius;
                IwVector3d y_axis = T1;
                y_axis.Unitize();
                rPlacement.SetCanonical(center_point, z_axis, y_axis);
                rdStartAngleDeg = 0.0;
                rdEndAngleDeg = 180.0;
                return;
            }

            IwVector3d P12 = (sP2 - sP1);
            P12.Unitize();
            // NT12 is oriented so that the in-plane normals NT1 and NT2 point toward the chord.
            if (T1.Dot(P12) < 0.0) {
                NT12 = -NT12;
            }

            IwVector3d NT1 = T1 * NT12;
            IwVector3d NT2 = T2 * NT12;
            NT1.Unitize();
            NT2.Unitize();

            double tval, s;
            // The centre candidate is where the normals at the two points come closest.
            if (!LineLineClosestPoint(sP1, NT1, sP2, NT2, out tval, out s)) {
                    IwAssert.Fails();
            }
            IwVector3d Center = sP1 + NT1 * tval;

            IwVector3d CIR_X, CIR_Z;
            // Equal parameters mean both points are equally far from the centre along their
            // normals, so that distance is the radius directly.
            if (Math.Abs(tval - s) < 1.0e-12) {
                rdRadius = Math.Abs(tval);
                rdRadius = IwMath.CleanUpNoise(rdRadius);

                CIR_X = NT1;

                CIR_Z = T1;

                CIR_Z.Unitize();
            }
            else {
                // Otherwise the centre is pulled onto the chord's perpendicular bisector, so that
                // both points lie on one circle. The resulting X axis must stay within
                // dAngleTolDeg of the start normal NT1.
                IwVector3d MidPoint = (sP1 + sP2) * 0.5;
                IwVector3d PNT12 = NT12 * P12;

                PNT12.Unitize();

                double tval2 = 0.0;
                LineClosestPoint(MidPoint, PNT12, Center, out tval2);
                Center = MidPoint + PNT12 * tval2;

                CIR_X = sP1 - Center;
                NT2 = sP2 - Center;
                rdRadius = CIR_X.Length();

                if (rdRadius < 1.0e-12) {
                    IwAssert.Fails();
                }

                CIR_X /= rdRadius;

                NT12 = CIR_X * NT2;

                CIR_Z = NT12 * CIR_X;

                CIR_Z.Unitize();

                if (Math.Abs(NT1.AngleBetweenInDegrees(CIR_X)) > dAngleTolDeg) {
                    IwAssert.Fails(); /// not enough flexibility to include arcs outside this tolerance.
                }
            }

            // save the new placement.
            rPlacement.SetCanonical(Center, CIR_X, CIR_Z);
            rdStartAngleDeg = 0.0;
            // The end angle is measured CCW about NT12 from the start direction CIR_X to the end
            // radius vector.
            double dAngleDeg = NT12.CCWAngleBetweenInDegrees(CIR_X, NT2);
            rdEndAngleDeg = dAngleDeg;
        }

        /// <summary>Create a circle from two points and tangents.</summary>
        public static void CircleFromPointsTangents(IwVector3d sP1, IwVector3d sTan1, IwVector3d sP2, IwVector3d sTan2, 
                                                    double dAngleTolDeg, out bool rbIsCircle, ref IwAxis2Placement rPlacement, out double rdRadius, out double rdStartAngleDeg, out double rdEndAngleDeg) {
            // Every output is zeroed first. rdRadius is only set once all checks have passed, so a
            // false rbIsCircle always comes with a zero radius.
            rbIsCircle = false;
            rdRadius = 0.0;
            rdStartAngleDeg = 0.0;
            rdEndAngleDeg = 0.0;

            IwVector3d NT12 = sTan1 * sTan2;
            IwVector3d P12;
            if (NT12.LengthSquared() < 1.0e-24) {
                // get out
                return;
            }

            P12 = sP2 - sP1;
            IwVector3d NZ = NT12 * sTan1;  
            // NZ points from sP1 toward the side where sP2 lies, so the smaller root places the
            // centre on that side.
            if (NZ.Dot(P12) < 0.0) {
                NZ = -NZ;
            }
            NZ.Unitize();

            IwVector3d vD = sP1 - sP2;
            double[] adQuadric = new double[3];
            // NZ is unit after Unitize, so the quadratic term is close to zero. The equation |sP1
            // + t·NZ - sP2|² = t² is then effectively linear: t = -vD·vD / (2·vD·NZ).
            adQuadric[2] = NZ.Dot(NZ) - 1.0;
            adQuadric[1] = 2 * vD.Dot(NZ);
            adQuadric[0] = vD.Dot(vD);


            int lNumRoots;
            double[] adRoots = new double[2];
            IwPolynomial.SolveQuadricEqn(adQuadric, 1.0e-12 /*linear tolerance*/, out lNumRoots, adRoots);

            double dMinRoot = 0.0;
            if (lNumRoots == 0) {
                return;
            }
            if (lNumRoots == 1) {
                dMinRoot = adRoots[0];
            }
            if (lNumRoots == 2) {
                dMinRoot = Math.Min(adRoots[0], adRoots[1]);
            }

            if (Math.Abs(dMinRoot) < 1.0e-12) { // root is zero.
                // get out
                return;
            }

            // Example: sP1 = (0,0,0) with tangent (1,0,0), and sP2 = (1,1,0) with tangent (0,1,0).
            // NT12 = (0,0,1) and NZ = (0,1,0). The coefficients are 2, -2, ~0, so t = 1, the
            // centre is (0,1,0) and the radius is 1.
            IwVector3d CircleCenter = sP1 + dMinRoot * NZ;

            IwVector3d tanArc = (sP2 - CircleCenter);
            tanArc.Unitize();
            // The radius to sP2 must be perpendicular to sTan2 within dAngleTolDeg. Otherwise no
            // single circle matches both tangents.
            if (Math.Abs(tanArc.AngleBetweenInRadians(sTan2) * 180 / Math.PI - 90.0) > dAngleTolDeg) {
                return;
            }

            IwVector3d placementZ = -NZ;
            placementZ.Unitize();

            IwVector3d placementX = NT12 * placementZ;
            // The placement X axis is made to agree with sTan1, and NT12 flips with it so that the
            // CCW sweep below is measured about a consistent axis.
            if (placementX.Dot(sTan1) < 0.0) {
                placementX = -placementX;
                NT12 = -NT12;
            }
            placementX.Unitize();

            rPlacement.SetCanonical(CircleCenter, placementZ, placementX);

            // Now do a quick check on the angles.
            if (placementZ.LengthSquared() < 1.0e-24 || tanArc.LengthSquared() < 1.0e-24) {
                return;
            }

            // Now set the return angles.
            double angleBetween;
            if (!NT12.CCWAngleBetweenInRadiansIsValid(placementZ, tanArc, out angleBetween)) {
                return;
            }

            rdStartAngleDeg = 0.0;
            rdEndAngleDeg = angleBetween * 180 / Math.PI;


            // Set the radius
            rdRadius = dMinRoot;

            // We got a solution.
            rbIsCircle = true;
        }

        /// <summary>Computes the covariance matrix of a set of points.
        /// If the areas are not given, the points will be assumed to be of equal area.</summary>
        public static bool CovarianceMatrix3x3(IwTArray<IwVector3d> rcaDataPoints, IwTArray<double> areas, IwVector3d[] raCovarianceMatrix) {
            int nEle = rcaDataPoints.Size;

            // -- Get internal references
            IwVector3d[] pData = rcaDataPoints.DataArray;

            // -- Areas array
            IwTArray<double> areaArray = areas;

            // -- If no area array exists, make one full of 1's
            if (areaArray == null || areaArray.Size == 0) {
                areaArray = new IwTArray<double>();
                // With no areas every point weighs 1, so the result is the plain covariance. A
                // supplied areas array must hold at least as many entries as there are points.
                for (int i = 0; i < nEle; i++) {
                    areaArray.Add(1.0);
                }
            }

            // -- Get internal reference
            double[] dWeight = areaArray.DataArray;

            // -- OUTPUTS
            IwVector3d Cx, Cy, Cz;
            Cx = Cy = Cz = new IwVector3d();

            double maxLength = 0.0;
            IwVector3d mean = new IwVector3d(0, 0, 0);
            double xScale = 1000.0, weightSum = 0.0;
            for (int i = 0; i < nEle; i++) {
                mean += rcaDataPoints[i] * dWeight[i];
                weightSum += dWeight[i];
                if (maxLength < pData[i].LengthSquared()) {
                    maxLength = pData[i].LengthSquared();
                }
            }

            // An empty cloud, or weights summing to zero, makes weightSumInv infinite.
            double weightSumInv = 1 / weightSum;
            mean *= weightSumInv;
            // maxLength is a squared norm. When all points sit at the origin it stays 0 and xScale
            // becomes infinite.
            xScale = 1000.0 / maxLength;

            // -- Compute the components
            for (int i = 0; i < nEle; i++) {
                IwVector3d p = pData[i];
                double weight = dWeight[i];
                // Row i of the weighted covariance is E[p_i * p] - mean_i * mean, accumulated per
                // point and divided by the weight sum below. Example, unit weights, points (0,0,0)
                // and (2,0,0): mean (1,0,0), Cx = ((0-2)+(4-2))/2... giving variance 1 in x.
                Cx += weight * (p.x * p - mean.x * mean);
                Cy += weight * (p.y * p - mean.y * mean);
                Cz += weight * (p.z * p - mean.z * mean);
            }

            // -- Setup output
            raCovarianceMatrix[0] = Cx;
            raCovarianceMatrix[1] = Cy;
            raCovarianceMatrix[2] = Cz;

            // -- Compute the weighted covariance matrix.
            for (int i = 0; i < 3; ++i) {
                raCovarianceMatrix[i] = weightSumInv * raCovarianceMatrix[i];
            }

            for (int i = 0; i < 3; ++i) {
                raCovarianceMatrix[i] = xScale * raCovarianceMatrix[i];
            }

            // Always returns false. In the best-fit methods of this class, false marks success and
            // true marks failure.
            return false;
        }

        /// <summary>Best Fit Circle for a set of 3 dimensional points. The definition of a best fit circle 
        /// is slightly contentious.  Don't trust this function too much.</summary>
        public static bool BestFitCircle(IwTArray<IwVector3d> points, IwTArray<double> areas, IwVector3d projectionPlanePoint,
                                         IwVector3d projectionPlaneNormal, out IwVector3d centerOfCircle, out double radiusOfCircle) {

            centerOfCircle = IwVector3d.Zero;
            radiusOfCircle = 0.0;
            IwVector3d xaxisTemp, yaxisTemp, zaxisTemp;
            projectionPlaneNormal.MakeUnitOrthoVectors(null, out xaxisTemp, out yaxisTemp, out zaxisTemp);
            IwAxis2Placement projectionPlacement = new IwAxis2Placement(projectionPlanePoint, yaxisTemp, zaxisTemp);

            int numPoints = points.Size;
            IwVector3d[] pPoints = points.DataArray;

            IwMatrix Xmat = new IwMatrix(points.Size, 3);
            IwTArray<double> rhs = new IwTArray<double>();
            rhs.SetSizeExact(points.Size);

            for (int i = 0; i < numPoints; i++) {
                IwVector3d pointOnPlane;
                PointProjectToPlane(pPoints[i], projectionPlanePoint, projectionPlaneNormal, out pointOnPlane);
                // Points are first projected onto the plane, then expressed in placement
                // coordinates. Only local x and y enter the fit.
                IwVector3d pointIn2D = projectionPlacement.InvertPoint3d(pointOnPlane);
                pointIn2D.z = 0;
                // Each row and its right-hand side are scaled by the point's area, so larger
                // patches pull harder on the least-squares solution.
                if (areas != null) {
                    // Algebraic fit of x² + y² = 2a·x + 2b·y + c. The radius then follows as
                    // sqrt(c + a² + b²). Example: points on the circle with centre (1,0) and
                    // radius 1 satisfy x² + y² = 2x, so a = 1, b = 0, c = 0 and the radius is 1.
                    rhs[i] = areas[i] * (pointIn2D.x * pointIn2D.x + pointIn2D.y * pointIn2D.y);
                    Xmat[i][0] = areas[i] * 2 * pointIn2D.x;
                    Xmat[i][1] = areas[i] * 2 * pointIn2D.y;
                    Xmat[i][2] = areas[i] * 1.0;
                }
                else {
                    rhs[i] = pointIn2D.x * pointIn2D.x + pointIn2D.y * pointIn2D.y;
                    Xmat[i][0] = 2 * pointIn2D.x;
                    Xmat[i][1] = 2 * pointIn2D.y;
                    Xmat[i][2] = 1.0;
                }
            }

            IwTArray<double> circleData = Xmat.SolveLeastSquaresMatrix(rhs);
            // true means the least-squares solve failed. centerOfCircle and radiusOfCircle then
            // keep their zero defaults.
            if (circleData == null) {
                return true;
            }

            IwVector3d circleCenterTemp = new IwVector3d(circleData[0], circleData[1], 0.0);
            centerOfCircle = projectionPlacement.TransformPoint(circleCenterTemp);
            radiusOfCircle = IwMath.Sqrt(circleData[2] + circleCenterTemp.LengthSquared());
            return false;
        }

        /// <summary>Best fit arc through ordered points: the best fit circle in the plane, the vector from
        /// its centre to the first point (in the plane), and the signed angle in degrees swept about the
        /// plane normal from the first to the last point. Returns false when no circle can be fitted.</summary>
        public static bool BestFitArc(IwTArray<IwVector3d> points, IwVector3d planePoint, IwVector3d planeNormal,
                                      out IwVector3d arcCenter, out double arcRadius, out IwVector3d startVec, out double angleSpanned) {
            startVec = IwVector3d.Zero;
            angleSpanned = 0.0;
            if (BestFitCircle(points, null, planePoint, planeNormal, out arcCenter, out arcRadius)) {
                return false;
            }

            VectorProjectToPlane(points[0] - arcCenter, planeNormal, out startVec);
            IwVector3d previous = startVec;
            for (int i = 1; i < points.Size; i++) {
                VectorProjectToPlane(points[i] - arcCenter, planeNormal, out IwVector3d current);
                if (planeNormal.CCWAngleBetweenInDegrees(previous, current, out double step) == IwStatus.Success) {
                    angleSpanned += step;
                }
                previous = current;
            }
            // A closed run's steps sum to whole turns only up to rounding (359.9999999999993).
            angleSpanned = Math.Round(angleSpanned, 9);
            return true;
        }

        /// <summary>Signed distance from a point to a circle: the point's distance from the centre minus the
        /// radius, so negative inside and positive outside.</summary>
        public static void CirclePointDistance(IwVector3d crCircleCenter, double dRadius, IwVector3d crTestPoint, out double rdDistance) {
            rdDistance = crCircleCenter.DistanceBetween(crTestPoint) - dRadius;
        }

        /// <summary>Best Fit Sphere for a set of 3 dimensional points. The definition of a best fit circle 
        /// is slightly contentious.  Don't trust this function too much.</summary>
        public static bool BestFitSphere(IwTArray<IwVector3d> points, IwTArray<double> areas, out IwVector3d sphereCenter, out double sphereRadius) {
            sphereCenter = IwVector3d.Zero;
            sphereRadius = 0.0;

            IwMatrix Xmat = new IwMatrix(points.Size, 4);
            IwTArray<double> rhs = new IwTArray<double>();
            rhs.SetSizeExact(points.Size);

            for (int i = 0; i < points.Size; i++) {
                IwVector3d point = points[i];
                // The sphere version of the circle fit: |p|² = 2c·p + k, with radius sqrt(k +
                // |c|²). areas is indexed directly here, so it must be non-null and at least as
                // long as points.
                rhs[i] = areas[i] * point.LengthSquared();
                Xmat[i][0] = areas[i] * 2 * point.x;
                Xmat[i][1] = areas[i] * 2 * point.y;
                Xmat[i][2] = areas[i] * 2 * point.z;
                Xmat[i][3] = areas[i] * 1.0;
            }

            IwTArray<double> sphereData = Xmat.SolveLeastSquaresMatrix(rhs);
            if (sphereData == null) {
                return true;
            }

            sphereCenter = new IwVector3d(sphereData[0], sphereData[1], sphereData[2]);
            sphereRadius = IwMath.Sqrt(sphereData[3] + sphereCenter.LengthSquared());
            return false;
        }

        /// <summary>Find a best fit plane given points.</summary>
        public static bool BestFitPlane(IwTArray<IwVector3d> pointCloud, IwTArray<double> optAreas, out IwVector3d planeNormal, out IwVector3d planePoint) {
            planeNormal = new IwVector3d(0.0, 0.0, 0.0);
            planePoint = new IwVector3d(0.0, 0.0, 0.0);
            int numPoints = pointCloud.Size;

            // -- Get the covariance matrix
            IwVector3d[] covarianceMatrix = new IwVector3d[3];
            bool status = CovarianceMatrix3x3(pointCloud, optAreas, covarianceMatrix);
         
            // -- Create an IwMatrix from the covariance matrix
            IwMatrix matrix = new IwMatrix(covarianceMatrix[0], covarianceMatrix[1], covarianceMatrix[2]);

            // -- Properly compute the eigenvalues and vectors
            int mnRootCount;
            double[] eigenValues = new double[3];
            IwVector3d[] eigenVectors = new IwVector3d[3];
            matrix.Compute3x3EigenVectors(out mnRootCount, eigenValues, eigenVectors);

            // -- If the eigenvalues were degenerate, set the plane normal reasonably
            if (mnRootCount == 0 || mnRootCount == 2) {
                IwVector3d sum = new IwVector3d(0.0, 0.0, 0.0);
                for (int i = 2; i < pointCloud.Size; ++i) {
                    IwVector3d u = pointCloud[i - 1] - pointCloud[i - 2];
                    IwVector3d w = pointCloud[i] - pointCloud[i - 1];
                    IwVector3d cross = u * w;
                    sum += cross;
                }

                if (sum.LengthSquared() > 1.0e-24) {
                    sum.Unitize();
                }
                else {
                    sum = new IwVector3d(0.0, 0.0, 1.0);
                }

                planeNormal = sum;
            }
            // -- Otherwise, the normal is the smallest eigenvector
            else if (mnRootCount < 2) {
                planeNormal = eigenVectors[0];
                return true;
            }
            else {
                // -- The normal is the smallest eigenvector
                planeNormal = eigenVectors[2];
            }

            planeNormal.Unitize();

            // -- Minimize the distance between the plane and points in the point cloud
            double accumD = 0.0;
            IwVector3d accumP = IwVector3d.Zero;
            for (int i = 0; i < numPoints; i++) {
                accumD += planeNormal.Dot(pointCloud[i]);
                accumP += pointCloud[i];
            }

            accumP /= numPoints;
            // planeDistance is the mean of n·p, which equals n·centroid. Projecting the centroid
            // onto the plane through planeOffset therefore returns the centroid itself, up to
            // rounding.
            double planeDistance = accumD / numPoints;
            IwVector3d planeOffset = planeNormal * planeDistance;

            PointProjectToPlane(accumP, planeOffset, planeNormal, out planePoint);

            // -- This function always succeeds, but it might produce bad results
            return false;
        }

        /// <summary>Best fit plane of the points as an ImplicitPlane: origin on the plane, unit normal as
        /// axis, and the average and maximum distances of the points from it. Null for fewer than three
        /// points or when the fit fails.</summary>
        public static ImplicitPlane BestFitPlane(IwTArray<IwVector3d> points, IwTArray<double> optAreas = null) {
            if (points.Size < 3 || BestFitPlane(points, optAreas, out IwVector3d normal, out IwVector3d origin)) {
                return null;
            }
            IwVector3d other = Math.Abs(normal.x) < 0.9 ? IwVector3d.UnitX : IwVector3d.UnitY;
            IwVector3d xAxis = other * normal;
            xAxis.Unitize();
            ImplicitPlane plane = new ImplicitPlane { Origin = origin, Axis = normal, XAxis = xAxis };
            plane.ComputeShiftAndParameters(points, out double average, out double maximum, out _, out _);
            plane.AverageDistanceToSurface = average;
            plane.MaximumDistanceToSurface = maximum;
            return plane;
        }

        /// <summary>Computes the Best Fit Radius from an array of points and a direction.</summary>
        public static IwStatus BestFitCylinderRadius(IwTArray<IwVector3d> rcaPointCloud, IwVector3d rsLineGuide, IwVector3d rsLinePoint, out double rdBestFitRadius) {
            int numPoints = rcaPointCloud.Size;
            // An empty cloud gives an infinite inverse and a NaN radius (0 × infinity).
            double inverseNumPoints = 1.0 / numPoints;

            double a = rsLinePoint.Dot(rsLinePoint);
            double c = rsLinePoint.Dot(rsLineGuide);

            // -- Find the distance between the points and the Cylinder
            rdBestFitRadius = 0.0;
            for (int i = 0; i < numPoints; i++) {
                // b is |p - L|² and d is (p - L)·g, so e = |p - L|² - ((p - L)·g)². This is the
                // squared distance to the axis only when rsLineGuide is unit length. Example: L at
                // the origin, g = (0,0,1), p = (3,4,5) gives b = 50, d = 5, e = 25, distance 5.
                double b = a + rcaPointCloud[i].Dot(rcaPointCloud[i]) - 2.0 * rsLinePoint.Dot(rcaPointCloud[i]);
                double d = rcaPointCloud[i].Dot(rsLineGuide) - c;
                double e = b - d * (rcaPointCloud[i].Dot(rsLineGuide) - c);

                rdBestFitRadius += IwMath.Sqrt(e);
            }

            // -- Finally, divide by the number of points
            rdBestFitRadius *= inverseNumPoints;

            return IwStatus.Success;
        }

        /// <summary>Find a best fit line given points.</summary>
        public static bool BestFitLine(IwTArray<IwVector3d> pointCloud, out IwVector3d lineGuide, out IwVector3d linePoint) {
            lineGuide = new IwVector3d(0.0, 0.0, 0.0);
            linePoint = new IwVector3d(0.0, 0.0, 0.0);
            int numPoints = pointCloud.Size;

            // -- Get the covariance matrix
            IwVector3d[] covarianceMatrix = new IwVector3d[3];
            bool status = CovarianceMatrix3x3(pointCloud, null, covarianceMatrix);

            // -- Create an IwMatrix from the covariance matrix
            IwMatrix matrix = new IwMatrix(covarianceMatrix[0], covarianceMatrix[1], covarianceMatrix[2]);

            // -- Properly compute the eigenvalues and vectors
            int mnRootCount;
            double[] eigenValues = new double[3];
            IwVector3d[] eigenVectors = new IwVector3d[3];
            matrix.Compute3x3EigenVectors(out mnRootCount, eigenValues, eigenVectors);

            // -- If there's a degeneracy count of less than 2, there's only one solution
            if (mnRootCount < 2) {
                lineGuide = eigenVectors[0];
                return true;
            }

            // -- If there's a degeneracy count of 2 in the largest eigenvalue, the system is invalid
            // (collinear points have theirs in the two smallest, and their line is the largest)
            if (mnRootCount == 2 && eigenValues[0] - eigenValues[1] < eigenValues[1] - eigenValues[2]) {
                return true;
            }

            // -- The linear component is the biggest eigenvector
            lineGuide = eigenVectors[0];
            lineGuide.Unitize();
            linePoint = new IwVector3d(0.0, 0.0, 0.0);

            // -- Calculate the central point
            for (int i = 0; i < numPoints; i++) {
                linePoint = linePoint + pointCloud[i];
            }

            double inverseNumPoints = 1.0 / numPoints;
            linePoint = inverseNumPoints * linePoint;

            return false;
        }

        /// <summary>Area of the triangle defined by the given points.</summary>
        public static double TriangleArea(IwVector3d p1, IwVector3d p2, IwVector3d p3) {
            IwVector3d diff = p2 - p1;
            double dist;
            LinePointDistance(p1, diff, p3, out dist);
            // Half of base length times the height of p3 above the base line.
            return dist * diff.Length() / 2.0;
        }

        /// <summary>Returns the area of a polygon determined by the set of points and normal.</summary>
        public static void PolygonArea(IwVector3d[] sPoints, int lNumPoints, IwVector3d crNormal, out double rdPolygonArea) {
            IwAssert.IsTrue(lNumPoints > 2);
            IwVector3d prevPoint = sPoints[lNumPoints - 1];
            double area = 0;

            for (int i = 0; i < lNumPoints; ++i) {
                IwVector3d nextPoint = sPoints[i];

                IwVector3d v1 = new IwVector3d();
                // Vertices are projected onto the plane through the origin. A zero-length
                // projected vertex contributes nothing.
                PointProjectToPlane(prevPoint, new IwVector3d(0, 0, 0), crNormal, out v1);

                IwVector3d v2 = new IwVector3d();
                PointProjectToPlane(nextPoint, new IwVector3d(0, 0, 0), crNormal, out v2);

                IwVector3d v1unit = v1;
                if (v1.LengthSquared() > 1.0e-24) {
                    v1unit.Unitize();
                    // Each term is the area of the triangle (origin, v1, v2) in the plane: |v1|
                    // times the distance of v2 from the line along v1, halved. The sign follows
                    // the orientation against crNormal, so the sum gives the signed polygon area.
                    IwVector3d ProjectionOfv2OntoV1 = v2.Dot(v1unit) * (v1unit);
                    double LengthOfProjection = v1.Length();
                    double LengthOfRejection = v2.DistanceBetween(ProjectionOfv2OntoV1);
                    double partialArea = LengthOfProjection * LengthOfRejection / 2.0;

                    // Choose ccw or cw orientation.
                    if ((v1 * v2).Dot(crNormal) < 0.0) {
                        area -= partialArea;
                    }
                    else {
                        area += partialArea;
                    }
                }
                prevPoint = nextPoint;
            }

            rdPolygonArea = area;
        }

        /// <summary>Checks whether the test Point is on a line segment.</summary>
        public static bool IsPointOnSegment(IwVector3d crLineStart, IwVector3d crLineEnd, IwVector3d crTestPoint, double dTolerance, out double rdDistance, out double rdParameter) {
            rdDistance = 0.0;
            rdParameter = 0.0;

            double parameter;
            double distanceBetween;
            SegmentPointDistance(crLineStart, crLineEnd, crTestPoint, out distanceBetween, out parameter);

            // Strictly less than dTolerance. On a miss both outputs stay zero.
            if (distanceBetween < dTolerance) {
                rdDistance = distanceBetween;
                rdParameter = parameter;
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>Finds the 3D space point for a 2D set of values and a placement.</summary>
        public static IwVector3d PlaneEvaluatePoint(IwAxis2Placement rPlane, IwVector2d crUV) {
            // Evaluates a point from its components along the placement's X and Y axes.
            // PlaneDropPoint is the inverse for points in the plane.
            return rPlane.Origin + crUV.x * rPlane.XAxis + crUV.y * rPlane.YAxis;
        }

        /// <summary>Finds the 2D space point for a 3D point.</summary>
        public static IwVector2d PlaneDropPoint(IwAxis2Placement rPlane, IwVector3d cr3DPoint) {
            IwVector3d VecAlongPlane = cr3DPoint - rPlane.Origin;
            IwVector2d point2D = new IwVector2d();
            // Drops the component along the normal, so a point off the plane maps to its foot.
            point2D.x = rPlane.XAxis.Dot(VecAlongPlane);
            point2D.y = rPlane.YAxis.Dot(VecAlongPlane);
            return point2D;
        }

        /// <summary>Find the 3D circle that curves through three points.</summary>
        public static void CircleCenterFrom3Points3D(IwVector3d crPoint1, IwVector3d crPoint2, IwVector3d crPoint3, out bool success, out IwVector3d rCenterOfCircle) {
            success = false;
            rCenterOfCircle = new IwVector3d(0, 0, 0);

            // Builds an in-plane frame: U along point 1 to point 2, W perpendicular to it toward
            // point 3. The 2D solve then happens in that frame.
            IwVector3d U = crPoint2 - crPoint1;
            double lenU = U.Length();
            if (U.LengthSquared() < 1.0e-24) {
                IwAssert.Fails();
            }

            U.Unitize();

            IwVector3d V = crPoint3 - crPoint1;
            IwVector3d W = (U * V) * U;
            if (W.LengthSquared() < 1.0e-24) {
                return; /// means crPoint1, crPoint2 and crPoint3 lie on the same line.
            }

            W.Unitize();

            IwVector2d p1 = new IwVector2d(0, 0);
            IwVector2d p2 = new IwVector2d(lenU, 0.0);
            IwVector2d p3 = new IwVector2d(V.Dot(U), V.Dot(W));
            IwVector2d center2D = new IwVector2d();
            if (!CircleCenterFrom3Points(p1, p2, p3, ref center2D)) {
                success = false;
                // On failure of the 2D solve the centre output is crPoint1, with success false.
                rCenterOfCircle = crPoint1;
                return;
            }

            rCenterOfCircle = crPoint1 + U * center2D.x + W * center2D.y;
            success = true;
        }

        /// <summary>Find the 2D circle that curves through three points.</summary>
        public static bool CircleCenterFrom3Points(IwVector2d crPoint1, IwVector2d crPoint2, IwVector2d crPoint3, ref IwVector2d rCenterOfCircle) {
            IwVector3d P0 = new IwVector3d(crPoint1);
            IwVector3d P1 = new IwVector3d(crPoint2);
            IwVector3d P2 = new IwVector3d(crPoint3);
            // The tolerance grows with coordinate size, so distinct and collinear checks stay
            // meaningful far from the origin.
            double tol = 1.0e-6 * (1 + P0.MaxDimension + P2.MaxDimension);
            if (P0.DistanceBetween(P1) < tol) {
                return false;
            }
            if (P1.DistanceBetween(P2) < tol) {
                return false;
            }
            if (P0.DistanceBetween(P2) < tol) {
                return false;
            }

            // Ensure that the three points don't lie on the same line
            IwVector3d V = P2 - P0;
            double dist;
            LinePointDistance(P0, V, P1, out dist);
            if (dist < tol) {
                return false;
            }

            /// Provide working variables.
            IwVector2d center2D = rCenterOfCircle;

            /// Case 1: Make sure we have a denominator greater than zero
            double a7 = P1.x - P0.x;
            if (Math.Abs(a7) < tol) {
                a7 = 1.0;
            }

            /// Case 2: Define some variables to simplify Zs.
            double yabm = (P0.y - P1.y) / a7;
            double xbac = (P1.x * P1.x + P1.y * P1.y - P0.x * P0.x - P0.y * P0.y) / (2.0 * a7);
            if (Math.Abs(yabm) < tol) {
                if (Math.Abs(xbac) < tol) {
                    return false;
                }
            }

            /// Case 3: Solve for Y value
            double fZDPM = 2.0 * (P1.x * yabm + P1.y - P2.x * yabm - P2.y);
            if (Math.Abs(a7) < tol) {
                fZDPM = 0.0;
            }

            // Solves the perpendicular bisector equations. Example: (0,0), (2,0), (0,2) give a7 =
            // 2, yabm = 0, xbac = 1, fZDPM = -4, so the centre is (1,1).
            center2D.y = (P1.x * P1.x - 2.0 * P1.x * xbac + P1.y * P1.y - P2.x * P2.x + 2.0 * P2.x * xbac - P2.y * P2.y) / fZDPM;
            center2D.x = center2D.y * yabm + xbac;

            rCenterOfCircle = center2D;

            return true;
        }
     
        /// <summary>Creates a circle from 3 points and a tangent by trying a variety of different circle
        /// creation methods.</summary>
        public static void CircleArcFromPointsAndTangent(IwTArray<IwVector3d> points, out IwAxis2Placement circlePlace, out double circleRadius, 
                                                         out double circleAngleDeg, out bool canCreateCircle) {
            // These defaults are returned whenever no arc can be built.
            IwVector3d z = new IwVector3d(1.0, 0.0, 0.0);
            IwVector3d y = new IwVector3d(0.0, 1.0, 0.0);
            IwVector3d x = new IwVector3d(0.0, 0.0, 1.0);
            IwVector3d circleOrigin = new IwVector3d(0.0, 0.0, 0.0);
            circlePlace = new IwAxis2Placement(z, y, x);
            circleRadius = 1.0;
            circleAngleDeg = 360.0;
            canCreateCircle = false;

            IwVector3d tanlinevector;
            tanlinevector = default(IwVector3d);
            IwVector3d linevector;
            linevector = default(IwVector3d);

            // Get the direction vectors for the tangent and the points
            tanlinevector = points[1] - points[0];
            linevector = points[2] - points[0];

            // Make sure these vectors can produce a valid generated circle
            if (tanlinevector.LengthSquared() < 1.0e-24 || linevector.LengthSquared() < 1.0e-24) {
                canCreateCircle = false;
                return;
            }

            tanlinevector.Unitize();
            linevector.Unitize();

            // -- Check to make sure the generated line is valid
            double dist12;
            IwVector3d p = points[0];
            dist12 = p.DistanceBetween(points[2]);
            if (dist12 < 1.0e-12) {
                return;
            }

            // Compute the Circle angle using arccosines
            circleAngleDeg = IwMath.ArcCosine(tanlinevector.Dot(linevector));
            circleAngleDeg = IwMath.RadiansToDegrees(circleAngleDeg);

            // Compute the Circle radius from the points
            circleRadius = Math.Abs(dist12 / 2.0 / Math.Sin(IwMath.DegreesToRadians(circleAngleDeg)));

            // -- Compute a new vector and placement for the generated line vectors
            IwVector3d a = tanlinevector;
            IwVector3d b = tanlinevector * linevector;
            // This threshold is on a squared length of unit vectors, so tangent and chord within
            // about 1e-6 radians of each other are rejected. circleRadius and circleAngleDeg
            // already hold computed values at that point, so callers must check canCreateCircle.
            if (b.LengthSquared() < 1.0e-12) {
                canCreateCircle = false;
                return;
            }

            b.Unitize();
            IwAxis2Placement placement = new IwAxis2Placement(tanlinevector);
            // Rotating the tangent by 90° about the arc normal gives the direction from the start
            // point to the centre.
            placement.RotateAboutAxisAtPointDegrees(90, points[0], b);
            a = placement.TransformVector(a);
            a.Unitize();
            a *= circleRadius;

            // -- Adjust the circle angle and ensure the tanline vector remains untouched
            tanlinevector.Unitize();
            circleAngleDeg = circleAngleDeg * 2.0;

            // -- Store the circle placement's points
            circleOrigin = a + points[0];
            a.Unitize();
            // The X axis points from the centre back to points[0], so the arc starts at angle 0.
            circlePlace = new IwAxis2Placement(circleOrigin, -a, tanlinevector);
            canCreateCircle = true;
        }

        /// <summary>Create a circular arc from an array of points.</summary>
        public static void CircleArcFromPoints(IwTArray<IwVector3d> points, double distanceTolerance, out bool success, out IwVector3d circleOrigin, 
                                               out IwVector3d circleXAxis, out IwVector3d circleYAxis, out double circleRadius, out double circleAngleDeg) {
            success = false;
            circleOrigin = new IwVector3d(0.0, 0.0, 0.0);
            circleXAxis = new IwVector3d(1.0, 0.0, 0.0);
            circleYAxis = new IwVector3d(0.0, 1.0, 0.0);
            circleRadius = 1.0;
            circleAngleDeg = 360.0;

            // We need at least 3 points to create a circle
            if (points.Size < 3) {
                return;
            }

            IwVector3d rNormal = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d rCenter = new IwVector3d(0.0, 0.0, 0.0);
            double tolerance = 0.0;
            int numAccumulateNormal = 0;

            int itest = points.Size / 2;
            IwVector3d v1 = points[itest] - points[0];
            IwVector3d v2 = points.LastElement - points[0];
            IwVector3d v3 = v1 * v2;
            bool bCircleFound = false;

            // Interpolate with a circle through three points.
            if (v3.LengthSquared() > 1.0e-24) {
                v3.Unitize();
                rNormal = v3;
                // The minimum interpolating circle.
                CircleCenterFrom3Points3D(points[0], points[itest], points.LastElement, out bCircleFound, out rCenter);
                if (bCircleFound) {
                    // From here on, tolerance holds the circle radius, not a distance tolerance.
                    tolerance = rCenter.DistanceBetween(points[0]);
                }
            }


            // best fit circle
            if (!bCircleFound) {
                // Fallback: the normal is the sum of unit normals of consecutive triples, and the
                // centre is the average of the centres of every non-collinear consecutive triple.
                // The radius is the mean distance to that centre.
                for (int i = 2; i < points.Size; i++) {
                    IwVector3d w1 = points[i - 1] - points[i - 2];
                    IwVector3d w2 = points[i] - points[i - 2];
                    IwVector3d w3 = w1 * w2;
                    if (w3.LengthSquared() > 1.0e-24) {
                        w3.Unitize();
                        rNormal += w3;
                    }

                    IwVector3d cent;
                    CircleCenterFrom3Points3D(points[i - 2], points[i - 1], points[i], out bCircleFound, out cent);
                    if (bCircleFound) {
                        numAccumulateNormal++;
                        rCenter += cent;
                    }
                }
                if (numAccumulateNormal == 0) {
                    return;
                }
                rCenter /= numAccumulateNormal;

                if (rNormal.LengthSquared() < 1.0e-24) {
                    return;
                }
                rNormal.Unitize();

                for (int i = 0; i < points.Size; i++) {
                    tolerance += rCenter.DistanceBetween(points[i]);
                }
                tolerance /= points.Size;
            }

            double distanceFromPointToCenter = 0.0, distanceToPlane = 0.0;

            // Now test whether this circle is okay
            for (int i = 0; i < points.Size; i++) {
                // Check to make sure each point is fits the approximate circle
                double diffFromCenter = Math.Abs((rCenter.DistanceBetween(points[i]) - tolerance));
                distanceFromPointToCenter = Math.Max(distanceFromPointToCenter, diffFromCenter);
                if (diffFromCenter > distanceTolerance) {
                    return;
                }

                // Check to make sure each point is within the tolerance
                PlanePointDistance(rCenter, rNormal, points[i], out diffFromCenter);
                distanceToPlane = Math.Max(distanceToPlane, diffFromCenter);
                if (diffFromCenter > distanceTolerance) {
                    return;
                }
            }

            // Now set the angles
            circleOrigin = rCenter;
            IwVector3d v11 = points[0] - rCenter;
            IwVector3d v22 = rNormal * v11;
            v22.Unitize();
            // v22 is perpendicular to the radius to points[0]. Crossing with the normal gives an X
            // axis back along that radius, so the start angle is 0.
            circleXAxis = v22 * rNormal;
            circleXAxis.Unitize();
            circleYAxis = v22;

            IwVector3d v4 = points.LastElement - rCenter;
            circleAngleDeg = rNormal.CCWPositiveAngleBetweenInDegrees(circleXAxis, v4);

            // First and last points within tolerance make a closed circle, so the sweep is forced
            // to 360.
            if ((points[0]).DistanceBetween(points.LastElement) < distanceTolerance) {
                circleAngleDeg = 360.0;
            }
            circleRadius = tolerance;
            // When bIn3D is false, transformer stays as constructed here, so the polygon is tested
            // on its x and y coordinates as given.
            success = true;
            return;
        }

        /// <summary>Find the projected intersection of 2 line segments that lie in 3D space.</summary>
        public static void SegmentSegmentProjectedIntersect(IwVector3d crStart1, IwVector3d crEnd1, IwVector3d crStart2, IwVector3d crEnd2, IwVector3d crPlaneNormal, 
                                                            double dDistanceTolerance, out int rlNumInt, double[] aParams1, double[] aParams2, double[] aProjectedDistances) {
            rlNumInt = 0;
            IwVector3d origin = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d end1 = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d start2 = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d end2 = new IwVector3d(0.0, 0.0, 0.0);
            origin = crStart1;
            // All points are projected onto the plane through crStart1, so the test ignores
            // separation along crPlaneNormal.
            PointProjectToPlane(crEnd1, origin, crPlaneNormal, out end1);
            PointProjectToPlane(crStart2, origin, crPlaneNormal, out start2);
            PointProjectToPlane(crEnd2, origin, crPlaneNormal, out end2);

            // Special cases
            // Case 1: the first segment is degenerate
            if (origin.DistanceBetween(end1) < dDistanceTolerance) {
                // The second segment is also degenerate
                if (start2.DistanceBetween(end2) < dDistanceTolerance) {
                    // Check to see if the two points are the same.
                    if (origin.DistanceBetween(start2) <= dDistanceTolerance) { // A unique intersection occurs
                        // Two coincident degenerate segments report two hits spanning parameters 0
                        // and 1 on both. The arrays therefore need room for two entries.
                        rlNumInt = 2;
                        aProjectedDistances[0] = aProjectedDistances[1] = origin.DistanceBetween(start2);
                        aParams1[0] = aParams2[0] = 0.0;
                        aParams1[1] = aParams2[1] = 1.0;
                    }
                    return;         /// No intersection
                }

                // The second segment is not degenerate
                // Compute the projection.
                double dDist;
                double dParam2;
                SegmentPointDistance(start2, end2, origin, out dDist, out dParam2);
                if (dDist > dDistanceTolerance) {
                    return;
                }
                rlNumInt = 1;
                aProjectedDistances[0] = dDist;
                aParams1[0] = 0.0;
                aParams2[0] = dParam2;
                return;
            }

            /// Case 2: the first segment is not degenerate
            // Case 2a: the second segment is degenerate
            if (start2.DistanceBetween(end2) < dDistanceTolerance) {
                double dDist;
                double dParam1;

                // Compute the projection.
                SegmentPointDistance(origin, end1, start2, out dDist, out dParam1);
                if (dDist > dDistanceTolerance) {
                    return;
                }
                rlNumInt = 1;
                aProjectedDistances[0] = dDist;
                aParams1[0] = dParam1;
                aParams2[0] = 0.0;
                return;
            }

            /// Case 2b: Neither segment is degenerate.
            {
                /// Get an estimate to both parameters.
                IwTArray<IwVector3d> result = IwVector3d.Bin.RecycleArray();
                try {
                    SegmentSegmentIntersect(origin, end1, start2, end2, dDistanceTolerance, result);

                    if (result.Size < 1) {
                        return;
                    }

                    double dDist;
                    double dParam1, dParam2;
                    SegmentPointDistance(origin, end1, result[0], out dDist, out dParam1);
                    // dDist ends up as the distance from the second segment to the hit point.
                    SegmentPointDistance(start2, end2, result[0], out dDist, out dParam2);
                    rlNumInt = 1;
                    aProjectedDistances[0] = dDist;
                    aParams1[0] = dParam1;
                    aParams2[0] = dParam2;
                    if (result.Size > 1) {
                        SegmentPointDistance(origin, end1, result[1], out dDist, out dParam1);
                        SegmentPointDistance(start2, end2, result[1], out dDist, out dParam2);
                        aProjectedDistances[1] = dDist;
                        aParams1[1] = dParam1;
                        aParams2[1] = dParam2;
                        rlNumInt = 2;
                    }
                }
                finally {
                    IwVector3d.Bin.RecycleArray(result);
                }

                return;
            }
        }

        /// <summary>Creates a plane from a set of points.</summary>
        public static void PlaneFromPoints(IwVector3d[] sPoints, int lNumPoints, IwVector3d rNormal, IwAxis2Placement rAPlacement, 
                                           IwExtent2d rExt2d, double rdMaxGap) {
            if (lNumPoints < 3) {
                IwAssert.Fails();
            }
            IwVector3d origin = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d diff;
            diff = default(IwVector3d);
            IwVector3d xAxis = new IwVector3d(0.0, 0.0, 0.0);
            bool needXAxis = true;
            IwVector3d prevPoint = sPoints[lNumPoints - 1];
            for (int ii = 0; ii < lNumPoints; ++ii) {
                IwVector3d nextPoint = new IwVector3d(sPoints[ii]);

                // Compute the xAxis
                if (needXAxis) {
                    // The X axis is the first non-zero difference between consecutive vertices,
                    // starting with the wrap from the last vertex to the first.
                    diff = prevPoint - nextPoint;
                    if (diff.LengthSquared() > 1.0e-24) {
                        xAxis = diff;
                        needXAxis = false;
                    }
                }
                origin += nextPoint;
            }

            origin.x = origin.x / lNumPoints;
            origin.y = origin.y / lNumPoints;
            origin.z = origin.z / lNumPoints;

            if (xAxis.IsZeroVector()) {
                IwAssert.Fails();
            }

            // Initialize the rAPlacement
            rAPlacement.SetSTEPCanonical(origin, rNormal, xAxis);

            // Set the 2d Extent using projected 2d points
            for (int ii = 0; ii < lNumPoints; ++ii) {
                IwVector2d proj2DPoint = PlaneDropPoint(rAPlacement, sPoints[ii]);
                IwVector3d projected3D = PlaneEvaluatePoint(rAPlacement, proj2DPoint);

                // Now check to see whether the points generate any gaps.
                double distTest = projected3D.DistanceBetween(sPoints[ii]);
                // Gaps below 1e-12 are ignored. Larger off-plane distances raise rdMaxGap.
                if (distTest > 1.0e-12) {
                    rdMaxGap = Math.Max(rdMaxGap, distTest);
                }

                rExt2d.AddPoint2d(proj2DPoint);
            }
            return;
        }

        /// <summary>Compute the 3D intersection of a plane and a circle.</summary>
        public static void CirclePlaneIntersect(double d3DTolerance, double dRadius, IwVector3d crCircleOrigin, IwVector3d crCircleNormal, 
                                                IwVector3d crPlanePoint, IwVector3d crPlaneNormal, out int rlNumTsect, ref IwVector3d[] aTsectPoints) {
            IwVector3d PlaneLinePnt;
            PlaneLinePnt = default(IwVector3d);
            IwVector3d PlaneLineVec;
            PlaneLineVec = default(IwVector3d);
            rlNumTsect = 0;

            /// Step #1: Form the Line of intersection between the Plane and the Plane
            /// defined by the circle.
            IwVector3d VecNormal = crCircleNormal * crPlaneNormal;

            // Parallel normals: 3 means the circle lies in the plane (unbounded coincidence), 0
            // means no contact.
            if (VecNormal.LengthSquared() < 1.0e-12) {
                // Recognize the degenerate case when the plane normals are parallel.
                IwVector3d point;
                point = default(IwVector3d);
                PointProjectToPlane(crCircleOrigin, crPlanePoint, crPlaneNormal, out point);
                if (point.DistanceBetween(crCircleOrigin) < d3DTolerance) {
                    // The circle lies in the plane, return 3 intersection points in the degenerate case
                    rlNumTsect = 3;
                }
                else {
                    rlNumTsect = 0;
                }

                return;
            }

            bool bAsked = IntersectTwoPlanes(crCircleOrigin, crCircleNormal, crPlanePoint, crPlaneNormal, out PlaneLinePnt, out PlaneLineVec);
            double[] adResult = new double[2];
            int lNumIntersections;

            // Pass the intersection of the line and the circle itself as a degenerate circle.
            LineCoPlanarCircleIntersect(PlaneLinePnt, PlaneLineVec, crCircleOrigin, crCircleNormal, dRadius, d3DTolerance, out lNumIntersections, adResult);
            for (int i = 0; i < lNumIntersections; i++) {
                rlNumTsect += 1;
                aTsectPoints[i] = PlaneLinePnt + adResult[i] * PlaneLineVec;
            }
        }

        /// <summary>Constructs the cross vectors of a parallelogram.</summary>
        public static void ParallelogramCrossVectors(IwVector3d crBaseVector, IwVector3d crSideVector, double dDistanceTopToBottom, 
                                                     double dDistanceBetweenSides, out IwVector3d rVecLowLeftToUpRight, out IwVector3d rVecLowRightToUpLeft) {
            IwVector3d unitBaseVector = crBaseVector;
            IwVector3d unitSideVector = crSideVector;
            unitBaseVector.Unitize();
            unitSideVector.Unitize();

            double sinAngle = Math.Sin(unitBaseVector.AngleBetweenInRadians(unitSideVector));

            // Perpendicular distances are turned into lengths along the slanted edges by dividing
            // by the sine of the included angle. Parallel edges give infinite vectors.
            double effectiveXComponent = dDistanceTopToBottom / sinAngle;
            double effectiveYComponent = dDistanceBetweenSides / sinAngle;

            rVecLowLeftToUpRight = unitBaseVector * effectiveYComponent + unitSideVector * effectiveXComponent;
            rVecLowRightToUpLeft = unitSideVector * effectiveXComponent - unitBaseVector * effectiveYComponent;
        }

        /// <summary>Returns the distance from a point to the infinite line.</summary>
        public static void LinePointDistance(IwVector3d crLinePnt, IwVector3d crLineVec, IwVector3d crTestPoint, out double rdDistance) {
            double closestParameter;
            LineClosestPoint(crLinePnt, crLineVec, crTestPoint, out closestParameter);

            IwVector3d closestPointOnLine = crLinePnt + closestParameter * crLineVec;
            rdDistance = closestPointOnLine.DistanceBetween(crTestPoint);
        }

        /// <summary>Returns the closest distance from the point to the Segment.</summary>
        public static void SegmentPointDistance(IwVector3d crLineStart, IwVector3d crLineEnd, IwVector3d crTestPoint, out double rdDistance, out double rdParameter) {
            crLineEnd.x = crLineEnd.x - crLineStart.x;
            crLineEnd.y = crLineEnd.y - crLineStart.y;
            crLineEnd.z = crLineEnd.z - crLineStart.z;

            double closestParameter;
            LineClosestPoint(crLineStart, crLineEnd, crTestPoint, out closestParameter);
            // Parameter clamped to [0,1], so the distance is to the nearest segment point,
            // endpoints included.
            if (closestParameter < 0) {
                closestParameter = 0;
            }
            if (closestParameter > 1) {
                closestParameter = 1;
            }

            rdParameter = closestParameter;
            crLineEnd.x = crLineStart.x + closestParameter * crLineEnd.x;
            crLineEnd.y = crLineStart.y + closestParameter * crLineEnd.y;
            crLineEnd.z = crLineStart.z + closestParameter * crLineEnd.z;

            rdDistance = crLineEnd.DistanceBetween(crTestPoint);
        }

        /// <summary>Returns the squared closest distance from the point to the Segment.</summary>
        public static void SegmentPointDistanceSquared(IwVector3d crLineStart, IwVector3d crLineEnd, IwVector3d crTestPoint, out double rdDistanceSquared, out double rdParameter) {
            crLineEnd.x = crLineEnd.x - crLineStart.x;
            crLineEnd.y = crLineEnd.y - crLineStart.y;
            crLineEnd.z = crLineEnd.z - crLineStart.z;

            double closestParameter;
            LineClosestPoint(crLineStart, crLineEnd, crTestPoint, out closestParameter);
            if (closestParameter < 0) {
                closestParameter = 0;
            }
            if (closestParameter > 1) {
                closestParameter = 1;
            }

            rdParameter = closestParameter;
            crLineEnd.x = crLineStart.x + closestParameter * crLineEnd.x;
            crLineEnd.y = crLineStart.y + closestParameter * crLineEnd.y;
            crLineEnd.z = crLineStart.z + closestParameter * crLineEnd.z;

            rdDistanceSquared = crLineEnd.DistanceBetweenSquared(crTestPoint);
        }

        private static void AddUniquePoint(IwTArray<IwVector3d> points, IwTArray<double> distances, double tolerance, IwVector3d point, double distance) {
            for (int i = 0; i < points.Size; i++) {
                if (point.DistanceBetween(points[i]) < tolerance) {
                    return;
                }
            }

            // Guard against the case where we exceed the max number of intersection points.
            if (points.Size > 2) {
                IwAssert.Fails();
            }

            // Add a new solution
            points.Add(point);
            distances.Add(distance);
        }

        /// <summary>Finds the intersection of a line with a segment.
        /// adparams[i] = t (line) where line_pt + tval2 * line_vec = segment_pt.
        /// If the line and the segment are coplanar, the return will have np > 1.  The intersection(s)
        /// will lie on the line.</summary>
        public static void LineSegmentIntersect(IwVector3d crLinePnt, IwVector3d crLineVec, IwVector3d crSegStart, IwVector3d crSegEnd, 
                                                double d3DTolerance, out int rlNumIntersections, double[] aParams) {
            rlNumIntersections = 0;

            // The simplest case.
            double tval;
            LineClosestPoint(crLinePnt, crLineVec, crSegStart, out tval);
            IwVector3d closestPnt = crLinePnt + tval * crLineVec;
            if (closestPnt.DistanceBetween(crSegStart) < d3DTolerance) {
                aParams[rlNumIntersections] = tval;
                ++rlNumIntersections;
            }

            double tval2;
            LineClosestPoint(crLinePnt, crLineVec, crSegEnd, out tval2);
            IwVector3d closestPnt2 = crLinePnt + tval2 * crLineVec;
            if (closestPnt2.DistanceBetween(crSegEnd) < d3DTolerance) {
                aParams[rlNumIntersections] = tval2;
                ++rlNumIntersections;
            }

            // We only expect at most one. So return early if we hit other in which case
            // the line and the segment are coplanar.
            if (rlNumIntersections > 0) {
                return;
            }

            IwVector3d segVector = crSegEnd - crSegStart;
            if (segVector.LengthSquared() < 1.0e-24) {
                IwAssert.Fails();
            }

            if (!LineLineClosestPoint(crLinePnt, crLineVec, crSegStart, segVector , out tval, out tval2)) {
                return;
            }

            // The closest approach has to fall inside the segment to count.
            if (tval2 < 0.0 || tval2 > 1.0) {
                return;
            }

            aParams[0] = tval;
            rlNumIntersections = 1;
        }

        /// <summary>Finds the intersection(s) of 2 segments.</summary>
        public static void SegmentSegmentIntersect(IwVector3d crLineStart, IwVector3d crLineEnd, IwVector3d crOLineStart, IwVector3d crOLineEnd, 
                                                   double d3DTolerance, IwTArray<IwVector3d> aPoints) {
            aPoints.ReSet();
            double dist;
            double param;
            IwTArray<double> distanceAtPoint = new IwTArray<double>();
            try {
                if (IsPointOnSegment(crLineStart, crLineEnd, crOLineStart, d3DTolerance, out dist, out param)) {
                    IwVector3d result = crLineStart + param * (crLineEnd - crLineStart);
                    AddUniquePoint(aPoints, distanceAtPoint, d3DTolerance, result, dist);
                }

                if (IsPointOnSegment(crLineStart, crLineEnd, crOLineEnd, d3DTolerance, out dist, out param)) {
                    IwVector3d result = crLineStart + param * (crLineEnd - crLineStart);
                    AddUniquePoint(aPoints, distanceAtPoint, d3DTolerance, result, dist);
                }

                if (IsPointOnSegment(crOLineStart, crOLineEnd, crLineStart, d3DTolerance, out dist, out param)) {
                    AddUniquePoint(aPoints, distanceAtPoint, d3DTolerance, crLineStart, dist);
                }

                if (IsPointOnSegment(crOLineStart, crOLineEnd, crLineEnd, d3DTolerance, out dist, out param)) {
                    AddUniquePoint(aPoints, distanceAtPoint, d3DTolerance, crLineEnd, dist);
                }

                // No further computations are necessary
                if (aPoints.Size > 1) {
                    return;
                }

                // Compute the intersection of the two lines
                IwVector3d vec1 = crLineEnd - crLineStart;
                IwVector3d vec2 = crOLineEnd - crOLineStart;
                if (vec1.LengthSquared() < 1.0e-24) {
                    IwAssert.Fails();
                }

                if (vec2.LengthSquared() < 1.0e-24) {
                    IwAssert.Fails();
                }

                double paramLine1;
                double paramLine2 = 0.0;
                if (!LineLineClosestPoint(crLineStart, vec1, crOLineStart, vec2, out paramLine1, out paramLine2)) {
                    return;
                }

                bool bLine1Clamped = false;
                // Clamping one parameter moves its point, so the other parameter is recomputed
                // against it and clamped in turn. This gives the closest pair of points on the two
                // segments.
                if (paramLine1 < 0) {
                    bLine1Clamped = true;
                    paramLine1 = 0;
                }

                if (paramLine1 > 1) {
                    bLine1Clamped = true;
                    paramLine1 = 1;
                }

                IwVector3d pt1 = crLineStart + paramLine1 * vec1;
                if (bLine1Clamped) {
                    LineClosestPoint(crOLineStart, vec2, pt1, out paramLine2);
                }

                bool bLine2Clamped = false;
                if (paramLine2 < 0) {
                    bLine2Clamped = true;
                    paramLine2 = 0;
                }

                if (paramLine2 > 1) {
                    bLine2Clamped = true;
                    paramLine2 = 1;
                }

                IwVector3d pt2 = crOLineStart + paramLine2 * vec2;
                if (bLine2Clamped) {
                    LineClosestPoint(crLineStart, vec1, pt2, out paramLine1);
                    if (paramLine1 < 0) {
                        paramLine1 = 0;
                    }
                    if (paramLine1 > 1) {
                        paramLine1 = 1;
                    }

                    pt1 = crLineStart + paramLine1 * vec1;
                }

                dist = pt1.DistanceBetween(pt2);
                if (dist > d3DTolerance) {
                    return;
                }

                if (aPoints.Size == 1) {
                    // Distance between points is greater than 3D tolerance
                    if (pt1.DistanceBetween(aPoints[0]) > d3DTolerance * 10) {
                        aPoints.Add(pt1);
                    }
                    // Pick the closest
                    else if (dist < distanceAtPoint[0]) {
                        if (distanceAtPoint[0] > d3DTolerance / 30.0) {
                            aPoints[0] = pt1;
                        }
                    }
                }
                else {
                    aPoints.Add(pt1);
                }
            }
            finally {
                distanceAtPoint.Dispose();
            }

            return;
        }

        /// <summary>
        /// Keeps up to two solutions, ordered by distance. The arrays need length 2.
        /// </summary>
        private static void RecordClosestSolution(double distance, double param1, double param2, double tolerance, ref int count, 
                                                  ref double[] params1, ref double[] params2, ref double[] distances) {
            /// Base Case #1 - Initial pass.
            if (count == 0) {
                params1[0] = param1;
                params2[0] = param2;
                distances[0] = distance;
                count = 1;
                return;
            }

            /// Base Case #2 - New solution is too close
            if (distance > distances[count - 1] + tolerance) {
                return;
            }

            /// Base Case #3 - Solution is not one to one
            if (distance >= distances[count - 1]) {
                /// Solution has degenerated from many solutions of the same parameters
                if (count == 1) {
                    ///
                    /// Take special care if various parameters for segment1 are being compared.
                    if (!IwMath.AreSame(params1[0], param1) && !IwMath.AreSame(params2[0], param2)) {
                        params1[1] = param1;
                        params2[1] = param2;
                        distances[1] = distance;
                        count = count + 1;
                    }
                }
                return;
            }

            /// Base Case #4 - New solution is better than any solution in any case.
            if (distance < distances[0] - tolerance) {
                params1[0] = param1;
                params2[0] = param2;
                distances[0] = distance;
                count = 1;
                return;
            }

            /// Base Case #5 - If we're here, we need to find the location of the new solution among old solutions.
            if (distance > distances[0]) {
                /// New solution is greater than the 0th parameter.
                params1[1] = param1;
                params2[1] = param2;
                distances[1] = distance;
                count = 2;
            }
            else {
                /// New solution is less than the 0th parameter, move the 0th parameter to the 1st
                count = 2;
                params1[1] = params1[0];
                params2[1] = params2[0];
                distances[1] = distances[0];
                params1[0] = param1;           /// set up the new 0th param index.
                params2[0] = param2;
                distances[0] = distance;
            }
        }

        /// <summary>Find the 2D closest points between two segments. The distances to the union of the points of closest approach
        /// of the segments and the points of the segments are computed and recorded as long as they are closer than the
        /// distance tolerance. If 2d distance tolerance is greater than the closest possible distance, relatively degenerate
        /// results are eliminated. If a point has already been recorded within the distance tolerance, the previous one is saved.
        /// This means in the case of 2 near parallel lines, the final answer is not the closest point of approach unless the
        /// distance tolerance is small enough.</summary>
        public static void SegmentSegmentClosestPoint(IwVector3d crLineStart, IwVector3d crLineEnd, IwVector3d crOLineStart, IwVector3d crOLineEnd, 
                                                      double d3DTolerance, out int rlNumClosestPoints, double[] adParamSeg1, double[] adParamSeg2, double[] adDistances) {
            // Save the closest distances between the segments.
            rlNumClosestPoints = 0;

            double dParam1;
            double dDist;

            //Since we are looking at segment similarity, compare the distance between 
            //the end point of the line and the start point of the other.

            SegmentPointDistance(crLineStart, crLineEnd, crOLineStart, out dDist, out dParam1);
            // The endpoint of one segment gets parameter 0 or 1 on that segment, paired with its
            // projection parameter on the other.
            RecordClosestSolution(dDist, dParam1, 0.0, d3DTolerance, ref rlNumClosestPoints, ref adParamSeg1, ref adParamSeg2, ref adDistances);

            SegmentPointDistance(crLineStart, crLineEnd, crOLineEnd, out dDist, out dParam1);
            RecordClosestSolution(dDist, dParam1, 1.0, d3DTolerance, ref rlNumClosestPoints, ref adParamSeg1, ref adParamSeg2, ref adDistances);

            SegmentPointDistance(crOLineStart, crOLineEnd, crLineStart, out dDist, out dParam1);
            RecordClosestSolution(dDist, 0.0, dParam1, d3DTolerance, ref rlNumClosestPoints, ref adParamSeg1, ref adParamSeg2, ref adDistances);

            SegmentPointDistance(crOLineStart, crOLineEnd, crLineEnd, out dDist, out dParam1);
            RecordClosestSolution(dDist, 1.0, dParam1, d3DTolerance, ref rlNumClosestPoints, ref adParamSeg1, ref adParamSeg2, ref adDistances);

            // Compute the actual result and choose
            IwVector3d vec1 = crLineEnd - crLineStart;
            IwVector3d vec2 = crOLineEnd - crOLineStart;

            if (vec1.LengthSquared() < 1.0e-24) {
                IwAssert.Fails();
            }

            if (vec2.LengthSquared() < 1.0e-24) {
                IwAssert.Fails();
            }

            double p1, p2;
            if (!LineLineClosestPoint(crLineStart, vec1, crOLineStart, vec2, out p1, out p2)) {
                return;
            }

            if (p1 < 0) {
                p1 = 0;
            }

            if (p1 > 1) {
                p1 = 1;
            }

            if (p2 < 0) {
                p2 = 0;
            }

            if (p2 > 1) {
                p2 = 1;
            }

            IwVector3d result = crLineStart + p1 * vec1;
            IwVector3d result2 = crOLineStart + p2 * vec2;
            dDist = result.DistanceBetween(result2);
            RecordClosestSolution(dDist, p1, p2, d3DTolerance, ref rlNumClosestPoints, ref adParamSeg1, ref adParamSeg2, ref adDistances);
        }

        /// <summary>Find the closest distance between a segment and a line. This procedure currently fails
        /// in the case the line and the segment are nearly parallel. Provide the associated parameters for the line and the
        /// segment at the closest point.</summary>
        public static void SegmentLineClosestPoint(IwVector3d crSegStart, IwVector3d crSegEnd, IwVector3d crLineStart, 
                                                    IwVector3d crLineVector, out double distance, out double segParam, out double lineParam) {
            // Large sentinel distance returned when the line and segment are parallel and no
            // closest pair is computed.
            distance = 1.7976931348623158e+307;
            segParam = 0.0;
            lineParam = 0.0;

            IwVector3d vec1 = crSegEnd - crSegStart;

            if (vec1.LengthSquared() < 1.0e-24) {
                IwAssert.Fails();
            }

            if (!LineLineClosestPoint(crLineStart, crLineVector, crSegStart, vec1, out lineParam, out segParam)) {
                return;
            }

            if (segParam < 0.0) {
                segParam = 0.0;
            }

            if (segParam > 1.0) {
                segParam = 1.0;
            }

            IwVector3d result2 = crSegStart + segParam * vec1;
            // After clamping the segment point, the line parameter is recomputed so that the pair
            // is truly closest.
            LineClosestPoint(crLineStart, crLineVector, result2, out lineParam);
            IwVector3d result = crLineStart + lineParam * crLineVector;
            distance = result.DistanceBetween(result2);
        }

        /// <summary>Are the given segments the given distance apart according to the lines 
        /// they lie on?</summary>
        public static bool AreSegmentsCloserThan(IwVector3d crLineStart, IwVector3d crLineEnd, IwVector3d crOLineStart, 
                                                 IwVector3d crOLineEnd, double dDistanceToTest, out double param1, out double param2) {
            double dDistanceTol = dDistanceToTest * dDistanceToTest;
            IwVector3d u = crLineEnd - crLineStart;
            IwVector3d v = crOLineEnd - crOLineStart;

            if (!LineLineClosestPoint(crLineStart, u, crOLineStart, v, out param1, out param2)) {
                // For parallel lines only the distance between the infinite lines is checked,
                // whatever the segment extents.
                double dist;
                LinePointDistance(crLineStart, u, crOLineStart, out dist);
                if (dist > dDistanceToTest) {
                    return false;
                }
                return true;
            }
          
            bool bParam1Clamped = false;
            if (param1 < 0) {
                param1 = 0;
                bParam1Clamped = true;
            }
            if (param1 > 1) {
                param1 = 1;
                bParam1Clamped = true;
            }

            bool bParam2Clamped = false;
            if (param2 < 0) {
                bParam2Clamped = true;
                param2 = 0;
            }
            if (param2 > 1) {
                bParam2Clamped = true;
                param2 = 1;
            }

            IwVector3d p1 = crLineStart + param1 * u;
            IwVector3d p2 = crOLineStart + param2 * v;

            // When only one parameter was clamped, the distance from that clamped point to the
            // other whole segment decides.
            if (bParam2Clamped && !bParam1Clamped) {
                double distanceToPoint;
                double otherLineParameter2;
                SegmentPointDistance(crLineStart, crLineEnd, p2, out distanceToPoint, out otherLineParameter2);

                if (distanceToPoint > dDistanceToTest) {
                    return false;
                }
                return true;
            }

            if (bParam1Clamped && !bParam2Clamped) {
                double distanceToPoint;
                double otherLineParameter;
                SegmentPointDistance(crOLineStart, crOLineEnd, p1, out distanceToPoint, out otherLineParameter);
                if (distanceToPoint > dDistanceToTest) {
                    return false;
                }
                return true;
            }

            if (p1.DistanceBetweenSquared(p2) > dDistanceTol) {
                return false;
            }

            return true;
        }

        /// <summary>Given a 3D circle viewed in either parallel or perspective mode, find the points which correspond to the silhouette edge of the circle.</summary>
        public static void CircleFindSilhouettePoints(IwVector3d crCircleCenter, IwVector3d crCircleNormal, double dCircleRadius, 
                                                      bool bPerspective, IwVector3d crEyePointOrVector, out bool rbFoundPoints, out IwVector3d rSilPoint1, out IwVector3d rSilPoint2) {
            IwVector3d dirVec;
            dirVec = rSilPoint2 = rSilPoint1 = default(IwVector3d);

            rbFoundPoints = false;

            if (bPerspective) {
                IwVector3d projectedEyePoint;
                projectedEyePoint = default(IwVector3d);

                PointProjectToPlane(crEyePointOrVector, crCircleCenter, crCircleNormal, out projectedEyePoint);

                IwVector3d eyeDirection = crCircleCenter - projectedEyePoint;

                double eyeDirectionLength = eyeDirection.Length();
                // An eye point whose projection lies inside the circle has no tangent lines, so
                // nothing is found.
                if (eyeDirectionLength < dCircleRadius + 1.0e-12) {
                    return;
                }

                eyeDirection.Unitize();

                // The tangent points sit at ±acos(r / d) from the eye direction, about the centre.
                // Example: r = 1 and d = 2 give ±60°.
                double angle = IwMath.ArcCosine(dCircleRadius / eyeDirectionLength);

                IwAxis2Placement placement = new IwAxis2Placement(false);

                placement.SetCanonical(crCircleCenter, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
                placement.RotateAboutAxisDegrees(IwMath.RadiansToDegrees(angle), crCircleNormal);
                IwVector3d firstPoint = placement.TransformVector(eyeDirection);

                placement.SetCanonical(crCircleCenter, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
                placement.RotateAboutAxisDegrees(IwMath.RadiansToDegrees(-angle), crCircleNormal);
                IwVector3d secondPoint = placement.TransformVector(eyeDirection);
                rbFoundPoints = true;
                rSilPoint1 = crCircleCenter + firstPoint * dCircleRadius;
                rSilPoint2 = crCircleCenter + secondPoint * dCircleRadius;
                return;
            }

            // Parallel view: the silhouette points are the diameter ends perpendicular to both the
            // normal and the view direction. A view along the normal gives none.
            dirVec = crCircleNormal * crEyePointOrVector;
            if (dirVec.LengthSquared() < 1.0e-24) {
                return;
            }

            dirVec.Unitize();
            rbFoundPoints = true;
            rSilPoint1 = crCircleCenter + dirVec * dCircleRadius;
            rSilPoint2 = crCircleCenter - dirVec * dCircleRadius;
        }

        /// <summary>Provide whether two cones are disjoint or "mostly perpendicular".</summary>
        public static bool ConesAreDisjointPerpen(IwVector3d crCone1Vec, double sCone1AngRad, IwVector3d crCone2Vec, double sCone2AngRad) {
            // True when the angle between the axes differs from 90° by more than the two
            // half-angles plus 1e-6.
            if (Math.Abs(crCone1Vec.AngleBetweenInRadians(crCone2Vec) - (Math.PI/2.0))  > sCone1AngRad + sCone2AngRad + 1.0e-06) {
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>Find the major axis dimensions of a triangle.</summary>
        public static void TriangleDecomposition(double dBaseLength, double dLeftLegLength, double dRightLegLength, 
                                                 out double rdDistanceAlongBaseOfTopPoint, out double rdHeightOfTopPoint) {
            if (IwMath.IsZero(dBaseLength)) {
                IwAssert.Fails();
            }

            // Requires the legs to reach across the base (triangle inequality) with a small
            // relative slack.
            if (dLeftLegLength + dRightLegLength < dBaseLength + 1.0e-12 * (1.0 + dBaseLength)) {
                IwAssert.Fails();
            }

            // Use the law of cosines to solve a triangle formed from the base, left_leg and hypotenuse
            double cosA = (dLeftLegLength * dLeftLegLength - dRightLegLength * dRightLegLength - dBaseLength * dBaseLength) / (-2 * dBaseLength);

            if (Math.Abs(cosA) > dRightLegLength) { 
                IwAssert.Fails();
            }

            // So far,  we just found the length along base of base to intersection of hypotenuse with base.
            rdHeightOfTopPoint  = IwMath.Sqrt(dRightLegLength * dRightLegLength - cosA * cosA);
            rdDistanceAlongBaseOfTopPoint = dBaseLength - cosA;
        }

        /// <summary>Find the 2D intersection of a line and a circle that lie on the same plane.</summary>
        public static void LineCoPlanarCircleIntersect(IwVector3d crLinePnt, IwVector3d crLineVec, IwVector3d crCircleCenter, IwVector3d crCircleNormal, 
                                                       double dCircleRadius, double d2dTolerance, out int rlNumIntersections, double[] adLineIntersectParams) {
            IwVector3d ProjectedLinePnt;
            ProjectedLinePnt = default(IwVector3d);
            IwVector3d PlaneLineVec;
            PlaneLineVec = default(IwVector3d);

            PointProjectToPlane(crLinePnt, crCircleCenter, crCircleNormal, out ProjectedLinePnt);
            VectorProjectToPlane(crLineVec, crCircleNormal, out PlaneLineVec);

            double DistToLine;
            LinePointDistance(ProjectedLinePnt, PlaneLineVec, crCircleCenter, out DistToLine);

            if (DistToLine > dCircleRadius + d2dTolerance) {
                rlNumIntersections = 0;
                return;
            }

            // A distance within a relative 1e-12 of the radius counts as tangent, with one hit at
            // the foot of the perpendicular.
            if (DistToLine > dCircleRadius - 1.0e-12 * (1.0 + dCircleRadius)) {
                rlNumIntersections = 1;
                double ClosestPoint;
                LineClosestPoint(ProjectedLinePnt, PlaneLineVec, crCircleCenter, out ClosestPoint);
                adLineIntersectParams[0] = ClosestPoint;
                return;
            }

            IwVector3d LineToCirclePntDir = ProjectedLinePnt - crCircleCenter;

            // -- Quadratic Equation
            double a2;
            double bx;
            double c;

            // Solves |P + t·V - C|² = r². Example: a line through the centre along (1,0,0) with r
            // = 2 gives a2 = 1, bx = 0, c = -4 and parameters -2 and 2. The parameters are in
            // units of the projected line vector.
            a2 = PlaneLineVec.Dot(PlaneLineVec);
            bx = 2.0 * PlaneLineVec.Dot(LineToCirclePntDir);
            c = LineToCirclePntDir.Dot(LineToCirclePntDir) - dCircleRadius * dCircleRadius;
            double DiscrimRoot = bx * bx - 4.0 * a2 * c;

            // -- The quadratic wasn't solvable, solve a degenerate case
            if (Math.Abs(DiscrimRoot) < 1e-24) {
                rlNumIntersections = 1;
                adLineIntersectParams[0] = -bx / (2.0 * a2);
                return;
            }

            // -- This absolutely cannot happen
            if (DiscrimRoot < 0.0) {
                double dClosestPoint;
                LineClosestPoint(ProjectedLinePnt, PlaneLineVec, crCircleCenter, out dClosestPoint);
                IwVector3d PointProj = ProjectedLinePnt + dClosestPoint * PlaneLineVec;
                double dDiff = Math.Abs((PointProj - crCircleCenter).Length() - dCircleRadius);
                if (dDiff > d2dTolerance) {
                    rlNumIntersections = 0;
                    return;
                }
                else {
                    rlNumIntersections = 1;
                    adLineIntersectParams[0] = dClosestPoint;
                    return;
                }
            }

            // -- Two intersections exist in the line-circle intersection. 
            rlNumIntersections = 2;
            double SqrtDetc = IwMath.Sqrt(DiscrimRoot);
            adLineIntersectParams[0] = ((-bx - SqrtDetc) / (2.0 * a2));
            adLineIntersectParams[1] = ((-bx + SqrtDetc) / (2.0 * a2));
        }

        /// <summary>Find the 3D intersection of a circle and a circle that lie on the same plane.</summary>
        public static void CircleCoPlanarCircleIntersect(IwVector3d crCircleNormals, IwVector3d crCircle1Center, double dCircle1Radius, 
                                                          IwVector3d crCircle2Center, double dCircle2Radius, double d2dTolerance, 
                                                         out int rlNumIntersections, IwVector3d[] aIntersectionPoints) {
            IwVector3d Projected2;
            Projected2 = default(IwVector3d);
            PointProjectToPlane(crCircle2Center, crCircle1Center, crCircleNormals, out Projected2);

            double distance = crCircle1Center.DistanceBetween(Projected2);

            double tol = 1.0e-12 * (1.0 + crCircle1Center.MaxDimension);

            // Concentric centres: 3 means identical circles and 0 means none. No points are
            // written.
            if (distance < d2dTolerance) {
                rlNumIntersections = 0;
                if (Math.Abs(dCircle1Radius - dCircle2Radius) < d2dTolerance) {
                    rlNumIntersections = 3;
                }
                return;
            }

            if (distance > dCircle1Radius + dCircle2Radius + d2dTolerance) {
                rlNumIntersections = 0;
                return;
            }

            if (Math.Abs(dCircle1Radius - dCircle2Radius) > distance + d2dTolerance) {
                rlNumIntersections = 0;
                return;
            }

            // External or internal tangency gives one point on the line through the centres. A
            // centre distance below 1e-12 leaves the point unwritten.
            if ((distance > dCircle1Radius + dCircle2Radius - 1.0e-12 * (1.0 + dCircle1Radius + dCircle2Radius)) 
                || (dCircle1Radius > (distance + dCircle2Radius - 1.0e-12 * (1.0 + dCircle1Radius + dCircle2Radius)))
                || (dCircle2Radius > (distance + dCircle1Radius - 1.0e-12 * (1.0 + dCircle1Radius + dCircle2Radius)))) {
                rlNumIntersections = 1;

                /// Compute the location of the intersection.
                IwVector3d enter = Projected2 - crCircle1Center;
                if (Math.Abs(distance) > 1.0e-12) {
                    enter /= distance;
                    if (distance < dCircle1Radius + dCircle2Radius - tol) {
                        /// Find the other intersection which is common to both circles.
                        if (dCircle2Radius < dCircle1Radius) {
                            aIntersectionPoints[0] = crCircle1Center + dCircle1Radius * enter;
                        }
                        else {
                            aIntersectionPoints[0] = crCircle1Center - dCircle1Radius * enter;
                        }
                        return;
                    }
                    aIntersectionPoints[0] = (crCircle1Center + dCircle1Radius * enter);
                }
                return;
            }

            double otherside;
            double tvalue;
            // The two points sit at tvalue along the centre line and ±otherside across it.
            // aIntersectionPoints needs length 2.
            TriangleDecomposition(distance, dCircle1Radius, dCircle2Radius, out tvalue, out otherside);

            IwVector3d unitU = Projected2 - crCircle1Center;
            unitU.Unitize();

            IwVector3d unitV = unitU * crCircleNormals;
            unitV.Unitize();
            rlNumIntersections = 2;
            aIntersectionPoints[0] = crCircle1Center + tvalue * unitU + otherside * unitV;
            aIntersectionPoints[1] = crCircle1Center + tvalue * unitU - otherside * unitV;
        }

        /// <summary>Computes the intersection of a Triangle determined by 3 points in space and a line.</summary>
        public static void SegmentTriangleIntersection(IwVector3d segStart, IwVector3d segEnd, IwVector3d pnt0, 
                                                       IwVector3d pnt1, IwVector3d pnt2, out bool success, out double parameter) {
            success = false;
            parameter = -1.7976931348623158e+307;
            IwVector3d u = pnt1 - pnt0;
            IwVector3d v = pnt2 - pnt0;

            if (u.LengthSquared() < 1.0e-24) {
                return;
            }

            if (v.LengthSquared() < 1.0e-24) {
                return;
            }

            u.Unitize();
            v.Unitize();
            IwVector3d norm = u * v;
            if (norm.LengthSquared() < 1.0e-24) {
                return;
            }

            IwVector3d vec = segEnd - segStart;

            double param;
            bool bCoincident;
            bool bIntersects;
            // The triangle plane is hit by the segment line. A parameter outside [0,1] misses the
            // segment, and a line in the plane is rejected.
            bIntersects = LinePlaneIntersect(segStart, vec, pnt0, norm, out param, out bCoincident);
            if (bCoincident) {
                return;
            }

            if (param < 0 || param > 1) {
                return;
            }
            IwVector3d linePoint = segStart + param * vec;

            IwVector3d barycentricCoordinate;
            if (!IsPointInTriangleFast(pnt0, pnt1, pnt2, linePoint, out barycentricCoordinate)) {
                return;
            }

            parameter = param;
            success = true;
        }

        /// <summary>Test a point inside a triangle.</summary>
        public static bool IsPointInTriangleFast(IwVector3d pnt0, IwVector3d pnt1, IwVector3d pnt2, IwVector3d testPt, out IwVector3d barycentricCoordinate) {
            // Check http://www.blackpawn.com/texts/pointinpoly/defualt.html, second halfm
            {
                IwVector3d v0 = pnt2 - pnt0;
                IwVector3d v1 = pnt1 - pnt0;
                IwVector3d v2 = testPt - pnt0;

                // Compute dot products
                double dot00 = v0.LengthSquared();
                double dot01 = v0.DotFaster(ref v1);
                double dot02 = v0.DotFaster(ref v2);
                double dot11 = v1.LengthSquared();
                double dot12 = v1.DotFaster(ref v2);

                // Compute barycentric coordinates
                double invDenom = dot00 * dot11 - dot01 * dot01;
                // u weights pnt2 and v weights pnt1, so barycentric x, y and z belong to pnt2,
                // pnt1 and pnt0. Example: testPt = pnt0 gives (0, 0, 1). The point is compared
                // through its projection onto the plane. A zero-area triangle divides by zero.
                double u = (dot11 * dot02 - dot01 * dot12) / invDenom;
                double v = (dot00 * dot12 - dot01 * dot02) / invDenom;
                // Check if point is in triangle
                bool success = (u >= -1e-12) && (v >= -1e-12) && (u + v < 1.0 + 1e-12);
                barycentricCoordinate.x = u;
                barycentricCoordinate.y = v;
                barycentricCoordinate.z = 1.0 - u - v;
                return success;
            }
        }

        /// <summary>Find the intersection of a plane and a triangle.</summary>
        public static void TrianglePlaneIntersection(IwVector3d p0, IwVector3d p1, IwVector3d p2, IwVector3d planePoint, 
                                                     IwVector3d planeNormal, out int numPoints, out IwVector3d firstPoint, out IwVector3d secondPoint) {
            numPoints = 0;
            firstPoint = secondPoint = new IwVector3d(0.0, 0.0, 0.0);
            double lineParam;
            IwVector3d vec = p1 - p0;
            bool bCoincident;
            if (LinePlaneIntersect(p0, vec, planePoint, planeNormal, out lineParam, out bCoincident)) {
                if (!bCoincident && lineParam >= 0 && lineParam <= 1.0) {
                    numPoints++;
                    firstPoint = p0 + lineParam * vec;
                }
            }

            IwVector3d v2 = p2 - p1;
            if (v2.LengthSquared() > 1.0e-24) {
                if (LinePlaneIntersect(p1, v2, planePoint, planeNormal, out lineParam, out bCoincident)) {
                    if (!bCoincident && lineParam >= 0 && lineParam <= 1.0) {
                        numPoints++;
                        if (numPoints == 1) {
                            firstPoint = p1 + lineParam * v2;
                        }
                        else {
                            secondPoint = p1 + lineParam * v2;
                        }
                    }
                }
            }

            IwVector3d v3 = p0 - p2;
            if (v3.LengthSquared() > 1.0e-24) {
                if (LinePlaneIntersect(p2, v3, planePoint, planeNormal, out lineParam, out bCoincident)) {
                    if (!bCoincident && lineParam >= 0 && lineParam <= 1.0) {
                        numPoints++;
                        if (numPoints == 1) {
                            firstPoint = p2 + lineParam * v3;
                        }
                        else if (numPoints == 2) {
                            secondPoint = p2 + lineParam * v3;
                        }
                        else {
                            numPoints = 2;
                            IwVector3d tempPoint = p2 + lineParam * v3;
                            double distBetweenFirstSecond = firstPoint.DistanceBetween(secondPoint);
                            double distBetweenFirstThird = firstPoint.DistanceBetween(tempPoint);
                            double distBetweenSecondThird = secondPoint.DistanceBetween(tempPoint);

                            if ((distBetweenFirstThird > distBetweenFirstSecond) && (distBetweenFirstThird > distBetweenSecondThird)) {
                                secondPoint = tempPoint;
                            }
                            else if ((distBetweenSecondThird > distBetweenFirstSecond) && (distBetweenSecondThird >= distBetweenFirstThird)) {
                                firstPoint = tempPoint;
                            }
                        }
                    }
                }
            }

            if (numPoints == 2) {
                double dist1;
                PlanePointDistance(planePoint, planeNormal, firstPoint, out dist1);

                double dist2;
                PlanePointDistance(planePoint, planeNormal, secondPoint, out dist2);

                // Sanity check that both reported points lie on the plane within 1e-6.
                if (dist1 > 1.0e-06 || dist2 > 1.0e-06) {
                    IwAssert.Fails();
                }
            }
        }

        /// <summary>Find if a test point is in a plane.</summary>
        public static bool IsPointInTriangle(IwVector3d pnt0, IwVector3d pnt1, IwVector3d pnt2, IwVector3d testPt, double dTolerance) {
            bool success = false;

            /// First perform a sanity check to see whether the point is with the bounding box of the
            /// triangle.
            double minX = pnt0.x;
            double maxX = pnt0.x;
            minX = (pnt1.x < minX) ? pnt1.x : minX;
            maxX = (pnt1.x > maxX) ? pnt1.x : maxX;
            minX = (pnt2.x < minX) ? pnt2.x : minX;
            maxX = (pnt2.x > maxX) ? pnt2.x : maxX;
            if (testPt.x > maxX + dTolerance) {
                return false;
            }
            if (testPt.x < minX - dTolerance) {
                return false;
            }

            double minY = pnt0.y;
            double maxY = pnt0.y;
            minY = (pnt1.y < minY) ? pnt1.y : minY;
            maxY = (pnt1.y > maxY) ? pnt1.y : maxY;
            minY = (pnt2.y < minY) ? pnt2.y : minY;
            maxY = (pnt2.y > maxY) ? pnt2.y : maxY;
            if (testPt.y > maxY + dTolerance) {
                return false;
            }
            if (testPt.y < minY - dTolerance) {
                return false;
            }

            double minZ = pnt0.z;
            double maxZ = pnt0.z;
            minZ = (pnt1.z < minZ) ? pnt1.z : minZ;
            maxZ = (pnt1.z > maxZ) ? pnt1.z : maxZ;
            minZ = (pnt2.z < minZ) ? pnt2.z : minZ;
            maxZ = (pnt2.z > maxZ) ? pnt2.z : maxZ;
            if (testPt.z > maxZ + dTolerance) {
                return false;
            }
            if (testPt.z < minZ - dTolerance) {
                return false;
            }

            // Check http://www.blackpawn.com/texts/pointinpoly/defualt.html, first half
            IwExtent3d bbox = new IwExtent3d(pnt0);
            bbox.AddPoint3d(pnt1);
            bbox.AddPoint3d(pnt2);
            bbox.ExpandAbsolute(dTolerance);
            if (!bbox.ContainsPoint3d(testPt, dTolerance)) {
                return success;
            }

            {
                IwVector3d u = pnt1 - pnt0;
                IwVector3d v = pnt2 - pnt0;
                IwVector3d u2 = pnt0 - pnt2;
                IwVector3d v2 = pnt1 - pnt2;

                IwVector3d unit = u * v;
                if (unit.LengthSquared() < 1.0e-24) {
                    return success;
                }

                unit.Unitize();
                double max_angle = 0.0;
                double max_angle2 = 0.0;

                // compute maximum angles once.
                max_angle = unit.CCWAngleBetweenInRadians(u, v);
                max_angle2 = unit.CCWAngleBetweenInRadians(u2, v2);

                IwVector3d wTemp = testPt - pnt0;
                double tst_angle;
                double tst_angle2;

                // A test point within tolerance of pnt0, pnt2 or pnt1 returns false, so vertices
                // never count as inside here.
                if (wTemp.LengthSquared() < dTolerance * dTolerance) {
                    return success;
                }

                tst_angle = 0.0;
                tst_angle2 = 0.0;

                try {
                    tst_angle = unit.CCWAngleBetweenInRadians(u, wTemp);
                }
                catch (IwException) {
                    return success;
                }

                if (tst_angle < 0) {
                    tst_angle = 2 * Math.PI + tst_angle;
                }

                // The point's CCW angle from edge u must not exceed the corner angle at pnt0, and
                // likewise at pnt2. Together these bound it to the triangle wedge.
                if (tst_angle > max_angle + 1e-06) {
                    return success;
                }

                IwVector3d w2Temp = testPt - pnt2;
                if (w2Temp.LengthSquared() < dTolerance * dTolerance) {
                    return success;
                }

                try {
                    tst_angle2 = unit.CCWAngleBetweenInRadians(u2, w2Temp);
                }
                catch (IwException) {
                    return success;
                }

                if (tst_angle2 < 0) {
                    tst_angle2 = 2 * Math.PI + tst_angle2;
                }

                if (tst_angle2 > max_angle2 + 1e-06) {
                    return success;
                }

                /// Pass back the intersection point and the flag
                if (testPt.DistanceBetweenSquared(pnt1) < dTolerance * dTolerance) {
                    return success;
                }
                success = true;
                return success;
            }
        }

        /// <summary>Project a point onto a plane.</summary>
        public static void PointProjectToPlane(IwVector3d crPoint, IwVector3d crPlanePnt, IwVector3d crPlaneNorm, out IwVector3d crProjectedPoint) {
            // The normal need not be unit, since the offset is divided by n·n.
            double dTerm = (-crPlanePnt.Dot(crPlaneNorm) + crPoint.Dot(crPlaneNorm)) / crPlaneNorm.Dot(crPlaneNorm);
            crProjectedPoint = crPoint - dTerm * crPlaneNorm;
        }

        /// <summary>Distance from a point to a plane.</summary>
        public static void PlanePointDistance(IwVector3d crPlanePnt, IwVector3d crPlaneNorm, IwVector3d crTestPoint, out double rdDistanceToPlane) {
            IwVector3d normalVector = crPlaneNorm;
            if (normalVector.LengthSquared() - 1.0 > 1.0e-12) {
                IwAssert.Fails();
                normalVector.Unitize();
            }

            IwVector3d vecDiff = crTestPoint - crPlanePnt;
            double innerDot = vecDiff.Dot(normalVector);
            // Unsigned distance. A normal longer than unit asserts and is then normalised.
            rdDistanceToPlane = Math.Abs(innerDot);
        }

        /// <summary>Distance from a point to a plane.</summary>
        public static double PlanePointDistance(IwVector3d crPlanePnt, IwVector3d crPlaneNorm, IwVector3d crTestPoint) {
            if (crPlaneNorm.LengthSquared() - 1.0 > 1.0e-12) {
                IwAssert.Fails();
                crPlaneNorm.Unitize();
            }

            return Math.Abs((crTestPoint - crPlanePnt).Dot(crPlaneNorm));
        }

        /// <summary>Project a vector onto a plane.</summary>
        public static void VectorProjectToPlane(IwVector3d crVectorToProject, IwVector3d crPlaneNorm, out IwVector3d crProjectedVector) {
            // Assumes a unit normal. Otherwise the subtracted component is scaled by |n|².
            crProjectedVector = crVectorToProject - crVectorToProject.Dot(crPlaneNorm) * crPlaneNorm;
        }

        /// <summary>Finds if a test point is on an ellipse.</summary>
        public static bool IsPointOnEllipse(IwVector3d pTestPt, IwAxis2Placement rOrigin, double dTol, double dRadiusX, double dRadiusY) {
            bool fResult = false;

            // Transform the point to the origin of a placement.
            IwAxis2Placement anInvMatrix;
            anInvMatrix = default(IwAxis2Placement);
            rOrigin.Invert(ref anInvMatrix);

            IwVector3d tTestPt;
            anInvMatrix.TransformPoint(pTestPt, out tTestPt);
            // Points off the placement's XY plane by more than 1e-12 never count.
            if (Math.Abs(tTestPt.z) > 1.0e-12) {
                return fResult;
            }

            if (Math.Abs(dRadiusX - dRadiusY) > 1.0e-12) {
                // (x/a)^2 + (y/b)^2=1 where a > b.
                double maxLength = Math.Max(dRadiusX, dRadiusY);

                // For a ≠ b the foci sit ±sqrt(|a² - b²|) along the major axis, and points on the
                // ellipse have focal distances summing to 2·max(a,b). Example: a = 5, b = 3 gives
                // foci at ±4; the point (5,0) sums 9 + 1 = 10.
                double distBetweenFocii = Math.Abs(dRadiusX * dRadiusX - dRadiusY * dRadiusY);
                distBetweenFocii = Math.Sqrt(distBetweenFocii);

                double dist1 = 0;
                double dist2 = 0;
                if (dRadiusX > dRadiusY) {
                    dist1 = Math.Sqrt((tTestPt.x + distBetweenFocii) * (tTestPt.x + distBetweenFocii) + tTestPt.y * tTestPt.y);
                    dist2 = Math.Sqrt((tTestPt.x - distBetweenFocii) * (tTestPt.x - distBetweenFocii) + tTestPt.y * tTestPt.y);
                }
                else {
                    dist1 = Math.Sqrt(tTestPt.x * tTestPt.x + (tTestPt.y + distBetweenFocii) * (tTestPt.y + distBetweenFocii));
                    dist2 = Math.Sqrt(tTestPt.x * tTestPt.x + (tTestPt.y - distBetweenFocii) * (tTestPt.y - distBetweenFocii));
                }

                if (dist1 + dist2 >= 2 * maxLength - dTol && dist1 + dist2 <= 2 * maxLength + dTol) {
                    fResult = true;
                }
            }
            else {
                // x^2 + y^2 = r^2
                double testPtDistSqr = tTestPt.x * tTestPt.x + tTestPt.y * tTestPt.y;
                double upperLim = (dRadiusX + dTol) * (dRadiusX + dTol);
                double lowerLim = (dRadiusX - dTol) * (dRadiusX - dTol);

                if (testPtDistSqr <= upperLim && testPtDistSqr >= lowerLim) {
                    fResult = true;
                }
            }

            return fResult;
        }

        /// <summary>
        /// Find the Intersection of a line and an ellipse.
        /// rlNumIntersections is equal to the number of intersections found.
        /// </summary>
        public static void LineEllipseIntersect(IwVector3d crLinePt, IwVector3d crLineVec, IwAxis2Placement rOrigin, double dRadiusX, 
                                                double dRadiusY, double dTolerance, out int rlNumIntersections, double[] adLineIntersectParams) {
            rlNumIntersections = 0;

            /// Step #1: Find the normal vector of the plane.
            IwVector3d zAxis = rOrigin.ZAxis;

            // If the line direction dotted with the normal is
            // not zero there has to be at least one intersection. 
            if (Math.Abs(crLineVec.Dot(zAxis)) / crLineVec.Length() > 1.0e-08) {
                double planeParam;
                // See where it intersects the plane.
                bool paralle;

                if (!LinePlaneIntersect(crLinePt, crLineVec, rOrigin.Origin, rOrigin.ZAxis, out planeParam, out paralle)) {
                    IwAssert.Fails();
                    return;
                }

                if (paralle) {
                    IwAssert.Fails();
                    return;
                }

                if (planeParam < 0) {
                    rlNumIntersections = 0;
                    return;
                }

                IwVector3d crPointAtParam = crLinePt + crLineVec * planeParam;

                // See if the point is on the elipse.
                if (IsPointOnEllipse(crPointAtParam, rOrigin, dTolerance, dRadiusX, dRadiusY)) {
                    rlNumIntersections = 1;
                    adLineIntersectParams[0] = planeParam;
                    return;
                }
            }

            // Near-circular ellipses go to the circle routine.
            if (Math.Abs(dRadiusX - dRadiusY) / dRadiusX < 1e-5) {
                IwVector3d circleCenter = rOrigin.Origin;
                IwVector3d circleNormal = rOrigin.ZAxis;
                LineCoPlanarCircleIntersect(crLinePt, crLineVec, circleCenter, circleNormal, dRadiusX, dTolerance, out rlNumIntersections, adLineIntersectParams);
                return;
            }

            // Set up an invers of rOrigin
            /// Step #2: Generate the twice invarient points
            IwAxis2Placement invPlacement;
            invPlacement = default(IwAxis2Placement);
            rOrigin.Invert(ref invPlacement);

            IwVector3d newLinePnt;
            invPlacement.TransformPoint(crLinePt, out newLinePnt);
            // The full quadratic only runs for a line lying in the ellipse plane. The start point
            // must have local z near zero.
            if (Math.Abs(newLinePnt.z) > 1.0e-12) {
                rlNumIntersections = 0;
                return;
            }

            IwVector3d newLineVec;
            invPlacement.TransformVector(crLineVec, out newLineVec);

            double dHLength = 0.0;
            // From experience pick some large interval.
            if (newLinePnt.Length() > Math.Max(dRadiusX, dRadiusY)) {
                dHLength = 2 * newLinePnt.Length();
            }
            else {
                dHLength = 2 * Math.Max(dRadiusX, dRadiusY);
            }

            IwExtent2d lineExtent = new IwExtent2d();
            IwVector2d projectionPoint1 = new IwVector2d(newLinePnt.x, newLinePnt.y);
            IwVector2d projectionPoint2 = projectionPoint1 + dHLength * new IwVector2d(newLineVec.x, newLineVec.y);
            lineExtent.AddPoint2d(projectionPoint1);
            lineExtent.AddPoint2d(projectionPoint2);
            lineExtent.ExpandAbsolute(dTolerance, dTolerance);

            IwExtent2d ellipseExtent = new IwExtent2d();
            ellipseExtent.AddPoint2d(new IwVector2d(-1 * dRadiusX, -1 * dRadiusY));
            ellipseExtent.AddPoint2d(new IwVector2d(1 * dRadiusX, -1 * dRadiusY));
            ellipseExtent.AddPoint2d(new IwVector2d(1 * dRadiusX, 1 * dRadiusY));
            ellipseExtent.AddPoint2d(new IwVector2d(-1 * dRadiusX, 1 * dRadiusY));
            ellipseExtent.ExpandAbsolute(dTolerance, dTolerance);
            if (ellipseExtent.AreDisjoint(lineExtent)) {
                rlNumIntersections = 0;
                return;
            }

            // Quadratic Equation
            double d2;      // The d2 term.
            double bx;      // The first degree term.
            double c;       // The zeroth degree term.

            // Substituting the line into b²x² + a²y² = a²b² gives this quadratic in t.
            d2 = dRadiusY * dRadiusY * newLineVec.x * newLineVec.x + dRadiusX * dRadiusX * newLineVec.y * newLineVec.y;
            bx = 2 * dRadiusY * dRadiusY * newLinePnt.x * newLineVec.x + 2 * dRadiusX * dRadiusX * newLinePnt.y * newLineVec.y;
            c = dRadiusY * dRadiusY * newLinePnt.x * newLinePnt.x + dRadiusX * dRadiusX
                * newLinePnt.y * newLinePnt.y - dRadiusX * dRadiusX * dRadiusY * dRadiusY;

            // Find the roots via the discriminat.
            double detc = bx * bx - 4.0 * d2 * c;

            // This means the line is tangent - about 1e-24
            if (Math.Abs(detc) < 1e-24) {
                rlNumIntersections = 1;
                adLineIntersectParams[0] = -bx / (2.0 * d2);
                return;
            }

            // A negative means no solutions, imaginary
            if (detc < 0.0) {
                rlNumIntersections = 0;
                return;
            }

            double sqrtDetc = Math.Sqrt(detc);
            double resx = (-bx + sqrtDetc) / (2.0 * d2);
            double resy = (-bx - sqrtDetc) / (2.0 * d2);

            // If two intersections are found.
            if (resx > 0 && resy > 0) {
                rlNumIntersections = 2;
                adLineIntersectParams[0] = resx;
                adLineIntersectParams[1] = resy;
                return;
            }

            // Exactly one intersection exists with the line
            if (resx > 0 && resy < 0) {
                rlNumIntersections = 1;
                adLineIntersectParams[0] = resx;
                return;
            }

            // A negative means no solutions, imaginary
            rlNumIntersections = 0;
            return;
        }

        /// <summary>Generates the intersection of line and circle.</summary>
        public static IwStatus LineCircleInterst(IwVector3d crLinePt, IwVector3d crLineVec, IwAxis2Placement rOrigin, double dCircleRadius, 
                                                 double d2dTolerance, out int rlNumIntersections, double[] adLineIntersectParams) {
            IwVector3d zAxis = rOrigin.ZAxis;
            IwVector3d XYLoc = rOrigin.Origin;

            // If the line direction dotted with the normal is
            // not zero there has to be at least one intersection.
            if (Math.Abs(zAxis.Dot(crLineVec)) > 1.0e-08) {
                double dlinePlaneParam = 0.0;
                bool bisParallel = false;

                // See where it intersects the plane.
                bool bisAWin = LinePlaneIntersect(crLinePt, crLineVec, XYLoc, zAxis, out dlinePlaneParam, out bisParallel);
                if (dlinePlaneParam < 0) {
                    rlNumIntersections = 0;
                    return IwStatus.Success;
                }

                // See if the point is onto the circle.
                if (IsPointOnEllipse(crLinePt + crLineVec * dlinePlaneParam, rOrigin, d2dTolerance, dCircleRadius, dCircleRadius)) {
                    rlNumIntersections = 1;
                    adLineIntersectParams[0] = dlinePlaneParam;
                    return IwStatus.Success;
                }
            }

            /// Step #2: Generate the twice invariant points
            LineCoPlanarCircleIntersect(crLinePt, crLineVec, XYLoc, zAxis, dCircleRadius, d2dTolerance, out rlNumIntersections, adLineIntersectParams);
            return IwStatus.Success;
        }

        /// <summary>Find the Intersection of a line and a sphere. rlNumberResults is equal to the number of 
        /// intersections found.</summary>
        public static IwStatus LineIntersectSphere(IwVector3d crLinePnt, IwVector3d crLineVec, IwVector3d crSphereCenter, double dSphereRadius, 
                                                   double dTolerance, out int rlNumberResults, double[] adResults) {
            rlNumberResults = 0;

            /// Step #1: Normalize the line vector
            IwVector3d cLineVec = crLineVec;

            /// Make sure the line vector is defined in straighthanded directions.
            double dLineLength = cLineVec.Length();
            if (dLineLength < 1.0e-12) {
                return IwStatus.Error;
            }
            cLineVec /= dLineLength;

            /// Step #2: Z is the direction from the center of the sphere to the line start.
            IwVector3d z = crSphereCenter - crLinePnt;

            /// Step #3: Project Z onto the vector of the line.
            /// Project the sphere onto the line.
            double dzProjectedOnLine = z.LengthSquared();
            // dProjectedDist is along the unit direction. Dividing by dLineLength converts results
            // back to parameters of crLineVec. Example: centre at distance 5 along a vector of
            // length 2 gives parameter 2.5.
            double dProjectedDist = z.Dot(cLineVec);
            double dPerpDist = IwMath.Sqrt(Math.Abs(dzProjectedOnLine - dProjectedDist * dProjectedDist));

            if (dPerpDist > dSphereRadius + dTolerance) {
                rlNumberResults = 0;
                return IwStatus.Success;
            }

            /// If the distance is about equal to the radius, we have a valid
            /// tangent line along the 2D plane
            if (dPerpDist > dSphereRadius - 1.0e-12 * (1.0 + dSphereRadius)) {
                rlNumberResults = 1;
                adResults[0] = dProjectedDist / dLineLength;
                return IwStatus.Success;
            }

            /// Otherwise we have 2 points along the projected line at distance
            /// dProjectedLen where dNearPerpDist * dNearPerpDist + dProjectedLen * dProjectedLen = radius * radius
            double dProjectedLenSqrd = dSphereRadius * dSphereRadius - dPerpDist * dPerpDist;

            if (dProjectedLenSqrd < 1.0e-12) {
                return IwStatus.Error;
            }

            double dProjectedLen = IwMath.Sqrt(dProjectedLenSqrd);

            // If the distance is about equal to the radius, sliver intersection
            if (dPerpDist > dSphereRadius - dTolerance) {
                rlNumberResults = 3;
                adResults[0] = (dProjectedDist - dProjectedLen) / dLineLength;
                adResults[1] = dProjectedDist / dLineLength;
                adResults[2] = (dProjectedDist + dProjectedLen) / dLineLength;
                return IwStatus.Success;
            }

            rlNumberResults = 2;
            adResults[0] = (dProjectedDist - dProjectedLen) / dLineLength;
            adResults[1] = (dProjectedDist + dProjectedLen) / dLineLength;
            return IwStatus.Success;
        }

        /// <summary>Test whether a point is inside or outside a plane.</summary>
        public static IwPointClassification PlaneClassifyPoint(IwVector3d planePoint, IwVector3d planeNormal, IwVector3d testPoint, double tol) {
            // -- D in the plane equation Ax+By+Cz+D = 0
            double D = -planePoint.Dot(planeNormal);

            // -- Find the distance from the plane
            double result = testPoint.Dot(planeNormal) + D;

            // -- If the distance is within the tolerance, the point lies on the plane
            if (Math.Abs(result) < tol) {
                return IwPointClassification.On;
            }

            // -- If the distance is less than zero, the point's outside
            if (result < 0.0) {
                return IwPointClassification.Outside;
            }

            // -- Otherwise, the point's inside
            return IwPointClassification.Inside;
        }

        /// <summary>Test a point against a set of half spaces.</summary>
        public static bool PointOutsideHalfSpaces(IwVector3d testPoint, int numHalfspaces, IwVector3d[] planePoints, IwVector3d[] planeNormals) {
            for (int i = 0; i < numHalfspaces; i++) {
                // -- D in the plane equation Ax+By+Cz+D = 0
                double D = -planePoints[i].Dot(planeNormals[i]);

                // -- Test the distance from the plane
                if (testPoint.Dot(planeNormals[i]) + D < -1.0e-06) {
                    return true; // -- If we're outside the plane's half space, return true.
                }
            }

            return false;
        }

        /// <summary>Find if a line intersects a set of halfspaces.</summary>
        public static bool LineIntersectHalfSpaces(IwVector3d crLinePnt, IwVector3d crLineVec, int numHalfspaces, IwVector3d[] planePoints, IwVector3d[] planeNormals, out double intersectionParameter) {
            intersectionParameter = 1.7976931348623158e+307;
            for (int i = 0; i < numHalfspaces; i++) {
                double param;
                bool coincident;
                if (LinePlaneIntersect(crLinePnt, crLineVec, planePoints[i], planeNormals[i], out param, out coincident)) {
                    if (!coincident) {
                        // Keeps the smallest parameter among plane hits that lie within all half
                        // spaces. It may be negative.
                        if (!PointOutsideHalfSpaces(crLinePnt + param * crLineVec, numHalfspaces, planePoints, planeNormals)) {
                            intersectionParameter = Math.Min(intersectionParameter, param);
                        }
                    }
                }
            }

            if (intersectionParameter < 1.7976931348623158e+307) {
                return true;
            }

            return false;
        }

        /// <summary>Computes the smallest line that connects to the infinite box.
        /// The box is defined by its origin from infinity in the minus x minus y direction with
        /// extent in the positive x and positive y directions.</summary>
        public static void LineInfiniteBoxClosestPoint(IwVector3d crLinePnt, IwVector3d crLineVec, IwAxis2Placement placement,
                                                       double widthInX, double heightInY, out double intersectionParameter) {
            double xFactor = 1.0;
            if (widthInX < 0) {
                xFactor = -1;
            }

            double yFactor = 1.0;
            if (heightInY < 0) {
                yFactor = -1;
            }

            // The far corner lies widthInX along X and heightInY along Y, on the side the signs pick.
            IwVector3d farthestPoint = placement.Origin + widthInX * placement.XAxis + heightInY * placement.YAxis;

            IwVector3d[] planePoints = new IwVector3d[] { placement.Origin, placement.Origin, farthestPoint, farthestPoint };
            // Inward normals of the four side planes.
            IwVector3d[] planeNormals = new IwVector3d[] { placement.XAxis * xFactor, placement.YAxis * yFactor, -1 * placement.XAxis * xFactor, -1 * placement.YAxis * yFactor };
            if (LineIntersectHalfSpaces(crLinePnt, crLineVec, 4, planePoints, planeNormals, out intersectionParameter)) {
                return;
            }

            /// Ok.  No intersection with the halfspace.  
            /// The lighline will go along one of the 4 sides of the box.
            IwVector3d[] firstPoints = new IwVector3d[] { placement.Origin, placement.Origin + widthInX * placement.XAxis, 
                                                          placement.Origin + heightInY * placement.YAxis, farthestPoint };
            // With no hit, the nearest of the four vertical edge lines along Z gives the
            // parameter.
            IwVector3d[] lineVectors = new IwVector3d[] { placement.ZAxis, placement.ZAxis, placement.ZAxis, placement.ZAxis };
            double closestDistance = 1.7976931348623158e+307;
            for (int i = 0; i < 4; i++) {
                double param1, param2;
                bool succ = LineLineClosestPoint(crLinePnt, crLineVec, firstPoints[i], lineVectors[i], out param1, out param2);
                IwVector3d evaluatedPoint1 = crLinePnt + param1 * crLineVec;
                IwVector3d evaluatedPoint2 = firstPoints[i] + param2 * lineVectors[i];
                double dist = evaluatedPoint1.DistanceBetween(evaluatedPoint2);
                if (dist < closestDistance) {
                    closestDistance = dist;
                    intersectionParameter = param1;
                }
            }
        }

        /// <summary>Compute the closest points between 2 lines. This routine may
        /// return a segmented line which ends at the plane parallel to the two lines.</summary>
        public static bool LineLineClosestPoint(IwVector3d crLinePnt1, IwVector3d crLineVec1, IwVector3d crLinePnt2, IwVector3d crLineVec2,
                                                out double rdLine1Param, out double rdLine2Param) {
            ///
            /// Set up a return.
            rdLine1Param = rdLine2Param = 0.0;

            ///
            /// Simple called to make sure no degeneracy exists.
            if (crLineVec1.LengthSquared() < 1.0e-24 || crLineVec2.LengthSquared() < 1.0e-24) {
                return false;
            }

            ///
            /// Compute normalized normal vector.
            IwVector3d normal = crLineVec1 * crLineVec2;

            ///
            if (normal.LengthSquared() < 1.0e-24) {
                if (crLineVec1.LengthSquared() > 1.0e-24) {
                    if (crLineVec2.LengthSquared() > 1.0e-24) {
                        IwVector3d unitVector1 = crLineVec1;
                        IwVector3d unitVector2 = crLineVec2;
                        unitVector1.Unitize();
                        unitVector2.Unitize();
                        normal = unitVector1 * unitVector2;
                    }
                }

                if (normal.LengthSquared() < 1.0e-24) {
                    return false;
                }
            }

            /// Normalize the vector
            normal.Unitize();

            IwVector3d plane1Normal = normal * crLineVec1;
            IwVector3d plane2Normal = normal * crLineVec2;
            plane1Normal.Unitize();
            plane2Normal.Unitize();

            /// Find the closest point on line 2 that has equal distance from line 1 as the normal vector on line 1.
            try {
                bool bCoincident;
                // Line 1 meets the plane containing line 2 and the common normal at its closest
                // point, and likewise for line 2. Parallel or coincident cases return false.
                if (!LinePlaneIntersect(crLinePnt1, crLineVec1, crLinePnt2, plane2Normal, out rdLine1Param, out bCoincident)) {
                    return false;
                }

                if (bCoincident) {
                    return false;
                }

                if (!LinePlaneIntersect(crLinePnt2, crLineVec2, crLinePnt1, plane1Normal, out rdLine2Param, out bCoincident)) {
                    return false;
                }

                if (bCoincident) {
                    return false;
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>Test for the intersection of a line and a plane.</summary>
        public static bool LinePlaneIntersect(IwVector3d crLinePnt, IwVector3d crLineVec, IwVector3d crPlanePnt, IwVector3d crPlaneNorm, 
                                              out double rdLineParam, out bool bCoincident) {
            rdLineParam = 0.0;
            bCoincident = false;
            if (crLineVec.IsZeroVector() || crPlaneNorm.IsZeroVector()) {
                IwAssert.Fails("Line and plane must have a nonzero-length normal vector");
                return false;
            }

            /// D in the plane equation Ax+By+Cz+D = 0
            double dTerm = -crPlaneNorm.Dot(crPlanePnt);

            /// Create a tolerance which is appropriate globally
            double tol = +1.0e-12 * crLineVec.MaxDimension + 1.0e-24;
            double AX_plus_BY_plus_CZ = crLineVec.Dot(crPlaneNorm);

            /// Linear tolerance prevents floating point inaccuracies.
            if (Math.Abs(AX_plus_BY_plus_CZ) < tol) {
                IwVector3d diffVec = crLinePnt - crPlanePnt;
                tol = 1e-24 * diffVec.MaxDimension;
                if (Math.Abs(diffVec.Dot(crPlaneNorm)) < tol) {
                    diffVec = crLinePnt + crLineVec - crPlanePnt;
                    tol = 1e-24 * diffVec.MaxDimension;
                    if (Math.Abs(diffVec.Dot(crPlaneNorm)) < tol) {
                        bCoincident = true;
                        return true;
                    }
                }
                /// Lines are parallel - no unique intersection yet no coincidence.
                return false;
            }

            /// Yields Ax + By + Cz + D = 0, indicating that (xp, yp, zp) lie on the plane, solve for t, Ax + By + Cz + D = 0 and
            /// A(x + tv1) + B(y + tv2) + C(z + tv3) + D = 0
            /// t(Av1 + Bv2 + Cv3) = - (Ax + By + Cz + D) => t (XLineVec.Dot(crPlaneNorm)) = -(xp - XPlanePoint).Dot(crPlaneNorm), 
            /// thus t = (xp - XPlanePoint).Dot(crPlaneNorm) / vn.Dot(crPlaneNorm)
            rdLineParam = -(dTerm + crLinePnt.Dot(crPlaneNorm)) / (AX_plus_BY_plus_CZ);

            return true;
        }

        /// <summary>Finds the closest line-line intersection between 2 lines collidng at distance dAtDistance from eachother.
        /// There are four such points of intersection; rResults array must have m_Size = 4.</summary>
        public static void LineLineAtDistance(IwVector3d crLinePnt1, IwVector3d crLineVec1, IwVector3d crLinePnt2, IwVector3d crLineVec2, 
                                              double dAtDistance, double[] dLine1Params, double[] dLine2Params) {
            ///
            /// Note: Many of the methods in this function should also occur in the other
            /// LineLineClosestPoint Method.   The purpose of implementing this function is to save
            /// computation time.    It is also important to watch degenerate cases and nearly degenerate
            /// cases.

            ///
            /// First get the initial points corresponding to the set of closest points.
            double dLine1Start, dLine2Start;
            if (!LineLineClosestPoint(crLinePnt1, crLineVec1, crLinePnt2, crLineVec2, out dLine1Start, out dLine2Start)) {
                throw new IwException(A.ac.ij(28909));
            }

            /// Now that we have the closest points on the line use simple trig to get the offset points.
            IwVector3d CLPnt1 = crLinePnt1 + dLine1Start * crLineVec1;
            IwVector3d CLPnt2 = crLinePnt2 + dLine2Start * crLineVec2;
            double dClosestDist = CLPnt1.DistanceBetween(CLPnt2);
            double dAngle = crLineVec1.AngleBetweenInRadians(crLineVec2);
            dAngle /= 2.0;

            if (dClosestDist > dAtDistance) {
                IwAssert.Fails();           // No line-line solution at the given distance.
            }

            // Initial Distance
            double dFinalOP = IwMath.Sqrt(dAtDistance * dAtDistance - dClosestDist * dClosestDist) / 2.0;
            double dFinalDistStep = dFinalOP / Math.Sin(dAngle);
            double dBItemp = dFinalOP / Math.Sin(Math.PI - dAngle);

            // Getting desired parameters
            double line1Length = 1.0 / crLineVec1.Length(); // Inverse length
            double dLine1DistStep = dFinalDistStep * line1Length;
            double dLine2DistStep = dBItemp * line1Length;
            double line2Length = 1.0 / crLineVec2.Length();
            double dLine1QDist = dFinalDistStep * line2Length;
            double dLine2QDist = dBItemp * line2Length;

            dLine1Params[0] = dLine1Start + dLine1DistStep;
            dLine2Params[0] = dLine2Start + dLine1QDist;
            dLine1Params[1] = dLine1Start - dLine1DistStep;
            dLine2Params[1] = dLine2Start - dLine1QDist;
            dLine1Params[2] = dLine1Start + dLine2DistStep;
            dLine2Params[2] = dLine2Start + dLine2QDist;
            dLine1Params[3] = dLine1Start - dLine2DistStep;
            dLine2Params[3] = dLine2Start - dLine2QDist;
            return;
        }

        /// <summary>Compute the determinant the 3x3 matrix formed by 3 vectors.</summary>
        public static double Determinant3Vectors(IwVector3d crV1, IwVector3d crV2, IwVector3d crV3) {
            // Scalar triple product V1·(V2×V3).
            return ((((crV1.x * crV2.y * crV3.z) - (crV1.x * crV2.z * crV3.y))
                     - ((crV1.y * crV2.x * crV3.z) - (crV1.y * crV2.z * crV3.x)))
                        + ((crV1.z * crV2.x * crV3.y) - (crV1.z * crV2.y * crV3.x)));
        }

        /// <summary>Find the 3D closest point on a line from another arbitrary point in 3D space. </summary>
        public static void LineClosestPoint(IwVector3d crLinePnt, IwVector3d crLineVec, IwVector3d crTestPoint, out double rdLineParameter) {
            double diffX = crTestPoint.x - crLinePnt.x;
            double diffY = crTestPoint.y - crLinePnt.y;
            double diffZ = crTestPoint.z - crLinePnt.z;
            double vecCrossProduct = crLineVec.x * crLineVec.x + crLineVec.y * crLineVec.y + crLineVec.z * crLineVec.z;

            // -- (P -> Q) dot V / ||V||^2
            rdLineParameter = (diffX * crLineVec.x + diffY * crLineVec.y + diffZ * crLineVec.z) / vecCrossProduct;
        }

        /// <summary>Find the 2D closest point on a line from another arbitrary point in 2D space. </summary>
        public static void Line2DClosestPoint(IwVector2d crLinePnt, IwVector2d crLineVec, IwVector2d crTestPoint, out double rdLineParameter) {
            double diffX = crTestPoint.x - crLinePnt.x;
            double diffY = crTestPoint.y - crLinePnt.y;

            double vecCrossProduct = crLineVec.x * crLineVec.x + crLineVec.y * crLineVec.y;

            // -- (P -> Q) dot V / ||V||^2
            rdLineParameter = (diffX * crLineVec.x + diffY * crLineVec.y) / vecCrossProduct;
        }

        /// <summary>Find the 3D closest point on a line from another arbitrary point in 3D space. </summary>
        public static IwVector3d LineClosestPoint(IwVector3d crLinePnt, IwVector3d crLineVec, IwVector3d crTestPoint) {
            double param;
            LineClosestPoint(crLinePnt, crLineVec, crTestPoint, out param);
            return crLinePnt + param * crLineVec;
        }

        /// <summary>Provide the angle for a line perpendicular to the one provided.</summary>
        public static double SegmentPointAngleDegToPurpen(IwVector3d crLineStart, IwVector3d crLineEnd, IwVector3d crTestPoint, out double rNormalizedSegmentParam) {
            /// Get the line vector.
            IwVector3d lineVector = crLineEnd - crLineStart;
            LineClosestPoint(crLineStart, lineVector, crTestPoint, out rNormalizedSegmentParam);
            IwExtent1d normalizedInterval = new IwExtent1d(0.0, 1.0);
            // 0 is returned while the projection falls on the segment. Otherwise the angle's
            // deviation from perpendicular is measured at the clamped end.
            if (normalizedInterval.ContainsValue(rNormalizedSegmentParam)) {
                return 0.0;
            }

            /// Clamp the normalized Segment Parameter so that we preserve the line as a finite segment instead
            /// of an infinite line.
            rNormalizedSegmentParam = normalizedInterval.ClampValue(rNormalizedSegmentParam);
            IwVector3d projectedPoint = crLineStart + lineVector * rNormalizedSegmentParam;
            IwVector3d testVector = crTestPoint - projectedPoint;
            if (testVector.LengthSquared() < 1.0e-24) {
                return 0.0;
            }
            double radAngle;
            try {
                radAngle = testVector.AngleBetweenInRadians(lineVector);
            }
            catch {
                return 0.0;
            }
            return (Math.Abs(radAngle * 180.0 / Math.PI - 90.0));
        }

        /// <summary>Test the intersection of 2 planes given their normals and points to form a line which represents the planes.</summary>
        public static bool IntersectTwoPlanes(IwVector3d crP1, IwVector3d crV1, IwVector3d crP2, IwVector3d crV2, 
                                              out IwVector3d rLinePnt, out IwVector3d rLineVec) {
            rLineVec = rLinePnt = new IwVector3d();
            IwVector3d crossProduct, origin, result;

            // Both normals must be unit. The third plane passes through the midpoint of the two
            // points with its normal along the intersection line, fixing one point on it.
            if (Math.Abs(crV1.Dot(crV1) - 1.0) > 1.0e-12 || Math.Abs(crV2.Dot(crV2) - 1.0) > 1.0e-12) {
                return false;
            }

            crossProduct = crV1 * crV2;
            if (crossProduct.LengthSquared() < 1.0e-24) {
                return false;
            }

            crossProduct.Unitize();

            origin = (crP1 + crP2) / 2.0;
            result = new IwVector3d();

            if (!IntersectThreePlanes(crP1, crV1, crP2, crV2, origin, crossProduct, out result)) {
                return false;
            }

            rLinePnt = result;
            rLineVec = crossProduct;
            return true;
        }

        /// <summary>Intersect three planes given their points and normals.</summary>
        public static bool IntersectThreePlanes(IwVector3d crP1, IwVector3d crV1, IwVector3d crP2, IwVector3d crV2, 
                                                IwVector3d crP3, IwVector3d crV3, out IwVector3d rResult) {
            if (Math.Abs(crV1.Dot(crV1) - 1.0) > 1.0e-12 || Math.Abs(crV2.Dot(crV2) - 1.0) > 1.0e-12 || Math.Abs(crV3.Dot(crV3) - 1.0) > 1.0e-12) {
                IwAssert.Fails();
            }
            double determinant = Determinant3Vectors(crV1, crV2, crV3);

            // In the case that the vectors are degenerate, return.
            if (Math.Abs(determinant) < 1.0e-12) {
                rResult = new IwVector3d();
                return false;
            }

            // Implement the equation according locally source which is analogous to Cramer's rule.
            IwVector3d numerator = ((crP1.Dot(crV1) * (crV2 * crV3) + crP2.Dot(crV2) * (crV3 * crV1)) 
                               + crP3.Dot(crV3) * (crV1 * crV2));
            rResult = numerator / determinant;
            return true;
        }

        /// <summary>Find the intersection of a line and a sphere.</summary>
        public static void LineSphereIntersect(IwVector3d crLinePnt, IwVector3d crLineVec, IwVector3d crSphereCenter, 
                                               double dSphereRadius, double dTolerance, int rlNumberResults, double[] adResults) {
            rlNumberResults = 0;

            // Normalize the line vector
            IwVector3d ccLineVec = crLineVec;
            double dLineLength = ccLineVec.Length();
            if (dLineLength < 1.0e-12) {
                IwAssert.Fails();
            }
            ccLineVec /= dLineLength;

            /// Z is the direction from the center of the sphere to the line start.
            IwVector3d zvec = crSphereCenter - crLinePnt;

            /// Project the sphere onto the line.
            double zSquared = zvec.LengthSquared();
            double dProjectedLen = zvec.Dot(ccLineVec);
            double dNearPerpDist = IwMath.Sqrt(zSquared - dProjectedLen * dProjectedLen);
            if (dNearPerpDist > dSphereRadius + dTolerance) {
                rlNumberResults = 0;
                return;
            }

            /// If the distance is about equal to the radius, we have a valid
            /// tangent line along the 2D plane
            if (dNearPerpDist > dSphereRadius - 1.0e-12 * (1 + dSphereRadius)) {
                rlNumberResults = 1;
                adResults[0] = dProjectedLen / dLineLength;
                return;
            }

            /// Otherwise we have 2 points along the projected line at distance
            /// dProjectedLen where dNearPerpDist * dNearPerpDist + dProjectedLen * dProjectedLen = radius * radius
            double dProjectedDist = dSphereRadius * dSphereRadius - dNearPerpDist * dNearPerpDist;

            if (dProjectedDist < 1.0e-12) {
                IwAssert.Fails();
            }

            double dOffset = IwMath.Sqrt(dProjectedDist);
            if (dNearPerpDist > dSphereRadius - dTolerance) {
                rlNumberResults = 3;
                adResults[0] = (dProjectedLen - dOffset) / dLineLength;
                adResults[1] = dProjectedLen / dLineLength;
                adResults[2] = (dProjectedLen + dOffset) / dLineLength;
                return;
            }

            rlNumberResults = 2;
            adResults[0] = (dProjectedLen - dOffset) / dLineLength;
            adResults[1] = (dProjectedLen + dOffset) / dLineLength;
            return;
        }

        /// <summary>This routine determines where an input line segment lies relative to one side of another
        /// input line segment, in consideration of their common normal plane.   
        /// 
        /// A couple of special rules are applied in the case of virtually degenerate points.</summary>
        public static void SegmentPoint2DSide(IwVector3d crStartPoint, IwVector3d crEndPoint, IwVector3d crTestPoint, out int rlSide) {
            IwVector3d diff = crEndPoint - crStartPoint;
            double dLineParam;
            LineClosestPoint(crStartPoint, diff, crTestPoint, out dLineParam);

            IwVector3d rejection = crTestPoint - (crStartPoint + dLineParam * diff);
            // 1e-12 is on the squared rejection, so points within 1e-6 of the line return side 0.
            if (rejection.LengthSquared() < 1.0e-12) {
                rlSide = 0;
                return;
            }

            IwVector3d normal = new IwVector3d(0.0, 0.0, 1.0);
            // Sides are judged about +Z: 2 for a negative CCW angle from the segment direction, 1
            // otherwise.
            if (normal.CCWAngleBetweenInRadians(diff, rejection) < 0) {
                rlSide = 2;
                return;
            }

            rlSide = 1;
        }

        /// <summary>
        /// Numbers the quadrants counter-clockwise from the +x +y quadrant: 0, 1, 2, 3. A point
        /// exactly on an axis through origin falls into the quadrant with lower x or lower y, so a
        /// winding count never sees a zero-width quadrant.
        /// </summary>
        private static int Quadrant(IwVector3d point, IwVector3d origin) {
            int quadrant;

            if (point.x > origin.x) {
                quadrant = point.y > origin.y ? 0 : 3;
            }
            else {
                quadrant = point.y > origin.y ? 1 : 2;
            }

            return quadrant;
        }

        /// <summary>
        /// Turns a raw quadrant difference into a signed quarter-turn count between -2 and +2, so
        /// the summed deltas over a closed polygon come to ±4 when the point is enclosed and 0 when
        /// it is not.
        /// </summary>
        private static void AdjustWinding(ref int delta, IwVector3d previousPoint, IwVector3d currentPoint, IwVector3d testPoint) {
            switch (delta) {
                // A jump from quadrant 0 to 3 (or back) is one step across the positive x side,
                // not three, so it is remapped to -1 (or +1). Without this, a loop around the
                // point would not sum to ±4.
                case +3: delta = -1;
                    return;

                case -3: delta = +1;
                    return;

                case +2:    /// fall through
                // Diagonal jump of two quadrants. The edge's x-intercept on the horizontal line
                // through testPoint decides the direction: an intercept right of testPoint flips
                // the sign of delta, so the edge counts as passing above or below the point.
                case -2: { if (currentPoint.x - (currentPoint.y - testPoint.y) * ((previousPoint.x - currentPoint.x) / (previousPoint.y - currentPoint.y)) > testPoint.x) {
                            delta = -delta;
                        }
                        return;
                    }

                case +1:    /// fall through
                case  0:    /// fall through
                case -1:
                    return;

                default:
                    return;
            }
        }

        /// <summary>Test a point in 2d space to see if it lies within a region bounded by a polygon.
        /// The winding rule is such that points outside click half the time.</summary>
        public static void PointInPolygonTest(IwVector3d crPointToTest, IwTArray<IwVector3d> rVerts, 
                                              double dTolerance, bool bDoProjectedTest, bool bIn3D, out bool rbInside) {
            rbInside = false;

            int num_verts = rVerts.Size;
            if (num_verts <= 2) {
                return;
            }

            /// Methods of working in three space to prevent stack creation
            IwVector3d xtestPt = crPointToTest;
            IwAxis2Placement transformer = new IwAxis2Placement(false);

            ///
            /// If the polygon is a three-space polygon, use a slightly different approach.
            /// Don't compute the total polygon normal so that a path is straight.
            if (bIn3D) {
                IwVector3d P0 = rVerts[0];
                IwVector3d U = rVerts[1] - P0;
                U.Unitize();

                double maxLength = 0.0;
                IwVector3d uLongest = new IwVector3d(0, 0, 0);

                /// get the longest vector normal to U
                for (int i = 2; i < num_verts; i++) {
                    IwVector3d tmp = U * (rVerts[i] - P0);
                    if (tmp.LengthSquared() < maxLength) {
                        continue;
                    }

                    maxLength = tmp.LengthSquared();
                    uLongest = tmp;
                }

                uLongest.Unitize();

                IwVector3d plane_normal = uLongest * U;
                plane_normal.Unitize();

                ///
                /// Method of projecting the points - a straight perpendicular down
                if (bDoProjectedTest) {
                    IwVector3d tmp;

                    /// Test a point with a straight z projection onto the plane.
                    PointProjectToPlane(xtestPt, P0, uLongest, out tmp);
                    xtestPt = tmp;
                }

                /// Now do a transformation with 0, 0, 0 in a unique normal orthognal plane.
                P0 = xtestPt;
                IwAxis2Placement trans_plane = new IwAxis2Placement(false);
                // The frame is centred on the test point. After inversion the test point maps to
                // the local origin, and vertices map into the polygon's plane for the 2D quadrant
                // test.
                trans_plane.SetCanonical(P0, U, plane_normal);

                // Invert the placement.
                trans_plane.Invert(ref transformer);
            }

            /// Do a simple bounding box test to see if the point given to us lies inside
            /// the polygon, thus affording a quick return.
            IwExtent3d base_box = new IwExtent3d();
            base_box.Init();
            for (int i = 0; i < num_verts; i++) {
                base_box.AddPoint3d(rVerts[i]);
            }

            IwExtent3d new_box = new IwExtent3d(xtestPt);
            new_box.ExpandAbsolute(dTolerance);
            // The box test uses the untransformed vertices and test point. It rejects only points
            // clearly away from every vertex; the winding count below makes the final call.
            if (new_box.AreDisjoint(base_box)) {
                rbInside = false;
                return;
            }

            ///
            /// Transform all points into the transform xy plane.
            transformer.TransformPoint(xtestPt, out xtestPt);
            IwVector3d tmp2;
            transformer.TransformPoint(rVerts[0], out tmp2);

            /// tstat stores the current region of space (as an octant index) in which
            /// intersections have occurred.
            int tstat = Quadrant(tmp2, xtestPt);

            // Sum of the signed quarter turns made by the polygon path around the test point.
            int num_total_increments = 0;       /// num_total_increments contains the number of times the polygon  path intersects the positive x-axis - windings defined to be 4
            int num_verts_processed = 0;        /// num_verts_processed holds the current VertexIdx in the polygon being tested.

            /// Test all points given by number of vertices.
            for (int i = 0; i < num_verts; i++) {
                /// Get the vertices in order.
                IwVector3d P1 = rVerts[i];
                IwVector3d P0 = rVerts[(i + 1) % num_verts];
                ++num_verts_processed;
                ///  work in the plane.
                IwVector3d XPT0;
                transformer.TransformPoint(P1, out XPT0);
                IwVector3d XPT1;
                transformer.TransformPoint(P0, out XPT1);

                /// Oops, the point in the polygon is the same as the point being tested.
                if (XPT1.DistanceBetween(xtestPt) < dTolerance) {
                    rbInside = true;
                    return;
                }

                /// Find the spatial location of XPT1 relative to a
                /// cartesian system centered at y-axis
                int istat = Quadrant(XPT1, xtestPt);
                /// compute the winding index defined as:  number of times the xtestPt is dragged along the polygon path and intersects the  positive y-axis
                int iwind = istat - tstat;
                AdjustWinding(ref iwind, XPT0, XPT1, xtestPt);
                num_total_increments += iwind;
                tstat = istat;
            }

            /// Test for a winding of 4 (positive or negative)
            if (num_total_increments == 4 || num_total_increments == -4) {
                rbInside = true;
            }
        }
    }
}
