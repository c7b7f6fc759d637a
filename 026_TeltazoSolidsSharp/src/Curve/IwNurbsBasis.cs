/*
 * Holds the degree and knot vector of a B-spline basis and evaluates its basis functions and their
 * derivatives. Both constructors check that the knots never decrease, then choose between a
 * periodic and a clamped layout; the clamped check may move near-equal end knots into place.
 * FindSpan is the hub: each basis and derivative routine calls it first to find the knot span that
 * holds the parameter, and the periodic flag changes how FindSpan and the basis recursion index
 * the knots. Helpers list distinct knots, multiplicities and span counts. The evaluators share
 * per-thread scratch arrays, so the next call on the same thread overwrites them.
 */
using System;
using System.Text;

namespace Teltazo.SolidsSharp.Curve
{
    [Serializable]
    public struct IwNurbsBasis
    {
        #region Scratch Memory
        /// <summary>
        /// The scratch arrays are thread-static, so each thread has its own copies, shared by every
        /// basis instance on that thread. A static initializer would run only once, so each user
        /// allocates them lazily after a null check. Their sizes come from
        /// IwBasisConstants.MAX_NumberOrder and bound the degree the evaluators can handle.
        /// </summary>
        [ThreadStaticAttribute]
        static double[] aLeft;
        [ThreadStaticAttribute]
        static double[] aRight;
        [ThreadStaticAttribute]
        static double[] An0;
        [ThreadStaticAttribute]
        static double[] An1;
        /// <summary>
        /// Square table used by the two-dimensional ComputeBasisDerivatives: its upper triangle
        /// holds basis values and its lower triangle holds the knot-difference denominators.
        /// </summary>
        [ThreadStaticAttribute]
        static double[,] a_aDers;
        [ThreadStaticAttribute]
        static double[][] a_aCoefficients;
        /// <summary>
        /// Jagged counterpart of a_aDers, filled the same way by the jagged-array
        /// ComputeBasisDerivatives overload.
        /// </summary>
        [ThreadStaticAttribute]
        static double[][] a_aNduRows;
        #endregion
        #region Public Data Members
        /// <summary>
        /// Full knot vector with repeats, expected to be nondecreasing. This is a struct, so
        /// copying it copies only the array reference, and the copies share and can change the same
        /// knots.
        /// </summary>
        public double[] m_knots;

        public int m_degree;

        /// <summary>
        /// Selects the wrap-around indexing in FindSpan and ComputeBasisFunctionsAtDegree; the
        /// constructors set it from ValidateKnotVectorPer.
        /// </summary>
        public bool m_isPeriodic;

        public Core.IwContinuityType m_minimumInternalContinuity;
        public Core.IwContinuityType[] m_continuitiesAtKnots;

        #endregion

        #region Constructors 
        /// <summary>
        /// Builds a basis around the caller's array without copying it, so the clamped check's
        /// in-place snapping of near-equal end knots is visible to the caller. Throws if the knots
        /// decrease or if, in a non-periodic layout, an end knot strays more than 1e-6.
        /// </summary>
        public IwNurbsBasis(int degree, double[] knotVector)
        {
            try
            {
                //Construct the basis
                this.m_degree = degree;
                this.m_knots = knotVector;
                this.m_isPeriodic = false;
                this.m_minimumInternalContinuity = Core.IwContinuityType.MathContinuity1;
                this.m_continuitiesAtKnots = null;

                // The nondecreasing check runs before the periodic test, which only compares knot
                // spacings.
                ValidateKnotVector(degree, knotVector, knotVector.Length);
                if (ValidateKnotVectorPer(degree, knotVector, knotVector.Length))
                {
                    switch (0)
                    {
                        default:
                            this.m_isPeriodic = true;
                            this.m_degree = degree;
                            this.m_knots = knotVector;
                            break;
                    }
                }
                else
                {
                    // Reached only when the vector is not periodic; it requires degree+1 equal
                    // knots at each end and snaps tiny deviations in place.
                    ValidateKnotVectorUnper(degree, knotVector, knotVector.Length);
                    this.m_degree = degree;
                    this.m_knots = knotVector;
                    this.m_isPeriodic = false;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies the degree and makes its own copy of the knot array, so later edits to one basis
        /// leave the other's knots alone; the periodic flag is recomputed, not copied.
        /// </summary>
        public IwNurbsBasis(IwNurbsBasis other)
        {
            try
            {
                int degree = other.Degree;
                //Construct the basis
                m_degree = degree;
                // The continuity settings of other are not carried over; they are reset to the
                // same defaults the array constructor uses.
                m_minimumInternalContinuity = Core.IwContinuityType.MathContinuity1;
                m_continuitiesAtKnots = null;
                double[] knotVector = other.KnotVector;
                m_knots = new double[knotVector.Length];
                for (int index = 0; index < other.KnotVector.Length; index++)
                {
                    m_knots[index] = other.KnotVector[index];
                }

                switch (0)
                {
                    default:
                        m_isPeriodic = false;
                        // Same validation sequence as the array constructor, applied to the
                        // private copy, so any end-knot snapping changes only this basis.
                        ValidateKnotVector(m_degree, m_knots, m_knots.Length);
                        if (this.ValidateKnotVectorPer(this.m_degree, this.m_knots, this.m_knots.Length))
                        {
                            this.m_isPeriodic = true;
                        }
                        else
                        {
                            ValidateKnotVectorUnper(this.m_degree, this.m_knots, this.m_knots.Length);
                            this.m_isPeriodic = false;
                        }
                        break;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
        #region Properties
        public bool IsPeriodic
        {
            get
            {
                return m_isPeriodic;
            }

            set
            {
                m_isPeriodic = value;
            }
        }

        /// <summary>
        /// Returns the stored array itself, so callers' edits change this basis. The setter neither
        /// validates the knots nor updates IsPeriodic.
        /// </summary>
        public double[] KnotVector
        {
            get
            {
                return m_knots;
            }
            set
            {
                m_knots = value;
            }
        }
        public int NumberKnots
        {
            get { return m_knots.Length; }
        }

        /// <summary>
        /// Changing the degree does not revalidate the knots, although NumberOfCtrlPnts and
        /// FindSpan read it directly.
        /// </summary>
        public int Degree
        {
            get
            {
                return m_degree;
            }

            set
            {
                m_degree = value;
            }
        }

        public Core.IwContinuityType MinimumInternalContinuity
        {
            get
            {
                return m_minimumInternalContinuity;
            }

            set
            {
                m_minimumInternalContinuity = value;
            }
        }

        public Core.IwContinuityType[] ContinuitiesAtKnots
        {
            get
            {
                return m_continuitiesAtKnots;
            }

            set
            {
                m_continuitiesAtKnots = value;
            }
        }

        /// <summary>
        /// Knot count minus the order: 7 knots at degree 2 give 4 control points.
        /// </summary>
        public int NumberOfCtrlPnts
        {
            get
            {
                return m_knots.Length - m_degree - 1;
            }
        }

        /// <summary>
        /// Runs from the first to the last stored knot; for a clamped vector these equal the two
        /// ends of the repeated end runs.
        /// </summary>
        public Core.IwExtent1d Interval
        {
            get
            {
                Core.IwExtent1d temp = new Core.IwExtent1d(m_knots[0], m_knots[m_knots.Length - 1]);
                return temp;
            }
        }
        #endregion

        #region Funcitons

        /// <summary>
        /// Drops the knot and continuity arrays. Every later member that reads the knots,
        /// SetKnotVector included, throws until a new array is assigned through KnotVector.
        /// </summary>
        public void CleanMemory()
        {
            m_knots = null;
            m_continuitiesAtKnots = null;
        }

        /// <summary>
        /// Expands distinct knot values and their multiplicities into the full knot vector, pairing
        /// knots[i] with multiplicities[i]. Knots {0,1,2} with multiplicities {3,1,3} give
        /// {0,0,0,1,2,2,2}. It runs no validation and leaves IsPeriodic unchanged.
        /// </summary>
        public void SetKnotVector(Core.IwTArray<double> knots, Core.IwTArray<int> multiplicities)
        {
            int numKnots = 0;
            foreach (int multiplicity in multiplicities)
            {
                numKnots = numKnots + multiplicity;
            }

            // When the length already matches, the existing array is reused, so struct copies that
            // share it see the new values; otherwise a new array is allocated.
            if (m_knots.Length != numKnots)
            {
                m_knots = new double[numKnots];
            }

            int index = 0;
            for (int knotIndex = 0; knotIndex < knots.Size; knotIndex++)
            {
                int multiplicity = multiplicities[knotIndex]; ;
                {
                    double knot;
                    knot = knots[knotIndex];
                    for (int iMult = 0; iMult < multiplicity; iMult++)
                    {
                        m_knots[index] = knot;
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Throws when numKnots differs from the array length or when a knot is smaller than the
        /// one before it; equal neighbours (repeated knots) are allowed. degree is not used.
        /// </summary>
        public static void ValidateKnotVector(int degree, double[] knotVector, int numKnots)
        {
            if (knotVector.Length != numKnots)
                throw new Exception(Core.IwAssert.Message(23405));
            
            for (int i = 0; i < (knotVector.Length - 1); i++)
            {
                if (knotVector[i] > knotVector[i + 1])
                    throw new Exception(Core.IwAssert.Message(23498));

            }
        }

        /// <summary>
        /// Checks a clamped layout: the first degree+1 knots must equal the first knot, and the
        /// last degree+1 must equal the last. Since the knots never decrease, a deviation shows as
        /// a positive error. Up to 1e-06 it is snapped in place; above that it throws. At degree 2,
        /// {0,0,5e-7,1,2,2,2} becomes {0,0,0,1,2,2,2}.
        /// </summary>
        public static void ValidateKnotVectorUnper(int degree, double[] knotVector, int numKnots)
        {
            for (int iQuiLoop = 0; iQuiLoop <= degree; iQuiLoop++)
            {
                double error = knotVector[iQuiLoop] - knotVector[0];

                if (error > 0.0)
                {
                    if (error > 1.0E-06)
                        throw new Exception(Core.IwAssert.Message(23557));

                    knotVector[iQuiLoop] = knotVector[0];
                    Core.IwAssert.Message(Core.IwAssert.Message(23658));

                }
                // Same check from the end; when iQuiLoop is 0 it compares the last knot with
                // itself.
                error = knotVector[knotVector.Length - 1] - knotVector[knotVector.Length - iQuiLoop - 1];

                if (error > 0.0)
                {
                    if (error > 1.0E-06)
                        throw new Exception(Core.IwAssert.Message(23711));

                    knotVector[knotVector.Length - iQuiLoop - 1] = knotVector[knotVector.Length - 1];
                    Core.IwAssert.Message(Core.IwAssert.Message(23658));

                }
            }
        }

        /// <summary>
        /// Reports a periodic layout. Each of the first degree+1 knot gaps must match, within
        /// 1e-12, the gap that lies gap positions later, and neither end may start with a repeated
        /// knot. Degree 0 never counts as periodic.
        /// </summary>
        public bool ValidateKnotVectorPer(int degree, double[] knotVector, int numKnots)
        {
            if (degree == 0)
            {
                return false;
            }
            // Offset between the start gaps and the gaps they are compared with. With 7 knots at
            // degree 2, gap is 3, so gap 0-1 is compared with 2-3, 1-2 with 3-4, and 2-3 with 4-5.
            // Uniform {0,...,6} passes; clamped {0,0,0,1,2,2,2} fails at once because knot 1
            // equals knot 0.
            int gap = knotVector.Length - 2 * degree;
            for (int iTqLoop = 0; iTqLoop <= degree; iTqLoop++)
            {
                double d = knotVector[iTqLoop + 1] - knotVector[iTqLoop];
                double d2 = knotVector[iTqLoop + gap] - knotVector[iTqLoop + gap - 1];
                double epsilon = Math.Abs(d - d2);
                if (epsilon > 1e-12)
                {
                    return false;
                }
                else if (knotVector[iTqLoop + 1] == knotVector[0])
                {
                    return false;
                }
                else if (knotVector[knotVector.Length - iTqLoop - 2] == knotVector[knotVector.Length - 1])
                {
                    return false;
                }

            }
            return true;
        }

      
        /// <summary>
        /// Collapses the full vector into distinct values and, when pKnotMultiplicities is not
        /// null, their counts. A knot within IwMath.IsZero of the current distinct value joins its
        /// run: {0,0,0,1,2,2,2} gives {0,1,2} and {3,1,3}. At least one knot is required.
        /// </summary>
        public void GetKnots(Core.IwTArray<double> rKnots, Core.IwTArray<int> pKnotMultiplicities)
        {
            double[] pKnots = m_knots;
            int count = NumberKnots;
            rKnots.ReSet();
            if (pKnotMultiplicities != null)
            {
                pKnotMultiplicities.ReSet();
            }
            rKnots.Add(pKnots[0]);
            int k = 1;
            if (pKnotMultiplicities != null)
            {
                pKnotMultiplicities.Add(1);
            }

            for (int i = 1; i < count; i++)
            {
                // Each knot is compared with the first value of the current run, not with the knot
                // just before it.
                if (Core.IwMath.IsZero(rKnots[k - 1] - pKnots[i]))
                {
                    if (pKnotMultiplicities != null)
                    {
                        pKnotMultiplicities[k - 1] = ++pKnotMultiplicities[k - 1];
                    }
                }
                else
                {
                    rKnots.Add(pKnots[i]);
                    k++;
                    if (pKnotMultiplicities != null)
                    {
                        pKnotMultiplicities.Add(1);
                    }

                }
            }
        }

        /// <summary>
        /// Distinct knot values minus one: clamped {0,0,0,1,2,2,2} has 3 distinct values and so 2
        /// spans. A temporary array is allocated on every call.
        /// </summary>
        public int GetNumberSpans()
        {
            Core.IwTArray<double> knots = new Core.IwTArray<double>();
            GetKnots(knots);
            return knots.Size - 1;

        }

        /// <summary>
        /// Same collapsing as the overload above, without multiplicities.
        /// </summary>
        public void GetKnots(Core.IwTArray<double> rKnots)
        {
            double[] pKnots = m_knots;
            int numKnots = NumberKnots;
            rKnots.SetDataSize(numKnots);
            rKnots.ReSet();
            // The comparison below reads the last distinct value back through this array, fetched
            // after rKnots is sized to the full knot count, so it must be the same storage that
            // Add fills.
            double[] knots = rKnots.DataArray;
            rKnots.Add(pKnots[0]);
            int index = 1;
            for (int i = 1; i < numKnots; i++)
            {
                if (!Core.IwMath.IsZero(knots[index - 1] - pKnots[i]))
                {
                    index++;
                    rKnots.Add(pKnots[i]);
                }
            }
        }

        /// <summary>
        /// Copies every knot, repeats included, into rKnots after sizing it to the knot count.
        /// </summary>
        public void GetFullKnots(Core.IwTArray<double> rKnots)
        {
            int num = NumberKnots;
            rKnots.SetDataSize(num);
            rKnots.ReSet();
            double[] knots = rKnots.DataArray;
            rKnots.Add(m_knots[0]);
            for (int i = 1; i < num; i++)
            {
                rKnots.Add(m_knots[i]);
            }
        }

        /// <summary>
        /// Moves param onto a nearby interior knot when it lies within snapTolerance; otherwise
        /// returns it unchanged. The span's left knot is tried only when the span lies past the
        /// degree, which skips the clamped start knots. The right knot wins only when it is
        /// strictly closer. Degree 3, {0,0,0,0,1,2,2,2,2}, param 0.9999, tolerance 1e-3: span 3
        /// skips the left test, the right knot 1 is 1e-4 away, and 1 is returned.
        /// </summary>
        public double SnapToInteriorKnots(double param, double snapTolerance)
        {
            double toReturn = param;
            int span = FindSpan(param);
            // Very large starting error, so when the left knot is not tried, the right-knot test
            // reduces to the tolerance check.
            double dErrorLeft = 1.7976931348623158e+307;
            if (span > m_degree)
            {
                dErrorLeft = Math.Abs(param - m_knots[span]);
                if (dErrorLeft < snapTolerance)
                {
                    toReturn = m_knots[span];
                }
            }
            if (span < NumberKnots - m_degree)
            {
                double dErrorRight = Math.Abs(param - m_knots[span + 1]);
                if (dErrorRight < snapTolerance && dErrorRight < dErrorLeft)
                {
                    toReturn = m_knots[span + 1];
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Returns the span from FindSpan and the interval bounded by the knots at span-1 and span.
        /// At span 0 both ends use the first knot, which gives a zero-length interval.
        /// </summary>
        public int FindSpanAndInterval(double param, out Core.IwExtent1d interval, bool fromLeft = true)
        {
            int span = FindSpan(param, fromLeft);
            int subtract = 1;
            if (span == 0)
            {
                subtract = 0;
            }
            interval = new Core.IwExtent1d(m_knots[span - subtract], m_knots[span]);
            return span;
        }

        /// <summary>
        /// Binary search for the knot span of param. With fromLeft the result satisfies knots[span]
        /// &lt;= param &lt; knots[span+1]; without it, knots[span] &lt; param &lt;= knots[span+1],
        /// so a param sitting on a knot gets the span to its left.
        /// </summary>
        public int FindSpan(double param, bool fromLeft = true)
        {
            // Remembers the previous midpoint. When the midpoint stops changing, the search has
            // stalled, as happens for a param outside the searched range, and the loop ends at the
            // nearest end span.
            int iTemp = -1;



            // Periodic vectors are searched over the whole array, including the knots that extend
            // past the domain; a param equal to the last knot returns the last index.
            if (m_isPeriodic)
            {
                int low1 = 0;
                int high1 = (m_knots.Length - 1);
                if (param == m_knots[high1])
                {
                    return (high1);
                }
                int mid1 = (low1 + high1) / 2;
                if (fromLeft)
                {
                    while ((param < m_knots[mid1]) || (param >= m_knots[mid1 + 1]))
                    {
                        if (param < m_knots[mid1])
                        {
                            high1 = mid1;
                        }
                        else
                        {
                            low1 = mid1;
                        }
                        mid1 = (low1 + high1) / 2;
                        if (mid1 == iTemp)
                        {//knot value was found
                            break;
                        }
                        iTemp = mid1;
                    }
                }
                else
                {
                    while ((param <= m_knots[mid1]) || (param > m_knots[mid1 + 1]))
                    {
                        if (param <= m_knots[mid1])
                        {
                            high1 = mid1;
                        }
                        else
                        {
                            low1 = mid1;
                        }
                        mid1 = (low1 + high1) / 2;
                        if (mid1 == iTemp)
                        {//knot value was found
                            break;
                        }
                        iTemp = mid1;
                    }
                }

                return mid1;
            }

            // Index of the last control point (knots minus degree minus 2); the knot after it is
            // where the clamped end run begins.
            int knotIndexForComparison = m_knots.Length - 1 - m_degree - 1;
            // A param at the end of the domain falls outside every half-open span, so it gets the
            // last nonempty span by stepping back over knots equal to param. For {0,0,0,1,2,2,2}
            // at degree 2, param 2 steps past index 4 and returns 3, the span [1,2]. The step-back
            // uses exact equality, so a param within 1e-12 of the end but not equal to it returns
            // the last control index.
            if (Math.Abs(param - m_knots[knotIndexForComparison + 1]) < 1e-12)
            {
                int k = 0;
                while (param == m_knots[knotIndexForComparison - k])
                {
                    k++;
                }
                return knotIndexForComparison - k;
            }
            // The non-periodic search covers spans from degree to the last control index. Same
            // vector, param 0.5: mid 3 has knot 1 above param, so high becomes 3 and mid 2, where
            // knots 0 and 1 bracket 0.5, and span 2 is returned. A param below the first knot
            // stalls at span degree; one above the last stalls at the last control index.
            int low = m_degree;
            int high = knotIndexForComparison + 1;
            int mid = (low + high) / 2;
            if (fromLeft)
            {
                while ((param < m_knots[mid]) || (param >= m_knots[mid + 1]))
                {
                    if (param < m_knots[mid])
                    {
                        high = mid;
                    }
                    else
                    {
                        low = mid;
                    }
                    mid = (low + high) / 2;
                    if (mid == iTemp)
                    {//knot value was found
                        break;
                    }
                    iTemp = mid;
                }
            }
            else
            {
                while ((param <= m_knots[mid]) || (param > m_knots[mid + 1]))
                {
                    if (param <= m_knots[mid])
                    {
                        high = mid;
                    }
                    else
                    {
                        low = mid;
                    }
                    mid = (low + high) / 2;
                    if (mid == iTemp)
                    {//knot value was found
                        break;
                    }
                    iTemp = mid;
                }
            }

            return mid;
        }

        /// <summary>
        /// Turns the span of param into the number of distinct knot intervals before it by walking
        /// the knots and jumping over each run of repeats. For {0,0,0,1,2,2,2} at degree 2, param
        /// 1.5 has span 3: index 0 is a triple knot and jumps to 2 with count 0, then index 3
        /// raises the count to 1 and matches, so 1 is returned.
        /// </summary>
        public int FindDistinctSpan(double param)
        {
            //find the real span based on multiplicity
            //find the distinct span that contains this param
            int multi = 0;
            int span = FindSpan(param, true);
            int distinctSpan = -1;
            int i = 0;
            while (i < (NumberKnots - (Degree + 1)))
            {
                double[] a = KnotVector;
                multi = FindKnotMult(a[i]);
                if (multi <= 1)
                {
                    distinctSpan++;
                }
                else if (multi > 1)
                {
                    // Jumps to the last copy of the repeated knot, so the run counts once and i
                    // lands on the index FindSpan gives for the interval that follows it.
                    i = i + multi - 1;
                    distinctSpan++;
                }
                if (i == span)
                {
                    return distinctSpan;
                }

                i++;
            }
            return distinctSpan;
        }

        /// <summary>
        /// Counts the knots exactly equal to param; returns 0 when param is not a knot.
        /// </summary>
        public int FindKnotMult(double param)
        {

            int mult = 0;
            foreach (double knot in this.KnotVector)
            {
                if (knot == param)
                {
                    mult++;
                }
            }
            return mult;

        }

        /// <summary>
        /// Counts the knots within dTolerance of param and reports the last one matched in
        /// rExistKnot. When none match, it returns 0 and rExistKnot keeps the large starting value.
        /// </summary>
        public int FindKnotMultWithTolerance(double param, double dTolerance,out double rExistKnot)
        {
            rExistKnot = 1.7976931348623158e+307;

            int mult = 0;
            foreach (double knot in this.KnotVector)
            {
                if (Math.Abs(knot - param) <= dTolerance)
                {
                    rExistKnot = knot;
                    mult++;
                }
            }
            return mult;
        }

        /// <summary>
        /// Sets knotIndex to the position of the last copy of the n-th distinct knot, counting from
        /// 0, with n = 0 mapped to index Degree. For {0,0,0,1,2,2,2} at degree 2 and n = 1, value
        /// changes are counted at indices 2 and 3, and the search stops at 3, whose knot is 1.
        /// </summary>
        public void FindNthDistinctKnot(int n, out int knotIndex)
        {
            if (n == 0)
            {
                knotIndex = Degree;
                return;
            }
            int distinctCount = 0;
            knotIndex = 0;
            int i = 0;
            while (i < (NumberKnots - Degree))
            {
                if (KnotVector[i] != KnotVector[i + 1])
                {
                    distinctCount++;
                }
                if (distinctCount == n + 1)
                {
                    knotIndex = i;
                    break;
                }
                i++;
            }
            // When fewer than n+1 value changes exist, the last index is returned.
            if (distinctCount <= n)
            {
                knotIndex = NumberKnots - 1;
            }

        }

        /// <summary>
        /// Shifts param by the last knot value only when its span is below Degree or above
        /// NumberKnots - Degree; any other param is returned unchanged.
        /// </summary>
        public double FindBetterParam(double param)
        {
            int span = FindSpan(param, true);
            double scale = KnotVector[NumberKnots - 1];
            if (span < Degree)
            {
                return KnotVector[span] - scale - param;
            }
            if (span > NumberKnots - Degree)
            {
                return param - (KnotVector[span] - scale);
            }
            return param;
        }

        /// <summary>
        /// Evaluates the basis at the stored degree.
        /// </summary>
        public void ComputeBasisFcns(double param, double[] basisFunctions, out int span)
        {
            ComputeBasisFunctionsAtDegree(param, m_degree, basisFunctions, out span);
        }

        /// <summary>
        /// Fills basisFunctions[0..degree] with the nonzero basis functions on the span of param,
        /// so the array needs degree+1 entries. It starts from the single degree-0 value 1 and
        /// raises the degree one step at a time in place. Degree 1, {0,0,1,1}, param 0.25: span 1,
        /// left 0.25 and right 0.75 give {0.75, 0.25}. The span always comes from FindSpan at the
        /// stored degree, even when another degree is asked for.
        /// </summary>
        public void ComputeBasisFunctionsAtDegree(double param, int degree, double[] basisFunctions, out int span)
        {
            // Sized MAX_NumberOrder + 1 because entries 1 through degree are used.
            if (aLeft == null)
                aLeft = new double[Internal.IwBasisConstants.MAX_NumberOrder + 1];

            if (aRight == null)
                aRight = new double[Internal.IwBasisConstants.MAX_NumberOrder + 1];

            double[] left = aLeft;
            double[] right = aRight;

            int spanOut = FindSpan(param);
            span = spanOut;
            basisFunctions[0] = 1.0;
            // Holds the last knot value, used as the shift when a periodic index wraps around an
            // end.
            double dFirstKnot = m_knots[(m_knots.Length - 1)];

            for (int j = 1; j <= degree; j++)
            {
                if (m_isPeriodic == true)
                {
                    // A left index before the start wraps to the end of the array, and that knot
                    // is shifted down by the last knot value.
                    if ((spanOut + 1 - j) < 0)
                    {
                        left[j] = param - (m_knots[(m_knots.Length + spanOut + 1 - j)] - dFirstKnot);
                    }
                    else
                    {
                        left[j] = param - (m_knots[spanOut + 1 - j]);
                    }

                    if ((spanOut + j) >= m_knots.Length)
                    {
                        // A right index past the end wraps to the start, offset by the last knot value.
                        right[j] = (m_knots[spanOut + j - m_knots.Length]) + dFirstKnot - (param);
                    }
                    else
                    {
                        if ((spanOut + j) < 0)
                        {
                            right[j] = (m_knots[(m_knots.Length + (spanOut + j))]) - dFirstKnot - (param);
                        }
                        else
                        {
                            right[j] = (m_knots[spanOut + j]) - (param);
                        }
                    }
                }
                else
                {
                    // Clamped case: plain distances from param to the knots left and right of the
                    // span.
                    left[j] = param - (m_knots[spanOut + 1 - j]);
                    right[j] = (m_knots[spanOut + j]) - param;
                }
                double saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    double right_r_plus1 = right[r + 1];
                    double left_j_r = left[(j - r)];
                    double temp = right_r_plus1 + left_j_r;
                    double basisFactor;
                    // The denominator is zero when the two knots bounding the term coincide; the
                    // term is then taken as 0 instead of dividing 0 by 0.
                    if (temp == 0.0)
                    {
                        basisFactor = 0.0;
                    }
                    else
                    {
                        basisFactor = basisFunctions[r] / temp;
                    }
                    // Each value splits into a right part kept at r and a left part carried in
                    // saved to r+1, so the functions still sum to 1.
                    basisFunctions[r] = saved + right_r_plus1 * basisFactor;
                    saved = left_j_r * basisFactor;
                }
                basisFunctions[j] = saved;
            }
        }

        /// <summary>
        /// Builds a (Degree+1)-square table of basis values for each degree from 0 to Degree at
        /// param, all on the span found at the stored degree; the value of function j at degree i
        /// goes to row j, column i.
        /// </summary>
        public double[][] ComputeAllBasisFcns(double param)
        {
            double[][] basis_funcs = new double[Degree + 1][];
            for (int i = 0; i <= Degree; i++)
            {
                basis_funcs[i] = new double[Degree + 1];
            }
            for (int i = 0; i <= Degree; i++)
            {
                //compute the basis functions for degree i
                double[] basis = new double[i + 1];
                int span;
                ComputeBasisFunctionsAtDegree(param, i, basis, out span);
                for (int j = 0; j <= i; j++)
                {
                    basis_funcs[j][i] = basis[j];
                }
                for (int j = i + 1; j <= Degree; j++)
                {
                    basis_funcs[i][j] = 0;
                }
            }
            return basis_funcs;
        }

        /// <summary>
        /// Computes basis values and their derivatives up to order nthDerivative on the span of
        /// param. Row k of basisDerivatives gets the k-th derivative of each of the degree+1
        /// nonzero functions, so it needs at least nthDerivative+1 rows and degree+1 columns. Knot
        /// indices are used directly, with no periodic wrap.
        /// </summary>
        public void ComputeBasisDerivatives(double param, bool fromLeft,
            int nthDerivative, out int span, double[,] basisDerivatives)
        {
            // These buffers hold MAX_NumberOrder entries and indices run up to degree, so degree
            // must stay below MAX_NumberOrder.
            if (An0 == null)
                An0 = new double[Internal.IwBasisConstants.MAX_NumberOrder];

            if (An1 == null)
                An1 = new double[Internal.IwBasisConstants.MAX_NumberOrder];

            if (a_aDers == null)
                a_aDers = new double[Internal.IwBasisConstants.MAX_NumberOrder, Internal.IwBasisConstants.MAX_NumberOrder];

            if (a_aCoefficients == null)
            {
                a_aCoefficients = new double[2][];
                a_aCoefficients[0] = new double[Internal.IwBasisConstants.MAX_NumberOrder];
                a_aCoefficients[1] = new double[Internal.IwBasisConstants.MAX_NumberOrder];
            }

            int spanOut = FindSpan(param, fromLeft);
            span = spanOut;
            int degree = m_degree;
            double[,] a_aNdu = a_aDers;
            a_aNdu[0, 0] = 1.0;

            double[] temp_Left = An0;
            double[] temp_Right = An1;
            // First pass: builds the basis values as ComputeBasisFunctionsAtDegree does but keeps
            // every intermediate degree. The values go in the upper triangle (column j holds
            // degree j), and each denominator is stored below the diagonal for the derivative
            // pass.
            for (int j = 1; j <= degree; j++)
            {
                temp_Left[j] = param - m_knots[(spanOut + 1 - j)];
                temp_Right[j] = m_knots[spanOut + j] - param;

                double temp_saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    double temp_rightPlusOne = temp_Right[r + 1];
                    double temp_leftLessOne = temp_Left[(j - r)];
                    double temp_denominator = temp_rightPlusOne + temp_leftLessOne;
                    a_aNdu[j, r] = temp_denominator;
                    double temp = a_aNdu[r, (j - 1)] / a_aNdu[j, r];
                    a_aNdu[r, j] = temp_saved + temp_rightPlusOne * temp;
                    temp_saved = temp_leftLessOne * temp;
                }
                a_aNdu[j, j] = temp_saved;
            }

            // Row 0 of the output holds the values at the full degree, taken from the last column
            // of the table.
            for (int j = 0; j <= degree; j++)
            {
                basisDerivatives[0, j] = a_aNdu[j, degree];
            }
            /* 
	    *   Compute the derivatives 
	    */
            double[][] a_aMatrices = a_aCoefficients;

            // For each function r, the derivative terms come from two coefficient rows used in
            // turn: s1 holds the previous order and s2 the one being built, and they swap after
            // each order.
            for (int r = 0; r <= degree; r++)
            {
                int s1 = 0;
                int s2 = 1;
                a_aMatrices[0][0] = 1.0;
                /* 
		*   Compute the nth derivative 
		*/
                for (int k = 1; k <= nthDerivative; k++)
                {
                    double temp_dVal = 0.0;
                    int temp_Integer = r - k;
                    int temp_Integer2 = degree - k;
                    // The r >= k and r <= degree - k tests drop terms whose functions fall outside
                    // the triangle; j1 and j2 limit the middle terms to valid table indices.
                    if (r >= k)
                    {
                        a_aMatrices[s2][0] = a_aMatrices[s1][0] / a_aNdu[temp_Integer2 + 1, temp_Integer];
                        temp_dVal = a_aMatrices[s2][0] * a_aNdu[temp_Integer, temp_Integer2];
                    }
                    int j1;
                    if (temp_Integer >= -1)
                    {
                        j1 = 1;
                    }
                    else
                    {
                        j1 = -temp_Integer;
                    }
                    int j2;
                    if ((r - 1) <= temp_Integer2)
                    {
                        j2 = k - 1;
                    }
                    else
                    {
                        j2 = degree - r;
                    }
                    for (int j = j1; j <= j2; j++)
                    {
                        a_aMatrices[s2][j] = (a_aMatrices[s1][j] - a_aMatrices[s1][(j - 1)]) / a_aNdu[temp_Integer2 + 1, temp_Integer + j];
                        temp_dVal += a_aMatrices[s2][j] * a_aNdu[temp_Integer + j, temp_Integer2];
                    }
                    if (r <= temp_Integer2)
                    {
                        a_aMatrices[s2][k] = -a_aMatrices[s1][k - 1] / a_aNdu[temp_Integer2 + 1, r];
                        temp_dVal = temp_dVal + a_aMatrices[s2][k] * a_aNdu[r, temp_Integer2];
                    }
                    basisDerivatives[k, r] = temp_dVal;
                    int temp_Integer3 = s1;
                    s1 = s2;
                    s2 = temp_Integer3;
                }
            }
            // Scales row k by degree!/(degree-k)!: at degree 3, first derivatives are multiplied
            // by 3 and second derivatives by 6. For k above degree the factor includes degree -
            // degree = 0, so those rows become zero.
            int temp_multiplier = degree;
            for (int k = 1; k <= nthDerivative; k++)
            {
                for (int j = 0; j <= degree; j++)
                {
                    basisDerivatives[k, j] = basisDerivatives[k, j] * (temp_multiplier);
                }
                temp_multiplier = temp_multiplier * (degree - k);
            }
        }

        /// <summary>
        /// Same computation as the overload above, using jagged arrays for the table and the
        /// output.
        /// </summary>
        public void ComputeBasisDerivatives(double param, bool fromLeft,
            int nthDerivative, double[][] basisDerivatives, out int span)
        {
            if (An0 == null)
                An0 = new double[Internal.IwBasisConstants.MAX_NumberOrder];

            if (An1 == null)
                An1 = new double[Internal.IwBasisConstants.MAX_NumberOrder];

            if (a_aNduRows == null)
            {
                a_aNduRows = new double[Internal.IwBasisConstants.MAX_NumberOrder][];
                for (int i = 0; i < Internal.IwBasisConstants.MAX_NumberOrder; i++)
                {
                    a_aNduRows[i] = new double[Internal.IwBasisConstants.MAX_NumberOrder];
                }
            }

            if (a_aCoefficients == null)
            {
                a_aCoefficients = new double[2][];
                a_aCoefficients[0] = new double[Internal.IwBasisConstants.MAX_NumberOrder];
                a_aCoefficients[1] = new double[Internal.IwBasisConstants.MAX_NumberOrder];
            }

            int spanOut = FindSpan(param, fromLeft);
            span = spanOut;
            int degree = m_degree;
            double[][] a_aNdu = a_aNduRows;
            a_aNdu[0][0] = 1.0;

            double[] temp_Left = An0;
            double[] temp_Right = An1;
            for (int j = 1; j <= degree; j++)
            {
                // Unlike the other overload, knot indices are clamped to the array bounds, so
                // spans near either end read the first or last knot instead of an index past the
                // array.
                int temp_small = spanOut + 1 - j;
                int temp_big = spanOut + j;
                if (temp_small < 0)
                {
                    temp_small = 0;
                }

                if (temp_big >(m_knots.Length - 1))
                {
                    temp_big = m_knots.Length - 1;
                }
                

                temp_Left[j] = param - m_knots[temp_small];
                temp_Right[j] = m_knots[temp_big] - param;

                double temp_saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    double temp_rightPlusOne = temp_Right[r + 1];
                    double temp_leftLessOne = temp_Left[(j - r)];
                    double temp_denominator = temp_rightPlusOne + temp_leftLessOne;
                    a_aNdu[j][r] = temp_denominator;
                    double temp = a_aNdu[r][(j - 1)] / a_aNdu[j][r];
                    a_aNdu[r][j] = temp_saved + temp_rightPlusOne * temp;
                    temp_saved = temp_leftLessOne * temp;
                }
                a_aNdu[j][j] = temp_saved;
            }

            for (int j = 0; j <= degree; j++)
            {
                basisDerivatives[0][j] = a_aNdu[j][degree];
            }
            /* 
	    *   Compute the derivatives 
	    */
            double[][] a_a2Matrices = a_aCoefficients;

            for (int r = 0; r <= degree; r++)
            {
                int s1 = 0;
                int s2 = 1;
                a_a2Matrices[0][0] = 1.0;
                /* 
		*   Compute the nth derivative 
		*/
                for (int k = 1; k <= nthDerivative; k++)
                {
                    double temp_dVal = 0.0;
                    int temp_Integer = r - k;
                    int temp_Integer2 = degree - k;
                    if (r >= k)
                    {
                        a_a2Matrices[s2][0] = a_a2Matrices[s1][0] / a_aNdu[temp_Integer2 + 1][temp_Integer];
                        temp_dVal = a_a2Matrices[s2][0] * a_aNdu[temp_Integer][temp_Integer2];
                    }
                    int j1;
                    if (temp_Integer >= -1)
                    {
                        j1 = 1;
                    }
                    else
                    {
                        j1 = -temp_Integer;
                    }
                    int j2;
                    if ((r - 1) <= temp_Integer2)
                    {
                        j2 = k - 1;
                    }
                    else
                    {
                        j2 = degree - r;
                    }
                    for (int j = j1; j <= j2; j++)
                    {
                        a_a2Matrices[s2][j] = (a_a2Matrices[s1][j] - a_a2Matrices[s1][(j - 1)]) / a_aNdu[temp_Integer2 + 1][temp_Integer + j];
                        temp_dVal += a_a2Matrices[s2][j] * a_aNdu[temp_Integer + j][temp_Integer2];
                    }
                    if (r <= temp_Integer2)
                    {
                        a_a2Matrices[s2][k] = -a_a2Matrices[s1][k - 1] / a_aNdu[temp_Integer2 + 1][r];
                        temp_dVal = temp_dVal + a_a2Matrices[s2][k] * a_aNdu[r][temp_Integer2];
                    }
                    basisDerivatives[k][r] = temp_dVal;
                    int temp_Integer3 = s1;
                    s1 = s2;
                    s2 = temp_Integer3;
                }
            }
            int temp_multiplier = degree;
            for (int k = 1; k <= nthDerivative; k++)
            {
                for (int j = 0; j <= degree; j++)
                {
                    basisDerivatives[k][j] *= temp_multiplier;
                }
                temp_multiplier *= (degree - k);
            }
        }

        /// <summary>
        /// Evaluates one basis function, number index at the stored degree. It sets up its degree-0
        /// pieces over the degree+1 knot intervals it covers and raises them in place. Degree 1,
        /// {0,0,1,1}, index 0, param 0.25: P starts as {0,1} and rises to 0.75.
        /// </summary>
        public double ComputeOneBasisFcn(double param, int index)
        {
            double temp1;
            double temp2;
            double[] P = new double[Degree + 1];
            // The first function at the first knot and the last function at the last knot are
            // returned as 1 directly; the last one would otherwise fail the half-open support test
            // below.
            if ((index == 0) && (param == KnotVector[0])
                || (index == KnotVector.GetLength(0) - m_degree - 2)
                    && (param == KnotVector[KnotVector.GetLength(0) - 1]))
            {
                return 1.0;
            }

            // Zero outside the support [knots[index], knots[index+degree+1]).
            if ((param < KnotVector[index]) || (param >= KnotVector[index + m_degree + 1]))
            {
                return (0);
            }
            for (int j = 0; j <= Degree; j++)
            {
                if ((param >= KnotVector[index + j]) && (param < KnotVector[index + j + 1]))
                {
                    P[j] = 1.0;
                }
                else
                {
                    P[j] = 0.0;
                }
            }
            for (int k = 1; k <= Degree; k++)
            {
                // The zero checks skip division by zero-length intervals from repeated knots; the
                // term is 0 there.
                if (P[0] == 0.0)
                {
                    temp1 = 0.0;
                }
                else
                {
                    temp1 = (param - KnotVector[index]) * P[0] /
                         (KnotVector[index + k] - KnotVector[index]);
                }
                for (int j = 0; j < Degree - k + 1; j++)
                {
                    double savU1 = KnotVector[index + j + 1];
                    double savU2 = KnotVector[index + j + k + 1];
                    if (P[j + 1] == 0.0)
                    {
                        P[j] = temp1;
                        temp1 = 0.0;
                    }
                    else
                    {
                        temp2 = P[j + 1] / (savU2 - savU1);
                        P[j] = temp1 + (savU2 - param) * temp2;
                        temp1 = (param - savU1) * temp2;
                    }
                }

            }

            return P[0];
        }

        /// <summary>
        /// Returns the value and the derivatives up to order Degree of basis function index at
        /// param, with entry k holding the k-th derivative. Table P keeps every intermediate degree
        /// (column k for degree k), and derivative order k differences column Degree-k k times.
        /// Unlike ComputeOneBasisFcn there is no end special case, so a param at the last knot
        /// gives all zeros.
        /// </summary>
        public double[] ComputeOneBasisDer(double param, int index)
        {
            double[] dersBasisFcn = new double[Degree + 1];
            double temp1, temp2;
            double[][] P = new double[Degree + 1][];
            for (int i = 0; i <= Degree; i++)
            {
                P[i] = new double[Degree + 1];
            }
            double[] temp = new double[Degree + 1];
            if ((param < KnotVector[index]) || (param >= KnotVector[index + Degree + 1]))
            {
                for (int i = 0; i <= Degree; i++)
                {
                    dersBasisFcn[i] = 0;
                }
                return dersBasisFcn;
            }

            for (int j = 0; j <= Degree; j++)
            {
                if ((param >= KnotVector[index + j]) && (param < KnotVector[index + j + 1]))
                {
                    P[j][0] = 1.0;
                }
                else
                {
                    P[j][0] = 0.0;
                }
            }

            for (int k = 1; k <= Degree; k++)
            {
                if (P[0][k - 1] == 0.0)
                {
                    temp1 = 0.0;
                }
                else
                {
                    temp1 = (param - KnotVector[index]) * P[0][k - 1] /
                        (KnotVector[index + k] - KnotVector[index]);
                }


                for (int j = 0; j < Degree - k + 1; j++)
                {
                    double savU1 = KnotVector[index + j + 1];
                    double savU2 = KnotVector[index + j + k + 1];
                    if (P[j + 1][k - 1] == 0.0)
                    {
                        P[j][k] = temp1;
                        temp1 = 0.0;
                    }
                    else
                    {
                        temp2 = P[j + 1][k - 1] / (savU2 - savU1);
                        P[j][k] = temp1 + (savU2 - param) * temp2;
                        temp1 = (param - savU1) * temp2;
                    }
                }
            }

            // Entry 0 is the basis value itself, the top of the last column.
            dersBasisFcn[0] = P[0][Degree];
            for (int k = 1; k <= Degree; k++)
            {
                for (int j = 0; j <= k; j++)
                {
                    temp[j] = P[j][Degree - k];
                }

                for (int jj = 1; jj <= k; jj++)
                {
                    if (temp[0] == 0.0)
                    {
                        temp1 = 0.0;
                    }
                    else
                    {
                        temp1 = temp[0] / (KnotVector[index + Degree - k + jj]
                            - KnotVector[index]);
                    }
                    for (int j = 0; j < k - jj + 1; j++)
                    {
                        double savU1 = KnotVector[index + j + 1];
                        double savU2 = KnotVector[index + j + Degree + jj + 1 - k];
                        if (temp[j + 1] == 0.0)
                        {
                            // Each differencing pass multiplies by the degree reached at that
                            // pass, Degree-k+jj, which builds up the factorial factor of the
                            // derivative.
                            temp[j] = (Degree - k + jj) * temp1;
                            temp1 = 0.0;
                        }
                        else
                        {
                            temp2 = temp[j + 1] / (savU2 - savU1);
                            temp[j] = (Degree - k + jj) * (temp1 - temp2);
                            temp1 = temp2;
                        }
                    }
                }

                dersBasisFcn[k] = temp[0];
            }
            return dersBasisFcn;

        }

        /// <summary>
        /// Reflects the knots about the last knot: entry i is twice the last knot minus the knot i
        /// places from the end. {0,0,1,3,3} becomes {3,3,5,6,6}, a nondecreasing vector that
        /// continues past the end of the original.
        /// </summary>
        public void MirrorKnots(out double[] extendedKnots)
        {
            extendedKnots = new double[NumberKnots];
            double scale = KnotVector[NumberKnots - 1];
            for (int i = 0; i < NumberKnots; i++)
            {
                extendedKnots[i] = 2.0 * scale - KnotVector[NumberKnots - i - 1];
            }
        }

        /// <summary>
        /// Appends one line per distinct knot with its running number, value and multiplicity,
        /// using the format string looked up through IwAssert.Message. A value within IwMath.IsZero
        /// of the run's first knot counts as a repeat.
        /// </summary>
        public void OutputKnot(StringBuilder output)
        {
            double oldKnot = KnotVector[0]; // prev knot value
            int iMult = 1;              // multiplicity of knot
            int iKnot = 0;              // Knot Number
            int numberKnots = NumberKnots;
            // Runs one step past the last knot so the final run is written. For {0,0,1} it writes
            // knot 0 with value 0 and multiplicity 2, then knot 1 with value 1 and multiplicity 1.
            for (int knotIndex = 1; knotIndex < (numberKnots + 1); knotIndex++)
            {
                double newKnot = 0.0;
                if (knotIndex < numberKnots)     // look for new knot value
                {
                    newKnot = KnotVector[knotIndex];
                    if (Core.IwMath.IsZero(newKnot - oldKnot))
                    {
                        iMult++;        // same knotValue, bump multi
                        continue;
                    }
                }

                output.AppendFormat(Core.IwAssert.Message(23810), iKnot, oldKnot, iMult);
                output.AppendLine();
                iMult = 1;
                iKnot++;
                oldKnot = newKnot;      // new knotValue
            }

        }
        #endregion
    }
}
