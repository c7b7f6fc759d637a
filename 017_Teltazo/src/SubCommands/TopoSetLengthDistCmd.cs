/*
 * Sets selected edges, or the gap between two selected vertices, to one desired length by
 * computing vertex offsets and applying them as a single move-vertices command. The constructor
 * measures the starting length, from the first-selected edge or from the first two selected
 * vertices, and seeds the dialog value with it. Edges are processed in selection order. A set of
 * already placed vertices lets an edge sharing a placed end extend from it, while an edge with two
 * free ends scales about its midpoint. For vertices, the first-selected one stays fixed and the
 * second slides along the line between them.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{

  [Serializable]
  [PersistedContract("psiw.subcommands.toposetlengthdistcmd", 1)]
  public class TopoSetLengthDistCmd : InteractiveSubDCommand
  {
    /// <summary>
    /// Length in universal units, at least 0, initialised by the constructor to the measured
    /// length.
    /// </summary>
    [DistanceParam(DistanceUnits.Universal, Title = "Desired Length", Min = 0.0, Inc = 1.0)]
    [DialogDefaultable]
    public Distance DesiredLength
    {
      get => GetValue<Distance>(nameof(DesiredLength));
      set => SetValue(nameof(DesiredLength), value, true);
    }

    public override string GetTypeName()
    {
      return "Make Equal Length";
    }

    public override Uri GetURI()
    {
      return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_AlignEqualLength_32.png");
    }

    /// <summary>
    /// Length measured at construction and persisted with the command; it only seeds DesiredLength.
    /// </summary>
    [PersistedField(2)]
    private double m_currentLength;

    [field: PersistedField(1)]
    protected IwMoveVerticesPMO m_moveVerticesCMD { get; set; }

    public TopoSetLengthDistCmd(SubDExecutive executive)
    : base(executive)
    {
      PolyEdgeSelection currentEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;

      if (currentEdgeSelection != null)
      {
        // Without a valid first selected edge (e.g. after Select All) firstEdge is null and the
        // length stays 0.
        IwPolyEdge firstEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge(currentEdgeSelection.FirstObjectSelected);

        if (firstEdge != null)
          m_currentLength = firstEdge.Length();
      }

      PolyVertexSelection currentVertexSelection = SubDExec.CurrentSelection as PolyVertexSelection;

      if (currentVertexSelection != null)
      {
        // Reads the first two selected vertices, so the selection is expected to hold at least
        // two; the distance between them is the starting length.
        IwTArray<IwPolyVertex> endVerts = currentVertexSelection.GetPolyVertices();

        var startPoint = endVerts[1].Point - endVerts[0].Point;
        m_currentLength = startPoint.Length();
      }

      DesiredLength = new Distance(DistanceUnits.Universal, m_currentLength);
    }

    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          if (m_moveVerticesCMD != null)
            m_moveVerticesCMD.Dispose();
        }
        base.Dispose(disposing);
      }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.Invalidate(ValidationTypes.None);
      SubDExec.Invalidate(ValidationTypes.None);

      // Code start

      var moveToOffsetMap = new Dictionary<IwPolyVertex, IwVector3d>();

      PolyEdgeSelection currentEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;

      if (currentEdgeSelection != null)
      {
        IwTArray<IwPolyEdge> selectedEdges = currentEdgeSelection.GetSelectedEdges();

        // The anchor edge only has to resolve. It is not held fixed and is resized in turn like
        // any other selected edge.
        if (currentEdgeSelection.FirstObjectSelected > 0)
        {
          IwPolyEdge firstEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge(currentEdgeSelection.FirstObjectSelected);
          if (firstEdge == null)
            return new GeomCommandExecutionResult(GeomOperationTypes.None);

          double desiredLength = DesiredLength.InUniversal();

          // Cumulatively keep track of vertices updated:
          HashSet<IwPolyVertex> updatedVertices = new HashSet<IwPolyVertex>();

          foreach (IwPolyEdge edge in selectedEdges)
          {
            // Once both of the edge's vertices have been updated, the edge is done:
            if (updatedVertices.Contains(edge.StartVertex) && updatedVertices.Contains(edge.EndVertex))
              continue;

            // Make sure one or both of the edge's vertices is still in need of an update:
            // - Note: the ! makes the criterion slightly confusing at first glance, but it is needed!
            //         This ensures that the edge gets dealt with below in one of the below cases!!!
            if (!updatedVertices.Contains(edge.StartVertex) || !updatedVertices.Contains(edge.EndVertex))
            {
              // Both tests agree, because every placed vertex is added to the set and to the map
              // together.
              if (updatedVertices.Contains(edge.StartVertex) && moveToOffsetMap.ContainsKey(edge.StartVertex))
              {
                // The end is placed desiredLength from the start's new position, toward the end's
                // original point. A moved start at (1,0,0) and an end at (5,3,0) give direction
                // (0.8,0.6,0), and with a length of 2 the new end is (2.6,1.2,0).
                IwVector3d updatedStart = moveToOffsetMap[edge.StartVertex] + edge.StartPoint;

                IwVector3d edgeDirection = edge.EndPoint - updatedStart;
                edgeDirection.Unitize();

                IwVector3d newPosition = updatedStart + desiredLength * edgeDirection;

                moveToOffsetMap.Add(edge.EndVertex, newPosition - edge.EndPoint);

                updatedVertices.Add(edge.EndVertex);
              }
              else if (updatedVertices.Contains(edge.EndVertex) && moveToOffsetMap.ContainsKey(edge.EndVertex))
              {
                IwVector3d updatedEnd = moveToOffsetMap[edge.EndVertex] + edge.EndPoint;

                IwVector3d edgeDirection = edge.StartPoint - updatedEnd;
                edgeDirection.Unitize();

                IwVector3d newPosition = updatedEnd + desiredLength * edgeDirection;

                moveToOffsetMap.Add(edge.StartVertex, newPosition - edge.StartPoint);

                updatedVertices.Add(edge.StartVertex);
              }
              else
              {
                // Scale length according to start and end vertex
                IwVector3d midPoint = edge.Evaluate(0.5);

                // Each end moves half the desired length out from the unchanged midpoint. An edge
                // from (0,0,0) to (4,0,0) with a length of 2 gets its start at (1,0,0) and its end
                // at (3,0,0). newPointStart is the end vertex's target and newPointEnd is the
                // start vertex's target.
                IwVector3d edgeDirection = edge.EndPoint - edge.StartPoint;
                edgeDirection.Unitize();

                IwVector3d newPointStart = midPoint + 0.5 * desiredLength * edgeDirection;

                moveToOffsetMap.Add(edge.EndVertex, newPointStart - edge.EndPoint);

                IwVector3d newPointEnd = midPoint - 0.5 * desiredLength * edgeDirection;

                moveToOffsetMap.Add(edge.StartVertex, newPointEnd - edge.StartPoint);

                updatedVertices.Add(edge.StartVertex);
                updatedVertices.Add(edge.EndVertex);
              }
            }
          }
        }
      }

      PolyVertexSelection currentVertexSelection = SubDExec.CurrentSelection as PolyVertexSelection;

      if (currentVertexSelection != null)
      {
        // The first-selected vertex is the fixed end and the second-selected vertex is the one
        // that moves, so selection order decides which one slides.
        if (currentVertexSelection.FirstObjectSelected > 0)
        {
          IwPolyVertex startVertex = SubDExec.ControlMesh.IDMappersGetPolyVertex(currentVertexSelection.FirstObjectSelected);
          IwPolyVertex endVertex = SubDExec.ControlMesh.IDMappersGetPolyVertex(currentVertexSelection.SecondObjectSelected);

          IwTArray<IwPolyVertex> endVerts = currentVertexSelection.GetPolyVertices();

          IwVector3d edgeDirection = endVertex.Point - startVertex.Point;
          edgeDirection.Unitize();

          IwVector3d newPosition = startVertex.Point + DesiredLength.InUniversal() * edgeDirection;

          // A desired length near 0 would put the moved vertex on top of the fixed one; below
          // 1e-12 nothing is recorded and no vertex moves.
          if (newPosition.DistanceBetween(startVertex.Point) > 0.000000000001)
            moveToOffsetMap.Add(endVertex, newPosition - endVertex.Point);

        }
      }

      // Code end

      m_moveVerticesCMD = new IwMoveVerticesPMO(moveToOffsetMap);

      // All offsets apply as one move on the control mesh, and the same map then goes to the
      // reference-or-symmetry-plane snap.
      m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

      SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveToOffsetMap);

      return new GeomCommandExecutionResult(GeomOperationTypes.All);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      m_moveVerticesCMD.Undo(SubDExec.ControlMesh);

      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return ("Set Length");
    }
  }
}
