using System;
using System.Linq;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using TopologySolver.Adapters;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// The parametric equation of a NurbsSurface will be:
    /// S(u,v) = (summation(i=0 to k)summation(j=0 to l) (B((i),k,u) * C((Wij * Pij)) * B((j),l,v)) /
    ///                                              ((summation(i=0 to k) B((i),k,u) * B((j),l,v)) * Wij)        
    /// Here _m_uBasis.m_degree describes the u-degree of NURBS Surface, as similar, _m_vBasis.m_degree describes the v-Degree of this patch.
    /// </summary>
    [Serializable]
    public partial class IwNurbsSurface : IDisposable
    {
        internal bool m_disposed = false;

        /// <summary>
        /// The IwNurbsBasis for the U direction of the surface's control net.
        /// </summary>
        public IwNurbsBasis m_uBasis;
        /// <summary>
        /// The IwNurbsBasis for the V direction of the surface's control net.
        /// </summary>
        public IwNurbsBasis m_vBasis;
        /// <summary>
        /// Array of control points (2Darray) for Nurbs surface.
        /// </summary>
        internal IwVector3d[,] m_controlPoints;
        /// <summary>
        /// Array of weights for Nurbs surface.
        /// </summary>
        internal double[,] m_weights;

        /// <summary>
        /// A [ThreadStatic] field gives each thread its own scratch buffer, so threads never share
        /// one. Such a field gets no per-thread initializer, so each starts null on every thread
        /// and must be allocated before use.
        /// </summary>
        [ThreadStatic]
        private static double[] m_uBasisBuffer;
        [ThreadStatic]
        private static double[] m_vBasisBuffer;
        [ThreadStatic]
        private static IwVector4d[] m_pointRowBuffer;
        [ThreadStatic]
        private static double[] m_isoBasisBuffer;
        [ThreadStatic]
        private static double[][] m_uBasisDerivatives;
        [ThreadStatic]
        private static double[][] m_vBasisDerivatives;
        [ThreadStatic]
        private static IwVector3d[] m_rowDerivatives;
        [ThreadStatic]
        private static double[] m_rowWeightDerivatives;
        [ThreadStatic]
        private static IwVector3d[][] m_uDerivativeMatrix;
        [ThreadStatic]
        private static IwVector3d[][] m_vDerivativeMatrix;
        [ThreadStatic]
        private static IwVector3d[][] m_tangentMatrix;
        [ThreadStatic]
        private static IwVector3d[][] m_homogeneousDerivativeMatrix;
        [ThreadStatic]
        private static double[][] m_weightDerivativeMatrix;
        [ThreadStatic]
        private static double[] m_isoCurveBasisBuffer;
        [ThreadStatic]
        private static IwTArray<double> m_snapKnotBuffer;

        /// <summary>
        /// Constructs a B-Spline surface of degrees uDegree & vDegree from a control net of non-homogenous control points.
        /// </summary>
        /// <param name="uKnots">
        /// The knots which form the knot vector in the u direction.
        /// </param>
        /// <param name="vKnots">
        /// The knots which form the knot vector in the v direction.
        /// </param>
        /// <param name="uDegree">
        /// The degree of the polynomial in the u direction.
        /// </param>
        /// <param name="vDegree">
        /// The degree of the polynomial in the v direction.
        /// </param>
        /// <param name="points">
        /// 2D array of control points.
        /// </param>
        /// <param name="weights">
        /// 2D array of weights, or null for a non-rational surface.
        /// </param>
        internal IwNurbsSurface(double[] uKnots,
                       double[] vKnots,
                       int uDegree,
                       int vDegree,
                       IwVector3d[,] points,
                       double[,] weights = null)
        {
            m_uBasis = new IwNurbsBasis(uDegree, uKnots);
            m_vBasis = new IwNurbsBasis(vDegree, vKnots);
            // The arrays are stored by reference, not copied, so later changes by the caller show
            // in the surface. Null weights mean non-rational. GetControlPoint divides stored
            // coordinates by the weight, so when weights are given the points are expected to be
            // already multiplied by them.
            m_controlPoints = points;
            m_weights = weights;
        }

        /// <summary>
        /// Construct a 3D Nurbs Surface using the control-points.
        /// </summary>
        /// <param name="uBasis">
        /// The IwNurbsBasis in the U direction.
        /// </param>
        /// <param name="vBasis">
        /// The IwNurbsBasis in the V direction.
        /// </param>
        /// <param name="controlPoints">
        /// 2D array of control points in homogeneous space.
        /// </param>
        internal IwNurbsSurface(IwNurbsBasis uBasis,
                     IwNurbsBasis vBasis,
                     IwVector4d[][] controlPoints)
        {
            m_uBasis = new IwNurbsBasis(uBasis);
            m_vBasis = new IwNurbsBasis(vBasis);
            SetControlPointsFromHomogeneous(controlPoints);
        }

        /// <summary>
        /// Construct a 3D Nurbs Surface using the control-points.
        /// </summary>
        /// <param name="uKnots">
        /// The knotVector in the U direction.
        /// </param>
        /// <param name="vKnots">
        /// The knotVector in the V direction.
        /// </param>
        /// <param name="uDegree">
        /// The degree in the U drection.
        /// </param>
        /// <param name="vDegree">
        /// The degree in the V direction.
        /// </param>
        /// <param name="controlPoints">
        /// 2D array of control points in homogeneous space.
        /// </param>
        internal IwNurbsSurface(double[] uKnots,
                                double[] vKnots,
                                int uDegree,
                                int vDegree,
                                IwVector4d[][] controlPoints)
        {
            m_uBasis = new IwNurbsBasis(uDegree, uKnots);
            m_vBasis = new IwNurbsBasis(vDegree, vKnots);
            SetControlPointsFromHomogeneous(controlPoints);
        }

        /// <summary>
        /// Copy constructor that makes deep-copy.
        /// </summary>
        /// <param name="toCopy">
        /// The 3D Nurbs surface to copy.
        /// </param>
        internal IwNurbsSurface(IwNurbsSurface toCopy)
        {
            m_uBasis = new IwNurbsBasis(toCopy.m_uBasis);
            m_vBasis = new IwNurbsBasis(toCopy.m_vBasis);
            int numUCtrlPts = toCopy.NumUCtrlPts;
            int numVCtrlPts = toCopy.NumVCtrlPts;
            m_controlPoints = new IwVector3d[numUCtrlPts, numVCtrlPts];
            // The new arrays are sized from the basis counts, so those counts must match the
            // source array dimensions or Array.Copy throws. Array.Copy on a 2D array copies in
            // row-major order.
            Array.Copy(toCopy.ControlPoints, m_controlPoints, toCopy.ControlPoints.Length);
            m_weights = null;
            if (toCopy.Weights != null)
            {
                m_weights = new double[numUCtrlPts, numVCtrlPts];
                Array.Copy(toCopy.Weights, m_weights, toCopy.Weights.Length);
            }
        }

        /// <summary>
        /// Accessor for the number of U control points.
        /// </summary>
        internal int NumUCtrlPts { get { return m_uBasis.NumberOfCtrlPnts; } }

        /// <summary>
        /// Accessor for the number of V control points.
        /// </summary>
        internal int NumVCtrlPts { get { return m_vBasis.NumberOfCtrlPnts; } }

        /// <summary>
        /// Assessors for the U knot vector.
        /// </summary>
        internal double[] KnotVectorU { get { return m_uBasis.KnotVector; } set { m_uBasis.KnotVector = value; } }

        /// <summary>
        /// Accessors for the V knot vector.
        /// </summary>
        internal double[] KnotVectorV { get { return m_vBasis.KnotVector; } set { m_vBasis.KnotVector = value; } }

        /// <summary>
        /// Accesor for array non-homogniuos points that define the s urface.
        /// </summary>
        public IwVector3d[,] ControlPoints
        { 
          get{ return m_controlPoints;} 
          set{ m_controlPoints = value;}
        }

        /// <summary>
        /// Accessor for the degree in the U direction.
        /// </summary>
        internal int DegreeU { get { return m_uBasis.Degree; } set { m_uBasis.Degree = value; } }

        /// <summary>
        /// Accessor for the degree in the V direction.
        /// </summary>
        internal int DegreeV { get { return m_vBasis.Degree; } set { m_vBasis.Degree = value; } }

        /// <summary>
        /// Accessor for the number of U spans.
        /// </summary>
        internal int NumUSpans { get { return m_uBasis.GetNumberSpans(); } }

        /// <summary>
        /// Accessor for the number of V spans.
        /// </summary>
        internal int NumVSpans { get { return m_vBasis.GetNumberSpans(); } }

        /// <summary>
        /// Accessor for the number of knots in the U direction.
        /// </summary>
        internal int NumUKnots { get { return m_uBasis.NumberKnots; } }

        /// <summary>
        /// Accessor for the number of knots in the V direction.
        /// </summary>
        internal int NumVKnots { get { return m_vBasis.NumberKnots; } }

        /// <summary>
        /// Accessor for the weights
        /// </summary>
        public double[,] Weights { get { return m_weights; } }

        /// <summary>
        /// Gets the control point at an index.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <returns></returns>
        internal IwVector3d GetControlPoint(int i, int j)
        {
            IwVector3d result;
            // Stored coordinates are weighted when weights exist, so dividing by the weight gives
            // the Cartesian point. Without weights they are returned unchanged.
            if (m_weights == null)
                result = m_controlPoints[i, j];
            else
                result = new IwVector3d(m_controlPoints[i, j] / m_weights[i, j]);

            return result;
        }

        /// <summary>
        /// Gets the control point concatenated with the weight at index.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <returns></returns>
        internal IwVector4d GetHomogeneousPoint(int i, int j)
        {
            IwVector3d cp = m_controlPoints[i, j];
            IwVector4d result = new IwVector4d(cp.x, cp.y, cp.z, 1.0);
            // w stays 1.0 for a non-rational surface, so callers can treat every surface as
            // homogeneous.
            if (m_weights != null)
                result.w = m_weights[i, j];
            return result;
        }

        /// <summary>
        /// Sets the control net.
        /// </summary>
        /// <param name="controlPoints"></param>
        internal void SetControlPointsFromHomogeneous(IwVector4d[][] controlPoints, bool weighted = true)
        {
            // Every row takes the length of row 0, so the input must be rectangular and non-empty;
            // an empty array throws here.
            IwVector3d[,] newControlPoints = new IwVector3d[controlPoints.Length, controlPoints[0].Length];
            double[,] weights = null;
            bool hasWeights = false;
            // With weighted false, w is dropped and x, y, z are kept as they are. The surface
            // becomes non-rational with those coordinates as its points.
            if (weighted)
            {
                hasWeights = true;
                weights = new double[controlPoints.Length, controlPoints[0].Length];
            }

            for (int i = 0; i < controlPoints.Length; i++)
            {
                for (int j = 0; j < controlPoints[0].Length; j++)
                {
                    IwVector4d current = controlPoints[i][j];
                    newControlPoints[i, j] = new IwVector3d(current.x, current.y, current.z);
                    if (hasWeights)
                        weights[i, j] = current.w;
                }
            }
            // Both arrays are replaced together, so the weights always match the net's dimensions
            // or are null.
            m_controlPoints = newControlPoints;
            m_weights = weights;
        }

        /// <summary>
        /// Gets the control net concatenated with the weights;
        /// </summary>
        /// <returns></returns>
        internal IwVector4d[][] GetHomogeneousControlPoints()
        {
            // Sizes come from the bases, not the arrays, so the bases must agree with the stored
            // net.
            int uNumCtrPts = NumUCtrlPts;
            int vNumCtrPts = NumVCtrlPts;
            IwVector4d[][] result = new IwVector4d[uNumCtrPts][];
            IwVector4d current;
            for (int i = 0; i < uNumCtrPts; i++)
            {
                result[i] = new IwVector4d[vNumCtrPts];
                //If there are no weights, just loop over the control points.
                if (m_weights == null)
                {
                    for (int j = 0; j < vNumCtrPts; j++)
                    {
                        IwVector3d cp = m_controlPoints[i, j];
                        current.x = cp.x;
                        current.y = cp.y;
                        current.z = cp.z;
                        current.w = 1.0;
                        result[i][j] = current;
                    }
                }
                //Here we loop twice, so the loop only needs to check for null weights once.
                else
                {
                    for (int j = 0; j < vNumCtrPts; j++)
                    {
                        IwVector3d cp = m_controlPoints[i, j];
                        result[i][j] = new IwVector4d(cp.x, cp.y, cp.z, m_weights[i, j]);
                    }
                }
            }
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// After disposal the arrays are null and the bases are cleared, so the surface can no
        /// longer be evaluated or copied.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!m_disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    m_uBasis.CleanMemory();
                    m_vBasis.CleanMemory();

                    m_controlPoints = null;
                    m_weights = null;
                }
            }
        }

        #region Static Construction Functions
        /// <summary>
        /// Construct a 3D Nurbs Surface using four points in <(x,y,z)> space.
        /// </summary>
        /// <param name="pnt_00">
        /// Array of <(x,y,z)> point to define one corner of the patch.
        /// </param>
        /// <param name="pnt_10">
        /// Array of <(x,y,z)> point to define another corner of the patch.
        /// </param>
        /// <param name="pnt_01">
        /// Array of <(x,y,z)> point to define another corner of the patch.
        /// </param>
        /// <param name="pnt_11">
        /// Array of <(x,y,z)> point to define another corner of the patch.
        /// </param>
        /// <returns>
        /// A 3D Nurbs Surface where the knotVector is [0,0,1,1].
        /// For this surface, all weights are 1.
        /// 
        ///0     u     1
        ///+-----+-----+
        ///|           |
        ///|           |
        /// 1,0   |           |  1,1
        ///v |           | v
        ///|           |
        /// 0,0   |           |  0,1
        ///+-----+-----+
        ///0     u     1
        ///
        ///</returns>
        internal static void CreateBilinearPatch(IwVector3d pnt_00, IwVector3d pnt_10, IwVector3d pnt_01, IwVector3d pnt_11, out IwNurbsSurface result)
        {

            // Index [1,0] is the u=1, v=0 corner. Weights stay null, so the patch is non-rational.
            IwVector3d[,] controlpoints = new IwVector3d[2, 2];
            controlpoints[0, 0] = pnt_00;
            controlpoints[0, 1] = pnt_01;
            controlpoints[1, 0] = pnt_10;
            controlpoints[1, 1] = pnt_11;
            double[] uKnots = new double[] { 0, 0, 1, 1 };
            double[] vKnots = new double[] { 0, 0, 1, 1 };
            result = new IwNurbsSurface(uKnots, vKnots, 1, 1, controlpoints);
        }

        /// <summary>
        /// Construct a ruled 3D Nurbs Surface between two curves of equal degree and number of control points.
        /// </summary>
        /// <param name="curveA">
        /// A Nurbs Curve to be skinned.
        /// </param>
        /// <param name="curveB">
        /// A Nurbs Curve to be skinned. This function assumes curveB has the degree of curveA.
        /// </param>
        /// <param name="type">
        /// The settigns for the knotVector in the linear direction.
        /// </param>
        /// <param name="result">
        /// A 3D Nurbs Surface that is linear between curveA and curveB.
        /// If the type is set to VDirection, the knotVector [0,0,1,1] is in the v-dir of the surface and the curves run in the u-dir.
        /// Otherwise, the knotVector [0,0,1,1] is in the u-dir of the surface and the curves run in the v-dir.
        ///</param>
        internal static void CreateFromCurvePair(IwNurbsCurve curveA, IwNurbsCurve curveB, IwSrfParamType type, out IwNurbsSurface result)
        {
            // Only curveA's knot vector is used, so curveB is read against the same
            // parameterization. The homogeneous points keep both curves' weights.
            IwAssert.IsTrue(curveA.Degree == curveB.Degree);
            IwAssert.IsTrue(curveA.NumberControlPoints == curveB.NumberControlPoints);
            double[] uKnots;
            IwVector4d[][] controlPoints;
            int i;
            // For VDirection the curves run along the first index (u), and the two-point linear
            // direction is v.
            if (type == IwSrfParamType.VDirection)
            {
                uKnots = new double[4] { 0, 0, 1, 1 };
                controlPoints = new IwVector4d[curveA.NumberControlPoints][];
                for (i = 0; i < curveB.NumberControlPoints; ++i)
                {
                    controlPoints[i] = new IwVector4d[2];
                    controlPoints[i][0] = curveA.GetHomogeneousPoint(i);
                    controlPoints[i][1] = curveB.GetHomogeneousPoint(i);
                }
                result = new IwNurbsSurface(curveA.CopyKnotVector(), uKnots, curveA.Degree, 1, controlPoints);
                return;
            }
            double[] vKnots = new double[4] { 0, 0, 1, 1 };
            controlPoints = new IwVector4d[2][];
            controlPoints[0] = new IwVector4d[curveA.NumberControlPoints];
            controlPoints[1] = new IwVector4d[curveA.NumberControlPoints];
            for (i = 0; i < curveA.NumberControlPoints; ++i)
            {
                controlPoints[0][i] = curveA.GetHomogeneousPoint(i);
                controlPoints[1][i] = curveB.GetHomogeneousPoint(i);
            }
            result = new IwNurbsSurface(vKnots, curveA.CopyKnotVector(), 1, curveA.Degree, controlPoints);
        }

        /// <summary>
        /// Construct a 3D Rational Nurbs Surface of revolution by rotating a Nurbs Curve about an axis.
        /// </summary>
        /// <param name="curve">
        /// A planar Nurbs Curve the resides in the <(x,z)> plane.
        /// </param>
        /// <param name="axisPnt">
        /// An <(x,y,z)> location for the origin of the axis of revolution.
        /// </param>
        /// <param name="axisDir">
        /// An <(x,y,z)> vector that describes the axis of revolution.
        /// </param>
        /// <param name="rotAngle">
        /// The angle in degrees that the Nurbs surface rotates.
        /// </param>
        /// <param name="result">
        /// A 3D Rational Nurbs Surface of degree 2 in the direction of revolution.
        ///</param>
        /// <param name="isUDirection">
        /// If true, the surface is transposed so the curve runs in the other direction.
        /// </param>
        internal static void CreateRevolvedSurface(IwNurbsCurve curve, IwVector3d axisPnt, IwVector3d axisDir, double rotAngle, out IwNurbsSurface result, bool isUDirection)
        {
            int numArcs;
            int i;
            int j;
            int controlPointIndex;
            double angle;
            IwVector3d pointOnAxis;
            IwVector3d currentTangent;
            IwVector3d axisTangent;
            IwVector3d currentNormal;
            IwVector3d offsetVector;
            double currentWeight = 0.0;
            double[] uKnots = new double[6];
            int numPnts = curve.NumberControlPoints;
            double radAngle = IwMath.DegreesToRadians(rotAngle);
            // Each arc is its own quadratic segment, so interior knots are doubled at equal steps.
            // The number of arcs grows with the angle so that each arc's sweep stays bounded.
            if (radAngle <= 0.5 * Math.PI)
            {
                numArcs = 1;
            }
            else if (radAngle <= Math.PI)
            {
                numArcs = 2;
                uKnots = new double[8];
                uKnots[3] = uKnots[4] = 0.5;
            }
            else if (radAngle <= 4.71238898038469)
            {
                numArcs = 3;
                uKnots = new double[10];
                uKnots[3] = uKnots[4] = 1.0 / 3.0;
                uKnots[5] = uKnots[6] = 2.0 / 3.0;
            }
            else
            {
                numArcs = 4;
                uKnots = new double[12];
                uKnots[3] = uKnots[4] = 0.25;
                uKnots[5] = uKnots[6] = 0.5;
                uKnots[7] = uKnots[8] = 0.75;
            }
            double angleBetweenArcs = radAngle / numArcs;
            // controlPointIndex here is 2*numArcs+1, the first of the three trailing 1.0 knots.
            // With the three leading zeros this gives 2*numArcs+4 knots for 2*numArcs+1 control
            // points at degree 2, so two arcs give {0,0,0,0.5,0.5,1,1,1}.
            controlPointIndex = 3 + 2 * (numArcs - 1);
            for (i = 0; i < 3; ++i)
            {
                uKnots[i] = 0.0;
                uKnots[controlPointIndex++] = 1.0;
            }

            // Allocate some space for a triangular array that will store
            // blocks of points and weights.
            int numOffsets = 2 * numArcs + 1;
            IwVector3d[][] offsetPointTriangle = new IwVector3d[numOffsets][];
            double[][] offsetWeightTriangle = new double[numOffsets][];
            for (i = 0; i < numOffsets; ++i)
            {
                offsetPointTriangle[i] = new IwVector3d[numPnts];
                offsetWeightTriangle[i] = new double[numPnts];
            }

            double halfCos = Math.Cos(angleBetweenArcs / 2.0);
            angle = 0.0;
            double[] cosAngle = new double[numArcs + 1];
            double[] sinAngle = new double[numArcs + 1];
            for (i = 1; i <= numArcs; i++)
            {
                angle += angleBetweenArcs;
                cosAngle[i] = Math.Cos(angle);
                sinAngle[i] = Math.Sin(angle);
            }

            // Compute the inner control points.
            IwVector3d insideDir;
            offsetVector = default(IwVector3d);
            insideDir = default(IwVector3d);
            double tPos1 = 0.0;
            double tPos2 = 0.0;
            bool useWeights = false;
            if (curve.Weights != null)
                if (curve.Weights.Length != 0)
                    useWeights = true;
            for (i = 0; i < numPnts; ++i)
            {
                //Find the location on the axis that touches the point. Find the distance from the axis to the point and we have our radius.
                VectorMath.ProjectPointOnAxis(axisPnt, axisDir, (IwVector3d)curve.GetHomogeneousPoint(i), out pointOnAxis);
                IwVector3d radiusVector = ((IwVector3d)curve.GetHomogeneousPoint(i) - pointOnAxis);
                double currentRadius = radiusVector.Length();
                bool zeroRadius = false;
                // A curve point lying on the axis (radius at most 1e-12) gets no unit radius
                // vector. Every rotated copy of it collapses to its point on the axis instead.
                if (currentRadius > 1e-12)
                {
                    radiusVector.Unitize();
                }
                else
                {
                    zeroRadius = true;
                }

                axisDir.CrossProduct(radiusVector, out currentNormal);
                // Row 0 is the curve itself at angle 0, so the revolution starts from the curve's
                // own position.
                offsetPointTriangle[0][i] = currentTangent = (IwVector3d)curve.GetHomogeneousPoint(i);
                offsetWeightTriangle[0][i] = 1.0;
                if (useWeights)
                    offsetWeightTriangle[0][i] = curve.Weights[i];
                axisTangent = currentNormal;
                controlPointIndex = 0;
                angle = 0.0;
                for (j = 1; j <= numArcs; j++)
                {
                    if (!zeroRadius)
                    {
                        offsetVector = pointOnAxis + currentRadius * cosAngle[j] * radiusVector + currentRadius * sinAngle[j] * currentNormal;
                        offsetPointTriangle[controlPointIndex + 2][i] = offsetVector;
                        insideDir = (-sinAngle[j] * radiusVector) + (cosAngle[j] * currentNormal);
                        IwVector3d insideCP;
                        insideCP = default(IwVector3d);
                        // The inner control point is where the tangent line at the arc's start
                        // meets the tangent line at its end. The end tangent insideDir is the
                        // circle's derivative direction at cosAngle[j], sinAngle[j].
                        bool success = VectorMath.IntersectLines(currentTangent, axisTangent, offsetVector, insideDir, ref tPos1, ref tPos2, ref insideCP);
                        offsetPointTriangle[controlPointIndex + 1][i] = insideCP;
                    }
                    else
                    {
                        offsetPointTriangle[controlPointIndex + 2][i] = pointOnAxis;
                        offsetPointTriangle[controlPointIndex + 1][i] = pointOnAxis;
                    }

                    if (useWeights)
                    {
                        offsetWeightTriangle[controlPointIndex + 2][i] = curve.Weights[i];
                    }
                    else
                        offsetWeightTriangle[controlPointIndex + 2][i] = 1.0;

                    currentWeight = 1.0;
                    if (useWeights)
                        currentWeight = curve.Weights[i];

                    // The middle control point of each arc gets the cosine of half that arc's
                    // sweep times the curve weight. For one quarter-turn arc of a non-rational
                    // curve this is cos(π/4) ≈ 0.7071.
                    offsetWeightTriangle[controlPointIndex + 1][i] = halfCos * currentWeight;
                    controlPointIndex += 2;
                    // The end point and end tangent of this arc become the start point and tangent
                    // of the next, so consecutive arcs share a control point row.
                    if (j < numArcs)
                    {
                        currentTangent = offsetVector;
                        axisTangent = insideDir;
                    }
                }
            }
            IwVector4d[][] controlPoints = new IwVector4d[numOffsets][];
            for (i = 0; i < numOffsets; i++)
            {
                controlPoints[i] = new IwVector4d[numPnts];
                for (j = 0; j < numPnts; j++)
                    controlPoints[i][j] = new IwVector4d(offsetPointTriangle[i][j].x * offsetWeightTriangle[i][j], offsetPointTriangle[i][j].y * offsetWeightTriangle[i][j], offsetPointTriangle[i][j].z * offsetWeightTriangle[i][j], offsetWeightTriangle[i][j]);
            }
            // Rows run in the revolution direction, so u is the degree-2 circular direction and v
            // follows the curve. isUDirection swaps them.
            result = new IwNurbsSurface(uKnots, curve.KnotVector, 2, curve.Degree, controlPoints);
            if (isUDirection)
                result.Transpose();
        }

        /// <summary>
        /// Copies the row of a control net that runs along rowDirection at the given index of the
        /// other direction (points[index, j] for V, points[i, index] for U).
        /// </summary>
        internal static IwStatus GetRowOfControlPoints(IwVector3d[,] points, IwSrfParamType rowDirection, int index, IwTArray<IwVector3d> row)
        {
            row.ReSet();
            bool alongV = rowDirection == IwSrfParamType.VDirection;
            int count = points.GetLength(alongV ? 1 : 0);
            for (int k = 0; k < count; k++)
                row.Add(alongV ? points[index, k] : points[k, index]);
            return IwStatus.Success;
        }

        /// <summary>
        /// Overwrites the closing row of a control net (the row along rowDirection at index) with
        /// the given row, so that a closed net meets itself exactly. A net that does not close
        /// (its closing row farther than IW_RESABS from the given row) is left as it is.
        /// </summary>
        internal static IwStatus RemoveClosedControlPoints(IwTArray<IwVector3d> row, IwSrfParamType rowDirection, int index, IwVector3d[,] points)
        {
            bool alongV = rowDirection == IwSrfParamType.VDirection;
            if (row.Size != points.GetLength(alongV ? 1 : 0))
                return IwStatus.Error;
            for (int k = 0; k < row.Size; k++)
            {
                if (row[k].DistanceBetween(alongV ? points[index, k] : points[k, index]) > IwMath.IW_RESABS)
                    return IwStatus.Error;
            }
            for (int k = 0; k < row.Size; k++)
            {
                if (alongV)
                    points[index, k] = row[k];
                else
                    points[k, index] = row[k];
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Creates a non-rational Bezier patch with numU x numV control points (degrees numU-1 and
        /// numV-1) on the unit domain.
        /// </summary>
        internal static void CreateBezierSurface(int numU, int numV, IwVector3d[,] controlPoints, out IwNurbsSurface result)
        {
            double[] uKnots = new double[2 * numU];
            double[] vKnots = new double[2 * numV];
            for (int i = 0; i < numU; i++)
                uKnots[numU + i] = 1.0;
            for (int j = 0; j < numV; j++)
                vKnots[numV + j] = 1.0;
            result = new IwNurbsSurface(uKnots, vKnots, numU - 1, numV - 1, controlPoints);
        }

        /// <summary>
        /// A parameter for splitting in the given direction: the distinct interior knot nearest to
        /// param within searchRange of it, so that a split falls on an existing break, or param
        /// itself when there is none.
        /// </summary>
        internal double FindSplitParameter(IwSrfParamType direction, double param, double searchRange)
        {
            double[] knots = direction == IwSrfParamType.UDirection ? KnotVectorU : KnotVectorV;
            double result = param;
            double best = searchRange;
            for (int i = 1; i < knots.Length - 1; i++)
            {
                if (knots[i] == knots[0] || knots[i] == knots[knots.Length - 1])
                    continue;
                double dist = Math.Abs(knots[i] - param);
                if (dist <= best)
                {
                    best = dist;
                    result = knots[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Swaps the U and V directions: the bases are exchanged and the control net is transposed.
        /// </summary>
        internal void Transpose()
        {
            int nU = m_controlPoints.GetLength(0);
            int nV = m_controlPoints.GetLength(1);
            IwVector3d[,] points = new IwVector3d[nV, nU];
            double[,] weights = m_weights == null ? null : new double[nV, nU];
            for (int i = 0; i < nU; i++)
            {
                for (int j = 0; j < nV; j++)
                {
                    points[j, i] = m_controlPoints[i, j];
                    if (weights != null)
                        weights[j, i] = m_weights[i, j];
                }
            }
            m_controlPoints = points;
            m_weights = weights;
            IwNurbsBasis basis = m_uBasis;
            m_uBasis = m_vBasis;
            m_vBasis = basis;
        }

        /// <summary>
        /// A vector valued function of a curve parameter (e.g. a direction or scale along a path curve).
        /// </summary>
        internal delegate void VectorFunction(double parameter, out IwVector3d result);

        internal static void CreateProductSurface(IwNurbsCurve curveA, IwNurbsCurve curveB, double rotAngle, out IwNurbsSurface result)
        {
            IwVector4d[][] controlPoints = new IwVector4d[curveA.NumberControlPoints][];
            int sizeOfCPointB = curveB.NumberControlPoints;
            for (int i = 0; i < controlPoints.Length; i++)
            {
                controlPoints[i] = new IwVector4d[sizeOfCPointB];
                for (int j = 0; j < sizeOfCPointB; j++)
                {
                    double curveAWeight = 1.0;
                    if (curveA.IsRational())
                        curveAWeight = curveA.Weights[i];
                    double curveBWeight = 1.0;
                    if (curveB.IsRational())
                        curveBWeight = curveB.Weights[j];

                    double combinedWeights = curveAWeight * curveBWeight;

                    IwVector3d curveACP = (IwVector3d)curveA.GetHomogeneousPoint(i);
                    IwVector3d curveBCP = (IwVector3d)curveB.GetHomogeneousPoint(j);
                    // x and y come from curveB's point scaled by rotAngle and curveA's x, and z
                    // comes from curveA alone. All three are multiplied by the product of both
                    // weights. With a=(2,0,5), b=(0.5,0.5,0), rotAngle 1 and unit weights, the
                    // point is (1,1,5,1).
                    controlPoints[i][j] = new IwVector4d(combinedWeights * rotAngle * curveACP.x * curveBCP.x,
                                                combinedWeights * rotAngle * curveACP.x * curveBCP.y,
                                                combinedWeights * curveACP.z,
                                                combinedWeights);
                }
            }
            // curveA's knots and degree set u and curveB's set v. The net has one row per curveA
            // control point.
            result = new IwNurbsSurface(curveA.KnotVector, curveB.KnotVector, curveA.Degree, curveB.Degree, controlPoints);
        }

        /// <summary>
        /// This function simply sets the output to a unit scale <(1,1,1)>, since weighting along the
        /// center curve is not currently supported.
        /// </summary>
        /// <param name="parameter">
        /// The parameter on the center curve.
        /// </param>
        /// <param name="result">
        /// The output, unit scale.
        /// </param>
        internal static void GetDefaultScale(double parameter, out IwVector3d result)
        {
            result = new IwVector3d(1.0, 1.0, 1.0);
        }

        /// <summary>
        /// Computes the control net of a surface swept by a profile curve along a path curve.
        /// </summary>
        /// <param name="pathCurve">
        /// The curve along which the profile curve is swept.
        ///</param>
        /// <param name="profileCurve">
        /// The curve that is placed at each slice along the path.
        /// </param>
        /// <param name="directionFunction">
        /// Gives the direction used to orient the profile curve at a parameter of the path curve.
        /// </param>
        /// <param name="scaleFunction">
        /// Gives the scaling of the profile curve in X, Y and Z at a parameter of the path curve.
        /// </param>
        /// <param name="vLev">
        /// The number of slices taken along the path curve.
        /// </param>
        /// <param name="closeSection">
        /// If true, the profile curve keeps the default orientation at each slice.
        /// If false, the orientation follows the path tangent and the direction function.
        /// </param>
        /// <param name="vKnots">
        /// The knot vector in the swept direction.
        /// </param>
        /// <param name="slices">
        /// The parameters at which the slices are taken.
        /// </param>
        /// <param name="controlPoints">
        /// The resulting control net in homogeneous form.
        /// </param>
        private static void ComputeSweptControlNet(IwNurbsCurve pathCurve, IwNurbsCurve profileCurve, VectorFunction directionFunction, VectorFunction scaleFunction, int vLev, bool closeSection, out double[] vKnots, out IwTArray<double> slices, out IwVector4d[][] controlPoints)
        {
            int degree = pathCurve.Degree;
            vKnots = pathCurve.KnotVector;
            int i;
            // With too few knots, vLev + degree - NumberKnots + 1 midpoints are inserted, so the
            // vector ends with vLev + degree + 1 knots and one control point per slice. Degree 3
            // with 8 knots and vLev 6 inserts 2 knots to reach 10.
            if (pathCurve.NumberKnots <= vLev + degree)
            {
                IwTArray<double> vKnotsArray = new IwTArray<double>();
                for (int j = 0; j < vKnots.Length; j++)
                {
                    vKnotsArray.Add(vKnots[j]);
                }
                int maxIndex = 0;
                // Each pass splits the widest remaining gap at its midpoint. On ties the first
                // widest gap wins, since the test is strict.
                for (i = vLev + degree - pathCurve.NumberKnots + 1; i > 0; i--)
                {
                    double maxGap = 0.0;
                    for (int k = 0; k < vKnotsArray.Size - 1; k++)
                    {
                        if (vKnotsArray[k + 1] - vKnotsArray[k] > maxGap)
                        {
                            maxGap = vKnotsArray[k + 1] - vKnotsArray[k];
                            maxIndex = k;
                        }
                    }

                    double inValue = vKnotsArray[maxIndex] + maxGap / 2.0;
                    vKnotsArray.InsertAt(maxIndex + 1, inValue);
                }
                vKnots = new double[vKnotsArray.Size];
                for (int j = 0; j < vKnotsArray.Size; j++)
                {
                    vKnots[j] = vKnotsArray[j];
                }
            }
            else if (pathCurve.NumberKnots > vLev + degree + 1)
            {
                // With more knots than needed, vLev rises to the path's control point count so
                // every knot span keeps a slice.
                vLev = pathCurve.NumberKnots - degree - 1;
            }

            // The ends are fixed at 0 and 1, so the path's knot vector is expected to run from 0
            // to 1. slices holds vLev entries, matching the rows of interm.
            slices = new IwTArray<double>();

            // Computing the parameters at which slices are to be taken.
            slices.Add(0.0);
            double sum = 0.0;
            // Interior slices are the averages of degree consecutive knots, starting after the
            // first knot. For degree 2, knots {0,0,0,0.5,1,1,1} and vLev 4, this gives slices
            // {0,0.25,0.75,1}.
            for (i = 1; i < vLev - 1; i++)
            {
                sum = 0.0;
                for (int j = 1; j <= degree; j++)
                {
                    sum += vKnots[i + j];
                }
                slices.Add(sum / degree);
            }
            slices.Add(1);

            //First index represents looping over slices, the second one over poles.
            int poleCount = profileCurve.NumberControlPoints;
            IwVector4d[][] interm = new IwVector4d[vLev][];
            for (int j = 0; j < interm.Length; j++)
            {
                interm[j] = new IwVector4d[poleCount];
            }
            IwVector3d[] poles = new IwVector3d[poleCount];

            //For each slice.
            for (int vIter = 0; vIter < vLev; vIter++)
            {
                // Poles are reloaded from the profile on every slice because the scaling and
                // placement below overwrite them in place.
                for (int otherIter = 0; otherIter < poles.Length; otherIter++)
                {
                    poles[otherIter] = (IwVector3d)profileCurve.GetHomogeneousPoint(otherIter);
                }

                IwVector3d scaleFactors = new IwVector3d(1.0, 1.0, 1.0);
                if (scaleFunction != null)
                {
                    scaleFunction(slices[vIter], out scaleFactors);
                    // If any factor is near zero, the whole scale reverts to unit rather than
                    // flattening the profile onto a plane.
                    if(Math.Abs(scaleFactors.x) < 1e-12 || Math.Abs(scaleFactors.y) < 1e-12 || Math.Abs(scaleFactors.z) < 1e-12)
                        scaleFactors = new IwVector3d(1.0, 1.0, 1.0);
                }

                // Scaling happens before placement, so the factors act along the profile's own
                // axes, not along world axes.
                for (int otherIter = 0; otherIter < poleCount; otherIter++)
                {
                    poles[otherIter].x *= scaleFactors.x;
                    poles[otherIter].y *= scaleFactors.y;
                    poles[otherIter].z *= scaleFactors.z;
                }

                //Store the location of slice contained in tPos.
                IwVector3d[] evalAt = new IwVector3d[2];
                pathCurve.EvaluateDerivatives(slices[vIter], 1, true, evalAt);
                IwVector3d tPos = evalAt[0];
                IwAxis2Placement axis;
                // directionFunction is called only when closeSection is false, so it may be null
                // otherwise. scaleFunction may always be null.
                if (closeSection)
                    axis = new IwAxis2Placement(tPos, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
                else
                {
                    IwVector3d direction;
                    directionFunction(slices[vIter], out direction);
                    IwVector3d yAxis = evalAt[1];
                    IwVector3d zAxis;
                    direction.CrossProduct(yAxis, out zAxis);
                    // This falls back to the fixed frame when the direction or tangent vanishes or
                    // the two are parallel, since their cross product then has no usable length.
                    if (direction.Length() < 1e-12 || yAxis.Length() < 1e-12 || zAxis.Length() < 1e-12)
                    {
                        axis = new IwAxis2Placement(tPos, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
                    }
                    else
                        axis = new IwAxis2Placement(tPos, yAxis, zAxis);
                }
                for (int j = 0; j < poleCount; j++)
                {
                    axis.TransformPoint(poles[j], out poles[j]);
                }

                //Loop over the transformed poles and store them in IwVector4d format as points * weights.
                for (int j = 0; j < poleCount; j++)
                {
                    interm[vIter][j] = poles[j].CreateVector4d();
                    double poleWeight = 1.0;
                    if (profileCurve.IsRational())
                        poleWeight = profileCurve.Weights[j];
                    interm[vIter][j] = interm[vIter][j] * poleWeight;
                }

                // The homogeneous coordinates carry the profile weight times the path weight at
                // the slice, so both curves' weights reach the net.
                if (pathCurve.IsRational())
                {
                    IwVector4d fWeight = new IwVector4d();
                    pathCurve.EvaluateHomogeneousPoint(slices[vIter], out fWeight);
                    for (int j = 0; j < poleCount; j++)
                    {
                        interm[vIter][j] = interm[vIter][j] * fWeight.w;
                    }
                }
            }

            // Interpolate these control points with a space curve
            // to get the right Z values
            controlPoints = new IwVector4d[vLev][];
            for (int j = 0; j < controlPoints.Length; j++)
            {
                controlPoints[j] = new IwVector4d[poleCount];
            }
            IwVector4d[] cpoints = new IwVector4d[interm.Length];
            // Each pole's track across the slices is interpolated at the slice parameters. The
            // interpolant's control points become that column of the net.
            for (int j = 0; j < poleCount; j++)
            {
                for (int i2 = 0; i2 < cpoints.Length; i2++)
                {
                    //Get a slice.
                    cpoints[i2] = interm[i2][j];
                }
                //Build a curve through all those control points and the knot vector and parametric locations at which we sliced the composite.
                IwNurbsCurve newCurve;
                IwNurbsCurve.InterpolateRational(cpoints, degree, slices, null, out newCurve);
                //Store the result in the control net.
                for (int i2 = 0; i2 < cpoints.Length; i2++)
                {
                    controlPoints[i2][j] = newCurve.GetHomogeneousPoint(i2);
                }
            }
        }

        /// <summary>
        /// Both scaleFunction and directionFunction are called unconditionally here, so neither may
        /// be null. This sweep produces vLev + 1 slices.
        /// </summary>
        private static void ComputeArcLengthSweptControlNet(IwNurbsCurve pathCurve, IwNurbsCurve profileCurve, VectorFunction directionFunction, VectorFunction scaleFunction, int degree, int vLev, out double[] vKnots, out IwVector4d[][] controlPoints)
        {
            double[] parameter = new double[vLev + 1];
            IwTArray<double> tParams = new IwTArray<double>();
            pathCurve.ComputeSpanArcLengths(20, tParams);
            double intervalSize;
            pathCurve.EvaluateArcLength(10, pathCurve.KnotVector[pathCurve.NumberKnots - 1], tParams, out intervalSize);
            // Slices are spaced by equal arc length. With a path length of 10 and vLev 4, slice i
            // sits at the parameter for length 2.5·i.
            intervalSize = intervalSize / vLev;

            for (int i = 0; i <= vLev; i++)
            {
                parameter[i] = pathCurve.ParameterAtArcLength(i * intervalSize, tParams);
            }
            int poleCount = profileCurve.NumberControlPoints;
            IwVector4d[][] interm = new IwVector4d[vLev + 1][];
            for (int j = 0; j < interm.Length; j++)
            {
                interm[j] = new IwVector4d[poleCount];
            }
            IwVector3d[] poles = new IwVector3d[poleCount];

            for (int i = 0; i <= vLev; i++)
            {

                for (int j = 0; j < poleCount; j++)
                {
                    // Poles come from the profile's stored control points. They are refreshed each
                    // slice because scaling and placement modify them in place.
                    poles[j] = profileCurve.ControlPoints[j];
                }

                IwVector3d sf;
                scaleFunction(parameter[i], out sf);
                for (int j = 0; j < poleCount; j++)
                {
                    poles[j].x *= sf.x;
                    poles[j].y *= sf.y;
                    poles[j].z *= sf.z;
                }

                IwVector3d[] temp = new IwVector3d[2];
                pathCurve.EvaluateDerivatives(parameter[i], 1, true, temp);
                IwVector3d tPos = temp[0];
                IwVector3d xAxis = temp[1];
                if (xAxis.Length() != 0.0)
                    xAxis.Unitize();
                IwVector3d sf2;
                directionFunction(parameter[i], out sf2);
                IwVector3d zAxis;
                if (sf2.Length() != 0.0)
                    sf2.Unitize();
                // The frame uses the unit tangent and the unit direction. zAxis is their cross
                // product, so a direction parallel to the tangent gives a zero zAxis.
                xAxis.CrossProduct(sf2, out zAxis);
                IwAxis2Placement axis = new IwAxis2Placement(tPos, xAxis, zAxis);
                IwAxis2Placement inverseAxis = axis.Invert();
                for (int j = 0; j < poleCount; j++)
                {
                    axis.TransformPoint(poles[j], out poles[j]);
                }

                for (int j = 0; j < poleCount; j++)
                {
                    interm[i][j] = poles[j].CreateVector4d();
                    double poleWeight = 1.0;
                    if (profileCurve.IsRational())
                        poleWeight = profileCurve.Weights[j];
                    interm[i][j] = interm[i][j] * poleWeight;
                }

                if (pathCurve.IsRational())
                {
                    IwVector4d f;
                    pathCurve.EvaluateHomogeneousPoint(parameter[i], out f);
                    for (int j = 0; j < poleCount; j++)
                    {
                        interm[i][j] = interm[i][j] * f.w;
                    }
                }
            }

            controlPoints = new IwVector4d[vLev + 1][];
            for (int j = 0; j < controlPoints.Length; j++)
            {
                controlPoints[j] = new IwVector4d[poleCount];
            }
            IwTArray<double> slicePara = new IwTArray<double>();
            slicePara.Add(0);
            double[] interDist = new double[poleCount];
            for (int i = 0; i < poleCount; i++)
            {
                double sum = 0;
                for (int j = 1; j < vLev; j++)
                {
                    sum += VectorMath.Distance(interm[j - 1][i], interm[j][i]);
                }
                interDist[i] = sum;
            }
            for (int j = 1; j < interm.Length - 1; j++)
            {
                double hm = 0.0;
                for (int i = 0; i < poleCount; i++)
                {
                    hm += VectorMath.Distance(interm[j][i], interm[j - 1][i]) / interDist[i];
                }
                slicePara.Add(1.0 / (poleCount + 1.0) * hm + slicePara[j - 1]);
            }
            slicePara.Add(1.0);

            vKnots = new double[interm.Length + degree + 1];
            IwNurbsCurve.AverageKnots(slicePara, degree, false, false, ref vKnots);
            IwVector4d[] cpoints = new IwVector4d[interm.Length];
            for (int j = 0; j < poleCount; j++)
            {
                for (int i = 0; i < cpoints.Length; i++)
                {
                    cpoints[i] = interm[i][j];
                }
                IwNurbsCurve newCurve;
                IwNurbsCurve.InterpolateRational(cpoints, degree, slicePara, null, out newCurve);
                for (int i = 0; i < cpoints.Length; i++)
                {
                    controlPoints[i][j] = newCurve.GetHomogeneousPoint(i);
                }
            }
        }

        internal static void CreateExtrudedSurface(IwNurbsCurve curve, IwVector3d direction, out IwNurbsSurface result)
        {
            IwVector4d[][] cpoints = new IwVector4d[curve.NumberControlPoints][];
            for (int i = 0; i < curve.NumberControlPoints; i++)
            {
                cpoints[i] = new IwVector4d[2];
                cpoints[i][0] = curve.GetHomogeneousPoint(i);
                IwVector4d t = curve.GetHomogeneousPoint(i);
                double w = t.w;
                // The offset is scaled by the point's weight so that, after dividing by w, the
                // second row sits exactly direction away. A stored (2,0,0,2) with direction
                // (0,0,3) becomes (2,0,6,2), i.e. (1,0,0) moved to (1,0,3).
                cpoints[i][1] = curve.GetHomogeneousPoint(i) + new IwVector4d(w * direction.x, w * direction.y, w * direction.z, 0);
            }

            // The curve runs in u, and the extrusion is linear in v with knots [0,0,1,1].
            result = new IwNurbsSurface(curve.KnotVector, new double[] { 0, 0, 1, 1 }, curve.Degree, 1, cpoints);
        }

        internal void MirrorSurface(IwAxis2Placement matrix, out IwNurbsSurface result)
        {
            double[] newUknots;
            m_uBasis.MirrorKnots(out newUknots);
            double[] newVknots;
            m_vBasis.MirrorKnots(out newVknots);
            IwVector4d[][] cpoints = new IwVector4d[ControlPoints.GetLength(0)][];
            for (int i = 0; i < ControlPoints.GetLength(0); i++)
            {
                cpoints[i] = new IwVector4d[NumVCtrlPts];
                for (int j = 0; j < NumVCtrlPts; j++)
                {
                    // Both index orders are reversed, pairing the net with the knot vectors from
                    // MirrorKnots. The mirror acts on the dehomogenized point, which is then
                    // multiplied by the source weight, and that weight is stored in w.
                    cpoints[i][j] = matrix.MirrorPoint(GetControlPoint(NumUCtrlPts - 1 - i, NumVCtrlPts - 1 - j)).CreateVector4d();
                    ref IwVector4d mirrored = ref cpoints[i][j];
                    IwVector4d source = GetHomogeneousPoint(NumUCtrlPts - 1 - i, NumVCtrlPts - 1 - j);
                    mirrored = mirrored * source.w;
                    mirrored.w = source.w;
                }
            }

            result = new IwNurbsSurface(newUknots, newVknots, DegreeU, DegreeV, cpoints);
        }
        #endregion
    }
}
