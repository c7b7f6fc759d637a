/*
 * Fits a B-spline by minimising stretching and bending energy plus penalty terms, and includes a
 * small harness that draws or times such fits. IwVariationalCurve starts from a straight B-spline
 * whose control points lie on the x-axis. CalculateKMatrix integrates a banded stiffness matrix
 * from first- and second-derivative basis products with three-point Gauss quadrature. The
 * Add*Constraint methods add heavily weighted penalty terms into that matrix and into three
 * right-hand sides, one per coordinate, and CreateVariationalCurve solves them and rebuilds a
 * curve on the original knots. Call order matters: set the stiffnesses, call CalculateKMatrix, add
 * constraints, then solve, because CalculateKMatrix assigns matrix entries that constraints only
 * add to. The scratch arrays and the precomputed basis table are thread-static, so every instance
 * on one thread shares them.
 */
namespace Teltazo.SolidsSharp.Construction
{
    using System;
    using System.Drawing;
    using Teltazo.SolidsSharp.Construction;
    
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    /// <summary>
    /// Exercises IwVariationalCurve with one fixed set of four point constraints, either drawing
    /// each result or only timing repeated builds.
    /// </summary>
    public class VariationalCurveTest
    {
        public VariationalCurveTest()
        { }

        /// <summary>
        /// Each TestSpeed run is followed by ShowAndReStart, which reports the label and restarts
        /// the timer, so every label covers only the run just above it; the separator calls measure
        /// just the gap between two reports.
        /// </summary>
        public static void TimeTest()
        {
            var t = new HiPerfTimer();
            t.Start();
            TestSpeed(100, 100);
            t.ShowAndReStart("100 curves with 100 points to node limit = 5% : ");
            t.ShowAndReStart("===========");
            TestSpeed(1000, 20);
            t.ShowAndReStart("1000 curves with 20 points to node limit = 13% : ");
            t.ShowAndReStart("===========");
            TestSpeed(10, 800);
            t.ShowAndReStart("10 curves with 800 points to node limit = 4% : ");
            t.ShowAndReStart("===========");
            TestSpeed(1, 8000);
            t.ShowAndReStart("1 curve with 8000 points to node limit = 3% : ");
            t.ShowAndReStart("===========");
        }

        public static void Test1()
        {
            // alpha[k] and beta[k] form the k-th stiffness pair; the loop builds and draws one
            // curve per pair, ten in all.
            double[] alpha = { 1, .1, 1, .5, .0001, 1, 1, 1, 1, 1 };
            double[] beta = { 1, 1, .1, .5, 1, .0001, .01, .001, .0005, .0001 };
            for (var variation = 0; variation < 10; variation++)
            {
                // Four control points give degree 3 on the single knot span 0 to 1, so each
                // coordinate has four unknowns, matching the four point constraints added below.
                var numVar = new IwVariationalCurve(4, new IwExtent1d(0, 1), false);
                var ivl = numVar.SolvingCurve.NaturalInterval;
                numVar.AlphaStreatchingStiffness = alpha[variation];
                numVar.BetaBendingStiffness = beta[variation];
                // The stiffnesses are read only inside CalculateKMatrix, so they must be set
                // before this call; changing them afterwards leaves the assembled matrix
                // unchanged.
                numVar.CalculateKMatrix();

                var parameters = new IwTArray<double>();
                var points = new IwTArray<IwVector3d>();
                // Parameters come from ivl.Evaluate at .1, .9, .65 and .35; the pairs need not be
                // sorted, because each constraint is simply added into the system.
                parameters.Add(ivl.Evaluate(.1));
                points.Add(new IwVector3d(0, 0, 0));
                parameters.Add(ivl.Evaluate(.9));
                points.Add(new IwVector3d(3, 0, 0));
                parameters.Add(ivl.Evaluate(.65));
                points.Add(new IwVector3d(2.2, .5, 0));
                parameters.Add(ivl.Evaluate(.35));
                points.Add(new IwVector3d(.8, .5, 0));
                numVar.AddPointConstraints(parameters, points);

                // Solves the three coordinate systems, then draws curvature, control polygon,
                // curve and the constraint points as one picture per stiffness pair.
                var variationalCurve = numVar.CreateVariationalCurve();
                Gfx.DarkGray();
                variationalCurve.DrawCurvature(.5, 300);
                Gfx.Blue();
                variationalCurve.DrawPolygon();
                Gfx.Yellow();
                variationalCurve.Draw();
                Gfx.Red();
                foreach (var p in points)
                    p.Draw();
                Gfx.Draw(false);
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// Same construction and constraints as Test1, without drawing. variation % 10 cycles the
        /// ten stiffness pairs, so numCurves may exceed ten. Since the curve is not unclamped,
        /// numVars equals numPoints, and up to 10000 points the smallest IwNestedMatrix block
        /// setting is used.
        /// </summary>
        public static void TestSpeed(int numCurves, int numPoints)
        {
            double[] alpha = { .1, .1, 1, .5, .0001, 1, 1, 1, 1, 1 };
            double[] beta = { .1, 1, .1, .5, 1, .0001, .01, .001, .0005, .0001 };
            for (var variation = 0; variation < numCurves; variation++)
            {
                var numVar = new IwVariationalCurve(numPoints, new IwExtent1d(0, 1), false);
                var ivl = numVar.SolvingCurve.NaturalInterval;
                numVar.AlphaStreatchingStiffness = alpha[variation % 10];
                numVar.BetaBendingStiffness = beta[variation % 10];
                numVar.CalculateKMatrix();

                var parameters = new IwTArray<double>();
                var points = new IwTArray<IwVector3d>();
                parameters.Add(ivl.Evaluate(.1));
                points.Add(new IwVector3d(0, 0, 0));
                parameters.Add(ivl.Evaluate(.9));
                points.Add(new IwVector3d(3, 0, 0));
                parameters.Add(ivl.Evaluate(.65));
                points.Add(new IwVector3d(2.2, .5, 0));
                parameters.Add(ivl.Evaluate(.35));
                points.Add(new IwVector3d(.8, .5, 0));
                numVar.AddPointConstraints(parameters, points);

                var variationalCurve = numVar.CreateVariationalCurve();
            }
        }

    }

    /// <summary>
    /// Holds the linear system K·P = b for the control points P of a fixed-knot B-spline: KMatrix
    /// is the shared left-hand side and m_linSysX, m_linSysY and m_linSysZ are the right-hand sides
    /// for x, y and z.
    /// </summary>
    public class IwVariationalCurve : IwAObject
    {

        private IwBSplineCurve m_pSolvingCurve;
        private double m_AlphaStreatchingStiffness;
        private double m_BetaBendingStiffness;
        /// <summary>
        /// Multiplier on every constraint term. The constructor sets it to 1e10, so constraint
        /// errors far outweigh the stretching and bending energy and the curve passes very close to
        /// the targets.
        /// </summary>
        private double m_PenaltyValue;
        /// <summary>
        /// Entries are written only where |row - column| ≤ 3, the overlap of cubic basis supports.
        /// Both the quadrature terms and the constraint terms are symmetric in row and column.
        /// </summary>
        private IwNestedMatrix KMatrix;
        private IwTArray<double> m_linSysX;
        private IwTArray<double> m_linSysY;
        private IwTArray<double> m_linSysZ;
        /// <summary>
        /// Unique knot values; span s runs from m_Knots[s] to m_Knots[s + 1], so there are
        /// m_Knots.Size - 1 spans.
        /// </summary>
        private IwTArray<double> m_Knots;
        private int m_Degree;
        /// <summary>
        /// Control point count of the solving curve, read after any unclamping; it is also the size
        /// of each linear system.
        /// </summary>
        private int numVars;
        /// <summary>
        /// Per-thread buffers that GetDeborWeights fills with basis values and first and second
        /// derivatives; they are created on first use with capacity 256 and reused on every call.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<double> deBoorRetList0;
        [ThreadStatic]
        private static IwTArray<double> deBoorRetList1;
        [ThreadStatic]
        private static IwTArray<double> deBoorRetList2;
        /// <summary>
        /// Per-thread sparse weight arrays shared by all the Add*Constraint methods. They are sized
        /// from the numVars of the first instance that uses them on the thread.
        /// </summary>
        [ThreadStatic]
        private static IwSparseArray<double> REDeborWeights;
        [ThreadStatic]
        private static IwSparseArray<double> RERDeborWeights;
        [ThreadStatic]
        private static IwSparseArray<double> RERRDeborWeights;
        /// <summary>
        /// Table indexed [span, Gauss point, derivative order] of sparse basis weights. It exists
        /// only between PrecomputeDeboorGaussPoints and CleanupPrecomputedDeboorGaussPoints.
        /// </summary>
        [ThreadStatic]
        private static IwSparseArray<double>[,,] m_preComputedDeBoor;
        /// <summary>
        /// Dimensions of m_preComputedDeBoor, kept so the cleanup loops know how far to walk.
        /// </summary>
        [ThreadStatic]
        private static int[] MRQRLocs;

        /// <summary>
        /// Builds the starting curve: control points at (i, 0, 0), degree 3 and simple interior
        /// knots. Example n = 6: unique knots 0, 1, 2, 3 with multiplicities 4, 1, 1, 4, giving 10
        /// = 6 + 3 + 1 knots. With fewer than four points the degree drops to n - 1 and the curve
        /// is one Bezier span on knots 0 and 1.
        /// </summary>
        public IwVariationalCurve(int numControlPoints, IwExtent1d ivl, bool bDoUnClamp = false)
        {
            PenaltyValue = 1e10;
            AlphaStreatchingStiffness = 0.0;
            BetaBendingStiffness = 1.0; //note bending stiffness is set to yield more pronounced bend
            // create a initial curve with numControlPoints control points, unClamped if required
            IwBSplineCurve pCurve = null;
            var controlPoints = new IwTArray<IwVector3d>();
            var multiplicities = new IwTArray<int>();
            var vds = new IwTArray<double>();


            for (var i = 0; i < numControlPoints; i++)
                controlPoints.Add(new IwVector3d(i * 1.0, 0.0, 0.0));

            int degree = 3;
            if (numControlPoints >= 4)
            {
                for (var i = 0; i < numControlPoints - 2; i++)
                {
                    multiplicities.Add(1);
                    vds.Add(i * 1.0);
                }
            }
            else
            {
                degree = numControlPoints - 1;
                vds.Add(0);
                vds.Add(1);
                multiplicities.SetSize(2);
            }
            // End knots get multiplicity degree + 1, which clamps the curve to its first and last
            // control points; in the short case SetSize(2) creates the two entries these lines
            // overwrite.
            multiplicities[0] = degree + 1;
            multiplicities[multiplicities.Size - 1] = degree + 1;

            IwBSplineCurve.CreateCanonical(3, degree, controlPoints, IwBSplineCurveForm.Unspecified,
                                           multiplicities, vds, IwKnotType.NurbsKnots, null, null, out pCurve);
            // Rescales the knots onto ivl while keeping their spacing equal, which the
            // shift-and-copy steps in PrecomputeDeboorGaussPoints and CalculateKMatrix rely on.
            pCurve.EditParameterization(ivl);

            // Both ends are unclamped, then CreateBSCurveByAddingKnot pads extra knots and control
            // points at each end, so for a cubic numVars grows by six.
            if (bDoUnClamp) // forcibly unclamp the curve
            {
                var s = pCurve.NurbsCurve.UnClampCurveDirection(true);
                s = pCurve.NurbsCurve.UnClampCurveDirection(false);
                IwBSplineCurve uPCurve = null;
                s = IwVariationalCurve.CreateBSCurveByAddingKnot(pCurve, out uPCurve);
                pCurve = uPCurve;
            }
            m_pSolvingCurve = pCurve;
            IwAssert.IsTrue(!pCurve.IsRational); // "curve is a non-rational B-Spline curve
            IwAssert.IsTrue(pCurve.Degree == degree); // "curve is a cubic curve
            this.numVars = m_pSolvingCurve.NumberControlPoints;
            // IwNestedMatrix block arguments step up above 10000 and above 100000 control points.
            if (numVars > 100000)
                this.KMatrix = new IwNestedMatrix(numVars, numVars, 1000, 1000);
            else if (numVars > 10000)
                this.KMatrix = new IwNestedMatrix(numVars, numVars, 100, 100);
            else
                this.KMatrix = new IwNestedMatrix(numVars, numVars, 10, 10);
            // Sized to numVars so that the constraint methods can add into index j for any control
            // point directly.
            this.m_linSysX = new IwTArray<double>(numVars, numVars);
            this.m_linSysY = new IwTArray<double>(numVars, numVars);
            this.m_linSysZ = new IwTArray<double>(numVars, numVars);
            // Unique knots only, so each consecutive pair bounds one nonempty span used by the
            // quadrature.
            this.m_Knots = new IwTArray<double>(m_pSolvingCurve.GetNumberOfUniqueKnots());
            m_pSolvingCurve.GetKnots(m_Knots);
            m_Degree = m_pSolvingCurve.Degree;
        }

        public IwBSplineCurve SolvingCurve
        {
            get
            {
                return m_pSolvingCurve;
            }
            set
            {
                m_pSolvingCurve = value;
            }
        }

        public double AlphaStreatchingStiffness
        {
            get
            {
                return m_AlphaStreatchingStiffness;
            }
            set
            {
                m_AlphaStreatchingStiffness = value;
            }        
        }

        public double BetaBendingStiffness
        {
            get
            {
                return m_BetaBendingStiffness;
            }
            set
            {
                m_BetaBendingStiffness = value;
            }        
        }

        public double PenaltyValue
        {
            get
            {
                return m_PenaltyValue;                
            }
            set
            {
                m_PenaltyValue = value;
            }
        }

        /// <summary>
        /// Releases the owned matrix, arrays and solving curve only on the disposing path; once
        /// IsDisposed is set, later calls skip all of it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    KMatrix.Dispose();
                    m_linSysX.Dispose();
                    m_linSysY.Dispose();
                    m_linSysZ.Dispose();
                    m_Knots.Dispose();
                    m_pSolvingCurve.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Solves with every constraint added so far and returns a new curve on the solving curve's
        /// knots and multiplicities, leaving the solving curve unchanged. The local m_Knots hides
        /// the field and also receives the multiplicities.
        /// </summary>
        public IwBSplineCurve CreateVariationalCurve()
        {

            var m_Knots = new IwTArray<double>();
            var m_Multiplicities = new IwTArray<int>();
            var controlPoints = new IwTArray<IwVector3d>();
            SolvingCurve.GetKnots(m_Knots, m_Multiplicities);
            this.SolveForNewControlPoints(controlPoints);

            IwBSplineCurve ret;
            IwBSplineCurve.CreateCanonical(3, m_Degree, controlPoints, IwBSplineCurveForm.Unspecified, m_Multiplicities, m_Knots,
                                           IwKnotType.NurbsKnots, null, null, out ret);
            return ret;
        }

        /// <summary>
        /// Runs BiCGStab once for the three right-hand sides that share KMatrix, then zips the x, y
        /// and z solutions into points. The output list is cleared first, and its length follows
        /// cp_values_x.
        /// </summary>
        public void SolveForNewControlPoints(IwTArray<IwVector3d> controlPoints)
        {
            controlPoints.ReSet();
            var cp_values_x = new IwTArray<double>();
            var cp_values_y = new IwTArray<double>();
            var cp_values_z = new IwTArray<double>();
            var sysSolver = new IwSparseMatrix(KMatrix, 3, 3);
            var success = sysSolver.SolveBiCGStab(m_linSysX, m_linSysY, m_linSysZ, cp_values_x, cp_values_y, cp_values_z);
            IwVector3d ret;
            ret = new IwVector3d();
            for (var i = 0; i < cp_values_x.Size; i++)
            {
                ret.x = cp_values_x[i];
                ret.y = cp_values_y[i];
                ret.z = cp_values_z[i];
                controlPoints.Add(ret);
            }
        }

        /// <summary>
        /// Asks EvaluateDeBoor for derivatives up to order 2, receiving the nonzero basis values
        /// and the range of control-point indices they belong to. SetArray stores each list at that
        /// offset, so callers index the results by control point number.
        /// </summary>
        public void GetDeborWeights(double curveParameter, bool fromLeft,
                IwSparseArray<double> weightsDeriv0,
                IwSparseArray<double> weightsDeriv1,
                IwSparseArray<double> weightsDeriv2)
        {
            // This function calculates the deBoor weights of specified curve parameter and then writes them in in the locations of the CPs they effect.
            if (deBoorRetList0 == null)
            {
                deBoorRetList0 = new IwTArray<double>(256);
                deBoorRetList1 = new IwTArray<double>(256);
                deBoorRetList2 = new IwTArray<double>(256);
            }
            int start;
            int end;
            m_pSolvingCurve.EvaluateDeBoor(curveParameter, 2, fromLeft, out start, out end, deBoorRetList0, deBoorRetList1, deBoorRetList2);
            weightsDeriv0.SetArray(end, start, deBoorRetList0);
            weightsDeriv1.SetArray(end, start, deBoorRetList1);
            weightsDeriv2.SetArray(end, start, deBoorRetList2);
            return;

        }

        /// <summary>
        /// Parameters and points are paired by index, and the loop length comes from parameters;
        /// each pair adds one penalty term.
        /// </summary>
        public void AddPointConstraints(IwTArray<double> parameters, IwTArray<IwVector3d> points)
        {
            for (var i = 0; i < parameters.Size; i++)
                AddPointConstraint(parameters[i], points[i]);
        }
        /// <summary>
        /// Loop length comes from pointConstraints; constraintParameters and tangentConstraints are
        /// read at the same index, and each parameter adds both a point term and a tangent term.
        /// </summary>
        public void AddPointTangentConstraints(IwTArray<IwVector3d> pointConstraints, IwTArray<IwVector3d> tangentConstraints,
                                            IwTArray<double> constraintParameters)
        {
            for (var i = 0; i < pointConstraints.Size; i++)
            {
                AddPointConstraint(constraintParameters[i], pointConstraints[i]);
                AddTangentConstraint(constraintParameters[i], tangentConstraints[i]);
            }
        }

        /// <summary>
        /// Penalty form of C(t) = point: the term w·penalty·|Σ N_j(t)·P_j − point|² has a gradient
        /// that adds 2·w·penalty·N_j·point to each right-hand side and 2·w·penalty·N_j·N_k to K.
        /// Entries are added, never assigned, so repeated calls accumulate and CalculateKMatrix
        /// must already have run.
        /// </summary>
        public void AddPointConstraint(double parameter, IwVector3d point, double weight = 1.0)
        {
            // Created lazily per thread with this instance's numVars; later instances on the same
            // thread reuse them as already sized.
            if (REDeborWeights == null)
            {
                REDeborWeights = new IwSparseArray<double>(numVars, 0);
                RERDeborWeights = new IwSparseArray<double>(numVars, 0);
                RERRDeborWeights = new IwSparseArray<double>(numVars, 0);
            }
            GetDeborWeights(parameter, true, REDeborWeights, RERDeborWeights, RERRDeborWeights);
            var start = REDeborWeights.GetStartIter();
            var end = REDeborWeights.GetEndIter();
            double penaltyValue = this.PenaltyValue;
            // Only control points whose basis value at t is nonzero are touched; for a cubic that
            // is at most four, so the ±3 band below never drops a product.
            for (var j = start; j < end; j++)
            {
                var REWeight = REDeborWeights[j];
                m_linSysX[j] += (2.0 * weight) * penaltyValue * point.x * REWeight;
                m_linSysY[j] += (2.0 * weight) * penaltyValue * point.y * REWeight;
                m_linSysZ[j] += (2.0 * weight) * penaltyValue * point.z * REWeight;
                //have performance penalty - each constraint will be well localized, only nonzero in K^m_Degree domain.
                var nstart = Math.Max(start, j - 3);
                // Limiting k to both the nonzero range and |j − k| ≤ 3 keeps every write inside
                // the stored band.
                var nend = Math.Min(j + 3 + 1, end);
                for (var k = nstart; k < nend; k++)
                    KMatrix[j, k] += (2.0 * weight) * penaltyValue * REWeight * REDeborWeights[k];
            }
            return;
        }
        /// <summary>
        /// Matches the first derivative C'(t) to tangent, so its length is enforced in
        /// curve-parameter units, not only its direction. A tangent with squared length below 1e-24
        /// adds nothing.
        /// </summary>
        public void AddTangentConstraint(double parameter, IwVector3d tangent, double weight = 1.0)
        {
            if (tangent.LengthSquared() < 1e-24)
                return;
            if (REDeborWeights == null)
            {
                REDeborWeights = new IwSparseArray<double>(numVars, 0);
                RERDeborWeights = new IwSparseArray<double>(numVars, 0);
                RERRDeborWeights = new IwSparseArray<double>(numVars, 0);
            }
            GetDeborWeights(parameter, true, REDeborWeights, RERDeborWeights, RERRDeborWeights);
            double penaltyValue = this.PenaltyValue;
            var start = REDeborWeights.GetStartIter();
            var end = REDeborWeights.GetEndIter();
            for (var j = start; j < end; j++)
            {
                m_linSysX[j] += (2.0 * weight) * penaltyValue * tangent.x * RERDeborWeights[j];
                m_linSysY[j] += (2.0 * weight) * penaltyValue * tangent.y * RERDeborWeights[j];
                m_linSysZ[j] += (2.0 * weight) * penaltyValue * tangent.z * RERDeborWeights[j];
                //have performance penalty - each constraint will be well localized, only nonzero in K^m_Degree domain.
                var nstart = Math.Max(start, j - 3);
                var nend = Math.Min(j + 3 + 1, end);
                for (var k = nstart; k < nend; k++)
                {
                    if (Math.Abs(j - k) <= 3)
                        KMatrix[j, k] += (2.0 * weight) * penaltyValue * RERDeborWeights[j] * RERDeborWeights[k];
                }
            }
            return;
        }
        /// <summary>
        /// Matches the second derivative vector C''(t) to curvature using the second-derivative
        /// basis weights. There is no zero check here, so a zero vector pulls C''(t) toward zero
        /// with the full penalty.
        /// </summary>
        public void AddCurvatureConstraint(double parameter, IwVector3d curvature, double weight = 1.0)
        {
            if (REDeborWeights == null)
            {
                REDeborWeights = new IwSparseArray<double>(numVars, 0);
                RERDeborWeights = new IwSparseArray<double>(numVars, 0);
                RERRDeborWeights = new IwSparseArray<double>(numVars, 0);
            }
            GetDeborWeights(parameter, true, REDeborWeights, RERDeborWeights, RERRDeborWeights);
            var penaltyValue = this.PenaltyValue;
            var start = REDeborWeights.GetStartIter();
            var end = REDeborWeights.GetEndIter();
            for (var j = start; j < end; j++)
            {
                m_linSysX[j] += (2.0 * weight) * penaltyValue * curvature.x * RERRDeborWeights[j];
                m_linSysY[j] += (2.0 * weight) * penaltyValue * curvature.y * RERRDeborWeights[j];
                m_linSysZ[j] += (2.0 * weight) * penaltyValue * curvature.z * RERRDeborWeights[j];
                //have performance penalty - each constraint will be well localized, only nonzero in K^m_Degree domain.
                var nstart = Math.Max(start, j - 3);
                var nend = Math.Min(j + 3 + 1, end);
                for (var k = nstart; k < nend; k++)
                {
                    if (Math.Abs(j - k) <= 3)
                        KMatrix[j, k] += (2.0 * weight) * penaltyValue * RERRDeborWeights[j] * RERRDeborWeights[k];
                }

            }
            return;

        }


        /// <summary>
        /// Prepends degree copies of the first knot and appends degree copies of the last, and adds
        /// degree control points at each end on the z-axis through the origin. For a cubic these
        /// are 0, 0.2, 0.4 in front and 0, −0.2, −0.4 behind, with weight 1.0 on rational input.
        /// The arrays are sized for six extra entries, three per end.
        /// </summary>
        static IwStatus CreateBSCurveByAddingKnot(IwBSplineCurve pCurve, out IwBSplineCurve pNewCurve)
        {
            pNewCurve = null;
            var pNurbsCurve = pCurve.NurbsCurve;

            var degree = pNurbsCurve.Degree;
            var isRat = pCurve.IsRational;
            var numCPs = pNurbsCurve.NumberControlPoints;
            var numKnots = pNurbsCurve.NumberKnots;

            int newNumCVs = numCPs + 6;
            int newNumKnots = numKnots + 6;

            var newCVs = new IwVector3d[newNumCVs];
            var newKnots = new double[newNumKnots];
            double[] newWts = null;
            if (isRat)
                newWts = new double[newNumCVs];

            var lowKnot = pNurbsCurve.KnotVector[0];
            var highKnot = pNurbsCurve.KnotVector[numKnots - 1];

            //construct new uniform knot vector
            for (var i = 0; i < degree; i++)
                newKnots[i] = lowKnot;
            for (var i = 0; i < numKnots; i++)
                newKnots[i + degree] = pNurbsCurve.KnotVector[i];
            for (var i = 0; i < degree; i++)
                newKnots[i + degree + numKnots] = highKnot;

            // construct new CV's
            var basePoint = new IwVector3d(0, 0, 0);
            var direction = new IwVector3d(0, 0, .2);
            for (var i = 0; i < degree; i++)
                newCVs[i] = basePoint + i * direction;
            for (var i = 0; i < numCPs; i++)
                newCVs[i + degree] = pNurbsCurve.ControlPoints[i];
            for (var i = 0; i < degree; i++)
                newCVs[i + degree + numCPs] = basePoint - i * direction;


            if (isRat)
            {
                for (var i = 0; i < degree; i++)
                    newWts[i] = 1.0;
                for (var i = 0; i < numCPs; i++)
                    newWts[i + degree] = pNurbsCurve.Weights[i];
                for (var i = 0; i < degree; i++)
                    newWts[i + degree + numCPs] = 1.0;
            }


            IwNurbsCurve nurbsCurveNew = null;
            if (!isRat)
                nurbsCurveNew = new IwNurbsCurve(degree, newKnots, newCVs, null);
            else nurbsCurveNew = new IwNurbsCurve(degree, newKnots, newCVs, newWts);

            pNewCurve = new IwBSplineCurve(3, nurbsCurveNew);
            return IwStatus.Success;
            }

        /// <summary>
        /// Disposes every entry of the thread-static table when one exists, then clears both
        /// fields; with no table it only nulls them, so it can run before any precompute.
        /// </summary>
        public void CleanupPrecomputedDeboorGaussPoints()
        {
            if (m_preComputedDeBoor != null)
            {
                for (var i = 0; i < MRQRLocs[0]; i++)
                {
                    for (var j = 0; j < MRQRLocs[1]; j++)
                    {
                        for (var k = 0; k < MRQRLocs[2]; k++)
                            m_preComputedDeBoor[i, j, k].Dispose();
                    }
                }
            }
            m_preComputedDeBoor = null;
            MRQRLocs = null;
        }
        public void PrecomputeDeboorGaussPoints()
        {
            // this function builds a three dimensional table of precomputed deBoor Points, and its first and second derivatives 
            // The computation speeds gains are best seen for large curve representations with a lot of control points
            // the parameters and control points are uniformly spaced apart.
            // Allocate the storage space that will hold the deBoor values pre-computed
            // Dimensions are as following: the curve spans, the number of gauss points used (3) for this analysis
            // The storage space will contain a two dimensional array that will hold the a dynamically allocated array
            // of three possible values deBoor points, deBoor points first derivative, deBoor points second derivative.
            CleanupPrecomputedDeboorGaussPoints();
            // Dimensions: span count, three Gauss points, and derivative orders 0, 1 and 2.
            MRQRLocs = new int[3];
            MRQRLocs[0] = m_Knots.Size - 1;
            MRQRLocs[1] = 3;
            MRQRLocs[2] = 3;
            m_preComputedDeBoor = new IwSparseArray<double>[MRQRLocs[0], MRQRLocs[1], MRQRLocs[2]];
            // Gauss Points to be used in evaluating the integral.
            // consult tables for getting these gauss pt locations
            double Gauss3Pt0 = Math.Sqrt(.6);
            double Gauss3Pt1 = 0;
            double Gauss3Pt2 = -Gauss3Pt0;
            var parameters = new double[3]; // temp array to hold the curve location to evaluate 
            // Go through all the curve spans and all the gauss points, precomputing the deboor values at all the three curve locations
            for (var span = 0; span < MRQRLocs[0]; span++)
            {
                // Get the Knot Values that bracket this span
                var loVal = m_Knots[span];
                var hiVal = m_Knots[span + 1];
                // Convert the Gauss Pt parameters to curve parameterization
                // (Gauss Pt Param ivl is [-1, 1])
                parameters[0] = loVal * (1 - Gauss3Pt2) / 2 + hiVal * (1 + Gauss3Pt2) / 2;
                parameters[1] = loVal * (1 - Gauss3Pt1) / 2 + hiVal * (1 + Gauss3Pt1) / 2;
                parameters[2] = loVal * (1 - Gauss3Pt0) / 2 + hiVal * (1 + Gauss3Pt0) / 2;
                for (var iter = 0; iter < MRQRLocs[1]; iter++)
                {
                    // allocate memory for each of the deBoor point quantities
                    m_preComputedDeBoor[span, iter, 0] = new IwSparseArray<double>(numVars, 0);
                    m_preComputedDeBoor[span, iter, 1] = new IwSparseArray<double>(numVars, 0);
                    m_preComputedDeBoor[span, iter, 2] = new IwSparseArray<double>(numVars, 0);
                    // the deBoor Points are computed for the first three spans and the last two spans;
                    // the inner spans take advantage of the uniform parameterization.
                    if (span > 2 && span < MRQRLocs[0] - 2)
                    {
                        // copy from the previously computed deBoor point quantities, to save time.
                        IwSparseArray<double> sparseRetm10 = m_preComputedDeBoor[span - 1, iter, 0];
                        IwSparseArray<double> sparseRetm11 = m_preComputedDeBoor[span - 1, iter, 1];
                        IwSparseArray<double> sparseRetm12 = m_preComputedDeBoor[span - 1, iter, 2];
                        IwSparseArray<double> sparseRet0 = m_preComputedDeBoor[span, iter, 0];
                        IwSparseArray<double> sparseRet1 = m_preComputedDeBoor[span, iter, 1];
                        IwSparseArray<double> sparseRet2 = m_preComputedDeBoor[span, iter, 2];
                        var numAppendedIdx = sparseRet0.Append(sparseRetm10);
                        sparseRet0.StartIndex = sparseRetm10.StartIndex + 1;
                        numAppendedIdx = sparseRet1.Append(sparseRetm11);
                        sparseRet1.StartIndex = sparseRetm11.StartIndex + 1;
                        numAppendedIdx = sparseRet2.Append(sparseRetm12);
                        sparseRet2.StartIndex = sparseRetm12.StartIndex + 1;
                    }
                    else
                        GetDeborWeights(parameters[iter], true, m_preComputedDeBoor[span, iter, 0], m_preComputedDeBoor[span, iter, 1],
                                        m_preComputedDeBoor[span, iter, 2]);

                }
            }
        }
        /// <summary>
        /// Hands back the stored value, first-derivative and second-derivative arrays for one span
        /// and Gauss point; it needs the table built by PrecomputeDeboorGaussPoints on this thread.
        /// </summary>
        public void RetrievePrecomputedDeboorGaussPoints(int span, int gaussPoint, out IwSparseArray<double> deborPoints, out IwSparseArray<double> deborFirstDeriv, out IwSparseArray<double> deborSecondDeriv)
        {
            deborPoints = m_preComputedDeBoor[span, gaussPoint, 0];
            deborFirstDeriv = m_preComputedDeBoor[span, gaussPoint, 1];
            deborSecondDeriv = m_preComputedDeBoor[span, gaussPoint, 2];
        }


        /// <summary>
        /// Fills the ±3 band of every row by assignment, so it overwrites anything constraints
        /// added earlier. The precomputed table is built first and freed at the end.
        /// </summary>
        public void CalculateKMatrix()
        {
            // Compute K (streaching + Bending) matrix for the variational curve                
            var numCols = SolvingCurve.NumberControlPoints;
            PrecomputeDeboorGaussPoints();
            for (var i = 0; i < numCols; i++)
            {

                var nstart = Math.Max(0, i - 3);
                var nend = Math.Min(numCols, i + 3 + 1);
                for (var j = nstart; j < nend; j++)
                {
                    // Rows 6 through numCols − 7 copy the entry one step up the diagonal, because
                    // interior basis functions are shifted copies under uniform knots; the other
                    // rows are integrated. Example numCols = 20: rows 0–5 and 14–19 are integrated
                    // and rows 6–13 copied, row i − 1 always being done before row i.
                    if ((i >= 3 + 3) && (i < numCols - (3 + 3)))
                        KMatrix[i, j] = KMatrix[i - 1, j - 1];
                    else
                        KMatrix[i, j] = CalculateKElement(i, j);
                }
            }
            CleanupPrecomputedDeboorGaussPoints();
        }

        /// <summary>
        /// Gauss three-point rule over one span. (end − start)/2 rescales from [−1, 1] to the span,
        /// and each sample is alpha·N_i'·N_j' + beta·N_i''·N_j''. Weights are read as m_pData[index
        /// − StartIndex], so i and j must both lie in the span's nonzero range, as
        /// CalculateKElement ensures.
        /// </summary>
        public double CalculateKElementSpan(int i, int j, int span)
        {
            // this function integrates K_ij over span. K = (StreatchingStiffness x Streatching Matrix) + (BendingStiffness x Bending Matrix) //
            //  we need to integrate over the Gauss3Quadrature  [ 5/9 * f(-sqrt(.6)) + 8/9 * f(0) + 5/9 * f(sqrt(.6))] 
            var weight0 = .555555555555555556;
            IwSparseArray<double> preComputedDeBoor0;
            IwSparseArray<double> preComputedDeBoor1;
            IwSparseArray<double> preComputedDeBoor2;
            var weight1 = .8888888888888888888889;
            var weight2 = .555555555555555556;
            var start = m_Knots[span];
            var end = m_Knots[span + 1];
            // get the locations of the curveParameters at three Gauss Points
            RetrievePrecomputedDeboorGaussPoints(span, 0, out preComputedDeBoor0, out preComputedDeBoor1, out preComputedDeBoor2);

            double[] array;
            var array_start = preComputedDeBoor1.StartIndex;
            double[] array_1;
            var array_1_start = preComputedDeBoor1.StartIndex;
            var ret = (end - start) / 2.0 * (AlphaStreatchingStiffness * (array = preComputedDeBoor1.m_pData)[i - array_start] *
                                             array[j - array_start]
                                             + BetaBendingStiffness * (array_1 = preComputedDeBoor2.m_pData)[i - array_1_start] *
                                             array_1[j - array_1_start]);

            RetrievePrecomputedDeboorGaussPoints(span, 1, out preComputedDeBoor0, out preComputedDeBoor1, out preComputedDeBoor2);

            array_start = preComputedDeBoor1.StartIndex;
            array_1_start = preComputedDeBoor1.StartIndex;
            var ret1 = (end - start) / 2.0 * (AlphaStreatchingStiffness * (array = preComputedDeBoor1.m_pData)[i - array_start] *
                                              array[j - array_start]
                                              + BetaBendingStiffness * (array_1 = preComputedDeBoor2.m_pData)[i - array_1_start] *
                                              array_1[j - array_1_start]);

            RetrievePrecomputedDeboorGaussPoints(span, 2, out preComputedDeBoor0, out preComputedDeBoor1, out preComputedDeBoor2);

            array_start = preComputedDeBoor1.StartIndex;
            array_1_start = preComputedDeBoor1.StartIndex;
            var ret2 = (end - start) / 2.0 * (AlphaStreatchingStiffness * (array = preComputedDeBoor1.m_pData)[i - array_start] *
                                              array[j - array_start]
                                              + BetaBendingStiffness * (array_1 = preComputedDeBoor2.m_pData)[i - array_1_start] *
                                              array_1[j - array_1_start]);

            // The weights 5/9, 8/9, 5/9 pair with the low, middle and high Gauss points stored at
            // indices 0, 1, 2.
            return weight0 * ret + weight1 * ret1 + weight2 * ret2;
        }

        /// <summary>
        /// A cubic basis function k is nonzero on spans k − 3 through k, so K_ij sums only the
        /// spans shared by i and j, clipped to the curve. Example i = 5, j = 3: nstart = max(2, 0)
        /// = 2 and nend = min(4, spanCount) = 4, so spans 2 and 3 are summed. If |i − j| &gt; 3 the
        /// range is empty and the result is 0.
        /// </summary>
        public double CalculateKElement(int i, int j)
        {
            // Uses the Gauss 3 Point quadrature method of numerical integration for reasonable accuracies with reasonable performance.
            // i and j are used to figure out which spans in the curve this element (K_ij) will be contributing to
            var ret = 0.0;

            var nstart = Math.Max(i - 3, j - 3);
            nstart = Math.Max(0, nstart);
            var nend = Math.Min(i + 1, j + 1);
            nend = Math.Min(nend, m_Knots.Size - 1);
            for (var iter = nstart; iter < nend; iter++)
            {
                ret += CalculateKElementSpan(i, j, iter);
            }
            return ret;
        }
    }
}
