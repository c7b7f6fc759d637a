#if COMMANDLIB

#region Using Statements
using System;
using System.Windows;
using System.Runtime.CompilerServices;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Brep.Azt;
using Teltazo.SolidsSharp.Constrain;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Topology;
using Teltazo.SubDSharp;
using Teltazo.VPGAGraphManager;
#endregion // Using Statements

namespace Teltazo.VPGASubObjectCommands
{
    #region Classes

    [Serializable]
    public class FaceGridCmd : InteractiveCommand
    {
        public Boolean m_onDelete = false;
        private IwFaceGridPMO faceGridPMO;
        private IwVector3d m_rayVector;
        public IwVector3d rayVector
        {
            get { return m_rayVector; }
            set { m_rayVector = value; }
        }
        public IwTArray<IwBSplineCurve> oldCurves
        {
            get;
            set;
        }
        public IwTArray<IwBSplineCurve> newCurves
        {
            get;
            set;
        }
        #region CommandParameters
        [ParamAttribute(Title = "Create Faces", Default = false)]
        [DialogDefaultable]
        public Boolean CreateFaces
        {
            get { return base.GetValue<Boolean>("CreateFaces"); }
            set { base.SetValue("CreateFaces", value, true); }
        }
        #endregion CommandParameters
        public FaceGridCmd(SubDExecutive executive) 
            :
            base(executive)
        {
            faceGridPMO = new IwFaceGridPMO();
            oldCurves = new IwTArray<IwBSplineCurve>();
            newCurves = new IwTArray<IwBSplineCurve>();
        }
        protected override void Dispose(Boolean disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (faceGridPMO != null) faceGridPMO.Dispose();
                    if (oldCurves != null)
                    {
                        oldCurves.DisposeContents();
                        oldCurves.Dispose();
                    }
                    if (newCurves != null)
                    {
                        newCurves.DisposeContents();
                        newCurves.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwTransientPoint> allPoints =
                new IwTArray<IwTransientPoint>();

            /* This is an array of segments, rather than points. 
             * Since each bspline curve can make up multiple segments, we need to
             * keep track of which segments belong to which bsplines, and what
             * segments are actually a part of our final graph. Therefore, we
             * pass segments between the functions to classify and sort through
             * graph data to determine whether the points are useful or not.
             */
            IwTArray<IwCurveSegment> allCurveSegs = new IwTArray<IwCurveSegment>();

            // The average length of a boundary curve.
            double tol = 0;
            int num = oldCurves.Size;
            foreach (IwBSplineCurve b in oldCurves)
            {
                double length = b.ApproximateLength(b.NaturalInterval, 20);
                tol += length;
            }
            tol /= num;
            tol /= 20;

            if (!m_onDelete)
            {
                // Step 1) Create new curves on the surface of the mesh
                // originating from the boundary curves
                // (the perpendiculars) and points of intersection that also go through them all
                CreateNewBSplineCurveOnSurface(tol, newCurves);
            }

            // Step 2) Intersect all newly created curves to find points of intersection
            IwTArray<double> paramPoints;
            int sz = newCurves.Size;
            for (int index1 = 0; index1 < sz; index1++)
            {
                paramPoints = new IwTArray<double>();
                IwBSplineCurve c1 = newCurves[index1];

                // the greater your tolerance, the less curves that
                // need to be created because more curves will appear
                // as intersections
                double localTol = 0.05;
                for (int index2 = 0; index2 < sz; index2++)
                {
                    if (index1 != index2)
                    {
                        IwBSplineCurve c2 = newCurves[index2];
                        IwExtent1d ext0 = new IwExtent1d(0, 1);
                        IwExtent1d ext1 = new IwExtent1d(0, 1);
                        double length1 = c1.ApproximateLength(c1.NaturalInterval, 20);
                        double length2 = c2.ApproximateLength(c2.NaturalInterval, 20);
                        localTol = (length1 + length2) / 100;

                        IwSolutionArray sols = new IwSolutionArray(4);
                        c1.GlobalCurveIntersect(ext0, c2, ext1, localTol, sols);
                        if (sols.Size > 0)
                        {
                            IwSolution solution;
                            double uu;
                            solution = sols[0];
                            uu = solution.m_vStart[0];
                            paramPoints.Add(uu);
                        }
                    }
                }

                // Step 3) Convert New Curves into Transient Points and Line Segments
                // for the Planar Mesh Op (IwFaceGridPMO) to work with
                CreateTransientPointObjectsAndCurveSegments(c1, paramPoints, allCurveSegs, allPoints, localTol);
            }
            ClassifyPointsAndSegments(allPoints, allCurveSegs);

            faceGridPMO.allCurves = allCurveSegs;
            faceGridPMO.allPoints = allPoints;
            faceGridPMO.rayVector = rayVector;

            faceGridPMO.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.ControlMesh.CreateWireEdgesOnLaminas();

            return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD |
                GeomOperationTypes.Geometry);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // This is called when an Undo happens after ExecuteInternal.

            if (faceGridPMO != null)
            {
                faceGridPMO.Undo(SubDExec.ControlMesh);
                SubDExec.ControlMesh.UpdateNormalInformation(null);
            }
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }
        protected void ClassifyPointsAndSegments(IwTArray<IwTransientPoint> allTransientPoints,
            IwTArray<IwCurveSegment> curveSegs)
        {
            // This is an O(mn) version of the classification.

            //Step 1) Classify points as being singular first.
            int numPoints = allTransientPoints.Size;
            for (int x = 0; x < numPoints; x++)
            {
                IwTransientPoint pt = allTransientPoints[x];
                if (pt.adjCurveSegments.Size == 1)
                {
                    pt.isDone = true;
                }
            }

            // Step 2) Classify the curves as to how many times they have been visited
            int numCurves = curveSegs.Size;
            for (int index = 0; index < numCurves; index++)
            {
                bool curSegDoneAlready = false;
                IwCurveSegment currentSeg = curveSegs[index];
                IwTransientPoint startPoint = currentSeg.GetStartPoint();
                IwTransientPoint endPoint = currentSeg.GetEndPoint();

                // if either point is done, then the curve is done and will only be used
                // for one face, that subtends any points still in our face array
                if (startPoint.isDone || endPoint.isDone)
                {
                    currentSeg.isDone = true;
                }

                // Look for nonisolated neighbors for both endpoints of the curve
                foreach (IwCurveSegment adjacentSeg in startPoint.adjCurveSegments)
                {
                    if (currentSeg.bSCurve != adjacentSeg.bSCurve)
                    {
                        if (adjacentSeg.GetStartPoint().isDone)
                        {
                            currentSeg.timesVisited++;
                            curSegDoneAlready = true;
                            break;
                        }
                        else if (adjacentSeg.GetEndPoint().isDone)
                        {
                            currentSeg.timesVisited++;
                            curSegDoneAlready = true;
                            break;
                        }
                    }
                }
                // Only one of the endpoints should have a done neighbor
                if (!curSegDoneAlready)
                {
                    foreach (IwCurveSegment adjacentSeg in endPoint.adjCurveSegments)
                    {
                        if (currentSeg.bSCurve != adjacentSeg.bSCurve)
                        {
                            if (adjacentSeg.GetStartPoint().isDone)
                            {
                                currentSeg.timesVisited++;
                                curSegDoneAlready = true;
                                break;
                            }
                            else if (adjacentSeg.GetEndPoint().isDone)
                            {
                                currentSeg.timesVisited++;
                                curSegDoneAlready = true;
                                break;
                            }
                        }
                    }
                }
            }
            return;
        }
        protected void ModifiedInsertionSort(IwVector3d vectToInsert, double paramToInsert,
            ref IwTArray<IwVector3d> ptsToInterpolate, ref IwTArray<double> parameters)
        {
            // this part inserts where the new parameter belongs
            int i = 0;
            i = 0;
            for (; i < parameters.Size; i++)
            {
                double testParam = parameters[i];
                if (paramToInsert < testParam)
                    break;
            }
            parameters.InsertAt(i, paramToInsert);
            ptsToInterpolate.InsertAt(i, vectToInsert);
        }

        protected void CreateNewBSplineCurveOnSurface(double tol, IwTArray<IwBSplineCurve> newCurves)
        {
            IwBSplineCurve newCurve = new IwBSplineCurve(3);

            newCurve = CreateNewBSplineCurvesOnSurface(oldCurves.LastElement, tol);

            newCurves.Add(newCurve);
        }
        private void CreatePolyVertAndTransientPt(IwVector3d point, out IwTransientPoint tp,
            IwTArray<IwTransientPoint> allTransientPoints, double distForCurves)
        {
            tp = null;
            for (int index = 0; index < allTransientPoints.Size; index++)
            {
                if ((point-allTransientPoints[index].point).Length() < distForCurves)
                {
                    tp = allTransientPoints[index];
                    return;
                }
            }
            // if we haven't found a pt, we are going to make a new tp
            tp = new IwTransientPoint(point);
            allTransientPoints.Add(tp);
        }
        private void CreateTransientPointObjectsAndCurveSegments(IwBSplineCurve curve,
            IwTArray<double> parameters, IwTArray<IwCurveSegment> curveSegs,
            IwTArray<IwTransientPoint> allTransientPoints, double distForCurves)
        {
            IwTArray<IwTransientPoint> tempTransientPoints = new IwTArray<IwTransientPoint>();

            // Start by sorting the list of parameters, because you need to make
            // transient points in order along the curve for them to work.
            IwGeometryUtilities.BubbleSortDoubleArray(parameters);

            // then, add in start and stop points to the list of parameters
            parameters.AddToStart(0);
            parameters.Add(1);

            int numParams = parameters.Size;
            for (int index = 0; index < numParams; index++)
            {
                double param = parameters[index];

                IwVector3d point = new IwVector3d();
                curve.EvaluatePoint(param, ref point);
                IwTransientPoint newTransientPoint;
                CreatePolyVertAndTransientPt(point, out newTransientPoint,
                    allTransientPoints, distForCurves);
                tempTransientPoints.Add(newTransientPoint);

                // first we have to classify each transient point
                if (tempTransientPoints.Size == 2)
                {
                    IwCurveSegment newCurveSeg = new IwCurveSegment(tempTransientPoints[0], tempTransientPoints[1]);
                    newCurveSeg.bSCurve = curve;
                    curveSegs.Add(newCurveSeg);
                    // always makes its own transientpoints so we dont have to
                    // process them again
                    if (!tempTransientPoints[0].adjCurveSegments.
                        DoesContainElement(newCurveSeg))
                        tempTransientPoints[0].adjCurveSegments.Add(newCurveSeg);
                    if (!tempTransientPoints[1].adjCurveSegments.
                        DoesContainElement(newCurveSeg))
                        tempTransientPoints[1].adjCurveSegments.Add(newCurveSeg);
                    // and then we take 1 off the list
                    tempTransientPoints[0] = tempTransientPoints[1];
                    tempTransientPoints.RemoveLast();
                    // so the end point becomes the next start point
                    // so we build the loop around our points.
                }
            }
        }

        protected IwBSplineCurve CreateNewBSplineCurvesOnSurface(IwBSplineCurve bspline, double tol)
        {
            IwExtent1d ext = new IwExtent1d(0, 1);
            IwTArray<IwExtent1d> exts = new IwTArray<IwExtent1d>();
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            IwTArray<double> paramPts = new IwTArray<double>();
            IwVector3d pt = new IwVector3d();
            bspline.EvaluatePoint(0, ref pt);
            IwVector3d pt1 = new IwVector3d();
            bspline.EvaluatePoint(1, ref pt1);
            pts.Add(pt);
            pts.Add(pt1);
            paramPts.Add(0);
            paramPts.Add(1);
            exts.Add(ext);
            int count = 0;
            // The number of projections is limited so that the loop
            // always terminates under all curve conditions.
            double length = bspline.ApproximateLength(bspline.NaturalInterval, 20);
            double numProjections = length / tol;
            numProjections /= 3;
            while (exts.Size > 0)
            {
                count++;
                IwExtent1d ext2 = exts.LastElement;
                exts.RemoveLast();
                double middle = (ext2.Min + ext2.Max) / 2;
                IwVector3d projectThis = new IwVector3d();
                bspline.EvaluatePoint(middle, ref projectThis);
                double distToSurface = 0;
                int control = 0;
                IwVector3d vect = new IwVector3d();
                SubDExec.ReferenceGeometry.ClosestPoint(projectThis,
                    1.7976931348623158e+307, ref distToSurface, ref vect, ref control);
                // insert the old point to the surface and its parameter
                // it's also inserted in the correct order
                ModifiedInsertionSort(vect, middle, ref pts, ref paramPts);
                // create 2 new extents for the old points
                IwExtent1d ext3 = new IwExtent1d(ext2.Min, middle);
                IwExtent1d ext4 = new IwExtent1d(middle, ext2.Max);
                if (count < numProjections)
                {
                    if (!(bspline.ApproximateLength(ext2, 20) < length / 100))
                    {
                        exts.InsertAt(0, ext3);
                        exts.InsertAt(0, ext4);
                    }
                }
            }
            IwBSplineCurve newCurve = new IwBSplineCurve(3);
            IwBSplineCurve.CreateApproximatingCurve(
                pts.Size,
                IwCurveParameterizationType.Chord,
                3, 3, // Degree = 3, number of spans = 3
                pts,
                null, null, null,
                ref newCurve, false);
            return newCurve;
        }
    }
    #endregion // Classes
}
#else // DUMMYLIB
namespace Teltazo.VPGASubObjectCommands
{
}
#endif // COMMANDLIB
