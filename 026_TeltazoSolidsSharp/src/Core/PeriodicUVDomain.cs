/*
 * Describes a rectangular parameter domain in U and V where each axis may be periodic, with every
 * operation handed to one IwPeriodicExtent1d per axis and the two answers combined into a 2D
 * result. Points go through Invert to get [0,1] parameters and back out through Evaluate, which is
 * how Point2dMapToDomain carries a point from one domain into another. Periodic seams are handled
 * by NormalizePoint, FindClosest and the period-crossing tests, while the gap distance and line
 * trimming solve against the raw Min and Max bounds. UPeriod and VPeriod assert unless their axis
 * is periodic, which SetPeriodicU and SetPeriodicV switch on and off.
 */
using System;
using System.Text;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    public struct
     IwPeriodicUVDomain
    {
        /// <summary>
        /// Parameter range along U; its periodic flag, period and full-period state are set through
        /// SetPeriodicU.
        /// </summary>
        private IwPeriodicExtent1d m_vUInterval;

        private IwPeriodicExtent1d m_vVInterval;

        /// <summary>
        /// U bounds come from component 0 of each corner and V bounds from component 1, then the
        /// result is asserted valid.
        /// </summary>
        public IwPeriodicUVDomain(IwVector2d min, IwVector2d max)
		{
			m_vUInterval = new IwPeriodicExtent1d(min[0], max[0]);
			m_vVInterval = new IwPeriodicExtent1d(min[1], max[1]);

			IwAssert.IsTrue(IsValid());
		}

		public IwPeriodicUVDomain(IwPeriodicExtent1d uInterval, IwPeriodicExtent1d vInterval)
		{
            m_vUInterval = uInterval;
            m_vVInterval = vInterval;

			IwAssert.IsTrue(IsValid());
		}

		/// <summary>
		/// Builds a zero-size domain at the single given point, with min equal to max on both axes.
		/// </summary>
		public IwPeriodicUVDomain(IwVector2d minmax)
		{
			m_vUInterval = new IwPeriodicExtent1d(minmax[0], minmax[0]);
			m_vVInterval = new IwPeriodicExtent1d(minmax[1], minmax[1]);

			IwAssert.IsTrue(IsValid());
		}

		public IwPeriodicUVDomain(IwExtent2d original)
		{
			IwVector2d min = original.Min;
			IwVector2d max = original.Max;

            m_vUInterval = new IwPeriodicExtent1d(min.x, max.x);
            m_vVInterval = new IwPeriodicExtent1d(min.y, max.y);

			IwAssert.IsTrue(IsValid());
		}

		/// <summary>
		/// Copies both intervals without the validity assert that the other constructors run.
		/// </summary>
		public IwPeriodicUVDomain(IwPeriodicUVDomain original)
		{
            m_vUInterval = original.m_vUInterval;
            m_vVInterval = original.m_vVInterval;
		}

		/// <summary>
		/// Only the x and y bounds of the 3D extent are kept and z is dropped;
		/// AreDisjoint(IwExtent3d) relies on this conversion.
		/// </summary>
		public IwPeriodicUVDomain(IwExtent3d original)
		{
			IwVector3d min = original.Min;
			IwVector3d max = original.Max;
            m_vUInterval = new IwPeriodicExtent1d(min[0], max[0]);
            m_vVInterval = new IwPeriodicExtent1d(min[1], max[1]);

			IwAssert.IsTrue(IsValid());
		}

		public IwVector2d Min
		{
			get
			{
                return new IwVector2d(m_vUInterval.Min, m_vVInterval.Min);                
			}
		}

		public IwVector2d Max
		{
			get
			{
                return new IwVector2d(m_vUInterval.Max, m_vVInterval.Max);
            }
		}

        public IwVector2d TrimMin
        {
            get
            {
                return new IwVector2d(m_vUInterval.GetTrimMin(), m_vVInterval.GetTrimMin());
            }
        }

        public IwVector2d TrimMax
        {
            get
            {
                return new IwVector2d(m_vUInterval.GetTrimMax(), m_vVInterval.GetTrimMax());
            }
        }

        private double MinU
        {
            get
            {
                return m_vUInterval.Min;
            }
        }

        private double MinV
        {
            get
            {
                return m_vVInterval.Min;
            }
        }

        private double MaxU
        {
            get
            {
                return m_vUInterval.Max;
            }
        }

        private double MaxV
        {
            get
            {
                return m_vVInterval.Max;
            }
        }

        /// <summary>
        /// Resets both intervals through their own Init; AddPoint2d and AddPointsContinuous can
        /// then grow them one value at a time.
        /// </summary>
        public void Init()
        {
            m_vUInterval.Init();
            m_vVInterval.Init();
        }

        //! The vector between the corners
        public IwVector2d DiagonalVector
        {
            get
            {
                return (this.Max - this.Min);
            }
        }

        /// <summary>
        /// Each interval takes in its own coordinate independently through AddValue; neither axis
        /// affects the other.
        /// </summary>
        public void AddPoint2d(IwVector2d rPoint)
        {
            m_vUInterval.AddValue(rPoint[0]);
            m_vVInterval.AddValue(rPoint[1]);
        }

        /*! Empty domains are invalid
         */
        public bool IsValid()
        {
            if (!m_vUInterval.IsValid())
            {
                return false;
            }
            if (!m_vVInterval.IsValid())
            {
                return false;
            }
            return true;
        }

        //! Fills the array with the four corners
        /*! from 2d cell corner table:
        3---->2
        ^     |
        |     |
        |     |
        |     v
        0<----1
        */
        public IwVector2d[] GetCornerValues()
        {
            // Corners follow the table above: 0 is Min, 1 is (Max.x, Min.y), 2 is Max and 3 is
            // (Min.x, Max.y).
            IwVector2d[] corners = new IwVector2d[4];
            corners[0] = this.Min;
            corners[1] = new IwVector2d(this.Max.x, this.Min.y);
            corners[2] = this.Max;
            corners[3] = new IwVector2d(this.Min.x, this.Max.y);

            //Work around to cover periodic cases with
            //big UV domain
            if (this.IsPeriodicU && this.Min.x > this.Max.x)
            {
                // A periodic U interval whose Min lies above its Max wraps over the seam, so
                // corners 0 and 3, which sit at Min.x, drop one period to make U increase from
                // corner 0 to corner 1. Example: Min.x 0.8, Max.x 0.2 and period 1 put corners 0
                // and 3 at x -0.2 while corners 1 and 2 stay at 0.2.
                corners[0].x -= this.UPeriod;
                corners[3].x -= this.UPeriod;
            }

            if (this.IsPeriodicV && this.Min.y > this.Max.y)
            {
                // Same wrap for V: corners 0 and 1 sit at Min.y, so they drop one period when
                // Min.y exceeds Max.y.
                corners[0].y -= this.VPeriod;
                corners[1].y -= this.VPeriod;
            }
            return corners;
        }

        //! returns TRUE point in this domain tolerance
        public bool ContainsPoint2d(IwVector2d rPoint)
        {
            // A point is inside only when both coordinates pass their interval's test; U is tested
            // first and V is not tested when U fails.
            if (m_vUInterval.ContainsValue(rPoint.x))
            {
                if (m_vVInterval.ContainsValue(rPoint.y))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same two-axis test, with the tolerance handed to each interval's check.
        /// </summary>
        public bool ContainsPoint2d(IwVector2d rPoint, double d2dTolerance)
        {
            if (m_vUInterval.ContainsValue(rPoint.x, d2dTolerance))
            {
                if (m_vVInterval.ContainsValue(rPoint.y, d2dTolerance))
                {
                    return true;
                }
            }
            return false;
        }

        public IwVector2d ClampPoint2d(IwVector2d rPoint)
        {

            // U and V are clamped independently through each interval's ClampValue.
            IwVector2d normalizedPoint = new IwVector2d();

            normalizedPoint.x = m_vUInterval.ClampValue(rPoint.x);
            normalizedPoint.y = m_vVInterval.ClampValue(rPoint.y);

            return normalizedPoint;
        }

        //! returns TRUE if the all other fields of the other UVdomain match exactly to this
        public override bool Equals(object obj)
        {
            // Equal only when obj is a boxed IwPeriodicUVDomain whose U and V intervals each
            // report Equals with this one's.
            if (obj == null)
            {
                return false;
            }
            if (!(obj is IwPeriodicUVDomain))
            {
                return false;
            }
            IwPeriodicUVDomain test = (IwPeriodicUVDomain)obj;
            if (m_vUInterval.Equals(test.m_vUInterval))
            {
                if (m_vVInterval.Equals(test.m_vVInterval))
                {
                    return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Sums the two interval hashes, so domains that compare equal hash equally as long as
            // the interval hashes agree with their own Equals.
            return m_vUInterval.GetHashCode() + m_vVInterval.GetHashCode();
        }

        public void SetMinMax(IwVector2d rMin, IwVector2d rMax)
        {
            // Component 0 of each vector sets U and component 1 sets V; no validity assert runs
            // here.
            m_vUInterval.SetMinMax(rMin[0], rMax[0]);
            m_vVInterval.SetMinMax(rMin[1], rMax[1]);
        }

        public bool AreDisjoint(IwPeriodicUVDomain crOther)
        {
            // Domains count as disjoint when they fail to overlap along either axis alone; V is
            // only tested when U overlaps.
            bool disjoint = false;
            if (this.m_vUInterval.AreDisjoint(crOther.m_vUInterval))
            {
                disjoint = true;
            }
            else if (this.m_vVInterval.AreDisjoint(crOther.m_vVInterval))
            {
                disjoint = true;
            }
            return disjoint;
        }
        public bool AreDisjoint(IwExtent3d crOther)
        {
            // Converts the 3D extent with its x and y bounds, then runs the 2D test.
            IwPeriodicUVDomain o = new IwPeriodicUVDomain(crOther);
            return AreDisjoint(o);
        }

        //! Returns true if this UV domain is totally contained by the other.
        /*! Touching at a point is OK. */
        public bool IsContainedBy(IwPeriodicUVDomain crOther)
        {
            // Containment needs both axes contained; the V test is skipped once U already fails.
            bool contained = true;
            if (!m_vUInterval.IsContainedBy(crOther.m_vUInterval))
            {
                contained = false;
            }
            else if (!m_vVInterval.IsContainedBy(crOther.m_vVInterval))
            {
                contained = false;
            }
            return contained;
        }

        //! Check if the uv domains are only touching at the 2D corner of either of them
        public bool IsTouchingOnePointAt2DCorner(IwPeriodicUVDomain rOther)
        {
            double dThisDiag = this.DiagonalVector.Length();
            double dOtherDiag = rOther.DiagonalVector.Length();
            // Tolerance scales with the smaller domain: diagonals of 5 and 2 give 1e-12 * 2 =
            // 2e-12.
            double dUVTolerance = 1e-12 * Math.Min(dThisDiag, dOtherDiag);

            // Check if the uv intervals are only touching at a pars tangent location for both of them.
            if (this.m_vUInterval.AreTouching(rOther.m_vUInterval, dUVTolerance))
            {
                // True only when the intervals touch along U and along V at once, which this
                // method takes as contact at a corner.
                if (this.m_vVInterval.AreTouching(rOther.m_vVInterval, dUVTolerance))
                {
                    return true;
                }
            }
            return false;
        }

        //! translate the [0,1] closed interval to be closest to the offset point
        public IwVector2d FindClosest(IwVector2d sPointToFind, IwVector2d sPointToOffset)
        {
            // Starts from the offset point and replaces only the periodic coordinates with the
            // value each interval's FindClosest picks relative to sPointToFind; a non-periodic
            // coordinate comes back unchanged from sPointToOffset.
            IwVector2d foundUV = sPointToOffset;
            if (this.IsPeriodicU)
            {
                foundUV.x = m_vUInterval.FindClosest(sPointToFind.x, sPointToOffset.x);
            }
            if (this.IsPeriodicV)
            {
                foundUV.y = m_vVInterval.FindClosest(sPointToFind.y, sPointToOffset.y);
            }
            return foundUV;
        }

        //! Adds multiple points to the UVDomain after rendering them 2d continuous
        public void AddPointsContinuous(IwTArray<IwVector2d> points)
        {
            // points needs at least one element, since points[0] seeds the chain. Each point is
            // passed through FindClosest against the previous, already moved point, and the moved
            // copy becomes the reference for the next one, so a run of points crossing a periodic
            // seam is added on one continuous sheet. The first pass compares points[0] with
            // itself.
            IwVector2d lastPoint = points[0];
            foreach (IwVector2d point in points)
            {
                IwVector2d onSameSheetU = this.FindClosest(lastPoint, point);
                AddPoint2d(onSameSheetU);
                lastPoint = onSameSheetU;
            }
        }

        //! Gets the left right evaluation in U, assumes that you have halved the domain
        public bool GetULeftEval(double dUValue)
        {
            // Compares against the U interval evaluated at parameter 0.5; a value exactly there
            // counts as left and only a greater value counts as right.
            double dUMid = m_vUInterval.Evaluate(0.5);
            bool bIsLeft = true;
            if (dUValue > dUMid)
            {
                bIsLeft = false;
            }
            return bIsLeft;
        }

        //! Gets the left right evaluation in V, assumes that you have halved the domain
        public bool GetVLeftEval(double dVValue)
        {
            // Same midpoint split as GetULeftEval, applied to the V interval.
            double dVMid = m_vVInterval.Evaluate(0.5);
            bool bIsLeft = true;
            if (dVValue > dVMid)
            {
                bIsLeft = false;
            }
            return bIsLeft;
        }

        //! Is it on one of the boundaries of the domain?
        public bool IsPoint2dOnBoundary(IwVector2d crPoint, double d2dTolerance)
        {
            // Tests the four bound lines in order on the raw Min and Max, without normalizing the
            // point, and stops at the first hit. Each line compares only one coordinate, so the
            // other coordinate is not checked against its range, and the test is strict, so a
            // distance equal to the tolerance does not count.
            bool bIsOnBoundary = false;

            if (Math.Abs(crPoint.x - Min.x) < d2dTolerance)
            {
                bIsOnBoundary = true;
            }
            else if (Math.Abs(crPoint.y - Min.y) < d2dTolerance)
            {
                bIsOnBoundary = true;
            }
            else if (Math.Abs(crPoint.x - Max.x) < d2dTolerance)
            {
                bIsOnBoundary = true;
            }
            else if (Math.Abs(crPoint.y - Max.y) < d2dTolerance)
            {
                bIsOnBoundary = true;
            }
            return bIsOnBoundary;
        }

        //! Is it on one of the boundaries of the domain, using the default tolerance?
        public bool IsPoint2dOnBoundary(IwVector2d crPoint)
        {
            // The default tolerance is the absolute value 1e-12, not scaled to the domain size.
            return IsPoint2dOnBoundary(crPoint, 1e-12);
        }

        //! Determine if a line segment travels from left to right over a u-period or visa versa
        public bool IsLineCrossingUPeriod(double dUStart, double dUEnd)
        {
            // A non-periodic axis has no seam, so no segment can cross one.
            if (!m_vUInterval.IsPeriodic)
            {
                return false;
            }
            else
            {
                double dNormalizedUStart = m_vUInterval.NormalizeValue(dUStart);
                double dNormalizedUEnd = m_vUInterval.NormalizeValue(dUEnd);
                // Compares the direction of travel before and after normalizing both ends; if
                // normalizing reverses the order, the segment went over the seam. Example, if
                // values normalize into [0,1) with period 1: start 0.9 and end 1.1 become 0.9 and
                // 0.1, the raw order rises but the normalized one does not, so the result is true.
                bool bEndInPlace = (dUEnd >= dUStart) == (dNormalizedUEnd >= dNormalizedUStart);

                if (bEndInPlace)
                {
                    // With the order kept, the segment still crosses when its raw span exceeds one
                    // period; under the same example normalization, 0.2 to 1.5 becomes 0.2 and 0.5
                    // but spans 1.3, which is more than 1.
                    return Math.Abs(dUEnd - dUStart) > UPeriod;
                }
                else
                {
                    return true;
                }
            }
        }

        //! Determine if a line segment travels from left to right over a v-period or visa versa
        public bool IsLineCrossingVPeriod(double dVStart, double dVEnd)
        {
            // Mirrors IsLineCrossingUPeriod for the V axis.
            if (!m_vVInterval.IsPeriodic)
            {
                return false;
            }
            else
            {
                double dNormalizedVStart = m_vVInterval.NormalizeValue(dVStart);
                double dNormalizedVEnd = m_vVInterval.NormalizeValue(dVEnd);
                bool bEndInPlace = (dVEnd >= dVStart) == (dNormalizedVEnd >= dNormalizedVStart);

                if (bEndInPlace)
                {
                    return Math.Abs(dVEnd - dVStart) > VPeriod;
                }
                else
                {
                    return true;
                }
            }
        }

        //! Take a point on the cylinder an normalize it between uInterval or vInterval
        public IwVector2d NormalizePoint(IwVector2d crPoint)
        {
            // Starts from a copy of the point and normalizes each coordinate through its own
            // interval.
            IwVector2d vNormalizedPoint = crPoint;
            vNormalizedPoint.x = m_vUInterval.NormalizeValue(crPoint.x);
            vNormalizedPoint.y = m_vVInterval.NormalizeValue(crPoint.y);
            return vNormalizedPoint;
        }

        public void Normalize()
        {
            m_vUInterval.Normalize();
            m_vVInterval.Normalize();
        }

        //! Normalizes the maximum value and snaps it to the correct value
        public IwVector2d NormalizeMax()
        {
            // Returns both intervals' normalized upper bounds as one point; how the snapping works
            // is decided by NormalizeMaxValue in each interval.
            return new IwVector2d(m_vUInterval.NormalizeMaxValue(), m_vVInterval.NormalizeMaxValue());
        }

        //! Maps the point in this class to the u,v values of the second periodic uv domain
        /*! Allows a switch in parameters! */
        public void Point2dMapToDomain(IwVector2d crPointInThisDomain, IwPeriodicUVDomain crOther,
                                       bool bSwitchParameters, ref IwVector2d rPointInOtherDomain)
        {
            // Inverts into this domain's [0,1] parameters, then evaluates those parameters in
            // crOther; with bSwitchParameters this U parameter drives crOther's V and the other
            // way round. crOther.Evaluate asserts the parameters lie in [0,1], so the point must
            // invert inside that range.
            IwVector2d vInvertPoint = Invert(crPointInThisDomain); // Normalized between 0 and 1
            if (!bSwitchParameters)
            {
                rPointInOtherDomain = crOther.Evaluate(vInvertPoint.x, vInvertPoint.y);
            }
            else
            {
                rPointInOtherDomain = crOther.Evaluate(vInvertPoint.y, vInvertPoint.x);
            }

        }

        //! Do we want the u interval to be periodic
        public void SetPeriodicU(bool bPeriodicU, double dUPeriod)
        {
            // Flag and period are stored first so the full-period test below uses the new period.
            // The interval counts as a full period when its length matches dUPeriod within 1e-12:
            // bounds 0 and 6.28 with period 6.28 are full, bounds 0 and 3 are not. Normalize runs
            // last, once all three values are in place.
            m_vUInterval.IsPeriodic = bPeriodicU;
            m_vUInterval.Period = dUPeriod;
            if (m_vUInterval.IsPeriodic)
            {
                if (Math.Abs(m_vUInterval.Max - m_vUInterval.Min - dUPeriod) < 1e-12)
                {
                    m_vUInterval.IsFullPeriod = true;
                }
                else
                {
                    m_vUInterval.IsFullPeriod = false;
                }
            }
            m_vUInterval.Normalize();
        }

        //! get the difference in U between the upper and lower bounds of the pereiodic Interval
        public double UPeriod
        {
            get
            {
                // Asserts when U is not periodic but still returns the stored Period afterwards.
                if (!m_vUInterval.IsPeriodic)
                {
                    IwAssert.Fails();
                }
                return m_vUInterval.Period;
            }
        }

        //! get the difference in V between the upper and lower bounds of the pereiodic Interval
        public double VPeriod
        {
            get
            {
                if (!m_vVInterval.IsPeriodic)
                {
                    IwAssert.Fails();
                }
                return m_vVInterval.Period;
            }
        }

        public bool IsPeriodicU
        {
            get
            {
                if (!m_vUInterval.IsPeriodic)
                {
                    return false;
                }
                return true;
            }
        }

        public bool IsPeriodicV
        {
            get
            {
                if (!m_vVInterval.IsPeriodic)
                {
                    return false;
                }
                return true;
            }
        }

        //! Do we want the v interval to be periodic
        public void SetPeriodicV(bool bPeriodicV, double dVPeriod)
        {
            // Same steps as SetPeriodicU, applied to the V interval.
            m_vVInterval.IsPeriodic = bPeriodicV;
            m_vVInterval.Period = dVPeriod;
            if (m_vVInterval.IsPeriodic)
            {
                if (Math.Abs(m_vVInterval.Max - m_vVInterval.Min - dVPeriod) < 1e-12)
                {
                    m_vVInterval.IsFullPeriod = true;
                }
                else
                {
                    m_vVInterval.IsFullPeriod = false;
                }
            }
            m_vVInterval.Normalize();
        }

        //! Finds the line segment on the planer domain against the domain extents. Assumes a linear function.
        public void TrimLine2d(IwVector2d rLinePoint, IwVector2d rLineVec,
                               out bool rbFoundInterval, ref IwExtent1d rTrimmedInterval)
        {

            // Clips the ray p + t * vec against the four bound lines u = MinU, u = MaxU, v = MinV
            // and v = MaxV. Since vEndPoint minus rLinePoint equals rLineVec, each t is the bound
            // minus the start coordinate, divided by the matching vec component. A component below
            // 1e-12 means the ray runs parallel to that pair of lines, so they are skipped, which
            // also avoids dividing by zero.
            rbFoundInterval = false;
            IwExtent1d vClipRayParam = new IwExtent1d();
            IwVector2d vEndPoint = rLinePoint + rLineVec;

            if (Math.Abs(vEndPoint[0] - rLinePoint[0]) > 1e-12)
            {
                double dRayParam = (MinU - rLinePoint[0]) / (vEndPoint[0] - rLinePoint[0]);
                IwVector2d vFoundPoint = rLinePoint + dRayParam * rLineVec;
                // A hit on an infinite bound line counts only if the point lies in the domain
                // within 1e-09, so crossings beyond the domain's edges are dropped; each accepted
                // t widens vClipRayParam.
                if (ContainsPoint2d(vFoundPoint, 1e-09))
                {
                    vClipRayParam.AddValue(dRayParam);
                }
            }

            if (Math.Abs(vEndPoint[0] - rLinePoint[0]) > 1e-12)
            {
                double dRayParam = (MaxU - rLinePoint[0]) / (vEndPoint[0] - rLinePoint[0]);
                IwVector2d vFoundPoint = rLinePoint + dRayParam * rLineVec;
                if (ContainsPoint2d(vFoundPoint, 1e-09))
                {
                    vClipRayParam.AddValue(dRayParam);
                }
            }

            if (Math.Abs(vEndPoint[1] - rLinePoint[1]) > 1e-12)
            {
                double dRayParam = (MinV - rLinePoint[1]) / (vEndPoint[1] - rLinePoint[1]);
                IwVector2d vFoundPoint = rLinePoint + dRayParam * rLineVec;
                if (ContainsPoint2d(vFoundPoint, 1e-09))
                {
                    vClipRayParam.AddValue(dRayParam);
                }
            }

            if (Math.Abs(vEndPoint[1] - rLinePoint[1]) > 1e-12)
            {
                double dRayParam = (MaxV - rLinePoint[1]) / (vEndPoint[1] - rLinePoint[1]);
                IwVector2d vFoundPoint = rLinePoint + dRayParam * rLineVec;
                if (ContainsPoint2d(vFoundPoint, 1e-09))
                {
                    vClipRayParam.AddValue(dRayParam);
                }
            }

            // An interval is reported only when the accepted parameters span a nonzero length, so
            // a ray that grazes a single corner finds none. Example: domain [0,1]x[0,1], start
            // (-1, 0.5) and vec (1, 0) give t = 1 at u = 0 and t = 2 at u = 1, the V lines are
            // skipped, and the trimmed interval is [1, 2].
            if (vClipRayParam.Max > vClipRayParam.Min)
            {
                rbFoundInterval = true;
                rTrimmedInterval = vClipRayParam;
            }

        }

        public void SetInterval(int lInterval, IwExtent1d crInterval)
        {
            // Index 0 sets U; any other index sets V.
            if (lInterval == 0)
            {
                m_vUInterval.SetMinMax(crInterval.Min, crInterval.Max);
            }
            else
            {
                m_vVInterval.SetMinMax(crInterval.Min, crInterval.Max);
            }
        }

        public IwPeriodicExtent1d UInterval
        {
            get
            {
                return m_vUInterval;
            }
        }

        public IwPeriodicExtent1d VInterval
        {
            get
            {
                return m_vVInterval;
            }
        }

        //! Evaluates the domain at a point between [0,1] on both interval values
        public IwVector2d Evaluate(double dNormalizedU, double dNormalizedV)
        {
            // Both parameters must lie in [0,1]; EvaluateExtended drops this assert for points
            // outside the domain.
            IwAssert.IsTrue((0.0 <= dNormalizedU) & (dNormalizedU <= 1.0));
            IwAssert.IsTrue((0.0 <= dNormalizedV) & (dNormalizedV <= 1.0));

            IwVector2d vEvaluatedPoint;

            vEvaluatedPoint.x = m_vUInterval.Evaluate(dNormalizedU);
            vEvaluatedPoint.y = m_vVInterval.Evaluate(dNormalizedV);

            return vEvaluatedPoint;
        }

        //! Evaluates the domain at a point between [0,1] potentially outside the domain
        public IwVector2d EvaluateExtended(double dNormalizedU, double dNormalizedV)
        {
            IwVector2d vEvaluatedPoint;

            vEvaluatedPoint.x = m_vUInterval.EvaluateExtended(dNormalizedU);
            vEvaluatedPoint.y = m_vVInterval.EvaluateExtended(dNormalizedV);

            return vEvaluatedPoint;
        }

        //! Compute the normalized evaluations of a given point relative to the orignal domain
        public IwVector2d Invert(IwVector2d cr2DPoint)
        {
            IwVector2d vInvertedPoint;

            vInvertedPoint.x = m_vUInterval.Invert(cr2DPoint.x);
            vInvertedPoint.y = m_vVInterval.Invert(cr2DPoint.y);

            return vInvertedPoint;
        }

        //! Performs a modified union of the UVDomains together
        public void Union(IwPeriodicUVDomain crOther, ref IwPeriodicUVDomain rResult)
        {
            // Each axis is united on its own through the interval's Union, writing straight into
            // rResult's fields, which works because rResult is passed by ref.
            m_vUInterval.Union(crOther.m_vUInterval, ref rResult.m_vUInterval);
            m_vVInterval.Union(crOther.m_vVInterval, ref rResult.m_vVInterval);
        }

        //! Maximum distance between two UVDomains
        public double MaximumDistanceSquared(IwPeriodicUVDomain crOther)
        {
            IwPeriodicUVDomain vUnionBox;
            // The diagonal of the union box is taken as the maximum distance, so its squared
            // length is returned.
            vUnionBox = new IwPeriodicUVDomain();
            Union(crOther, ref vUnionBox);
            IwVector2d vDiff = vUnionBox.Max - vUnionBox.Min;
            return vDiff.LengthSquared();
        }

        //! Minimum distance between two UVDomains
        public double MinimumDistanceSquared(IwPeriodicUVDomain crOther)
        {
            // Adds the gap along each axis, which stays zero when the raw ranges overlap or touch,
            // and returns the squared length; periods play no part. Example: U ranges [3,4] and
            // [0,1] leave a gap of 2, overlapping V ranges leave 0, so the result is 4.
            IwVector2d vTemp = new IwVector2d(0, 0);
            if (this.MinU > crOther.MaxU)
            {
                vTemp.x += this.MinU - crOther.MaxU;
            }
            if (this.MaxU < crOther.MinU)
            {
                vTemp.x += crOther.MinU - this.MaxU;
            }

            if (this.MinV > crOther.MaxV)
            {
                vTemp.y += this.MinV - crOther.MaxV;
            }
            if (this.MaxV < crOther.MinV)
            {
                vTemp.y += crOther.MinV - this.MaxV;
            }
            return vTemp.LengthSquared();
        }

        //! Square root of the maximum length
        public double MaximumDistance(IwPeriodicUVDomain crOther)
        {
            return IwMath.Sqrt(MaximumDistanceSquared(crOther));
        }

        //! Square root of the minimum length
        public double MinimumDistance(IwPeriodicUVDomain crOther)
        {
            return IwMath.Sqrt(MinimumDistanceSquared(crOther));
        }

        //! Square root of the minimum length (distance between UVDomain and point)
        public double MinimumDistance(IwVector2d crOther)
        {
            // Wraps the point in a zero-size domain so the box-to-box gap formula gives the
            // distance from the point to this domain.
            IwPeriodicUVDomain vUVOther = new IwPeriodicUVDomain(crOther, crOther);
            return IwMath.Sqrt(MinimumDistanceSquared(vUVOther));
        }

        //! Intersects the UVDomains together
        public IwPeriodicUVDomain Intersect(IwPeriodicUVDomain crOther, ref IwPeriodicUVDomain rResult)
        {
            // Ensure that there is an overlap.
            IwAssert.IsTrue(!AreDisjoint(crOther));

            IwPeriodicExtentIntersectionType vIntersectionType;
            IwPeriodicExtent1d defaultPeriodicExtent1d = new IwPeriodicExtent1d(1.0);

            // Each axis is intersected by its interval and written into rResult by ref; the same
            // IwPeriodicExtent1d(1.0) value and intersection-type variable go to both calls, and
            // the type is not read afterwards. The return value is a copy of rResult.
            m_vUInterval.Intersect(crOther.m_vUInterval, ref rResult.m_vUInterval, ref defaultPeriodicExtent1d, out vIntersectionType);
            m_vVInterval.Intersect(crOther.m_vVInterval, ref rResult.m_vVInterval, ref defaultPeriodicExtent1d, out vIntersectionType);

            return rResult;
        }

        //! Intersects the UVDomains together
        public IwPeriodicUVDomain Intersect(IwPeriodicUVDomain crOther)
        {
            // Ensure that there is an overlap.
            IwAssert.IsTrue(!AreDisjoint(crOther));

            IwPeriodicExtentIntersectionType vIntersectionType;
            IwPeriodicExtent1d defaultPeriodicExtent1d = new IwPeriodicExtent1d(1.0);

            // Same per-axis intersection as the overload above, written into a new domain instead
            // of a caller's.
            IwPeriodicUVDomain result = new IwPeriodicUVDomain();

            m_vUInterval.Intersect(crOther.m_vUInterval, ref result.m_vUInterval, ref defaultPeriodicExtent1d, out vIntersectionType);
            m_vVInterval.Intersect(crOther.m_vVInterval, ref result.m_vVInterval, ref defaultPeriodicExtent1d, out vIntersectionType);

            return result;
        }

        //! Symmetrically expand the extents by the given amount in all directions.
        public void ExpandAbsolute(double dExpansion)
        {
            m_vUInterval.ExpandAbsolute(dExpansion);
            m_vVInterval.ExpandAbsolute(dExpansion);
        }

        //! Symmetrically expand the extents by the given relative percentage in all directions.
        public void ExpandRelative(double dExpansionFactor)
        {
            // Take the used portion of the diagonal length as the characteristic length.
            double dBound = this.DiagonalVector.Length() * dExpansionFactor;
            // Turns the relative factor into one absolute amount from the diagonal length:
            // diagonal 5 and factor 0.1 expand every side by 0.5.
            this.ExpandAbsolute(dBound);
        }

        public IwVector2d SnapPointToBoundary(IwVector2d sPoint, double dPercent)
        {
            // Snap the point if it's close to the boundary
            double dSnapLengthDir1 = dPercent / 100 * this.UInterval.GetLength();
            // dPercent is a percentage of each interval's length: U length 2 and dPercent 1 give a
            // snap distance of 0.02.
            double dSnapLengthDir2 = dPercent / 100 * this.VInterval.GetLength();

            // Closeness is judged on the normalized point, but the shift is applied to the
            // original point, so a point on another periodic sheet moves by the same amount and
            // stays on its sheet. Example: Min.x 0, snap 0.02, and normalized x 0.01 from original
            // x 1.01 move the original to 1.0. Per axis only one bound snaps, and Min is checked
            // first.
            IwVector2d normalizedPoint = this.NormalizePoint(sPoint);
            if (IwMath.AreSame(normalizedPoint.x, this.Min.x, dSnapLengthDir1))
            {
                sPoint.x -= normalizedPoint.x - this.Min.x;
            }
            else if (IwMath.AreSame(normalizedPoint.x, this.Max.x, dSnapLengthDir1))
            {
                sPoint.x += this.Max.x - normalizedPoint.x;
            }

            if (IwMath.AreSame(normalizedPoint.y, this.Min.y, dSnapLengthDir2))
            {
                sPoint.y -= normalizedPoint.y - this.Min.y;
            }
            else if (IwMath.AreSame(normalizedPoint.y, this.Max.y, dSnapLengthDir2))
            {
                sPoint.y += this.Max.y - normalizedPoint.y;
            }
            return sPoint;
        }

        //! Subdivides the UV domain linearly into two, along its largest direction
        public void SubdivideLargestDirection(out IwPeriodicUVDomain rMinExtent, out IwPeriodicUVDomain rMaxExtent,
                                              out IwAxisType subdivideDirection)
        {
            // Both halves start as copies of this domain, so the axis that is not split keeps its
            // full range in each.
            rMinExtent = this;
            rMaxExtent = this;

            IwVector2d diagVec = DiagonalVector;
            double dMin;

            // Splits the longer side at its raw midpoint, and equal sides split along U. Example:
            // U [0,4] and V [0,2] give U halves [0,2] and [2,4] and XAxis.
            if (diagVec.x >= diagVec.y)
            {
                // Do X
                dMin = (MinU + MaxU) / 2.0;
                rMinExtent.m_vUInterval.SetMinMax(MinU, dMin);
                rMaxExtent.m_vUInterval.SetMinMax(dMin, MaxU);
                subdivideDirection = IwAxisType.XAxis;
            }
            else
            {
                // Do Y
                dMin = (MinV + MaxV) / 2.0;
                rMinExtent.m_vVInterval.SetMinMax(MinV, dMin);
                rMaxExtent.m_vVInterval.SetMinMax(dMin, MaxV);
                subdivideDirection = IwAxisType.YAxis;
            }

        }

        //! Returns a string representation of this instance.
        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder();

            strBuilder.Append(" PeriodicUV Extent<" + this.Min.ToString() + ", " + this.Max.ToString());
            return (strBuilder.ToString());
        }

        public void Draw()
        {
            // Marks the origin corner, then traces the four edges through Evaluate; the upper
            // parameters stop at 1 - 2e-12 instead of 1.
            Gfx.DrawPoint(Evaluate(0, 0));
            double expansion = 2e-12;
            Gfx.DrawLine(Evaluate(0, 0), Evaluate(1 - expansion, 0));
            Gfx.DrawLine(Evaluate(1 - expansion, 0), Evaluate(1 - expansion, 1 - expansion));
            Gfx.DrawLine(Evaluate(1 - expansion, 1 - expansion), Evaluate(0, 1 - expansion));
            Gfx.DrawLine(Evaluate(0, 1 - expansion), Evaluate(0, 0));
        }
    }
}
