using System;
using System.ComponentModel;

using Teltazo.SolidsSharp.Core;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Deforms;

using System.Windows.Media;


namespace Teltazo.CoreSubD
{
    /// <summary>
    /// This class handles the VPGASubD Twist Tool.
    /// 
    /// The Twist Tool will first appear in the center of the selected geometry/components, 
    /// oriented along the largest axis of the bounding box of the selection.
    /// 
    /// The pivot point of the twist may be adjusted via the TransformGizmo (TransformGizmo floats at the pivot point).
    /// 
    /// The end point of the twist may be adjusted via the ExtrudeGizmo 
    /// (ExtrudeGizmo floats at the end point).
    /// 
    /// The Twisting angle of the twist may be observed and adjusted via the RotationGizmo  
    /// (RotationGizmo floats at the end point).  
    /// </summary>
	public class VPGATwistTranformCmdMode : VPGASubDPointCollectionCmdMode
    {
		public TwistSelectedCmd TwistCommand;

        /// <summary>
        /// Boolean that determines if the command is executed for one deform per instance of a VPGASubD Mode.
        /// </summary>
		private bool firstDeformFlag;

        public IwVector3d ReversePivotPoint
        {
            get
            {
                if (!TwistCommand.SwitchTwistPivot)
                    return endPoint2;
                else return endPoint1;
            }
        }

        public IwVector3d PivotPoint //where we store / pull the point where the twist occurs
        {
            get
            {
                if (!TwistCommand.SwitchTwistPivot)
                    return endPoint1;
                else return endPoint2;
            }
        }

        public IwVector3d endPoint1;
        public IwVector3d endPoint2;
        public IwExtent3d boundingBoxOfSelection;

        TransformGizmo pivotPointGizmo { get; set; }
        ExtrudeGizmo endPointGizmo { get; set; }
        RotationGizmo twistAngleGizmo { get; set; }

        bool gizmosInit = false;

		public VPGATwistTranformCmdMode()
        {
            firstDeformFlag = false;
        }

        /// <summary>
        /// Sets both endpoints of the twisting axis from the 
        /// bounding box of the selection and the current twist axis.    
        /// </summary>
        public void ResetTwistAxis()
        {
            IwVector3d center = boundingBoxOfSelection.Center();
            switch (TwistCommand.TwistAxis)
            {
                case IwAxisType.kXAxis:
                    endPoint1 = new IwVector3d(boundingBoxOfSelection.Min.x, center.y, center.z);
                    endPoint2 = new IwVector3d(boundingBoxOfSelection.Max.x, center.y, center.z);
                    break;
                case IwAxisType.kYAxis:
                    endPoint1 = new IwVector3d(center.x, boundingBoxOfSelection.Min.y, center.z);
                    endPoint2 = new IwVector3d(center.x, boundingBoxOfSelection.Max.y, center.z);
                    break;
                case IwAxisType.kZAxis:
                    endPoint1 = new IwVector3d(center.x, center.y, boundingBoxOfSelection.Min.z);
                    endPoint2 = new IwVector3d(center.x, center.y, boundingBoxOfSelection.Max.z);
                    break;
            }
        }


        /// <summary>
        /// Function is overridden to initialize the command mode. 
        /// In addition to the doing all the 'base' functionality, 
        /// the TwistCommand is instantiated and attached to the mode,
        /// a BoundingBox is created for the ComponentSelection, 
        /// the largest direction of the BoundingBox is calculated by FindLargestDirection,
        /// the Twisting axis endpoints are initialized from the bounding box,
        /// and the Twisting Command is sent to the kernel. 
        /// It is important the BoundingBox is taken before the command is sent, 
        /// because the twist's transform will modify the components.
        /// </summary>
        /// <param name="workingCommand">is a reference to a AbstractSubObjectCommand attached to the VPGASubD Mode.</param>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // The handler is attached before TwistAxis is set, so setting the axis below already
            // triggers OnCommandPropChange, which resets the endpoints and sends the command.
            TwistCommand = new TwistSelectedCmd(SubDExec);

            TwistCommand.PropertyChanged += OnCommandPropChange;

            // The box is taken before any send, because the twist changes the components it is
            // measured from.
            boundingBoxOfSelection = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
            IwAxisType direction = FindLargestDirection(boundingBoxOfSelection);

            TwistCommand.TwistAxis = direction;
            ResetTwistAxis();

            // Gizmos are not created yet here, so sending now must not touch them; gizmosInit
            // keeps OnCommandPropChange from snapping them.
            SendCommand();
            
            base.BeginMode(TwistCommand);

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Accepts an IwExtent3d and returns the IwAxisType of the longest dimension of the given IwExtent3d.
        /// </summary>
        /// <param name="boundingBox">Bounding box of the object to aquire the longest axis direction</param>
        /// <returns>
        /// Returns the IwAxisType of the longest axis of the bounding box in either the X, Y, or Z direction. 
        /// </returns>
        public static IwAxisType FindLargestDirection(IwExtent3d boundingBox)
        {
            IwVector3d diag = boundingBox.DiagonalVector;

            // Ties favour X over Y and Z, and Y over Z is only chosen when strictly longer, so a
            // cube gives kXAxis.
            if ((diag.x >= diag.y) && (diag.x >= diag.z)) return IwAxisType.kXAxis;
            else if (diag.y > diag.z) return IwAxisType.kYAxis;
            else return IwAxisType.kZAxis;
        }

        /// <summary>
        /// Accepts all the parameters for a 'twist' deform and sends the deforms to the geometry kernel.
        /// Also invalidates the existing mesh data to refresh the view, 
        /// and sends the TwistCommand, undoing its previous send first if there was one.
        /// </summary>
        public override void SendCommand()
        {
            // The axis runs from the pivot to the opposite endpoint, so swapping the pivot with
            // SwitchTwistPivot reverses the twist direction without moving either endpoint.
            IwVector3d axisVector = ReversePivotPoint - PivotPoint;

            // Coincident endpoints give no usable direction; the deform and the previous send are
            // left untouched rather than unitizing a zero vector. A squared length of 1e-24 is a
            // distance of 1e-12.
            if (axisVector.LengthSquared() < 1e-24)
                return;
            axisVector.Unitize();

            // The twist runs along the axis from 0 at the pivot to the full axis length at the
            // opposite endpoint, e.g. endpoints (0,0,0) and (0,0,4) give limits 0..4.
            IwExtent1d twistExtent = default(IwExtent1d);
            twistExtent.Min = 0;
            twistExtent.Max = ReversePivotPoint.DistanceBetween(PivotPoint);

            TwistCommand.m_twistDeform.m_vTwistZAxis = axisVector;
            TwistCommand.m_twistDeform.m_vOrigin = PivotPoint;
            TwistCommand.m_twistDeform.m_vTwistZLimits = twistExtent;
            TwistCommand.m_twistDeform.m_vTwistBoundary = new IwExtent1d(0, 1);

            SubDObject.Invalidate(ValidationTypes.kDisplayMesh);

            if (TwistCommand != null)
            {
                // Only the first send of this mode instance adds a new deform; every later send
                // undoes the previous one first, so repeated edits replace one twist instead of
                // stacking several.
                if (!firstDeformFlag)
                {
                    TwistCommand.Send();
                    firstDeformFlag = true;
                }
                else
                {
                    // This relies on the last undoable action being this command's own previous
                    // send; anything sent in between would be undone instead.
                    SubDExec.Undo();
                    TwistCommand.Send();
                }
            }
        }

        /// <summary>
        /// Function is overridden to end the VPGASubD Mode operations upon exiting the mode. 
        /// The first deform flag is reset to false, since the first deforms are finished.
        /// ResetValues resets the user parameters of the Twist command values back to their start values.
        /// The PivotPointGizmo , EndPointGizmo, and TwistAngleGizmo are Deleted.
        /// Finally all the base class operations of ending the command mode are executed.
        /// </summary>
        /// <param name="cancelCommand">Passed on to the base class. Default is false.</param>
        public override void EndMode(bool cancelCommand = false)
        {
            // Cleared so that a later entry into this mode starts with a fresh send instead of
            // undoing an unrelated action.
            firstDeformFlag = false;
            // The handler is detached first, so setting the angle to zero does not resend the
            // command and the applied twist is kept.
            TwistCommand.PropertyChanged -= OnCommandPropChange;
            ResetValues(); //reset the parameters
            DeleteGizmos(); //remove the gizmos
            base.EndMode(cancelCommand);
            GlobalFramework.UICallback.SetPropertyGridObject(SubDObject);
        }

        public override string ToString()
        {
            return "Twist";
        }
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                string[] tOut = new string[2] { "Adjust Parameters", "Right Click to Accept" };
                Viewport.DrawHelpStringsOnScreen(tOut, 5, 30, Global.PlatformSettings.TextColor);
            }

            IwTArray<IwVector3d> TwistLine = new IwTArray<IwVector3d>();

            // Endpoints are kept in the object's local space and converted only for drawing.
            IwVector3d vectorPoint0 = SubDObject.PointInWorldSpace(endPoint1);
            IwVector3d vectorPoint1 = SubDObject.PointInWorldSpace(endPoint2);

            TwistLine.Add(vectorPoint0);
            TwistLine.Add(vectorPoint1);

            IwVector3d vectorPoint2 = default(IwVector3d);
            IwVector3d vectorPoint3 = default(IwVector3d);
            // Each endpoint is pushed outward by the full axis length, so the drawn line is three
            // times the axis length, e.g. endpoints at x=0 and x=2 draw from x=-2 to x=4.
            vectorPoint2.x = TwistLine[0].x + (TwistLine[0].x - TwistLine[1].x);
            vectorPoint2.y = TwistLine[0].y + (TwistLine[0].y - TwistLine[1].y);
            vectorPoint2.z = TwistLine[0].z + (TwistLine[0].z - TwistLine[1].z);
            vectorPoint3.x = TwistLine[1].x + (TwistLine[1].x - TwistLine[0].x);
            vectorPoint3.y = TwistLine[1].y + (TwistLine[1].y - TwistLine[0].y);
            vectorPoint3.z = TwistLine[1].z + (TwistLine[1].z - TwistLine[0].z);

            IwTArray<IwVector3d> drawArray = new IwTArray<IwVector3d>();
            drawArray.Add(vectorPoint2);
            drawArray.Add(vectorPoint3);

            //and finally draws the extended twist axis line
            viewport.DrawScreenSpacePolyline(drawArray, 1.5, Colors.Red, true);

            SubDExec.OnMeshModified(GeomOperationTypes.kTransform);
            SubDObject.Invalidate(ValidationTypes.kDisplayMesh);
        }

        /// <summary>
        /// Starts the ObjectContainer's gizmo.
        /// </summary>
        /// <param name="sender">The object sent to callback function.</param>
        /// <param name="mData">IwMouseData containing mouse details.</param>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData data = mData;
            // Right clicks are left to MouseUp, where they accept the twist, so they must not
            // start a gizmo drag.
            if (data.RightButton)
                return;

            Global.OpenContext.GizmoObjContainer.OnBegin(data.X, data.Y);
        }

        /// <summary>
        /// Handles the mouse button release. 
        /// A right click accepts the twist and pops the command mode; 
        /// otherwise the gizmos are snapped into place (if command gizmos are enabled) 
        /// and the gizmo interaction of the ObjectContainer is ended.
        /// </summary>
        /// <param name="sender">The object sent to callback function.</param>
        /// <param name="mData">IwMouseData containing mouse details.</param>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            if (mData.RightButton == true)
            {
                Global.CommandModeController.PopCommandMode(true, false);
                Global.RepaintAllViews();
            }
            else
            {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                {
                    SnapGizmoPlacements();
                }
                Global.OpenContext.GizmoObjContainer.OnEnd();
            }
        }

        /// <summary>
        /// Function handles the mouse movement input. 
        /// The X and Y screen coordinates of the mouse are passed on 
        /// to the ObjectContainer's gizmo together with a sensitivity. 
        /// </summary>
        /// <param name="sender">The sending object of the event.</param>
        /// <param name="mData">IwMouseData containing mouse details.</param>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            int x = mData.X;
            int y = mData.Y;

            double sensitivity = 1.0;
            // The blend result is subtracted from one, so the sensitivity passed on depends only
            // on these constants.
            sensitivity = 1.0 - IwMath.ComputeBlend(sensitivity, 2, 1, 1);

            Global.OpenContext.GizmoObjContainer.OnMove(x, y, sensitivity);
        }

        /// <summary>
        /// Resets the TwistCommand's user parameters.
        /// </summary>
        public void ResetValues()
        {
            TwistCommand.TwistAngle.Set(AngleUnits.kRadians, 0);
        }

        /// <summary>
        /// Handles property change events of the TwistCommand. 
        /// A change of the twist axis resets the twisting axis endpoints.  
        /// </summary>
        /// <param name="sender">Object that triggers the event.</param>
        /// <param name="propChangeArg">PropertyChangedEventArgs that contains propertyname of the changed property.</param>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
			// Only an axis change moves the endpoints back onto the bounding box; other property
			// changes keep user-placed endpoints.
			if (propChangeArg.PropertyName == "TwistAxis")
			{
				ResetTwistAxis();

            }
            SendCommand();

            // Property changes can arrive before CreateGizmos or after DeleteGizmos, when the
            // gizmo references are not usable.
            if (gizmosInit)
                SnapGizmoPlacements();

            //invalidate and repaint
            SubDObject.Invalidate(ValidationTypes.kDisplayMesh);
            Global.RepaintAllViews();
        }

		public override bool IsAnyGizmoSelected()
		{
			// This reads all three gizmos without null checks, so it assumes CreateGizmos has run.
			if (endPointGizmo.zTransformSelected || pivotPointGizmo.AnythingSelected() || twistAngleGizmo.zRotateSelected)
				return true;

			return false;
		}

        public override void HideGizmos()
        {

            if (endPointGizmo != null)
                endPointGizmo.IsVisible = false;

            if (pivotPointGizmo != null)
                pivotPointGizmo.IsVisible = false;

            if (twistAngleGizmo != null)
                twistAngleGizmo.IsVisible = false;
        }

        public override void ShowGizmos()
        {
            if (endPointGizmo != null)
                endPointGizmo.IsVisible = true;

            if (pivotPointGizmo != null)
                pivotPointGizmo.IsVisible = true;

            if (twistAngleGizmo != null)
                twistAngleGizmo.IsVisible = true;
        }

        public override void DeleteGizmos()
        {
            if (endPointGizmo != null)
            {
                endPointGizmo.Dispose();
                endPointGizmo = null;
            }

            if (pivotPointGizmo != null)
            {
                pivotPointGizmo.Dispose();
                pivotPointGizmo = null;
            }

            if (twistAngleGizmo != null)
            {
                twistAngleGizmo.Dispose();
                twistAngleGizmo = null;
            }
            gizmosInit = false;
        }

        public override bool HasGizmos()
        {
            return true;
        }

        public override void CreateGizmos()
        {
            if (SubDExec.CurrentSelection == null)
                return;

            // Set before the gizmos exist, because later steps may raise property changes that
            // snap the placements.
            gizmosInit = true;
            pivotPointGizmo = new TransformGizmo("PivotPointGizmo",
                Global.OpenContext.GizmoObjContainer, SubDObject, UpdateTransformGizmo, null);
            pivotPointGizmo.displayScale = false;

            endPointGizmo = new ExtrudeGizmo("EndPointGizmo",
                 Global.OpenContext.GizmoObjContainer, SubDObject, UpdateEndPointGizmo);

            twistAngleGizmo = new RotationGizmo("TwistAngleGizmo",
                  Global.OpenContext.GizmoObjContainer, SubDObject, UpdateTwistAngleGizmo);

            // Scale 2 draws the rotation ring larger than the default, so it can sit at the end
            // point together with the extrude arrow.
            twistAngleGizmo.Scale = 2;

            // The order matters: the end point gizmo copies axes from the pivot gizmo, and the
            // angle gizmo copies from the end point gizmo.
            SnapGizmoPlacements();
        }




        // ---------------- gizmo recalculate callbacks ---------------------
        public double UpdateTwistAngleGizmo(IwObjectInWorld node, RotationGizmo gizmo)
        {
            if (SubDExec.CurrentSelection == null)
                return 0;

            // gizmo.Angle is added to the current angle, so it is read as a change since the last
            // callback; returning 0 gives the gizmo no value to carry over.
            double newAngle = TwistCommand.TwistAngle.AngleInUnits + gizmo.Angle;
            TwistCommand.SetTwistAngleWithSnap(newAngle);

            SendCommand();

            return 0;
        }





        public double UpdateEndPointGizmo(IwObjectInWorld node, ExtrudeGizmo gizmo)
        {
            // A near-maximum double is returned both here and on success.
            if (SubDExec.CurrentSelection == null)
                return 1.7976931348623158e+307;


            // The extrude gizmo always moves the non-pivot endpoint; which field that is depends
            // on SwitchTwistPivot.
            if (!TwistCommand.SwitchTwistPivot)
                endPoint2 = gizmo.LocalPlacement.Origin;
            else endPoint1 = gizmo.LocalPlacement.Origin;

            SendCommand();

            SnapGizmoPlacements();

            return 1.7976931348623158e+307;
        }

        public void UpdateTransformGizmo(IwObjectInWorld node, TransformGizmo gizmo, bool executeTrans)
        {
            if (SubDExec.CurrentSelection == null)
                return;

            // The current axis length is kept, and only the direction follows the gizmo's axis
            // that matches TwistAxis, so rotating the pivot gizmo swings the opposite endpoint
            // around the pivot.
            IwVector3d diff = ReversePivotPoint - PivotPoint;
            double length = diff.Length();
            if (TwistCommand.TwistAxis == IwAxisType.kZAxis)
                diff = gizmo.LocalPlacement.ZAxis * length;
            if (TwistCommand.TwistAxis == IwAxisType.kYAxis)
                diff = gizmo.LocalPlacement.YAxis * length;
            if (TwistCommand.TwistAxis == IwAxisType.kXAxis)
                diff = gizmo.LocalPlacement.XAxis * length;

            IwVector3d axis = diff;
            axis.Unitize();
            // The pivot is moved to the gizmo origin and the other endpoint is rebuilt at the same
            // distance along the new direction.
            if(!TwistCommand.SwitchTwistPivot)
            {
                endPoint1 = gizmo.LocalPlacement.Origin;
                endPoint2 = endPoint1 + length * axis;
            }
            else
            {
                endPoint2 = gizmo.LocalPlacement.Origin;
                endPoint1 = endPoint2 + length * axis;
            }

            // Here the gizmos are snapped before sending, while UpdateEndPointGizmo sends first;
            // snapping reads only the endpoints, so both orders place the gizmos the same way.
            SnapGizmoPlacements();
            SendCommand();
        }

        public override void SnapGizmoPlacements()
        {
            SnapPivotPntGizmoPlacementToSelection();
            SnapEndPointGizmoPlacementToSelection();
            SnapTwistAngleGizmoPlacementToSelection();
        }


        public void SnapTwistAngleGizmoPlacementToSelection()
        {
            // Called last in SnapGizmoPlacements, so the end point gizmo already has its new
            // placement.
            IwVector3d origin = endPointGizmo.LocalPlacement.Origin;

            {
                IwVector3d origZAxis = twistAngleGizmo.LocalPlacement.ZAxis;

                double dotZAxis = origZAxis.Dot(endPointGizmo.LocalPlacement.ZAxis);

                // The angle gizmo keeps its own X and Y while its Z axis still matches the end
                // point gizmo, so its current rotation is not reset during a twist drag; it is
                // realigned only when the axes differ.
                if (dotZAxis < 0.999999)
                {
                    twistAngleGizmo.LocalPlacement = new IwAxis2Placement(origin, endPointGizmo.LocalPlacement.XAxis, endPointGizmo.LocalPlacement.YAxis);
                }
                else
                {
                    twistAngleGizmo.LocalPlacement = new IwAxis2Placement(origin, twistAngleGizmo.LocalPlacement.XAxis, twistAngleGizmo.LocalPlacement.YAxis);

                }

            }
        }

        public void SnapPivotPntGizmoPlacementToSelection()
        {
            if (SubDExec.CurrentSelection != null)
            {
                IwVector3d origin = PivotPoint;

                IwVector3d diff = ReversePivotPoint - PivotPoint;
                // A zero-length axis leaves diff not unit here, and the orthogonal frames below
                // rest on it.
                diff.Unitize();

                IwVector3d ortho1 = new IwVector3d();
                IwVector3d ortho2 = new IwVector3d();
                IwVector3d ortho3 = new IwVector3d();
                IwVector3d cross = new IwVector3d(); ;

                if (TwistCommand.TwistAxis == IwAxisType.kXAxis)
                {
                    // The helper vector UnitY is used unless the axis is nearly parallel to it,
                    // where the cross product falls under 1e-6 and UnitZ is used instead.
                    diff.CrossProduct(IwVector3d.UnitY, ref cross);
                    if (cross.Length() > 1e-6)
                        cross.CrossProduct(diff, ref ortho2);
                    else
                    {
                        diff.CrossProduct(IwVector3d.UnitZ, ref cross);
                        cross.CrossProduct(diff, ref ortho2);
                    }
                    // The axis direction becomes the gizmo's X axis, matching the X twist axis.
                    ortho1 = diff;
                    ortho2.Unitize();
                    ortho2.CrossProduct(ortho1, ref ortho3);

                    // Transform the transform manipulator to match the selection.
                var newPlacement = new IwAxis2Placement(origin, ortho1, ortho2);

                pivotPointGizmo.LocalPlacement = newPlacement;
                }
                else if (TwistCommand.TwistAxis == IwAxisType.kYAxis)
                {
                   // UnitZ is the helper unless the axis is nearly parallel to it, then UnitX.
                   diff.CrossProduct(IwVector3d.UnitZ, ref ortho1);
                   if (ortho1.Length() > 1e-6)
                        ortho1.CrossProduct(diff, ref ortho2);
                    else
                    {
                        diff.CrossProduct(IwVector3d.UnitX, ref ortho1);
                        ortho1.CrossProduct(diff, ref ortho2);
                    }
                    ortho3 = diff;
                    ortho2.Unitize();
                    ortho2.CrossProduct(ortho3, ref ortho1);

                    // Transform the transform manipulator to match the selection.
                var newPlacement = new IwAxis2Placement(origin, ortho1, ortho3);

                pivotPointGizmo.LocalPlacement = newPlacement;
                }
                else if (TwistCommand.TwistAxis == IwAxisType.kZAxis)
                {
                    // UnitX is the helper unless the axis is nearly parallel to it, then UnitY;
                    // ortho2 is not unitized here, so the placement must accept a non-unit vector.
                    diff.CrossProduct(IwVector3d.UnitX, ref cross);
                    if (cross.Length() > 1e-6)
                        diff.CrossProduct(IwVector3d.UnitX, ref ortho2);
                    else
                    {
                        diff.CrossProduct(IwVector3d.UnitY, ref ortho2);
                    }
                    ortho2.CrossProduct(diff, ref ortho1);

                    ortho3 = diff;

                    // Transform the transform manipulator to match the selection.
                    var newPlacement = new IwAxis2Placement(origin, ortho1, ortho2);

                    pivotPointGizmo.LocalPlacement = newPlacement;
                }
            }
        }

        public void SnapEndPointGizmoPlacementToSelection()
        {
            if (SubDExec.CurrentSelection != null)
            {
                IwVector3d origin = ReversePivotPoint;

                // The end point gizmo's Z axis is made to point along the twist axis by taking the
                // pivot gizmo's two other axes as its X and Y, so the extrude arrow slides along
                // the axis.
                if (TwistCommand.TwistAxis == IwAxisType.kXAxis)
                {

                    IwAxis2Placement newPlacement = new IwAxis2Placement(origin, pivotPointGizmo.LocalPlacement.YAxis,
                        pivotPointGizmo.LocalPlacement.ZAxis);

                    endPointGizmo.LocalPlacement = newPlacement;
                }

                else if (TwistCommand.TwistAxis == IwAxisType.kYAxis)
                {
                    IwAxis2Placement newPlacement = new IwAxis2Placement(origin, pivotPointGizmo.LocalPlacement.ZAxis,
                        pivotPointGizmo.LocalPlacement.XAxis);

                    endPointGizmo.LocalPlacement = newPlacement;
                }
                else if (TwistCommand.TwistAxis == IwAxisType.kZAxis)
                {
                    IwAxis2Placement newPlacement = new IwAxis2Placement(origin, pivotPointGizmo.LocalPlacement.XAxis,
                        pivotPointGizmo.LocalPlacement.YAxis);

                    endPointGizmo.LocalPlacement = newPlacement;
                }
                // Resets the gizmo after its placement has been replaced.
                endPointGizmo.Invalidate(ValidationTypes.kReset);
            }

        }

    }


}
