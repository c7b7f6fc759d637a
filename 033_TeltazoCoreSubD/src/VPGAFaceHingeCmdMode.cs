/*
 * Runs an interactive mode that hinges the selected SubD faces about an edge the user picks.
 * BeginMode creates a FaceHingeCmd, routes its PropertyChanged to OnCommandPropChange and shows it
 * in the property grid. While RequirePickEdges is true, MouseMove keeps the edge under the cursor
 * in SelectedPoints[0]. A MouseDown on an edge sends the command with that edge's id, turns
 * picking off and builds a segment-count wheel gizmo and a hinge-angle arrow gizmo. Both gizmos
 * sit on a frame derived from the selected faces' normal, their center and the edge direction, and
 * write their values back into the command; gizmosInit guards every access to them.
 */
using System;
using System.Windows;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BaseGeometry;
using Teltazo.SolidsSharp.Operations;
using Teltazo.SkeletonAndSkin;

namespace Teltazo.CoreSubD
{
    public class VPGAFaceHingeCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Created anew in each BeginMode; receives the hinge edge id, section count and rotation
        /// angle.
        /// </summary>
        public FaceHingeCmd FaceHingeCommand;
        /// <summary>
        /// Edge taken from the pick on MouseDown; CreateGizmos does nothing while it is null.
        /// </summary>
        IwPolyEdge hingeEdge;
        /// <summary>
        /// Set only once CreateGizmos has built both gizmos, and cleared by EndMode and
        /// DeleteGizmos.
        /// </summary>
        public bool gizmosInit;

        /// <summary>
        /// Foot of the perpendicular from the selection center onto the hinge edge line; the angle
        /// gizmo rotates about it.
        /// </summary>
        IwVector3d rotationCenter;
        /// <summary>
        /// Unit direction from startVert to endVert, taken after CreateGizmos has oriented the
        /// endpoints.
        /// </summary>
        IwVector3d edgeVector;
        /// <summary>
        /// Selection center in world space, refreshed by each CalculateNormalSelectedFaces call.
        /// </summary>
        IwVector3d placement;
        /// <summary>
        /// Sum of the selected faces' world-space normals, unitized.
        /// </summary>
        IwVector3d normalVectorSelectedFaces;
        /// <summary>
        /// Info displays near the cursor are drawn 15 pixels right of and below this point.
        /// </summary>
        IwVector2d lastMouseMove; //Where was the previous mouse move

        public IwTArray<FaceHingeCmd> faceExtrudeCommands = new IwTArray<FaceHingeCmd>();

        // For temporary use as needed
        IwPolyVertex startVert = new IwPolyVertex(IwVector3d.Zero, 0.0001);
        /// <summary>
        /// CreateGizmos refills both vertices from the hinge edge and may swap the two references,
        /// so neither is tied to one edge end.
        /// </summary>
        IwPolyVertex endVert = new IwPolyVertex(IwVector3d.Zero, 0.0001);

        IwTArray<IwPolyEdge> tmpEdges = new IwTArray<IwPolyEdge>();

        /// <summary>
        /// The mode starts in the edge-picking phase.
        /// </summary>
        public VPGAFaceHingeCmdMode() : base()
        {
           RequirePickEdges = true;
           oneSelectedPointsPrompt = "Pick Edge to Hinge";
        }

        /// <summary>
        /// Needs a PolyFaceSelection and a pick in SelectedPoints[0] that hit an edge; only the
        /// edge's UniqueId is passed to the command.
        /// </summary>
        public override void SendCommand()
        {
            // Set the command inside of the SubD Commands here
            IwAssert.NotNull(this.SubDExec.CurrentSelection as PolyFaceSelection);

            IwPolyEdge polyEdge = this.SelectedPoints[0].subObjectHit as IwPolyEdge;
            FaceHingeCommand.MajorPolyEdge = polyEdge.UniqueId;

            FaceHingeCommand.Send();
        }

        /// <summary>
        /// Null until CreateGizmos runs and again after DeleteGizmos.
        /// </summary>
        MouseWheelGizmo NumSegmentsGizmo { get; set; }

        CurvedArrowGizmo HingeAngleGizmo { get; set; }

        /// <summary>
        /// Reports one execution once gizmos exist, none before.
        /// </summary>
        public override int GetCommandExecuteCount()
        {
            if (!gizmosInit) return 0;
            else
                return 1;

        }

        public override bool HasGizmos()
        {
            return true;
        }

        /// <summary>
        /// True only while the wheel or the rotate handle is grabbed, and always false before
        /// gizmos exist.
        /// </summary>
        public override bool IsAnyGizmoSelected()
        {
            if (gizmosInit)
            {
                if (NumSegmentsGizmo.wheelSelected || HingeAngleGizmo.yRotateSelected)
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Only the wheel's value is applied, truncated toward zero, so 3.7 gives 3 sections;
        /// values for the angle gizmo are ignored here.
        /// </summary>
        public override void SetSelectedGizmoValue(double value)
        {
            if (gizmosInit)
            {
                if (NumSegmentsGizmo.wheelSelected)
                {
                    FaceHingeCommand.NumberSections = (int)value;
                }
            }
        }

        /// <summary>
        /// Keeps the section count at 1 or more: an edit value of 2.9 gives 2 sections, while 0.5
        /// fails the first test and both the gizmo and the command are reset to 1.
        /// </summary>
        public void UpdateNumSegmentGizmo(IwObjectInWorld node, MouseWheelGizmo gizmo)
        {
            if (NumSegmentsGizmo.EditValue >= 1)
            {
                FaceHingeCommand.NumberSections = (int)NumSegmentsGizmo.EditValue;
            }

            if (NumSegmentsGizmo.EditValue < 1)
            {
                NumSegmentsGizmo.EditValue = 1;
                FaceHingeCommand.NumberSections = 1;
            }
        }

        /// <summary>
        /// The gizmo's angle is added as an increment to the command's current angle, so 30 degrees
        /// plus a 5 degree drag gives 35; re-snapping then rebuilds the gizmo meshes.
        /// </summary>
        public void UpdateHingeAngleGizmo(IwObjectInWorld node, CurvedArrowGizmo gizmo)
        {
            double degrees;

            degrees = FaceHingeCommand.RotationAngle.InDegrees();
            degrees += (double) HingeAngleGizmo.RotationAngle;
            Angle angle = new Angle(AngleUnits.Degrees, degrees);
            FaceHingeCommand.RotationAngle = angle;
            SnapGizmosToSelection();
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport);

            // The live value follows the cursor only while its gizmo is grabbed.
            if (NumSegmentsGizmo != null && NumSegmentsGizmo.wheelSelected)
            {
                GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(FaceHingeCommand.NumberSections, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.Integer, false);
            }

            if (HingeAngleGizmo != null && HingeAngleGizmo.yRotateSelected)
            {
                GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(FaceHingeCommand.RotationAngle.AngleInUnits, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.Angle, false);
            }

            // Help prompts appear only in the active viewport, so they aren't drawn once per view.
            if (viewport == Global.ActiveViewport)
            {
                string[] prompts = new string[2];
                prompts[0] = "Select edge to define hinge pivot";
                prompts[1] = "Right Click to Accept";
                Viewport.DrawHelpStringsOnScreen(prompts, 5, 30, Global.PlatformSettings.TextColor);
            }

        }

        /// <summary>
        /// With a pick present, clears it and invalidates the SubD object so the mode's execution
        /// runs again; with nothing picked, pops this mode.
        /// </summary>
        public override void Accept()
        {
            if (this.SelectedPoints.Size > 0)
            {
                this.SelectedPoints.ReSet();
                this.FirstPoint = true;
				this.SubDObject.Invalidate(ValidationTypes.SubDModeExecute | ValidationTypes.BoundingBox | ValidationTypes.Mesh | ValidationTypes.Chamfer | ValidationTypes.Node | 
                    ValidationTypes.Plan | ValidationTypes.Placement | ValidationTypes.Render | ValidationTypes.Tesselation);
                Global.RepaintAllViews();
            }
            else
            {
                Global.CommandModeController.PopCommandMode(false, false);
                Global.RepaintAllViews();
            }
        }

        public void FinishCommand()
        {
        }

        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// The gizmo container gets the press first so a drag can start; then a single pick on an
        /// edge commits the hinge.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData mouseData;
            mouseData = mData;

            this.MouseIsDown = true;
            lastMouseMove = new IwVector2d((double)mData.X, (double)mData.Y);

            if (NumSegmentsGizmo != null || HingeAngleGizmo != null)
            {
                Global.OpenContext.GizmoObjContainer.OnBegin(mouseData.X, mouseData.Y);
            }

            if (SelectedPoints.Size == 1)
            {
                IwSelectedPoint selPoint;
                selPoint = SelectedPoints[0];
                if (selPoint.objectHit != null)
                {
                    IwPolyEdge polyEdge;
                    polyEdge = selPoint.subObjectHit as IwPolyEdge;

                    hingeEdge = polyEdge;
                    if (hingeEdge != null)
                    {
                        // SendCommand must come before Accept, because Accept empties
                        // SelectedPoints, which SendCommand reads.
                        SendCommand();
                        oneSelectedPointsPrompt = null;
                        Accept();
                        // Turning picking off stops MouseMove from refilling SelectedPoints;
                        // CreateGizmos needs hingeEdge, which was set just above.
                        RequirePickEdges = false;
                        CreateGizmos();
                        ShowGizmos();
                    }
                }
            }

        }

        /// <summary>
        /// Ends an active gizmo drag and drops any pick; without an active gizmo the release does
        /// nothing.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            IwObjectGizmoContainer gizContainer;
            gizContainer = Global.OpenContext.GizmoObjContainer;

            if (gizContainer.ActiveGizmo != null)
            {
                gizContainer.OnEnd();
                this.SelectedPoints.ReSet();
                return;
            }
        }

        /// <summary>
        /// Runs in two phases: picking updates the single pick slot, and gizmo editing re-snaps the
        /// gizmos.
        /// </summary>
        public override void MouseMove(Object sender, IwMouseData mData)
        {
            IwMouseData mouseData;
            mouseData = mData;

            lastMouseMove = new IwVector2d((double)mData.X, (double)mData.Y);

            IwSelectionType selType;
            selType = IwSelectionType.ObjectType;
            Global.ClearSelectionHits();

            IwSelectedPoint selPoint;

            if (RequirePickEdges)
            {
                // The pick may hit nothing; MouseDown checks objectHit before using it.
                selPoint = VPGATopLevelObjects.Selection.PickPoint(mouseData.X, mouseData.Y, IwSubObjectFilterType.PolyEdge, selType, Global.ActiveViewport);
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(selPoint);
                }
                else
                {
                    SelectedPoints[0] = selPoint;
                }

            }
            else
            {
                // When the cursor is over a gizmo, this returns early and skips both the re-snap
                // and the repaint.
                if (this.HitGizmoOnMove(mouseData.X, mouseData.Y))
                {
                    return;
                }

                SnapGizmosToSelection();

            }

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Needs a PolyFaceSelection. It sets placement to the selection center, then sums each
        /// face normal after mapping it into world space by the node placement. For example,
        /// normals (0,0,1) and (1,0,0) sum to (1,0,1), which unitizes to about (0.707,0,0.707).
        /// </summary>
        public void CalculateNormalSelectedFaces()
        {
            PolyFaceSelection ffSel;
            ffSel = this.SubDExec.CurrentSelection as PolyFaceSelection;

            IwTArray<IwPolyFace> faces;
            faces = ffSel.GetSelectedFaces();

            int nTrans = 0;
            IwVector3d normalNullVector;
            normalNullVector = IwVector3d.Zero;
            normalVectorSelectedFaces = IwVector3d.Zero;

            placement = ffSel.GetSelectionCenter(((IwObjectInWorld)GeomObject).NodePlacement, ref nTrans, ref normalNullVector);
            ffSel.GetSelectionTransform(((IwObjectInWorld)GeomObject).NodePlacement, ref nTrans, ref normalNullVector);
            for (int i = 0; i < faces.Size; i++)
            {
                IwVector3d normFace;
                normFace = faces[i].GetNormal(); 
                normalVectorSelectedFaces += ((IwObjectInWorld)GeomObject).NodePlacement.TransformVector(normFace);
            }
            normalVectorSelectedFaces.Unitize();

        }


        /// <summary>
        /// Builds the gizmos and the hinge geometry from hingeEdge.
        /// </summary>
        public override void CreateGizmos()
        {

            if (hingeEdge != null)
            {

                gizmosInit = true;

                NumSegmentsGizmo = new MouseWheelGizmo("NumberSegments", Global.OpenContext.GizmoObjContainer, SubDObject,
                    20, UpdateNumSegmentGizmo, false);
                HingeAngleGizmo = new CurvedArrowGizmo("HingeAngle", Global.OpenContext.GizmoObjContainer, SubDObject, UpdateHingeAngleGizmo);

                CalculateNormalSelectedFaces();

                startVert.InitializeWithValues(hingeEdge.StartPoint, hingeEdge.Tolerance);
                endVert.InitializeWithValues(hingeEdge.EndPoint, hingeEdge.Tolerance);
                IwVector3d startVec;
                startVec = startVert.Point - placement;
                IwVector3d endVec;
                endVec = endVert.Point - placement;

                // Swaps the endpoints when the counter-clockwise angle from startVec to endVec
                // about the face normal is not positive, so edgeVector has the same sense relative
                // to the normal whichever way the edge is stored.
                if (normalVectorSelectedFaces.CCWAngleBetweenInDegrees(startVec, endVec) <= 0)
                {
                    IwPolyVertex tmpVert;
                    tmpVert = startVert;
                    startVert = endVert;
                    endVert = tmpVert;
                }

                edgeVector = endVert.Point - startVert.Point;
                edgeVector.Unitize();
                double t;
                // t is the distance along the unit edge direction to the point nearest the
                // selection center. With start (0,0,0), end (2,0,0) and center (0.5,1,0), t is 0.5
                // and the rotation center is (0.5,0,0).
                IwGeometryUtilities.LineClosestPoint(startVert.Point, edgeVector, placement, out t);
                rotationCenter.x = startVert.Point.x + t * edgeVector.x;
                rotationCenter.y = startVert.Point.y + t * edgeVector.y;
                rotationCenter.z = startVert.Point.z + t * edgeVector.z;

                HingeAngleGizmo.RotationOrigin = rotationCenter;
                SnapGizmosToSelection();

            }
        }

        /// <summary>
        /// Each command property change re-runs Update. Once gizmos exist, it also re-snaps them
        /// and copies the section count back into the wheel, so edits made in the property grid
        /// show on the gizmo. It then invalidates the SubD object and repaints.
        /// </summary>
        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            FaceHingeCmd command;
            command = FaceHingeCommand;

            command.Update();

            if (gizmosInit)
            {
                SnapGizmosToSelection();
                NumSegmentsGizmo.EditValue = command.NumberSections;
            }

            this.SubDObject.Invalidate(ValidationTypes.SubDModeExecute | ValidationTypes.BoundingBox | ValidationTypes.Mesh | ValidationTypes.Chamfer | ValidationTypes.Node |
                    ValidationTypes.Plan | ValidationTypes.Placement | ValidationTypes.Render | ValidationTypes.Tesselation);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Needs both gizmos and an oriented edgeVector. The x axis is the cross product of the
        /// edge direction and the face normal, so it lies in the face plane across the edge, and y
        /// is the normal crossed with x. The frame's origin is the selection center.
        /// </summary>
        public void SnapGizmosToSelection()
        {
            CalculateNormalSelectedFaces();
            IwVector3d xaxis;
            xaxis = new IwVector3d();

            edgeVector.CrossProduct(normalVectorSelectedFaces, ref xaxis);
            IwVector3d yaxis;
            yaxis = new IwVector3d();
            normalVectorSelectedFaces.CrossProduct(xaxis, ref yaxis);

            IwAxis2Placement sketchPlanePlacement = new IwAxis2Placement(placement, xaxis, yaxis);

            NumSegmentsGizmo.LocalPlacement = sketchPlanePlacement;
            NumSegmentsGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1;
            NumSegmentsGizmo.CreateGizmoMesh();

            // Setting the arc radius to the distance from the hinge center to the selection center
            // makes the arc pass through the selection center.
            IwVector3d radiusOffset = sketchPlanePlacement.Origin - rotationCenter;
            double rad = radiusOffset.Length();
            HingeAngleGizmo.Radius = rad;
            HingeAngleGizmo.LocalPlacement = sketchPlanePlacement;
            HingeAngleGizmo.CreateGizmoMesh();

        }

        /// <summary>
        /// PropertyChanged is hooked before the command is shown in the property grid, so edits
        /// made there go through OnCommandPropChange.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            FaceHingeCommand = new FaceHingeCmd(SubDExec);

            FaceHingeCommand.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange);

            base.BeginMode(FaceHingeCommand);

            GlobalFramework.UICallback.SetPropertyGridObject(FaceHingeCommand);
            Global.RepaintAllViews();      
        }

        /// <summary>
        /// Returns to the picking phase for the next use of the mode; the gizmos are not disposed
        /// here.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            gizmosInit = false;
            RequirePickEdges = true;
            this.SelectedPoints.ReSet();
        }

        public override void PauseMode()
        {
            base.PauseMode();
        }


        public override String ToString()
        {
            return "Face Hinge Command";
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }


        /// <summary>
        /// Gizmos that have not been created are skipped.
        /// </summary>
        public override void HideGizmos()
        {
            if (NumSegmentsGizmo != null)
            {
                NumSegmentsGizmo.IsVisible = false;
            }
            if (HingeAngleGizmo != null)
            {
                HingeAngleGizmo.IsVisible = false;
            }
        }

        public override void ShowGizmos()
        {
            if (NumSegmentsGizmo != null)
            {
                NumSegmentsGizmo.IsVisible = true;
            }
            if (HingeAngleGizmo != null)
            {
                HingeAngleGizmo.IsVisible = true;
            }
        }

        /// <summary>
        /// gizmosInit is cleared first, which stops the guarded methods from touching the gizmos;
        /// each gizmo is then disposed and set to null.
        /// </summary>
        public override void DeleteGizmos()
        {
            gizmosInit = false;
            if (NumSegmentsGizmo != null)
            {
                NumSegmentsGizmo.Dispose();
                NumSegmentsGizmo = null;
            }
            if (HingeAngleGizmo != null)
            {
                HingeAngleGizmo.Dispose();
                HingeAngleGizmo = null;
            }
        }
    }
}
