/*
 * Implements a radius handle drawn as two opposite arcs, each ending in an arrowhead, around the
 * gizmo origin. OnBegin selects it and remembers the mouse position. Each OnMove projects the
 * previous and current mouse rays onto the plane through the origin normal to the local Z axis,
 * then grows or shrinks CircleRadius by the change in their distance from the origin. Any radius
 * change sets needsUpdate, so the next Render rebuilds both meshes before drawing them yellow
 * while selected and indigo otherwise. The callback receives the gizmo after each move so the
 * edited node can read CircleRadius or RadiusDiff.
 */
using Avalonia.Media;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;


namespace Teltazo.VPGATopLevelObjects
{
    public class ScaleGizmo : Gizmo
    {
        public delegate double UpdateScaleGizmoCallback(object node, ScaleGizmo gizmo);


        /// <summary>
        /// May be null. OnMove invokes it only while the node is visible, and its return value is
        /// not used here.
        /// </summary>
        public UpdateScaleGizmoCallback UpdateScaleGizmoEvent;

        private IwAxis2Placement m_offset = new();
        private IwVector3d m_scale = new IwVector3d(1, 1, 1);

        private int m_lastScreenX;
        private int m_lastScreenY;

        /// <summary>
        /// Radius before and after the latest OnMove step; both start at 5 world units.
        /// </summary>
        private double m_currentRadius = 5;
        private double m_lastRadius = 5;

        /// <summary>
        /// The two arc-and-arrowhead meshes, owned by this gizmo and released in Dispose.
        /// </summary>
        public ScreenSpaceEdgeGCM meshA;
        public ScreenSpaceEdgeGCM meshB;

        private IwAxis2Placement m_originalOffset;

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

        /// <summary>
        /// Positive when the last move shrank the circle, negative when it grew: from 5 to 7 gives
        /// −2.
        /// </summary>
        public double RadiusDiff
        {
            get 
            {
                return (m_lastRadius - m_currentRadius); 
            }
        }
            
        /// <summary>
        /// Setting a different value raises needsUpdate, so the arcs are rebuilt at the next
        /// Render.
        /// </summary>
        public double CircleRadius
        {
            get
            {
                return m_currentRadius;
            }
            set
            {
                if (value != m_currentRadius)
                    needsUpdate = true;

                m_currentRadius = value;
            }
        }

        public bool needsUpdate;
        public bool zScaleSelected;

        public ScaleGizmo(string gizmoName, GraphNode owner, AbsGeometricObject nodeToEdit, object commandMode,
            UpdateScaleGizmoCallback gizmoCallback )
            : base(gizmoName, owner, nodeToEdit, commandMode)
        {
            UpdateScaleGizmoEvent = gizmoCallback;
            // Starts the gizmo 10 units along Z from its placement origin.
            m_localPlacement.Translate(new IwVector3d(0,0,10));


            meshA = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Colors.Yellow), GraphicsCacheObjType.Gizmo, true);
            meshA.Owner = this;

            meshB = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Colors.Yellow), GraphicsCacheObjType.Gizmo, true);
            meshB.Owner = this;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (meshA != null)
                    meshA.Dispose();

                if (meshB != null)
                    meshB.Dispose();

                UpdateScaleGizmoEvent = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Clears the selection and closes the number window only if a drag actually began, and
        /// always resets m_hasBegun.
        /// </summary>
        public override void OnEnd()
        {
            base.OnEnd();


            if (m_hasBegun)
            {
                zScaleSelected=false;
                GlobalCore.UICallback.CloseNumberWindow();
            }
            m_hasBegun = false;
        }

        /// <summary>
        /// Any drag start selects the handle, which turns both arcs yellow in Render.
        /// </summary>
        public override void OnBegin(int x, int y, SelectionHit hit)
        {
            base.OnBegin(x, y, hit);

            m_lastScreenX = x;
            m_lastScreenY = y;
            m_originalPlacement = m_localPlacement;

            zScaleSelected = true;
        }

        public bool RotationAxisIsSelected()
        {
            if (zScaleSelected)
                return true;
            return false;
        }

        /// <summary>
        /// Full circle in the XY plane around the origin, made slightly larger than CircleRadius by
        /// a thousandth of the pixel-scaled thickness. Callers must dispose it.
        /// </summary>
        public IwBSCircle CreateRotationCircle()
        {
            float thickness = (float)(Global.PlatformSettings.GizmoThickness * OnePixelSize);
            float halfThickness = thickness / 2.0f;


            IwBSCircle circleA;
            IwBSCircle.CreateCanonical(new IwAxis2Placement(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0)), CircleRadius + thickness / 1000.0, out circleA);
            
            return circleA;
        }

        public override bool IsAnythingInGizmoSelected()
        {
            if (zScaleSelected)
                return true;

            return false;
        }

        public IwBSCircle CreateRotationCircleA()
        {
            float thickness = (float)(Global.PlatformSettings.GizmoThickness * OnePixelSize);
            float halfThickness = thickness / 2.0f;

            IwAxis2Placement circlePlacement = new IwAxis2Placement(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));

            // Arc from 80 to 145 on the circle's natural parameter, radius padded by a thousandth
            // of the thickness; CreateRotationCircleB uses the range 180 further on, so the two
            // arcs sit opposite each other.
            return new IwBSCircle(new IwVector3d(0,0,0), IwVector3d.UnitX,IwVector3d.UnitY ,new IwExtent1d(80,145), CircleRadius + thickness / 1000.0);
        }

        public IwBSCircle CreateRotationCircleB()
        {
            float thickness = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize);
            float halfThickness = thickness / 2.0f;

            IwAxis2Placement circlePlacement = new IwAxis2Placement(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));

            return new IwBSCircle(new IwVector3d(0, 0, 0), IwVector3d.UnitX, IwVector3d.UnitY, new IwExtent1d(260, 325), CircleRadius + thickness / 1000.0);
        }

        /// <summary>
        /// Works from the previous mouse position rather than the drag start, so the radius changes
        /// by small increments that add up over the drag.
        /// </summary>
        public override void OnMove(int x, int y, double t)
        {
            base.OnMove(x, y, t);

            GizmoContainer.Acceleration = 1.0;
            GizmoContainer.EditOffset = false;

            if (GizmoContainer.EditOffset)
            {
                m_offset = m_originalOffset.AdjustKinematic(m_originalPlacement, m_localPlacement);
            }

            IwVector3d center = this.LocalPlacement.Origin;
            IwVector3d direction = this.LocalPlacement.ZAxis;

            IwVector3d point, vec, point2, vec2;
            Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out point, out vec);
            Global.ActiveViewport.CreateWorldSpaceRay64(m_lastScreenX, m_lastScreenY, out point2, out vec2);

            m_lastScreenX = x;
            m_lastScreenY = y;



            double tval;
            bool tValIsDefined;
            // Both rays are cut against the plane through the gizmo origin whose normal is the
            // local Z axis, the plane the arcs lie in.
            bool intersection = IwGeometryUtilities.LinePlaneIntersect(point, vec, center,
                            direction, out tval, out tValIsDefined);
            if (intersection == false) { IwAssert.Fails(); }
            IwVector3d intersectionPoint = point + vec * tval;

            bool intersection2 = IwGeometryUtilities.LinePlaneIntersect(point2, vec2, center,
                            direction, out tval, out tValIsDefined);
            if (intersection2 == false) { IwAssert.Fails(); }
            IwVector3d intersectionPoint2 = point2 + vec2 * tval;

            double origin_curDist = center.DistanceBetween(intersectionPoint);
            double origin_lastDist = center.DistanceBetween(intersectionPoint2);

            // Example: previous hit 10 units from the centre and current hit 12 gives −2, and
            // subtracting it grows CircleRadius by 2. Dragging toward the centre shrinks it.
            double differenceBetweenScaling = origin_lastDist - origin_curDist;

            // Saved before the setter runs so RadiusDiff reports this move's change.
            m_lastRadius = m_currentRadius;

            CircleRadius -= differenceBetweenScaling;


            Invalidate(ValidationTypes.Geometry);
            Invalidate(ValidationTypes.Geometry);

            if (UpdateScaleGizmoEvent != null)
            {
                // The node is notified only while visible, so a hidden gizmo changes its radius
                // without moving the node.
                if (IsNodeVisible)
                    UpdateScaleGizmoEvent(this.BaseEditingNode, this);
            }

        }


        public override void ValidateScreenSize(Viewport viewport)
        {
            IwVector3d Origin = m_localPlacement.Origin;
            double OPS = viewport.GetOnePixelSizeInWorldSpace(Origin);
            // Resizes only when world size per pixel changed by over 10%. CircleRadius becomes
            // twice the pixel size times the gizmo size, e.g. 2 × 0.01 × 50 = 1.0.
            if ((Math.Abs(OPS - OnePixelSize) / OnePixelSize) > 0.1)
            {
                Invalidate(ValidationTypes.Geometry);
                OnePixelSize = OPS;
                CircleRadius = (2.0 * (OnePixelSize * Global.PlatformSettings.GizmoSize));
                needsUpdate = true;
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

            var thisAsSurface = BaseEditingNode as AbsGeometricObject;

            if (!m_originalPlacement.Equals(thisAsSurface))
            {
                Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.NormalsGraphics);
            }



            IwMatrix xform = WorldTransformMatrix;

            try
            {
                Global.SetCurrentWorldTransform(xform);


                // Rebuild happens after ValidateScreenSize, so a resize in this frame is drawn
                // immediately.
                if (needsUpdate)
                {
                    CreateGizmoMesh();
                    needsUpdate = false;
                }



                if (zScaleSelected)
                {
                    meshA.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);
                    meshB.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);
                }
                else
                {
                    meshA.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Indigo);
                    meshB.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Indigo);
                }



                viewport.DrawMesh(this, meshA, xform, false, false);
                viewport.DrawMesh(this, meshB, xform, false, false);
            }
            finally
            {
                // Runs even if drawing throws, so the world transform is always set back to this
                // gizmo's matrix.
                Global.SetCurrentWorldTransform(xform);
            }
        }






        /// <summary>
        /// Rebuilds both meshes from scratch. Each arc is tessellated into points, every
        /// consecutive pair is emitted as a two-vertex segment, and four arrowhead vertices are
        /// appended. A 9-point arc gives 8 segments, or 16 vertices, plus 4, so 20 in all.
        /// </summary>
        private void CreateGizmoMesh()
        {
            meshA.Mesh.VBMesh.Vertices.ReSet();
            meshA.Mesh.VBMesh.AuxData1f.ReSet();

            meshB.Mesh.VBMesh.Vertices.ReSet();
            meshB.Mesh.VBMesh.AuxData1f.ReSet();


            IwBSCircle circle = CreateRotationCircleA();
            IwTArray<IwVector3d> circlePointsA = new IwTArray<IwVector3d>(64);
            circle.Tessellate(circle.NaturalInterval, 0, 8, 1, null, circlePointsA);

            float thickness = Global.PlatformSettings.GizmoThickness;

            // Every vertex gets a matching per-vertex thickness value, so the two lists grow
            // together and stay the same length.
            for (int i = 1; i < circlePointsA.Size; ++i)
            {
                meshA.Mesh.VBMesh.Vertices.Add(circlePointsA[i - 1]);
                meshA.Mesh.VBMesh.AuxData1f.Add(thickness);
                meshA.Mesh.VBMesh.Vertices.Add(circlePointsA[i]);
                meshA.Mesh.VBMesh.AuxData1f.Add(thickness);
            }

            // For an odd point count the midpoint is the centre point. For an even count this
            // expression reduces to the point just before index middle, whereas meshB's version
            // steps one segment past it.
            int middle = circlePointsA.Size / 2;

            IwVector3d middlePointA = IwVector3d.Zero;

            if (circlePointsA.Size % 2 == 0)
            {

                middlePointA = circlePointsA[middle] - (circlePointsA[middle] - circlePointsA[middle - 1]);
            }
            else
            {
                middlePointA = circlePointsA[middle];
            }

            meshA.Mesh.VBMesh.Vertices.Add(middlePointA);
            meshA.Mesh.VBMesh.AuxData1f.Add(thickness);

            // The arrowhead scales the midpoint outward from the origin: a shaft to 1.2 times,
            // then a tip from 1.2 times at double thickness to 1.3 times at zero thickness,
            // pointing away from the centre.
            meshA.Mesh.VBMesh.Vertices.Add(middlePointA + (middlePointA - IwVector3d.Zero) * 0.2);
            meshA.Mesh.VBMesh.AuxData1f.Add(thickness);

            meshA.Mesh.VBMesh.Vertices.Add(middlePointA + (middlePointA - IwVector3d.Zero) * 0.2);
            meshA.Mesh.VBMesh.AuxData1f.Add(thickness* 2);

            meshA.Mesh.VBMesh.Vertices.Add(middlePointA + (middlePointA - IwVector3d.Zero) * 0.3);
            meshA.Mesh.VBMesh.AuxData1f.Add(0f); 


            meshA.GenerateMesh(BuiltInVulkanEffects.Gizmo);


            circle.Dispose();
            circle = CreateRotationCircleB();
            IwTArray<IwVector3d> circlePointsB = new IwTArray<IwVector3d>(64);
            // The newly built array is cleared before tessellation, as meshA's was through its
            // constructor.
            circlePointsB.ReSet();

            circle.Tessellate(circle.NaturalInterval, 0, 8, 1, null, circlePointsB);

            for (int i = 1; i < circlePointsB.Size; ++i)
            {
                meshB.Mesh.VBMesh.Vertices.Add(circlePointsB[i - 1]);
                meshB.Mesh.VBMesh.AuxData1f.Add(thickness);
                meshB.Mesh.VBMesh.Vertices.Add(circlePointsB[i]);
                meshB.Mesh.VBMesh.AuxData1f.Add(thickness);
            }

            middle = circlePointsB.Size / 2;

            IwVector3d middlePointB = IwVector3d.Zero;

            if (circlePointsB.Size % 2 == 0)
            {

                middlePointB = circlePointsB[middle] + (circlePointsB[middle] - circlePointsB[middle - 1]);
            }
            else
            {
                middlePointB = circlePointsB[middle];
            }

            meshB.Mesh.VBMesh.Vertices.Add(middlePointB);
            meshB.Mesh.VBMesh.AuxData1f.Add(thickness);

            meshB.Mesh.VBMesh.Vertices.Add(middlePointB + (middlePointB - IwVector3d.Zero) * 0.2);
            meshB.Mesh.VBMesh.AuxData1f.Add(thickness);

            meshB.Mesh.VBMesh.Vertices.Add(middlePointB + (middlePointB - IwVector3d.Zero) * 0.2);
            meshB.Mesh.VBMesh.AuxData1f.Add(thickness * 2);

            meshB.Mesh.VBMesh.Vertices.Add(middlePointB + (middlePointB - IwVector3d.Zero) * 0.3);
            meshB.Mesh.VBMesh.AuxData1f.Add(0f);

            meshB.GenerateMesh(BuiltInVulkanEffects.Gizmo);


            // Pins the on-screen line width to the platform gizmo thickness in pixels, so the arcs
            // keep their width at any zoom.
            meshA.SizeInPixelUnits = (Global.PlatformSettings.GizmoThickness);
            meshB.SizeInPixelUnits = (Global.PlatformSettings.GizmoThickness);
            meshA.Mesh.Subsets[0].ScreenSizeInPixels = Global.PlatformSettings.GizmoThickness;
            meshB.Mesh.Subsets[0].ScreenSizeInPixels = Global.PlatformSettings.GizmoThickness;

            circle.Dispose();
        }


    }
}
