/*
 * Builds NURBS curves that either pass through given points or approximate them, and produces the
 * parameter and knot vectors those solvers need. Each solver follows the same path: assign each
 * point a parameter, usually from chord lengths, build a knot vector over those parameters, fill a
 * collocation matrix with basis-function values at the parameters, then LU-solve it with the
 * points as right-hand side to get control points for a new IwNurbsCurve. Variants handle closed
 * curves, rational points, a scalar function, end tangents, cubic Hermite data and weighted least
 * squares with exact constraints. All methods are static and share no state; they communicate only
 * through their array arguments.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using A;

namespace Teltazo.SolidsSharp.Curve
{
    public partial class IwNurbsCurve : IDisposable
    {
        /// <summary>
        /// Interpolates the n+1 points with a closed curve of the given degree. Chord parameters
        /// and a periodically extended knot vector are built first. An (n+1)×(n+1) system ties each
        /// point to the basis functions active at its parameter, with columns wrapping past the
        /// last point. After the solve, the first degree control points are appended again at the
        /// end so the curve closes on itself.
        /// </summary>
        internal static void InterpolateClosed(IwVector3d[] points,
        int degree,
        out IwNurbsCurve curve)
        {
            // n, the index of the last point; the system has n+1 unknowns.
            int lastIndex = points.Length - 1;

            // chordal spacing of the points
            double[] parameters;
            // The parameters run from 0 up to a value below 1, because the closing chord back to
            // the first point also counts toward the total length.
            ComputeClosedChordParameters(points, out parameters);

            double[] knots;
            // Returns lastIndex + 2*degree + 2 knots, which is (n+1+degree) control points plus
            // degree+1, matching the control array built further down.
            ComputeClosedKnots(parameters, degree, out knots);

            double[][] matrix;

            // Square collocation matrix with one row per point and one column per distinct control
            // point before the wrapped copies are appended.
            matrix = new double[lastIndex + 1][];
            for (int row = 0; row < lastIndex + 1; row++)
            {
                matrix[row] = new double[lastIndex + 1];
                for (int column = 0; column < lastIndex + 1; column++)
                {
                    matrix[row][column] = 0;
                }
            }

            IwNurbsBasis basis;
            basis = new IwNurbsBasis(degree, knots);
            int pointCount;
            double[] basisValues;
            pointCount = lastIndex + 1;
            // A single buffer is reused for every row; each ComputeBasisFcns call overwrites it
            // with the degree+1 nonzero basis values for that parameter.
            basisValues = CreateBasisBuffer();
            for (int row = 0; row <= lastIndex; row++)
            {
                int span;
                // span is the knot interval containing the parameter; basisValues[0..degree]
                // belong to control points span-degree through span.
                basis.ComputeBasisFcns(parameters[row], basisValues, out span);

                // columns wrap around for the closed curve
                int column = span - degree;
                // Example: 5 points, degree 3, span 6 gives columns 3, 4, then 5 wraps to 0 and
                // the next entry goes to column 1. Each entry is reduced by pointCount at most
                // once.
                for (int index = 0; index <= degree; index++)
                {
                    // A column past the last point refers to a repeated control point, which is
                    // the same unknown as an early one, so its value is added to that early
                    // column.
                    if (column >= pointCount)
                    {
                        column = column - pointCount;
                        matrix[row][column] = basisValues[index];
                        column++;
                    }
                    else
                    {
                        matrix[row][column] = basisValues[index];
                        column++;
                    }
                }
            }

            int[] pivots;
            double determinant;
            pivots = new int[lastIndex + 1];
            // LU decomposition
            A.NurbsNumerics.LUDecompose(ref matrix, out pivots, out determinant);
            // The code reads the solved control points back out of points, so from here on points
            // holds control points rather than data points.
            A.NurbsNumerics.LUBackSubstitute(ref matrix, ref pivots, ref points);

            // the first control points repeat at the end
            IwVector3d[] controlPoints;
            // Holds the n+1 solved points plus degree repeats, which is knots.Length - degree - 1.
            controlPoints = new IwVector3d[lastIndex + degree + 1];

            for (int index = 0; index < lastIndex + 1; index++)
            {
                controlPoints[index] = points[index];
            }

            // Example: 5 points, degree 3: entries 5, 6 and 7 get copies of points 0, 1 and 2.
            for (int index = lastIndex + 1; index < lastIndex + degree + 1; index++)
            {
                controlPoints[index] = points[index - lastIndex - 1];
            }

            curve = new IwNurbsCurve(degree, knots, controlPoints, null);
        }

        /// <summary>
        /// Computes a closed knot vector whose interior knots are running averages of three
        /// consecutive parameters, whatever the degree. Then it extends the vector periodically on
        /// both sides in the same way as ComputeClosedKnots. Example with degree 2 and parameters
        /// {0, .25, .5, .75}: the averages give knots[3]=.25 and knots[4]=.5, the wrapped tail
        /// gives knots[5]=.75, and knots[2]=0, knots[6]=1 are fixed. The extension then yields
        /// {-.5, -.25, 0, .25, .5, .75, 1, 1.25, 1.5}.
        /// </summary>
        internal static void ComputeClosedAveragedKnots(double[] parameters,
        int degree,
        out double[] knots)
        {
            int lastIndex = parameters.Length - 1;

            // Same length as ComputeClosedKnots: lastIndex + 2*degree + 2.
            knots = new double[lastIndex + 2 * degree + 2];

            int index = 0;
            double sum = 0.0;
            // Width of the averaging window; it is fixed at 3 and does not depend on degree.
            int span = 3;

            index = 0;
            // Each window parameters[index..index+2] fills knots[index+1+degree]. The loop stops
            // at the last window that fits inside the array, so it writes up to
            // knots[lastIndex-1+degree].
            while (index <= lastIndex - span + 1)
            {
                sum = 0.0;

                for (int k = index; k <= index + span - 1; k++)
                {
                    sum += parameters[k];
                }

                knots[index + 1 + degree] = 1.0 / span * sum;
                index++;
            }

            sum = 0.0;

            // The final window holds the last two parameters plus the first point's parameter one
            // period later.
            for (int k = lastIndex - span + 2; k <= lastIndex; k++)
            {
                sum += parameters[k];
            }

            // The added 1 stands for the first parameter, 0, shifted by the period 1, which closes
            // the window around the loop.
            sum = sum + 1;
            knots[lastIndex - span + degree + 3] = 1.0 / span * sum;

            // Pins the start of the main period at 0 and its end, knots[lastIndex+degree+1], at 1.
            knots[degree] = 0.0;
            knots[(lastIndex - span + degree) + 4] = 1.0;

            int end = lastIndex + degree;
            index = 0;

            // k and index step together, so the loop runs exactly degree times.
            for (int k = degree - 1; (k >= 0) && index <= degree - 1; k--, index++)
            {
                // Left side: each new knot copies, going leftward, a spacing taken from the end of
                // the period. Right side: each new knot copies a spacing from the start. Every
                // step reads the knot written in the step before, so the writes must run outward
                // in this order.
                knots[(degree - index) - 1] = knots[degree - index] - (knots[(end - index + 1)] - knots[(end - index)]);
                knots[(end + index + 2)] = knots[(end + index + 1)] + (knots[(degree + index + 1)] - knots[(degree + index)]);
            }
        }

        /// <summary>
        /// Places the parameters directly as knots: knots[degree+i] = parameters[i] and
        /// knots[lastIndex+degree+1] = 1. It then extends the vector periodically by degree knots
        /// on each side. Example with degree 2 and parameters {0, .25, .5, .75}: the core is 0,
        /// .25, .5, .75, 1, and the result is {-.5, -.25, 0, .25, .5, .75, 1, 1.25, 1.5}.
        /// </summary>
        internal static void ComputeClosedKnots(double[] parameters,
        int degree,
        out double[] knots)
        {
            int lastIndex = parameters.Length - 1;

            knots = new double[lastIndex + 2 * degree + 2];

            int index = 0;

            index = 0;
            while (index <= lastIndex)
            {
                // Parameters must rise from 0 and stay below 1, as ComputeClosedChordParameters
                // produces them, so the core knots increase.
                knots[index + degree] = parameters[index];
                index++;
            }

            // The end of the period; the gap between the last parameter and 1 is the closing
            // chord's share.
            knots[lastIndex + degree + 1] = 1.0;

            int end = lastIndex + degree;
            index = 0;

            // Runs degree times; each pass adds one knot on the left and one on the right.
            for (int k = degree - 1; (k >= 0) && index <= degree - 1; k--, index++)
            {
                // Mirrors the spacing of the last core intervals onto the left, so the knots
                // before 0 repeat the spacing just before 1.
                knots[(degree - index) - 1] = knots[degree - index] - (knots[(end - index + 1)] - knots[(end - index)]);
                // Copies the spacing of the first core intervals onto the right, so the knots
                // after 1 repeat the spacing just after 0.
                knots[(end + index + 2)] = knots[(end + index + 1)] + (knots[(degree + index + 1)] - knots[(degree + index)]);
            }
        }

        /// <summary>
        /// Assigns each point its cumulative chord length divided by the length of the closed
        /// polygon. parameters[0] is 0 and the values never reach 1.
        /// </summary>
        private static void ComputeClosedChordParameters(IwVector3d[] points,
        out double[] parameters)
        {
            parameters = new double[points.Length];
            parameters[0] = 0.0;

            // total length includes the closing segment
            double totalLength = 0.0;
            for (int index = 1; index < points.Length; index++)
            {
                totalLength += A.NurbsNumerics.Distance(points[index], points[index - 1]);
            }

            // Adding the closing segment leaves a gap between the last parameter and 1.
            // ComputeClosedKnots ends the period at 1 and fills that gap.
            totalLength += A.NurbsNumerics.Distance(points[points.Length - 1], points[0]);

            for (int index = 1; index < points.Length; index++)
            {
                // Example: four corners of a unit square give total 4 and parameters {0, .25, .5,
                // .75}.
                parameters[index] = parameters[index - 1] + points[index].DistanceBetween(points[index - 1]) / totalLength;
            }
        }

        /// <summary>
        /// Interpolates open data with a clamped knot vector averaged from the given parameters. It
        /// first removes consecutive points closer than 1e-12, along with their parameters,
        /// lowering the degree if too few points remain. The banded system is then solved with
        /// lower and upper bandwidth degree-1.
        /// </summary>
        internal static void Interpolate(IwTArray<IwVector3d> points,
        IwTArray<double> parameters,
        int degree,
        out IwNurbsCurve curve)
        {
            // remove coincident points
            for (int index = 0; index < points.Size - 1; index++)
            {
                IwVector3d point;
                point = points[index];
                if (point.DistanceBetween(
                    points[index + 1]) < 1e-12)
                {
                    // Removing the next entry from both arrays keeps points and parameters
                    // aligned. These arrays are the caller's own IwTArray arguments, which are
                    // changed in place.
                    points.RemoveAt(index + 1);
                    parameters.RemoveAt(index + 1);
                    // Stepping back rechecks the same point against its new neighbour, so a run of
                    // coincident points collapses to one.
                    index--;
                }
            }

            // Example: degree 3 with only 3 distinct points drops to degree 2, since degree+1
            // points are needed.
            if (points.Size < degree + 1)
            {
                degree = points.Size - 1;
            }

            // A single distinct point leaves degree 0, handled by a one-point curve instead of a
            // linear solve.
            if (degree == 0)
            {
                IwVector3d point;
                point = points[0];
                CreateSinglePointCurve(point.CreateVector4d(), out curve);
                return;
            }

            int lastIndex = points.Size - 1;

            double[] knots;
            // n+1 control points plus degree+1 gives n+degree+2 knots.
            knots = new double[lastIndex + degree + 2];
            // The two false flags request a knot vector with no extra slots for end tangents.
            AverageKnots(parameters, degree, false, false, ref knots);

            double[][] matrix;
            matrix = new double[lastIndex + 1][];
            for (int row = 0; row < lastIndex + 1; row++)
            {
                matrix[row] = new double[lastIndex + 1];
                for (int column = 0; column < lastIndex + 1; column++)
                {
                    matrix[row][column] = 0;
                }
            }

            IwNurbsBasis basis;
            basis = new IwNurbsBasis(degree, knots);
            double[] basisValues;

            basisValues = CreateBasisBuffer();
            for (int row = 0; row <= lastIndex; row++)
            {
                int span;
                basis.ComputeBasisFcns(parameters[row], basisValues, out span);

                // Entries are clipped at the last column, so a span near the end never writes past
                // the matrix.
                for (int index = 0, column = span - degree; column <= lastIndex && index <= degree; index++, column++)
                {
                    matrix[row][column] = basisValues[index];
                }
            }

            double[][] upper;
            double[][] lower;

            upper = new double[lastIndex + 1][];
            lower = new double[lastIndex][];
            for (int row = 0; row < lastIndex + 1; row++)
            {
                // needs to be (2k-1)
                upper[row] = new double[2 * degree - 1];
            }

            for (int row = 0; row < lastIndex; row++)
            {
                // needs to be (k-1)
                lower[row] = new double[degree - 1];
            }

            int[] pivots;
            pivots = new int[lastIndex + 1];
            // Bandwidth degree-1 on each side. The upper and lower arrays allocated just above are
            // replaced by the out parameters of this call.
            A.NurbsNumerics.BandLUDecompose(matrix, degree - 1, degree - 1, out upper, out lower, out pivots);

            IwVector3d[] controlPoints;
            // A fresh array receives the solution, so the back-substitution does not touch the
            // caller's points.
            controlPoints = new IwVector3d[points.Size];
            for (int index = 0; index < points.Size; index++)
            {
                controlPoints[index] = points[index];
            }

            // On return controlPoints holds the solved control points, one per input point.
            A.NurbsNumerics.BandLUBackSubstitute(upper, lower, pivots, degree - 1, degree - 1, ref controlPoints);
            curve = new IwNurbsCurve(degree, knots, controlPoints, null);
        }

        /// <summary>
        /// Open interpolation with caller-chosen parameters and an optional knot vector. Nothing is
        /// deduplicated and the degree is not reduced, so the caller must supply at least degree+1
        /// distinct points with increasing parameters.
        /// </summary>
        internal static void Interpolate(
            IwVector3d[] points,
            int degree,
            double[] parameters,
            double[] knots,
            out IwNurbsCurve curve)
        {
            int lastIndex;
            lastIndex = points.Length - 1;

            int lastKnot;
            lastKnot = lastIndex + degree + 1;

            // if no knot vector is given, create one
            if (knots == null)
            {
                // A supplied knot vector is used as given; it must have lastIndex + degree + 2
                // entries to match the matrix below.
                knots = new double[lastKnot + 1];
                AverageKnotsOpen(parameters, degree, ref knots);
            }

            double[][] matrix;

            matrix = new double[lastIndex + 1][];
            for (int row = 0; row < lastIndex + 1; row++)
            {
                matrix[row] = new double[lastIndex + 1];
                for (int column = 0; column < lastIndex + 1; column++)
                {
                    matrix[row][column] = 0;
                }
            }

            double[] basisValues;
            IwNurbsBasis basis;
            basis = new IwNurbsBasis(degree, knots);
            basisValues = CreateBasisBuffer();
            for (int row = 0; row <= lastIndex; row++)
            {
                int span;
                basis.ComputeBasisFcns(parameters[row], basisValues, out span);

                for (int index = 0, column = span - degree; column <= lastIndex && index <= degree; index++, column++)
                {
                    matrix[row][column] = basisValues[index];
                }
            }

            double[][] upper;
            double[][] lower;
            upper = new double[lastIndex + 1][];
            lower = new double[lastIndex][];
            for (int row = 0; row < lastIndex + 1; row++)
            {
                // needs to be (2k-1)
                upper[row] = new double[2 * degree - 1];
            }

            for (int row = 0; row < lastIndex; row++)
            {
                // needs to be (k-1)
                lower[row] = new double[degree - 1];
            }

            int[] pivots;
            pivots = new int[lastIndex + 1];
            A.NurbsNumerics.BandLUDecompose(matrix, degree - 1, degree - 1, out upper, out lower, out pivots);

            IwVector3d[] controlPoints;
            controlPoints = new IwVector3d[points.Length];
            // Array.Copy makes the solver's right-hand side a separate array, so the caller's
            // points stay unchanged.
            System.Array.Copy(points, controlPoints, points.Length);

            A.NurbsNumerics.BandLUBackSubstitute(upper, lower, pivots, degree - 1, degree - 1, ref controlPoints);
            curve = new IwNurbsCurve(degree, knots, controlPoints, null);
        }

        /// <summary>
        /// Interpolates four-component points, treating each component as an independent right-hand
        /// side of the same banded system. The result is installed as homogeneous control data.
        /// </summary>
        internal static void InterpolateRational(IwVector4d[] points,
            int degree,
            IwTArray<double> parameters,
            double[] knots,
            out IwNurbsCurve curve)
        {
            int lastIndex;
            lastIndex = points.Length - 1;

            int lastKnot;
            lastKnot = lastIndex + degree + 1;

            double[][] matrix;
            IwNurbsBasis basis;
            double[] basisValues;
            double[][] upper;
            double[][] lower;
            int[] pivots;
            IwVector4d[] controlPoints;
            matrix = new double[lastIndex + 1][];
            for (int row = 0; row < lastIndex + 1; row++)
            {
                matrix[row] = new double[lastIndex + 1];
                for (int column = 0; column < lastIndex + 1; column++)
                {
                    matrix[row][column] = 0;
                }
            }

            if (knots == null)
            {
                knots = new double[lastKnot + 1];
                // With no knot vector, one is averaged from the parameters without room for end
                // tangents.
                AverageKnots(parameters, degree, false, false, ref knots);
            }

            basis = new IwNurbsBasis(degree, knots);
            basisValues = CreateBasisBuffer();
            for (int row = 0; row <= lastIndex; row++)
            {
                int span;
                basis.ComputeBasisFcns(parameters[row], basisValues, out span);

                for (int index = 0, column = span - degree; column <= lastIndex && index <= degree; index++, column++)
                {
                    matrix[row][column] = basisValues[index];
                }
            }

            upper = new double[lastIndex + 1][];
            lower = new double[lastIndex][];

            for (int row = 0; row < lastIndex + 1; row++)
            {
                upper[row] = new double[2 * degree - 1];
            }

            for (int row = 0; row < lastIndex; row++)
            {
                lower[row] = new double[degree - 1];
            }

            pivots = new int[lastIndex + 1];
            // The collocation matrix does not depend on the weights, so one factorization serves
            // all four components.
            A.NurbsNumerics.BandLUDecompose(matrix, degree - 1, degree - 1, out upper, out lower, out pivots);
            controlPoints = new IwVector4d[points.Length];
            System.Array.Copy(points, controlPoints, points.Length);

            A.NurbsNumerics.BandLUBackSubstitute(upper, lower, pivots, degree - 1, degree - 1, ref controlPoints);
            curve = new IwNurbsCurve(degree, knots, true, controlPoints);
            // The solved points are homogeneous already; the constructor takes Euclidean ones.
            curve.SetFromHomogeneous(controlPoints);
        }

        /// <summary>
        /// Copies the plain parameter array into an IwTArray and forwards to the overload above.
        /// </summary>
        internal static void InterpolateRational(
            IwVector4d[] points,
            int degree,
            double[] parameters,
            double[] knots,
            out IwNurbsCurve curve)
        {
            curve = null;
            int count;

            count = parameters.Length;

            IwTArray<double> parameterArray;
            parameterArray = new IwTArray<double>();
            parameterArray.SetSize(count);
            for (int index = 0; index < count; index++)
            {
                parameterArray[index] = parameters[index];
            }

            InterpolateRational(points, degree, parameterArray, knots, out curve);
        }

        /// <summary>
        /// Interpolates one value per parameter with a scalar B-spline clamped to [0, last
        /// parameter]. Interior knots are averages of degree consecutive parameters. Example with
        /// degree 2 and parameters {0, 1, 2, 3}: knots are {0, 0, 0, 1.5, 3, 3, 3}, where 1.5 =
        /// (1+2)/2.
        /// </summary>
        private static A.ScalarBSplineFunction InterpolateScalars(int degree,
        IwTArray<double> parameters,
        double[] values)
        {
            int lastIndex = values.Length - 1;
            double[] knots;
            knots = new double[lastIndex + degree + 2];
            // The final parameter sets the end of the domain; the start is clamped at 0 whatever
            // parameters[0] is.
            double lastParameter = parameters.LastElement;

            // clamped start
            for (int index = 0; index <= degree; index++)
            {
                knots[index] = 0.0;
            }

            // clamped end
            for (int index = knots.Length - degree - 1; index < knots.Length; index++)
            {
                // The last degree+1 knots equal the final parameter.
                knots[index] = lastParameter;
            }

            // interior knots by averaging the parameters
            for (int span = 1; span <= lastIndex - degree; span++)
            {
                // Window parameters[span..span+degree-1]; there are lastIndex - degree windows,
                // one per interior knot.
                double sum = 0.0;

                for (int index = span; index <= span + degree - 1; index++)
                {
                    sum += parameters[index];
                }

                // Example: degree 2, span 1 averages parameters[1] and parameters[2] into
                // knots[3].
                knots[span + degree] = 1.0 / degree * sum;
            }

            double[][] matrix;
            matrix = new double[lastIndex + 1][];
            for (int row = 0; row < lastIndex + 1; row++)
            {
                matrix[row] = new double[lastIndex + 1];
                for (int column = 0; column < lastIndex + 1; column++)
                {
                    matrix[row][column] = 0;
                }
            }

            IwNurbsBasis basis;
            basis = new IwNurbsBasis(degree, knots);

            double[] basisValues;
            basisValues = CreateBasisBuffer();
            for (int row = 0; row <= lastIndex; row++)
            {
                int firstSpan;
                basis.ComputeBasisFcns(parameters[row], basisValues, out firstSpan);

                for (int index = 0, column = firstSpan - degree; column <= lastIndex && index <= degree; index++, column++)
                {
                    matrix[row][column] = basisValues[index];
                }
            }

            double[][] upper;
            double[][] lower;
            upper = new double[lastIndex + 1][];
            lower = new double[lastIndex][];

            for (int row = 0; row < lastIndex + 1; row++)
            {
                upper[row] = new double[2 * degree - 1];
            }

            for (int row = 0; row < lastIndex; row++)
            {
                lower[row] = new double[degree - 1];
            }

            int[] pivots;
            pivots = new int[lastIndex + 1];
            A.NurbsNumerics.BandLUDecompose(matrix, degree - 1, degree - 1, out upper, out lower, out pivots);

            double[] coefficients;
            coefficients = new double[values.Length];
            System.Array.Copy(values, coefficients, values.Length);

            A.NurbsNumerics.BandLUBackSubstitute(upper, lower, pivots, degree - 1, degree - 1, ref coefficients);

            // The solved coefficients, together with the same knots and degree, define the
            // returned function.
            return new A.ScalarBSplineFunction(degree, knots, coefficients);
        }

        /// <summary>
        /// Derives chord-length parameters and an averaged knot vector that leaves room for
        /// optional start and end tangents, then forwards to the overload that solves the system.
        /// </summary>
        internal static void InterpolateWithEndTangents(
            IwVector4d[] points,
            int degree,
            IwVector3d startTangent,
            bool hasStartTangent,
            IwVector3d endTangent,
            bool hasEndTangent,
            out IwNurbsCurve curve)
        {
            double[] parameters;
            parameters = new double[points.Length];
            ComputeChordLengthParameters(points, ref parameters);

            double[] knots;
            // Two slots more than plain interpolation (n+degree+2), one for each possible tangent
            // control point.
            knots = new double[points.Length + degree + 3];
            AverageKnots(parameters, degree, hasStartTangent, hasEndTangent, ref knots);

            IwTArray<double> parameterArray;
            parameterArray = new IwTArray<double>();

            // The IwTArray created on the line above is replaced by the one this call returns.
            A.NurbsNumerics.CopyToIwTArray(parameters, out parameterArray);

            InterpolateWithEndTangents(points,
                degree,
                parameterArray,
                knots,
                startTangent,
                hasStartTangent,
                endTangent,
                hasEndTangent,
                out curve);
        }

        /// <summary>
        /// Interpolates the points and optionally fixes the end derivatives. Each requested tangent
        /// adds one unknown control point and one equation stating that the difference of the two
        /// end control points equals the knot-scaled tangent. The equation rows and right-hand side
        /// entries are laid out so that, with both tangents, row 1 and row n+1 hold the tangent
        /// equations and rows 2..n hold the interior points.
        /// </summary>
        internal static void InterpolateWithEndTangents(
            IwVector4d[] points,
            int degree,
            IwTArray<double> parameters,
            double[] knots,
            IwVector3d startTangent,
            bool hasStartTangent,
            IwVector3d endTangent,
            bool hasEndTangent,
            out IwNurbsCurve curve)
        {
            int lastIndex;
            lastIndex = points.Length - 1;

            int row;
            row = 0;
            int size;
            // n+3 unknowns with both tangents, n+2 with one, n+1 with none.
            size = lastIndex + 3;
            if ((!hasStartTangent && hasEndTangent) || (hasStartTangent && !hasEndTangent))
            {
                size = lastIndex + 2;
            }

            if (!hasStartTangent && !hasEndTangent)
            {
                size = lastIndex + 1;
            }

            double[][] matrix;
            matrix = new double[size][];
            for (row = 0; row < size; row++)
            {
                matrix[row] = new double[size];
                for (int column = 0; column < size; column++)
                {
                    matrix[row][column] = 0;
                }
            }

            IwVector4d[] controlPoints;
            int offset;
            IwNurbsBasis basis;
            double[] basisValues;
            double[][] upper, lower;
            int[] pivots;
            controlPoints = new IwVector4d[size];
            // The first right-hand side entry is always the first point, matched by the identity
            // row matrix[0][0].
            controlPoints[0] = points[0].GetEuclidianRationalPoint();

            // the interior points shift by one when a start tangent is given
            offset = 0;
            if (hasStartTangent)
            {
                // From P1 - P0 = (u[p+1]/p) * D0 at a clamped start with u[p] = 0. Example: degree
                // 3 and knots[4] = .25 give .25/3 of the start tangent.
                controlPoints[1] = (knots[degree + 1] / degree * startTangent).CreateVector4d();
                offset = 1;
            }

            // With a start tangent, point i goes to slot i+1, leaving slot 1 for the tangent. Row
            // 0 is written again with the same first point.
            for (row = offset; row < points.Length - 1; row++)
            {
                IwVector4d point;
                point = points[row].GetEuclidianRationalPoint();

                controlPoints[row + offset] = point;
            }

            if (hasEndTangent)
            {
                IwVector3d tangent;
                // The end counterpart: P[last] - P[last-1] = ((1 - u[m-p-1]) / p) * D1, which
                // assumes the knot vector ends at 1.
                tangent = ((1.0 - knots[knots.Length - degree - 2]) / degree * endTangent);
                controlPoints[size - 2] = tangent.CreateVector4d();
            }

            // The last point always occupies the final slot, matched by an identity row.
            controlPoints[size - 1] = points[points.Length - 1].GetEuclidianRationalPoint();

            basis = new IwNurbsBasis(degree, knots);

            int firstRow;
            if (hasStartTangent)
            {
                firstRow = 2;
            }
            else
            {
                firstRow = 0;
            }

            int endRows;
            endRows = 0;
            if (hasEndTangent)
            {
                endRows = 2;
            }

            basisValues = CreateBasisBuffer();
            for (row = firstRow; row <= size - 1 - endRows; row++)
            {
                int span;
                // Row index minus 1 with a start tangent, since rows 0 and 1 are the first point
                // and the tangent; otherwise row equals the point index.
                basis.ComputeBasisFcns(parameters[row - firstRow / 2], basisValues, out span);

                for (int index = 0, column = span - degree; column < size && index <= degree; index++, column++)
                {
                    matrix[row][column] = basisValues[index];
                }
            }

            // The end rows are set after the basis rows. The first point's basis row is replaced
            // by a plain identity row, which is equivalent at a clamped start.
            matrix[0][0] = 1.0;
            if (hasStartTangent)
            {
                matrix[1][0] = -1.0;
                matrix[1][1] = 1.0; // fit start direction
            }

            // With both tangents, row n+1 pairs slots n+1 and n+2 for the end tangent, and row n+2
            // pins the last point.
            if (hasEndTangent && hasStartTangent)
            {
                matrix[lastIndex + 1][lastIndex + 1] = -1.0;
                matrix[lastIndex + 1][lastIndex + 2] = 1.0; // fit end direction
                matrix[lastIndex + 2][lastIndex + 2] = 1.0;
            }

            // With only an end tangent, everything shifts down by one: row n is the tangent
            // equation and row n+1 the last point.
            if (hasEndTangent && !hasStartTangent)
            {
                matrix[lastIndex][lastIndex] = -1.0;
                matrix[lastIndex][lastIndex + 1] = 1.0; // fit end direction
                matrix[lastIndex + 1][lastIndex + 1] = 1.0;
            }

            // With only a start tangent, the last row, already filled from the basis, becomes an
            // identity row for the last point.
            if (!hasEndTangent && hasStartTangent)
            {
                matrix[lastIndex + 1][lastIndex + 1] = 1.0;
            }

            upper = new double[size][];
            lower = new double[size - 1][];
            for (row = 0; row < size; row++)
            {
                // needs to be (2k-1)
                upper[row] = new double[2 * degree - 1];
            }

            for (row = 0; row < size - 1; row++)
            {
                // needs to be (k-1)
                lower[row] = new double[degree - 1];
            }

            pivots = new int[lastIndex + 3];
            A.NurbsNumerics.BandLUDecompose(matrix, degree - 1, degree - 1, out upper, out lower, out pivots);
            // Solves in place, so controlPoints changes from the right-hand side into the curve's
            // control points.
            A.NurbsNumerics.BandLUBackSubstitute(upper, lower, pivots, degree - 1, degree - 1, ref controlPoints);
            curve = new IwNurbsCurve(degree, knots, controlPoints);
        }

        /// <summary>
        /// Builds a cubic that passes through every point with the given tangent at each one,
        /// giving 2n+2 unknowns. Even rows match positions, odd rows match first derivatives, and
        /// the four end rows use identity and difference equations. Parameters default to chord
        /// lengths and knots to ComputeCubicKnots; a supplied knot vector must have exactly 2n+6
        /// entries.
        /// </summary>
        internal static void InterpolateCubicHermite(
            IwVector3d[] points,
            IwVector3d[] tangents,
            double[] parameters,
            double[] knots,
            out IwNurbsCurve curve)
        {
            int degree;
            degree = 3;
            int lastIndex;
            lastIndex = points.Length - 1;
            // each point adds a tangent: 2n+2 control points and 2n+6 knots
            int knotCount;
            // Example: 3 points (n=2) give 6 control points and 10 knots.
            knotCount = 2 * lastIndex + 6;
            double[] pointParameters;
            pointParameters = null;

            if (parameters == null)
            {
                pointParameters = new double[points.Length];
                // Chord-length parameters are used only when the caller passes none.
                SetChordKnots(points, ref pointParameters);
            }
            else
            {
                pointParameters = parameters;
            }

            double[] curveKnots;
            curveKnots = null;

            if (knots == null)
            {
                curveKnots = new double[knotCount];
                ComputeCubicKnots(pointParameters, ref curveKnots);
            }
            else
            {
                curveKnots = knots;
            }

            // Any supplied or computed knot vector of a different length is rejected with an
            // exception.
            if (curveKnots.Length != knotCount)
            {
                throw new Exception(A.ac.ij(24092));
            }

            double[][] matrix;
            matrix = new double[2 * lastIndex + 2][];
            for (int row = 0; row < 2 * lastIndex + 2; row++)
            {
                matrix[row] = new double[2 * lastIndex + 2];
                for (int column = 0; column < 2 * lastIndex + 2; column++)
                {
                    matrix[row][column] = 0;
                }
            }

            IwVector3d[] controlPoints;
            controlPoints = new IwVector3d[2 * lastIndex + 2];
            // Slot 2i holds point i and slot 2i+1 holds tangent i. Example: slots 1, 2, 3 receive
            // tangent 0, point 1, tangent 1.
            for (int index = 1; index < 2 * lastIndex; index++)
            {
                if (index % 2 == 0)
                {
                    // even entries are the points
                    controlPoints[index] = points[index / 2];
                }
                else
                {
                    // odd entries are the tangents
                    controlPoints[index] = tangents[index / 2];
                }
            }

            // The four end slots are first point, scaled start tangent, scaled end tangent and
            // last point. The scaled tangents are differences of the two end control points, as in
            // InterpolateWithEndTangents.
            controlPoints[0] = points[0];
            // end direction
            controlPoints[2 * lastIndex] = tangents[lastIndex] * (1.0 - curveKnots[knotCount - degree - 2]) / 3.0;
            controlPoints[2 * lastIndex + 1] = points[lastIndex];
            // start direction
            controlPoints[1] = controlPoints[1] * (curveKnots[4] / 3.0);

            IwNurbsBasis basis;
            basis = new IwNurbsBasis(degree, curveKnots);
            double[][] derivativeValues;
            derivativeValues = CreateDerivativeBuffer();

            // Row r uses parameter r/2, so rows 2 and 3 both belong to point 1: row 2 for its
            // position and row 3 for its derivative.
            for (int row = 2; row < 2 * lastIndex; row++)
            {
                int span;
                // derivativeValues[0] receives the basis values and derivativeValues[1] their
                // first derivatives.
                basis.ComputeBasisDerivatives(pointParameters[row / 2], true, 1, derivativeValues, out span);

                int index;
                index = 0;
                if (row % 2 == 0)
                {
                    // even rows interpolate the points
                    for (int column = span - degree; column <= 2 * lastIndex + 1 && index <= degree; index++, column++)
                    {
                        matrix[row][column] = derivativeValues[0][index];
                    }
                }
                else
                {
                    // odd rows interpolate the derivatives
                    for (int column = span - degree; column <= 2 * lastIndex + 1 && index <= degree; index++, column++)
                    {
                        matrix[row][column] = derivativeValues[1][index];
                    }
                }
            }

            // first point
            matrix[0][0] = 1.0;

            // start direction
            matrix[1][0] = -1.0;
            // With the right-hand side from the start, this row states P1 - P0 = (knots[4]/3) *
            // tangent 0.
            matrix[1][1] = 1.0;
            // end direction
            matrix[2 * lastIndex][2 * lastIndex] = -1.0;
            // Same difference form at the end, paired with the scaled end tangent in slot 2n.
            matrix[2 * lastIndex][2 * lastIndex + 1] = 1.0;

            // last point
            matrix[2 * lastIndex + 1][2 * lastIndex + 1] = 1.0;

            double[][] upper = new double[2 * lastIndex + 2][];
            double[][] lower = new double[2 * lastIndex + 1][];
            for (int row = 0; row < 2 * lastIndex + 2; row++)
            {
                // 2*3-1 = 5, the upper band width for degree 3.
                upper[row] = new double[5]; // needs to be (2k-1)
            }

            for (int row = 0; row < 2 * lastIndex + 1; row++)
            {
                lower[row] = new double[degree - 1]; // needs to be (k-1)
            }

            int[] pivots;
            pivots = new int[2 * lastIndex + 2];

            // Bandwidth 2 on each side, as in the other cubic band solves.
            A.NurbsNumerics.BandLUDecompose(matrix, degree - 1, degree - 1, out upper, out lower, out pivots);
            A.NurbsNumerics.BandLUBackSubstitute(upper, lower, pivots, degree - 1, degree - 1, ref controlPoints);

            curve = new IwNurbsCurve(degree, curveKnots, controlPoints, null);
        }

        /// <summary>
        /// Least-squares fit with controlPointCount control points over chord parameters. Points
        /// and derivatives with a positive weight are approximated, while those with weight 0 or
        /// below become exact constraints. Without constraints it solves the normal equations
        /// directly. With constraints it uses Lagrange multipliers: it solves (C A^-1 C^T) λ = C
        /// A^-1 b - d, then takes P = A^-1 (b - C^T λ), where A and b are the normal matrix and its
        /// right-hand side.
        /// </summary>
        internal static void FitWeightedConstrained(
            IwVector3d[] points,
            double[] weights,
            IwVector3d[] derivatives,
            int[] derivativeIndices,
            double[] derivativeWeights,
            int controlPointCount,
            int degree,
            out IwNurbsCurve curve)
        {
            curve = null;
            int lastIndex;
            lastIndex = points.Length - 1;

            // More data points than control points are required, otherwise the fit would not be a
            // reduction.
            if (lastIndex <= controlPointCount - 1)
            {
                throw new Exception(A.ac.ij(24238));
            }

            int lastDerivative;
            lastDerivative = 0;
            if (derivatives != null)
            {
                lastDerivative = derivatives.Length - 1;
            }

            // count weighted and constrained points
            int weightedPoints = -1;
            // The counters start at -1, so each ends as a count minus one, a last index.
            int constrainedPoints = -1;
            for (int index = 0; index <= lastIndex; index++)
            {
                if (weights[index] > 0.0)
                {
                    weightedPoints++;
                }
                else
                {
                    constrainedPoints++;
                }
            }

            int derivative;
            int weightedDerivatives = -1;
            int constrainedDerivatives = -1;
            if (derivatives != null)
            {
                for (derivative = 0; derivative <= lastDerivative; derivative++)
                {
                    if (derivativeWeights[derivative] > 0.0)
                    {
                        weightedDerivatives++;
                    }
                    else
                    {
                        constrainedDerivatives++;
                    }
                }
            }

            // The +1 turns the sum of two last indices into one last index. Example: 6 weighted
            // points and 2 weighted derivatives give 5 + 1 + 1 = 7, a last index for 8 rows.
            int lastWeighted = weightedPoints + weightedDerivatives + 1;
            int lastConstrained = constrainedPoints + constrainedDerivatives + 1;

            // Throws when constraints exceed controlPointCount, or when weighted rows number no
            // more than constraints + controlPointCount - 2. Example: 5 control points and 1
            // constraint need at least 5 weighted rows.
            if (lastConstrained >= controlPointCount || lastConstrained + controlPointCount - 1 >= lastWeighted + 1)
            {
                throw new Exception();
            }

            double[] parameters;
            parameters = new double[points.Length];
            SetChordKnots(points, ref parameters);

            double[] knots;
            knots = new double[controlPointCount + degree + 1];
            // Interior knots are placed at interpolated parameters; see ComputeFitKnots.
            ComputeFitKnots(controlPointCount, degree, parameters, lastIndex, ref knots);

            double[][] weightedRows;
            weightedRows = new double[lastWeighted + 1][];
            for (int row = 0; row < lastWeighted + 1; row++)
            {
                weightedRows[row] = new double[controlPointCount];
            }

            double[] rowWeights;
            rowWeights = new double[lastWeighted + 1];

            double[][] constrainedRows;
            constrainedRows = new double[lastConstrained + 1][];
            for (int row = 0; row < lastConstrained + 1; row++)
            {
                constrainedRows[row] = new double[controlPointCount];
            }

            IwVector3d[] weightedValues;
            IwVector3d[] constrainedValues;
            weightedValues = new IwVector3d[lastWeighted + 1];
            constrainedValues = new IwVector3d[lastConstrained + 1];

            derivative = 0;
            int weightedRow = 0;
            int constrainedRow = 0;

            double[][] basisValues;
            basisValues = new double[2][];
            basisValues[0] = new double[degree + 1];
            basisValues[1] = new double[degree + 1];

            IwNurbsBasis basis;
            basis = new IwNurbsBasis(degree, knots);

            for (int index = 0; index <= lastIndex; index++)
            {
                int span;
                bool hasDerivative = false;
                // derivativeIndices is walked with a single cursor that only advances on a match,
                // so the indices must be ascending point indices.
                if (derivatives != null && derivative <= lastDerivative && index == derivativeIndices[derivative])
                {
                    hasDerivative = true;
                }

                if (!hasDerivative)
                {
                    basis.ComputeBasisFcns(parameters[index], basisValues[0], out span);
                }
                else
                {
                    // Derivative rows need first-derivative basis values at the same parameter,
                    // taken from basisValues[1].
                    basis.ComputeBasisDerivatives(parameters[index], true, 1, basisValues, out span);
                }

                // The weight decides the destination: positive goes to the least-squares rows,
                // anything else becomes a hard constraint.
                if (weights[index] > 0.0)
                {
                    rowWeights[weightedRow] = weights[index];
                    for (int column = 0; column < degree + 1; column++)
                    {
                        weightedRows[weightedRow][column] = basisValues[0][column];
                    }

                    weightedValues[weightedRow] = rowWeights[weightedRow] * points[index];
                    weightedRow++;
                }
                else
                {
                    for (int column = 0; column < degree + 1; column++)
                    {
                        constrainedRows[constrainedRow][column] = basisValues[0][column];
                    }

                    constrainedValues[constrainedRow] = points[index];
                    constrainedRow++;
                }

                // A point's derivative row comes right after its value row and may land in the
                // other group if its own weight differs.
                if (hasDerivative)
                {
                    if (derivativeWeights[derivative] > 0.0)
                    {
                        rowWeights[weightedRow] = derivativeWeights[derivative];
                        for (int column = 0; column < degree + 1; column++)
                        {
                            weightedRows[weightedRow][column] = basisValues[1][column];
                        }

                        weightedValues[weightedRow] = rowWeights[weightedRow] * derivatives[derivative];
                        weightedRow++;
                    }
                    else
                    {
                        for (int column = 0; column < degree + 1; column++)
                        {
                            constrainedRows[constrainedRow][column] = basisValues[1][column];
                        }

                        constrainedValues[constrainedRow] = derivatives[derivative];
                        constrainedRow++;
                    }

                    derivative++;
                }
            }

            double[][] weightedBasis;
            weightedBasis = new double[lastWeighted + 1][];
            for (int row = 0; row < lastWeighted + 1; row++)
            {
                weightedBasis[row] = new double[controlPointCount];
            }

            IwVector3d[] weightedRhs;
            weightedRhs = new IwVector3d[lastWeighted + 1];
            for (int row = 0; row < lastWeighted + 1; row++)
            {
                for (int column = 0; column < controlPointCount; column++)
                {
                    weightedBasis[row][column] = rowWeights[row] * weightedRows[row][column];
                }

                weightedRhs[row] = rowWeights[row] * weightedValues[row];
            }

            double[][] transposed;
            double[][] normalMatrix;
            IwVector3d[] normalRhs;
            transposed = A.NurbsNumerics.Transpose(weightedRows);
            // The transposed weighted rows times the row-scaled basis give a square
            // controlPointCount system; the same transpose applied to weightedRhs gives its
            // right-hand side.
            normalMatrix = A.NurbsNumerics.Multiply(transposed, weightedBasis);
            normalRhs = A.NurbsNumerics.Multiply(transposed, weightedRhs);

            double[][] upper, lower;
            int[] pivots;
            // The band half-width is degree+1 here, wider than the degree-1 of the interpolation
            // systems.
            A.NurbsNumerics.BandLUDecompose(normalMatrix, degree + 1, degree + 1, out upper, out lower, out pivots);

            IwVector3d[] controlPoints;
            controlPoints = new IwVector3d[normalRhs.Length];
            for (int index = 0; index < normalRhs.Length; index++)
            {
                controlPoints[index] = normalRhs[index];
            }

            // lastConstrained is -1 exactly when no point or derivative has weight 0 or below.
            if (lastConstrained < 0)
            {
                // no constraints
                A.NurbsNumerics.BandLUBackSubstitute(upper, lower, pivots, degree + 1, degree + 1, ref controlPoints);
                curve = new IwNurbsCurve(degree, knots, controlPoints, null);
                return;
            }

            double[][] inverse;
            double[][] constrainedTransposed;
            IwVector3d[] multipliers;
            // The inverse of the normal matrix is needed twice, for the multiplier system and for
            // the final control points.
            inverse = A.NurbsNumerics.BandInverse(normalMatrix, degree + 1, degree + 1);
            constrainedTransposed = A.NurbsNumerics.Transpose(constrainedRows);
            // Right-hand side of the multiplier system: the constraint rows applied to the
            // unconstrained solution, minus the target values.
            multipliers = A.NurbsNumerics.Subtract(A.NurbsNumerics.Multiply(A.NurbsNumerics.Multiply(constrainedRows, inverse), normalRhs), constrainedValues);
            double[][] multiplierMatrix = A.NurbsNumerics.Multiply(A.NurbsNumerics.Multiply(constrainedRows, inverse), constrainedTransposed);

            int bandWidth;
            // The multiplier system has lastConstrained+1 rows, so its bandwidth is capped by that
            // size.
            bandWidth = Math.Min(degree + 1, lastConstrained);
            double[][] multiplierUpper, multiplierLower;
            A.NurbsNumerics.BandLUDecompose(multiplierMatrix, bandWidth, bandWidth, out multiplierUpper, out multiplierLower, out pivots);
            A.NurbsNumerics.BandLUBackSubstitute(multiplierUpper, multiplierLower, pivots, bandWidth, bandWidth, ref multipliers);

            // Corrects the unconstrained solution by the multiplier term so that every constraint
            // row holds exactly.
            controlPoints = A.NurbsNumerics.Multiply(inverse, A.NurbsNumerics.Subtract(normalRhs, A.NurbsNumerics.Multiply(constrainedTransposed, multipliers)));
            curve = new IwNurbsCurve(degree, knots, controlPoints, null);
        }

        /// <summary>
        /// Four-component form of the weighted constrained fit, with the parameters and knots
        /// supplied by the caller. Basis values for weighted rows are placed at their span offset,
        /// and derivative targets are lifted to four components with CreateVector4d.
        /// </summary>
        internal static void FitWeightedConstrained(
            IwVector4d[] points,
            double[] weights,
            IwVector3d[] derivatives,
            int[] derivativeIndices,
            double[] derivativeWeights,
            int controlPointCount,
            int degree,
            double[] parameters,
            double[] knots,
            out IwNurbsCurve curve)
        {
            int lastIndex;
            lastIndex = points.Length - 1;

            if (lastIndex <= controlPointCount - 1)
            {
                throw new Exception(A.ac.ij(24238));
            }

            int lastDerivative;
            lastDerivative = 0;
            if (derivatives != null)
            {
                lastDerivative = derivatives.Length - 1;
            }

            // count weighted and constrained points
            int weightedPoints = -1;
            int constrainedPoints = -1;
            for (int index = 0; index <= lastIndex; index++)
            {
                if (weights[index] > 0.0)
                {
                    weightedPoints++;
                }
                else
                {
                    constrainedPoints++;
                }
            }

            int derivative;
            int weightedDerivatives = -1;
            int constrainedDerivatives = -1;
            if (derivatives != null)
            {
                for (derivative = 0; derivative <= lastDerivative; derivative++)
                {
                    if (derivativeWeights[derivative] > 0.0)
                    {
                        weightedDerivatives++;
                    }
                    else
                    {
                        constrainedDerivatives++;
                    }
                }
            }

            int lastWeighted = weightedPoints + weightedDerivatives + 1;
            int lastConstrained = constrainedPoints + constrainedDerivatives + 1;

            if (lastConstrained >= controlPointCount || lastConstrained + controlPointCount - 1 >= lastWeighted + 1)
            {
                throw new Exception();
            }

            double[][] weightedRows;
            weightedRows = new double[lastWeighted + 1][];
            for (int row = 0; row < lastWeighted + 1; row++)
            {
                weightedRows[row] = new double[controlPointCount];
            }

            double[] rowWeights;
            rowWeights = new double[lastWeighted + 1];

            double[][] constrainedRows;
            constrainedRows = new double[lastConstrained + 1][];
            for (int row = 0; row < lastConstrained + 1; row++)
            {
                constrainedRows[row] = new double[controlPointCount];
            }

            IwVector4d[] weightedValues;
            IwVector4d[] constrainedValues;
            weightedValues = new IwVector4d[lastWeighted + 1];
            constrainedValues = new IwVector4d[lastConstrained + 1];

            derivative = 0;
            int weightedRow = 0;
            int constrainedRow = 0;

            double[][] basisValues;
            basisValues = CreateDerivativeBuffer();

            IwNurbsBasis basis;
            basis = new IwNurbsBasis(degree, knots);

            for (int index = 0; index <= lastIndex; index++)
            {
                int span;
                bool hasDerivative = false;
                if (derivatives != null && derivative <= lastDerivative && index == derivativeIndices[derivative])
                {
                    hasDerivative = true;
                }

                if (!hasDerivative)
                {
                    basis.ComputeBasisFcns(parameters[index], basisValues[0], out span);
                }
                else
                {
                    basis.ComputeBasisDerivatives(parameters[index], true, 1, basisValues, out span);
                }

                if (weights[index] > 0.0)
                {
                    rowWeights[weightedRow] = weights[index];
                    for (int column = 0; column <= degree; column++)
                    {
                        // Column span-degree+column places each value under the control point it
                        // belongs to.
                        weightedRows[weightedRow][span - degree + column] = basisValues[0][column];
                    }

                    weightedValues[weightedRow] = rowWeights[weightedRow] * points[index];
                    weightedRow++;
                }
                else
                {
                    for (int column = 0; column <= degree; column++)
                    {
                        constrainedRows[constrainedRow][column] = basisValues[0][column];
                    }

                    constrainedValues[constrainedRow] = points[index];
                    constrainedRow++;
                }

                if (hasDerivative)
                {
                    if (derivativeWeights[derivative] > 0.0)
                    {
                        rowWeights[weightedRow] = derivativeWeights[derivative];
                        for (int column = 0; column <= degree; column++)
                        {
                            weightedRows[weightedRow][span - degree + column] = basisValues[1][column];
                        }

                        // The derivative is scaled in three components before CreateVector4d lifts
                        // it to match the point rows.
                        weightedValues[weightedRow] = (rowWeights[weightedRow] * derivatives[derivative]).CreateVector4d();
                        weightedRow++;
                    }
                    else
                    {
                        for (int column = 0; column <= degree; column++)
                        {
                            constrainedRows[constrainedRow][column] = basisValues[1][column];
                        }

                        constrainedValues[constrainedRow] = derivatives[derivative].CreateVector4d();
                        constrainedRow++;
                    }

                    derivative++;
                }
            }

            double[][] weightedBasis;
            weightedBasis = new double[lastWeighted + 1][];
            for (int row = 0; row < lastWeighted + 1; row++)
            {
                weightedBasis[row] = new double[controlPointCount];
            }

            IwVector4d[] weightedRhs;
            weightedRhs = new IwVector4d[lastWeighted + 1];
            for (int row = 0; row < lastWeighted + 1; row++)
            {
                for (int column = 0; column < controlPointCount; column++)
                {
                    weightedBasis[row][column] = rowWeights[row] * weightedRows[row][column];
                }

                weightedRhs[row] = rowWeights[row] * weightedValues[row];
            }

            double[][] transposed = A.NurbsNumerics.Transpose(weightedRows);
            double[][] normalMatrix;
            IwVector4d[] normalRhs;
            normalMatrix = A.NurbsNumerics.Multiply(transposed, weightedBasis);
            normalRhs = A.NurbsNumerics.Multiply(transposed, weightedRhs);

            double[][] upper, lower;
            int[] pivots;
            A.NurbsNumerics.BandLUDecompose(normalMatrix, degree + 1, degree + 1, out upper, out lower, out pivots);

            IwVector4d[] controlPoints;
            controlPoints = new IwVector4d[normalRhs.Length];
            for (int index = 0; index < normalRhs.Length; index++)
            {
                controlPoints[index] = normalRhs[index];
            }

            if (lastConstrained < 0)
            {
                // no constraints
                A.NurbsNumerics.BandLUBackSubstitute(upper, lower, pivots, degree + 1, degree + 1, ref controlPoints);
                curve = new IwNurbsCurve(degree, knots, controlPoints);
                return;
            }

            double[][] inverse;
            double[][] constrainedTransposed;
            inverse = A.NurbsNumerics.BandInverse(normalMatrix, degree + 1, degree + 1);
            constrainedTransposed = A.NurbsNumerics.Transpose(constrainedRows);
            // constrainedValues is reused to hold the multiplier right-hand side and, after the
            // solve below, the multipliers themselves.
            constrainedValues = A.NurbsNumerics.Subtract(A.NurbsNumerics.Multiply(A.NurbsNumerics.Multiply(constrainedRows, inverse), normalRhs), constrainedValues);
            double[][] multiplierMatrix = A.NurbsNumerics.Multiply(A.NurbsNumerics.Multiply(constrainedRows, inverse), constrainedTransposed);

            int bandWidth;
            bandWidth = Math.Min(degree + 1, lastConstrained);
            double[][] multiplierUpper, multiplierLower;
            A.NurbsNumerics.BandLUDecompose(multiplierMatrix, bandWidth, bandWidth, out multiplierUpper, out multiplierLower, out pivots);
            A.NurbsNumerics.BandLUBackSubstitute(multiplierUpper, multiplierLower, pivots, bandWidth, bandWidth, ref constrainedValues);

            controlPoints = A.NurbsNumerics.Multiply(inverse, A.NurbsNumerics.Subtract(normalRhs, A.NurbsNumerics.Multiply(constrainedTransposed, constrainedValues)));
            curve = new IwNurbsCurve(degree, knots, controlPoints);
        }

        /// <summary>
        /// Places the interior knots of a least-squares fit so each span covers about the same
        /// number of parameters. Each knot interpolates linearly between neighbouring parameters at
        /// fractional position span*step. Example: 10 points, 5 control points, degree 3 give step
        /// 10/3; span 1 gives index 3 and alpha 1/3, so knots[4] = (2/3)p[2] + (1/3)p[3].
        /// knots[5..8] take the last parameter.
        /// </summary>
        internal static void ComputeFitKnots(int controlPointCount,
        int degree,
        double[] parameters,
        int lastIndex,
        ref double[] knots)
        {
            // (points)/(controlPointCount - degree + 1). It must be at least 1 so that index-1
            // below stays in range.
            double step = (lastIndex + 1) / (double)(controlPointCount - degree + 1);

            for (int span = 1; span < controlPointCount - degree; span++)
            {
                int index = (int)(span * step);
                double alpha = span * step - index;

                // knots[0..degree] are not written, so a freshly allocated array keeps zeros
                // there, clamping the start at 0.
                knots[degree + span] = (1.0 - alpha) * parameters[index - 1] + alpha * parameters[index];
            }

            // Fills knots[controlPointCount..controlPointCount+degree], which is degree+1 entries,
            // clamping the end at the last parameter.
            for (int index = (controlPointCount + degree); index > (controlPointCount - 1); index--)
            {
                knots[index] = parameters[parameters.Length - 1];
            }
        }

        /// <summary>
        /// Dispatches on method: 1 builds a cubic, 2 a quintic, 3 a septic from the end data. Any
        /// other value returns the default-constructed curve.
        /// </summary>
        internal static void CreateFromEndConditions(
            int method,
            IwVector3d[] start,
            IwVector3d[] end,
            out IwNurbsCurve curve)
        {
            IwNurbsCurve result;
            result = new IwNurbsCurve();
            if (method == 1)
            {
                CreateCubicFromEndDerivatives(start, end, out result);
            }
            else if (method == 2)
            {
                CreateQuinticFromEndDerivatives(start, end, out result);
            }
            else if (method == 3)
            {
                CreateSepticFromEndDerivatives(start, end, out result);
            }

            // For methods 1 to 3, the curve assigned here is the one set by the chosen builder.
            curve = result;
        }

        // Cubic only: the inner control points follow from the end derivatives
        internal static void CreateCubicFromEndDerivatives(
            IwVector3d[] start,
            IwVector3d[] end,
            out IwNurbsCurve curve)
        {
            curve = null;
            int degree = 3;
            // A single cubic Bézier segment, with start[0] and end[0] as endpoints and start[1]
            // and end[1] as end derivatives.
            IwVector3d[] controlPoints = new IwVector3d[4];
            controlPoints[0] = start[0];
            controlPoints[3] = end[0];
            // derivative at the start/end divided by the degree
            controlPoints[1] = (start[1] / degree) + controlPoints[0];
            // Example: end point (3,0,0) with end derivative (3,0,0) puts the third control point
            // at (2,0,0).
            controlPoints[2] = controlPoints[3] - (end[1] / degree);

            // Clamped knots on [0,1] with no interior knot make the curve one Bézier segment whose
            // derivatives at 0 and 1 are the given ones.
            double[] knots = new double[] { 0.0, 0.0, 0.0, 0.0, 1.0, 1.0, 1.0, 1.0 };

            curve = new IwNurbsCurve(degree, knots, controlPoints, null);
        }
    }
}
