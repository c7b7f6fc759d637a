/*
 * Builds a swept surface from user-picked curves and hands it to a grid-fill step that adds faces
 * to the SubD control mesh. SetParams supplies the curves and view data. ExecuteInternal splits
 * the curves into closed profiles and open rails, needs at least one rail and two profiles, and
 * then calls CreateSurfaceSweeper. That method orients and trims the rails, sorts the profiles by
 * where a rail meets them, runs a one-rail or n-rail sweep, and records each rail's midpoint UV on
 * the result. The surface, the UVs, the row and column counts and the view data are copied onto an
 * IwWrapAroundPMO, whose ExecuteCommand edits the mesh and whose Undo reverses that edit.
 */
using System;
using System.Windows;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.SubD.Sweeps;
using Teltazo.SolidsSharp.Assembly;
using Teltazo.SolidsSharp.Intersection;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.SubD.Objects;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    #region Wrap Around

    /// <summary>
    /// This command generates a set of faces between 2 boundaries using the length of the boundaries
    /// </summary>
    [Serializable]
    public class WrapAroundCmd : InteractiveCommand
    {
        #region Members

        /// <summary>
        /// Created once in the constructor and reused: ExecuteInternal loads it and runs it, and
        /// UndoInternal asks the same instance to undo, so the undo acts on whatever the last
        /// execution did.
        /// </summary>
        IwWrapAroundPMO autoFillGridPmo;

        /// <summary>
        /// viewPoint and viewVector are only stored here and copied onto the grid-fill object
        /// before it runs.
        /// </summary>
        public IwVector3d viewPoint;
        public IwVector3d viewVector;

        /// <summary>
        /// Input curves set through SetParams. Dispose disposes both the array and its contents, so
        /// once they are passed in, the command owns the caller's curves. CreateSurfaceSweeper also
        /// reparametrizes, reverses and trims these same curve objects.
        /// </summary>
        public IwTArray<IwBSplineCurve> allCurves;
        /// <summary>
        /// Filled by CreateSurfaceSweeper with one UV per rail, in rail order, by projecting each
        /// rail's parametric midpoint onto the swept surface. It is then handed to the grid-fill
        /// object.
        /// </summary>
        public IwTArray<IwVector2d> uvParamsOfRails;
        
        /// <summary>
        /// Set to false on every early exit of ExecuteInternal and to true only once a sweep
        /// surface has been produced.
        /// </summary>
        public bool surfaceCreated;

        public int numRow;
        public int numCol;

        public double pixelSize;

        #endregion


        #region Dialog Properties

        [Param(Title = "CreateSolids", Default = true)]
        [DialogDefaultable]
        public bool CreateSolids
        {
            get { return GetValue<bool>();}
            set { SetValue(value);}
        }

        [Param(Title = "number Rows", Default = 6)]
        [DialogDefaultable]
        public int NumRows
        {
            get { return GetValue<int>(); }
            set
            {
                // Values below 1 are clamped, so setting 0 or -5 stores 1.
                if (value < 1)
                    value = 1;

                SetValue(value);
            }
        }

        [Param(Title = "number Cols", Default = 8)]
        [DialogDefaultable]
        public int NumCols
        {
            get { return GetValue<int>(); }
            set
            {
                // At least 3 columns are kept; for example, assigning 2 stores 3.
                if (value < 3)
                    value = 3;

                SetValue(value);
            }
        }

        #endregion

        public WrapAroundCmd(SubDExecutive executive) : base(executive)
        {
            numRow = 10;
            numCol = 10;

            // The arrays and grid-fill object are created up front so that Dispose and
            // ExecuteInternal can use them even before SetParams is called.
            autoFillGridPmo = new IwWrapAroundPMO();

            allCurves = new IwTArray<IwBSplineCurve>();
            uvParamsOfRails = new IwTArray<IwVector2d>();
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (autoFillGridPmo != null)
                    {
                        autoFillGridPmo.Dispose();
                    }
                    if (allCurves != null)
                    {
                        // DisposeContents releases each curve before the array itself is released.
                        allCurves.DisposeContents();
                        allCurves.Dispose();
                    }
                    if (uvParamsOfRails != null)
                    {
                        uvParamsOfRails.Dispose();
                    }
                }

                // The base class runs only on the first Dispose call, because the whole body is
                // guarded by the disposed flag.
                base.Dispose(disposing);
            }
        }


        public void SetParams(IwTArray<IwBSplineCurve> curves, IwVector3d viewPt, IwVector3d viewVec)
        {
            // Replaces the array reference rather than copying the curves, so the caller's curves
            // are the ones used, modified and later disposed.
            allCurves = curves;
            viewPoint = viewPt;
            viewVector = viewVec;
        }


        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            #region Pre-checks
            if (SubDExec == null)
                return null;

            #endregion

            #region Initialize
            IwTArray<IwBSplineCurve> closedCurves = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> openCurves = new IwTArray<IwBSplineCurve>();
            IwBSplineCurve selCurve1 = null;

            // Partitions by IsClosed; each curve goes into exactly one of the two lists, and the
            // input order is kept inside each list.
            foreach (IwBSplineCurve currCurve in allCurves)
            {
                if (currCurve.IsClosed())
                {
                    closedCurves.Add(currCurve);
                }
                else
                {
                    openCurves.Add(currCurve);
                    // Ends up holding the last open curve found. It serves only to test whether
                    // any rail exists.
                    selCurve1 = currCurve;
                }
            }

            GeomOperationTypes op = GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;

            // If no open curve was found, do nothing 
            if (selCurve1 == null)
            {
                surfaceCreated = false;
                return new GeomCommandExecutionResult(op);
            }

            // A sweep needs at least two closed profiles; with fewer, the command reports the same
            // operation flags but leaves the mesh unchanged.
            if (closedCurves.Size < 2)
            {
                surfaceCreated = false;
                return new GeomCommandExecutionResult(op);
            }
            #endregion


            // Returns null when a rail misses a profile, when crossing parameters are
            // inconsistent, or when the knot-span check rejects the rails.
            IwBSplineSurface pSweep = CreateSurfaceSweeper(closedCurves, openCurves);
            if (pSweep == null)
            {
                surfaceCreated = false;
                IwAssert.Fails();
                return new GeomCommandExecutionResult(op);
            }

            surfaceCreated = true;

            #region Set Parameters
            // Every input the grid-fill step needs is pushed onto the reused object before
            // ExecuteCommand. The rows and columns come from the clamped dialog properties.
            autoFillGridPmo.uvParamsOfRails = uvParamsOfRails;
            autoFillGridPmo.numberCols = this.NumCols;
            autoFillGridPmo.numberRows = this.NumRows;
            autoFillGridPmo.viewPoint = this.viewPoint;
            autoFillGridPmo.viewVector = this.viewVector;
            autoFillGridPmo.subd = SubDExec;
            autoFillGridPmo.pSweep = pSweep;
            autoFillGridPmo.createSolids = this.CreateSolids;

            #endregion

            // The mesh edit happens here; ExecuteInternal returns nothing about the faces
            // themselves.
            autoFillGridPmo.ExecuteCommand(SubDExec.ControlMesh);

            // Run after the mesh edit so that the newly created elements receive unique IDs.
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

            return new GeomCommandExecutionResult(op);
        }

        public override AbstractSubObjectCommand Copy()
        {
            // The copy starts from constructor defaults. Curves and view data set through
            // SetParams are not carried over.
            if (SubDExec != null)
            {
                return new WrapAroundCmd(SubDExec);
            }

            return null;
        }



        /// <summary>
        /// Inserts one curve and its parameter into two parallel arrays that are kept in ascending
        /// parameter order. Because the test is a strict less-than, a parameter equal to an
        /// existing one goes after it. Example: feeding 0.7, 0.2, 0.5 gives [0.7], then [0.2, 0.7],
        /// then [0.2, 0.5, 0.7].
        /// </summary>
        private void ModifiedInsertionSort(IwBSplineCurve curveToInsert, double param, ref IwTArray<IwBSplineCurve> curves, ref IwTArray<double> parameters)
        {
            bool done = false;
            for (int i = 0; i < parameters.Size; i++)
            {
                if (param < parameters[i])
                {
                    curves.InsertAt(i, curveToInsert);
                    parameters.InsertAt(i, param);
                    done = true;
                    break;
                }
            }

            // Reached when no stored parameter is larger, including the empty case, so the pair is
            // appended at the end.
            if (!done)
            {
                parameters.Add(param);
                curves.Add(curveToInsert);
            }
        }



        /// <summary>
        /// Rebuilds a closed curve so that it starts at the sample nearest to ptToStartFrom. It
        /// samples the curve at steps of 1/100 of the parameter, rotates the samples to begin at
        /// the nearest one, repeats that sample to close the loop, optionally reverses the order,
        /// and fits a cubic with arc-length parameterization.
        /// </summary>
        private IwBSplineCurve CreateReparametrizedClosedCurve(IwBSplineCurve curve, IwVector3d ptToStartFrom,
            bool reverseParams = false)
        {
            IwBSplineCurve resultCrv = new IwBSplineCurve(3);

            int numPnts = 100;
            double deltaT = (1.0/numPnts);
            double t = 0.0;

            IwTArray<IwVector3d> newPts = new IwTArray<IwVector3d>();
            while (t < 1)
            {
                IwVector3d pt = new IwVector3d();

                // Sampling uses t in [0, 1); the curve's own interval is not consulted.
                curve.EvaluatePoint(t, ref pt);
                newPts.Add(pt);
                t += deltaT;
            }

            // Find point closest to our point
            double minDist = double.MaxValue;
            int ind = 0;
            // Linear scan over the first 100 samples; on ties the earliest index wins because the
            // comparison is strict.
            for (int i = 0; i < numPnts; i++)
            {
                IwVector3d pnt = newPts[i];
                double currDist = pnt.DistanceBetween(ptToStartFrom);
                if (currDist < minDist)
                {
                    minDist = currDist;
                    ind = i;
                }
            }

            // Start from this ind
            IwTArray<IwVector3d> curvePnts = new IwTArray<IwVector3d>();
            // Modulo rotation. Example: with ind 37, the samples are taken in the order 37..99 and
            // then 0..36.
            for (int i = ind; i < numPnts + ind; i++)
            {
                int startInd = i % numPnts;
                curvePnts.Add(newPts[startInd]);
            }

            // Repeating the start sample closes the point list, so the fitted curve ends where it
            // begins.
            curvePnts.Add(newPts[ind]);

            if (reverseParams)
                curvePnts.ReverseArray();

            IwBSplineCurve.CreateApproximatingCurve(curvePnts.Size, IwCurveParameterizationType.ArcLength, 3, 3, curvePnts, null, null, null, ref resultCrv);

            return resultCrv;
        }



        /// <summary>
        /// Splits every closed curve at the point where it meets the first rail, so that each one
        /// starts at the rail. It then interpolates a closed cubic through each curve's parametric
        /// midpoint, which is halfway round from that crossing. It returns null, leaving
        /// closedCurves untouched, if either list is empty or any closed curve cannot be
        /// intersected.
        /// </summary>
        private IwBSplineCurve AddRailToOtherSide(IwTArray<IwBSplineCurve> closedCurves, IwTArray<IwBSplineCurve> openCurves, double dTol)
        {
            if (closedCurves.Size == 0 || openCurves.Size == 0)
                return null;

            IwBSplineCurve first = openCurves.FirstElement;
            IwExtent1d boxU = openCurves[0].NaturalInterval;

            int numberOfCurves = closedCurves.Size;

            IwTArray<IwBSplineCurve> trimmedCurves = new IwTArray<IwBSplineCurve>(numberOfCurves);
            trimmedCurves.SetSize(numberOfCurves);

            int numSolutions = 0;
            IwSolutionArray solutions = new IwSolutionArray(4);

            for (int i = 0; i < numberOfCurves; i++)
            {
                // Get intersections with rail curve, and if there are multiple intersections points,
                // take the first one encountered
                IwBSplineCurve currCrv = closedCurves[i];
                // If the first attempt finds nothing, the tolerance is widened to 10 and then to
                // 100 times dTol before the curve is treated as not crossing. Example: a dTol of
                // 0.01 tries 0.01, then 0.1, then 1.0.
                currCrv.GlobalCurveIntersect(boxU, openCurves[0], boxU, dTol, solutions);
                
                if (solutions.Size == 0)
                {
                    currCrv.GlobalCurveIntersect(boxU, openCurves[0], boxU, dTol*10, solutions);
                }
                if (solutions.Size == 0)
                {
                    currCrv.GlobalCurveIntersect(boxU, openCurves[0], boxU, dTol*100, solutions);
                }
                if (solutions.Size > 0)
                {
                    // Trim the first curve
                    IwSolution firstSol = solutions[0];

                    // Add the intersection point
                    double param = firstSol.m_vStart[0];
                    // The first solution's parameter on the closed curve becomes the new start
                    // point through a split-and-join of the closed curve.
                    IwCurve newCrv = null;
                    currCrv.CreateBySplitAndJoinClosed(param, ref newCrv);
                    trimmedCurves[i] = newCrv as IwBSplineCurve;
                    ++numSolutions;
                }
            }

            // All curves must have been split; a single miss aborts before closedCurves is
            // overwritten.
            if (numSolutions != numberOfCurves)
                return null;

            // Copy the trimmed curves into the original array
            closedCurves.ReSet();
            closedCurves.Append(trimmedCurves);

            // Create a curve connecting mid points of all curves
            IwTArray<IwVector3d> midPoints = new IwTArray<IwVector3d>(numberOfCurves);
            midPoints.SetSize(numberOfCurves);

            for (int i = 0; i < numberOfCurves; i++)
            {
                IwBSplineCurve crv = closedCurves[i];
                IwExtent1d ivl = crv.NaturalInterval;
                // The midpoint of the natural interval is taken after splitting, so it lies
                // halfway round from the rail crossing.
                double param = ivl.Evaluate(0.5);

                // Evaluate the mid point
                IwVector3d bc_pt = new IwVector3d();
                crv.EvaluatePoint(param, ref bc_pt);
                midPoints[i] = bc_pt;
            }

            IwBSplineCurve crossCrv = null;
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Centripetal, 3, 3, midPoints, null, null, true, ref crossCrv);

            return crossCrv;
        }




        /// <summary>
        /// Determines if the curve is bent beyond the specified angle
        /// </summary>
        /// <returns>true if bent more than angleTol</returns>
        private bool IsCurveBent(IwBSplineCurve crv, double angleTol)
        {
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            // Tessellates the curve into a polyline. The turning angle between each pair of
            // consecutive segments is measured, and the largest one is compared with angleTol in
            // degrees.
            crv.Tessellate(crv.NaturalInterval, 0, 5, 3, null, pts);
            IwVector3d startVec = pts[1] - pts[0];
            double maxAngle = 0.0;
            // Each segment is compared with the one before it, not with the first segment, because
            // startVec moves forward every iteration.
            for (int i = 2; i < (pts.Size - 1); i++)
            {
                IwVector3d currVec = pts[i] - pts[i - 1];
                double ang = startVec.AngleBetweenInDegrees(currVec);
                if (ang > maxAngle)
                    maxAngle = ang;
                startVec = currVec;
            }

            if (maxAngle > angleTol)
                return true;

            return false;
        }

        /// <summary>
        /// Get intersection params for the part of first curve that intersects other curves
        /// in crossCurve array
        /// </summary>
        private static IwStatus GetCurveIntersectionParametersFromCrossCurves(IwBSplineCurve railCrv
            , IwTArray<IwBSplineCurve> crossCrvs, double dTol
            , IwTArray<double> crossParameters
            , ref IwExtent1d rNewIvl
            , out IwBSplineCurve rStartEndCurve, out double rStartEndParam)
        {
            // Both out values start at "not found" markers; the same marker is checked later
            // before a curve is reported.
            rStartEndCurve = null;
            rStartEndParam = 1.7976931348623158e+307;
            // The array is cleared on every call. A caller that loops over several rails therefore
            // keeps only the last rail's parameters.
            crossParameters.ReSet();

            int numCrossCurves = crossCrvs.Size;
            // At least two cross curves are required to define a span on the rail.
            if (numCrossCurves <= 1)
                return IwStatus.FAILURE;

            // rNewIvl grows to cover every rail parameter found. The caller uses it to trim the
            // rail so that it runs from its first crossing to its last. Example: crossings at 0.2,
            // 0.5 and 0.8 give [0.2, 0.8].
            rNewIvl.Init();

            // Store multiple solutions
            IwTArray<IwSolutionArray> multiSolutions = new IwTArray<IwSolutionArray>();

            double factor = 10;
            for (int i = 0; i < numCrossCurves; i++)
            {
                IwBSplineCurve crv = crossCrvs[i];

                IwSolutionArray solutions = new IwSolutionArray(4);

                // A distance minimization between the rail and the cross curve stands in for an
                // intersection. The solution value is the distance reached.
                railCrv.GlobalCurveSolve(railCrv.NaturalInterval, crv, crv.NaturalInterval, IwSolverOperationType.Minimize, dTol, null, null, default(IwSolutionRequestedType), solutions);
                if (solutions.Size == 0)
                {
                    // One retry with a tolerance 10 times larger; no solutions after that means
                    // failure.
                    railCrv.GlobalCurveSolve(railCrv.NaturalInterval, crv, crv.NaturalInterval, IwSolverOperationType.Minimize, dTol * factor, null, null, default(IwSolutionRequestedType), solutions);
                    if (solutions.Size == 0)
                        return IwStatus.FAILURE;
                }


                // Even when solutions exist, the best one must come within 10 times dTol, or the
                // curves are treated as not meeting.
                if (solutions[0].m_vStart.m_dSolutionValue > (dTol * factor))
                    return IwStatus.FAILURE;


                multiSolutions.Add(solutions);

                for (int j = 0; j < solutions.Size; j++)
                {
                    IwSolution thisSol = solutions[j];
                    double param = thisSol.m_vStart[0];

                    rNewIvl.AddValue(param);
                }
            }

            // Verify that the intersections don't cross over each other
            int multiSize = multiSolutions.Size;
            IwBSplineCurve curveWithSingleIntersectionPoint = null;
            double finalParam = 1.7976931348623158e+307;
            for (int i = 0; i < multiSize; i++)
            {
                IwSolutionArray sArr = multiSolutions[i];
                // A cross curve that meets the rail twice is accepted only if both hits are the
                // ends of the overall crossing span. That curve and its second parameter are
                // recorded; any other double hit fails.
                if (sArr.Size == 2)
                {
                    // Verify that both intersections are along rNewIvl boundary
                    IwSolution sol = sArr[0];
                    double param1 = sol.m_vStart[0];

                    sol = sArr[1];
                    double param2 = sol.m_vStart[0];

                    if (rNewIvl.IsValueOnBoundary(param1) && rNewIvl.IsValueOnBoundary(param2))
                    {
                        curveWithSingleIntersectionPoint = crossCrvs[i];
                        finalParam = param2;
                    }
                    else
                    {
                        return IwStatus.FAILURE;
                    }
                }

                // Only the first solution's rail parameter is recorded, giving exactly one entry
                // per cross curve, in crossCrvs order.
                crossParameters.Add(sArr[0].m_vStart[0]);
            }

            // The start/end outputs are set only when a double-hit curve was found; the returned
            // curve is a new copy.
            if ((curveWithSingleIntersectionPoint != null) && (finalParam != 1.7976931348623158e+307))
            {
                IwBSplineCurve split = new IwBSplineCurve(curveWithSingleIntersectionPoint);
                rStartEndCurve = split;
                rStartEndParam = finalParam;
            }

            return IwStatus.IW_SUCCESS;
        }



        private static IwStatus GetCurveTrendDerivative(IwBSplineCurve pCrv, int lSampleNum, out IwVector3d resultDeriv)
        {
            // Averages the unit derivative over lSampleNum evenly spaced parameters; the caller
            // only uses the sign of a dot product. Example: an interval of [0, 1] with 10 samples
            // has a step of 1/9.
            resultDeriv = new IwVector3d(0, 0, 0);

            IwExtent1d crvExtent = pCrv.NaturalInterval;
            double dParamBegin = crvExtent.Min;
            // lSampleNum must be at least 2, or this divides by zero; the callers pass 10.
            double dStep = (double)crvExtent.Length / (lSampleNum - 1);

            // Calculate the average first derivative
            for (int i = 0; i < lSampleNum; ++i)
            {
                IwVector3d pDerivt1 = new IwVector3d(), pDerivt2 = new IwVector3d();
                pCrv.Evaluate1st(dParamBegin + i * dStep, true, ref pDerivt1, ref pDerivt2);
                // Near-zero derivatives are added as they are instead of being unitized, which
                // avoids dividing by a vanishing length.
                if (pDerivt2.Length() > 1e-12)
                {
                    pDerivt2.Unitize();
                }

                resultDeriv = resultDeriv + pDerivt2;
            }

            // Dividing by the sample count keeps the result's length at most 1 whenever every
            // sample is a unit vector or zero.
            resultDeriv = resultDeriv / lSampleNum;

            return IwStatus.IW_SUCCESS;
        }



        /// <summary>
        /// Collects each pair of adjacent distinct knots whose multiplicities both equal the
        /// curve's degree. Pairs are added as consecutive values, and the method returns whether
        /// any pair was found. Example: degree 3, knots [0, 1, 2, 3] with multiplicities [4, 3, 3,
        /// 4] gives the pair (1, 2).
        /// </summary>
        private bool IsLineSegParams(IwBSplineCurve crv, IwTArray<double> paramPairs)
        {
            bool found = false;

            paramPairs.ReSet();

            int degree = crv.Degree;
            IwTArray<double> knots = new IwTArray<double>();
            IwTArray<int> mults = new IwTArray<int>();
            crv.GetKnots(knots, mults);

            int numKnots = knots.Size;
            for (int i = 0; i < (numKnots - 1); i++)
            {
                if (mults[i] == degree && mults[i+1] ==  degree)
                {
                    paramPairs.Add(knots[i]);
                    paramPairs.Add(knots[i + 1]);
                    found = true;
                }
            }

            return found;
        }


        public IwBSplineSurface CreateSurfaceSweeper(IwTArray<IwBSplineCurve> closedCurves, IwTArray<IwBSplineCurve> openCurves)
        {
            // The first rail's approximate length, from 20 samples, sets the scale. Every
            // tolerance below is this length divided by 100; for example, a rail of length 50
            // gives 0.5.
            double correctedTol = openCurves[0].ApproximateLength(openCurves[0].NaturalInterval, 20);
            double blendVal = 1.0;
            bool wallNormalOut = true;
            bool surfMakeParam = false;

            #region Determine whether open curves are in the right direction
            if (openCurves.Size > 1)
            {
                // "Fix" the trend of the directions of the rail curves
                IwVector3d deriv0;
                // The first rail is the reference. Any other rail whose averaged direction has a
                // negative dot product with it is reversed, so all rails run the same way.
                GetCurveTrendDerivative(openCurves.FirstElement, 10, out deriv0);

                for (int i = 1; i < openCurves.Size; i++)
                {
                    IwBSplineCurve crv = openCurves[i];

                    // calculate 'deriv' , average first derivative of curve i
                    IwVector3d deriv;
                    GetCurveTrendDerivative(openCurves[i], 10, out deriv);

                    if (deriv0.Dot(deriv) < 0)
                    {
                        crv.ReverseParameterization();
                    }
                }
            }
            #endregion

            // Reparametrize the closed curves so that the solves have a better chance of success
            for(int i =0  ; i < closedCurves.Size ; i++)
                closedCurves[i].ReparametrizeWithArcLength();


            // Reparametrizing the profiles by arc length first gives the distance solves an even
            // parameter spread.
            IwTArray<double> crossParametersOpenCurves = new IwTArray<double>();
            for (int i = 0; i < openCurves.Size; i++)
            {
                double pStartCrvParam = double.MaxValue;

                IwExtent1d resultTrimmedCrvU = new IwExtent1d();

                IwBSplineCurve pStartCrv = openCurves[i];
                IwBSplineCurve pStartEndCrv = null;
                // Each rail must come close enough to every closed curve. Otherwise the user is
                // told and no surface is made.
                if (GetCurveIntersectionParametersFromCrossCurves(pStartCrv, closedCurves, correctedTol / 100
                    , crossParametersOpenCurves,
                    ref resultTrimmedCrvU,
                    out pStartEndCrv, out pStartCrvParam) != IwStatus.IW_SUCCESS)
                {
                    MessageBox.Show("The spline curve does not cross all closed curves");
                    return null;
                }

                // Trims the rail to the span between its outermost crossings, so the sweep starts
                // and ends on profiles.
                pStartCrv.Trim(ref resultTrimmedCrvU);
            }


            // By this point the array holds only the last rail's crossing parameters, one for each
            // closed curve.
            if (crossParametersOpenCurves.Size != closedCurves.Size)
                return null;

            #region Check that rails and strings are not wider apart than extents of their intersections
            IwTArray<double> lineSegKnotSpan = new IwTArray<double>();
            // Knot spans found on the first rail must lie entirely outside the range of crossing
            // parameters. Any overlap rejects the input.
            if (IsLineSegParams(openCurves[0], lineSegKnotSpan))
            {
                IwExtent1d rails = new IwExtent1d();
                rails.Init();
                for (int i = 0; i < crossParametersOpenCurves.Size; ++i)
                {
                    rails.AddValue(crossParametersOpenCurves[i]);
                }

                for (int i = 0; i < lineSegKnotSpan.Size; i += 2)
                {
                    IwExtent1d knotExt = new IwExtent1d();
                    knotExt.Init();
                    knotExt.AddValue(lineSegKnotSpan[i]);
                    knotExt.AddValue(lineSegKnotSpan[i + 1]);
                    if (!rails.AreDisjoint(knotExt))
                    {
                        return null; // Extents overlap; rails are too far apart or just nutty.
                    }
                }
            }

            #endregion

            // Sort the closed curves in the order of their intersections with rail curve
            IwTArray<IwBSplineCurve> reorderedCurves = new IwTArray<IwBSplineCurve>();
            IwTArray<double> params_closedCurves = new IwTArray<double>();
            // Profiles are reordered by ascending crossing parameter on the rail, so that the
            // sweep visits them in order along the rail.
            for (int i = 0; i < closedCurves.Size; i++)
            {
                ModifiedInsertionSort(closedCurves[i], crossParametersOpenCurves[i], ref reorderedCurves, ref params_closedCurves);
            }

            // The caller's closedCurves array is rewritten in the new order, holding the same
            // curve objects.
            closedCurves.ReSet();
            closedCurves.Append(reorderedCurves);



            IwSurfaceSweeper pSurfSweeper = new IwSurfaceSweeper(correctedTol / 100, blendVal, 0.0, 0.0);

            int createSurfaceBlendDegree = 0;
            bool useSwapOrientation = true;
            int surfNoChange = 0;
            int setSurfSyncharization = 0;
            var surfAboutFirst = surfMakeParam;
            IwVector3d normVec = new IwVector3d(0, 1, 0);
            IwTArray<int> openCrvProps = new IwTArray<int>();

            pSurfSweeper.SetRotationalSweep(surfAboutFirst);
            pSurfSweeper.SetBlendDegree(createSurfaceBlendDegree + 1);
            pSurfSweeper.SetNumberRailSteps(3);
            pSurfSweeper.SetUniformScaling(wallNormalOut);
            pSurfSweeper.SetSweepToEndsOfRails(useSwapOrientation);
            pSurfSweeper.SetSurfaceInterpolation(IwSurfaceInterpolationType.Ruled);
            pSurfSweeper.SetSweepToEndsOfRails(false);
            pSurfSweeper.SetReApproxDerivPerservation(surfNoChange);
            pSurfSweeper.SetProfileReApproxCtrlPoints(surfNoChange);
            pSurfSweeper.SetSyncronizeDivisions(setSurfSyncharization);

            IwTArray<IwBSplineCurve> profileCurves = new IwTArray<IwBSplineCurve>();
            profileCurves.Append(closedCurves);

            IwTArray<double> profileBlendStates = new IwTArray<double>();
            profileBlendStates.Add(1);

            IwTArray<double> profileInterpData = new IwTArray<double>();
            profileInterpData.Add(1);

            IwBSplineSurface brepWall = null;

            for (int i = 0; i < openCurves.Size; i++)
                openCrvProps.Add(0);

            IwTArray<int> firstFix = new IwTArray<int>();
            IwTArray<int> secondFix = new IwTArray<int>();
            IwTArray<bool> reverseOpen = new IwTArray<bool>();
            IwTArray<double> openBlendStates = new IwTArray<double>();
            IwTArray<int> openValences = new IwTArray<int>();
            IwTArray<int> evalCurvify = new IwTArray<int>();
            IwTArray<IwSurface> openData = new IwTArray<IwSurface>();

            foreach (IwBSplineCurve pCurveIterator in openCurves)
            {
                firstFix.Add(0);
                secondFix.Add(0);
                reverseOpen.Add(false);
                openBlendStates.Add(0);
                openValences.Add(1);
                evalCurvify.Add(1);
                openData.Add(null);
            }

            bool useEqualDivisions = true;

            // A single rail uses a one-rail sweeper with a blend value of 2.0, cubic-linear
            // interpolation, a single iteration and division synchronization 4. More rails use the
            // n-rail sweeper.
            if (openCurves.Size == 1) // Should be IwSurfaceSweeper
            {
                pSurfSweeper = new IwSurfaceSweeper(correctedTol / 100, 2.0, 0.0, 0.0);
                surfNoChange = 0;

                if (closedCurves.Size > 2)
                {
                    surfNoChange = 2 * closedCurves.FirstElement.NumberControlPoints;
                }

                setSurfSyncharization = 4;
                createSurfaceBlendDegree = 0;

                pSurfSweeper.SetRotationalSweep(surfAboutFirst);
                pSurfSweeper.SetBlendDegree(createSurfaceBlendDegree + 1);
                pSurfSweeper.SetNumberRailSteps(0);
                pSurfSweeper.SetUniformScaling(wallNormalOut);
                pSurfSweeper.SetSweepToEndsOfRails(false);
                pSurfSweeper.SetSurfaceInterpolation(IwSurfaceInterpolationType.CubicLinear);
                pSurfSweeper.SetReApproxDerivPerservation(0);
                pSurfSweeper.SetProfileReApproxCtrlPoints(0);
                pSurfSweeper.SetSyncronizeDivisions(setSurfSyncharization);
                pSurfSweeper.SetDoOneIteration(true);


                // The profile arrays are rebuilt with one entry per sorted closed curve; each
                // blend state and interpolation value is 1.
                profileCurves.ReSet();
                profileBlendStates.ReSet();
                profileInterpData.ReSet();

                foreach (IwBSplineCurve iter in closedCurves)
                {
                    profileCurves.Add(iter);
                    profileBlendStates.Add(1);
                    profileInterpData.Add(1);
                }

                // Create one-parameter rail sweep
                pSurfSweeper.SetUpSweepCurves(openCurves, openCrvProps, normVec, openData, closedCurves, profileBlendStates, profileInterpData);
                pSurfSweeper.CreateRailSweep(ref brepWall, useEqualDivisions);

            }
            else
            {
                IwNRailSweeper nSurfSweeper = new IwNRailSweeper(correctedTol / 100, blendVal);

                // With more than two profiles, control-point re-approximation is set to twice the
                // first profile's control-point count. Example: 12 points gives 24; otherwise it
                // stays 0.
                if (closedCurves.Size > 2)
                {
                    surfNoChange = 2 * closedCurves.FirstElement.NumberControlPoints;
                }

                setSurfSyncharization = 0;
                createSurfaceBlendDegree = 0;

                nSurfSweeper.SetRotationalSweep(surfAboutFirst);
                nSurfSweeper.SetBlendDegree(createSurfaceBlendDegree + 1);
                nSurfSweeper.SetNumberRailSteps(0);
                nSurfSweeper.SetUniformScaling(wallNormalOut);
                nSurfSweeper.SetSweepToEndsOfRails(false);
                nSurfSweeper.SetSurfaceInterpolation(IwSurfaceInterpolationType.CubicLinear);
                nSurfSweeper.SetReApproxDerivPerservation(0);
                nSurfSweeper.SetProfileReApproxCtrlPoints(surfNoChange);
                nSurfSweeper.SetSyncronizeDivisions(setSurfSyncharization);

                profileCurves.ReSet();
                profileBlendStates.ReSet();
                profileInterpData.ReSet();

                foreach (IwBSplineCurve iter in closedCurves)
                {
                    profileCurves.Add(iter);
                    profileBlendStates.Add(1);
                    profileInterpData.Add(1);
                }

                // The per-rail arrays filled above supply one entry per open curve, in the same
                // order as openCurves.
                nSurfSweeper.SetUpNRailSweepCurves(openCurves, openData, 1, normVec, secondFix, openValences, evalCurvify, openBlendStates,
                    firstFix, profileCurves, profileBlendStates, profileInterpData, 2, true);

                nSurfSweeper.CreateRailSweep(ref brepWall, useEqualDivisions);
            }



            // Store UV parameters for each open curve
            IwVector2d uvPars = new IwVector2d();
            IwVector3d pt = new IwVector3d();
            foreach (var openCurve in openCurves)
            {
                // Evaluates at Min plus half the interval's length, which is the rail's
                // parametric midpoint.
                openCurve.EvaluatePoint(openCurve.NaturalInterval.Min + (openCurve.NaturalInterval.Max - openCurve.NaturalInterval.Min) / 2, ref pt);
                // Projects each rail's parametric midpoint onto the swept surface to get its UV on
                // that surface.
                brepWall.DropPoint(pt, ref uvPars);

                // Entries are appended in rail order onto the command's array that the grid-fill
                // object later receives.
                uvParamsOfRails.Add(uvPars);
            }


            return brepWall;
        }


        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if(autoFillGridPmo != null)
            {
                // Reverses the grid-fill object's last mesh edit, then refreshes normals so that
                // shading matches the restored mesh.
                autoFillGridPmo.Undo(SubDExec.ControlMesh);
                SubDExec.ControlMesh.UpdateNormalInformation(null);
            }

            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }
       
    }

    #endregion
}
