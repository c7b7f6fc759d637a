/*
 * Draws a single screen-space dot that the user drags across a fixed plane, turning mouse motion
 * into a translation of the gizmo placement. OnBegin marks the dot selected and records the mouse
 * and placement. Each OnMove intersects the previous and current mouse rays with the plane,
 * applies the difference, reports it through UpdateDotGizmoEvent and invalidates. OnEnd clears the
 * selection. Render rescales the dot from the current pixel size, rebuilds the point mesh when
 * Radius has changed, refreshes the graphic cache's six-point polyline under WorldTransformMatrix,
 * and draws the dot.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.WindowsInterface;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.SolidsSharp.Core;
using System;
using System.Windows.Media;

namespace Teltazo.VPGATopLevelObjects
{
    public class DotGizmo : Gizmo
    {
        /// <summary>Delegate for the callback to be invoked when a DotGizmo is updated.</summary>
        /// <param name="node">Node that is being edited.</param>
        /// <param name="gizmo">DotGizmo that is being edited.</param>
        public delegate void UpdateDotGizmoCallback(IwObjectInWorld node, DotGizmo gizmo);
        /// <summary>The optional callback to be invoked when a DotGizmo is updated.</summary>
        public UpdateDotGizmoCallback UpdateDotGizmoEvent;

        #region UI Controlled Properties

        /// <summary>
        /// World-space size of the dot. Changing it through Radius sets needsUpdate, so the next
        /// Render rebuilds the mesh.
        /// </summary>
        private double radius = 0;
        private bool needsUpdate = false;
        /// <summary>
        /// Screen position of the last mouse event that produced a move, and OnMove measures each
        /// step from here. It stays put when a move is skipped, so the skipped motion is folded
        /// into the next accepted step.
        /// </summary>
        private int lastMouseX = 0;
        private int lastMouseY = 0;

        /// <summary>
        /// Screen-space point primitive that Render draws. It is created in the constructor and
        /// released in Dispose.
        /// </summary>
        AbsScreenSpacePointGCM dotGizmo;

        /// <summary>
        /// Pick flags copied into the primitive list on every Render. Only index 0 is read.
        /// </summary>
        public IwTArray<bool> DisplayFlags = new IwTArray<bool>(1, 1);

        /// <summary>[Optional] If this is a gizmo that displays scale, it can be turned off.</summary>
        public bool displayScale = true;

        /// <summary>
        /// Set by OnBegin and cleared by OnEnd. It drives the dot colour and whether SetValue
        /// resets the delta placement.
        /// </summary>
        bool dotSelected;
        /// <summary>
        /// Drag plane, fixed from the construction placement's origin and Z axis. It does not
        /// follow later moves, but each move stays inside it because the change vector is the
        /// difference of two points on the plane.
        /// </summary>
        IwVector3d planePoint;
        IwVector3d planeNormal;

        /// <summary>
        /// When true, the dot stays visible while the mouse is down; see SetComponentVisibility.
        /// </summary>
        public bool ForceOriginVisible = false;

        #endregion

        public bool NeedsUpdate
        {
            get { return needsUpdate; }
            set { needsUpdate = value; }
        }

        /// <summary>
        /// Setting a different value marks the mesh for rebuild. Setting the same value leaves
        /// needsUpdate untouched.
        /// </summary>
        public double Radius
        {
            get { return radius; }
            set
            {
                if (value != radius)
                    needsUpdate = true;
                radius = value;
            }
        }

        /// <summary>Constructor for DotGizmo.</summary>
        /// <param name="gizmoName">String containing the name of the gizmo</param>
        /// <param name="owner">If the gizmo has been created on a Node, this is the owner node.</param>
        /// <param name="nodeToEdit">Object that is being edited.</param>
        /// <param name="gizmoPlacement">Placement of the gizmo; its origin and Z axis define the drag plane.</param>
        /// <param name="gizmoCallback"> UpdatedCallback Delegate to be called on data updates.</param>
        public DotGizmo(string gizmoName, Node owner, IwObjectInWorld nodeToEdit, IwAxis2Placement gizmoPlacement, UpdateDotGizmoCallback gizmoCallback = null)
            : base(gizmoName, owner, nodeToEdit)
        {
            ObjectColor = (IwColor)Colors.White;
            UpdateDotGizmoEvent = gizmoCallback;
            m_localPlacement = gizmoPlacement;

            this.planePoint = gizmoPlacement.Origin;
            this.planeNormal = gizmoPlacement.ZAxis;

            // Initial size from the pixel size and the platform gizmo size. Render recomputes it
            // as the view changes.
            Radius = OnePixelSize * Global.PlatformSettings.GizmoSize;

            dotGizmo = AbsScreenSpacePointGCM.CreateInFactory((IwColor)Colors.Yellow, GraphicsCacheObjType.Gizmo);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (dotGizmo != null)
                    dotGizmo.Dispose();
                UpdateDotGizmoEvent = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The number entry window is closed only if a drag actually began. The begun flag is then
        /// reset, so a second OnEnd only clears the selection again.
        /// </summary>
        public override void OnEnd()
        {
            base.OnEnd();
            ClearSelections();
            if (m_hasBegun)
                UICallback.CloseNumberWindow();
            m_hasBegun = false;
        }

        /// <summary>
        /// While the dot is selected, values under 0.01 in magnitude return early with nothing
        /// invalidated or reported. Otherwise the delta placement is reset to a new default
        /// placement. In both the selected and unselected cases the world placement is then
        /// invalidated and the callback runs.
        /// </summary>
        public override void SetValue(double val)
        {
            if (dotSelected)
            {
                if (Math.Abs(val) < .01)
                    return;
                IwAxis2Placement local = new IwAxis2Placement(false);
                m_deltaLocalPlacement = local;
            }
            Invalidate(ValidationTypes.WorldPlacement);
            if (UpdateDotGizmoEvent != null)
                UpdateDotGizmoEvent(DisplayNode, this);
        }

        /// <summary>
        /// Any press on this gizmo selects the dot. The placement recorded here is the base that
        /// OnMove transforms.
        /// </summary>
        public override void OnBegin(int x, int y)
        {
            base.OnBegin(x, y);
            m_originalPlacement = m_localPlacement;
            this.lastMouseX = x;
            this.lastMouseY = y;

            SelectionHit closestHit = Global.GetClosestSelectionHit();
            dotSelected = true;
        }

        public void ClearSelections()
        {
            dotSelected = false;
        }

        public override bool AnythingSelected()
        {
            return dotSelected;
        }

        /// <summary>
        /// The dot is visible when the mouse is up, when ForceOriginVisible is set, or while
        /// dragging with the dot selected. For example, mouse down, not forced and not selected
        /// gives hidden.
        /// </summary>
        public void SetComponentVisibility(bool mouseIsDown)
        {
            dotGizmo.Visible = !mouseIsDown || ForceOriginVisible;
            if (mouseIsDown && dotSelected)
                dotGizmo.Visible = true;
        }

        public override void OnMove(int x, int y, double t)
        {
            base.OnMove(x, y, t);

            GizmoContainer.Acceleration = 1.0;
            GizmoContainer.EditOffset = false;

            Viewport viewport = Global.ActiveViewport;

            IwVector3d Out, Dir;
            viewport.CreateWorldSpaceRay64(lastMouseX, lastMouseY, out Out, out Dir);

            IwVector3d Out2, Dir2;
            viewport.CreateWorldSpaceRay64(x, y, out Out2, out Dir2);

            double paramLine;
            bool onPlane;

            // A ray within 10 degrees of parallel to the plane (80 to 100 degrees from its normal)
            // makes the move be skipped. For example, 85 degrees is ignored and 30 degrees is
            // processed.
            double angle = Dir2.AngleBetweenInDegrees(this.planeNormal);

            double angularThresHold = 10.0;
            angularThresHold = Math.Abs(angularThresHold);

            if (angle < 90 - angularThresHold || angle > 90 + angularThresHold)
            {
                // If either ray misses the plane, the move is dropped without updating the last
                // mouse position.
                if (!IwGeometryUtilities.LinePlaneIntersect(Out, Dir, planePoint, planeNormal, out paramLine, out onPlane))
                    return;
                IwVector3d prevPt = Out + paramLine * Dir;

                if (!IwGeometryUtilities.LinePlaneIntersect(Out2, Dir2, planePoint, planeNormal, out paramLine, out onPlane))
                    return;
                IwVector3d curPt = Out2 + paramLine * Dir2;

                IwVector3d change = (curPt - prevPt);

                // The step's translation is applied to the placement left by the previous step,
                // and the result becomes the new base, so moves accumulate. m_deltaLocalPlacement
                // holds only this step's change for the callback.
                IwAxis2Placement placement = new IwAxis2Placement(change);
                m_originalPlacement.TransformAxis2Placement(placement, ref m_localPlacement);
                m_originalPlacement = m_localPlacement;
                m_deltaLocalPlacement = placement;

                if (UpdateDotGizmoEvent != null)
                    UpdateDotGizmoEvent(DisplayNode, this);

                this.lastMouseX = x;
                this.lastMouseY = y;
                Invalidate(ValidationTypes.Graphics);
                Invalidate(ValidationTypes.WorldPlacement);
            }
        }

        /// <summary>
        /// Recomputes only when the pixel size has drifted more than 10% from the cached one; for
        /// example, 0.020 to 0.023 is 15%. With an 800 by 600 window, Radius becomes 700 * 0.023 *
        /// 0.08, about 1.29.
        /// </summary>
        public override void ValidateScreenSize(Viewport viewport)
        {
            IwVector3d origin = m_localPlacement.Origin;
            double currentOnePixelSize = viewport.GetOnePixelSizeInWorldSpace(origin);
            if (Math.Abs(currentOnePixelSize - OnePixelSize) / OnePixelSize > .1)
            {
                Invalidate(ValidationTypes.Graphics);
                OnePixelSize = currentOnePixelSize;

                double width, height;
                UICallback.GetWindowSize(out width, out height);

                double size = (width + height) / 2.0;
                Radius = size * OnePixelSize * 0.08;
            }
        }

        /// <summary>
        /// Skips drawing when hidden, when transform gizmos are switched off, or while another
        /// gizmo is being dragged.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (IsVisible != true)
                return;

            if (GizmoCommandMode.DisplayTransformGizmos == false || 
                 (GizmoContainer.DraggingGizmo && Global.OpenContext.GizmoObjContainer.ActiveGizmo != this))
                return;

            // ValidateGizmoDisplay runs after this and sets Radius to OnePixelSize * GizmoSize, so
            // that is the value the mesh and cache use in this frame.
            ValidateScreenSize(viewport);

            IwMatrix domv = this.WorldTransformMatrix;
            try
            {
                IwVector3d rayPt, rayVec;
                viewport.CreateWorldSpaceRay64(lastMouseX, lastMouseY, out rayPt, out rayVec);
                ValidateGizmoDisplay(rayPt, rayVec);

                // Only a Radius change triggers a mesh rebuild. The colour is reapplied every
                // frame from the selection state.
                if (needsUpdate)
                {
                    CreateGizmoMesh();
                    needsUpdate = false;
                }

                SetMeshColor();

                Global.SetCurrentWorldTransform(domv);
                this.UpdateGraphicCache();
                AbsGraphicsCachePrimitiveList primitives = this.GraphicCache.GetPrimitiveList(0);
                
                // The pick flag list is created once and then rebuilt from DisplayFlags every
                // frame.
                if (primitives.PickablePrimitives == null)
                    primitives.PickablePrimitives = new IwTArray<bool>();
                primitives.PickablePrimitives.ReSet();
                for (int i = 0; i < 1; i++)
                    primitives.PickablePrimitives.Add(DisplayFlags[i]);

                primitives.SetModelViewMatrix(domv);

                if (displayScale)
                    viewport.DrawMesh(this, dotGizmo, domv, true, true);
            }
            finally
            {
                // The world transform is set back to this gizmo's matrix even if drawing throws.
                Global.SetCurrentWorldTransform(domv);
            }
        }

        /// <summary>
        /// Keeps Radius tied to the current pixel size. Assigning only on change avoids a needless
        /// mesh rebuild.
        /// </summary>
        public void ValidateGizmoDisplay(IwVector3d pt, IwVector3d vec)
        {
            double radius = OnePixelSize * Global.PlatformSettings.GizmoSize;

            if (radius != Radius)
                Radius = radius;

            IwAxis2Placement parentPlacement = GetWorldPlacement();
        }

        /// <summary>
        /// Clears transparency, invalidates graphics and, when displayScale is on, rebuilds the dot
        /// as two coincident points at the local origin, 10 pixels in size.
        /// </summary>
        public void CreateGizmoMesh()
        {
            Transparency = 0.0;
            Invalidate(ValidationTypes.Graphics);

            double gizmoSizeInPixel = Global.PlatformSettings.GizmoRadius;
            double radius = OnePixelSize * Global.PlatformSettings.GizmoSize;

            if (radius != Radius)
                Radius = radius;

            InitMeshes();

            if (displayScale)
            {
                dotGizmo.SizeInPixelUnits = 10;
                dotGizmo.Points.ReSet();
                IwTArray<IwVector3f> aMyArray = new IwTArray<IwVector3f>();
                dotGizmo.Points.Add(new IwVector3f(0.0f, 0.0f, 0.0f));
                dotGizmo.Points.Add(new IwVector3f(0.0f, 0.0f, 0.0f));
                dotGizmo.UpdateVertexPositions();
                dotGizmo.GenerateMesh(null);
            }
        }

        public void InitMeshes()
        {
            dotGizmo.Points.ReSet();
        }

        /// <summary>
        /// Yellow while selected, dark blue otherwise.
        /// </summary>
        public void SetMeshColor()
        {
            if (dotSelected == true)
                dotGizmo.BaseColor = (IwColor)Colors.Yellow;
            else
                dotGizmo.BaseColor = (IwColor)Colors.DarkBlue;
        }

        /// <summary>Update the graphic cache if necessary.</summary>
        public override void UpdateGraphicCache()
        {
            // The first call creates the cache and invalidates every aspect, so it is fully built
            // below.
            if (GraphicCache == null)
            {
                GraphicCache = new GraphicsCache();
                Invalidate(ValidationTypes.Graphics | ValidationTypes.WorldPlacement | ValidationTypes.TransformMatrix
                 | ValidationTypes.CurrentOnePixelSize | ValidationTypes.SelectidorviRias);
            }

            // The polyline is built only when graphics are invalid and Radius is nonzero. With
            // Radius zero, graphics stay invalid and the build is retried on the next call;
            // otherwise only the matrix is refreshed.
            if (IsValid(ValidationTypes.Graphics) == false && Radius != 0)
            {
                IwVector3d origin = new IwVector3d(0, 0, 0);
                IwVector3d xDir = new IwVector3d(1, 0, 0);
                IwVector3d yDir = new IwVector3d(0, 1, 0);
                IwVector3d zDir = new IwVector3d(0, 0, 1);

                GraphicCache.ClearPrimitives(true);
                AbsGraphicsCachePrimitiveList prims = GraphicCache.GetPrimitiveList(0);
                prims.SetModelViewMatrix(WorldTransformMatrix);

                Validate(ValidationTypes.Graphics);

                IwTArray<IwVector3d> selectionPts = new IwTArray<IwVector3d>();
                // Six points at 0.3 of Radius along each axis; for example, Radius 10 gives points
                // at plus and minus 3.
                LoadSphereSelectionPoints(origin, Radius * 0.3, selectionPts);
                prims.AddPolyLine(selectionPts, System.Drawing.Color.Black, false, false);
            }
            else
                GraphicCache.GetPrimitiveList(0).SetModelViewMatrix(WorldTransformMatrix);
        }

        /// <summary>
        /// Replaces the contents of points with the six axis extremes of a sphere of the given size
        /// around origin, in the order +X, -X, +Y, -Y, +Z, -Z.
        /// </summary>
        public void LoadSphereSelectionPoints(IwVector3d origin, double size, IwTArray<IwVector3d> points)
        {
            points.ReSet();

            points.Add(origin + IwVector3d.UnitX * size);
            points.Add(origin - IwVector3d.UnitX * size);

            points.Add(origin + IwVector3d.UnitY * size);
            points.Add(origin - IwVector3d.UnitY * size);

            points.Add(origin + IwVector3d.UnitZ * size);
            points.Add(origin - IwVector3d.UnitZ * size);
        }
    }
}
