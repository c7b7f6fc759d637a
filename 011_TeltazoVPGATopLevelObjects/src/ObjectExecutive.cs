/*
 * Tracks which scene objects are selected, both as whole objects and, under the vertex or edge
 * filter, as sub-objects, and keeps a set of named transform gizmos. The selection lives in an
 * ObjectSelection that is created on first use and persisted along with the gizmo orientation; the
 * gizmo dictionary exists only at runtime. Entry points such as Select, SelectAll,
 * SelectWithClosestHit and SelectFilteredSubObjects change the selection, call SetTransformGizmo
 * and then refresh the selection UI. Batch paths raise SelectCallbackAddObjectUIUPdateDisabled so
 * that SelectCallbackAddObject skips its per-object UI refresh. Most queries go through
 * GetSelectedGeometryObjects, and gizmo callbacks move GetSelectedTransformObjects using the state
 * saved by BeginTransformEvent.
 */
using ACadSharp;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltazo;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Persisted under a versioned contract name; only the two PersistedField members, numbered 1 and
/// 2, are stored. The NonSerialized gizmo dictionary and UI flag are not part of that stored state.
/// </summary>
[Serializable]
[PersistedCustomDataAttribute(1)]
[PersistedContractAttribute("psiw.vpgatoplevelobjects.objectexecutive", 1)]
public class ObjectExecutive : AbstractExecutive
{
    #region Public/Private Data Members

    /// <summary>
    /// While true, SelectCallbackAddObject still updates the selection and gizmo but returns before
    /// UpdateSelectionUI, so a batch can refresh the UI once at its end. Every batch path resets it
    /// in a finally block.
    /// </summary>
    [NonSerialized]
    public bool SelectCallbackAddObjectUIUPdateDisabled = false;

    #endregion

    #region Public/Private Data Members

    /// <summary>
    /// Gizmos keyed by name. The dictionary is created lazily by AddGizmo and set back to null by
    /// Dispose and ClearTransformGizmo, so every reader must handle null.
    /// </summary>
    [NonSerialized]
    protected Dictionary<string, Gizmo> m_gizmos;

    [PersistedField(1)]
    private GizmoOrientation m_orientation;
    /// <summary>
    /// Read through CurrentObjectSelection rather than directly, because it can still be null until
    /// that getter first creates it.
    /// </summary>
    [PersistedField(2)]
    public ObjectSelection m_objectSelection;
    #endregion

    #region Public/Private Properties

    /// <summary>
    /// Reports 0 both before any gizmo is added and after the dictionary has been dropped.
    /// </summary>
    public int GizmoCount => m_gizmos == null ? 0 : m_gizmos.Count;

    public GizmoOrientation Orientation
    {
        get
        {
            return m_orientation;
        }
        set
        {
            // The stored value changes first, so SetTransformGizmo already sees the new
            // orientation.
            m_orientation = value;
            SetTransformGizmo();
        }
    }

    public override IwAObject GetTopLevelObject()
    {
        return null;
    }

    public ObjectSelection CurrentObjectSelection
    {
        get
        {
            // Created lazily, bound to this executive. Because of this, the getter never returns
            // null, and the null checks callers make on it never take effect.
            if (m_objectSelection == null)
            {
                m_objectSelection = new ObjectSelection(this);
            }
            return m_objectSelection;
        }
    }
    #endregion

    #region Public/Protected Methods

    public ObjectExecutive(GraphNode owner)
    : base(owner)
    {
        _ = GlobalCore.InsideDBOperation;
    }
    /// <summary>
    /// This routines writes the object to a binary format database
    /// </summary>
    /// <param name="db"></param>
    public override void WriteToDB(IwDatabaseIO db)
    {
        base.WriteToDB(db);

        // Writes a position marker after the base data; ReadFromDB checks it at the same point, so
        // any field added here must be written before the marker and read before ValidatePosition.
        db.SavePosition();
    }

    /// <summary>
    /// This routine re-assembles the object from a binary file format
    /// The members of this class are written in the same order they are read.
    /// First, the base clases read their portion of the object, then this
    /// class reads its data members.
    /// </summary>
    /// <param name="db"></param>
    public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
    {
        base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);

        // Must mirror the SavePosition call in WriteToDB, so that reading and writing stay
        // aligned.
        db.ValidatePosition();
    }

    public override int GetSelectionCount() 
    {
        // Counts selected graph nodes at object level, not sub-objects inside a brep.
        if(CurrentObjectSelection == null)return 0;
        return CurrentObjectSelection.GetSelectedNodes().Size;
    }

    /// <summary>
    /// Returns a face only when exactly one geometry object is selected, it is a VPGABrepObject,
    /// and its own executive reports a single selected face. The out parameter is set only in that
    /// success case and is null otherwise.
    /// </summary>
    public IwFace? GetSingleSelectedFace(out VPGABrepObject? brepObjectOfFace)
    {
        brepObjectOfFace = null;
        IwTArray<AbsGeometricObject> graphNodeArray = GetSelectedGeometryObjects();
        if (graphNodeArray.Size != 1)
            return null;
        if (graphNodeArray[0] is not VPGABrepObject)
            return null;

        VPGABrepObject brepObj = graphNodeArray[0] as VPGABrepObject;
        BrepExecutive? brepExec = brepObj.BrepExec;
        IwFace? face = brepExec.GetSingleSelectedFace();
        if (face != null)
        {
            brepObjectOfFace = brepObj;
            return face;
        }
        return null;
    }

    /// <summary>
    /// Same test as GetSingleSelectedFace, but asks the brep executive for a single selected edge;
    /// the out parameter names the owning brep object.
    /// </summary>
    public IwEdge? GetSingleSelectedEdge(out VPGABrepObject? brepObjectOfFace)
    {
        brepObjectOfFace = null;
        IwTArray<AbsGeometricObject> graphNodeArray = GetSelectedGeometryObjects();
        if (graphNodeArray.Size != 1)
            return null;
        if (graphNodeArray[0] is not VPGABrepObject)
            return null;

        VPGABrepObject brepObj = graphNodeArray[0] as VPGABrepObject;
        BrepExecutive? brepExec = brepObj.BrepExec;
        IwEdge? edge = brepExec.GetSingleSelectedEdge();
        if (edge != null)
        {
            brepObjectOfFace = brepObj;
            return edge;
        }
        return null;
    }

    /// <summary>
    /// Builds the status bar text. Under a sub-object filter it reports sub-object selections; if
    /// none exist, it falls through to the object-level summary below.
    /// </summary>
    public override string GetStatusString()
    {
        var selectedObjects = GetSelectedGeometryObjects();
        if (ActiveSelectionFilter != TopologyType.Object)
        {
            var subObjectDetails = new List<(AbsGeometricObject Object, string Status)>();

            foreach (AbsGeometricObject obj in selectedObjects)
            {
                // Only objects whose current selection is a brep selection with at least one entry
                // are reported; any other object is ignored here.
                AbstractBrepSelection? selection = obj.AbsExecutive?.CurrentSelection as AbstractBrepSelection;
                if (selection != null && selection.GetSelectionCount() > 0)
                {
                    subObjectDetails.Add((obj, BrepExecutive.GetSelectionStatusString(selection, obj.PointInWorldSpace)));
                }
            }

            if (subObjectDetails.Count == 1)
            {
                return subObjectDetails[0].Status;
            }

            if (subObjectDetails.Count > 1)
            {
                // Several objects have sub-object selections, so each status is prefixed with its
                // object name. For example, two objects give "A: status; B: status".
                return string.Join("; ", subObjectDetails.Select(detail => detail.Object.Name + ": " + detail.Status));
            }
        }

        {
            if (selectedObjects.Size > 1)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} Objects Selected: ", selectedObjects.Size);
                for (int ii = 0; ii < selectedObjects.Size; ii++)
                {
                    sb.AppendFormat("({0}); ", selectedObjects[ii].ToString());
                    // Stops after the entry at index 4, so at most five objects are listed, with
                    // "..." appended after the fifth. For seven selected, entries 0 through 4 are
                    // written and then "...".
                    if (ii > 3)
                    {
                        sb.AppendFormat("...");
                        break;
                    }
                }
                return sb.ToString();
            }
            else
            if (selectedObjects.Size == 1)
            {
                AbsGeometricObject geoObj = selectedObjects[0];
                if(geoObj != null)
                {
                    var selectedNodes = CurrentObjectSelection.GetSelectedNodes();
                    // The bounding box form is used only when one node is selected and it is a
                    // top-level command whose geometry is this same brep or reference object.
                    // Selecting the object itself falls back to GetObjectStatusString.
                    AbstractTopLevelCommand? topCmd =
                        selectedNodes.Size == 1 ? selectedNodes[0] as AbstractTopLevelCommand : null;
                    if (topCmd != null && topCmd.GeometryObject == geoObj &&
                        (geoObj is VPGABrepObject || geoObj is VPGAReferenceObject))
                    {
                        return geoObj.GetBoundingBoxStatusString(topCmd.Name);
                    }
                    else
                    {
                        return geoObj.GetObjectStatusString();
                    }
                }
            }
        }
        return "Nothing Currently Selected";
    }

    public override void ClearSelection()
    {
        // Make list of objects that are unselected for later flagging of graphic attributes invalid.
        IwTArray<AbsGeometricObject> objectsToInvalidate = GetSelectedGeometryObjects();

        // Call base class
        base.ClearSelection();

        if (objectsToInvalidate != null)
        {
            foreach (AbsGeometricObject geoObj in objectsToInvalidate)
            {
                geoObj.Invalidate(ValidationTypes.GraphicAttributes);
                if(geoObj.AbsExecutive != null)
                    geoObj.AbsExecutive.ClearSelection();
            }
            CurrentObjectSelection.Clear();
        }

        GlobalCore.UICallback?.SetRibbonWindowStatus("No Objects Selected");

    }

    protected override void OnSelectionChanged()
    {
    }

    // Restores types of sub-objects to be selected back to geometric objects.
    public void ResetSelection()
    {
        Global.HitUnderMouse = null;
        // Make list of selected objects that will be flagged for validation after being unselected.
        IwTArray<AbsGeometricObject> objectsToInvalidate = GetSelectedGeometryObjects();

        CurrentObjectSelection.Clear();

        if (objectsToInvalidate != null)
        {
            foreach (AbsGeometricObject geoObj in objectsToInvalidate)
            {
                if (geoObj != null)
                {
                    geoObj.Invalidate(ValidationTypes.GraphicAttributes);
                }
            }
        }
        SetTransformGizmo();

        GlobalCore.UICallback.UpdateSelectionUI(this);

        GlobalCore.UICallback?.SetRibbonWindowStatus("No Objects Selected");

    }
    /// <summary>
    /// A geometric object or part history container is switched on directly, and a top-level
    /// command stands in for its geometry object. Any other node, or null, selects nothing, but the
    /// gizmo and UI are still refreshed.
    /// </summary>
    public void Select(GraphNode node, SelectAction action)
    {
        if (node != null)
        {
            if (node is AbsGeometricObject)
                (node as AbsGeometricObject).SelectionOn(action);
            else
            if (node is PartHistoryContainer)
            {
                node.SelectionOn(action);
            }
            else
            if (node != null && node as AbstractTopLevelCommand != null)
            {
                AbsGeometricObject geomObj = (node as AbstractTopLevelCommand).GeometryObject;
                if (geomObj != null)
                    geomObj.SelectionOn(action);
            }
        }

        SetTransformGizmo();

        GlobalCore.UICallback.UpdateSelectionUI(this);
    }

    /// <summary>
    /// Under the Object filter, a non-null node with AddToSelectionList is added. Every other
    /// action, including a null node, toggles that node in the object selection. Under any other
    /// filter, the node must be an AbsGeometricObject that resolves the hit to a sub-object itself.
    /// </summary>
    public void SelectWithClosestHit(SelectionHit hit, GraphNode node, SelectAction action)
    {
        if (ActiveSelectionFilter == TopologyType.Object)
        {
            if(node != null && action == SelectAction.AddToSelectionList)
            {
                node.SelectionOn(action);
            }
            else
            {
                CurrentObjectSelection.ToggleNodeSelection(node);
            }
        }
        else
            (node as AbsGeometricObject).SelectObjSubObjWithClosestHit(hit, action, ActiveSelectionFilter);

        SetTransformGizmo();

        GlobalCore.UICallback.UpdateSelectionUI(this);
    }

    /// <summary>
    /// Suspends view repaints and object viewer updates for the whole batch, then restores the
    /// saved repaint flag and repaints once. A clearing action resets the selection first, and each
    /// object is then added on top of it.
    /// </summary>
    public void Select<T>(IwTArray<T> objects, SelectAction action) where T : GraphNode
    {
        bool repaintAllDisabled = GlobalCore.RepaintAllViewsDisabled;
        GlobalCore.RepaintAllViewsDisabled = true;
        GlobalCore.UICallback.SetUpdatingDisabledObjectViewer(true);

        try
        {
            if (action == SelectAction.ClearSelectionListFirst)
                ResetSelection();

            SelectCallbackAddObjectUIUPdateDisabled = true;
            try
            {
                foreach (T obj in objects)
                {
                    // Per-object callbacks skip their UI refresh here because the flag is raised,
                    // so the final UpdateSelectionUI below is the only refresh.
                    obj.SelectionOn(SelectAction.AddToSelectionList); // Additive selection for each object in the collection
                }
            }
            finally
            {
                SelectCallbackAddObjectUIUPdateDisabled = false;
            }

            SetTransformGizmo();

        }
        finally
        {
            GlobalCore.UICallback.SetUpdatingDisabledObjectViewer(false);
            GlobalCore.RepaintAllViewsDisabled = repaintAllDisabled;
            Global.RepaintAllViews();
        }

        GlobalCore.UICallback.UpdateSelectionUI(this);
    }

    /// <summary>
    /// Under the vertex or edge filter, SelectFilteredSubObjects does the work and returns true, so
    /// object-level select-all runs only for the other filters.
    /// </summary>
    public void SelectAll()
    {
        if (SelectFilteredSubObjects())
            return;

        ResetSelection();

        SelectCallbackAddObjectUIUPdateDisabled = true;
        try
        {
            IwTArray<AbsGeometricObject> visibleObjects = new IwTArray<AbsGeometricObject>();
            // The false argument is passed on to the tree query unchanged. Objects that are not
            // selectable or not visible are then left out here.
            foreach (AbsGeometricObject obj in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
            {
                if (obj.IsNodeSelectable && obj.IsNodeVisible)
                {
                    visibleObjects.Add(obj);
                }
            }
            Select(visibleObjects, SelectAction.ClearSelectionListFirst);
        }
        finally
        {
            SelectCallbackAddObjectUIUPdateDisabled = false;
        }

        SetTransformGizmo();

        GlobalCore.UICallback.UpdateSelectionUI(this);
    }

    /// <summary>
    /// Selects vertices or edges across all visible occurrences, optionally limited to those that
    /// meet a fence. It returns false at once for any other filter; otherwise it returns true, even
    /// if nothing was selected. The incoming repaint and UI-flag values are saved and restored
    /// rather than forced to false, so it can run inside another batch.
    /// </summary>
    public bool SelectFilteredSubObjects(IwPseudoBox? fence = null, bool mustBeFullyInside = false,
                                         SelectAction action = SelectAction.ClearSelectionListFirst,
                                         Func<IwVector3d, IwVector3d>? projectWorldPoint = null)
    {
        TopologyType filter = ActiveSelectionFilter;
        if (filter != TopologyType.Vertex && filter != TopologyType.Edge)
            return false;

        // Remember incoming global states and turn off immediate-refresh callbacks for the batch.
        bool repaintAllDisabled = GlobalCore.RepaintAllViewsDisabled;
        bool selectUIUpdateDisabled = SelectCallbackAddObjectUIUPdateDisabled;
        GlobalCore.RepaintAllViewsDisabled = true;
        SelectCallbackAddObjectUIUPdateDisabled = true;
        try
        {
            // A fresh filtered selection clears everything else. Incremental actions (Shift extend,
            // Ctrl toggle) keep the existing selection as the start set.
            if (action == SelectAction.ClearSelectionListFirst)
            {
                // ClearSelection also clears every object's sub-object selection, so a fresh
                // filtered pick starts from nothing.
                ClearSelection();
                ActiveSelectionFilter = filter; // ClearSelection resets the filter.
            }

            foreach (AbsGeometricObject occurrence in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
            {
                if (!occurrence.IsNodeSelectable || !occurrence.IsNodeVisible)
                    continue;

                bool hideSubObjs = filter == TopologyType.Vertex ? occurrence.HideVertices : occurrence.HideEdges;
                if (hideSubObjs)
                    continue; // Sub-objects of this type are deliberately hidden for this occurrence.

                using AbstractTopologySelection? candidates = occurrence.AbsExecutive?.CreateSelection(filter);
                if (candidates == null || candidates.SelectionType != filter)
                    continue;
                candidates.SelectAll();
                using IwTArray<IIdentifiable> visibleObjects = candidates.GetSelectedObjects();

                // Sub-objects already selected on this occurrence are kept when its current
                // selection is of the same type.
                bool seedFromCurrent = IsObjectSelected(occurrence)
                    && occurrence.AbsExecutive?.CurrentSelection?.SelectionType == filter;

                using AbstractTopologySelection selection =
                    seedFromCurrent ? occurrence.AbsExecutive!.CurrentSelection!.Copy()
                                    : occurrence.AbsExecutive!.CreateSelection(filter)!;
                HashSet<int> selectedTopologyIds = new HashSet<int>();

                for (int s = 0; s < visibleObjects.Size; s++)
                {
                    IIdentifiable topology = visibleObjects[s];
                    if (candidates.IsSubObjectHidden(topology.UniqueId))
                        continue; // Individually hidden by the current selection mode.
                    IwListNode? iwObject = topology as IwListNode;
                    if (iwObject != null && !iwObject.IsVisible)
                        continue;
                    if (fence != null && !SubObjectIntersectsFence(occurrence, topology, fence.Value,
                                                                   mustBeFullyInside, projectWorldPoint))
                        continue;

                    // The two half-edges are both candidate objects but one topological edge.
                    IwPolyEdge polyEdge = topology as IwPolyEdge;
                    // Both half-edges map to the smaller of the two ids, so the set keeps one of
                    // them. For half-edges 12 and 37, both give 12, and the second one is skipped.
                    int selectionIdentity = polyEdge != null && polyEdge.Radial != null
                        ? Math.Min(topology.UniqueId, polyEdge.Radial.UniqueId)
                        : topology.UniqueId;
                    if (!selectedTopologyIds.Add(selectionIdentity))
                        continue;

                    if (action == SelectAction.ToggleSelection)
                        selection.ToggleIndex(topology.UniqueId); // Extend/deselect against the seeded selection.
                    else
                        selection.Add(topology.UniqueId);
                }

                // Nothing qualified on this occurrence, so its existing selection is left exactly
                // as it was and no command is sent.
                if (selectedTopologyIds.Count == 0)
                    continue;

                // Resets the first and second picked markers to -1, because a batch selection has
                // no pick order.
                selection.FirstObjectSelected = -1;
                selection.SecondObjectSelected = -1;
                SelectionCmd selCmd = new SelectionCmd(occurrence.AbsExecutive!, selection);
                selCmd.Send();

                // After a toggle the selection can end up empty, in which case the occurrence is
                // dropped from the object selection instead of being added.
                if (selection.GetSelectionCount() > 0)
                    CurrentObjectSelection.AddObject(occurrence);
                else
                    CurrentObjectSelection.RemoveObject(occurrence);
                occurrence.Invalidate(ValidationTypes.GraphicAttributes);
            }

            SetTransformGizmo();
        }
        finally
        {
            SelectCallbackAddObjectUIUPdateDisabled = selectUIUpdateDisabled;
            GlobalCore.RepaintAllViewsDisabled = repaintAllDisabled;
        }

        // These refreshes run only after a normal finish; if an exception leaves the loop, the
        // flags are restored but the UI is not refreshed.
        GlobalCore.UICallback.UpdateSelectionUI(this);
        GlobalCore.UICallback.RefreshObjectViewerSelections();
        Global.RepaintAllViews();
        return true;
    }

    /// <summary>
    /// Selects the sub-objects of the active type whose projected screen-space geometry falls inside a
    /// screen rectangle (drag direction picks the criterion): left-to-right = fully enclosed,
    /// right-to-left = crossing. Behind-camera sub-objects never qualify.
    /// </summary>
    public bool SelectFilteredSubObjectsInScreenBox(IwVector2d start, IwVector2d end, SelectAction action)
    {
        // Fence selection applies only to vertices and edges; returning false lets the caller fall
        // back to object picking.
        if (ActiveSelectionFilter != TopologyType.Vertex && ActiveSelectionFilter != TopologyType.Edge)
            return false;

        IwPseudoBox fence = new IwPseudoBox();
        fence.Init();
        // X and Y come from the two corners in either order, and Z spans every value so depth
        // never excludes a point. Dragging from (300,100) to (100,250) gives x in [100,300] and y
        // in [100,250], and because start.x is greater than end.x, crossing mode is used.
        fence.SetIntervals(
            new IwExtent1d(Math.Min(start.x, end.x), Math.Max(start.x, end.x)),
            new IwExtent1d(Math.Min(start.y, end.y), Math.Max(start.y, end.y)),
            new IwExtent1d(double.MinValue, double.MaxValue));

        // Projects world points to the screen, guarding against points behind the eye.
        Viewport viewport = Global.ActiveViewport;
        // Sample points reach the lambda already in world space, so this matrix built from a
        // default IwAxis2Placement is passed to ProjectWorldToScreen.
        IwMatrix identity = new IwAxis2Placement(false).GetIwMatrixWithScale();
        Func<IwVector3d, IwVector3d> projectWorldPoint = (worldPoint) =>
        {
            if (viewport.Camera.IsPerspectiveProjection)
            {
                IwVector3d rayDirection = viewport.Camera.LookAtPoint - viewport.Camera.EyePoint;
                // A point is treated as behind the eye when its offset from the eye has a dot
                // product of zero or less with the view direction. Such points come back as NaN
                // and fail every fence test. Non-perspective cameras skip this check.
                if ((worldPoint - viewport.Camera.EyePoint).Dot(rayDirection) <= 0.0)
                    return new IwVector3d(double.NaN, double.NaN, double.NaN);
            }
            return viewport.ProjectWorldToScreen(worldPoint, identity);
        };

        return SelectFilteredSubObjects(fence, mustBeFullyInside: start.x < end.x, action, projectWorldPoint);
    }

    /// <summary>
    /// Tests a sub-object's local-space sample points against a world-space pick pseudobox, sampling the
    /// vertex/curve locations through the occurrence's world placement. With a projection supplied (screen-box
    /// selection) the pseudobox is interpreted in the projected points' screen space instead.
    /// </summary>
    static bool SubObjectIntersectsFence(AbsGeometricObject occurrence, IIdentifiable topology, IwPseudoBox fence,
                                         bool mustBeFullyInside, Func<IwVector3d, IwVector3d>? projectWorldPoint)
    {
        // Turns a local sample into world space with the occurrence placement, then into screen
        // space when a projection is given, so the fence and the samples share one space.
        IwVector3d SamplePoint(IwVector3d localPt)
        {
            IwVector3d worldPt = occurrence.PointInWorldSpace(localPt);
            if (projectWorldPoint != null)
                return projectWorldPoint(worldPt); // Behind-the-eye points come back with NaN coords.
            return worldPt;
        }

        // NaN or infinite coordinates mark a point that cannot be placed, and such a point counts
        // as outside.
        bool FiniteXyz(IwVector3d pt) => double.IsFinite(pt.x) && double.IsFinite(pt.y) && double.IsFinite(pt.z);

        using var localSamples = new IwTArray<IwVector3d>();

        // Brep topology objects sample their actual local-space placement. A plain polygon line
        // must keep its straight start/end when selection fencing samples it.
        if (topology is IwVertex brepVertex)
            localSamples.Add(brepVertex.Point);
        else if (topology is IwPolyVertex polyVertex)
            localSamples.Add(polyVertex.Point);
        else if (topology is IwMeshVertex meshVertex)
            localSamples.Add(meshVertex.Point);
        else if (topology is IwSketchVertex sketchVertex)
            localSamples.Add(sketchVertex.Point);
        else if (topology is IwEdge edge)
            edge.Curve?.Tessellate(edge.Interval, 0.0, 5.0, 100, null, localSamples);
        else if (topology is IwPolyEdge polyEdge)
        {
            localSamples.Add(polyEdge.StartPoint);
            localSamples.Add(polyEdge.EndPoint);
        }
        else if (topology is IwSketchEdge sketchEdge)
            sketchEdge.Curve?.Tessellate(sketchEdge.Curve.NaturalInterval, 0.0, 5.0, 100, null, localSamples);
        else
            return false;

        if (localSamples.Size == 0)
            return false;

        IwVector3d previousPoint = SamplePoint(localSamples[0]);
        // The first sample decides early: in full-inside mode, a first point outside rejects the
        // sub-object; in crossing mode, a first point inside accepts it.
        bool anyIn = FiniteXyz(previousPoint) && fence.ContainsPoint3d(previousPoint, 1.0e-12);
        if (mustBeFullyInside && !anyIn)
            return false;
        if (!mustBeFullyInside && anyIn)
            return true;

        for (int ii = 1; ii < localSamples.Size; ii++)
        {
            IwVector3d point = SamplePoint(localSamples[ii]);
            bool nowIn = FiniteXyz(point) && fence.ContainsPoint3d(point, 1.0e-12);
            if (mustBeFullyInside && !nowIn)
                return false;
            if (!mustBeFullyInside)
            {
                // A long edge can cross the fence while both endpoints lie just outside it.
                if (nowIn || (FiniteXyz(previousPoint) && FiniteXyz(point) &&
                              fence.IntersectsSegment(previousPoint, point)))
                    return true;
            }
            previousPoint = point;
        }

        // Reaching this point means every sample was inside in full-inside mode. In crossing mode
        // it means no sample or segment touched the fence; a single-point vertex outside the fence
        // ends here as false.
        return mustBeFullyInside; // AND mode: every sample fell inside the fence.
    }

    // Inverts the current selection
    public void InvertSelection()
    {
        SelectCallbackAddObjectUIUPdateDisabled = true;
        try
        {
            // Each object is checked directly, not through its ancestors, and hidden objects that
            // are not selected stay unselected.
            foreach (AbsGeometricObject geoObj in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
            {
                if (CurrentObjectSelection.IsObjectSelected(geoObj))
                    geoObj.SelectionOff();
                else if (geoObj.IsNodeVisible)
                    geoObj.SelectionOn(SelectAction.AddToSelectionList);
            }
        }
        finally
        {
            SelectCallbackAddObjectUIUPdateDisabled = false;
        }
        SetTransformGizmo();

        GlobalCore.UICallback.UpdateSelectionUI(this);
    }

    // Hide all selected objects.
    public void HideSelection()
    {
        // GetSelectedGeometryObjects builds a new array, so switching selection off inside the
        // loop does not change the collection being walked.
        foreach (AbsGeometricObject geoObj in GetSelectedGeometryObjects())
        {
            geoObj.IsNodeVisible = false;
            geoObj.SelectionOff();
        }
    }

    // Unhide all hidden objects.
    public void UnhideAll()
    {
        // Goes over every object in the container, not only the visible tree that the selection
        // methods walk.
        foreach (GraphNode node in Global.OpenContext.GraphicObjContainer.GetAllObjects())
        {
            node.IsNodeVisible = true;
        }
    }
    // Adds an object to the application-level selection list.
    public void SelectCallbackAddObject(GraphNode node, SelectAction action)
    {
        // Resets the selection before anything is added, even when node is null.
        if (action == SelectAction.ClearSelectionListFirst)
            ResetSelection();
        if (node != null)
        {
            // Toggle removes the node only when it is already selected and the selection type is
            // Object; in every other case the node is added.
            if (action == SelectAction.ToggleSelection && CurrentObjectSelection.IsObjectSelected(node) &&
                CurrentSelectionType == TopologyType.Object)
                CurrentObjectSelection.RemoveObject(node);
            else
                CurrentObjectSelection.AddObject(node);
            // The node and all its descendants are invalidated so that each rebuilds its graphic
            // attributes for the new selection state.
            InvalidateGraphicAttributesIncludingDescendants(node);

            OnSelectionChanged();
        }

        SetTransformGizmo();
        if (SelectCallbackAddObjectUIUPdateDisabled)
            return;

        GlobalCore.UICallback.UpdateSelectionUI(this);
    }

    // Removes an object from the application-level selection list.
    public void SelectCallbackRemoveObject(GraphNode node)
    {
        // Unlike SelectCallbackAddObject, this always refreshes the UI and ignores the batch flag.
        if (node != null && CurrentObjectSelection != null)
        {
            CurrentObjectSelection.RemoveObject(node);
            InvalidateGraphicAttributesIncludingDescendants(node);
        }

        SetTransformGizmo();

        GlobalCore.UICallback.UpdateSelectionUI(this);
    }

    // Removes an object from the application-level selection list.
    public void RemoveObject(GraphNode node)
    {
        // Removes the node only: no invalidation, gizmo update or UI refresh follows.
        if (CurrentObjectSelection != null)
            CurrentObjectSelection.RemoveObject(node);
    }

    /// <summary>
    /// Walks from the node up through its parents, so a part inside a selected assembly counts as
    /// selected even though only the assembly is in the list.
    /// </summary>
    public bool IsObjectSelected(GraphNode node)
    {
        if (CurrentObjectSelection == null || node == null)
            return false;
        GraphNode? cur = node;
        while (cur != null)
        {
            if (CurrentObjectSelection.IsObjectSelected(cur))
                return true;
            cur = cur.Parent;
        }
        return false;
    }

    /// <summary>
    /// Recursive depth-first walk; a node with null Children ends that branch.
    /// </summary>
    public void InvalidateGraphicAttributesIncludingDescendants(GraphNode node)
    {
        if (node == null)
            return;

        node.Invalidate(ValidationTypes.GraphicAttributes);

        if (node.Children == null)
            return;

        foreach (GraphNode childNode in node.Children)
        {
            InvalidateGraphicAttributesIncludingDescendants(childNode);
        }
    }

    public void ComputeSelectionBox(out IwExtent3d selectionBox)
    {
        // The box is initialized first, so an empty selection returns it in its initialized state
        // and the union below leaves it unchanged.
        selectionBox = new IwExtent3d();
        selectionBox.Init();

        IwTArray<AbsGeometricObject> graphNodeArray = GetSelectedGeometryObjects();
        if (graphNodeArray.Size > 0)
        {
            foreach (AbsGeometricObject geoObj in graphNodeArray)
            {
                selectionBox.Union(geoObj.WorldSpaceBoundingBox, ref selectionBox);
            }
        }
    }

    /// <summary>
    /// Returns the raw selected nodes, plus face group objects when a mesh is being edited and its
    /// current selection is a face group selection.
    /// </summary>
    public IwTArray<GraphNode> GetSelectedNodes()
    {
        if (CurrentObjectSelection == null)
            return new IwTArray<GraphNode>();
        IwTArray<GraphNode> nodes = CurrentObjectSelection.GetSelectedNodes();
        // If face groups of the mesh object being edited are selected, their face group objects
        // are added to the returned selection.
        VPGAMeshObject meshObj = Global.CurrentEditingObject as VPGAMeshObject;
        if (meshObj != null)
        {
            MeshFaceGroupSelection faceGroupSel = meshObj.MeshExec.CurrentSelection as MeshFaceGroupSelection;
            if (faceGroupSel != null)
            {
                IwTArray<MeshFaceGroup> selectedFaceGroups = faceGroupSel.GetSelectedFaceGroups();
                if (selectedFaceGroups != null && selectedFaceGroups.Size > 0)
                {
                    // Assumes the edited mesh's parent is a MeshContainerCmd; each face group
                    // object whose group is in the selected set is appended.
                    foreach (VPGAMeshFaceGroupObject faceGroupObj in (meshObj.Parent as MeshContainerCmd).GetAllMeshFaceGroupObjects())
                    {
                        MeshFaceGroup faceGroup = faceGroupObj.GetMeshFaceGroup();
                        if (selectedFaceGroups.Contains(faceGroup))
                        {
                            nodes.Add(faceGroupObj);
                        }
                    }
                }
            }
        }
        return nodes;
    }

    /// <summary>
    /// Lists what a transform should move: selected assemblies plus the expanded geometry objects,
    /// with every object that has a selected assembly anywhere above it left out. For example,
    /// selecting assembly A gives A itself, while its member parts, which
    /// GetSelectedGeometryObjects also yields, are dropped because A is their ancestor.
    /// </summary>
    public IwTArray<AbsGeometricObject> GetSelectedTransformObjects()
    {
        HashSet<VPGAAssemblyObject> selectedAssemblies = CurrentObjectSelection.GetSelectedNodes().OfType<VPGAAssemblyObject>().ToHashSet();
        IwTArray<AbsGeometricObject> transformables = new IwTArray<AbsGeometricObject>();
        foreach (AbsGeometricObject obj in
            selectedAssemblies.Cast<AbsGeometricObject>().Concat(GetSelectedGeometryObjects()))
        {
            bool underSelectedAssembly = false;
            for (GraphNode? parent = obj.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is VPGAAssemblyObject assembly && selectedAssemblies.Contains(assembly))
                {
                    underSelectedAssembly = true;
                    break;
                }
            }
            if (!underSelectedAssembly)
                transformables.AddUnique(obj);
        }
        return transformables;
    }

    /// <summary>
    /// Resolves every selected node to geometry: an assembly gives its GeometryObjects, a geometric
    /// object gives itself, a command gives its GeometryObject, and any other node gives all its
    /// descendant geometry objects except assemblies. AddUnique removes duplicates.
    /// </summary>
    public IwTArray<AbsGeometricObject> GetSelectedGeometryObjects()
    {
        if (CurrentObjectSelection == null)
            return new IwTArray<AbsGeometricObject>();
        IwTArray<GraphNode> graphNodeArray = CurrentObjectSelection.GetSelectedNodes();

        IwTArray<AbsGeometricObject> geomObjectArray = new IwTArray<AbsGeometricObject>();

        foreach (GraphNode node in graphNodeArray)
        {
            // Selected assemblies contribute their geometry objects.
            VPGAAssemblyObject assembly = node as VPGAAssemblyObject;
            if (assembly != null)
            {
                foreach (AbsGeometricObject geometryObject in assembly.GeometryObjects)
                {
                    geomObjectArray.AddUnique(geometryObject);
                }
                continue;
            }
            if (node is AbsGeometricObject)
                geomObjectArray.AddUnique(node as AbsGeometricObject);
            else
            {
                AbsGeometricObject geomObj = (node as AbstractTopLevelCommand)?.GeometryObject;
                if (geomObj != null)
                    geomObjectArray.AddUnique(geomObj);
                else
                {
                    foreach (AbsGeometricObject childObj in node.GetChildrenRecursive<AbsGeometricObject>())
                    {
                        if (childObj is not VPGAAssemblyObject)
                            geomObjectArray.AddUnique(childObj);
                    }
                }
            }
        }
        return geomObjectArray;
    }

    /// <summary>
    /// Like the other single and all-selected helpers below, this reads the open context's
    /// ObjectExec rather than this instance. It returns null unless exactly one geometry object is
    /// selected and it is a SubD object.
    /// </summary>
    public VPGASubDObject GetSingleSelectedSubDObject()
    {
        var selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        if (selectedObjects == null || selectedObjects.Size != 1)
            return null;
        VPGASubDObject subDObject = selectedObjects[0] as VPGASubDObject;
        if (subDObject == null)
            return null;
        return subDObject;
    }

    public GraphNode GetSingleSelectedNode()
    {
        var selectedNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();
        if (selectedNodes == null || selectedNodes.Size != 1)
            return null;
        return selectedNodes[0];
    }

    public AbsGeometricObject GetSingleSelectedObject()
    {
        var selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        if (selectedObjects == null || selectedObjects.Size != 1)
            return null;
        return selectedObjects[0];
    }

    /// <summary>
    /// Compares the exact runtime type, so a subclass of selType does not match.
    /// </summary>
    public AbsGeometricObject GetSingleSelectedObjectOfType(Type selType)
    {
        var selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        if (selectedObjects == null || selectedObjects.Size != 1)
            return null;
        if (selectedObjects[0].GetType() == selType)
            return selectedObjects[0];
        return null;
    }

    public VPGAMeshObject GetSingleSelectedMeshObject()
    {
        var selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        if (selectedObjects == null || selectedObjects.Size != 1)
            return null;
        return selectedObjects[0] as VPGAMeshObject;
    }    

    /// <summary>
    /// Null when zero or several objects are selected, or when the single object is not a brep.
    /// </summary>
    public VPGABrepObject? GetSingleSelectedBrepObject()
    {
        VPGABrepObject? selBrepObject = null;
        IwTArray<AbsGeometricObject> graphNode = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        if (graphNode != null)
        {
            if (graphNode.Size == 1)
            {
                selBrepObject = graphNode[0] as VPGABrepObject;
            }
        }
        return selBrepObject;
    }
    /// <summary>
    /// Null unless exactly one object is selected and it is a construction plane.
    /// </summary>
    public VPGAConstructionPlane? GetSingleSelectedCplaneObject()
    {
        VPGAConstructionPlane? selBrepObject = null;
        IwTArray<AbsGeometricObject> graphNode = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        if (graphNode != null)
        {
            if (graphNode.Size == 1)
            {
                selBrepObject = graphNode[0] as VPGAConstructionPlane;
            }
        }
        return selBrepObject;
    }

    /// <summary>
    /// Keeps only reference objects, whatever they reference.
    /// </summary>
    public IwTArray<VPGAReferenceObject> GetAllSelectedRefObjects()
    {
        IwTArray<VPGAReferenceObject> brepGeometricObjects = new IwTArray<VPGAReferenceObject>();
        VPGAReferenceObject brepObject = null;
        IwTArray<AbsGeometricObject> graphNode = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        foreach (AbsGeometricObject geomObj in graphNode)
        {
            brepObject = geomObj as VPGAReferenceObject;
            if (brepObject != null)
            {
                brepGeometricObjects.Add(brepObject);
            }
        }
        return brepGeometricObjects;
    }
    public IwTArray<AbsGeometricObject> GetAllSelectedBrepObjectsOrRefs()
    {
        IwTArray<AbsGeometricObject> brepGeometricObjects = new IwTArray<AbsGeometricObject>();
        VPGABrepObject brepObject = null;
        IwTArray<AbsGeometricObject> graphNode = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        foreach (AbsGeometricObject geomObj in graphNode)
        {
            brepObject = geomObj as VPGABrepObject;
            // Only exact brep objects and the bodies the commands make are accepted, or
            // references whose target is a brep; other brep subclasses are excluded.
            if (brepObject != null && (brepObject.GetType() == typeof(VPGABrepObject) || brepObject is VPGARealBrepObject))
            {
                brepGeometricObjects.Add(brepObject);
            }
            else
            {
                VPGAReferenceObject refObj = geomObj as VPGAReferenceObject;
                // A reference is kept when its target is a VPGABrepObject or any subclass of it;
                // the exact-type check above applies only to directly selected objects.
                if(refObj != null && refObj.ObjectBeingReferenced is VPGABrepObject)
                {
                    brepGeometricObjects.Add(refObj);
                }
            }
        }
        return brepGeometricObjects;
    }

    /// <summary>
    /// Keeps every selected face group object; other selected objects are ignored.
    /// </summary>
    public IwTArray<VPGAMeshFaceGroupObject> GetAllSelectedMeshFaceGroupObjects()
    {
        IwTArray<VPGAMeshFaceGroupObject> MeshGeometricObjects = new IwTArray<VPGAMeshFaceGroupObject>();
        VPGABrepObject brepObject = null;
        IwTArray<AbsGeometricObject> graphNode = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        foreach (AbsGeometricObject geomObj in graphNode)
        {
            brepObject = geomObj as VPGAMeshFaceGroupObject;
            if (brepObject != null)
            {
                MeshGeometricObjects.Add(brepObject as VPGAMeshFaceGroupObject);
            }
        }
        return MeshGeometricObjects;
    }

    /// <summary>
    /// Unlike GetAllSelectedBrepObjectsOrRefs, every brep subclass is accepted and references are
    /// not.
    /// </summary>
    public IwTArray<VPGABrepObject> GetAllSelectedBrepObjects()
    {
        IwTArray<VPGABrepObject> brepGeometricObjects = new IwTArray<VPGABrepObject>();
        VPGABrepObject brepObject = null;
        IwTArray<AbsGeometricObject> graphNode = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        foreach (AbsGeometricObject geomObj in graphNode)
        {
            brepObject = geomObj as VPGABrepObject;
            if (brepObject != null)
            {
                brepGeometricObjects.Add(brepObject);
            }
        }
        return brepGeometricObjects;
    }
    public IwTArray<VPGASubDObject> GetAllSelectedSubDObjects()
    {
        IwTArray<VPGASubDObject> meshGeometricObjects = new IwTArray<VPGASubDObject>();
        VPGASubDObject meshObject = null;
        IwTArray<AbsGeometricObject> graphNode = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        foreach (AbsGeometricObject geomObj in graphNode)
        {
            meshObject = geomObj as VPGASubDObject;
            if (meshObject != null)
            {
                meshGeometricObjects.Add(meshObject);
            }
        }
        return meshGeometricObjects;
    }
    public IwTArray<VPGAMeshObject> GetAllSelectedMeshObjects()
    {
        IwTArray<VPGAMeshObject> meshGeometricObjects = new IwTArray<VPGAMeshObject>();
        VPGAMeshObject meshObject = null;
        IwTArray<AbsGeometricObject> graphNode = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
        foreach (AbsGeometricObject geomObj in graphNode)
        {
            meshObject = geomObj as VPGAMeshObject;
            if (meshObject != null)
            {
                meshGeometricObjects.Add(meshObject);
            }
        }
        return meshGeometricObjects;
    }

    /// <summary>
    /// Null when the selection does not hold exactly one object, or when that object is not a T.
    /// </summary>
    public T GetSingleSelectedObject<T>() where T : AbsGeometricObject
    {
        T obj = null;
        IwTArray<AbsGeometricObject> selectedObjects = GetSelectedGeometryObjects();
        if (selectedObjects != null)
        {
            if (selectedObjects.Size == 1)
            {
                obj = selectedObjects[0] as T;
            }
        }
        return obj;
    }
    /// <summary>
    /// If getAnyInList is false, the result is all or nothing: the first object that is not a T
    /// empties the result. With a brep, a mesh and a brep selected, asking for breps returns an
    /// empty array, and with getAnyInList true it returns the two breps.
    /// </summary>
    public IwTArray<T> GetSingleTypeSelection<T>(bool getAnyInList) where T : AbsGeometricObject
    {
        IwTArray<T> selectedObjects = new IwTArray<T>();
        IwTArray<AbsGeometricObject> graphNodeArray = GetSelectedGeometryObjects();
        if (graphNodeArray != null)
        {
            foreach (AbsGeometricObject selObj in graphNodeArray)
            {
                T obj = selObj as T;
                if (obj != null)
                {
                    selectedObjects.Add(obj);
                }
                else
                {
                    if (!getAnyInList)
                    {
                        selectedObjects.Clear();
                        return selectedObjects;
                    }
                }
            }
        }
        return selectedObjects;
    }
    // This must NOT be called from within the destructor.
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;
        if (disposing)
        {
            // Only the dictionary reference is dropped here; the gizmos are disposed only in
            // ClearTransformGizmo.
            if (m_gizmos != null)
            {
                m_gizmos = null;
            }
        }
        base.Dispose(disposing);
    }

    public Gizmo? GetGizmo(string gizmoName)
    {
        // Null when the dictionary has not been created or has no entry with that name.
        return m_gizmos == null || !m_gizmos.ContainsKey(gizmoName) ? null : m_gizmos[gizmoName];
    }                          

    private void OrientGizmoToWorld(Gizmo gizmo)
    {
        // Keeps the origin and sets the axes to world X and Y.
        gizmo.LocalPlacement = new IwAxis2Placement(gizmo.LocalPlacement.Origin, IwVector3d.UnitX, IwVector3d.UnitY);
    }
    /// <summary>
    /// Orients given gizmo to align with screen, keeping its current origin.
    /// </summary>
    /// <param name="gizmo"></param>

    private void OrientGizmoToScreen(Gizmo gizmo)
    {
        // The placement is built at the viewport's center pixel; the division truncates, so a
        // width of 1001 gives x = 500.
        IwAxis2Placement alignedToScreen = Global.ActiveViewport.CreateScreenSpacePlacement((int)(Global.ActiveViewport.Width / 2), (int)(Global.ActiveViewport.Height / 2));
        gizmo.LocalPlacement = new IwAxis2Placement(gizmo.LocalPlacement.Origin, alignedToScreen.XAxis, alignedToScreen.YAxis);
    }

    private void SetTransformGizmo()
    {

    }

    /// <summary>
    /// Saves each transform object's scale and origin at the start of a drag, so that
    /// UpdateTransformGizmo can restore them before applying a scaling delta.
    /// </summary>
    public void BeginTransformEvent(Gizmo gizmo, int x, int y)
    {

        foreach (AbsGeometricObject geoObj in GetSelectedTransformObjects())
        {
            geoObj.OldNodeScale = geoObj.NodePlacement.Scale;
            geoObj.OldNodeOrigin = geoObj.NodePlacement.Origin;
        }
    }

    private void ClearTransformGizmo()
    {
        if (m_gizmos != null)
        {
            // Must make copy before disposing gizmos, as GetGizmo() rehashes Dictionary and could make it
            // inconsistent.
            IwTArray<Gizmo> gizmos = new IwTArray<Gizmo>();
            foreach (KeyValuePair<string, Gizmo> kvp in m_gizmos)
            {
                gizmos.Add(kvp.Value);
            }
            foreach (Gizmo gizmo in gizmos)
            {
                gizmo.Dispose();
            }
            // All gizmos are disposed first, then the entries are cleared and the dictionary is
            // dropped, so GizmoCount reads 0 and GetGizmo returns null afterwards.
            m_gizmos.Clear();
        }
        m_gizmos = null;
    }

    /// <summary>
    /// Static callback; node must be this executive, and only the entry registered as "ObjectGizmo"
    /// moves the selection.
    /// </summary>
    public static void UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTransform)
    {
        ObjectExecutive executive = node as ObjectExecutive;
        if (gizmo == executive.m_gizmos["ObjectGizmo"])
        {
            TransformGizmo transGizmo = gizmo;
            if (transGizmo != null)
            {
                foreach (AbsGeometricObject geomObject in executive.GetSelectedTransformObjects())
                {
                    IwAxis2Placement p = geomObject.NodePlacement;
                    // For scaling, the placement is first reset to the state saved by
                    // BeginTransformEvent, so the delta is applied to the drag-start state. Other
                    // deltas build on the current placement.
                    if (transGizmo.DeltaLocalPlacement.IsScaling)
                    {
                        p.Scale = geomObject.OldNodeScale;
                        p.Origin = geomObject.OldNodeOrigin;
                    }
                    geomObject.NodePlacement = p.TransformAxis2PlacementWithScale(transGizmo.DeltaLocalPlacement);
                }
            }
        }
    }

    /// <summary>
    /// Places the "ObjectGizmo" entry of the open context's executive at the node's pivot: the
    /// pivot placement transformed by the node placement. The gizmo's own node placement is reset
    /// so that the local placement alone positions it.
    /// </summary>
    public static void UpdateGizmoFromNode(AbsGeometricObject node, TransformGizmo gizmo)
    {
        if (gizmo == Global.OpenContext.ObjectExec.m_gizmos["ObjectGizmo"])
        {
            TransformGizmo transGizmo = gizmo;
            if (transGizmo != null)
            {
                transGizmo.LocalPlacement = node.NodePivotPlacement.TransformAxis2Placement(node.NodePlacement);
                transGizmo.NodePlacement = new IwAxis2Placement(false);
                // AllGraphics is invalidated so the gizmo is rebuilt at its new placement.
                transGizmo.Invalidate(ValidationTypes.AllGraphics);
            }
        }
    }
    #region Gizmo Methods

    public void AddGizmo(string gizmoName, Gizmo gizmo)
    {
        if (m_gizmos == null)
        {
            m_gizmos = new Dictionary<string, Gizmo>();
        }
        // Dictionary.Add throws when the name is already registered, so a gizmo must be removed
        // before another is added under the same name.
        m_gizmos.Add(gizmoName, gizmo);
    }
    public void RemoveGizmo(string gizmoName)
    {
        // Does nothing when the dictionary is missing, the name is null, or the name is unknown.
        // The removed gizmo is not disposed.
        if (m_gizmos != null && gizmoName != null && m_gizmos.ContainsKey(gizmoName))
        {
            m_gizmos.Remove(gizmoName);
        }
    }
    #endregion
    #endregion
}
