/*
 * Records a sub-object selection of edges, vertices or faces of a polygon model as an undoable
 * step, and reapplies it on redo. On its first execution it stores one point per selected element.
 * On later executions it uses those points to find the elements again when their ids no longer
 * match, and rewrites the ids in both the stored and the live selection. Undo instead asks the
 * command stack for the selection that came before. Both paths push the selection's soft-selection
 * settings onto the executive and recompute vertex weights when soft selection is on.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.selectioncmd")]
public class SelectionCmd : AbstractSubObjectCommand
{
    public static string GetCommandName() { return "Selection Cmd"; }
    public static string GetToolTip() { return "Manages topology selection changes."; }
    public static Uri GetURI24Resource() { return new Uri("avares://PowerSurfacingStudio/Resources/SubD/select_32.png"); }
    public static Uri GetURI32Resource() { return new Uri("avares://PowerSurfacingStudio/Resources/SubD/select_32.png"); }

    public override string GetTypeName() { return GetCommandName(); }
    public override Uri GetURI() { return GetURI32Resource(); }

    /// <summary>
    /// The constructor stores selection.Copy() rather than the caller's object. A null argument
    /// leaves this null, which execution treats as clearing the selection.
    /// </summary>
    [field: PersistedField(1)]
    public AbstractTopologySelection Selection { get; private set;}

    /// <summary>
    /// Holds one point per selected id, in the order of the selection's ids: an edge's point at
    /// parameter 0.5, a vertex's position, or a face's GetPoint. It stays null until the first
    /// execution fills it.
    /// </summary>
    [field: PersistedField(2)]
    public IwTArray<IwVector3d> PointOnSelection { get; private set;}

    public SelectionCmd(AbstractExecutive executive) : base(executive) {}

    public SelectionCmd(AbstractExecutive executive, AbstractTopologySelection selection) : base(executive)
    {
        if (selection != null)
        {
            Selection = selection.Copy();
        }
    }

    /// <summary>
    /// Disposes the stored selection and point array only when called with disposing true. The
    /// IsDisposed check skips all of the work once the object is already disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                if (Selection != null)
                    Selection.Dispose();
                    
                if (PointOnSelection != null)
                    PointOnSelection.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public override bool ThisCommandModifiesGeometry()
    {
        return false;
    }

    /// <summary>
    /// The live selection gets its own copy, so the id rewrites below are applied to it and to
    /// Selection separately.
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        AbsExec.CurrentSelection = Selection?.Copy();
        // A null selection clears the current selection and turns soft selection off with zero
        // rings. It then returns before any point matching.
        if (Selection == null)
        {
            AbsExec.SoftSelectionEnabled = false;
            AbsExec.SoftSelectionRings = 0;
            return new GeomCommandExecutionResult(GeomOperationTypes.SelectionChange);
        }

        if (Selection is PolyEdgeSelection)
        {
            var edgeSel = Selection as PolyEdgeSelection;
            // On the first run, each selected edge's point at parameter 0.5 is recorded, to be
            // used later to recover the edge if its id changes.
            if (PointOnSelection == null)
            {
                var edges = edgeSel.GetSelectedEdges(false);
                PointOnSelection = new();
                foreach (var edge in edges)
                {
                    PointOnSelection.Add(edge.Evaluate(0.5));
                }
            }
            else
            {
                // Later runs pair ids[n] with PointOnSelection[n], which relies on GetSelectedIds
                // listing the ids in the order the points were recorded.
                var ids = edgeSel.GetSelectedIds();
                IwSolutionArray solutions = new IwSolutionArray(4);
                var pointById = new Dictionary<int, IwVector3d>();

                for (int n = 0; n < ids.Size; n++)
                {
                    int oldId = ids[n];
                    // The point is first filed under the old id, so an id that still matches keeps
                    // its point when the list is reordered.
                    pointById[oldId] = PointOnSelection[n];
                    // An id is kept when it still resolves to an edge whose point at 0.5 lies
                    // within the model tolerance of the recorded point. For example, with
                    // tolerance 0.001, a recorded point 0.0005 away counts as a match and no solve
                    // runs.
                    var edge = edgeSel.PolyBrep.IDMappersGetPolyEdge(oldId);
                    //only solve if the stored edge id has changed
                    if (edge != null && edge.Evaluate(0.5).DistanceBetween(PointOnSelection[n]) <= edgeSel.PolyBrep.Tolerance)
                        continue;

                    //find the same point on this selection, (the selection may have changed)
                    IwPolySolver.PolyBrepPointSolve(edgeSel.PolyBrep,
                                                    PointOnSelection[n],
                                                    IwSolverOperationType.Intersect,
                                                    IwSolutionRequestedType.BestAnswerOnly,
                                                    edgeSel.PolyBrep.Tolerance,
                                                    0,
                                                    null,
                                                    solutions);

                    // With BestAnswerOnly, only the first solution is read. Its first object must
                    // be an edge, otherwise the id is left as it was.
                    if (solutions.Size > 0)
                    {
                        var solution = solutions[0];
                        var poly = solution.Objects[0] as IwPolyEdge;
                        if (poly != null)
                        {

                            // The id is swapped in both the live copy and the stored Selection, so
                            // the next redo finds the new id directly. The point is also filed
                            // under the new id for reordering.
                            AbsExec.CurrentSelection.Selection.Remove(oldId);
                            AbsExec.CurrentSelection.Selection.Add(poly.UniqueId);

                            Selection.Selection.Remove(oldId);
                            Selection.Selection.Add(poly.UniqueId);
                            pointById[poly.UniqueId] = PointOnSelection[n];
                        }
                        else if (edge != null)
                            IwAssert.Fails();

                    }
                    else
                        IwAssert.Fails();
                }

                // This runs after every id is processed, because pointById must hold the points
                // for both kept and replaced ids.
                MatchPointsToSelectionOrder(pointById);
            }
        }

        if (Selection is PolyVertexSelection)
        {
            var vSel = Selection as PolyVertexSelection;
            // Uses the same scheme as edges, keyed on each vertex's position.
            if (PointOnSelection == null)
            {
                var verts = vSel.GetSelectedVertices();

                PointOnSelection = new();
                foreach (var vert in verts)
                {
                    PointOnSelection.Add(vert.Point);
                }
            }
            else
            {
                var ids = vSel.GetSelectedIds();
                IwSolutionArray solutions = new IwSolutionArray(4);
                var pointById = new Dictionary<int, IwVector3d>();

                for (int n = 0; n < ids.Size; n++)
                {
                    int oldId = ids[n];
                    // As with edges, the old id is filed first, and a vertex still at its recorded
                    // position within tolerance keeps its id.
                    pointById[oldId] = PointOnSelection[n];
                    //only solve if the stored vertex id has changed
                    var vert = vSel.PolyBrep.IDMappersGetPolyVertex(oldId);
                    if (vert != null && vert.Point.DistanceBetween(PointOnSelection[n]) <= vSel.PolyBrep.Tolerance)
                        continue;

                    //find the same point on this selection, (the selection may have changed)
                    IwPolySolver.PolyBrepPointSolve(vSel.PolyBrep,
                                                    PointOnSelection[n],
                                                    IwSolverOperationType.Intersect,
                                                    IwSolutionRequestedType.BestAnswerOnly,
                                                    vSel.PolyBrep.Tolerance,
                                                    0,
                                                    null,
                                                    solutions);

                    if (solutions.Size > 0)
                    {
                        var solution = solutions[0];
                        var poly = solution.Objects[0] as IwPolyVertex;
                        if (poly != null)
                        {

                            AbsExec.CurrentSelection.Selection.Remove(oldId);
                            AbsExec.CurrentSelection.Selection.Add(poly.UniqueId);


                            Selection.Selection.Remove(oldId);
                            Selection.Selection.Add(poly.UniqueId);
                            pointById[poly.UniqueId] = PointOnSelection[n];
                        }
                        else if (vert != null)
                            IwAssert.Fails();
                    }
                    else
                        IwAssert.Fails();
                }

                MatchPointsToSelectionOrder(pointById);
            }
        }

        if (Selection is PolyFaceSelection)
        {
            var faceSel = Selection as PolyFaceSelection;
            // Faces use GetPoint for the recorded point. In this branch, an answer whose first
            // object is not a face leaves the id unchanged without an assertion.
            if (PointOnSelection == null)
            {
                var edges = faceSel.GetSelectedFaces();

                PointOnSelection = new();
                foreach (var edge in edges)
                {
                    IwVector3d pt = edge.GetPoint();
                    PointOnSelection.Add(pt);
                }
            }
            else
            {
                var ids = faceSel.GetSelectedIds();
                IwSolutionArray solutions = new IwSolutionArray(4);
                var pointById = new Dictionary<int, IwVector3d>();

                for (int n = 0; n < ids.Size; n++)
                {
                    int oldId = ids[n];
                    pointById[oldId] = PointOnSelection[n];
                    var face = faceSel.PolyBrep.IDMappersGetPolyFace(oldId);
                    //only solve if the stored face id has changed
                    if (face != null && face.GetPoint().DistanceBetween(PointOnSelection[n]) <= faceSel.PolyBrep.Tolerance)
                        continue;

                    //find the same point on this selection, (the selection may have changed)
                    IwPolySolver.PolyBrepPointSolve(faceSel.PolyBrep,
                                                    PointOnSelection[n],
                                                    IwSolverOperationType.Intersect,
                                                    IwSolutionRequestedType.BestAnswerOnly,
                                                    faceSel.PolyBrep.Tolerance,
                                                    0,
                                                    null,
                                                    solutions);

                    if (solutions.Size > 0)
                    {
                        var solution = solutions[0];
                        var poly = solution.Objects[0] as IwPolyFace;
                        if (poly != null)
                        {
                            AbsExec.CurrentSelection.Selection.Remove(oldId);
                            AbsExec.CurrentSelection.Selection.Add(poly.UniqueId);
                            Selection.Selection.Remove(oldId);
                            Selection.Selection.Add(poly.UniqueId);
                            pointById[poly.UniqueId] = PointOnSelection[n];
                        }

                    }
                    else
                        IwAssert.Fails();
                }

                MatchPointsToSelectionOrder(pointById);
            }
        }
        
        // Selection is non-null here because the null case returned early. Its soft-selection
        // settings are copied to the live selection.
        AbsExec.CurrentSelection.SoftSelectionEnabled = Selection.SoftSelectionEnabled;
        AbsExec.CurrentSelection.SoftSelectionRings = Selection.SoftSelectionRings;
        
        // When soft selection is on, the executive's own settings follow it, and the shared
        // IwSoftSelect is created on first use. Its expansion factor is set to the ring count, and
        // then vertex weights are recomputed.
        if (AbsExec.CurrentSelection.SoftSelectionEnabled)
        {
            AbsExec.SoftSelectionRings = AbsExec.CurrentSelection.SoftSelectionRings;
            AbsExec.SoftSelectionEnabled = AbsExec.CurrentSelection.SoftSelectionEnabled;

            if (AbsExec.SoftSel == null)
                AbsExec.SoftSel = new IwSoftSelect();

            AbsExec.SoftSel.ExpansionFactor = AbsExec.CurrentSelection.SoftSelectionRings;
            AbsExec.CurrentSelection.ComputeVertexWeights(AbsExec.SoftSel);
        }
        
        var result = new GeomCommandExecutionResult(GeomOperationTypes.SelectionChange);
        GlobalCore.UICallback.UpdateSubObjectSelectionWindowStatus();
        return result;
    }

    /// <summary>
    /// Puts the recorded points in the order of the selection's ids, so the next redo pairs them by
    /// index again after ids were replaced.
    /// </summary>
    private void MatchPointsToSelectionOrder(Dictionary<int, IwVector3d> pointById)
    {
        // Every id in Selection has an entry in pointById, since both kept and replaced ids were
        // entered in the loop. A missing one would make the indexer throw KeyNotFoundException.
        var newPoints = new IwTArray<IwVector3d>();
        foreach (int id in Selection.GetSelectedIds())
            newPoints.Add(pointById[id]);
        PointOnSelection = newPoints;
    }

    /// <summary>
    /// Undo does not use this command's stored selection. The command stack supplies the selection
    /// in effect before it, looked up with the given change type, and events are suspended while it
    /// is applied.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        AbsExec.EventsSuspended = true;
        AbstractTopologySelection newSelection = AbsExec.CommandStack.FindPreviousSelection(change);
        AbsExec.CurrentSelection = newSelection;

        // A null previous selection leaves the executive's soft-selection settings as they were.
        if (AbsExec.CurrentSelection != null)
        {
            AbsExec.SoftSelectionRings = AbsExec.CurrentSelection.SoftSelectionRings;
            AbsExec.SoftSelectionEnabled = AbsExec.CurrentSelection.SoftSelectionEnabled;

            if (AbsExec.CurrentSelection.SoftSelectionEnabled)
            {
                if (AbsExec.SoftSel == null)
                    AbsExec.SoftSel = new IwSoftSelect();

                AbsExec.SoftSel.ExpansionFactor = AbsExec.CurrentSelection.SoftSelectionRings;
                AbsExec.CurrentSelection.ComputeVertexWeights(AbsExec.SoftSel);
            }
        }
        // Events resume only after the selection and its weights are in place.
        AbsExec.EventsSuspended = false;

        return GeomOperationTypes.SelectionChange;
    }

    public override bool IsGeometricOnly { get { return true; } }

    /// <summary>
    /// Only an exact SelectionCmd qualifies, because the GetType comparison rejects subclasses.
    /// Merging takes nothing from the previous command, so this command's own selection and points
    /// stand.
    /// </summary>
    public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
    {
        if (previousCmd.GetType() == typeof(SelectionCmd))
            return true;

        return false;
    }
    public override string GetName()
    {
        return "Selection";
    }
    public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
    {
    }
}
