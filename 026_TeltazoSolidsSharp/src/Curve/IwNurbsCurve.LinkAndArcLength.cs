using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// NURBS curve.
    /// </summary>
    public partial class IwNurbsCurve : IDisposable
    {
        /// <summary>
        /// Creates a quintic Bezier curve that matches the position, first and second derivatives given for both ends.
        /// </summary>
        /// <param name="startDerivatives">Position, first and second derivative at the start.</param>
        /// <param name="endDerivatives">Position, first and second derivative at the end.</param>
        /// <param name="curve">The created curve.</param>
        internal static void CreateQuinticFromEndDerivatives(IwVector3d[] startDerivatives, IwVector3d[] endDerivatives, out IwNurbsCurve curve)
        {
            curve = null;
            IwVector3d[] points = new IwVector3d[6];
            points[0] = startDerivatives[0];
            points[5] = endDerivatives[0];
            // First derivative at t=0 is 5*(P1 - P0); dividing by the degree gives P1, e.g.
            // derivative (5,0,0) from P0 at the origin yields P1 = (1,0,0).
            points[1] = startDerivatives[1] / 5 + points[0];
            // Mirror of the start: the end derivative is 5*(P5 - P4), so P4 steps back from P5.
            points[4] = points[5] - endDerivatives[1] / 5;
            // Second derivative at t=0 of a degree-5 Bezier is 5*4*(P2 - 2P1 + P0), so P2 = D2/20
            // + 2P1 - P0; P1 must already be set.
            points[2] = startDerivatives[2] / 20 - points[0] + 2 * points[1];
            // Mirror of the start rule: the end second derivative is 20*(P5 - 2P4 + P3), so P4
            // must already be set.
            points[3] = endDerivatives[2] / 20 - points[5] + 2 * points[4];
            // Six zeros and six ones make a single Bezier span on [0, 1] for six control points of
            // degree 5; the derivative scaling above assumes this unit interval.
            double[] knots = new double[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1 };
            curve = new IwNurbsCurve(5, knots, points, null);
        }

        /// <summary>
        /// Creates a degree 7 Bezier curve that matches the position and the first three derivatives given for both ends.
        /// </summary>
        /// <param name="startDerivatives">Position and first three derivatives at the start.</param>
        /// <param name="endDerivatives">Position and first three derivatives at the end.</param>
        /// <param name="curve">The created curve.</param>
        internal static void CreateSepticFromEndDerivatives(IwVector3d[] startDerivatives, IwVector3d[] endDerivatives, out IwNurbsCurve curve)
        {
            curve = null;
            IwVector3d[] points = new IwVector3d[8];
            points[0] = startDerivatives[0];
            points[7] = endDerivatives[0];
            // For degree 7 the first derivative at t=0 is 7*(P1 - P0).
            points[1] = startDerivatives[1] / 7 + points[0];
            points[6] = points[7] - endDerivatives[1] / 7;
            // The second derivative is 7*6 = 42 times the second difference of P0, P1, P2.
            points[2] = startDerivatives[2] / 42 - points[0] + 2 * points[1];
            points[5] = endDerivatives[2] / 42 - points[7] + 2 * points[6];
            // The third derivative is 7*6*5 = 210 times the third difference P3 - 3P2 + 3P1 - P0,
            // so P1 and P2 must already be set.
            points[3] = startDerivatives[3] / 210 + 3 * points[2] - 3 * points[1] + points[0];
            // End version of the third-difference rule, with its sign reversed because the
            // difference runs backward from P7.
            points[4] = points[7] - 3 * points[6] + 3 * points[5] - endDerivatives[3] / 210;
            // Eight zeros and eight ones give one Bezier span on [0, 1] for eight control points
            // of degree 7.
            double[] knots = new double[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1, 1, 1 };
            curve = new IwNurbsCurve(7, knots, points, null);
        }

        /// <summary>
        /// Computes chord length parameters in the range [0, 1] for the given points.
        /// </summary>
        /// <param name="points">Points to parameterize.</param>
        /// <param name="parameters">Receives one parameter per point.</param>
        internal static void ComputeChordLengthParameters(IwVector4d[] points, ref double[] parameters)
        {
            // The ends are pinned to exactly 0 and 1 so that rounding in the running sum cannot
            // move them.
            parameters[0] = 0;
            parameters[points.Length - 1] = 1;
            double totalLength = 0;
            for (int index = 1; index < points.Length; index++)
            {
                // The total feeds the denominator below; coincident points all along make it zero
                // and give NaN parameters.
                totalLength += A.NurbsNumerics.HomogeneousDistance(points[index], points[index - 1]);
            }
            // Interior parameters only; each one adds the fraction of the total chord taken by its
            // own segment, so points 0, 3, 4 on a line give 0, 0.75, 1.
            for (int index = 1; index < points.Length - 1; index++)
            {
                parameters[index] = parameters[index - 1] + points[index].DistanceBetween(points[index - 1]) / totalLength;
            }
        }

        /// <summary>
        /// Interpolates the given points with a curve that also matches derivatives at both ends.
        /// </summary>
        /// <param name="points">Points to interpolate.</param>
        /// <param name="parameters">Parameter of each point.</param>
        /// <param name="degree">Degree of the curve.</param>
        /// <param name="endDerivatives">Derivatives at the end.</param>
        /// <param name="startDerivatives">Derivatives at the start.</param>
        /// <param name="curve">The interpolating curve.</param>
        private static void InterpolateWithEndDerivatives(IwVector3d[] points, double[] parameters, int degree, IwVector3d[] endDerivatives, IwVector3d[] startDerivatives, out IwNurbsCurve curve)
        {
            curve = null;
            int pointCount = points.Length;
            // Both ends take the same number of derivative conditions, so each end adds
            // derivativeCount rows.
            int derivativeCount = endDerivatives.Length;
            // There is one unknown control point per row: every point, plus the derivative
            // conditions at each end.
            int size = pointCount + 2 * derivativeCount;
            IwVector3d[] rightHandSide = new IwVector3d[size];
            rightHandSide[0] = points[0];
            for (int x = 0; x < startDerivatives.Length; ++x)
            {
                rightHandSide[x + 1] = startDerivatives[x];
                // End derivatives fill rows backward from the row before the last point, so the
                // end block mirrors the start block and its order is reversed.
                rightHandSide[size - 2 - x] = endDerivatives[x];
            }
            for (int y = 1; y < pointCount - 1; y++)
            {
                // Interior points sit after the start point and its derivative rows.
                rightHandSide[y + derivativeCount] = points[y];
            }
            rightHandSide[size - 1] = points[pointCount - 1];
            double[][] matrix = new double[size][];
            for (int row = 0; row < size; row++)
            {
                matrix[row] = new double[size];
            }
            // One knot per unknown plus degree + 1; derivative conditions at the ends are the
            // tangent flags of the averaging.
            double[] knots = new double[size + degree + 1];
            AverageKnots(parameters, degree, derivativeCount > 0, derivativeCount > 0, ref knots);

            IwNurbsBasis basis = new IwNurbsBasis(degree, knots);
            double[][] derivatives = CreateDerivativeBuffer();
            int span;
            // Row k of the start block holds the k-th derivative of the basis at the first
            // parameter; at the clamped start only the first degree+1 functions are nonzero, so
            // they go in columns 0..degree.
            basis.ComputeBasisDerivatives(parameters[0], true, derivativeCount, derivatives, out span);
            for (int order = 0; order <= derivativeCount; order++)
            {
                for (int column = 0; column < degree + 1; column++)
                {
                    matrix[order][column] = derivatives[order][column];
                }
            }
            double[] basisValues = CreateBasisBuffer();
            for (int row = 1; row < pointCount - 1; row++)
            {
                basis.ComputeBasisFcns(parameters[row], basisValues, out span);
                // Only degree+1 basis functions are nonzero in a span, starting at index span -
                // degree, so each interpolation row is banded.
                int column = span - degree;
                for (int index = 0; index < degree + 1; index++)
                {
                    matrix[row + derivativeCount][column] = basisValues[index];
                    column++;
                }
            }
            basis.ComputeBasisDerivatives(parameters[pointCount - 1], true, derivativeCount, derivatives, out span);
            for (int order = 0; order <= derivativeCount; order++)
            {
                for (int column = 0; column < degree + 1; column++)
                {
                    // The end block is written bottom-up so that row size-1 is the position,
                    // matching rightHandSide[size-1], and derivative k lands in row size-1-k; its
                    // nonzero columns are the last degree+1.
                    matrix[size - order - 1][size - (degree + 1) + column] = derivatives[order][column];
                }
            }
            int[] permutation;
            double determinant;
            // LU decomposition in place; the permutation must be kept for the back substitution on
            // the next line.
            A.NurbsNumerics.LUDecompose(ref matrix, out permutation, out determinant);
            // Solves in place, so rightHandSide holds the control points afterwards.
            A.NurbsNumerics.LUBackSubstitute(ref matrix, ref permutation, ref rightHandSide);
            IwVector4d[] controlPoints = new IwVector4d[size];
            for (int index = 0; index < size; index++)
            {
                controlPoints[index] = rightHandSide[index].CreateVector4d();
            }
            // The points were built with unit weight, so the curve is polynomial.
            curve = new IwNurbsCurve(degree, knots, true, controlPoints);
        }

        /// <summary>
        /// Builds a knot vector by averaging the given parameters.
        /// </summary>
        /// <param name="parameters">Parameters of the points</param>
        /// <param name="degree">Degree</param>
        /// <param name="hasStartTangent">Whether a tangent is imposed at the start</param>
        /// <param name="hasEndTangent">Whether a tangent is imposed at the end</param>
        /// <param name="knots">Output array</param>
        internal static void AverageKnots(IwTArray<double> parameters, Int32 degree, Boolean hasStartTangent, Boolean hasEndTangent, ref double[] knots)
        {
            double[] values;
            // The tangent branches work on the plain array copy, while the branch with no tangents
            // reads the IwTArray directly.
            A.NurbsNumerics.CopyToArray(parameters, out values);

            if (hasStartTangent & hasEndTangent)
            {
                AverageKnotsWithBothTangents(values, degree, ref knots);
            }
            else if (!hasStartTangent && !hasEndTangent)
            {
                // Clamped knots: degree+1 copies of the first parameter, interior knots that
                // average degree consecutive parameters, then degree+1 copies of the last.
                int last = parameters.Size - 1;
                for (int index = 0; index <= degree; index++)
                {
                    knots[index] = parameters[0];
                }
                for (int i = 1; i <= last - degree; i++)
                {
                    double sum = 0;
                    for (int k = i; k <= i + degree - 1; k++)
                    {
                        sum += parameters[k];
                    }
                    // With degree 3 and parameters 0, 0.2, 0.5, 0.8, 1 the one interior knot is
                    // (0.2+0.5+0.8)/3 = 0.5.
                    knots[i + degree] = 1.0 / degree * sum;
                }
                // This start index assumes knots.Length is parameters.Size + degree + 1 when there
                // are no tangents.
                for (int index = knots.Length - degree - 1; index < knots.Length; index++)
                {
                    knots[index] = parameters[last];
                }
            }
            else
            {
                AverageKnotsWithOneTangent(values, degree, hasStartTangent, ref knots);
            }
        }

        /// <summary>
        /// Builds a knot vector by averaging the given parameters.
        /// </summary>
        /// <param name="parameters">Parameters of the points</param>
        /// <param name="degree">Degree</param>
        /// <param name="hasStartTangent">Whether a tangent is imposed at the start</param>
        /// <param name="hasEndTangent">Whether a tangent is imposed at the end</param>
        /// <param name="knots">Output array</param>
        internal static void AverageKnots(double[] parameters, Int32 degree, Boolean hasStartTangent, Boolean hasEndTangent, ref double[] knots)
        {
            if (hasStartTangent & hasEndTangent)
            {
                AverageKnotsWithBothTangents(parameters, degree, ref knots);
            }
            else if (!hasStartTangent && !hasEndTangent)
            {
                AverageKnotsOpen(parameters, degree, ref knots);
            }
            else
            {
                AverageKnotsWithOneTangent(parameters, degree, hasStartTangent, ref knots);
            }
        }

        /// <summary>
        /// Knot averaging without imposed end tangents.
        /// </summary>
        /// <param name="parameters">Parameters of the points</param>
        /// <param name="degree">Degree</param>
        /// <param name="knots">Output array</param>
        internal static void AverageKnotsOpen(double[] parameters, int degree, ref double[] knots)
        {
            // The caller sizes knots; with no imposed tangents it must hold parameters.Length +
            // degree + 1 entries.
            int last = parameters.Length - 1;
            double first = parameters[0];
            double final = parameters[last];
            int interiorCount;

            for (int index = 0; index <= degree; index++)
            {
                knots[index] = first;
            }
            for (int index = knots.Length - degree - 1; index < knots.Length; index++)
            {
                knots[index] = final;
            }
            // Interior averages start at parameter 1 and stop before the last, so fewer than
            // degree+1 parameters leave only the clamped ends.
            interiorCount = last - degree;
            for (int j = 1; j <= interiorCount; j++)
            {
                double sum = 0;
                for (int m = j; m <= j + degree - 1; m++)
                {
                    sum += parameters[m];
                }
                knots[j + degree] = 1.0 / degree * sum;
            }
        }

        /// <summary>
        /// Knot averaging on [0, 1] with tangents imposed at both ends.
        /// </summary>
        /// <param name="parameters">Parameters of the points</param>
        /// <param name="degree">Degree</param>
        /// <param name="knots">Output array</param>
        internal static void AverageKnotsWithBothTangents(double[] parameters, int degree, ref double[] knots)
        {
            // The end knots are fixed at 0 and 1, so the parameters are expected to be normalized
            // to that range.
            int last = parameters.Length - 1;

            for (int index = 0; index <= degree; index++)
            {
                knots[index] = 0.0;
            }
            for (int index = knots.Length - degree - 1; index < knots.Length; index++)
            {
                knots[index] = 1.0;
            }
            // Two extra conditions add two control points, so the averages start at parameter 0
            // and there is one more than in the case with no tangents; knots must hold
            // parameters.Length + degree + 3 entries.
            for (int g = 0; g <= last - degree + 1; g++)
            {
                double sum = 0;
                for (int i = g; i <= g + degree - 1; i++)
                {
                    sum += parameters[i];
                }
                knots[g + degree + 1] = 1.0 / degree * sum;
            }
        }

        /// <summary>
        /// Knot averaging on [0, 1] with a tangent imposed at one end.
        /// </summary>
        /// <param name="parameters">Parameters of the points</param>
        /// <param name="degree">Degree</param>
        /// <param name="atStart">True when the tangent is imposed at the start, false when at the end</param>
        /// <param name="knots">Return data</param>
        internal static void AverageKnotsWithOneTangent(double[] parameters, int degree, Boolean atStart, ref double[] knots)
        {
            int last = parameters.Length - 1;
            for (int index = 0; index <= degree; index++)
            {
                knots[index] = 0;
            }
            for (int index = knots.Length - degree - 1; index < knots.Length; index++)
            {
                knots[index] = 1;
            }
            if (atStart)
            {
                // The tangent at the start adds one knot at the low end, so the averaging windows
                // begin at parameter 0.
                for (int h = 0; h <= last - degree; h++)
                {
                    double sum = 0;
                    for (int j = h; j <= h + degree - 1; j++)
                    {
                        sum += parameters[j];
                    }
                    knots[h + degree + 1] = 1.0 / degree * sum;
                }
            }
            else
            {
                // The tangent at the end adds one knot at the high end, so the windows run one
                // further toward the last parameter.
                for (int k = 1; k <= last - degree + 1; k++)
                {
                    double sum = 0;
                    for (int n = k; n <= k + degree - 1; n++)
                    {
                        sum += parameters[n];
                    }
                    knots[k + degree] = 1.0 / degree * sum;
                }
            }
        }

        /// <summary>
        /// Builds a cubic knot vector from the given parameters.
        /// </summary>
        /// <param name="parameters">Parameters of the points</param>
        /// <param name="knots">Output array</param>
        internal static void ComputeCubicKnots(double[] parameters, ref double[] knots)
        {
            int last = parameters.Length - 1;
            double first = parameters[0];
            double final = parameters[last];
            for (int index = 0; index <= 3; index++)
            {
                knots[index] = first;
            }
            // Four copies of the last parameter close the cubic clamped vector.
            for (int index = knots.Length - 3 - 1; index < knots.Length; index++)
            {
                knots[index] = final;
            }
            // Eight knots or fewer leave no room for interior knots, and the indexing below would
            // run off the array.
            if (knots.Length <= 7 + 1)
            {
                return;
            }
            // The first interior knot is the midpoint between parameter 0 and parameter 1,
            // assuming parameter 0 is zero.
            knots[4] = parameters[1] / 2;
            for (int h = 5; h < knots.Length - 5; h++)
            {
                // Each interior parameter gives two knots at one third and two thirds of its step,
                // chosen by the parity of h; for h=5 and h=6 that is (2p1+p2)/3 and (p1+2p2)/3.
                if (h % 2 == 0)
                {
                    knots[h] = (parameters[h / 2 - 2] + 2 * parameters[h / 2 - 1]) / 3;
                }
                else
                {
                    knots[h] = (2 * parameters[h / 2 - 1] + parameters[h / 2]) / 3;
                }
            }
            // The last interior knot is the midpoint of the final parameter step, mirroring
            // knots[4].
            knots[knots.Length - 5] = (parameters[last - 1] + final) / 2;
        }

        /// <summary>
        /// Tests whether points sampled along the curve lie on the segment from the base point to the base point plus the direction, within tolerance.
        /// </summary>
        /// <param name="sampleCount">Number of sample intervals</param>
        /// <param name="tolerance">Tolerance</param>
        /// <param name="start">Base point of the segment</param>
        /// <param name="direction">Direction and length of the segment</param>
        /// <returns>Bool value of true or false</returns>
        internal Boolean IsOnSegment(int sampleCount, double tolerance, IwVector3d start, IwVector3d direction)
        {
            // A periodic curve is never reported as lying on a segment.
            if (IsPeriodic)
            {
                return false;
            }
            // Degree 1 with four knots is one straight span, accepted without sampling or looking
            // at start or direction.
            if (Degree == 1 && NumberKnots == 4)
            {
                return true;
            }
            double parameter, parameterOnSegment, distanceToSegment;
            IwVector3d point = new IwVector3d();
            for (int i = 0; i <= sampleCount; ++i)
            {
                // Sampling is uniform over the whole knot range, including both ends; sampleCount
                // must be positive or the division is not finite.
                parameter = (double)i / sampleCount * (KnotVector[NumberKnots - 1] - KnotVector[0]) + KnotVector[0];
                EvaluateEuclideanPoint(parameter, out point);
                if (!IwGeometryUtilities.IsPointOnSegment(start, start + direction, point, tolerance, out parameterOnSegment, out distanceToSegment))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tests whether a all the control points are coincident within a given tolerance. 
        /// </summary>
        /// <param name="tolerance">Tolerance</param>
        /// <returns>
        /// Boolean value of true or false.
        /// </returns>
        /// <remarks>
        /// To perform this test, the distance between the first control point and all other control points are evaluated and compared 
        /// against tolerance specifed. If all the distances are less than the tolerance, the curve will be considered to have only one point.          
        /// </remarks>
        /// <example>
        /// //Test if the curve is point
        /// if (nurbsCurve.IsPoint(1.0e-11))
        /// {
        ///     Console.WriteLine("Curve is a point");
        /// }
        /// else 
        /// {
        ///     Console.WriteLine("Curve is not a point");
        /// }
        /// </example>
        internal Boolean IsPoint(double tolerance)
        {
            //number of control points
            int count = NumberControlPoints;

            if (count == 1)
            {
                //there is only one control point, therefore the curve is a point
                return true;
            }
            // Comparing squared distances with the squared tolerance avoids a square root for each
            // point.
            IwVector3d first = GetEuclideanPoint(0); // first control point
            // square the tolerance for comparison purposes
            double squaredTolerance = tolerance * tolerance;
            for (int index = 1; index < count; index++)
            {
                if (first.DistanceBetweenSquared(GetEuclideanPoint(index)) > squaredTolerance)
                {
                    //if one control point is not coincident with the first control point,
                    //then the curve cannot be a point.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tests whether all the control points are coincident within a given tolerance;
        /// a curve with exactly two control points is never reported as a point.
        /// </summary>
        /// <param name="tolerance">Tolerance</param>
        /// <returns>
        /// Boolean value of true or false.
        /// </returns>
        private Boolean IsCollapsed(double tolerance)
        {
            Boolean result = false;
            // Two control points are never called collapsed here, even when they coincide.
            if (NumberControlPoints == 2)
            {
                return result;
            }
            if (IsPoint(tolerance))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Tests whether the curve points at both ends of the interval are within the given distance of each other.
        /// </summary>
        /// <param name="interval">Parameter interval</param>
        /// <param name="tolerance">Maximum distance</param>
        /// <returns>True if the end points coincide within tolerance</returns>
        internal Boolean AreIntervalEndsCoincident(IwExtent1d interval, double tolerance)
        {
            IwVector3d startPoint = default(IwVector3d);
            IwVector3d endPoint = default(IwVector3d);

            EvaluateEuclideanPoint(interval.Min, out startPoint);
            EvaluateEuclideanPoint(interval.Max, out endPoint);
            
            // The interval ends are compared by their 3D points, not their parameters.
            if (Math.Abs(endPoint.DistanceBetween(startPoint)) > tolerance)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tests whether the curve has weights.
        /// </summary>
        /// <returns>
        /// True if weights are present, else false.
        /// </returns>
        internal Boolean HasWeights()
        {
            if (m_weights == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tests whether the control points lie in one plane.
        /// </summary>
        /// <param name="tolerance">Maximum distance of a control point from the plane</param>
        /// <returns>True if the curve is planar (within tolerance), else false</returns>
        internal Boolean IsPlanar(double tolerance)
        {
            int count = NumberControlPoints;

            // Two or three control points always lie in a plane.
            if (count == 2 || count == 3)
            {
                return true;
            }
            IwVector3d firstEdge = GetEuclideanPoint(1) - GetEuclideanPoint(0);
            IwVector3d edge, normal;
            int index = 2;
            double normalLength;
            // Looks for the first control point not collinear with points 0 and 1; the cross
            // product of the two edges is the plane normal.
            do
            {
                edge = GetEuclideanPoint(index) - GetEuclideanPoint(0);
                firstEdge.CrossProduct(edge, out normal);
                ++index;
                normalLength = Math.Abs((normal - new IwVector3d(0.0, 0.0, 0.0)).Length());
            }
            while (normalLength < 1.0e-12 && index < count);
            // The loop ran out of points; if the normal is still close to zero every point is
            // collinear, which counts as planar.
            if (index == count)
            {
                if (Math.Abs((normal - new IwVector3d(0.0, 0.0, 0.0)).Length()) < 1.0e-12)
                {
                    return true;
                }
            }
            double distance;
            // Points up to the one that fixed the normal lie in the plane by construction;
            // checking starts at 3 without knowing which point that was.
            for (int i = 3; i < count; i++)
            {
                IwGeometryUtilities.PlanePointDistance(GetEuclideanPoint(0), normal, GetEuclideanPoint(i), out distance);
                if (distance > tolerance)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Evaluates the unit vector normal to the osculating plane at a parameter position along the curve,
        /// the cross product of the second and the first derivative.
        /// </summary>
        /// <param name="parameter">The parameter position at which to evaluate the curve.</param>
        /// <param name="normal">Output the unit normal of the osculating plane, or the zero vector.</param>
        internal void EvaluateOsculatingNormal(double parameter, out IwVector3d normal)
        {
            IwVector3d[] derivatives = new IwVector3d[3];
            EvaluateDerivatives(parameter, 2, true, derivatives);
            // Second cross first, so the normal points opposite to the usual binormal T x N.
            derivatives[2].CrossProduct(derivatives[1], out normal);
            // A straight or stationary point gives a zero cross product, which is left as the zero
            // vector rather than unitized.
            if (normal.Length() != 0.0)
                normal.Unitize();
        }

        /// <summary>
        /// Creates a degree 1 line between two points.
        /// </summary>
        /// <param name="start">Start point</param>
        /// <param name="end">End point</param>
        /// <param name="curve">Output NURBS curve</param>
        /// <param name="weights">Optional weights, none, one for both points, or one per point</param>
        internal static void CreateLine(IwVector3d start, IwVector3d end, out IwNurbsCurve curve, IwTArray<double> weights)
        {
            curve = null;
            // validate input
            if (weights.Size > 0)
            {
                // if weights... ensure at most 2
                if (weights.Size > 2)
                {
                    return;
                }
            }
            IwVector3d[] points = new IwVector3d[2];
            points[0] = start;
            points[1] = end;
            double[] knots = new double[4];
            knots[0] = 0;
            knots[1] = 0;
            knots[2] = 1;
            knots[3] = 1;
            if (weights.Size > 0)
            {
                IwTArray<double> pointWeights = new IwTArray<double>();
                pointWeights.SetSize(2);

                // A single weight is shared by both points; equal weights give the same straight
                // line, with only the parameter speed left as it was.
                if (weights.Size == 1)
                {
                    pointWeights[0] = weights[0];
                    pointWeights[1] = weights[0];
                }
                else
                {
                    pointWeights[0] = weights[0];
                    pointWeights[1] = weights[1];
                }
                IwVector4d[] weightedPoints = new IwVector4d[2];
                // The coordinates are not multiplied by the weight here, unlike the perspective
                // projection below, so this constructor is given point and weight as separate
                // values.
                weightedPoints[0] = new IwVector4d(points[0].x, points[0].y, points[0].z, pointWeights[0]);
                weightedPoints[1] = new IwVector4d(points[1].x, points[1].y, points[1].z, pointWeights[1]);
                curve = new IwNurbsCurve(1, knots, weightedPoints);
            }
            else
            {
                curve = new IwNurbsCurve(1, knots, points, null);
            }
        }

        /// <summary>
        /// Returns the extent for the control points.
        /// </summary>
        /// <returns>This returns the extent of the 3D points</returns>
        internal IwExtent3d GetControlPointExtent()
        {
            // Without weights the stored points are the 3D points; with weights GetEuclideanPoint converts each
            // one before use, so the two branches read different storage.
            if (Weights == null)
            {
                IwExtent3d extent = new IwExtent3d(m_controlPoints[0]);
                for (int count = NumberControlPoints, index = 1; index < count; ++index)
                {
                    extent.AddPoint3d(m_controlPoints[index]);
                }
                return extent;
            }
            IwExtent3d weightedExtent = new IwExtent3d(GetEuclideanPoint(0));
            int pointCount = NumberControlPoints;
            for (int index = 1; index < pointCount; ++index)
            {
                weightedExtent.AddPoint3d(GetEuclideanPoint(index));
            }
            return weightedExtent;
        }

        /// <summary>
        /// Projects this NURBS curve onto the given plane along a direction. 
        /// </summary>
        /// <param name="planePoint">Point on the plane</param>
        /// <param name="planeNormal">Normal vector of the plane</param>
        /// <param name="direction">Direction of projection</param>
        /// <param name="projected">Projected NURBS curve</param>
        internal void ProjectParallel(IwVector3d planePoint, IwVector3d planeNormal, IwVector3d direction, out IwNurbsCurve projected)
        {
            projected = null;
            int count = ControlPoints.Length; // local storage to reduce multiple calls

            IwVector3d[] projectedPoints = new IwVector3d[count];

            for (int i = 0; i < count; ++i)
            {
                // Each control point moves along direction until it meets the plane: t = n·(P0 -
                // P) / n·d. Direction parallel to the plane gives a zero denominator.
                projectedPoints[i] = GetEuclideanPoint(i) + planeNormal.Dot(planePoint - GetEuclideanPoint(i)) / planeNormal.Dot(direction) * direction;
            }
            IwVector3d[] weightedPoints = new IwVector3d[count];
            double[] weights = null;
            Boolean isRational = false;
            if (m_weights != null && m_weights.Length != 0)
            {
                isRational = true;
                weights = new double[count];
            }
            for (int j = 0; j < count; ++j)
            {
                double weight = 1.0;
                if (isRational)
                {
                    weight = m_weights[j];
                    weights[j] = weight;
                }
                // Points are multiplied by their weight before being passed with the weights
                // array, so the constructor expects homogeneous coordinates when weights are
                // given.
                IwVector3d weightedPoint = projectedPoints[j] * weight;
                weightedPoints[j] = weightedPoint;
            }
            projected = new IwNurbsCurve(Degree, KnotVector, weightedPoints, weights);
        }

        /// <summary>
        /// Projects this NURBS curve onto the given plane from a center of projection.
        /// </summary>
        /// <param name="planePoint">Point on the plane</param>
        /// <param name="planeNormal">Normal vector of the plane</param>
        /// <param name="center">Center of projection</param>
        /// <param name="projected">Projected NURBS curve </param>
        internal void ProjectPerspective(IwVector3d planePoint, IwVector3d planeNormal, IwVector3d center, out IwNurbsCurve projected)
        {
            int count = ControlPoints.Length; // local storage to reduce multiple calls

            IwVector3d[] projectedPoints = new IwVector3d[count];

            for (int i = 0; i < count; ++i)
            {
                // Central projection onto the plane; a control point in the plane through the
                // center parallel to the given one makes n·(C - P) zero and the result not finite.
                projectedPoints[i] = planeNormal.Dot(center - planePoint) / planeNormal.Dot(center - GetEuclideanPoint(i)) * GetEuclideanPoint(i) + planeNormal.Dot(planePoint - GetEuclideanPoint(i)) / planeNormal.Dot(center - GetEuclideanPoint(i)) * center;
            }

            IwVector4d[] weightedPoints = new IwVector4d[count];
            double[] weights = new double[count];
            for (int j = 0; j < count; ++j)
            {
                if (Weights != null)
                {
                    // Perspective projection stays rational through the weights: each weight is
                    // scaled by n·(C - P), but only when the curve already has weights.
                    weights[j] = Weights[j] * planeNormal.Dot(center - GetEuclideanPoint(j));
                }
                else
                {
                    // A polynomial curve keeps unit weights, so the result differs from an exact
                    // perspective map.
                    weights[j] = 1.0;
                }
            }
            for (int j = 0; j < count; ++j)
            {
                double weight = weights[j];
                weightedPoints[j] = new IwVector4d(weight * projectedPoints[j].x, weight * projectedPoints[j].y, weight * projectedPoints[j].z, weight);
            }
            projected = new IwNurbsCurve(Degree, KnotVector, weightedPoints);
        }

        /// <summary>
        /// Projects this NURBS curve onto the given plane. 
        /// </summary>
        /// <param name="projectionType">Projection Type</param>
        /// <param name="planePoint">Point on the plane</param>
        /// <param name="planeNormal">Normal vector of the plane</param>
        /// <param name="directionOrCenter">Direction of projection or center of projection</param>
        /// <param name="projected">Projected NURBS curve</param>
        internal void Project(IwProjectionType projectionType, IwVector3d planePoint, IwVector3d planeNormal, IwVector3d directionOrCenter, out IwNurbsCurve projected)
        {
            projected = null;

            if (projectionType == IwProjectionType.Parallel)
            {
                ProjectParallel(planePoint, planeNormal, directionOrCenter, out projected);
            }
            // Any other projection type leaves projected as null.
            if (projectionType == IwProjectionType.Perspective)
            {
                ProjectPerspective(planePoint, planeNormal, directionOrCenter, out projected);
            }
        }

        /// <summary>
        /// Joins the given curve to the end of this curve.
        /// </summary>
        /// <param name="other">The curve to append</param>
        /// <param name="joined">The joined curve</param>
        /// <param name="removeKnots">Whether knot removal is applied to the joined curve</param>
        internal void Join(IwNurbsCurve other, out IwNurbsCurve joined, Boolean removeKnots = true)
        {
            Concatenate(other, out joined);
            if (joined == null) return;
            if (removeKnots == true)
            {
                // 1e-11 is the tolerance for removing knots that the join left unnecessary; the
                // count removed is not used.
                int result = joined.RemoveRemovableKnots(1.0e-11);
            }
        }

        /// <summary>
        /// Appends the given curve to the end of this curve. The curves must connect;
        /// the curve of lower degree is degree elevated first.
        /// </summary>
        /// <param name="other">The curve to append</param>
        /// <param name="joined">The joined curve</param>
        internal void Concatenate(IwNurbsCurve other, out IwNurbsCurve joined)
        {
            // Both curves are copied because degree elevation and the knot shift below change
            // them.
            IwNurbsCurve first = new IwNurbsCurve(this);
            IwNurbsCurve second = new IwNurbsCurve(other);
            // The end of this curve and the start of the other must agree within 1e-10, or an
            // exception is thrown.
            if (A.NurbsNumerics.Distance(first.GetEndPoint(), second.GetStartPoint()) > 1.0e-10)
            {
                throw new Exception(A.ac.ij(24313));
            }
            IwVector3d endPoint = first.GetEndPoint();
            IwVector3d startPoint = second.GetStartPoint();
            double gap = (endPoint).DistanceBetween(startPoint);
            int degree = first.Degree;
            if (first.Degree > second.Degree)
            {
                second.RaiseCurveDegree(first.Degree - second.Degree);
                degree = first.Degree;
            }
            else if (first.Degree < second.Degree)
            {
                first.RaiseCurveDegree(second.Degree - first.Degree);
                degree = second.Degree;
            }
            // The second knot vector is shifted so that it begins where the first one ends, so
            // parameters run on continuously.
            double shift = first.KnotVector[first.NumberKnots - 1] - second.KnotVector[0];
            for (int k = 0; k < second.NumberKnots; k++)
            {
                second.KnotVector[k] = second.KnotVector[k] + shift;
            }
            // The shared end knot is kept once and the duplicates of the clamped start of the
            // second are dropped, so the join knot has multiplicity degree and the curves join
            // with C0 continuity.
            double[] knots = new double[first.NumberKnots + second.NumberKnots - degree - 2];
            for (int m = 0; m < first.NumberKnots; m++)
            {
                knots[m] = first.KnotVector[m];
            }
            for (int n = 0; n < second.NumberKnots - degree - 2; n++)
            {
                // The last knot of the first curve stays at its end value; from there the interior
                // knots of the second curve follow.
                knots[n + first.NumberKnots - 1] = second.KnotVector[n + degree + 1];
            }
            knots[knots.Length - 1] = second.KnotVector[second.NumberKnots - 1];
            IwVector4d[] points = new IwVector4d[first.NumberControlPoints + second.NumberControlPoints - 1];
            for (int p = 0; p < first.NumberControlPoints; p++)
            {
                points[p] = first.GetRationalPoint(p);
            }
            for (int q = 0; q < second.NumberControlPoints - 1; q++)
            {
                // The first control point of the second curve coincides with the last of the
                // first, so it is skipped; both count one point fewer together.
                points[q + first.NumberControlPoints] = second.GetRationalPoint(q + 1);
            }
            joined = new IwNurbsCurve(degree, knots, true, points);
        }

        /// <summary>
        /// Links two connecting NURBS curves with tangent continuity.
        /// </summary>
        /// <param name="first">First nurbs curve.</param>        
        /// <param name="second">Second nurbs curve</param>        
        /// <param name="tolerance">Tolerance</param>        
        /// <param name="angleTolerance">Maximum angle between the tangents, in radians</param>        
        /// <param name="linked">Output of nurbs curve object</param>
        internal static void LinkTangent(IwNurbsCurve first, IwNurbsCurve second, double tolerance, double angleTolerance, out IwNurbsCurve linked)
        {
            Link(first, second, tolerance, angleTolerance, IwContinuityType.GeometricContinuity1, out linked);
        }

        /// <summary>
        /// Links two connecting NURBS curves, adjusting the start of the second curve to the requested continuity.
        /// </summary>
        /// <param name="first">Nurbs A</param>
        /// <param name="second">Nurbs B</param>
        /// <param name="tolerance">Tolerance</param>
        /// <param name="angleTolerance">Maximum angle between the tangents, in radians</param>
        /// <param name="continuity">Connection type</param>
        /// <param name="linked">Output object type</param>
        internal static void Link(IwNurbsCurve first, IwNurbsCurve second, double tolerance, double angleTolerance, IwContinuityType continuity, out IwNurbsCurve linked)
        {
            IwNurbsCurve g = new IwNurbsCurve(first);
            IwNurbsCurve h = new IwNurbsCurve(second);
            // The tolerance here is 1e-12, tighter than Concatenate's 1e-10; the tolerance
            // argument is not used for it.
            if (A.NurbsNumerics.Distance(g.GetEndPoint(), h.GetStartPoint()) > 1.0e-12)
            {
                throw new Exception(A.ac.ij(24313));
            }
            // Moves the start of the second curve exactly onto the end of the first so the join
            // has no gap.
            h.SetEndControlPoint(g.GetEndControlPoint(), true);
            if (g.Degree > h.Degree)
            {
                h.RaiseCurveDegree(g.Degree - h.Degree);
            }
            else if (g.Degree < h.Degree)
            {
                g.RaiseCurveDegree(h.Degree - g.Degree);
            }
            double shift = g.KnotVector[g.NumberKnots - 1] - h.KnotVector[0];
            for (int t = 0; t < h.NumberKnots; t++)
            {
                h.KnotVector[t] = h.KnotVector[t] + shift;
            }
            IwVector3d[] derivatives = new IwVector3d[3];
            g.EvaluateDerivatives(g.KnotVector[g.NumberKnots - 1], 2, true, derivatives);
            IwVector3d firstTangent = derivatives[1];
            IwVector3d firstCurvature = derivatives[2];
            h.EvaluateDerivatives(h.KnotVector[0], 2, true, derivatives);
            IwVector3d secondTangent = derivatives[1];
            IwVector3d secondCurvature = derivatives[2];
            // Only directions near each other are made tangent; a larger turn is refused instead
            // of bending the second curve.
            if (firstTangent.AngleBetweenInRadians(secondTangent) > angleTolerance)
            {
                throw new Exception(A.ac.ij(24394));
            }
            // ControlPoints holds weighted coordinates, so the new point is multiplied by the
            // weight of control point 1 when written back.
            double weight = h.Weights[1];
            // The length of the second curve's first leg is kept and only its direction is turned
            // to the incoming tangent, giving G1 without changing speed.
            double tangentLength = (h.GetEuclideanPoint(1) - h.GetStartPoint()).Length();
            firstTangent.Unitize();
            firstTangent *= tangentLength;
            IwVector3d newPoint;
            newPoint = firstTangent + h.GetStartPoint();
            h.ControlPoints[1] = newPoint * weight;
            // Curvature is evaluated again because moving control point 1 changed the second
            // derivative at the start.
            h.EvaluateDerivatives(h.KnotVector[0], 2, true, derivatives);
            secondCurvature = derivatives[2];
            if (continuity == IwContinuityType.GeometricContinuity1And2)
            {
                // Zero curvature on either side skips the angle test, so a straight end joins
                // either curve.
                if (firstCurvature.Length() >= 1e-12 && secondCurvature.Length() >= 1e-12 && firstCurvature.AngleBetweenInRadians(secondCurvature) > angleTolerance)
                {
                    throw new Exception(A.ac.ij(24461));
                }
            }

            if (continuity == IwContinuityType.GeometricContinuity1And2)
            {
                if (h.NumberControlPoints > 2)
                {
                    // Starting from the clamped start, the first two nonzero knot differences set
                    // the coefficients of the second-derivative formula for the first three
                    // rational control points.
                    double firstSpan = h.KnotVector[h.Degree + 1] - h.KnotVector[0];
                    double secondSpan = h.KnotVector[h.Degree + 2] - h.KnotVector[0];
                    double weight0 = h.Weights[0];
                    double weight1 = h.Weights[1];
                    double weight2 = h.Weights[2];
                    double degree = g.Degree;
                    IwVector3d point0 = h.GetEuclideanPoint(0);
                    IwVector3d point1 = h.GetEuclideanPoint(1);
                    if (firstCurvature.Length() > 1e-12)
                    {
                        firstCurvature.Unitize();
                    }
                    // The incoming curvature direction is used, scaled to the current curvature
                    // magnitude of the second curve, so only the direction of the second
                    // derivative changes.
                    firstCurvature *= secondCurvature.Length();
                    // Solves the rational start second-derivative formula for control point 2; the
                    // steps below must stay in this order because each builds on point2.
                    IwVector3d point2 = firstCurvature * weight0 / degree + 2.0 * degree * ((weight1 - weight0) / (firstSpan * firstSpan)) * (point1 - point0);
                    point2 = point2 * firstSpan / (degree - 1.0);
                    point2 += (weight0 / firstSpan - (firstSpan + secondSpan) * weight1 / (secondSpan * firstSpan) + weight2 / secondSpan) * point0;
                    point2 = point2 - weight0 * point0 / firstSpan + (firstSpan + secondSpan) * weight1 / (secondSpan * firstSpan) * point1;
                    point2 = point2 * secondSpan / weight2;
                    h.ControlPoints[2] = point2 * weight2;
                }
            }
            g.Concatenate(h, out linked);
        }

        /// <summary>
        /// Links a chain of connecting curves with tangent continuity.
        /// </summary>
        /// <param name="curves">Curves to link, in order</param>
        /// <param name="tolerance">Tolerance</param>
        /// <param name="angleTolerance">Maximum angle between the tangents, in radians</param>
        /// <param name="linked">Output object as nurbs</param>
        internal static void LinkAll(IwTArray<IwNurbsCurve> curves, double tolerance, double angleTolerance, out IwNurbsCurve linked)
        {
            // An empty array throws; one curve is returned as it is, not copied.
            linked = curves[0];
            int index = 1;
            while (index < curves.Size)
            {
                LinkTangent(linked, curves[index], tolerance, angleTolerance, out linked);
                index++;
            }
        }

        /// <summary>
        /// Computes the arc length of each distinct knot span by numerical integration.
        /// </summary>
        /// <param name="integrationOrder">Order of the numerical integration</param>
        /// <param name="spanLengths">Receives the arc length of each span</param>
        internal void ComputeSpanArcLengths(int integrationOrder, IwTArray<double> spanLengths)
        {
            spanLengths.ReSet();
            int knot = 0;
            for (int spanEnd = NumberKnots - Degree - 1; knot < spanEnd; knot++)
            {
                ValueFunction integrand = new ValueFunction(EvaluateSpeed);
                // Spans of repeated knots have zero length and are skipped, so exactly one length
                // is added for each distinct nonempty span.
                int multiplicity = FindKnotMultiplicity(KnotVector[knot]);
                if (multiplicity <= 1)
                {
                    double length;
                    A.NurbsNumerics.GaussLegendreIntegrate(integrand, integrationOrder, KnotVector[knot], KnotVector[knot + 1], out length);
                    spanLengths.Add(length);
                }
                else if (multiplicity > 1)
                {
                    // Moves to the last copy of a repeated knot so the span integrated starts at
                    // its distinct value.
                    knot = knot + multiplicity - 1;
                    // Repeated knots at the end of the vector mean no span is left.
                    if (knot >= NumberKnots - 1)
                    {
                        return;
                    }
                    double length;
                    A.NurbsNumerics.GaussLegendreIntegrate(integrand, integrationOrder, KnotVector[knot], KnotVector[knot + 1], out length);
                    spanLengths.Add(length);
                }
            }
        }

        /// <summary>
        /// Computes the arc length of the curve over the given parameter interval.
        /// </summary>
        /// <param name="interval">Parameter interval</param>
        /// <param name="integrationOrder">Order of the numerical integration</param>
        /// <param name="length">The arc length between the interval ends</param>
        internal void ComputeArcLength(IwExtent1d interval, int integrationOrder, out double length)
        {
            double endLength = 0;
            double startLength = 0;
            EvaluateArcLength(integrationOrder, interval.Max, null, out endLength);
            EvaluateArcLength(integrationOrder, interval.Min, null, out startLength);
            // The absolute value makes the result the same when Min and Max are swapped.
            length = Math.Abs(endLength - startLength);
        }

        /// <summary>
        /// Evaluates the arc length from the start of the curve to a parameter position.
        /// </summary>
        /// <param name="integrationOrder">Order of the numerical integration</param>
        /// <param name="parameter">Parameter position on the curve</param>
        /// <param name="spanLengths">Previously computed span arc lengths, or null</param>
        /// <param name="arcLength">Output the arc length</param>
        internal void EvaluateArcLength(int integrationOrder, double parameter, IwTArray<double> spanLengths, out double arcLength)
        {
            int spanCount = FindDistinctSpan(parameter);
            int knotIndex = FindSpan(parameter, true);
            IwTArray<double> lengths;
            // Passing lengths from an earlier ComputeSpanArcLengths avoids integrating the whole
            // curve again on every call; they must be from this curve and this knot vector.
            if (spanLengths != null) // reuse the span lengths passed in
            {
                lengths = spanLengths;
            }
            else // otherwise compute them
            {
                lengths = new IwTArray<double>();
                ComputeSpanArcLengths(integrationOrder, lengths);
            }
            double total = 0;
            double partial;

            // The whole spans before the parameter are summed, then the partial span up to the
            // parameter is added by integration from its start knot.
            for (int j = 0; j < spanCount; j++)
            {
                total += lengths[j];
            }
            ValueFunction integrand = new ValueFunction(EvaluateSpeed);

            A.NurbsNumerics.GaussLegendreIntegrate(integrand, integrationOrder, KnotVector[knotIndex], parameter, out partial);
            total += partial;

            arcLength = total;
        }

        /// <summary>
        /// Finds the span that contains the given arc length.
        /// </summary>
        /// <param name="arcLength">Arc length</param>
        /// <param name="spanLengths">Arc length of each span</param>
        /// <param name="span">Index of the span, or -1</param>
        internal void FindArcLengthSpan(double arcLength, IwTArray<double> spanLengths, out int span)
        {
            span = -1;
            double sum = 0;
            int index = 0;
            // Walks the running sum and returns the span whose range [sum, sum + next) holds the
            // arc length; the test begins after span 0's own length, so a length within span 0 is
            // not caught here.
            while (index < spanLengths.Size - 1)
            {
                sum += spanLengths[index];
                if (arcLength >= sum)
                {
                    if (arcLength < sum + spanLengths[index + 1])
                    {
                        span = index;
                        return;
                    }
                }
                ++index;
            }
            sum += spanLengths.LastElement;
            // An arc length within 1e-5 of the total maps to the last span, so the exact end of
            // the curve is accepted despite integration error.
            if (Math.Abs(arcLength - sum) < 1.0e-5)
            {
                span = spanLengths.Size - 1;
                return;
            }
            // Out of range throws; any other length not matched leaves span at -1.
            if (arcLength < 0.0 || arcLength > sum)
            {
                throw new ArgumentException(A.ac.ij(24530));
            }
        }

        /// <summary>
        /// Computes the curve parameter at the given arc length.
        /// </summary>
        /// <param name="arcLength">Arc length</param>
        /// <param name="spanLengths">Arc length of each span</param>
        /// <returns>The parameter at the arc length.</returns>
        internal double ParameterAtArcLength(double arcLength, IwTArray<double> spanLengths)
        {
            A.NurbsCurveArcLengthFunction lengthFunction = new A.NurbsCurveArcLengthFunction(this, spanLengths);
            ValueAndDerivativeFunction function = new ValueAndDerivativeFunction(lengthFunction.EvaluateArcLengthAndSpeed);
            int span;
            FindArcLengthSpan(arcLength, spanLengths, out span);
            int knotIndex;
            FindNthDistinctKnot(span + 1, out knotIndex);
            double parameter;
            // A span index at or past the last control-point index gives the knot itself instead
            // of a root search.
            if (knotIndex >= NumberKnots - Degree)
            {
                parameter = KnotVector[knotIndex];
            }
            else
            {
                // Root search inside one knot span, to 1e-6, for the parameter whose arc length
                // equals the target.
                parameter = A.NurbsNumerics.FindParameterAtValue(function, KnotVector[knotIndex], KnotVector[knotIndex + 1], 1e-06, arcLength);
            }
            return parameter;
        }

        /// <summary>
        /// Recursively halves the interval until the function is approximated within tolerance on each piece,
        /// collecting the Bezier coefficients and the level of each piece.
        /// </summary>
        /// <param name="function">Function to approximate</param>
        /// <param name="sampleCount">Number of samples</param>
        /// <param name="segmentCount">Segment counter</param>
        /// <param name="tolerance">Tolerance</param>
        /// <param name="maxLevel">Maximum subdivision level</param>
        /// <param name="degree">Degree</param>
        /// <param name="deepestLevel">Deepest level reached</param>
        /// <param name="coefficients">Collected coefficients</param>
        /// <param name="levels">Level of each segment</param>
        /// <param name="start">Interval start</param>
        /// <param name="end">Interval end</param>
        /// <param name="level">Current level</param>
        /// <param name="origin">Start of the whole range</param>
        /// <param name="firstMatrix">First matrix</param>
        /// <param name="conversionMatrix">Conversion matrix</param>
        private static void SubdivideToBezier(ValueFunction function, int sampleCount, ref int segmentCount, double tolerance, int maxLevel, int degree, ref int deepestLevel, ref IwTArray<double> coefficients, ref IwTArray<int> levels,
            double start, double end, int level, double origin, ref double[][] firstMatrix, ref double[][] conversionMatrix)
        {
            double[] series;
            A.NurbsNumerics.ChebyshevCoefficients(function, start, end, sampleCount, out series);
            double residual = 0;
            int index;
            // The sum of terms past degree serves as the error of a truncation to degree; below
            // tolerance, or once maxLevel is passed, the piece is accepted.
            for (index = degree + 1; index < sampleCount; index++)
            {
                residual += series[index];
            }
            if (Math.Abs(residual) < tolerance || level > maxLevel)
            {
                double[] transformed;
                A.NurbsNumerics.ChebyshevToPower(series, out transformed);
                A.NurbsNumerics.PowerCoefficientsToInterval(0.0, 1.0, transformed);

                var truncated = new double[degree + 1];
                int z;
                for (z = 0; z <= degree; z++)
                {
                    truncated[z] = transformed[z];
                }

                double[] bezier;
                bezier = A.NurbsNumerics.Multiply(conversionMatrix, truncated);
                int k;
                for (k = 1; k <= degree; k++)
                {
                    coefficients.Add(bezier[k]);
                }
                // Only the first piece adds its coefficient 0, at the front, which gives
                // segmentCount * degree + 1 coefficients in all.
                if (start == origin)
                {
                    coefficients.InsertAt(0, bezier[0]);
                }
                levels.Add(level);
                deepestLevel = Math.Max(level, deepestLevel);
                segmentCount = segmentCount + 1;
                return;
            }

            double middle = ((start + end) / 2);
            // Left then right half, so pieces and their levels are collected in parameter order.
            SubdivideToBezier(function, sampleCount, ref segmentCount, tolerance, maxLevel, degree, ref deepestLevel, ref coefficients, ref levels, start, middle, level + 1, origin, ref firstMatrix, ref conversionMatrix);
            SubdivideToBezier(function, sampleCount, ref segmentCount, tolerance, maxLevel, degree, ref deepestLevel, ref coefficients, ref levels, middle, end, level + 1, origin, ref firstMatrix, ref conversionMatrix);
        }

        /// <summary>
        /// Approximates a function over an interval by a piecewise polynomial.
        /// </summary>
        /// <param name="function">Function to approximate</param>
        /// <param name="sampleCount">Number of samples</param>
        /// <param name="start">Interval start</param>
        /// <param name="end">Interval end</param>
        /// <param name="degree">Degree</param>
        /// <param name="tolerance">Tolerance</param>
        /// <param name="maxLevel">Maximum subdivision level</param>
        /// <param name="approximation">The approximation</param>
        internal static void ApproximateFunction(ValueFunction function, int sampleCount, double start, double end, int degree, double tolerance, int maxLevel, out A.ScalarBSplineFunction approximation)
        {
            int segmentCount = 0;
            int deepestLevel = 0;
            IwTArray<double> coefficients = new IwTArray<double>();
            IwTArray<int> levels = new IwTArray<int>();
            double[][] firstMatrix;
            A.NurbsNumerics.BezierMatrix(degree, out firstMatrix);
            double[][] conversionMatrix;
            A.NurbsNumerics.InvertBezierMatrix(degree, firstMatrix, out conversionMatrix);
            SubdivideToBezier(function, sampleCount, ref segmentCount, tolerance, maxLevel, degree, ref deepestLevel, ref coefficients, ref levels, start, end, 1, start, ref firstMatrix, ref conversionMatrix);
            double knot = 0;
            int lastIndex = segmentCount * degree;
            double[] knots = new double[lastIndex + degree + 2];
            int v, w;
            for (v = 0; v <= segmentCount; v++)
            {
                for (w = 1; w <= degree; w++)
                {
                    knots[w + degree * v] = knot;
                }
                // A piece at level L covers 2^(deepest - L) units of the finest step, so the knot
                // spacing follows the actual piece sizes before rescaling.
                knot += Math.Pow(2, (deepestLevel - levels[v]));
            }
            int x;
            for (x = 1; x < degree + 1; x++)
            {
                // Repeats the last knot to close the clamped end.
                knots[lastIndex + x + 1] = knots[lastIndex + x];
            }
            for (int y = 0; y <= lastIndex + degree + 1; y++)
            {
                // Rescales so the last knot equals end; the first knot stays 0, so this maps onto
                // [start, end] only when start is 0.
                knots[y] = knots[y] * (end / knots[lastIndex + degree + 1]);
            }
            double[] values;

            values = new double[coefficients.Size];
            for (int z = 0; z < coefficients.Size; z++)
            {
                values[z] = coefficients[z];
            }
            approximation = (new A.ScalarBSplineFunction(2, knots, values));
        }

        /// <summary>
        /// Samples a function at arc lengths uniformly distributed along the curve and fits the samples.
        /// </summary>
        /// <param name="function">Function evaluated at each arc length</param>
        /// <param name="sampleCount">Number of sample intervals</param>
        /// <param name="degree">Degree of the fit</param>
        /// <param name="fit">Output return</param>
        internal void FitOverArcLength(ValueFunction function, int sampleCount, int degree, out A.ScalarBSplineFunction fit)
        {
            IwTArray<double> values = new IwTArray<double>();
            IwTArray<double> arcLengths = new IwTArray<double>();
            double totalLength;
            IwTArray<double> spanLengths = new IwTArray<double>();
            // Span lengths come from order-20 integration, while the partial span below uses order
            // 10.
            ComputeSpanArcLengths(20, spanLengths);
            EvaluateArcLength(10, KnotVector[NumberKnots - 1], spanLengths, out totalLength);
            for (int i = 0; i <= sampleCount; i++)
            {
                // Samples are spaced uniformly in arc length from 0 to the total, with sampleCount
                // intervals and sampleCount + 1 samples.
                arcLengths.Add(totalLength / sampleCount * i);
                double value;
                function.Invoke(totalLength / sampleCount * i, out value);
                values.Add(value);
            }
            double[] valueArray = new double[values.Size];
            for (int i = 0; i < valueArray.Length; i++)
            {
                valueArray[i] = values[i];
            }
            fit = InterpolateScalars(degree, arcLengths, valueArray);
        }

        /// <summary>
        /// Respaces the distinct knots so that each knot span equals its arc length.
        /// </summary>
        internal void ReparameterizeKnotsByArcLength()
        {
            MergeCloseKnots(1e-12);
            IwTArray<double> spanLengths = new IwTArray<double>();
            ComputeSpanArcLengths(20, spanLengths);
            IwTArray<double> knots = new IwTArray<double>();
            IwTArray<int> multiplicities = new IwTArray<int>();
            GetKnots(knots, multiplicities);
            // There must be exactly one more distinct knot than span length, or the respacing
            // below would misalign.
            IwAssert.IsTrue(knots.Size == spanLengths.Size + 1);
            // The new knots start at 0, and each span gets a width equal to its arc length, so
            // parameter tracks arc length at the knots; multiplicities are kept.
            knots[0] = 0;
            for (int i = 1; i < spanLengths.Size + 1; i++)
            {
                knots[i] = knots[i - 1] + spanLengths[i - 1];
            }
            m_basis.SetKnotVector(knots, multiplicities);
        }
    }
}
