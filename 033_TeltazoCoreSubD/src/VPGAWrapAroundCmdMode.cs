/*
 * An interactive mode for drawing curves in the viewport, either as freehand drags or as two-point
 * picks, which are collected as B-spline curves and handed to a WrapAroundCmd that builds surface
 * faces from them. MouseDown picks the first points and sets wrapAroundGeomFlag, which decides how
 * the points become a curve. MouseMove gathers points during a drag and refits the preview curve
 * currentCurve. MouseUp turns the points into a finished curve and calls SendCommand, which passes
 * the curves and the last view ray to the command. BeginMode must run first to create autoFillCmd
 * and brepToCreate, and EndMode moves the faces built in brepToCreate into the edited object's
 * control mesh.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using System.Windows.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using EndVertexList = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwTuple2v>;
using CoEndIndices = Teltazo.SolidsSharp.Core.IwTArray<System.Int32>;
using Teltazo.VPGAGraphManager.WindowsInterface;


namespace Teltazo.CoreSubD
{
    /// <summary>
    /// Command mode that collects user-drawn curves in bSplineCurves and rebuilds a wrap-around
    /// surface each time a curve is added or removed; once surfaceCreated is true, every mouse
    /// handler returns without doing anything.
    /// </summary>
    public class VPGAWrapAroundCmdMode : VPGAFaceGridCmdMode
    {
        /// <summary>
        /// Tolerance passed to the plane-cut curve builder in the two-point wrap-around branch of
        /// MouseUp.
        /// </summary>
        private double drawnCurveTolerance = 0.00001;
        private int numRows = 6;
        private int numCols = 8;
        private IwTArray<IwPolyFace> oldFaces = new IwTArray<IwPolyFace>();
        /// <summary>
        /// Stores any value given, with no range check.
        /// </summary>
        public int NumRows
        {
            get { return numRows; }
            set { numRows = value;}
        }
        public int NumCols
        {
            get { return numCols; }
            set { numCols = value; }
        }
        public VPGAWrapAroundCmdMode()
        {
        }
        public override string ToString()
        {
            return "Wrap Around:";
        }
        /// <summary>
        /// Command that receives the curves; it is replaced in BeginMode and again after it creates
        /// solids, and its PropertyChanged event is always wired to OnCommandPropChange.
        /// </summary>
        public WrapAroundCmd autoFillCmd;
        
        /// <summary>
        /// Sample count passed to both reference-geometry curve builders in MouseUp.
        /// </summary>
        private int lSampleNum = 50; 
        private int lastScreenX, lastScreenY;
        private IwMouseData lastMouseData;

        /// <summary>
        /// Fraction of a point-to-point distance used as a tolerance; for example, points 20 units
        /// apart give a tolerance of 2.
        /// </summary>
        public double dToleranceScale = 0.1;
        /// <summary>
        /// World-space size of one screen pixel at the first selected point, measured while
        /// rubber-banding in MouseMove and copied onto the command in SendCommand.
        /// </summary>
        public double pixelSize;

        /// <summary>
        /// The world-space ray through the last release point, captured in MouseUp so that
        /// SendCommand can pass it to SetParams.
        /// </summary>
        private IwVector3d viewVector;
        private IwVector3d viewPoint;

        /// <summary>
        /// Clears the collected curves and points, then creates a fresh command and shows it in the
        /// property grid. brepToCreate is created only when it is null, so a later session reuses
        /// the existing one. The flag starts as true, so the first pick takes the wrap-around path.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            wrapAroundGeomFlag = true;
            surfaceCreated = false;
            bSplineCurves.ReSet();
            SelectedPoints.ReSet();
            autoFillCmd = new WrapAroundCmd(SubDExec);
            GlobalFramework.UICallback.SetPropertyGridObject(autoFillCmd);
            if (brepToCreate == null)
                brepToCreate = new IwPolyBrep(1e-12);
            autoFillCmd.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// When a property of the command is edited, the command recomputes and the subdivision
        /// object's tessellation is invalidated so the views show the new result.
        /// </summary>
        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            autoFillCmd.Update();
            SubDObject.Invalidate(ValidationTypes.Tessellation | ValidationTypes.CleanUpControlMesh);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Reports one pending execution unless the subdivision object is empty.
        /// </summary>
        public override int GetCommandExecuteCount()
        {
            if (EmptySubd())
                return 0;
            return 1;
        }
        /// <summary>
        /// The command runs only once more than two curves exist; for example, adding the third
        /// curve triggers the first build, and with fewer curves the method only refreshes the
        /// mesh. When the command has created solids, the curves are disposed and a new command
        /// takes its place. The handler is detached from the old command first, which works because
        /// delegates built from the same instance method compare equal, so the old command stops
        /// causing repaints.
        /// </summary>
        public override void SendCommand()
        {
            if (bSplineCurves.Size > 2)
            {
                autoFillCmd.pixelSize = pixelSize;
                autoFillCmd.SetParams(bSplineCurves, viewPoint, viewVector);
                autoFillCmd.Send();

                if (autoFillCmd.CreateSolids)
                {
                    bSplineCurves.DisposeContents();
                    wrapAroundGeomFlag = true;
                    autoFillCmd.PropertyChanged -= new PropertyChangedEventHandler(OnCommandPropChange);
                    autoFillCmd = new WrapAroundCmd(SubDExec);
                    GlobalFramework.UICallback.SetPropertyGridObject(autoFillCmd);
                    autoFillCmd.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
                }
            }

            // The mesh is notified and invalidated whether or not the command was sent, so a
            // backspace or a rejected curve still refreshes the display.
            SubDExec.OnMeshModified(GeomOperationTypes.All);
            SubDObject.Invalidate(ValidationTypes.Tessellation | ValidationTypes.CleanUpControlMesh);
            // surfaceCreated is only ever raised here, never lowered, so once the command reports
            // a surface the mode stops taking mouse input.
            if (autoFillCmd.surfaceCreated)
            {
                surfaceCreated = true;
            }

            Global.RepaintAllViews();
        }
        /// <summary>
        /// Runs base cleanup first, then moves every face of brepToCreate into the control mesh of
        /// the object being edited, and gives the property grid back to that object.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            currentCurve = null;
            alreadyClicked = false;
            oldFaces.ReSet();
            VPGASubDObject subDObject = Global.CurrentEditingObject as VPGASubDObject;
            IwTArray<IwPolyFace> createdFaces = new IwTArray<IwPolyFace>();
            brepToCreate.GetPolyFaces(createdFaces);
            brepToCreate.MoveFaces(createdFaces, subDObject.SubDExec.ControlMesh);
            GlobalFramework.UICallback.SetPropertyGridObject(SubDObject);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Records the press position and appends a picked, snapped point. Setting alreadyClicked
        /// makes MouseMove replace the last point rather than add to it, which gives a rubber-band
        /// second point. MouseUp calls this for a click while the point count is not two.
        /// </summary>
        public override void MouseClick(object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
            alreadyClicked = true;
            IwMouseData mouseData = mData;
            mouseDownX = mouseData.X;
            mouseDownY = mouseData.Y;
            MouseIsDown = true;
            IwProjectionPlaneType projPlaneType = IwProjectionPlaneType.kAbsoluteValue;
            FirstPoint = false;
            // Without reference geometry the pick is limited to these element kinds; with
            // reference geometry it is widened to every kind.
            IwSelectionType selType = IwSelectionType.kUseProjdesign | IwSelectionType.kUseVertices | IwSelectionType.kUseFacePonts;
            Global.ClearSelectionHits();

            if (SubDObject.ReferenceGeometry != null)
                selType = IwSelectionType.kAll;
            IwSelectedPoint selPoint = new Selection(mouseData.X, mouseData.Y, projPlaneType, selType, Global.ActiveViewport).PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);

            SelectedPoints.Add(selPoint);

            // A pick that hits nothing switches the next two-point curve to the plane-cut
            // wrap-around path.
            if (selPoint.objectHit == null)
            {
                wrapAroundGeomFlag = true;
            }
        }

        int mouseDownX, mouseDownY;

        bool wrapAroundGeomFlag = false;

        /// <summary>
        /// A right-button release accepts the mode. Otherwise the release is handled either as a
        /// click, which ends a two-point curve, or as the end of a drag stroke, which is committed
        /// as a curve. After a curve is added, the undo state is recorded and the command is
        /// re-sent.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }

            IwTArray<IwBSplineCurve> createdCurves = new IwTArray<IwBSplineCurve>();
            IwMouseData mouseData = mData;
            if (mouseData.RightButton)
            {
                Accept();
                return;
            }
            // The world-space ray through the release point is stored before any early return, so
            // SendCommand always uses the latest view.
            IwVector3d viewPoint = new IwVector3d();
            IwVector3d viewVector = new IwVector3d();
            Global.ActiveViewport.CreateWorldSpaceRay64(mouseData.X, mouseData.Y, ref viewPoint, ref viewVector);
            this.viewVector = viewVector;
            this.viewPoint = viewPoint;

            int right = mouseData.X;
            int botom = mouseData.Y;
            int left = lastScreenX;
            int top = lastScreenY;
            int wid = Math.Abs(right - left);
            int hgt = Math.Abs(botom - top);

            // Releases whose Manhattan distance from lastScreenX, lastScreenY is under 5 pixels
            // are ignored; for example, an offset of (3, 1) sums to 4 and returns.
            if (wid + hgt < 5)
            {
                return;
            }
            int movedXAmt = Math.Abs(right - mouseDownX);
            int movedYAmt = Math.Abs(botom - mouseDownY);
            // Less than 2 pixels of movement on both axes since the press counts as a click; a
            // press at (100, 100) and a release at (101, 99) qualifies.
            if (movedXAmt < 2 && movedYAmt < 2)
            {
                // With exactly two picked points, a single curve is built between them, then all
                // pick state is reset and the command is sent.
                if (SelectedPoints.Size == 2)
                {
                    if (!wrapAroundGeomFlag)
                    {
                        // The tolerance scales with the pick distance; for example, points 10
                        // units apart with a scale of 0.1 give a tolerance of 1.
                        double tol = SelectedPoints[0].point.DistanceBetween(SelectedPoints[1].point) * dToleranceScale;
                        IwBSplineCurve curve = IwDrawReferenceGeometryUtility.CreateSplineCurveOnReferenceMeshFromTwoPoints(SelectedPoints[0], SelectedPoints[1], SubDObject.SubDExec.ReferenceGeometry, tol, lSampleNum);
                        if (curve != null)
                            bSplineCurves.Add(curve);
                    }

                    else
                    {
                        IwTArray<IwBSplineCurve> curves = new IwTArray<IwBSplineCurve>();
                        IwTArray<bool> goodForPlaneCutsList = new IwTArray<bool>(); 
                        // On success this fills curves with candidate cross curves, and
                        // goodForPlaneCutsList holds one flag per curve.
                        if (IwDrawReferenceGeometryUtility.CreatePlaneCutWrapAroundCurvesFromTwoSelectedPoints(SelectedPoints[0], SelectedPoints[1], SubDObject.SubDExec.ReferenceGeometry, lSampleNum, drawnCurveTolerance, SubDObject.SnappingParameters, curves,goodForPlaneCutsList, 0.1) == IwStatus.SUCCESS)
                        {
                            if (curves.Size > 0)
                            {
                                // The two lists must have the same length so that the index of the
                                // chosen curve also indexes its flag; otherwise nothing is added.
                                if (curves.Size == goodForPlaneCutsList.Size)
                                {
                                    // Picks the curve with the greatest length over its natural
                                    // interval. The strict comparison keeps the earliest of equal
                                    // lengths, and a single curve is used without measuring it.
                                    int indOfLongest = 0;
                                    if (curves.Size > 1)
                                    {
                                        double laregstLength = 0;
                                        for (int i = 0; i < curves.Size; i++)
                                        {
                                            double length;
                                            curves[i].Length(new IwExtent1d(curves[i].NaturalInterval.Min, curves[i].NaturalInterval.Max),1e-12,out length);
                                            if (laregstLength < length)
                                            {
                                                laregstLength = length;
                                                indOfLongest = i;
                                            }
                                        }
                                    }

                                    if (curves.Size > 0)
                                    {
                                        // If the longest candidate is flagged as unusable, a
                                        // message is shown and no curve is added, but the command
                                        // is still re-sent below.
                                        if (goodForPlaneCutsList[indOfLongest])
                                            bSplineCurves.Add(curves[indOfLongest]);
                                        else
                                            System.Windows.MessageBox.Show("The gap is too big to create cross curve");
                                    }
                                }
                            }
                        }
                    }
                    // The pick state is cleared before SendCommand, and currentCurve is nulled
                    // afterwards, so the drag path below stops at the null check.
                    alreadyClicked = false;
                    SelectedPoints.ReSet();
                    wrapAroundGeomFlag = false;
                    autoFillCmd.PublicUndoInternal(CommandStack.StackChangeType.SubobjectSelection);
                    SendCommand();
                    currentCurve = null;
                    Global.RepaintAllViews();
                }
                else
                    MouseClick(sender, mData);

            }
            // Without a preview curve there is no stroke to commit; this is also where every
            // click-path release ends.
            if (currentCurve == null)
            {
                GlobalFramework.UICallback.RepaintMainWindow();
                return;
            }
            // In wrap-around mode a drawn stroke is not kept; its points are dropped and
            // currentCurve is never added.
            if (wrapAroundGeomFlag)
            {
                SelectedPoints.ReSet();
            }
            else
            {
                // Despite its name, this holds the point count and is used to size the vector
                // copy.
                int indOfLastPoint = SelectedPoints.Size;
                // Strokes of more than 6 points are checked for staying on the front surface;
                // shorter strokes are committed as drawn.
                if (SelectedPoints.Size > 6)
                {
                    
                    IwTArray<IwVector3d> vectors = new IwTArray<IwVector3d>();
                    vectors.SetSize(indOfLastPoint);
                    for (int i = 0; i < SelectedPoints.Size; ++i)
                    {
                        vectors[i] = SelectedPoints[i].point;
                    }

                    // The connectivity tolerance is a fraction of the distance between the
                    // stroke's first and last points.
                    double tol = vectors.FirstElement.DistanceBetween(vectors.LastElement) * dToleranceScale;

                    IwTGroups<IwSelectedPoint> groups = new IwTGroups<IwSelectedPoint>();
                    IwDrawReferenceGeometryUtility.GetFrontConnectedSelectedPoints(tol, SelectedPoints, groups);

                    // A stroke that splits into several connected groups is rejected with a
                    // message, and no curve is added.
                    if (groups.Size != 1)
                    {
                        System.Windows.MessageBox.Show("The gap is too big to create a curve");
                    }
                    else
                    {
                        // The group size is EndIndex minus StartIndex; if it covers every point,
                        // the preview curve is kept as it is.
                        int first = groups.StartIndex(0);
                        int second = groups.EndIndex(0) - 1;
                        int size = second - first + 1;
                        if (vectors.Size == size)
                        {
                            bSplineCurves.Add(currentCurve);
                        }
                        else
                        {
                            // Otherwise a curve is refitted through the grouped points only, using
                            // 4 + n/3 control points; for example, 12 points give 8.
                            IwTArray<IwVector3d> groundVectors = new IwTArray<IwVector3d>();
                            groundVectors.SetSize(size);
                            
                            for (int i = 0; i < size; i++)
                            {

                                groundVectors[i] = groups[i].point;
                            }
                            if (currentCurve != null)
                            {
                                // The old preview is disposed before it is replaced by the
                                // refitted curve.
                                currentCurve.Dispose();
                                currentCurve = null;
                            }
                            IwBSplineCurve curve;
                            IwBSplineCurve.CreateApproximatingCurve(4 + (groundVectors.Size / 3),
                                IwCurveParameterizationType.kUniform, 3, 3, groundVectors,
                                null, null, null, out curve, false);

                            currentCurve = curve;
                            bSplineCurves.Add(curve);
                        }
                    }
                }
                else
                {
                    // Short strokes of 6 points or fewer are kept without the connectivity check.
                    bSplineCurves.Add(currentCurve);
                }
                SelectedPoints.ReSet();
            }
            // currentCurve is nulled after sending because bSplineCurves now holds the curve, so
            // the next MouseMove must not dispose it.
            autoFillCmd.PublicUndoInternal(CommandStack.StackChangeType.SubobjectSelection);
            SendCommand();
            currentCurve = null;
            
            Global.RepaintAllViews();

        }
        /// <summary>
        /// Clears the snap state and records the press position, but picks only while fewer than
        /// two points exist. The wrap-around path is chosen when the pick hits nothing or fewer
        /// than two curves exist, so the first two curves always use it.
        /// </summary>
        public override void MouseDown(object sender,IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
            IwMouseData mouseData = mData;
            ParallelSnapEdge = null;
            AngleSnapEdge = null;
            ParallelAndPerpendicular = false;
            AxisSnapped = false;
            IwProjectionPlaneType projPlaneType = IwProjectionPlaneType.kAbsoluteValue;
            mouseDownX = mouseData.X;
            mouseDownY = mouseData.Y;
            MouseIsDown = true;
            if (SelectedPoints.Size < 2)
            {
                FirstPoint = false;
                IwSelectionType selType = IwSelectionType.kUseProjdesign | IwSelectionType.kUseVertices | IwSelectionType.kUseFacePonts;
                Global.ClearSelectionHits();

                if (SubDObject.ReferenceGeometry != null)
                    selType = IwSelectionType.kAll;

                IwSelectedPoint selPoint;
                selPoint = new Selection(mouseData.X, mouseData.Y, projPlaneType, selType, Global.ActiveViewport).PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
                if (selPoint.objectHit == null || bSplineCurves.Size < 2)
                {
                    wrapAroundGeomFlag = true;
                    
                }
                else if (selPoint.objectHit != null )
                {
                    wrapAroundGeomFlag = false;
                }
                Global.RepaintAllViews();
            }
        }
        /// <summary>
        /// Ctrl toggles CreateFacesButton. Backspace removes the last curve, re-sends the command
        /// and copies the command's surfaceCreated flag, which can unlock mouse input again if the
        /// surface no longer forms.
        /// </summary>
        public override void KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (NativeMethods.IsKeyDown(WindowsKey.KeyControl))
            {
                CreateFacesButton = !CreateFacesButton;
            }
            else if (NativeMethods.IsKeyDown(WindowsKey.KeyBackspace))  //for backspace command
            {
                currentCurve = null;
                if (bSplineCurves.Size > 0)
                {
                    bSplineCurves.RemoveLast();
                    autoFillCmd.PublicUndoInternal(CommandStack.StackChangeType.SubobjectSelection);
                    autoFillCmd.Send();
                    surfaceCreated = autoFillCmd.surfaceCreated;
                    
                }
                SubDExec.OnMeshModified(GeomOperationTypes.All);
                SubDObject.Invalidate(ValidationTypes.Tessellation | ValidationTypes.CleanUpControlMesh);
                GlobalFramework.UICallback.RepaintMainWindow();

            }
        }

        public override void KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        /// <summary>
        /// In move mode, this delegates and returns. Otherwise it picks under the cursor, extends
        /// or replaces the selected points, and rebuilds the preview curve while the left button is
        /// held. A miss outside wrap-around mode clears alternate selections and stops here.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
            IwMouseData mouseData = mData;
            GlobalFramework.UICallback.DisableSWSelection();
            IwSelectionType selType = IwSelectionType.kUseProjdesign | IwSelectionType.kUseVertices | IwSelectionType.kUseFacePonts;
            
            if (SubDObject.ReferenceGeometry != null)
                selType = IwSelectionType.kAll;

            IwProjectionPlaneType projPlaneType = IwProjectionPlaneType.kAbsoluteValue;

            if (s_InMoveMode)
            {
                ProcessMouseMoveInMoveMode(mouseData);
                return;
            }
            Global.ClearSelectionHits();
            IwSelectedPoint selPoint;
            {
                selPoint = new Selection(mouseData.X, mouseData.Y, projPlaneType, selType, Global.ActiveViewport).PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
                if (selPoint.objectHit == null && !wrapAroundGeomFlag)
                {
                    ClearAlternateSelections(SubDObject);
                    return;
                }
            }
            // After a click, the last point follows the cursor, so two points behave as a rubber
            // band; the pixel size is measured at the first point each time.
            if (alreadyClicked)
            {
                if (SelectedPoints.Size > 1)
                {
                    pixelSize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SelectedPoints[0].point);
                    SelectedPoints.RemoveLast();
                }
                SelectedPoints.Add(selPoint);
            }
            else if (mouseData.LeftButton)
            {
                // The first two points are added without a distance check, the second only while
                // FirstPoint is false.
                if ((SelectedPoints.Size == 0))
                {
                    SelectedPoints.Add(selPoint);
                }
                else if ((SelectedPoints.Size == 1) && (!FirstPoint))
                {
                    SelectedPoints.Add(selPoint);
                }
                else if (SelectedPoints.Size > 1)
                {
                    // Spacing is the Manhattan distance to the next-to-last point; for example,
                    // offsets of (4, 3) give 7, and the point is added only if that exceeds
                    // minPixDist.
                    int incrementAmt = Math.Abs(selPoint.screenX - SelectedPoints.NextToLastElement.screenX) + Math.Abs(selPoint.screenY - SelectedPoints.NextToLastElement.screenY);
                    if ((SelectedPoints.Size > 2) && (incrementAmt > minPixDist))
                    {
                        SelectedPoints.Add(selPoint);
                    }
                    else if ((SelectedPoints.Size <= 2) && (incrementAmt > minPixDist))
                    {
                        // Adding the third point marks the gesture as a drag.
                        SelectedPoints.Add(selPoint);
                        DraggingMouse = true;
                    }
                }
            }
            // Consecutive points closer than 1e-6 are dropped so the fit does not get duplicate
            // points.
            if ((SelectedPoints.Size > 1) && (mouseData.LeftButton))
            {
                IwTArray<IwVector3d> vectors = new IwTArray<IwVector3d>();
                foreach (IwSelectedPoint pt in SelectedPoints)
                {
                    if (vectors.Size > 0)
                    {
                        if (vectors.LastElement.DistanceBetween(pt.point) < 1e-6)
                        {
                            continue;
                        }
                    }
                    vectors.Add(pt.point);
                }

                if (currentCurve != null)
                {
                    currentCurve.Dispose();
                    currentCurve = null;
                }
                // More than 6 points give an approximating cubic with 4 + n/3 control points (9
                // points give 7). Three to six points give an interpolating cubic, and two points
                // give a line segment.
                if (vectors.Size >= 2)
                {
                    IwBSplineCurve curve;
                    if (vectors.Size > 6)
                    {
                        IwBSplineCurve.CreateApproximatingCurve(4 + (vectors.Size / 3),
                           IwCurveParameterizationType.kUniform, 3, 3, vectors,
                           null, null, null, out curve, false);
                    }
                    else
                    {
                        if (vectors.Size > 2)
                        {
                            IwBSplineCurve.CreateInterpolatingCurve(
                                IwCurveParameterizationType.kUniform, 3, 3, vectors, null, null, true, out curve);
                        }
                        else
                        {
                            IwBSplineCurve.CreateLineSegment(3, vectors[0], vectors[1], out curve);
                        }
                    }
                    currentCurve = curve;
                }
            }
            // lastMouseData is stored after every move that reaches this point.
            lastMouseData = mouseData;

            ClearAlternateSelections(SubDObject);
            Global.RepaintAllViews();
        }
    }
}
