/*
 * Edits the start and end angles of an arc through two handle lines placed around the local Z
 * axis. Render and OnBegin pull radius, angles and placement from QueryObjectEvent, invalidating
 * only when something changed. OnBegin picks the handle by sub-cache index and records the
 * starting angles. OnMove projects the mouse onto that handle's line, converts the distance to
 * degrees and sets the angle relative to the drag start. Updated then invalidates, fires
 * UpdatedEvent and repaints.
 */
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.WindowsInterface;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using System;
using System.Drawing;

namespace Teltazo.VPGATopLevelObjects
{
    public class TwoAngleGizmo : NodeSpaceGizmo
    {
        /// <summary>Delegate for the callback to be invoked when a TwoAngleGizmo is updated, i.e. the angle is changed.</summary>
        /// <param name="twoAngleGizmo">TwoAngleGizmo that is being edited.</param>
        public delegate void UpdatedCallback(IwObjectInWorld displayNode, TwoAngleGizmo twoAngleGizmo);
        /// <summary>The optional callback to be invoked when a TwoAngleGizmo is updated.</summary>
        public UpdatedCallback UpdatedEvent;

        /// <summary>Delegate to query local placement, radius, initial, start and end angles in degrees.</summary>
        /// <param name="gizmo">TwoAngleGizmo that is being edited.</param>
        /// <param name="radius">Radius value being returned.</param>
        /// <param name="startAngle">Start angle value being returned.</param>
        /// <param name="endAngle">End angle value being returned.</param>
        /// <param name="basePositionInNodeSpace">Base placement that increments from with acceleration.</param>
        public delegate void QueryDataCallback(Gizmo gizmo, out double radius, out double startAngle, out double endAngle, ref IwAxis2Placement basePositionInNodeSpace);
        /// <summary>The callback to be invoked when the angles are required.</summary>
        public QueryDataCallback QueryObjectEvent;

        #region UI Controlled Properties

        /// <summary>
        /// origStartAngleDeg holds the start angle's value at drag start, so OnMove can add the
        /// total mouse change to it.
        /// </summary>
        double startAngleDeg;
        double origStartAngleDeg;

        /// <summary>The angle which defines the start of the arc in degrees.</summary>
        [System.ComponentModel.Category("Editing Data")]
        [System.ComponentModel.Description("Start Angle of Two Angle Editor")]
        public double StartAngleDeg
        {
            get { return startAngleDeg; }
            // Assigning the same value does nothing. A different value invalidates, notifies
            // UpdatedEvent and repaints all views.
            set
            {
                if (startAngleDeg != value)
                {
                    startAngleDeg = value;
                    Updated();
                }
            }
        }

        double endAngleDeg;
        double origEndAngleDeg;

        /// <summary>The angle which defines the end of the arc in degrees.</summary>
        [System.ComponentModel.Category("Editing Data")]
        [System.ComponentModel.Description("End Angle of Two Angle Editor")]
        public double EndAngleDeg
        {
            get { return endAngleDeg; }
            set
            {
                if (endAngleDeg != value)
                {
                    endAngleDeg = value;
                    Updated();
                }
            }
        }

        /// <summary>The radius for the arc.</summary>

        private double radius = 0;
        /// <summary>
        /// Assigning Radius does not invalidate; QueryAndUpdate is the path that refreshes it
        /// together with the graphics.
        /// </summary>
        public double Radius
        {
            get { return radius; }
            set { radius = value; }
        }

        #endregion

        public AbsScreenSpaceEdgeGCM mesh = null;
        /// <summary>
        /// Set in OnBegin from the picked handle and cleared in OnEnd. At most one is set, since a
        /// hit has a single sub-cache index.
        /// </summary>
        bool startAngleSelected;
        bool endAngleSelected;

        /// <summary>Constructor for TwoAngleGizmo.</summary>
        /// <param name="gizmoName">String containing the name of the gizmo</param>
        /// <param name="owner">If the gizmo has been created on a Node, this is the owner node.</param>
        /// <param name="displayNode">Object the gizmo is displayed on.</param>
        /// <param name="queryCallback"> DisplayData Delegate to be called when updates required</param>
        /// <param name="updatedCallback"> UpdatedCallback Delegate to be called on data updates.</param>
        public TwoAngleGizmo(string gizmoName, Node owner, GraphicObject displayNode, QueryDataCallback queryCallback, UpdatedCallback updatedCallback)
            : base(gizmoName, owner, displayNode)
        {
            QueryObjectEvent = queryCallback;
            UpdatedEvent = updatedCallback;
        }

        /// <summary>Query the underlying object and update local data if changed.</summary>
        public override void QueryAndUpdate()
        {
            double startAngleLocal;
            double endAngleLocal;
            double radiusLocal;

            Teltazo.SolidsSharp.Core.IwAxis2Placement local = new Teltazo.SolidsSharp.Core.IwAxis2Placement(false);
            // QueryObjectEvent is invoked without a null check, so a query callback must be
            // supplied. local starts as a default placement and is filled through the ref
            // argument.
            QueryObjectEvent(this, out radiusLocal, out startAngleLocal, out endAngleLocal, ref local);

            // If placement, both angles and radius all match, nothing is invalidated, which keeps
            // per-frame querying cheap.
            if (m_localPlacement.Equals(local) && startAngleDeg == startAngleLocal &&
               endAngleDeg == endAngleLocal && radius == radiusLocal)
                return;

            Invalidate(ValidationTypes.Graphics | 
                       ValidationTypes.WorldPlacement | 
                       ValidationTypes.TransformMatrix | 
                       ValidationTypes.CurrentOnePixelSize |
                       ValidationTypes.SelectidorviRias);

            // Fields are written directly rather than through the property setters, so refreshing
            // from the source does not fire UpdatedEvent back at it.
            radius = radiusLocal;
            startAngleDeg = startAngleLocal;
            endAngleDeg = endAngleLocal;

            m_localPlacement = local;
        }

        public override void Render(Viewport viewport)
        {
            // Skips drawing when editing gizmos are switched off or another gizmo is being
            // dragged.
            if ((GizmoCommandMode.DisplayEditingGizmos == false) || 
                 (GizmoContainer.DraggingGizmo && Global.OpenContext.GizmoObjContainer.ActiveGizmo != this))
                return;

            QueryAndUpdate();
            base.Render(viewport);
        }

        public override void OnEnd()
        {
            base.OnEnd();
            // Selections are cleared and graphics invalidated only when a drag had begun, so the
            // highlight colour returns to normal.
            if (m_hasBegun)
            {
                this.startAngleSelected = false;
                this.endAngleSelected = false;
                Invalidate(ValidationTypes.Graphics | ValidationTypes.CurrentOnePixelSize | ValidationTypes.SelectidorviRias);
            }
            m_hasBegun = false;
        }

        public override void OnBegin(int x, int y)
        {
            base.OnBegin(x, y);
            // The press position is kept for the whole drag; OnMove measures from here rather than
            // from the previous move.
            OriginalX = x;
            OriginalY = y;
            QueryAndUpdate();
            m_originalPlacement = m_localPlacement;
            this.origStartAngleDeg = this.StartAngleDeg;
            this.origEndAngleDeg = this.EndAngleDeg;

            SelectionHit selectionHit = Global.GetClosestSelectionHit();

            // Sub-cache 0 is the start line and 1 the end line, matching the order
            // UpdateGraphicCache adds them. Any other index selects nothing.
            if (selectionHit.subCacheIndex == 0)
                startAngleSelected = true;
            if (selectionHit.subCacheIndex == 1)
                endAngleSelected = true;

            Invalidate(ValidationTypes.Graphics | ValidationTypes.CurrentOnePixelSize | ValidationTypes.SelectidorviRias);
        }

        public override void OnMove(int x, int y, double t)
        {
            base.OnMove(x, y, t);

            // Shift halves the rate and Control doubles it. Both together give 0.1, since that
            // check runs last.
            GizmoContainer.Acceleration = 1.0;
            GizmoContainer.EditOffset = false;
            if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
                GizmoContainer.Acceleration = .5;
            if (NativeMethods.IsKeyDown(WindowsKey.ControlKey))
                GizmoContainer.Acceleration = 2.0;
            if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey) && NativeMethods.IsKeyDown(WindowsKey.ControlKey))
                GizmoContainer.Acceleration = 0.1; // Slow Mode x10

            Viewport view = Global.ActiveViewport;

            Teltazo.SolidsSharp.Core.IwVector3d Out, Dir;
            view.CreateWorldSpaceRay64(OriginalX, OriginalY, out Out, out Dir);

            Teltazo.SolidsSharp.Core.IwVector3d Out2, Dir2;
            view.CreateWorldSpaceRay64(x, y, out Out2, out Dir2);
            
            IwLine line = null;

            // With no handle selected the end line is used, but no angle is changed below.
            if (startAngleSelected)
                line = CreateLine(startAngleDeg, true);
            else
                line = CreateLine(endAngleDeg, false);

            IwVector3d origin = IwVector3d.Origin, discard = IwVector3d.Origin;
            line.GetEnds(ref origin, ref discard);
            line.Dispose();

            IwVector3d direction = discard - origin;

            double mouseParam, circleParam;

            // Both mouse rays are projected onto the handle line. The points kept lie on the mouse
            // rays at closest approach, and their distance is the drag length.
            Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineLineClosestPoint(origin, direction, Out, Dir, out mouseParam, out circleParam);
            Teltazo.SolidsSharp.Core.IwVector3d mouseStart = Out + circleParam * Dir;

            Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineLineClosestPoint(origin, direction, Out2, Dir2, out mouseParam, out circleParam);
            Teltazo.SolidsSharp.Core.IwVector3d mouseEnd = Out2 + circleParam * Dir2;

            bool reverse = false;

            // Dragging against the line's direction makes the change negative.
            if ((direction.Dot(mouseEnd - mouseStart)) < 0)
                reverse = true;

            double len = mouseStart.DistanceBetween(mouseEnd);

            // Converts arc length to degrees. With Radius 10, a length of 5.236 gives 5.236 /
            // 62.83 * 360, about 30 degrees.
            double change = len / (Radius * Math.PI * 2.0) * 360.0;

            if (reverse)
                change *= -1;

            // The end handle's change is negated; its line was built with the Y direction negated
            // in CreateLine.
            if (endAngleSelected)
                change *= -1;

            Teltazo.SolidsSharp.Core.IwAxis2Placement changePlacement = new Teltazo.SolidsSharp.Core.IwAxis2Placement(false);
            
            change *= GizmoContainer.Acceleration;

            Teltazo.SolidsSharp.Core.IwExtent1d clamp = new Teltazo.SolidsSharp.Core.IwExtent1d(0, 360);
            
            // The angle is the drag-start angle plus the total change, clamped to 0 through 360
            // and then snapped; for example, 350 plus 30 clamps to 360. Fields are set directly,
            // and Updated is then called once.
            if (startAngleSelected)
                startAngleDeg = Global.AngleSnapping(clamp.ClampValue(origStartAngleDeg + change));
            if (endAngleSelected)
                endAngleDeg = Global.AngleSnapping(clamp.ClampValue(origEndAngleDeg + change));

            Updated();
        }

        /// <summary>To be called when the two angles have been updated</summary>
        public void Updated()
        {
            // Invalidates placement and graphics, notifies UpdatedEvent when set, and repaints
            // every view.
            Invalidate(ValidationTypes.WorldPlacement);
            Invalidate(ValidationTypes.Graphics | ValidationTypes.CurrentOnePixelSize | ValidationTypes.SelectidorviRias);

            if (UpdatedEvent != null)
                UpdatedEvent(DisplayNode, this);

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Builds a handle line from (radius + 10, 0, 0) to a point 1.5 * GizmoSize * OnePixelSize
        /// along +Y, or -Y when counterClockWise is false, then rotates it about Z by angleDegree.
        /// For example, GizmoSize 40 and OnePixelSize 0.1 put the end at Y = 6. The caller owns the
        /// returned line and must dispose it.
        /// </summary>
        public IwLine CreateLine(double angleDegree, bool counterClockWise)
        {
            float totalPixels = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize);
            float arrowPrimSize = totalPixels / 2;
            IwVector3d from = new IwVector3d(radius + 10,0,0);
            IwVector3d to = new IwVector3d(0, totalPixels + arrowPrimSize, 0);

            if (!counterClockWise)
                to.y = -to.y;

            IwLine line = new IwLine(from, to, new IwExtent1d(0, 1), 1, 3);

            IwAxis2Placement axis = new IwAxis2Placement(false);
            axis.RotateAboutAxisDegrees(angleDegree, new IwVector3d(0, 0, 1));
            line.Transform(axis);
            return line;
        }

        /// <summary>Update the graphic cache if necessary.</summary>
        public override void UpdateGraphicCache()
        {
            if (GraphicCache == null)
            {
                // Both curves and meshes are displayed, but only curves are picked, so the handle
                // polylines are what hit testing sees.
                GraphicCache = new GraphicsCache(GraphicsCacheDisplayType.BothCurveAndMesh, GraphicsCachePickingType.CurveOnly);
                Invalidate(ValidationTypes.Graphics | ValidationTypes.WorldPlacement | ValidationTypes.TransformMatrix
                 | ValidationTypes.CurrentOnePixelSize | ValidationTypes.SelectidorviRias);
            }
            IwLine line1 = null;
            IwLine line2 = null;
            
            ValidateScreenSize(Global.ActiveViewport);

            try
            {
                if (IsValid(ValidationTypes.Graphics) == false)
                {
                    GraphicCache.ClearPrimitives(true);
                    AbsGraphicsCachePrimitiveList prims = GraphicCache.GetPrimitiveList(0);
                    prims.SetModelViewMatrix(WorldTransformMatrix);

                    IwVector3d origin = new IwVector3d(0, 0, 0);
                    IwVector3d zDir = new IwVector3d(0, 0, 1);
                    float totalPixels = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize);
                    float sphereRadius = totalPixels / 2;

                    IwColor color = Global.PlatformSettings.GizmoColor;
                    // The selection colour replaces the platform gizmo colour once the selected
                    // handle is reached.
                    if (startAngleSelected)
                        color = Global.PlatformSettings.GizmoSelectionColor;

                    Gfx.SetColor(color.ToSystemDrawing());
                    line1 = CreateLine(StartAngleDeg, true);
                    IwTArray<IwVector3d> pts = new Teltazo.SolidsSharp.Core.IwTArray<IwVector3d>(300);
                    
                    line1.GetTessellatedPointsForDrawing(pts);
                    prims.AddPolyLine(pts, System.Drawing.Color.Black, false, false);

                    if (endAngleSelected)
                        color = Global.PlatformSettings.GizmoSelectionColor;
                    Gfx.SetColor(color.ToSystemDrawing());

                    line2 = CreateLine(EndAngleDeg, false);
                    line2.GetTessellatedPointsForDrawing(pts);
                    prims.AddPolyLine(pts, System.Drawing.Color.Black, false, false);

                    Validate(ValidationTypes.Graphics);
                }
                else
                    GraphicCache.GetPrimitiveList(0).SetModelViewMatrix(WorldTransformMatrix);

                // When selection is invalid, meshes are cleared from the cache and selection is
                // marked valid.
                if (IsValid(ValidationTypes.Selection) == false)
                {
                    GraphicCache.ClearMeshes(true);
                    Validate(ValidationTypes.Selection);
                }
            }
            finally
            {
                // Lines are disposed in finally, so they are released even if tessellation or
                // drawing throws.
                if (line1 != null)
                    line1.Dispose();
                if (line2 != null)
                    line2.Dispose();
            }
        }
    }
}
