/*
 * Reworks a NURBS curve's knot vector and homogeneous control points to split it at a knot,
 * extract its Bézier pieces, reverse it, raise or lower its degree, rescale its parameter range,
 * or apply a rigid placement with optional scaling. Most of these methods take a snapshot of the
 * homogeneous control points, build new knots and points in local arrays, and only at the end
 * assign KnotVector and call SetFromHomogeneous, so the curve is not touched while the new data is
 * being built. To bring several curves onto one knot vector, the static SetSameKnots raises each
 * curve to the highest degree among them and rescales their domains onto a master curve's
 * interval. It then merges their distinct knots into one base list with MergeKnots and inserts
 * that list into each curve through RefineKnotVector. The chord-knot helpers at the end turn point
 * sequences into normalized parameter values that start at 0.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    public partial class IwNurbsCurve : IDisposable
    {
        #region Internal Methods

        ///<summary>
        /// Add a node in a Nurbs curve. The resulting curve has the same shape and parametrizations.
        ///</summary>
        ///<param name="knot">parameter of the new knot to be inserted.</param>
        ///<param name="newCurve">The A copy of the bspline curve, but the knot vector and control points are
        /// different after inserting the knot into the knot vector, applying the de Boor algorithm to the control points'.</para>
        ///</returns>
        ///<Exceptions>
        ///<exception cref="T:IwSolidsSharp.Shared.IwKnotException">Knot exceptions.</exception>
        ///</Exceptions>
        internal void InsertKnot(double knot, out IwNurbsCurve newCurve)
        {
            // The out parameter is cleared first, so the early-exit branch below still hands back
            // a defined value.
            newCurve = null;

            // The snapshot is taken before the overload on the next lines inserts the knot, and
            // the slicing further down reads from this array.
            IwVector4d[] cp = GetHomogeneousControlPoints();

            // Counts the insertions that bring the knot up to multiplicity Degree. For example, at
            // degree 3 a knot already present once needs 2 more.
            int multiplicity = Degree - FindKnotMultiplicity(knot);

            InsertKnot(knot, multiplicity);

            // k is the index just past the span that contains the now fully inserted knot, and it
            // marks where the knot vector is cut.
            int k = FindSpan(knot, true) + 1;

            // Splitting at the end of the domain leaves nothing to the right, so an empty default
            // curve is returned and this curve keeps the inserted knot.
            if (knot == KnotVector[NumberKnots - 1])
            {
                newCurve = new IwNurbsCurve();
                return;
            }

            // The left piece keeps knots 0..k, and the right piece gets the knots from k-Degree to
            // the end plus one extra leading copy.
            int newKVLenght = k + 1;
            int newLenght = NumberKnots - k + 1 + Degree;

            double[] newKV = new double[newKVLenght];
            double[] newKV2;

            for (int i = 0; i <= k; i++)
            {
                newKV[i] = KnotVector[i];
            }
            // The final left knot is overwritten with its predecessor, so the left vector ends
            // with a repeated copy of KnotVector[k-1].
            newKV[newKVLenght - 1] = newKV[newKVLenght - 2];

            // Entries k-Degree..NumberKnots-1 land at indices 1..newLenght-1, which leaves slot 0
            // to be filled by duplication below.
            newKV2 = new double[newLenght];

            for (int i = k - Degree; i < NumberKnots; i++)
            {
                newKV2[i - k + Degree + 1] = KnotVector[i];
            }

            // Repeats the first copied knot so that the right vector opens with an extra copy of
            // its start value.
            newKV2[0] = newKV2[1];

            // Both control-point arrays contain cp[last], which makes the two pieces meet at the
            // same point.
            int last = cp.Length - (NumberKnots - k);

            IwVector4d[] cp1 = new IwVector4d[last + 1]; //if k is large then overlap

            for (int i = 0; i <= last; i++)
            {
                cp1[i] = cp[i];
            }

            IwVector4d[] cp2 = new IwVector4d[cp.Length - last];

            for (int i = last; i <= cp.Length - 1; i++)
            {
                cp2[i - last] = cp[i];
            }

            // The right piece is built before this instance is overwritten, because both halves
            // are taken from the same local snapshot.
            newCurve = new IwNurbsCurve(Degree, newKV2, cp2);

            // The knot vector is assigned before the control points, so SetFromHomogeneous sees
            // the left piece's knots.
            KnotVector = newKV;

            SetFromHomogeneous(cp1);            
        }

        /// <summary>
        /// Decompose a Nurbs curve into individual segments.
        /// </summary>
        /// <param name="segments">IwTArray of curve segments in the form of an IwTArray of beziers.</param>
        internal void DecomposeCurve(ref IwVector4d[][] segments)
        {
            // Fills segments[s][i] (segment-major) with the homogeneous Bézier points of each
            // span. The caller must allocate one row per span, each row holding Degree+1 entries.
            // Each break is raised to multiplicity Degree by repeated convex blending in place,
            // using ratios taken from the knot vector.
            IwVector4d[] cp = GetHomogeneousControlPoints();

            int lastIndex = NumberKnots - 1;
            int leftIndex = Degree;
            int rightIndex = Degree + 1;
            int segIndex = 0;
            double[] alpha;

            // Segment 0 starts with the first Degree+1 original control points. Knot insertion
            // then refines them in place.
            for (int i = 0; i <= Degree; i++) // Store the first curve
                segments[segIndex][i] = cp[i];

            // alpha holds up to Degree blending ratios, which are recomputed for each break.
            alpha = new double[Degree];

            // Knot vector [] looks like this:
            // [0 1 2 3 4 ... n n+1 ... n+m].
            // ---------   ---------------
            //   degree       interior

            while (rightIndex < lastIndex) // While there are interior knots
            {
                int i = rightIndex;

                // Update knots
                foreach (double kv in KnotVector)
                    if (kv == KnotVector[i])
                        rightIndex++;
                // The foreach counts every entry in the whole knot vector equal to KnotVector[i],
                // and the decrement turns that count into the index of the last entry of the run.
                rightIndex--;

                // Multiplicity is the length of the run of equal knots at this break. A break
                // already at multiplicity Degree needs no insertion.
                int multiplicity = rightIndex - i + 1;
                if (multiplicity < Degree) // If multiplicity is smaller then degree
                {
                    // Each ratio is (ub - ua) / (KnotVector[leftIndex+j] - ua), where ua and ub
                    // are the span's start and end knots. For example, knots [0,0,0,1,2,2,2] at
                    // degree 2 give alpha[0] = 1/2 at the break 1.
                    double alphaNumerator = KnotVector[rightIndex] - KnotVector[leftIndex];
                    for (int j = Degree; j > multiplicity; j--)
                        alpha[j - multiplicity - 1] = alphaNumerator / (KnotVector[leftIndex + j] - KnotVector[leftIndex]);

                    // Update control points
                    int target = Degree - multiplicity;
                    // Each pass inserts the break once and updates points from the top index down,
                    // so that every blend reads neighbours that have not yet been changed.
                    for (int k = 1; k <= target; k++)
                    {
                        int alphaIndex = target - k;
                        int l = multiplicity + k;
                        for (int j = Degree; j >= l; j--)
                        {
                            double a = alpha[j - l];
                            segments[segIndex][j] = a * segments[segIndex][j] + (1.0 - a) * segments[segIndex][j - 1];
                        }

                        // After each pass the top point of the current segment is also point
                        // alphaIndex of the next segment, so it is copied there unless this is the
                        // last break.
                        if (rightIndex < lastIndex)
                            segments[segIndex + 1][alphaIndex] = segments[segIndex][Degree];
                    }
                }

                segIndex++;

                // Setup for next pass through loop
                if (rightIndex < lastIndex)
                {
                    // The points that insertion did not produce for the next segment, indices
                    // Degree-multiplicity..Degree, come straight from the original control
                    // polygon.
                    int j = Degree - multiplicity;
                    while (j <= Degree)
                    {
                        // Control points for the next segment
                        segments[segIndex][j] = cp[rightIndex - Degree + j];
                        j++;
                    }
                    // The next span starts where this break ends, and rightIndex moves to the
                    // first knot after the run.
                    leftIndex = rightIndex;
                    rightIndex++;
                }
            }
        }

        /// <summary>
        /// Decompose a Nurbs curve into individual segments.
        /// </summary>
        /// <param name="segments">IwTArray of curve segments in the form of an IwTArray of beziers.</param>
        internal void DecomposeCurve2(ref IwVector4d[][] segments)
        {
            // Does the same Bézier extraction as DecomposeCurve, but stores points as
            // segments[i][s], one row per control-point index and one column per span.
            // DecomposeSegments allocates that layout.
            IwVector4d[] cp = GetHomogeneousControlPoints();

            int lastIndex = NumberKnots - 1;
            int leftIndex = Degree;
            int rightIndex = Degree + 1;
            int segIndex = 0;

            // Fills column 0 with the first Degree+1 original control points.
            for (int i = 0; i <= Degree; i++) // Store the first curve
                segments[i][segIndex] = cp[i];

            double[] alpha = new double[Degree];

            // Knot vector [] looks like this:
            // [0 1 2 3 4 ... n n+1 ... n+m].
            // ---------   ---------------
            //   degree       interior

            while (rightIndex < lastIndex) // While there are interior knots
            {
                int i = rightIndex;

                // Update knots
                int next = i + 1;
                // Counts only the run that starts at i, stopping at the first larger knot. For
                // example, with knots [0,0,0,0,1,2,2,3,3,3,3] and i at the first 2, rightIndex
                // ends one step further and the multiplicity is 2.
                while (next < NumberKnots)
                {
                    if ( KnotVector[next] == KnotVector[i] )
                        rightIndex++;
                    else if ( KnotVector[next] > KnotVector[i] )
                        break;
                    next++;
                }
                
                // Traced for degree 2 with knots [0,0,0,1,2,2,2], the single break 1 produces
                // columns 0 and 1. The final run of 2s has multiplicity 3, so the loop ends with
                // no insertion.
                int multiplicity = rightIndex - i + 1;
                if (multiplicity < Degree) // If multiplicity is smaller then degree
                {
                    double alphaNumerator = KnotVector[rightIndex] - KnotVector[leftIndex];
                    for (int j = Degree; j > multiplicity; j--)
                        alpha[j - multiplicity - 1] = alphaNumerator / (KnotVector[leftIndex + j] - KnotVector[leftIndex]);

                    // Update control points
                    int target = Degree - multiplicity;
                    for (int k = 1; k <= target; k++)
                    {
                        int alphaIndex = target - k;
                        int l = multiplicity + k;
                        for (int j = Degree; j >= l; j--)
                        {
                            double a = alpha[j - l];
                            segments[j][segIndex] = a * segments[j][segIndex] + (1.0 - a) * segments[j - 1][segIndex];
                        }

                        if (rightIndex < lastIndex)
                            segments[alphaIndex][segIndex + 1] = segments[Degree][segIndex];
                    }
                }

                // segIndex counts the spans filled so far.
                segIndex++;

                // Setup for next pass through loop
                if (rightIndex < lastIndex)
                {
                    int j = Degree - multiplicity;
                    while (j <= Degree)
                    {
                        // Control points for the next segment
                        segments[j][segIndex] = cp[rightIndex - Degree + j];
                        j++;
                    }
                    leftIndex = rightIndex;
                    rightIndex++;
                }
            }
        }

        /// <summary>
        /// Fills mKnots with the distinct knot values of the curve's domain, the segment breaks.
        /// </summary>
        internal void GetMMKnots(IwTArray<double> mKnots)
        {
            // Reads the knot array directly from the basis object, and skips Degree entries at
            // each end to cover only the parameter domain.
            double[] knots = m_basis.m_knots;
            // For degree 2 with knots [0,0,0,1,2,2,2], indices 2..4 are visited and yield [0,1,2].
            for (int i = Degree; i < knots.Length - Degree; i++)
            {
                // The method appends without clearing the list, and it filters repeats only
                // against the last stored value. The result is distinct only when the list starts
                // empty and the knots are non-decreasing, because the comparison is exact.
                if (mKnots.Size == 0 || knots[i] != mKnots[mKnots.Size - 1])
                    mKnots.Add(knots[i]);
            }
        }

        /// <summary>
        /// Decompose the curve into individual segments in one set of control points
        /// </summary>
        /// <returns>A one dimensional array of segments representing the bspline curve</returns>
        internal IwVector4d[][] DecomposeSegments()
        {
            // The distinct breaks give both the span count and each span's parameter limits, which
            // are used to reparameterize below.
            IwTArray<double> mKnotArray = new IwTArray<double>();
            GetMMKnots(mKnotArray);

            // size distinct breaks bound size-1 spans. A periodic curve gets one extra column.
            int size = mKnotArray.Size;
            IwVector4d[][] segments = new IwVector4d[Degree + 1][];

            // Every row holds one control-point index across all spans, which is the layout
            // DecomposeCurve2 writes.
            if (IsPeriodic)
            {
                for (int i = 0; i < Degree + 1; i++)
                    segments[i] = new IwVector4d[size];
            }
            else
            {
                for (int i = 0; i < Degree + 1; i++)
                    segments[i] = new IwVector4d[size - 1];
            }
            DecomposeCurve2(ref segments);

            // The Bernstein matrix and the product that follows are computed in IwMatrix. The
            // product is indexed as ansSegments[m][i], with i running over spans.
            IwMatrix.ComputeBernsteinMatrix(Degree, out double[][] bernstein);
            IwVector4d[][] ansSegments = IwMatrix.MatrixMultiplyTranspose(bernstein, segments);

            int[][] pascalsTrianglePositive = IwMatrix.GetPascalsTrianglePositive(Degree);
            // For each span [a,b], u = 1/(b-a) and v = -a/(b-a) define t = u·x + v, which maps a
            // to 0 and b to 1. For example, the span [1,3] gives u = 0.5 and v = -0.5.
            for (int i=0; i<ansSegments[0].Length; i++ ) // loop through bezier segments
            {
                double u = 1.0 / (mKnotArray[i + 1] - mKnotArray[i]);
                double v = -mKnotArray[i] / (mKnotArray[i + 1] - mKnotArray[i]);

                double[][] vector = new double[Degree + 1][];
                
                for (int l = 0; l <= Degree; l++) // loop through segment control points
                {
                    vector[l] = new double[Degree + 1];
                    for (int j = l; j <= Degree; j++) // loop through bernstein coefficients
                    {
                        // Entry [l][j] is the triangle entry [j][l] times u^l·v^(j-l). With
                        // binomial entries, these are the x^l terms of expanding (u·x + v)^j.
                        // Entries with j < l keep their default value of zero.
                        vector[l][j] = pascalsTrianglePositive[j][l] * Math.Pow(u, l) *Math.Pow(v, j - l);
                    }
                }

                // Column i is rewritten in place. Row l only uses rows m ≥ l, which have not been
                // overwritten yet. Earlier rows are multiplied by zero.
                for (int l = 0; l < vector.Length; l++) // loop thru segments
                {
                    IwVector4d sum = new IwVector4d(0.0, 0.0, 0.0, 0.0);
                    for (int m = 0; m < vector[0].Length; m++) // loop through bernstein coefficients
                    {
                        sum = sum + vector[l][m] * ansSegments[m][i];
                    }
                    ansSegments[l][i] = sum;
                }                
            }
            // The result of IwMatrix's single-argument product on the reworked columns is returned
            // unchanged.
            IwVector4d[][] tempValue = IwMatrix.MatrixMultiplyTranspose(ansSegments);
            return tempValue;
        }

        /// <summary>
        /// Reverse a Nurbs curve.
        /// </summary>
        internal void ReverseCurve()
        {
            // Reversing keeps the same parameter interval but runs it backwards, and the knots and
            // points are written back together at the end.
            IwVector4d[] controlPoints = GetHomogeneousControlPoints();

            double[] newKnots = new double[NumberKnots];
            double firstKnot = KnotVector[0];
            double lastKnot = KnotVector[NumberKnots - 1];
            // Each knot u maps to first + last - u, placed in mirrored position. For example,
            // [0,0,1,3,3] becomes [0,0,2,3,3].
            for (int i = 0; i < NumberKnots; i++)
                newKnots[NumberKnots - 1 - i] = firstKnot + lastKnot - KnotVector[i];
            KnotVector = newKnots;

            // The array is sized from ControlPoints but filled from the homogeneous snapshot, so
            // each weight travels with its point.
            IwVector4d[] newControlPoints = new IwVector4d[ControlPoints.Length];
            for (int i = 0; i < ControlPoints.Length; i++)
                newControlPoints[ControlPoints.Length - 1 - i] = controlPoints[i];

            SetFromHomogeneous(newControlPoints);
        }

        /// <summary>
        /// Degree raise a Nurbs curve.
        /// </summary>
        /// <param name="t">magnitude to raise the curve t > 0</param>
        internal void RaiseCurveDegree(int t)
        {
            // Raises the degree by t using a per-span method. Each span is extracted as a Bézier
            // segment with knot insertion, elevated with precomputed coefficients, and then the
            // extra copies of the previous break are removed before the points are appended. The
            // curve is only updated after the loop.
            IwVector4d[] controlPoints = GetHomogeneousControlPoints();

            // A non-positive t leaves the curve unchanged.
            if (t <= 0)
                return;
            
            // bi[i][j] is the weight of old Bézier point j in elevated point i. Its size is
            // (Degree+t+1) × (Degree+1).
            double[][] bi = new double[Degree + t + 1][];
            for (int i = 0; i < (Degree + t + 1); i++)
                bi[i] = new double[Degree + 1];

            IwVector4d[] tCtrlPoints = new IwVector4d[Degree + 1]; //These are the control points for the entire Bezier curve
            IwVector4d[] nCtrlPoints = new IwVector4d[Degree + t + 1];
            IwVector4d[] PsLeft = new IwVector4d[Degree - 1]; //Control points to "hold" while knot removing or inserting
            double[] c_alphas = new double[Degree - 1];

            IwTArray<double> nKnots = new IwTArray<double>();

            int n = NumberKnots - 1;
            int myp = Degree + t;
            int myph2 = myp / 2;
            // The end points of the elevated Bézier equal the original end points, so their
            // coefficients are 1.
            bi[0][0] = bi[myp][Degree] = 1.0;

            // The first half is bi[i][j] = C(Degree,j)·C(t,i-j)/C(Degree+t,i). For example, Degree
            // 2 and t 1 give bi[1] = [1/3, 2/3].
            for (int i = 1; i <= myph2; i++)
            {
                double inv = 1.0 / IwMath.Binomial(myp, i);
                int mpi = Math.Min(Degree, i);
                for (int j = Math.Max(0, i - t); j <= mpi; j++)
                    bi[i][j] = inv * IwMath.Binomial(Degree, j) * IwMath.Binomial(t, i - j);
            }
            // The second half mirrors the first, with bi[i][j] = bi[myp-i][Degree-j]. With Degree
            // 2 and t 1, this gives bi[2][1] = 2/3 and bi[2][2] = 1/3.
            for (int i = myph2 + 1; i <= myp - 1; i++)
            {
                int mpi = Math.Min(Degree, i);
                for (int j = Math.Max(0, i - t); j <= mpi; j++)
                    bi[i][j] = bi[myp - i][Degree - j];
            }
            // kind is the next write position in nKnots, and cind counts the points in
            // baseCtrlPoint. Removing knots for later spans depends on both.
            int mh = myp;
            int kind = myp + 1;
            int cr = -1;
            int rLeft = Degree;
            int rRight = Degree + 1;
            int cind = 1;

            double ua = KnotVector[0];

            IwTArray<IwVector4d> baseCtrlPoint = new IwTArray<IwVector4d>(); //Takes the place of Qw

            baseCtrlPoint.Add(controlPoints[0]);
            // The new curve starts clamped, with myp+1 copies of the first knot.
            for (int i = 0; i <= myp; i++)
                nKnots.Add(ua);

            for (int i = 0; i <= Degree; i++)
                tCtrlPoints[i] = controlPoints[i];

            // Each pass handles the span that ends at the next distinct break ub.
            while (rRight < n)
            {
                int i1 = rRight;
                while (rRight < n && rRight < KnotVector.Length - 1 && KnotVector[rRight] == KnotVector[rRight + 1]) rRight++;

                // mult is the length of the run of equal knots ending at rRight.
                int mult = rRight - i1 + 1;
                mh = mh + mult + t;
                double ub = KnotVector[rRight];

                // oldr is the number of insertions made at the previous break, and cr is the
                // number needed at this one. Both start negative so that the first span does no
                // removal.
                int oldr = cr;
                cr = Degree - mult;
                int lbz;
                // lbz and rbz bound which elevated points are kept. Points near a shared break are
                // either replaced during removal or belong to the neighbouring span.
                if (oldr > 0)
                    lbz = (oldr + 2) / 2;
                else
                    lbz = 1;

                int rbz;
                if (cr > 0)
                    rbz = myp - ((cr + 1) / 2);
                else
                    rbz = myp;

                // Knot insertion extracts this span as a Bézier segment, as in DecomposeCurve. The
                // top point after each pass is saved in PsLeft to start the next span.
                if (cr > 0)
                {
                    double numer = ub - ua;
                    for (int k = Degree; k > mult; k--)
                        c_alphas[k - mult - 1] = numer / (KnotVector[rLeft + k] - ua);

                    for (int ii = 1; ii <= cr; ii++)
                    {
                        int alpha_loc = cr - ii;
                        int index = mult + ii;
                        for (int j = Degree; j >= index; j--)
                            tCtrlPoints[j] = c_alphas[j - index] * tCtrlPoints[j] + (1.0 - c_alphas[j - index]) * tCtrlPoints[j - 1];
                        PsLeft[alpha_loc] = tCtrlPoints[Degree];
                    }
                }

                // The elevated points are linear combinations of the span's Bézier points,
                // weighted by bi.
                for (int i = lbz; i <= myp; i++) //First control point of all beziers
                {
                    nCtrlPoints[i] = new IwVector4d(0.0, 0.0, 0.0, 0.0);
                    int mpi = Math.Min(Degree, i);
                    for (int j = Math.Max(0, i - t); j <= mpi; j++)
                        nCtrlPoints[i] = nCtrlPoints[i] + bi[i][j] * tCtrlPoints[j];
                }

                // This removes the extra copies of the previous break ua. alf blends points
                // already stored in baseCtrlPoint, while gam and bet blend points of the current
                // elevated segment, working inward from both sides.
                if (oldr > 1) //KnotRemoval 
                {
                    int first = kind - 2;
                    int last = kind;
                    double den = ub - ua;
                    double bet = (ub - nKnots[kind - 1]) / den;

                    for (int tr = 1; tr < oldr; tr++)
                    {
                        int i = first;
                        int j = last;
                        int kj = j - kind + 1;
                        while (j - i > tr)
                        {
                            if (i < cind)
                            {
                                double alf = (ub - nKnots[i]) / (ua - nKnots[i]);
                                baseCtrlPoint.SetAt(i, alf * baseCtrlPoint[i] + (1.0 - alf) * baseCtrlPoint[i - 1]);
                            }
                            if (j >= lbz)
                            {
                                if (j - tr <= kind - myp + oldr)
                                {
                                    double gam = (ub - nKnots[j - tr]) / den;
                                    nCtrlPoints[kj] = gam * nCtrlPoints[kj] + (1.0 - gam) * nCtrlPoints[kj + 1];
                                }
                                else
                                    nCtrlPoints[kj] = bet * nCtrlPoints[kj] + (1.0 - bet) * nCtrlPoints[kj + 1];
                            }
                            i++;
                            j--;
                            kj--;
                        }
                        first--;
                        last++;
                    }
                }
                // Every break after the first gets myp-oldr copies, which equals its old
                // multiplicity plus t. For example, a single knot raised by 1 ends up doubled.
                if (rLeft != Degree)
                {
                    for (int j = 0; j < myp - oldr; j++)
                    {
                        nKnots.Add(ua);
                        kind++;
                    }
                }

                // Appends the kept elevated points lbz..rbz to the result.
                for (int j = lbz; j <= rbz; j++) // Load the control points
                {
                    baseCtrlPoint.Add(nCtrlPoints[j]);
                    cind++;
                }
                // The next span starts with the cr points held in PsLeft, and the rest come from
                // the original polygon.
                if (rRight < n) // set up for next pass through loop
                {
                    int j2;
                    for (j2 = 0; j2 < cr; j2++)
                        tCtrlPoints[j2] = PsLeft[j2];
                    for (j2 = cr; 0 <= j2 && j2 <= Degree; j2++)
                        tCtrlPoints[j2] = controlPoints[rRight - Degree + j2];
                    rLeft = rRight;
                    rRight++;
                    ua = ub;
                }
                else 
                {
                    // After the last span, myp+1 copies of the end knot clamp the curve.
                    for (int j = 0; j <= myp; j++)
                        nKnots.Add(ub);
                }
            }
            // Degree, knots and points are updated together here, at the end, after all new data
            // is built.
            Degree += t;

            double[] tempVal = new double[nKnots.Size];
            for(int i=0; i<=nKnots.Size-1; i++)
                tempVal[i] = nKnots[i];

            KnotVector = tempVal;

            IwVector4d[] temp = new IwVector4d[baseCtrlPoint.Size];
            for (int i = 0; i <= baseCtrlPoint.Size - 1; i++)
                temp[i] = baseCtrlPoint[i];
            SetFromHomogeneous(temp);
        }

        /// <summary>
		/// Reduce the degree of a Nurbs curve
		/// </summary>
        internal int ReduceCurveDegree(double tol)
        {
            // Lowers the degree by one, span by span, and accumulates an error bound for each knot
            // index. It returns 1 as soon as a bound exceeds tol. Degree, KnotVector and the
            // control points are assigned only on the success path, which returns 0.
            IwVector4d[] curveCP = GetHomogeneousControlPoints();

            int curveDegree = Degree - 1;
            int kind = curveDegree + 1;
            int ind = -1;
            int rfirst = Degree;
            int rlast = Degree + 1;
            int cind = 1;
            // m is the original knot count (points + Degree + 1). tempValsN collects the new
            // knots, and tempVals collects the error sums for each knot index.
            int m = curveCP.Length + Degree + 1;
            IwVector4d[] newContPoints = new IwVector4d[curveCP.Length];
            IwVector4d[] RightPoint = new IwVector4d[Degree + 1];
            IwVector4d[] LeftPoint = new IwVector4d[Degree - 1]; //Control Points to "hold" while knot removing or inserting
            IwVector4d[] newCP = new IwVector4d[Degree];
            double[] alfa = new double[Degree - 1];
            double[] tempValsN = new double[NumberKnots];
            double[] tempVals = new double[m];
            newContPoints[0] = curveCP[0];

            for(int ii=0; ii<=curveDegree; ii++)
                tempValsN[ii] = KnotVector[0];
            for (int i = 0; i <= Degree; i++)
                RightPoint[i] = curveCP[i];
            for (int i = 0; i < m; i++)
                tempVals[i] = 0;
            // Each pass extracts one span as a Bézier segment in RightPoint, using the same
            // insertion step as DecomposeCurve.
            while (rlast < m) //While there are interior knots
            {
                int i = rlast;
                while (rlast < m - 1 && KnotVector[rlast] == KnotVector[rlast + 1])
                    rlast++;

                int mult = rlast - i + 1;
                int oldr = ind;
                ind = Degree - mult;
                int lbz;
                if (oldr > 0)
                    lbz = (oldr + 2) / 2;
                else
                    lbz = 1;
                if (ind > 0)
                {
                    double numer = KnotVector[rlast] - KnotVector[rfirst];
                    for (int k = Degree; k > mult; k--)
                        alfa[k - mult - 1] = numer / (KnotVector[rfirst + k] - KnotVector[rfirst]);
                    for (int j = 1; j <= ind; j++)
                    {
                        int alfaind = ind - j;
                        int k = mult + j;
                        for (int l = Degree; l >= k; l--)
                            RightPoint[l] = alfa[l - k] * RightPoint[l] + (1.0 - alfa[l - k]) * RightPoint[l - 1];
                        LeftPoint[alfaind] = RightPoint[Degree];
                    }
                }
                // bakePIMethod writes the degree-reduced Bézier segment into newCP and reports how
                // far it deviates. That deviation is charged to the span's starting knot.
                double err = 0;
                bakePIMethod(RightPoint, ref newCP, ref err, Degree);
                tempVals[rfirst] = tempVals[rfirst] + err;
                // The method exits before any assignment to the curve, so the curve keeps its
                // original degree, knots and points.
                if (tempVals[rfirst] > tol)
                    return 1;
                // Removes the extra copies of the previous break by solving inward. newContPoints
                // is solved from the left with tValueA, and newCP from the right with tValueB.
                if (oldr > 0)
                {
                    int last = kind;
                    int first = kind;
                    int QQ;
                    for (QQ = 0; QQ < oldr; QQ++)
                    {
                        i = last;
                        int j = first;
                        int kk = j - kind;
                        while (j - i > QQ)
                        {
                            double tValueA = (KnotVector[rfirst] - tempValsN[i - 1]) / (KnotVector[rlast] - tempValsN[i - 1]);
                            double tValueB = (KnotVector[rfirst] - tempValsN[j - QQ - 1]) / (KnotVector[rlast] - tempValsN[j - QQ - 1]);
                            newContPoints[i - 1] = (newContPoints[i - 1] - (1.0 - tValueA) * newContPoints[i - 2]) / tValueA;
                            newCP[kk] = (newCP[kk] - tValueB * newCP[kk + 1]) / (1.0 - tValueB);
                            i++;
                            j--;
                            kk--;
                        }
                        double solverValue;

						// Where the two sides meet, a dot product of the meeting points becomes
						// the error added for this removal step.
						if ((j - i) < QQ)
						{ 
                            solverValue = IwVector4d.Dot(newContPoints[i - 2], newCP[kk + 1]);
						}
                        else
                        {
                            double alpha = (KnotVector[rfirst] - tempValsN[i - 1]) / (KnotVector[rlast] - tempValsN[i - 1]);
                            IwVector4d temp = alpha * newCP[kk + 1] + (1.0 - alpha) * newContPoints[i - 2];
                            solverValue = IwVector4d.Dot(newContPoints[i - 1], temp);
                        }
                        // The error is charged to every knot index from first2-last2 up to rfirst,
                        // and any sum above tol aborts the reduction.
                        int first2 = rfirst + oldr - QQ;
                        int last2 = (2 * Degree - QQ + 1) / 2;
						for (int jj = first2- last2; jj <= rfirst; jj++)
						{ 
							tempVals[jj] = tempVals[jj] + solverValue;
							if (tempVals[jj] > tol)
								return 1;
						}
                        last--;
                        first++;
                    }
                    // The next points overwrite the result from the position left by removal.
                    cind = i - 1;
                }
                // Every break after the first is stored curveDegree-oldr times in the new knot
                // vector.
                if (rfirst != Degree)
                {
                    for (int j = 0; j < curveDegree - oldr; j++)
                    {
                        tempValsN[kind] = KnotVector[rfirst];
                        kind++;
                    }
                }

                // Appends the reduced Bézier points from lbz through the top index.
                for (int j = lbz; j <= curveDegree; j++)
                {
                    newContPoints[cind] = newCP[j];
                    cind++;
                }
                // Sets up the next span from the held LeftPoint values and the original polygon,
                // as in RaiseCurveDegree.
                if (rlast < m)
                {
                    for (int j = 0; j < ind; j++)
                        RightPoint[j] = LeftPoint[j];
                    for (int j = ind; 0 <= j && j <= Degree; j++)
                    {
                        RightPoint[j] = curveCP[rlast - Degree + j];
                    }
                    rfirst = rlast;
                    rlast++;
                }
                // Once the knots are exhausted, the end knot is repeated curveDegree+1 times to
                // clamp the reduced curve.
                if (rlast >= m)
                {
                    for (int j = 0; j <= curveDegree; j++)
                        tempValsN[kind + j] = KnotVector[rlast - 1];
                }
            }
            // The knot array is trimmed to the written length. The point count then follows as
            // knots - degree - 1.
            Degree--;
            tempVals = new double[kind + curveDegree + 1];
            for (int i = 0; i < kind + curveDegree + 1; i++)
                tempVals[i] = tempValsN[i];
            KnotVector = tempVals;

            IwVector4d[] tempholding = new IwVector4d[NumberKnots - Degree - 1];
            for (int i = 0; i < (NumberKnots - Degree - 1); i++)
                tempholding[i] = newContPoints[i];
            SetFromHomogeneous(tempholding);
            return 0;
        }

        private void bakePIMethod(IwVector4d[] Pw, ref IwVector4d[] Uw, ref double maxError, int n)
        {
            // Reduces a Bézier segment Pw of degree Degree to Uw of degree Degree-1. A forward
            // recurrence starts from Pw[0] and a backward recurrence starts from Pw[Degree]. bi[i]
            // = i/Degree, so Degree 3 gives [0, 1/3, 2/3, 1].
            int mid = (Degree - 1) / 2;
            double[] bi = new double[Degree + 1];
            for (int i = 0; i <= Degree; i++)
                bi[i] = i / (double)Degree;

            if (Degree % 2 == 0)
            {
                Uw[0] = Pw[0];
                for (int i = 1; i <= mid; i++)
                    Uw[i] = (Pw[i] - bi[i] * Uw[i - 1]) / (1 - bi[i]);
                Uw[Degree - 1] = Pw[Degree];
                for (int i = Degree - 2; i >= (mid + 1); i--)
                    Uw[i] = (Pw[i + 1] - (1 - bi[i + 1]) * Uw[i + 1]) / bi[i + 1];
                // For even degree the two recurrences do not overlap, and the error is the
                // Length() of Pw[mid+1] minus the average of the neighbouring reduced points. For
                // degree 2, this is P1 - (P0+P2)/2.
                maxError = (Pw[mid + 1] - 0.5 * (Uw[mid] + Uw[mid + 1])).Length();
            }
            else if (Degree % 2 == 1)
            {
                Uw[0] = Pw[0];
                for (int i = 1; i <= mid; i++)
                    Uw[i] = (Pw[i] - bi[i] * Uw[i - 1]) / (1 - bi[i]);

                Uw[Degree - 1] = Pw[Degree];
                for (int i = Degree - 2; i >= (mid + 1); i--)
                    Uw[i] = (Pw[i + 1] - (1 - bi[i + 1]) * Uw[i + 1]) / bi[i + 1];

                // For odd degree both recurrences give an estimate for index mid, and the average
                // of the two is stored. For degree 3 this is the average of (P1 - P0/3)/(2/3) and
                // (P2 - P3/3)/(2/3).
                Uw[mid] = (0.5) * ((Pw[mid] - bi[mid] * Uw[mid - 1]) / (1 - bi[mid]) + (Pw[mid + 1] - (1 - bi[mid + 1]) * Uw[mid + 1]) / bi[mid + 1]);
                // The odd-degree error is the Length() of the gap between those two estimates.
                maxError = ((Pw[mid] - bi[mid] * Uw[mid - 1]) / (1 - bi[mid]) - (Pw[mid + 1] - (1 - bi[mid + 1]) * Uw[mid + 1]) / bi[mid + 1]).Length();
            }
        }

        ///<summary>
        /// Scale a Nurbs curve. That is we 
        /// scale the knot vector (in place)
        /// to winthin a certain range
        ///</summary>
        internal void ScaleKnotVector(IwExtent1d Ext)
        {
            // Checks that Ext.Min ≤ Ext.Max and throws otherwise. The static overload below does
            // not make this check.
            if (Ext.Max < Ext.Min)
                throw new Exception(IwMessages.GetMessage(ExceptionCode.IW_ME_INCONSISTENTDATA));

            double a = Ext.Min;
            double b = Ext.Max;

            double c = KnotVector[0];
            double newScaleVal = KnotVector[NumberKnots - 1];

            // Maps the first knot to Ext.Min and the last knot to Ext.Max. For example, knots 0..2
            // onto [10,20] give d = 5 and e = 10, so 1 becomes 15. Equal end knots divide by zero,
            // which yields infinity or NaN rather than an exception.
            double d = (a - b) / (c - newScaleVal);
            double e = a - d * c;

            // The array is modified in place, so any other holder of the same array reference sees
            // the change.
            for (int i = 0; i < NumberKnots; i++)
                KnotVector[i] = d * KnotVector[i] + e;
        }

        ///<summary>
        /// Scale an array of knot vectors.
        /// That is we scale the knot vector (in place) to
        /// winthin a certain range
        ///</summary>
        internal static void ScaleKnotVector(double[] knots, int count, IwExtent1d Ext)
        {
            // Applies the same affine map to the first count entries, with the roles of d and e
            // swapped, and makes no Min/Max check.
            double a = Ext.Min;
            double b = Ext.Max;
            double c = knots[0];
            double newScaleValue = knots[count - 1];
            double e = (a - b) / (c - newScaleValue);
            double d = a - e * c;

            for (int i = 0; i < count; i++)
                knots[i] = e * knots[i] + d;
        }

        ///<summary>
        /// Scale a Nurbs curve. That is we 
        /// scale the knot vector (in place)
        /// to winthin a certain range
        ///</summary>
        internal void ScaleCurveDomain(IwExtent1d Ext)
        {
            // Rescales in place using the static overload, so it skips the Ext.Max < Ext.Min
            // check.
            ScaleKnotVector(KnotVector, NumberKnots, Ext);
        }

        ///<summary>
        /// Merge new knots into base knots. 
        ///</summary>
        ///<param name="baseKnots">The base knot vector.</param>
        ///<param name="baseKnotMult">The base knot multiplicities.</param>
        ///<param name="newKnots">The input knot vector.</param>
        ///<param name="newKnotMult">The input knot multiplicities.</param>
        ///<param name="knotTolerance">Curves knot tolerance.</param>
        protected static void MergeKnots(IwTArray<double> baseKnots,
                                         IwTArray<int> baseKnotMult,
                                         IwTArray<double> newKnots,
                                         IwTArray<int> newKnotMult,
                                         double knotTolerance)
        {

            // interval carries over between new knots, so later knots resume the scan where the
            // last match was found. This expects newKnots in ascending order.
            int interval = 0;
            for (int i = 0; i < newKnots.Size; i++)
            {
                double knot0 = newKnots[i];
                int mult = newKnotMult[i];
                int j;
                // Only pairs of adjacent base knots are scanned. New knots below the first base
                // knot or past the last are not added.
                for (j = interval; j < baseKnots.Size - 1; j++)
                {
                    double knot1 = baseKnots[j];
                    double knot2 = knot1;
                    if (knot0 < knot1)
                        break;

                    if (j < baseKnots.Size - 1)
                        knot2 = baseKnots[j + 1];

                    int mult1 = baseKnotMult[j];

                    // A match within tolerance raises the stored multiplicity to the larger of the
                    // two values.
                    if (IwMath.AreSame(knot1, knot0, knotTolerance))
                    {
                        interval = j;

                        if (mult <= mult1)
                            break;

                        baseKnotMult[j] = mult;
                        break;
                    }
                    else if (!IwMath.AreSame(knot2, knot0, knotTolerance) && knot0 > knot1 && knot0 < knot2)
                    {
                        // A knot strictly inside a base interval, and not equal to its upper end,
                        // is inserted after j. A knot that equals the upper end is matched on the
                        // next j instead.
                        baseKnots.InsertAt(j + 1, knot0);
                        baseKnotMult.InsertAt(j + 1, mult);
                        interval = j;
                        break;
                    }
                }
            }
        }

        ///<summary>
        /// Refine knot vector to have knots in KnotVectorArray.
        ///</summary>
        protected void RefineKnotVector(IwTArray<double> newKnots,
                                        IwTArray<int> newKnotMultiplicities,
                                        double knotTolerance)
        {
            // Inserts each requested knot into this curve until it reaches the requested
            // multiplicity. Knots already at or above that multiplicity are left alone.
            IwTArray<double> baseKnots = new IwTArray<double>();
            IwTArray<int> baseKnotMult = new IwTArray<int>();
            
            for (int i = 0; i < newKnots.Size; i++)
            {
                double knot0 = newKnots[i];
                int target = newKnotMultiplicities[i];

                // The knots are read again for each requested knot, because every insertion
                // changes the curve's knot list.
                GetKnots(baseKnots, baseKnotMult);

                for (int j = 0; j < baseKnots.Size; j++)
                {
                    double knot1 = baseKnots[j];
                    double knot2 = knot1;

                    if (j < baseKnots.Size - 1)
                        knot2 = baseKnots[j + 1];

                    int mult = baseKnotMult[j];

                    if (IwMath.AreSame(knot0, knot1, knotTolerance))
                    {
                        if (target <= mult)
                            break;

                        // An existing knot only gets the missing copies. For example, a target of
                        // 3 against a present multiplicity of 1 inserts 2.
                        InsertKnot(knot0, target - mult);
                        break;
                    }
                    else if (!(knot0 < knot1) && knot0 > knot1)
                    {
                        if (!IwMath.AreSame(knot0, knot2, knotTolerance) && knot0 < knot2)
                        {
                            // A knot strictly between two existing distinct knots is inserted with
                            // the full target multiplicity.
                            InsertKnot(knot0, target);
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        ///<summary>
        /// Find the location in a list of curves
        /// closet to the given parameter.
        ///</summary>
        ///<param name="curves">The array of curves to search through.</param>
        ///<param name="param">The parameter to look for.</param>
        ///<param name="index">The index for the curve found.</param>
        ///<param name="curve">A pointer to the curve at that location.</param>
        private static void FindClosestDomain(IwTArray<IwNurbsCurve> curves, double param, out IwNurbsCurve curve, out int index)
        {
            // Returns the first curve whose domain contains param, not the nearest one. If none
            // does, curve stays null and index gets the sentinel 99999999.
            curve = null;
            index = 99999999;
            for (int i = 0; i < curves.Size; i++)
            {
                IwNurbsCurve candidate = curves[i];
                if (!candidate.IsOutsideDomain(param))
                {
                    curve = candidate;
                    index = i;
                    break;
                }
            }
        }

        ///<summary>
        /// Set the knot points to the same knot spacing.
        ///</summary>
        ///<param name="curves">IwTArray of curves.</param>
        ///<param name="mergingTol">The amount of difference permitted for a knot.</param>
        ///<param name="indicesToRemove">The array containing duplicates.</param>
        private static void SetSameKnots(IwTArray<IwNurbsCurve> curves, double mergingTol, IwTArray<int> indicesToRemove)
        {
            // Clears the output, then lists every curve whose domain does not contain the value
            // mergingTol, which is treated as a parameter.
            indicesToRemove.ReSet();
            for (int i = 0; i < curves.Size; i++)
            {
                IwNurbsCurve curve = curves[i];
                int n = curve.NumberControlPoints;
                if (curve.IsOutsideDomain(mergingTol))
                    indicesToRemove.Add(i);
            }
        }
        ///<summary>
        /// Set the knot points to the same knot spacing.
        ///</summary>
        ///<param name="curves">IwTArray of curves.</param>
        ///<param name="mergingTol">The amount of difference permitted for a knot.</param>
        internal static void SetSameKnots(IwTArray<IwNurbsCurve> curves, double mergingTol)
        {
            // Remove Duplicates
            IwTArray<int> indicesToRemove = new IwTArray<int>();
            // Curves whose domain excludes the parameter 0.000001 are excluded from rescaling,
            // merging and refinement below.
            SetSameKnots(curves, 0.000001, indicesToRemove);
            System.Collections.Generic.HashSet<int> indices = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < indicesToRemove.Size; i++)
            {
                indices.Add(indicesToRemove[i]);     
            }

            // Lifting
            int degree = 0;
            // Every curve, including excluded ones, is raised to the highest degree in the list.
            foreach (IwNurbsCurve curve in curves)
            {
                if (curve.Degree > degree)
                    degree = curve.Degree;
            }

            foreach (IwNurbsCurve curve in curves)
            {
                int degreeIncrement = degree - curve.Degree;
                if (degreeIncrement > 0)
                    curve.RaiseCurveDegree(degreeIncrement);
            }

            // Scale
            IwNurbsCurve masterCurve = null;
            int masterCurveIndex = 0;
            // The master is the first curve whose domain contains 0.000001, falling back to curve
            // 0. The other curves' domains are mapped onto the master's NaturalInterval.
            FindClosestDomain(curves, 0.000001, out masterCurve, out masterCurveIndex);

            if (masterCurve == null)
            {
                masterCurve = curves[0];
                masterCurveIndex = 0;
            }

            IwExtent1d domain = masterCurve.NaturalInterval;
            // The rescaling and merging loops start at index 1, so curve 0 is only handled there
            // when another curve is the master.
            for(int i = 1; i < curves.Size; i++)
            {
                if (i != masterCurveIndex)
                {
                    if (!indices.Contains(i))
                        curves[i].ScaleKnotVector(domain);
                }
            }

            IwTArray<double> baseKnots = new IwTArray<double>();
            IwTArray<double> newKnots = new IwTArray<double>();
            IwTArray<int> baseKnotMult = new IwTArray<int>();
            IwTArray<int> newKnotMultiplicities = new IwTArray<int>();

            // The master's distinct knots and multiplicities form the base list, and every other
            // included curve's knots are merged into it.
            masterCurve.GetKnots(baseKnots, baseKnotMult);
            
            for (int i = 1; i < curves.Size; i++)
            {
                if (i != masterCurveIndex)
                {
                    if (!indices.Contains(i))
                    {
                        curves[i].GetKnots(newKnots, newKnotMultiplicities);
                        MergeKnots(baseKnots, baseKnotMult, newKnots, newKnotMultiplicities, mergingTol);
                    }
                }
            }
            // Every included curve, the master among them, is then refined to the merged list so
            // that all of them share the same knots.
            for (int i=0; i<curves.Size; i++)
            {
                if (!indices.Contains(i))
                    curves[i].RefineKnotVector(baseKnots,baseKnotMult,mergingTol);
            }
        }

        ///<summary>
        /// Set the knot spacing of this curve the same as another.
        ///</summary>
        ///<param name="curve">The IwNurbsCurve, if TRUE the curve is lifted to the same degree.</param>
        internal void SetSameKnots(ref IwNurbsCurve curve)
        {
            // Both this curve and the argument are changed in place, with a much tighter merging
            // tolerance. The reference itself is not reassigned.
            IwTArray<IwNurbsCurve> curves = new IwTArray<IwNurbsCurve>() { this , curve};
            SetSameKnots(curves, 0.000000000001);
        }

        ///<summary>
        /// Transforms the curve with the supplied transformation.
        ///</summary>
        ///<param name="trans">The Axis 2 Placement defining the transform.</param>
        ///<param name="scale">The non-uniform scale to apply before the transformation, if desired</param>
        ///<returns>None, this is an in place operation.</returns>
        internal void Transform(IwAxis2Placement trans, IwVector3d? scale)
        {
            // With no scale, the unit vector is used. A scale with any component whose magnitude
            // is below 1e-12 throws before any point is changed.
            IwVector3d scaleVec = new IwVector3d(1, 1, 1);
            if (scale != null)
            {
                scaleVec = scale.GetValueOrDefault();
                if ((Math.Abs(scaleVec.x) < 1e-12) ||
                    (Math.Abs(scaleVec.y) < 1e-12) ||
                    (Math.Abs(scaleVec.z) < 1e-12))
                {
                    throw new Exception(IwMessages.GetMessage(ExceptionCode.IW_ME_INVDIST));
                }

            }
            int n = NumberControlPoints;
            for (int i = 0; i < n; i++)
            {
                // Each point is taken in Euclidean form, scaled component-wise, then placed by
                // trans. It is reweighted only when weights exist. The knots are not touched.
                IwVector3d pt = GetEuclideanPoint(i);
                if(scale != null)
                {
                    pt.x *= scaleVec.x;
                    pt.y *= scaleVec.y;
                    pt.z *= scaleVec.z;
                }
                pt = trans.TransformPoint(pt);
                if(m_weights != null)
                    pt *= m_weights[i];
                m_controlPoints[i] = pt;
            }
        }

        ///<summary>
        /// Set the chord knots for a set of Control Points
        ///</summary>
        ///<param name="vectors">The Control Points</param>
        ///<param name="knots">The set of knots</param>
        private static void SetChordKnots(IwVector3d[] vectors, ref double[] knots)
        {
            // Parameters run from 0 to 1, with each step proportional to the length of one polygon
            // leg. For example, (0,0,0), (3,0,0), (3,4,0) give [0, 3/7, 1]. knots must hold at
            // least vectors.Length entries.
            knots[0] = 0;
            knots[vectors.Length - 1] = 1;
            double d = 0;
            for (int i = 1; i < vectors.Length; i++)
            {
                d += IwVector3d.Distance(vectors[i], vectors[i - 1]);
            }
            // The last entry keeps the exact 1 because this loop stops before it. Zero total
            // length makes the interior values NaN.
            for (int i = 1; i < vectors.Length - 1; i++)
            {
                knots[i] = knots[i - 1] + vectors[i].DistanceBetween(vectors[i - 1]) / d;
            }
        }
        ///<summary>
        /// Set the sqrt chord knots for a set of Control Points
        ///</summary>
        ///<param name="vectors">The Control Points</param>
        ///<param name="knots">The set of knots</param>
        private static void SetSqrtChordKnots(IwVector3d[] vectors, ref double[] knots)
        {
            // Uses square roots of the leg lengths. For example, legs 1 and 4 give d = 3 and knots
            // [0, 1/3, 1].
            knots[0] = 0;
            knots[vectors.Length - 1] = 1;
            double d = 0;
            for (int i = 1; i < vectors.Length; i++)
            {
                d += Math.Sqrt(IwVector3d.Distance(vectors[i], vectors[i - 1]));
            }
            // This loop also rewrites the last entry with the running sum, so the preset 1 is
            // replaced by the computed value.
            for (int i = 1; i < vectors.Length; i++)
            {
                knots[i] = knots[i - 1] + Math.Sqrt(vectors[i].DistanceBetween(vectors[i - 1])) / d;
            }
        }

        ///<summary>
        /// Set the sqrt chord knots for a set of Control Points
        ///</summary>
        ///<param name="vectors">The Control Points</param>
        ///<param name="knots">The set of knots</param>
        private static void SetSqrtChordKnots(IwTArray<IwVector3d> vectors, ref double[] knots)
        {
            // Same square-root spacing as the array overload, reading from an IwTArray.
            knots[0] = 0;
            knots[vectors.Size - 1] = 1;
            double d = 0;
            for (int i = 1; i < vectors.Size; i++)
            {
                d += Math.Sqrt(IwVector3d.Distance(vectors[i], vectors[i - 1]));
            }
            for (int i = 1; i < vectors.Size; i++)
            {
                knots[i] = knots[i - 1] + Math.Sqrt(vectors[i].DistanceBetween(vectors[i - 1])) / d;
            }
        }

        ///<summary>
        /// Set the chord knots for a set of Control Points
        ///</summary>
        ///<param name="vectors">The set of control points</param>
        ///<param name="knots">The set of knots</param>
        internal static void SetChordKnots(IwVector4d[] vectors, ref double[] knots)
        {
            // The ref parameter allows a correctly sized array to replace one of the wrong length.
            if (knots.Length != vectors.Length)
                knots = new double[vectors.Length];

            knots[0] = 0;
            knots[vectors.Length - 1] = 1;
            double d = 0;

            // Steps use IwMath.Sqrt of the distances between consecutive 4D points, so the spacing
            // follows square roots of those distances. The last entry is overwritten by the
            // running sum.
            for (int i = 1; i < vectors.Length; i++)
            {
                d += IwMath.Sqrt(vectors[i].DistanceBetween(vectors[i - 1]));
            }
            for (int i = 1; i < vectors.Length; i++)
            {
                knots[i] = knots[i - 1] + IwMath.Sqrt(vectors[i].DistanceBetween(vectors[i - 1])) / d;
            }
        }
        #endregion
    }
}
