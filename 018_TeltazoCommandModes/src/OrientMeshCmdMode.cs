/*
 * Runs an interactive mode that re-orients a mesh from a frame the user builds by clicking
 * vertices, edges and faces on mesh face-group objects, in three stages: origin, primary
 * direction, then secondary direction. MouseUp adds the clicked sub-object to the active external
 * selection list. It then asks GetPointFromExternalSelection or GetDirectionFromExternalSelection
 * for a point or an axis, and stores the result in placementForGizmo, primaryDirection or
 * secondaryDirection. UpdateOrientationFromSelectionGroup rebuilds the placement's axes from those
 * directions and the command's axis choices, and SnapGizmoPlacements shows it on the gizmo.
 * EndMode without cancel passes the inverse of the placement to DiagnosticMeshCommands.OrientMesh,
 * and MouseMoveXY does hover picking in between.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using System.Threading.Tasks;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using System.ComponentModel.DataAnnotations;
using Avalonia.Controls;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Brep;
using static System.Collections.Specialized.BitVector32;
using System.ComponentModel.Design;
using System.Linq;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;



namespace Teltazo.CommandModes;

public class OrientMeshCmdMode : ExternalSelectionCmdMode
{
    /// <summary>
    /// The base's top-level command cast back to OrientMeshCmd; it gives access to the mesh, the
    /// axis-direction choices and the three status strings.
    /// </summary>
    OrientMeshCmd orientCmd;

    /// <summary>
    /// Larger gizmo (radius scale 1.5); SnapGizmoPlacements copies placementForGizmo onto it.
    /// </summary>
    TransformGizmo OriginOrientationGizmo { get; set; }
    /// <summary>
    /// Smaller gizmo (radius scale 0.5), created alongside the other one; SnapGizmoPlacements does
    /// not set its placement.
    /// </summary>
    TransformGizmo OriginGizmo { get; set; }
    /// <summary>
    /// The frame being built. Stage 0 sets its origin, UpdateOrientationFromSelectionGroup replaces
    /// its axes, and EndMode applies its inverse to the mesh.
    /// </summary>
    IwAxis2Placement placementForGizmo = new IwAxis2Placement(false);
    /// <summary>
    /// Stays zero until stage 1 yields a direction; a length at or below 1e-12 leaves the
    /// placement's axes untouched.
    /// </summary>
    IwVector3d primaryDirection = IwVector3d.Zero;
    /// <summary>
    /// Zero means only the primary direction constrains the frame.
    /// </summary>
    IwVector3d secondaryDirection = IwVector3d.Zero;

    /// <summary>
    /// The base receives a new OrientMeshCmd and exposes it as CurrentTopLevelCommand. The
    /// PropertyChanged subscription made here is removed in EndMode.
    /// </summary>
    public OrientMeshCmdMode(VPGAMeshObject meshObject) : base(new OrientMeshCmd(meshObject))
    {
        orientCmd = CurrentTopLevelCommand as OrientMeshCmd;
        orientCmd.PropertyChanged += CmdModeOnPropertyChange;

        PreviewCommand = false;
        GlobalCore.UICallback.RefreshObjectViewer();
    }


    /// <summary>
    /// Any property change on the command, such as a new primary or secondary axis choice, rebuilds
    /// the frame from the stored directions without re-reading the selections.
    /// </summary>
    public void CmdModeOnPropertyChange(object sender, PropertyChangedEventArgs e)
    {
        UpdateOrientationFromSelectionGroup();
        Global.RepaintAllViews();
    }

    public override void BeginMode()
    {
        base.BeginMode();
        GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
        // Starts at stage 0, so the first clicks in MouseUp are read as origin input.
        CurrentTopLevelCommand.SetActiveExternalSelection(0);

        IwExtent3d bbox = orientCmd.MeshObject.WorldSpaceBoundingBox;
        bbox.Evaluate();

        // Empties the status text of all three stages so nothing from an earlier run shows.
        orientCmd.ExternalSelectionStatus = "";
        orientCmd.ExternalSelection2Status = "";
        orientCmd.ExternalSelection3Status = "";

        SnapGizmoPlacements();
        Global.RepaintAllViews();
    }

    public override void EndMode( bool cancelCommand = false)
    {
        // Unsubscribes first so the property handler cannot rebuild the frame while the mode is
        // torn down.
        orientCmd.PropertyChanged -= CmdModeOnPropertyChange;
        if (!cancelCommand)
        {
            // The placement maps the picked frame into world space; its inverse is what gets
            // handed to OrientMesh.
            IwAxis2Placement axis2Placement = placementForGizmo.Invert();
            DiagnosticMeshCommands.OrientMesh(orientCmd.MeshObject, axis2Placement);
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
            // Zooms the active viewport after the mesh has moved so that it stays in view.
            Global.ActiveViewport.Zoom(false,false);

        }
        // The base ends only after the orientation has been applied, and the command is disposed
        // only after that.
        base.EndMode( cancelCommand);

        orientCmd.Dispose();

        // Re-enabled on both the cancel and the accept path.
        GlobalCore.RepaintAllViewsDisabled = false;
        Global.RepaintAllViews();
    }

    public override string ToString() => "Mesh Decimate";

    /// <summary>
    /// Marks the current origin with a red screen-space point of size 10 and a Gfx point, so stage
    /// 0 results are visible even before any axes exist.
    /// </summary>
    public override void Render(Viewport viewport)
    {
        base.Render( viewport);

        Gfx.Red();
        viewport.DrawScreenSpacePoint(placementForGizmo.Origin, 10, System.Drawing.Color.Red.ToIwColor());
        Gfx.DrawPoint(placementForGizmo.Origin);
    }

    /// <summary>
    /// Both gizmos are bound to the mesh and this mode, share the same update callback and
    /// begin/end handlers, and have rotation, scale display and editing switched off. They differ
    /// only in radius scale and in scale display being set after editing.
    /// </summary>
    public override void CreateGizmos()
    {
        OriginOrientationGizmo = new TransformGizmo("OriginOrientationGizmo", Global.OpenContext.GizmoObjContainer, orientCmd.MeshObject, this, UpdateOriginOrientationGizmo);
        OriginOrientationGizmo.DisableOrientationUpdate = true;
        OriginOrientationGizmo.RadiusScale = 1.5;
        OriginOrientationGizmo.GizmoOnBeginEvent += BeginTransformEvent;
        OriginOrientationGizmo.GizmoOnEndEvent += EndTransformEvent;
        OriginOrientationGizmo.displayRotation = false;
        OriginOrientationGizmo.displayScale = false;
        OriginOrientationGizmo.EnableGizmoEditing = false;


        OriginGizmo = new TransformGizmo("OriginGizmo", Global.OpenContext.GizmoObjContainer, orientCmd.MeshObject, this, UpdateOriginOrientationGizmo);
        OriginGizmo.DisableOrientationUpdate = true;
        OriginGizmo.RadiusScale = 0.5;
        OriginGizmo.GizmoOnBeginEvent += BeginTransformEvent;
        OriginGizmo.GizmoOnEndEvent += EndTransformEvent;
        OriginGizmo.displayRotation = false;

        OriginGizmo.EnableGizmoEditing = false;

        OriginGizmo.displayScale = false;

        // Applies the current placement and suppression flags to the newly created gizmo.
        SnapGizmoPlacements();

    }

    /// <summary>
    /// Reads the current command as CreatePlanarFaceGroupCmd and takes the plane of its face group.
    /// It converts the gizmo origin into that plane's 2D coordinates. For OriginOrientationGizmo
    /// the domain becomes the box spanned by the old minimum and that point: with minimum (0,0) and
    /// gizmo point (3,2), the new domain is (0,0) to (3,2). The explicit surface is then rebuilt
    /// for either gizmo, and the placements are snapped again.
    /// </summary>
    public virtual void UpdateOriginOrientationGizmo(object node, TransformGizmo gizmo, bool executeTransform)
    {
        MeshFaceGroup mfg = (CurrentCommand as CreatePlanarFaceGroupCmd).GetMeshFaceGroup();
        IwBSPlane surface = mfg.ImplicitSurface.ExplicitSurface as IwBSPlane;
        ImplicitPlane impSurface = mfg.ImplicitSurface as ImplicitPlane;

        IwAxis2Placement position = surface.Position;

        IwVector2d gizmoPt = position.InvertPoint2d(gizmo.LocalPlacement.Origin);

        IwExtent2d currentDomain = impSurface.Domain;
        if (gizmo == OriginOrientationGizmo)
        {
            IwExtent2d newDomain = new IwExtent2d();
            newDomain.AddPoint2d(currentDomain.Min);
            newDomain.AddPoint2d(gizmoPt);
            impSurface.Domain = newDomain;
        }
        impSurface.CreateExplicitSurface();

        SnapGizmoPlacements();
    }

    public override void SnapGizmoPlacements()
    {
        // Only OriginOrientationGizmo receives the frame. Its dual-plane, translation and
        // iso-rotation sub-gizmos are all suppressed.
        OriginOrientationGizmo.LocalPlacement = placementForGizmo;
        OriginOrientationGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.SuppressDualXY
                                                       | TransformGizmo.SuppressSubGizmoFlags.SuppressDualZX
                                                       | TransformGizmo.SuppressSubGizmoFlags.SuppressDualYZ
                                                       | TransformGizmo.SuppressSubGizmoFlags.SuppressTransX | TransformGizmo.SuppressSubGizmoFlags.SuppressTransY | TransformGizmo.SuppressSubGizmoFlags.SuppressTransZ
                                                       | TransformGizmo.SuppressSubGizmoFlags.SuppressTransZ
                                                       | TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotX | TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotY | TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotZ;
    }
    /// <summary>
    /// Turns every selection group into one point. Any vertices give their centroid. Edges with no
    /// faces give the average of each edge's point at parameter 0.5. Exactly one edge plus one face
    /// gives a line/plane intersection, and exactly three faces give a three-plane intersection.
    /// probablyDone is true only for the two intersection cases. Every other mix returns false with
    /// "Requires additional selections".
    /// </summary>
    public bool GetPointFromExternalSelection(ExternalSelectionsList selectionList, out IwVector3d resultingPoint, out string statusString, out bool probablyDone)
    {
        probablyDone = false;
        resultingPoint = IwVector3d.Zero;
        statusString = "Requires additional selections";

        IwTArray<Tuple<IwVertex, IwSelectionTag>> allVerts = new IwTArray<Tuple<IwVertex, IwSelectionTag>>();
        IwTArray<Tuple<IwEdge, IwSelectionTag>> allEdges = new IwTArray<Tuple<IwEdge, IwSelectionTag>>();
        IwTArray<Tuple<IwFace, IwSelectionTag>> allFaces = new IwTArray<Tuple<IwFace, IwSelectionTag>>();

        // Each group is tried as vertices, then edges, then faces, and only the first non-null
        // kind is gathered, so one group adds to one accumulator at most. Each group's owner is
        // looked up by GUID and used as a VPGABrepObject.
        foreach (IwSelectionGroup sg in selectionList.SelectionGroups)
        {
            VPGABrepObject cmdBdyObj = GlobalCore.OpenContext.GetChildByGuid(sg.TopLevelObjectUniqueGUID) as VPGABrepObject;
            IwTArray<Tuple<IwVertex, IwSelectionTag>> verts = cmdBdyObj.Brep.GetVerticesInSelectionGroup(sg);
            IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = null;
            IwTArray<Tuple<IwFace, IwSelectionTag>> faces = null;
            if (verts == null)
            {
                edges = cmdBdyObj.Brep.GetEdgesInSelectionGroup(sg);
            }

            if (verts == null && edges == null)
            {
                faces = cmdBdyObj.Brep.GetFacesInSelectionGroup(sg);
            }

            if(verts != null)
            {
                allVerts.Append(verts);
                // The per-group array is disposed once its contents are appended to the
                // accumulator.
                verts.Dispose();
            }
            if (edges != null)
            {
                allEdges.Append(edges);
                edges.Dispose();
            }
            if (faces != null)
            {
                allFaces.Append(faces);
                faces.Dispose();
            }

        }

        // Vertices take precedence: if any are selected, edges and faces are ignored for the
        // point.
        if (allVerts.Size > 0)
        {
            IwVector3d centerPoint = IwVector3d.Zero;
            foreach (Tuple<IwVertex, IwSelectionTag> vert in allVerts)
            {
                centerPoint += vert.Item1.Point;
            }

            // Example: vertices (0,0,0), (2,0,0) and (1,3,0) sum to (3,3,0), and dividing by 3
            // gives (1,1,0).
            centerPoint /= allVerts.Size;

            // Removes edge and face groups from the original list so only vertex groups remain as
            // input. The loop runs over a new array built from the groups, not over the list being
            // shrunk.
            foreach (IwSelectionGroup sg in new IwTArray<IwSelectionGroup>(selectionList.SelectionGroups))
            {
                VPGABrepObject cmdBdyObj = GlobalCore.OpenContext.GetChildByGuid(sg.TopLevelObjectUniqueGUID) as VPGABrepObject;
                IwTArray<Tuple<IwVertex, IwSelectionTag>> verts = cmdBdyObj.Brep.GetVerticesInSelectionGroup(sg);
                if (verts == null)
                {
                    IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = cmdBdyObj.Brep.GetEdgesInSelectionGroup(sg);
                    if (edges != null)
                    {
                        selectionList.SelectionGroups.RemoveElement(sg);
                        continue;
                    }
                    else
                    {
                        IwTArray<Tuple<IwFace, IwSelectionTag>> faces = cmdBdyObj.Brep.GetFacesInSelectionGroup(sg);
                        if (faces != null)
                        {
                            selectionList.SelectionGroups.RemoveElement(sg);
                            continue;
                        }
                    }
                }
            }

            resultingPoint = centerPoint;
            statusString = "Origin Defined by Vertices";
            return true;
        }
        else if (allEdges.Size > 0 && allFaces.Size == 0)
        {
            // Example: two edges with parameter-0.5 points (0,0,0) and (4,2,0) average to (2,1,0).
            IwVector3d centerPoint = IwVector3d.Zero;
            IwVector3d ignore = IwVector3d.Zero;
            foreach (Tuple<IwEdge, IwSelectionTag> edge in allEdges)
            {
                edge.Item1.EvaluatePoint(0.5, out ignore);
                centerPoint += ignore;
            }

            centerPoint /= allEdges.Size;
            resultingPoint = centerPoint;
            statusString = "Origin Defined by Edge Midpoints";
            return true;
        }
        else if (allEdges.Size == 1 && allFaces.Size == 1)
        {
            // The edge counts as a line if its curve is an IwLine or IsLine accepts it within the
            // edge tolerance. The line is edgeStart + t·(edgeEnd − edgeStart). intParam is not
            // limited to 0..1, so the result can lie on the line's extension beyond the edge.
            IwEdge edge1 = allEdges.FirstElement.Item1;
            IwFace face1 = allFaces.FirstElement.Item1;
            IwVector3d edgeStart = IwVector3d.Zero, edgeEnd = IwVector3d.Zero;
            edge1.Curve.GetEnds(out edgeStart, out edgeEnd);
            IwVector3d line1Pt0 = IwVector3d.Zero, line1Pt1 = IwVector3d.Zero;

            if (edge1.Curve is IwLine || edge1.Curve.IsLine(10, edge1.Tolerance, out line1Pt0, out line1Pt1))
            {
                IwVector3d line1Dir = edgeEnd - edgeStart;

                if (face1.Surface is IwBSPlane)
                {
                    IwBSPlane planeSurface = face1.Surface as IwBSPlane;
                    IwVector3d plane1Pt = planeSurface.Position.Origin;
                    IwVector3d plane1Normal = planeSurface.Position.ZAxis;
                    double intParam;
                    bool noIntercpt;
                    IwGeometryUtilities.LinePlaneIntersect(edgeStart, line1Dir, plane1Pt, plane1Normal, out intParam, out noIntercpt);
                    if (noIntercpt == true)
                    {
                        statusString = "Line and Plane don't Intersect";
                        return false;
                    }
                    // Example: an edge from (0,0,−1) to (0,0,1) against the plane z = 0 gives t =
                    // 0.5 and the point (0,0,0).
                    IwVector3d intPt = edgeStart + intParam * line1Dir;
                    resultingPoint = intPt;
                    statusString = "Center at Line/Plane Intersection";
                    probablyDone = true;
                    return true;
                }
            }
            // Reached when the edge is not straight or the face is not an IwBSPlane; the status is
            // left at "Requires additional selections".
            return false;
        }
        else if (allFaces.Size == 3)
        {
            // All three faces must be IwBSPlane. Their common point is accepted only if it lies
            // inside the mesh's world bounding box after ExpandRelative(1.0), within the mesh
            // tolerance.
            VPGAMeshObject meshObject = orientCmd.MeshObject;
            IwExtent3d extend = meshObject.WorldSpaceBoundingBox;
            IwFace face1 = allFaces[0].Item1;
            IwFace face2 = allFaces[1].Item1;
            IwFace face3 = allFaces[2].Item1;
            IwBSPlane planeSurface1 = face1.Surface as IwBSPlane;
            IwBSPlane planeSurface2 = face2.Surface as IwBSPlane;
            IwBSPlane planeSurface3 = face3.Surface as IwBSPlane;

            if (planeSurface1 != null && planeSurface2 != null && planeSurface3 != null)
            {
                IwVector3d plane1Pt = planeSurface1.Position.Origin;
                IwVector3d plane1Normal = planeSurface1.Position.ZAxis;
                IwVector3d plane2Pt = planeSurface2.Position.Origin;
                IwVector3d plane2Normal = planeSurface2.Position.ZAxis;
                IwVector3d plane3Pt = planeSurface3.Position.Origin;
                IwVector3d plane3Normal = planeSurface3.Position.ZAxis;
                IwVector3d intPt = IwVector3d.Zero;
                if (IwGeometryUtilities.IntersectThreePlanes(plane1Pt, plane1Normal, plane2Pt, plane2Normal, plane3Pt, plane3Normal, out intPt))
                {
                    extend.ExpandRelative(1.0);
                    if (extend.ContainsPoint3d(intPt, meshObject.Mesh.Tolerance) == false)
                    {
                        statusString = "Intersection of 3 Planes not near mesh";
                        return false;
                    }
                    resultingPoint = intPt;
                    statusString = "Center at Intersection of 3 Planes";
                    probablyDone = true;
                    return true;
                }
                else
                {
                    // IntersectThreePlanes returned false; this is reported as parallel planes.
                    statusString = "Two or more of Planes are Parallel";
                }
            }
            else
            {
                statusString = "Not all 3 selected Faces are Planar";
            }
            return false;
        }
        return false;

    }

    /// <summary>
    /// Turns the selection groups into one axis. Two or more vertices give the vector from the
    /// first to the second. Exactly one straight edge gives its unit start-to-end direction.
    /// Otherwise, if any face is selected and the first one is planar, its normal (Z axis) is used.
    /// Groups are classified the same way as in GetPointFromExternalSelection, and probablyDone is
    /// true on every success.
    /// </summary>
    public bool GetDirectionFromExternalSelection(ExternalSelectionsList selectionList, out IwVector3d resultingAxis, out string statusString, out bool probablyDone)
    {
        probablyDone = false;
        resultingAxis = IwVector3d.Zero;
        statusString = "Requires additional selections";

        IwTArray<Tuple<IwVertex, IwSelectionTag>> allVerts = new IwTArray<Tuple<IwVertex, IwSelectionTag>>();
        IwTArray<Tuple<IwEdge, IwSelectionTag>> allEdges = new IwTArray<Tuple<IwEdge, IwSelectionTag>>();
        IwTArray<Tuple<IwFace, IwSelectionTag>> allFaces = new IwTArray<Tuple<IwFace, IwSelectionTag>>();

        foreach (IwSelectionGroup sg in selectionList.SelectionGroups)
        {
            VPGABrepObject cmdBdyObj = GlobalCore.OpenContext.GetChildByGuid(sg.TopLevelObjectUniqueGUID) as VPGABrepObject;
            IwTArray<Tuple<IwVertex, IwSelectionTag>> verts = cmdBdyObj.Brep.GetVerticesInSelectionGroup(sg);
            IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = null;
            IwTArray<Tuple<IwFace, IwSelectionTag>> faces = null;
            if (verts == null)
            {
                edges = cmdBdyObj.Brep.GetEdgesInSelectionGroup(sg);
            }

            if (verts == null && edges == null)
            {
                faces = cmdBdyObj.Brep.GetFacesInSelectionGroup(sg);
            }

            if (verts != null)
            {
                allVerts.Append(verts);
                verts.Dispose();
            }
            if (edges != null)
            {
                allEdges.Append(edges);
                edges.Dispose();
            }
            if (faces != null)
            {
                allFaces.Append(faces);
                faces.Dispose();
            }

        }
        // A single vertex defines no direction, so it falls through to the face check.
        if (allVerts.Size > 1)
        {
            IwVector3d pt1 = allVerts[0].Item1.Point;
            IwVector3d pt2 = allVerts[1].Item1.Point;
            // Example: (1,0,0) to (1,0,5) gives (0,0,5). The vector is not unitized here, so its
            // length is the distance between the vertices.
            resultingAxis = pt2 - pt1;
            statusString = "Direction Defined by Two Vertices";
            // Drops edge and face groups so that only vertex groups stay as input for this stage.
            foreach (IwSelectionGroup sg in new IwTArray<IwSelectionGroup>(selectionList.SelectionGroups))
            {
                VPGABrepObject cmdBdyObj = GlobalCore.OpenContext.GetChildByGuid(sg.TopLevelObjectUniqueGUID) as VPGABrepObject;
                IwTArray<Tuple<IwVertex, IwSelectionTag>> verts = cmdBdyObj.Brep.GetVerticesInSelectionGroup(sg);
                if (verts == null)
                {
                    IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = cmdBdyObj.Brep.GetEdgesInSelectionGroup(sg);
                    if (edges != null)
                    {
                        selectionList.SelectionGroups.RemoveElement(sg);
                        continue;
                    }
                    else
                    {
                        IwTArray<Tuple<IwFace, IwSelectionTag>> faces = cmdBdyObj.Brep.GetFacesInSelectionGroup(sg);
                        if (faces != null)
                        {
                            selectionList.SelectionGroups.RemoveElement(sg);
                            continue;
                        }
                    }
                }
            }
            probablyDone = true;
            return true;
        }
        else if (allEdges.Size == 1)
        {
            IwEdge edge1 = allEdges.FirstElement.Item1;
            IwVector3d edgeStart = IwVector3d.Zero, edgeEnd = IwVector3d.Zero;
            edge1.Curve.GetEnds(out edgeStart, out edgeEnd);
            IwVector3d line1Pt0 = IwVector3d.Zero, line1Pt1 = IwVector3d.Zero;

            // The same straightness test as the point case; the direction follows the curve's
            // start-to-end order.
            if (edge1.Curve is IwLine || edge1.Curve.IsLine(10, edge1.Tolerance, out line1Pt0, out line1Pt1))
            {
                IwVector3d line1Dir = edgeEnd - edgeStart;
                line1Dir.Unitize();
                resultingAxis = line1Dir;
                statusString = "Axis Defined by Line";
                // Drops vertex and face groups; groups of neither kind stay in the list.
                foreach (IwSelectionGroup sg in new IwTArray<IwSelectionGroup>(selectionList.SelectionGroups))
                {
                    VPGABrepObject cmdBdyObj = GlobalCore.OpenContext.GetChildByGuid(sg.TopLevelObjectUniqueGUID) as VPGABrepObject;
                    IwTArray<Tuple<IwVertex, IwSelectionTag>> verts = cmdBdyObj.Brep.GetVerticesInSelectionGroup(sg);
                    if (verts != null)
                    {
                        selectionList.SelectionGroups.RemoveElement(sg);
                        continue;
                    }
                    else
                    {
                        IwTArray<Tuple<IwFace, IwSelectionTag>> faces = cmdBdyObj.Brep.GetFacesInSelectionGroup(sg);
                        if (faces != null)
                        {
                            selectionList.SelectionGroups.RemoveElement(sg);
                            continue;
                        }
                    }
                }
                probablyDone = true;
                return true;
            }
            else
            {
                // A curved edge only sets this status. A selected face below still overrides it.
                statusString = "Edge is not a Line";
            }
        }
        // Reached after a failed edge test as well. Only the first face is used, and any further
        // faces are ignored.
        if(allFaces.Size>0)
        {
            IwBSPlane planeSurface = allFaces.FirstElement.Item1.Surface as IwBSPlane;
            if (planeSurface != null)
            {
                statusString = "Axis Defined by Plane Normal";
                resultingAxis = planeSurface.Position.ZAxis;
                probablyDone = true;
                return true;
            }
            else
            {
                statusString = "Non Planar Face Selected";
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the frame's axes from primaryDirection and the command's axis choices while keeping
    /// the current origin. It then snaps the gizmo and refreshes the command's selection lists,
    /// even when no primary direction exists yet.
    /// </summary>
    public void UpdateOrientationFromSelectionGroup()
    {

        if (primaryDirection.Length() > 1e-12)
        {
            IwVector3d zTest = IwVector3d.Zero;
            IwVector3d xTest = IwVector3d.Zero;
            IwVector3d yTest = IwVector3d.Zero;
            if (secondaryDirection.Length() < 1e-12)
            {
                // Without a secondary direction, MakeUnitOrthoVectors chooses the two
                // perpendicular axes itself; with one, that direction steers them.
                primaryDirection.MakeUnitOrthoVectors(null, out zTest, out xTest, out yTest);
            }
            else
            {
                primaryDirection.MakeUnitOrthoVectors(secondaryDirection, out zTest, out xTest, out yTest);
            }

            IwAxis2Placement placement = placementForGizmo;
            // Each case lays the orthonormal triple onto the placement's X and Y arguments so that
            // the chosen axis ends up along the primary direction (zTest). The negative cases lay
            // the reversed primary direction on that axis.
            if (orientCmd.PrimaryOrientationDirection == IwOrientationAxisDirectionType.ZAxis)
            {
                placement = new IwAxis2Placement(placementForGizmo.Origin, xTest, yTest);
            }
            // These are separate ifs, but PrimaryOrientationDirection holds one value, so at most
            // one branch replaces the placement. Any other value keeps the existing axes.
            if (orientCmd.PrimaryOrientationDirection == IwOrientationAxisDirectionType.NegativeZAxis)
            {
                placement = new IwAxis2Placement(placementForGizmo.Origin, yTest, xTest);
            }
            if (orientCmd.PrimaryOrientationDirection == IwOrientationAxisDirectionType.XAxis)
            {
                placement = new IwAxis2Placement(placementForGizmo.Origin, zTest, xTest);
            }
            if (orientCmd.PrimaryOrientationDirection == IwOrientationAxisDirectionType.NegativeXAxis)
            {
                placement = new IwAxis2Placement(placementForGizmo.Origin, -zTest, yTest);
            }
            if (orientCmd.PrimaryOrientationDirection == IwOrientationAxisDirectionType.YAxis)
            {
                placement = new IwAxis2Placement(placementForGizmo.Origin, yTest, zTest);
            }
            if (orientCmd.PrimaryOrientationDirection == IwOrientationAxisDirectionType.NegativeYAxis)
            {
                placement = new IwAxis2Placement(placementForGizmo.Origin, xTest, -zTest);
            }

            IwVector3d secondaryDirectionProjected = IwVector3d.Zero;
            // Removes the secondary direction's component along the new Z, so the angle below is
            // measured inside the XY plane of the frame.
            IwGeometryUtilities.VectorProjectToPlane(secondaryDirection, placement.ZAxis, out secondaryDirectionProjected);

            // The in-plane twist applies only when the primary choice is ±Z. For X or Y primaries,
            // the secondary direction acts only through MakeUnitOrthoVectors. A secondary choice
            // of a Z axis adds no rotation.
            if (secondaryDirection.Length() > 1e-12)
            {
                if (orientCmd.PrimaryOrientationDirection == IwOrientationAxisDirectionType.ZAxis ||
                    orientCmd.PrimaryOrientationDirection == IwOrientationAxisDirectionType.NegativeZAxis)
                {
                    if (orientCmd.SecondaryOrientationDirection == IwOrientationAxisDirectionType.XAxis)
                    {
                        // The counter-clockwise angle about Z from the chosen axis to the
                        // projected secondary; rotating by it about the origin lays that axis onto
                        // the projection. Example: with Z up, X at (1,0,0) and projection (0,1,0),
                        // the angle is 90 and X ends up along (0,1,0).
                        double angle = placement.ZAxis.CCWPositiveAngleBetweenInDegrees(placement.XAxis, secondaryDirectionProjected);
                        placement.RotateAboutAxisAtPointDegrees(angle, placement.Origin, placement.ZAxis);
                    }
                    else if (orientCmd.SecondaryOrientationDirection == IwOrientationAxisDirectionType.NegativeXAxis)
                    {
                        double angle = placement.ZAxis.CCWPositiveAngleBetweenInDegrees(-placement.XAxis, secondaryDirectionProjected);
                        placement.RotateAboutAxisAtPointDegrees(angle, placement.Origin, placement.ZAxis);
                    }
                    else if (orientCmd.SecondaryOrientationDirection == IwOrientationAxisDirectionType.YAxis)
                    {
                        double angle = placement.ZAxis.CCWPositiveAngleBetweenInDegrees(placement.YAxis, secondaryDirectionProjected);
                        placement.RotateAboutAxisAtPointDegrees(angle, placement.Origin, placement.ZAxis);
                    }
                    else if (orientCmd.SecondaryOrientationDirection == IwOrientationAxisDirectionType.NegativeYAxis)
                    {
                        double angle = placement.ZAxis.CCWPositiveAngleBetweenInDegrees(-placement.YAxis, secondaryDirectionProjected);
                        placement.RotateAboutAxisAtPointDegrees(angle, placement.Origin, placement.ZAxis);
                    }
                }
            }
            // Replaces the stored frame only inside this branch, so a missing primary direction
            // leaves the previous axes in place.
            placementForGizmo = placement;
        }
        SnapGizmoPlacements();
        orientCmd.UpdateAllCommandSelectionLists();
    }

    /// <summary>
    /// Right button pops this mode and returns. Any other click adds the sub-object under the
    /// cursor to the active stage's selection and re-evaluates that stage.
    /// </summary>
    public override void MouseUp(object sender, IwMouseData mData)
    {
        if (mData.RightButton)
        {
            Global.CommandModeController.PopCommandMode(true);
            Global.RepaintAllViews();
            return;
        }

        if (Global.ObjectUnderMouse == null)
            return;
        // The hovered object is taken as a mesh face-group object; its vertex, edge and face hits
        // come from the picking done in MouseMoveXY.
        VPGAMeshFaceGroupObject meshObj = Global.ObjectUnderMouse as VPGAMeshFaceGroupObject;
        HashSet<int> vertHitIDs = meshObj.GetSubObjectIdsUnderCursor<IwVertex>();
        HashSet<int> edgeHitIDs = meshObj.GetSubObjectIdsUnderCursor<IwEdge>();
        HashSet<int> faceHitIDs = meshObj.GetSubObjectIdsUnderCursor<IwFace>();
        ExternalSelectionsList activeInputSelectionList = orientCmd.GetActiveExternalSelection();
        if (activeInputSelectionList == null)
            return;
        // 0 is the origin stage, 1 the primary direction and 2 the secondary direction. The value
        // is read once here, so a click that advances the stage still feeds only the stage that
        // was active.
        int externalSelectionIndex = orientCmd.GetActiveExternalSelectionIndex();
        IwTArray<IwSelectionGroup> toBeRemovedSelGroups = new IwTArray<IwSelectionGroup>();
        IwTArray<IwSelectionGroup> oldSelGrpList = new IwTArray<IwSelectionGroup>();
        // Groups for this object that have no tags are queued for removal, and removed after the
        // loop rather than during it. The others are selected again on the object so that the
        // click below adds to them.
        foreach (IwSelectionGroup sg in  activeInputSelectionList.SelectionGroups)
        {
            if(sg.TopLevelObjectUniqueGUID == meshObj.UniqueGUID)
            {
                if(sg.SelectionTags.Size == 0)
                {
                    toBeRemovedSelGroups.Add(sg);
                }
                else
                {
                    meshObj.SelectSubObjectsUsingSelectionGroup(sg);
                    oldSelGrpList.Add(sg);
                }
            }
        }

        foreach (IwSelectionGroup sg in toBeRemovedSelGroups)
        {
            activeInputSelectionList.SelectionGroups.RemoveElement(sg);
        }

        // Only one sub-object is added per click, chosen by priority: vertex, then edge, then
        // face, and only the first hit ID of that kind.
        if (vertHitIDs.Count > 0)
        {
            IwVertex vertex = meshObj.Brep.GetVertexFromID(vertHitIDs.First());
            meshObj.BrepExec.SelectSubObject(vertex, SelectAction.AddToSelectionList);
        }
        else if (edgeHitIDs.Count > 0)
        {
            IwEdge edge = meshObj.Brep.GetEdgeFromID(edgeHitIDs.First());
            meshObj.BrepExec.SelectSubObject(edge, SelectAction.AddToSelectionList);
        }
        else if (faceHitIDs.Count > 0)
        {
            IwFace face = meshObj.Brep.GetFaceFromID(faceHitIDs.First());
            meshObj.BrepExec.SelectSubObject(face, SelectAction.AddToSelectionList);
        }

        // The new group holds the object's whole current sub-object selection. Older groups whose
        // first tag has the same type as the new group's first tag are removed, so the new group
        // replaces them rather than duplicating them.
        IwSelectionGroup newSelGrp = meshObj.CreateSelectionGroupFromSubObjectSelection();
        foreach(IwSelectionGroup sg in oldSelGrpList)
        {
            if (sg.SelectionTags.FirstElement.SelectionTagType == newSelGrp.SelectionTags.FirstElement.SelectionTagType)
            {
                activeInputSelectionList.SelectionGroups.RemoveElement(sg);
            }
        }

        activeInputSelectionList.SelectionGroups.Add(newSelGrp);
        if (externalSelectionIndex == 0)
        {
            IwVector3d resultingPoint;
            string selectionStatus;
            bool probablyDone;
            if (GetPointFromExternalSelection(activeInputSelectionList, out resultingPoint, out selectionStatus, out probablyDone) == true)
            {
                // Only the origin changes here; the axes come from
                // UpdateOrientationFromSelectionGroup at the end of this method.
                placementForGizmo.Origin = resultingPoint;
                orientCmd.ExternalSelectionStatus = selectionStatus;
                if (probablyDone)
                {
                    // An intersection-based origin is treated as final, so the next clicks go to
                    // the primary-direction stage.
                    orientCmd.SetActiveExternalSelection(1);
                }
            }
            else
            {
                orientCmd.ExternalSelectionStatus = selectionStatus;
            }
        }
        if (externalSelectionIndex == 1)
        {
            IwVector3d resultingPoint;
            string selectionStatus;
            bool probablyDone;
            if (GetDirectionFromExternalSelection(activeInputSelectionList, out resultingPoint, out selectionStatus, out probablyDone) == true)
            {
                if (probablyDone)
                {
                    orientCmd.SetActiveExternalSelection(2);
                }
                primaryDirection = resultingPoint;
                orientCmd.ExternalSelection2Status = selectionStatus;
            }
            else
            {
                // A failed evaluation clears the primary direction, and the frame's axes then stay
                // as they were.
                primaryDirection = IwVector3d.Zero;
                orientCmd.ExternalSelection2Status = selectionStatus;
            }
        }
        // The last stage never advances; more clicks keep refining the secondary direction.
        if(externalSelectionIndex == 2)
        {
            IwVector3d resultingPoint;
            string selectionStatus;
            bool probablyDone;
            if (GetDirectionFromExternalSelection(activeInputSelectionList, out resultingPoint, out selectionStatus, out probablyDone) == true)
            {
                secondaryDirection = resultingPoint;
                orientCmd.ExternalSelection3Status = selectionStatus;
            }
            else
            {
                secondaryDirection = IwVector3d.Zero;
                orientCmd.ExternalSelection3Status = selectionStatus;
            }
        }
        // Runs after every left click, whichever stage received the input.
        UpdateOrientationFromSelectionGroup();
    }
    /// <summary>
    /// Hover picking. It clears old hits and tries Pick on every visible face-group object in the
    /// mesh's container, using the command's importable types and filters. It then records the
    /// closest hit and repaints only if something changed.
    /// </summary>
    public override void MouseMoveXY(int screenX, int screenY, bool leftButtonPressed)
    {
        if (Global.OpenContext == null)
        {
            return;
        }
        // Deselect the last selection item
        Global.ClearSelectionHits();

        if (Global.ObjectUnderMouse != null)
        {
            Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
        }

        Global.ClearSelectionHits();

        // typeArray and filterTypeArray are parallel: filterTypeArray[i] is the sub-object filter
        // for objects of typeArray[i].
        IwTArray<Type> typeArray = CurrentTopLevelCommand.GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> filterTypeArray);

        // Candidates are the visible face-group objects of the container that owns this mesh; the
        // mesh's parent is used as a MeshContainerCmd.
        IwTArray<VPGAMeshFaceGroupObject> geometryArray = (orientCmd.MeshObject.Parent as MeshContainerCmd).GetAllVisibleMeshFaceGroupObjects();

        bool foundOne = false;
        foreach (VPGAMeshFaceGroupObject node in geometryArray)
        {
            for (int i = 0; i < typeArray.Size; i++)
            {
                // The first matching type decides for a node; whether Pick succeeds or not, no
                // later types are tried for that node.
                if (node.GetType() == typeArray[i])
                {
                    if (node.Pick(screenX, screenY, filterTypeArray[i]) == false)
                        break;
                    else
                    {
                        foundOne = true;
                        break;
                    }
                }
            }
        }
        bool updated = false;

        // The previous hover target is repainted without its highlight, and both hit records are
        // cleared before the new one is chosen.
        if (Global.ObjectUnderMouse != null)
        {
            Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
            Global.HitUnderMouse = null;
            Global.LastHitUnderMouse = null;
            updated = true;
        }

        // Nothing was picked, so the cursor goes back to its default.
        if (foundOne == false)
        {
            GlobalCore.UICallback.SetDefaultCursor();
            updated = true;
        }
        else
        {
            // Chooses the closest hit among those recorded by the Pick calls above.
            Global.HitUnderMouse = Global.GetClosestSelectionHit();

            if (Global.ObjectUnderMouse != null)
            {
                Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
                if (Global.HitUnderMouse.HasValue)
                {
                    SelectionHit sHit = (SelectionHit)Global.HitUnderMouse;

                    // Filter out hits that we don't want
                    IwSubObjectFilterType subObjFilter = IwSubObjectFilterType.None;

                    for (int i = 0; i < typeArray.Size; i++)
                    {
                        if (sHit.hitNode.GetType() == typeArray[i])
                        {
                            subObjFilter = filterTypeArray[i];
                            sHit.hitSubObject = sHit.GetHitSubObject();
                            Global.HitUnderMouse = sHit;
                        }
                    }

                    // A hit on an object whose type is not importable keeps the object but drops
                    // its sub-object.
                    if (subObjFilter == IwSubObjectFilterType.None)
                    {
                        sHit.hitSubObject = null;
                        Global.HitUnderMouse = sHit;
                    }

                }
                updated = true;
            }

            // Remembers this hit for the next move event, or null when nothing was picked.
            Global.LastHitUnderMouse = Global.HitUnderMouse;
        };
        // Repaints only when the hover state was reset or changed during this call.
        if (updated == true)
            Global.RepaintAllViews();
        return;
    }
}
