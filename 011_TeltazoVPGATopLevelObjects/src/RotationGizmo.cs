/*
 * Turns mouse drags into rotation about the gizmo's local Z axis and draws two arcs as
 * screen-space edge meshes. OnBegin snapshots the placement and marks the gizmo selected; each
 * OnMove casts rays for the previous and current mouse positions, meets them with the plane
 * through the gizmo origin normal to Z, and rotates LocalPlacement by the counter-clockwise angle
 * between the two hit directions. OnEnd clears the selection and closes the number window. Render
 * rescales the arcs when the on-screen pixel size drifts, rebuilds both meshes while needsUpdate
 * is set, and colours them yellow while selected or lime green otherwise.
 */
using System;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;
using Avalonia.Input;
using Teltazo.SolidsSharp.Polygon;
using System.Xml.Serialization;

namespace Teltazo.VPGATopLevelObjects
{
    public class RotationGizmo : Gizmo
    {
        /// <summary>
        /// The callback receives BaseEditingNode and this gizmo; the double it returns is shown
        /// near the cursor as an angle.
        /// </summary>
        public delegate double UpdateRotationGizmoCallback(object node, RotationGizmo gizmo);
        /// <summary>
        /// Set by the constructor and cleared in Dispose; OnMove calls it only when it is non-null
        /// and the node is visible.
        /// </summary>
        public UpdateRotationGizmoCallback UpdateRotationGizmoEvent;

        /// <summary>
        /// CreateGizmoMesh fills meshA from arc A and meshB from arc B; Dispose releases both.
        /// </summary>
        public ScreenSpaceEdgeGCM meshA;
        public ScreenSpaceEdgeGCM meshB;

        IwAxis2Placement m_offset = new IwAxis2Placement(false);
        double m_scale = 1.0;
        IwAxis2Placement m_originalOffset;

        /// <summary>
        /// Raised by the CircleRadius setter and by ValidateScreenSize; Render rebuilds the meshes
        /// and then clears it.
        /// </summary>
        public bool needsUpdate = false;
        /// <summary>
        /// True from OnBegin until an OnEnd that follows a begun drag; Render reads it to pick the
        /// arc colour.
        /// </summary>
        public bool zRotationSelected = false;

        public IwAxis2Placement NodesObjectOffset { get { return m_offset; } set { m_offset = value; } }

        public double Scale { get { return m_scale; } set { m_scale = value; } }
        public double Angle { get; set; }

        private double radius = 0;
        public double CircleRadius
        {
            get { return radius; }
            set
            {
                // Only a real change flags a rebuild, so setting the same radius again costs
                // nothing.
                if (value != radius)
                {
                    needsUpdate = true;
                }
                radius = value;
            }
        }
        //this should create two meshes.
        public RotationGizmo(string gizmoName, GraphNode owner, AbsGeometricObject nodeToEdit, object commandMode, UpdateRotationGizmoCallback gizmoCallback)
            : base(gizmoName, owner, nodeToEdit, commandMode)
        {
            this.UpdateRotationGizmoEvent = gizmoCallback;
            // The gizmo starts 10 units along Z from the placement the base constructor leaves.
            m_localPlacement.Translate(new IwVector3d(0, 0, 10));

            // Both meshes start yellow, but Render sets their colour again on every frame.
            meshA = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Colors.Yellow),
                GraphicsCacheObjType.Gizmo, true);
            meshB = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Colors.Yellow),
                GraphicsCacheObjType.Gizmo, true);
            meshA.Owner = this;
            meshB.Owner = this;
        }

        /// <summary>
        /// Meshes are released and the callback dropped only on the disposing path; base cleanup
        /// runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                if(this.meshA != null)
                    this.meshA.Dispose();
                if(this.meshB != null)
                    this.meshB.Dispose();
                this.UpdateRotationGizmoEvent = null;
            }
            base.Dispose(disposing);
        }

        public override void OnEnd()
        {
            base.OnEnd();
            // Cleanup runs only if the drag began on this gizmo, and the flag is cleared either
            // way, so a second OnEnd with no new begin does nothing.
            if (m_hasBegun)
            {
                this.zRotationSelected = false;
                this.Invalidate(ValidationTypes.AllGraphics);
                GlobalCore.UICallback.CloseNumberWindow();//update the ui
            }
            //dont close if the selection didnt begin on the gizmo.
            m_hasBegun = false;
        }
        //listen for where the selection begins
        public override void OnBegin(int x, int y, SelectionHit hit)
        {
            base.OnBegin(x, y, hit);
            // Keeps the placement from before the drag as the reference for the rotation that
            // follows.
            m_originalPlacement = m_localPlacement;
            this.zRotationSelected = true;
        }

        public bool RotationAxisIsSelected()
        {
            return zRotationSelected;
        }

        /// <summary>
        /// Full circle on a plane pushed down Z by 0.4 of scaledEnd. With GizmoSize 100 and
        /// OnePixelSize 0.01: scale is 1, scaledThickness is 0.5, scaledEnd is 1.25, so the plane
        /// sits at z = -0.5 and the radius is CircleRadius + 0.001.
        /// </summary>
        public IwBSCircle CreateRotationCircle()
        {
            float scale = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize);
            float scaledThickness = scale / 2;
            float scaledEnd = scale + (scaledThickness * 0.5f);
            IwAxis2Placement xAxPlace = new IwAxis2Placement(new IwVector3d(0, 0, scaledEnd * -0.4),
                new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));

            IwBSCircle.CreateCanonical(xAxPlace, CircleRadius + (scale / 1000), out IwBSCircle circle);
            return circle;
        }

        /// <summary>
        /// Degree-3 arc centred on the origin with axes -Y and X over the interval 80 to 145; its
        /// radius matches CreateRotationCircle.
        /// </summary>
        public IwBSCircle CreateRotationCircleA()
        {
            float scale = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize);
            float scaledThickness = scale / 2;
            float scaledEnd = scale + (scaledThickness * 0.5f);
            IwAxis2Placement xAxPlace = new IwAxis2Placement(new IwVector3d(0, 0, scaledEnd * -0.4),
                new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
            IwBSCircle circle = new IwBSCircle(new IwVector3d(0, 0, 0),
                                                -IwVector3d.UnitY, IwVector3d.UnitX, new
                                                IwExtent1d(80, 145), CircleRadius + (scale / 1000), 3);
            return circle;
        }

        /// <summary>
        /// Same radius and degree as arc A, but on axes X and Y over 170 to 235, an interval of the
        /// same length of 65.
        /// </summary>
        public IwBSCircle CreateRotationCircleB()
        {
            float scale = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize);
            float scaledThickness = scale / 2;
            float scaledEnd = scale + (scaledThickness * 0.5f);
            IwAxis2Placement xAxPlace = new IwAxis2Placement(new IwVector3d(0, 0, scaledEnd * -0.4),
                new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
            IwBSCircle circle = new IwBSCircle(new IwVector3d(0, 0, 0),
                                                IwVector3d.UnitX, IwVector3d.UnitY, new IwExtent1d(170, 235),
                                                CircleRadius + (scale / 1000), 3);
            return circle;
        }


        //this sets the new location
        public override void OnMove(int x, int y, double t)
        {
            base.OnMove(x, y, t);

            GizmoContainer.Acceleration = 1.0;
            GizmoContainer.EditOffset = false;
            if (GizmoContainer.EditOffset)
            {
                m_offset = m_originalOffset.AdjustKinematic(m_originalPlacement, m_localPlacement);
            }
            IwAxis2Placement loc = LocalPlacement;
            IwVector3d origin = LocalPlacement.Origin;

            // One ray for the last handled mouse position and one for the current one. Copying
            // Current into Original makes each OnMove apply only the rotation since the previous
            // move.
            Global.ActiveViewport.CreateWorldSpaceRay64(OriginalX, OriginalY, out IwVector3d startPoint, out IwVector3d endPoint);
            Global.ActiveViewport.CreateWorldSpaceRay64(CurrentX, CurrentY, out IwVector3d startPoint1, out IwVector3d endPoint2);
            OriginalX = CurrentX;
            OriginalY = CurrentY;

            // The plane passes through the gizmo origin with the Z axis as its normal. evalX is
            // the parameter along the ray, so the hit point is start + end * evalX.
            if (!IwGeometryUtilities.LinePlaneIntersect(startPoint1, endPoint2, origin, loc.ZAxis, out double evalX, out bool parallel))
            {
                IwAssert.Fails();
            }
            IwVector3d relativeA = startPoint1 + (endPoint2 * evalX);
            if (!IwGeometryUtilities.LinePlaneIntersect(startPoint, endPoint, origin, loc.ZAxis, out evalX, out parallel))
            {
                IwAssert.Fails();
            }
            IwVector3d relativeB = startPoint + (endPoint * evalX);
            IwVector3d directionA = origin - relativeA;
            IwVector3d directionB = origin - relativeB;
            //need to derive angle that corresponds to mouse movement
            double angle = loc.ZAxis.CCWAngleBetweenInDegrees(directionB, directionA);

            loc.RotateAboutAxisAtPointDegrees(angle, origin, loc.ZAxis);
            LocalPlacement = loc;
            Angle = angle;
            if ((UpdateRotationGizmoEvent != null)
                && (IsNodeVisible))
                GlobalCore.UICallback.ShowInInfoDisplayNearCursor(UpdateRotationGizmoEvent(BaseEditingNode, this),
                UICallbackClass.UnitType.Angle);
        }
        /// <summary>
        /// Resizes the gizmo only when the pixel size at its origin changes by more than 10%. From
        /// 0.01 to 0.0105 (5%) nothing happens; to 0.012 (20%) CircleRadius becomes 2 * 0.012 *
        /// GizmoSize. With an old size of 0 the ratio is infinite, so the branch runs.
        /// </summary>
        public override void ValidateScreenSize(Viewport viewport)
        {
            IwVector3d worldSpacePosition = m_localPlacement.Origin;
            //here I need to take the viewport and intersect at the position of the gizmo
            //to determine what the scale should be.

            double newOnePixelSize = viewport.GetOnePixelSizeInWorldSpace(worldSpacePosition);
            if (Math.Abs(newOnePixelSize - OnePixelSize) / OnePixelSize > 0.1)
            {
                Invalidate(ValidationTypes.AllGraphics);
                OnePixelSize = newOnePixelSize;
                CircleRadius = 2 * OnePixelSize * Global.PlatformSettings.GizmoSize;
                needsUpdate = true;
            }

        }
        public override void Render(Viewport viewport)
        {
            // Nothing is drawn if the node is hidden, the Transform Gizmos setting is off, or a
            // different gizmo is being dragged.
            if (IsNodeVisible == false) return;
            if (!Teltazo.VPGATopLevelObjects.GizmoCommandMode.DisplayActiveGizmos) return;
            if (GizmoContainer.DraggingGizmo && (Global.OpenContext.GizmoObjContainer.ActiveGizmo != this)) return;

            ValidateScreenSize(viewport);

            AbsGeometricObject bazzat = BaseEditingNode as AbsGeometricObject;
            if (!m_originalPlacement.Equals(bazzat))
            {
                Invalidate(ValidationTypes.AllGraphics |
                   ValidationTypes.AllGraphics |
                   ValidationTypes.MeshGraphics |
                   ValidationTypes.MeshGraphics);

            }
            IwMatrix worldTransform = this.WorldTransformMatrix;

            // The world transform must be current before DrawMesh runs, since the meshes are drawn
            // in the gizmo's frame.
            Global.SetCurrentWorldTransform(worldTransform);

            // The meshes are rebuilt lazily, only after a radius or scale change has flagged them.
            if (needsUpdate)
            {
                CreateGizmoMesh();
                needsUpdate = false;
            }
            if (zRotationSelected)
            {
                meshA.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);
                meshB.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);

            }
            else
            {
                meshA.BaseColor = ConvertColors.IwColorFromWMColor(Colors.LimeGreen);
                meshB.BaseColor = ConvertColors.IwColorFromWMColor(Colors.LimeGreen);

            }

            viewport.DrawMesh(this, meshA, worldTransform, false, false);//dont render shadows
            viewport.DrawMesh(this, meshB, worldTransform, false, false);

            Global.SetCurrentWorldTransform(worldTransform);
        }

        /// <summary>
        /// Writes each arc as a line list: every tessellated segment adds its two end vertices,
        /// each with GizmoThickness in AuxData1f. A tapered cap then goes on both ends, as a copy
        /// of the end vertex at double thickness followed by a point one segment length further out
        /// at thickness 0. For example, 5 points give 4 segments and 8 vertices, which grow to 12
        /// with the caps. This needs at least two tessellated points, since endX would otherwise be
        /// -1.
        /// </summary>
        public void CreateGizmoMesh()
        {
            meshA.Mesh.VBMesh.Vertices.ReSet();
            meshA.Mesh.VBMesh.AuxData1f.ReSet();

            meshB.Mesh.VBMesh.Vertices.ReSet();
            meshB.Mesh.VBMesh.AuxData1f.ReSet();

            double thickness = Global.PlatformSettings.GizmoThickness;
            IwBSCircle curve = this.CreateRotationCircleA();
            IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>(0x40);
            curve.Tessellate(curve.NaturalInterval, 0, 8.0, 1, null, pnts);
            //pnts will store the line points.
            for (int j = 1; j < pnts.Size; j++)
            {
                meshA.Mesh.VBMesh.Vertices.Add(pnts[j - 1]);
                meshA.Mesh.VBMesh.AuxData1f.Add((float)thickness);

                meshA.Mesh.VBMesh.Vertices.Add(pnts[j]);
                meshA.Mesh.VBMesh.AuxData1f.Add((float)thickness);

            }
            // The cap point is last + (last - previous), which carries the arc one segment length
            // past its end.
            int endX = meshA.Mesh.VBMesh.Vertices.Size - 1;

            meshA.Mesh.VBMesh.Vertices.Add(meshA.Mesh.VBMesh.Vertices[endX]);
            meshA.Mesh.VBMesh.AuxData1f.Add((float)(thickness * 2));

            meshA.Mesh.VBMesh.Vertices.Add(meshA.Mesh.VBMesh.Vertices[endX] +
                ((meshA.Mesh.VBMesh.Vertices[endX] - meshA.Mesh.VBMesh.Vertices[endX - 1])));
            meshA.Mesh.VBMesh.AuxData1f.Add(0);

            // Order matters here. After the first insert, indices 0 and 1 both hold the original
            // first point and index 2 holds the original second point, so the next line extends
            // the arc backwards by one segment.
            meshA.Mesh.VBMesh.Vertices.InsertAt(0,
                meshA.Mesh.VBMesh.Vertices[0]);
            meshA.Mesh.VBMesh.AuxData1f.InsertAt(0, (float)(thickness * 2));

            meshA.Mesh.VBMesh.Vertices.InsertAt(0,
                meshA.Mesh.VBMesh.Vertices[0] + ((meshA.Mesh.VBMesh.Vertices[0] - meshA.Mesh.VBMesh.Vertices[2])));
            meshA.Mesh.VBMesh.AuxData1f.InsertAt(0, 0);

            meshA.GenerateMesh(Teltazo.OpenGL.BuiltInVulkanEffects.Gizmo);

            //build second arch.
            curve = this.CreateRotationCircleB();
            // The point array is reused for arc B, so it is emptied before the second tessellation
            // appends to it.
            pnts.ReSet();
            curve.Tessellate(curve.NaturalInterval, 0, 8.0, 1, null, pnts);
            //pnts will store the line points.
            for (int j = 1; j < pnts.Size; j++)
            {
                meshB.Mesh.VBMesh.Vertices.Add(pnts[j - 1]);
                meshB.Mesh.VBMesh.AuxData1f.Add((float)thickness);

                meshB.Mesh.VBMesh.Vertices.Add(pnts[j]);
                meshB.Mesh.VBMesh.AuxData1f.Add((float)thickness);

            }
            endX = meshB.Mesh.VBMesh.Vertices.Size - 1;

            meshB.Mesh.VBMesh.Vertices.Add(meshB.Mesh.VBMesh.Vertices[endX]);
            meshB.Mesh.VBMesh.AuxData1f.Add((float)(thickness * 2));

            meshB.Mesh.VBMesh.Vertices.Add(meshB.Mesh.VBMesh.Vertices[endX] +
                ((meshB.Mesh.VBMesh.Vertices[endX] - meshB.Mesh.VBMesh.Vertices[endX - 1])));
            meshB.Mesh.VBMesh.AuxData1f.Add(0);

            meshB.Mesh.VBMesh.Vertices.InsertAt(0,
                meshB.Mesh.VBMesh.Vertices[0]);
            meshB.Mesh.VBMesh.AuxData1f.InsertAt(0, (float)(thickness * 2));

            meshB.Mesh.VBMesh.Vertices.InsertAt(0,
                meshB.Mesh.VBMesh.Vertices[0] + ((meshB.Mesh.VBMesh.Vertices[0] - meshB.Mesh.VBMesh.Vertices[2])));
            meshB.Mesh.VBMesh.AuxData1f.InsertAt(0, 0);

            meshB.GenerateMesh(Teltazo.OpenGL.BuiltInVulkanEffects.Gizmo);
            curve.Dispose();

        }

    }
}
