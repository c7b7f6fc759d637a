/*
 * Holds a viewport's persisted camera definition and turns pointer and wheel input into changes to
 * it. That definition covers the placement, target distance, view angle and projection type, and
 * the class also builds view and projection matrices from it. A drag starts with OnBegin, which
 * records the mode and snapshots the placement. OnMove calls then box-zoom, pan, zoom or rotate,
 * and OnEnd finishes the box zoom or axis snapping and reports the change. Change paths end in
 * UpdateNavigation or CameraChanged, which push the state to navigation controls and raise static
 * notifications. A lazily created, non-serialized ArcBall supplies mouse positions, rotation
 * deltas and pan vectors.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using SkiaSharp;
using Teltazo.SolidsSharp.Curve;


namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Serialized under a persisted contract at version 1. The PersistedField numbers 1 to 5 on the
    /// members below identify what is stored. NonSerialized fields such as the arc-ball and
    /// navigation controls are rebuilt lazily after loading.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.camera", 1)]
    public class Camera : GraphNode
    {
        /// <summary>
        /// Built-in navigation controls, created on first access of NavigationControls and bound to
        /// this camera; not persisted.
        /// </summary>
        [NonSerialized]
        CameraNavigationControls navigationControls;

        /// <summary>
        /// When set, this replaces the built-in controls returned by NavigationControls and keeps
        /// UpdateNavigation from applying them.
        /// </summary>
        [NonSerialized]
        ICameraNavigationControls navigationControlsOverride;

        public ICameraNavigationControls NavigationControls
        {
            // Returns the override if one is set. Otherwise it returns the built-in controls,
            // creating them on first use with this camera as owner.
            get => navigationControlsOverride ?? navigationControls ?? (navigationControls = new CameraNavigationControls(this));
        }

        public ICameraNavigationControls NavigationControlsOverride
        {
            get => navigationControlsOverride;
            set
            {
                navigationControlsOverride = value;

                // Clearing the override hands control back to the built-in controls, which are
                // reanchored if they already exist. If they were never created, nothing happens
                // until NavigationControls creates them.
                if (value is null)
                {
                    navigationControls?.Reanchor();
                }
            }
        }

        /// <summary>
        /// Created on demand through Arcball, so a deserialized camera, which skips this field,
        /// still gets one.
        /// </summary>
        [NonSerialized]
        ArcBall m_arcBall;

        /// <summary>
        /// Snapshot of the camera placement taken in OnBegin. Panning restores it before each move,
        /// rotation replaces it after each move, and OnEnd compares against it to tell a click from
        /// a drag.
        /// </summary>
        [PersistedField(2)]
        private IwAxis2Placement oldCameraPlacement;

        private static IwTArray<IwVector3d> m_bigCirclePoints = new IwTArray<IwVector3d>();

        /// <summary>
        /// Static tessellation buffer for the arc-ball circle, shared by every camera instance and
        /// refilled by DrawArcballGeometry.
        /// </summary>
        private static IwTArray<IwVector3d> m_smallCirclePoints = new IwTArray<IwVector3d>();

        /// <summary>
        /// Threshold compared with the arc-ball ratio reported by ScreenToVector and OnBegin when
        /// choosing between screen rotation and panning.
        /// </summary>
        private static double m_panRatio = 0.99999;

        /// <summary>
        /// Current drag mode. OnBegin sets it, and MoveCamera and OnEnd read it to pick the
        /// operation.
        /// </summary>
        [PersistedField(3)]
        public DynamicMode dynamicMode;

        public delegate void CameraChangedCallback();

        /// <summary>
        /// Static delegate, so one assignment serves all cameras; CameraChanged invokes it after
        /// updating navigation.
        /// </summary>
        public static CameraChangedCallback CameraChangedEvent;

        ArcBall Arcball
        {
            get
            {
                if (m_arcBall == null)
                {
                    m_arcBall = new ArcBall();
                }
                return m_arcBall;
            }
            set => m_arcBall = value;
        }


        /// <summary>
        /// The direct cast assumes the parent node is a Viewport and throws if it is another type.
        /// </summary>
        public Viewport ViewPort => (Viewport)Parent;

        public override string ToString() => CameraDefinition.ToString(); 

        /// <summary>
        /// The backing field is persisted as field 1. SetCameraDefinition and
        /// MakeCopyOfCameraDefinition go through the IwCamera constructor that takes another
        /// IwCamera instead of sharing this instance.
        /// </summary>
        [field: PersistedField(1)]
        public IwCamera CameraDefinition { get; set; } = new IwCamera();

        public bool IsPerspectiveProjection
        {
            get => CameraDefinition.IsPerspectiveProjection;
            set => CameraDefinition.IsPerspectiveProjection = value;
        }

        /// <summary>
        /// Pivot used by mouse rotation while UseCenterOfRotation is set; persisted as field 4 and
        /// rewritten by MoveCamera.
        /// </summary>
        [PersistedField(4)]
        IwVector3d centerOfRotation = IwVector3d.Zero;

        /// <summary>
        /// Reading this creates the arc-ball if none exists yet.
        /// </summary>
        public bool IsDynamic => Arcball.IsDynamic;

        /// <summary>
        /// No container; CameraDefinition keeps its default IwCamera.
        /// </summary>
        public Camera() : base(null)
        {
        }

        /// <summary>
        /// Seeds the camera from platform settings and the open context. With no settings the
        /// projection is perspective and the view angle is 2 × 10 = 20 degrees. The look-at point
        /// is the object center, and the target distance is 2.5 times the object radius, so radius
        /// 4 gives 10. The orientation is the standard isometric view with the effective up
        /// direction.
        /// </summary>
        public Camera(bool initCamera, GraphNode container) : base(container)
        {
            
            PlatformSettings platformSettings =  Global.PlatformSettings;


            CameraDefinition.IsPerspectiveProjection = platformSettings?.DefaultPerspectiveProjection ?? true;
            CameraDefinition.ViewAngleDeg = (platformSettings?.DefaultPerspectiveAngle ?? 10) * 2;

            IwVector3d center = Global.OpenContext.ObjectCenter;
            double radius = Global.OpenContext.ObjectRadius;
            CameraDefinition.TargetDistance = radius * 2.5;


            CameraDefinition.CameraPlacement = StandardViewOrientation.Create(PredefinedViews.Iso, center, Global.EffectiveUpDirection);
        }
        public Camera(GraphNode container) : base(container)
        {
        }

        // must have if subclassing GraphNode
        //
        public override bool HasBackPointerConstructor() => true;

        /// <summary>
        /// Raised whenever the navigation is updated after the camera definition changes
        /// (e.g. by a view operation).
        /// </summary>
        public static event Action<Camera> NavigationUpdating;

        /// <summary>
        /// Pushes the current definition into the built-in navigation controls unless an override
        /// is active. It then raises NavigationUpdating whether or not controls were applied.
        /// allowDistanceChange reaches only the built-in controls.
        /// </summary>
        public void UpdateNavigation(bool allowDistanceChange = false)
        {
            if (navigationControlsOverride is null)
            {
                navigationControls?.Apply(allowDistanceChange);
            }

            NavigationUpdating?.Invoke(this);
        }

        /// <summary>
        /// Called whenever the <see cref="IwCamera"/> attached to this camera changes.
        /// Updates the camera's navigation controls and notifies the listeners.
        /// </summary>
        public void CameraChanged()
        {
            // Passing false keeps the navigation controls from changing the camera distance.
            CameraChanged(false);

        }
        /// <summary>
        /// Navigation is updated, and NavigationUpdating raised, before the static
        /// CameraChangedEvent, so its handlers see controls that already match the camera.
        /// </summary>
        public void CameraChanged(bool allowDistanceChange)
        {
            UpdateNavigation(allowDistanceChange);

            // Notify individual model objects in right panel
            if (CameraChangedEvent != null)
            {
                CameraChangedEvent();
            }

        }

        /// <summary>
        /// Stores a new IwCamera constructed from newCamera rather than newCamera itself. No
        /// navigation update or notification follows.
        /// </summary>
        public void SetCameraDefinition(IwCamera newCamera)
        {
            CameraDefinition = new IwCamera(newCamera);
        }

        /// <summary>
        /// Sets only the distance with no navigation update or notification; callers needing one
        /// must call CameraChanged.
        /// </summary>
        public void SetTargetDistance(double distance)
        {
            CameraDefinition.TargetDistance = distance;
        }

        public double GetTargetDistance()
        {
            return CameraDefinition.TargetDistance;
        }

        public IwCamera MakeCopyOfCameraDefinition()
        {
            return new IwCamera(CameraDefinition);
        }

        /// <summary>
        /// Moves the look-at point to sNewCenter while keeping the current X and Y axes. When a
        /// radius is given, the target distance becomes 4.5 times it (radius 2 gives 9). Only in
        /// that case may the navigation controls change distance.
        /// </summary>
        public void ReCenter(IwVector3d sNewCenter, double? radius)
        {
            if (radius.HasValue)
            {
                CameraDefinition.TargetDistance = radius.Value * 3 * 1.5;
            }
            IwAxis2Placement newPlacement = new IwAxis2Placement();
            newPlacement.SetCanonical(sNewCenter, CameraDefinition.CameraPlacement.XAxis, CameraDefinition.CameraPlacement.YAxis);
            CameraDefinition.CameraPlacement = newPlacement;

            CameraChanged(radius.HasValue);
        }


        /// <summary>
        /// Fits a box into view by projecting its eight corners onto the plane through the current
        /// look-at point, perpendicular to the view axis, and sizing the distance from that
        /// projected extent. Example with scale 1 and a projected extent whose largest side is 10:
        /// rad = 14, ReCenter receives 7, and the target distance becomes 7 × 4.5 = 31.5.
        /// </summary>
        public void CenterAndFillView(IwExtent3d bbox, double scale)
        {

            // A box with near-zero diagonal, such as a single point, is grown by 100 so the
            // projection below has a nonzero extent.
            if (bbox.DiagonalVector.Length() < 1e-12) bbox.ExpandAbsolute(100); // make sure it has size in all directions
            IwVector3d bboxCenter = bbox.Evaluate(0.5, 0.5, 0.5);
            var corners = new IwVector3d[8];
            bbox.ComputeEightCorners(corners);

            // The plane passes through the current look-at point with ZAxis as its normal, so the
            // projected corners measure the box as seen along the view direction.
            IwVector3d ptOnPlane = CameraPlacement.Origin;
            IwVector3d normal = CameraPlacement.ZAxis; // vector from near plane to far

            IwExtent3d ext = new IwExtent3d();
            // Init empties the extent before the eight projected corners are added.
            ext.Init();
            IwVector3d projected = default;
            for (int index = 0; index < 8; ++index)
            {
                IwGeometryUtilities.PointProjectToPlane(corners[index], ptOnPlane, normal, out projected);
                ext.AddPoint3d(projected);

            }

            // The 1.4 factor leaves a margin around the largest side of the projected extent.
            double rad = 1.4 * ext.DiagonalVector.MaxDimension;



            if (rad < (bbox.DiagonalVector.MaxDimension / 200))
                rad = 1.4 * ext.DiagonalVector.MaxDimension / 200;


            // scale multiplies the final distance; values above 1 leave more room around the box.
            double newTargetDist = scale * rad / 2;


            ReCenter(bboxCenter, newTargetDist);// factor of 3 works well


            CameraChanged();
        }

        public IwAxis2Placement CameraPlacement
        {
            get => CameraDefinition.CameraPlacement;
            set => CameraDefinition.CameraPlacement = value;
        }

        /// <summary>
        /// Advances the arc-ball spin by elapsedTime, then rotates the placement by the inverse of
        /// the arc-ball's current quaternion about that quaternion's axis. A zero axis means no
        /// rotation. Navigation is updated either way, but no CameraChanged notification is raised.
        /// </summary>
        public void Spin(double elapsedTime)
        {
            Arcball.Spin(elapsedTime);

            Quaternion cumQuat = Arcball.CurrentQuaternion;
            cumQuat.Invert();

            IwVector3d normal = cumQuat.Axis;
            double angle = cumQuat.Angle;
            if (!normal.IsZeroVector())
            {
                normal.Unitize();
                IwAxis2Placement mtx = new IwAxis2Placement(false);

                // The quaternion angle is in radians and is converted because the rotation call
                // takes degrees.
                mtx.RotateAboutAxisDegrees(IwMath.RadiansToDegrees(angle), normal);

                // The rotation is applied to the current placement, so successive spin steps build
                // on each other.
                CameraDefinition.CameraPlacement = mtx.TransformAxis2Placement(CameraDefinition.CameraPlacement);


            }

            UpdateNavigation();
        }

        /// <summary>
        /// Picks the new look-at point for a click at screen (x, y). Each path takes the point on
        /// the pick ray closest to some center. That center is the editing object's selection
        /// center or bounding-sphere center, else the closest picked node's bounding-sphere center,
        /// else the whole scene box center. hitObject becomes true only in the picked-node case.
        /// </summary>
        public void SetRotationOrigin(int x, int y, out bool hitObject)
        {
            IwVector3d newOrigin = new IwVector3d(CameraDefinition.CameraPlacement.Origin);


            hitObject = false;
            bool bHitGlyph = false;

            // An object being edited takes priority; picking is not attempted and hitObject stays
            // false.
            AbsGeometricObject cropObject = Global.CurrentEditingObject;
            if (cropObject != null)
            {
                IwVector3d glyphCenter = default;
                // With a selection, its center, computed in the object's placement, is used;
                // otherwise the object's world bounding-sphere center.
                if (cropObject.AbsExecutive.GetSelectionCount() > 0)
                {

                    glyphCenter = cropObject.AbsExecutive.CurrentSelection.GetSelectionCenter(cropObject.NodePlacement, out _, out _);

                }
                else
                {
                    double radius = default;
                    var sBBox = cropObject.WorldSpaceBoundingBox;
                    sBBox.ComputeSphereBound(out glyphCenter, out radius);
                }

                IwVector3d dragStart, dragVector;
                Global.ActiveViewport.CreateWorldSpaceRay(x, y, out dragStart, out dragVector);

                IwVector3d hitPoint = IwGeometryUtilities.LineClosestPoint(dragStart, dragVector, glyphCenter);


                CameraDefinition.Origin = hitPoint;
                return;
            }



            // Clearing earlier hits makes GetClosestSelectionHit see only the picks made by this
            // loop.
            Global.ClearSelectionHits();


            bool foundAHit = false;
            foreach (AbsGeometricObject node in Global.OpenContext.GraphicObjContainer.Children)
            {
                // Only visible, selectable children of the graphic container are tested. Each one
                // is picked so all hits are collected before the closest is chosen.
                if (node.IsNodeVisible && node.IsNodeSelectable)
                {
                    if (node.Pick(x, y))
                        foundAHit = true;
                }
            }
            if (foundAHit)
            {
                // The closest collected hit decides which node's bounding sphere sets the origin.
                SelectionHit hit = Global.GetClosestSelectionHit();
                newOrigin = hit.rayStart + hit.rayVector * hit.ScreenSpaceDistance;

                var sBBox = hit.hitNode.WorldSpaceBoundingBox;
                double radius = default;
                IwVector3d sphereCenter = default;
                sBBox.ComputeSphereBound(out sphereCenter, out radius);

                // The final origin is the point on the click ray nearest the hit node's
                // bounding-sphere center.
                IwVector3d dragStart, dragVector;
                Global.ActiveViewport.CreateWorldSpaceRay(x, y, out dragStart, out dragVector);
                newOrigin = IwGeometryUtilities.LineClosestPoint(dragStart, dragVector, sphereCenter);
                bHitGlyph = true;
                hitObject = true;

            }

            // With no hit, the scene box center is projected onto the click ray in the same way.
            if (!bHitGlyph)
            {
                IwExtent3d ext = Global.OpenContext.GraphicObjContainer.GetSceneBBox();
                IwVector3d bgeoCenter = ext.Evaluate(0.5, 0.5, 0.5);
                IwVector3d dragStart, dragVector;
                Global.ActiveViewport.CreateWorldSpaceRay(x, y, out dragStart, out dragVector);
                newOrigin = IwGeometryUtilities.LineClosestPoint(dragStart, dragVector, bgeoCenter);
                CameraDefinition.Origin = newOrigin;
                return;
            }
            CameraDefinition.Origin = newOrigin;

        }


        /// <summary>
        /// Finishes a drag at (x, y) and relies on OnBegin having stored oldCameraPlacement and
        /// dynamicMode. Mode-specific adjustments come first; then the arc-ball drag ends and
        /// CameraChanged reports the result.
        /// </summary>
        public void OnEnd(int x, int y, bool bIsLeftClick)
        {
            // A placement unchanged since OnBegin means the left button was clicked without
            // dragging, so the click sets a new rotation origin.
            if (oldCameraPlacement.Equals(CameraDefinition.CameraPlacement) && bIsLeftClick)
            {
                if (bIsLeftClick)
                {
                    bool hitObject = false;
                    SetRotationOrigin(x, y, out hitObject);
                }
            }
            if (dynamicMode == DynamicMode.BoxZooming)
            {
                // here we want to do a zoom to active cursor and do a box zoom

                Arcball.GetStartingMousePosition(out int i, out int j);
                // The box center is the midpoint of drag start and end in screen pixels. Its
                // view-plane world point becomes the new look-at point while the orientation is
                // kept.
                int k = (i + x) / 2;
                int m = (j + y) / 2;

                IwVector3d sNewLookAt = Global.ActiveViewport.GetViewPlaneWorldPoint(k, m);
                // lookAt

                IwAxis2Placement pl = CameraDefinition.CameraPlacement;
                // Translating by the negated origin and then by the new point moves the placement
                // origin exactly onto sNewLookAt.
                pl.Translate(-pl.Origin);
                pl.Translate(sNewLookAt);
                CameraDefinition.CameraPlacement = pl;

                // The distance is scaled by the larger fraction of the viewport the box covers. In
                // an 800 × 600 viewport, a 200 × 300 box gives 0.25 and 0.5, so the distance
                // halves. A zero-size box skips scaling.
                double num = Math.Abs(x - i);
                double num2 = Math.Abs(y - j);
                if (num > 0 || num2 > 0)
                {
                    double w = ViewPort.Width;
                    double h = ViewPort.Height;
                    double num5 = num / w;
                    double num6 = num2 / h;
                    double num7 = Math.Max(num5, num6);
                    CameraDefinition.TargetDistance = CameraDefinition.TargetDistance * num7;
                }
            }

            // Holding Shift when a rotation ends snaps the X and Y axes to their closest principal
            // axes, keeping the origin.
            if (dynamicMode == DynamicMode.Rotating && NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
            {
                IwAxis2Placement place = CameraDefinition.CameraPlacement;
                IwVector3d xvec = place.XAxis;
                IwVector3d yvec = place.YAxis;

                xvec = xvec.ProjectVectorToClosestAxis();
                yvec = yvec.ProjectVectorToClosestAxis();

                place.SetCanonical(place.Origin, xvec, yvec);

                CameraDefinition.CameraPlacement = place;

            }

            Arcball.OnEnd();

            // Only the two zoom modes let the navigation controls change the camera distance.
            bool allowCameraDistanceChange = dynamicMode is DynamicMode.BoxZooming or DynamicMode.Zooming;

            CameraChanged(allowCameraDistanceChange);
        }

        /// <summary>
        /// Ends the arc-ball drag without the OnEnd adjustments or any change notification.
        /// </summary>
        internal void CancelPointerNavigation() => Arcball.OnEnd();

        public bool IsBeingDragged
        {
            get => Arcball.IsBeingDragged;
        }

        public bool Spinning
        {

            get => Arcball.Spinning;
            set => Arcball.Spinning = value;
        }

        [field: PersistedField(5)]
        public bool UseCenterOfRotation { get; set; }

        /// <summary>
        /// The finally block updates navigation after every move, including MoveCamera's early
        /// returns and when it throws.
        /// </summary>
        public void OnMove(int x, int y, double t)
        {
            try
            {
                MoveCamera(x, y, t);
            }
            finally
            {
                UpdateNavigation(dynamicMode is DynamicMode.BoxZooming or DynamicMode.Zooming);
            }
        }

        /// <summary>
        /// Applies one pointer move for the current dynamicMode. Box zoom only draws the rubber
        /// band, panning and zooming move the placement, and every other mode rotates.
        /// </summary>
        private void MoveCamera(int x, int y, double t)
        {
            if (dynamicMode == DynamicMode.BoxZooming)
            {

                Arcball.GetStartingMousePosition(out int i, out int j);

                Arcball.OnMove(x, y, t, true, false);

                var lineColor = Color.Yellow;
                // we draw a box now in screen space
                IwColor iwColor = IwColor.FromArgb(lineColor.A, lineColor.R, lineColor.G, lineColor.B);

                // The corners come from the drag start and the current position, so the rectangle
                // is redrawn from the same anchor on each move.
                IwVector2d topLeft = new IwVector2d(i, j);
                IwVector2d bottomRight = new IwVector2d(x, y);
                IwVector2d bottomLeft = new IwVector2d(i, y);
                IwVector2d topRight = new IwVector2d(x, j);

                
                // The four edges are drawn in screen space, two pixels wide.
                Viewport.DrawScreenSpaceLine(topLeft, bottomLeft, 2, lineColor);
                Viewport.DrawScreenSpaceLine(topLeft, topRight, 2, lineColor);

                Viewport.DrawScreenSpaceLine(bottomRight, bottomLeft, 2, lineColor);
                Viewport.DrawScreenSpaceLine(bottomRight, topRight, 2, lineColor);

               
                return;

            }
            if (dynamicMode == DynamicMode.Panning)
            {
                // Restoring the OnBegin placement first makes the result the start placement plus
                // PanVector, so moves do not pile onto one another.
                Arcball.OnMove(x, y, t, true, false);
                CameraDefinition.CameraPlacement = new IwAxis2Placement(oldCameraPlacement);
                IwVector3d panVector = Arcball.PanVector;

                IwAxis2Placement panMat = CameraDefinition.CameraPlacement;
                panMat.Translate(panVector);
                CameraDefinition.CameraPlacement = panMat;

                return;
            }

            if (dynamicMode == DynamicMode.Zooming)
            {
                // The last position is read before OnMove updates it, so (i, j) is the previous
                // pointer position and (k, m) is the drag start.
                Arcball.GetLastMousePosition(out int i, out int j);
                Arcball.OnMove(x, y, t, false, true);
                Arcball.GetStartingMousePosition(out int k, out int m);

                // The world point under the drag start is sampled before the distance changes so
                // it can be held fixed afterwards.
                IwVector3d sStableP = Global.ActiveViewport.GetViewPlaneWorldPoint(k, m);

                // The step is the pointer's movement up plus its movement left since the last
                // move, at 0.1% per pixel. Moving 50 pixels down gives n = -50 and multiplies the
                // distance by 0.95; moving 50 up multiplies it by 1.05.
                int n = j - y + i - x;
                double num = 0.001 * n;

                CameraDefinition.TargetDistance = CameraDefinition.TargetDistance + (num * CameraDefinition.TargetDistance);
                // The distance is clamped to 1e-11 so zooming in never reaches zero or below.
                if (CameraDefinition.TargetDistance < 0.00000000001)
                {
                    CameraDefinition.TargetDistance = 0.00000000001;
                }

                IwVector3d worldNewP = Global.ActiveViewport.GetViewPlaneWorldPoint(k, m);
                IwAssert.IsTrue(!double.IsNaN(worldNewP.x), "double.IsNaN(worldNewP.x) == false", "C:\\Users\\devuser\\OneDrive\\Desktop\\Avalonia_PwrSrf\\VPGATopLevelObjects\\ObjectLevel\\Camera.cs", 446);
                // The shift between the old and new world points under the drag start, flattened
                // into the view plane, is added to the placement. This keeps that point under the
                // pointer.
                IwVector3d movVector = sStableP - worldNewP;

                movVector = movVector.ProjectToPlane(-CameraDefinition.CameraPlacement.ZAxis);

                IwAxis2Placement placement = CameraDefinition.CameraPlacement;
                placement.Translate(movVector);
                CameraDefinition.CameraPlacement = placement;



                return;
            }

            // Any mode other than box zoom, pan and zoom rotates.
            Arcball.OnMove(x, y, t, false, false);

            // Arc-ball deltas are scaled by the platform rotation speed divided by 10, so a speed
            // of 10 uses them unchanged as degrees.
            double newTotalRotationToAppliesInXDirection = Arcball.XYDeltaRotation.x * Global.PlatformSettings.ViewRotationSpeed / 10;
            double newTotalRotationToAppliesInYDirection = Arcball.XYDeltaRotation.y * Global.PlatformSettings.ViewRotationSpeed / 10;

            Quaternion cumQuat = Arcball.CurrentQuaternion;

            cumQuat.Invert();
            IwVector3d normal = new IwVector3d(cumQuat.X, cumQuat.Y, cumQuat.Z);
            double angle = IwMath.ArcCosine(cumQuat.W); // not used at the moment

            // A zero quaternion axis means no rotation this move, and the placement is left as it
            // was.
            if (!normal.IsZeroVector())
            {
                normal.Unitize();
                IwAxis2Placement mtx = new IwAxis2Placement(false);
               

                IwAxis2Placement newPlacement;

                // The pivot object is the one being edited, or else the only selected geometry
                // object. With zero or several selected, there is none.
                AbsGeometricObject selectedObject = Global.CurrentEditingObject;
                if (selectedObject == null)
                {
                    
                    IwTArray<AbsGeometricObject> selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
                    if(selectedObjects.Size == 1)
                        selectedObject = selectedObjects.FirstElement;
                }

                if (selectedObject != null)
                {
                    IwVector3d comCenter = this.centerOfRotation;
                    
                    // With an active selection, the pivot is the center of the selection's local
                    // bounding box transformed into world space by the object's placement.
                    if (selectedObject.AbsExecutive != null && selectedObject.AbsExecutive.CurrentSelection != null && selectedObject.AbsExecutive.GetSelectionCount() > 0)
                    {
                        // we use the selection center

                        IwExtent3d comBBOX = selectedObject.AbsExecutive.CurrentSelection.GetSelectionLocalBoundingBox();
                        IwVector3d eval = new IwVector3d(1, 1, 1);
                        IwExtent3d comTransformed = comBBOX.Transform(selectedObject.NodePlacement, eval);
                        comCenter = comTransformed.Evaluate(0.5,0.5,0.5);
                        centerOfRotation = comCenter;

                        // we want to make sure the center of the bounding box is remaining in the viewport at a center location or we should snap to origin
                        // if it's inside the editted object, we want to rotate about that point no matter where it falls either in or out of the viewport area.



                        Global.ActiveViewport.WorldToScreen(centerOfRotation, out int xpos, out int ypos, out double dist);
                        //or if it's in the dead zone
                        double width = Global.ActiveViewport.Width;
                        double height = Global.ActiveViewport.Height;

                        // The pivot is used only while its screen position lies in the central
                        // dead zone: the viewport minus a fifth on each side. At 1000 × 800, x
                        // must be 200 to 800 and y 160 to 640.
                        bool insideDeadZone = true;
                        if (xpos < width/5 || xpos > (width - width/5))
                            insideDeadZone = false;

                        if (ypos < height/5 || ypos > (height - height/5))
                            insideDeadZone= false;

                        if (!insideDeadZone)
                            UseCenterOfRotation = false;
                        else
                            UseCenterOfRotation = true;
                    }
                    else
                    {
                        // An executive with no current selection, or an empty one, turns the pivot
                        // off. When the object has no executive, its world bounding-box center is
                        // taken once and kept while UseCenterOfRotation stays set.
                        if ((selectedObject.AbsExecutive != null)
                            && ((selectedObject.AbsExecutive.CurrentSelection == null)
                            || (selectedObject.AbsExecutive.GetSelectionCount() == 0)))
                            UseCenterOfRotation = false;


                        else if (!UseCenterOfRotation)
                        {
                            IwExtent3d obbox = selectedObject.WorldSpaceBoundingBox;
                            centerOfRotation = obbox.Evaluate(0.5, 0.5, 0.5);
                            UseCenterOfRotation = true;
                        }

                    }


                    //the new camera is extracted from the oldPosition
                    if (UseCenterOfRotation)
                    {
                        // Rotation starts from oldCameraPlacement: the X delta turns about its Y
                        // axis and the Y delta about its X axis, both through the pivot. Storing
                        // the result back in oldCameraPlacement makes the next move build on this
                        // one, unlike panning.
                        CameraDefinition.CameraPlacement = oldCameraPlacement;
                        newPlacement = oldCameraPlacement;

                        newPlacement.RotateAboutAxisAtPointDegrees(newTotalRotationToAppliesInXDirection, centerOfRotation, oldCameraPlacement.YAxis);
                        newPlacement.RotateAboutAxisAtPointDegrees(newTotalRotationToAppliesInYDirection, centerOfRotation, oldCameraPlacement.XAxis);

                        CameraDefinition.CameraPlacement = newPlacement;
                        oldCameraPlacement = newPlacement;
                        return;
                    }



                }
                // Without a pivot the rotation is about the current look-at point, which is also
                // stored as the center of rotation.
                centerOfRotation = CameraDefinition.CameraPlacement.Origin;
                {
                    newPlacement = oldCameraPlacement;
                    newPlacement.RotateAboutAxisAtPointDegrees(newTotalRotationToAppliesInXDirection, centerOfRotation, oldCameraPlacement.YAxis);
                    newPlacement.RotateAboutAxisAtPointDegrees(newTotalRotationToAppliesInYDirection, centerOfRotation, oldCameraPlacement.XAxis);
                    CameraDefinition.CameraPlacement = newPlacement;
                    oldCameraPlacement = newPlacement;
                    return;
                }
            }
        }

        /// <summary>
        /// Maps a screen-space point to world space by multiplying by the inverse projection and
        /// then the inverse view matrix. screenZ fills both the third and fourth components of the
        /// input vector.
        /// </summary>
        public IwVector3d GetWorldPointFromScreenPoint(double screenX, double screenY, double screenZ)
        {
            IwMatrix mView = GetViewInverseTransform64();
            IwMatrix mProj = GetProjectionTransform64();
            mProj.Invert();

            IwTArray<double> mI = new IwTArray<double>(); // vector in screen space

            mI.Add(screenX);
            mI.Add(screenY);
            mI.Add(screenZ);
            mI.Add(screenZ);

            IwTArray<double> mJ = new IwTArray<double>(); // store the results here

            mProj.MultiplyVector(mI, mJ); // multiply screen space position by the inverse 
                                          // proj matrix

            mI.Copy(mJ); // multiply the vector result by the inverse view matrix.  

            // mI now holds the projection result, which the inverse view matrix maps to world
            // space; the first three components are returned.
            mView.MultiplyVector(mI, mJ);


            IwVector3d W = new IwVector3d(mJ[0], mJ[1], mJ[2]);
            return W;
        }

        /// <summary>
        /// Draws the arc-ball overlay: a gray circle centered on the viewport and two short
        /// crosshair lines. All of it lies in the look-at plane, oriented by the camera's X and Y
        /// axes.
        /// </summary>
        public void DrawArcballGeometry()
        {
            IwVector3d arcBallCenterPoint = Global.ActiveViewport.Compute3DPointInLookAtPlane(ViewPort.Width / 2, ViewPort.Height / 2);
            IwAxis2Placement mtx = new IwAxis2Placement();
            IwVector3d xAxis = CameraDefinition.CameraPlacement.XAxis;
            xAxis.Unitize();
            IwVector3d yAxis = CameraDefinition.CameraPlacement.YAxis;
            yAxis.Unitize();

            // The circle spans 95% of half the smaller viewport side, converted to a world
            // distance in the look-at plane. An 800 × 600 viewport gives 285 pixels.
            double maxScreenRadius = 0.95 * Math.Min(ViewPort.Width, ViewPort.Height) / 2;
            IwVector3d maxRadiusPt = Global.ActiveViewport.Compute3DPointInLookAtPlane(ViewPort.Width / 2 + maxScreenRadius, ViewPort.Height / 2);
            double arcBallRadius = maxRadiusPt.DistanceBetween(arcBallCenterPoint);

            // The crosshair arms reach 10 pixels each way from the viewport center.
            double lenScrSpacAxis = 10;

            IwVector3d xMax = Global.ActiveViewport.Compute3DPointInLookAtPlane(ViewPort.Width / 2 + lenScrSpacAxis, ViewPort.Height / 2);
            IwVector3d yMax = Global.ActiveViewport.Compute3DPointInLookAtPlane(ViewPort.Width / 2, ViewPort.Height / 2 + lenScrSpacAxis);
            IwVector3d minusXMax = Global.ActiveViewport.Compute3DPointInLookAtPlane(ViewPort.Width / 2 - lenScrSpacAxis, ViewPort.Height / 2);
            IwVector3d minusYMax = Global.ActiveViewport.Compute3DPointInLookAtPlane(ViewPort.Width / 2, ViewPort.Height / 2 - lenScrSpacAxis);

            mtx = new IwAxis2Placement(arcBallCenterPoint, xAxis, yAxis);

            m_smallCirclePoints.ReSet();
            if (m_smallCirclePoints.Size == 0)
            {
                IwBSplineCurve double_circle_bsp_cv;
                 // The circle is built at the identity placement with the world radius and
                 // tessellated into the shared buffer, and the temporary curve is disposed.
                 IwBSplineCurve.CreateCircleSegment(3, 
                        IwAxis2Placement.Identity,
                        arcBallRadius,
                        0,
                        360,
                        IwNurbCircleParam.Quadric,
                        out double_circle_bsp_cv);

                IwTArray<double> params_double_circle_bsp_cv = new IwTArray<double>();
                           
                double_circle_bsp_cv.Tessellate(
                    double_circle_bsp_cv.NaturalInterval,
                    0,
                    5,
                    0,
                    params_double_circle_bsp_cv,
                    m_smallCirclePoints);
                double_circle_bsp_cv.Dispose();
            }

            IwTArray<IwVector3d> transformedPoints = new IwTArray<IwVector3d>();


            transformedPoints = new IwTArray<IwVector3d>();
            // Each tessellated point is moved into the look-at plane by the placement at the
            // arc-ball center.
            for (int i = 0; i < m_smallCirclePoints.Size; i++)
            {
                transformedPoints.Add(mtx.TransformPoint(m_smallCirclePoints[i]));
            }

            Color color = Color.Gray;
            IwColor iwColor = IwColor.FromArgb(color.A, color.R, color.G, color.B);

            Global.ActiveViewport.DrawScreenSpacePolyline(transformedPoints, 1.0, iwColor, true);

            Global.ActiveViewport.DrawScreenSpaceLine(xMax, minusXMax, 2.0, iwColor, true);
            Global.ActiveViewport.DrawScreenSpaceLine(yMax, minusYMax, 2.0, iwColor, true);
        }

        /// <summary>
        /// Classifies a pointer position by the ratio that ScreenToVector reports. Below 1 selects
        /// arc-ball rotation, above m_panRatio selects screen rotation, and anything else selects
        /// panning.
        /// </summary>
        public ViewingOperationType GetViewingOperationType(int x, int y)
        {
           Arcball.ScreenToVector(x, y, out var arcBallRatio);
            if (arcBallRatio < 1)
                return ViewingOperationType.ArcBallRotation;
            if (arcBallRatio > m_panRatio)
                return ViewingOperationType.ScreenRotation;
            return ViewingOperationType.Panning;
        }


        /// <summary>
        /// Starts a drag and must precede OnMove and OnEnd. It stores the mode they read and the
        /// placement snapshot used by panning, rotation and click detection.
        /// </summary>
        public void OnBegin(int x, int y, DynamicMode dynamicMode)
        {
            

            this.dynamicMode = dynamicMode;
            Arcball.OnBegin(x, y, out var arcBallRatio);

            if (this.dynamicMode == DynamicMode.Rotating && arcBallRatio > 1 && arcBallRatio < m_panRatio && dynamicMode == DynamicMode.Rotating)
                this.dynamicMode = DynamicMode.Panning;

            // The snapshot is constructed from the current placement rather than referring to it.
            oldCameraPlacement = new IwAxis2Placement(CameraDefinition.CameraPlacement);
        }


        /// <summary>
        /// Zooms by wheel clicks, changing the target distance by 0.2% per click, clamped between
        /// -50% and +100%. When the distance shrinks (negative clicks), the camera shifts so the
        /// world point under the pointer stays under it. Orthographic projection with originOffset
        /// takes a separate path.
        /// </summary>
        public void MouseWheel(int clicks, int x, int y, bool originOffset)
        {
            // this method zooms the dynamic view to focus on the wheel pointer
            if (!IsPerspectiveProjection)
            {

                if (originOffset) // moving to a point the mouse as located.
                {
                    GetWidthAndHeightFloat(out var screenWidth, out var screenHeight); // we use the largest config
                    float screenDim = Math.Max(screenWidth, screenHeight);

                    float moveCloserValue = screenDim * 0.001f;

                    IwAxis2Placement ax = CameraDefinition.CameraPlacement;
                    ax.Translate(CameraDefinition.CameraPlacement.ZAxis * clicks * moveCloserValue);

                }
                else
                {
                    // here we find out where the pointer is located in 3d space.
                    IwVector3d point3D = Global.ActiveViewport.GetViewPlaneWorldPoint(x, y);

                    // 120 clicks gives 0.24 and multiplies the distance by 1.24, and -120
                    // multiplies it by 0.76. -300 would give -0.6 and is clamped to -0.5.
                    double zoomFactor = 0.002f * clicks;

                    if (zoomFactor > 1)
                        zoomFactor = 1;
                    if (zoomFactor < -0.5)
                        zoomFactor = -0.5;
                    CameraDefinition.TargetDistance = CameraDefinition.TargetDistance + zoomFactor * CameraDefinition.TargetDistance;
                    if (CameraDefinition.TargetDistance < 0.00000000001)
                    {
                        IwAssert.Message("Behind Viewport");
                    }



                    // We will set the target to the new zoom point.
                    IwVector3d worldNewP = Global.ActiveViewport.GetViewPlaneWorldPoint(x, y);
                    IwAssert.IsTrue(!double.IsNaN(worldNewP.x), "double.IsNaN(worldNewP.x) == false", "C:\\Users\\devuser\\OneDrive\\Desktop\\Avalonia_PwrSrf\\VPGATopLevelObjects\\ObjectLevel\\Camera.cs", 738);

                    // Only a shrinking distance shifts the camera: the difference between the
                    // pointer's world point before and after, flattened into the view plane, is
                    // added to the placement.
                    if (clicks < 0)
                    {
                        IwVector3d movVector = point3D - worldNewP;
                        movVector = movVector.ProjectToPlane(-CameraDefinition.CameraPlacement.ZAxis);

                        IwAxis2Placement placement = CameraDefinition.CameraPlacement;
                        placement.Translate(movVector);
                        CameraDefinition.CameraPlacement = placement;
                    }

                }

            }
            else
            {
                // here we find out where the pointer is located in 3d space.
                IwVector3d point3D = Global.ActiveViewport.GetViewPlaneWorldPoint(x, y);

                // Same clamped zoom as the orthographic branch: 0.2% per click, bounded to -0.5
                // and 1.
                double zoomFactor = 0.002f * clicks;

                if (zoomFactor > 1)
                    zoomFactor = 1;
                if (zoomFactor < -0.5)
                    zoomFactor = -0.5;
                CameraDefinition.TargetDistance = CameraDefinition.TargetDistance + zoomFactor * CameraDefinition.TargetDistance;
                if (CameraDefinition.TargetDistance < 0.00000000001)
                {
                    IwAssert.Message("Behind Viewport");
                }



                // We will set the target to the new zoom point.
                IwVector3d worldNewP = Global.ActiveViewport.GetViewPlaneWorldPoint(x, y);
                IwAssert.IsTrue(!double.IsNaN(worldNewP.x), "double.IsNaN(worldNewP.x) == false", "C:\\Users\\devuser\\OneDrive\\Desktop\\Avalonia_PwrSrf\\VPGATopLevelObjects\\ObjectLevel\\Camera.cs", 769);

                // The pointer-anchoring shift is again applied only for negative clicks.
                if (clicks < 0)
                {
                    IwVector3d movVector = point3D - worldNewP;
                    movVector = movVector.ProjectToPlane(-CameraDefinition.CameraPlacement.ZAxis);

                    IwAxis2Placement placement = CameraDefinition.CameraPlacement;
                    placement.Translate(movVector);
                    CameraDefinition.CameraPlacement = placement;
                }

            }

            // Every wheel zoom lets the navigation controls change the distance.
            CameraChanged(true);
        }

        /// <summary>
        /// The eye sits TargetDistance along the placement Z axis from the look-at point, the
        /// placement origin.
        /// </summary>
        public IwVector3d EyePoint
        {
            get => CameraDefinition.CameraPlacement.Origin + (CameraDefinition.TargetDistance * CameraDefinition.CameraPlacement.ZAxis);

        }

        public IwVector3d LookAtPoint
        {
            get => CameraDefinition.CameraPlacement.Origin;
        }

        public IwVector3d UpVector
        {
            get => CameraDefinition.CameraPlacement.YAxis;
        }
        public IwVector3d RightVector
        {
            get => CameraDefinition.CameraPlacement.XAxis;
        }


        /// <summary>
        /// Half the visible extent at the look-at distance, computed as tan(half view angle) ×
        /// distance. 20 degrees at distance 10 gives tan(10°) × 10 ≈ 1.76. Values below 1e-12, such
        /// as from a zero angle or distance, fall back to 100.
        /// </summary>
        public double ViewPlaneRadius
        {
            get
            {
                double tangent = Math.Tan(IwMath.DegreesToRadians(CameraDefinition.ViewAngleDeg) / 2) * CameraDefinition.TargetDistance;

                if (tangent < 1e-12)
                {
                    tangent = 100;
                }

                return tangent;
            }
        }

        public void SetWindow(int width, int height)
        {

            // The aspect ratio is width over height in float arithmetic. The arc-ball receives the
            // window size and the current view-plane radius.
            CameraDefinition.AspectRatio = width / (float)height;
            Arcball.SetWindow(width, height, (float)ViewPlaneRadius);
        }

        /// <summary>
        /// Right-handed look-at matrix from EyePoint toward LookAtPoint, with the placement Y axis
        /// as up.
        /// </summary>
        public Matrix GetViewTransform()
        {

            var a = LookAtPoint;
            var eye = EyePoint;
            var up = CameraDefinition.CameraPlacement.YAxis;

            // If your object is in front of the camera, X increases to the right.
            // If your object is behind the camera, X increases to the left.

            return Matrix.LookAtRH(eye, a, up);

        }

        /// <summary>
        /// Builds the view matrix by hand in row-vector layout. Columns 0 to 2 hold the X, Y and
        /// negated Z axes. Row 3 holds the negated dot product of each axis with the eye, so the
        /// eye maps to the origin.
        /// </summary>
        public IwMatrix GetViewTransform64()
        {
            IwMatrix mOut = new IwMatrix(4, 4);

            IwAxis2Placement mtxCameraPlacement = CameraPlacement;

            mOut.MakeIdentity();

            IwVector3d dA = mtxCameraPlacement.XAxis;

            mOut[0, 0] = dA.x;
            mOut[1, 0] = dA.y;
            mOut[2, 0] = dA.z;
            mOut[3, 0] = -dA.Dot(EyePoint);

            dA = mtxCameraPlacement.YAxis;

            mOut[0, 1] = dA.x;
            mOut[1, 1] = dA.y;
            mOut[2, 1] = dA.z;
            mOut[3, 1] = -dA.Dot(EyePoint);

            dA = -mtxCameraPlacement.ZAxis;

            mOut[0, 2] = dA.x;
            mOut[1, 2] = dA.y;
            mOut[2, 2] = dA.z;
            mOut[3, 2] = -dA.Dot(EyePoint);



            return mOut;
        }

        /// <summary>
        /// Writes the inverse of GetViewTransform64 directly: the same axes as rows, with the eye
        /// point as the translation row. This equals the true inverse when the placement axes are
        /// orthonormal.
        /// </summary>
        public IwMatrix GetViewInverseTransform64()
        {

            IwMatrix mOut = new IwMatrix(4, 4);

            IwAxis2Placement mtxCameraPlacement = CameraPlacement;

            mOut.MakeIdentity();
            IwVector3d dA = mtxCameraPlacement.XAxis;

            mOut[0, 0] = dA.x;
            mOut[0, 1] = dA.y;
            mOut[0, 2] = dA.z;

            dA = mtxCameraPlacement.YAxis;

            mOut[1, 0] = dA.x;
            mOut[1, 1] = dA.y;
            mOut[1, 2] = dA.z;

            dA = -mtxCameraPlacement.ZAxis;

            mOut[2, 0] = dA.x;
            mOut[2, 1] = dA.y;
            mOut[2, 2] = dA.z;

            mOut[3, 0] = EyePoint.x;
            mOut[3, 1] = EyePoint.y;
            mOut[3, 2] = EyePoint.z;


            return mOut;
        }


        /// <summary>
        /// Returns half extents of the view plane: the shorter side gets ViewPlaneRadius and the
        /// longer is scaled by the aspect ratio. With radius 2, aspect 1.5 gives width 3 and height
        /// 2, and aspect 0.5 gives width 2 and height 4.
        /// </summary>
        public void GetWidthAndHeight(out double width, out double height)
        {
            width = ViewPlaneRadius;
            height = width / CameraDefinition.AspectRatio;
            if (CameraDefinition.AspectRatio > 1)
            {
                height = ViewPlaneRadius;
                width = height * CameraDefinition.AspectRatio;
            }
        }

        public void GetWidthAndHeightFloat(out float width, out float height)
        {
            GetWidthAndHeight(out var num, out var num2);
            width = (float)num;
            height = (float)num2;
        }

        /// <summary>
        /// Perspective uses the full view angle as field of view with the camera's clip planes.
        /// Orthographic uses twice the half extents, so the box spans the whole view plane.
        /// </summary>
        public Matrix GetProjectionTransform()
        {

            if (IsPerspectiveProjection)
            {
                return Matrix.PerspectiveFovRH(IwMath.DegreesToRadians(CameraDefinition.ViewAngleDeg), CameraDefinition.AspectRatio, GetNearClip(), GetFarClip());
            }
            GetWidthAndHeightFloat(out var screenWidth, out var screenHeight);
            return Matrix.OrthoRH(screenWidth * 2f, screenHeight * 2f, GetNearClip(), GetFarClip());
        }

        public double ViewAngle
        {
            get
            {
                return CameraDefinition.ViewAngleDeg;
            }
            set
            {
                CameraDefinition.ViewAngleDeg = value;
            }
        }

        /// <summary>
        /// In orthographic mode the near plane is -10000 times the larger half extent; perspective
        /// uses the stored clip planes.
        /// </summary>
        public float GetNearClip()
        {
            if (IsPerspectiveProjection)
            {
                return (float)CameraDefinition.ClipPlanes.Min;
            }
            GetWidthAndHeightFloat(out var screenWidth, out var screenHeight);

            return Math.Max(screenWidth, screenHeight) * 10 * -1000;
        }
        public double GetClip() // plan dim
        {
            //symmetric with maxdim in x,y directions.

            GetWidthAndHeight(out var screenWidth, out var screenHeight);

            // Half extents 3 and 2 double to 6 and 4, giving a clip distance of 600.
            screenWidth *= 2;
            screenHeight *= 2;

            return Math.Max(screenWidth, screenHeight) * 100;
        }

        public float GetFarClip()
        {
            if (IsPerspectiveProjection)
            {
                return (float)CameraDefinition.ClipPlanes.Max;
            }
            GetWidthAndHeightFloat(out var screenWidth, out var screenHeight);

            return (float)GetClip();
        }

        /// <summary>
        /// Builds the projection as an IwMatrix, with perspective copying every entry of
        /// GetProjectionTransform to the same row and column. Orthographic scales x and y by 2 over
        /// the full width and height. It maps view depth z to 0.5 − z/(2·fClip), so z = 0 gives 0.5
        /// and z = -fClip gives 1.
        /// </summary>
        public IwMatrix GetProjectionTransform64()
        {


            IwMatrix projectionTransform = new IwMatrix(4, 4);
            projectionTransform.MakeIdentity();

            double viewAngleRadians = IwMath.DegreesToRadians(CameraDefinition.ViewAngleDeg);

            double screenWidth;
            double screenHeight;

            GetWidthAndHeight(out screenWidth, out screenHeight);
            screenWidth *= 2;
            screenHeight *= 2;

            double screenDim;

            if (IsPerspectiveProjection)
            {
                viewAngleRadians=IwMath.DegreesToRadians(CameraDefinition.ViewAngleDeg);
                screenDim = Math.Min(screenWidth, screenHeight);
                projectionTransform[0, 0] = 2 * CameraDefinition.ViewAngleDeg / screenDim;
                projectionTransform[1, 1] = 2 * CameraDefinition.ViewAngleDeg / screenDim;

                projectionTransform[2, 2] = -(CameraDefinition.ClipPlanes.Max + CameraDefinition.ClipPlanes.Min) / (CameraDefinition.ClipPlanes.Max - CameraDefinition.ClipPlanes.Min);
                projectionTransform[2, 3] = -(2 * CameraDefinition.ClipPlanes.Max * CameraDefinition.ClipPlanes.Min) / (CameraDefinition.ClipPlanes.Max - CameraDefinition.ClipPlanes.Min);

                projectionTransform[3, 2] = -1;
                projectionTransform[3, 3] = 0;

                var projXXX = GetProjectionTransform();

                projectionTransform[0, 0] = projXXX.M11;
                projectionTransform[0, 1] = projXXX.M12;
                projectionTransform[0, 2] = projXXX.M13;
                projectionTransform[0, 3] = projXXX.M14;
                projectionTransform[1, 0] = projXXX.M21;
                projectionTransform[1, 1] = projXXX.M22;
                projectionTransform[1, 2] = projXXX.M23;
                projectionTransform[1, 3] = projXXX.M24;
                projectionTransform[2, 0] = projXXX.M31;
                projectionTransform[2, 1] = projXXX.M32;
                projectionTransform[2, 2] = projXXX.M33;
                projectionTransform[2, 3] = projXXX.M34;
                projectionTransform[3, 0] = projXXX.M41;
                projectionTransform[3, 1] = projXXX.M42;
                projectionTransform[3, 2] = projXXX.M43;
                projectionTransform[3, 3] = projXXX.M44;

            }
            else //orthogonal
            {
                double fClip = GetClip();
                projectionTransform[0, 0] = 2 / screenWidth;
                projectionTransform[1, 1] = 2 / screenHeight;
                projectionTransform[2, 2] = 1 / (2 * -fClip);
                projectionTransform[3, 2] = .5;

            }

            return projectionTransform;

        }

        /// <summary>
        /// Perspective inverts the forward matrix. Orthographic writes the inverse directly: half
        /// the full width and height for x and y. Depth z' maps back to -2·fClip·z' + fClip, which
        /// undoes the forward mapping 0.5 − z/(2·fClip).
        /// </summary>
        public IwMatrix GetProjectionInverseTransform64()
        {


            IwMatrix projectionTransform = new IwMatrix(4, 4);
            projectionTransform.MakeIdentity();
           

            double viewAngleRadians = IwMath.DegreesToRadians(CameraDefinition.ViewAngleDeg);

            double screenWidth;
            double screenHeight;

            GetWidthAndHeight(out screenWidth, out screenHeight);
            screenWidth *= 2;
            screenHeight *= 2;

        
            if (IsPerspectiveProjection)
            {
                var mat = GetProjectionTransform64();
                mat.Invert();
                return mat;
            }
            else //orthogonal
            {
                double fClip = GetClip();

                projectionTransform[0, 0] = screenWidth / 2;
                projectionTransform[1, 1] = screenHeight / 2;
                projectionTransform[2, 2] = -fClip * 2;
                projectionTransform[3, 2] = fClip;


            }

            return projectionTransform;
        }

        public void SetupGfxViewMatrices(int viewportWidth, int viewportHeight)
        {
        }
    }
}
