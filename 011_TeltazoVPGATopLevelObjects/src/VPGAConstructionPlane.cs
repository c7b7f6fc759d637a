/*
 * Models a construction plane as a transparent planar brep plus screen-space grid and axis meshes,
 * placed in the world by NodePlacement and sized by UVDomainToDisplay. ValidateScreenSize ties it
 * to a viewport: it measures the world size of a pixel at the plane center, casts a ray through
 * the screen center to set CenterOfScreenInPlaneUV and Radius, and rebuilds the brep. Rendering
 * goes through UpdateGraphicCache and UpdateMeshes, which rebuild the grid and axis meshes when
 * the graphics are invalid or their mesh collections are missing, and all of it is gated by
 * IsVisibleForRendering. IntersectRay, Evaluate and Snap convert between world points and plane UV
 * coordinates for picking and snapping.
 */
using Avalonia.Media;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Surface;
using System;
using System.ComponentModel;
using System.Text;
using Teltazo.OpenGL;
using Teltazo.SubCommands;
using System.Drawing;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Construction plane drawing is keyed off the center of the display.
/// The screen size is validated with ValidateScreenSize() when the size of the screen changes.
/// </summary>
[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.vpgaconstructionplane", 1)]
public class VPGAConstructionPlane : VPGAGraphicalBrepObject
{
    /// <summary>
    /// Grid step used by Snap, in plane UV units; UV values are rounded to the nearest multiple of
    /// it.
    /// </summary>
    [PersistedField(1)]
    [Category("Settings")]
    [Description("Snap ScreenSizeInPixels on Construction Plane")]
    public double m_snapSize = 1;

    /// <summary>
    ///     The major grid count.
    /// </summary>
    [PersistedField(2)]
    [Category("Display")]
    [Description("Number of Major Grid LinePrimitives In Each Direction - Range 1 to 100")]
    public int m_iMajorGridCount = 1;
    /// <summary>
    /// This is to keep track of the uv domain of the construction plane in terms of what fits the display.
    /// </summary>
    [field: PersistedField(3)]
    public IwExtent2d UVDomainToDisplay { get; set; }

    /// <summary>
    /// World-space length of one screen pixel at the plane center, as last measured by
    /// ValidateScreenSize; it starts at 1.
    /// </summary>
    [PersistedField(4)]
    double onePixelSize = 1;
    public double OnePixelSize
    {
        get { return onePixelSize; }
        // Values at or below 1e-12 are ignored and the old size is kept, so a zero or negative
        // measurement never replaces it; values above 1.797693134862316E+305 are first reported
        // through IwAssert.Fails.
        set
        {
            if (value > 1.797693134862316E+305)
            {
                IwAssert.Fails();
            }
            if (value > 1e-12)
                onePixelSize = value;
        }
    }

    /// <summary>
    /// Raised by the Radius setter whenever the radius changes; nothing in this class clears it.
    /// </summary>
    [PersistedField(5)]
    bool m_needsUpdate;
    public bool NeedsUpdate
    {
        get { return m_needsUpdate; }
        set { m_needsUpdate = value; }
    }
    /// <summary>
    /// Radius of construction plane given the current screen size.
    /// </summary>   
    [PersistedField(6)]
    double m_radius;
    public double Radius
    {
        get { return m_radius; }
        // The comparison runs before the store, so setting the same radius again leaves the flag
        // untouched.
        set
        {
            if (value != m_radius)
                m_needsUpdate = true;
            m_radius = value;
        }
    }

    /// <summary>
    /// UV point where the ray through the screen center meets the plane, written by
    /// ValidateScreenSize.
    /// </summary>
    [PersistedField(7)]
    IwVector2d m_centerOfScreenInPlaneUV = new IwVector2d(0, 0);
    public IwVector2d CenterOfScreenInPlaneUV
    {
        get { return m_centerOfScreenInPlaneUV; }
        set { m_centerOfScreenInPlaneUV = value; }
    }
    [field: PersistedField(8)]
    public IwAxis2Placement OriginalPlanePlacement { get; set; }
    /// <summary>
    /// Set once a picked plane, face or point has fixed the placement, so later selection groups
    /// (a mesh best-fit) leave it alone.
    /// </summary>
    [field: PersistedField(9)]
    public bool IsFrozen { get; set; }
    public VPGAConstructionPlane(GraphNode container)
        : base(container)
    {
    }
    /// <summary>
    /// Styles the plane as an orchid surface at transparency 80 with red edges, hidden vertices, no
    /// materials and no depth test, and replaces a null name with a unique one from the open
    /// context. The display domain defaults to the square from -50 to 50 in both u and v, and
    /// UpdateBrep runs last so the brep is built over that domain.
    /// </summary>
    public VPGAConstructionPlane(GraphNode owner,
                      string? name, IwAxis2Placement placement)
        : base(owner)
    {
        DisplayMaterials = false;
        HideVertices = true;
        Transparency = 80;
        UseTransparency = true;
        ObjectColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Orchid);
        ObjectColorBackFaces = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Orchid);
        ZBufferEnabled = false;
        EdgeColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red);
        if (name != null)
        {
            Name = name;
        }
        else
            Name = Global.OpenContext.GetUniqueName("Construction Plane");


        NodePlacement = placement;
        UVDomainToDisplay = new IwExtent2d(new IwVector2d(-50.0, -50.0), new IwVector2d(50.0, 50.0));

        UpdateBrep();

    }

    /// <summary>
    /// Builds a one-face brep over the full natural UV domain of the base plane and assigns it to
    /// Brep; ValidateScreenSize repeats the same steps.
    /// </summary>
    public void UpdateBrep()
    {
        var plane = CreateBasePlane();
        IwBrep brep = new IwBrep();
        brep.CreateFaceFromSurface(plane, plane.NaturalUVDomain, out IwFace face);
        this.Brep = brep;
    }
    protected override void Dispose(bool disposing)
    {
        // Passes to the base only while the object is not yet disposed, so repeated Dispose calls
        // do nothing.
        if (!IsDisposed)
        {
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Null when the container command is not a ConstructionPlaneContainerCmd; the visibility
    /// checks then look only at the plane itself.
    /// </summary>
    public ConstructionPlaneContainerCmd? OwningCommand => this.ContainerCmd as ConstructionPlaneContainerCmd;

    internal bool IsVisibleForRendering
    {
        get
        {
            // A suppressed plane, a suppressed owning command or a rolled-back history state hides
            // the plane outright, even when it is under the mouse or selected.
            if (this.IsNodeSuppressed || (OwningCommand?.IsNodeSuppressed == true)
                                      || HistoryRollback.IsRolledBack(this))
            {
                return false;
            }

            // When the plane or its owner is hidden, it is still drawn while under the mouse, and
            // otherwise only while selected; a missing context, executive or selection counts as
            // not selected.
            if (!IsNodeVisible || 
                ((OwningCommand != null) && !OwningCommand.IsNodeVisible))  
            {
                if (Global.ObjectUnderMouse != this)
                {
                    return (Global.OpenContext?.ObjectExec?.CurrentObjectSelection?.IsObjectSelected(this) == true);
                }

            }

            return true;
        }
    }

    /// <summary>
    /// Plane at the world origin with unit X and Y axes over UVDomainToDisplay, so the brep stays
    /// in local coordinates; CreatePlaneSurface builds the same surface placed at NodePlacement.
    /// </summary>
    public IwBSPlane CreateBasePlane()
    {
        return new IwBSPlane(
            IwVector3d.Zero,
            IwVector3d.UnitX,
            IwVector3d.UnitY,
            new IwVector2d(1, 1),
            UVDomainToDisplay);
    }
    public IwBSPlane CreatePlaneSurface()
    {
        IwAxis2Placement placement = this.NodePlacement;
        return new IwBSPlane(
            placement.Origin,
            placement.XAxis,
            placement.YAxis,
            new IwVector2d(1, 1),
            UVDomainToDisplay);
    }
    #region AbsGeom
    /// <summary>
    /// Composes the incoming placement with the current one, keeping scale, instead of replacing
    /// it.
    /// </summary>
    public override void TransformGeometry(IwAxis2Placement placement)
    {

        NodePlacement = NodePlacement.TransformAxis2PlacementWithScale(placement);

    }
    public override void UIEventHandler(object sender, EventArgs e)
    {
        // Invalidates with ValidationTypes.None, then raises the shared static UpdateGraphicsEvent
        // if it has subscribers.
        Invalidate(ValidationTypes.None);

        if (AbsGeometricObject.UpdateGraphicsEvent != null)
        {
            AbsGeometricObject.UpdateGraphicsEvent();
        }
    }
    /// <summary>
    ///     Evaluates the specific query.
    /// </summary>
    /// <param name="planeUVPoint"> The plane uv point.</param>
    /// <param name="euclidianPoint">The euclidian point.</param>
    public void Evaluate(IwVector2d planeUVPoint, out IwVector3d euclidianPoint)
    {
        // Maps plane UV into world space through NodePlacement: with the origin at (1,0,0), axes
        // along world X and Y, and uv (2,3), the result is (3,3,0).
        IwAxis2Placement placement = NodePlacement;
        // The x axis is scaled by u and the y axis by v.
        euclidianPoint = placement.Origin + placement.XAxis * planeUVPoint.x + placement.YAxis * planeUVPoint.y;
    }

    public override void PrintWindowStatus()
    {
        StringBuilder temp = new StringBuilder();
        temp.AppendFormat("Construction Plane {0} Selected.", Name);
        GlobalCore.UICallback.SetRibbonWindowStatus(temp.ToString());
    }

    /// <summary>
    ///     Determines whether intersect ray is the case.
    /// </summary>
    /// <param name="rayStart"> The ray start.</param>
    /// <param name="rayVector">The ray vector.</param>
    /// <param name="isIntersecting">True if is intersecting; otherwise, False.</param>
    /// <param name="planeUVPoint">The plane uv point.</param>
    public void IntersectRay(IwVector3d rayStart, IwVector3d rayVector, out bool isIntersecting, out IwVector2d planeUVPoint)
    {
        // Outputs start as a zero UV and false, so every early return, and any exception from the
        // intersection call, leaves isIntersecting false.
        planeUVPoint = new IwVector2d();
        isIntersecting = false;

        IwAxis2Placement placement = NodePlacement;
        IwVector3d normal = placement.ZAxis;
        IwVector3d testPoint = placement.Origin;

        try
        {
            if (!IwGeometryUtilities.LinePlaneIntersect(rayStart, rayVector, testPoint, normal,
                                                        out double rayParamater, out bool isParallel))
            {
                return;
            }

            //return if we encounter parallel plane ray case - this is a degenerate case
            if (isParallel)
            {
                return;
            }

            // The hit point rayStart + t·rayVector is inverted through NodePlacement to give the
            // plane UV.
            IwVector3d intersectionPnt = rayStart + rayParamater * rayVector;
            planeUVPoint = placement.InvertPoint2d(intersectionPnt);
            isIntersecting = true;
        }
        catch
        {
            isIntersecting = false;
        }

    }

    /// <summary>
    ///     Snaps the given parameters.
    /// </summary>
    /// <param name="planeUVPoint"> The plane uv point.</param>
    /// <returns> An IwVector2d.</returns>
    public IwVector2d Snap(IwVector2d planeUVPoint)
    {
        _ = Parent;
        // Divides by the snap size, rounds to an integer and scales back: with m_snapSize 0.5, x =
        // 1.3 gives 2.6, rounded to 3, so 1.5. Math.Round rounds halves to the even integer here,
        // so x = 1.25 gives 2.5, rounded to 2, so 1.0.
        double snappedX = (int)Math.Round(planeUVPoint.x / m_snapSize) * m_snapSize;
        double snappedY = (int)Math.Round(planeUVPoint.y / m_snapSize) * m_snapSize;
        return new IwVector2d(snappedX, snappedY);
    }

    public override void Render(Viewport viewport)
    {
        if (!IsVisibleForRendering)
        {
            return;
        }

        // The world transform is set for drawing and restored in finally, so an exception while
        // refreshing or drawing the cache does not leave it applied to later objects.
        Global.SetCurrentWorldTransform(WorldTransformMatrix);
        try
        {
            UpdateGraphicCache();
            GraphicCache.Draw(viewport, this);
        }
        finally
        {
            Global.ReSetCurrentWorldTransform();
        }
    }
    /// <summary>
    /// Re-fits the plane to the viewport, so it is run after the screen size changes to keep the
    /// pixel size, screen-center point and radius in step with what is displayed.
    /// </summary>
    public void ValidateScreenSize(Viewport viewport)
    {
        IwAxis2Placement placement = NodePlacement;

        // center of the displayed uv domain, evaluated on the plane
        var planeCenterPointuv = UVDomainToDisplay.Evaluate(0.5, 0.5);
        IwVector3d euclidianPt = placement.Origin + placement.XAxis * planeCenterPointuv.x + placement.YAxis * planeCenterPointuv.y;

        // Graphics are invalidated before the new pixel size is stored; the setter keeps the old
        // size if the measurement is 1e-12 or less.
        double newOnePixelSize = viewport.GetOnePixelSizeInWorldSpace(euclidianPt);
        _ = Math.Abs(newOnePixelSize - OnePixelSize) / OnePixelSize;
        Invalidate(ValidationTypes.AllGraphics);
        OnePixelSize = newOnePixelSize;

        // Width and height come from Global.ActiveViewport and the ray from the viewport argument;
        // the center pixel is truncated, so 1001×801 gives (500,400).
        double height = Global.ActiveViewport.Height;
        double width = Global.ActiveViewport.Width;

        IwVector3d rayStart, rayVector;
        int xMid = (int)width / 2;
        int yMid = (int)height / 2;
        viewport.CreateWorldSpaceRay64(xMid, yMid, out rayStart, out rayVector);
        IwGeometryUtilities.LinePlaneIntersect(
            rayStart, rayVector, placement.Origin, placement.ZAxis,
            out double rayParamater, out bool isParallel);

        // return if we encounter parallel plane ray case - this is a degenerate case
        // but some lower dim cases may need to be addressed
        if (isParallel)
        {
            Radius = 0; // indicates error in graphic forming
            // This return skips the brep rebuild and leaves CenterOfScreenInPlaneUV as it was.
            return;
        }

        IwVector3d intersectionPoint = rayStart + rayParamater * rayVector;
        // InvertPoint3d gives the hit point in the placement's frame, and its x and y become the
        // screen-center UV.
        IwVector3d locationInPlace = placement.InvertPoint3d(intersectionPoint);
        CenterOfScreenInPlaneUV = new(locationInPlace.x, locationInPlace.y);

        // new radius
        double onePixelSize = Math.Min(height, width);
        // The local onePixelSize holds the smaller screen side in pixels; the radius is 0.3 of
        // that many pixels in world units, so an 800-pixel short side at 0.01 units per pixel
        // gives 800 × 0.01 × 0.3 = 2.4.
        Radius = onePixelSize * OnePixelSize * 0.3;

        // Rebuilds the brep the way UpdateBrep does, from the current UVDomainToDisplay.
        var plane = CreateBasePlane();
        IwBrep brep = new IwBrep();
        brep.CreateFaceFromSurface(plane, plane.NaturalUVDomain, out IwFace face);
        this.Brep = brep;
    }

    public override void GetHoverHighlightHoverAndHilight(out IwColor hover, out IwColor hilight, out IwColor hoverHilight, out double hoverEdgeScale, out double hoverVertexScale, out double hilightEdgeScale, out double hilightVertexScale, out double hoverHilightEdgeScale, out double hoverHilightVertexScale)
    {

        hover = Global.PlatformSettings.HoverColor;
        hilight = Global.PlatformSettings.SubObjHighlightColor;
        hoverHilight = Global.PlatformSettings.HoverHighlightColor;
        // The object currently being edited gets larger hover scales (2.5) and highlight scales of
        // 2, while other planes use 2.0 throughout; the colors always come from platform settings.
        if (GlobalCore.UICallback.GetEditingObject() == this)
        {
            hilightVertexScale = 2;
            hoverVertexScale = 2.5;
            hoverHilightVertexScale = 2.5;
            hoverEdgeScale = 2.5;
            hilightEdgeScale = 2;
            hoverHilightEdgeScale = 2.5;
        }
        else
        {
            hilightVertexScale = 2.0;
            hoverVertexScale = 2.0;
            hoverHilightVertexScale = 2.0;
            hoverEdgeScale = 2.0;
            hilightEdgeScale = 2.0;
            hoverHilightEdgeScale = 2.0;
        }
    }

    #endregion
    #region Screen Space Mesh Stuff Implemented
    public override void SetAllMeshesAttributes(bool staticMeshModified = true)
    {
        // Mesh attributes are left unchanged while dynamic viewing is active.
        if (Global.DynamicViewingModeActive)
        {
            return;
        }
        // The triangular mesh gets shaded attributes and also screen-space edge attributes,
        // alongside the grid (ControlPolygonMesh) and the axes (ConstructionPlaneAxii).
        SetShadedMeshAttributes(MeshTypes.TriangularMesh);
        SetScreenSpaceEdgeMeshAttributes(MeshTypes.ControlPolygonMesh);
        SetScreenSpaceEdgeMeshAttributes(MeshTypes.ConstructionPlaneAxii);
        SetScreenSpaceEdgeMeshAttributes(MeshTypes.TriangularMesh);
    }

    public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
    {
        // Returns quietly when the mesh type has no collection or the collection has no
        // screen-space edge cache, so it can be called before the meshes exist.
        MeshCollection? mc = GetMeshCollection(meshType);
        if (mc == null)
        {
            return;
        }
        ScreenSpaceEdgeGCM? ms = mc.ScreenMeshEdgeGCM;
        if (ms == null)
        {
            return;
        }

        bool selected = false;
        bool highlighted = false;
        // Selected comes from the object executive, and highlighted is set while this plane or an
        // ancestor is under the mouse.
        if (Global.OpenContext.ObjectExec.IsObjectSelected(this))
        {
            selected = true;
        }

        if (Global.IsObjectOrAncestorUnderMouse(this))
        {
            highlighted = true;
        }
        else if (Global.OpenContext.GraphicObjContainer.EditObject == null && Global.IsObjectOrAncestorUnderMouse(this))
        {
            highlighted = true;
        }
        ms.SetAttributes(this, Global.PlatformSettings.ConstructionPlaneStandardColor, 1.0, selected, highlighted);
    }

    protected override bool ShouldUpdateMeshes
    {
        get
        {
            // Tying mesh updates to visibility means hidden, suppressed or rolled-back planes skip
            // the rebuild.
            return IsVisibleForRendering;
        }

    }
    public override void UpdateGraphicCache()
    {

        if (!IsVisibleForRendering)
        {
            return;
        }

        // A missing shaded mesh collection forces mesh graphics invalid so the base refresh
        // recreates it.
        if (GetMeshCollection(MeshTypes.TriangularMesh) == null)
        {
            Invalidate(ValidationTypes.MeshGraphics);
        }

        // Invalid graphics or a missing grid or axis collection marks the polygonal edges invalid;
        // UpdateMeshes tests the same condition before rebuilding the grid and axes.
        if (!IsValid(ValidationTypes.AllGraphics) || GetMeshCollection(MeshTypes.ControlPolygonMesh) == null || GetMeshCollection(MeshTypes.ConstructionPlaneAxii) == null)
        {
            Invalidate(ValidationTypes.PolygonalEdgesGraphics);
        }

        base.UpdateGraphicCache();
    }

    public override void UpdateMeshes()
    {
        if (!ShouldUpdateMeshes)
        {
            return;
        }

        base.UpdateMeshes(); //This updates the static and shaded meshes and assigns them to the existing mesh collection

        if (GraphicCache!.MeshCaches.Size > 0)
        {
            foreach (var graphicsCacheMesh in GraphicCache.MeshCaches)
            {
                if (graphicsCacheMesh is ScreenSpaceEdgeGCM edgeMesh)
                {
                    break;
                }
            }
        }

        //else if just the screen space edges that need updating e.g. the validation and color stuff
        if (!IsValid(ValidationTypes.AllGraphics) || GetMeshCollection(MeshTypes.ControlPolygonMesh) == null || GetMeshCollection(MeshTypes.ConstructionPlaneAxii) == null)
        {
            // Scans the plane's outputs: a command node stands for its single geometric child,
            // invisible objects are skipped, and each VPGASketchObject with a non-empty world
            // bounding box has its eight corners projected into plane UV and added to extent2d.
            var graphNodes = GetOutputs();
            var isCmdsInConstructionPlane = false;
            if (graphNodes?.Size > 0)
            {
                var extent2d = new IwExtent2d();
                extent2d.Init();
                var extent3d = new IwExtent3d();
                extent3d.Init();
                var placement = NodePlacement;
                var cornerPoints = new IwVector3d[8];
                foreach (var node in graphNodes)
                {
                    AbsGeometricObject? outputObject = node as AbsGeometricObject;
                    var cmdNode = node as AbstractTopLevelCommand;
                    if (cmdNode != null)
                    {
                        outputObject = cmdNode.GetSingleChild<AbsGeometricObject>();
                    }

                    if (outputObject == null)
                        continue;
                    if (!outputObject.IsNodeVisible)
                        continue;
                    if (outputObject != null && outputObject is VPGASketchObject)
                    {
                        var extent = outputObject.WorldSpaceBoundingBox;
                        if (extent.IsEmpty)
                        {
                            continue;
                        }

                        // The flag is set for each sketch with a box and cleared again when that
                        // sketch reports itself empty, so the last such sketch visited settles its
                        // value.
                        isCmdsInConstructionPlane = true;

                        extent.ComputeEightCorners(cornerPoints);

                        foreach (var cornerPoint in cornerPoints)
                        {
                            var planeUVPoint = placement.InvertPoint2d(cornerPoint);
                            extent2d.AddPoint2d(planeUVPoint);
                        }
                        if (outputObject as VPGASketchObject is VPGASketchObject sO && sO.SketchIsEmpty())
                        {
                            isCmdsInConstructionPlane = false;
                        }
                    }
                }
            }

            ScreenSpaceEdgeGCM? gridEdgeGCM = null;
            ScreenSpacePointGCM? gridVertexGCM = null;

            // Lines per direction are twice the major grid count, so a count of 1 gives 2 lines,
            // which fall on the two borders of the domain.
            int numberOfGridLines = 2 * m_iMajorGridCount;

            // The grid and axes are built on a plane from a freshly constructed placement over
            // UVDomainToDisplay rather than on NodePlacement; this temporary plane is disposed
            // once both meshes are assigned.
            IwAxis2Placement placement2 = new IwAxis2Placement(true);

            var defaultPlane = new IwBSPlane(
            placement2.Origin,
                placement2.XAxis,
                placement2.YAxis,
                new IwVector2d(1, 1),
                UVDomainToDisplay);

            CreatePlaneCrossHatchMesh(defaultPlane, numberOfGridLines, numberOfGridLines, out gridEdgeGCM, out gridVertexGCM);

            // Grid edges and vertices go into the ControlPolygonMesh collection;
            // CreatePlaneCrossHatchMesh returns the vertex cache as null.
            AssignMeshCollection(
                MeshTypes.ControlPolygonMesh, null, gridEdgeGCM, gridVertexGCM,  null, null);


            UpdateAxisMesh(defaultPlane);


            defaultPlane.Dispose();

            // Marking all graphics valid keeps the next call from rebuilding the grid again, while
            // mesh graphics are left invalid.
            Validate(ValidationTypes.AllGraphics);

            Invalidate(ValidationTypes.MeshGraphics);
        }
    }
    /// <summary>
    /// Updates the axes meshes.
    /// </summary>
    /// <param name="plane"> The plane.</param>
    private void UpdateAxisMesh(IwBSPlane plane)
    {
        // The X arrow and the Y arrow go into separate slots of the ConstructionPlaneAxii
        // collection.
        CreateXAxisMesh(plane, out ScreenSpaceEdgeGCM xMesh);
        CreateYAxisMesh(plane, out ScreenSpaceEdgeGCM yMesh);
        AssignMeshCollection(MeshTypes.ConstructionPlaneAxii, null, xMesh, null, yMesh, null);
    }

    /// <summary>
    /// Builds the grid as a grey screen-space line cache 20 pixels in size with no depth test;
    /// vertices are added in pairs, one line per pair.
    /// </summary>
    public void CreatePlaneCrossHatchMesh(IwBSPlane plane, int uCount, int vCount, out ScreenSpaceEdgeGCM edges, out ScreenSpacePointGCM? vertices)
    {
        vertices = null;

        IwColor edgeColor = IwColor.FromScRgb(1.0f, 0.500f, 0.500f, 0.500f);
        var selectionColor = Global.PlatformSettings.SubObjHighlightColor;
        var hoverColor = Global.PlatformSettings.HoverColor;
        var hoverHighlight = Global.PlatformSettings.HoverHighlightColor;
        ScreenSpaceEdgeGCM edgeCache = ScreenSpaceEdgeGCM.CreateInFactory(edgeColor, GraphicsCacheObjType.Edges, false);

        edgeCache.SizeInPixelUnits = 20;
        edgeCache.DisableZBuffer = true;

        IwExtent2d extent = plane.NaturalUVDomain;
        IwVector3d P0 = default, P1 = default;
        for (int i = 0; i < uCount; i++)
        {
            IwVector2d p0 = extent.Min;
            IwVector2d p1 = extent.Max;
            // t = i/(uCount−1) spreads lines evenly from the domain minimum to its maximum: with
            // uCount 3 over -50..50, t is 0, 0.5 and 1, so lines sit at u = -50, 0 and 50, each
            // running from the minimum v to the maximum v.
            double t = (i * 1.0) / (uCount - 1.0);
            p0.x = p1.x = extent.Evaluate(t, t).x;
            plane.EvaluatePoint(p0, out P0);
            plane.EvaluatePoint(p1, out P1);
            edgeCache.Mesh.VBMesh.Vertices.Add(P0);
            edgeCache.Mesh.VBMesh.Vertices.Add(P1);
        }

        IwVector3d Q0 = default, Q1 = default;
        for (int j = 0; j < vCount; j++)
        {
            // This loop does the same along v, giving lines of constant v from the minimum u to
            // the maximum u.
            IwVector2d p0 = extent.Min;
            IwVector2d p1 = extent.Max;
            double t = (j * 1.0) / (uCount - 1.0);
            p0.y = p1.y = extent.Evaluate(t, t).y;
            plane.EvaluatePoint(p0, out Q0);
            plane.EvaluatePoint(p1, out Q1);
            edgeCache.Mesh.VBMesh.Vertices.Add(Q0);
            edgeCache.Mesh.VBMesh.Vertices.Add(Q1);
        }

        edgeCache.GenerateMesh(BuiltInVulkanEffects.RoundedLine );
        edges = edgeCache;
    }

    /// <summary>
    /// Draws a red arrow along u from the UV origin: the shaft length d is 8% of the domain's u
    /// width, and the two head points sit 20% of d back from the tip and 10% of d to either side.
    /// For a width of 100, d is 8, the tip is (8,0) and the head points are (6.4,−0.8) and
    /// (6.4,0.8).
    /// </summary>
    public static void CreateXAxisMesh(IwBSPlane plane, out ScreenSpaceEdgeGCM edges)
    {

        var color = System.Drawing.Color.Red.ToIwColor();
        edges = ScreenSpaceEdgeGCM.CreateInFactory(color, GraphicsCacheObjType.ColoredEdges, false);

        IwExtent2d extent = plane.NaturalUVDomain;
        IwVector3d p0 = default, p1 = default, p2 = default, p3 = default;
        double d = (extent.Max.x - extent.Min.x) * 0.08;
        IwVector2d uvPoint0 = new IwVector2d(0.0, 0.0);
        IwVector2d uvPoint1 = new IwVector2d(d, 0.0);
        IwVector2d uvPoint2 = uvPoint1;
        uvPoint2.y -= 0.1 * d;
        uvPoint2.x -= 0.2 * d;
        IwVector2d uvPoint3 = uvPoint1;
        uvPoint3.y += 0.1 * d;
        uvPoint3.x -= 0.2 * d;


        plane.EvaluatePoint(uvPoint0, out p0);
        plane.EvaluatePoint(uvPoint1, out p1);
        plane.EvaluatePoint(uvPoint2, out p2);
        plane.EvaluatePoint(uvPoint3, out p3);

        // Three segments, each added as a vertex pair: the shaft, then both head strokes from the
        // tip.
        edges.Mesh.VBMesh.Vertices.Add(p0);
        edges.Mesh.VBMesh.Vertices.Add(p1);

        edges.Mesh.VBMesh.Vertices.Add(p1);
        edges.Mesh.VBMesh.Vertices.Add(p2);

        edges.Mesh.VBMesh.Vertices.Add(p1);
        edges.Mesh.VBMesh.Vertices.Add(p3);

        edges.GenerateMesh(BuiltInVulkanEffects.RoundedLine );
    }

    /// <summary>
    /// Mirrors CreateXAxisMesh along v in dark green; d is also taken from the u width, so both
    /// arrows have the same length even on a non-square domain.
    /// </summary>
    public static void CreateYAxisMesh(IwBSPlane plane, out ScreenSpaceEdgeGCM edges)
    {

        var color = System.Drawing.Color.DarkGreen.ToIwColor();
        edges = ScreenSpaceEdgeGCM.CreateInFactory(color, GraphicsCacheObjType.ColoredEdges, false);


        IwExtent2d extent = plane.NaturalUVDomain;
        IwVector3d p0 = default, p1 = default, p2 = default, p3 = default;
        double d = (extent.Max.x - extent.Min.x) * 0.08;
        IwVector2d uvPoint0 = new IwVector2d(0.0, 0.0);
        IwVector2d uvPoint1 = new IwVector2d(0.0, d);
        IwVector2d uvPoint2 = uvPoint1;
        uvPoint2.x -= 0.1 * d;
        uvPoint2.y -= 0.2 * d;
        IwVector2d uvPoint3 = uvPoint1;
        uvPoint3.x += 0.1 * d;
        uvPoint3.y -= 0.2 * d;
        plane.EvaluatePoint(uvPoint0, out p0);
        plane.EvaluatePoint(uvPoint1, out p1);
        plane.EvaluatePoint(uvPoint2, out p2);
        plane.EvaluatePoint(uvPoint3, out p3);
        edges.Mesh.VBMesh.Vertices.Add(p0);
        edges.Mesh.VBMesh.Vertices.Add(p1);
        edges.Mesh.VBMesh.Vertices.Add(p1);
        edges.Mesh.VBMesh.Vertices.Add(p2);
        edges.Mesh.VBMesh.Vertices.Add(p1);
        edges.Mesh.VBMesh.Vertices.Add(p3);
        edges.GenerateMesh(BuiltInVulkanEffects.RoundedLine );

    }

    #endregion

    public override Uri? GetURI()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/TopLevel/ConstructionPlane_24.png");
    }

    public override string GetTypeName()
    {
        return "Plane";
    }
}
