/*
 * Extends open (lamina) boundary edges of the control mesh by a distance. The edges are grouped
 * into connected runs, and one IwExtendLaminaEdgesPMO runs per run. Edges come from the current
 * selection: the lamina edges of selected faces, or selected edges, where a wire edge contributes
 * its lamina radial edge. Each run's vertex moves come from one movement description built from
 * ExtensionType, MagnitudeType, ExtensionDistance and the selection transform. The new end edges
 * become the result selection and have their vertices snapped, and undo reverses the stored
 * operations newest first.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[PersistedContract("psiw.subcommands.topoextendcmd", version: 1)]
[Serializable]
public class TopoExtendCmd : InteractiveSubDCommand
{
  [field: PersistedField(2)]
  public IwMagnitudeType MagnitudeType { get; set; }

  [field: PersistedField(3)]
  public IwExtensionType ExtensionType { get; set; }

  [NonSerialized] private IwTArray<IwPolyEdge> m_newEndEdges;

  /// <summary>
  /// Holds one operation per extended edge group, in execution order. It is the persisted record
  /// that UndoInternal walks backward and Dispose releases.
  /// </summary>
  [PersistedField(1)] private IwTArray<IwUndoableOperation> m_ExtendEdgesCmds = new IwTArray<IwUndoableOperation>();

  /// <summary>
  /// When a caller sets this, it replaces the edge selection as the source of edges. It also causes
  /// newEdgeSelection to be created and filled with the new end edges.
  /// </summary>
  [NonSerialized] public IwTArray<IwPolyEdge> edgesToExtend;
  [NonSerialized] public IwTArray<IwPolyEdge> newEdgeSelection;
  /// <summary>
  /// This value marks the field as not yet set. The first execution stores the accumulated group
  /// distance; later ones store ExtensionDistance.
  /// </summary>
  [NonSerialized] public double InitialExtendDistance = -1.7976931348623158e+307;

  /// <summary>
  /// The distance is held in millimeters, defaults to 100 and steps by 1. It is stored through
  /// GetValue/SetValue under its own property name.
  /// </summary>
  [DistanceParam(DistanceUnits.Millimeters, Title = "Distance", Default = 100.0, Inc = 1.0)]
  [DialogDefaultable]
  public virtual Distance ExtensionDistance
  {
    get => GetValue<Distance>("ExtensionDistance");
    set => SetValue("ExtensionDistance", value);
  }

  public static string GetCommandName()
  {
    return "Extend";
  }

  public static string GetToolTip()
  {
    return "Extends or extrudes selected open edges. [SubD command: requires selected open edges.]";
  }

  public static Uri GetURI24Resource()
  {
    return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Extend_32.png");
  }

  public static Uri GetURI32Resource()
  {
    return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Extend_32.png");
  }

  public override string GetTypeName()
  {
    return GetCommandName();
  }

  public override Uri GetURI()
  {
    return GetURI24Resource();
  }

  public TopoExtendCmd(AbstractExecutive executive)
    : base(executive)
  {
    ExtensionType = IwExtensionType.ExtendTangent;
    MagnitudeType = IwMagnitudeType.Absolute;
  }

  protected override void Dispose(bool disposing)
  {
    if (IsDisposed) return;

    if (disposing)
    {
      if (m_ExtendEdgesCmds != null)
      {
        m_ExtendEdgesCmds.DisposeContents();
        m_ExtendEdgesCmds.Dispose();
      }
      if (edgesToExtend != null) edgesToExtend.Dispose();
      if (newEdgeSelection != null) newEdgeSelection.Dispose();
      if (m_newEndEdges != null) m_newEndEdges.Dispose();
    }
    base.Dispose(disposing);
  }

  protected override GeomCommandExecutionResult ExecuteInternal()
  {
    IwTArray<IwPolyEdge> newEndEdges = new IwTArray<IwPolyEdge>();
    // The selection transform is read before any selection is replaced. It then serves as the
    // mirror transformation and is copied onto the result selection.
    IwAxis2Placement transform = SubDExec.CurrentSelection.FirstObjectTransform;

    // Get a list of edges to extend
    IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
    // Extend based on current face selection
    if (SubDExec.CurrentSelection is PolyFaceSelection faceSelectionManager)
    {
      IwTArray<IwPolyFace> selection = faceSelectionManager.GetSelectedFaces();
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

      // AddUnique keeps a boundary edge shared by two selected faces from being listed twice.
      foreach (IwPolyFace face in selection)
      {
        face.GetPolyEdges(edges);
        foreach (IwPolyEdge edge in edges)
        {
          if (edge.IsLamina())
          {
            laminaEdges.AddUnique(edge);
          }
        }
      }
    }
    // Extend based on current edge selection
    if (SubDExec.CurrentSelection is PolyEdgeSelection edgeSelectionManager)
    {
      IwTArray<IwPolyEdge> selection = edgeSelectionManager.GetSelectedEdges();
      // Caller-supplied edgesToExtend take precedence over the live edge selection.
      if (edgesToExtend != null)
      {
        newEdgeSelection = new IwTArray<IwPolyEdge>();
        selection = edgesToExtend;
      }

      foreach (IwPolyEdge edge in selection)
      {
        // A selected wire edge is accepted only through a lamina radial edge. Edges that are
        // neither lamina nor such a wire are ignored.
        if (edge.IsLamina()) laminaEdges.AddUnique(edge);
        else if (edge.IsWire() && edge.Radial is { } radial && radial.IsLamina()) laminaEdges.AddUnique(radial);
      }
    }

    // Lamina edges are grouped by vertex adjacency, so each connected boundary run is extended as
    // one unit with shared vertex moves.
    IwTGroups<IwPolyEdge> boundaryGroups =
      IwPolyModelerFunctions.GetAdjacentEdgeGroups(
                                                   edgesToGroup: laminaEdges,
                                                   groupingType: IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);

    IwMovementType movementType = IwMovementType.ExtendTangent;
    if (ExtensionType == IwExtensionType.ExtendTangent) movementType = IwMovementType.ExtendOutward;
    if (ExtensionType == IwExtensionType.ExtendTangent) movementType = IwMovementType.ExtendTangent;

    IwVertexMovementDescription movementDescription = new IwVertexMovementDescription(movementType);
    // The distance is converted to universal units before it drives the vertex moves.
    movementDescription.FirstMovementDistance = ExtensionDistance.InUniversal();
    movementDescription.MagnitudeType = MagnitudeType;
    movementDescription.MirrorTransformation = transform;

    // Extend the boundaries
    Dictionary<IwPolyVertex, IwVector3d> extendEdgesVertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();
    // Both containers are reused across groups to avoid reallocating per group.
    IwTArray<IwPolyEdge> extendEdgesToMove = new IwTArray<IwPolyEdge>();

    double distance = 0.0;
    for (int i = 0; i < boundaryGroups.Size; i++)
    {
      // Clearing is needed because the dictionary is reused; without it, one group's moves would
      // leak into the next group's extension.
      extendEdgesVertexMovements.Clear();
      IwPolyModelerFunctions.ComputeEdgeGroupVertexMoves(i, boundaryGroups, movementDescription, extendEdgesVertexMovements);
      // The distance accumulates each group's first movement, with noise cleaned up. Example: two
      // groups moving 10 each give 20.
      distance = IwMath.CleanUpNoise(distance + movementDescription.PreviousFirstMovement);
      boundaryGroups.GetObjectsInGroup(i, extendEdgesToMove);

      // Do the extension
      IwExtendLaminaEdgesPMO cmd = new IwExtendLaminaEdgesPMO(extendEdgesToMove, extendEdgesVertexMovements);
      cmd.ExecuteCommand(SubDExec.ControlMesh);

      // The new bottom edges of every group are gathered into one list for the result selection.
      newEndEdges.Append(cmd.NewBottomEdges);
      m_ExtendEdgesCmds.Add(cmd);
    }

    // Example: on the first run with two groups moving 10 each, the field becomes 20. Any later
    // run overwrites it with ExtensionDistance.
    InitialExtendDistance = InitialExtendDistance == -1.7976931348623158e+307 ? distance : ExtensionDistance.InUniversal();

    // Add results to selection
    Dictionary<IwPolyVertex, IwVector3d> verticesList = new Dictionary<IwPolyVertex, IwVector3d>();
    GeomCommandExecutionResult commandExecutionResult = new GeomCommandExecutionResult(GeomOperationTypes.Topology);
    if (newEndEdges.Size > 0)
    {

      PolyEdgeSelection edgeSelection = new PolyEdgeSelection(SubDExec);
      foreach (IwPolyEdge edge in newEndEdges)
      {
        newEdgeSelection?.Add(edge);
        edgeSelection.Add(edge);
        // New end vertices are marked as constrained only when the executive both constrains to
        // reference geometry and has reference geometry.
        if (SubDExec.IsConstrainedToReferenceGeometry && SubDExec.ReferenceGeometry != null)
        {
          edge.StartVertex.IsConstrainedToReference = true;
          edge.EndVertex.IsConstrainedToReference = true;
        }

        if (!verticesList.ContainsKey(edge.StartVertex)) verticesList.Add(edge.StartVertex, IwVector3d.Zero);
        if (!verticesList.ContainsKey(edge.EndVertex)) verticesList.Add(edge.EndVertex, IwVector3d.Zero);
      }

      edgeSelection.FirstObjectTransform = transform;
      
      commandExecutionResult.NewSelection = edgeSelection;
    }

    // Snapping is called even when no edges were made, in which case it receives an empty map.
    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(verticesList);
    SubDExec.Invalidate(ValidationTypes.Geometry);
    SubDExec.Invalidate(ValidationTypes.Geometry);

    return commandExecutionResult;
  }

  protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
  {
    // Newest first, so each group's undo runs on the mesh state its own extension produced.
    for (int i = m_ExtendEdgesCmds.Size - 1; i >= 0; i--)
    {
      m_ExtendEdgesCmds[i].Undo(SubDExec.ControlMesh);
    }

    return GeomOperationTypes.Topology;
  }

  public override string GetName()
  {
    return GetCommandName();
  }
}
