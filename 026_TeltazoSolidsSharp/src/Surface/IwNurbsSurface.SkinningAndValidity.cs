/*
 * Builds NURBS surfaces from a grid of points or by skinning a list of section curves. It also
 * answers structural queries about an existing surface: rationality, collapse to a point, closure,
 * knot validity, periodic control rows and C0 breaks. Skinning runs through SkinCurves, which
 * first gives the curves a common degree and knots. It then interpolates across them through
 * ParameterizeAndLocallyInterpolateCurves or, when a tolerance is given, approximates through
 * ApproximateCurves. Both paths take, for each control-point index of the sections, the column of
 * matching control points across all curves and fit one curve through it over global parameters;
 * these fitted curves become the rows of the control net. Optional neighbour surfaces in a
 * two-slot array supply end derivatives, and a V-direction request is met by transposing the
 * finished surface.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwNurbsSurface
    {
        #region IwSurface Members

        /// <summary>
        /// Fits a surface to the grid a_vPoints[u][v] by least squares with fixed ends, in two
        /// passes. The first pass runs down each v column in u and produces an intermediate net S;
        /// the second runs along each row of S in v and produces the control points P. The
        /// continuity arguments set the size: the net has a_iU_continuity + 1 by a_iV_continuity +
        /// 1 points, and each knot vector has continuity + degree + 1 entries. The first and last
        /// input rows and columns are copied into the net unchanged.
        /// </summary>
        internal static void SurfaceInterpolate(IwVector3d[][] a_vPoints, int a_iU_degree, int a_iV_degree, int a_iU_continuity, int a_iV_continuity, out IwNurbsSurface a_pNurbsSrf)
        {
            double[] parU;
            double[] parV;

            int numU = a_vPoints.Length - 1;
            int numV = a_vPoints[0].Length - 1;

            // Parameters lie on [0,1]: one per grid row in u and one per grid column in v, the
            // first being 0 and the last 1.
            ParameterizeSurfaceCentripetal(a_vPoints, out parU, out parV);

            double[] U = new double[a_iU_continuity + a_iU_degree + 1];
            IwNurbsCurve.AverageKnots(parU, a_iU_degree, false, false, ref U);

            double[] V = new double[a_iV_continuity + a_iV_degree + 1];
            IwNurbsCurve.AverageKnots(parV, a_iV_degree, false, false, ref V);

            //!create per direction matrices
            double[][] matU = new double[numU - 1][];
            double[] basis_values = IwNurbsCurve.CreateBasisBuffer();
            IwNurbsBasis basis = new IwNurbsBasis(a_iU_degree, U);
            // Each row of matU holds the basis functions evaluated at one interior parameter,
            // parU[1] to parU[numU-1]. Only the degree + 1 values returned for its knot span are
            // set, at columns span - degree through span. With 5 grid rows in u (numU = 4), matU
            // has 3 rows, for parU[1], parU[2] and parU[3].
            for (int i = 0; i < numU - 1; i++)
            {
                int span;
                basis.ComputeBasisFcns(parU[1 + (i)], basis_values, out span);
                matU[i] = new double[a_iU_continuity];
                for (int j = 0; j <= a_iU_degree; j++)
                {
                    matU[i][j + (span - a_iU_degree)] = basis_values[j];
                }
            }
            // M, matU transposed times matU, is the normal matrix of the least squares system. It
            // depends only on parameters and knots, so it is factored once here and reused by
            // MatrixLU_solve for every v column; piv must come from this same factoring.
            double[][] M = IwNurbsMatrix.MatrixMultiply(IwNurbsMatrix.Transpose(matU), matU);
            double pivot;
            int[] piv;
            IwNurbsMatrix.MatrixLU_factor(ref M, out piv, out pivot);

            //!create rectangular array
            IwVector3d[][] S = new IwVector3d[a_iU_continuity + 1][];
            for (int i = 0; i < a_iU_continuity + 1; i++)
            {
                S[i] = new IwVector3d[(numV) + 1];
            }

            IwVector3d[] vS = new IwVector3d[(a_iU_continuity)];
            IwVector3d[] x = new IwVector3d[numU - 1];

            //do first and last rows from input--(was columns...)
            for (int j = 0; j <= numV; j++)
            {
                // Row 0 and row a_iU_continuity take the first and last input rows directly; only
                // the rows between them are solved for.
                S[0][j] = a_vPoints[0][j];
                S[a_iU_continuity][j] = a_vPoints[numU][j];

                // x holds each interior point minus the share already fixed by the two end points,
                // weighted by the values ComputeOneBasisFcn gives for indices 0 and
                // a_iU_continuity at that parameter. Only the unknown interior control points are
                // left on the right side.
                for (int i = 1; i <= numU - 1; i++)
                {
                    double N1 = basis.ComputeOneBasisFcn(parU[i], 0);
                    double N2 = basis.ComputeOneBasisFcn(parU[i], a_iU_continuity);

                    x[i - 1] = a_vPoints[i][j] - N1 * a_vPoints[0][j] - N2 * a_vPoints[numU][j];
                }

                //!solve for interior points by projecting row data onto basis functions
                for (int i = 0; i < a_iU_continuity; i++)
                {
                    // vS[i] is column i of matU dotted with x, the right side of the normal
                    // equations for this column.
                    IwVector3d tmp = new IwVector3d(0.0, 0.0, 0.0);
                    for (int k = 0; k < numU - 1; k++)
                    {
                        tmp =tmp + matU[k][i] * x[k];
                    }
                    vS[i] = tmp;
                }

                // MatrixLU_solve overwrites vS with the solution, using the factors of M and the
                // pivot order piv.
                IwNurbsMatrix.MatrixLU_solve(ref M, ref piv, ref vS);
                // Only the first a_iU_continuity - 1 solution entries are copied, into rows 1
                // through a_iU_continuity - 1, since rows 0 and a_iU_continuity are the fixed
                // ends.
                for (int i = 0; i < a_iU_continuity - 1; i++)
                {
                    S[i + 1][j] = vS[i];
                }
            }

            //!create per direction matrices
            double[][] matV = new double[numV - 1][];
            basis_values = IwNurbsCurve.CreateBasisBuffer();
            IwNurbsBasis basisV = new IwNurbsBasis(a_iV_degree, V);
            // Same construction as matU, now over the v parameters and knots. M and piv are
            // replaced below, so the u factors are no longer used after the first pass.
            for (int i = 0; i < numV - 1; i++)
            {
                int span;
                basisV.ComputeBasisFcns(parV[1 + (i)], basis_values, out span);
                matV[i] = new double[a_iV_continuity];
                for (int j = 0; j <= a_iV_degree; j++)
                {
                    matV[i][j + (span - a_iV_degree)] = basis_values[j];
                }
            }
            M = IwNurbsMatrix.MatrixMultiply(IwNurbsMatrix.Transpose(matV), matV);
            IwNurbsMatrix.MatrixLU_factor(ref M, out piv, out pivot);

            //!create return surface
            IwNurbsSurface out_surface;

            IwVector3d[,] P = new IwVector3d[(a_iU_continuity + 1), (a_iV_continuity + 1)];
            IwVector3d[] vP = new IwVector3d[(a_iV_continuity)];
            x = new IwVector3d[numV - 1];

            // The second pass treats each row S[i] as data along v. Its first and last entries
            // become the corner control points P[i,0] and P[i,a_iV_continuity], and the interior
            // ones are solved for as in the u pass.
            for (int i = 0; i <= a_iU_continuity; i++)
            {
                P[i, 0] = S[i][0];
                P[i, a_iV_continuity] = S[i][numV];
                for (int j = 1; j <= numV - 1; j++)
                {
                    double N1 = basisV.ComputeOneBasisFcn(parV[j], 0);
                    double N2 = basisV.ComputeOneBasisFcn(parV[j], a_iV_continuity);
                    x[j - 1] = S[i][j] - N1 * S[i][0] - N2 * S[i][numV];
                }

                //!solve for interior points by projecting row data onto basis functions
                for (int j = 0; j < a_iV_continuity; j++)
                {
                    IwVector3d tmp = new IwVector3d(0.0, 0.0, 0.0);
                    for (int k = 0; k < numV - 1; k++)
                    {
                        tmp = tmp+ matV[k][j] * x[k];
                    }
                    vP[j] = tmp;
                }

                IwNurbsMatrix.MatrixLU_solve(ref M, ref piv, ref vP);
                for (int j = 0; j <a_iV_continuity - 1; j++)
                {
                    P[i, j + 1] = vP[j];
                }
            }

            // Null weights; IsRational reports a surface as rational only when it has a weight
            // array.
            double[,] weights = null;
            out_surface = new IwNurbsSurface(U, V, a_iU_degree, a_iV_degree, P, weights);

            a_pNurbsSrf = out_surface;
        }

        /// <summary>
        /// Assigns one parameter to each section curve by averaged chord length. For every
        /// control-point column j, it measures the distance between the j-th control points of
        /// neighbouring curves. Each gap's step is its share of that column's total length,
        /// averaged over all columns. The curves must have the same number of control points, since
        /// column j is read from each of them.
        /// </summary>
        internal static void ParameterizeSurfaceAvgdChordLength(IwTArray<IwNurbsCurve> a_vCurves, out IwTArray<double> a_vGlobalParameters)
        {
            int rows = a_vCurves.Size;
            int cols = a_vCurves[0].NumberControlPoints;

            a_vGlobalParameters = new IwTArray<double>(rows, rows);
            a_vGlobalParameters[0] = 0.0;
            // The loop below writes this last entry again, with the sum of all steps; that sum is
            // 1 when each column's shares add to 1.
            a_vGlobalParameters[rows - 1] = 1.0;

            for (int i = 1; i < rows; i++)//cycle through unique parameters
            {
                double avgdCtrlPtNorm = 0.0;
                for (int j = 0; j < cols; j++) //cycle through each control point dimension
                {
                    // totalChord is the length of the polyline through the j-th control points of
                    // all curves, so one column's shares over all gaps add to 1.
                    double totalChord = 0;
                    for (int k = 1; k < rows; k++)//cycle through each curve
                    {
                        totalChord += a_vCurves[k].GetEuclideanPoint(j).DistanceBetween(a_vCurves[k - 1].GetEuclideanPoint(j));
                    }
                    avgdCtrlPtNorm += (a_vCurves[i].GetEuclideanPoint(j).DistanceBetween(a_vCurves[i - 1].GetEuclideanPoint(j))) / totalChord;
                }
                // Each step adds the average, over control point columns, of this gap's share of
                // that column's total chord, scaled by 1/cols. For 3 columns with shares 0.5
                // each, the step is 1.5 divided by 3, or 0.5.
                a_vGlobalParameters[i] = a_vGlobalParameters[i - 1] + (1.0 / cols) * avgdCtrlPtNorm;
            }
        }

        //!centripetal parameters of a point grid a_vPoints[u][v] on [0,1]: each direction averages the
        //!parameters of its rows (square roots of the chord lengths); rows of zero length are skipped,
        //!and a direction with only such rows gets uniform parameters
        internal static void ParameterizeSurfaceCentripetal(IwVector3d[][] a_vPoints, out double[] a_parU, out double[] a_parV)
        {
            // nU counts grid rows (first index) and nV grid columns. The lambdas swap the indices,
            // so the same routine walks along u for parU and along v for parV. The grid must be
            // rectangular and non-empty.
            int nU = a_vPoints.Length, nV = a_vPoints[0].Length;
            a_parU = ParameterizeRowsCentripetal(nU, nV, (i, j) => a_vPoints[i][j]);
            a_parV = ParameterizeRowsCentripetal(nV, nU, (i, j) => a_vPoints[j][i]);
        }

        /// <summary>
        /// n is the number of points along the parameter direction and m the number of rows
        /// averaged; point(i, j) returns the i-th point of row j. Each usable row adds its
        /// cumulative square-root chord fractions to par, and the sum is then divided by the number
        /// of usable rows. One row with point gaps 1, 4 and 1 gives roots 1, 2 and 1, total 4, so
        /// parameters 0, 0.25, 0.75 and 1.
        /// </summary>
        private static double[] ParameterizeRowsCentripetal(int n, int m, Func<int, int, IwVector3d> point)
        {
            double[] par = new double[n];
            int used = 0;
            // d is reused for every row; index 0 is never written or read.
            double[] d = new double[n];
            for (int j = 0; j < m; j++)
            {
                double total = 0.0;
                for (int i = 1; i < n; i++)
                {
                    d[i] = Math.Sqrt(point(i, j).DistanceBetween(point(i - 1, j)));
                    total += d[i];
                }
                // A row whose points all coincide has a total of 0 and is skipped, so the division
                // by total below never has a zero divisor.
                if (total <= 0.0)
                    continue;
                used++;
                double sum = 0.0;
                // Only interior indices are accumulated; the ends are set to 0 and 1 after the
                // loop.
                for (int i = 1; i < n - 1; i++)
                {
                    sum += d[i];
                    par[i] += sum / total;
                }
            }
            for (int i = 1; i < n - 1; i++)
                par[i] = used > 0 ? par[i] / used : (double)i / (n - 1);
            // For n = 1 both assignments hit index 0, so the single parameter ends as 1.0.
            par[0] = 0.0;
            par[n - 1] = 1.0;
            return par;
        }

        //!this performs a local interpolation of curves that pass through already specified control points
        //@param a_vLocalIPtCurves is an array of curves whos control points are up to specification
        //@param a_vGlobalParameters is an array of paramteric locations given to the interpolating function
        private static void ParameterizeAndLocallyInterpolateCurves(IwTArray<IwNurbsCurve> a_vLocalIPtCurves, int a_iUDeg, IwNurbsCurve a_uKnotSpe, IwNurbsCurve a_vKnotSpe, bool a_bBlend,
            IwTArray<double> a_vGlobalParameters, IwNurbsSurface[] a_vToMatchSurfs, IwSrfParamType a_iMatchingSrfDir, out IwNurbsSurface a_outSrf)
        {
            // a_vToMatchSurfs needs at least two slots. Slot 0 is the surface to join at the start
            // of the new direction, slot 1 the one at the end, and a null slot means that end is
            // free. Each non-null slot adds one knot below and one control point to every fitted
            // curve.
            bool matchToStart = (a_vToMatchSurfs[0] != null);
            bool matchToEnd = (a_vToMatchSurfs[1] != null);
            int numMatchingRows = 0;
            if (matchToStart)
            {
                numMatchingRows++;
            }
            if (matchToEnd)
            {
                numMatchingRows++;
            }
            int numCurves = a_vLocalIPtCurves.Size;//full collection
            // All section curves must have this many control points; each index becomes one fitted
            // curve, stored as ctrlPts[index].
            int numCtrlPts = a_vLocalIPtCurves[0].NumberControlPoints;//per each curve

            //!create knots if params empty
            if (a_vGlobalParameters == null || a_vGlobalParameters.Size == 0)
            {
                // When no parameters are passed, they come from the averaged chord lengths of the
                // curves' control points. The new array is assigned to the local parameter only,
                // so the caller's reference is unchanged.
                ParameterizeSurfaceAvgdChordLength(a_vLocalIPtCurves, out a_vGlobalParameters);
            }

            // A knot-spec curve, when given, fixes both the knots of the new direction and one
            // boundary row: a_uKnotSpe supplies the first row of control points and a_vKnotSpe the
            // last.
            bool staticU = (a_uKnotSpe == null);
            bool staticV = (a_vKnotSpe == null);

            double[] KnotVector;

            if (staticU && staticV)
            {
                //!interior knots plus front matching k + back k
                KnotVector = new double[a_vGlobalParameters.Size + a_iUDeg + 1 + numMatchingRows];
                // The knot count is one per parameter plus degree + 1, plus one for each matched
                // end, in line with the extra control point each matched end adds.
                IwNurbsCurve.AverageKnots(a_vGlobalParameters, a_iUDeg, matchToStart, matchToEnd, ref KnotVector);
            }
            else
            {
                // When both spec curves are given, the knots of a_uKnotSpe are used.
                if (staticU)
                {
                    KnotVector = a_vKnotSpe.KnotVector;
                }
                else
                {
                    KnotVector = a_uKnotSpe.KnotVector;
                }
            }

            IwVector4d[][] ctrlPts = new IwVector4d[numCtrlPts][];

            // With a_bBlend every row is refitted, even when spec curves are given. Otherwise a
            // spec curve's row is copied in, and the range passed to
            // RecomputeCurvesWithProvidedEnds is narrowed to leave that row alone; the range is
            // [start, end) over control-point indices.
            if (a_bBlend)
            {
                RecomputeCurvesWithProvidedEnds(a_vLocalIPtCurves, 0, ctrlPts.Length, a_vGlobalParameters, a_iUDeg, KnotVector,
                    a_vToMatchSurfs, matchToStart, matchToEnd, a_iMatchingSrfDir, ref ctrlPts);
            }
            else if (!staticU && staticV)
            {
                // The spec curve's first numCurves homogeneous control points become row 0, so it
                // needs at least that many.
                ctrlPts[0] = new IwVector4d[numCurves];
                for (int i = 0; i < numCurves; i++)
                {
                    ctrlPts[0][i] = a_uKnotSpe.GetHomogeneousPoint(i);
                }

                RecomputeCurvesWithProvidedEnds(a_vLocalIPtCurves, 1, ctrlPts.Length, a_vGlobalParameters, a_iUDeg, KnotVector,
                    a_vToMatchSurfs, matchToStart, matchToEnd, a_iMatchingSrfDir, ref ctrlPts);
            }
            else if (staticU && !staticV)
            {
                RecomputeCurvesWithProvidedEnds(a_vLocalIPtCurves, 0, ctrlPts.Length - 1, a_vGlobalParameters, a_iUDeg, KnotVector,
                    a_vToMatchSurfs, matchToStart, matchToEnd, a_iMatchingSrfDir, ref ctrlPts);

                // Row numCtrlPts - 1 is filled after the refit, whose range 0 to numCtrlPts - 2
                // leaves it alone.
                ctrlPts[numCtrlPts - 1] = new IwVector4d[numCurves];
                for (int i = 0; i < numCurves; i++)
                {
                    ctrlPts[numCtrlPts - 1][i] = a_vKnotSpe.GetHomogeneousPoint(i);
                }
            }
            else if (!staticU && !staticV)
            {
                ctrlPts[0] = new IwVector4d[numCurves];
                for (int i = 0; i < numCurves; i++)
                {
                    ctrlPts[0][i] = a_uKnotSpe.GetHomogeneousPoint(i);
                }

                RecomputeCurvesWithProvidedEnds(a_vLocalIPtCurves, 1, ctrlPts.Length - 1, a_vGlobalParameters, a_iUDeg, KnotVector,
                    a_vToMatchSurfs, matchToStart, matchToEnd, a_iMatchingSrfDir, ref ctrlPts);

                ctrlPts[numCtrlPts - 1] = new IwVector4d[numCurves];
                for (int i = 0; i < numCurves; i++)
                {
                    ctrlPts[numCtrlPts - 1][i] = a_vKnotSpe.GetHomogeneousPoint(i);
                }
            }
            else
            {
                //! recompute with no end constraints to get exact location along constraint curves
                RecomputeCurvesWithProvidedEnds(a_vLocalIPtCurves, 0, ctrlPts.Length, a_vGlobalParameters, a_iUDeg, KnotVector,
                    a_vToMatchSurfs, matchToStart, matchToEnd, a_iMatchingSrfDir, ref ctrlPts);
            }

           
            // The u direction keeps the knots and degree of the first section curve, so all
            // sections are expected to share them; SkinCurves makes them do so through
            // MakeCurvesCompatible unless a_bCompatible is set. The v direction uses the knot
            // vector built above and a_iUDeg.
            a_outSrf = new IwNurbsSurface(a_vLocalIPtCurves[0].KnotVector, KnotVector, a_vLocalIPtCurves[0].Degree, a_iUDeg, ctrlPts);
        }

        /// <summary>
        /// For each control-point index i in [a_ctrStart, a_count), gathers the i-th homogeneous
        /// control point of every section curve. InterpolateWithEndTangents then builds a curve of
        /// degree a_globalInterpDegree through them at the global parameters, and its control
        /// points become row io_ctrlPts[i]. Each row holds the curve count plus one point per
        /// matched end.
        /// </summary>
        private static void  RecomputeCurvesWithProvidedEnds(IwTArray<IwNurbsCurve> a_vCrv, int a_ctrStart, int a_count, IwTArray<double> a_vGlobalParameters,
            int a_globalInterpDegree, double[] a_globalKnotVector, IwNurbsSurface[] a_vToMatchSurfs, bool a_bMatchToStart, bool a_bMatchToEnd,
            IwSrfParamType a_iMatchingSrfDir, ref IwVector4d[][] io_ctrlPts)
        {
            int numCurves = a_vCrv.Size;
            if (a_bMatchToStart)
            {
                numCurves++;
            }
            if (a_bMatchToEnd)
            {
                numCurves++;
            }

            // The neighbour surfaces are read along the direction opposite to a_iMatchingSrfDir.
            // GetControlPointCurve(rowDir, i) gives the curve through their i-th control row,
            // which meets the new surface at control index i.
            IwSrfParamType rowDir;//our new curves will be along this direction, defined how the surface was built
            if (a_iMatchingSrfDir == IwSrfParamType.UDirection)
            {
                rowDir = IwSrfParamType.VDirection;
            }
            else
            {
                rowDir = IwSrfParamType.UDirection;
            }

            int inputCurveCount = a_vCrv.Size;

            IwNurbsCurve interpCrv = new IwNurbsCurve();
            for (int i = a_ctrStart; i < a_count; i++)//each ctrl pt to transition wrt global param
            {
                io_ctrlPts[i] = new IwVector4d[numCurves];

                IwVector4d[] vCurveCtrlPts = new IwVector4d[inputCurveCount];//to create new curves in the G dir

                //!make sure we pass euclidean control points
                for (int j = 0; j < inputCurveCount; j++)//for each input curve
                {
                    IwVector4d originalPt = a_vCrv[j].GetHomogeneousPoint(i);//our weighted start and end points
                    // The weighted point is passed as it is: InterpolateWithEndTangents divides the
                    // weight out itself and carries it in w.
                    vCurveCtrlPts[j] = originalPt;
                }

                // An unmatched end keeps a zero tangent, and its false match flag is passed
                // alongside it to InterpolateWithEndTangents.
                IwVector3d startTangent = new IwVector3d();
                IwVector3d endTangent = new IwVector3d();
                //!compute boundary curves and take tangent at specified constraint point		

                if (a_bMatchToStart)
                {
                    // The start neighbour ends where the new surface starts, so its first
                    // derivative is taken at the curve's last knot.
                    IwNurbsCurve u0 = a_vToMatchSurfs[0].GetControlPointCurve(rowDir, i);
                    IwVector3d[] u0ptAndDeriv = new IwVector3d[2];

                    u0.EvaluateDerivatives(u0.KnotVector[u0.KnotVector.Length - 1], 1, true, u0ptAndDeriv);
                    startTangent = u0ptAndDeriv[1];
                }
                if (a_bMatchToEnd)
                {
                    // The end neighbour begins where the new surface ends, so its first derivative
                    // is taken at the curve's first knot.
                    IwNurbsCurve usmax = a_vToMatchSurfs[1].GetControlPointCurve(rowDir, i);
                    IwVector3d[] usmaxptAndDeriv = new IwVector3d[2];
                    usmax.EvaluateDerivatives(usmax.KnotVector[0], 1, true, usmaxptAndDeriv);
                    endTangent = usmaxptAndDeriv[1];
                }

                IwNurbsCurve.InterpolateWithEndTangents(vCurveCtrlPts, a_globalInterpDegree, a_vGlobalParameters, a_globalKnotVector, startTangent, a_bMatchToStart,
                     endTangent, a_bMatchToEnd, out interpCrv);


                // numCurves counts the section curves plus one per matched end, the row length
                // allocated above.
                for (int j = 0; j < numCurves; j++)//for each input curve
                {
                    io_ctrlPts[i][j] = interpCrv.GetHomogeneousPoint(j);
                }
            }
        }

        /// <summary>
        /// Least squares counterpart used by the approximation path. For each control-point index
        /// of the section curves, it fits a curve with a_numCtrlPts control points to the column of
        /// matching control points, all with weight 1, and stores that curve's control points as
        /// io_ctrlPts[i]. It covers every index, and a_numCtrlPts may be smaller than the curve
        /// count.
        /// </summary>
        private static void  RecomputeCurvesWithProvidedEnds(IwTArray<IwNurbsCurve> a_vCrv, double[] a_vGlobalParameters, int a_globalInterpDegree, double[] a_globalKnotVector,
            int a_numCtrlPts, IwNurbsSurface[] a_vToMatchSurfs, IwSrfParamType a_iMatchingSrfDir, ref IwVector4d[][] io_ctrlPts)
        {
            int numCurves = a_vCrv.Size;

            IwNurbsCurve interpCrv = new IwNurbsCurve();
            int numMatchingRows = 0;//match to specified rows
            bool matchToStart = false;
            if (a_vToMatchSurfs[0] != null)
            {
                matchToStart = true;
                numMatchingRows++;
            }
            bool matchToEnd = false;
            if (a_vToMatchSurfs[1] != null)
            {
                matchToEnd = true;
                numMatchingRows++;
            }

            // There is one constraint slot per matched end; when only the end is matched, its
            // constraint goes in slot 0.
            IwVector3d[] vMatchingPts = new IwVector3d[numMatchingRows];
            int[] vMatchingPtIndices = new int[numMatchingRows];
            double[] vMatchingPtsWeights = new double[numMatchingRows];

            IwSrfParamType rowDir;//our new curves will be along this direction, defined how the surface was built
            if (a_iMatchingSrfDir == IwSrfParamType.UDirection)
            {
                rowDir = IwSrfParamType.VDirection;
            }
            else
            {
                rowDir = IwSrfParamType.UDirection;
            }

            for (int i = 0; i < a_vCrv[0].NumberControlPoints; i++)//each ctrl pt to transition wrt global param
            {
                io_ctrlPts[i] = new IwVector4d[a_numCtrlPts];

                IwVector4d[] vCurveCtrlPts = new IwVector4d[numCurves];//to create new curves in the G dir
                double[] vCurveWeights = new double[vCurveCtrlPts.Length];
                for (int j = 0; j < numCurves; j++)//for each input curve
                {
                    vCurveCtrlPts[j] = a_vCrv[j].GetHomogeneousPoint(i);
                    vCurveWeights[j] = 1.0;
                }

                // The start constraint is the neighbour's derivative at its last knot, tied to
                // data index 0. The end constraint is the derivative at its first knot, tied to
                // the last data index, numCurves - 1. Both go to FitWeightedConstrained with
                // weight 1.
                if (matchToStart)
                {
                    IwNurbsCurve u0 = a_vToMatchSurfs[0].GetControlPointCurve(rowDir, i);
                    IwVector3d[] u0ptAndDeriv = new IwVector3d[2];
                    u0.EvaluateDerivatives(u0.KnotVector[u0.KnotVector.Length - 1], 1, true, u0ptAndDeriv);
                    vMatchingPts[0] = u0ptAndDeriv[1];
                    vMatchingPtsWeights[0] = 1.0;
                    vMatchingPtIndices[0] = 0;
                }
                if (matchToEnd)
                {
                    IwNurbsCurve usmax = a_vToMatchSurfs[1].GetControlPointCurve(rowDir, i);
                    IwVector3d[] usmaxptAndDeriv = new IwVector3d[2];
                    usmax.EvaluateDerivatives(usmax.KnotVector[0], 1, true, usmaxptAndDeriv);
                    if (matchToStart)
                    {
                        vMatchingPtIndices[1] = numCurves - 1;
                        vMatchingPts[1] = usmaxptAndDeriv[1];
                        vMatchingPtsWeights[1] = 1.0;
                    }
                    else
                    {
                        vMatchingPtIndices[0] = numCurves - 1;
                        vMatchingPts[0] = usmaxptAndDeriv[1];
                        vMatchingPtsWeights[0] = 1.0;
                    }
                }

                // The fitted curve has a_numCtrlPts control points over a_globalKnotVector, with
                // the data placed at a_vGlobalParameters.
                IwNurbsCurve.FitWeightedConstrained(vCurveCtrlPts, vCurveWeights, vMatchingPts, vMatchingPtIndices, vMatchingPtsWeights,
                    a_numCtrlPts, a_globalInterpDegree, a_vGlobalParameters, a_globalKnotVector, out interpCrv);

                for (int j = 0; j < a_numCtrlPts; j++)//for each input curve
                {
                    io_ctrlPts[i][j] = interpCrv.GetHomogeneousPoint(j);
                }
            }
        }

        //!brings all curves to a common domain, degree and knot vector, then removes knots within the tolerance
        internal static void MakeCurvesCompatible(IwTArray<IwNurbsCurve> a_vCurves, double a_dTolerance)
        {
            // Every curve is rescaled to [0,1] and raised to the highest degree found, so after
            // these loops all curves share domain and degree. The list must hold at least one
            // curve, since later steps read a_vCurves[0].
            int maxDegree = 0;
            for (int i = 0; i < a_vCurves.Size; i++)
            {
                a_vCurves[i].ScaleKnotVector(new IwExtent1d(0.0, 1.0));
                if (a_vCurves[i].Degree > maxDegree)
                {
                    maxDegree = a_vCurves[i].Degree;
                }
            }
            for (int i = 0; i < a_vCurves.Size; i++)
            {
                a_vCurves[i].RaiseCurveDegree(maxDegree - a_vCurves[i].Degree);
            }

            //!merge the interior knots of all curves
            IwTArray<double> mergedKnots = new IwTArray<double>();
            // mergedKnots ends with each interior knot value repeated as often as its largest
            // multiplicity in any curve. If one curve has 0.5 twice and another has 0.5 once and
            // 0.3 once, the merged list is 0.5, 0.5, 0.3. The walk skips the first and last
            // maxDegree + 1 knots and steps by multiplicity, so each distinct value is visited
            // once per curve.
            for (int i = 0; i < a_vCurves.Size; i++)
            {
                double[] knots = a_vCurves[i].KnotVector;
                int j = maxDegree + 1;
                while (j < knots.Length - maxDegree - 1)
                {
                    double knot = knots[j];
                    int multiplicity = a_vCurves[i].FindKnotMultiplicity(knot);
                    int existing = mergedKnots.Count(k => k == knot);
                    if (multiplicity > existing)
                    {
                        mergedKnots.InsertAt(0, knot, multiplicity - existing);
                    }
                    j += multiplicity;
                }
            }
            // Sorting puts equal values next to each other, so the walk below can skip a whole run
            // by its count.
            double[] sortedKnots = mergedKnots.OrderByDescending(k => k).ToArray();

            //!insert the missing knots into each curve
            IwTArray<double> knotsToInsert = new IwTArray<double>();
            int numSortedKnots = sortedKnots.Length;
            // Each curve gets only the copies it lacks, passed to RefineKnotVector in ascending
            // order. In the example above, the first curve needs 0.3 and the second one more 0.5;
            // afterwards every curve has the same knot vector.
            for (int i = 0; i < a_vCurves.Size; i++)
            {
                knotsToInsert.ReSet();
                int j = 0;
                while (j < numSortedKnots)
                {
                    double knot = sortedKnots[j];
                    int multiplicity = a_vCurves[i].FindKnotMultiplicity(knot);
                    int required = sortedKnots.Count(k => k == knot);
                    if (multiplicity < required)
                    {
                        knotsToInsert.InsertAt(0, knot, required - multiplicity);
                    }
                    j += required;
                }
                a_vCurves[i].RefineKnotVector(knotsToInsert.OrderBy(k => k).ToArray());
            }

            // After refinement all curves share one degree and one knot vector, so curve 0 stands
            // for all of them.
            int degree = a_vCurves[0].Degree;
            // A zero tolerance keeps every knot; only a nonzero tolerance starts the removal
            // below.
            if (a_dTolerance == 0.0)
            {
                return;
            }

            //!removal error of each interior knot, per curve
            IwTArray<double>[] removalErrors = new IwTArray<double>[a_vCurves.Size];
            for (int i = 0; i < a_vCurves.Size; i++)
            {
                removalErrors[i] = new IwTArray<double>();
                // Interior knot j sits at knot index j + degree + 1, and the count leaves out
                // degree + 1 knots at each end. removalErrors[i][j] is the error
                // ComputeKnotRemovalDistance reports for removing that knot from curve i.
                for (int j = 0; j < a_vCurves[0].KnotVector.Length - 2 * degree - 2; j++)
                {
                    double error;
                    a_vCurves[i].ComputeKnotRemovalDistance(a_vCurves[i].KnotVector[j + degree + 1], out error);
                    removalErrors[i].Add(error);
                }
            }

            double totalError = 0.0;
            // Each pass picks the interior knot whose removal errors, summed over all curves, are
            // smallest. If each curve's own error fits within the tolerance budget still left, the
            // knot is removed from all curves and the errors are recomputed; otherwise it is
            // marked with infinity. A pass either removes a knot or marks one, so the loop ends
            // when every remaining knot is marked or none is left.
            while (true)
            {
                double minError = double.PositiveInfinity;
                int minIndex = 0;
                for (int j = 0; j < a_vCurves[0].KnotVector.Length - 2 * degree - 2; j++)
                {
                    double error = 0.0;
                    for (int i = 0; i < a_vCurves.Size; i++)
                    {
                        error += removalErrors[i][j];
                    }
                    if (error < minError)
                    {
                        minIndex = j;
                        minError = error;
                    }
                }
                if (double.IsInfinity(minError))
                {
                    return;
                }

                bool removable = true;
                for (int i = 0; i < a_vCurves.Size; i++)
                {
                    // The budget shrinks by the summed error of each removal. With tolerance 1.0
                    // and a first removal costing 0.3 over all curves, the next knot is accepted
                    // only if each curve's error is at most 0.7.
                    if (removalErrors[i][minIndex] > a_dTolerance - totalError)
                    {
                        removable = false;
                    }
                }

                if (removable)
                {
                    totalError = minError + totalError;
                    // All curves hold the same knots, so the value read from curve 0 is the knot
                    // removed from each of them, one copy at a time.
                    double knot = a_vCurves[0].KnotVector[minIndex + degree + 1];
                    for (int i = 0; i < a_vCurves.Size; i++)
                    {
                        a_vCurves[i].RemoveKnot(knot, 1, -1.0);
                    }
                    // All errors are recomputed because a removal shifts the knot indices and
                    // changes the curves. This also clears earlier infinity marks, and those knots
                    // are then tested against the smaller remaining budget.
                    for (int i = 0; i < a_vCurves.Size; i++)
                    {
                        removalErrors[i].ReSet();
                        for (int j = 0; j < a_vCurves[0].KnotVector.Length - 2 * degree - 2; j++)
                        {
                            double error;
                            a_vCurves[i].ComputeKnotRemovalDistance(a_vCurves[i].KnotVector[j + degree + 1], out error);
                            removalErrors[i].Add(error);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < a_vCurves.Size; i++)
                    {
                        removalErrors[i][minIndex] = double.PositiveInfinity;
                    }
                }
            }
        }

        //!creates a surface through a set of section curves
        internal static void SkinCurves(int a_iDegree, IwTArray<IwNurbsCurve> a_vCurves, bool a_bCompatible, IwSrfParamType a_iDirection, double a_dTolerance,
            IwNurbsCurve a_uKnotSpe, IwNurbsCurve a_vKnotSpe, bool a_bBlend, IwTArray<double> a_vGlobalParameters, IwNurbsSurface[] a_vToMatchSurfs, out IwNurbsSurface a_outSrf)
        {
            a_outSrf = null;
            // Incompatible curves are first brought to a common degree and knot vector; a nonzero
            // tolerance also removes knots at this step.
            if (!a_bCompatible)
            {
                MakeCurvesCompatible(a_vCurves, a_dTolerance);
            }
            // Approximation is used only with a nonzero tolerance and no knot-spec curves; a spec
            // curve or a zero tolerance leads to interpolation with the given knots.
            if (a_dTolerance != 0.0 && a_uKnotSpe == null && a_vKnotSpe == null)
            {
                ApproximateCurves(a_vCurves, a_dTolerance, ref a_outSrf, a_iDegree, a_iDirection, a_vToMatchSurfs);
            }
            else
            {
                ParameterizeAndLocallyInterpolateCurves(a_vCurves, a_iDegree, a_uKnotSpe, a_vKnotSpe, a_bBlend, a_vGlobalParameters, a_vToMatchSurfs, a_iDirection, out a_outSrf);
            }
            // Both builders lay the sections out across v, with each curve running in u; for
            // VDirection the surface is transposed so the sections run the other way.
            if (a_iDirection == IwSrfParamType.VDirection)
            {
                a_outSrf.Transpose();
            }
        }

        /// <summary>
        /// For each starting degree from 2 up, interpolates the curves into io_srf and removes
        /// knots within the tolerance. While knots keep coming out and enough control points
        /// remain, it fits an approximation with one control point fewer and projects the curves
        /// onto it to update the section parameters. The updated parameters carry into later fits;
        /// approxSrf itself is not returned.
        /// </summary>
        private static void ApproximateCurves(IwTArray<IwNurbsCurve> a_vCurves, double a_dTolerance, ref IwNurbsSurface io_srf, int a_iMaxDegree,
            IwSrfParamType a_iDirection, IwNurbsSurface[] a_vToMatchSurfs)
        {
            int numCtrlPts = a_vCurves[0].NumberControlPoints;
            IwTArray<double> globalParameters;
            ParameterizeSurfaceAvgdChordLength(a_vCurves, out globalParameters);
            // Degree 1 is interpolated directly with the chord-length parameters and returned. For
            // an a_iMaxDegree below 1 the loop below never runs, and io_srf stays as passed in.
            if (a_iMaxDegree == 1)
            {
                ParameterizeAndLocallyInterpolateCurves(a_vCurves, 1, null, null, false, globalParameters, a_vToMatchSurfs, a_iDirection, out io_srf);
                return;
            }
            for (int degree = 2; degree <= a_iMaxDegree; degree++)
            {
                ParameterizeAndLocallyInterpolateCurves(a_vCurves, degree, null, null, false, globalParameters, a_vToMatchSurfs, a_iDirection, out io_srf);
                for (int approxDegree = degree; approxDegree <= a_iMaxDegree; approxDegree++)
                {
                    int numRemoved = io_srf.RemoveKnots(a_dTolerance);
                    int numApproxCtrlPts = io_srf.NumVCtrlPts - 1;
                    // At the highest degree the method returns right after RemoveKnots, without a
                    // further approximation.
                    if (a_iMaxDegree == approxDegree)
                    {
                        return;
                    }
                    // If no knot could be removed this degree has no slack, and one control point
                    // fewer than the reduced surface must still leave degree + 1 for the fit; else
                    // the next starting degree is tried.
                    if (numRemoved == 0 || numApproxCtrlPts <= approxDegree)
                    {
                        break;
                    }

                    IwNurbsSurface approxSrf;
                    ApproximateCurvesWithControlPoints(a_vCurves, globalParameters, numApproxCtrlPts, approxDegree, a_vToMatchSurfs, a_iDirection, out approxSrf);

                    //!reparameterize each curve by projecting its samples onto the approximation
                    int numSamples = numCtrlPts * a_vCurves[0].KnotVector.Length;
                    double endParam = a_vCurves[0].KnotVector[a_vCurves[0].KnotVector.Length - 1];
                    double startParam = a_vCurves[0].KnotVector[0];
                    for (int i = 0; i < a_vCurves.Size; i++)
                    {
                        // Each curve's current parameter seeds the v coordinate of every
                        // projection, and its new parameter is the mean v of the projected
                        // samples. A failed projection counts the seed point itself.
                        double v = globalParameters[i];
                        double sumV = 0.0;
                        for (int s = 0; s <= numSamples; s++)
                        {
                            double u = (double)s / numSamples * (endParam - startParam) + startParam;
                            IwVector3d curvePt;
                            a_vCurves[i].EvaluatePoint(u, out curvePt);
                            IwVector2d uv;
                            if (!approxSrf.Project(curvePt, new IwVector2d(u, v), out uv))
                            {
                                uv = new IwVector2d(u, v);
                            }
                            sumV += uv.y;
                        }
                        globalParameters[i] = sumV / (numSamples + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a surface whose v direction has a_iNumCtrlPts control points of degree a_iDegree,
        /// fitted by least squares to the section curves' control points; u keeps the first curve's
        /// knots and degree.
        /// </summary>
        private static void ApproximateCurvesWithControlPoints(IwTArray<IwNurbsCurve> a_vCurves, IwTArray<double> a_vGlobalParameters, int a_iNumCtrlPts, int a_iDegree,
            IwNurbsSurface[] a_vToMatchSurfs, IwSrfParamType a_iMatchingSrfDir, out IwNurbsSurface a_outSrf)
        {
            int numCtrlPts = a_vCurves[0].NumberControlPoints;
            double[] parameters;
            IwNurbsMatrix.ToArray(a_vGlobalParameters, out parameters);
            double[] knotVector = new double[a_iNumCtrlPts + 1 + a_iDegree];
            // ComputeFitKnots receives the control point count, the degree, the parameters and the
            // index of the last data point (curve count minus one), and fills a_iNumCtrlPts +
            // a_iDegree + 1 knots.
            IwNurbsCurve.ComputeFitKnots(a_iNumCtrlPts, a_iDegree, parameters, a_vCurves.Size - 1, ref knotVector);
            IwVector4d[][] ctrlPts = new IwVector4d[numCtrlPts][];
            RecomputeCurvesWithProvidedEnds(a_vCurves, parameters, a_iDegree, knotVector, a_iNumCtrlPts, a_vToMatchSurfs, a_iMatchingSrfDir, ref ctrlPts);
            a_outSrf = new IwNurbsSurface(a_vCurves[0].KnotVector, knotVector, a_vCurves[0].Degree, a_iDegree, ctrlPts);
        }

        /// <summary>
        /// True exactly when a weight array exists; the weight values themselves are not inspected.
        /// </summary>
        internal bool IsRational()
        {
            if (Weights != null)
            {
                return true;
            }
            return false;
        }

        //!true if every control point lies within the tolerance of the first one
        internal bool IsCollapsedToPoint(double a_dTolerance)
        {
            // A surface with no control points in u counts as collapsed.
            if (NumUCtrlPts == 0)
            {
                return true;
            }
            for (int i = 0; i < NumUCtrlPts; i++)
            {
                for (int j = 0; j < NumVCtrlPts; j++)
                {
                    if (IwNurbsMatrix.DistanceBetween(GetControlPoint(0, 0), GetControlPoint(i, j)) > a_dTolerance)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the first and last control points of each line in the chosen direction, using
        /// the point type's inequality operator with no tolerance. For UDirection it checks
        /// GetControlPoint(0, j) against GetControlPoint(NumUCtrlPts - 1, j) for every j, and
        /// VDirection does the same in v; the first differing pair returns false.
        /// </summary>
        internal bool IsClosed(IwSrfParamType a_iDirection)
        {
            if (a_iDirection == IwSrfParamType.UDirection)
            {
                for (int j = 0; j < NumVCtrlPts; j++)
                {
                    if (GetControlPoint(0, j) != GetControlPoint(NumUCtrlPts - 1, j))
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < NumUCtrlPts; i++)
                {
                    if (GetControlPoint(i, 0) != GetControlPoint(i, NumVCtrlPts - 1))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a copy of the basis knots, so the caller can change the array without touching
        /// the surface, together with the degree of that direction.
        /// </summary>
        internal void GetKnotVector(IwSrfParamType a_iDirection, out double[] a_vKnots, out int a_iDegree)
        {
            if (a_iDirection == IwSrfParamType.UDirection)
            {
                int numUKnots = m_uBasis.m_knots.Length;
                double[] uKnots = m_uBasis.m_knots;
                a_vKnots = new double[numUKnots];
                for (int i = 0; i < numUKnots; i++)
                {
                    a_vKnots[i] = uKnots[i];
                }
                a_iDegree = DegreeU;
                return;
            }
            int numVKnots = m_vBasis.m_knots.Length;
            double[] vKnots = m_vBasis.m_knots;
            a_vKnots = new double[numVKnots];
            for (int i = 0; i < KnotVectorV.Length; i++)
            {
                a_vKnots[i] = vKnots[i];
            }
            a_iDegree = DegreeV;
        }

        /// <summary>
        /// Runs the definition checks only for CheckDefinition or CheckAll; any other check type
        /// returns true without inspecting anything. Each direction needs control points + degree +
        /// 1 knots in non-decreasing order, so 4 control points of degree 3 need 8 knots. The first
        /// failure sets io_failedCheck to CheckDefinition and returns false; on success
        /// io_failedCheck is left as passed in.
        /// </summary>
        internal bool IsValid(IwValidityCheckType a_iCheckType, ref IwValidityCheckType io_failedCheck)
        {
            bool valid = true;
            if (a_iCheckType == IwValidityCheckType.CheckDefinition || a_iCheckType == IwValidityCheckType.CheckAll)
            {
                if (NumUKnots != NumUCtrlPts + DegreeU + 1)
                {
                    valid = false;
                    io_failedCheck = IwValidityCheckType.CheckDefinition;
                    return valid;
                }
                for (int i = 0; i < KnotVectorU.Length - 1; i++)
                {
                    if (KnotVectorU[i] > KnotVectorU[i + 1])
                    {
                        valid = false;
                        io_failedCheck = IwValidityCheckType.CheckDefinition;
                        return valid;
                    }
                }
                if (NumVKnots != NumVCtrlPts + DegreeV + 1)
                {
                    valid = false;
                    io_failedCheck = IwValidityCheckType.CheckDefinition;
                    return valid;
                }
                for (int i = 0; i < KnotVectorV.Length - 1; i++)
                {
                    if (KnotVectorV[i] > KnotVectorV[i + 1])
                    {
                        valid = false;
                        io_failedCheck = IwValidityCheckType.CheckDefinition;
                        return valid;
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Checks, for each control line along the chosen direction, whether its homogeneous
        /// control points form a periodic sequence for that direction's degree, using
        /// IwNurbsCurve.IsPeriodicSequence. It returns false at the first line that does not.
        /// </summary>
        internal bool CheckControlPolygons(IwExtent2d a_extent, IwSrfParamType a_iDirection)
        {
            bool result = true;
            IwNurbsSurface copy = new IwNurbsSurface(this);
            if (a_iDirection == IwSrfParamType.UDirection)
            {
                // For UDirection a line is the NumUCtrlPts points at one v index j, and the same
                // buffer is refilled for each j.
                IwVector4d[] row = new IwVector4d[NumUCtrlPts];
                for (int j = 0; j < NumVCtrlPts; j++)
                {
                    for (int i = 0; i < NumUCtrlPts; i++)
                    {
                        row[i] = GetHomogeneousPoint(i, j);
                    }
                    result = IwNurbsCurve.IsPeriodicSequence(row, copy.DegreeU) & result;
                    if (!result)
                    {
                        return result;
                    }
                }
            }
            else
            {
                IwVector4d[] column = new IwVector4d[NumVCtrlPts];
                for (int i = 0; i < NumUCtrlPts; i++)
                {
                    for (int j = 0; j < NumVCtrlPts; j++)
                    {
                        column[j] = GetHomogeneousPoint(i, j);
                    }
                    result = IwNurbsCurve.IsPeriodicSequence(column, copy.DegreeV) & result;
                    if (!result)
                    {
                        return result;
                    }
                }
            }
            return result;
        }

        //!true if the parameter lies on a C0 break in either direction
        internal bool FindC0Discontinuity(IwVector2d a_uv, ref IwSrfParamType io_direction)
        {
            // An iso curve at constant v runs in u, so uCurve is tested at the u coordinate and
            // vCurve at the v coordinate.
            IwNurbsCurve uCurve = this.CreateIsoCurve(IwSrfParamType.VDirection, a_uv.y);
            IwNurbsCurve vCurve = this.CreateIsoCurve(IwSrfParamType.UDirection, a_uv.x);
            IwContinuityType continuity;
            uCurve.EvaluateContinuity(a_uv.x, out continuity);
            // The u direction is tested first, so UDirection is reported when both directions
            // break at the point; io_direction is written only when true is returned.
            if (continuity == IwContinuityType.MathContinuity0)
            {
                io_direction = IwSrfParamType.UDirection;
                return true;
            }
            vCurve.EvaluateContinuity(a_uv.y, out continuity);
            if (continuity == IwContinuityType.MathContinuity0)
            {
                io_direction = IwSrfParamType.VDirection;
                return true;
            }
            return false;
        }

        #endregion
    }
}
