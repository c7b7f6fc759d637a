/*
 * Models a box bounded by three pairs of parallel planes: a point p lies inside when, for each of
 * the three unit basis vectors, its projection p·basis falls within that axis's interval. The
 * basis need not be orthogonal, so corners and centre come from intersecting three planes, and a
 * direct sum is used only when the basis is marked orthogonal. CalcPlanes and CalcCorners turn the
 * state into six outward face planes and eight ordered corners, and the segment, disjointness,
 * distance and drawing queries build on them. Per-thread scratch arrays, created on first use,
 * hold those planes and corners between calls.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Value type: assignment and by-value parameters, such as crOther in AreDisjoint, copy all
    /// seven fields.
    /// </summary>
    [Serializable]
    public struct IwPseudoBox
    {
        /// <summary>
        /// True selects the direct corner sum in CalcCorners; Init, SetBasis and ProjectToPlane set
        /// it, while default(IwPseudoBox) leaves it false.
        /// </summary>
        private bool m_bOrthogonalBasis;
        /// <summary>
        /// Unit-length directions (SetBasis asserts it), so a dot product with one is a signed
        /// distance along it.
        /// </summary>
        private IwVector3d m_aBasis0;
        private IwVector3d m_aBasis1;
        private IwVector3d m_aBasis2;
        /// <summary>
        /// Range of p·basis over the box for the basis of the same number; AssertValid requires Min
        /// ≤ Max.
        /// </summary>
        private IwExtent1d m_aIntervals0;
        private IwExtent1d m_aIntervals1;
        private IwExtent1d m_aIntervals2;

        /// <summary>
        /// Fills six entries of each array, two per basis: the minimum face with normal −basis
        /// through Min·basis, then the maximum face with normal +basis through Max·basis. Because
        /// each basis is unit length, those points satisfy p·basis = Min and Max, and every normal
        /// points out of the box. Both arrays need at least six entries; the array references
        /// themselves are not replaced.
        /// </summary>
        public void CalcPlanes(ref IwVector3d[] aPoints, ref IwVector3d[] aVectors)
        {
            this.AssertValid();
            aVectors[0] = -1.0 * this.m_aBasis0;
            aPoints[0] = this.m_aIntervals0.Min * this.m_aBasis0;
            aVectors[1] = this.m_aBasis0;
            aPoints[1] = this.m_aIntervals0.Max * this.m_aBasis0;
            aVectors[2] = -1.0 * this.m_aBasis1;
            aPoints[2] = this.m_aIntervals1.Min * this.m_aBasis1;
            aVectors[3] = this.m_aBasis1;
            aPoints[3] = this.m_aIntervals1.Max * this.m_aBasis1;
            aVectors[4] = -1.0 * this.m_aBasis2;
            aPoints[4] = this.m_aIntervals2.Min * this.m_aBasis2;
            aVectors[5] = this.m_aBasis2;
            aPoints[5] = this.m_aIntervals2.Max * this.m_aBasis2;
        }

        /// <summary>
        /// Reports a hit when some face plane is crossed strictly between the endpoints (0 &lt; t
        /// &lt; 1) at a point inside the box within 1e-12. Only face crossings are detected, so a
        /// segment whose two ends both lie inside crosses no face and returns false.
        /// </summary>
        public bool IntersectsSegment(IwVector3d startPnt, IwVector3d endPnt)
        {
            double t;
            IwVector3d[] aPoints = new IwVector3d[6];
            IwVector3d[] aVectors = new IwVector3d[6];

            this.CalcPlanes(ref aPoints, ref aVectors);

            // dir spans the whole segment, so t is a fraction of its length: t = 0.5 is the
            // midpoint.
            IwVector3d dir = endPnt - startPnt;
            for (int i = 0; i < 6; i++)
            {
                if (IwGeometryUtilities.LinePlaneIntersect(startPnt, dir, aPoints[i], aVectors[i], out t, out bool on))
                {
                    if (t > 0.0 && t < 1.0)
                    {
                        IwVector3d result = startPnt + t * dir;
                        // The hit already lies on one face plane; this checks it also falls within
                        // the bounds of the other faces.
                        if (this.ContainsPoint3d(result, 1e-12))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Scratch buffers for AreDisjoint, one copy per thread; a thread-static field starts null
        /// on every thread, hence the null checks before use.
        /// </summary>
        [ThreadStatic] private static IwVector3d[] s_aDisjointPlanePoints;
        [ThreadStatic] private static IwVector3d[] s_aDisjointPlaneVectors;
        [ThreadStatic] private static IwVector3d[] s_aCorners;
        /// <summary>
        /// Scratch buffers for DistanceToPoint.
        /// </summary>
        [ThreadStatic] private static IwVector3d[] s_aPlanePoints;
        [ThreadStatic] private static IwVector3d[] s_aPlaneVectors;
        [ThreadStatic] private static int[] s_aIntersect;
        [ThreadStatic] private static double[] s_aSignedDistance;
        /// <summary>
        /// Scratch buffer for DistanceToPlane.
        /// </summary>
        [ThreadStatic] private static IwVector3d[] s_aDistCorners;

        /// <summary>
        /// Resets to the world axes, marked orthogonal, with each interval reset through
        /// IwExtent1d.Init.
        /// </summary>
        public void Init()
        {
            m_bOrthogonalBasis = true;
            m_aBasis0.Set(1.0, 0.0, 0.0);
            m_aBasis1.Set(0.0, 1.0, 0.0);
            m_aBasis2.Set(0.0, 0.0, 1.0);
            m_aIntervals0.Init();
            m_aIntervals1.Init();
            m_aIntervals2.Init();
        }

        /// <summary>
        /// Asserts that the three vectors are linearly independent (determinant magnitude at least
        /// 1e-12) and each of unit length (squared length within 1e-12 of 1), then stores them. The
        /// intervals are left as they were, although they are projections onto the previous basis.
        /// </summary>
        public void SetBasis(IwVector3d rBasis1, IwVector3d rBasis2, IwVector3d rBasis3)
        {
            if (Math.Abs(IwGeometryUtilities.Determinant3Vectors(rBasis1, rBasis2, rBasis3)) < 1e-12)
                IwAssert.Fails();
            if (Math.Abs(rBasis1.LengthSquared() - 1.0) >1e-12)
                IwAssert.Fails();
            if (Math.Abs(rBasis2.LengthSquared() - 1.0) > 1e-12)
                IwAssert.Fails();
            if (Math.Abs(rBasis3.LengthSquared() - 1.0) > 1e-12)
                IwAssert.Fails();
            this.m_aBasis0 = rBasis1;
            this.m_aBasis1 = rBasis2;
            this.m_aBasis2 = rBasis3;
            // The basis counts as orthogonal only when 0·1, 1·2 and 0·2 are all near zero.
            // That flag selects the fast corner path in CalcCorners.
            this.m_bOrthogonalBasis = false;
            if (Math.Abs(this.m_aBasis0.Dot(this.m_aBasis1)) < 1E-12)
            {
                if (Math.Abs(this.m_aBasis1.Dot(this.m_aBasis2)) < 1E-12 && Math.Abs(this.m_aBasis0.Dot(this.m_aBasis2)) < 1E-12)
                    this.m_bOrthogonalBasis = true;
            }
        }

        public void SetIntervals(IwExtent1d rInterval1, IwExtent1d rInterval2, IwExtent1d rInterval3)
        {
            this.m_aIntervals0 = rInterval1;
            this.m_aIntervals1 = rInterval2;
            this.m_aIntervals2 = rInterval3;
        }

        /// <summary>
        /// Moving every point by v adds basis·v to each projection, so each interval shifts by that
        /// amount and the basis stays. Example: basis0 = (1,0,0), interval [2,5], v = (3,4,0):
        /// inner = 3 and the interval becomes [5,8].
        /// </summary>
        public void Translate(IwVector3d sTranslationVector)
        {
            double inner = this.m_aBasis0.Dot(sTranslationVector);
            double inner2 = this.m_aBasis1.Dot(sTranslationVector);
            double inner3 = this.m_aBasis2.Dot(sTranslationVector);
            this.m_aIntervals0.SetMinMax(this.m_aIntervals0.Min + inner, this.m_aIntervals0.Max +inner);
            this.m_aIntervals1.SetMinMax(this.m_aIntervals1.Min + inner2, this.m_aIntervals1.Max + inner2);
            this.m_aIntervals2.SetMinMax(this.m_aIntervals2.Min + inner3, this.m_aIntervals2.Max +inner3);

        }
        
        public void GetBasis(out IwVector3d rBasis1, out IwVector3d rBasis2, out IwVector3d rBasis3)
        {
            rBasis1 = this.m_aBasis0;
            rBasis2 = this.m_aBasis1;
            rBasis3 = this.m_aBasis2;
        }

        public void GetIntervals(out IwExtent1d rInterval1, out IwExtent1d rInterval2, out IwExtent1d rInterval3)
        {
            rInterval1 = this.m_aIntervals0;
            rInterval2 = this.m_aIntervals1;
            rInterval3 = this.m_aIntervals2;
        }

        /// <summary>
        /// Evaluates each interval at parameter 0.5 and intersects the three planes basis_i·x =
        /// that value. Summing value·basis_i would be right only for an orthogonal basis, because
        /// in a skewed basis each term also changes the other two projections.
        /// </summary>
        public IwVector3d GetCenter()
        {
            IwVector3d aPox0, aPoX1, aPox2, aPoint;

            aPox0 = this.m_aIntervals0.Evaluate(0.5) * this.m_aBasis0;
            aPoX1 = this.m_aIntervals1.Evaluate(0.5) * this.m_aBasis1;
            aPox2 = this.m_aIntervals2.Evaluate(0.5) * this.m_aBasis2;
            IwGeometryUtilities.IntersectThreePlanes(aPox0,
                this.m_aBasis0, aPoX1,
                this.m_aBasis1, aPox2,
                this.m_aBasis2, out aPoint);
            return aPoint;
        }

        /// <summary>
        /// Adds the lengths of the basis1 and basis2 intervals; the basis0 interval plays no part.
        /// </summary>
        public double GetMaxBasis0Radius()
        {
            return this.m_aIntervals1.Length + this.m_aIntervals2.Length;
        }

        /// <summary>
        /// Writes eight corners into aCorners, which needs at least eight entries, in a fixed
        /// order: 0 = (Min0,Min1,Min2), 1 = (Max0,Min1,Min2), 2 = (Max0,Max1,Min2), 3 =
        /// (Min0,Max1,Min2), then 4 to 7 repeat that loop at Max2. So corners 0–3 and 4–7 each run
        /// around a face, and corner k+4 lies across the basis2 extent from corner k, which Draw
        /// relies on.
        /// </summary>
        public void CalcCorners(IwVector3d[] aCorners)
        {
            this.AssertValid();

            int i, j, k, counter;
            IwVector3d Point1, Point2, Point3;

            if (!this.m_bOrthogonalBasis)
            {
                counter = 0;
                // i picks the basis2 side and j the basis1 side; k picks the basis0 side but is
                // reversed when j is 1, so the four corners of each basis2 face come out as a loop
                // rather than a zigzag.
                for (i = 0; i < 2; i++)
                {
                    for (j = 0; j < 2; j++)
                    {
                        for (k = 0; k < 2; k++)
                        {
                            if (j == 0)
                            {
                                if (k == 0)
                                    Point1 = this.m_aIntervals0.Min * this.m_aBasis0;
                                else
                                    Point1 = this.m_aIntervals0.Max * this.m_aBasis0;
                            }
                            else
                            {
                                if (k == 1)
                                    Point1 = this.m_aIntervals0.Min * this.m_aBasis0;
                                else
                                    Point1 = this.m_aIntervals0.Max * this.m_aBasis0;
                            }
                            if (j == 0)
                                Point2 = this.m_aIntervals1.Min * this.m_aBasis1;
                            else
                                Point2 = this.m_aIntervals1.Max * this.m_aBasis1;
                            if (i == 0)
                                Point3 = this.m_aIntervals2.Min * this.m_aBasis2;
                            else
                                Point3 = this.m_aIntervals2.Max * this.m_aBasis2;
                            // Each corner is the point whose three projections equal the chosen
                            // bounds, found as the meeting point of the three planes with those
                            // normals.
                            bool ok = IwGeometryUtilities.IntersectThreePlanes(Point1, this.m_aBasis0, Point2,
                                this.m_aBasis1, Point3, this.m_aBasis2,
                                out aCorners[counter++]);
                        }
                    }
                }
            }
            else
            {
                // With orthonormal vectors, Min0·b0 + Min1·b1 + Min2·b2 projects onto each bi as
                // exactly Mini, so the others follow by adding whole edge vectors: +b0 span, +b1
                // span, −b0 span, then the same loop starting from corner 0 shifted by the b2
                // span.
                int index = 0;
                aCorners[index] = this.m_aBasis0 * this.m_aIntervals0.Min + this.m_aBasis1 * this.m_aIntervals1.Min + this.m_aBasis2 * this.m_aIntervals2.Min;
                index++;
                aCorners[index] = aCorners[index - 1] + this.m_aBasis0 * (this.m_aIntervals0.Max - this.m_aIntervals0.Min);
                index++;
                aCorners[index] = aCorners[index - 1] + this.m_aBasis1 * (this.m_aIntervals1.Max - this.m_aIntervals1.Min);
                index++;
                aCorners[index] = aCorners[index - 1] + this.m_aBasis0 * (this.m_aIntervals0.Min - this.m_aIntervals0.Max);
                index++;
                aCorners[index] = aCorners[0] + this.m_aBasis2 * (this.m_aIntervals2.Max - this.m_aIntervals2.Min);
                index++;
                aCorners[index] = aCorners[index - 1] + this.m_aBasis0 * (this.m_aIntervals0.Max - this.m_aIntervals0.Min);
                index++;
                aCorners[index] = aCorners[index - 1] + this.m_aBasis1 * (this.m_aIntervals1.Max - this.m_aIntervals1.Min);
                index++;
                aCorners[index] = aCorners[index - 1] + this.m_aBasis0 * (this.m_aIntervals0.Min - this.m_aIntervals0.Max);
                index++;
            }
        }
        
        /// <summary>
        /// Returns NoBits when the point is inside the box widened by d3dTolerance on every side,
        /// otherwise one Min or Max flag for each axis it lies beyond. Example: interval [0,10],
        /// tolerance 0.1: projection −0.05 sets nothing, −0.2 sets OutsideMinXPlane, 10.3 sets
        /// OutsideMaxXPlane.
        /// </summary>
        public IwPseudoBoxClassificationFlags ClassifyPoint3d(IwVector3d crPoint, double d3dTolerance)
        {
            IwPseudoBoxClassificationFlags eResult = IwPseudoBoxClassificationFlags.NoBits;

            double dDots = crPoint.Dot(this.m_aBasis0);
            if (dDots + d3dTolerance < this.m_aIntervals0.Min)
                eResult = IwPseudoBoxClassificationFlags.OutsideMinXPlane;
            else if (dDots - d3dTolerance > this.m_aIntervals0.Max)
                eResult = IwPseudoBoxClassificationFlags.OutsideMaxXPlane;
            dDots = crPoint.Dot(this.m_aBasis1);
            if (dDots + d3dTolerance < this.m_aIntervals1.Min)
                eResult |= IwPseudoBoxClassificationFlags.OutsideMinYPlane;
            else if (dDots - d3dTolerance > this.m_aIntervals1.Max)
                eResult |= IwPseudoBoxClassificationFlags.OutsideMaxYPlane;
            dDots = crPoint.Dot(this.m_aBasis2);
            if (dDots + d3dTolerance < this.m_aIntervals2.Min)
                eResult |= IwPseudoBoxClassificationFlags.OutsideMinZPlane;
            else if (dDots - d3dTolerance > this.m_aIntervals2.Max)
                eResult |= IwPseudoBoxClassificationFlags.OutsideMaxZPlane;
            return eResult;
        }

        /// <summary>
        /// Same tolerance rule as ClassifyPoint3d, but stops testing the remaining axes once one
        /// axis fails.
        /// </summary>
        public bool ContainsPoint3d(IwVector3d crPoint, double d3dTolerance)
        {
            bool bResult = true;
            
            double dDots = crPoint.Dot(this.m_aBasis0);
            if (dDots + d3dTolerance < this.m_aIntervals0.Min)
                bResult = false;
            else if (dDots - d3dTolerance > this.m_aIntervals0.Max)
                bResult = false;
            if (bResult)
            {
                dDots = crPoint.Dot(this.m_aBasis1);
                if (dDots + d3dTolerance < this.m_aIntervals1.Min)
                    bResult = false;
                else if (dDots - d3dTolerance > this.m_aIntervals1.Max)
                    bResult = false;
            }
            if (bResult)
            {
                dDots = crPoint.Dot(this.m_aBasis2);
                if (dDots + d3dTolerance < this.m_aIntervals2.Min)
                    bResult = false;
                else if (dDots - d3dTolerance > this.m_aIntervals2.Max)
                    bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Widens each interval just enough to include the point's projection, writing the bounds
        /// directly, with the dot products written out in components. The result depends on the
        /// interval values before the first call, since nothing here empties them.
        /// </summary>
        public void AddPoint3d(IwVector3d crPoint)
        {
            double d = crPoint.x * m_aBasis0.x + crPoint.y * m_aBasis0.y + crPoint.z * m_aBasis0.z;
            if (d < m_aIntervals0.m_dMin)
                m_aIntervals0.m_dMin = d;
            if (d > m_aIntervals0.m_dMax)
                m_aIntervals0.m_dMax = d;
            d = crPoint.x * m_aBasis1.x + crPoint.y * m_aBasis1.y + crPoint.z * m_aBasis1.z;
            if (d < m_aIntervals1.m_dMin)
                m_aIntervals1.m_dMin = d;
            if (d > m_aIntervals1.m_dMax)
                m_aIntervals1.m_dMax = d;
            d = crPoint.x * m_aBasis2.x + crPoint.y * m_aBasis2.y + crPoint.z * m_aBasis2.z;
            if (d < m_aIntervals2.m_dMin)
                m_aIntervals2.m_dMin = d;
            if (d > m_aIntervals2.m_dMax)
                m_aIntervals2.m_dMax = d;
        }

        /// <summary>
        /// Plain face-plane test with no projection vector.
        /// </summary>
        public bool AreDisjoint(IwPseudoBox crOther)
        {
            return this.AreDisjoint(crOther, null);
        }

        /// <summary>
        /// Returns true when all eight corners of one box lie at least 1e-12 outside one face plane
        /// of the other, trying this box's faces first and then the other's. Only the twelve face
        /// planes are tried, so false means no separating face was found rather than proven
        /// overlap, and touching boxes give false. With a projection vector longer than 1e-12, both
        /// boxes are first flattened by ProjectToPlane, and any exception while projecting returns
        /// false.
        /// </summary>
        public bool AreDisjoint(IwPseudoBox crOther, IwVector3d? cpOptProjVector)
        {
            if (s_aDisjointPlanePoints == null)
            {
                s_aDisjointPlanePoints = new IwVector3d[6];
                s_aDisjointPlaneVectors = new IwVector3d[6];
                s_aCorners = new IwVector3d[8];
            }

            IwPseudoBox ProjectedFace1 = default(IwPseudoBox);
            IwPseudoBox ProjectedFace2 = default(IwPseudoBox);
            if (cpOptProjVector != null && cpOptProjVector.Value.LengthSquared() > 1e-24)
            {
                try
                {
                    this.ProjectToPlane(ref ProjectedFace1, cpOptProjVector.Value);
                    crOther.ProjectToPlane(ref ProjectedFace2, cpOptProjVector.Value);
                }
                catch
                {
                    return false;
                }
                ProjectedFace1.CalcPlanes(ref s_aDisjointPlanePoints, ref s_aDisjointPlaneVectors);
                ProjectedFace2.CalcCorners(s_aCorners);
            }
            else
            {
                this.CalcPlanes(ref s_aDisjointPlanePoints, ref s_aDisjointPlaneVectors);
                crOther.CalcCorners(s_aCorners);
            }
            for (int i = 0; i < 6; ++i)
            {//for each plane separately check if all corners are on the other side of that plane
                // The plane is n·x + d = 0 with d = −point·n; since n points out of the box,
                // n·corner + d is positive only for corners outside that face.
                double dPlaneCoefficientFree = -s_aDisjointPlanePoints[i].Dot(s_aDisjointPlaneVectors[i]);
                bool bCandidate = true;
                for (int j = 0; j < 8; ++j)
                {
                    if ((s_aDisjointPlaneVectors[i].Dot(s_aCorners[j]) + dPlaneCoefficientFree) < 1e-12)
                    {//the corners are not on the correct plane side 
                        bCandidate = false;
                        break;
                    }
                }
                if (bCandidate)
                {
                    return true;//found a separating axis
                }
            }

            // Second pass swaps roles so that a separating face belonging to the other box is also
            // found.
            if (cpOptProjVector != null && cpOptProjVector.Value.LengthSquared() > 1e-24)
            {
                ProjectedFace2.CalcPlanes(ref s_aDisjointPlanePoints, ref s_aDisjointPlaneVectors);
                ProjectedFace1.CalcCorners(s_aCorners);
            }
            else
            {
                crOther.CalcPlanes(ref s_aDisjointPlanePoints, ref s_aDisjointPlaneVectors);
                this.CalcCorners(s_aCorners);
            }
            for (int i = 0; i < 6; ++i)
            {//for each plane separately check if all corners are on the other side of that plane
                double dPlaneCoefficientFree = -s_aDisjointPlanePoints[i].Dot(s_aDisjointPlaneVectors[i]);
                bool bCandidate = true;
                for (int j = 0; j < 8; ++j)
                {
                    if ((s_aDisjointPlaneVectors[i].Dot(s_aCorners[j]) + dPlaneCoefficientFree) < 1e-12)
                    {//the corners are on the wrong plane side 
                        bCandidate = false;
                        break;
                    }
                }
                if (bCandidate)
                {
                    return true;//found a separating axis
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the outward face planes the point lies more than 1e-12 outside of and measures
        /// by their count: none means inside, returning 0 with closestPoint at the origin; one
        /// gives the distance to that face plane and the projected point; two the nearest point on
        /// the line where both planes meet; three the point where all three meet. A valid box
        /// yields at most three, as no projection is both below Min and above Max of one axis.
        /// Example: axis-aligned unit cube, point (2,0.5,3): outside max x by 1 and max z by 2,
        /// giving (1,0.5,1) and distance √5 ≈ 2.236.
        /// </summary>
        public double DistanceToPoint(IwVector3d rPoint, out IwVector3d closestPoint)
        {
            if (s_aPlanePoints == null)
            {
                s_aPlanePoints = new IwVector3d[6];
                s_aPlaneVectors = new IwVector3d[6];
                s_aIntersect = new int[6];
                s_aSignedDistance = new double[6];
            }

            this.CalcPlanes(ref s_aPlanePoints, ref s_aPlaneVectors);
            closestPoint = new IwVector3d(0.0, 0.0, 0.0);
            int iCount = 0;
            double dSignedDist;
            for (int i = 0; i < 6; ++i)
            {
                // Same plane form as in AreDisjoint; with unit normals dSignedDist is the true
                // distance outside that face.
                double d = -s_aPlanePoints[i].Dot(s_aPlaneVectors[i]);
                dSignedDist = s_aPlaneVectors[i].Dot(rPoint) + d;
                if (dSignedDist > 1e-12)
                {
                    s_aSignedDistance[iCount] = dSignedDist;
                    s_aIntersect[iCount++] = i;
                    IwGeometryUtilities.PointProjectToPlane(rPoint, s_aPlanePoints[i], s_aPlaneVectors[i], out closestPoint);
                }
            }
            if (iCount == 0)
                return 0.0;
            if (iCount == 1)
                return s_aSignedDistance[0];
            else if (iCount == 2)
            {
                IwVector3d start = new IwVector3d(), direction = new IwVector3d();
                bool bIntersect = IwGeometryUtilities.IntersectTwoPlanes(s_aPlanePoints[s_aIntersect[0]], s_aPlaneVectors[s_aIntersect[0]],
                    s_aPlanePoints[s_aIntersect[1]], s_aPlaneVectors[s_aIntersect[1]],
                    out start, out direction);
                double t;
                IwGeometryUtilities.LineClosestPoint(start, direction, rPoint, out t);
                IwVector3d result = start + t * direction;
                closestPoint = result;
                return result.DistanceBetween(rPoint);
            }
            else if (iCount == 3)
            {
                IwVector3d result = new IwVector3d();
                bool res = IwGeometryUtilities.IntersectThreePlanes(s_aPlanePoints[s_aIntersect[0]], s_aPlaneVectors[s_aIntersect[0]],
                    s_aPlanePoints[s_aIntersect[1]], s_aPlaneVectors[s_aIntersect[1]],
                    s_aPlanePoints[s_aIntersect[2]], s_aPlaneVectors[s_aIntersect[2]], out result);
                closestPoint = result;
                return result.DistanceBetween(rPoint);
            }
            // Reached only when more than three faces were collected.
            IwAssert.Fails();
            return 0.0;
        }

        /// <summary>
        /// Returns 0 when the box touches or crosses the plane, otherwise the smallest corner
        /// distance. Each corner value n·corner + d counts as the negative side when below 1e-12,
        /// so zero counts as negative, and as positive when above; the first corner on the side
        /// opposite an earlier one stops the loop with 0. Values scale with the normal's length, so
        /// they are distances only for a unit normal. Example: unit cube, plane z = 3 with normal
        /// (0,0,1): values −3 and −2 on one side, result 2.
        /// </summary>
        public double DistanceToPlane(IwVector3d crPlanePoint, IwVector3d crPlaneNormal)
        {
            if (s_aDistCorners == null)
                s_aDistCorners = new IwVector3d[8];
            
            this.CalcCorners(s_aDistCorners);
            int ePosNeg = 0;
            double d = -crPlaneNormal.Dot(crPlanePoint);
            IwVector3d vecNormal = new IwVector3d(crPlaneNormal);
            
            bool bFound = false;
            // Starting minimum; the first corner's distance replaces it.
            double dMinDist = 1.7976931348623158e+307;
            for (int i = 0; i < 8; ++i)
            {
                double dDist = vecNormal.Dot(s_aDistCorners[i]) + d;
                if (dDist < 1e-12)
                {
                    if (ePosNeg == 1)
                    {
                        bFound = true;
                        break;
                    }
                    ePosNeg = -1;
                    if (Math.Abs(dDist) < dMinDist)
                        dMinDist = Math.Abs(dDist);
                }
                else if (dDist > 1e-12)
                {
                    if (ePosNeg == -1)
                    {
                        bFound = true;
                        break;
                    }
                    ePosNeg = 1;
                    if (Math.Abs(dDist) < dMinDist)
                        dMinDist = Math.Abs(dDist);

                }
                else
                {
                    bFound = true;
                    break;
                }
            }
            if (bFound)
                dMinDist = 0.0;
            return dMinDist;
        }

        /// <summary>
        /// Passes the same non-negative amount to each interval's ExpandAbsolute; the basis is
        /// unchanged.
        /// </summary>
        public void ExpandAbsolute(double dExpansion)
        {
            IwAssert.IsTrue(dExpansion >= 0.0);
            this.m_aIntervals0.ExpandAbsolute(dExpansion);
            this.m_aIntervals1.ExpandAbsolute(dExpansion);
            this.m_aIntervals2.ExpandAbsolute(dExpansion);
        }

        /// <summary>
        /// Per-axis form, each amount asserted non-negative before use.
        /// </summary>
        public void ExpandAbsolute(double dBasis0Expansion, double dBasis1Expansion, double dBasis2Expansion)
        {
            IwAssert.IsTrue(dBasis0Expansion >= 0.0);
            IwAssert.IsTrue(dBasis1Expansion >= 0.0);
            IwAssert.IsTrue(dBasis2Expansion >= 0.0);
            this.m_aIntervals0.ExpandAbsolute(dBasis0Expansion);
            this.m_aIntervals1.ExpandAbsolute(dBasis1Expansion);
            this.m_aIntervals2.ExpandAbsolute(dBasis2Expansion);
        }

        /// <summary>
        /// Draws corner 0 as a point, the four-edge loops through corners 0–3 and 4–7, then the
        /// four edges joining corner k to k+4, relying on the order CalcCorners produces.
        /// </summary>
        public void Draw()
        {
            IwVector3d[] corners = new IwVector3d[8];
            this.CalcCorners(corners);

            Gfx.DrawPoint(corners[0]);
            Gfx.DrawLine(corners[0], corners[1]);
            Gfx.DrawLine(corners[1], corners[2]);
            Gfx.DrawLine(corners[2], corners[3]);
            Gfx.DrawLine(corners[3], corners[0]);
            Gfx.DrawLine(corners[4], corners[5]);
            Gfx.DrawLine(corners[5], corners[6]);
            Gfx.DrawLine(corners[6], corners[7]);
            Gfx.DrawLine(corners[7], corners[4]);
            Gfx.DrawLine(corners[0], corners[4]);
            Gfx.DrawLine(corners[1], corners[5]);
            Gfx.DrawLine(corners[2], corners[6]);
            Gfx.DrawLine(corners[3], corners[7]);
        }

        /// <summary>
        /// Checks Min ≤ Max on every interval; CalcPlanes and CalcCorners run it before using the
        /// bounds.
        /// </summary>
        public void AssertValid()
        {
            IwAssert.IsTrue(this.m_aIntervals0.Min <= this.m_aIntervals0.Max);
            IwAssert.IsTrue(this.m_aIntervals1.Min <= this.m_aIntervals1.Max);
            IwAssert.IsTrue(this.m_aIntervals2.Min <= this.m_aIntervals2.Max);
        }

        /// <summary>
        /// Builds in rProjectedBox an orthogonal box around this box's corners projected onto the
        /// plane through the origin normal to crProjVector. It picks the basis vector whose
        /// projected length times interval width is largest, derives the result's basis from it and
        /// crProjVector with MakeUnitOrthoVectors, and falls back to the world axes when no product
        /// is positive. The projected corners are then added one by one to the freshly reset
        /// intervals.
        /// </summary>
        public void ProjectToPlane(ref IwPseudoBox rProjectedBox, IwVector3d crProjVector)
        {
            IwVector3d projBasis0, projBasis1;
            projBasis0 = new IwVector3d();
            projBasis1 = new IwVector3d();
            IwVector3d[] corners = new IwVector3d[8];
            IwVector3d zeroPoint = new IwVector3d(0.0, 0.0, 0.0);
            double area = 0.0;
            // 5 marks that no basis was chosen; it survives only when no product exceeds 0, for
            // example a box whose three intervals all have zero width.
            int iVector = 5;
            rProjectedBox.m_bOrthogonalBasis = true;
            rProjectedBox.SetIntervals(new IwExtent1d(), new IwExtent1d(), new IwExtent1d());

            projBasis0 = this.m_aBasis0.ProjectToPlane(crProjVector);
            double temp = projBasis0.Length() * (this.m_aIntervals0.Max - this.m_aIntervals0.Min);
            if (temp > area)
            {
                iVector = 0;
                area = temp;
                projBasis1 = projBasis0;
            }
            
            projBasis0 = this.m_aBasis1.ProjectToPlane(crProjVector);
            temp = projBasis0.Length() * (this.m_aIntervals1.Max - this.m_aIntervals1.Min);
            if (temp > area)
            {
                iVector = 1;
                area = temp;
                projBasis1 = projBasis0;
            }
    
            projBasis0 = this.m_aBasis2.ProjectToPlane(crProjVector);
            temp = projBasis0.Length() * (this.m_aIntervals2.Max - this.m_aIntervals2.Min);
            if (temp > area)
            {
                iVector = 2;
                area = temp;
                projBasis1 = projBasis0;
            }

            if (iVector > 2)
            {
                rProjectedBox.m_aBasis0.Set(1.0, 0.0, 0.0);
                rProjectedBox.m_aBasis1.Set(0.0, 1.0, 0.0);
                rProjectedBox.m_aBasis2.Set(0.0, 0.0, 1.0);
            }
            else
            {
                projBasis1.MakeUnitOrthoVectors(crProjVector, out rProjectedBox.m_aBasis0, out rProjectedBox.m_aBasis1, out rProjectedBox.m_aBasis2);
            }

            this.CalcCorners(corners);
            for (int i = 0; i < 8; ++i)
            {
                corners[i] = corners[i].ProjectPointToPlane(zeroPoint, crProjVector);
                rProjectedBox.AddPoint3d(corners[i]);
            }
        }
    }
}
