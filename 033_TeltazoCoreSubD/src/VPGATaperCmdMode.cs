/*
 * Drives an interactive taper deformation of a SubD object. BeginMode finds the longest axis of
 * the object's local bounding box and lays a start-to-end segment along that axis, creates three
 * gizmos, and hands the command to the base mode. Gizmo callbacks and command property changes
 * update the TaperSelectedCmd. SendCommand then builds an IwTaperDeformer from the segment and
 * sends the command again, undoing the previous send after the first one. The fields startPoint,
 * endPoint, height and placement are the shared state: the Snap methods place the gizmos from them
 * and read PivotPointGizmo's axes, so the gizmos must exist before any snap runs.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGADatabase;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.SolidsSharp.Construction;
using System.ComponentModel;
using Teltazo.VPGAGeogram;
using Teltazo.VPGASubObjectCommands.SubDModelingCommands;

namespace Teltazo.CoreSubD
{
    public class VPGATaperCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Mouse-wheel gizmo whose value is copied into TaperCurveStrength; it sits at the midpoint
        /// of the taper segment.
        /// </summary>
        private MouseWheelGizmo curvatureGizmo { get; set; }
        /// <summary>
        /// Mouse-wheel gizmo whose value is copied into TaperAmount; it sits at endPoint.
        /// </summary>
        private MouseWheelGizmo taperGizmo { get; set; }
        /// <summary>
        /// Transform gizmo at startPoint. Its local axes orient the other two gizmos, and dragging
        /// it moves or turns the taper segment through UpdateAxisGizmo.
        /// </summary>
        private TransformGizmo PivotPointGizmo { get; set; }
        /// <summary>
        /// Ends of the taper segment, computed from the object's local bounding box. endPoint minus
        /// startPoint gives the deformer both its axis direction and its length.
        /// </summary>
        private IwVector3d startPoint;
        private IwVector3d endPoint;
        /// <summary>
        /// Base point of the segment, written by BeginMode, CreateTaperDeformerAttributes and
        /// UpdateAxisGizmo before startPoint is set from it.
        /// </summary>
        private IwVector3d placement;
        /// <summary>
        /// Object's NodePlacement, refreshed in BeginMode and on every Render. It is the first
        /// argument of each new deformer.
        /// </summary>
        private IwAxis2Placement origin;
        /// <summary>
        /// Placement created in BeginMode whose Origin follows the segment's base point. It is
        /// passed to the deformer as its second placement.
        /// </summary>
        private IwAxis2Placement gizmoOrigin;
        public TaperSelectedCmd TaperCmd { get; set; }
        public IwTaperDeformer taperDeformer { get; set; }
        /// <summary>
        /// Two-point polyline that Render draws in red. It is cleared and refilled whenever the
        /// segment changes, and is empty after EndMode.
        /// </summary>
        IwTArray<IwVector3d> longLine = new IwTArray<IwVector3d>();
        /// <summary>
        /// Box extent along the taper axis. UpdateAxisGizmo reuses it, so turning the pivot gizmo
        /// keeps the segment length.
        /// </summary>
        private double height;
        /// <summary>
        /// Local bounding box captured once in BeginMode. CreateTaperDeformerAttributes recomputes
        /// the segment from it, not from the current deformed mesh.
        /// </summary>
        private IwExtent3d m_savedSelectionBox = new IwExtent3d();
        /// <summary>
        /// Last SwitchTaperDirection value seen by OnCommandPropChange; the segment is rebuilt only
        /// when the command's value differs from it.
        /// </summary>
        private bool m_switchTaperDirection = false;
        /// <summary>
        /// True until the first SendCommand of a session. After that, each send undoes the previous
        /// one first.
        /// </summary>
        private bool firstDeform = true;

        public VPGATaperCmdMode() 
            : base()
        {
            firstDeform = true;
            taperDeformer = new IwTaperDeformer();
        }

        public override void SendCommand()
        {
            // Example: start (0,0,0) and end (0,0,4) give axis vector (0,0,4) and midpoint
            // (0,0,2). The amount, curve strength, direction and curve type come from the
            // command's current values.
            taperDeformer = new IwTaperDeformer(origin, endPoint - startPoint, gizmoOrigin, startPoint + 0.5 * (endPoint - startPoint),
                TaperCmd.TaperAmount, TaperCmd.TaperCurveStrength, TaperCmd.TaperDirection, TaperCmd.TaperCurveType);
            TaperCmd.taperDeformer = taperDeformer;
            // The first send applies the taper directly. Later sends call Undo first, so each
            // parameter change replaces the last taper instead of stacking another one on the
            // already tapered mesh.
            if (firstDeform)
            {
                TaperCmd.Send();
                firstDeform = !firstDeform;
            }
            else
            {
                SubDExec.Undo();
                TaperCmd.Send();
            }
           
        }

        /// <summary>
        /// Rebuilds the segment from the saved box for the current TaperDirection. The nine values
        /// fall into three groups by their last letter. The segment starts at the box minimum on
        /// that axis, centred on the other two axes, and runs the full box extent. If the direction
        /// matches none of them, placement and height keep their earlier values and the offset
        /// stays UnitX of length one.
        /// </summary>
        public void CreateTaperDeformerAttributes()
        {
            IwVector3d originalEndPoint = IwVector3d.UnitX;
            this.SubDExec.ControlMesh.GetPolyVertices();
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YinX)
            {
                originalEndPoint = new IwVector3d(1, 0, 0);
                placement.x = m_savedSelectionBox.Min.x;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.x - m_savedSelectionBox.Min.x;
                originalEndPoint *= height;

            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZinX)
            {
                originalEndPoint = new IwVector3d(1, 0, 0);
                placement.x = m_savedSelectionBox.Min.x;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.x - m_savedSelectionBox.Min.x;
                originalEndPoint *= height;

            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinX)
            {
                originalEndPoint = new IwVector3d(1, 0, 0);
                placement.x = m_savedSelectionBox.Min.x;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.x - m_savedSelectionBox.Min.x;
                originalEndPoint *= height;
            }

            // Example: box min (0,0,0) and max (2,4,6) with a Y-group direction give placement
            // (1,0,3), height 4 and endPoint (1,4,3).
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinY)
            {
                originalEndPoint = new IwVector3d(0, 1, 0);
                placement.y = m_savedSelectionBox.Min.y;
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.y - m_savedSelectionBox.Min.y;
                originalEndPoint *= height;

            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZinY)
            {
                originalEndPoint = new IwVector3d(0, 1, 0);
                placement.y = m_savedSelectionBox.Min.y;
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.y - m_savedSelectionBox.Min.y;
                originalEndPoint *= height;

            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YinY)
            {
                originalEndPoint = new IwVector3d(0, 1, 0);
                placement.y =  m_savedSelectionBox.Min.y;
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.y - m_savedSelectionBox.Min.y;
                originalEndPoint *= height;
            }

            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinZ)
            {
                originalEndPoint = new IwVector3d(0, 0, 1);
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = m_savedSelectionBox.Min.z;
                height = m_savedSelectionBox.Max.z - m_savedSelectionBox.Min.z;
                originalEndPoint *= height;

            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YinZ)
            {
                originalEndPoint = new IwVector3d(0, 0, 1);
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = m_savedSelectionBox.Min.z;
                height = m_savedSelectionBox.Max.z - m_savedSelectionBox.Min.z;
                originalEndPoint *= height;

            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZinZ)
            {
                originalEndPoint = new IwVector3d(0, 0, 1);
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = m_savedSelectionBox.Min.z;
                height = m_savedSelectionBox.Max.z - m_savedSelectionBox.Min.z;
                originalEndPoint *= height;
            }

            // The segment always runs from the box minimum toward the maximum, and the optional
            // swap below reverses it.
            startPoint = placement;
            endPoint = startPoint + originalEndPoint;

            // Swapping the ends reverses the vector later passed to the deformer, so the taper
            // runs from the opposite end of the box.
            if (TaperCmd.SwitchTaperDirection)
            {
                IwVector3d temp = startPoint;
                startPoint = endPoint;
                endPoint = temp;
            }

            longLine.Clear();
            longLine.Add(startPoint);
            longLine.Add(endPoint);
            // The gizmo frame and the three gizmos are moved to the new segment. The snap calls
            // dereference the gizmos, so CreateGizmos must have run first.
            gizmoOrigin.Origin = startPoint;
            SnapAxisToggleGizmoPlacement();
            SnapCurvatureGizmoPlacement();
            SnapTaperGizmoPlacement();
        }
        public override string ToStringDetailed(int mode)
        {
            return ("Taper");
        }

        /// <summary>
        /// Help text is drawn only in the active viewport. The taper and curvature gizmos are
        /// snapped again each frame to follow the segment, and the mesh is flagged as modified and
        /// invalidated so the deformed result is redrawn. origin is then refreshed for the next
        /// SendCommand.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                string[] Text = { "Adjust Parameters", "Right Click to Accept" };
                Viewport.DrawHelpStringsOnScreen(Text, 5, 30, Global.PlatformSettings.TextColor);
            }
            SnapTaperGizmoPlacement();
            SnapCurvatureGizmoPlacement();
            // Draws the axis only when it holds both ends; after EndMode clears it, nothing is
            // drawn.
            if (longLine.Size == 2)
            {
                viewport.DrawScreenSpaceLine(longLine[0], longLine[1], 1.0, System.Windows.Media.Colors.Red);
            }
            SubDExec.OnMeshModified(GeomOperationTypes.kGeomModified);
            SubDObject.Invalidate(ValidationTypes.kAllResults);
            origin = SubDObject.NodePlacement;
        }

        /// <summary>
        /// Each gizmo is set to null after disposal, so a second call, or ShowGizmos after
        /// deletion, does nothing.
        /// </summary>
        public override void DeleteGizmos()
        {

            if (taperGizmo != null)
            {
                taperGizmo.Dispose();
                taperGizmo = null;
            }

            if (PivotPointGizmo != null)
            {
                PivotPointGizmo.Dispose();
                PivotPointGizmo = null;
            }

            if (curvatureGizmo != null)
            {
                curvatureGizmo.Dispose();
                curvatureGizmo = null;
            }
        }

        /// <summary>
        /// Without a selection it flags ErrorStartingMode and returns before any gizmo is created.
        /// </summary>
        public override void CreateGizmos()
        {
            if (SubDExec.CurrentSelection == null)
            {
                ErrorStartingMode = true;
                return;
            }
            PivotPointGizmo = new TransformGizmo("PivotPointGizmo", Global.OpenContext.GizmoObjContainer, SubDObject, UpdateAxisGizmo, null);
            PivotPointGizmo.displayScale = false;
            curvatureGizmo = new MouseWheelGizmo("TwistAngleGizmo", Global.OpenContext.GizmoObjContainer, SubDObject, 100, UpdateCurvatureGizmo, true);
            curvatureGizmo.isIntegerValue = false;
            // Both wheel gizmos start at zero. The command's amount and curve strength change only
            // when their callbacks fire.
            curvatureGizmo.EditValue = 0;
            taperGizmo = new MouseWheelGizmo("TaperGizmo", Global.OpenContext.GizmoObjContainer, SubDObject, 100, UpdateTaperGizmo, true);
            taperGizmo.isIntegerValue = false;
            taperGizmo.EditValue = 0;
            SnapGizmoPlacements();
        }

        /// <summary>
        /// Runs on each wheel change. The gizmo's value becomes the curve strength and the taper is
        /// sent again.
        /// </summary>
        public void UpdateCurvatureGizmo(IwObjectInWorld node, MouseWheelGizmo gizmo)
        {
            TaperCmd.TaperCurveStrength = curvatureGizmo.EditValue;
            SendCommand();
        }

        /// <summary>
        /// Same as the curvature callback, but for TaperAmount, and it does nothing when there is
        /// no selection.
        /// </summary>
        public void UpdateTaperGizmo(IwObjectInWorld node, MouseWheelGizmo gizmo)
        {
            if (SubDExec.CurrentSelection == null)
            {
                return;
            }
            TaperCmd.TaperAmount = taperGizmo.EditValue;
            SendCommand();
        }

        /// <summary>
        /// Picks the pivot gizmo's local axis that matches the direction group, makes it unit
        /// length, and rebuilds the segment from the gizmo origin with the saved height. Example:
        /// height 4 and gizmo YAxis (0,2,0) for a Y-group direction give endPoint = origin +
        /// (0,4,0). The local endPoint shadows the field, which is reached through this.
        /// </summary>
        public void UpdateAxisGizmo(IwObjectInWorld node, TransformGizmo gizmo, bool executeTrans)
        {
            IwVector3d endPoint = new IwVector3d();
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinX || TaperCmd.TaperDirection == IwTaperAxisToggle.YinX ||TaperCmd.TaperDirection == IwTaperAxisToggle.ZinX)
            {
                endPoint = gizmo.LocalPlacement.XAxis;   
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinY || TaperCmd.TaperDirection == IwTaperAxisToggle.YinY || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinY)
            {
                endPoint = gizmo.LocalPlacement.YAxis;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinZ || TaperCmd.TaperDirection == IwTaperAxisToggle.YinZ || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinZ)
            {
                endPoint = gizmo.LocalPlacement.ZAxis;
            }

            this.startPoint = gizmo.LocalPlacement.Origin;
            endPoint.Unitize();
            this.placement = this.startPoint;
            // The new segment always runs along the gizmo axis's positive direction, whatever
            // SwitchTaperDirection holds.
            this.endPoint = this.startPoint + this.height * endPoint;
            longLine.Clear();
            longLine.Add(this.startPoint);
            longLine.Add(this.endPoint);
            gizmoOrigin.Origin = this.placement;
            SnapGizmoPlacements();
            SendCommand();
        }
        
        /// <summary>
        /// Handles PropertyChanged from a command this mode created. Only a change of
        /// SwitchTaperDirection rebuilds the segment from the saved box. Any other change keeps the
        /// current segment and only snaps the gizmos and sends the taper again.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (TaperCmd.SwitchTaperDirection != m_switchTaperDirection)
            {
                m_switchTaperDirection = TaperCmd.SwitchTaperDirection;
                CreateTaperDeformerAttributes();
            }
            SnapGizmoPlacements();
            SendCommand();
            SubDObject.Invalidate(ValidationTypes.kAllResults);
            Global.RepaintAllViews();
        }

        public override void ShowGizmos()
        {
            if (curvatureGizmo != null)
                curvatureGizmo.IsVisible = true;
            if (PivotPointGizmo != null)
                PivotPointGizmo.IsVisible = true;
            if (taperGizmo != null)
                taperGizmo.IsVisible = true;
        }

        /// <summary>
        /// Taper and curvature are snapped first, so they read the pivot gizmo's axes as they were
        /// before the pivot itself is snapped.
        /// </summary>
        public override void SnapGizmoPlacements()
        {
            SnapTaperGizmoPlacement();
            SnapCurvatureGizmoPlacement();
            SnapAxisToggleGizmoPlacement();
        }

        /// <summary>
        /// Places the taper gizmo at endPoint. Its frame comes from the segment direction and cross
        /// products with the pivot gizmo's local axes, and the direction group decides which
        /// vectors fill the two axis arguments of IwAxis2Placement.
        /// </summary>
        public void SnapTaperGizmoPlacement()
        {
            IwVector3d currentVector = this.endPoint - this.startPoint;
            IwAxis2Placement placement = new IwAxis2Placement();
            IwVector3d zAxis = new IwVector3d(), xAxis = new IwVector3d();
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinZ || TaperCmd.TaperDirection == IwTaperAxisToggle.YinZ || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinZ)
            {
                currentVector.CrossProduct(PivotPointGizmo.LocalPlacement.XAxis, ref xAxis);
                currentVector.CrossProduct(PivotPointGizmo.LocalPlacement.YAxis, ref zAxis);
                placement = new IwAxis2Placement(this.endPoint, zAxis, xAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinX || TaperCmd.TaperDirection == IwTaperAxisToggle.YinX || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinX)
            {
                IwVector3d yAxis = new IwVector3d();
                currentVector.CrossProduct(this.PivotPointGizmo.LocalPlacement.YAxis, ref yAxis);
                currentVector.CrossProduct(this.PivotPointGizmo.LocalPlacement.ZAxis, ref xAxis);
                placement = new IwAxis2Placement(this.endPoint, currentVector, xAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinY || TaperCmd.TaperDirection == IwTaperAxisToggle.YinY || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinY)
            {
                currentVector.CrossProduct(PivotPointGizmo.LocalPlacement.ZAxis, ref zAxis);
                placement = new IwAxis2Placement(this.endPoint, zAxis, currentVector);
            }

            taperGizmo.LocalPlacement = placement;
        }

        /// <summary>
        /// Builds the frame the same way as the axis-toggle snap but centres it at the segment
        /// midpoint. Example: start (0,0,0) and end (0,0,4) put it at (0,0,2).
        /// </summary>
        public void SnapCurvatureGizmoPlacement()
        {
            IwAxis2Placement placement = new IwAxis2Placement();
            IwVector3d zAxis = new IwVector3d(), xAxis = new IwVector3d(), yAxis = new IwVector3d();
            IwVector3d endPoint = this.endPoint - this.startPoint;
            IwVector3d startPoint = this.startPoint + 0.5 * (this.endPoint - this.startPoint);
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinZ || TaperCmd.TaperDirection == IwTaperAxisToggle.YinZ || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinZ)
            {
                endPoint.CrossProduct(this.PivotPointGizmo.LocalPlacement.XAxis, ref xAxis);
                this.PivotPointGizmo.LocalPlacement.YAxis.CrossProduct(endPoint, ref yAxis);
                placement = new IwAxis2Placement(startPoint, yAxis, xAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinX || TaperCmd.TaperDirection == IwTaperAxisToggle.YinX || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinX)
            {
                endPoint.CrossProduct(this.PivotPointGizmo.LocalPlacement.YAxis, ref yAxis);
                this.PivotPointGizmo.LocalPlacement.ZAxis.CrossProduct(endPoint, ref xAxis);
                placement = new IwAxis2Placement(startPoint, endPoint, xAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinY || TaperCmd.TaperDirection == IwTaperAxisToggle.YinY || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinY)
            {
                endPoint.CrossProduct(this.PivotPointGizmo.LocalPlacement.ZAxis, ref zAxis);
                placement = new IwAxis2Placement(startPoint, zAxis, endPoint);
            }
            curvatureGizmo.LocalPlacement = placement;
        }

        /// <summary>
        /// Places the pivot gizmo at startPoint, with its frame built from the segment direction
        /// and its own current local axes.
        /// </summary>
        public void SnapAxisToggleGizmoPlacement()
        {
            IwAxis2Placement placement = new IwAxis2Placement();
            IwVector3d zAxis = new IwVector3d(), xAxis = new IwVector3d(), yAxis = new IwVector3d();
            IwVector3d endPoint = this.endPoint - startPoint;
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinZ || TaperCmd.TaperDirection == IwTaperAxisToggle.YinZ || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinZ)
            {
                endPoint.CrossProduct(this.PivotPointGizmo.LocalPlacement.XAxis, ref xAxis);
                this.PivotPointGizmo.LocalPlacement.YAxis.CrossProduct(endPoint, ref yAxis);
                placement = new IwAxis2Placement(this.startPoint, yAxis, xAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinX || TaperCmd.TaperDirection == IwTaperAxisToggle.YinX || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinX)
            {
                endPoint.CrossProduct(this.PivotPointGizmo.LocalPlacement.YAxis, ref yAxis);
                this.PivotPointGizmo.LocalPlacement.ZAxis.CrossProduct(endPoint, ref xAxis);
                placement = new IwAxis2Placement(this.startPoint, endPoint, xAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XinY || TaperCmd.TaperDirection == IwTaperAxisToggle.YinY || TaperCmd.TaperDirection == IwTaperAxisToggle.ZinY)
            {
                endPoint.CrossProduct(this.PivotPointGizmo.LocalPlacement.ZAxis, ref zAxis);
                placement = new IwAxis2Placement(this.startPoint, zAxis, endPoint);
            }
            PivotPointGizmo.LocalPlacement = placement;
        }

        /// <summary>
        /// Forwards the cursor position to the gizmo container so that an active gizmo drag follows
        /// the mouse.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            int x, y; // x, y is set to the mouse location in window-relative
                      //   coordinates.
            x = mData.X;
            y = mData.Y;
            double scale = 1;
            scale = 1 - IwMath.ComputeBlend((scale), 2, 1, 1);
            Global.OpenContext.GizmoObjContainer.OnMove(x, y, scale);
        }

        /// <summary>
        /// Uses the passed command when there is one; otherwise it creates a command and subscribes
        /// to its property changes. Only a created command is subscribed to.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (workingCommand != null)
            {
                TaperCmd = workingCommand as TaperSelectedCmd;

            }
            else
            {
                
                TaperCmd = new TaperSelectedCmd(SubDExec);
                // This default is overwritten by whichever axis branch below runs.
                TaperCmd.TaperDirection = IwTaperAxisToggle.XinZ;
                TaperCmd.PropertyChanged += OnCommandPropChange;
            }
            // The axis follows the longest box direction. Example: box (0,0,0) to (2,4,6), if Z is
            // longest, gives direction XinZ, height 6 and endPoint = placement + (0,0,6). If no
            // branch matches, the segment has length 1 along Z.
            m_savedSelectionBox = SubDObject.LocalBoundingBox;
            IwAxisType dir = VPGATwistTranformCmdMode.FindLargestDirection(m_savedSelectionBox);
            IwVector3d originalEndPoint = new IwVector3d(0,0,1);
            height = 1;
            // Gizmos are created here before placement, startPoint and endPoint are set below.
            CreateGizmos();
            if (dir == IwAxisType.kZ)
            {
                TaperCmd.TaperDirection = IwTaperAxisToggle.XinZ;
                originalEndPoint = IwVector3d.UnitZ;
                height = m_savedSelectionBox.Max.z - m_savedSelectionBox.Min.z;
                placement = m_savedSelectionBox.Evaluate(0.5, 0.5, 0);
            }
            else if (dir == IwAxisType.kY)
            {
                TaperCmd.TaperDirection = IwTaperAxisToggle.XinY;
                originalEndPoint = IwVector3d.UnitY;
                height = m_savedSelectionBox.Max.y - m_savedSelectionBox.Min.y;
                placement = m_savedSelectionBox.Evaluate(0.5, 0, 0.5);
            }
            else if (dir == IwAxisType.kX)
            {
                TaperCmd.TaperDirection = IwTaperAxisToggle.YinX;
                originalEndPoint = IwVector3d.UnitX;
                height = m_savedSelectionBox.Max.x - m_savedSelectionBox.Min.x;
                placement = m_savedSelectionBox.Evaluate(0, 0.5, 0.5);
            }
            origin = SubDObject.NodePlacement;
            gizmoOrigin = new IwAxis2Placement(placement);
            originalEndPoint *= height;
            startPoint = placement;
            endPoint = startPoint + originalEndPoint;
            longLine.Clear();
            longLine.Add(startPoint);
            longLine.Add(endPoint);
            // The base mode starts only after the segment and longLine are ready.
            base.BeginMode(TaperCmd);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Releasing the right button accepts the result by popping the mode. Any other release
        /// ends the gizmo drag, first snapping the gizmos when command gizmos are enabled.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            if (mData.RightButton )
            {
                Global.CommandModeController.PopCommandMode(true, false);
                Global.RepaintAllViews();
                return;
            }
            else
            {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();
                Global.OpenContext.GizmoObjContainer.OnEnd();
            }
        }
        /// <summary>
        /// Right presses are ignored so that the right button acts only on release, in MouseUp.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData mouseData = mData;
            if (mouseData.RightButton == true)
            {
                return;
            }
            Global.OpenContext.GizmoObjContainer.OnBegin(mouseData.X, mouseData.Y);
        }
        /// <summary>
        /// Resetting firstDeform keeps the next session's first send from undoing this session's
        /// taper. The property grid is then handed back to the object.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            DeleteGizmos();
            longLine.Clear();
            firstDeform = true;
            base.EndMode(cancelCommand);
            GlobalFramework.UICallback.SetPropertyGridObject(SubDObject);
        }
        public override string ToString()
        {
            return "Taper Command Mode";
        }

       
    }
}
