using System;
using Teltazo.SolidsSharp.Core;
using TopologySolver.Adapters;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// Represents a NURBS curve object.  The object will either be planar or nonplanar.
    /// </summary>
    [Serializable()]
    public partial class IwNurbsCurve : IDisposable
    {
        #region fields...
        private bool m_disposed;

        private IwNurbsBasis m_basis;

        private IwVector3d[] m_controlPoints;

        private double[] m_weights;

        /// <summary>
        /// ThreadStatic fields get their value only on the thread that runs a static initializer,
        /// so each buffer is left null here and created lazily on first use in every thread.
        /// Callers on different threads never share a buffer.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<double> s_knotScratch;

        [ThreadStatic]
        private static IwTArray<double> s_knotScratchSecondary;

        [ThreadStatic]
        private static double[] s_pointBasis;

        [ThreadStatic]
        private static double[] s_homogeneousBasis;

        [ThreadStatic]
        private static double[][] s_basisDerivatives;

        [ThreadStatic]
        private static IwVector3d[] s_pointScratchA;

        [ThreadStatic]
        private static IwVector3d[] s_pointScratchB;

        [ThreadStatic]
        private static IwVector3d[] s_pointScratchC;

        [ThreadStatic]
        private static double[] s_valueScratchA;

        [ThreadStatic]
        private static IwVector3d[] s_pointScratchD;

        [ThreadStatic]
        private static IwVector3d[] s_pointScratchE;

        [ThreadStatic]
        private static double[] s_valueScratchB;
        #endregion

        #region Constructors...
        /// <summary>
        /// Constructs a NURBS curve with the given properties.  This will just copy the given information directly
        /// off of the arrays.
        /// </summary>
        /// <param name="degree"></param>
        /// <param name="knotVector"></param>
        /// <param name="controlPointsH"></param>
        internal IwNurbsCurve(int degree, double[] knotVector, IwVector4d[] controlPointsH)
        {
            // The checks run in this order: stacked points, then the periodic repeat, then the
            // count rule. The count rule is knots = control points + degree + 1. For example, 9
            // knots at degree 3 need 5 points.
            m_basis = new IwNurbsBasis(degree, knotVector);
            CheckForStacking(controlPointsH);
            if (m_basis.IsPeriodic)
            {
                if (!IsPeriodicSequence(controlPointsH, degree))
                    throw new Exception(StringTable.ij(25493));
            }
            if ((knotVector.Length - degree - 1) != controlPointsH.Length)
            {
                throw new Exception(StringTable.ij(25594));
            }

             SetControlPointsHFrom(controlPointsH, out m_controlPoints, out m_weights);
        }

        /// <summary>
        /// Constructs a NURBS curve with the given properties.  This will just copy the given information directly
        /// off of the arrays.
        /// </summary>
        /// <param name="degree"></param>
        /// <param name="knotVector"></param>
        /// <param name="isPeriodic"></param>
        /// <param name="controlPointsH"></param>
        internal IwNurbsCurve(int degree, double[] knotVector, bool isPeriodic, IwVector4d[] controlPointsH)
        {
            // Unlike the first constructor, this one does not check for stacked points.
            // Periodicity is taken from the basis.
            m_basis = new IwNurbsBasis(degree, knotVector);
            if (m_basis.IsPeriodic)
            {
                if (!IsPeriodicSequence(controlPointsH, degree))
                    throw new Exception(StringTable.ij(25493));
            }
            if ((knotVector.Length - degree - 1) != controlPointsH.Length)
            {
                throw new Exception(StringTable.ij(25594));
            }

             SetControlPointsHFrom(controlPointsH, out m_controlPoints, out m_weights);
        }

        /// <summary>
        /// Constructs a NURBS curve with the given properties.  This will just copy the given information directly
        /// off of the arrays.
        /// </summary>
        /// <param name="degree"></param>
        /// <param name="knotVector"></param>
        /// <param name="controlPoints"></param>
        /// <param name="weights"></param>
        internal IwNurbsCurve(int degree, double[] knotVector, IwVector3d[] controlPoints, double[] weights = null)
        {
            m_basis = new IwNurbsBasis(degree, knotVector);
            // The arrays are kept by reference, so later changes by the caller show through in the
            // curve.
            m_controlPoints = controlPoints;
            m_weights = weights;
            if (m_basis.IsPeriodic)
            {
                if (!IsPeriodicWeightedSequence(controlPoints, weights, degree))
                    throw new Exception(StringTable.ij(25493));
            }
            if ((knotVector.Length - degree - 1) != controlPoints.Length)
            {
                throw new Exception(StringTable.ij(25594));
            }
        }
        /// <summary>
        /// Constructs a nurbs curve with no properties
        /// </summary>
        internal IwNurbsCurve()
        {
        }

        /// <summary>
        /// Copy constructor for a nurbs curve.  This will make copy of all applicable
        /// nurbs curve data.
        /// </summary>
        /// <param name="nurbsCurve"></param>
        internal IwNurbsCurve(IwNurbsCurve nurbsCurve)
        {
            m_basis = new IwNurbsBasis(nurbsCurve.m_basis);
            IsPeriodic = nurbsCurve.IsPeriodic;
            // The elements are structs, so Array.Copy gives the copy its own points and weights.
            // Null weights stay null.
            m_controlPoints = new IwVector3d[nurbsCurve.m_controlPoints.Length];
            Array.Copy(nurbsCurve.m_controlPoints, m_controlPoints, m_controlPoints.Length);
            if (nurbsCurve.m_weights != null)
            {
                m_weights = new double[nurbsCurve.m_weights.Length];
                Array.Copy(nurbsCurve.m_weights, m_weights, m_weights.Length);
            }
        }

        internal IwNurbsCurve(A.ScalarBSplineFunction q)
        {
            m_basis = new IwNurbsBasis(q.Basis);
            ControlPoints = new IwVector3d[q.Values.Length];
            m_weights = null;

            // Each entry of q.Values becomes the x coordinate of a control point, with y and z set to
            // 0.
            for (int i = 0; i < q.Values.Length; i++)
            {
                ControlPoints[i].x = q.Values[i];
                ControlPoints[i].y = 0.0;
                ControlPoints[i].z = 0.0;
            }
        }
        #endregion

        #region Properties...
        /// <summary>
        /// Retrieves the degree of the NURBS curve.
        /// </summary>
        internal int Degree
        {
            get
            {
                return m_basis.Degree;
            }
            // This changes only the basis. The control points are not adjusted, so the caller must
            // keep knots = points + degree + 1.
            set
            {
                m_basis.Degree = value;
            }
        }

        /// <summary>
        /// Retrieves the nurbs curve's knot vector
        /// </summary>
        internal double[] KnotVector
        {
            get
            {
                return m_basis.KnotVector;
            }
            // As with Degree, the control points are left as they are, and the count rule must
            // still hold afterwards.
            set
            {
                m_basis.KnotVector = value;
            }
        }

        /// <summary>
        /// Outputs the number of knots in this nurbs curve's basis.
        /// </summary>
        internal int NumberKnots
        {
            get
            {
                return m_basis.NumberKnots;
            }
        }

        /// <summary>
        /// Gets and sets the periodic flag of the NURBS curve directly.
        /// </summary>
        internal bool IsPeriodic
        {
            get
            {
                return m_basis.IsPeriodic;
            }
            set
            {
                m_basis.IsPeriodic = value;
            }
        }

        /// <summary>
        /// Returns the pointer to the Curve's control point array.
        /// </summary>
        public IwVector3d[] ControlPoints
        {
            get
            {
                return m_controlPoints;
            }
            set
            {
                m_controlPoints = value;
            }
        }

        /// <summary>
        /// Returns a pointer to the nurbs curve's weights.
        /// </summary>
        internal double[] Weights
        {
            get
            {
                return m_weights;
            }
            set
            {
                m_weights = value;
            }
        }

        /// <summary>
        /// Retrieves the NURBS curve internal minimum C-n continuity enumeration.  This will
        /// give an idea about how continuous the curve is, as in second derivatives are 
        /// continuous, or not.
        /// </summary>
        internal IwContinuityType MinInternalContinuity
        {
            get
            {
                return m_basis.MinimumInternalContinuity;
            }
        }

        /// <summary>
        /// Outputs an array of enumerations with the continuity at each knot of the curve.
        /// </summary>
        internal IwContinuityType[] ContinuitiesAtKnots
        {
            get
            {
                return m_basis.ContinuitiesAtKnots;
            }
        }

        #endregion

        #region Public Methods...
        /// <summary>
        /// Gets a copy of the knots associated with the curve.
        /// </summary>
        /// <returns></returns>
        internal double[] CopyKnotVector()
        {
            double[] k = new double[NumberKnots];
            Array.Copy(KnotVector, k, NumberKnots);
            return k;
        }

        /// <summary>
        /// Returns a H-coordinate array of control point based upon this nurbs curve
        /// </summary>
        /// <returns></returns>
        internal IwVector4d[] GetHomogeneousControlPoints()
        {
            int nCps = NumberControlPoints;
            IwVector4d[] controlPointH = new IwVector4d[nCps];
            for (int i = 0; i < nCps; i++)
            {
                IwVector4d h;
                IwVector3d p = m_controlPoints[i];
                h.x = p.x;
                h.y = p.y;
                h.z = p.z;
                if (m_weights != null)
                {
                    h.w = m_weights[i];
                }
                else
                {
                    // A curve with no weights reports w = 1 for every point.
                    h.w = 1.0;
                }
                controlPointH[i] = h;
            }
            return controlPointH;
        }

        /// <summary>
        /// Loops over the Homogeneous control points and outputs the control points as well
        /// as the weights for the nurbs curve.  This is used secondarily when trying to 
        /// adapt curves to a specified degree or set of knots.
        /// </summary>
        /// <param name="controlPointsH"></param>
        internal void SetFromHomogeneous(IwVector4d[] controlPointsH)
        {
            // Coordinates are stored as given, without scaling by w as SetControlPointsHFrom does.
            // Weights collapse to null when all of them are about 1.
            bool areWeightsOne = true;
            int n = controlPointsH.Length;
            m_controlPoints = new IwVector3d[n];
            m_weights = new double[n];

            for (int i = 0; i < n; i++)
            {
                IwVector4d h = controlPointsH[i];
                double w = h.w;

                m_controlPoints[i] = new IwVector3d(h.x, h.y, h.z);
                m_weights[i] = w;

                if (!IwMath.AreSame(w, 1.0))
                {
                    areWeightsOne = false;
                }
            }
            if (areWeightsOne == true)
            {
                m_weights = null;
            }
        }

        /// <summary>
        /// Returns a homogeneous 4 point which represents the homogeneous coordinate
        /// of the control point at the given index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        internal IwVector4d GetHomogeneousPoint(int index)
        {
            IwVector3d p = m_controlPoints[index];
            IwVector4d controlPointH = new IwVector4d(p.x, p.y, p.z, 1.0);
            if (m_weights != null)
            {
                controlPointH.w = m_weights[index];
            }

            return controlPointH;
        }

        /// <summary>
        /// Returns the homogeneous coordinate for a control point and then divides
        /// the homogeneous coordinate by the weight and then assigns the weight.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        internal IwVector4d GetRationalPoint(int index)
        {
            IwVector3d p = m_controlPoints[index];
            IwVector4d controlPointH = new IwVector4d(p.x, p.y, p.z, 1.0);
            if (m_weights != null)
            {
                double w = m_weights[index];
                // The division also scales w, so w is restored afterwards. For example, (2, 4, 6)
                // with w = 2 gives (1, 2, 3, 2).
                controlPointH = controlPointH / w;
                controlPointH.w = w;
            }

            return controlPointH;
        }

        /// <summary>
        /// Takes the control point of a specified index and divides it by the weight of the
        /// specified control point, if weights are turned on.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        internal IwVector3d GetEuclideanPoint(int index)
        {
            // IwVector3d is a struct, so dividing p changes only this copy and never the stored
            // point.
            IwVector3d p = m_controlPoints[index];

            if (m_weights != null)
            {
                double w = m_weights[index];
                p.x /= w;
                p.y /= w;
                p.z /= w;
            }

            return p;
        }

        /// <summary>
        /// True when every control point lies within the tolerance of the first, so the curve is
        /// a single point.
        /// </summary>
        internal bool IsDegenerate(double tolerance)
        {
            IwVector3d first = GetEuclideanPoint(0);
            for (int i = 1; i < NumberControlPoints; i++)
            {
                if (GetEuclideanPoint(i).DistanceBetween(first) > tolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the first point of the curve in greatest continuity state
        /// </summary>
        /// <returns></returns>
        internal IwVector3d GetStartPoint()
        {
            // A non-periodic curve takes its first control point directly. That point is the
            // curve's start only when the start knots are clamped.
            if (!IsPeriodic)

                return GetEuclideanPoint(0);

            IwVector3d pt;
            EvaluateEuclideanPoint(m_basis.m_knots[0], out pt);

            return pt;
        }

        /// <summary>
        /// Gets the last point of the curve in greatest continuity state.
        /// </summary>
        /// <returns></returns>
        internal IwVector3d GetEndPoint()
        {
            // A non-periodic curve takes its last control point directly. That point is the
            // curve's end only when the end knots are clamped.
            if (!IsPeriodic)

                return GetEuclideanPoint(NumberControlPoints - 1);

            IwVector3d pt;
            EvaluateEuclideanPoint(m_basis.m_knots[NumberKnots - 1], out pt);

            return pt;
        }

        /// <summary>
        /// Gets the first and last point of the curve in the fastest mode possible.
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        internal void GetEndpoints(out IwVector3d startPoint, out IwVector3d endPoint)
        {
            startPoint = GetStartPoint();
            endPoint = GetEndPoint();
        }

        /// <summary>
        /// Gets the first and last end point of the curve using the control points directly (only works
        /// for open or quasi-clamped curves.
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <param name="sw"></param>
        /// <param name="ew"></param>
        internal void GetEndpointsWithWeights(out IwVector3d startPoint, out IwVector3d endPoint, out double sw, out double ew)
        {
            // A periodic curve only raises an assertion here. The method then carries on using the
            // control points.
            if (IsPeriodic)
            {
                IwAssert.Message(StringTable.ij(23863));
                IwAssert.Fails();
            }
            startPoint = GetEuclideanPoint(0);
            endPoint = GetEuclideanPoint(NumberControlPoints - 1);

            // An unweighted curve reports both end weights as 1.
            sw = ew = 1.0;
            if (m_weights != null)
            {
                sw = m_weights[0];
                ew = m_weights[NumberControlPoints - 1];
            }
        }

        /// <summary>
        /// Gets the first control point indexed by zero.
        /// </summary>
        /// <returns></returns>
        internal IwVector4d GetStartControlPoint()
        {
            return GetHomogeneousPoint(0);
        }

        /// <summary>
        /// Gets the last control point of the curve, indexed by n-1.
        /// </summary>
        /// <returns></returns>
        internal IwVector4d GetEndControlPoint()
        {
            return GetHomogeneousPoint(NumberControlPoints - 1);
        }

        /// <summary>
        /// Obtains the number of internal knots in the NURBS curve.
        /// </summary>
        /// <returns></returns>
        internal int CountDistinctKnotSpans()
        {
            int count = 0;
            double[] knotVector = KnotVector;
            int nKnots = NumberKnots;
            int degree = Degree;
            // Only spans inside the valid domain are counted, and zero-length spans are skipped.
            // For example, degree 2 with knots {0, 0, 0, 0.5, 1, 1, 1} checks i = 2..4 and counts
            // 2.
            for (int i = degree; i < (nKnots - degree); i++)
            {
                if (!IwMath.AreSame(knotVector[i], knotVector[i + 1]))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Returns the number of control points in the curve
        /// </summary>
        internal int NumberControlPoints
        {
            get
            {
                return m_controlPoints.Length;
            }
        }

        /// <summary>
        /// Retrieves the weights list.
        /// </summary>
        /// <returns></returns>
        internal double[] CopyWeights()
        {
            if (m_weights == null)
                return null;

            int n = NumberControlPoints;
            double[] weights = new double[n];
            for (int i = 0; i < n; i++)
            {
                weights[i] = m_weights[i];
            }
            return weights;
        }
        #endregion

        #region Protected Methods...
        /// <summary>
        /// Disposes of the dynamic memory if applicable.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // After disposal the control points are null, so members that read them fail.
                    m_basis.CleanMemory();

                    m_controlPoints = null;
                    m_weights = null;
                }
            }
        }
        #endregion

        #region IDisposable Implementation...
        /// <summary>
        /// Provides a zero-method dispose function for the class instantiations
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Private Methods...
        /// <summary>
        /// Checks to make sure a given curve is fitted as a periodic curve correctly.
        /// </summary>
        /// <param name="controlPointsH"></param>
        /// <param name="degree"></param>
        /// <returns></returns>
        internal static bool IsPeriodicSequence(IwVector4d[] controlPointsH, int degree)
        {
            // The first degree points must equal the last degree points exactly, with no
            // tolerance. For example, degree 3 with 7 points compares 0↔4, 1↔5 and 2↔6. Degree 0
            // always passes.
            for (int i = 0; i < degree; i++)
            {
                if (controlPointsH[i] != controlPointsH[controlPointsH.Length - (degree - i)])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks to make sure a given curve is fitted as a periodic curve correctly.
        /// </summary>
        /// <param name="controlPoints"></param>
        /// <param name="weights"></param>
        /// <param name="degree"></param>
        /// <returns></returns>
        internal static bool IsPeriodicWeightedSequence(IwVector3d[] controlPoints, double[] weights, int degree)
        {
            for (int i = 0; i < degree; i++)
            {
                if (controlPoints[i] != controlPoints[controlPoints.Length - (degree - i)])
                    return false;

                // With null weights, only the points are compared.
                if (weights != null)
                {
                    if (weights[i] != weights[weights.Length - (degree - i)])
                        return false;
                }
            }

            return true;
        }
        #endregion

        #region Private Static Methods...
        /// <summary>
        /// Private method to check against the input of stacked control points.
        /// </summary>
        /// <param name="controlPointsH"></param>
        static void CheckForStacking(IwVector4d[] controlPointsH)
        {
            // A squared distance below 1e-24 means the points are closer than 1e-12. Any such
            // consecutive pair throws.
            for (int i = 1; i < controlPointsH.Length; i++)
            {
                if (controlPointsH[i - 1].DistanceBetweenSquared(controlPointsH[i]) < 1e-24)
                {
                    throw new IwException(StringTable.ij(23924));
                }
            }
        }

        static void CheckForStacking(IwVector3d[] controlPoints)
        {
            // This overload only reports stacked points and keeps going. It never throws.
            for (int i = 1; i < controlPoints.Length; i++)
            {
                if (controlPoints[i - 1].DistanceBetweenSquared(controlPoints[i]) < 1e-24)
                {
                    IwAssert.Message(StringTable.ij(23924));
                }
            }
        }

        /// <summary>
        /// Creates a curve through the given points with uniformly spaced knots, either
        /// clamped or periodic.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <param name="degree"></param>
        /// <param name="points"></param>
        /// <param name="weights"></param>
        /// <param name="periodic"></param>
        /// <param name="curve"></param>
        internal static void CreateCurveFromPoints(
            int algorithm,
            int degree,
            IwTArray<IwVector3d> points,
            IwTArray<double> weights,
            bool periodic,
            out IwNurbsCurve curve)
        {
            curve = null;

            int knot_count;
            IwTArray<int> mults;
            IwTArray<double> knots;
            IwTArray<IwVector3d> pts;
            IwTArray<double> w;
            IwNurbsCurve nc1;

            if (periodic)
            {
                if (points.Size < degree)
                    degree = points.Size;

                // If the first and last points are more than 1e-6 apart, the caller's first point
                // is overwritten with the last. The input array itself is changed.
                IwVector3d v = points[0];
                if (v.DistanceBetween(points.LastElement) > 1e-6)
                {
                    IwAssert.Message(StringTable.ij(1922));
                    points[0] = points.LastElement;
                }

                // Periodic knots are uniform, each with multiplicity 1, and number points +
                // 2*degree. That count matches the points after wrapping plus degree + 1. For 5
                // points at degree 3 this gives the knots 0, 1/11, …, 10/11.
                knot_count = points.Size + 2 * degree;
                mults = new IwTArray<int>(knot_count);
                knots = new IwTArray<double>(knot_count);
                for (int k = 0; k < knot_count; k++)
                {
                    knots.Add(k / (double)knot_count);
                    mults.Add(1);
                }
                pts = new IwTArray<IwVector3d>();
                int n = pts.Append(points);

                w = new IwTArray<double>();
                IwTArray<double> wgs = null;
                if (weights != null)
                {
                    if (weights.Size > 0)
                    {
                        int t = w.Append(weights);
                        wgs = w;
                    }
                }
                // The loop starts at 1 because point 0 was made equal to the last point above, so
                // it already serves as the first repeat. After the loop, the last degree points
                // equal the first degree points, as IsPeriodicSequence demands. For example, 5
                // points at degree 3 become 7 points for 11 knots, and 11 - 3 - 1 = 7.
                for (int i = 1; i < degree; i++)
                {
                    pts.Add(pts[i]);
                    if (wgs != null)
                    {
                        w.Add(w[i]);
                    }
                }
                BuildCurveFromKnots(algorithm, degree, pts, mults, knots, wgs, null, out nc1);
                curve = nc1;
            }
            else
            {
                // A clamped curve needs at least degree + 1 points, so the degree is lowered to
                // fit. One point gives degree 0.
                if (points.Size <= degree)
                    degree = points.Size - 1;

                // n2 distinct knots give 0 and 1 a multiplicity of degree + 1 each, with uniform
                // interior knots of multiplicity 1. The total is points + degree + 1. For example,
                // 5 points at degree 3 give n2 = 3 and the knots 0×4, 0.5, 1×4, which is 9 knots
                // for 5 points.
                int n2 = (points.Size - degree) + 1;
                mults = new IwTArray<int>(n2);
                knots = new IwTArray<double>(n2);
                mults.Add(degree + 1);
                knots.Add(0.0);
                IwNurbsCurve nc2;
                for (int j = 1; j < n2 - 1; j++)
                {
                    knots.Add(j / (n2 - 1.0));
                    mults.Add(1);
                }
                mults.Add(degree + 1);
                knots.Add(1.0);
                BuildCurveFromKnots(algorithm, degree, points, mults, knots, weights, null, out nc2);
                curve = nc2;
            }
        }

        /// <summary>
        /// Creates a curve with specified points, multiplicities, knots, weights and the
        /// extent of the curve.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <param name="degree"></param>
        /// <param name="points"></param>
        /// <param name="mult"></param>
        /// <param name="kloc"></param>
        /// <param name="weights"></param>
        /// <param name="extent"></param>
        /// <param name="curve"></param>
        internal static void BuildCurveFromKnots(
                                int algorithm,
                                int degree,
                                IwTArray<IwVector3d> points,
                                IwTArray<int> mult,
                                IwTArray<double> kloc,
                                IwTArray<double> weights,
                                IwExtent1d? extent,
                                out IwNurbsCurve curve
                               )
        {
            if (s_knotScratch == null)
            {
                s_knotScratch = new IwTArray<double>(256);
            }
            if (s_knotScratchSecondary == null)
            {
                s_knotScratchSecondary = new IwTArray<double>(256);
            }

            IwVector4d[] cph = new IwVector4d[points.Size];
            curve = null;
            IwAssert.RangeCheck(2, algorithm, 3);
            // The algorithm is range-checked against 2..3 and the degree against 1..32.
            IwAssert.RangeCheck(1, degree, 32);
            if (weights != null)
            {
                if (weights.Size != points.Size)
                {
                    IwAssert.Fails();
                }
            }
            // The distinct knots are expanded by their multiplicities into the per-thread scratch,
            // which grows through Add when its current size runs out. For example, knots {0, 0.5,
            // 1} with multiplicities {4, 1, 4} expand to 9 knots.
            IwTArray<double> knots = s_knotScratch;
            int nknots = kloc.Size;
            double[] knot_vals = kloc.DataArray;
            int[] knot_mults = mult.DataArray;
            double[] knots_t = knots.DataArray;
            int number = knots.DataSize;
            knots.SetSize(number);
            int nknots2 = 0;
            for (int i = 0; i < nknots; i++)
            {
                double k = knot_vals[i];
                int m = knot_mults[i];
                for (int j = 0; j < m; j++)
                {
                    if (nknots2 < number)
                    {
                        knots_t[nknots2++] = k;
                    }
                    else
                    {
                        knots.Add(k);
                        nknots2++;
                        knots_t = knots.DataArray;
                        number = knots.DataSize;
                        knots.SetSize(number);
                    }
                }
            }
            knots.SetSize(nknots2);

            // The expanded knots are copied out because the scratch is reused by the next call on
            // this thread.
            double[] knots2 = new double[nknots2];
            for (int i = 0; i < nknots2; i++)
            {
                knots2[i] = knots[i];
            }

            int npt = points.Size;
            for (int k = 0; k < npt; k++)
            {
                double pointWeight = 1.0;
                if (weights != null)
                {
                    int nw = weights.Size;
                    // Every weight must lie in [0.01, 10]. Points past the end of weights take
                    // weight 1.
                    for (int i = 0; i < nw; i++)
                    {
                        double w = weights[i];
                        if (w > 10)
                        {
                            IwAssert.Fails();
                        }
                        if (w < 0.01)
                        {
                            IwAssert.Fails();
                        }
                    }
                    if (k < nw)
                    {
                        pointWeight = weights[k];
                    }
                }
                IwVector3d v = points[k];
                cph[k] = new IwVector4d(v.x, v.y, v.z, pointWeight);
            }
            // This constructor also rejects consecutive stacked points and scales xyz by each
            // weight that differs from 1.
            curve = new IwNurbsCurve(degree, knots2, cph);

        }

        /// <summary>
        /// Creates a degree zero curve holding a single point.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="curve"></param>
        internal static void CreateSinglePointCurve(IwVector4d v, out IwNurbsCurve curve)
        {
            // Degree 0 with knots {0, 1} needs exactly one control point, since 2 - 0 - 1 = 1. The
            // curve has no weights.
            curve = new IwNurbsCurve(0, new double[] { 0.0, 1.0 }, new IwVector3d[] { (IwVector3d)v }, null);
        }

        /// <summary>
        /// Sets up the knots of the NURBS curve based from a series of homogeneous control points.  This needs to
        /// analyze the incoming control points and properly make sure things are defined.  It will also return
        /// a 3-point control point set based upon the incoming.
        /// </summary>
        private void SetControlPointsHFrom(IwVector4d[] controlPointsH, out IwVector3d[] controlPoints, out double[] weights)
        {
            // Input xyz is Euclidean here. It is scaled by w so the stored point is in weighted
            // form, which GetEuclideanPoint undoes by dividing. When every weight is about 1,
            // weights becomes null, and null means all weights are 1 throughout this class.
            bool areWeightsOne = true;
            controlPoints = new IwVector3d[controlPointsH.Length];
            weights = new double[controlPointsH.Length];

            for (int i = 0; i < controlPointsH.Length; i++)
            {
                IwVector4d cpH = controlPointsH[i];
                double w = controlPointsH[i].w;

                if (!IwMath.AreSame(w, 1.0))
                {
                    areWeightsOne = false;
                    controlPoints[i] = new IwVector3d(cpH.x, cpH.y, cpH.z) * w;
                }
                else
                {
                    controlPoints[i] = new IwVector3d(cpH.x, cpH.y, cpH.z);
                }

                weights[i] = w;
            }
            if (areWeightsOne == true)
            {
                weights = null;
            }
        }
        #endregion
        #region Arrays...
        /// <summary>
        /// Gets an array of Basis functions.
        /// </summary>
        /// <returns></returns>
        internal static double[] CreateBasisBuffer()
        {
            // The 33 entries hold the degree + 1 basis values for degree 32, the highest degree
            // BuildCurveFromKnots accepts.
            return new double[33];
        }

        /// <summary>
        /// Gets an array of arrays of basis functions.
        /// </summary>
        /// <returns></returns>
        internal static double[][] CreateDerivativeBuffer()
        {
            double[][] buffer = new double[8][];

            for (int i = 0; i <= 7; i++)
            {
                buffer[i] = new double[32];
            }

            return buffer;
        }

        #endregion

        #region Position Evaluation Algorithm...
        /// <summary>
        /// Evaluates the NURBS Curve.  Unlike the other evaluation functions in the class, this only 
        /// outputs a single vector for the position of the curve.  Thus, this function only 
        /// evaluates the position of a NURBS curve, and nothing else that can be retrieved cheaply
        /// from other functions.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="position"></param>
        internal void EvaluatePoint(double s, out IwVector3d position)
        {
            // Parameters outside the knot range are clamped to the nearest end, so evaluation off
            // the ends returns an end point rather than failing.
            if (s > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                s = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (s < m_basis.m_knots[0])
            {
                s = m_basis.m_knots[0];
            }

            double[] n = s_pointBasis;
            if (n == null)
            {
                n = s_pointBasis = CreateBasisBuffer();
            }

            int i;
            int d = Degree;

            // This sum ignores weights. Rational curves must go through EvaluateEuclideanPoint
            // instead.
            m_basis.ComputeBasisFcns(s, n, out i);
            // The span index is clamped to [Degree, count - 1], so i - d + k stays inside the
            // control points for k in 0..d. For example, at degree 2 with 5 points, i stays in
            // 2..4 and reads points 0..4.
            if (i < d)
            {
                i = d;
            }
            if (i > NumberControlPoints - 1)
            {
                i = NumberControlPoints - 1;
            }

            /* summation for nonrational nurbs */
            position.x = position.y = position.z = 0.0;
            for (int k = 0; k <= d; k++)
            {
                IwVector3d cp = m_controlPoints[i - d + k];
                double nk = n[k];
                position.x += (nk * cp.x);
                position.y += (nk * cp.y);
                position.z += (nk * cp.z);
            }
        }

        /// <summary>
        /// Evaluate rational NURBS curve at a given parameter and return the euclidean position.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="position"></param>
        internal void EvaluateEuclideanPoint(double s, out IwVector3d position)
        {
            if (m_weights == null)
            {
                EvaluatePoint(s, out position);
                return;
            }
            IwVector4d cph;
            EvaluateHomogeneousPoint(s, out cph);
            // The division assumes the summed weight is nonzero at s.
            position = new IwVector3d(cph.x / cph.w, cph.y / cph.w, cph.z / cph.w);
        }

        /// <summary>
        /// Evaluates the homogeneous position vector of the curve provided a specified
        /// parameter on the curve.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="position"></param>
        internal void EvaluateHomogeneousPoint(double s, out IwVector4d position)
        {
            position.x = position.y = position.z = position.w = 0.0;
            if (s > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                s = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (s < m_basis.m_knots[0])
            {
                s = m_basis.m_knots[0];
            }
            int n = m_controlPoints.Length;
            int nunp = n;
            // A periodic curve repeats its first Degree control points at the end, so n counts
            // only the distinct ones. Indices that fall outside the array wrap by n. For example,
            // with 7 points and degree 3, n is 4: index -1 reads point 3 and index 7 reads point
            // 3.
            if (m_basis.m_isPeriodic)
            {
                n = n - Degree;
            }

            double[] bf = s_homogeneousBasis;
            if (bf == null)
            {
                bf = s_homogeneousBasis = CreateBasisBuffer();
            }
            // NURBS expression for position.
            int knotSpanIndex;
            int p = m_basis.m_degree;
            m_basis.ComputeBasisFcns(s, bf, out knotSpanIndex);

            for (int i = 0; i <= p; i++)
            {
                if (m_basis.m_isPeriodic)
                {
                    if (knotSpanIndex - p + i < 0)
                    {
                        // The periodic path goes through GetHomogeneousPoint, which supplies w = 1
                        // when the curve has no weights.
                        position += bf[i] * GetHomogeneousPoint(n + (knotSpanIndex - p + i));
                    }
                    else if (knotSpanIndex - p + i >= nunp)
                    {
                        position += bf[i] * GetHomogeneousPoint(knotSpanIndex - p + i - n);
                    }
                    else
                    {
                        position += bf[i] * GetHomogeneousPoint(knotSpanIndex - p + i);
                    }
                }
                else
                {
                    // The non-periodic path reads m_weights directly, so it needs a weighted
                    // curve. EvaluateEuclideanPoint calls this method only when m_weights is
                    // non-null.
                    IwVector3d cp = m_controlPoints[knotSpanIndex - p + i];
                    double w = m_weights[knotSpanIndex - p + i];
                    double ba = bf[i];
                    position.x += ba * cp.x;
                    position.y += ba * cp.y;
                    position.z += ba * cp.z;
                    position.w += ba * w;
                }
            }
        }

        /// <summary>
        /// Evaluates the derivatives of the weight function of the curve up to the given order.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="ndeg"></param>
        /// <param name="cd"></param>
        private void EvaluateWeightDerivatives(double s, int ndeg, ref double[] cd)
        {
            if (s > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                s = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (s < m_basis.m_knots[0])
            {
                s = m_basis.m_knots[0];
            }

            int n = NumberControlPoints;
            IwVector3d[] p = new IwVector3d[n];
            IwVector3d[] d;

            // This builds a curve whose control points carry the weights in x, or 1 when the curve
            // has none. Its x derivatives are therefore the derivatives of the weight function.
            for (int i = 0; i < n; i++)
            {
                if (m_weights == null)
                {
                    p[i] = new IwVector3d(1.0, 0.0, 0.0);
                }
                else
                {
                    p[i] = new IwVector3d(m_weights[i], 0.0, 0.0);
                }
            }
            IwNurbsCurve weightcv = new IwNurbsCurve(Degree, KnotVector, p);
            d = new IwVector3d[ndeg + 1];
            // cd must hold ndeg + 1 entries. Orders above the degree come back as 0.
            weightcv.EvaluateDerivatives(s, ndeg, true, d);

            for (int i = 0; i < d.Length; i++)
            {
                cd[i] = d[i].x;
            }
        }

        /// <summary>
        /// Builds the scalar weight function of the curve.
        /// </summary>
        /// <returns></returns>
        private A.ScalarBSplineFunction CreateWeightFunction()
        {
            return new A.ScalarBSplineFunction(Degree, KnotVector, CopyWeights());
        }

        /// <summary>
        /// Builds the first derivative of the given weight function.
        /// </summary>
        /// <param name="weightFunction"></param>
        /// <returns></returns>
        private A.ScalarBSplineFunction CreateWeightDerivativeFunction(A.ScalarBSplineFunction weightFunction)
        {
            double[][] derivativeCoefficients = weightFunction.DerivativeCoefficients(1, 0, ControlPoints.Length - 1);
            double[] coefficients = new double[derivativeCoefficients[1].Length];
            for (int i = 0; i < derivativeCoefficients[1].Length; i++)
            {
                coefficients[i] = derivativeCoefficients[1][i];
            }

            // The derivative of a degree p spline lives on the same knots without the first and
            // last, at degree p - 1. For example, 9 knots at degree 3 become 7 knots at degree 2.
            double[] knots = new double[NumberKnots - 2];
            for (int i = 1; i < NumberKnots - 1; i++)
            {
                knots[i - 1] = KnotVector[i];
            }
            return new A.ScalarBSplineFunction(Degree - 1, knots, coefficients);
        }

        /// <summary>
        /// Evaluates the weight function and its derivative at the given parameter.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="weightFunction"></param>
        /// <param name="derivativeFunction"></param>
        /// <param name="values"></param>
        private void EvaluateWeightFunctions(double s, A.ScalarBSplineFunction weightFunction, A.ScalarBSplineFunction derivativeFunction, out double[] values)
        {
            // values[0] holds the weight and values[1] holds its first derivative, both at s
            // clamped to the knot range.
            values = new double[2];

            if (s > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                s = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (s < m_basis.m_knots[0])
            {
                s = m_basis.m_knots[0];
            }
            values[0] = weightFunction.Evaluate(s);
            values[1] = derivativeFunction.Evaluate(s);
        }

        /// <summary>
        /// Computes the derivatives of the basis functions at the given parameter.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="isRight"></param>
        /// <param name="derivOrder"></param>
        /// <param name="ders"></param>
        /// <param name="numberOfKnotsAtS"></param>
        internal void EvaluateBasisDerivatives(double s, bool isRight, int derivOrder, double[][] ders, out int numberOfKnotsAtS)
        {
            m_basis.ComputeBasisDerivatives(s, isRight, derivOrder, ders, out numberOfKnotsAtS);
        }

        /// <summary>
        /// Evaluates the derivative vectors of the curve at the specified s value, up to the 
        /// specified derivative order.  If the curve is piecewise, then the knot will
        /// need to be evaluated from the right order.  The weight derivatives are written
        /// as well when a weight array is given and the curve is rational.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="derivOrder"></param>
        /// <param name="isRight"></param>
        /// <param name="derivs"></param>
        /// <param name="weights"></param>
        internal void EvaluateDerivatives(
            double s,
            int derivOrder,
            bool isRight,
            IwVector3d[] derivs,
            double[] weights = null)
        {
            // Each row j of the basis buffer holds the j-th derivative of the p+1 basis functions
            // acting at s. The results are sums over the stored control points and weights, and
            // nothing here divides by the weight. Turning them into derivatives of the Euclidean
            // curve is left to the caller, which uses the weight values written to weights.
            int p = m_basis.m_degree;
            // Derivatives above the degree vanish on a polynomial piece, so only orders up to
            // min(derivOrder, p) are summed. derivs must still hold derivOrder+1 entries, because
            // the higher orders are zeroed below.
            int n = System.Math.Min(derivOrder, p);

            /* Needed for the rational case */
            for (int k = p + 1; k <= derivOrder; k++)
            {
                derivs[k] = new IwVector3d(0.0, 0.0, 0.0);
            }

            double[][] ders = s_basisDerivatives;
            if (ders == null)
            {
                // The scratch holds 7 rows of 32, so this path fits derivative order 6 at most and
                // at most 32 basis values per row. The buffer is per thread and is built on first
                // use in that thread.
                ders = s_basisDerivatives = new double[7][];
                for (int i = 0; i < 7; i++)
                {
                    ders[i] = new double[32];
                }
            }

            /* Evaluate basis function values */
            int numKnotsAtS;
            m_basis.ComputeBasisDerivatives(s, isRight, n, ders, out numKnotsAtS);

            // NURBS curve derivative expression:
            IwVector3d dcv = new IwVector3d(0.0, 0.0, 0.0);
            double wtd = 0.0;
            int jbs;
            // jbs is the index of the first of the p+1 control points that act at s. Periodic
            // curves take numKnotsAtS directly and wrap the index modulo the control point count
            // below.
            jbs = numKnotsAtS - p;
            if (m_basis.IsPeriodic)
            {
                jbs = numKnotsAtS;
            }
            for (int j = 0; j <= n; j++)
            {
                dcv.x = dcv.y = dcv.z = 0.0;
                wtd = 0.0;
                for (int d = 0; d <= p; d++)
                {
                    double bdd = ders[j][d];
                    int i = jbs + d;
                    if (m_basis.IsPeriodic)
                    {
                        i = i % m_controlPoints.Length;
                    }
                    IwVector3d cp = m_controlPoints[i];
                    dcv.x += bdd * cp.x;
                    dcv.y += bdd * cp.y;
                    dcv.z += bdd * cp.z;
                    // Weight derivatives are written only when the caller passes an array and the
                    // curve is rational. Otherwise weights is left untouched.
                    if ((weights != null) && (m_weights != null))
                    {
                        wtd += (bdd * m_weights[i]);
                    }
                }
                derivs[j] = dcv;
                if ((weights != null) && (m_weights != null))
                {
                    weights[j] = wtd;
                }
            }
        }

        /// <summary>
        /// Weighted sum of three points; a*d + b*e + c*f.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <param name="d"></param>
        /// <param name="e"></param>
        /// <param name="f"></param>
        /// <returns></returns>
        internal IwVector3d BlendPoints(double a, double b, double c, IwVector3d d, IwVector3d e, IwVector3d f)
        {
            // For example, a = b = c = 1/3 gives the centroid of d, e and f.
            IwVector3d s;
            s.x = a * d.x + b * e.x + c * f.x;
            s.y = a * d.y + b * e.y + c * f.y;
            s.z = a * d.z + b * e.z + c * f.z;
            return s;
        }

        /// <summary>
        /// Weighted sum of three scalars; a*d + b*e + c*f.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <param name="d"></param>
        /// <param name="e"></param>
        /// <param name="f"></param>
        /// <returns></returns>
        internal double BlendScalars(double a, double b, double c, double d, double e, double f)
        {
            return (a * d + b * e + c * f);
        }
        #endregion
    }
}
