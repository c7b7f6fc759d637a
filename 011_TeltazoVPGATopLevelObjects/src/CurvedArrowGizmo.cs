/*
 * Drives a single-axis rotation handle, an arc drawn yellow or blue, that the user drags to turn
 * the gizmo's local placement about its Y axis. OnBegin marks the rotation as selected and records
 * where the mouse ray meets the rotation plane. OnMove then measures the counter-clockwise angle
 * swept since that point, snaps the running total and applies only the new snapped step through
 * RotateAboutAxis. Render checks screen scale and viewing angle, rebuilds the arc mesh when the
 * radius has changed, then colours and draws it. The optional callback is handed the node and
 * gizmo on each applied step so the edited node can follow.
 */
using Avalonia.Media;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.VPGATopLevelObjects
{
    public class CurvedArrowGizmo : Gizmo
    {
        /// <summary>
        /// Plain storage exposed through NodesObjectOffset and Scale; nothing in this class reads
        /// or changes these values.
        /// </summary>
        private IwAxis2Placement m_offset = new();
        private IwVector3d m_scale = new(1, 1, 1);

        public IwAxis2Placement NodesObjectOffset
        {
            get { return m_offset; }
            set { m_offset = value; }
        }


        public IwVector3d Scale
        {
            get { return m_scale; }
            set { m_scale = value; }
        }

        public delegate void UpdateCurvedArrowGizmoCallback(object node, CurvedArrowGizmo gizmo);




        /// <summary>
        /// May be null; every call site checks for null first, and Dispose clears it so the node is
        /// not notified after disposal.
        /// </summary>
        public UpdateCurvedArrowGizmoCallback UpdateCurvedArrowGizmoEvent;

        [PersistedEnum("psiw.vpgatoplevelobjects.curvedarrowgizmo.displaysubgizmoindex")]
        public enum DisplaySubGizmoIndex
        {
            DisplayRotY,
        }

        /// <summary>
        /// One flag per DisplaySubGizmoIndex entry, read by Render and rewritten by
        /// ValidateGizmoDisplay on every frame.
        /// </summary>
        public IwTArray<bool> DisplayFlags = new IwTArray<bool>(1, 1);

        private double radius;
        private bool needsUpdate;

        /// <summary>
        /// When false, no drag selects the arc, OnBegin and OnMove skip all rotation work, and
        /// CreateGizmoMesh and Render leave the arc out.
        /// </summary>
        public bool displayRotation = true;

        public bool NeedsUpdate
        {
            get { return needsUpdate; }
            set { needsUpdate = value; }
        }

        /// <summary>
        /// The setter raises needsUpdate only when the value actually changes, so assigning the
        /// same radius each frame does not force a mesh rebuild.
        /// </summary>
        public double Radius
        {
            get
            {
                return radius;
            }
            set
            {
                if (value != radius)
                    needsUpdate = true;
                radius = value;
            }
        }

        public IwVector3d RotationOrigin { get; set; }
        public double RotationAngle { get; set; }

        private int Dimension { get; set; }
        private IwVector3d DimensionVector { get; set; }

        /// <summary>
        /// Sets up state that the first Render depends on: because radius starts at 0, the Radius
        /// assignment below marks needsUpdate whenever the computed size is non-zero, so the first
        /// Render builds the arc mesh.
        /// </summary>
        public CurvedArrowGizmo(string gizmoName, GraphNode owner, AbsGeometricObject nodeToEdit, object commandMode, UpdateCurvedArrowGizmoCallback gizmoCallback = null)
            : base(gizmoName, owner, nodeToEdit, commandMode)
        {
            Dimension = 3;
            DimensionVector = new IwVector3d(1, 1, 1);
            UpdateCurvedArrowGizmoEvent = gizmoCallback;
            m_localPlacement.Translate(new IwVector3d(0, 0, 0));


            Radius = OnePixelSize * Global.PlatformSettings.GizmoSize;


            // The arc's mesh object; it is owned by this gizmo and released in Dispose.
            yRot = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Colors.Yellow), GraphicsCacheObjType.Gizmo, true);
            yRot.Owner = this;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (yRot != null)
                    yRot.Dispose();

                UpdateCurvedArrowGizmoEvent = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Drops the selection so SetMeshColor returns the arc to blue once the drag ends.
        /// </summary>
        public override void OnEnd()
        {
            base.OnEnd();


            yRotateSelected = false;
        }

        public void SetDimension(int dimension, IwVector3d dimensionVector)
        {
            Dimension = dimension;
            DimensionVector = dimensionVector;
        }
        /// <summary>
        /// When the arc is selected, val is taken as a rotation in degrees about the local Y axis
        /// through the placement origin. The callback is then invoked both before and after the
        /// geometry is invalidated.
        /// </summary>
        public override void SetValue(double val)
        {
            if (yRotateSelected)
            {
                IwAxis2Placement axisPlacement = this.LocalPlacement;
                RotateAboutAxis(val, axisPlacement.Origin, axisPlacement.YAxis);
            }

            if (UpdateCurvedArrowGizmoEvent != null)
            {
                UpdateCurvedArrowGizmoEvent(this.BaseEditingNode, this);
            }

            this.Invalidate(ValidationTypes.Geometry);

            if (UpdateCurvedArrowGizmoEvent != null)
            {
                UpdateCurvedArrowGizmoEvent(this.BaseEditingNode, this);
            }


        }

        public bool yRotateSelected;

        /// <summary>
        /// Begins a drag and resets RotationAngle for it. The current placement becomes
        /// m_originalPlacement, which RotateAboutAxis then builds on incrementally.
        /// </summary>
        public override void OnBegin(int x, int y, SelectionHit hit)
        {
            base.OnBegin(x, y, hit);

            RotationAngle = 0;

            m_originalPlacement = m_localPlacement;

            yRotateSelected = false;

            lastMouseX = x;
            lastMouseY = y;



            // Selection here depends only on displayRotation, not on which part of the gizmo the
            // hit landed on.
            if (this.displayRotation)
                yRotateSelected = true;

            if (RotationAxisIsSelected())
            {
                IwBSCircle circle;
                circle = CreateSelectedRotationCircle();


                IwVector3d firstPoint, rayVector;
                Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out firstPoint, out rayVector);

                double t;
                bool tValIsDefined;
                // Intersects the mouse ray with the plane through RotationOrigin whose normal is
                // the local Y axis. The hit point becomes the reference that OnMove measures the
                // first angle from.
                bool intersection = IwGeometryUtilities.LinePlaneIntersect(
                    firstPoint, rayVector, RotationOrigin,
                    LocalPlacement.YAxis, out t, out tValIsDefined);
                if (intersection == false) IwAssert.Fails();
                IwVector3d intersectionPoint = firstPoint + rayVector * t;
                lastRotPoint = intersectionPoint;
                circle.Dispose();
            }

        }

        public bool RotationAxisIsSelected()
        {
            if (yRotateSelected)
                return true;
            return false;
        }

        public override void ClearSelections()
        {
            yRotateSelected = false;
        }

        public override bool IsAnythingInGizmoSelected()
        {
            if (yRotateSelected)
                return true;

            return false;
        }


        /// <summary>
        /// Only the Y axis is supported; any other axis asserts and yields null. The arc is centred
        /// 3.3 radii along +X with radius 3.5 radii, so with Radius 2 the centre sits at x = 6.6
        /// and the arc radius is 7.
        /// </summary>
        public IwBSCircle CreateRotationCircle(IwAxisType axis)
        {
            float thickness = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize) / 2.0f;
            double percentDifferenceOfY = 0;

            if (axis == IwAxisType.YAxis)
                return new IwBSCircle(
                    IwVector3d.Zero + IwVector3d.UnitY * percentDifferenceOfY +
                    IwVector3d.UnitX * Radius * 3.3, -IwVector3d.UnitX, IwVector3d.UnitZ,
                    new IwExtent1d(0, 40), Radius * 3.5, 3);

            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Callers must dispose the returned circle. It is null after an assert if nothing is
        /// selected.
        /// </summary>
        public IwBSCircle CreateSelectedRotationCircle()
        {
            if (yRotateSelected)
                return CreateRotationCircle(IwAxisType.YAxis);
            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// While the mouse is up the arc is always visible; while it is down the arc stays visible
        /// only if it is the selected part.
        /// </summary>
        public void SetComponentVisibility(bool mouseIsDown)
        {
            yRot.Visible = !mouseIsDown;
            if (mouseIsDown && yRotateSelected)
                yRot.Visible = true;
        }

        private int lastMouseX;
        private int lastMouseY;
        /// <summary>
        /// Last point on the rotation plane under the mouse, measured from RotationOrigin to get
        /// each step's swept angle.
        /// </summary>
        private IwVector3d lastRotPoint;

        /// <summary>
        /// Each call turns the mouse movement into a snapped rotation step. lastMouseX and
        /// lastMouseY are updated only at the end, so early returns keep the previous position.
        /// </summary>
        public override void OnMove(int x, int y, double t)
        {
            base.OnMove(x, y, t);

            GizmoContainer.Acceleration = 1.0;
            GizmoContainer.EditOffset = false;

            Viewport currentViewport = Global.ActiveViewport;

            IwVector3d firstPoint, rayVector;
            currentViewport.CreateWorldSpaceRay64(lastMouseX, lastMouseY, out firstPoint, out rayVector);

            IwVector3d newFirstPoint, newRayVector;
            currentViewport.CreateWorldSpaceRay64(x, y, out newFirstPoint, out newRayVector);

            if (RotationAxisIsSelected())
            {
                IwBSCircle circle = CreateSelectedRotationCircle();

                double newt;
                bool newTValIsDefined;
                bool newIntersection = IwGeometryUtilities.LinePlaneIntersect(
                    newFirstPoint, newRayVector, RotationOrigin,
                    LocalPlacement.YAxis, out newt, out newTValIsDefined);

                // The ray runs parallel to the rotation plane, so no angle can be measured; the
                // move is ignored.
                if (newIntersection == false) { circle.Dispose(); return; }
                IwVector3d newIntersectionPoint = newFirstPoint + newRayVector * newt;



                IwVector3d diffVec = RotationOrigin - newIntersectionPoint;
                IwVector3d oldDiffVec = RotationOrigin - lastRotPoint;

                lastRotPoint = newIntersectionPoint;

                // Signed angle measured counter-clockwise about the Y axis, from the previous
                // vector to the current one.
                double AngleDeg = LocalPlacement.YAxis.CCWAngleBetweenInDegrees(oldDiffVec, diffVec);


                // Snaps the cumulative unsnapped angle, with a 45-degree offset added before
                // snapping and removed after. Subtracting what has already been applied leaves
                // just the new step. When the snapped total has not moved, the result is zero.
                double newrotationAngle = SnapAngle(totalAngleRotated + AngleDeg + 45, this.AngleLockDivide) - snappedRotationAngle - 45;

                totalAngleRotated += AngleDeg;
                this.RotationAngle = newrotationAngle;


                // No snapped step this move; the small raw angle is still kept in
                // totalAngleRotated, so slow drags eventually cross a snap boundary.
                if (newrotationAngle == 0)
                {
                    circle.Dispose();
                    return;
                }

                RotateAboutAxis(newrotationAngle, RotationOrigin, LocalPlacement.YAxis);

                snappedRotationAngle += newrotationAngle;

                circle.Dispose();
            }

            lastMouseX = x;
            lastMouseY = y;

            Invalidate(ValidationTypes.Geometry);

        }

        /// <summary>
        /// Cumulative raw and applied angles in degrees. OnBegin and OnEnd leave them unchanged, so
        /// they keep accumulating across drags.
        /// </summary>
        public double totalAngleRotated = 0;
        public double snappedRotationAngle = 0;


        /// <summary>
        /// Builds a fresh placement holding only this rotation and applies it to
        /// m_originalPlacement to produce m_localPlacement. It then promotes the result to the new
        /// original so successive calls compound, and keeps the step in m_deltaLocalPlacement.
        /// </summary>
        public void RotateAboutAxis(double angleDeg, IwVector3d origin, IwVector3d axis)
        {
            IwAxis2Placement axisPlacement = new();
            axisPlacement.RotateAboutAxisAtPointDegrees(angleDeg, origin, axis);
            if (UpdateCurvedArrowGizmoEvent != null)
            {
                // The callback runs before the new placement is applied, so at this point the
                // gizmo still reports the pre-step placement.
                UpdateCurvedArrowGizmoEvent(this.BaseEditingNode, this);
            }

            m_originalPlacement.TransformAxis2Placement(axisPlacement, ref m_localPlacement);
            m_originalPlacement = m_localPlacement;
            m_deltaLocalPlacement = axisPlacement;
        }

        public override void ValidateScreenSize(Viewport viewport)
        {
            IwVector3d Origin = m_localPlacement.Origin;
            double OPS = viewport.GetOnePixelSizeInWorldSpace(Origin);
            // Reacts only to a change of more than 10% in world size per pixel: going from 0.020
            // to 0.023 is 15% and triggers. With a 1000×600 window the new Radius is then 800 ×
            // 0.023 × 0.08 = 1.472.
            if ((Math.Abs(OPS - OnePixelSize) / OnePixelSize) > 0.1)
            {
                Invalidate(ValidationTypes.Geometry);
                OnePixelSize = OPS;
                double width, height;

                GlobalCore.UICallback.GetWindowSize(out width, out height);
                var avgWidthHeight = (width + height) / 2;

                Radius = (avgWidthHeight * OnePixelSize) * 0.08;
            }
        }


        public override void Render(Viewport viewport)
        {
            if (!IsNodeVisible) return;
            if (!GizmoCommandMode.DisplayActiveGizmos) return;
            // While a gizmo is being dragged, only the active one is drawn.
            if ((GizmoContainer.DraggingGizmo)
                && (Global.OpenContext.GizmoObjContainer.ActiveGizmo != this)) return;

            ValidateScreenSize(viewport);
            var xform = WorldTransformMatrix;

            try
            {
                viewport.CreateWorldSpaceRay64(lastMouseX, lastMouseY, out var rayPoint, out var rayVector);
                ValidateGizmoDisplay(rayPoint, rayVector);

                // Checked after ValidateScreenSize and ValidateGizmoDisplay so that any radius
                // change they made is rebuilt in the same frame.
                if (needsUpdate)
                {
                    CreateGizmoMesh();
                    needsUpdate = false;
                }

                SetMeshColor();

                Global.SetCurrentWorldTransform(xform);
                UpdateGraphicCache();

                // Skips the arc when the view is nearly edge-on, as decided by
                // ValidateGizmoDisplay.
                if (displayRotation && DisplayFlags[(int)DisplaySubGizmoIndex.DisplayRotY])
                    viewport.DrawMesh(this, yRot, xform, true, true);
            }
            finally
            {
                // Runs even if drawing throws, so the world transform state is always set back to
                // this gizmo's matrix.
                Global.SetCurrentWorldTransform(xform);
            }

        }

        public void ValidateGizmoDisplay(IwVector3d pt, IwVector3d vec)
        {
            // Forces Radius to one pixel size times the platform gizmo size. Because this runs
            // after ValidateScreenSize in Render, this is the radius the mesh is built from.
            double OPS = OnePixelSize * Global.PlatformSettings.GizmoSize;

            if (OPS != Radius)
                Radius = OPS;

            IwAxis2Placement gizmoPlacement = GetWorldPlacement();

            double angleX = vec.AngleBetweenInDegrees(gizmoPlacement.XAxis);

            double angleY = vec.AngleBetweenInDegrees(gizmoPlacement.YAxis);

            double angleZ = vec.AngleBetweenInDegrees(gizmoPlacement.ZAxis);

            DisplayFlags[(int)DisplaySubGizmoIndex.DisplayRotY] = true;
            // A view ray between 80 and 100 degrees from the local Y axis is nearly parallel to
            // the rotation plane; at 90 degrees the arc would be seen edge-on, so it is hidden.
            if (angleY > 80 && angleY < 100)
            {
                DisplayFlags[(int)DisplaySubGizmoIndex.DisplayRotY] = false;
            }


        }

        /// <summary>
        /// Clears and refills the arc mesh from the current Radius, then sets it to draw without
        /// arrowheads. Render calls it only when needsUpdate is set and clears the flag afterwards.
        /// </summary>
        public void CreateGizmoMesh()
        {
            Invalidate(ValidationTypes.Geometry);

            float newGizmoSize = Global.PlatformSettings.GizmoThickness;

            double OPS = OnePixelSize * Global.PlatformSettings.GizmoSize;

            if (OPS != Radius)
                Radius = OPS;

            // now add geometry
            InitMeshes();

            if (displayRotation)
            {
                IwBSCircle circle = CreateRotationCircle(IwAxisType.YAxis);
                GetRotationMesh(yRot, circle);
                circle.Dispose();
                yRot.DrawAsArrows(false);
            }
        }

        


        /// <summary>
        /// Empties the vertex list and its matching per-vertex values, which must stay the same
        /// length, before GetRotationMesh refills them.
        /// </summary>
        public void InitMeshes()
        {
            yRot.Mesh.VBMesh.Vertices.ReSet();
            yRot.Mesh.VBMesh.AuxData1f.ReSet();
        }

        public void SetMeshColor()
        {
            if (yRotateSelected)
            {
                yRot.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);
            }
            else
            {
                yRot.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Blue);
            }
        }

        /// <summary>
        /// Replaces the contents of points with six points at distance size along ±X, ±Y and ±Z
        /// from origin.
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

        private ScreenSpaceEdgeGCM yRot;


    }
}
