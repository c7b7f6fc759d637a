/*
 * Straightens selected edges so they run parallel to one direction, or flattens selected faces
 * onto one plane, by building a per-vertex offset map and applying it as a single move-vertices
 * command. For edges, the direction comes from the first-selected anchor edge when it resolves,
 * otherwise from a sign-corrected sum of all selected edge vectors. Each edge's vertices are then
 * pulled onto lines along that direction. For faces, the vertices of the non-reference faces are
 * projected onto a plane through their average point, normal to the first-selected face. The
 * stored command is what UndoInternal reverses and Dispose releases.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  [Serializable]
  [PersistedContract("psiw.subcommands.topomakeparallelaligncmd", 1)]
  public class TopoMakeParallelAlignCmd : SubDCommand
  {
    public TopoMakeParallelAlignCmd(SubDExecutive executive)
    : base(executive)
    {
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

    /// <summary>
    /// Move command built by the latest execution and persisted with the command; UndoInternal
    /// clears it after reversing it.
    /// </summary>
    [PersistedField(1)]
    private IwMoveVerticesPMO m_moveVerticesCMD;

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // Cleared first so that an early return below leaves nothing from an earlier run for
      // UndoInternal to reverse.
      m_moveVerticesCMD = null;

      SubDExec.Invalidate(ValidationTypes.None);
      SubDExec.Invalidate(ValidationTypes.None);

      // Code start

      PolyEdgeSelection currentEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;

      // Keys are the vertices to move and values are offsets added to their current points.
      // Dictionary.Add throws on a repeated key, so edge insertions check ContainsKey first and
      // the face branch draws its vertices from a HashSet.
      var moveToOffsetMap = new Dictionary<IwPolyVertex, IwVector3d>();

      IwVector3d desiredVector = new IwVector3d();
      if (currentEdgeSelection != null)
      {
        IwTArray<IwPolyEdge> selectedEdges = currentEdgeSelection.GetSelectedEdges();

        // First: Determine desired direction:

        // Start with 0
        desiredVector = new IwVector3d(0.0, 0.0, 0.0);
        foreach (var curEdge in selectedEdges)
        {
          // Test whether curEdge is in the same direction or opposite the current direction of desiredVector
          var testVector = curEdge.CCWVector;
          // Flipping any edge vector that points against the running sum makes oppositely oriented
          // edges reinforce rather than cancel. With (1,0,0) then (-1,0.1,0), the first is added
          // to zero, giving (1,0,0); the second has dot -1, so it is subtracted, giving
          // (2,-0.1,0).
          if (testVector.Dot(desiredVector) < 0)
            desiredVector -= testVector;
          else
            desiredVector += testVector;
        }

        // A squared length under 1e-24 (a length under 1e-12) gives no usable direction, so the
        // command returns without moving anything.
        if (desiredVector.LengthSquared() > 0.000000000000000000000001)
          desiredVector.Unitize();
        else
          return new GeomCommandExecutionResult(GeomOperationTypes.None);

        // An anchor edge overrides the summed direction and gets zero offsets at both ends, so it
        // stays fixed and seeds the chain below.
        if (currentEdgeSelection.FirstObjectSelected > 0)
        {
          IwPolyEdge firstEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge(currentEdgeSelection.FirstObjectSelected);

          if (firstEdge != null)
          {
            desiredVector = firstEdge.CCWVector;

            desiredVector.Unitize();

            moveToOffsetMap.Add(firstEdge.StartVertex, new IwVector3d(0.0, 0.0, 0.0));
            moveToOffsetMap.Add(firstEdge.EndVertex, new IwVector3d(0.0, 0.0, 0.0));
          }
        }


        // Selection order matters here. An edge touching an already placed vertex is aligned on
        // the line through that vertex's new position. An edge with neither end placed is aligned
        // about its own midpoint.
        foreach (var curEdge in selectedEdges)
        {
          // Only add vertices once to the map
          // - Growth should then create line through anchor edge
          if (moveToOffsetMap.ContainsKey(curEdge.StartVertex) && !moveToOffsetMap.ContainsKey(curEdge.EndVertex))
          {
            // The free end goes to the closest point on the line through the moved start along
            // desiredVector. For example, a start at (0,0,0), direction (1,0,0) and end (3,1,0)
            // give a target of (3,0,0) and an offset of (0,-1,0).
            IwVector3d intPoint = IwGeometryUtilities.LineClosestPoint(curEdge.StartPoint + moveToOffsetMap[curEdge.StartVertex], desiredVector, curEdge.EndPoint);
            moveToOffsetMap.Add(curEdge.EndVertex, intPoint - curEdge.EndPoint);
          }
          else if (moveToOffsetMap.ContainsKey(curEdge.EndVertex) && !moveToOffsetMap.ContainsKey(curEdge.StartVertex))
          {
            IwVector3d intPoint = IwGeometryUtilities.LineClosestPoint(curEdge.EndPoint + moveToOffsetMap[curEdge.EndVertex], desiredVector, curEdge.StartPoint);
            moveToOffsetMap.Add(curEdge.StartVertex, intPoint - curEdge.StartPoint);
          }
          else
          {
            // Both ends go to the line through the edge midpoint, so the edge keeps its centre; an
            // end that is already placed is not overwritten.
            IwVector3d selfPoint = new IwVector3d();
            curEdge.EvaluatePoint(0.5, out selfPoint);

            IwVector3d intPoint2 = IwGeometryUtilities.LineClosestPoint(selfPoint, desiredVector, curEdge.StartPoint);
            IwVector3d intPoint1 = IwGeometryUtilities.LineClosestPoint(selfPoint, desiredVector, curEdge.EndPoint);

            if (!moveToOffsetMap.ContainsKey(curEdge.StartVertex))
              moveToOffsetMap.Add(curEdge.StartVertex, intPoint2 - curEdge.StartPoint);
            if (!moveToOffsetMap.ContainsKey(curEdge.EndVertex))
              moveToOffsetMap.Add(curEdge.EndVertex, intPoint1 - curEdge.EndPoint);
          }
        }
      }

      PolyFaceSelection currentFaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;

      if (currentFaceSelection != null)
      {
        // Face alignment needs the first-selected face as its reference; without it the map stays
        // empty and an empty move still runs.
        if (currentFaceSelection.FirstObjectSelected > 0)
        {
          IwPolyFace firstFace = SubDExec.ControlMesh.IDMappersGetPolyFace(currentFaceSelection.FirstObjectSelected);
          if (firstFace != null)
          {
            var faceNormal = firstFace.GetNormal();

            var selectedFaces = currentFaceSelection.GetSelectedFaces();

            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();

            IwVector3d avgPoint = new IwVector3d();
            HashSet<IwPolyVertex> allVerts = new HashSet<IwPolyVertex>();
            // Each vertex is counted only once, so two quads sharing an edge contribute six points
            // to the average, not eight.
            foreach (IwPolyFace face in selectedFaces)
            {
              // Skip reference face if re-clicked by user
              if (face.UniqueId == currentFaceSelection.FirstObjectSelected)
                continue;

              face.GetPolyVertices(verts);
              foreach (IwPolyVertex curVert in verts)
              {
                if (!allVerts.Contains(curVert))
                {
                  allVerts.Add(curVert);
                  avgPoint += curVert.Point;
                }
              }
            }

            // The centroid fixes where the target plane sits, and the reference face's normal
            // fixes its orientation.
            avgPoint /= allVerts.Count;
            
            foreach (IwPolyVertex curVert in allVerts)
            {
              var newPoint = new IwVector3d();
              IwGeometryUtilities.PointProjectToPlane(curVert.Point, avgPoint, faceNormal, out newPoint);

              moveToOffsetMap.Add(curVert, newPoint - curVert.Point);
            }
          }
        }
      }

      // Code end

      m_moveVerticesCMD = new IwMoveVerticesPMO(moveToOffsetMap);

      // All offsets apply in one move on the control mesh; the same map then goes to the
      // reference-or-symmetry-plane snap.
      m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

      SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveToOffsetMap);

      return new GeomCommandExecutionResult(GeomOperationTypes.All);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Undo reverses the stored move and then drops it, so a repeated undo without a new
      // execution does nothing.
      if (m_moveVerticesCMD != null)
      {
        m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
        m_moveVerticesCMD = null;
      }
      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return ("Align Parallel");
    }
  }
}
