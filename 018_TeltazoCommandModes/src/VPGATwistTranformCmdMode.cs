/*
 * Runs an interactive twist of the selected part of a subdivision object around an axis between
 * two end points. BeginMode creates the twist command, picks the axis from the longest side of the
 * selection's local bounding box and places both end points on that box. Property changes and
 * drags of the three gizmos (pivot move, end-point extrude, angle rotate) all edit the end points
 * or the angle. Each edit then goes through SendPointCollectionCommand, which writes the axis into
 * the deformer; the first call sends the command and later calls update it. SwitchTwistPivot swaps
 * which end point acts as the pivot, and a right-click ends the mode.
 */
using System.ComponentModel;
using Avalonia.Media;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class VPGATwistTranformCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Created in BeginMode; PivotPoint, ReversePivotPoint and most methods dereference it, so
        /// they are only usable once the mode has begun.
        /// </summary>
        public TwistSelectedCmd TwistCommand;

        /// <summary>
        /// End points are kept in the object's local space; Render converts them with
        /// PointInWorldSpace before drawing.
        /// </summary>
        public IwVector3d endPoint1;

        public IwVector3d endPoint2;

        /// <summary>
        /// Captured once in BeginMode. ResetTwistAxis rebuilds both end points from it, so an axis
        /// change discards end points moved by the gizmos.
        /// </summary>
        public IwExtent3d boundingBoxOfSelection;

        /// <summary>
        /// The end point opposite the pivot: endPoint2 normally, endPoint1 when SwitchTwistPivot is
        /// set. PivotPoint returns the other one, so the pair always covers both ends.
        /// </summary>
        public IwVector3d ReversePivotPoint
        {
            
            get
            {
                if (!TwistCommand.SwitchTwistPivot)
                    return endPoint2;
                else
                    return endPoint1;
            }
        }

        public IwVector3d PivotPoint 
        {
            
            get
            {
                if (!TwistCommand.SwitchTwistPivot)
                    return endPoint1;
                else
                    return endPoint2;
            }
        
        }

        private TransformGizmo pivotPointGizmo { get; set; }
        private ExtrudeGizmo endPointGizmo { get; set; }
        private RotationGizmo twistAngleGizmo { get; set; }

        /// <summary>
        /// True until the first send. Later deformations only update the sent command, and EndMode
        /// sets it back so the next session sends anew.
        /// </summary>
        private bool firstDeformFlag = true;

        /// <summary>
        /// Set by CreateGizmos; the gizmo properties are null before that, so OnCommandPropChange
        /// only snaps gizmos once this is true.
        /// </summary>
        private bool gizmosInit = false;


        public VPGATwistTranformCmdMode() : base()
        {
            firstDeformFlag = true;
        }

        /// <summary>
        /// Places both ends on the bounding box's faces along the chosen axis, through the box
        /// centre. For example, with box (0,0,0)-(4,2,2) and XAxis, the ends are (0,1,1) and
        /// (4,1,1). Any other axis value leaves the ends unchanged.
        /// </summary>
        public void ResetTwistAxis()
        {
            IwVector3d boundingBoxOfSelectionCenter = boundingBoxOfSelection.Center();
            switch (TwistCommand.TwistAxis)
            {
                case IwAxisType.XAxis:
                    endPoint1 = new(boundingBoxOfSelection.Min.x,boundingBoxOfSelectionCenter.y, boundingBoxOfSelectionCenter.z);
                    endPoint2 = new(boundingBoxOfSelection.Max.x, boundingBoxOfSelectionCenter.y, boundingBoxOfSelectionCenter.z);
                    break;
                case IwAxisType.YAxis:
                    endPoint1 = new(boundingBoxOfSelectionCenter.x, boundingBoxOfSelection.Min.y, boundingBoxOfSelectionCenter.z);
                    endPoint2 = new(boundingBoxOfSelectionCenter.x, boundingBoxOfSelection.Max.y, boundingBoxOfSelectionCenter.z);
                    break;
                case IwAxisType.ZAxis:
                    endPoint1 = new(boundingBoxOfSelectionCenter.x, boundingBoxOfSelectionCenter.y, boundingBoxOfSelection.Min.z);
                    endPoint2 = new(boundingBoxOfSelectionCenter.x, boundingBoxOfSelectionCenter.y, boundingBoxOfSelection.Max.z);
                    break;
                default: break;
            }
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            var subDObject = SubDObject;

            // A new twist command is built for each session, and its property changes drive
            // OnCommandPropChange.
            TwistCommand = new TwistSelectedCmd(SubDExec);
            TwistCommand.PropertyChanged += OnCommandPropChange;
            boundingBoxOfSelection = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
            var axisOfLargestDirection = FindLargestDirection(boundingBoxOfSelection);
            TwistCommand.TwistAxis = axisOfLargestDirection;
            // Called explicitly after the axis is chosen so the end points match it before the
            // base mode starts.
            ResetTwistAxis();

            // The base mode is started with the new twist command; the workingCommand argument is
            // not passed on.
            base.BeginMode(TwistCommand);

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Ties favour X, then Z over Y: a diagonal of (3,3,1) gives XAxis, and (1,2,2) gives ZAxis
        /// because Y must be strictly larger than Z.
        /// </summary>
        public static IwAxisType FindLargestDirection(IwExtent3d boundingBox)
        {
            IwVector3d boundingBoxDiagVect = boundingBox.DiagonalVector;

            IwAxisType axisDirection;
            if (boundingBoxDiagVect.x >= boundingBoxDiagVect.y && boundingBoxDiagVect.x >= boundingBoxDiagVect.z)
            {
                axisDirection = IwAxisType.XAxis;
            }
            else if (boundingBoxDiagVect.y > boundingBoxDiagVect.z)
            {
                axisDirection = IwAxisType.YAxis;
            }
            else
                axisDirection = IwAxisType.ZAxis;

            return axisDirection;
        }

        public override IwStatus SendPointCollectionCommand()
        {
            IwVector3d diff1 = ReversePivotPoint - PivotPoint;
            // Coincident ends give no direction, so the call fails before touching the deformer.
            // The threshold compares squared length to 1e-24, a distance under 1e-12.
            if (diff1.LengthSquared() < 1e-12 * 1e-12)
                return IwStatus.Error;

            diff1.Unitize();

            IwExtent1d axisBounds = new IwExtent1d();
            axisBounds.Min = 0;
            axisBounds.Max = ReversePivotPoint.DistanceBetween(PivotPoint);
            // The twist runs from the pivot toward the other end. For example, pivot (0,1,1) and
            // other end (4,1,1) give the axis (1,0,0) with limits 0 to 4.
            TwistCommand.m_twistDeform.m_vTwistZAxis = diff1;
            TwistCommand.m_twistDeform.m_vOrigin = PivotPoint;
            TwistCommand.m_twistDeform.m_vTwistZLimits = axisBounds;

            TwistCommand.m_twistDeform.m_vTwistBoundary = new IwExtent1d(0.0, 1.0);
            // Invalidates everything in All except the Geometry and None flags.
            SubDObject.Invalidate(ValidationTypes.All & ~(ValidationTypes.Geometry | ValidationTypes.None));

            if (TwistCommand != null)
            {
                // The first call creates the deformation with Send; every later call only
                // refreshes the already sent command.
                if (firstDeformFlag == false)
                    TwistCommand.UpdateCommandIfInvalid();
                else
                {
                    TwistCommand.Send();
                    firstDeformFlag = false;
                }
            }

            return IwStatus.IW_SUCCESS;
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // The order matters: the angle reset uses TwistCommand and gizmo deletion runs before
            // the base mode ends.
            firstDeformFlag = true;
            ResetValues();
            DeleteGizmos();
            base.EndMode(cancelCommand);

            // Hands the property grid back to the subdivision object, away from the twist
            // parameters.
            GlobalCore.UICallback.SetPropertyGridObject(SubDObject);

        }

        public override string ToString()
        {
            return "Twist";
        }

        public override void Render(Viewport viewport)
        {
            // Draw Help Strings
            if (viewport == Global.ActiveViewport)
            {
                string[] helpStrings = { "Adjust Parameters", "Right Click to Accept" };
                // Help text is drawn only in the active viewport, but the axis line below is drawn
                // in every viewport.
                Viewport.DrawHelpStringsOnScreen(helpStrings, 5, 30, Global.PlatformSettings.TextColor);
            }

            IwTArray<IwVector3d> points = new();

            IwVector3d endP1 = SubDObject.PointInWorldSpace(endPoint1);
            IwVector3d endP2 = SubDObject.PointInWorldSpace(endPoint2);

            points.Add(endP1);
            points.Add(endP2);

            IwVector3d lengthenedEnd1 = new IwVector3d();
            IwVector3d lengthenedEnd2 = new IwVector3d();

            // Each end is pushed out by the full end-to-end vector, so the drawn line is three
            // times the axis length. For example, ends (0,0,0) and (1,0,0) draw from (-1,0,0) to
            // (2,0,0).
            lengthenedEnd1.x = points[0].x + (points[0].x - points[1].x);
            lengthenedEnd1.y = points[0].y + (points[0].y - points[1].y);
            lengthenedEnd1.z = points[0].z + (points[0].z - points[1].z);

            lengthenedEnd2.x = points[1].x + (points[1].x - points[0].x);
            lengthenedEnd2.y = points[1].y + (points[1].y - points[0].y);
            lengthenedEnd2.z = points[1].z + (points[1].z - points[0].z);

            IwTArray<IwVector3d> lengthenedPoints = new()
            {
                lengthenedEnd1,
                lengthenedEnd2
            };

            viewport.DrawScreenSpacePolyline(lengthenedPoints, 1.5, ConvertColors.IwColorFromWMColor(Colors.Red), true);

            // Every render also reports a forced full mesh update and invalidates the object, so
            // each repaint refreshes the mesh.
            SubDExec.OnMeshModified(GeomOperationTypes.ForceFullUpdate |
                                    GeomOperationTypes.ControlAndSubD |
                                    GeomOperationTypes.Geometry);
            
            SubDObject.Invalidate(ValidationTypes.All & ~(ValidationTypes.Geometry | ValidationTypes.None));
        }

        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData mouseData = mData;
            // Right and middle presses are ignored so they do not start a gizmo drag; the right
            // button is handled on release.
            if (mouseData.RightButton || mouseData.MiddleButton)
                return;

            Global.OpenContext.GizmoObjContainer.OnBegin(mouseData.X, mouseData.Y);
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            if (mData.RightButton)
            {
                // A right-button release accepts and leaves the mode, matching the "Right Click to
                // Accept" help text.
                Global.CommandModeController.PopCommandMode(true);
                Global.RepaintAllViews();
                return;
            }

            // Gizmos are re-snapped only when command gizmos are enabled in the platform settings.
            if (Global.PlatformSettings.CommandGizmoEnabled)
                SnapGizmoPlacements();

            Global.OpenContext.GizmoObjContainer.OnEnd();
        }

        public void ResetValues()
        {
            // Sets the twist angle back to zero radians on the current command.
            TwistCommand.TwistAngle.Set(AngleUnits.Radians, 0);
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            switch (propChangeArg.PropertyName)
            {
                // Only an axis change rebuilds the end points from the bounding box; every
                // property change still re-sends the deformation below.
                case "TwistAxis":
                    ResetTwistAxis();
                    break;
                
                default:
                    break;
            }

            SendPointCollectionCommand();
            if (gizmosInit)
                SnapGizmoPlacements();
            SubDObject.Invalidate(ValidationTypes.All & ~(ValidationTypes.Geometry | ValidationTypes.None));
            Global.RepaintAllViews();
        }

        public override void CreateGizmos()
        {
            // With no selection no gizmos are built and gizmosInit stays false.
            if (SubDExec.CurrentSelection == null)
                return;
            gizmosInit = true;
            pivotPointGizmo = new TransformGizmo(
                        "PivotPointGizmo",
                        Global.OpenContext.GizmoObjContainer,
                        SubDObject,
                        this,
                        UpdateTransformGizmo,
                        null);
            pivotPointGizmo.displayScale = false;

            endPointGizmo = new ExtrudeGizmo(
                        "EndPointGizmo",
                        Global.OpenContext.GizmoObjContainer,
                        SubDObject,
                        this,
                        UpdateEndPointGizmo);

            twistAngleGizmo = new RotationGizmo(
                        "TwistAngleGizmo",
                        Global.OpenContext.GizmoObjContainer,
                        SubDObject,
                        this,
                        UpdateTwistAngleGizmo);

            // Scale is set to 2 only on the rotation gizmo.
            twistAngleGizmo.Scale = 2;

            // Needs all three gizmos to exist, since each placement reads another gizmo's
            // placement.
            SnapGizmoPlacements();

        }


        public double UpdateTwistAngleGizmo(object node, RotationGizmo gizmo)
        {
            if (SubDExec.CurrentSelection == null)
                return 0;

            // The gizmo's Angle is added to the current angle in its current units, and the sum
            // goes through the command's snapping setter. Every path returns 0.
            TwistCommand.SetTwistAngleWithSnap(TwistCommand.TwistAngle.AngleInUnits + gizmo.Angle);

            SendPointCollectionCommand();

            return 0;
        }

        public double UpdateEndPointGizmo(object node, ExtrudeGizmo gizmo)
        {
            if (SubDExec.CurrentSelection == null)
                return 1.7976931348623158e+307;
            // Only the non-pivot end follows the extrude gizmo; the pivot stays fixed. Both paths
            // return the same large constant.
            if (!TwistCommand.SwitchTwistPivot)
            {
                endPoint2 = gizmo.LocalPlacement.Origin;
            }
            else
            {
                endPoint1 = gizmo.LocalPlacement.Origin;
            }
            SendPointCollectionCommand();
            SnapGizmoPlacements();

            return 1.7976931348623158e+307;
        }

        public void UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTrans)
        {

            if (SubDExec.CurrentSelection == null)
                return;

            // The axis length is kept while its direction is replaced by the gizmo axis that
            // matches TwistAxis. For example, with length 4, XAxis, gizmo origin (1,0,0) and gizmo
            // XAxis (0,1,0), the pivot moves to (1,0,0) and the other end to (1,4,0).
            IwVector3d pivotPointVector = ReversePivotPoint - PivotPoint;
            double pivotPointVectorL = pivotPointVector.Length();
            if (TwistCommand.TwistAxis == IwAxisType.ZAxis)
                pivotPointVector = gizmo.LocalPlacement.ZAxis * pivotPointVectorL;
            if (TwistCommand.TwistAxis == IwAxisType.YAxis)
                pivotPointVector = gizmo.LocalPlacement.YAxis * pivotPointVectorL;
            if (TwistCommand.TwistAxis == IwAxisType.XAxis)
                pivotPointVector = gizmo.LocalPlacement.XAxis * pivotPointVectorL;

            IwVector3d endPointDir = pivotPointVector;
            endPointDir.Unitize();
            if (!TwistCommand.SwitchTwistPivot)
            {
                endPoint1 = gizmo.LocalPlacement.Origin;
                endPoint2 = endPoint1 + pivotPointVectorL * endPointDir;
            }
            else
            {
                endPoint2 = gizmo.LocalPlacement.Origin;
                endPoint1 = endPoint2 + pivotPointVectorL * endPointDir;
            }

            // The gizmos are snapped to the new ends before the deformation is re-sent.
            SnapGizmoPlacements();

            SendPointCollectionCommand();
        }

        public override void SnapGizmoPlacements()
        {
            // The order is required: end-point placement copies the pivot gizmo's axes, and the
            // twist-angle placement copies the end-point gizmo's.
            SnapPivotPntGizmoPlacementToSelection();
            SnapEndPointGizmoPlacementToSelection();
            SnapTwistAngleGizmoPlacementToSelection();
        }

        public void SnapTwistAngleGizmoPlacementToSelection()
        {
            

            IwVector3d pivotPointVector = ReversePivotPoint - PivotPoint;
            double pivotPointVectorL = pivotPointVector.Length();
            pivotPointVector.Unitize();

            // The rotation gizmo sits on the end-point gizmo's origin.
            IwVector3d lenEnd = endPointGizmo.LocalPlacement.Origin;
            IwVector3d twistGizmoUpVector = twistAngleGizmo.LocalPlacement.ZAxis;
            // The rotation gizmo is re-aligned to the end-point gizmo's X and Y only when their Z
            // axes differ; otherwise it keeps its own X and Y.
            if (twistGizmoUpVector.Dot(endPointGizmo.LocalPlacement.ZAxis) < 0.999999)
                twistAngleGizmo.LocalPlacement = new IwAxis2Placement(lenEnd,
                    endPointGizmo.LocalPlacement.XAxis,
                endPointGizmo.LocalPlacement.YAxis);
            else
                twistAngleGizmo.LocalPlacement = new IwAxis2Placement(lenEnd,
                    twistAngleGizmo.LocalPlacement.XAxis,
                    twistAngleGizmo.LocalPlacement.YAxis);
        }

        public void SnapPivotPntGizmoPlacementToSelection()
        { 
            if (SubDExec.CurrentSelection != null)
            {
                // Each branch builds the pivot gizmo so that the axis named by TwistAxis lies
                // along the twist direction d. UpdateTransformGizmo relies on this when it reads
                // that axis back.
                IwVector3d UserOrigin = PivotPoint;
                // set the gizmo to A: Align it with the x y or z axis.
                IwVector3d pivotPointVector = ReversePivotPoint - PivotPoint;
                pivotPointVector.Unitize();
                IwAxis2Placement orientation;
                if (TwistCommand.TwistAxis == IwAxisType.XAxis)
                {
                    IwVector3d yAxis = new IwVector3d();
                    IwVector3d cross2 = new IwVector3d();

                    // A Y that is perpendicular to d comes from (d x UnitY) x d. For example,
                    // d=(1,0,0) gives (0,0,1) and then Y=(0,1,0).
                    pivotPointVector.CrossProduct(IwVector3d.UnitY, out cross2);
                    // the cross product may be zero if the twist axis is aligned with the Y axis,
                    // in that case use the z axis to compute the gizmo's orientation
                    if (cross2.Length() > 1.0e-6)
                    {
                        cross2.CrossProduct(pivotPointVector, out yAxis);
                    }
                    else
                    {
                        pivotPointVector.CrossProduct(IwVector3d.UnitZ, out cross2);
                        cross2.CrossProduct(pivotPointVector, out yAxis);
                    }

                    orientation = new(UserOrigin, pivotPointVector, yAxis);

                    pivotPointGizmo.LocalPlacement = orientation;

                    return;
                }

                if (TwistCommand.TwistAxis == IwAxisType.YAxis)
                {
                    IwVector3d xAxis = new IwVector3d();
                    IwVector3d cross2 = new IwVector3d();

                    // The gizmo X is d x UnitZ and its Y is d itself. For example, d=(0,1,0) gives
                    // X=(1,0,0).
                    pivotPointVector.CrossProduct(IwVector3d.UnitZ, out xAxis);
                    // the cross product may be zero if the twist axis is aligned with the Z axis,
                    // in that case use the x axis to compute the gizmo's orientation
                    if (xAxis.Length() > 1.0e-6)
                    {
                        xAxis.CrossProduct(pivotPointVector, out cross2);
                    }
                    else
                    {
                        pivotPointVector.CrossProduct(IwVector3d.UnitX, out xAxis);
                        xAxis.CrossProduct(pivotPointVector, out cross2);
                    }
                    orientation = new(UserOrigin, xAxis, pivotPointVector);
                    pivotPointGizmo.LocalPlacement = orientation;

                    return;
                }
                if (TwistCommand.TwistAxis == IwAxisType.ZAxis)
                {
                    IwVector3d xAxis = new IwVector3d();
                    IwVector3d yAxis = new IwVector3d();
                    IwVector3d cross = new IwVector3d();

                    // compare cross product to 0
                    pivotPointVector.CrossProduct(IwVector3d.UnitX, out cross);
                    if (cross.Length() > 1.0e-6)
                    {
                        // The gizmo Y is d x UnitX and X = Y x d, so both are perpendicular to d.
                        // For example, d=(0,0,1) gives Y=(0,1,0) and X=(1,0,0).
                        pivotPointVector.CrossProduct(IwVector3d.UnitX, out yAxis);
                    }
                    else
                    {
                        pivotPointVector.CrossProduct(IwVector3d.UnitY, out yAxis);
                    }

                    yAxis.CrossProduct(pivotPointVector, out xAxis);
                    orientation = new(UserOrigin, xAxis, yAxis);
                    pivotPointGizmo.LocalPlacement = orientation;
                }
            }
        }

        public void SnapEndPointGizmoPlacementToSelection()
        {
            if (SubDExec.CurrentSelection != null)
            {
                // The end-point gizmo sits on the non-pivot end. In each branch it takes the two
                // pivot-gizmo axes other than the one along the twist direction, cycled into its
                // own X and Y.
                IwVector3d endPoint = ReversePivotPoint;
                if (TwistCommand.TwistAxis == IwAxisType.XAxis)
                {
                    IwAxis2Placement orientation = new(endPoint, pivotPointGizmo.LocalPlacement.YAxis, pivotPointGizmo.LocalPlacement.ZAxis);
                    endPointGizmo.LocalPlacement = orientation;
                }
                else if (TwistCommand.TwistAxis == IwAxisType.YAxis)
                {
                    IwAxis2Placement orientation = new(endPoint, pivotPointGizmo.LocalPlacement.ZAxis, pivotPointGizmo.LocalPlacement.XAxis);
                    endPointGizmo.LocalPlacement = orientation;
                }
                else if (TwistCommand.TwistAxis == IwAxisType.ZAxis)
                {
                    IwAxis2Placement orientation = new(endPoint, pivotPointGizmo.LocalPlacement.XAxis, pivotPointGizmo.LocalPlacement.YAxis);
                    endPointGizmo.LocalPlacement = orientation;
                }

                // Marks the gizmo's geometry invalid so its moved placement is picked up.
                endPointGizmo.Invalidate(ValidationTypes.Geometry);
            }
        }
    }
}
