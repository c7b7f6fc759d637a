/*
 * Four mesh command modes share one constructor pattern: each finds the single mesh being edited,
 * selected or hovered, creates a new command for it or reopens a given one, validates it fully and
 * turns preview off. VPGAMeshSectionCmdMode places a section plane at the mesh's bounding-box
 * center and lets a transform gizmo move it. It intersects that plane with the mesh's cached
 * shaded geometry to get segments, welds their ends into shared points with an adjacency list, and
 * walks them into polylines. Open chains must be walked before closed loops, because the
 * closed-loop walk assumes every point not yet marked in the shared BitArray has exactly two
 * neighbours. BrushStroke only groups a curve, a shaded mesh and an offset scale.
 */
using System.Collections;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.CommandModes;

public class MeshDecimateCmdMode : AbstractMeshOperationCmdMode<MeshDecimateCmd>
{
  /// <summary>
  /// A MeshDecimateCmdMode can accept null as a value for optExistingMeshCommand.
  /// This allows the CmdMode to be initialized by itself, independent of a user drag operation.
  /// </summary>
  public MeshDecimateCmdMode(PartHistoryContainer part, MeshDecimateCmd optExistingMeshCommand)
    : base(optExistingMeshCommand)
  {
    // The mesh is looked up first so that a newly created command targets the one mesh being
    // edited, selected or hovered.
    VPGAMeshObject mesh = GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

    this.MeshCommand = optExistingMeshCommand;

    if (MeshCommand is null)
    {
      MeshCommand = new(part, mesh);
    }
    else
    {
      // A given command is reopened for editing instead of being replaced.
      MeshCommand.StartEditing();
    }
    // Validation runs on both branches, so a new command and a reopened one reach the same checked
    // state.
    MeshCommand.Validate(ValidationTypes.All);

    PreviewCommand = false;
    // The object viewer is refreshed so it lists the command's current state.
    GlobalCore.UICallback.RefreshObjectViewer();
  }

  public override string ToString()
  {
    return "Mesh Decimate";
  }
}
public class MeshRetriangulateCmdMode : AbstractMeshOperationCmdMode<MeshReTriangulateCmd>
{
  /// <summary>
  /// A MeshRetriangulateCmdMode can accept null as a value for optExistingMeshCommand.
  /// This allows the CmdMode to be initialized by itself, independent of a user drag operation.
  /// </summary>
  public MeshRetriangulateCmdMode(PartHistoryContainer part, MeshReTriangulateCmd optExistingMeshCommand)
    : base(optExistingMeshCommand)
  {
    VPGAMeshObject mesh = GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

    this.MeshCommand = optExistingMeshCommand;

    if (MeshCommand is null)
    {
      MeshCommand = new(part, mesh);
    }
    else
    {
      MeshCommand.StartEditing();
    }
    MeshCommand.Validate(ValidationTypes.All);

    PreviewCommand = false;
    GlobalCore.UICallback.RefreshObjectViewer();
  }

  public override string ToString()
  {
    return "Mesh Retriangulate";
  }
}

public class MeshSmoothCmdMode : AbstractMeshOperationCmdMode<MeshSmoothCmd>
{
  /// <summary>
  /// A MeshSmoothCmdMode can accept null as a value for optExistingMeshCommand.
  /// This allows the CmdMode to be initialized by itself, independent of a user drag operation.
  /// </summary>
  public MeshSmoothCmdMode(PartHistoryContainer part, MeshSmoothCmd optExistingMeshCommand)
    : base(optExistingMeshCommand)
  {
    VPGAMeshObject mesh = GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

    this.MeshCommand = optExistingMeshCommand;

    if (MeshCommand is null)
    {
      MeshCommand = new(part, mesh);
    }
    else
    {
      MeshCommand.StartEditing();
    }
    MeshCommand.Validate(ValidationTypes.All);

    PreviewCommand = false;
    GlobalCore.UICallback.RefreshObjectViewer();
  }

  public override string ToString()
  {
    return "Mesh Smooth";
  }
}

public class MeshOffsetCmdMode : AbstractMeshOperationCmdMode<MeshOffsetCmd>
{
  /// <summary>
  /// A MeshOffsetCmdMode can accept null as a value for optExistingMeshCommand.
  /// This allows the CmdMode to be initialized by itself, independent of a user drag operation.
  /// </summary>
  public MeshOffsetCmdMode(PartHistoryContainer part, MeshOffsetCmd optExistingMeshCommand)
    : base(optExistingMeshCommand)
  {
    VPGAMeshObject mesh = GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

    this.MeshCommand = optExistingMeshCommand;

    if (MeshCommand is null)
    {
      MeshCommand = new(part, mesh);
    }
    else
    {
      MeshCommand.StartEditing();
    }
    MeshCommand.Validate(ValidationTypes.All);

    // Unlike the other three mesh modes, this constructor does not refresh the object viewer.
    PreviewCommand = false;
  }

  public override string ToString()
  {
    return "Mesh Offset";
  }
}

public class VPGAMeshSectionCmdMode : AbstractSubObjectCommandMode
{
  /// <summary>
  /// The origin of this placement is the query point for the intersection, and its Z axis is the
  /// only refinement vector passed to the solver.
  /// </summary>
  IwAxis2Placement sectionPlane;
  TransformGizmo sectionGizmo;

  public override void CreateGizmos()
  {
    // UpdateGizmo is the callback that feeds every gizmo movement back into sectionPlane.
    this.sectionGizmo = new
    (
      $"Section", OpenContext.GizmoObjContainer, MeshObject, this,
      UpdateGizmo,
      null
    );
    // The scale display is turned off on this gizmo.
    sectionGizmo.displayScale = false;
    SnapGizmoPlacements();
  }
  public override void SnapGizmoPlacements()
  {
    // Snap gizmo placements
    sectionGizmo.NodePlacement = MeshObject.NodePlacement;
    // The node placement follows the mesh, and the local placement follows the plane within it.
    sectionGizmo.LocalPlacement = sectionPlane;
  }

  void UpdateGizmo(object node, TransformGizmo gizmo, bool executeTransformOneTime)
  {
    // Each delta is applied on top of the current plane, so successive drags add up rather than
    // resetting the plane.
    sectionPlane = sectionPlane.TransformAxis2Placement(gizmo.DeltaLocalPlacement);
  }

  public override void BeginMode(CommandWithParameters workingCommand)
  {
    // The plane must exist before SnapGizmoPlacements reads it, and the snap after the base call
    // lines the gizmo up with the new plane.
    sectionPlane = new(MeshObject.WorldSpaceBoundingBox.Center());
    base.BeginMode(workingCommand);
    SnapGizmoPlacements();
  }
  public override void MouseDown(object sender, IwMouseData mData)
  {
    // Mouse down starts a gizmo drag, and the matching OnEnd in MouseUp finishes it.
    OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
  }
  public override void MouseUp(object sender, IwMouseData mData)
  {
    OpenContext.GizmoObjContainer.OnEnd();
    Global.RepaintAllViews();
  }

  public override void Accept()
  {
    // Accepting only pops this mode, and the views are then repainted.
    this.CmdModeManager.PopCommandMode(false);
    Global.RepaintAllViews();
  }

  IwTArray<CacheFaceIntersectionSegment>
  GetCrossSectionSegments()
  {
    double tolerance = MeshObject.Mesh.Tolerance;

    var refinementVectors = new IwVector3d[]
    {
        sectionPlane.ZAxis,
    };
    var intersectArray = new IwSolutionArray(8);

    var loc = new IwGraphicsCacheSolver(IwSolverOperationType.Intersect,
          IwSolutionRequestedType.All, tolerance,
          0.0, refinementVectors, intersectArray);

    var ptData = new IwGCLSPointFace(loc, false);
    loc.FaceIntersections = new();
    IwVector3d point = sectionPlane.Origin;

    var csObject = new CacheVertexPrimitive(null, point, 0);

    IwTree<IwAObject> tree = new(point, tolerance, csObject);
    // FaceIntersections is reset before solving so it holds only this solve's segments.
    loc.FaceIntersections.ReSet();

    ptData.SetPoint(point);

    var meshCollection = MeshObject.GetMeshCollection(MeshTypes.StaticSubDMesh);
    var graphic = meshCollection.ShadedMeshGCM;

    // The mesh's cache tree is built the first time it is needed and reused afterwards.
    if (graphic.CacheTree is null)
    {
      graphic.BuildTree(MeshObject);
    }

    // The tree holding the query point is solved against the mesh tree, and each face crossing is
    // collected in loc.FaceIntersections.
    loc.SolveTrees(tree, graphic.CacheTree.tree, ptData);

    return loc.FaceIntersections;
  }

  IwTArray<IwVector3d> GetCrossSectionPoints(out IwTArray<IwTArray<int>> adjacencies)
  {
    // Welding uses a tolerance one hundredth of the mesh tolerance, so 0.01 becomes 0.0001.
    double tolerance = MeshObject.Mesh.Tolerance / 100;
    IwTArray<IwVector3d> points = new();
    adjacencies = new();

    foreach (var segment in GetCrossSectionSegments())
    {
      IwTArray<int> edgeIndices = new();
      IwVector3d[] endpoints = new[] { segment.startPoint, segment.endPoint };
      foreach (var endpoint in endpoints)
      {
        // points.Size stands for a new point unless the scan below finds an existing point within
        // tolerance, which makes the welding quadratic in the number of points.
        int newIndex = points.Size;
        // Compare endpoints with existing endpoints to keep adjacency list synchronized
        for (int i = 0; i < points.Size; ++i)
        {
          if (endpoint.DistanceBetween(points[i]) < tolerance)
          {
            newIndex = i;
            break;
          }
        }

        edgeIndices.Add(newIndex);

        // A point and its empty neighbour list are added together, so a point's index is also its
        // index in adjacencies.
        if (newIndex == points.Size)
        {
          // Add new point to points
          points.Add(endpoint);
          // Keep points and adjacencies synchronized
          adjacencies.Add(new());
        }
      }

      // Each segment adds one edge in both directions, so segments A-B and B-C give B the
      // neighbour list [A, C].
      int startPoint = edgeIndices[0];
      int endPoint = edgeIndices[1];
      adjacencies[startPoint].Add(endPoint);
      adjacencies[endPoint].Add(startPoint);
    }

    return points;
  }

  IwTArray<int> GetEndpointIndices(IwTArray<IwTArray<int>> adjacencies)
  {
    IwTArray<int> result = new();

    for (int i = 0; i < adjacencies.Size; ++i)
    {
      // A point with one neighbour is the loose end of an open chain.
      if (adjacencies[i].Size == 1)
      {
        result.Add(i);
      }
    }

    return result;
  }

  IwTArray<IwTArray<IwVector3d>>
  MakeOpenLoops(IwTArray<IwVector3d> points, IwTArray<IwTArray<int>> adjacencies, BitArray usedIndices)
  {
    IwTArray<int> endpoints = GetEndpointIndices(adjacencies);
    IwTArray<IwTArray<IwVector3d>> result = new();

    foreach (int startindex in endpoints)
    {
      // Walking a chain also marks its far end as used, so each chain is emitted only once even
      // though both of its ends appear in the endpoint list.
      if (!usedIndices[startindex])
      {
        int currIndex = startindex;
        IwTArray<IwVector3d> thisLoop = new();
        thisLoop.Add(points[currIndex]);
        usedIndices[currIndex] = true;

        int prevIndex = currIndex;
        currIndex = adjacencies[currIndex][0];

        // The walk passes through points with two neighbours and stops at a point with one
        // neighbour or more than two.
        while (adjacencies[currIndex].Size == 2)
        {
          thisLoop.Add(points[currIndex]);
          usedIndices[currIndex] = true;
          // The next point is whichever neighbour is not the point just left.
          if (adjacencies[currIndex][0] != prevIndex)
          {
            prevIndex = currIndex;
            currIndex = adjacencies[currIndex][0];
          }
          else
          {
            prevIndex = currIndex;
            currIndex = adjacencies[currIndex][1];
          }
        }

        // The point where the walk stopped closes the polyline and is marked as used.
        thisLoop.Add(points[currIndex]);
        usedIndices[currIndex] = true;
        result.Add(thisLoop);
      }
    }

    return result;
  }

  IwTArray<IwTArray<IwVector3d>>
  MakeClosedLoops(IwTArray<IwVector3d> points, IwTArray<IwTArray<int>> adjacencies, BitArray usedIndices)
  {
    IwTArray<IwTArray<IwVector3d>> result = new();

    // Any point left unmarked is taken to lie on a cycle of points that each have two neighbours.
    for (int startIndex = 0; startIndex < points.Size; ++startIndex)
    {
      if (!usedIndices[startIndex])
      {
        IwTArray<IwVector3d> thisLoop = new();

        int currIndex = startIndex;
        thisLoop.Add(points[currIndex]);
        usedIndices[currIndex] = true;
        int prevIndex = currIndex;

        currIndex = adjacencies[currIndex][0];

        while (currIndex != startIndex)
        {
          // This assertion catches a walk that reaches an already used point before returning to
          // its start.
          IwAssert.IsTrue(!usedIndices[currIndex]);
          thisLoop.Add(points[currIndex]);
          usedIndices[currIndex] = true;
          if (adjacencies[currIndex][0] != prevIndex)
          {
            prevIndex = currIndex;
            currIndex = adjacencies[currIndex][0];
          }
          else
          {
            prevIndex = currIndex;
            currIndex = adjacencies[currIndex][1];
          }
        }

        // The start point is appended again to close the loop. It was already marked at the start
        // of the walk.
        thisLoop.Add(points[currIndex]);
        result.Add(thisLoop);
      }
    }

    return result;
  }

}

/// <summary>
/// Nothing in this class ties its three public fields together.
/// </summary>
public class BrushStroke
{
  public IwBSplineCurve bSplineCurve;
  public ShadedGraphicsCacheMesh oglGCM;
  public double offsetScale;
}
