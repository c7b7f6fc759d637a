/*
 * Edits a NURBS surface along one parametric direction: it removes knots in V, raises or lowers
 * degree, splits, trims, reparameterizes, and matches two surfaces so they share degree, range and
 * knots. Split, Trim and Reparameterize first insert a parameter until its multiplicity equals the
 * degree, then copy a contiguous slice of knots and control rows or columns into new arrays.
 * Degree changes go through iso-curves: each row or column is extracted as a curve, changed, and
 * its homogeneous points are reassembled into the grid, transposed for U. MakeCompatible chains
 * RaiseDegree, Reparameterize and InsertKnot on both surfaces, and these operations mutate the
 * surface in place.
 */
using System;
using A;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>Rational or Non-rational NURBS surface.</summary>
    public partial class IwNurbsSurface
    {
        /// <summary>Remove as many interior knots in the V direction as possible within the specified tolerance.</summary>
        /// <returns>The number of knots removed.</returns>
        internal int RemoveKnotsV(double tolerance)
        {
            // Homogeneous points keep the removal arithmetic linear for rational surfaces; the
            // outer index is the U row and the inner index is the V column.
            IwVector4d[][] points = GetHomogeneousControlPoints();
            int degree = DegreeV;
            // alphas holds one coefficient per solved point of a single removal attempt, indexed
            // from 1 relative to first; 2*degree+1 slots cover the widest window one knot can
            // affect.
            double[] alphas = new double[2 * degree + 1];
            int lastU = NumUCtrlPts - 1;
            int lastV = NumVCtrlPts - 1;
            // temp holds, for each U row, the points solved in the current attempt; slot 0 and
            // slot offset are the fixed neighbours just outside the window.
            IwVector4d[][] temp = new IwVector4d[lastU + 1][];
            // result refers to the same arrays as points, so accepted removals overwrite the input
            // grid in place and later attempts read the updated values.
            IwVector4d[][] result = points;

            for (int row = 0; row < lastU + 1; row++)
            {
                temp[row] = new IwVector4d[2 * degree + 1];
            }

            int order = degree + 1;
            double[] knots = KnotVectorV;
            // Interior knots sit at indices order through NumVKnots-1-order; for example, degree 2
            // with 8 knots gives lastInterior 7-3 = 4, so the interior knots are at indices 3 and
            // 4.
            int lastInterior = (NumVKnots - 1) - order;
            if (lastInterior < order)
            {
                // With no interior knot there is nothing to remove, and the surface is left
                // untouched.
                return 0;
            }

            double lastKnot = knots[lastInterior];
            int totalRemoved = 0;
            // Starts at the first interior knot and moves span to its last copy, so span-degree is
            // its multiplicity; with knots [0,0,0,1,1,2,2,2] and degree 2, span reaches 4 and mult
            // is 2.
            double knot = knots[order];
            int span = order;
            while (knot == knots[span + 1])
            {
                span++;
            }

            int mult = span - degree;
            // fout is the index around which control points are closed up after removals; span 4,
            // mult 2 and degree 2 give (8-2-2)/2 = 2.
            int fout = (2 * span - mult - degree) / 2;
            int last = span - mult;
            int first = mult;
            // outIndex marks the end of the compacted control points kept so far, and inIndex
            // marks the next unread input point.
            int outIndex = span;
            int inIndex = outIndex + 1;

            // Each pass handles one distinct interior knot value, tries to remove it up to mult
            // times, and then advances to the next value; the loop ends after the value equal to
            // lastKnot.
            while (true)
            {
                int removed = 0;
                int ii;
                int jj;
                // Each successful removal widens the window by one on each side (first--, last++),
                // so the next attempt solves more points.
                for (; removed < mult; removed++)
                {
                    bool removable = true;
                    // offset is the temp slot of the right fixed neighbour, one past the last
                    // solved point.
                    int offset = last - first + 2;
                    ii = first;
                    jj = last;
                    for (; jj - ii > removed; ii++, jj--)
                    {
                        // Coefficients are filled from both ends toward the middle; the knot
                        // indices are shifted by totalRemoved and removed so they address the
                        // right entries after earlier removals.
                        alphas[ii - first + 1] = (knot - knots[ii]) / (knots[ii + order + totalRemoved + removed] - knots[ii]);
                        alphas[jj - first + 1] = (knot - knots[jj - removed]) / (knots[jj + order + totalRemoved] - knots[jj - removed]);
                    }

                    // When the window holds an odd count, the middle coefficient is left over from
                    // the paired loop and is computed here.
                    if (jj - ii == removed)
                    {
                        alphas[ii - first + 1] = (knot - knots[ii]) / (knots[ii + order + totalRemoved + removed] - knots[ii]);
                    }

                    // Each U row is solved separately, but the knot is removed only if every row
                    // passes the tolerance test; a single failing row keeps the knot for the whole
                    // surface.
                    for (int row = 0; row <= lastU; row++)
                    {
                        int left = first - 1;
                        int right = last + 1;
                        temp[row][0] = points[row][left++];
                        temp[row][offset] = points[row][right--];
                        ii = 1;
                        jj = offset - 1;
                        for (; jj - ii > removed; ii++, jj--)
                        {
                            // The left sweep inverts P = a*Q[i] + (1-a)*Q[i-1] to get Q[i] from
                            // the previous solved point, and the right sweep inverts the mirrored
                            // relation.
                            temp[row][ii] = (points[row][left++] - ((1.0 - alphas[ii]) * temp[row][ii - 1])) / alphas[ii];
                            temp[row][jj] = (points[row][right--] - (alphas[jj] * temp[row][jj + 1])) / (1.0 - alphas[jj]);
                        }

                        // Once the sweeps have crossed, the two innermost solved points must
                        // coincide within tolerance; otherwise the check below compares the
                        // remaining original point with the blend of its solved neighbours.
                        if (jj - ii < removed)
                        {
                            // A.NurbsNumerics.HomogeneousDistance is used here as the distance test against tolerance.
                            if (!(A.NurbsNumerics.HomogeneousDistance(temp[row][ii - 1], temp[row][jj + 1]) > tolerance))
                            {
                                // This row passed the test, so the loop goes on to the next row
                                // without marking the knot as kept.
                                continue;
                            }

                            removable = false;
                            break;
                        }

                        if (A.NurbsNumerics.HomogeneousDistance(points[row][left], (alphas[ii] * temp[row][ii + removed + 1]) + ((1.0 - alphas[ii]) * temp[row][ii - 1])) > tolerance)
                        {
                            removable = false;
                            break;
                        }
                    }

                    if (!removable)
                    {
                        break;
                    }

                    // Commits the attempt by copying the solved points into the window, leaving
                    // out the fixed neighbours in temp[0] and temp[offset].
                    for (int row = 0; row <= lastU; row++)
                    {
                        int left = first;
                        int right = last;
                        ii = 1;
                        jj = offset - 1;
                        while (jj - ii > removed)
                        {
                            result[row][left++] = temp[row][ii++];
                            result[row][right--] = temp[row][jj--];
                        }
                    }

                    first--;
                    last++;
                }

                // Closes the gap left by the removed points. ii and jj move apart alternately
                // around fout: with removed 3, ii ends at fout+2 and jj at fout-1, so points from
                // fout+2 through outIndex shift down by 3.
                if (removed > 0)
                {
                    jj = fout;
                    ii = jj;
                    for (int step = 1; step < removed; step++)
                    {
                        if (step % 2 == 1)
                        {
                            ii++;
                        }
                        else
                        {
                            jj--;
                        }
                    }

                    ii++;
                    for (int row = 0; row <= lastU; row++)
                    {
                        int dest = jj;
                        for (int src = ii; src <= outIndex; src++)
                        {
                            result[row][dest++] = result[row][src];
                        }
                    }

                    outIndex -= removed;
                }

                // After the last interior value there is no next knot to pull in, so the count is
                // added and the loop stops.
                if (knot == lastKnot)
                {
                    totalRemoved += removed;
                    break;
                }

                // Copies of the next distinct knot are moved down over any slots freed by
                // removals, and the copy count becomes its multiplicity.
                jj = ii = (span - removed) + 1;
                int index = span + totalRemoved + 1;
                knot = knots[index];
                while (knot == knots[index])
                {
                    knots[ii++] = knots[index++];
                }

                mult = ii - jj;
                span = ii - 1;
                totalRemoved += removed;
                // Appends that knot's mult control points from the input side after outIndex, so
                // the compacted points keep pace with the compacted knots.
                int start = outIndex + 1;
                for (int row = 0; row <= lastU; row++)
                {
                    ii = start;
                    for (jj = 0; jj < mult; jj++)
                    {
                        result[row][ii++] = result[row][inIndex + jj];
                    }
                }

                outIndex += mult;
                inIndex += mult;
                // Recomputes the window for the new knot with the same formulas used before the
                // loop.
                fout = ((2 * span) - degree - mult) / 2;
                last = span - mult;
                first = span - degree;
            }

            // Moves the order end knots down over the removed slots; for example, totalRemoved 1,
            // lastInterior 4 and order 3 copy indices 5,6,7 to 4,5,6.
            if (totalRemoved > 0)
            {
                int src = lastInterior + 1;
                int dest = src - totalRemoved;
                for (int count = 1; count <= order; count++)
                {
                    knots[dest++] = knots[src++];
                }
            }

            // The old knot count is captured before the shorter vector is assigned.
            int knotCount = NumVKnots;
            KnotVectorV = new double[knotCount - totalRemoved];
            for (int idx = 0; idx < knotCount - totalRemoved; idx++)
            {
                KnotVectorV[idx] = knots[idx];
            }

            // Each removed knot drops one V control point, so each row keeps its first
            // lastV-totalRemoved+1 entries.
            IwVector4d[][] newPoints = new IwVector4d[lastU + 1][];
            for (int row = 0; row <= lastU; row++)
            {
                newPoints[row] = new IwVector4d[(lastV - totalRemoved) + 1];
                for (int col = 0; col <= lastV - totalRemoved; col++)
                {
                    newPoints[row][col] = result[row][col];
                }
            }

            // Passes true in the argument position that Trim fills with IsRational().
            SetControlPointsFromHomogeneous(newPoints, true);
            return totalRemoved;
        }

        /// <summary>Make this surface and the supplied surface compatible in the specified direction by matching degree, parameter range and knots.</summary>
        internal void MakeCompatible(IwNurbsSurface other, IwSrfParamType direction)
        {
            double[] knots;
            int degree;
            // Reads both knot vectors first so the lower degree can be raised to match the higher
            // one.
            GetKnotVector(direction, out knots, out degree);
            double[] otherKnots;
            int otherDegree;
            other.GetKnotVector(direction, out otherKnots, out otherDegree);
            if (otherDegree > degree)
            {
                RaiseDegree(direction, otherDegree - degree);
                // Raising the degree replaces the knot vector, so the vector is read again before
                // it is used.
                GetKnotVector(direction, out knots, out degree);
            }
            else
            {
                if (degree > otherDegree)
                {
                    other.RaiseDegree(direction, degree - otherDegree);
                    other.GetKnotVector(direction, out otherKnots, out otherDegree);
                }
            }

            // other is reparameterized onto this surface's first-to-last knot range, and its knots
            // are read again afterwards so both vectors are compared over the same values.
            var range = new IwExtent1d(knots[0], knots[knots.Length - 1]);
            other.Reparameterize(range, direction);
            other.GetKnotVector(direction, out otherKnots, out otherDegree);
            IwNurbsBasis basis = new IwNurbsBasis(degree, knots);
            IwNurbsBasis otherBasis = new IwNurbsBasis(otherDegree, otherKnots);
            IwTArray<double> knotsToAdd = new IwTArray<double>();
            IwTArray<double> otherKnotsToAdd = new IwTArray<double>();
            // For each knot value of this surface, if it occurs more often here than in other
            // (matched within 1e-06), the difference is queued for other; for example, 0.5 twice
            // here and once in other queues one 0.5. Skipping by mult-1 visits each value once.
            for (int index = degree; index < knots.Length - degree; index++)
            {
                double knot = knots[index];
                double foundKnot, otherFoundKnot;
                int mult = basis.FindKnotMultWithTolerance(knot, 1e-06, out foundKnot);
                int otherMult = otherBasis.FindKnotMultWithTolerance(knot, 1e-06, out otherFoundKnot);
                if (mult > otherMult)
                {
                    int count = mult - otherMult;
                    for (int t = 0; t < count; t++)
                    {
                        otherKnotsToAdd.Add(knots[index]);
                    }

                    index += mult - 1;
                }
            }

            // Mirror pass: values that occur more often in other are queued for insertion into
            // this surface.
            for (int index = otherDegree; index < otherKnots.Length - otherDegree; index++)
            {
                double knot = otherKnots[index];
                double foundKnot, otherFoundKnot;
                int mult = basis.FindKnotMultWithTolerance(knot, 1e-06, out foundKnot);
                int otherMult = otherBasis.FindKnotMultWithTolerance(knot, 1e-06, out otherFoundKnot);
                if (otherMult > mult)
                {
                    int count = otherMult - mult;
                    for (int t = 0; t < count; t++)
                    {
                        knotsToAdd.Add(otherKnots[index]);
                    }

                    index += otherMult - 1;
                }
            }

            // Insertion waits until both passes finish, so each comparison uses the vectors as
            // they were before any knot was added.
            InsertKnot(knotsToAdd, direction);
            other.InsertKnot(otherKnotsToAdd, direction);
        }

        /// <summary>Split the surface into two surfaces at the specified parameter.</summary>
        internal void Split(IwSrfParamType direction, double parameter, out IwNurbsSurface first, out IwNurbsSurface second)
        {
            int degree = Degree(direction);

            // Raising the parameter's multiplicity to the degree puts a control row or column
            // exactly on the split line; this surface keeps the inserted knots after Split
            // returns.
            int mult = FindKnotMult(direction, parameter);
            InsertKnot(direction, parameter, degree - mult);
            int span = FindSpan(direction, parameter, true);
            // splitIndex is the shared boundary row or column and goes to both halves; for
            // example, degree 3 and span 6 give splitIndex 3, so first takes 0..3 and second takes
            // 3..end.
            int splitIndex = span - degree;
            // firstKnots copies knots 0..span and then repeats knots[span] in the extra last slot,
            // giving degree+1 copies of the parameter at the end.
            int firstKnotCount = span + 2;
            // The second half needs (count - splitIndex) control points plus degree+1 knots, which
            // equals the full length minus splitIndex.
            int secondKnotCount = KnotVectorLength(direction) - splitIndex;
            double[] firstKnots = new double[firstKnotCount];
            double[] knots = KnotVector(direction);
            for (int r = 0; r < firstKnotCount - 1; r++)
            {
                firstKnots[r] = knots[r];
            }

            firstKnots[0] = firstKnots[1];
            firstKnots[firstKnotCount - 1] = firstKnots[firstKnotCount - 2];
            double[] secondKnots = new double[secondKnotCount];
            for (int s = splitIndex; s < knots.Length; s++)
            {
                secondKnots[s - splitIndex] = knots[s];
            }

            // knots[splitIndex] lies before the parameter copies; replacing it with its neighbour
            // gives the second half degree+1 copies of the parameter at its start.
            secondKnots[0] = secondKnots[1];
            secondKnots[secondKnotCount - 1] = secondKnots[secondKnotCount - 2];
            int uCount = NumUCtrlPts;
            int vCount = NumVCtrlPts;

            // A U split copies whole rows, and the code after this branch handles V by copying
            // columns. Weight arrays are built only when m_weights exists, so a non-rational
            // surface yields non-rational halves.
            if (direction == IwSrfParamType.UDirection)
            {
                IwVector3d[,] leftPoints = new IwVector3d[splitIndex + 1, vCount];
                double[,] leftWeights = null;
                if (m_weights != null)
                {
                    leftWeights = new double[splitIndex + 1, vCount];
                }

                for (int row = 0; row <= splitIndex; row++)
                {
                    for (int col = 0; col < vCount; col++)
                    {
                        leftPoints[row, col] = m_controlPoints[row, col];
                        if (m_weights != null)
                        {
                            leftWeights[row, col] = m_weights[row, col];
                        }
                    }
                }

                IwVector3d[,] rightPoints = new IwVector3d[uCount - splitIndex, vCount];
                double[,] rightWeights = null;
                if (m_weights != null)
                {
                    rightWeights = new double[uCount - splitIndex, vCount];
                }

                for (int row = splitIndex; row < uCount; row++)
                {
                    for (int col = 0; col < vCount; col++)
                    {
                        rightPoints[row - splitIndex, col] = m_controlPoints[row, col];
                        if (m_weights != null)
                        {
                            rightWeights[row - splitIndex, col] = m_weights[row, col];
                        }
                    }
                }

                first = new IwNurbsSurface(firstKnots, KnotVectorV, DegreeU, DegreeV, leftPoints, leftWeights);
                second = new IwNurbsSurface(secondKnots, KnotVectorV, DegreeU, DegreeV, rightPoints, rightWeights);
                return;
            }

            IwVector3d[,] bottomPoints = new IwVector3d[uCount, splitIndex + 1];
            double[,] bottomWeights = null;
            if (m_weights != null)
            {
                bottomWeights = new double[uCount, splitIndex + 1];
            }

            for (int row = 0; row < uCount; row++)
            {
                for (int col = 0; col <= splitIndex; col++)
                {
                    bottomPoints[row, col] = m_controlPoints[row, col];
                    if (m_weights != null)
                    {
                        bottomWeights[row, col] = m_weights[row, col];
                    }
                }
            }

            IwVector3d[,] topPoints = new IwVector3d[uCount, vCount - splitIndex];
            double[,] topWeights = null;
            if (m_weights != null)
            {
                topWeights = new double[uCount, vCount - splitIndex];
            }

            for (int row = 0; row < uCount; row++)
            {
                for (int col = splitIndex; col < vCount; col++)
                {
                    topPoints[row, col - splitIndex] = m_controlPoints[row, col];
                    if (m_weights != null)
                    {
                        topWeights[row, col - splitIndex] = m_weights[row, col];
                    }
                }
            }

            first = new IwNurbsSurface(KnotVectorU, firstKnots, DegreeU, DegreeV, bottomPoints, bottomWeights);
            second = new IwNurbsSurface(KnotVectorU, secondKnots, DegreeU, DegreeV, topPoints, topWeights);
        }

        /// <summary>Raise the degree of the surface by specified amount.</summary>
        internal void RaiseDegree(IwSrfParamType direction, int amount)
        {
            // A zero or negative amount leaves the surface unchanged.
            if (amount <= 0)
            {
                return;
            }

            int count;
            // Raising in U needs one iso-curve per V index; raising in V needs one per U index.
            if (direction == IwSrfParamType.UDirection)
            {
                count = NumVCtrlPts;
            }
            else
            {
                count = NumUCtrlPts;
            }

            IwVector4d[][] points = new IwVector4d[count][];
            IwNurbsCurve curve = new IwNurbsCurve();
            for (int index = 0; index < count; index++)
            {
                curve = ExtractIsoCurve(direction, index);
                curve.RaiseCurveDegree(amount);
                // Each curve's points fill one slot of points; for U these are V-major, which is
                // why they are transposed before being stored.
                points[index] = curve.GetHomogeneousControlPoints();
            }

            if (direction == IwSrfParamType.UDirection)
            {
                // The last curve's knot vector becomes the surface's U knots, since the iso-curves
                // all start from the same U knots.
                KnotVectorU = curve.KnotVector;
                SetControlPointsFromHomogeneous(A.NurbsNumerics.Transpose(points), true);
                // The degree is updated after the new knots and points are in place.
                DegreeU += amount;
                return;
            }
            else
            {
                if (direction == IwSrfParamType.VDirection)
                {
                    KnotVectorV = curve.KnotVector;
                    SetControlPointsFromHomogeneous(points, true);
                    DegreeV += amount;
                }
            }
        }

        /// <summary>Reduce degree of the shape in specified parametric direction within specified tolerance if possible.</summary>
        internal int ReduceDegree(IwSrfParamType direction, double tolerance = 1E+20)
        {
            // As soon as one iso-curve reports 1 from ReduceCurveDegree, 1 is returned before any
            // surface field is written, so the surface keeps its degree. The default tolerance is
            // very large.
            if (direction == IwSrfParamType.UDirection)
            {
                int count = NumVCtrlPts;
                IwVector4d[][] points = new IwVector4d[count][];
                IwNurbsCurve curve = null;
                double[] knots = null;
                for (int index = 0; index < count; index++)
                {
                    curve = ExtractIsoCurve(direction, index);
                    if (curve.ReduceCurveDegree(tolerance) == 1)
                    {
                        return 1;
                    }

                    points[index] = curve.GetHomogeneousControlPoints();
                    if (index == 0)
                    {
                        // The first curve's copied knot vector is used for the whole surface.
                        knots = curve.CopyKnotVector();
                    }

                    // Each curve is disposed after its points and knots have been copied out.
                    curve.Dispose();
                }

                KnotVectorU = knots;
                SetControlPointsFromHomogeneous(A.NurbsNumerics.Transpose(points), true);
                DegreeU--;
            }
            else
            {
                int count = NumUCtrlPts;
                IwVector4d[][] points = new IwVector4d[count][];
                IwNurbsCurve curve = null;
                double[] knots = null;
                for (int index = 0; index < count; index++)
                {
                    curve = ExtractIsoCurve(direction, index);
                    if (curve.ReduceCurveDegree(tolerance) == 1)
                    {
                        return 1;
                    }

                    points[index] = curve.GetHomogeneousControlPoints();
                    if (index == 0)
                    {
                        knots = curve.CopyKnotVector();
                    }

                    curve.Dispose();
                }

                KnotVectorV = knots;
                SetControlPointsFromHomogeneous(points, true);
                DegreeV--;
            }

            // 0 means the degree in the chosen direction was lowered by one.
            return 0;
        }

        /// <summary>Trim the surface to the specified minimum and maximum parameterization along the specified direction.</summary>
        internal void Trim(IwSrfParamType direction, double min, double max)
        {
            int degree;
            double[] knots;
            GetKnotVector(direction, out knots, out degree);
            // The requested interval must lie inside the full knot range; otherwise an exception
            // is thrown.
            if (min < knots[0] || max > knots[knots.Length - 1])
            {
                throw new Exception(ac.ij(8694));
            }

            // Trimming to the full range is a no-op.
            if (min == knots[0] && max == knots[knots.Length - 1])
            {
                return;
            }

            IwNurbsBasis basis = new IwNurbsBasis(degree, knots);
            // min and then max are raised to multiplicity degree. The knot vector and basis are
            // rebuilt after each insertion because insertion shifts the indices.
            int mult = basis.FindKnotMult(min);
            InsertKnot(direction, min, degree - mult);
            GetKnotVector(direction, out knots, out degree);
            basis = new IwNurbsBasis(degree, knots);
            mult = basis.FindKnotMult(max);
            InsertKnot(direction, max, degree - mult);
            GetKnotVector(direction, out knots, out degree);
            basis = new IwNurbsBasis(degree, knots);
            int startSpan = basis.FindSpan(min, true);
            int startIndex = startSpan - degree;
            int endSpan = basis.FindSpan(max, true);
            int endIndex;
            // When max is the final knot, the whole end of the vector is kept; otherwise the slice
            // ends one past max's span.
            if (max == knots[knots.Length - 1])
            {
                endIndex = knots.Length - 1;
            }
            else
            {
                endIndex = endSpan + 1;
            }

            // Copies knots startIndex..endIndex-1 into all but the last slot, then sets each end
            // slot equal to its inner neighbour so both ends repeat.
            int count = (endIndex - startIndex) + 1;
            double[] newKnots = new double[count];
            for (int r = startIndex; r < endIndex; r++)
            {
                newKnots[r - startIndex] = knots[r];
            }

            newKnots[0] = newKnots[1];
            newKnots[count - 1] = newKnots[count - 2];
            IwVector4d[][] points = GetHomogeneousControlPoints();
            // The rational flag is read before the control points are replaced.
            bool rational = IsRational();
            if (direction == IwSrfParamType.UDirection)
            {
                int firstRow = startSpan - DegreeU;
                // Counts back from the end by the number of knots dropped after endIndex, using
                // the counts from before the trim; for example, 7 points, 10 knots and endIndex 7
                // give lastRow 4.
                int lastRow = NumUCtrlPts - (NumUKnots - endIndex);
                IwVector4d[][] trimmed = new IwVector4d[(lastRow - firstRow) + 1][];
                for (int row = firstRow; row <= lastRow; row++)
                {
                    trimmed[row - firstRow] = points[row];
                }

                KnotVectorU = newKnots;
                SetControlPointsFromHomogeneous(trimmed, rational);
            }

            if (direction == IwSrfParamType.VDirection)
            {
                int firstCol = startSpan - DegreeV;
                // Same rule for columns: the last kept column sits NumVKnots-endIndex columns
                // before the end.
                int lastCol = NumVCtrlPts - (NumVKnots - endIndex);
                IwVector4d[][] trimmed = new IwVector4d[NumUCtrlPts][];
                for (int row = 0; row < trimmed.Length; row++)
                {
                    trimmed[row] = new IwVector4d[(lastCol - firstCol) + 1];
                    for (int col = firstCol; col <= lastCol; col++)
                    {
                        trimmed[row][col - firstCol] = points[row][col];
                    }
                }

                KnotVectorV = newKnots;
                SetControlPointsFromHomogeneous(trimmed, rational);
            }
        }

        /// <summary>Trim the surface to the specified minimum and maximum parameterization along both directions.</summary>
        internal void Trim(IwExtent2d extent)
        {
            IwVector2d min = extent.Min;
            IwVector2d max = extent.Max;
            // U is trimmed first and V second; trimming U changes only the U knots, so the V
            // limits still refer to the same domain.
            Trim(IwSrfParamType.UDirection, min.x, max.x);
            min = extent.Min;
            max = extent.Max;
            Trim(IwSrfParamType.VDirection, min.y, max.y);
        }

        /// <summary>Workhorse routine to adjust one knot vector with multiple.</summary>
        private static IwStatus AdjustKnotVector(int startSpan, int endSpan, int degree, double newMin, double newMax, double[] oldKnots, double[] newKnots)
        {
            int first = startSpan;
            int last = endSpan - (degree - 1);
            // The result is degree copies of newMin, old knots first..last, then degree copies of
            // newMax; startSpan 4, endSpan 7 and degree 2 give 3+4 = 7 knots, which matches the
            // array size the caller allocates.
            int knotCount = (last - first + 1) + (2 * degree);
            for (int m = 0; m < degree; m++)
            {
                newKnots[m] = newMin;
            }

            int k = degree;
            for (int n = first; n <= last; n++)
            {
                newKnots[k] = oldKnots[n];
                k++;
            }

            for (int p = 0; p < degree; p++)
            {
                newKnots[knotCount - 1 - p] = newMax;
            }

            // Success is returned unconditionally.
            return IwStatus.Success;
        }

        /// <summary>Workhorse routine to adjust the knot vector to a new min.</summary>
        private static IwStatus AdjustKnotVectorToNewMin(int knotTotal, int degree, int startSpan, int endSpan, double newMin, double newMax, double shift, double[] oldKnots, double[] newKnots)
        {
            // Used when the kept range wraps past the domain end. The tail of the old vector
            // (indices startSpan to knotTotal-degree-1) comes first, for example 10-2-5 = 3 knots
            // for knotTotal 10, degree 2 and startSpan 5.
            int numLeftExist = knotTotal - degree - 1 - startSpan + 1;
            int numRightExist = endSpan - (degree - 1) - degree;
            int numberKnots = (numLeftExist + numRightExist) + (2 * degree);
            int numKnots = startSpan;
            for (int m = 0; m < degree; m++)
            {
                newKnots[m] = newMin;
            }

            for (int n = 0; n < numLeftExist; n++)
            {
                newKnots[degree + n] = oldKnots[numKnots + n];
            }

            for (int p = 0; p < numRightExist; p++)
            {
                // Knots from the head of the old vector follow the tail, raised by shift so they
                // continue past the old end; the caller passes the old domain end as shift.
                newKnots[degree + numLeftExist + p] = oldKnots[(degree + 1) + p] + shift;
            }

            for (int q = 0; q < degree; q++)
            {
                // The closing degree knots are newMax+shift, which matches the shifted head.
                newKnots[(numberKnots - 1) - q] = newMax + shift;
            }

            return IwStatus.Success;
        }

        /// <summary>Check for knot vector foldback.</summary>
        private static bool CheckKnotFoldback(double[] knots, int degree)
        {
            bool valid = true;
            int count = knots.Length;
            double previous = knots[0];
            // knots[0..degree] must strictly increase, with gaps above 1E-12. A clamped vector,
            // whose first knots repeat, fails at the first comparison.
            for (int g = 1; g < degree + 1; g++)
            {
                double current = knots[g];
                if (Math.Abs(previous - current) < 1E-12 || previous > current)
                {
                    valid = false;
                    break;
                }

                previous = current;
            }

            if (!valid)
            {
                return valid;
            }

            double lastKnot = knots[count - 1];
            // The last knot must exceed each of the degree knots before it by more than 1E-12.
            for (int i = 1; i < degree + 1; i++)
            {
                double current = knots[(count - 1) - i];
                if (Math.Abs(lastKnot - current) < 1E-12 || lastKnot < current)
                {
                    valid = false;
                    break;
                }
            }

            return valid;
        }

        /// <summary>Reparameterize the shape to the specified parameterization range.</summary>
        internal IwStatus Reparameterize(IwExtent1d range, IwSrfParamType direction)
        {
            bool rational = IsRational();
            // Starts with U values and switches to V for VDirection; start and end are the knots
            // at indices degree and knotCount-degree-1, which bound the valid domain.
            int degree = m_uBasis.Degree;
            int knotCount = m_uBasis.NumberKnots;
            double start = m_uBasis.KnotVector[degree];
            double end = m_uBasis.KnotVector[(knotCount - degree) - 1];
            if (direction == IwSrfParamType.VDirection)
            {
                degree = m_vBasis.Degree;
                knotCount = m_vBasis.NumberKnots;
                start = m_vBasis.KnotVector[degree];
                end = m_vBasis.KnotVector[(knotCount - degree) - 1];
            }

            IwExtent1d current = new IwExtent1d(start, end);
            double newLength = range.Length;
            double currentLength = current.Length;
            // Returns Success without changes when the requested length equals the current length
            // within 1E-12 or exceeds it; only strictly shorter ranges are cut.
            if (Math.Abs(newLength - currentLength) <= 1E-12 || newLength > currentLength)
            {
                return IwStatus.Success;
            }

            bool inOrder = false;
            // IwNurbsCurve.WrapParameter maps each end of the range into the current domain; if both map to
            // the same value, there is nothing to keep and the call returns an error.
            double newStart = IwNurbsCurve.WrapParameter(range.Min, current);
            double newEnd = IwNurbsCurve.WrapParameter(range.Max, current);
            if (Math.Abs(newEnd - newStart) <= 1E-12)
            {
                return IwStatus.Error;
            }

            // When the wrapped end lies above the wrapped start, the kept piece is one contiguous
            // slice; otherwise it crosses the domain end and must be stitched from tail and head.
            if (newEnd > newStart)
            {
                inOrder = true;
            }

            if (!inOrder)
            {
                // In the wrapped case, a knot vector that fails CheckKnotFoldback (for example, a
                // clamped one) returns Success with the surface unchanged.
                if (direction == IwSrfParamType.UDirection)
                {
                    if (!CheckKnotFoldback(KnotVectorU, DegreeU))
                    {
                        return IwStatus.Success;
                    }
                }
                else
                {
                    if (!CheckKnotFoldback(KnotVectorV, DegreeV))
                    {
                        return IwStatus.Success;
                    }
                }
            }

            int startMult = FindKnotMult(direction, newStart);
            int endMult = FindKnotMult(direction, newEnd);
            int startInsert = degree - startMult;
            int endInsert = degree - endMult;
            // Both ends are raised to multiplicity degree, and spans are found after insertion so
            // they index the enlarged vector.
            InsertKnot(direction, newStart, startInsert);
            InsertKnot(direction, newEnd, endInsert);
            int startSpan = FindSpan(direction, newStart, true);
            int endSpan = FindSpan(direction, newEnd, true);
            int firstIndex = startSpan - degree;
            int lastIndex = endSpan - degree;
            IwVector3d[,] points = null;
            double[,] weights = null;
            double[] knots = null;
            int uCount = NumUCtrlPts;
            int vCount = NumVCtrlPts;
            if (inOrder)
            {
                int count = (lastIndex - firstIndex) + 1;
                // This size equals AdjustKnotVector's knotCount for the same spans.
                knots = new double[(endSpan - (degree - 1) - startSpan) + 1 + (2 * degree)];
                if (direction == IwSrfParamType.UDirection)
                {
                    points = new IwVector3d[count, vCount];
                    for (int row = firstIndex; row <= lastIndex; row++)
                    {
                        for (int col = 0; col < vCount; col++)
                        {
                            points[row - firstIndex, col] = ControlPoints[row, col];
                        }
                    }

                    if (rational)
                    {
                        weights = new double[count, vCount];
                        for (int row = firstIndex; row <= lastIndex; row++)
                        {
                            for (int col = 0; col < vCount; col++)
                            {
                                weights[row - firstIndex, col] = Weights[row, col];
                            }
                        }
                    }

                    AdjustKnotVector(startSpan, endSpan, degree, newStart, newEnd, m_uBasis.KnotVector, knots);
                }
                else
                {
                    points = new IwVector3d[uCount, count];
                    for (int row = 0; row < uCount; row++)
                    {
                        for (int col = firstIndex; col <= lastIndex; col++)
                        {
                            points[row, col - firstIndex] = ControlPoints[row, col];
                        }
                    }

                    if (rational)
                    {
                        weights = new double[uCount, count];
                        for (int row = 0; row < uCount; row++)
                        {
                            for (int col = firstIndex; col <= lastIndex; col++)
                            {
                                weights[row, col - firstIndex] = Weights[row, col];
                            }
                        }
                    }

                    AdjustKnotVector(startSpan, endSpan, degree, newStart, newEnd, m_vBasis.KnotVector, knots);
                }
            }
            else
            {
                int ctrlCount = NumUCtrlPts;
                if (direction == IwSrfParamType.VDirection)
                {
                    ctrlCount = NumVCtrlPts;
                }

                // Wrapped case: the first tailCount-1 points from firstIndex onward are copied,
                // followed by head points from degree-1 through lastIndex. For example, 8 points,
                // firstIndex 5, lastIndex 3 and degree 2 copy 5,6 and then 1,2,3, giving 5 in
                // total.
                int tailCount = ctrlCount - firstIndex;
                int headEnd = lastIndex + 1;
                int total = (tailCount - 1) + (headEnd - (degree - 1));
                int knotTotal = NumUKnots;
                if (direction == IwSrfParamType.VDirection)
                {
                    knotTotal = NumVKnots;
                }

                // These match numLeftExist and numRightExist in AdjustKnotVectorToNewMin, so the
                // array fits what that method writes.
                int leftKnots = (knotTotal - degree) - 1 - startSpan + 1;
                int rightKnots = (endSpan - (degree - 1)) - degree;
                knots = new double[leftKnots + rightKnots + (2 * degree)];
                if (direction == IwSrfParamType.UDirection)
                {
                    points = new IwVector3d[total, vCount];
                    for (int row = 0; row < tailCount - 1; row++)
                    {
                        for (int col = 0; col < vCount; col++)
                        {
                            points[row, col] = ControlPoints[firstIndex + row, col];
                        }
                    }

                    for (int row = 0; row < headEnd - (degree - 1); row++)
                    {
                        for (int col = 0; col < vCount; col++)
                        {
                            points[(tailCount - 1) + row, col] = ControlPoints[(degree - 1) + row, col];
                        }
                    }

                    if (rational)
                    {
                        weights = new double[total, vCount];
                        for (int row = 0; row < tailCount - 1; row++)
                        {
                            for (int col = 0; col < vCount; col++)
                            {
                                weights[row, col] = Weights[firstIndex + row, col];
                            }
                        }

                        for (int row = 0; row < headEnd - (degree - 1); row++)
                        {
                            for (int col = 0; col < vCount; col++)
                            {
                                weights[(tailCount - 1) + row, col] = Weights[(degree - 1) + row, col];
                            }
                        }
                    }

                    // end, the old domain end, is passed as shift so the head knots continue past
                    // it.
                    AdjustKnotVectorToNewMin(NumUKnots, degree, startSpan, endSpan, newStart, newEnd, end, KnotVectorU, knots);
                }
                else
                {
                    points = new IwVector3d[uCount, total];
                    for (int row = 0; row < uCount; row++)
                    {
                        for (int col = 0; col < tailCount - 1; col++)
                        {
                            points[row, col] = ControlPoints[row, firstIndex + col];
                        }
                    }

                    for (int row = 0; row < uCount; row++)
                    {
                        for (int col = 0; col < headEnd - (degree - 1); col++)
                        {
                            points[row, (tailCount - 1) + col] = ControlPoints[row, (degree - 1) + col];
                        }
                    }

                    if (rational)
                    {
                        weights = new double[uCount, total];
                        for (int row = 0; row < uCount; row++)
                        {
                            for (int col = 0; col < tailCount - 1; col++)
                            {
                                weights[row, col] = Weights[row, firstIndex + col];
                            }
                        }

                        for (int row = 0; row < uCount; row++)
                        {
                            for (int col = 0; col < headEnd - (degree - 1); col++)
                            {
                                weights[row, (tailCount - 1) + col] = Weights[row, (degree - 1) + col];
                            }
                        }
                    }

                    AdjustKnotVectorToNewMin(NumVKnots, degree, startSpan, endSpan, newStart, newEnd, end, KnotVectorV, knots);
                }
            }

            if (points == null || knots == null)
            {
                return IwStatus.Error;
            }

            if (Math.Abs(range.Min - newStart) > 1E-12)
            {
                // Translates every knot so the domain starts at range.Min; for example, newStart
                // 0.5 and range.Min 2.5 give offset -2, and each knot rises by 2.
                double offset = newStart - range.Min;
                for (int index = 0, length = knots.Length; index < length; index++)
                {
                    knots[index] = knots[index] - offset;
                }
            }

            // The control grid is replaced directly. Weights are replaced only for a rational
            // surface; otherwise the existing weights field is left as it was.
            m_controlPoints = points;
            if (rational)
            {
                m_weights = weights;
            }

            if (direction == IwSrfParamType.UDirection)
            {
                KnotVectorU = knots;
            }
            else
            {
                KnotVectorV = knots;
            }

            return IwStatus.Success;
        }

        /// <summary>Reparameterize surface to the specified parameterization range in both U and V parameter range.</summary>
        internal IwStatus Reparameterize(IwExtent2d range)
        {
            IwVector2d min = range.Min;
            IwVector2d max = range.Max;
            IwExtent1d uRange = new IwExtent1d(min.x, max.x);
            IwExtent1d vRange = new IwExtent1d(min.y, max.y);
            // U is done first and then V; Success is returned whatever the per-direction calls
            // return.
            Reparameterize(uRange, IwSrfParamType.UDirection);
            Reparameterize(vRange, IwSrfParamType.VDirection);
            return IwStatus.Success;
        }
    }
}
