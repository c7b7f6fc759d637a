using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using System;
using static Teltazo.SolidsSharp.Core.IwMath;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.facegridcmd", 1)]
public class FaceGridCmd : InteractiveSubDCommand
{
    /// <summary>
    /// This is a flag to determine whether the command is being deleted, i.e., control points are obtained from
    /// deleted curves.
    /// </summary>
    [PersistedField(1)] // Should not persist.
    public bool m_onDelete = false;
    /// <summary>
    /// Creates a FaceGrid as in Alias.
    /// </summary>
    [PersistedField(2)]
    // For undo and redo
    private IwFaceGridPMO? faceGridPMO = null;

    [PersistedField(3)]
    private IwVector3d m_rayVector;

    /// <summary>
    /// The refined curve this command added to newCurves, so a later execution reuses it.
    /// </summary>
    [NonSerialized]
    private IwBSplineCurve? m_refinedCurve = null;

    /// <summary>
    /// Vector direction to use for subtraction part of Face Grid.
    /// </summary>
    public IwVector3d rayVector { get { return m_rayVector; } set { m_rayVector = value; } }

    /// <summary>
    /// This is the list of curves that existed prior to creating the new curves.
    /// </summary>
    [field: PersistedField(4)] // Should not persist.
    public IwTArray<IwBSplineCurve> oldCurves { get; set; }
    /// <summary>
    /// This is the list of newly created curves that lie on the surface.
    /// </summary>
    [field: PersistedField(5)] // Should not persist.
    public IwTArray<IwBSplineCurve> newCurves { get; set; }

    [Param(Title = "Create Faces", Default = false)]
    [DialogDefaultable]
    public bool CreateFaces
    {
        get => GetValue<bool>(nameof(CreateFaces));
        set => SetValue(nameof(CreateFaces), value);
    }

    public override string GetTypeName() => "Face Grid";

    public override Uri GetURI()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_FaceGrid_32.png");
    }

    public FaceGridCmd(SubDExecutive executive)
        : base(executive)
    {
        faceGridPMO = new IwFaceGridPMO();

        oldCurves = new IwTArray<IwBSplineCurve>();
        newCurves = new IwTArray<IwBSplineCurve>();
    }

    protected override void Dispose(bool disposing)
    {
        if (!base.IsDisposed)
        {
            if (disposing)
            {
                // The curve arrays own their curves, so their contents are disposed as well as the
                // arrays themselves.
                if (faceGridPMO != null)
                {
                    faceGridPMO.Dispose();
                }

                if (oldCurves != null)
                {
                    oldCurves.DisposeContents<IwBSplineCurve>();
                    oldCurves.Dispose();
                }

                if (newCurves != null)
                {
                    newCurves.DisposeContents<IwBSplineCurve>();
                    newCurves.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// This method contains the FaceGrid operation.
    /// 
    /// 1) Create finer CurvesOnSurface from the "lead-lined curves".
    /// 2) Create TransientPoints for all the points in the new CurvesOnSurface.
    ///    a) Create new lists TransientPointList and CurveSegmentLists
    /// 3) Using the rules determine which CurvesOnSurface are to be marked as "isDone" otherwise curve segments will be visited
    /// 4) Create PolyVertices and new CurveSegments and PolyFaces based on the rules in FaceGridUI.pdf
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        IwTArray<IwTransientPoint> allTransientPoints = new IwTArray<IwTransientPoint>();
        IwTArray<IwCurveSegment> curveSegs = new IwTArray<IwCurveSegment>();
        // The purpose of the next block of code is to get the minimum 
        // distance between the control points of all the curves. This will determine
        // the tolerance for the new curves which will make up the polyhedral model.
        double avgDist = 0.0;
        int size = oldCurves.Size;
        foreach (var cp in oldCurves)
        {
            double length = cp.ApproximateLength(cp.NaturalInterval, 20);
            avgDist += length;
        }
        // If oldCurves is empty, size is zero and the division leaves avgDist as NaN, so the
        // refinement tolerance and iteration cap become NaN too.
        avgDist /= size;

        // Don't use the full average distance between points, it can leave some intersections unfound if you do.
        avgDist /= 20.0;
        // New edition. Create a new BSplineCurve on the surface: only one per original curve.
        if (!m_onDelete && (m_refinedCurve == null || !newCurves.DoesContainElement(m_refinedCurve)))
        {
            CreateNewBSplineCurveOnSurface(avgDist, newCurves);
            m_refinedCurve = newCurves.LastElement;
        }

        int newSize = newCurves.Size;
        

        // This for loop orders the new curves' points by the ratio parameter along
        // the length of the curve.
        for (int i = 0; i < newSize; i++)
        {
            IwTArray<double> intersectionParams = new IwTArray<double>();
            IwBSplineCurve currentCurve = newCurves[i];
            // If newSize is 1, the inner loop never sets this value, and the 0.05 default becomes
            // the point merge distance.
            double distForCurves = 0.05;
            int j = 0;
            for (j = 0; j < newSize; j++)
            {
                if (i != j)
                {
                    var overlapFind = newCurves[j];   

                    IwExtent1d fullInterval = new IwExtent1d(0.0, 1.0);
                    double startDist = currentCurve.ApproximateLength(currentCurve.NaturalInterval, 20);
                    double overlapCurveLength = overlapFind.ApproximateLength(overlapFind.NaturalInterval,20);
                    // The tolerance is 1% of the combined lengths. For example, curves of 30 and
                    // 70 give a tolerance of 1.0.
                    distForCurves = (startDist + overlapCurveLength) / 100.0;

                    IwSolutionArray intPnts=new IwSolutionArray(4);
                    currentCurve.GlobalCurveIntersect(fullInterval, overlapFind, fullInterval, distForCurves, intPnts);
                    // Only the first intersection with each other curve is used. A second crossing
                    // between the same pair does not produce a parameter.
                    if (intPnts.Size > 0)
                    {
                        var startvals = intPnts[0];
                        var paramVal = intPnts[0];
                        // StartValues[0] is the parameter on currentCurve, not on the other curve.
                        double per = paramVal.StartValues[0];
                        intersectionParams.Add(per);
                    }
                }
            }
            // Create transient points from the parameters and create a new curve segments which
            // will be appended to the curveSegs output array.
            CreateTransientPointObjectsAndCurveSegments(currentCurve, intersectionParams, curveSegs, allTransientPoints, distForCurves);
        }
        ClassifyPointsAndSegments(allTransientPoints, curveSegs);

        // The PMO keeps these arrays for Undo and for redo when this command runs again.
        faceGridPMO.allCurves = curveSegs;
        faceGridPMO.allPoints = allTransientPoints;
        faceGridPMO.rayVector = this.rayVector;

        faceGridPMO.ExecuteCommand(SubDExec.ControlMesh);

        // Wire edges are rebuilt after the mesh has been changed by the grid.
        SubDExec.ControlMesh.CreateWireEdgesOnLaminas();

        return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.None);
    }



    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = StackChangeType.MoveBack)
    {
        if (faceGridPMO != null)
        {
            faceGridPMO.Undo(SubDExec.ControlMesh);
            // Normals are recomputed because the undo changes the mesh.
            SubDExec.ControlMesh.UpdateNormalInformation(null);
        }
        return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.None;
    }


    protected void ClassifyPointsAndSegments(IwTArray<IwTransientPoint> allTransientPoints, IwTArray<IwCurveSegment> curveSegs)
    {
        int newSize = allTransientPoints.Size;
        for (int i = 0; i < newSize; i++)
        {
            IwTransientPoint tp = allTransientPoints[i];
            // A point with a single adjacent segment is a free end, meaning a curve end not shared
            // with another curve.
            if (tp.adjCurveSegments.Size == 1)
                tp.isDone = true;
        }

        newSize = curveSegs.Size;

        for (int i = 0; i < newSize; i++)
        {
            bool visit = false;
            IwCurveSegment curve = curveSegs[i];
            IwTransientPoint start = curve.GetStartPoint();
            IwTransientPoint end = curve.GetEndPoint();

            // A segment that touches a free end is done.
            if (start.isDone || end.isDone)
                curve.isDone = true;

            foreach (IwCurveSegment cSeg in start.adjCurveSegments)
            {
                // This will skip adding time visited for curve that has been visted because it is part of
                // the approximating curve.

                if (curve.bSCurve != cSeg.bSCurve)
                {
                    if (cSeg.GetStartPoint().isDone)
                    {
                        curve.timesVisited++;
                        visit = true;
                        break;
                    }
                    else
                        if (cSeg.GetEndPoint().isDone)
                    {
                        curve.timesVisited++;
                        visit = true;
                        break;
                    }
                }
            }

            // timesVisited grows by at most one per segment: the end point is checked only if the
            // start point found nothing.
            if (!visit)
            {
                foreach (IwCurveSegment cSeg in end.adjCurveSegments)
                {
                    if (curve.bSCurve != cSeg.bSCurve)
                        if (cSeg.GetStartPoint().isDone)
                        {
                            curve.timesVisited++;
                            visit = true;
                            break;
                        }
                        else
                            if (cSeg.GetEndPoint().isDone)
                        {
                            curve.timesVisited++;
                            visit = true;
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Inserts before the first parameter strictly greater than paramToInsert, so an equal
    /// parameter goes after its duplicate. The same index is used for both arrays, which keeps them
    /// paired.
    /// </summary>
    protected void ModifiedInsertionSort(IwVector3d vectToInsert, double paramToInsert, ref IwTArray<IwVector3d> ptsToInterpolate, ref IwTArray<double> parameters)
    {
        int size = 0;

        size = 0;
        for (; size < parameters.Size; size++)
        {
            double val = parameters[size];
            if (paramToInsert < val)
                break;
        }


        parameters.InsertAt(size, paramToInsert);
        ptsToInterpolate.InsertAt(size, vectToInsert);

        // This loop only reads adjacent pairs and changes nothing.
        for (int i = 0; i < parameters.Size - 1; i++)
        {
            double current = parameters[i];
            double next = parameters[i + 1];
        }
    }


    protected void CreateNewBSplineCurveOnSurface(double tol, IwTArray<IwBSplineCurve> newCurves)
    {
        // The value assigned here is overwritten on the next line.
        IwBSplineCurve temp = new IwBSplineCurve();
        // Only the last old curve is refined, so newCurves gains a single curve per execution.
        temp = CreateNewBSplineCurvesOnSurface(oldCurves.LastElement, tol);

        newCurves.Add(temp);
    }

    /// <summary>
    /// Create transient points based on the given point.
    /// The method searches for transient points and reuses them if there is an intersection within a given
    /// distance from another curve. Tolerance = distForCurves.
    /// </summary>
    private void CreatePolyVertAndTransientPt(IwVector3d point, out IwTransientPoint tp, IwTArray<IwTransientPoint> allTransientPoints, double distForCurves)
    {
        tp = null;

        for (int i = 0; i < allTransientPoints.Size; ++i)
        {
            // The first existing point within distForCurves is reused. This is how crossings on
            // different curves end up sharing one transient point, which gives the segments their
            // shared connectivity.
            if ((point - allTransientPoints[i].point).Length() < distForCurves)
            {
                tp = allTransientPoints[i];
                return;
            }
        }
        tp = new IwTransientPoint(point);
        allTransientPoints.Add(tp);
    }


    /// <summary>
    /// This method creates a TransientPoint (tp) object for each parameterized intersection.
    /// Curves segments are placed into the curveSegs array. For each segment creation, it is
    /// tested to determine whether it should connect to other transient points.
    /// 
    /// 1) Create list of transient point parameters. This includes the end points plus the intersections.
    /// </summary>
    private void CreateTransientPointObjectsAndCurveSegments(IwBSplineCurve curve,
                                                             IwTArray<double> parameters, IwTArray<IwCurveSegment> curveSegs, IwTArray<IwTransientPoint> allTransientPoints, double distForCurves)
    {
        IwTArray<IwTransientPoint> lastTwoCurveSegments = new IwTArray<IwTransientPoint>();

        // Sort from least to largest and add in the endpoints
        IwGeometryUtilities.BubbleSortDoubleArray(parameters);
        parameters.AddToStart(0.0);
        parameters.Add(1.0);

        // Copy all params into an array of points.
        for (int i = 0, currentSize = parameters.Size; i < currentSize; ++i)
        {
            double val = parameters[i];
            IwVector3d eval = new IwVector3d();
            curve.EvaluatePoint(val, out eval);
            // Create a new transient point object if val is not close to an existing point. Otherwise
            // reuse existing objects.
            IwTransientPoint temp;

            CreatePolyVertAndTransientPt(eval, out temp, allTransientPoints, distForCurves);

            lastTwoCurveSegments.Add(temp);

            // Create new curve segments every time we pass two transient points. Add necessary links to
            // transient points' lists of adjacent curveSegments. 
            if (lastTwoCurveSegments.Size == 2)
            {
                IwCurveSegment newCurveSegment = new IwCurveSegment(lastTwoCurveSegments[0], lastTwoCurveSegments[1]);

                // bSCurve marks every segment with its parent curve. Classification uses this to
                // ignore neighbours that come from the same curve.
                newCurveSegment.bSCurve = curve;
                curveSegs.Add(newCurveSegment);

                if (!lastTwoCurveSegments[0].adjCurveSegments.DoesContainElement(newCurveSegment))
                    lastTwoCurveSegments[0].adjCurveSegments.Add(newCurveSegment);

                if (!lastTwoCurveSegments[1].adjCurveSegments.DoesContainElement(newCurveSegment))
                    lastTwoCurveSegments[1].adjCurveSegments.Add(newCurveSegment);

                // The end point becomes the start of the next segment.
                lastTwoCurveSegments[0] = lastTwoCurveSegments[1];
                lastTwoCurveSegments.RemoveLast();
            }
        }
    }




    protected IwBSplineCurve CreateNewBSplineCurvesOnSurface(IwBSplineCurve bspline, double tol)
    {
        IwExtent1d interval = new IwExtent1d(0.0, 1.0);

        // An alternative to linked list would be to allocate an array of extents and use index to split and as mailing address in
        // a stack-like manner (pop off end, add to end) This could be faster. It isn't less work to allocate larger than necessary
        // and then reallocate when load factor becomes too high.
        IwTArray<IwExtent1d> intervalList = new IwTArray<IwExtent1d>();
        IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();// This is an array instead of list because we sort it later.
        IwTArray<double> parameters = new IwTArray<double>();
        IwVector3d low = new IwVector3d();

        bspline.EvaluatePoint(0.0, out low);
        // Created second point for the line that is created in case the bounding values are the same.
        IwVector3d high = new IwVector3d();

        bspline.EvaluatePoint(1.0, out high);

        pts.Add(low);
        pts.Add(high);
        parameters.Add(0);
        parameters.Add(1);

        intervalList.Add(interval);
        int iter = 0;
        double length = bspline.ApproximateLength(bspline.NaturalInterval, 20);
        double maxIter = (length / tol);
        // The cap is a third of length/tol. With a tolerance of length/20, that allows about 6 or
        // 7 midpoint evaluations before subdivision stops queuing new intervals.
        maxIter /= 3;
        while (intervalList.Size > 0)
        {
            ++iter;
            IwExtent1d current = intervalList.LastElement;
            intervalList.RemoveLast();
            double average = (current.Min + current.Max) / 2.0;
            IwVector3d eval = new IwVector3d();
            bspline.EvaluatePoint(average, out eval);
            // Get projection to the surface
            double t = 0.0;
            IwVector3d closestPoint = new IwVector3d();
            int type = 0;


            // The midpoint is replaced by its closest point on the reference geometry. The search
            // distance is close to double.MaxValue, so no distance limit is applied.
            SubDExec.ReferenceGeometry.ClosestPoint(eval, 1.7976931348623158e+307, out t, out closestPoint, out type, null, null);
            // pts and parameters must stay the same length and stay ordered by parameter, because
            // the approximating curve takes the points in that order.
            ModifiedInsertionSort(closestPoint, average, ref pts, ref parameters);
            IwExtent1d leftBuffer = new IwExtent1d(current.Min, average);
            IwExtent1d rightBuffer = new IwExtent1d(average, current.Max);
            if (iter < maxIter)
            {
                double currTap = current.Length;
                // Intervals shorter than a hundredth of the whole curve are not split again. The
                // loop ends once every queued interval has been evaluated.
                if (!(bspline.ApproximateLength(current, 20) < (length / 100.0)))
                {

                    // truncate from end and insert at start.
                    intervalList.InsertAt(0, leftBuffer);
                    intervalList.InsertAt(0, rightBuffer);
                }
            }
        }
        IwBSplineCurve temp = new IwBSplineCurve();
        // The refined points are fitted with a degree 3 chord-parameterised curve. This curve
        // replaces the original for intersection and segmentation.
        IwBSplineCurve.CreateApproximatingCurve(pts.Size, IwCurveParameterizationType.ChordLength, 3,
                                                3, pts,
                                                null,
                                                null,
                                                null,
                                                out temp, false);
        return temp;

    }
}
