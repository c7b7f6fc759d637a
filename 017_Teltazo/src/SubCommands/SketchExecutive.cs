/*
 * Wraps one IwSketch as an executive: it owns the sketch, persists sketch-editing settings and
 * design-option data, and answers the framework's questions about topology types, selections and
 * status text. Nearly every query reads CurrentSelection, casts it to one concrete sketch
 * selection class and returns null when the cast fails, so a caller learns the kind of selection
 * from which getter returns non-null. Ordinal-based edits work on a copy or a fresh selection and
 * assign it back whole. The sketch is written after the base data between two SavePosition calls,
 * and ReadFromDB reads it back in the same order with matching ValidatePosition checks.
 */
namespace Teltazo.SubCommands;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Members carrying PersistedField use the numbers 1 to 7; the sketch itself is marked
/// NonSerialized and goes through WriteToDB and ReadFromDB instead.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.sketchexecutive", 1)]
[PersistedCustomData(1)]
public class SketchExecutive : AbstractExecutive
{
    /// <summary>
    /// Persisted as field 1 and on by default; the property is a plain get/set with no side effects
    /// in this class.
    /// </summary>
    [PersistedField(1)] private bool m_horVertAutoConstraint = true;
    public bool HorVertAutoConstrain { get => m_horVertAutoConstraint; set => m_horVertAutoConstraint = value; }

    /// <summary>
    /// Persisted as field 2 and off by default.
    /// </summary>
    [PersistedField(2)]
    private bool m_lengthAutoDimension = false;

    public bool LengthAutoDimension
    { get => m_lengthAutoDimension; set => m_lengthAutoDimension = value; }

    // These two parameters were added in prep. to provide a more consistent and desirable
    // design behavior when Auto Dimensioning objects on creation. Currently if the user
    // selects the 'arc automatically' it does this when the object is created, while
    // line length auto dimensioning is done based on a dimension selection.
    // These parameters are abstract - in that the class that wants to implement the desired
    // behavior, should provide for more than just set/get for the Parameter (attribute).

    [Param(Title = "ArcAutoDimension", Default = false, ControlFlags = ParameterControlTypes.None)]
    [DialogDefaultable]
    public bool ArcAutoDimension { get => GetValue<bool>("ArcAutoDimension"); set => SetValue("ArcAutoDimension", value); }
    
    /// <summary>
    /// Like ArcAutoDimension, the value lives in the parameter store rather than a field, and the
    /// string passed to GetValue and SetValue matches the Title in the attribute; a rename must
    /// change both.
    /// </summary>
    [Param(Title = "CircleAutoDimension", Default = false, ControlFlags = ParameterControlTypes.None)]
    [DialogDefaultable]
    public bool CircleAutoDimension { get => GetValue<bool>("CircleAutoDimension"); set => SetValue("CircleAutoDimension", value); }

    /// <summary>
    /// Owned by this executive: it is disposed when replaced through the Sketch setter and when the
    /// executive is disposed.
    /// </summary>
    [NonSerialized] private IwSketch? m_sketch = null;

    [PersistedField(4)]
    public IwTArray<MemoryStream> DesignOptionsSketches = new();

    [PersistedField(3)]
    public IwTArray<string> DesignOptionNames = new();

    /// <summary>
    /// Starts at 0; the field target puts the persistence attribute on the auto-property's backing
    /// field rather than on the property.
    /// </summary>
    [field: PersistedField(5)]
    public int CurrentDesignOptionIndex { get; set; } = 0;

    /// <summary>
    /// Used by Remove Design Options to select the new design option
    /// if the current design option is deleted.
    /// </summary>
    [field: PersistedField(6)]
    public int PrimaryDesignOptionIndex { get; set; } = -1;

/// <summary>
/// Returns null while no sketch has been assigned, as after the parameterless or owner-only
/// constructors.
/// </summary>
public override IwAObject? GetTopLevelObject()
    {
        return Sketch;
    }

/// <summary>
/// Both overloads hand this executive to the sketch selection factory, so the selection is tied to
/// this executive's sketch.
/// </summary>
public override AbstractTopologySelection? CreateSelection(TopologyType selectionType)
{
    return AbstractSketchSelection.CreateSelection(this, selectionType);
}

public override AbstractTopologySelection CreateSelection(IIdentifiable subObject)
{
    return AbstractSketchSelection.CreateSelection(this, subObject);
}

/// <summary>
/// The type tests run in this order and the first match wins; an object that matches none trips the
/// assertion in debug builds and yields Unknown in release builds.
/// </summary>
public override TopologyType GetSubObjectTypeOfIIdentifiable(IIdentifiable idObj)
    {
        if (idObj is IwSketchFace)
            return TopologyType.Face;
        if (idObj is IwSketchEdge)
            return TopologyType.Edge;
        if (idObj is IwSketchVertex)
            return TopologyType.Vertex;
        if (idObj is IwSketchConstraint)
            return TopologyType.Constraint;
        if (idObj is IwSketchDimension)
            return TopologyType.Dimension;
        if (idObj is IwSketchPrimitive)
            return TopologyType.Primitive;

        System.Diagnostics.Debug.Assert(false, "asked for a selection type that can't be determined");
        return TopologyType.Unknown;
    }

    public override void Invalidate(ValidationTypes flagsToInvalidate)
    {
        base.Invalidate(flagsToInvalidate);
    }

    /// <summary>
    /// Null both when nothing is selected and when the current selection is not a sketch selection.
    /// </summary>
    public AbstractSketchSelection? CurrentSketchSelection => CurrentSelection as AbstractSketchSelection;

    /// <summary>
    /// Persisted as field 7; OnSelectionChanged sets it, and no other code in this class changes
    /// it.
    /// </summary>
    [field: PersistedField(7)]
    public bool ShowTransformGizmo { get; set; } = false;

    /// <summary>
    /// All giz related commands and GiZ dragging use this for executing a command.
    /// All to allow tracking commands that actually modify the sketch.
    /// Ideally, we would not execute this command until we release the gizmo.
    /// </summary>
    /// <param name="cmd"></param>
    /// <returns></returns>
    public override GeomOperationTypes SendAndExecute(AbstractSubObjectCommand cmd)
    {
        // The diagnostics scope may be null, hence the conditional call; it is disposed on leaving
        // the method, and Complete is reached only if the base call returns normally.
        using var op = SketchCommandDiagnostics.Begin(cmd, "Send", CommandStack.StackChangeType.Update);
        // The flag is raised before execution and is only ever set to true here, so once any
        // geometry-changing command runs during an edit it stays set.
        if (cmd.ThisCommandModifiesGeometry()) GeometryModifiedDuringEdit = true;
        var result = base.SendAndExecute(cmd);
        op?.Complete(result);
        return result;
    }

    /// <summary>
    /// The gizmo is switched on before the base handler runs, and the check afterwards may turn it
    /// off again: only a selection of exactly one constraint that is not moveable hides it, and
    /// every other selection leaves it shown.
    /// </summary>
    protected override void OnSelectionChanged()
    {
        // Selections affect if we show the gizmo
        ShowTransformGizmo = true;
        base.OnSelectionChanged();

        var cconstraint = GetSingleConstraintFromSelection();
        if (cconstraint == null) return;
        if (!cconstraint.IsConstraintMoveable) ShowTransformGizmo = false;
        return;
    }

    /// <summary>
    /// The single-item getters share one rule: the selection must be the exact kind and hold
    /// exactly one item, so two selected dimensions give null just as no selection does.
    /// </summary>
    public IwSketchDimension? GetSingleDimensionFromSelection()
    {
        if (CurrentSelection == null) return null;
        var dimselect = CurrentSelection as SketchDimensionSelection;
        if (dimselect == null) return null;
        var dimphs = dimselect.GetSelectedDimensions();
        if (dimphs.Size != 1) return null;
        return dimphs[0];
    }
    public IwSketchPrimitive? GetSinglePrimitiveFromSelection()
    {
        if (CurrentSelection == null) return null;
        var priselect = CurrentSelection as SketchPrimitiveSelection;
        if (priselect == null) return null;
        var priphs = priselect.GetSelectedPrimitives();
        if (priphs.Size != 1) return null;
        return priphs[0];
    }
    public IwSketchConstraint? GetSingleConstraintFromSelection()
    {
        if (CurrentSelection == null) return null;
        var conselect = CurrentSelection as SketchConstraintSelection;
        if (conselect == null) return null;
        var conphs = conselect.GetSelectedConstraints();
        if (conphs.Size != 1) return null;
        return conphs[0];

    }

    /// <summary>
    /// Unlike the single-item getters, this returns the whole array, which can be empty.
    /// </summary>
    public IwTArray<IwSketchConstraint>? GetConstraintsFromSelection()
    {
        if (CurrentSelection == null) return null;
        var conselect = CurrentSelection as SketchConstraintSelection;
        if (conselect == null) return null;
        return conselect.GetSelectedConstraints();
    }

    public IwTArray<IwSketchDimension>? GetDimensionsFromSelection()
    {
        if (CurrentSelection == null) return null;
        var conselect = CurrentSelection as SketchDimensionSelection;
        if (conselect == null) return null;
        return conselect.GetSelectedDimensions();
    }
    public IwTArray<IwSketchPrimitive>? GetPrimitivesFromSelection()
    {
        if (CurrentSelection == null) return null;
        var conselect = CurrentSelection as SketchPrimitiveSelection;
        if (conselect == null) return null;
        return conselect.GetSelectedPrimitives();
    }

    /// <summary>
    /// All-or-nothing: one non-circle edge makes the result null, while an empty edge selection
    /// passes the loop untouched and returns an empty array.
    /// </summary>
    public IwTArray<IwSketchEdge>? GetSketchCirclesFromSelection()
    {
        var conselect = CurrentSelection as SketchEdgeSelection;
        if (conselect == null) return null;
        var edges = conselect.GetSelectedEdges();

        foreach (var edg in edges)
        {
            if (edg.IsCircle is false) return null;
        }
        return edges;
    }
    /// <summary>
    /// Same rule as the circle query, testing IsLine instead.
    /// </summary>
    public IwTArray<IwSketchEdge>? GetSketchLinesFromSelection()
    {
        var conselect = CurrentSelection as SketchEdgeSelection;
        if (conselect == null) return null;
        var edges = conselect.GetSelectedEdges();

        foreach (var edg in edges)
        {
            if (edg.IsLine is false) return null;
        }
        return edges;
    }
    /// <summary>
    /// Returns the edge only when exactly one edge is selected and it is a line; a single arc gives
    /// null.
    /// </summary>
    public IwSketchEdge? GetSingleLineFromSelection()
    {
        var conselect = CurrentSelection as SketchEdgeSelection;
        if (conselect == null) return null;
        var edges = conselect.GetSelectedEdges();

        if (edges.Size != 1) return null;
        if (edges[0].IsLine) return edges[0];
        return null;
    }

    /// <summary>
    /// Retrieves the unique identifiers of the selected sketch vertices.
    /// Returns an IwTArray<int> containing the unique IDs of all currently selected IwSketchVertex objects if the
    // current selection is a SketchVertexSelection; otherwise, returns null.
    /// </summary>
    /// <returns>An IwTArray<int> of unique IDs for the selected sketch vertices, or null if the current selection is not a SketchVertexSelection.</returns>
    public IwTArray<int>? GetSelectedSketchVertexIDs()
    {
        // Collects UniqueId values in the order the selection returns its vertices, into a new
        // array that the caller receives.
        var boatselect = CurrentSelection as SketchVertexSelection;
        if (boatselect == null) return null;
        var vertices = boatselect.GetSelectedVertices();
        IwTArray<int> vids = new();
        foreach (var vert in vertices) vids.Add(vert.UniqueId);

        return vids;
    }

/// <summary>
/// Same walk as the vertex ID query, but gathers each edge's UniqueGUID.
/// </summary>
public IwTArray<Guid>? GetSelectedSketchEdgeGuids()
{
    var boatselect = CurrentSelection as SketchEdgeSelection;
    if (boatselect == null) return null;
    var edges = boatselect.GetSelectedEdges();
    IwTArray<Guid> vids = new();
    foreach (var edge in edges) vids.Add(edge.UniqueGUID);

    return vids;
}

    /// <summary>
    /// Integer edge IDs, in selection order.
    /// </summary>
    public IwTArray<int>? GetSelectedSketchEdgeIDs()
    {
        var boatselect = CurrentSelection as SketchEdgeSelection;
        if (boatselect == null) return null;
        var edges = boatselect.GetSelectedEdges();
        IwTArray<int> vids = new();
        foreach (var edge in edges) vids.Add(edge.UniqueId);

        return vids;
    }
    /// <summary>
    /// Gets the selected sketch edges
    /// </summary>
    /// <returns></returns>
    public IwTArray<IwSketchEdge>? GetSelectedSketchEdges()
    {
        var boatselect = CurrentSelection as SketchEdgeSelection;
        if (boatselect == null) return null;
        var edges = boatselect.GetSelectedEdges();
        return edges;

    }
    public IwTArray<IwSketchDimension>? GetSelectedSketchDimensions()
    {
        var boatselect = CurrentSelection as SketchDimensionSelection;
        if (boatselect == null) return null;
        var dims = boatselect.GetSelectedDimensions();
        return dims;
    }

    /// <summary>
    /// Section edges are polygon edges, not sketch edges, and come from their own selection class.
    /// </summary>
    public IwTArray<IwPolyEdge>? GetSelectedSectionEdges()
    {
        var boatselect = CurrentSelection as SketchSectionEdgeSelection;
        if (boatselect == null) return null;
        var edges = boatselect.GetSelectedEdges();
        return edges;
    }
    
/// <summary>
/// Groups the selected section edges into connected chains, each ordered head to tail. An edge and
/// its Radial count as the same edge: membership and visited checks accept either, and walking from
/// the Radial goes the other way. Null means the selection is not a section edge selection; an
/// empty selection gives an empty list of chains.
/// </summary>
public IwTArray<IwTArray<IwPolyEdge>>? GetOrderedSectionEdges()
{
    IwTArray<IwTArray<IwPolyEdge>> chains = new();
    var edgesIn = GetSelectedSectionEdges();
    if (edgesIn == null) return null;
    // The selected set used for membership tests; an edge counts as selected if it or its Radial
    // is in it.
    var boat = new HashSet<IwPolyEdge>(edgesIn);
    var presentSet = new HashSet<IwPolyEdge>();
    IwTArray<IwPolyEdge> scratch = new();

    foreach (var e in edgesIn)
    {
        // Skips edges already placed in an earlier chain in either orientation, so each edge
        // appears in exactly one chain.
        if (presentSet.Contains(e) || presentSet.Contains(e.Radial)) continue;

        var forward = new IwTArray<IwPolyEdge>();
        forward.Add(e);
        presentSet.Add(e);
        presentSet.Add(e.Radial);

        bool done;
        // Grows the chain from the end vertex of its last edge; every selected, unvisited edge
        // starting there is appended in the same pass, and the next pass continues from the last
        // one added, until a pass adds nothing.
        do
        {
            forward.LastElement.EndVertex.GetStartingPolyEdges(scratch);
            done = true;
            foreach (var candidate in scratch)
            {
                if (!boat.Contains(candidate) && !boat.Contains(candidate.Radial)) continue;
                if (presentSet.Contains(candidate) || presentSet.Contains(candidate.Radial)) continue;
                forward.Add(candidate);
                presentSet.Add(candidate);
                presentSet.Add(candidate.Radial);
                done = false;
            }
        } while (!done);

        // The backward walk starts from the seed's Radial, so it follows the chain in the opposite
        // direction from the seed's start vertex.
        var backward = new IwTArray<IwPolyEdge>();
        backward.Add(e.Radial);
        do
        {
            backward.LastElement.EndVertex.GetStartingPolyEdges(scratch);
            done = true;
            foreach (var candidate in scratch)
            {
                if (!boat.Contains(candidate) && !boat.Contains(candidate.Radial)) continue;
                if (presentSet.Contains(candidate) || presentSet.Contains(candidate.Radial)) continue;
                backward.Add(candidate);
                presentSet.Add(candidate);
                presentSet.Add(candidate.Radial);
                done = false;
            }
        } while (!done);

        // Turns the backward walk into the chain's leading part: reverse it, drop the seed's
        // Radial now at the end, and flip each edge to its Radial. Example: selected AB, BC, CD
        // with seed BC: forward is [BC, CD], backward is [CB, BA], reversed [BA, CB], trimmed
        // [BA], flipped [AB], and after the append the chain is [AB, BC, CD].
        backward.ReverseArray();
        backward.RemoveLast();
        for (int j = 0; j < backward.Size; j++) backward[j] = backward[j].Radial;

        backward.Append(forward);
        forward.Dispose();
        chains.Add(backward);
    }

    return chains;
}



    /// <summary>
    /// The remaining getters return the whole selected array of their kind, or null for any other
    /// kind of selection.
    /// </summary>
    public IwTArray<IwSketchFace>? GetSelectedSketchFaces()
    {
        var boatselect = CurrentSelection as SketchFaceSelection;
        if (boatselect == null) return null;
        var faces = boatselect.GetSelectedFaces();
        return faces;
    }
    public IwTArray<IwSketchPrimitive>? GetSelectedSketchPrimitives()
    {
        var boatselect = CurrentSelection as SketchPrimitiveSelection;
        if (boatselect == null) return null;
        var prims = boatselect.GetSelectedPrimitives();
        return prims;

    }
    public IwTArray<IwSketchVertex>? GetSelectedSketchVertices()
    {
        var boatselect = CurrentSelection as SketchVertexSelection;
        if (boatselect == null) return null;
        var vertices = boatselect.GetSelectedVertices();
        return vertices;
    }
    /// <summary>
    /// A vertex selection is returned as it is; an edge selection is turned into the vertices at
    /// its edge ends, added through AddUnique so vertices shared by neighbouring edges are not
    /// repeated, and null end vertices are skipped. Any other selection gives null.
    /// </summary>
    public IwTArray<IwSketchVertex>? GetSketchVerticesOfAnySelection()
    {
        var boatselect = CurrentSelection as SketchVertexSelection;
        if (boatselect != null)
        {
            var vertices = boatselect.GetSelectedVertices();
            return vertices;
        }
        var besel = CurrentSelection as SketchEdgeSelection;
        if (besel != null)
        {
            var edges = besel.GetSelectedEdges();
            IwTArray<IwSketchVertex> beertices = new();
            var bertex = new IwHashArray<IwSketchVertex>(beertices);
            foreach (var bdge in edges)
            {
                if (bdge.StartVertex != null) bertex.AddUnique(bdge.StartVertex);
                if (bdge.EndVertex != null) bertex.AddUnique(bdge.EndVertex);
            }
            return beertices;
        }
        return null;
    }

    /// <summary>
    /// Checks vertices, edges, faces and primitives in that order and returns the first kind
    /// present; constraint and dimension selections give null. An empty vertex selection returns an
    /// empty array instead of falling through.
    /// </summary>
    public IwTArray<IwSketchSubObject>? GetSelectedSubObjects()
    {
        IwTArray<IwSketchSubObject> ret = new();

        var verts = GetSelectedSketchVertices();
        if (verts != null) { ret.Append(verts); return ret; }

        var edges = GetSelectedSketchEdges();
        if (edges != null) { ret.Append(edges); return ret; }

        var faces = GetSelectedSketchFaces();
        if (faces != null) { ret.Append(faces); return ret; }

        var prims = GetSelectedSketchPrimitives();
        if (prims != null) { ret.Append(prims); return ret; }

        return null;
    }

    /// <summary>
    /// Tries vertex, edge, constraint, dimension and primitive in that order, each needing exactly
    /// one selected item; faces are not covered, so a single selected face gives null.
    /// </summary>
    public IwSketchSubObject? GetSingleSubObjectFromSelection()
    {
        var vert = GetSingleVertexFromSelection();
        if (vert != null) return vert;
        var edge = GetSingleEdgeFromSelection();
        if (edge != null) return edge;
        var con = GetSingleConstraintFromSelection();
        if (con != null) return con;
        var dim = GetSingleDimensionFromSelection();
        if (dim != null) return dim;
        var pri = GetSinglePrimitiveFromSelection();
        if (pri != null) return pri;

        return null;
    }
    public IwSketchEdge? GetSingleEdgeFromSelection()
    {
        if (CurrentSelection == null) return null;
        var conselect = CurrentSelection as SketchEdgeSelection;
        if (conselect == null) return null;
        var conphs = conselect.GetSelectedEdges();
        if (conphs.Size != 1) return null;
        return conphs[0];
    }
    public IwSketchVertex? GetSingleVertexFromSelection()
    {
        if (CurrentSelection == null) return null;
        var vtxsel = CurrentSelection as SketchVertexSelection;
        if (vtxsel == null) return null;
        var vtxphs = vtxsel.GetSelectedVertices();
        if (vtxphs.Size != 1) return null;
        return vtxphs[0];
    }



    /// <summary>
    /// Ordinal-based add/toggle/remove methods in tools were not virtual before. Abstract selection should perhaps provide
    /// general ordinal or just ordinal based fabricationadditions additions,
    /// additions would be hash based additions to local or global. Well, not really general either because PolyLoop was invloved.
    /// </summary>
    /// <param name="ordinals"></param>
    public virtual void AddToSelection(IEnumerable<int> ordinals)
    {
        // When there is no selection, or it is of a different type than CurrentSelectionType, a
        // fresh selection of that type replaces it and the old items are dropped; otherwise a copy
        // is edited. The result is assigned back as a whole object rather than changing the
        // current selection in place.
        AbstractTopologySelection? sl;
        if (CurrentSelection == null || CurrentSelection.SelectionType != CurrentSelectionType) sl = AbstractTopologySelection.CreateSelection(this, CurrentSelectionType);
        else sl = CurrentSelection.Copy();
        foreach (var ord in ordinals)
        {
            sl.Add(ord);
        }
        CurrentSelection = sl;
    }

    /// <summary>
    /// This exists as VertexEditTrackBall used it.
    /// </summary>
    /// <param name="ordinals"></param>
    /// <param name="toggleOffOnly"></param>
    public virtual void ToggleSelection(IEnumerable<int> ordinals, bool toggleOffOnly = false)
    {
        // Same rule as AddToSelection for choosing between a fresh selection and a copy.
        AbstractTopologySelection? sl;

        if (CurrentSelection == null || CurrentSelection.SelectionType != CurrentSelectionType) sl = AbstractTopologySelection.CreateSelection(this, CurrentSelectionType);
        else sl = CurrentSelection.Copy();

        foreach (int ord in ordinals)
        {
            // With toggleOffOnly an ordinal can only be deselected. Example: with {1, 2} selected
            // and ordinals {2, 3}, a plain toggle leaves {1, 3}, while toggleOffOnly leaves {1}.
            if (toggleOffOnly)
            {
                if (sl.IsSelected(ord)) sl.ToggleIndex(ord);
            }
            else
            {
                sl.ToggleIndex(ord);
            }
        }
        CurrentSelection = sl;
    }

    public virtual void RemoveFromSelection(IEnumerable<int> ordinals)
    {
        AbstractTopologySelection? sl;
        // When the selection type differs, removing from the fresh selection leaves it empty, so
        // the result is an empty selection of CurrentSelectionType.
        if (CurrentSelection == null || CurrentSelection.SelectionType != CurrentSelectionType) sl = AbstractTopologySelection.CreateSelection(this, CurrentSelectionType);
        else sl = CurrentSelection.Copy();

        foreach (int ord in ordinals)
        {
            sl.Remove(ord);
        }
        CurrentSelection = sl;

    }


    /// <summary>
    /// The IsDisposed guard makes repeated calls do nothing. The field is cleared directly because
    /// assigning null through the Sketch setter would call Dispose on the sketch a second time.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                if (Sketch != null)
                {
                    Sketch.Dispose();
                    m_sketch = null;
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Assigning a new sketch disposes the old one, so a caller must not keep using the previous
    /// sketch after replacing it. Assigning the same instance again keeps it. A non-null sketch
    /// also resets LocalBoundingBox.
    /// </summary>
    public IwSketch? Sketch
    {
        get => m_sketch;
        set
        {
            // Reference comparison keeps a reassigned instance alive; only a different instance
            // causes the old one to be disposed.
            if (!ReferenceEquals(m_sketch, value))
                m_sketch?.Dispose();
            
            m_sketch = value;
            // The extents start from a default value before the sketch fills them; assigning null
            // leaves LocalBoundingBox as it was.
            if (m_sketch != null)
            {
                IwExtent3d extents = default(IwExtent3d);
                m_sketch.CalculateBoundingBox(ref extents, false);
                LocalBoundingBox = extents;
            }
        }
    }
    /// <summary>
    /// Unlike the owner constructor, this one gives no Name and no CommandStack, and leaves Sketch
    /// null.
    /// </summary>
    public SketchExecutive()
        : base(null)
    {
    }

    /// <summary>
    /// Goes through the Sketch setter, so the bounding box is computed and the executive takes
    /// ownership of the passed sketch.
    /// </summary>
    public SketchExecutive(GraphNode? owner, IwSketch sketch)
        : this(owner)
    {
        Sketch = sketch;
    }

    public SketchExecutive(GraphNode? owner)
        : base(owner)
    {
        // Requires GlobalCore.UICallback to be set before any executive is built through this
        // constructor; the command stack is bound to this executive.
        Name = GlobalCore.UICallback!.GetUniqueName("Sketch Exec");
        CommandStack = new CommandStack(this);
        CurrentSelection = null;
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="SketchExecutive"/> class in dither
    /// mode:
    /// In dither mode the Sketch exec cannot be invoked from the Direct3D window => it appers
    /// only in Wireframe mode for parametrization
    /// </summary>
    /// <param name="owner"></param>
    /// <param name="source"></param>
    public SketchExecutive(GraphNode? owner, SketchExecutive source)
        : this(owner)
    {
        // Starts the new executive with its own empty sketch, so its bounding box is that of an
        // empty sketch.
        Sketch = new IwSketch();
    }

    #region I/O

    /// <summary>
    /// The sketch is framed by two position markers after the base data; ReadFromDB checks them at
    /// the same points, so both methods must change together. Writing needs a non-null Sketch.
    /// </summary>
    public override void WriteToDB(IwDatabaseIO db)
    {
        base.WriteToDB(db);
        db.SavePosition();

        Sketch!.WriteSketchToDB(db);

        db.SavePosition();
    }

    public override void ReadFromDB(IwDatabaseIO db, object? topObj, object? relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
    {
        base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);
        db.ValidatePosition();
        // Create an empty sketch and fill it from the DB
        Sketch = new IwSketch();
        Sketch.ReadSketchFromDB(db);
        db.ValidatePosition();
    }
    #endregion

    /// <summary>
    /// Returns a string for the status bar about the selection
    /// </summary>
    /// <returns></returns>
    public override string? GetStatusString()
    {
        // With nothing selected the fixed message is returned; otherwise the text depends on the
        // selection kind.
        int selCount = GetSelectionCount();
        if (selCount > 0)
        {
            StringBuilder outString = new StringBuilder();
            // The two section checks are separate if statements, independent of the else-if chain
            // below. Example: two section edges of lengths 2 and 3 give Length = 5, with Start
            // from the first edge and End from the last.
            if (CurrentSelection is SketchSectionEdgeSelection)
            {
                var edges = (CurrentSelection as SketchSectionEdgeSelection)!.GetSelectedEdges();
                double size = 0;
                foreach (var edge in edges)
                {
                    size += edge.Length();
                }

                var startPt = edges.FirstElement.StartPoint;
                var endPt = edges.LastElement.EndPoint;
                outString.AppendFormat("{0} Section Edge(s) Selected", selCount);
                outString.AppendFormat(" Length = {0},  Start = {1}, End = {2}", size, startPt, endPt);
            }
            if (CurrentSelection is SketchSectionVertexSelection)
            {
                var verts = (CurrentSelection as SketchSectionVertexSelection)!.GetSelectedVertices();
                IwVector3d pt0 = verts.FirstElement.Point;
                IwVector3d pt1 = pt0;
                // With a single vertex the second point equals the first, so the reported length
                // is 0.
                if (verts.Size > 1) pt1 = verts[1].Point;
                double size = pt0.DistanceBetween(pt1);

                outString.AppendFormat("{0} Section Vertices(s) Selected", selCount);
                outString.AppendFormat(" Length = {0},  First Point = {1}, Second Point = {2}", size, pt0, pt1);
            }

            ///Sketch Selections
            ///Vertex
            ///Edge
            ///Face
            ///Primitive
            ///Constraint
            ///Dimension
            ///
            if (CurrentSelection is SketchEdgeSelection)
            {
                outString.AppendFormat("{0} Sketch Edge(s) Selected", selCount);
                if (selCount == 1)
                {
                    var edgesel = CurrentSelection as SketchEdgeSelection;
                    if (edgesel != null)
                    {
                        var edges= edgesel.GetSelectedEdges();
                        if (edges.Size == 1)
                        {
                            var edge= edges.FirstElement;
                            var verts = edge.Vertices;
                            // Only the first four characters of the GUID string are shown; the
                            // placeholders are numbered out of order, so {8} and {7} refer to the
                            // last two arguments.
                            string sGUID = edge.UniqueGUID.ToString().Substring(0, 4);
                            outString.AppendFormat(": GUID = {8}, ID = {7}, EdgeType = {0}, ClassType = {1}, Number of Points = {2}, Start 2D = {3}, End 2D = {4}, Start 3D = {5}, End 3D = {6}",
                                edge.EdgeType, edge.Classification, verts.Size,
                                IwMath.SnapAndTruncate(verts.FirstElement.Point),
                                IwMath.SnapAndTruncate(verts.LastElement.Point),
                                IwMath.SnapAndTruncate(verts.FirstElement.Get3DPoint()),
                                IwMath.SnapAndTruncate(verts.LastElement.Get3DPoint()),
                                edge.UniqueId,
                                sGUID);
                        }
                    }
                }
            }
            else if (CurrentSelection is SketchVertexSelection)
            {
                if (selCount == 1)
                {
                    outString.AppendFormat("{0} Vertex Selected", selCount);
                }
                else
                {
                    outString.AppendFormat("{0} Vertices Selected", selCount);
                }
                if (selCount == 1)
                {
                    var boatselect = CurrentSelection as SketchVertexSelection;
                    if (boatselect != null)
                    {
                        var vertices = boatselect.GetSelectedVertices();
                        if (vertices.Size == 1)
                        {
                            var vert = vertices.FirstElement;
                            var tpv = vert.Get3DPoint(); IwVector3d spv = vert.Point;
                            var edges = vert.Edges;
                            // Of the vertex's edges, the last IwSketchPointEdge found wins; when
                            // one exists its BezierPointType is shown as the corner type instead
                            // of the vertex's own CornerType.
                            IwSketchPointEdge? bezcpedge = null;
                            foreach (var edg in edges)
                            {
                                if (edg is IwSketchPointEdge) bezcpedge = edg as IwSketchPointEdge;

                            }
                            if (bezcpedge != null)
                            {
                                outString.AppendFormat(": 2D = {0}, 3D = {1}, Type = {2}, Radius = {3}, CornerType = {4}",
                                    IwMath.SnapAndTruncate(spv), IwMath.SnapAndTruncate(tpv), vert.VertexType, vert.CornerRadius, bezcpedge.BezierPointType);
                            }
                            else
                            {
                                outString.AppendFormat(": 2D = {0}, 3D = {1}, Type = {2}, Radius = {3}, CornerType = {4}",
                                    IwMath.SnapAndTruncate(spv), IwMath.SnapAndTruncate(tpv), vert.VertexType, vert.CornerRadius, vert.CornerType);

                            }
                        }

                        else if (vertices.Size > 1)
                        {
                            outString.AppendFormat(" {0} Vertices Selected", vertices.Size);
                        }
                    }
                }
            }
            else if (CurrentSelection is SketchFaceSelection)
            {
                var faceselect = CurrentSelection as SketchFaceSelection;
                if (faceselect != null)
                {
                    var faces = faceselect.GetSelectedFaces();
                    if (faces.Size == 1)
                    {
                        var face = faces.FirstElement;
                        // The edge count comes from ReferenceEdgeIDs, not from walking the loops.
                        var numedges = face.ReferenceEdgeIDs.Size;
                        var numloops = face.Loops.Size;
                        outString.AppendFormat("Face {0} Loops= {1}; Edges= {2}",
                        face.UniqueId, numloops, numedges);
                    }
                    else if (faces.Size > 1)
                    {
                        outString.AppendFormat(" {0} Faces Selected", faces.Size);
                    }
                }
            }
            else if (CurrentSelection is SketchConstraintSelection)
            {

                var conchoices = (CurrentSelection as SketchConstraintSelection)!.GetSelectedConstraints();
                if (conchoices != null)
                {
                    if (conchoices.Size == 1)
                    {
                        var con = conchoices[0];
                        // A point-on constraint reports its parameter value and adds a note when
                        // ValueIsConstant marks that value as fixed.
                        if (con.ConstraintType == IwConstraintType.PointOn)
                        {
                            outString.AppendFormat("1 (Point On Edge) Constraint At Parameter = {0}", con.Value);
                            if (con.ValueIsConstant) outString.AppendFormat(" it is Constrained");
                        }
                        else
                        {
                            outString.AppendFormat(" 1 ({0}) Constraint Selected", con.ConstraintType);
                        }

                    }

                    else
                    {
                        outString.AppendFormat(" {0} Sketch DependentConstraints Selected", conchoices.Size);
                    }
                }
            }
            else if (CurrentSelection is SketchDimensionSelection)
            {
                var dimchoices = (CurrentSelection as SketchDimensionSelection)!.GetSelectedDimensions();
                if (dimchoices != null)
                {
                    if (dimchoices.Size == 1)
                    {
                        var conch = dimchoices[0];
                        // A single dimension is shown by name, current value and constraint type.
                        outString.AppendFormat(" 1 Dimension Selected Name=\"{0}\" Value= {1} Type={2} ", conch.IDName, conch.Value, conch.ConstraintType);
                    }

                    else
                    {
                        outString.AppendFormat(" {0} Sketch Dimensions Selected", dimchoices.Size);
                    }
                }
            }
            else if (CurrentSelection is SketchPrimitiveSelection)
            {
                var primchoices = (CurrentSelection as SketchPrimitiveSelection)!.GetSelectedPrimitives();
                if (primchoices != null)
                {
                    if (primchoices.Size == 1)
                    {
                        var prim = primchoices[0];

                        outString.AppendFormat(" 1 Primitives Selected Name=\"{0}\" Type={1} ", prim.IDName, prim.PrimitiveType);

                    }

                    else
                    {
                        outString.AppendFormat(" {0} Sketch Primitives Selected", primchoices.Size);
                    }
                }
            }

            // Selection kinds not matched above give an empty string while the count is positive.
            return outString.ToString();
        }
        return ("No Sub-Objects Selected");
    }

}
