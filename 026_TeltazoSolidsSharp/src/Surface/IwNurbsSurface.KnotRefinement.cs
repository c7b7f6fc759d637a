namespace Teltazo.SolidsSharp.Surface
{
    using Core;
    using Curve;
    using System;

    public partial class IwNurbsSurface : IDisposable
    {
        /// <summary>
        /// Internal evaluation function to project a point onto a surface.
        /// </summary>
        /// <param name="pt">
        /// Input World space location to evaluate.
        /// </param>
        /// <param name="uvIn">
        /// The starting parameter location of the search.
        /// </param>
        /// <param name="uvOut">
        /// The parameter location of the projected point.
        /// </param>
        /// <returns>
        /// True if the iteration converged within the allowed number of steps.
        /// </returns>
        internal bool Project(IwVector3d pt, IwVector2d uvIn, out IwVector2d uvOut)
        {
            double[][] coefficients = new double[2][] { new double[2], new double[2] };
            double[] right = new double[2];
            uvOut = uvIn;
            int iter = 0;
            IwVector3d[][] Su = new IwVector3d[3][] { new IwVector3d[3], new IwVector3d[3], new IwVector3d[3] };
            while (iter < 100)  /* While it is not too many iterations. */
            {
                /* Get the evaluation at the specified point. */
                this.EvaluateDerivatives(uvOut, 2, Su);
                /* Test for exact equality or for vector near
                 * perpendicular to the normal. */
                if (Su[0][0].DistanceBetween(pt) < 1e-12)
                    break;

                // Stop when the offset is perpendicular to both partial derivatives.
                IwVector3d temp = Su[1][0];
                // Cosine of the angle between the offset and the U tangent; a zero-length tangent
                // or offset gives NaN, which fails the test and keeps iterating.
                double angle4 = (Math.Abs(temp.Dot(Su[0][0] - pt))) / ((Su[1][0].Length()) * ((Su[0][0] - pt).Length()));
                IwVector3d temp1 = Su[0][1];
                double angle5 = (Math.Abs(temp1.Dot(Su[0][0] - pt))) / ((Su[0][1].Length()) * ((Su[0][0] - pt).Length()));

                // Both cosines near zero means the offset is along the surface normal, so the
                // point is a local foot of the perpendicular.
                if ((angle4 < 1e-12) && (angle5 < 1e-12))
                {
                    break;
                }

                /* Set up the matrix. */
                coefficients[0][0] = Su[1][0].LengthSquared()
                    + (Su[0][0] - pt).Dot(Su[2][0]);
                // The mixed term appears in both off-diagonals, so the Newton matrix is symmetric.
                coefficients[0][1] = Su[1][0].Dot(Su[0][1])
                    + (Su[0][0] - pt).Dot(Su[1][1]);
                coefficients[1][0] = Su[1][0].Dot(Su[0][1])
                    + (Su[0][0] - pt).Dot(Su[1][1]);
                coefficients[1][1] = Su[0][1].LengthSquared()
                    + (Su[0][0] - pt).Dot(Su[0][2]);
                /* Set up the equality vector. */
                right[0] = -((Su[0][0] - pt).Dot(Su[1][0]));
                right[1] = -((Su[0][0] - pt).Dot(Su[0][1]));
                /* Solve the system. */
                double det;
                int[] indx;
                // Factorises the 2x2 system, then the second call solves it in place, leaving the
                // uv step in right.
                A.NurbsNumerics.LUDecompose(ref coefficients, out indx, out det);
                A.NurbsNumerics.LUBackSubstitute(ref coefficients, ref indx, ref right);
                /* Update the uv location for the estimate.  If the
                 * param direction is closed then wrap the coordinates.  */
                IwVector2d oldUvTemp = uvOut;
                // right holds the step, not the new location, so it is added to the previous
                // estimate.
                uvOut = new IwVector2d(right[0] + oldUvTemp.x, right[1] + oldUvTemp.y);

                if (!IsClosed(IwSrfParamType.UDirection))
                {
                    // On open directions the step is clamped to the knot range, so iteration may
                    // stall on the boundary.
                    if (uvOut.x < KnotVectorU[0]) uvOut.x = KnotVectorU[0];
                    if (uvOut.x > KnotVectorU[NumUKnots - 1])
                        uvOut.x = KnotVectorU[NumUKnots - 1];
                }
                else
                {
                    // On closed directions the overshoot wraps to the other end, measured from the
                    // previous estimate.
                    if (uvOut.x < KnotVectorU[0])
                        uvOut.x = KnotVectorU[NumUKnots - 1] - (KnotVectorU[0] - oldUvTemp.x);
                    if (uvOut.x > KnotVectorU[NumUKnots - 1])
                        uvOut.x = KnotVectorU[0] + (oldUvTemp.x - KnotVectorU[NumUKnots - 1]);
                }
                if (!IsClosed(IwSrfParamType.VDirection))
                {
                    if (uvOut.y < KnotVectorV[0]) uvOut.y = KnotVectorV[0];
                    if (uvOut.y > KnotVectorV[NumVKnots - 1])
                        uvOut.y = KnotVectorV[NumVKnots - 1];
                }
                else
                {
                    if (uvOut.y < KnotVectorV[0])
                        uvOut.y = KnotVectorV[NumVKnots - 1] - (KnotVectorV[0] - oldUvTemp.y);
                    if (uvOut.y > KnotVectorV[NumVKnots - 1])
                        uvOut.y = KnotVectorV[0] + (oldUvTemp.y - KnotVectorV[NumVKnots - 1]);
                }
                // Stopping Condition, Test how near we are.

                IwVector3d project = (uvOut.x - oldUvTemp.x) * Su[1][0] + (uvOut.y - oldUvTemp.y) * Su[0][1];

                if (project.Length() <= 1e-12)
                    break;

                iter++;
            }
            // Reaching 100 iterations reports non-convergence; uvOut still holds the last
            // estimate.
            if (iter >= 100) return false;

            return true;
        }

        /// <summary>
        /// Finds the knot span for a surface for a param direction and parameter given.  Optionally fits the input value to the closed interval bounded by min and max knot values for the param
        /// direction.
        /// </summary>
        /// <param name="direction">
        /// The param direction for which the span is to be found.
        /// </param>
        /// <param name="param">
        /// The input parameter value.
        /// </param>
        /// <param name="snap">
        /// Optional boolean value which determines whether the input value will be snapped to the valid parameter range of the bases.
        /// </param>
        /// <returns>
        /// The knot span for the specified param direction and parameter value.
        /// </returns>
        internal int FindSpan(IwSrfParamType direction, double param, bool snap = true)
        {
            if ((direction == IwSrfParamType.UDirection))
                return m_uBasis.FindSpan(param, snap);

            return m_vBasis.FindSpan(param, snap);
        }

        /// <summary>
        /// Snaps the input value to the valid knot range for the specified param direction.  This basically just clamps the value to the specified range.
        /// </summary>
        /// <param name="direction">
        /// The param direction to be applied to.
        /// </param>
        /// <param name="param">
        /// The input value.
        /// </param>
        /// <param name="tolerance">
        /// The tolerance to be used.
        /// </param>
        /// <returns>
        /// The valid value for the input value.
        /// </returns>
        internal double SnapToInteriorKnots(IwSrfParamType direction, double param, double tolerance)
        {
            if ((direction == IwSrfParamType.UDirection))
                return m_uBasis.SnapToInteriorKnots(param, tolerance);

            return m_vBasis.SnapToInteriorKnots(param, tolerance);
        }

        /// <summary>
        /// Finds the multiplicity of the specified knot for the specified param direction.
        /// </summary>
        /// <param name="direction">
        /// The param direction where the knot vector is to be searched.
        /// </param>
        /// <param name="knot">
        /// The knot value to search for.
        /// </param>
        /// <returns>
        /// The multiplicity for the knot.
        /// </returns>
        internal int FindKnotMult(IwSrfParamType direction, double knot)
        {
            if ((direction == IwSrfParamType.UDirection))
                return m_uBasis.FindKnotMult(knot);

            return m_vBasis.FindKnotMult(knot);
        }

        /// <summary>
        /// Gets the degree of the surface for the specified param direction.
        /// </summary>
        /// <param name="direction">
        /// The param direction.
        /// </param>
        /// <returns>
        /// The degree the specified param direction.
        /// </returns> 
        internal int Degree(IwSrfParamType direction)
        {
            if ((direction == IwSrfParamType.UDirection))
                return DegreeU;

            return DegreeV;
        }
        /// <summary>
        /// Gets the number of knots for the surface for the specified param direction.
        /// </summary>
        /// <param name="direction">
        /// The param direction.
        /// </param>
        /// <returns>
        /// The number of knots for the specified param direction.
        /// </returns>
        internal int KnotVectorLength(IwSrfParamType direction)
        {
            if ((direction == IwSrfParamType.UDirection))
                return NumUKnots;

            return NumVKnots;
        }
        /// <summary>
        /// Returns the array of knots for the surface for the specified param direction.
        /// </summary>
        /// <param name="direction">
        /// The param direction.
        /// </param>
        /// <returns>
        /// The array of doubles containing the knot vector for the specified param direction.
        /// </returns>
        internal double[] KnotVector(IwSrfParamType direction)
        {
            if ((direction == IwSrfParamType.UDirection))
                return m_uBasis.m_knots;

            return m_vBasis.m_knots;
        }

        /// <summary>
        /// Finds the number of unique knots (multiplicity was not considered) in the surface knot vector for the specified param direction, not including external knots.
        /// </summary>
        /// <param name="direction">
        /// The param direction where to search for unique knots.
        /// </param>
        /// <returns>
        /// The number of unique knots for the surface for the specified param direction, not including external knots.
        /// </returns>
        internal int NumUnique(IwSrfParamType direction)
        {
            int iNumUnique = 0;
            double[] knots = null;
            int NumKnots = KnotVectorLength(direction);

            int degree = 0;

            // First find the real interior knot range
            if ((direction == IwSrfParamType.UDirection))
            {
                knots = KnotVector(IwSrfParamType.UDirection);
                degree = Degree(IwSrfParamType.UDirection);
            }
            else
            {
                knots = KnotVector(IwSrfParamType.VDirection);
                degree = Degree(IwSrfParamType.VDirection);
            }

            /* Test for the number of unique knots */
            for (int i = degree; i < NumKnots - degree; i++)
            {
                if (!IwMath.AreSame(knots[i], knots[i + 1]))
                    iNumUnique++;
            }
            return iNumUnique;
        }

        /// <summary>
        /// Inserts an array of knots into the specified param direction vector of the surface.
        /// </summary>
        /// <param name="direction">
        /// The param direction where the knot insertion is to take place
        /// </param>
        /// <param name="knots">
        /// An array of knots to be inserted.
        /// </param>
        internal void InsertKnot(IwSrfParamType direction, Core.IwTArray<double> knots)
        {
            using (var enumerator = knots.GetEnumerator())
                while (enumerator.MoveNext())
                {
                    double current = enumerator.Current;
                    // Knots are inserted one at a time, so each insertion sees the knot vector
                    // updated by the previous ones.
                    InsertKnot(direction, current, 1);
                }
        }

        /// <summary>
        /// Inserts the specified number of copies of the input knot into the knot vector of the surface for the specified param direction.
        /// </summary>
        /// <param name="direction">
        /// The param direction where to insert the knot
        /// </param>
        /// <param name="knotValue">
        /// The knot value to insert.
        /// </param>
        /// <param name="count">
        /// The number of copies of the knot to insert.
        /// </param>
        internal void InsertKnot(IwSrfParamType direction, double knotValue, int count)
        {
            // Zero or negative counts insert nothing.
            if (count < 1)
                return;

            double[] knot = new double[count];

            for (int i = 0; i < count; i++)
            {
                knot[i] = knotValue;
            }

            InsertKnot(knot, direction);
        }

        /// <summary>
        /// Insert an array of k new knots into the surface's knot vector for the specified param direction.
        /// </summary>
        /// <param name="knots">
        /// An array of knots to be inserted, in ascending order.
        /// </param>
        /// <param name="direction">
        /// The param direction to insert the knots.
        /// </param>
        internal void InsertKnot(double[] knots, IwSrfParamType direction)
        {
            if (knots.Length == 0)
                return;

            int k = knots.Length - 1;

            if (k < 0) return;
            // Insertion relies on ascending input; the merge below walks both arrays from the high
            // end.
            for (int i = 1; i < knots.Length; i++)
                if (knots[i - 1] > knots[i])
                    IwAssert.Fails();

            int UDegree = m_uBasis.m_degree;
            int VDegree = m_vBasis.m_degree;

            int UNumCtlPts = NumUCtrlPts;
            int VNumCtlPts = NumVCtrlPts;
            int UNumKnots = NumUKnots;
            int VNumKnots = NumVKnots;

            // If increasing the U knots
            if ((direction == IwSrfParamType.UDirection))
            {
                int NuCtrlsInd = UNumCtlPts - 1;
                int NvCtrlsInd = VNumCtlPts - 1;
                // Inserting k + 1 knots adds k + 1 control points in U: new count is old knots -
                // degree + k.
                IwVector3d[,] newControlPoints = new IwVector3d[((UNumKnots - UDegree) + k), VNumCtlPts];
                double[,] newWeights = null;

                if (m_weights != null)
                    newWeights = new double[((UNumKnots - UDegree) + k), VNumCtlPts];

                double[] newKnots = new double[UNumKnots + k + 1];
                double[] oldKnots = m_uBasis.m_knots;

                // a0 and ak bound the spans affected; points below a0 - degree and from ak - 1 up
                // are copied unchanged.
                int a0 = m_uBasis.FindSpan(knots[0], true);
                int ak = m_uBasis.FindSpan(knots[k], true);

                int l;
                int j;
                // First load up the two sentinel parts of the control points which are unaffected.
                for (l = 0; l <= NvCtrlsInd; l++)
                {
                    for (j = 0; j <= a0 - UDegree; j++)
                    {
                        newControlPoints[j, l] = m_controlPoints[j, l];
                        if (m_weights != null)
                            newWeights[j, l] = m_weights[j, l];
                    }
                    for (j = ak - 1; j <= NuCtrlsInd; j++)
                    {
                        newControlPoints[j + k + 1, l] = m_controlPoints[j, l];
                        if (m_weights != null)
                            newWeights[j + k + 1, l] = m_weights[j, l];
                    }
                }
                // Now load the sentinel part of the newKnot vector
                for (l = 0; l <= a0; l++)
                    newKnots[l] = oldKnots[l];

                for (l = ak + UDegree; l <= UNumKnots - 1; l++)
                    newKnots[l + k + 1] = oldKnots[l];

                // Merge from the top: m walks old knots, kdex the new vector, i the inserted
                // knots.
                int m = ak + UDegree - 1;
                int kdex = ak + UDegree + k;
                int i = k;

                while (i >= 0)
                {
                    // Old knots above the current inserted value move up unchanged along with
                    // their control points.
                    while ((knots[i] <= oldKnots[m]) && (m > a0))
                    {
                        for (l = 0; l <= NvCtrlsInd; l++)
                        {
                            newControlPoints[kdex - UDegree - 1, l] = m_controlPoints[(m - UDegree) - 1, l];
                            if (m_weights != null)
                                newWeights[kdex - UDegree - 1, l] = m_weights[(m - UDegree) - 1, l];
                        }

                        newKnots[kdex] = oldKnots[m];

                        kdex--;
                        m--;
                    }


                    for (l = 0; l <= NvCtrlsInd; l++)
                    {
                        newControlPoints[kdex - UDegree - 1, l] = newControlPoints[kdex - UDegree, l];
                        if (m_weights != null)
                            newWeights[kdex - UDegree - 1, l] = newWeights[kdex - UDegree, l];
                    }
                    for (int j1 = 1; j1 <= UDegree; j1++)
                    {
                        int ind = kdex - UDegree + j1;

                        // The index one past the last new control point has no partner to blend
                        // with, so it is skipped.
                        if (ind == (UNumKnots - UDegree + k))
                            continue;

                        double ali = newKnots[kdex + j1] - knots[i];
                        // A zero-length span makes alpha undefined, so the neighbouring point is
                        // copied instead.
                        if ((newKnots[kdex + j1] - oldKnots[m - UDegree + j1]) == 0.0)
                        {
                            for (l = 0; l <= NvCtrlsInd; l++)
                            {
                                newControlPoints[ind - 1, l] = newControlPoints[ind, l];
                                if (m_weights != null)
                                    newWeights[ind - 1, l] = newWeights[ind, l];
                            }
                        }
                        else
                        {
                            ali = ali / (newKnots[kdex + j1] - oldKnots[m - UDegree + j1]);
                            double ali2 = (1 - ali);
                            for (j = 0; j <= NvCtrlsInd; j++)
                            {
                                IwVector3d p0 = newControlPoints[ind - 1, j];
                                IwVector3d p1 = newControlPoints[ind, j];

                                var p = new IwVector3d();
                                p.x = ali * p0.x + ali2 * p1.x;
                                p.y = ali * p0.y + ali2 * p1.y;
                                p.z = ali * p0.z + ali2 * p1.z;

                                newControlPoints[ind - 1, j] = p;

                                if (m_weights != null)
                                    newWeights[ind - 1, j] = ali * newWeights[ind - 1, j] + (1 - ali) * newWeights[ind, j];
                            }
                        }
                    }
                    newKnots[kdex] = knots[i];

                    kdex--;
                    i--;
                }

                m_controlPoints = newControlPoints;
                m_weights = newWeights;
                KnotVectorU = newKnots;
            }

            // Else increasing V
            if (IwSrfParamType.VDirection == direction)
            {
                int NuCtrlsInd = VNumCtlPts - 1;
                int NvCtrlsInd = UNumCtlPts - 1;

                // Control points are indexed [u, v], so V insertion grows the second dimension.
                IwVector3d[,] newControlPoints = new IwVector3d[NvCtrlsInd + 1, VNumKnots - VDegree + k];
                double[,] newWeights = null;

                if (m_weights != null)
                    newWeights = new double[NvCtrlsInd + 1, VNumKnots - VDegree + k];

                double[] newKnots = new double[VNumKnots + k + 1];
                double[] oldKnots = m_vBasis.m_knots;

                int a0 = m_vBasis.FindSpan(knots[0], true);
                int ak = m_vBasis.FindSpan(knots[k], true);
                // In V, ak is advanced by one before use, unlike the U branch.
                ak++;

                int l;
                int j1;

                // First load up the two sentinel parts of the control points which are unaffected.
                for (l = 0; l <= NvCtrlsInd; l++)
                {
                    for (j1 = 0; j1 <= a0 - VDegree; j1++)
                    {
                        newControlPoints[l, j1] = m_controlPoints[l, j1];
                        if (m_weights != null)
                            newWeights[l, j1] = m_weights[l, j1];
                    }
                    for (j1 = ak - 1; j1 <= NuCtrlsInd; j1++)
                    {
                        newControlPoints[l, j1 + k + 1] = m_controlPoints[l, j1];
                        if (m_weights != null)
                            newWeights[l, j1 + k + 1] = m_weights[l, j1];
                    }
                }

                // Now load the sentinel part of the newKnot vector
                for (l = 0; l <= a0; l++)
                    newKnots[l] = oldKnots[l];

                for (l = ak + VDegree; l <= VNumKnots - 1; l++)
                    newKnots[l + k + 1] = oldKnots[l];

                int m;
                int kdex;
                int j;

                m = ak + VDegree - 1;
                kdex = ak + VDegree + k;
                j = k;

                while (j >= 0)
                {
                    while ((knots[j] <= oldKnots[m]) && (m > a0))
                    {
                        for (l = 0; l <= NvCtrlsInd; l++)
                        {
                            newControlPoints[l, kdex - VDegree - 1] = m_controlPoints[l, (m - VDegree) - 1];

                            if (m_weights != null)
                                newWeights[l, kdex - VDegree - 1] = m_weights[l, (m - VDegree) - 1];
                        }

                        newKnots[kdex] = oldKnots[m];
                        kdex--;
                        m--;
                    }

                    for (l = 0; l <= NvCtrlsInd; l++)
                    {
                        newControlPoints[l, kdex - VDegree - 1] = newControlPoints[l, kdex - VDegree];

                        if (m_weights != null)
                            newWeights[l, kdex - VDegree - 1] = newWeights[l, kdex - VDegree];
                    }
                    for (int j2 = 1; j2 <= VDegree; j2++)
                    {
                        int ind = kdex - VDegree + j2;
                        if (ind != (VNumKnots - VDegree + k))
                        {
                            double ali = newKnots[kdex + j2] - knots[j];

                            if ((newKnots[kdex + j2] - oldKnots[m - VDegree + j2]) == 0.0)
                            {
                                for (l = 0; l <= NvCtrlsInd; l++)
                                {
                                    newControlPoints[l, ind - 1] = newControlPoints[l, ind];
                                    if (m_weights != null)
                                        newWeights[l, ind - 1] = newWeights[l, ind];
                                }
                            }
                            else
                            {
                                ali = ali / (newKnots[kdex + j2] - oldKnots[m - VDegree + j2]);
                                double ali2 = (1.0 - ali);

                                for (l = 0; l <= NvCtrlsInd; l++)
                                {
                                    IwVector3d p0 = newControlPoints[l, ind - 1];
                                    IwVector3d p1 = newControlPoints[l, ind];

                                    var p = new IwVector3d();

                                    p.x = ali * p0.x + ali2 * p1.x;
                                    p.y = ali * p0.y + ali2 * p1.y;
                                    p.z = ali * p0.z + ali2 * p1.z;

                                    newControlPoints[l, ind - 1] = p;

                                    if (m_weights != null)
                                        newWeights[l, ind - 1] = ali * newWeights[l, ind - 1] + (1.0 - ali) * newWeights[l, ind];
                                }
                            }
                        }
                    }

                    newKnots[kdex] = knots[j];
                    kdex--;
                    j--;
                }

                m_controlPoints = newControlPoints;
                m_weights = newWeights;
                KnotVectorV = newKnots;
            }
        }

        /// <summary>
        /// Inserts the array of knots into the specified param direction knot vector of the surface.
        /// </summary>
        /// <param name="knots">
        /// An array of knots to insert into the knot vector.
        /// </param>
        /// <param name="direction">
        /// The param direction of the knot vector to insert into.
        /// </param>
        internal void InsertKnot(IwTArray<double> knots, IwSrfParamType direction)
        {
            double[] pdKnots = new double[knots.Size];
            for (int i = 0; i < pdKnots.Length; i++)
            {
                pdKnots[i] = knots[i];
            }
            InsertKnot(pdKnots, direction);
        }

        /// <summary>
        /// Refine the surface knot vector for the specified param direction between the specified knot values.
        /// </summary>
        /// <param name="direction">
        /// The param direction of the surface to be refined.
        /// </param>
        /// <param name="start">
        /// The first knot value to begin the refinement.
        /// </param>
        /// <param name="end">
        /// The last knot value to end the refinement.
        /// </param>
        /// <returns>
        /// 1 for success refinement, 0 for failure.
        /// </returns>
        internal int RefineKnotVector(IwSrfParamType direction, double start, double end)
        {
            int NumberCurves;
            int j;

            // If refining in the u direction
            if (IwSrfParamType.UDirection == direction)
            {
                NumberCurves = NumVCtrlPts;
                IwVector4d[][] pControlPoints = new IwVector4d[NumberCurves][];
                IwNurbsCurve cv = new IwNurbsCurve();

                for (j = 0; j < NumberCurves; j++)
                {
                    cv = ExtractIsoCurve(direction, j);
                    // Each extracted row curve is refined separately; any failure aborts, leaving
                    // the surface unchanged since nothing was written yet.
                    if (cv.RefineKnotSpans(start, 1, end) != 1)
                        return 0;
                    pControlPoints[j] = cv.GetHomogeneousControlPoints();
                }

                // Finally update the original bases.
                KnotVectorU = cv.KnotVector;
                // The gathered arrays are per row, so they are transposed to the surface's [u][v]
                // layout; the V branch needs no transpose.
                SetControlPointsFromHomogeneous(A.NurbsNumerics.Transpose(pControlPoints), true);
                return 1;
            }
            else
            {
                // Otherwise do the same for the other direction, refine each v curve with the
                // specified knot range and then update.
                int NumberUCurves;

                NumberUCurves = NumUCtrlPts;
                IwVector4d[][] pControlPoints = new IwVector4d[NumberUCurves][];

                IwNurbsCurve cu = new IwNurbsCurve();

                for (int cs = 0; cs < NumberUCurves; cs++)
                {
                    cu = ExtractIsoCurve(direction, cs);
                    if (cu.RefineKnotSpans(start, 1, end) != 1)
                        return 0;
                    pControlPoints[cs] = cu.GetHomogeneousControlPoints();
                }

                // Finally update the original bases.
                KnotVectorV = cu.KnotVector;
                SetControlPointsFromHomogeneous(pControlPoints, true);
                return 1;
            }

        }

        /// <summary>
        /// Subdivides the surface one time in the specified param direction at the specified knot value.
        /// </summary>
        /// <param name="direction">
        /// The param direction to subdivide.
        /// </param>
        /// <param name="param">
        /// The knot value to subdivide the surface.
        /// </param>
        internal void SubdivideBezier(IwSrfParamType direction, double param)
        {
            int NumberCurves;
            int j;

            IwNurbsCurve iNurbsCurve = new IwNurbsCurve();
            // If subdividing in the u direction
            if (IwSrfParamType.UDirection == direction)
            {
                NumberCurves = NumVCtrlPts;

                IwVector4d[][] pControlPoints = new IwVector4d[NumberCurves][];

                for (j = 0; j < NumberCurves; j++)
                {
                    iNurbsCurve = ExtractIsoCurve(direction, j);
                    // Each curve is split at param; every curve gets the same knot vector, so the
                    // last one is used.
                    iNurbsCurve.InsertKnot(param, 1);
                    pControlPoints[j] = iNurbsCurve.GetHomogeneousControlPoints();
                }

                KnotVectorU = iNurbsCurve.KnotVector;

                // Finally update the original bases.
                SetControlPointsFromHomogeneous(A.NurbsNumerics.Transpose(pControlPoints), true);
                return;
            }

            {
                // Otherwise do the same for the other direction, subdivide each v curve
                // and then update.
                int NumberUCurves;
                NumberUCurves = NumUCtrlPts;
                IwVector4d[][] pControlPoints = new IwVector4d[NumberUCurves][];
                iNurbsCurve = new IwNurbsCurve();
                for (j = 0; j < NumberUCurves; j++)
                {
                    iNurbsCurve = ExtractIsoCurve(direction, j);
                    iNurbsCurve.InsertKnot(param, 1);
                    pControlPoints[j] = iNurbsCurve.GetHomogeneousControlPoints();
                }

                // Finally update the original bases.
                KnotVectorV = iNurbsCurve.KnotVector;

                SetControlPointsFromHomogeneous(pControlPoints, true);

            }

        }

        /// <summary>
        /// Un-bezierizes the surface in the U param direction by reducing every interior knot
        /// to a single occurrence, recomputing the control points as it goes.
        /// </summary>
        /// <returns>
        /// The number of knots that were removed.
        /// </returns>
        internal int UnbezierizeU()
        {
            int degree = DegreeU;
            double[] alphas = new double[2 * degree + 1];

            // Last control point indices in both directions.
            int lastU = NumUCtrlPts - 1;
            int lastV = NumVCtrlPts - 1;

            IwVector4d[][] temp = new IwVector4d[lastV + 1][];
            IwVector4d[][] points = GetHomogeneousControlPoints();

            for (int row = 0; row < lastV + 1; row++)
                temp[row] = new IwVector4d[2 * degree + 1];

            int order = degree + 1;
            double[] knots = KnotVectorU;
            int lastInterior = NumUKnots - 1 - order;
            // With fewer than two full clamped end groups there are no interior knots to reduce,
            // so the surface is left untouched.
            if (lastInterior < order)
                return 0;

            double lastKnot = knots[lastInterior];
            int removed = 0;
            double u = knots[order];
            int r = order;
            // Exact equality is used to measure multiplicity, so knots that differ only by
            // rounding are counted as distinct.
            while (u == knots[r + 1])
                r++;

            int mult = r - degree;
            // fOut is the first control point index that is overwritten when shifting. For degree
            // 3, r = 6, mult = 2: (12 - 2 - 3) / 2 = 3.
            int fOut = (2 * r - mult - degree) / 2;
            int last = r - mult;
            int first = mult;
            int end = r;
            int next = end + 1;
            int count, i, j, lower, upper;

            while (true)
            {
                for (count = 0; count < mult; count++)
                {
                    int off = last - first + 2;

                    // First, we must calculate the required alphas.
                    for (i = first, j = last; j - i > count; i++, j--)
                    {
                        // The alpha denominators index knots with a shift of order + removed
                        // because the knot array is compacted in place while removal proceeds; a
                        // zero knot span here divides by zero.
                        alphas[i - first + 1] = (u - knots[i]) / (knots[i + order + removed + count] - knots[i]);
                        alphas[j - first + 1] = (u - knots[j - count]) / (knots[j + order + removed] - knots[j - count]);
                    }
                    if (j - i == count)
                        alphas[i - first + 1] = (u - knots[i]) / (knots[i + order + removed + count] - knots[i]);

                    // Compute the new control points from both ends.
                    for (int row = 0; row <= lastV; row++)
                    {
                        lower = first - 1;
                        upper = last + 1;
                        temp[row][0] = points[lower++][row];
                        temp[row][off] = points[upper--][row];
                        for (i = 1, j = off - 1; j - i > count; i++, j--)
                        {
                            double alphaI = alphas[i];
                            double alphaJ = alphas[j];
                            // Control points are solved inward from both ends: left side divides
                            // by alpha, right side by 1 - alpha, so an alpha of exactly 0 or 1
                            // yields infinities.
                            temp[row][i] = (points[lower++][row] - (1.0 - alphaI) * temp[row][i - 1]) / alphaI;
                            temp[row][j] = (points[upper--][row] - alphaJ * temp[row][j + 1]) / (1.0 - alphaJ);
                        }
                    }

                    // Keep one occurrence of the knot.
                    if (count == mult - 1)
                        break;

                    for (int row = 0; row <= lastV; row++)
                    {
                        lower = first;
                        upper = last;
                        i = 1;
                        j = off - 1;
                        while (j - i > count)
                        {
                            points[lower++][row] = temp[row][i++];
                            points[upper--][row] = temp[row][j--];
                        }
                    }
                    first--;
                    last++;
                }

                if (count > 0)
                {   /* Shift the remaining control points down. */
                    j = fOut;
                    i = j;
                    // Each removal pass widens the affected range alternately at the high end (i)
                    // and the low end (j); this walk reproduces that pattern to find the span to
                    // close up.
                    for (int step = 1; step < count; step++)
                    {
                        if (step % 2 == 1)
                            i++;
                        else
                            j--;
                    }
                    i++;
                    for (int row = 0; row <= lastV; row++)
                    {
                        upper = j;
                        for (lower = i; lower <= end; lower++)
                            points[upper++][row] = points[lower][row];
                    }
                    // end tracks the last valid control point index in the compacted array.
                    end -= count;
                }

                if (u == lastKnot)
                {
                    removed += count;
                    break;
                }

                // Move on to the next distinct knot.
                j = i = r - count + 1;
                // source skips over the knots already removed, because the knot array is compacted
                // in place behind the read position.
                int source = r + removed + 1;
                u = knots[source];
                // Copies the next run of equal knots down into the compacted position while
                // counting its multiplicity.
                while (u == knots[source])
                    knots[i++] = knots[source++];
                mult = i - j;
                r = i - 1;
                removed += count;

                lower = end + 1;
                for (int row = 0; row <= lastV; row++)
                {
                    i = lower;
                    // Brings the control points belonging to the new knot run down behind the
                    // compacted ones before they are processed.
                    for (j = 0; j < mult; j++)
                        points[i++][row] = points[next + j][row];
                }
                end += mult;
                next += mult;
                fOut = (2 * r - degree - mult) / 2;
                last = r - mult;
                first = r - degree;
            }

            // Clean up the knot vector
            if (removed > 0)
            {
                // The last order knots (the clamped end group) are moved down over the removed
                // gap.
                i = lastInterior + 1;
                int dest = i - removed;
                for (j = 1; j <= order; j++)
                    knots[dest++] = knots[i++];
            }

            int knotCount = NumUKnots;
            KnotVectorU = new double[knotCount - removed];
            for (int index = 0; index < knotCount - removed; index++)
                KnotVectorU[index] = knots[index];

            // Each removed knot removes exactly one control point column in U; the V size is
            // unchanged.
            IwVector4d[][] newControlPoints = new IwVector4d[lastU - removed + 1][];
            for (int col = 0; col <= lastU - removed; col++)
            {
                newControlPoints[col] = new IwVector4d[lastV + 1];
                for (int row = 0; row <= lastV; row++)
                    newControlPoints[col][row] = points[col][row];
            }

            SetControlPointsFromHomogeneous(newControlPoints, true);
            return removed;
        }

        /// <summary>
        /// Un-bezierizes the surface in the V param direction by reducing every interior knot
        /// to a single occurrence, recomputing the control points as it goes.
        /// </summary>
        /// <returns>
        /// The number of knots that were removed.
        /// </returns>
        internal int UnbezierizeV()
        {
            IwVector4d[][] points = GetHomogeneousControlPoints();
            int degree = DegreeV;
            double[] alphas = new double[2 * degree + 1];

            // Last control point indices in both directions.
            int lastU = NumUCtrlPts - 1;
            int lastV = NumVCtrlPts - 1;

            IwVector4d[][] temp = new IwVector4d[lastU + 1][];

            for (int col = 0; col < lastU + 1; col++)
                temp[col] = new IwVector4d[2 * degree + 1];

            int order = degree + 1;
            double[] knots = KnotVectorV;
            int lastInterior = NumVKnots - 1 - order;
            if (lastInterior < order)
                return 0;

            double lastKnot = knots[lastInterior];
            int removed = 0;
            double u = knots[order];
            int r = order;
            while (u == knots[r + 1])
                r++;

            int mult = r - degree;
            int fOut = (2 * r - mult - degree) / 2;
            int last = r - mult;
            int first = mult;
            int end = r;
            int next = end + 1;
            int count, i, j, lower, upper;

            while (true)
            {
                for (count = 0; count < mult; count++)
                {
                    int off = last - first + 2;

                    // First, we must calculate the required alphas.
                    for (i = first, j = last; j - i > count; i++, j--)
                    {
                        alphas[i - first + 1] = (u - knots[i]) / (knots[i + order + removed + count] - knots[i]);
                        alphas[j - first + 1] = (u - knots[j - count]) / (knots[j + order + removed] - knots[j - count]);
                    }
                    if (j - i == count)
                        alphas[i - first + 1] = (u - knots[i]) / (knots[i + order + removed + count] - knots[i]);

                    // Compute the new control points from both ends.
                    for (int col = 0; col <= lastU; col++)
                    {
                        lower = first - 1;
                        upper = last + 1;
                        temp[col][0] = points[col][lower++];
                        temp[col][off] = points[col][upper--];
                        for (i = 1, j = off - 1; j - i > count; i++, j--)
                        {
                            temp[col][i] = (points[col][lower++] - (1.0 - alphas[i]) * temp[col][i - 1]) / alphas[i];
                            temp[col][j] = (points[col][upper--] - alphas[j] * temp[col][j + 1]) / (1.0 - alphas[j]);
                        }
                    }

                    // Keep one occurrence of the knot.
                    if (count == mult - 1)
                        break;

                    for (int col = 0; col <= lastU; col++)
                    {
                        lower = first;
                        upper = last;
                        i = 1;
                        j = off - 1;
                        while (j - i > count)
                        {
                            points[col][lower++] = temp[col][i++];
                            points[col][upper--] = temp[col][j--];
                        }
                    }
                    first--;
                    last++;
                }

                if (count > 0)
                {   /* Shift the remaining control points down. */
                    j = fOut;
                    i = j;
                    for (int step = 1; step < count; step++)
                    {
                        if (step % 2 == 1)
                            i++;
                        else
                            j--;
                    }
                    i++;
                    for (int col = 0; col <= lastU; col++)
                    {
                        upper = j;
                        for (lower = i; lower <= end; lower++)
                            points[col][upper++] = points[col][lower];
                    }
                    end -= count;
                }

                if (u == lastKnot)
                {
                    removed += count;
                    break;
                }

                // Move on to the next distinct knot.
                j = i = r - count + 1;
                int source = r + removed + 1;
                u = knots[source];
                while (u == knots[source])
                    knots[i++] = knots[source++];
                mult = i - j;
                r = i - 1;
                removed += count;

                lower = end + 1;
                for (int col = 0; col <= lastU; col++)
                {
                    i = lower;
                    for (j = 0; j < mult; j++)
                        points[col][i++] = points[col][next + j];
                }
                end += mult;
                next += mult;
                fOut = (2 * r - degree - mult) / 2;
                last = r - mult;
                first = r - degree;
            }

            // Clean up the knot vector
            if (removed > 0)
            {
                i = lastInterior + 1;
                int dest = i - removed;
                for (j = 1; j <= order; j++)
                    knots[dest++] = knots[i++];
            }

            int knotCount = NumVKnots;
            KnotVectorV = new double[knotCount - removed];
            for (int index = 0; index < knotCount - removed; index++)
                KnotVectorV[index] = knots[index];

            // Removing V knots drops control points from each column's inner array, unlike the U
            // version which drops whole columns.
            IwVector4d[][] newControlPoints = new IwVector4d[lastU + 1][];
            for (int col = 0; col <= lastU; col++)
            {
                newControlPoints[col] = new IwVector4d[lastV - removed + 1];
                for (int row = 0; row <= lastV - removed; row++)
                    newControlPoints[col][row] = points[col][row];
            }

            SetControlPointsFromHomogeneous(newControlPoints, true);
            return removed;
        }

        /// <summary>
        /// Removes as many interior knots in the U param direction as possible while every
        /// control point row stays within the given tolerance.
        /// </summary>
        /// <param name="tolerance">
        /// The largest allowed deviation of the control points.
        /// </param>
        /// <returns>
        /// The number of knots that were removed.
        /// </returns>
        internal int RemoveKnotsU(double tolerance)
        {
            int degree = DegreeU;
            double[] alphas = new double[2 * degree + 1];

            // Last control point indices in both directions.
            int lastU = NumUCtrlPts - 1;
            int lastV = NumVCtrlPts - 1;

            IwVector4d[][] temp = new IwVector4d[lastV + 1][];
            IwVector4d[][] points = GetHomogeneousControlPoints();

            for (int row = 0; row < lastV + 1; row++)
                temp[row] = new IwVector4d[2 * degree + 1];

            int order = degree + 1;
            double[] knots = KnotVectorU;
            int lastInterior = NumUKnots - 1 - order;
            if (lastInterior < order)
                return 0;

            double lastKnot = knots[lastInterior];
            int removed = 0;
            double u = knots[order];
            int r = order;
            while (u == knots[r + 1])
                r++;

            int mult = r - degree;
            int fOut = (2 * r - mult - degree) / 2;
            int last = r - mult;
            int first = mult;
            int end = r;
            int next = end + 1;
            int count, i, j, lower, upper;

            while (true)
            {
                for (count = 0; count < mult; count++)
                {
                    bool removable = true;
                    int off = last - first + 2;

                    // First, we must calculate the required alphas.
                    for (i = first, j = last; j - i > count; i++, j--)
                    {
                        alphas[i - first + 1] = (u - knots[i]) / (knots[i + order + removed + count] - knots[i]);
                        alphas[j - first + 1] = (u - knots[j - count]) / (knots[j + order + removed] - knots[j - count]);
                    }
                    if (j - i == count)
                        alphas[i - first + 1] = (u - knots[i]) / (knots[i + order + removed + count] - knots[i]);

                    // Compute the new control points and check that they stay in tolerance.
                    for (int row = 0; row <= lastV; row++)
                    {
                        lower = first - 1;
                        upper = last + 1;
                        temp[row][0] = points[lower++][row];
                        temp[row][off] = points[upper--][row];
                        for (i = 1, j = off - 1; j - i > count; i++, j--)
                        {
                            double alphaI = alphas[i];
                            double alphaJ = alphas[j];
                            temp[row][i] = (points[lower++][row] - (1.0 - alphaI) * temp[row][i - 1]) / alphaI;
                            temp[row][j] = (points[upper--][row] - alphaJ * temp[row][j + 1]) / (1.0 - alphaJ);
                        }

                        if (j - i < count)
                        {
                            // When the two solved ends meet, removal is accepted only if the two
                            // independent solutions agree within tolerance.
                            if (!(A.NurbsNumerics.HomogeneousDistance(temp[row][i - 1], temp[row][j + 1]) > tolerance))
                                continue;
                            removable = false;
                            break;
                        }

                        double alpha = alphas[i];
                        // Otherwise the middle original point must be reproducible by blending its
                        // two neighbours with alpha to within tolerance.
                        if (A.NurbsNumerics.HomogeneousDistance(points[lower][row], alpha * temp[row][i + count + 1] + (1.0 - alpha) * temp[row][i - 1]) > tolerance)
                        {
                            removable = false;
                            break;
                        }
                    }

                    // On failure the current knot keeps its remaining copies and the loop moves
                    // on; count holds how many were actually removed.
                    if (!removable)
                        break;

                    for (int row = 0; row <= lastV; row++)
                    {
                        lower = first;
                        upper = last;
                        i = 1;
                        j = off - 1;
                        while (j - i > count)
                        {
                            points[lower++][row] = temp[row][i++];
                            points[upper--][row] = temp[row][j--];
                        }
                    }
                    first--;
                    last++;
                }

                if (count > 0)
                {   /* Shift the remaining control points down. */
                    j = fOut;
                    i = j;
                    for (int step = 1; step < count; step++)
                    {
                        if (step % 2 == 1)
                            i++;
                        else
                            j--;
                    }
                    i++;
                    for (int row = 0; row <= lastV; row++)
                    {
                        upper = j;
                        for (lower = i; lower <= end; lower++)
                            points[upper++][row] = points[lower][row];
                    }
                    end -= count;
                }

                if (u == lastKnot)
                {
                    removed += count;
                    break;
                }

                // Move on to the next distinct knot.
                j = i = r - count + 1;
                int source = r + removed + 1;
                u = knots[source];
                while (u == knots[source])
                    knots[i++] = knots[source++];
                mult = i - j;
                r = i - 1;
                removed += count;

                lower = end + 1;
                for (int row = 0; row <= lastV; row++)
                {
                    i = lower;
                    for (j = 0; j < mult; j++)
                        points[i++][row] = points[next + j][row];
                }
                end += mult;
                next += mult;
                fOut = (2 * r - degree - mult) / 2;
                last = r - mult;
                first = r - degree;
            }

            // Clean up the knot vector
            if (removed > 0)
            {
                i = lastInterior + 1;
                int dest = i - removed;
                for (j = 1; j <= order; j++)
                    knots[dest++] = knots[i++];
            }

            int knotCount = NumUKnots;
            KnotVectorU = new double[knotCount - removed];
            for (int index = 0; index < knotCount - removed; index++)
                KnotVectorU[index] = knots[index];

            IwVector4d[][] newControlPoints = new IwVector4d[lastU - removed + 1][];
            for (int col = 0; col <= lastU - removed; col++)
            {
                newControlPoints[col] = new IwVector4d[lastV + 1];
                for (int row = 0; row <= lastV; row++)
                    newControlPoints[col][row] = points[col][row];
            }

            SetControlPointsFromHomogeneous(newControlPoints, true);
            return removed;
        }

        /// <summary>
        /// Removes as many interior knots as possible in both param directions within the given tolerance.
        /// </summary>
        /// <param name="tolerance">
        /// The largest allowed deviation of the control points.
        /// </param>
        /// <returns>
        /// The number of knots that were removed.
        /// </returns>
        internal int RemoveKnots(double tolerance)
        {
            // U is processed first, so V removal works on the surface already reduced in U.
            return RemoveKnotsU(tolerance) + RemoveKnotsV(tolerance);
        }

        /// <summary>
        /// Un-bezierizes the surface in both param directions.
        /// </summary>
        /// <returns>
        /// The number of knots that were removed.
        /// </returns>
        internal int Unbezierize()
        {
            return UnbezierizeU() + UnbezierizeV();
        }
    }
}
