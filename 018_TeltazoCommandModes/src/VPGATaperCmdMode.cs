/*
 * Runs an interactive taper on a SubD object. BeginMode saves the object's local bounding box,
 * picks its longest axis and lays a taper axis from startPoint to endPoint across the full extent
 * of the box. Three gizmos sit on that axis: a transform gizmo at the start that moves and rotates
 * it, a wheel gizmo at the midpoint for curve strength, and a wheel gizmo at the end for taper
 * amount. Each gizmo callback or command property change updates the shared axis fields or the
 * command's values, then calls SendPointCollectionCommand, which builds a fresh IwTaperDeformer.
 * Every snap method derives its frame from startPoint, endPoint and the pivot gizmo's axes, so
 * those must be set before any snapping.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Avalonia.Media;
using Avalonia.Input;
using System.ComponentModel;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SubCommands;
namespace Teltazo.CommandModes
{
    public class VPGATaperCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Sets firstDeform and a default IwTaperDeformer so that taperDeformer is not null before
        /// the first SendPointCollectionCommand builds a real one.
        /// </summary>
        public VPGATaperCmdMode() : base() 
        {
            firstDeform = true;
            taperDeformer = new IwTaperDeformer();
        }

        /// <summary>
        /// Holds the taper axis as two points, start then end, whenever it is filled. Render draws
        /// the red line only when it has two entries, so clearing it hides the line.
        /// </summary>
        IwTArray<IwVector3d> longLine = new IwTArray<IwVector3d>();
        IwVector3d startPoint;
        IwVector3d endPoint;
        /// <summary>
        /// Anchor of the axis: the center of the box face at the minimum of the chosen axis, or the
        /// pivot gizmo's origin after a drag.
        /// </summary>
        IwVector3d placement;
        /// <summary>
        /// The object's node placement. It is refreshed on every Render and passed to each new
        /// deformer.
        /// </summary>
        IwAxis2Placement origin = new IwAxis2Placement(); 
        /// <summary>
        /// Its origin follows the start of the axis and is passed to the deformer alongside origin.
        /// </summary>
        IwAxis2Placement gizmoOrigin = new IwAxis2Placement();
        /// <summary>
        /// Length of the taper axis, which is the box extent along the chosen axis. UpdateAxisGizmo
        /// keeps this length when the axis is rotated.
        /// </summary>
        double height;
        /// <summary>
        /// Captured once in BeginMode. Rebuilding the axis from it is therefore unaffected by the
        /// deformation shown since then.
        /// </summary>
        IwExtent3d m_savedSelectionBox;
        MouseWheelGizmo curvatureGizmo {  get; set; }
        MouseWheelGizmo taperGizmo {  get; set; }
        TransformGizmo PivotPointGizmo { get; set; } 
        public TaperSelectedCmd TaperCmd {  get; set; }
        public IwTaperDeformer taperDeformer { get; set; }
        /// <summary>
        /// Last seen value of TaperCmd.SwitchTaperDirection. OnCommandPropChange compares against
        /// it to detect a toggle in either direction.
        /// </summary>
        bool m_switchTaperDirection = false;
        /// <summary>
        /// True until the first send in a run. BeginMode and EndMode reset it so that each run
        /// starts with a new Send.
        /// </summary>
        bool firstDeform = true;
        /// <summary>
        /// Builds a new deformer from the current axis, using the vector from startPoint to
        /// endPoint and its midpoint, plus the command's amount, curve strength, direction and
        /// curve type, so every call reflects the latest gizmo values. The first call in a run
        /// sends the command; later calls only refresh it through UpdateCommandIfInvalid.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            taperDeformer = new IwTaperDeformer(origin, endPoint - startPoint, 
            gizmoOrigin, startPoint + 0.5 * (endPoint - startPoint), TaperCmd.TaperAmount, TaperCmd.TaperCurveStrength,
             TaperCmd.TaperDirection, TaperCmd.TaperCurveType);
            TaperCmd.taperDeformer = taperDeformer;

            if (TaperCmd != null)
            {
                if (firstDeform)
                {
                    TaperCmd.Send();
                    firstDeform = false;
                }
                else
                {
                    TaperCmd.UpdateCommandIfInvalid();
                }
            }

            return IwStatus.IW_SUCCESS;
        }
        /// <summary>
        /// Rebuilds the axis from the saved box rather than from the dragged pivot, then re-snaps
        /// all three gizmos to it.
        /// </summary>
        public void CreateTaperDeformerAttributes()
        {
            // If the direction matches none of the cases below, taper stays a unit X vector and
            // placement and height keep their previous values.
            IwVector3d taper = IwVector3d.UnitX;
            // Each case puts placement at the center of the box face at the minimum of the axis
            // named first in the direction. It then scales that unit axis by the box extent along
            // it, so the axis spans the whole box.
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYTaper)
            {
                taper = new IwVector3d(1, 0, 0);
                placement.x = m_savedSelectionBox.Min.x;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.x - m_savedSelectionBox.Min.x;
                taper *= height;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisZTaper)
            {
                taper = new IwVector3d(1, 0, 0);
                placement.x = m_savedSelectionBox.Min.x;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.x - m_savedSelectionBox.Min.x;
                taper *= height;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYZTaper)
            {
                taper = new IwVector3d(1, 0, 0);
                placement.x = m_savedSelectionBox.Min.x;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.x - m_savedSelectionBox.Min.x;
                taper *= height;
            }

            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXTaper)
            {
                taper = new IwVector3d(0, 1, 0);
                placement.y = m_savedSelectionBox.Min.y;
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.y - m_savedSelectionBox.Min.y;
                taper *= height;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisZTaper)
            {
                taper = new IwVector3d(0, 1, 0);
                placement.y = m_savedSelectionBox.Min.y;
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.y - m_savedSelectionBox.Min.y;
                taper *= height;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXZTaper)
            {
                taper = new IwVector3d(0, 1, 0);
                placement.y = m_savedSelectionBox.Min.y;
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.z = (m_savedSelectionBox.Max.z + m_savedSelectionBox.Min.z) / 2;
                height = m_savedSelectionBox.Max.y - m_savedSelectionBox.Min.y;
                taper *= height;
            }
            // For a box from (0,0,0) to (2,4,10), placement becomes (1,2,0), height becomes 10 and
            // taper becomes (0,0,10), so endPoint is (1,2,10).
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXTaper)
            {
                taper = new IwVector3d(0, 0, 1);
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = m_savedSelectionBox.Min.z;
                height = m_savedSelectionBox.Max.z - m_savedSelectionBox.Min.z;
                taper *= height;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXYTaper)
            {
                taper = new IwVector3d(0, 0, 1);
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = m_savedSelectionBox.Min.z;
                height = m_savedSelectionBox.Max.z - m_savedSelectionBox.Min.z;
                taper *= height;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisYTaper)
            {
                taper = new IwVector3d(0, 0, 1);
                placement.x = (m_savedSelectionBox.Max.x + m_savedSelectionBox.Min.x) / 2;
                placement.y = (m_savedSelectionBox.Max.y + m_savedSelectionBox.Min.y) / 2;
                placement.z = m_savedSelectionBox.Min.z;
                height = m_savedSelectionBox.Max.z - m_savedSelectionBox.Min.z;
                taper *= height;
            }
            startPoint = placement;
            endPoint = startPoint + taper;
            // Swapping makes the axis run from the maximum face back to the minimum face. In the
            // example above, it runs from (1,2,10) to (1,2,0).
            if (TaperCmd.SwitchTaperDirection == true)
            {
                IwVector3d temp = startPoint;
                startPoint = endPoint;
                endPoint = temp;
            }
            longLine.Clear();
            longLine.Add(startPoint);
            longLine.Add(endPoint);
            gizmoOrigin.Origin = startPoint;
            // The pivot gizmo is placed first so that the curvature and taper gizmos then read its
            // new axes.
            SnapAxisToggleGizmoPlacement();
            SnapCurvatureGizmoPlacement();
            SnapTaperGizmoPlacement();
        }
        public override string ToStringDetailed(int mode)
        {
            return "Taper";
        }
        /// <summary>
        /// Runs for each viewport. It re-snaps the taper and curvature wheels to the current axis,
        /// draws the axis, and marks the mesh modified so that the deformed geometry is redrawn.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                Viewport.DrawHelpStringsOnScreen(new string[] { "Adjust Parameters", "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
            }
           SnapTaperGizmoPlacement();
           SnapCurvatureGizmoPlacement();
            
            if (longLine.Size == 2)
            {
                viewport.DrawScreenSpaceLine(longLine[0], longLine[1], 1, ConvertColors.IwColorFromWMColor(Colors.Red), false);
               
            }

            SubDExec.OnMeshModified(GeomOperationTypes.Geometry);
            SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.AllGraphics | ValidationTypes.AllGraphics);
            // Refreshing origin here means the next SendPointCollectionCommand uses the object's
            // current node placement.
            origin = SubDObject.NodePlacement;
        }

        /// <summary>
        /// Needs startPoint and endPoint already set, because the final SnapGizmoPlacements builds
        /// each gizmo's frame from them. The pivot gizmo is created first because the other snap
        /// methods read its axes. Without a current selection, the mode is flagged as failing to
        /// start and no gizmos are made.
        /// </summary>
        public override void CreateGizmos()
        {
            if (SubDExec.CurrentSelection == null)
            {
                this.ErrorStartingMode = true;
                return;
            }
            PivotPointGizmo = new TransformGizmo("PivotPointGizmo", Global.OpenContext.GizmoObjContainer, SubDObject, this, UpdateAxisGizmo, null);
            PivotPointGizmo.displayScale = false;
            curvatureGizmo = new MouseWheelGizmo("TwistAngleGizmo", Global.OpenContext.GizmoObjContainer, SubDObject, this, 100, UpdateCurvatureGizmo, true);
            curvatureGizmo.isIntegerValue = false;
            // Both wheel values start at zero. Each callback copies the wheel value straight into
            // the command.
            curvatureGizmo.EditValue = 0;
            taperGizmo = new MouseWheelGizmo("TaperGizmo", Global.OpenContext.GizmoObjContainer, SubDObject, this, 100, UpdateTaperGizmo, true);
            taperGizmo.isIntegerValue = false;
            taperGizmo.EditValue = 0;
            SnapGizmoPlacements();
            
            
        }

        /// <summary>
        /// Copies the wheel value into TaperCurveStrength and resends, which rebuilds the deformer
        /// with it.
        /// </summary>
        public void UpdateCurvatureGizmo(object node, MouseWheelGizmo gizmo)
        {

            TaperCmd.TaperCurveStrength = curvatureGizmo.EditValue;
           SendPointCollectionCommand();
        }
        /// <summary>
        /// Ignores the wheel while nothing is selected. Otherwise it copies the value into
        /// TaperAmount and resends.
        /// </summary>
        public void UpdateTaperGizmo(object node, MouseWheelGizmo gizmo)
        {
            if (SubDExec.CurrentSelection == null)
            {
                return;
            }
            TaperCmd.TaperAmount = taperGizmo.EditValue;
           SendPointCollectionCommand();
        }
        /// <summary>
        /// Called when the pivot gizmo moves or rotates. It takes the gizmo axis matching the first
        /// axis of the taper direction, so a rotated gizmo tilts the taper axis.
        /// </summary>
        public void UpdateAxisGizmo(object node, TransformGizmo gizmo, bool executeTrans)
        {
            IwVector3d taperDirection = new IwVector3d();

            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXYTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisYTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXTaper)
            {
                taperDirection = gizmo.LocalPlacement.ZAxis;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYTaper)
            {
                taperDirection = gizmo.LocalPlacement.XAxis;
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXTaper)
            {
                taperDirection = gizmo.LocalPlacement.YAxis;
            }
            // The axis now starts at the dragged pivot and follows its rotated axis. Its length
            // stays at height, which is set in BeginMode and CreateTaperDeformerAttributes.
            startPoint = gizmo.LocalPlacement.Origin;
            // With height 10 and a gizmo Z axis of (0,1,1), unitizing gives about (0,0.707,0.707),
            // so endPoint lies about (0,7.07,7.07) from startPoint.
            taperDirection.Unitize();
            placement = startPoint;
            endPoint = startPoint + height*taperDirection;
            longLine.Clear();
            longLine.Add(startPoint);
            longLine.Add(endPoint);
            gizmoOrigin.Origin = placement;

            // Re-snapping keeps the wheel gizmos on the moved axis before the deformer is rebuilt.
            SnapGizmoPlacements();
            SendPointCollectionCommand();
         }
        /// <summary>
        /// Handles property changes of a TaperSelectedCmd that BeginMode created and subscribed.
        /// </summary>
        public void OnCommandPropChange(Object sender, PropertyChangedEventArgs propChangeArg)
        {
            
            // The axis is rebuilt from the saved box only when the switch flag or the taper
            // direction changes. Any other property change keeps the axis the user dragged.
            if (TaperCmd.SwitchTaperDirection != m_switchTaperDirection || propChangeArg.PropertyName == nameof(TaperSelectedCmd.TaperDirection))
            {
                // Storing the new flag stops the next change from rebuilding again until the flag
                // toggles back.
                m_switchTaperDirection = TaperCmd.SwitchTaperDirection;
                CreateTaperDeformerAttributes();
            }
            // Every property change resends, so changed values such as amount or curve type reach
            // a new deformer.
            SnapGizmoPlacements();
            SendPointCollectionCommand();
            SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.AllGraphics | ValidationTypes.AllGraphics);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Taper and curvature gizmos read the pivot gizmo's axes before
        /// SnapAxisToggleGizmoPlacement resets them, so here they use the pivot frame from the
        /// previous snap.
        /// </summary>
        public override void SnapGizmoPlacements()
        {
            SnapTaperGizmoPlacement();
            SnapCurvatureGizmoPlacement();
            SnapAxisToggleGizmoPlacement();
        }

       /// <summary>
       /// Places the taper wheel at endPoint, with a frame built from cross products of the axis
       /// vector and the pivot gizmo's axes. For an unrotated pivot and an axis (0,0,h), the Z
       /// branch passes (-h,0,0) and (0,h,0) to the placement. If the direction matches no branch,
       /// the gizmo gets a default placement.
       /// </summary>
       public void SnapTaperGizmoPlacement()
        {
            IwVector3d taperDirection = endPoint - startPoint;
            IwAxis2Placement placement = new IwAxis2Placement();
            IwVector3d yAxis = new IwVector3d();
            IwVector3d zAxis = new IwVector3d();
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXYTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisYTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXTaper)
            {
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.XAxis, out zAxis);
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.YAxis, out yAxis);
                placement = new IwAxis2Placement(endPoint, yAxis, zAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYTaper)
            {
                IwVector3d xAxis = new IwVector3d();
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.YAxis, out xAxis);
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.ZAxis, out zAxis);
                
                placement = new IwAxis2Placement(endPoint, taperDirection, zAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXTaper)
            {
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.ZAxis, out yAxis);
                placement = new IwAxis2Placement(endPoint, yAxis, taperDirection);
            }
            taperGizmo.LocalPlacement = placement;
        }
        /// <summary>
        /// Places the curvature wheel at the axis midpoint. It uses the same vectors that
        /// SnapAxisToggleGizmoPlacement gives the pivot gizmo, so the two gizmos share an
        /// orientation.
        /// </summary>
        public void SnapCurvatureGizmoPlacement()
        {
            IwAxis2Placement placement = new IwAxis2Placement();
            IwVector3d xAxis = new IwVector3d();
            IwVector3d yAxis = new IwVector3d();
            IwVector3d zAxis = new IwVector3d();
            IwVector3d taperDirection = endPoint - startPoint;
            IwVector3d midPoint = startPoint + 0.5 * (endPoint - startPoint);
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXYTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisYTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXTaper)
            {
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.XAxis, out yAxis);
                PivotPointGizmo.LocalPlacement.YAxis.CrossProduct(taperDirection, out xAxis);
                placement = new IwAxis2Placement(midPoint, xAxis, yAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYTaper)
            {
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.YAxis, out zAxis);
                PivotPointGizmo.LocalPlacement.ZAxis.CrossProduct(taperDirection, out yAxis);
                placement = new IwAxis2Placement(midPoint, taperDirection, yAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXTaper)
            {
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.ZAxis, out xAxis);
                placement = new IwAxis2Placement(midPoint, xAxis, taperDirection);
            }
            curvatureGizmo.LocalPlacement = placement;
        }
        /// <summary>
        /// Places the pivot gizmo at startPoint, with a frame derived from the axis vector and the
        /// pivot's own previous axes, so a rotation dragged on the gizmo carries over. For an
        /// unrotated pivot and an axis (0,0,h), the Z branch gives (h,0,0) and (0,h,0). The X and Y
        /// branches give the same pair for axes of length h along X and Y.
        /// </summary>
        public void SnapAxisToggleGizmoPlacement()
        {
            IwAxis2Placement placement = new IwAxis2Placement();
            IwVector3d xAxis = new IwVector3d();
            IwVector3d yAxis = new IwVector3d();
            IwVector3d zAxis = new IwVector3d();
            IwVector3d taperDirection = endPoint - startPoint;
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXYTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisYTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.ZAxisXTaper)
            {
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.XAxis, out yAxis);
                PivotPointGizmo.LocalPlacement.YAxis.CrossProduct(taperDirection, out xAxis);
                placement = new IwAxis2Placement(startPoint, xAxis, yAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.XAxisYTaper)
            {
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.YAxis, out zAxis);
                PivotPointGizmo.LocalPlacement.ZAxis.CrossProduct(taperDirection, out yAxis);
                placement = new IwAxis2Placement(startPoint, taperDirection, yAxis);
            }
            if (TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisZTaper || TaperCmd.TaperDirection == IwTaperAxisToggle.YAxisXTaper)
            {
                taperDirection.CrossProduct(PivotPointGizmo.LocalPlacement.ZAxis, out xAxis);
                placement = new IwAxis2Placement(startPoint, xAxis, taperDirection);
            }
            PivotPointGizmo.LocalPlacement = placement;
        }
        /// <summary>
        /// Reuses a passed-in command or creates one, and only a created one is subscribed to
        /// OnCommandPropChange. The taper axis is then laid along the box's longest side, which
        /// replaces the default direction set here.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            firstDeform = true;
            if (workingCommand != null)
            {
                TaperCmd = workingCommand as TaperSelectedCmd;
            }
            else
            {
                TaperCmd = new TaperSelectedCmd(SubDExec);
                TaperCmd.TaperDirection = IwTaperAxisToggle.ZAxisXTaper;
                TaperCmd.PropertyChanged += OnCommandPropChange;
                 
            }
            m_savedSelectionBox = SubDObject.LocalBoundingBox;
            // Each branch evaluates the box with 0 on the chosen axis and 0.5 on the other two.
            // For a box from (0,0,0) to (2,4,10), the ZAxis branch gives ZAxisXTaper and length
            // 10. If no branch runs, the axis is a unit Z vector of length 1 and placement keeps
            // its previous value.
            IwAxisType taperAxis = VPGATwistTranformCmdMode.FindLargestDirection(m_savedSelectionBox); 
            IwVector3d taper = new IwVector3d(0, 0, 1);
            double length = 1;
            if (taperAxis == IwAxisType.ZAxis)
            {
                TaperCmd.TaperDirection = IwTaperAxisToggle.ZAxisXTaper;
                taper = IwVector3d.UnitZ;
                length = m_savedSelectionBox.Max.z - m_savedSelectionBox.Min.z;
                placement = m_savedSelectionBox.Evaluate(0.5, 0.5, 0);
            }
            
            if (taperAxis == IwAxisType.YAxis)
            {
                TaperCmd.TaperDirection = IwTaperAxisToggle.YAxisXTaper;
                taper = IwVector3d.UnitY;
                length = m_savedSelectionBox.Max.y - m_savedSelectionBox.Min.y;
                placement = m_savedSelectionBox.Evaluate(0.5, 0, 0.5);
            }

            if (taperAxis == IwAxisType.XAxis)
            {
                TaperCmd.TaperDirection = IwTaperAxisToggle.XAxisYTaper;
                taper = IwVector3d.UnitX;
                length = m_savedSelectionBox.Max.x - m_savedSelectionBox.Min.x;
                placement = m_savedSelectionBox.Evaluate(0, 0.5, 0.5);
            }

            origin = SubDObject.NodePlacement;
            gizmoOrigin = new IwAxis2Placement(placement);
            taper *= length;
            height = length;
            startPoint = placement;
            endPoint = startPoint + taper;
            // Gizmos are created only after startPoint and endPoint are set, because their
            // snapping reads both points.
            CreateGizmos();
            longLine.Clear();
            longLine.Add(startPoint);
            longLine.Add(endPoint);
            base.BeginMode(TaperCmd);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Releasing the right button accepts the taper, as the on-screen help says, by popping
        /// this mode. Other releases re-snap the gizmos when gizmos are enabled and end any gizmo
        /// drag.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            if (mData.RightButton)
            {
                Global.CommandModeController.PopCommandMode(true, false);
                Global.RepaintAllViews();
                return;
            }

            if (Global.PlatformSettings.CommandGizmoEnabled)
            {
                SnapGizmoPlacements();

            }
            Global.OpenContext.GizmoObjContainer.OnEnd();
        }

        /// <summary>
        /// When the pointer is over a gizmo, the method returns before recording LastMouseMove or
        /// repainting.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            PickingExecutive.Instance.PerformPickingAt(mData.X, mData.Y);
            if (HitGizmoOnMove(mData.X, mData.Y))
                return;
            LastMouseMove = new IwVector2d(mData.X, mData.Y);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Only the left button starts a gizmo drag, so the right-click that accepts the taper does
        /// not begin one.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData data = mData;
            if (data.RightButton || data.MiddleButton)
                return;
            Global.OpenContext.GizmoObjContainer.OnBegin(data.X, data.Y);
        }

        /// <summary>
        /// Resets firstDeform so the next run sends a new command. It then removes the gizmos and
        /// the axis line before handing the object back to the property grid.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            firstDeform = true;
            this.DeleteGizmos();
            longLine.Clear();
            firstDeform = true;
            base.EndMode(cancelCommand);
            GlobalCore.UICallback.SetPropertyGridObject(SubDObject);
        }

        public override string ToString()
        {
            return "Taper Command Mode";
        }

    }
}
