/*
 * Wraps an IwSketch, reached through the SketchExecutive held as AbsExecutive, as a scene object
 * that is solved, drawn, picked, snapped to and edited. Evaluate solves the constraints when
 * Geometry is invalid and then calls UpdateMeshes. UpdateMeshes rebuilds through CreateMesh only
 * the meshes whose ValidationTypes flags are invalid, then reapplies selection and hover colors
 * through SetAllMeshesAttributes. Setters and the MeshModified handler mostly just invalidate
 * flags and repaint. Picking and snapping work in the node frame given by WorldTransformMatrix. An
 * edit runs from BeginModelEdit, which saves state and may roll the part back, to EndEditing,
 * which restores or drops that state and pops command modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SketchingKernel;
using IwSketchEdgeType = Teltazo.SolidsSharp.Sketch.IwSketchEdgeType;
using Teltazo.OpenGL;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Media;

namespace Teltazo.VPGATopLevelObjects
  {
  /// <summary>
  /// Sketch Object for PSA
  /// </summary>
  [PersistedContractAttribute("psiw.vpgatoplevelobjects.vpgasketchobject", 1)]
  [Serializable]
  public class VPGASketchObject : AbsGeometricObject
    {
    #region Save and Set Snaps
    /// <summary>
    /// Snap toggles captured by SaveAndSetSnapsToFalse and written back by RestoreSnaps. Being
    /// NonSerialized, they are never persisted. Each starts false, so RestoreSnaps run without a
    /// prior save turns all six snaps off.
    /// </summary>
    [NonSerialized]
    bool SaveAxisSnapping = false;
    [NonSerialized]
    bool SaveAngleSnapping = false;
    [NonSerialized]
    bool SaveGridSnapping = false;
    [NonSerialized]
    bool SaveVertexSnapping = false;
    [NonSerialized]
    bool SaveEdgeSnapping = false;
    [NonSerialized]
    bool SaveViewportVertexAlignmentSnapping = false;
    #endregion Save and Set Snaps

    #region Show Knots, Show Control Points
    /// <summary>
    /// Persisted as field 1. CreateMesh builds the knot-dot mesh only while this is true, so
    /// clearing it leaves SketchKnotMesh with no point mesh on the next rebuild.
    /// </summary>
    [PersistedFieldAttribute(1)]
    private bool m_showKnots = false;
    /// <summary>
    /// Persisted as field 2. CreateMesh reads it through ShowControlPoints and builds the
    /// control-polygon dots only while it is true.
    /// </summary>
    [PersistedFieldAttribute(2)]
    private bool m_showControlPoints = false;
    #endregion

    #region Display and Tessellation Settings

    /// <summary>
    /// Transparency given by the creating constructor. Edit lowers it to 15 while the sketch is
    /// being edited.
    /// </summary>
    private const double SketchDefaultTransparency = 80.0;

    /// <summary>
    /// Pixel size in world units, recorded by UpdateMeshes after a full rebuild and compared by
    /// UpdateGraphicCache. It is static, so all sketch objects share one value, and a rebuild of
    /// any of them changes the reference the others compare with.
    /// </summary>
    public static double oldOnePixelSize;

    /// <summary>
    /// Chord height as a percent of the local bounding-box diagonal. CreateMesh turns it into a
    /// length: a diagonal of 200 and 0.01 percent give 0.02.
    /// </summary>
    [PersistedFieldAttribute(4)]
    private double m_chordHeightPercent;
    /// <summary>
    /// Longest tessellation edge as a percent of the same diagonal. The creating constructor sets
    /// 0, which CreateMesh passes on as a length of 0.
    /// </summary>
    [PersistedFieldAttribute(5)]
    private double m_maxEdgeLengthPercent;
    /// <summary>
    /// Whether normals are drawn. The SurfaceInfoDisplay setter derives it, and UpdateMeshes builds
    /// NormalsOfBrepMesh while it is true.
    /// </summary>
    [PersistedFieldAttribute(6)]
    private bool m_displayNormals;
    /// <summary>
    /// Curve display mode exposed by SurfaceInfoDisplay. CreateMesh and UpdateMeshes read it to
    /// choose which meshes to build or delete.
    /// </summary>
    [PersistedFieldAttribute(7)]
    private SurfaceDisplayType m_SurfaceDisplayType;

    #endregion Display and Tessellation Settings

    #region Save Constructor

    /// <summary>
    /// Used for persistence with no owner. It creates no SketchExecutive, so Sketch, SketchExec and
    /// everything built on them need AbsExecutive to be a SketchExecutive before they are used.
    /// </summary>
    public VPGASketchObject() : base(null)
      {
      }

    #endregion Save Constructor

    #region virtual methods

    /// <summary>
    /// Adds nothing to the base class. The flags are recorded there, and UpdateMeshes later
    /// rebuilds whatever they mark invalid.
    /// </summary>
    public override void Invalidate(ValidationTypes flagsToInvalidate)
      {
      base.Invalidate(flagsToInvalidate);
      }

    #region PickAndHilightSketchPlanePoint

    /// <summary>
    /// Snaps the sketch plane point to a vertex, an edge or a vertex alignment and returns the hit.
    /// </summary>
    /// <param name="sketchPlanePnt"></param>
    /// <param name="optVert">Optional vertex (and its edges) to leave out of the snapping</param>
    /// <returns></returns>
    public SelectionHit PickAndHilightSketchPlanePoint(IwVector3d sketchPlanePnt, IwSketchVertex optVert)
      {
      // ret keeps whatever a new SelectionHit holds unless one of the three branches below fills
      // hitNode, hitSubObject and closestPointOnObject.
      SelectionHit ret = new SelectionHit();

      bool found = false;

      // The snap radius in world units is the size of one pixel at the point times the platform
      // pick tolerance in pixels; for example 0.02 × 8 = 0.16.
      double onePixelSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(sketchPlanePnt);
      double tol = onePixelSize * Global.PlatformSettings.PickingToleranceInPixels;


      IwSketchVertex snappedVtx = null;
      IwSketchEdge snappedEdge = null;
      IwVector3d snappedPoint = default;
      double snappedParam = 0.0;
      // optVert and its incident edges are hidden during the snap so the search can't return the
      // vertex being dragged or an edge attached to it. The block after the snap makes them
      // visible again.
      if (optVert != null)
        {
        IwTArray<IwSketchEdge> incidentEdges = optVert.Edges;
        optVert.IsVisible = false;
        foreach (IwSketchEdge edge in incidentEdges)
          {
          edge.IsVisible = false;
          }
        }
      // Either of snappedVtx and snappedEdge can come back null. The branches below decide which
      // result, if any, is used.
      Sketch.SnapPointToEdgeOrVertex(sketchPlanePnt, tol, out snappedVtx, out snappedEdge, out snappedPoint, out snappedParam);
      if (optVert != null)
        {
        IwTArray<IwSketchEdge> incidentEdges = optVert.Edges;
        optVert.IsVisible = true;
        foreach (IwSketchEdge edge in incidentEdges)
          {
          edge.IsVisible = true;
          }
        }

      // Vertex hits win over edge hits, and edge hits win over alignment. The VertexSnapping and
      // EdgeSnapping toggles are checked here, after the snap, so a vertex found while
      // VertexSnapping is off is ignored and the edge result is tried instead.
      if ((VertexSnapping == true) && (snappedVtx != null))
        {
        // Marking the vertex as under the cursor is what highlights it; the attribute pass applies
        // the hover set to the meshes.
        SetSubObjectUnderCursor(snappedVtx, null, TopologyType.Vertex);

        ret.hitNode = this;
        ret.hitSubObject = snappedVtx;
        ret.closestPointOnObject = snappedPoint;
        found = true;
        }

      // Reached only when no vertex was accepted. The point returned is snappedPoint from the same
      // snap call.
      if ((!found) && (EdgeSnapping == true) && (snappedEdge != null))
        {
        SetSubObjectUnderCursor(snappedEdge, null, TopologyType.Edge);

        ret.hitNode = this;
        ret.hitSubObject = snappedEdge;
        ret.closestPointOnObject = snappedPoint;
        found = true;
        }

      // Alignment works on a copy, so sketchPlanePnt is left unchanged. On success the aligned
      // point is returned with no sub-object, and VertexAlignmentSnap also draws the red guide
      // lines.
      if ((!found) && (ViewportVertexAlignmentSnapping == true))
        {
        IwVector3d modSketchPlanePnt = sketchPlanePnt;
        bool success = VertexAlignmentSnap(ref modSketchPlanePnt, optVert, null);
        if (success == true)
          {
          ret.hitNode = this;
          ret.hitSubObject = null;
          ret.closestPointOnObject = modSketchPlanePnt;
          }
        }
        return ret;
      }

    #endregion PickAndHilightSketchPlanePoint

    /// <summary>
    /// The Name of this object type
    /// </summary>
    /// <returns></returns>
    public override string GetTypeName()
      {
      // Same text as the base name the constructors pass to GetUniqueName.
      return "Sketch Object";
      }

    #region Parent Command, Project Points

    /// <summary>
    /// The Command that is the parent of this command
    /// </summary>
    public SketchContainerCmd ParentCommand
      {
      get
        {
        // Null when the parent is not a SketchContainerCmd, which makes ConstructionPlaneOfSketch
        // null as well.
        SketchContainerCmd container = Parent as SketchContainerCmd;
        return container;
        }
      }

    /// <summary>
    /// Drops the point along the sketch plane's Z axis onto the plane through its origin. With
    /// projectToLocalSpace true, the result is mapped through the inverted placement into sketch
    /// coordinates. Example: for a plane at origin (0,0,5) with Z up and axes parallel to the world
    /// axes, (1,2,9) projects to (1,2,5), or to (1,2,0) in local space.
    /// </summary>
    public IwVector3d ProjectPointToSketchPlane(IwVector3d point, bool projectToLocalSpace = true)
      {
      IwAxis2Placement sketchPlane = Sketch.SketchPlane;
      IwAxis2Placement worldToSketchPlane = sketchPlane.Invert();

      IwVector3d pointInSkPlane = default;
      IwGeometryUtilities.PointProjectToPlane(point, sketchPlane.Origin, sketchPlane.ZAxis, out pointInSkPlane);
      if (projectToLocalSpace == true)
        {
        pointInSkPlane = worldToSketchPlane.TransformPoint(pointInSkPlane);
        }

      return pointInSkPlane;
      }

    public IwCurve ProjectBrepEdgeToSketchPlane(VPGABrepObject brepObj, IwEdge brepEdge)
      {
      // Works on a copy of the edge's curve, so the brep edge itself is not trimmed or moved.
      IwCurve crvInBrepLocalSpace;
      brepEdge.Curve.Copy(out crvInBrepLocalSpace);
      // Trimming to the edge's interval keeps only the part of the underlying curve that the edge
      // uses.
      IwExtent1d ivl = brepEdge.Interval;
      crvInBrepLocalSpace.Trim(ref ivl);
      // The curve is mapped through the brep object's NodePlacement before projecting. Passing
      // false keeps the projected curve out of sketch coordinates.
      crvInBrepLocalSpace.Transform(brepObj.NodePlacement);

      IwCurve projCrv = ProjectCurveToSketchPlane(crvInBrepLocalSpace, false);

      return projCrv;
      }

    public IwCurve ProjectSketchEdgeToSketchPlane(VPGASketchObject sketchObjOfEdge, IwSketchEdge brepEdge)
      {
      // The other sketch's curve is copied and mapped through that sketch's SketchPlane, then
      // projected onto this sketch's plane without the local-space step.
      IwCurve crvInBrepLocalSpace;
      brepEdge.Curve.Copy(out crvInBrepLocalSpace);
      crvInBrepLocalSpace.Transform(sketchObjOfEdge.Sketch.SketchPlane);

      IwCurve projCrv = ProjectCurveToSketchPlane(crvInBrepLocalSpace, false);

      return projCrv;
      }

    public IwCurve ProjectCurveToSketchPlane(IwCurve curve, bool projectToLocalSpace = true)
      {
      // Parallel projection along the plane's Z axis onto the plane through its origin. The result
      // is null when the projection produces nothing, and the two methods above pass that null on
      // to their callers.
      IwAxis2Placement sketchPlane = Sketch.SketchPlane;
      IwAxis2Placement worldToSketchPlane = sketchPlane.Invert();

      IwCurve projectedCrv;
      curve.CreatePlaneProjection(IwProjectionType.Parallel, sketchPlane.Origin, sketchPlane.ZAxis, sketchPlane.ZAxis, out projectedCrv);

      if (projectedCrv == null)
        {
        return null;
        }

      // Optional last step that maps the projected curve into sketch-plane coordinates through the
      // inverted placement.
      if (projectToLocalSpace == true)
        {
        projectedCrv.Transform(worldToSketchPlane);
        }

      return projectedCrv;

      }

    #endregion Parent Command, Project Points


    public override void Undo()
      {
      // The command stack moves back first. Graphics are then invalidated so the restored geometry
      // is remeshed, and a sub-object selection mode, if active, snaps its gizmo to whatever the
      // undo left selected.
      AbsExecutive.Undo(CommandStack.StackChangeType.MoveBack);
      Invalidate(ValidationTypes.AllGraphics);
      VPGASketchSubObjectSelectionCmdMode subObjMode = CommandModeManager.CurrentCommandMode as VPGASketchSubObjectSelectionCmdMode;
      if (subObjMode != null)
        {
        subObjMode.SnapGizmoPlacementToSelection(false, false);
        }
      }

    public override void Redo()
      {
      // Unlike Undo, Redo restarts whichever command mode is current and does not touch gizmos.
      AbsExecutive.Redo(CommandStack.StackChangeType.MoveForward);
      CommandModeManager.CurrentCommandMode.RestartMode();
      Invalidate(ValidationTypes.AllGraphics);
      }

    public override bool CanEditOnSingleClick()
      {
      // Returns false only while the sketch's current selection is a face selection. Any other
      // selection, or none, allows single-click editing.
      AbstractTopologySelection currentSelection = SketchExec.CurrentSelection;
      if ((currentSelection != null) && (currentSelection is SketchFaceSelection))
        {
        return false;
        }

      return true;
      }

    #region Selection Groups

    public IwSelectionGroup CreateSelectionGroupFromSelectedPoint(IwSelectedPoint selPnt)
      {
      // The group is keyed by this object's UniqueGUID. The hit's sub-object decides the tag,
      // checked as face, then edge, then vertex, then primitive; when none matches, the whole
      // object is tagged.
      IwSelectionGroup selGroup = new IwSelectionGroup(UniqueGUID);
      IwVector3d closestPnt = selPnt.ClosestPointOnObject;

      // The hit placement is mapped through the sketch plane first. The edge and primitive
      // branches replace it with a frame of their own, also mapped through the sketch plane.
      IwAxis2Placement plc = selPnt.Placement.TransformAxis2Placement(SketchExec.Sketch.SketchPlane);
      selPnt.Placement = plc;

      IwSketchFace face = (selPnt.SubObjectHit as IwSketchFace);
      if (face != null)
        {
        // Faces and vertices keep the placement set above.
        SketchExec.Sketch.AddFaceToSelectionGroup(selGroup, face, closestPnt);
        return selGroup;
        }

      IwSketchEdge edge = (selPnt.SubObjectHit as IwSketchEdge);
      if (edge != null)
        {
        double edgeParam;
        // edgeParam is the edge parameter found for the picked point; the frame below is built
        // there.
        SketchExec.Sketch.AddEdgeToSelectionGroup(selGroup, edge, closestPnt, out edgeParam);

        // Match placement of the edge.
        IwVector3d pnt = default;
        IwVector3d xVec = default;
        IwVector3d yVec = default;
        IwVector3d zVec = default;
        IwVector3d orthoVec = default;
        // Evaluates the point and first derivative at edgeParam. The unit tangent and UnitZ
        // produce the other axes, so the frame follows the edge direction at the picked point.
        edge.Curve.Evaluate1st(edgeParam, true, out pnt, out xVec);
        xVec.Unitize();
        xVec.MakeUnitOrthoVectorsFromZ(IwVector3d.UnitZ, out yVec, out zVec, out orthoVec);

        IwAxis2Placement edgePlacement = new IwAxis2Placement(pnt, yVec, zVec);
        selPnt.Placement = edgePlacement.TransformAxis2Placement(SketchExec.Sketch.SketchPlane);
        return selGroup;
        }

      IwSketchVertex vtx = (selPnt.SubObjectHit as IwSketchVertex);
      if (vtx != null)
        {
        SketchExec.Sketch.AddVertexToSelectionGroup(selGroup, vtx);
        return selGroup;
        }

      IwSketchPrimitive primitive = (selPnt.SubObjectHit as IwSketchPrimitive);
      if (primitive != null)
        {
        IwAxis2Placement mod = default;
        // The primitive call returns its own frame in mod, which becomes the hit placement after
        // the sketch-plane mapping.
        SketchExec.Sketch.AddPrimitiveToSelectionGroup(selGroup, primitive, closestPnt, out mod);
        selPnt.Placement = mod.TransformAxis2Placement(SketchExec.Sketch.SketchPlane);
        return selGroup;
        }

      // Reached when SubObjectHit is null or of another type; the whole object is tagged.
      this.AddTopLevelObjectToSelectionGroup(selGroup);

      return selGroup;
      }

    public override IwSelectionGroup CreateSelectionGroupFromSubObjectSelection()
      {
      // Tags only the first non-empty kind of the current sketch selection, checked in the order
      // faces, edges, vertices, primitives. With nothing selected, the whole object is tagged.
      IwSelectionGroup selGroup = new IwSelectionGroup(UniqueGUID);

      IwTArray<IwSketchFace> selectedFaces = SketchExec.GetSelectedSketchFaces();
      if ((selectedFaces != null) && (selectedFaces.Size != 0))
        {
        Sketch.AddFacesToSelectionGroup(selGroup, selectedFaces);
        return selGroup;
        }

      IwTArray<IwSketchEdge> selectedEdges = SketchExec.GetSelectedSketchEdges();
      if ((selectedEdges != null) && (selectedEdges.Size != 0))
        {
        Sketch.AddEdgesToSelectionGroup(selGroup, selectedEdges);
        return selGroup;
        }

      IwTArray<IwSketchVertex> selectedVertices = SketchExec.GetSelectedSketchVertices();
      if ((selectedVertices != null) && (selectedVertices.Size != 0))
        {
        Sketch.AddVerticesToSelectionGroup(selGroup, selectedVertices);
        return selGroup;
        }

      IwTArray<IwSketchPrimitive> selectedPrimitives = SketchExec.GetSelectedSketchPrimitives();
      if ((selectedPrimitives != null) && (selectedPrimitives.Size != 0))
        {
        Sketch.AddPrimitivesToSelectionGroup(selGroup, selectedPrimitives);
        return selGroup;
        }

      AddTopLevelObjectToSelectionGroup(selGroup);

      return selGroup;
      }

    public override void SelectSubObjectsUsingSelectionGroup(IwSelectionGroup selGroup)
      {
      // The selection is cleared before the null check, so a null group leaves nothing selected.
      SketchExec.ClearSelection();
      if (selGroup == null)
        {
        return;
        }
      // Each Get...InSelectionGroup call is tried in turn, and the first non-null array becomes
      // the new current selection. The selection tags paired with the entities are not used here.
      IwTArray<Tuple<IwSketchFace, IwSelectionTag>> sketchFaces = Sketch.GetSketchFacesInSelectionGroup(selGroup);
      if (sketchFaces != null)
        {
        SketchFaceSelection faceSelection = new SketchFaceSelection(SketchExec);
        foreach (Tuple<IwSketchFace, IwSelectionTag> tuple in sketchFaces)
          {
          faceSelection.Add(tuple.Item1);
          }
        SketchExec.CurrentSelection = faceSelection;
        return;
        }

      IwTArray<Tuple<IwSketchEdge, IwSelectionTag>> sketchEdges = Sketch.GetSketchEdgesInSelectionGroup(selGroup);
      if (sketchEdges != null)
        {
        SketchEdgeSelection edgeSelection = new SketchEdgeSelection(SketchExec);
        foreach (Tuple<IwSketchEdge, IwSelectionTag> tuple in sketchEdges)
          {
          edgeSelection.Add(tuple.Item1);
          }
        SketchExec.CurrentSelection = edgeSelection;
        return;
        }

      IwTArray<Tuple<IwSketchVertex, IwSelectionTag>> sketchVertices = Sketch.GetSketchVerticesInSelectionGroup(selGroup);
      if (sketchVertices != null)
        {
        SketchVertexSelection vertexSelection = new SketchVertexSelection(SketchExec);
        foreach (Tuple<IwSketchVertex, IwSelectionTag> tuple in sketchVertices)
          {
          // Vertex selections take the vertex UniqueId, while face and edge selections take the
          // entity itself.
          vertexSelection.Add(tuple.Item1.UniqueId);
          }
        SketchExec.CurrentSelection = vertexSelection;
        return;
        }

      // When no sub-object kind matched and the first tag is EntireObject, the object itself is
      // selected at object level, clearing the object selection list first.
      if ((selGroup.SelectionTags.Size > 0) && (selGroup.SelectionTags.FirstElement.SelectionTagType == IwSelectionTagType.EntireObject))
        {
        // 20AUG2025: The selection group is picking the sketch but not the pickable points inside the sketch.  
        // This redisplays the group with the sketch selected.
        Global.OpenContext.ObjectExec.Select(this, SelectAction.ClearSelectionListFirst);
        }
      }

    public void HoverObjectsUsingSelectionGroup(IwSelectionGroup selGroup, int tagIndex)
      {
      IwSketchFace sketchFace;

      double minDist;
      // Looks up the face best matching the tag at tagIndex. On a match, the hover set is replaced
      // by that face alone and the attribute pass is forced so the hover color shows. Without a
      // match, the hover set is left as it was.
      sketchFace = Sketch.FindSketchFaceMatchingSelectionTag(selGroup.SelectionTags[tagIndex], out minDist);
      if (sketchFace != null)
        {
        SubObjectsUnderCursor.Clear();
        SubObjectsUnderCursor.Add(sketchFace);
        Invalidate(ValidationTypes.GraphicAttributes);
        Global.RepaintAllViews();
        return;
        }
      }

    public void UnHoverObjectsUsingSelectionGroup(IwSelectionGroup selGroup, int tagIndex)
      {
      // Only empties the hover set. No invalidation or repaint happens here, so the old hover
      // color stays until the next attribute update.
      SubObjectsUnderCursor.Clear();
      }

    #endregion Selection Groups

    public override IwExtent3d LocalBoundingBox
      {
      get
        {
        // The box lives on the sketch executive. The constructors and UpdateMeshes fill it from
        // Sketch.CalculateBoundingBox.
        return SketchExec.LocalBoundingBox;
        }
      set
        {
        // After the box changes, the current ObjectOffset is assigned back through its own setter,
        // so that setter runs again with the new box in place.
        SketchExec.LocalBoundingBox = value;
        ObjectOffsetType tmp = this.ObjectOffset;
        this.ObjectOffset = tmp;
        }
      }

    #region VPGAConsPlane, transform geometry, NodePlacement

    /// <summary>
    /// The VPGA Construction Plane giving the bounds for this Cross Section
    /// </summary>
    public VPGAConstructionPlane ConstructionPlaneOfSketch
      {
      get
        {
        // Null when there is no SketchContainerCmd parent or when it has no VPGAConstructionPlane
        // input. The main constructor adds that input when a plane is given.
        return ParentCommand?.GetSingleInput<VPGAConstructionPlane>();
        }
      }

    public override void TransformGeometry(IwAxis2Placement placement)
      {
      // The scale is split off: the placement is reset to unit scale and the scale vector is
      // passed separately. For example, a placement scaled by (2,2,1) reaches the sketch as an
      // unscaled placement plus (2,2,1).
      IwVector3d scale = placement.Scale;
      placement.Scale = new IwVector3d(1.0, 1.0, 1.0);
      SketchExec.Sketch.Transform(placement, scale);
      }

    public override IwAxis2Placement NodePlacement
      {
      get
        {
        // The placement is derived from the construction plane when there is one, otherwise from
        // the sketch plane. The setter treats any assignment as an error through IwAssert.Fails.
        if (ConstructionPlaneOfSketch != null)
          {
          return ConstructionPlaneOfSketch.NodePlacement;
          }
        else
          {
          return SketchExec.Sketch.SketchPlane;
          }
        }
      set
        {
        IwAssert.Fails();
        }
      }


    #endregion VPGAConsPlane, transform geometry, NodePlacement

    public bool ShowKnots
      {
      get
        {
        return m_showKnots;
        }
      set
        {
        // Acts only on a real change. An invalid SketchKnotGraphics flag makes UpdateMeshes call
        // CreateMesh for the knot mesh, which builds the dots only while ShowKnots is true.
        if (value != m_showKnots)
          {
          m_showKnots = value;
          //  Make sure that all the control points get redrawn
          Invalidate(ValidationTypes.SketchKnotGraphics);
          Global.RepaintAllViews();
          }
        }
      }

    public bool ShowControlPoints
      {
      get
        {
        return m_showControlPoints;
        }
      set
        {
        // Acts only on a real change: the control-polygon graphics flag is invalidated and all
        // views are repainted.
        if (value != m_showControlPoints)
          {
          m_showControlPoints = value;
          //  Make sure that all the control points get redrawn
          Invalidate(ValidationTypes.BrepControlPolygonsGraphics);
          Global.RepaintAllViews();
          }
        }
      }

    #endregion virtual methods

    #region Construction

    /// <summary>
    /// Persisted as field 3. CreateMesh passes it as the angle tolerance of every curve
    /// tessellation, and AngleToleranceDeg invalidates the meshes when it changes.
    /// </summary>
    [PersistedFieldAttribute(3)]
    private double m_angleToleranceDeg = 5.0;

    #endregion Construction

    /// <summary>
    /// Creates no SketchExecutive and sets no tessellation values, so only the field initializers
    /// apply: angle tolerance 5, and zero or false for the rest.
    /// </summary>
    public VPGASketchObject(GraphNode owner) : base(owner)
      {
      }

    public VPGASketchObject(SketchContainerCmd owner, IwSketch sketch, VPGAConstructionPlane constructionPlane = null) : base(owner)
      {
      // Builds a new sketch object around an existing IwSketch under a sketch container.
      this.m_angleToleranceDeg = 5.0;
      // Sketch, used a few lines below, reads through SketchExec, which is AbsExecutive cast to
      // SketchExecutive. The executive created here has to be in place before those calls.
      SketchExecutive sketchExec = new SketchExecutive(this, sketch);
      if (constructionPlane != null)
        {
        // Registering the plane as an input of the owner is what lets ConstructionPlaneOfSketch
        // find it through GetSingleInput.
        owner.AddInput(constructionPlane);
        }
      //  The prototype is visible 
      this.IsVisible = true;
      // With the z-buffer off, DrawSketchAsOverlay is true, so the sketch meshes are drawn with
      // their z-buffer disabled.
      this.ZBufferEnabled = false;
      this.ObjectColor = Global.PlatformSettings.SketchFaceDefaultColor;
      this.ObjectColorBackFaces = Global.PlatformSettings.SketchFaceDefaultColor;
      this.Transparency = SketchDefaultTransparency;
      this.UseTransparency = true;

      // Create Mesh Attributes
      m_angleToleranceDeg = 5.0;
      // Chord height of 0.01 percent of the diagonal and max edge length 0 are the starting
      // tessellation settings; with a diagonal of 200, the chord height is 0.02.
      m_chordHeightPercent = 0.01;
      m_maxEdgeLengthPercent = 0.0;
      m_SurfaceDisplayType = SurfaceDisplayType.NormalsAtSurfaceKnots;
      sketch.IDMappersGenerateUniqueIDs();

      IwExtent3d box = new IwExtent3d();
      // The bounding box is computed from the sketch and stored on the executive, since
      // LocalBoundingBox reads it from there.
      Sketch.CalculateBoundingBox(ref box);
      sketchExec.LocalBoundingBox = box;
      Name = Global.OpenContext.GetUniqueName("Sketch Object");
      }

    /// <summary>
    /// This constructor is used to make a copy of an existing sketch object and create a new sketchObject in another sketch object parent.
    /// </summary>
    public VPGASketchObject(GraphNode owner, VPGASketchObject origSketch) : base(owner)
      {
      // Makes a second sketch object from origSketch under another owner, with its own sketch and
      // the same display, tessellation and snapping settings.
      this.m_angleToleranceDeg = 5.0;
      // copy the sketch
      System.IO.MemoryStream str = new System.IO.MemoryStream();
      // Writing the sketch to a memory stream and reading it back builds a separate IwSketch from
      // the bytes rather than sharing origSketch.Sketch.
      IwSketch.WriteSketchToMemoryStream(origSketch.Sketch, str);
      str.Position = 0;
      IwSketch newSketch;
      IwSketch.ReadSketchFromMemoryStream(str, out newSketch);
      // The copy's ID mappers get new GUIDs instead of keeping those read from the stream.
      newSketch.IDMappersCreateNewGUIDS();

      // The executive must exist before the settings below, because setters such as
      // SuppressFillets and Is3DSketch read and write through Sketch.
      SketchExecutive sketchExec = new SketchExecutive(this, newSketch);

      //  The prototype is visible 
      this.IsVisible = origSketch.IsVisible;
      this.ZBufferEnabled = origSketch.ZBufferEnabled;
      this.ObjectColor = origSketch.ObjectColor;
      this.ObjectColorBackFaces = Global.PlatformSettings.SketchFaceDefaultColor;
      this.Transparency = origSketch.Transparency;
      this.UseTransparency = origSketch.UseTransparency;

      // Create Mesh Attributes
      m_angleToleranceDeg = origSketch.m_angleToleranceDeg;
      m_chordHeightPercent = origSketch.m_chordHeightPercent;
      m_maxEdgeLengthPercent = origSketch.m_maxEdgeLengthPercent;
      m_SurfaceDisplayType = origSketch.m_SurfaceDisplayType;
      HideConstraintGeometryBit = origSketch.HideConstraints;
      HideVertices = origSketch.HideVertices;
      HideEdges = origSketch.HideEdges;
      HideFaces = origSketch.HideFaces;
      HideDimensions = origSketch.HideDimensions;
      HidePrimitives = origSketch.HidePrimitives;
      this.SuppressFillets = origSketch.SuppressFillets;
      this.SuppressTrimming = origSketch.SuppressTrimming;
      this.SuppressMirrors = origSketch.SuppressMirrors;
      this.MultiFaceMode = origSketch.MultiFaceMode;
      this.Is3DSketch = origSketch.Is3DSketch;

      // SnappingTolerance and the other snapping settings go through GetValue and SetValue by
      // property name, so each is copied as a separate keyed value.
      this.SnappingTolerance = origSketch.SnappingTolerance;
      this.GridSnapping = origSketch.GridSnapping;
      this.GridSize = origSketch.GridSize;
      this.AxisSnapping = origSketch.AxisSnapping;
      this.VertexSnapping = origSketch.VertexSnapping;
      this.EdgeSnapping = origSketch.EdgeSnapping;
      this.InferenceTolerance = origSketch.InferenceTolerance;
      this.ViewportVertexAlignmentSnapping = origSketch.ViewportVertexAlignmentSnapping;
      this.AngleSnapping = origSketch.AngleSnapping;
      this.AngleToleranceDeg = origSketch.AngleToleranceDeg;
      this.HorVertAutoConstrain = origSketch.HorVertAutoConstrain;
      this.LengthAutoDimension = origSketch.LengthAutoDimension;

      // The box is recomputed from the new sketch rather than copied from origSketch.
      IwExtent3d box = new IwExtent3d();
      Sketch.CalculateBoundingBox(ref box);
      sketchExec.LocalBoundingBox = box;
      Name = Global.OpenContext.GetUniqueName("Sketch Object");
      }

    public override Uri GetURI()
      {
      // Returns the fixed avares resource URI of the sketch icon.
      return new Uri("avares://PowerSurfacingStudio/Resources/Sketch/SketchCenter_24.png");
      }


    #region fence selection stuff

    public override IwTArray<int> FenceSelection(TopologyType currentSelectionType, IwPseudoBox pseudoBox,
      bool mustBeCompletelyInsideBox, bool frontFacingOnly, IwVector3d viewVector, out bool firstObjectFound,
      out IwAxis2Placement firstObjectTransform)
      {
      // The out values are set first, whatever the selection type: firstObjectFound is false and
      // firstObjectTransform is a new placement.
      firstObjectFound = false;
      firstObjectTransform = new IwAxis2Placement(false);
      // IDs are gathered by selection type: section-poly vertices for Vertex, section-poly and
      // sketch edges for Edge, constraints for Constraint, and dimensions for Dimension. Other
      // types return an empty array.
      IwTArray<int> pickedIds = new IwTArray<int>();


      // Selecting all polypoints
      if (currentSelectionType == TopologyType.Vertex)
        {
        foreach (IwPolyVertex poly in Sketch.SectionPoly.GetPolyVertices())
          {
          // A vertex is picked when its point lies in the pseudo box within 1e-12.
          if (pseudoBox.ContainsPoint3d(poly.Point, 1e-12) == true)
            {
            pickedIds.Add(poly.UniqueId);
            }
          }
        return pickedIds;
        }

      // Selecting all edges
      if (currentSelectionType == TopologyType.Edge)
        {
        // Each section edge is judged by three samples: start, end, and the point at parameter
        // 0.5.
        IwTArray<IwPolyEdge> polyEdges = Sketch.SectionPoly.GetPolyEdges();
        IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
        IwExtent3d edgeBox = new IwExtent3d();
        foreach (IwPolyEdge edge in polyEdges)
          {
          edgeBox.Init();

          edgeBox.AddPoint3d(edge.StartPoint);
          edgeBox.AddPoint3d(edge.EndPoint);

          pnts.ReSet();
          pnts.Add(edge.StartPoint);
          pnts.Add(edge.EndPoint);

          IwVector3d midPnt = default;
          edge.EvaluatePoint(0.5, out midPnt);
          pnts.Add(midPnt);


          bool include = false;

          // Complete mode needs every sample to classify as NoBits; one sample with any
          // classification bit set rejects the edge.
          if (mustBeCompletelyInsideBox == true)
            {
            // EdgeBox must be completely inside self pick box

            include = true;
            foreach (IwVector3d pnt in pnts)
              {
              if (pseudoBox.ClassifyPoint3d(pnt, 1e-12) != IwPseudoBoxClassificationFlags.NoBits)
                {
                include = false;
                break;
                }
              }
            }
          else
            {
            // EdgeBox must be at least partially inside selection pick box
            foreach (IwVector3d pnt in pnts)
              {
              if (pseudoBox.ClassifyPoint3d(pnt, 1e-12) == IwPseudoBoxClassificationFlags.NoBits)
                {
                include = true;
                break;
                }
              }

            // With no sample inside, consecutive samples are joined into segments and tested
            // against the box. Because the samples are stored as start, end, midpoint, the
            // segments tested are start to end and end to midpoint. This catches an edge whose
            // ends lie on both sides of a narrow box.
            if (include == false)
              {
              // Have to test for intersection.  If a segment of the edge intersects the right side of the 
              // pick box then all points in the edge might be to the right of the box but edge partially selects box
              for (int i = 1; i < pnts.Size; i++)
                {
                IwVector3d pnt0 = pnts[i - 1];
                IwVector3d pnt1 = pnts[i];
                if (pseudoBox.IntersectsSegment(pnt0,pnt1) == true)
                  {
                  include = true;
                  break;
                  }
                }
              }
            }

          if (include == true)
            {
            // Section edge IDs and the sketch edge IDs below go into the same list when the type
            // is Edge.
            pickedIds.Add(edge.UniqueId);
            }
          }
        }

      IwTArray<IwSketchVertex> skVts = Sketch.GetVertices();

      // Selecting all control vertices
      if (currentSelectionType == TopologyType.Vertex)
        {
        foreach (IwSketchVertex sv in skVts)
          {
          if (pseudoBox.ContainsPoint3d(sv.Point, 1e-12) == true)
            {
            pickedIds.Add(sv.UniqueId);
            }
          }
        return pickedIds;
        }

      // Selecting all control edges
      if (currentSelectionType == TopologyType.Edge)
        {
        // Sketch edges use their tessellation points instead of three samples; an edge without a
        // curve is skipped.
        IwTArray<IwSketchEdge> skEdges = Sketch.GetEdges();
        IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
        foreach (IwSketchEdge edge in skEdges)
          {
          IwCurve curve = edge.Curve;
          if (curve != null)
            {
            // Get tesselation of control edge
            curve.Tessellate(curve.NaturalInterval, 0.0, 5.0, 20, null, pnts);
            // The same complete and partial rules as for section edges apply to the tessellation
            // points.
            bool include = false;

            if (mustBeCompletelyInsideBox == true)
              {
              // EdgeBox must be completely inside self pick box

              include = true;
              foreach (IwVector3d pnt in pnts)
                {
                if (pseudoBox.ClassifyPoint3d(pnt, 1e-12) != IwPseudoBoxClassificationFlags.NoBits)
                  {
                  include = false;
                  break;
                  }
                }
              }
            else
              {
              // EdgeBox must be at least partially inside selection pick box
              foreach (IwVector3d pnt in pnts)
                {
                if (pseudoBox.ClassifyPoint3d(pnt, 1e-12) == IwPseudoBoxClassificationFlags.NoBits)
                  {
                  include = true;
                  break;
                  }
                }

              if (include == false)
                {

                // Have to test for intersection.  If a segment of the edge intersects the right side of the 
                // pick box then all points in the edge might be to the right of the box but edge partially selects box
                for (int i = 1; i < pnts.Size; i++)
                  {
                  IwVector3d pnt0 = pnts[i - 1];
                  IwVector3d pnt1 = pnts[i];
                  if (pseudoBox.IntersectsSegment(pnt0, pnt1) == true)
                    {
                    include = true;
                    break;
                    }
                  }
                }
              }

            if (include == true)
              {
              pickedIds.Add(edge.UniqueId);
              }
            }
          }
        }

      // Selecting all control constraints
      if (currentSelectionType == TopologyType.Constraint)
        {
        // Each graphic curve of a constraint is tested on its own, and the constraint's ID is
        // added once for every curve that passes, so the same ID can appear more than once.
        IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
        IwTArray<IwSketchConstraint> constraints = Sketch.GetConstraints();
        foreach (IwSketchConstraint curConstraint in constraints)
          {
          foreach (IwCurve curve in curConstraint.GraphicCurves)
            {
            curve.Tessellate(curve.NaturalInterval, 0.0, 5.0, 20, null, pnts);
            bool include = false;

            if (mustBeCompletelyInsideBox == true)
              {
              // EdgeBox must be completely inside self pick box

              include = true;
              foreach (IwVector3d pnt in pnts)
                {
                if (pseudoBox.ClassifyPoint3d(pnt, 1e-12) != IwPseudoBoxClassificationFlags.NoBits)
                  {
                  include = false;
                  break;
                  }
                }
              }
            else
              {
              // EdgeBox must be at least partially inside selection pick box
              foreach (IwVector3d pnt in pnts)
                {
                if (pseudoBox.ClassifyPoint3d(pnt, 1e-12) == IwPseudoBoxClassificationFlags.NoBits)
                  {
                  include = true;
                  break;
                  }
                }

              if (include == false)
                {

                // Have to test for intersection.  If a segment of the edge intersects the right side of the 
                // pick box then all points in the edge might be to the right of the box but edge partially selects box
                for (int i = 1; i < pnts.Size; i++)
                  {
                  IwVector3d pnt0 = pnts[i - 1];
                  IwVector3d pnt1 = pnts[i];
                  if (pseudoBox.IntersectsSegment(pnt0, pnt1) == true)
                    {
                    include = true;
                    break;
                    }
                  }
                }
              }

            if (include == true)
              {
              pickedIds.Add(curConstraint.UniqueId);
              }
            }
          }
        }

      // Selecting all dimensions
      if (currentSelectionType == TopologyType.Dimension)
        {
        // Dimensions are tested curve by curve exactly like constraints, with the same possibility
        // of repeated IDs.
        IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
        IwTArray<IwSketchDimension> dimensions = Sketch.GetDimensions();
        foreach (IwSketchDimension curDimension in dimensions)
          {
          foreach (IwCurve curve in curDimension.GraphicCurves)
            {
            curve.Tessellate(curve.NaturalInterval, 0.0, 5.0, 20, null, pnts);
            bool include = false;

            if (mustBeCompletelyInsideBox == true)
              {
              // EdgeBox must be completely inside self pick box

              include = true;
              foreach (IwVector3d pnt in pnts)
                {
                if (pseudoBox.ClassifyPoint3d(pnt, 1e-12) != IwPseudoBoxClassificationFlags.NoBits)
                  {
                  include = false;
                  break;
                  }
                }
              }
            else
              {
              // EdgeBox must be at least partially inside selection pick box
              foreach (IwVector3d pnt in pnts)
                {
                if (pseudoBox.ClassifyPoint3d(pnt, 1e-12) == IwPseudoBoxClassificationFlags.NoBits)
                  {
                  include = true;
                  break;
                  }
                }

              if (include == false)
                {

                // Have to test for intersection.  If a segment of the edge intersects the right side of the 
                // pick box then all points in the edge might be to the right of the box but edge partially selects box
                for (int i = 1; i < pnts.Size; i++)
                  {
                  IwVector3d pnt0 = pnts[i - 1];
                  IwVector3d pnt1 = pnts[i];
                  if (pseudoBox.IntersectsSegment(pnt0, pnt1) == true)
                    {
                    include = true;
                    break;
                    }
                  }
                }
              }

            if (include == true)
              {
              pickedIds.Add(curDimension.UniqueId);
              }
            }
          }
        }
      return pickedIds;
      }

    #endregion fence selection stuff

    #region Selection Mode Sub-Object Selection

    /// <summary>
    /// This is the wrong place for this code.  It is where it is now so that all 
    /// modes get the same type
    /// </summary>
    /// <param name="type"></param>
    /// <param name="clearSelection"></param>
    public override void OnCurrentSubobjectSelectionTypeChanged(TopologyType type, bool clearSelection)
      {
      // When clearSelection is true, the sketch's current selection is replaced by an empty
      // selection of the new type for Vertex, Edge, Constraint, Dimension and Primitive. Other
      // types, and clearSelection false, leave it unchanged.
      switch (type)
        {
        case TopologyType.Vertex:
          if (clearSelection == true)
            {
            SketchExec.CurrentSelection = AbstractSketchSelection.CreateSelection(SketchExec, TopologyType.Vertex);
            }
          break;
        case TopologyType.Edge:
          if (clearSelection == true)
            {
            SketchExec.CurrentSelection = AbstractSketchSelection.CreateSelection(SketchExec, TopologyType.Edge);
            }
          break;
        case TopologyType.Constraint:
          if (clearSelection == true)
            {
            SketchExec.CurrentSelection = AbstractSketchSelection.CreateSelection(SketchExec, TopologyType.Constraint);
            }
          break;
        case TopologyType.Dimension:
          if (clearSelection == true)
            {
            SketchExec.CurrentSelection = AbstractSketchSelection.CreateSelection(SketchExec, TopologyType.Dimension);
            }
          break;
        case TopologyType.Primitive:
          if (clearSelection == true)
            {
            SketchExec.CurrentSelection = AbstractSketchSelection.CreateSelection(SketchExec, TopologyType.Primitive);
            }
          break;
        default:
          break;
        }
      }

    public IwTArray<IwPolyVertex> GetVerticesWithinRadius(IwPolyVertex vertex, IwVector3d rayPoint, IwVector3d rayVec, double radius, bool onlyIfCompletelyInside)
      {
      // The radius search grows from the first edge starting at the vertex. A vertex with no
      // starting edges is returned alone.
      IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
      vertex.GetStartingPolyEdges(pes);

      if (pes.Size == 0)
        {
        return new IwTArray<IwPolyVertex>() { vertex };
        }

      // Collecting both ends of each edge in a HashSet removes the vertices shared by neighbouring
      // edges.
      IwTArray<IwPolyEdge> edges = this.GetEdgesWithinRadius(pes.FirstElement, rayPoint, rayVec, radius, true);
      System.Collections.Generic.HashSet<IwPolyVertex> vertices = new System.Collections.Generic.HashSet <IwPolyVertex>();
      foreach (IwPolyEdge edge in edges)
        {
        vertices.Add(edge.StartVertex);
        vertices.Add(edge.EndVertex);
        }

      return new IwTArray<IwPolyVertex>(vertices);
      }

    public IwTArray<IwPolyEdge> GetEdgesWithinRadius(IwPolyEdge edge, IwVector3d rayPoint, IwVector3d rayVec, double radius, bool onlyIfCompletelyInside)
      {
      // Flood fill over the poly edges. An edge is accepted when both its end points lie within
      // radius of the line through rayPoint along rayVec, and growth continues only from accepted
      // edges. A distance equal to radius still counts.
      IwTArray<IwPolyEdge> resultSet = new IwTArray<IwPolyEdge>();
      System.Collections.Generic.HashSet<IwPolyEdge> markedEdges = new System.Collections.Generic.HashSet<IwPolyEdge>();
      // The seed goes into the result without a distance check. It and its radial are marked so
      // neither is revisited.
      resultSet.Add(edge);
      IwTArray<IwPolyEdge> edgesToTest = new IwTArray<IwPolyEdge>();
      edgesToTest.Add(edge);
      markedEdges.Add(edge);
      markedEdges.Add(edge.Radial);

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      while (edgesToTest.Size > 0)
        {
        // Edges are popped from the end of the list, so the search runs depth first. Each accepted
        // edge and its radial are added to the result and marked, but only the edge itself is
        // pushed.
        IwPolyEdge currentEdge = edgesToTest.PopLastElement();
        currentEdge.StartVertex.GetStartingPolyEdges(edges);
        foreach (IwPolyEdge e in edges)
          {
          if (markedEdges.Contains(e) == false)
            {
            IwVector3d start = e.StartPoint;
            IwVector3d end = e.EndPoint;

            double tmp0;
            // Example: with radius 1 and the line along Z through the origin, an edge from
            // (0.5,0,0) to (0.8,0.3,0) has distances 0.5 and about 0.85 and is accepted. An edge
            // reaching (1.2,0,0) is rejected, and nothing beyond it is reached through it.
            IwGeometryUtilities.LinePointDistance(rayPoint, rayVec, start, out tmp0);

            double tmp1;
            IwGeometryUtilities.LinePointDistance(rayPoint, rayVec, end, out tmp1);

            if (!(tmp0 > radius) && !(tmp1 > radius))
              {
              edgesToTest.Add(e);
              resultSet.Add(e);
              resultSet.Add(e.Radial);
              markedEdges.Add(e);
              markedEdges.Add(e.Radial);
              }
            }
          }

        // Edges starting at the end vertex are tested with the same rule, so growth runs both ways
        // along the poly.
        currentEdge.EndVertex.GetStartingPolyEdges(edges);
        foreach (IwPolyEdge e in edges)
          {
          if (markedEdges.Contains(e) == false)
            {
            IwVector3d start = e.StartPoint;
            IwVector3d end = e.EndPoint;

            double tmp0;
            IwGeometryUtilities.LinePointDistance(rayPoint, rayVec, start, out tmp0);

            double tmp1;
            IwGeometryUtilities.LinePointDistance(rayPoint, rayVec, end, out tmp1);

            if (!(tmp0 > radius || tmp1 > radius))
              {
              resultSet.Add(e);
              resultSet.Add(e.Radial);
              edgesToTest.Add(e);
              markedEdges.Add(e);
              markedEdges.Add(e.Radial);
              }
            }
          }
        }

      return resultSet;
      }

    public override IwTArray<IIdentifiable> GetObjectsWithinRadius(IIdentifiable subObject, IwVector3d centerPoint, IwVector3d rayVec, double radius, bool onlyIfCompletelyInside =true)
      {
      // Only IwPolyEdge and IwPolyVertex sub-objects are handled; any other sub-object gives an
      // empty array.
      IwTArray<IIdentifiable> resultSet = new IwTArray<IIdentifiable>();
      double radiusDbl = (double)radius;

      if (subObject is IwPolyEdge)
        {
        IwTArray<IwPolyEdge> edges = this.GetEdgesWithinRadius(subObject as IwPolyEdge, centerPoint, rayVec, radiusDbl, true);
        foreach (IwPolyEdge edge in edges)
          {
          resultSet.Add(edge);
          }
        }

      if (subObject is IwPolyVertex)
        {
        IwTArray<IwPolyVertex> vertices = this.GetVerticesWithinRadius(subObject as IwPolyVertex, centerPoint, rayVec, radiusDbl, true);
        foreach (IwPolyVertex vertex in vertices)
          {
          resultSet.Add(vertex);
          }
        }

      return resultSet;
      }

    /// <summary>
    /// Gets the Sketch Subobject manager for this object.
    /// </summary>
    /// <returns></returns>
    public override Type GetSubObjectCommandModeType()
      {
      // The same mode type that Undo and Is3DSketch look for as the current command mode.
      return typeof(VPGASketchSubObjectSelectionCmdMode);
      }

    #endregion Selection Mode Sub-Object Selection

    #region Rendering

    public override void Render(Viewport viewport)
      {
      if (ShaderDisplay == ShaderDisplayStyle.OrenNayerMaterials)
        {
        SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
        }
      else
        {
        SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
        }

      // In the dimensions-and-constraints collection, the dimension mesh sits in ScreenMeshEdgeGCM
      // and the constraint mesh in AuxScreenMeshEdgeGCM, matching the order CreateMesh assigns
      // them. Each follows its own Hide flag on every render.
      MeshCollection meshCollection2 = GetMeshCollection(MeshTypes.SketchDimensionsAndConstraintsMesh);
      if(meshCollection2 != null)
        {
        if (meshCollection2.AuxScreenMeshEdgeGCM != null)
          {
          if (HideConstraints == true)
            {
            meshCollection2.AuxScreenMeshEdgeGCM.Visible = false;
            }
          else
            {
            meshCollection2.AuxScreenMeshEdgeGCM.Visible = true;
            }
          }
        if (meshCollection2.ScreenMeshEdgeGCM != null)
          {
          if (HideDimensions == true)
            {
            meshCollection2.ScreenMeshEdgeGCM.Visible = false;
            }
          else
            {
            meshCollection2.ScreenMeshEdgeGCM.Visible = true;
            }
          }
        }
      // Only the vertex dots of the curves-and-points collection follow HideVertices here; edges
      // and faces are not toggled in this method.
      MeshCollection meshCollection3 = GetMeshCollection(MeshTypes.SketchCurvesAndPointsMesh);
      if (meshCollection3 != null)
        {
        if (meshCollection3.ScreenMeshPointGCM != null)
          {
          if (HideVertices == true)
            {
            meshCollection3.ScreenMeshPointGCM.Visible = false;
            }
          else
            {
            meshCollection3.ScreenMeshPointGCM.Visible = true;
            }
          }
        }

      base.Render(viewport);
      }

    #endregion Rendering

    #region Convert Sketch to Polybrep

    
    //  This creates a VPGASubDObject out of the sketch and
    //  computes the tessellation tolerances using the passed in chord height and max edge length percentages of the sketch size.

    public VPGASubDObject ConvertAndAddSubdObject(double chordHeightPercent, double angleTolDeg, double maxEdgeLeng)
      {
      IwPolyBrep newPolyBrep;

      // The percentages become lengths of the local bounding-box diagonal. With a diagonal of 200,
      // a chord height of 0.5 percent gives 1.0 and a max edge length of 10 percent gives 20.
      double diag = LocalBoundingBox.DiagonalVector.Length();
      double chordHt = diag * chordHeightPercent / 100;
      double maxMprEdge = maxEdgeLeng * diag / 100;
      ConvertToPolyBrep(chordHt, angleTolDeg, maxMprEdge, out newPolyBrep);

      // Wire edges are created on laminar edges before the poly brep is added to the graphic
      // object container as a new SubD object.
      newPolyBrep.CreateWireEdgesOnLaminas();
      VPGASubDObject newObj = Global.OpenContext.AddSubDObjectFromPolyBrep(newPolyBrep, Global.OpenContext.GraphicObjContainer);
      return newObj;
      }

    public void ConvertToPolyBrep(double chordHeight, double angleTol, double maxEdgeLeng, out IwPolyBrep result)
      {
      // Builds a poly brep from quads along the derivative surface of each sketch edge; edges
      // without one add nothing.
      IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
      SketchExec.Sketch.GetEdges(edges, false);

      IwExtent3d sketchBBox = new IwExtent3d();
      SketchExec.Sketch.CalculateBoundingBox(ref sketchBBox, false);

      // The poly tolerance is a millionth of a tenth of the sketch diagonal; for example, a
      // diagonal of 100 gives 1e-5.
      double polyTol = 0.000001 * sketchBBox.DiagonalVector.Length()/10.0;

      result = new IwPolyBrep(polyTol);

      IwPolyShell commonShell = null; // This is the polyshell that all the planar surfaces will get added to

      foreach (IwSketchEdge curEdge in edges)
        {
        IwCurve curve = curEdge.Curve;
        BrepConstraintAttribute edgeAttributes = new BrepConstraintAttribute(ConstraintType.None, OneOffConstraintType.None);
        edgeAttributes.CurveEdgeID = curEdge.UniqueId;
        // do this just to get the end points:
        IwTArray<double> t = new IwTArray<double>();
        // Only the parameters t are used, giving the break points along the curve under the
        // chord-height and angle tolerances.
        curve.Tessellate(curve.NaturalInterval, chordHeight, angleTol, 2, t, null);

        IwSurface srf = curEdge.DerivativeSurface;

        if (srf != null)
          {
          // Each consecutive pair of parameters makes one quad. Its u values are the two curve
          // parameters, and its v values are the minimum and maximum of the surface's natural UV
          // domain, so the strip spans the whole v range.
          IwExtent2d uvInterval = srf.NaturalUVDomain;
          for (int i = 1; i < t.Size; i++)
            {
            double param0 = t[i - 1];
            double param1 = t[i];

            IwVector2d uv0Low4d = uvInterval.Min;
            IwVector2d uv0High4d = uvInterval.Max;

            uv0Low4d.x = param0;
            IwVector3d point0 = default;
            srf.EvaluatePoint(uv0Low4d, out point0);

            uv0Low4d.x = param1;
            IwVector3d point1 = default;
            srf.EvaluatePoint(uv0Low4d, out point1);

            uv0High4d.x = param1;
            IwVector3d point2 = default;
            srf.EvaluatePoint(uv0High4d, out point2);

            uv0High4d.x = param0;
            IwVector3d point3 = default;
            srf.EvaluatePoint(uv0High4d, out point3);

            IwPolyVertex vtx0 = null;
            IwPolyVertex vtx1 = null;
            IwPolyVertex vtx2 = null;
            IwPolyVertex vtx3 = null;
            // Corner vertices are created with polyTol, the tolerance also given to the final Sew.
            result.MakeStandalonePolyVertex(point0, polyTol, out vtx0);
            result.MakeStandalonePolyVertex(point1, polyTol, out vtx1);
            result.MakeStandalonePolyVertex(point2, polyTol, out vtx2);
            result.MakeStandalonePolyVertex(point3, polyTol, out vtx3);

            IwPolyEdge ed0out = null;
            IwPolyEdge ed1out = null;
            IwPolyEdge ed2out = null;
            IwPolyEdge ed3out = null;

            // Make the first quad:
            result.CreateQuadPolyFromVertices(commonShell, vtx0, vtx1, vtx2, vtx3, out ed0out, out ed1out, out ed2out, out ed3out);
            
            // The first quad creates a shell, which is kept in commonShell so every later quad, of
            // any edge, goes into that same shell.
            if (commonShell == null)
              {
              commonShell = ed0out.PolyFace.PolyShell;
              }
            }

          }

        }

      int numPolyEdgesChanged;
      int numPolyVerticesChanged;
      result.Sew(polyTol, true, false, false, out numPolyEdgesChanged, out numPolyVerticesChanged);

      }

    /// <summary>
    /// Snaps the point to a visible, selectable sketch vertex within the snapping tolerance.
    /// </summary>
    /// <param name="point"></param>
    /// <param name="vertexOfPoint"></param>
    /// <param name="tmpExec"></param>
    /// <param name="snappedVertex"></param>
    /// <returns></returns>
    public bool OnVertexSnapping(ref IwVector3d point, IwSketchVertex vertexOfPoint, SketchExecutive tmpExec, out IwSketchVertex snappedVertex)
      {
      // The radius is SnappingTolerance in pixels times the pixel size at the point; for example
      // 15 × 0.01 = 0.15 world units.
      snappedVertex = null;

      double onePixel = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
      double tol = this.SnappingTolerance * onePixel;

      IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
      this.SketchExec.Sketch.GetVertices(vertices, false);
      // Only visible, selectable vertices other than vertexOfPoint are candidates. Each match
      // moves point, so later candidates are measured from the snapped position and the last match
      // wins, not the nearest.
      foreach (IwSketchVertex skVert in vertices)
        {
        if(skVert.IsVisible == true)
          {
          if (skVert.IsSelectable == true)
            {
            if ((vertexOfPoint == null) || (skVert != vertexOfPoint))
              {
              // Make sure that we don't snap to the vertex we started with since that will mess things up.
              if (point.DistanceBetween(skVert.Point) <= tol)
                {
                point = skVert.Point;
                snappedVertex = skVert;
                }
              }
            }
          }
        }

      // the tmpExec surfacing class might have its own vertices for showing a moving vertex/line ect ...
      // Check that too
      if (tmpExec != null)
        {
        // The vertices of tmpExec's sketch are checked without the visibility and selectability
        // tests, and the last one is dropped before the loop.
        tmpExec.Sketch.GetVertices(vertices, false);
        if (vertices.Size > 0)
          {
          // the last vertex is the vertex that had the original click in it, ingore it
          vertices.RemoveLast();
          foreach (IwSketchVertex skVert in vertices)
            {
            if (point.DistanceBetween(skVert.Point) <= tol)
              {
              point = skVert.Point;
              snappedVertex = skVert;
              }
            }
          }
        }

      // A successful snap marks the vertex under the cursor and invalidates attributes so its
      // hover color is redrawn. On false, point is unchanged.
      if (snappedVertex != null)
        {
        // we wnated to snap to a vertex
        this.SetSubObjectUnderCursor(snappedVertex, null, TopologyType.Vertex);
        this.Invalidate(ValidationTypes.GraphicAttributes);
        return true;
        }

      return false;
      }

      /// <summary>
      /// Snaps the point to the closest sketch edge (or edge midpoint) within the snapping tolerance.
      /// </summary>
      /// <param name="point"></param>
      /// <param name="optEdgeToTest"></param>
      /// <param name="snappedEdge"></param>
      /// <returns></returns>
    public bool OnEdgeSnapping(ref IwVector3d point, IwSketchEdge optEdgeToTest, out IwSketchEdge snappedEdge)
      {
      snappedEdge = null;

      // Tolerance works as in OnVertexSnapping: SnappingTolerance pixels times the pixel size at
      // the point.
      double onePixel = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
      double tol = this.SnappingTolerance * onePixel;

      IwTArray<IwSketchEdge> edgesToTest = null;
      // With optEdgeToTest, only that edge is examined; otherwise every edge of the sketch is.
      if (optEdgeToTest != null)
        {
        edgesToTest = new IwTArray<IwSketchEdge>();
        edgesToTest.Add(optEdgeToTest);
        }
      else
        {
        edgesToTest = this.SketchExec.Sketch.GetEdges();
        }

      IwExtent3d ebox = new IwExtent3d();

      // bestDist starts very large, so the first closest point found within tol is taken.
      double bestDist = 1.7976931348623158e+307;
      // Set "best" edge to null.  If we dont find a "good" edge then there is no closest edge and dont snapt to any edeg
      IwSketchEdge bestEdge = null;
      IwVector3d bestPoint = new IwVector3d(0.0, 0.0, 0.0);

      foreach (IwSketchEdge curEdge in edgesToTest)
        {
        // Edges classified InvisibleReferenced, or without a curve, are skipped.
        if (curEdge.Classification != IwSketchEdgeClassification.InvisibleReferenced)
          {
          IwCurve curve = curEdge.Curve;
          if (curve != null)
            {
            // The trimmed curve's box, widened by tol, must contain the point before the
            // closest-point solve runs for that edge.
            curEdge.Curve.CalculateBoundingBox(curEdge.TrimInterval, ref ebox);

            // Only include points whos enclosing box intersects the point to test.
            if (ebox.ContainsPoint3d(point, tol) == true)
              {
              double param = curve.ClosestPointWithInterval(point, curEdge.TrimInterval);
              IwVector3d closest = default;
              curve.EvaluatePoint(param, out closest);
              double distTo = closest.DistanceBetween(point);
              // The closest point within the trim interval is kept when it is inside tol and
              // nearer than the best so far.
              if ((distTo < tol) && (distTo < bestDist))
                {
                // Give preference to points (that are at edges) rather than the big bounding box
                bestDist = distTo;
                bestEdge = curEdge;
                bestPoint = closest;
                }

              // Also include the alignment with edge midpoints
              IwVector3d mp = default;
              // A midpoint within tol replaces the best without comparing to bestDist, so it
              // outranks a nearer closest point found earlier, and the snapped point becomes the
              // midpoint.
              curve.EvaluatePoint(curEdge.TrimInterval.Evaluate(0.5), out mp);
              double d = mp.DistanceBetween(point);
              if (d < tol)
                {
                bestDist = d;
                bestEdge = curEdge;
                bestPoint = mp;
                }
              }
            }
          }
        }

      // On success, the point moves to the chosen location, the edge is marked under the cursor
      // and attributes are invalidated. On failure, point is unchanged.
      if (bestEdge != null)
        {
        snappedEdge = bestEdge;
        point = bestPoint;
        this.SetSubObjectUnderCursor(snappedEdge, null, TopologyType.Edge);
        this.Invalidate(ValidationTypes.GraphicAttributes);
        return true;
        }

      return false;
      }

    /// <summary>
    /// Find if a vertex can be snapped over a line that contains two other points or grid line
    /// </summary>
    /// <param name="point"></param>
    /// <param name="alignmentVert">null if point is not a vertex</param>
    /// <param name="tmpExec"></param>
    /// <returns></returns>
    public bool VertexAlignmentSnap(ref IwVector3d point, IwSketchVertex alignmentVert, SketchExecutive tmpExec)
      {
      // Looks for vertices whose lines parallel to the sketch plane's X, Y or Z axis pass within
      // the inference tolerance of point. It moves point onto such a line and draws a dotted red
      // guide from the aligned vertex, returning true when any axis was inferred.
      IwAxis2Placement placement = Sketch.SketchPlane;
      bool wasInferredX = false;
      bool wasInferredY = false;
      bool wasInferredZ = false;

      // The pixel size is measured at the point mapped through the sketch plane; the tolerance is
      // InferenceTolerance pixels times that size.
      IwVector3d ptInSkplane = placement.TransformPoint(point);

      double onePixel = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(ptInSkplane);
      double tol = this.InferenceTolerance * onePixel;

      IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();

      SketchExec.Sketch.GetVertices(vertices, false);

      // Vertices of the temporary sketch join the list only when it has more than one, since its
      // last vertex is dropped after appending.
      if (tmpExec != null)
        {
        IwTArray<IwSketchVertex> tmpVertices = new IwTArray<IwSketchVertex>();
        tmpExec.Sketch.GetVertices(tmpVertices, false);
        if (tmpVertices.Size > 1)
          {
          vertices.Append(tmpVertices);
          //  The last vertex is the one that we are snapping - remove it
          vertices.RemoveLast();
          }
        }

      IwVector3d xDir = placement.XAxis;
      IwVector3d yDir = placement.YAxis;
      IwVector3d zDir = placement.ZAxis;

      IwAxis2Placement skplane = SketchExec.Sketch.SketchPlane;
      // Each fake center starts at the same fixed point and is replaced by the vertex the point
      // was last aligned to on that axis. The guide lines are drawn from it.
      IwVector3d fakeCenterX = new IwVector3d(1.234567e+6, 1.234567e+6, 1.234567e+6);
      IwVector3d fakeCenterY = new IwVector3d(1.234567e+6, 1.234567e+6, 1.234567e+6);
      IwVector3d fakeCenterZ = new IwVector3d(1.234567e+6, 1.234567e+6, 1.234567e+6);


      foreach (IwSketchVertex vert in vertices)
        {
        // alignmentVert is skipped so the dragged vertex can't align with itself.
        if (vert != alignmentVert)
          {
          IwVector3d vertexLoc = vert.Point;
          IwVector3d dirVec = point - vertexLoc;

          // it wont be exacctly the same because diredction vector from vertex going outword
          // matchng numbers with numerical noise
          double toOriginX;
          // Distances from the point to the lines through the vertex along the X, Y and Z
          // directions. All three are taken from the point before this vertex moves it.
          IwGeometryUtilities.LinePointDistance(vertexLoc, xDir, point, out toOriginX);
          double toOriginY;
          IwGeometryUtilities.LinePointDistance(vertexLoc, yDir, point, out toOriginY);
          double toOriginZ;
          IwGeometryUtilities.LinePointDistance(vertexLoc, zDir, point, out toOriginZ);

          // Within tol, the point moves onto this vertex's X line only when it is closer to it
          // than to the line through the current fake center: dirVec is cut to its X component and
          // added to the vertex. wasInferredX is set either way.
          if (toOriginX < tol)
            {
            double toVertXaxis;
            IwGeometryUtilities.LinePointDistance(fakeCenterX, xDir, point, out toVertXaxis);
            if (toOriginX < toVertXaxis)
              {
              dirVec = dirVec.Dot(xDir) * xDir;
              
              point = vertexLoc + dirVec;

              fakeCenterX = vertexLoc;
              }
            wasInferredX = true;
            }

          if (toOriginY < tol)
            {
            double toVertYAxis;
            IwGeometryUtilities.LinePointDistance(fakeCenterY, yDir, point, out toVertYAxis);
            if (toOriginY < toVertYAxis)
              {
              // dirVec may already hold only its X component from the step above. With
              // perpendicular axes its Y component is then zero, so a point near both lines of one
              // vertex lands on the vertex itself.
              dirVec = dirVec.Dot(yDir) * yDir;
              point = vertexLoc + dirVec;

              fakeCenterY = vertexLoc;
              }
            wasInferredY = true;
            }
          
          if (toOriginZ < tol)
            {
            double toVertZAxis;
            IwGeometryUtilities.LinePointDistance(fakeCenterZ, zDir, point, out toVertZAxis);
            if (toOriginZ < toVertZAxis)
              {
              dirVec = dirVec.Dot(zDir) * zDir;
              
              point = vertexLoc + dirVec;

              fakeCenterZ = vertexLoc;
              }
            wasInferredZ = true;
            }
          }
        }

      // Guide lines run between the fake center and the final point, both mapped through the
      // sketch plane, passing five pixel sizes as the two length arguments.
      IwVector3d pntInSkPlane = skplane.TransformPoint(point);
      if (wasInferredX == true)
        {
        IwVector3d fakeCenterInSkplane = skplane.TransformPoint(fakeCenterX);
        Global.ActiveViewport.DrawDottedLine(fakeCenterInSkplane, pntInSkPlane, 5.0 * onePixel, 5.0 * onePixel, 1.0, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red));
        }
      if (wasInferredY == true)
        {
        IwVector3d fakeCenterInSkplane = skplane.TransformPoint(fakeCenterY);
        Global.ActiveViewport.DrawDottedLine(fakeCenterInSkplane, pntInSkPlane, 5.0 * onePixel, 5.0 * onePixel, 1.0, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red));
        }
      if (wasInferredZ == true)
        {
        IwVector3d fakeCenterInSkplane = skplane.TransformPoint(fakeCenterZ);
        Global.ActiveViewport.DrawDottedLine(fakeCenterInSkplane, pntInSkPlane, 5.0 * onePixel, 5.0 * onePixel, 1.0, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red));
        }

      return (wasInferredX | wasInferredY | wasInferredZ);

      }

    #endregion Convert Sketch to Polybrep

    #region Draw Functions

    public void Draw(int lMode)
      {
      }

    public override string ToString()
      {
      return Name;
      }

    #endregion Draw Functions

    #region Branch GUI

    public override void PrintWindowStatus()
      {
      }

    #endregion Branch GUI

    #region Evaluate Code

    public override void Evaluate()
      {
      // All the work happens only when the Geometry flag is invalid; otherwise only base.Evaluate
      // runs.
      if (IsValid(ValidationTypes.Geometry) == false)
        {
        IwSketchInterface interf = new IwSketchInterface(this.Sketch);

        // Update any references in the parameter
        SketchContainerCmd parent = ContainerCmd as SketchContainerCmd;
        // External references of the parent container are updated first. Then every sibling except
        // this object and ConstructionPlaneContainerCmd children is invalidated and updated at
        // once.
        parent?.UpdateExternalReferences();

        if (parent != null)
          {
          foreach (GraphNode cmd in parent.GetChildren())
            {
            if (cmd == this)
              {
              continue;
              }
            if (cmd is ConstructionPlaneContainerCmd)
              {
              continue;
              }
            cmd.Invalidate(ValidationTypes.Geometry);
                        cmd.UpdateCommandIfInvalid();
            }
          }
        // Without a construction plane, the method returns here, skipping the solver, the mesh
        // update, Validate and base.Evaluate.
        if (ConstructionPlaneOfSketch == null)
          {
          return;
          }

        // Need to update this sketch with the plane from construction plane!
        SketchExec.Sketch.SketchPlane = ConstructionPlaneOfSketch.NodePlacement;

        // The sketch plane is taken from the construction plane before solving, so the solve and
        // the curves use the plane's current placement.
        try
          {
          if (SketchExec.IsValid(ValidationTypes.Geometry) == false)
            {
            // A failed solve marks the sketch and returns without the mesh update or
            // base.Evaluate. Outside dynamic mode, ConstraintsConverge becomes false and
            // ConstraintsRedundant is set only for a Redundant result; in dynamic mode, any
            // failure sets ConstraintsRedundant.
            SolverResultFlag status = interf.LoadConstraintsAndSolve();
            if (status != SolverResultFlag.Ok)
              {
              if (InDynamicMode == false)
                {
                SketchExec.Sketch.ConstraintsConverge = false;
                if (status == SolverResultFlag.Redundant)
                  {
                  SketchExec.Sketch.ConstraintsRedundant = true;
                  }
                }
              else
                {
                SketchExec.Sketch.ConstraintsRedundant = true;
                }
              return;
              }

            if (InDynamicMode == false)
              {
              // Marking constrained entities receives the bounding-box diagonal length and is
              // skipped in dynamic mode.
              interf.FindAndMarkConstrainedEntities(LocalBoundingBox.DiagonalVector.Length());
              }

            SketchExec.Validate(ValidationTypes.Geometry);

            // The executive is expected to be valid right after Validate; IwAssert.Fails reports
            // it otherwise.
            if (SketchExec.IsValid(ValidationTypes.Geometry) == false)
              {
              IwAssert.Fails();
              }
            }
          }
        catch
          {
          // An exception from the solver is reported and swallowed, and the method continues with
          // the mesh update below.
          IwAssert.Message("Exception Thrown from Constraint Solver");
          }

        // MeshGraphics is invalidated before UpdateMeshes so the meshes are rebuilt from the
        // solved curves, and ConstraintsConverge is set true on this path.
        Invalidate(ValidationTypes.MeshGraphics);
        SketchExec.Sketch.ConstraintsConverge = true;
        SketchExec.Sketch.UpdateCurves();
        this.UpdateMeshes();

        // An empty local box, as for a sketch without geometry, is widened with
        // ExpandAbsolute(50.0).
        if (this.LocalBoundingBox.IsEmpty == true)
          {
          this.LocalBoundingBox.ExpandAbsolute(50.0);
          }

        if (InDynamicMode == false)
          {
          // Outside dynamic mode, downstream nodes are invalidated and the container's commands
          // below it turned on, unless the open context updates instantly while this very object
          // is being edited. Geometry is then marked valid.
          if ((Global.OpenContext.UpdatingModeForEditing != EditingUpdateMode.InstantUpdate) || (Global.CurrentEditingObject != this))
            {
            InvalidateForward(ValidationTypes.Geometry);
            (Parent as SketchContainerCmd).TurnOnBelowMeInCommandStack();
            }
          Validate(ValidationTypes.Geometry);
          }

        }
      base.Evaluate();
      }

    /// <summary>
    /// Empty means no edges, no constraints, no dimensions and fewer than two vertices, so a sketch
    /// holding just one vertex counts as empty.
    /// </summary>
    public bool SketchIsEmpty()
      {
      IwTArray<IwSketchEdge> edges = Sketch.GetEdges();
      IwTArray<IwSketchVertex> verts = Sketch.GetVertices();
      IwTArray<IwSketchConstraint> constrs = Sketch.GetConstraints();
      IwTArray<IwSketchDimension> dimensions = Sketch.GetDimensions();

      if ((edges.Size == 0) && (verts.Size < 2) && (constrs.Size == 0) && (dimensions.Size == 0))
        {
        return true;
        }
      else
        {
        return false;
        }
      }

    #endregion Evaluate Code

    #region UpdateGraphicCache and UpdateMeshes

    public override void UpdateGraphicCache()
      {
      // Invisible nodes keep their stale cache; nothing is rebuilt until they are shown.
      if (IsNodeVisible == false)
        {
        return;
        }

      // Check if that mesh indcies exists in we need to update graphics cache
      if ((GraphicCache == null) || (GetMeshCollection(MeshTypes.SketchCurvesAndPointsMesh) == null))
        {        
        // An absent cache or curves-and-points mesh invalidates every graphics flag, so every mesh
        // counts as out of date.
        Invalidate(ValidationTypes.AllGraphics);
        }

      if (IsValid(ValidationTypes.MeshGraphics) == true)
        {
        // With meshes valid, the glyphs are rebuilt when zoom changed the pixel size by more than
        // a factor of 1.6: from 0.01, a new size of 0.017 triggers it and 0.015 does not.
        // Invalidating WireGraphics sends UpdateMeshes down its branch that rebuilds only the
        // dimension and constraint mesh.
        IwVector3d oneCorner = this.WorldSpaceBoundingBox.Evaluate(0.5, 0.5, 0.5);
        double onePxSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(oneCorner);
        if (onePxSize > 1.6 * oldOnePixelSize || onePxSize < oldOnePixelSize / 1.6)
          {
          oldOnePixelSize = onePxSize;
          this.Invalidate(ValidationTypes.WireGraphics);
          this.UpdateMeshes();
          }
        }

      // Set Render flags (lines, surfaces...)
      base.UpdateGraphicCache();
      }

    public override void UpdateMeshes()
      {
      // Each block rebuilds the meshes of one invalid flag and marks it valid. A full MeshGraphics
      // rebuild covers curves, points, faces, dimensions and constraints. A WireGraphics-only
      // rebuild redoes just the dimension and constraint mesh, whose glyph and text sizes come
      // from the current pixel size.
      if (IsValid(ValidationTypes.MeshGraphics) == false)
        {
        // Load all meshes
        this.CreateMesh(MeshTypes.SketchCurvesAndPointsMesh, Sketch);
        this.CreateMesh(MeshTypes.SketchDimensionsAndConstraintsMesh, Sketch);

        IwExtent3d box = new IwExtent3d();
        Sketch.CalculateBoundingBox(ref box);
        // The local box is refreshed from the sketch and stored on the executive.
        AbsExecutive.LocalBoundingBox = box;

        // Must do this afterwards so that the distance to camera is known
        IwVector3d oneCorner = this.WorldSpaceBoundingBox.Evaluate(0.5, 0.5, 0.5);
        oldOnePixelSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(oneCorner);

        this.Validate(ValidationTypes.MeshGraphics);
        }
      else if (IsValid(ValidationTypes.WireGraphics) == false)
        {
        this.CreateMesh(MeshTypes.SketchDimensionsAndConstraintsMesh, Sketch);
        this.Validate(ValidationTypes.WireGraphics);
        }

      if (IsValid(ValidationTypes.CrossSection) == false)
        {
        // The section mesh is deleted and rebuilt whenever the CrossSection flag is invalid.
        this.DeleteMesh(MeshTypes.SketchSectionMesh);
        this.CreateMesh(MeshTypes.SketchSectionMesh, Sketch);
        this.Validate(ValidationTypes.CrossSection);
        }

      if (IsValid(ValidationTypes.MeshGraphics) == false)
        {
        if((SurfaceInfoDisplay == SurfaceDisplayType.CurveCurvature) || SurfaceInfoDisplay == SurfaceDisplayType.CurveCurvature || SurfaceInfoDisplay == SurfaceDisplayType.CurveCurvature)
          {
          this.CreateMesh(MeshTypes.SketchCurvatureMesh, Sketch);
          this.Validate(ValidationTypes.MeshGraphics);
          }
        if ((SurfaceInfoDisplay == SurfaceDisplayType.None) || (SurfaceInfoDisplay == SurfaceDisplayType.NormalsAtSurfaceKnots))
          {
          this.DeleteMesh(MeshTypes.SketchCurvatureMesh);
          this.Validate(ValidationTypes.MeshGraphics);
          }
        }

      if (IsValid(ValidationTypes.NormalsGraphics) == false)
        {
        // The normals mesh is built when the display type is NormalsAtSurfaceKnots or normals are
        // switched on. It is deleted, and the flag validated, when the type is None and normals
        // are off.
        if ((m_SurfaceDisplayType == SurfaceDisplayType.NormalsAtSurfaceKnots) || m_displayNormals == true)
          {
          this.CreateMesh(MeshTypes.NormalsOfBrepMesh, Sketch);
          }
        else if ((m_SurfaceDisplayType == SurfaceDisplayType.None) || (m_SurfaceDisplayType == SurfaceDisplayType.NormalsAtSurfaceKnots))
          {
          this.DeleteMesh(MeshTypes.NormalsOfBrepMesh);
          this.Validate(ValidationTypes.NormalsGraphics);
          }
        }

      if (IsValid(ValidationTypes.SketchControlPointGraphics) == false)
        {
        // Control-polygon and knot meshes are recreated when their flags are invalid. CreateMesh
        // leaves the point mesh null when ShowControlPoints or ShowKnots is off.
        this.CreateMesh(MeshTypes.ControlPolygonMesh, Sketch);
        this.Validate(ValidationTypes.SketchControlPointGraphics);
        }

      if (IsValid(ValidationTypes.SketchKnotGraphics) == false)
        {
        this.CreateMesh(MeshTypes.SketchKnotMesh, Sketch);
        this.Validate(ValidationTypes.SketchKnotGraphics);
        }

      if (IsValid(ValidationTypes.GraphicAttributes) == false)
        {
        // Selection and hover colors are reapplied to all meshes once GraphicAttributes is
        // invalid.
        this.SetAllMeshesAttributes(true);
        this.Validate(ValidationTypes.GraphicAttributes);
        }
      }

    #endregion UpdateGraphicCache and UpdateMeshes

    public static IwParameterStatus SolveAllParametersAndUpdateDimensions()
      {
      IwTArray<string> tmpVars = new IwTArray<string>();
      IwEquationTable sketchTable = null;
      try
        { 
        // Need to solve the sketch table first so that we get the values for x, y, z to reference from the part later.
        // I am not sure you can have X, Y , Z references in anything other than sketches.
        VPGASketchObject sketchObj = GlobalCore.UICallback.GetEditingObject() as VPGASketchObject;
        // Works on the sketch being edited. With no sketch object in edit mode, it returns Success
        // without touching any table.
        if (sketchObj == null)
          {
          return IwParameterStatus.Success;
          }
        sketchTable = sketchObj.Sketch.EquationTable;

        IwEquationTable partTable = null;
        if (Global.OpenContext != null)
          {
          partTable = Global.OpenContext.PartParameterTable;
          }

        // 1.) make sure all table entries exist in sketch tableand copy value 
        // 2.) Add tmp parameters into sketch table for sketch reference constratings		
        // 3.) Solve sketch equation table -sketch will set value to solution in model space
        // 4.) Get the dimemsion UI values from the table
        // 5.) Remove tmp variables from sketch table
        IwTArray<IwSketchDimension> dimensions = sketchObj.Sketch.GetDimensions();
        // Every dimension not yet in the sketch table is added with its value and equation, and
        // its name is recorded in tmpVars. The finally block removes exactly these names, so they
        // don't stay in the table after the call.
        foreach (IwSketchDimension dim in dimensions)
          {
          if (sketchTable.DoesVairableExist(dim.IDName) == false)
            {
            // all current values of dimesions propagate back to equations when model loads
            IwParameterStatus ret = sketchTable.AddOrSetVariable(dim.IDName, dim.Value, dim.Equation, null /* dont need to copy comment*/);
            // A failed add returns at once; the finally block still removes the names added before
            // the failure.
            if (ret != IwParameterStatus.Success)
              {
              return ret;
              }
            tmpVars.Add(dim.IDName);
            }
          }

        // Sketch Refernce Copy -Truely Part Part Editing
        IwParameterStatus ret2 = sketchTable.SetupReferenceConstraints();
        // Reference constraints are set up after the temporary names exist. A failure returns its
        // status, again with cleanup in finally.
        if (ret2 != IwParameterStatus.Success)
          {
          return ret2;
          }

        // Iterate over sketch equation list to find Referced Sketch Parameters (X,Y,Z)  
        sketchTable.SolveParameters(partTable);

        // Each dimension takes its value back from the solved equation of the same name, so a
        // dimension driven by an equation shows the solved number.
        foreach (IwSketchDimension dim in dimensions)
          {
          EquationParameter sketchEq = sketchTable.Equations[dim.IDName];
          dim.Value = sketchEq.DoubleValue;
          }
        }
      finally
        { 
        // When the method returns before any name was added, tmpVars is empty and the loop touches
        // no table, including a null sketchTable.
        foreach (string varname in tmpVars)
          {
          sketchTable.RemoveVariable(varname);
          }
        }

      return IwParameterStatus.Success;

      }

    #region Dynamic dragging and create/edit

    public override void EndDynamicMode()
      {
      // Does nothing outside dynamic mode. Otherwise the editing object, if any, is invalidated
      // with EndDynamicModeValidation before the flag is cleared and views repainted.
      if (InDynamicMode == false)
        {
        return;
        }
      if (Global.CurrentEditingObject != null)
        Global.CurrentEditingObject.Invalidate(EndDynamicModeValidation);
      InDynamicMode = false;
      Global.RepaintAllViews();
      }

    /// <summary>
    /// Set by BeginModelEdit and BeginCreationEdit and cleared by EndEditing, which reads it to
    /// delete the object when the first edit after creation is cancelled.
    /// </summary>
    [NonSerialized]
    bool isInitialCreationEdit = false;

    public void BeginCreationEdit()
      {
      // The flag is set before Edit so BeginModelEdit receives true as its initial argument.
      isInitialCreationEdit = true;
      Edit();
      }

    public override void EndEditing(bool cancelAndRemoveEdits, out bool deleteObject)
      {
      // Ends an edit session. Cancelling the first edit after creation asks the caller to delete
      // the object, any other cancel restores the saved state, and a kept edit drops it. The
      // temporary part rollback is removed, the part below is updated only when geometry changed,
      // and every command mode but the bottom one is popped.
      deleteObject = false;

      if ((cancelAndRemoveEdits == true) && (isInitialCreationEdit == true))
        {
        deleteObject = true;
        }

      // restore state before edit if needed
      if ((cancelAndRemoveEdits == true) && (deleteObject == false))
        {
        RestoreStateBeforeEdit();
        }
      else
        {
        RemoveStateBeforeEdit();
        }

      // Rolls back the PART to before the sketch for editing
      SketchContainerCmd cmdContainer = Parent as SketchContainerCmd;
      // The owning part is needed to remove the temporary rollback that BeginModelEdit set up.
      PartHistoryContainer part = cmdContainer.OwningPart;

      // NOTE: This is important!  If the sketch being edited is in a part then the following code will get executed
      // and if allowed to happen the sketch being edited will be rolled back to the previous sketch (because thats how we stop editing it.  
      // its actually wrong, but doenst matter too much!)
      // We dont want to roll back the part in that case since the edit will happen on a sketch 
      // that is part of a part that is doing a roll back.  The code outside the main section checks the editRolledBack bool will will abort the edit.
      // What we need to do is add a command to the part that removes the temorary roll back so that we can snap back to where we were.
      // Doing this rollback will cut off the previous part from the command stack.

      SketchExecutive sketchEditor = this.SketchExec;
      if (sketchEditor != null)
        {
        IwSketch sketch = sketchEditor.Sketch;
        IwTArray<IwSketchVertex> vts = sketch.GetVertices();
        IwTArray<IwSketchEdge> edges = sketch.GetEdges();

        // A section poly with at least one edge counts as content, just as sketch edges do.
        IwPolyBrep polyBrep = sketch.SectionPoly;
        bool hasSection = false;
        if (polyBrep != null)
          {
          if (polyBrep.GetPolyEdges().Size > 0)
            hasSection = true;
          }
        // A kept sketch with one vertex, no edges and no section edges triggers a question. Yes
        // deletes the object; no returns at once, leaving the rollback, command modes and the
        // creation flag as they are.
        if ((deleteObject == false) && (vts.Size == 1) && (edges.Size == 0) && (hasSection == false))
          {
          if (GlobalCore.UICallback.DisplayQuestionMessage("Sketch Object is Empty.  Are you Sure?", "Yes") == true)
            {
            deleteObject = true;
            GlobalCore.UICallback.DisplayMessage("Warning", "Exiting edit mode when there are no points in the Sketch. Deleting the Sketch Object.");
            }
          else
            {
            return;
            }
          }

        // Removes the temporary rollback that BeginModelEdit set for this container.
        part.TemporaryRollBackRemove(cmdContainer);

        // BeginModelEdit reset GeometryModifiedDuringEdit to false, so it is true only when the
        // geometry changed during this session.
        bool draggedAlongASketchLine = AbsExecutive.GeometryModifiedDuringEdit;

        // UpdateFaceAndItsBelow should have been turned off when the sketch was selected
        //  this way the regeneration of the part happens defered to when the command is over and manula update is 
        // pushed
        if (deleteObject == false)
          {
          // Making this check, that the geometry was modified during the sketch edit
          // is nice for not regenerating the part if the user just enters and leaves sketch edit mode.
          if ((cmdContainer != null) && (draggedAlongASketchLine))
            {
            cmdContainer.UpdateBelowMeInCommandStack();
            }
          }
        }

      // Reset the sketch to be the sketch object types (might be overkill)
      while (Global.CommandModeController.CommandStackCount > 1)
        {
        // this should pop all the command modes off the stac until all thats left are
        // the powersurfacing sttudio core systems
        Global.CommandModeController.PopCommandMode(true, true);
        }

      // Got to the next edit after initial creation
      isInitialCreationEdit = false;

      if (deleteObject == true)
        {
        Global.OpenContext.ObjectExec.ClearSelection();
        }
      GlobalCore.UICallback.RefreshObjectViewer();
      }


    public override void Edit(EditOptionsFlags options = EditOptionsFlags.None)
      {
      // SkipCommandModeEdit makes the edit temporary, which skips the part rollback in
      // BeginModelEdit.
      BeginModelEdit(isInitialCreationEdit, options == EditOptionsFlags.SkipCommandModeEdit);

      VPGACommandModeDistributor sketchcmdMode = new VPGACommandModeDistributor(this);

      // The command mode distributor is pushed on the controller stack; EndEditing pops everything
      // above the bottom mode.
      Global.CommandModeController.PushCommandMode(sketchcmdMode);

      // select this object in thbe renderwindow and object
      GlobalCore.UICallback.SetPropertyGridObject(this);
      // This object becomes both the property-grid object and the editing object; SelectionOff
      // clears both.
      GlobalCore.UICallback.SetEditingObject(this);

      // IsInTemporaryEditMode is set again here, with the same rule BeginModelEdit used.
      if (options == EditOptionsFlags.SkipCommandModeEdit)
        {
        AbsExecutive.IsInTemporaryEditMode = true;
        }
      else
        {
        AbsExecutive.IsInTemporaryEditMode = false;
        }

      //temporarily make the sketch more transparent to make working on it in the model:
      this.UseTransparency = true;
      // During the edit, the sketch is drawn at transparency 15 instead of its default of 80.
      this.Transparency = 15.0;
      }

    public void BeginModelEdit(bool initial, bool temporary)
      {
      // The mutation records the edit in the diagnostic session. It is completed only when the
      // recorder returned one, and the using block disposes it either way.
      using(Diagnostics.DiagnosticSessionRecorder.Mutation mutation = Diagnostics.DiagnosticSessionRecorder.SketchEdit(this, initial, temporary))
      {
      // Remember state before edit
      SaveStateBeforeEdit();

      // The state saved above is what EndEditing restores on cancel or drops otherwise.
      isInitialCreationEdit = initial;
      // Non-temporary edits roll the owning part back to this sketch's container. The cast throws
      // when Parent is not a SketchContainerCmd.
      if (temporary == false)
        {
        SketchContainerCmd cmdContainer = (SketchContainerCmd)Parent;
        cmdContainer.OwningPart.TemporaryRollBackTo(cmdContainer);
        }

      // The modified flag is reset so EndEditing can tell whether anything changed during this
      // session.
      this.AbsExecutive.GeometryModifiedDuringEdit = false;
      AbsExecutive.IsInTemporaryEditMode = temporary;

      if(mutation == null)
        {
        return;
        }
      mutation.Complete();
      }
      }
    #endregion Dynamic dragging and create/edit

    #region PSS core override code

    /// <summary>
    /// Gets the Sketch we are linked to
    /// </summary>
    public IwSketch Sketch
      {
      // Reads and writes through SketchExec, so it fails with a null reference when AbsExecutive
      // is not a SketchExecutive.
      get
        {
        return SketchExec.Sketch;
        }
      set
        {
        SketchExec.Sketch = value;
        }
      }

    /// <summary>
    /// Tessellation settings. Each setter stores the value, notifies property listeners and
    /// invalidates MeshGraphics, so the new tolerances take effect on the next UpdateMeshes.
    /// </summary>
    [Category("Tessellation")]
    [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "Angle Tolerance", Min = 0, Max = 360)]
    [Description("Angle Tolerance - Range 0.0 to 360.0")]
    public double AngleToleranceDeg
      {
      get
        {
        return m_angleToleranceDeg;
        }
      set
        {
        m_angleToleranceDeg = value;
        NotifyPropertyChanged("AngleToleranceDeg");
        Invalidate(ValidationTypes.MeshGraphics);
        }
      }

    /// <summary>
    /// A percent of the local diagonal: 0.05 with a diagonal of 400 gives a chord height of 0.2.
    /// </summary>
    [Category("Tessellation")]
    [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "Chord Height", Min = 0, Max = 100)]
    [Description("Chord Height Tolerance - Range 0.0 to 100.0")]
    public double ChordHeightPercent
      {
      get
        {
        return m_chordHeightPercent;
        }
      set
        {
        m_chordHeightPercent = value;
        NotifyPropertyChanged("ChordHeightPercent");
        Invalidate(ValidationTypes.MeshGraphics);
        }
      }

    /// <summary>
    /// A percent of the local diagonal: 2 with a diagonal of 400 gives a max edge length of 8.
    /// </summary>
    [Category("Tessellation")]
    [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "Max Edge Length", Min = 0, Max = 100)]
    [Description("Maximum Edge Length Percentage - Range 0.0 to 100.0")]
    public double MaxEdgeLengthPercent
      {
      get
        {
        return m_maxEdgeLengthPercent;
        }
      set
        {
        m_maxEdgeLengthPercent = value;
        NotifyPropertyChanged("MaxEdgeLengthPercent");
        Invalidate(ValidationTypes.MeshGraphics);
        }
      }


    [Category("Curve Display")]
    [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "Display Type")]
    [Description("Type of Curve Display")]
    public SurfaceDisplayType SurfaceInfoDisplay
      {
      get
        {
        return m_SurfaceDisplayType;
        }
      set
        {
        // Every assignment invalidates mesh and normals graphics, even when the value is
        // unchanged. The two checks here cover leaving and entering None.
        if ((m_SurfaceDisplayType != SurfaceDisplayType.None) && (value == SurfaceDisplayType.None))
          {
          Invalidate(ValidationTypes.MeshGraphics);
          }
        if ((m_SurfaceDisplayType == SurfaceDisplayType.None) && (value != SurfaceDisplayType.None))
          {
          Invalidate(ValidationTypes.MeshGraphics);
          }

        m_SurfaceDisplayType = value;
        NotifyPropertyChanged("SurfaceDisplayType");
        Invalidate(ValidationTypes.MeshGraphics);
        Invalidate(ValidationTypes.NormalsGraphics);
        // Normals already shown stay on for NormalsAtSurfaceKnots and CurveCurvature; normals not
        // shown turn on only for NormalsAtSurfaceKnots. For example, switching to CurveCurvature
        // keeps them on if they were on and leaves them off otherwise.
        if (m_displayNormals == true)
          {
          m_displayNormals = (m_SurfaceDisplayType == SurfaceDisplayType.NormalsAtSurfaceKnots) || (m_SurfaceDisplayType == SurfaceDisplayType.CurveCurvature);
          }
        else
          {
          m_displayNormals = (m_SurfaceDisplayType == SurfaceDisplayType.NormalsAtSurfaceKnots);
          }
        }
      }

    #region PreDisplayChanges

    public override void SelectionOff()
      {
      // The property grid is emptied before the base deselects, and the editing object is cleared
      // after the repaint.
      GlobalCore.UICallback.SetPropertyGridObject(null);
      base.SelectionOff();

      Global.RepaintAllViews();

      GlobalCore.UICallback.SetEditingObject(null);
      }

    public override string GetObjectStatusString()
      {
      // For a sketch named Profile, the text reads Sketch: "Profile" with the executive's status
      // appended, or Sketch: Profile without an executive.
      if (AbsExecutive != null)
        {
        return "Sketch: \"" + Name + "\" with " + AbsExecutive.GetStatusString();
        }
      else
        {
        return "Sketch: " + Name;
        }
      }

    #endregion

    public override void InitializeGraphRecursive()
      {
      // After the base setup, a MeshModified handler maps executive change flags to invalidations.
      // GraphicalChangeOnly invalidates MeshGraphics, all bits of GeomOperationTypes.All
      // invalidate every graphic, and Geometry invalidates Geometry so Evaluate solves again. Each
      // test needs all bits of its flag, and several can fire for one change.
      base.InitializeGraphRecursive();
      if (AbsExecutive != null)
        {
        AbsExecutive.MeshModified += (GeomOperationTypes opType) =>
          {
          if ((opType & GeomOperationTypes.GraphicalChangeOnly) == GeomOperationTypes.GraphicalChangeOnly)
            {
            Invalidate(ValidationTypes.MeshGraphics);
            }
          if ((opType & GeomOperationTypes.All) == GeomOperationTypes.All)
            {
            Invalidate(ValidationTypes.AllGraphics);
            }
          if ((opType & GeomOperationTypes.Geometry) == GeomOperationTypes.Geometry)
            {
            Invalidate(ValidationTypes.Geometry);
            }
          };

        Global.RepaintAllViews();
        }
      }

    #endregion PSS core override code

    #region sketch mode editing stuff

    [DialogDefaultable]
    public bool HorVertAutoConstrain
      { 
      get
        { 
        // HorVertAutoConstrain and the three auto-dimension flags below are stored on the
        // executive, not on this object.
        return SketchExec.HorVertAutoConstrain;
        }
      set
        {
        SketchExec.HorVertAutoConstrain = value;
        }
      }

    public bool LengthAutoDimension
      {
      get
        {
        return SketchExec.LengthAutoDimension;
        }
      set
        {
        SketchExec.LengthAutoDimension = value;
        }
      }

    public bool CircleAutoDimension
      {
      get
        {
        return SketchExec.CircleAutoDimension;
        }
      set
        {
        SketchExec.CircleAutoDimension = value;
        }
      }

    public bool ArcAutoDimension
      {
      get
        {
        return SketchExec.ArcAutoDimension;
        }
      set
        {
        SketchExec.ArcAutoDimension = value;
        }
      }

    /// <summary>
    /// Snapping settings live in a keyed value store under their property names; the Param
    /// attributes give their titles, defaults and ranges.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Param(Title = "Snap Tolerance Pixels", Default = 15, Min = 0, Max = 100, Inc = 5)]
    [DialogDefaultable]
    public double SnappingTolerance
      {
      // A value in pixels. OnVertexSnapping and OnEdgeSnapping multiply it by the pixel size at
      // the point, so 15 pixels at 0.01 per pixel snap within 0.15.
      get
        {
        return GetValue<double>("SnappingTolerance");
        }
      set
        {
        SetValue("SnappingTolerance", value);
        }
      }

    [Teltazo.SolidsSharp.Core.Param(Title = "Axis Snapping", Default = true)]
    [DialogDefaultable]
    public bool AxisSnapping
      {
      get
        {
        return GetValue<bool>("AxisSnapping");
        }
      set
        {
        SetValue("AxisSnapping", value);
        }
      }

    [Teltazo.SolidsSharp.Core.AngleParam(AngleUnits.Degrees, Title = "Snap Angle", Default = 30.0, Min = 1.0, Max = 360.0, Inc = 5,
    ToolTip = "Set the snapping angle for line creation.")]
    [DialogDefaultable]
    public Teltazo.SolidsSharp.Core.Angle SnappingAngleDeg
      {
      get
        {
        return GetValue<Angle>("SnappingAngleDeg");
        }
      set
        {
        SetValue("SnappingAngleDeg", value);
        }
      }

    [Teltazo.SolidsSharp.Core.Param(Title = "Angle Snapping", Default = false)]
    [DialogDefaultable]
    public bool AngleSnapping
      {
      get
        {
        return GetValue<bool>("AngleSnapping");
        }
      set
        {
        SetValue("AngleSnapping", value);
        }
      }

    [Teltazo.SolidsSharp.Core.Param(Title = "Grid Snapping", Default = false)]
    [DialogDefaultable]
    public bool GridSnapping
      {
      get
        {
        return GetValue<bool>("GridSnapping");
        }
      set
        {
        SetValue("GridSnapping", value);
        }
      }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Feet, Title = "TextHeight", Default = 1.0, Min = 0.00001, Max = 100000,
    Inc = 1)]
    [DialogDefaultable]
    public Distance GridSize
      {
      get
        {
        return GetValue<Distance>("GridSize");
        }
      set
        {
        SetValue("GridSize", value);
        }
      }

    [Teltazo.SolidsSharp.Core.Param(Title = "Vertex Alignment", Default = true)]
    [DialogDefaultable]
    public bool ViewportVertexAlignmentSnapping
      {
      get
        {
        return GetValue<bool>("ViewportVertexAlignmentSnapping");
        }
      set
        {
        SetValue("ViewportVertexAlignmentSnapping", value);
        }
      }

    /// <summary>
    /// Also in pixels; VertexAlignmentSnap multiplies it by the pixel size to get the alignment
    /// tolerance.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Param(Title = "Inference Tolerance", Default = 15, Min = 1, Max = 50, Inc = 5)]
    [DialogDefaultable]
    public double InferenceTolerance
      {
      get
        {
        return GetValue<double>("InferenceTolerance");
        }
      set
        {
        SetValue("InferenceTolerance", value);
        }
      }

    /// <summary>
    /// Read by PickAndHilightSketchPlanePoint after the snap; SaveAndSetSnapsToFalse turns it off
    /// together with the other five.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Param(Title = "Vertex Snapping", Default = true)]
    [DialogDefaultable]
    public bool VertexSnapping
      {
      get
        {
        return GetValue<bool>("VertexSnapping");
        }
      set
        {
        SetValue("VertexSnapping", value);
        }
      }

    [Teltazo.SolidsSharp.Core.Param(Title = "Edge Snapping", Default = true)]
    [DialogDefaultable]
    public bool EdgeSnapping
      {
      get
        {
        return GetValue<bool>("EdgeSnapping");
        }
      set
        {
        SetValue("EdgeSnapping", value);
        }
      }

    [Teltazo.SolidsSharp.Core.Param(Title = "Face Snapping", Default = false)]
    [DialogDefaultable]
    public bool FaceSnapping
      {
      get
        {
        return GetValue<bool>("FaceSnapping");
        }
      set
        {
        SetValue("FaceSnapping", value);
        }
      }

    [Teltazo.SolidsSharp.Core.Param(Title = "Projected Snapping", Default = false)]
    [DialogDefaultable]
    public bool ProjectedSnapping
      {
      get
        {
        return GetValue<bool>("ProjectedSnapping");
        }
      set
        {
        SetValue("ProjectedSnapping", value);
        }
      }

    public override bool ZBufferEnabled
      {
      get
        {
        return base.ZBufferEnabled;
        }
      set
        {
        base.ZBufferEnabled = value;
        }
      }

    private bool DrawSketchAsOverlay
      {
      get
        {
        // True when the z-buffer is off, or when it is on but this object is the container's edit
        // object. The mesh builders and attribute passes copy it into DisableZBuffer.
        if (ZBufferEnabled == true)
          {
          if (Global.OpenContext?.GraphicObjContainer?.EditObject == this)
            {
            return true;
            }
          return false;
          }
        return true;
        }
      }

    [DialogDefaultable]
    public bool SuppressTrimming
      {
      // These setters forward to the sketch only on a real change, then invalidate all graphics
      // and repaint.
      get
        {
        return Sketch.SuppressTrimming;
        }
      set
        {
        if (Sketch.SuppressTrimming != value)
          {
          Sketch.SuppressTrimming = value;
          Invalidate(ValidationTypes.AllGraphics);
          Global.RepaintAllViews();
          }
        }
      }

    [DialogDefaultable]
    public bool SuppressFillets
      {
      get
        {
        return Sketch.SuppressFillets;
        }
      set
        {
        if (Sketch.SuppressFillets != value)
          {
          Sketch.SuppressFillets = value;
          Invalidate(ValidationTypes.AllGraphics);
          Global.RepaintAllViews();
          }
        }
      }

    [DialogDefaultable]
    public bool SuppressSectionEdges
      {
      // Section edge and vertex suppression only change visibility, which the attribute passes
      // apply from these flags, so invalidating GraphicAttributes is enough.
      get
        {
        return Sketch.SuppressSectionEdges;
        }
      set
        {
        if (Sketch.SuppressSectionEdges != value)
          {
          Sketch.SuppressSectionEdges = value;
          Invalidate(ValidationTypes.GraphicAttributes);
          Global.RepaintAllViews();
          }
        }
      }

    [DialogDefaultable]
    public bool SuppressSectionVertices
      {
      get
        {
        return Sketch.SuppressSectionVertices;
        }
      set
        {
        if (Sketch.SuppressSectionVertices != value)
          {
          Sketch.SuppressSectionVertices = value;
          Invalidate(ValidationTypes.GraphicAttributes);
          Global.RepaintAllViews();
          }
        }
      }

    [DialogDefaultable]
    public bool SuppressMirrors
      {
      get
        {
        return Sketch.SuppressMirrors;
        }
      set
        {
        if (Sketch.SuppressMirrors != value)
          {
          Sketch.SuppressMirrors = value;
          Invalidate(ValidationTypes.AllGraphics);
          Global.RepaintAllViews();
          }
        }
      }

    [DialogDefaultable]
    public bool MultiFaceMode
      {
      get
        {
        return Sketch.MultiFaceMode;
        }
      set
        {
        if (Sketch.MultiFaceMode != value)
          {
          Sketch.MultiFaceMode = value;
          Invalidate(ValidationTypes.AllGraphics);
          Global.RepaintAllViews();
          }
        }
      }

    [DialogDefaultable]
    public bool Is3DSketch
      {
      get
        {
        return Sketch.Is3DSketch;
        }
      set
        {
        // On a real change, the gizmos of an active sub-object mode are rebuilt and re-snapped,
        // the constraints are solved again through a new IwSketchInterface, and all graphics are
        // invalidated.
        if (Sketch.Is3DSketch != value)
          {
          Sketch.Is3DSketch = value;
          //2025.10.20 whenever we change into or from 3D mode, we need to refresh the gizmos to allow or exclude rotate and translate along z/norm axes respectfully.
          if (this.CommandModeManager.CurrentCommandMode is VPGASketchSubObjectSelectionCmdMode currentMode)
            {       
            currentMode.DeleteGizmos();
            currentMode.CreateGizmos();
            currentMode.SnapGizmoPlacementToSelection(false,false);
            }

          IwSketchInterface interf = new IwSketchInterface(this.Sketch);
          interf.LoadConstraintsAndSolve();

          Invalidate(ValidationTypes.AllGraphics);
          Global.RepaintAllViews();
          }
        }
      }

    #region Save and Set Snaps

    #region save and restore code

    public void SaveAndSetSnapsToFalse()
      {
      // Captures the six snap toggles before switching them off. A second call before RestoreSnaps
      // overwrites the captured values with false.
      SaveAxisSnapping = AxisSnapping;
      SaveAngleSnapping = AngleSnapping;
      SaveGridSnapping = GridSnapping;
      SaveViewportVertexAlignmentSnapping = ViewportVertexAlignmentSnapping;
      SaveVertexSnapping = VertexSnapping;
      SaveEdgeSnapping = EdgeSnapping;

      AxisSnapping = false;
      AngleSnapping = false;
      GridSnapping = false;
      ViewportVertexAlignmentSnapping = false;
      VertexSnapping = false;
      EdgeSnapping = false;
      }

    public void RestoreSnaps()
      {
      // Writes back the values from the last SaveAndSetSnapsToFalse; without one, all six become
      // false.
      AxisSnapping = SaveAxisSnapping;
      AngleSnapping = SaveAngleSnapping;
      GridSnapping = SaveGridSnapping;
      ViewportVertexAlignmentSnapping = SaveViewportVertexAlignmentSnapping;
      VertexSnapping = SaveVertexSnapping;
      EdgeSnapping = SaveEdgeSnapping;
      }

    #endregion save and restore code

    #endregion Save and Set Snaps

    public SketchExecutive SketchExec
      {
      get
        {
        // Null when AbsExecutive is absent or of another type; Sketch and most members dereference
        // it without a check.
        return AbsExecutive as SketchExecutive;
        }
      }

    #endregion sketch mode editing stuff

    #region Mesh Attributes

    public HashSet<int> GetRelatedSubObjectIDsUnderCursor<TYPE2>() where TYPE2 : IwAObject
      {
      // Only related objects that implement IIdentifiable contribute an ID; a null result gives an
      // empty set.
      HashSet<TYPE2> relatedObjects = GetRelatedSubObjectsUnderCursor<TYPE2>();
      HashSet<int> ids = new HashSet<int>();
      if (relatedObjects != null)
        {
        foreach (TYPE2 relatedObject in relatedObjects)
          {
          IIdentifiable identifiable = relatedObject as IIdentifiable;
          if (identifiable != null)
            {
            ids.Add(identifiable.UniqueId);
            }
          }
        }
      return ids;
      }

    /// <summary>
    /// Returns the sub objects of the given type under the cursor.  If there are none, the edges or vertices
    /// referenced by the constraints and dimensions under the cursor are returned.
    /// </summary>
    public HashSet<TYPE2> GetRelatedSubObjectsUnderCursor<TYPE2>() where TYPE2 : IwAObject
      {
      // The direct hover set wins when it has entries. Otherwise, for IwSketchEdge and
      // IwSketchVertex only, the edges or vertices referenced by hovered constraints and
      // dimensions are returned, so hovering a constraint highlights what it refers to. For other
      // types, the result may be null or empty.
      HashSet<TYPE2> result = GetSubObjectsUnderCursor<TYPE2>();
      if ((result != null) && (result.Count > 0))
        {
        return result;
        }

      if (typeof(TYPE2) == typeof(IwSketchEdge))
        {
        HashSet<IwConstraintOrDimensionAbstract> conDims = GetSubObjectsUnderCursor<IwConstraintOrDimensionAbstract>();
        if (conDims != null)
          {
          foreach (IwConstraintOrDimensionAbstract conDim in conDims)
            {
            foreach (IwSketchEdge edge in conDim.GetEdges())
              {
              if (result == null)
                {
                result = new HashSet<TYPE2>();
                }
              // The cast through object lets the edge go into the generic set; it matches because
              // TYPE2 is IwSketchEdge in this branch.
              result.Add((object)edge as TYPE2);
              }
            }
          }
        }

      if (typeof(TYPE2) == typeof(IwSketchVertex))
        {
        HashSet<IwConstraintOrDimensionAbstract> conDims = GetSubObjectsUnderCursor<IwConstraintOrDimensionAbstract>();
        if (conDims != null)
          {
          foreach (IwConstraintOrDimensionAbstract conDim in conDims)
            {
            foreach (IwSketchVertex vertex in conDim.GetVertices())
              {
              if (result == null)
                {
                result = new HashSet<TYPE2>();
                }
              result.Add((object)vertex as TYPE2);
              }
            }
          }
        }

      return result;
      }

    public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
      {
      MeshCollection meshCollection = GetMeshCollection(meshType);
      if (meshCollection == null)
        {
        return;
        }

      // isSelected means the object is selected at object level and is not being edited; isEditing
      // means it is the container's edit object.
      TopologyType selectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;
      bool isSelected = false;
      bool isHovered = false;
      if (Global.OpenContext.ObjectExec.IsObjectSelected(this) && (this != Global.OpenContext.GraphicObjContainer.EditObject))
        {
        isSelected = true;
        }
      bool isEditing = false;
      if (this == Global.OpenContext.GraphicObjContainer.EditObject)
        {
        isEditing = true;
        }
      // Outside any edit, a non-Object filter clears both flags. Hovering the object's tree node,
      // or the object itself under the Object filter, sets isHovered.
      if (Global.OpenContext.GraphicObjContainer.EditObject == null)
        {
        if (selectionFilter != TopologyType.Object)
          {
          isHovered = false;
          isSelected = false;
          }
        if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) || ((Global.ObjectUnderMouse == this) && (selectionFilter == TopologyType.Object)))
          {
          isHovered = true;
          }
        }
      // A hit on this object with no sub-object also counts as hovering the whole object.
      if ((Global.ObjectUnderMouse == this) && (Global.HitUnderMouse.HasValue) && (Global.HitUnderMouse.Value.hitSubObject == null))
        {
        isHovered = true;
        }

      // Each mesh type gets its selected IDs from the matching typed selection, or none when the
      // current selection is of another type, and its hovered IDs from the sub-objects under the
      // cursor.
      if (meshType == MeshTypes.SketchPrimitivesMesh)
        {
        ScreenSpaceEdgeGCM primitiveMesh = meshCollection.ScreenMeshEdgeGCM;
        if (primitiveMesh != null)
          {
          SketchPrimitiveSelection primitiveSelection = AbsExecutive.CurrentSelection as SketchPrimitiveSelection;
          HashSet<int> selectedIds = null;
          if (primitiveSelection != null)
            {
            selectedIds = new HashSet<int>(primitiveSelection.GetSelectedIds());
            }
          HashSet<int> hoveredIds = this.GetSubObjectIdsUnderCursor<IwSketchPrimitive>();
          primitiveMesh.SetAttributes(Sketch, null, false, selectedIds, hoveredIds, isSelected, isHovered, isEditing);
          primitiveMesh.DisableZBuffer = DrawSketchAsOverlay;
          }
        }
      else if (meshType == MeshTypes.SketchSectionMesh)
        {
        // Section edge visibility follows SuppressSectionEdges on every attribute pass, which is
        // why that setter only invalidates GraphicAttributes.
        ScreenSpaceEdgeGCM frozenEdgeMesh = meshCollection.ScreenMeshEdgeGCM;
        frozenEdgeMesh.SetAttributes(Sketch, Sketch.SectionPoly, false, null, null, false, false, isEditing);
        frozenEdgeMesh.DisableZBuffer = DrawSketchAsOverlay;
        if (SuppressSectionEdges == true)
          {
          frozenEdgeMesh.Visible = false;
          }
        else
          {
          frozenEdgeMesh.Visible = true;
          }
        }
      else if (meshType == MeshTypes.SketchSectionMesh)
        {
        ScreenSpaceEdgeGCM sectionEdgeMesh = meshCollection.ScreenMeshEdgeGCM;
        SketchSectionEdgeSelection sectionEdgeSelection = AbsExecutive.CurrentSelection as SketchSectionEdgeSelection;
        HashSet<int> selectedIds = null;
        if (sectionEdgeSelection != null)
          {
          selectedIds = new HashSet<int>(sectionEdgeSelection.GetSelectedIds());
          }
        HashSet<int> hoveredIds = this.GetSubObjectIdsUnderCursor<IwPolyEdge>();
        sectionEdgeMesh.SetAttributes(Sketch, Sketch.SectionPoly, false, selectedIds, hoveredIds, isSelected, isHovered, isEditing);
        sectionEdgeMesh.DisableZBuffer = DrawSketchAsOverlay;
        if (SuppressSectionEdges == true)
          {
          sectionEdgeMesh.Visible = false;
          }
        else
          {
          sectionEdgeMesh.Visible = true;
          }
        }
      else if (meshType == MeshTypes.SketchCurvesAndPointsMesh)
        {
        ScreenSpaceEdgeGCM edgeMesh = meshCollection.ScreenMeshEdgeGCM;
        if ((meshCollection.AuxScreenMeshEdgeGCM == null) && (edgeMesh == null))
          {
          return;
          }
        if (edgeMesh != null)
          {
          SketchEdgeSelection edgeSelection = AbsExecutive.CurrentSelection as SketchEdgeSelection;
          HashSet<int> selectedIds = null;
          if (edgeSelection != null)
            {
            selectedIds = new HashSet<int>(edgeSelection.GetSelectedIds());
            }
          // Edge hover includes edges referenced by a hovered constraint or dimension.
          HashSet<int> hoveredIds = this.GetRelatedSubObjectIDsUnderCursor<IwSketchEdge>();
          edgeMesh.SetAttributes(Sketch, null, false, selectedIds, hoveredIds, isSelected, isHovered, isEditing);
          edgeMesh.DisableZBuffer = DrawSketchAsOverlay;
          }
        }
      else if (meshType == MeshTypes.SketchDimensionsAndConstraintsMesh)
        {
        // Dimension and constraint meshes each take their own typed selection; either may be
        // absent when CreateConstraintMeshesOfSketch skipped it in dynamic mode.
        ScreenSpaceEdgeGCM dimensionMesh = meshCollection.ScreenMeshEdgeGCM;
        ScreenSpaceEdgeGCM constraintMesh = meshCollection.AuxScreenMeshEdgeGCM;
        if ((constraintMesh == null) && (dimensionMesh == null))
          {
          return;
          }
        if (dimensionMesh != null)
          {
          SketchDimensionSelection dimensionSelection = AbsExecutive.CurrentSelection as SketchDimensionSelection;
          HashSet<int> selectedIds = null;
          if (dimensionSelection != null)
            {
            selectedIds = new HashSet<int>(dimensionSelection.GetSelectedIds());
            }
          HashSet<int> hoveredIds = this.GetRelatedSubObjectIDsUnderCursor<IwSketchDimension>();
          dimensionMesh.SetAttributes(Sketch, null, true, selectedIds, hoveredIds, isSelected, isHovered, isEditing);
          dimensionMesh.DisableZBuffer = DrawSketchAsOverlay;
          }
        if (constraintMesh != null)
          {
          SketchConstraintSelection constraintSelection = AbsExecutive.CurrentSelection as SketchConstraintSelection;
          HashSet<int> selectedIds = null;
          if (constraintSelection != null)
            {
            selectedIds = new HashSet<int>(constraintSelection.GetSelectedIds());
            }
          HashSet<int> hoveredIds = this.GetRelatedSubObjectIDsUnderCursor<IwSketchConstraint>();
          constraintMesh.SetAttributes(Sketch, null, false, selectedIds, hoveredIds, isSelected, isHovered, isEditing);
          constraintMesh.DisableZBuffer = DrawSketchAsOverlay;
          }
        }
      }

    public override void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
      {
      // Returns early when the collection or its point mesh is absent.
      MeshCollection meshCollection = GetMeshCollection(meshType);
      if (meshCollection == null)
        {
        return;
        }
      ScreenSpacePointGCM pointMesh = meshCollection.ScreenMeshPointGCM;
      if (pointMesh == null)
        {
        return;
        }

      TopologyType selectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;
      bool isSelected = false;
      bool isHovered = false;
      if (Global.OpenContext.ObjectExec.IsObjectSelected(this) && (this != Global.OpenContext.GraphicObjContainer.EditObject))
        {
        isSelected = true;
        }
      if (Global.OpenContext.GraphicObjContainer.EditObject == null)
        {
        if (selectionFilter != TopologyType.Object)
          {
          isHovered = false;
          isSelected = false;
          }
        if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) || ((Global.ObjectUnderMouse == this) && (selectionFilter == TopologyType.Object)))
          {
          isHovered = true;
          }
        }
      if ((Global.ObjectUnderMouse == this) && (Global.HitUnderMouse.HasValue) && (Global.HitUnderMouse.Value.hitSubObject == null))
        {
        isHovered = true;
        }

      // Vertex hover includes the vertices referenced by hovered constraints and dimensions;
      // selected IDs come only from a SketchVertexSelection.
      HashSet<int> hoveredIds = this.GetRelatedSubObjectIDsUnderCursor<IwSketchVertex>();
      AbstractTopologySelection currentSelection = AbsExecutive.CurrentSelection as AbstractSketchSelection;
      HashSet<int> selectedIds = null;
      if (currentSelection is SketchVertexSelection)
        {
        selectedIds = new HashSet<int>(currentSelection.GetSelectedIds());
        }
      bool isEditing = (Global.OpenContext.GraphicObjContainer.EditObject == this);

      if (meshType == MeshTypes.SketchSectionMesh)
        {
        // The section mesh uses poly-vertex hover and section-vertex selection instead, and its
        // visibility follows SuppressSectionVertices.
        hoveredIds = this.GetSubObjectIdsUnderCursor<IwPolyVertex>();
        SketchSectionVertexSelection sectionVertexSelection = AbsExecutive.CurrentSelection as SketchSectionVertexSelection;
        HashSet<int> sectionSelectedIds = null;
        if (sectionVertexSelection != null)
          {
          sectionSelectedIds = new HashSet<int>(sectionVertexSelection.GetSelectedIds());
          }
        pointMesh.SetAttributes(this, Sketch, Sketch.SectionPoly, sectionSelectedIds, hoveredIds, isSelected, isHovered, isEditing);
        pointMesh.DisableZBuffer = DrawSketchAsOverlay;
        if (SuppressSectionVertices == true)
          {
          pointMesh.Visible = false;
          }
        else
          {
          pointMesh.Visible = true;
          }
        return;
        }

      if (meshType == MeshTypes.SketchSectionMesh)
        {
        pointMesh.SetAttributes(this, Sketch, Sketch.SectionPoly, null, null, false, false, isEditing);
        pointMesh.DisableZBuffer = DrawSketchAsOverlay;
        if (SuppressSectionVertices == true)
          {
          pointMesh.Visible = false;
          }
        else
          {
          pointMesh.Visible = true;
          }
        return;
        }

      // Every other collection receives the sketch-vertex IDs gathered above.
      pointMesh.SetAttributes(this, Sketch, null, selectedIds, hoveredIds, isSelected, isHovered, isEditing);
      pointMesh.DisableZBuffer = DrawSketchAsOverlay;
      }

    public virtual void SetShadedMeshAttributes(MeshTypes meshType)
      {
      MeshCollection meshCollection = GetMeshCollection(meshType);
      if (meshCollection == null)
        {
        return;
        }
      if (meshCollection.ShadedMeshGCM == null)
        {
        return;
        }

      TopologyType selectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;
      bool isSelected = false;
      bool isHovered = false;
      AbstractTopologySelection currentSelection = AbsExecutive.CurrentSelection;
      SketchFaceSelection faceSelection = currentSelection as SketchFaceSelection;
      if (Global.OpenContext.ObjectExec.IsObjectSelected(this) && (this != Global.OpenContext.GraphicObjContainer.EditObject))
        {
        isSelected = true;
        }
      bool isEditing = false;
      if (this == Global.OpenContext.GraphicObjContainer.EditObject)
        {
        isEditing = true;
        }

      // Face hover is passed on only while editing or when the selection filter is not Object.
      HashSet<IwSketchFace> hoveredFaces = this.GetSubObjectsUnderCursor<IwSketchFace>();
      IwTArray<int> hoveredIds = null;
      if (hoveredFaces != null)
        {
        if ((isEditing == true) || (selectionFilter != TopologyType.Object))
          {
          hoveredIds = new IwTArray<int>();
          foreach (IwSketchFace face in hoveredFaces)
            {
            if (face != null)
              {
              hoveredIds.Add(face.UniqueId);
              }
            }
          }
        }

      // Outside editing, a non-empty sketch selection under a non-Object filter clears both flags.
      // With no such selection, the object counts as hovered when it or an ancestor is under the
      // mouse and no face is hovered.
      if (Global.OpenContext.GraphicObjContainer.EditObject == null)
        {
        if ((SketchExec.CurrentSelection != null) && (SketchExec.CurrentSelection.GetSelectionCount() != 0))
          {
          if (selectionFilter != TopologyType.Object)
            {
            isHovered = false;
            isSelected = false;
            }
          }
        else if (Global.IsObjectOrAncestorUnderMouse(this))
          {
          if ((hoveredIds == null) || (hoveredIds.Size == 0))
            {
            isHovered = true;
            }
          }
        }
      if ((Global.ObjectUnderMouse == this) && (Global.HitUnderMouse.HasValue) && (Global.HitUnderMouse.Value.hitSubObject == null))
        {
        isHovered = true;
        }

      // faceSelection is null when the current selection is not a face selection.
      meshCollection.ShadedMeshGCM.SetAttributes(this, null, null, faceSelection, isSelected, hoveredIds, isHovered, false, false, null, null);
      }

    public override void GetHoverHighlightHoverAndHilight(out IwColor hover, out IwColor hilight, out IwColor hoverHilight,
      out double hoverEdgeScale, out double hoverVertexScale, out double hilightEdgeScale, out double hilightVertexScale,
      out double hoverHilightEdgeScale, out double hoverHilightVertexScale)
      {
      // The hover color is the platform hover color scaled by 0.85. While this object is being
      // edited, highlight sizes are 2.0 and hover sizes 2.5; otherwise all are 1.0.
      hover = Global.PlatformSettings.HoverColor;
      hover = hover * 0.85;
      hilight = Global.PlatformSettings.SubObjHighlightColor;
      hoverHilight = Global.PlatformSettings.HoverHighlightColor;
      if (GlobalCore.UICallback.GetEditingObject() == this)
        {
        hilightVertexScale = 2.0;
        hoverVertexScale = 2.5;
        hoverHilightVertexScale = 2.5;
        hoverEdgeScale = 2.5;
        hilightEdgeScale = 2.0;
        hoverHilightEdgeScale = 2.5;
        return;
        }

      hilightVertexScale = 1.0;
      hoverVertexScale = 1.0;
      hoverHilightVertexScale = 1.0;
      hoverEdgeScale = 1.0;
      hilightEdgeScale = 1.0;
      hoverHilightEdgeScale = 1.0;
      }

    public override void SetAllMeshesAttributes(bool staticMeshModified = true)
      {
      // Attributes are pushed to every mesh type the object can own; the setters return early for
      // collections that don't exist, so those calls do nothing.
      SetScreenSpaceEdgeMeshAttributes(MeshTypes.SketchSectionMesh);
      SetScreenSpaceVertexMeshAttributes(MeshTypes.SketchSectionMesh);
      SetScreenSpaceEdgeMeshAttributes(MeshTypes.SketchSectionMesh);
      SetScreenSpaceVertexMeshAttributes(MeshTypes.SketchSectionMesh);
      SetScreenSpaceEdgeMeshAttributes(MeshTypes.SketchPrimitivesMesh);
      SetScreenSpaceEdgeMeshAttributes(MeshTypes.SketchCurvesAndPointsMesh);
      SetScreenSpaceVertexMeshAttributes(MeshTypes.SketchCurvesAndPointsMesh);
      SetShadedMeshAttributes(MeshTypes.SketchCurvesAndPointsMesh);
      SetScreenSpaceEdgeMeshAttributes(MeshTypes.SketchDimensionsAndConstraintsMesh);
      SetScreenSpaceEdgeMeshAttributes(MeshTypes.SketchCurvatureMesh);
      SetScreenSpaceVertexMeshAttributes(MeshTypes.SketchCurvatureMesh);
      SetShadedMeshAttributes(MeshTypes.SketchCurvatureMesh);
      }

    #endregion Mesh Attributes

    #region Override code for hilight parameters

    public override IwMatrix AuthoredGeometryTransformMatrix
      {
      get
        {
        // The construction plane's authored world matrix when there is a plane, otherwise the
        // sketch plane's matrix including scale.
        IwMatrix ret = ConstructionPlaneOfSketch?.AuthoredWorldTransformMatrix ;
        if (ret == null)
          {
          ret = Sketch.SketchPlane.GetIwMatrixWithScale();
          }
        return ret;
        }
      }

    private IwMatrix SketchPlaneInNodeFrame
      {
      get
        {
        // The sketch plane expressed relative to the node: the authored geometry transform times
        // the inverse of the authored world transform.
        return AssemblyTransforms.Multiply(AuthoredGeometryTransformMatrix, AssemblyTransforms.Inverse(AuthoredWorldTransformMatrix));
        }
      }

    public override IwMatrix WorldTransformMatrix
      {
      get
        {
        // Without a temporary transform, the sketch-plane-in-node matrix is put in front of the
        // base world matrix. Render with a parent transform sets a temporary transform that
        // already contains it, so the base value is used as is.
        if (TemporaryWorldTransform == null)
          {
          return AssemblyTransforms.Multiply(SketchPlaneInNodeFrame, base.WorldTransformMatrix);
          }
        else
          {
          return base.WorldTransformMatrix;
          }
        }
      }

    public override void Render(Viewport viewport, IwMatrix parentTransform)
      {
      // The temporary transform is replaced only for this render and restored in finally, even
      // when Render throws.
      IwMatrix oldTempTransform = TemporaryWorldTransform;
      TemporaryWorldTransform = AssemblyTransforms.Multiply(SketchPlaneInNodeFrame, AssemblyTransforms.WithParent(this, parentTransform));
      try
        {
        Render(viewport);
        }
      finally
        {
        TemporaryWorldTransform = oldTempTransform;
        }
      }

    public override bool Pick(int screenX, int screenY, AbsGeometricObject objectToHilight = null)
      {
      try
        {
        // The graphics cache is brought up to date before picking, and objectToHilight defaults to
        // this object.
        this.UpdateGraphicCache();
        IwMatrix mx = WorldTransformMatrix;
        Global.SetCurrentWorldTransform(mx);
        if (objectToHilight == null)
          {
          objectToHilight = this;
          }
        bool result = Pick(IwSubObjectFilterType.AllSubObjectTypes, screenX, screenY);
        return result;
        }
      finally
        {
        Global.ReSetCurrentWorldTransform();
        }
      }

    public override bool Pick(IwSubObjectFilterType subObjFilter, int x, int y)
      {
      try
        {
        // Ray tests run in the node's local frame, with the world ray mapped through the inverse
        // world transform. A second ray, one pixel right and down, measures one pixel in that
        // frame.
        IwMatrix mx = this.WorldTransformMatrix;
        IwMatrix inverse = AssemblyTransforms.Inverse(mx);

        Global.SetCurrentWorldTransform(mx);
        if (ConstructionPlaneOfSketch != null)
          {
          // Picking a sketch that has a construction plane makes that plane the active one.
          Global.OpenContext.ActiveConstructionPlane = ConstructionPlaneOfSketch;
          }

        Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out var rayPoint, out var rayVector);

        Global.ActiveViewport.CreateWorldSpaceRay64(x+1, y+1, out var rayPoint2, out var rayVector2);

        rayVector.Unitize();

        var m_rayPoint = inverse.TransformPoint(rayPoint);
        // localRayScale is the local length of one world unit along the ray. Hit divides local
        // parameters by it, so with a scale of 2 a local parameter of 4 becomes 2.
        var delta = inverse.TransformPoint(rayPoint + rayVector) - m_rayPoint;
        double localRayScale = delta.Length();
        SelectionHit Hit(double localParameter, object entity)
          {
          return new SelectionHit(rayPoint, rayVector, localParameter/localRayScale, this, entity, GraphicsCacheObjType.Unknown);
          }

        delta.Unitize();

        var m_rayPoint2 = inverse.TransformPoint(rayPoint2);
        var delta2 = inverse.TransformPoint(rayPoint2 + rayVector2) - m_rayPoint2;

        // snapSize is SnapSizePixels times one pixel in local units. The two rays start one pixel
        // apart diagonally, so their distance divided by 1.414 is about one pixel: 0.1414 gives
        // 0.1, and 10 pixels give a snap size of 1.0. In perspective, the distance is measured
        // where both rays meet the local plane z = 0.
        double snapSize = 0.0;
        if (Global.ActiveViewport.Camera.IsPerspectiveProjection == true)
          {
          bool hit1;
          IwGeometryUtilities.LinePlaneIntersect(m_rayPoint, delta, IwVector3d.Zero, IwVector3d.UnitZ, out double length, out hit1);
          bool hit2;
          IwGeometryUtilities.LinePlaneIntersect(m_rayPoint2, delta2, IwVector3d.Zero, IwVector3d.UnitZ, out double length2, out hit2);

          var pnt1 = m_rayPoint + length * delta;
          var pnt2 = m_rayPoint2 + length2 * delta2;

          double dist = pnt1.DistanceBetween(pnt2);
          snapSize = (Global.SnapSizePixels * dist) / 1.414;
          }
        else
          {
          snapSize = (Global.SnapSizePixels * m_rayPoint.DistanceBetween(m_rayPoint2)) / 1.414;
          }

        bool found = false;

        IwSketch sketch = SketchExec.Sketch;

        IwTArray<IwSketchEdge> sketchEdges = new IwTArray<IwSketchEdge>(32); //useful capacity
        IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>(32);//useful capacity
        IwTArray<IwConstraintOrDimensionAbstract> conDims = new IwTArray<IwConstraintOrDimensionAbstract>(32);//useful capacity                              
        IwTArray<IwSketchPrimitive> primitives = new IwTArray<IwSketchPrimitive>();

        // Each sub-object kind is gathered only when the filter has its flag and the kind is not
        // hidden.
        if ((subObjFilter.HasFlag(IwSubObjectFilterType.Edge)) && (!HideEdges))
          {
          sketch.GetEdges(sketchEdges, false);
          }
        if ((subObjFilter.HasFlag(IwSubObjectFilterType.Vertex)) && (!HideVertices))
          {
          sketch.GetVertices(vertices, false);
          }
        if ((subObjFilter.HasFlag(IwSubObjectFilterType.Constraint)) && (!HideConstraints))
          {
          IwTArray<IwSketchConstraint> constraints = sketch.GetConstraints();
          conDims.Append(constraints);
          }
        if ((subObjFilter.HasFlag(IwSubObjectFilterType.Dimension)) && (!HideDimensions))
          {
          IwTArray<IwSketchDimension> dimensions = sketch.GetDimensions();
          conDims.Append(dimensions);
          }
        if ((subObjFilter.HasFlag(IwSubObjectFilterType.Primitive)) && (!HidePrimitives))
          {
          sketch.GetPrimitives(primitives, false);
          }

        // Pick object in order of priority: Vertices, Edges, primitives, Constraint/Dims

        // Vertices
        for (int i = 0; i < vertices.Size; i++)
          {
          // Vertices come first. Every visible, selectable vertex within snapSize of the ray adds
          // a hit, so several vertices can be reported.
          IwSketchVertex vert = vertices[i];
          if (vert.IsVisible && vert.IsSelectable)
            {
            IwGeometryUtilities.LinePointDistance(m_rayPoint, delta, vert.Point, out double dist);
            if (dist < snapSize)
              {
              IwGeometryUtilities.LineClosestPoint(m_rayPoint, delta, vert.Point, out double localPar);
              Global.AddSelectionHit(Hit(localPar, vert));
              found = true;
              }
            }
          }

        // Sketch Edges
        if (!found)
          {
          // Edges are tried only when no vertex hit. Each solution of the minimising solve within
          // snapSize adds a hit at its parameter.
          for (int i = 0; i < sketchEdges.Size; i++)
            {
            IwSketchEdge edg = sketchEdges[i];
            if (edg.IsVisible && edg.IsSelectable && edg.Classification != IwSketchEdgeClassification.InvisibleReferenced)
              {
              // Look for intersection if a sketch edge was found
              IwCurve curve = edg.Curve;
              if (curve != null)
                {
                IwSolutionArray solArr = new IwSolutionArray(4);
                curve.GlobalPointSolve(curve.NaturalInterval, IwSolverOperationType.Minimize, m_rayPoint, snapSize, null, delta, IwSolutionRequestedType.All, solArr);
                foreach (IwSolution sol in solArr)
                  {
                  Global.AddSelectionHit(Hit(sol.StartValues.SolutionValue, edg));

                  found = true;
                  }
                }
              }
            }
          }

        // Primitives
        if (!found)
          {
          // Primitive curves follow. The break keeps one hit per curve, but every curve of every
          // primitive is still tested.
          for (int i = 0; i < primitives.Size; i++)
            {
            IwSketchPrimitive prim = primitives[i];
            foreach (var tag in prim.GraphicCurves)
              {
              IwSolutionArray solArr = new IwSolutionArray(4);
              tag.GlobalPointSolve(tag.NaturalInterval, IwSolverOperationType.Minimize, m_rayPoint, snapSize, null, delta, IwSolutionRequestedType.All, solArr);
              foreach (IwSolution sol in solArr)
                {
                Global.AddSelectionHit(Hit(sol.StartValues.SolutionValue, prim));

                found = true;
                break;
                }
              }
            }
          }

        // Constraints
        if (!found)
          {
          // Constraints and dimensions are the last curve tests, again with at most one hit per
          // graphic curve.
          for (int i = 0; i < conDims.Size; i++)
            {
            IwConstraintOrDimensionAbstract conDim = conDims[i];

            foreach (var tag in conDim.GraphicCurves)
              {
              IwSolutionArray solArr = new IwSolutionArray(4);
              tag.GlobalPointSolve(tag.NaturalInterval, IwSolverOperationType.Minimize, m_rayPoint, snapSize, null, delta, IwSolutionRequestedType.All, solArr);
              foreach (IwSolution sol in solArr)
                {
                Global.AddSelectionHit(Hit(sol.StartValues.SolutionValue, conDim));

                found = true;
                break;
                }
              }
            //Dims with Text (fixed)
            if ((!found) && (conDim.GraphicTextPolyLines.Size > 0))
              {
              // Dimension text is tested only when no curve hit. A bounding-sphere check with a
              // margin of ten snap sizes comes first; then each non-degenerate text segment within
              // snapSize of the ray adds a hit.
              IwExtent3d ext = conDim.GraphicTextBBox;
              IwVector3d center = default;
              double radius = 0.0;
              ext.ComputeSphereBound(out center, out radius);
              var prj = IwGeometryUtilities.LineClosestPoint(m_rayPoint, delta, center);
              if (prj.DistanceBetween(center) <= radius + snapSize * 10.0)
                {
                for (int tl = 0; tl < conDim.GraphicTextPolyLines.Size; tl++)
                  {
                  IwTArray<IwVector3d> lineSet = conDim.GraphicTextPolyLines[tl];
                  for (int pl = 1; pl < lineSet.Size; pl++)
                    {
                    if (lineSet[pl - 1].DistanceBetween(lineSet[pl]) < 0.000000000001)
                      continue;
                    double d = 0.0;
                    double t = 0.0;
                    double s = 0.0;
                    IwGeometryUtilities.SegmentLineClosestPoint(lineSet[pl - 1], lineSet[pl], m_rayPoint, delta, out d, out t, out s);
                    if (d < snapSize)
                      {
                      Global.AddSelectionHit(Hit(s, conDim));

                      found = true;
                      }
                    }
                  }
                }
              }
            }
          }

        //Polygons
        if ((!found) && (sketch.SectionPoly != null))
          {
          // The section poly is tried after all sketch entities. Vertices are solved first, within
          // twice the snap size; edges are solved only when no vertex solution was found. Each is
          // subject to its suppression flag and the filter.
          bool hasEdges = !sketch.SuppressSectionEdges;
          bool hasVerts = !sketch.SuppressSectionVertices;
          IwVector3d[] ray4d = [delta];
          IwSolutionArray polySol = new(8);
          if (hasVerts && subObjFilter.HasFlag(IwSubObjectFilterType.Vertex))
            {
            IwPolySolver.PolyBrepPointSolve(sketch.SectionPoly, m_rayPoint, IwSolverOperationType.Minimize, IwSolutionRequestedType.FirstOrBest, 2 * snapSize, 1.7976931348623158e+307, ray4d, hasVerts, false, false, polySol);
            }
          if (polySol.Size == 0 && hasEdges && subObjFilter.HasFlag(IwSubObjectFilterType.Edge))
            {
            IwPolySolver.PolyBrepPointSolve(sketch.SectionPoly, m_rayPoint, IwSolverOperationType.Minimize, IwSolutionRequestedType.FirstOrBest, 2 * snapSize, 1.7976931348623158e+307, ray4d, false, hasEdges, false, polySol);
            }
          if (polySol.Size > 0)
            {
            // The hit point is read from entries 3 to 5 of the first solution's start values, and
            // its parameter along the local ray becomes the hit distance.
            IwVector3d polyPoint = new(polySol[0].StartValues[3], polySol[0].StartValues[4], polySol[0].StartValues[5]);
            IwGeometryUtilities.LineClosestPoint(m_rayPoint, delta, polyPoint, out double dist);
            object subObject = polySol[0].Objects[0];

            var hit = Hit(dist, subObject);
            hit.hitNode = this;
            hit.hitSubObject = polySol[0].Objects[0];
            Global.AddSelectionHit(hit);
            found = true;
            }
          }

        // fill in the subObject while we have the face properties
        if (!found && subObjFilter.HasFlag(IwSubObjectFilterType.Face) && (!HideFaces))
          {
          for (int i = 0; i < 2; i++) // do two passes. The first pass does not hit when the mouse is right next to the model due to one pixel rounding errors
            {
            // found is set from the shaded mesh's own Pick; no SelectionHit is added in this
            // method for faces.
            MeshCollection meshCollection = GetMeshCollection(MeshTypes.SketchCurvesAndPointsMesh);
            if (meshCollection != null)
              {
              ShadedGraphicsCacheMesh meshCache = meshCollection.ShadedMeshGCM;
              if ((meshCache != null) && (meshCache.Pick(x, y, 0, this, out double dist) == true))
                {
                found = true;
                }
              }
            }
          }

        return found;
        }
      finally
        {
        // The current world transform is reset on every exit, including exceptions.
        Global.ReSetCurrentWorldTransform();
        }
      }

    /// <summary>
    /// Pick a brep on screen based on screen coordinates
    /// </summary>
    /// <param name="x">mouse screen x coordinate</param>
    /// <param name="y">mouse screen y coordinate</param>
    /// <returns>Success or failure</returns>
    public bool PickBrep(int x, int y)
      {
      // The world transform is set for the duration of the call and reset in finally; result stays
      // false unless the solution loop runs.
      bool result = false;
      try
        {
        // Get transformation matrices
        IwMatrix mx = WorldTransformMatrix;

        Global.SetCurrentWorldTransform(mx);

        Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out var rayPoint, out var rayVector);

        if (rayVector.IsUnitizedVector() == false)
          {
          rayVector.Unitize();
          }

        IwSolutionArray sol = new IwSolutionArray(5);

        foreach (IwSolution sl in sol)
          {
          var s = sl;
          double param = s.StartValues.SolutionValue;
          if (s.Objects[0] is IwFace pbFace)
            {
            var hit = new SelectionHit(rayPoint, rayVector, param, this, s.Objects[0], GraphicsCacheObjType.Unknown);
            Global.AddSelectionHit(hit);
            }
          else
            {
            System.Console.WriteLine("Picked something else than a face");
            }
          result = true;
          }
        }
      finally
        {
        Global.ReSetCurrentWorldTransform();
        }
      return result;
      }

    public void CreateMesh(MeshTypes hMeshToCreate, IwSketch sketch)
      {
      VPGASketchObject sketchObject = this;
      ShadedGraphicsCacheMesh gcShaded = null;
      ScreenSpaceEdgeGCM gcWireframe = null;
      ScreenSpacePointGCM gcPoints = null;

      ScreenSpaceEdgeGCM gcSelWireframe = null;
      ScreenSpaceEdgeGCM gcWF = null;
      ScreenSpaceEdgeGCM gcSection = null;

      // vertexSize is a hundred-thousandth of the local diagonal, used as the shaded faces'
      // ZPushForward: a diagonal of 200 gives 0.002.
      double diag = LocalBoundingBox.DiagonalVector.Length();

      double vertexSize = diag / 100000.0;

      // The section branch returns early with its own assignments, so the AssignMeshCollection at
      // the end does not run for it.
      if (hMeshToCreate == MeshTypes.SketchSectionMesh)
        {
        ScreenSpaceEdgeGCM frozenEdges;
        ScreenSpacePointGCM frozenVertices;
        CreateSectionMeshesOfSketch(sketchObject, sketch, out gcWireframe, out gcPoints, out frozenEdges, out frozenVertices);

        if (gcWireframe != null)
          {
          sketchObject.AssignMeshCollection(hMeshToCreate, null, gcWireframe, gcPoints, null, null);
          sketchObject.SetScreenSpaceEdgeMeshAttributes(hMeshToCreate);
          sketchObject.SetScreenSpaceVertexMeshAttributes(hMeshToCreate);
          }
        if (frozenEdges != null)
          {
          sketchObject.AssignMeshCollection(MeshTypes.SketchSectionMesh, null, frozenEdges, frozenVertices, null, null);
          sketchObject.SetScreenSpaceEdgeMeshAttributes(MeshTypes.SketchSectionMesh);
          sketchObject.SetScreenSpaceVertexMeshAttributes(MeshTypes.SketchSectionMesh);
          }
        return;
        }
      else if (hMeshToCreate == MeshTypes.SketchCurvesAndPointsMesh)
        {
        if (sketchObject.Sketch != null)
          {
          // Wireframe-only output is requested for the NormalsAtSurfaceKnots and CurveCurvature
          // display types.
          bool onlyGenerateWireframeGraphics = false;
          if (sketchObject.SurfaceInfoDisplay == SurfaceDisplayType.NormalsAtSurfaceKnots
            || sketchObject.SurfaceInfoDisplay == SurfaceDisplayType.CurveCurvature
            || sketchObject.SurfaceInfoDisplay == SurfaceDisplayType.CurveCurvature
            || sketchObject.SurfaceInfoDisplay == SurfaceDisplayType.CurveCurvature)
            {
            onlyGenerateWireframeGraphics = true;
            }

          // Tolerances are converted from percentages: chord height is diag × ChordHeightPercent /
          // 100 and max edge length is MaxEdgeLengthPercent × diag / 100. With diag 200 and
          // settings of 0.01 and 0, these are 0.02 and 0.
          CreateMeshesOfSketch(sketchObject, sketchObject.Sketch, diag * sketchObject.ChordHeightPercent / 100.0,
            sketchObject.AngleToleranceDeg, sketchObject.MaxEdgeLengthPercent * diag / 100.0,
            onlyGenerateWireframeGraphics, false, true, out gcShaded, out gcWireframe, out gcPoints, out gcWF);
          if (gcShaded != null)
            {
            gcShaded.Mesh.ZPushForward = (float)vertexSize;
            }
          }
        // One build fills two collections: the primitive wire mesh goes to SketchPrimitivesMesh,
        // and the faces, edges and points go to the requested type.
        sketchObject.AssignMeshCollection(MeshTypes.SketchPrimitivesMesh, null, gcWF, null, null, null);

        sketchObject.AssignMeshCollection(hMeshToCreate, gcShaded, gcWireframe, gcPoints, null, null);
        return;
        }
      else if (hMeshToCreate == MeshTypes.SketchDimensionsAndConstraintsMesh)
        {
        if (sketchObject.Sketch != null)
          {          
          // The dimension mesh comes back as gcSection and the constraint mesh as gcSelWireframe,
          // and they are assigned in that order.
          CreateConstraintMeshesOfSketch(sketchObject, sketchObject.Sketch, diag * sketchObject.ChordHeightPercent / 100.0,
                  sketchObject.AngleToleranceDeg, sketchObject.MaxEdgeLengthPercent * diag / 100.0,
                  true, false, true, out gcShaded, out gcSection, out gcPoints, out gcSelWireframe);
          }        
        sketchObject.AssignMeshCollection(MeshTypes.SketchDimensionsAndConstraintsMesh, gcShaded, gcSection, gcPoints, gcSelWireframe, null);
        return;
        }
      else if (hMeshToCreate == MeshTypes.ControlPolygonMesh)
        {
        // This would be reading from what is currently on the iw side instead of from file fo rthe connection, that might not be the same thing we want when you go between modeling mode and edit mode
        // for the sketch.
        if ((sketchObject.Sketch != null) && (sketchObject.ShowControlPoints == true))
          {
          // With ShowControlPoints off, gcPoints stays null, and the final assign gives the
          // collection no point mesh.
          gcPoints = CreateControlPolygonMeshOfSketch(sketchObject);
          }
        }
      else if (hMeshToCreate == MeshTypes.SketchKnotMesh)
        {
        // This would be reading from what is currently on the iw side instead of from file fo rthe connection, that might not be the same thing we want when you go between modeling mode and edit mode
        // for the sketch.
        if ((sketchObject.Sketch != null) && (sketchObject.ShowKnots == true))
          {
          gcPoints = CreateKnotMeshOfSketch(sketchObject);
          }
        }

      // Reached by the control-polygon and knot branches, and by types not handled above, which
      // get a collection with all meshes null.
      sketchObject.AssignMeshCollection(hMeshToCreate, gcShaded, gcWireframe, gcPoints, gcSelWireframe, null);
      }


    #region Pick

    public override bool Pick(int screenX, int screenY, IwSubObjectFilterType pickingFilter)
      {
      try
        {
        IwMatrix mx = this.WorldTransformMatrix;
        // compute graphics cache - this is a trigger if updattion is needed:
        this.UpdateGraphicCache();
        Global.SetCurrentWorldTransform(mx);

        // A filter of 0 is treated as all sub-object types.
        if (pickingFilter == 0)
          {
          pickingFilter = IwSubObjectFilterType.AllSubObjectTypes;
          }

        // Get the CS ScreenSpace

        MeshCollection meshCollection1 = GetMeshCollection(MeshTypes.SketchCurvesAndPointsMesh);
        MeshCollection meshCollection2 = GetMeshCollection(MeshTypes.SketchDimensionsAndConstraintsMesh);
        MeshCollection meshCollection3 = GetMeshCollection(MeshTypes.SketchPrimitivesMesh);
        double dist;
        bool pickVertex;
        bool pickEdge;
        bool pickFace;
        bool pickDimension;
        bool pickConstraint;
        // With all filters, every mesh is tested. The shading wireframe's results are combined with
        // the point mesh's, and any hit returns true.
        if (pickingFilter == IwSubObjectFilterType.AllSubObjectTypes)
          {
          // With all types, every mesh of the three collections is tested and the results are
          // ORed, so any hit returns true.
          pickVertex = false;
          pickEdge = false;
          pickFace = false;

          if (meshCollection1 != null)
            {
            if (meshCollection1.ScreenMeshPointGCM != null)
              {
              pickVertex = meshCollection1.ScreenMeshPointGCM.Pick(screenX, screenY, 0, this, out dist);
              }
            if (meshCollection1.ScreenMeshEdgeGCM != null)
              {
              pickEdge = meshCollection1.ScreenMeshEdgeGCM.Pick(screenX, screenY, 0, this, out dist);
              }
            if (meshCollection1.ShadedMeshGCM != null)
              {
              pickFace = meshCollection1.ShadedMeshGCM.Pick(screenX, screenY, 0, this, out dist);
              }
            }

          pickDimension = false;
          pickConstraint = false;
          if (meshCollection2 != null)
            {
            if (meshCollection2.ScreenMeshEdgeGCM != null)
              {
              pickDimension = meshCollection2.ScreenMeshEdgeGCM.Pick(screenX, screenY, 0, this, out dist);
              }
            if (meshCollection2.AuxScreenMeshEdgeGCM != null)
              {
              pickConstraint = meshCollection2.AuxScreenMeshEdgeGCM.Pick(screenX, screenY, 0, this, out dist);
              }
            }

          if (meshCollection3 != null)
            {
            if (meshCollection3.ScreenMeshPointGCM != null)
              {
              pickVertex |= meshCollection3.ScreenMeshPointGCM.Pick(screenX, screenY, 0, this, out dist);
              }
            if (meshCollection3.ScreenMeshEdgeGCM != null)
              {
              pickEdge |= meshCollection3.ScreenMeshEdgeGCM.Pick(screenX, screenY, 0, this, out dist);
              }
            if (meshCollection3.ShadedMeshGCM != null)
              {
              pickFace |= meshCollection3.ShadedMeshGCM.Pick(screenX, screenY, 0, this, out dist);
              }
            }

          return (pickVertex | pickEdge | pickFace | pickDimension | pickConstraint);
          }

        // With a narrower filter, the tests run in priority order (vertices, edges, primitives,
        // dimensions, constraints) and return at the first hit.
        if (meshCollection1 != null)
          {
          if ((pickingFilter & IwSubObjectFilterType.Vertex) == IwSubObjectFilterType.Vertex)
            {
            pickVertex = meshCollection1.ScreenMeshPointGCM.Pick(screenX, screenY, 0, this, out dist);
            if (pickVertex)
              {
              return pickVertex;
              }
            }

          if ((pickingFilter & IwSubObjectFilterType.Edge) == IwSubObjectFilterType.Edge)
            {
            pickEdge = meshCollection1.ScreenMeshEdgeGCM.Pick(screenX, screenY, 1, this, out dist);
            if (pickEdge)
              {
              return pickEdge;
              }
            }
          }
        if ((meshCollection3 != null) && ((pickingFilter & IwSubObjectFilterType.Primitive) == IwSubObjectFilterType.Primitive))
          {
          bool pick = meshCollection3.ScreenMeshEdgeGCM.Pick(screenX, screenY, 1, this, out dist);
          if (pick)
            {
            return pick;
            }
          }

        if (meshCollection2 != null)
          {
          if ((meshCollection2.ScreenMeshEdgeGCM != null) && ((pickingFilter & IwSubObjectFilterType.Dimension) == IwSubObjectFilterType.Dimension))
            {
            pickDimension = meshCollection2.ScreenMeshEdgeGCM.Pick(screenX, screenY, 0, this, out dist);
            if (pickDimension)
              {
              return pickDimension;
              }
            }
          if ((meshCollection2.AuxScreenMeshEdgeGCM != null) && ((pickingFilter & IwSubObjectFilterType.Constraint) == IwSubObjectFilterType.Constraint))
            {
            if (meshCollection2.AuxScreenMeshEdgeGCM.Pick(screenX, screenY, 0, this, out dist))
              {
              return true;
              }
            }
          }

        return false;
        }
      finally
        {
        Global.ReSetCurrentWorldTransform();
        }
      }

    #endregion Pick

    public void DeleteMesh(MeshTypes hMeshToDelete)
      {
      // Clears the collection of that mesh type; CreateMesh fills it again on the next rebuild.
      ClearMeshCollection(hMeshToDelete);
      }

    /// <summary>
    /// This method adds a constraint mesh that can be visualized on screen
    /// </summary>
    /// <param name="sketchObject"></param>
    /// <param name="sketch"></param>
    /// <param name="chordHeightTolerance"></param>
    /// <param name="angleToleranceDeg"></param>
    /// <param name="maxEdgeLength"></param>
    /// <param name="bOutputEdges"></param>
    /// <param name="bOutputWireframe"></param>
    /// <param name="createOnlySingleMesh"></param>
    /// <param name="shadedGCM"></param>
    /// <param name="dimensionGCM"></param>
    /// <param name="verticesGCM"></param>
    /// <param name="constraintsGCM"></param>
    public static void CreateConstraintMeshesOfSketch(VPGASketchObject sketchObject, IwSketch sketch, double chordHeightTolerance,
      double angleToleranceDeg, double maxEdgeLength, bool bOutputEdges, bool bOutputWireframe, bool createOnlySingleMesh,
      out ShadedGraphicsCacheMesh shadedGCM, out ScreenSpaceEdgeGCM dimensionGCM, out ScreenSpacePointGCM verticesGCM, out ScreenSpaceEdgeGCM constraintsGCM)
      {
      // Builds screen-space line meshes for constraints and dimensions only; the shaded and vertex
      // outputs are always null.
      shadedGCM = null;

      verticesGCM = null;

      IwExtent3d sketchBox = sketchObject.WorldSpaceBoundingBox;
      var oneCorner = sketchBox.Evaluate(0.5, 0.5, 0.5);
      // Text height is 20 pixels scaled by SketchTextScale percent, and glyph size is one pixel
      // scaled by SketchConstraintScale percent. With 0.01 per pixel and both scales at 100, these
      // are 0.2 and 0.01.
      double onePixelSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(oneCorner);
      double constraintTxtHeight = onePixelSize * 20.0 * (Global.PlatformSettings.SketchTextScale / 100.0);
      onePixelSize = onePixelSize * (Global.PlatformSettings.SketchConstraintScale / 100.0);

      double maxEdgeLeng = maxEdgeLength;

      // A negative maxEdgeLength is read as a percent of the world box diagonal and switches off
      // the chord and angle tolerances: −5 with a diagonal of 200 makes maxEdgeLeng 10.
      if (maxEdgeLeng < 0.0)
        {
        // Its a percentage, then
        IwAssert.Warning("Testing Advancing Front");
        maxEdgeLeng = (-maxEdgeLeng) * sketchBox.DiagonalVector.Length() / 100.0;

        chordHeightTolerance = 0.0;
        angleToleranceDeg = 0.0;
        }

      var sketchEdges = new IwTArray<IwSketchEdge>();
      sketch.GetEdges(sketchEdges, false);
      var sketchVertices = new IwTArray<IwSketchVertex>();
      sketch.GetVertices(sketchVertices, false);

      ScreenSpaceEdgeGCM constraintMesh = null;
      ScreenSpaceEdgeGCM dimensionMesh = null;

      // When the current sketch selection is of constraint type, the constraint mesh is built even
      // in dynamic mode, and likewise for dimensions. In dynamic mode without such a selection,
      // the mesh is not built and its output is null.
      var currentSelection = sketchObject.SketchExec.CurrentSketchSelection;
      bool mustBeSelected = false;
      if (currentSelection != null) 
        {
        if (currentSelection.SelectionType == TopologyType.Constraint)
          {
          mustBeSelected = true;
          }
        }
      bool mustBeSelectedDim = false;
      if (currentSelection != null)
        {
        if (currentSelection.SelectionType == TopologyType.Dimension)
          {
          mustBeSelectedDim = true;
          }
        }

      if ((sketchObject.InDynamicMode == false) || (mustBeSelected == true))
        {
        constraintMesh = ScreenSpaceEdgeGCM.CreateInFactory(Global.PlatformSettings.SketchConstraintDefaultColor, GraphicsCacheObjType.SketchConstraints, false);
        constraintMesh.SizeInPixelUnits = Global.PlatformSettings.SketchConstraintThicknessPixels;
        }

      if ((sketchObject.InDynamicMode == false) || (mustBeSelectedDim == true))
        {
        dimensionMesh = ScreenSpaceEdgeGCM.CreateInFactory(Global.PlatformSettings.SketchDimensionDefaultColor, GraphicsCacheObjType.SketchDimensions, false);
        dimensionMesh.SizeInPixelUnits = Global.PlatformSettings.SketchDimensionThicknessPixels;
        }

      // Create constraints
      if (constraintMesh != null)
        {
        // The camera placement is expressed relative to the sketch plane and handed to each item
        // as its viewport orientation when its graphics are generated.
        IwAxis2Placement skPlacement = sketch.SketchPlane;
        IwAxis2Placement skplaneToWorld = skPlacement.Invert();

        IwAxis2Placement worldPlacement = Global.ActiveViewport.Camera.CameraPlacement;
        IwAxis2Placement plc = worldPlacement.TransformAxis2Placement(skplaneToWorld);
        IwTArray<IwSketchConstraint> constraints = sketch.GetConstraints();
        // mwsId numbers segments across all items of one mesh, starting at 0 for each mesh.
        int mwsId = 0;
        foreach (IwSketchConstraint constraint in constraints)
          {
          if (constraint.IsVisible == true)
            {
            TessellateConstraintIntoMesh(constraintMesh, constraint, onePixelSize, constraintTxtHeight, plc, chordHeightTolerance, angleToleranceDeg, ref mwsId);
            }
          }
        }
      // Create dimensions
      if (dimensionMesh != null)
        {
        IwAxis2Placement skPlacement = sketch.SketchPlane;
        IwAxis2Placement skplaneToWorld = skPlacement.Invert();

        IwAxis2Placement worldPlacement = Global.ActiveViewport.Camera.CameraPlacement;
        IwAxis2Placement plc = worldPlacement.TransformAxis2Placement(skplaneToWorld);
        IwTArray<IwSketchDimension> dimensions = sketch.GetDimensions();
        int mwsId = 0;
        foreach (IwSketchDimension dimension in dimensions)
          {
          if (dimension.IsVisible == true)
            {
            TessellateConstraintIntoMesh(dimensionMesh, dimension, onePixelSize, constraintTxtHeight, plc, chordHeightTolerance, angleToleranceDeg, ref mwsId);
            }
          }
        }

      constraintMesh?.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
      dimensionMesh?.GenerateMesh(BuiltInVulkanEffects.RoundedLine);

      constraintsGCM = constraintMesh;
      dimensionGCM = dimensionMesh;
      }

    #region Generate Meshes

    /// <summary>
    /// Creates the edge and vertex meshes of the section polygon of the sketch, split into visible and frozen (hidden) ones.
    /// </summary>
    /// <param name="sketchObject"></param>
    /// <param name="sketch"></param>
    /// <param name="edgesGCM"></param>
    /// <param name="verticesGCM"></param>
    /// <param name="frozenEdgesGCM"></param>
    /// <param name="frozenVerticesGCM"></param>
    public static void CreateSectionMeshesOfSketch(VPGASketchObject sketchObject, IwSketch sketch, out ScreenSpaceEdgeGCM edgesGCM, out ScreenSpacePointGCM verticesGCM, out ScreenSpaceEdgeGCM frozenEdgesGCM, out ScreenSpacePointGCM frozenVerticesGCM)
      {
      // With no section poly, or one without edges, all four outputs are null, and CreateMesh then
      // assigns nothing for the section.
      IwPolyBrep polyBrep = sketchObject.Sketch.SectionPoly;
      if ((polyBrep == null) || (polyBrep.GetPolyEdges().Size == 0))
        {
        edgesGCM = null;
        verticesGCM = null;
        frozenEdgesGCM = null;
        frozenVerticesGCM = null;
        return;
        }

      var edgeMesh = ScreenSpaceEdgeGCM.CreateInFactory(Global.PlatformSettings.SketchSectionEdgeDefaultColor, GraphicsCacheObjType.SketchEdges, false);
      edgeMesh.SizeInPixelUnits = Global.PlatformSettings.SketchEdgeThicknessPixels;
      edgeMesh.DisableZBuffer = sketchObject.DrawSketchAsOverlay;

      var verticesMesh = ScreenSpacePointGCM.CreateInFactory(Global.PlatformSettings.SketchSectionVertexDefaultColor, GraphicsCacheObjType.SketchVertices);
      verticesMesh.SizeInPixelUnits = Global.PlatformSettings.SketchVertexSizePixels;
      verticesMesh.DisableZBuffer = sketchObject.DrawSketchAsOverlay;
      var frozenEdgeMesh = ScreenSpaceEdgeGCM.CreateInFactory(Global.PlatformSettings.SketchFrozenSectionEdgeDefaultColor, GraphicsCacheObjType.SketchEdges, false);
      frozenEdgeMesh.SizeInPixelUnits = Global.PlatformSettings.SketchEdgeThicknessPixels;
      frozenEdgeMesh.DisableZBuffer = sketchObject.DrawSketchAsOverlay;

      var frozenVerticesMesh = ScreenSpacePointGCM.CreateInFactory(Global.PlatformSettings.SketchFrozenSectionVertexDefaultColor, GraphicsCacheObjType.SketchVertices);
      frozenVerticesMesh.SizeInPixelUnits = Global.PlatformSettings.SketchVertexSizePixels;
      frozenVerticesMesh.DisableZBuffer = sketchObject.DrawSketchAsOverlay;

      // Visible vertices go to the normal mesh and hidden ones to the frozen mesh. Each mesh
      // numbers its own vertices from 0 and maps the poly vertex's UniqueId to that index.
      IwTArray<IwPolyVertex> vertices = polyBrep.GetPolyVertices();

      int numVerts = vertices.Size;

      int meshVertexId = 0;
      int meshFrozenVertexId = 0;
      for (int i = 0; i < numVerts; i++)
        {
        IwPolyVertex skVert = vertices[i];
        if (skVert.IsVisible == false)
          {
          var pnt = skVert.Point;
          frozenVerticesMesh.Mesh.VBMesh.Vertices.Add(pnt);
          frozenVerticesMesh.Mapper.AddMapping(vertices[i].UniqueId, meshFrozenVertexId++);
          }
        else
          {
          var pnt = skVert.Point;
          verticesMesh.Mesh.VBMesh.Vertices.Add(pnt);
          verticesMesh.Mapper.AddMapping(vertices[i].UniqueId, meshVertexId++);
          }
        }

      // the polyegdes are not unique - we want to ship any polyedge thate is a radial, go just use the one with the smallest ID
      HashSet<IwPolyEdge> markedEdges = new HashSet<IwPolyEdge>();

      // Each radial pair is drawn once, since whichever edge comes first marks itself and its
      // radial. The radial's end points are used when it has the smaller UniqueId and a face, but
      // the mapping always uses the graphic ID of the edge met first.
      IwTArray<IwPolyEdge> edges = polyBrep.GetPolyEdges();
      int meshEdgeId = 0;
      int meshFrozenEdgeId = 0;
      foreach (IwPolyEdge edge in edges)
        {
        if (edge.IsVisible == false)
          {
          if (markedEdges.Contains(edge) == false)
            {
            IwPolyEdge edgeToUse = edge;

            markedEdges.Add(edge);

            IwPolyEdge radialEdge = edge.Radial;
            if (radialEdge != null)
              {
              markedEdges.Add(radialEdge);
              if ((radialEdge.UniqueId < edge.UniqueId) && (radialEdge.PolyFace != null))
                {
                edgeToUse = radialEdge;
                }
              }

            frozenEdgeMesh.Mesh.VBMesh.Vertices.Add(edgeToUse.StartPoint);
            frozenEdgeMesh.Mesh.VBMesh.Vertices.Add(edgeToUse.EndPoint);
            // add some junk texture coords since its the same billboard vbo shader
            frozenEdgeMesh.Mesh.VBMesh.AuxData1f.Add(0.5f);
            frozenEdgeMesh.Mesh.VBMesh.AuxData1f.Add(0.5f);

            frozenEdgeMesh.Mapper.AddMapping(polyBrep.EdgeIdMapper.GetGraphicID(edge.UniqueId), meshFrozenEdgeId++);
            }
          }
        else
          {
          if (markedEdges.Contains(edge) == false)
            {
            IwPolyEdge edgeToUse = edge;

            markedEdges.Add(edge);

            IwPolyEdge radialEdge = edge.Radial;
            if (radialEdge != null)
              {
              markedEdges.Add(radialEdge);
              if ((radialEdge.UniqueId < edge.UniqueId) && (radialEdge.PolyFace != null))
                {
                edgeToUse = radialEdge;
                }
              }

            edgeMesh.Mesh.VBMesh.Vertices.Add(edgeToUse.StartPoint);
            edgeMesh.Mesh.VBMesh.Vertices.Add(edgeToUse.EndPoint);
            // add some junk texture coords since its the same billboard vbo shader
            edgeMesh.Mesh.VBMesh.AuxData1f.Add(0.5f);
            edgeMesh.Mesh.VBMesh.AuxData1f.Add(0.5f);

            edgeMesh.Mapper.AddMapping(polyBrep.EdgeIdMapper.GetGraphicID(edge.UniqueId), meshEdgeId++);
            }
          }
        }

      edgeMesh.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
      verticesMesh.GenerateMesh(BuiltInVulkanEffects.FlatPoint);

      frozenEdgeMesh.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
      frozenVerticesMesh.GenerateMesh(BuiltInVulkanEffects.FlatPoint);

      edgesGCM = edgeMesh;
      verticesGCM = verticesMesh;

      //Setting the two ScreenSpace meshes used for picking to the edges and vertices respectivley
      frozenVerticesGCM = frozenVerticesMesh;
      frozenEdgesGCM = frozenEdgeMesh;
      }

    /// <summary>
    /// Static function that will create the face, edge, vertex and primitive meshes of the sketch
    /// </summary>
    public static void CreateMeshesOfSketch(VPGASketchObject sketchObject, IwSketch sketch, double chordHeightTolerance,
      double angleToleranceDeg, double maxEdgeLength, bool bOutputEdges, bool bOutputWireframe, bool createOnlySingleMesh,
      out ShadedGraphicsCacheMesh shadedGCM, out ScreenSpaceEdgeGCM edgesGCM, out ScreenSpacePointGCM verticesGCM, out ScreenSpaceEdgeGCM primitiveGCM)
      {

      // Builds the shaded faces, edge wires, vertex dots and primitive wires of the sketch;
      // shadedGCM stays null unless faces are built and meshed.
      shadedGCM = null;

      double maxEdgeLeng = maxEdgeLength;

      // A negative maxEdgeLength means a percent of the sketch's box diagonal and zeroes the chord
      // and angle tolerances.
      if (maxEdgeLeng < 0.0)
        {
        // Its a percentage, then
        IwAssert.Warning("Testing Advancing Front");
        IwExtent3d box = new IwExtent3d();
        sketch.CalculateBoundingBox(ref box, false);
        maxEdgeLeng = (-maxEdgeLeng) * box.DiagonalVector.Length() / 100.0;

        chordHeightTolerance = 0.0;
        angleToleranceDeg = 0.0;
        }
      IwColor edgeColor = Global.PlatformSettings.SketchEdgeDefaultColor;
      var wireframeMesh = ScreenSpaceEdgeGCM.CreateInFactory(edgeColor, GraphicsCacheObjType.SketchEdges, false);
      wireframeMesh.SizeInPixelUnits = Global.PlatformSettings.SketchEdgeThicknessPixels;
      wireframeMesh.DisableZBuffer = sketchObject.DrawSketchAsOverlay;

      var primitiveMesh = ScreenSpaceEdgeGCM.CreateInFactory(edgeColor, GraphicsCacheObjType.SketchPrimitives, false);
      primitiveMesh.SizeInPixelUnits = Global.PlatformSettings.SketchEdgeThicknessPixels;
      primitiveMesh.DisableZBuffer = sketchObject.DrawSketchAsOverlay;

      var verticesMesh = ScreenSpacePointGCM.CreateInFactory(Global.PlatformSettings.SketchVertexDefaultColor, GraphicsCacheObjType.SketchVertices);
      verticesMesh.SizeInPixelUnits = Global.PlatformSettings.SketchVertexSizePixels;
      verticesMesh.DisableZBuffer = sketchObject.DrawSketchAsOverlay;

      IwExtent3d sketchDRange = sketchObject.LocalBoundingBox;
      double sketchSize = sketchDRange.DiagonalVector.MaxDimension;

      // Faces are computed only outside dynamic mode and while faces are shown, so face building
      // is skipped in dynamic mode.
      if ((sketchObject.InDynamicMode == false) && (sketchObject.HideFaces == false))
        {
        var sketchCurves = sketch.GetVisibleCurves();
        // When the sketch has no visible curves, every edge's curve is updated and the list is
        // read again.
        if (sketchCurves.Size == 0)
          {
          var sketchEdges = sketch.GetEdges();
          foreach (var e in sketchEdges)
            {
            e.UpdateCurve();
            }
          sketchCurves = sketch.GetVisibleCurves();
          }

        double tolerance = sketchSize * 0.000001;     //copied function from PSA2014 to investigate tolerance issue with sweep pockets and pools
        // The modelling tolerance is a millionth of the largest box dimension, floored at 1e-12: a
        // size of 50 gives 5e-5.
        if (tolerance < 1e-12)
          {
          tolerance = 1e-12;
          }

        IwBrep mybrep = new IwBrep();
        mybrep.SetTolerance(tolerance, false);
        IwTArray<IwFace> faces = new IwTArray<IwFace>();
        // Planar faces are built from the visible curves in the brep's infinite region, with
        // MultiFaceMode passed through.
        var faceStatus = mybrep.CreatePlanarFacesWith3DCurves(mybrep.InfiniteRegion, sketchCurves, tolerance, faces, false, false, sketchObject.MultiFaceMode);
        // Curves that bound no region leave the brep without faces, and the sketch then has none.
        sketch.UpdateFaces(mybrep);
        // Faces are meshed only on success with at least one face; the poly brep conversion uses a
        // hundred times the modelling tolerance.
        if ((faceStatus == IwStatus.IW_SUCCESS) && (faces.Size > 0))
          {
          IwTArray<int> outConIndex = new IwTArray<int>();
          IwTArray<int> outEdgeIndex = new IwTArray<int>();
          IwTArray<int> outPointIndex = new IwTArray<int>();
          IwTArray<IwVector3d> outPoints = new IwTArray<IwVector3d>();
          IwTArray<IwVector3d> outNormals = new IwTArray<IwVector3d>();
          IwTArray<object> outCurveSourceInfo = new IwTArray<object>();
          mybrep.ConvertToPolyBrep(tolerance * 100, 6.0, 0.0, 5.0, false, false, out bool bok, out var pBrepOut, out var tool, out int ret);
          if (pBrepOut != null)
            {
            pBrepOut.OutputBrepMesh(outConIndex, outEdgeIndex, outPointIndex, outPoints, outNormals, outCurveSourceInfo);

            var newPoints = new IwTArray<IwVector3f>();
            var newNormals = new IwTArray<IwVector3f>();
            // Every point is given the first output normal.
            foreach (var pnt in outPoints)
              {
              newPoints.Add(pnt);
              var nrm = outNormals[0];
              newNormals.Add(nrm);
              }

            var usedCol = Global.PlatformSettings.SketchFaceDefaultColor;
            ShadedGraphicsCacheMesh gcShaded = ShadedGraphicsCacheMesh.CreateInFactory(outEdgeIndex, newPoints, newNormals, null, usedCol, GraphicsCacheObjType.SketchFaces);
            // Each entry of outCurveSourceInfo is taken as the face of element i, and the mesh
            // maps that face's UniqueId to i.
            for (int i = 0; i < outCurveSourceInfo.Size; i++)
              {
              IwFace face = outCurveSourceInfo[i] as IwFace;
              gcShaded.Mapper.AddMapping(face.UniqueId, i);
              }
            if (gcShaded != null)
              {
              shadedGCM = gcShaded;
              }
            }
          }
        }

      // Only visible vertices get a dot, numbered in order from 0 and mapped to their UniqueId.
      IwTArray<IwSketchVertex> vertices = sketch.GetVertices();

      int meshVertexId = 0;

      ////npw generate curves for all the edges and mapp them back to mesh ids
      foreach (IwSketchVertex skVert in vertices)
        {
        if (skVert.IsVisible)
          {
          var pnt = skVert.Point;
          verticesMesh.Mesh.VBMesh.Vertices.Add(pnt);
          verticesMesh.Mapper.AddMapping(skVert.UniqueId, meshVertexId++);
          }
        }

      IwTArray<IwSketchEdge> edges = sketch.GetEdges();
      int meshWireId = 0;

      // An edge is skipped when it is invisible, when mirrors are suppressed and it is a mirror
      // curve, when it is classified InvisibleReferenced, or when it still has no curve after
      // UpdateCurve.
      foreach (IwSketchEdge edge in edges)
        {
        if (edge.IsVisible == false)
          {
          continue;
          }
        if (sketch.SuppressMirrors && edge.EdgeType == IwSketchEdgeType.MirrorCurve)
          {
          continue;
          }
        IwSketchEdge skEdge = edge;
        if (skEdge.Classification == IwSketchEdgeClassification.InvisibleReferenced)
          {
          continue;
          }

        IwCurve cur = skEdge.Curve;
        if (cur == null)
          {
          // this shouldn't have to happen becuase the curves should always update as you move points, but seems in certian cases, they dont - brigging this in from the PGA failsafe
          skEdge.UpdateCurve();
          cur = skEdge.Curve;
          }
        if (cur == null)
          {
          continue;
          }

        if (skEdge.Classification == IwSketchEdgeClassification.InvisibleReferenced)
          {
          TessellateCurveIntoMeshDashed(wireframeMesh, sketchSize, cur, skEdge.TrimInterval, chordHeightTolerance,
            angleToleranceDeg, edge.UniqueId, ref meshWireId);
          }
        else
          {
          TessellateCurveIntoMesh(wireframeMesh, cur, chordHeightTolerance, angleToleranceDeg, edge.UniqueId,
            ref meshWireId);
          }

        // loop over the isolines and show them as well
        IwSurface surf = edge.DerivativeSurface;
        // An edge with a derivative surface also draws 21 isolines at fractions 0, 0.05, …, 1 of
        // the domain's y range, all mapped to the edge's UniqueId.
        if (surf != null)
          {
          int numIsolines = 20;
          IwExtent2d uvDomain = surf.NaturalUVDomain;
          IwExtent1d param1D = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);
          IwCurve isocrv = null;
          for (int il = 0; il <= numIsolines; il++)
            {
            double t = (il * 1.0) / (numIsolines * 1.0);
            surf.CreateIsoParametricCurve(IwSrfParamType.UDirection, param1D.Evaluate(t), 0.000001, out isocrv);
            TessellateCurveIntoMesh(wireframeMesh, isocrv, chordHeightTolerance, angleToleranceDeg, edge.UniqueId,
              ref meshWireId);
            }
          }
        }

      int meshPrimitiveId = 0;
      IwTArray<IwSketchPrimitive> primitives = sketch.GetPrimitives();
      // Every graphic curve of each visible primitive is tessellated into the primitive mesh and
      // mapped to the primitive's UniqueId.
      foreach (IwSketchPrimitive primitive in primitives)
        {
        if (primitive.IsVisible == false)
          {
          continue;
          }
        foreach (IwCurve tagCurve in primitive.GraphicCurves)
          {
          TessellateCurveIntoMesh(primitiveMesh, tagCurve, chordHeightTolerance, angleToleranceDeg, primitive.UniqueId, ref meshPrimitiveId);
          }
        }

      wireframeMesh?.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
      verticesMesh?.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
      primitiveMesh?.GenerateMesh(BuiltInVulkanEffects.RoundedLine);

      edgesGCM = wireframeMesh;
      verticesGCM = verticesMesh;
      primitiveGCM = primitiveMesh;

      }

    public static ScreenSpacePointGCM CreateControlPolygonMeshOfSketch(VPGASketchObject sketchObject)
      {
      // One dot per control point of each edge curve over its natural interval, with no ID
      // mapping, at 0.8 of the factory size.
      var verticesMesh = ScreenSpacePointGCM.CreateInFactory(IwColor.FromScRgb(1.0f, 0.8f, 0.0f, 0.8116433f), GraphicsCacheObjType.CrossHatch);
      verticesMesh.SizeInPixelUnits *= 0.8;

      IwTArray<IwSketchEdge> skEdges = new IwTArray<IwSketchEdge>();
      sketchObject.Sketch.GetEdges(skEdges, false);
      foreach (IwSketchEdge edge in skEdges)
        {
        IwCurve cv = edge.Curve;
        if (cv != null)
          {
          IwTArray<IwVector3d> verts = new IwTArray<IwVector3d>();
          cv.GetPolygon(cv.NaturalInterval, verts);
          foreach (IwVector3d vert in verts)
            {
            verticesMesh.Mesh.VBMesh.Vertices.Add(vert);
            }
          }
        }

      verticesMesh.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
      return verticesMesh;
      }

    public static ScreenSpacePointGCM CreateKnotMeshOfSketch(VPGASketchObject sketchObject)
      {
      // One dot per knot value evaluated on the curve, so a repeated knot puts several dots on the
      // same spot.
      var verticesMesh = ScreenSpacePointGCM.CreateInFactory(IwColor.FromScRgb(1.0f, 0.0f, 0.7097585f, 0.8116433f), GraphicsCacheObjType.CrossHatch);
      verticesMesh.SizeInPixelUnits *= 0.8;

      IwTArray<IwSketchEdge> skEdges = new IwTArray<IwSketchEdge>();
      sketchObject.Sketch.GetEdges(skEdges, false);
      IwVector3d pnt = default;
      foreach (IwSketchEdge edge in skEdges)
        {
        IwCurve cv = edge.Curve;
        if (cv != null)
          {
          IwTArray<double> knots = new IwTArray<double>();
          cv.GetKnots(knots);
          foreach (double knot in knots)
            {
            cv.EvaluatePoint(knot, out pnt);
            verticesMesh.Mesh.VBMesh.Vertices.Add(pnt);
            }
          }
        }

      verticesMesh.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
      return verticesMesh;
      }

    /// <summary>
    /// Tessellates the curve into line segments of the wireframe mesh and maps each segment to the edge ID.
    /// </summary>
    /// <param name="wireframeMesh"></param>
    /// <param name="cur"></param>
    /// <param name="chordHeightTolerance"></param>
    /// <param name="angleToleranceDeg"></param>
    /// <param name="edgeID"></param>
    /// <param name="curEdgeId"></param>
    public static void TessellateCurveIntoMesh(ScreenSpaceEdgeGCM wireframeMesh, IwCurve cur, double chordHeightTolerance, double angleToleranceDeg, int edgeID, ref int curEdgeId)
      {
      // Writes a line list: every tessellation point except the ends is added twice, closing one
      // segment and opening the next, with one mapping per segment. Four points give six vertices,
      // three segments and three mappings. The end point is evaluated at normalized parameter 1.0.
      IwTArray<IwVector3d> curveVts = new IwTArray<IwVector3d>();
      cur.Tessellate(cur.NaturalInterval, chordHeightTolerance, angleToleranceDeg, 2, null, curveVts);
      wireframeMesh.Mesh.VBMesh.Vertices.Add(curveVts[0]);
      IwVector3d pnt = default;
      for (int i = 1; i < curveVts.Size - 1; i++)
        {
        wireframeMesh.Mesh.VBMesh.Vertices.Add(curveVts[i]);
        wireframeMesh.Mapper.AddMapping(edgeID, curEdgeId++);
        wireframeMesh.Mesh.VBMesh.Vertices.Add(curveVts[i]);
        }
      cur.EvaluatePointNormalized(1.0, out pnt);
      wireframeMesh.Mesh.VBMesh.Vertices.Add(pnt);
      wireframeMesh.Mapper.AddMapping(edgeID, curEdgeId++);
      }

    /// <summary>
    /// Tessellates the curve over the interval into a dashed line of the wireframe mesh.
    /// </summary>
    /// <param name="wireframeMesh"></param>
    /// <param name="sketchSize"></param>
    /// <param name="cur"></param>
    /// <param name="tessIvl"></param>
    /// <param name="chordHeightTolerance"></param>
    /// <param name="angleToleranceDeg"></param>
    /// <param name="edgeID"></param>
    /// <param name="curEdgeId"></param>
    public static void TessellateCurveIntoMeshDashed(ScreenSpaceEdgeGCM wireframeMesh, double sketchSize, IwCurve cur, IwExtent1d tessIvl, double chordHeightTolerance, double angleToleranceDeg, int edgeID, ref int curEdgeId)
      {
      IwTArray<IwVector3d> curveVts = new IwTArray<IwVector3d>();
      // n is 100 × length / sketchSize truncated, replaced by 11 when below 10, and made odd.
      // Length 30 in a size-100 sketch gives 30, then 31, so 32 points are evaluated evenly over
      // tessIvl.
      double length = cur.ApproximateLength(tessIvl, 10);
      double tess = (100 * length) / sketchSize;

      int n = (int)tess;
      if (n < 10)
        {
        n = 11;
        }
      if (cur.IsClosed(tessIvl) == true)
        {
        tess *= 2;
        }
      if (n % 2 == 0)
        {
        n++;
        }
      IwVector3d pnt = default;
      for (int i = 0; i <= n; i++)
        {
        double paramNorm = (1.0 * i) / (1.0 * n);
        cur.EvaluatePoint(tessIvl.Evaluate(paramNorm), out pnt);
        curveVts.Add(pnt);
        }

      // Consecutive points form segments, and every fourth one stops a quarter of the way along,
      // leaving a gap that gives the dashed look. With 31 segments, segments 4, 8, …, 28 are
      // shortened.
      for (int i = 1; i < curveVts.Size; i++)
        {
        wireframeMesh.Mesh.VBMesh.Vertices.Add(curveVts[i - 1]);
        if ((i % 4) == 0)
          {
          IwVector3d mid = (3 * curveVts[i - 1] + curveVts[i]) / 4.0;
          wireframeMesh.Mesh.VBMesh.Vertices.Add(mid);
          }
        else
          {
          wireframeMesh.Mesh.VBMesh.Vertices.Add(curveVts[i]);
          }
        wireframeMesh.Mapper.AddMapping(edgeID, curEdgeId++);
        }
      }

    /// <summary>
    /// Generates the graphics of the constraint or dimension and adds its curves and text lines to the mesh.
    /// </summary>
    /// <param name="constraintMesh"></param>
    /// <param name="constraint"></param>
    /// <param name="onePixel"></param>
    /// <param name="textSize"></param>
    /// <param name="viewportOrientation"></param>
    /// <param name="chordHeightTolerance"></param>
    /// <param name="angleToleranceDeg"></param>
    /// <param name="curEdgeId"></param>
    public static void TessellateConstraintIntoMesh(ScreenSpaceEdgeGCM constraintMesh, IwConstraintOrDimensionAbstract constraint,
      double onePixel, double textSize, IwAxis2Placement viewportOrientation,
      double chordHeightTolerance, double angleToleranceDeg, ref int curEdgeId)
      {
      // The item's curves and text lines are generated for the given pixel size, text height and
      // orientation. They are then read back and written as line-list segments mapped to the
      // item's UniqueId.
      constraint.GenerateGraphics(onePixel, textSize, viewportOrientation);

      IwTArray<IwCurve> constraintCurves = new IwTArray<IwCurve>();
      constraint.GetConstraintCurves(constraintCurves);

      foreach (IwCurve cur in constraintCurves)
        {
        if(cur != null)
          {
          IwTArray<IwVector3d> curveVts = new IwTArray<IwVector3d>();
          cur.Tessellate(cur.NaturalInterval, chordHeightTolerance, angleToleranceDeg, 2, null, curveVts);
          // Same pairing as TessellateCurveIntoMesh, except the last tessellation point closes the
          // final segment.
          constraintMesh.Mesh.VBMesh.Vertices.Add(curveVts[0]);
          //  Interior vertices go twice
          for (int i = 1; i < curveVts.Size - 1; i++)
            {
            constraintMesh.Mesh.VBMesh.Vertices.Add(curveVts[i]);
            constraintMesh.Mapper.AddMapping(constraint.UniqueId, curEdgeId++);
            constraintMesh.Mesh.VBMesh.Vertices.Add(curveVts[i]);
            }
          constraintMesh.Mesh.VBMesh.Vertices.Add(curveVts.LastElement);
          constraintMesh.Mapper.AddMapping(constraint.UniqueId, curEdgeId++);
          }
        }

      foreach (var skvList in constraint.GraphicTextPolyLines)
        {
        // Text polylines are added as they are, without tessellation; a one-point polyline gives a
        // single zero-length segment.
        constraintMesh.Mesh.VBMesh.Vertices.Add(skvList[0]);
        for (int i = 1; i < skvList.Size - 1; i++)
          {
          constraintMesh.Mesh.VBMesh.Vertices.Add(skvList[i]);

          constraintMesh.Mapper.AddMapping(constraint.UniqueId, curEdgeId++);
          constraintMesh.Mesh.VBMesh.Vertices.Add(skvList[i]);
          }
        constraintMesh.Mesh.VBMesh.Vertices.Add(skvList.LastElement);
        constraintMesh.Mapper.AddMapping(constraint.UniqueId, curEdgeId++);
        }
      }

    #endregion Generate Meshes
    #endregion Override code for hilight parameters
    }
  }
