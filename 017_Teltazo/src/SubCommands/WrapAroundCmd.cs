/*
 * Builds a swept B-spline surface from the curves handed in through SetParams, then passes it to a
 * wrap-around PMO that edits the executive's control mesh. ExecuteInternal sorts the curves into
 * closed profiles and open rails, and requires at least one rail and two profiles.
 * CreateSurfaceSweeper then prepares the curves in place. It aligns the rail directions,
 * reparametrizes the profiles by arc length, trims each rail to where it meets the profiles,
 * orders the profiles along the rail and runs a single-rail or multi-rail sweeper. The PMO
 * receives the surface, the row and column counts, the view point and vector, and each rail's
 * surface (u,v). UndoInternal asks the same PMO to reverse its edit.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Construction;
namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.wraparoundcmd", 1)]
    public class WrapAroundCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Large sentinel meaning "no value found yet". It seeds shortest-distance searches and the
        /// start/end parameter outputs, and comparing against it tells whether a value was ever
        /// set.
        /// </summary>
        private const double BigValue = 1.7976931348623158e+307;

        [PersistedField(1)]
        public double pixelSize;

        [PersistedField(2)]
        IwWrapAroundPMO autoFillGridPmo;

        [PersistedField(3)]
        public IwVector3d viewPoint;

        [PersistedField(4)]
        public IwVector3d viewVector;

        /// <summary>
        /// Input curves set by SetParams. Closed ones become cross-section profiles and open ones
        /// become rails. The sweep code reverses, reparametrizes and trims these same curve objects
        /// in place.
        /// </summary>
        [PersistedField(5)]
        public IwTArray<IwBSplineCurve> allCurves;

        /// <summary>
        /// One surface (u,v) per rail, measured at the rail's parameter midpoint. It is refilled
        /// after each successful sweep and handed to the PMO as the same array instance.
        /// </summary>
        [PersistedField(6)]
        public IwTArray<IwVector2d> uvParamsOfRails;

        /// <summary>
        /// True only when ExecuteInternal produced a sweep surface and ran the PMO.
        /// </summary>
        [PersistedField(7)]
        public bool surfaceCreated;

        [PersistedField(8)]
        public int numRow;

        [PersistedField(9)]
        public int numCol;

        [Param(Title = "CreateSolids", Default = true)]
        [DialogDefaultable]
        public bool CreateSolids
        {
            get { return GetValue<bool>(nameof(CreateSolids)); }
            set { SetValue(nameof(CreateSolids), value, true); }
        }

        [Param(Title = "Number of Rows", Default = 6)]
        [DialogDefaultable]
        public int NumRows
        {
            get { return GetValue<int>(nameof(NumRows)); }
            set
            {
                // Row count is clamped to at least 1, so setting 0 or -4 stores 1.
                if (value < 1)
                {
                    value = 1;
                }
                SetValue(nameof(NumRows), value, true);
            }
        }

        [Param(Title = "Number Cols", Default = 8)]
        [DialogDefaultable]
        public int NumCols
        {
            get { return GetValue<int>(nameof(NumCols)); }
            set
            {
                // Column count is clamped to at least 3, so setting 2 stores 3.
                if (value < 3)
                {
                    value = 3;
                }
                SetValue(nameof(NumCols), value, true);
            }
        }

        /// <summary>
        /// Gets the type name of the command.
        /// </summary>
        /// <returns>The command's type of name.</returns>
        public override string GetTypeName()
        {
            return "Wrap Around";
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_WrapRound_32.png");
        }

        /// <summary>
        /// Initializes a new instance of the command.
        /// </summary>
        /// <param name="executive">The executive.</param>
        public WrapAroundCmd(SubDExecutive executive)
            : base(executive)
        {
            // Empty arrays are created here so that Dispose and ExecuteInternal can run even if
            // SetParams is never called. In that case ExecuteInternal finds no rail and returns
            // early.
            this.numRow = 10;
            this.numCol = 10;
            autoFillGridPmo = new IwWrapAroundPMO();
            allCurves = new IwTArray<IwBSplineCurve>();
            uvParamsOfRails = new IwTArray<IwVector2d>();
        }

        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected override void Dispose(bool disposing)
        {
            // Makes a second Dispose call do nothing.
            if (IsDisposed) { return; }
            if (disposing)
            {
                if (autoFillGridPmo != null)
                {
                    autoFillGridPmo.Dispose();
                }

                if (allCurves != null)
                {
                    // The curve objects held by the array are released as well as the array,
                    // including curves supplied through SetParams.
                    allCurves.DisposeContents();
                    allCurves.Dispose();
                }

                if (uvParamsOfRails != null)
                {
                    uvParamsOfRails.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stores the given references as they are; the arrays and curves are not copied, so later
        /// in-place edits by the sweep are visible to the caller.
        /// </summary>
        public void SetParams(IwTArray<IwBSplineCurve> curves, IwVector3d viewPt, IwVector3d viewVec)
        {
            allCurves = curves;
            viewPoint = viewPt;
            viewVector = viewVec;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwBSplineCurve> closedCurves = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> openedCurves = new IwTArray<IwBSplineCurve>();
            IwBSplineCurve firstCurveCons = null;
            // Without an executive the command returns null instead of a result object.
            if (SubDExec == null)
            {
                return null;
            }

            // Closed curves become profiles and open curves become rails. firstCurveCons ends as
            // the last open curve seen; only whether it is null is checked, meaning "no rail at
            // all".
            foreach (IwBSplineCurve curve in this.allCurves)
            {
                if (curve.IsClosed())
                {
                    closedCurves.Add(curve);
                }
                else
                {
                    openedCurves.Add(curve);
                    firstCurveCons = curve;
                }
            }

            // These same flags are returned on every non-null path, whether or not a surface was
            // built.
            var operationTypes = GeomOperationTypes.Geometry | GeomOperationTypes.None;
            // A sweep needs at least one rail and two profiles. Otherwise the mesh is left
            // untouched and surfaceCreated is false.
            if (firstCurveCons == null)
            {
                surfaceCreated = false;
                return new GeomCommandExecutionResult(operationTypes);
            }

            if (closedCurves.Size < 2)
            {
                surfaceCreated = false;
                return new GeomCommandExecutionResult(operationTypes);
            }

            // Null here covers every failure inside CreateSurfaceSweeper: a rail missing a
            // profile, mismatched parameter counts, overlap with a knot span, or a failed sweep.
            var sweepsurface = CreateSurfaceSweeper(closedCurves, openedCurves);
            if (sweepsurface == null)
            {
                surfaceCreated = false;
                IwAssert.Fails();
                return new GeomCommandExecutionResult(operationTypes);
            }

            surfaceCreated = true;
            // All PMO inputs must be assigned before ExecuteCommand, which works on the control
            // mesh with them. uvParamsOfRails was just refilled by the sweep above.
            autoFillGridPmo.uvParamsOfRails = uvParamsOfRails;
            autoFillGridPmo.numberCols = NumCols;
            autoFillGridPmo.numberRows = NumRows;
            autoFillGridPmo.viewPoint = viewPoint;
            autoFillGridPmo.viewVector = viewVector;
            autoFillGridPmo.subd = SubDExec;
            autoFillGridPmo.pSweep = sweepsurface;
            autoFillGridPmo.createSolids = CreateSolids;
            autoFillGridPmo.ExecuteCommand(SubDExec.ControlMesh);
            // After the PMO's edit, the control mesh's ID mappers are asked to generate unique
            // IDs.
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

            return new GeomCommandExecutionResult(operationTypes);
        }

        /// <summary>
        /// Inserts before the first stored parameter that is strictly greater, and appends
        /// otherwise, keeping both arrays in step. Equal parameters therefore keep their arrival
        /// order. For example, with parameters [0.2, 0.7], inserting 0.5 goes to index 1, giving
        /// [0.2, 0.5, 0.7], and inserting 0.9 is appended.
        /// </summary>
        private void ModifiedInsertionSort(IwBSplineCurve curveToInsert, double param, ref IwTArray<IwBSplineCurve> curves, ref IwTArray<double> parameters)
        {
            bool insertedIn = false;

            for (int i = 0; i < parameters.Size; i++)
            {
                if (param < parameters[i])
                {
                    curves.InsertAt(i, curveToInsert);
                    parameters.InsertAt(i, param);
                    insertedIn = true;
                    break;
                }
            }

            if (insertedIn == false)
            {
                parameters.Add(param);
                curves.Add(curveToInsert);
            }
        }


        /// <summary>
        /// Samples the curve at parameters stepping by 0.01 from 0 and finds the sample nearest
        /// ptToStartFrom. It rotates the samples to start there, repeats the start point to close
        /// the loop, optionally reverses them and fits a cubic approximating curve with uniform
        /// parameterization. The samples are taken over parameters [0,1), not the curve's own
        /// interval.
        /// </summary>
        private IwBSplineCurve CreateReparametrizedClosedCurve(IwBSplineCurve curve, IwVector3d ptToStartFrom, bool reverseParams = false)
        {
            IwBSplineCurve newCurve = new IwBSplineCurve();
            int divisions = 100;
            double delta = 1.0 / divisions;
            double position = 0.0;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();

            while (position < 1.0)
            {
                IwVector3d pt = new IwVector3d();
                curve.EvaluatePoint(position, out pt);
                points.Add(pt);

                position += delta;
            }

            double shortestDistance = BigValue;
            int index = 0;

            // Only the first 100 samples (indices 0..99) are searched and reused below.
            for (int i = 0; i < divisions; ++i)
            {
                IwVector3d point = points[i];
                double dist = point.DistanceBetween(ptToStartFrom);

                if (dist < shortestDistance)
                {
                    shortestDistance = dist;
                    index = i;
                }
            }

            IwTArray<IwVector3d> newpoints = new IwTArray<IwVector3d>();
            for (int i = index; i < divisions + index; i++)
            {
                int mod = i % divisions;
                newpoints.Add(points[mod]);
            }
            newpoints.Add(points[index]); // add closed point.

            if (reverseParams)
            {
                newpoints.ReverseArray();
            }

            IwBSplineCurve.CreateApproximatingCurve(newpoints.Size, IwCurveParameterizationType.Uniform, 3, 3,
                newpoints, null, null, null, out newCurve);

            return newCurve;
        }

        /// <summary>
        /// Makes a second rail on the far side of the profiles. Each closed curve is re-seamed
        /// where it crosses the first open curve, and a curve is then interpolated through each
        /// re-seamed profile's parameter midpoint. Returns null if there are no closed or open
        /// curves, or if any closed curve does not cross the rail.
        /// </summary>
        private IwBSplineCurve AddRailToOtherSide(IwTArray<IwBSplineCurve> closedCurves, IwTArray<IwBSplineCurve> openCurves, double tolerance)
        {
            if (closedCurves.Size == 0 || openCurves.Size == 0)
            {
                return null;
            }

            var firstCrv = openCurves.FirstElement;
            var railInterval = openCurves[0].NaturalInterval;
            int numClosed = closedCurves.Size;

            IwTArray<IwBSplineCurve> trimmedCurves = new IwTArray<IwBSplineCurve>(numClosed);
            trimmedCurves.SetSize(numClosed);
            int numTrimmed = 0;
            var solArray = new IwSolutionArray(4);
            for (int ci = 0; ci < numClosed; ++ci)
            {
                IwBSplineCurve closedCrv = closedCurves[ci];
                // The intersection is retried at 10 times and then 100 times the tolerance before
                // the curve counts as not crossing; for tolerance 0.01 the tries are 0.01, 0.1 and
                // 1.0.
                closedCrv.GlobalCurveIntersect(railInterval, openCurves[0], railInterval, tolerance, solArray);

                if (solArray.Size == 0)
                {
                    closedCrv.GlobalCurveIntersect(railInterval, openCurves[0], railInterval, tolerance * 10.0, solArray);
                }

                if (solArray.Size == 0)
                {
                    closedCrv.GlobalCurveIntersect(railInterval, openCurves[0], railInterval, tolerance * 100.0, solArray);
                }

                if (solArray.Size > 0)
                {
                    var sol = solArray[0];
                    double split = sol.StartValues[0];

                    IwCurve splitRes = null;
                    // Splits and rejoins the closed curve at the crossing parameter, so the new
                    // curve starts and ends on the rail.
                    closedCrv.CreateBySplitAndJoinClosed(split, out splitRes);

                    trimmedCurves[ci] = splitRes as IwBSplineCurve;
                    numTrimmed++;

                }
            }

            // Every closed curve must have been re-seamed. A single miss returns null before
            // closedCurves is touched.
            if (numTrimmed != numClosed)
            {
                return null;
            }

            // The caller's closedCurves now holds the re-seamed curves in the original order.
            closedCurves.ReSet();
            closedCurves.Append(trimmedCurves);

            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>(numClosed);
            points.SetSize(numClosed);
            for (int i = 0; i < numClosed; ++i)
            {
                var closedCurve = closedCurves[i];
                var curveInterval = closedCurve.NaturalInterval;
                // With each curve's seam on the rail, the parameter halfway point lies away from
                // the rail in parameter terms. These points become the control data for the
                // returned rail.
                double midParam = curveInterval.Evaluate(0.5);
                IwVector3d midMatPt = new IwVector3d();
                closedCurve.EvaluatePoint(midParam, out midMatPt);
                points[i] = midMatPt;
            }

            IwBSplineCurve railOtherCurve = null;
            // A closed-flag interpolation through one point per profile, with chord-length
            // parameters and degree 3.
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, points,
                null, null, true, out railOtherCurve);
            return railOtherCurve;
        }

        /// <summary>
        /// Tessellates the curve and measures the turn in degrees between each pair of consecutive
        /// segment directions. Returns true when the largest turn exceeds angleTol. The
        /// tessellation must yield at least two points.
        /// </summary>
        private bool IsCurveBent(IwBSplineCurve crv, double angleTol)
        {
            IwVector3d chord;
            IwVector3d pt;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            crv.Tessellate(crv.NaturalInterval, 0, 5.0, 3, null, points);

            chord = points[1] - points[0];
            double maxAngle = 0;

            for (int i = 2; i < points.Size - 1; ++i)
            {
                pt = points[i] - points[i - 1];
                double a = chord.AngleBetweenInDegrees(pt);

                if (a > maxAngle)
                {
                    maxAngle = a;
                }

                chord = pt;
            }

            if (maxAngle > angleTol)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each cross curve, finds the closest approach between the rail and that curve,
        /// retrying once at 10 times the tolerance. It fails if none is found or the minimized
        /// value exceeds 10 times the tolerance; with tolerance 0.05 the limit is 0.5. rNewIvl
        /// grows to span every rail parameter found. crossParameters receives the first rail
        /// parameter per cross curve, in crossCrvs order. Fewer than two cross curves is an error.
        /// </summary>
        private static IwStatus GetCurveIntersectionParametersFromCrossCurves(IwBSplineCurve railCrv, IwTArray<IwBSplineCurve> crossCrvs, double tolerance, IwTArray<double> crossParameters, ref IwExtent1d rNewIvl, out IwBSplineCurve rStartEndCurve, out double rStartEndParam)
        {
            rStartEndCurve = null;
            rStartEndParam = BigValue;

            crossParameters.ReSet();
            int NCrv = crossCrvs.Size;
            if (NCrv <= 1)
            {
                return IwStatus.Error;
            }

            rNewIvl.Init();
            IwTArray<IwSolutionArray> solArray = new IwTArray<IwSolutionArray>();

            double factor = 10;
            {
                for (int i = 0; i < NCrv; ++i)
                {
                    IwBSplineCurve crv = crossCrvs[i];
                    IwSolutionArray sol = new IwSolutionArray(4);
                    railCrv.GlobalCurveSolve(
                        railCrv.NaturalInterval,
                        crv,
                        crv.NaturalInterval,
                        IwSolverOperationType.Minimize,
                        tolerance,
                        default(System.Nullable<double>),
                        null,
                        IwSolutionRequestedType.Single,
                        sol);

                    if (sol.Size == 0)
                    {
                        railCrv.GlobalCurveSolve(
                        railCrv.NaturalInterval,
                        crv,
                        crv.NaturalInterval,
                        IwSolverOperationType.Minimize,
                        tolerance * factor,
                        default(System.Nullable<double>),
                        null,
                        IwSolutionRequestedType.Single,
                        sol);
                        if (sol.Size == 0)
                        {
                            return IwStatus.Error;
                        }
                    }

                    IwSolution iS = sol[0];

                    if (iS.StartValues.SolutionValue > (tolerance * factor))
                    {
                        return IwStatus.Error;
                    }

                    solArray.Add(sol);

                    for (int j = 0; j < sol.Size; ++j)
                    {
                        iS = sol[j];
                        double param = iS.StartValues[0];

                        rNewIvl.AddValue(param);
                    }
                }

                int numValues = solArray.Size;

                IwBSplineCurve startEnd = null;
                double startEndParam = BigValue;

                for (int i = 0; i < numValues; ++i)
                {
                    var paramValues = solArray[i];


                    // A cross curve met twice must be met at both ends of the spanned interval. It
                    // is then reported, as a copy, as the start/end curve with its second
                    // parameter. Two hits anywhere else are an error.
                    if (paramValues.Size == 2)
                    {
                        IwSolution iS = paramValues[0];
                        double param1 = iS.StartValues[0];
                        iS = paramValues[1];
                        double param2 = iS.StartValues[0];

                        if (rNewIvl.IsValueOnBoundary(param1) && rNewIvl.IsValueOnBoundary(param2))
                        {
                            startEnd = crossCrvs[i];
                            startEndParam = param2;
                        }
                        else
                        {
                            return IwStatus.Error;
                        }
                    }

                    IwSolution iS2 = paramValues[0];
                    crossParameters.Add(iS2.StartValues[0]);

                }

                if (startEnd != null && startEndParam != BigValue)
                {
                    IwBSplineCurve copyCrv = new IwBSplineCurve(startEnd);
                    rStartEndCurve = copyCrv;
                    rStartEndParam = startEndParam;
                }
            }

            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Averages unit first derivatives at lSampleNum evenly spaced parameters across the
        /// natural interval. With 10 samples the step is interval length / 9, so samples fall at
        /// Min, Min+L/9, and so on up to Max. Near-zero derivatives are added without unitizing.
        /// lSampleNum must be at least 2. The status is always success.
        /// </summary>
        private static IwStatus GetCurveTrendDerivative(IwBSplineCurve pCrv, int lSampleNum, out IwVector3d resultDeriv)
        {
            resultDeriv = new IwVector3d(0.0, 0.0, 0.0);

            IwExtent1d ivl = pCrv.NaturalInterval;
            double dStartpoint = ivl.Min;
            double dIvlDelt = (ivl.Length) / (lSampleNum - 1);

            for (int i = 0; i < lSampleNum; ++i)
            {
                IwVector3d pt = new IwVector3d(), deriv = new IwVector3d();
                pCrv.Evaluate1st(dStartpoint + i * dIvlDelt,
                    true, out pt, out deriv);
                if (deriv.Length() > 1e-12)
                {
                    deriv.Unitize();
                }
                resultDeriv = resultDeriv + deriv;
            }

            resultDeriv = resultDeriv / lSampleNum;
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Reads the knots and their multiplicities, and records each pair of adjacent knots whose
        /// multiplicities both equal the degree. They are appended as consecutive start/end values.
        /// Returns true if any pair was found, and clears paramPairs first.
        /// </summary>
        private bool IsLineSegParams(IwBSplineCurve crv, IwTArray<double> paramPairs)
        {
            bool result = false;
            paramPairs.ReSet();
            int degree = crv.Degree;
            IwTArray<double> knots = new IwTArray<double>();
            IwTArray<int> mults = new IwTArray<int>();
            crv.GetKnots(knots, mults);
            int size = knots.Size;

            for (int i = 0; i < size - 1; ++i)
            {
                if (mults[i] == degree && mults[i + 1] == degree)
                {
                    paramPairs.Add(knots[i]);
                    paramPairs.Add(knots[i + 1]);
                    result = true;
                }
            }

            return result;
        }


        public IwBSplineSurface CreateSurfaceSweeper(IwTArray<IwBSplineCurve> closedCurves, IwTArray<IwBSplineCurve> openCurves)
        {
            const double divisions = 20.0;
            // The working tolerance scales with the first rail: tolerance is its approximate
            // length from 20 divisions, and tolerance/100 is used below. A 250-unit rail gives
            // 2.5.
            double tolerance = openCurves[0].ApproximateLength(openCurves[0].NaturalInterval, (int)divisions);
            const double railscalevalue = 1.0;
            const bool useRailCurves = true;
            const bool useSweepToEndOfRails = false;
            /* Should we incorrect order, this will fix it */
            if (openCurves.Size > 1)
            {
                IwVector3d deriv1;
                // Each later rail whose average direction has a negative dot product with the
                // first rail's is reversed in place. All rails then run the same way.
                GetCurveTrendDerivative(openCurves.FirstElement, 10, out deriv1);
                for (int i = 1; i < openCurves.Size; i++)
                {
                    IwBSplineCurve crv = openCurves[i];
                    IwVector3d deriv2;
                    GetCurveTrendDerivative(openCurves[i], 10, out deriv2);
                    if (deriv1.Dot(deriv2) < 0)
                    {
                        crv.ReverseParameterization();
                    }
                }
            }
            // Profiles are reparametrized by arc length in place before any crossing parameters
            // are measured.
            for (int i = 0; i < closedCurves.Size; i++)
            {
                closedCurves[i].ReparametrizeWithArcLength();
            }
            IwTArray<double> crossParameters = new IwTArray<double>();
            for (int i = 0; i < openCurves.Size; i++)
            {
                IwBSplineCurve railCrv = openCurves[i];
                IwBSplineCurve startCrv = null;
                double startEndParam = BigValue;
                IwExtent1d newIvl = new IwExtent1d();

                // crossParameters is reset inside each call, so after this loop it holds the
                // crossing parameters along the last rail processed.
                bool rc = GetCurveIntersectionParametersFromCrossCurves(railCrv, closedCurves, tolerance / 100.0, crossParameters, ref newIvl, out startCrv, out startEndParam) == IwStatus.IW_SUCCESS;
                if (rc == false)
                {
                    GlobalCore.UICallback.DisplayError("The spline curve does not cross all closed curves");
                    return null;
                }

                // Cuts the rail down to the interval spanning all its closest-approach parameters,
                // so it runs from the first profile to the last.
                railCrv.Trim(ref newIvl);
            }
            // A successful call adds exactly one parameter per profile; any other count aborts
            // with null.
            if (crossParameters.Size != closedCurves.Size)
            {
                return null;
            }

            IwTArray<double> linesegparams = new IwTArray<double>();
            // If the first rail has such knot spans, the range covered by the crossing parameters
            // must not overlap any of them. With crossings spanning 0.1..0.8, a span [0.5,0.6]
            // returns null and a span [0.85,1.0] does not.
            if (IsLineSegParams(openCurves[0], linesegparams))
            {
                IwExtent1d firstExtent = new IwExtent1d();
                firstExtent.Init();
                for (int i = 0; i < crossParameters.Size; ++i)
                {
                    firstExtent.AddValue(crossParameters[i]);
                }
                for (int i = 0; i < linesegparams.Size; i += 2)
                {
                    IwExtent1d secondExtent = new IwExtent1d();
                    secondExtent.Init();
                    secondExtent.AddValue(linesegparams[i]);
                    secondExtent.AddValue(linesegparams[i + 1]);

                    if (firstExtent.AreDisjoint(secondExtent) == false)
                    {
                        return null;
                    }
                }
            }

            // Orders profiles by where they cross the rail. With crossing parameters c0=0.7,
            // c1=0.1 and c2=0.4, closedCurves becomes [c1, c2, c0].
            IwTArray<IwBSplineCurve> openclone = new IwTArray<IwBSplineCurve>();

            IwTArray<double> clonedClosedCrossParam = new IwTArray<double>();
            for (int i = 0; i < closedCurves.Size; i++)
            {
                ModifiedInsertionSort(closedCurves[i], crossParameters[i], ref openclone, ref clonedClosedCrossParam);
            }

            closedCurves.ReSet();
            closedCurves.Append(openclone);

            IwSurfaceSweeper sweeper = new IwSurfaceSweeper(tolerance / 100.0, railscalevalue, 0, 0.0);
            int blendDegree = 0;
            int grouping = 0;
            bool swept2ends = true;
            int numProfileReapprox = 0;
            IwVector3d axisOfRotation = new IwVector3d(0, 1, 0);
            IwTArray<IwRailRotationType> uniformrot = new IwTArray<IwRailRotationType>();
            bool RotationalSweep = false;

            sweeper.SetRotationalSweep(RotationalSweep);
            sweeper.SetBlendDegree(blendDegree + 1);
            sweeper.SetNumberRailSteps(3);
            sweeper.SetUniformScaling(useRailCurves);
            sweeper.SetSweepToEndsOfRails(swept2ends);
            sweeper.SetSurfaceInterpolation(IwSurfaceInterpolationType.Addaptive);
            sweeper.SetSweepToEndsOfRails(useSweepToEndOfRails);
            sweeper.SetReApproxDerivPerservation(0);
            sweeper.SetProfileReApproxCtrlPoints(numProfileReapprox);
            sweeper.SetSyncronizeDivisions(grouping);

            IwTArray<IwBSplineCurve> crossCurves = new IwTArray<IwBSplineCurve>();
            crossCurves.Append(closedCurves);
            IwTArray<double> crvScales = new IwTArray<double>();
            crvScales.Add(1.0);
            IwTArray<double> crvStrecth = new IwTArray<double>();
            crvStrecth.Add(1.0);
            IwBSplineSurface surf = null;

            // One WithCurve rotation entry per rail, used by the single-rail setup.
            for (int i = 0; i < openCurves.Size; ++i)
            {
                uniformrot.Add(IwRailRotationType.WithCurve);
            }

            IwTArray<int> outputTags = new IwTArray<int>();
            IwTArray<IwRailMorphingType> railmorphtypes = new IwTArray<IwRailMorphingType>();
            IwTArray<bool> stretch = new IwTArray<bool>();
            IwTArray<double> bulgestretch = new IwTArray<double>();
            IwTArray<int> projectionDirections = new IwTArray<int>();
            IwTArray<int> railblenddegree = new IwTArray<int>();
            IwTArray<IwSurface> slidingSurfaces = new IwTArray<IwSurface>();
            // Per-rail parallel arrays; entry i belongs to openCurves[i] and supplies the
            // multi-rail sweeper's per-rail settings.
            foreach (IwBSplineCurve iter in openCurves)
            {
                outputTags.Add(0);
                railmorphtypes.Add(IwRailMorphingType.TangentPlane);
                stretch.Add(false);
                bulgestretch.Add(0);
                projectionDirections.Add(1);
                railblenddegree.Add(1);
                slidingSurfaces.Add(null);
            }
            bool makecrossprofiles = true;

            // A single rail uses a fresh IwSurfaceSweeper with scale argument 2.0, grouping 4 and
            // one iteration. Two or more rails use IwNRailSweeper.
            if (openCurves.Size == 1)
            {
                sweeper = new IwSurfaceSweeper(tolerance / 100.0, 2.0, 0, 0.0);
                numProfileReapprox = 0;

                if (closedCurves.Size > 2)
                {
                    numProfileReapprox = 2 * closedCurves.FirstElement.NumberControlPoints;
                }
                grouping = 4;
                blendDegree = 0;
                sweeper.SetRotationalSweep(RotationalSweep);
                sweeper.SetBlendDegree(blendDegree + 1);
                sweeper.SetNumberRailSteps(0);
                sweeper.SetUniformScaling(useRailCurves);
                sweeper.SetSweepToEndsOfRails(false);
                sweeper.SetSurfaceInterpolation(IwSurfaceInterpolationType.UniformAddaptive);
                sweeper.SetReApproxDerivPerservation(0);
                sweeper.SetProfileReApproxCtrlPoints(0);
                sweeper.SetSyncronizeDivisions(grouping);
                sweeper.SetDoOneIteration(true);
                crossCurves.ReSet();
                crvScales.ReSet();
                crvStrecth.ReSet();
                // The scale and stretch arrays get one 1.0 per profile so they match crossCurves
                // index for index.
                foreach (IwBSplineCurve iter in closedCurves)
                {
                    crossCurves.Add(iter);
                    crvScales.Add(1.0);
                    crvStrecth.Add(1.0);
                }

                sweeper.SetUpSweepCurves(openCurves, uniformrot, axisOfRotation, slidingSurfaces, closedCurves, crvScales, crvStrecth);
                sweeper.CreateRailSweep(ref surf, makecrossprofiles);
            }
            else
            {
                IwNRailSweeper sweeper1 = new IwNRailSweeper(tolerance / 100.0, railscalevalue);
                numProfileReapprox = 0;

                // With more than two profiles, the reapproximation count is twice the first
                // profile's control-point count, so 12 control points give 24. With exactly two
                // profiles it stays 0.
                if (closedCurves.Size > 2)
                {
                    numProfileReapprox = 2 * closedCurves.FirstElement.NumberControlPoints;
                }
                grouping = 0;
                blendDegree = 0;
                sweeper1.SetRotationalSweep(RotationalSweep);
                sweeper1.SetBlendDegree(blendDegree + 1);
                sweeper1.SetNumberRailSteps(0);
                sweeper1.SetUniformScaling(useRailCurves);
                sweeper1.SetSweepToEndsOfRails(false);
                sweeper1.SetSurfaceInterpolation(IwSurfaceInterpolationType.UniformAddaptive);
                sweeper1.SetReApproxDerivPerservation(0);
                sweeper1.SetProfileReApproxCtrlPoints(numProfileReapprox);
                sweeper1.SetSyncronizeDivisions(grouping);
                crossCurves.ReSet();
                crvScales.ReSet();
                crvStrecth.ReSet();
                foreach (IwBSplineCurve iter in closedCurves)
                {
                    crossCurves.Add(iter);
                    crvScales.Add(1.0);
                    crvStrecth.Add(1.0);
                }

                sweeper1.SetUpNRailSweepCurves(openCurves, slidingSurfaces, IwRailRotationType.NoRotation, axisOfRotation, railmorphtypes, projectionDirections, railblenddegree, bulgestretch, outputTags, crossCurves, crvScales, crvStrecth, 2, true);
                sweeper1.CreateRailSweep(ref surf, makecrossprofiles);
            }

            // A failed sweep leaving surf null returns null. Values from any earlier run are
            // cleared first.
            if (surf == null)
            {
                return null;
            }
            uvParamsOfRails.ReSet();
            // Each rail's parameter midpoint, on the trimmed rail, is projected onto the surface
            // with DropPoint to get its (u,v). Entries follow openCurves order.
            foreach (var sweeptofit in openCurves)
            {
                IwVector3d pt = new IwVector3d();
                sweeptofit.EvaluatePoint((sweeptofit.NaturalInterval.Max + sweeptofit.NaturalInterval.Min) / 2.0, out pt);
                IwVector2d param = new IwVector2d();
                surf.DropPoint(pt, out param);
                uvParamsOfRails.Add(param);
            }

            return surf;
        }

        /// <summary>
        /// Undos the internals process of the PM command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (this.autoFillGridPmo != null)
            {
                this.autoFillGridPmo.Undo(SubDExec.ControlMesh);
                SubDExec.ControlMesh.UpdateNormalInformation();
            }

            return GeomOperationTypes.Geometry | GeomOperationTypes.None;
        }
    }
}
