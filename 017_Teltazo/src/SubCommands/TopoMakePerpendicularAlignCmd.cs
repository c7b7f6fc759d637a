/*
 * Makes selected edges perpendicular to a first-selected anchor edge, or swings selected faces
 * about their contact with a first-selected reference face. It does this by building a vertex
 * offset map and applying it as one move-vertices command. Edges are handled in selection order,
 * and a set of already placed vertices decides how each one moves. An edge with a placed end
 * pivots about that end, while an edge with two free ends is projected onto a plane through its
 * midpoint. Face alignment keeps the reference face's vertices fixed and projects every other
 * vertex onto a plane through a shared vertex. The stored command is what UndoInternal reverses
 * and Dispose releases.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{

  [Serializable]
  [PersistedContract("psiw.subcommands.topomakeperpendicularaligncmd", 1)]
  public class TopoMakePerpendicularAlignCmd : SubDCommand
  {

    public TopoMakePerpendicularAlignCmd(SubDExecutive executive)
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
    /// Move command from the latest execution, persisted with the command so it can be undone.
    /// </summary>
    [PersistedField(1)]
    private IwMoveVerticesPMO m_moveVerticesCMD;

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.Invalidate(ValidationTypes.None);
      SubDExec.Invalidate(ValidationTypes.None);

      // Code start

      PolyEdgeSelection currentEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;

      var moveToOffsetMap = new Dictionary<IwPolyVertex, IwVector3d>();

      if (currentEdgeSelection != null)
      {
        IwTArray<IwPolyEdge> selectedEdges = currentEdgeSelection.GetSelectedEdges();

        // If there is no anchor id, the map stays empty and an empty move still runs. If the id
        // does not resolve, the command returns without moving anything.
        if (currentEdgeSelection.FirstObjectSelected > 0)
        {
          IwPolyEdge firstEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge(currentEdgeSelection.FirstObjectSelected);
          if (firstEdge == null)
            return new GeomCommandExecutionResult(GeomOperationTypes.None);

          double firstLength = firstEdge.Length();

          // Cumulatively keep track of vertices updated:
          HashSet<IwPolyVertex> updatedVertices = new HashSet<IwPolyVertex>();

          // Seeding the set with the anchor's ends keeps them fixed. Any edge sharing one of them
          // pivots about it, and the anchor itself is skipped.
          updatedVertices.Add(firstEdge.StartVertex);
          updatedVertices.Add(firstEdge.EndVertex);

          // This is the anchor edge's direction, and it is used unchanged as the normal of every
          // target plane, so all edges end up perpendicular to the anchor.
          IwVector3d lastStartVertex = firstEdge.CCWVector;

          // Loop through all other selected edges to update them to stay aligned with anchor edge
          foreach (IwPolyEdge edge in selectedEdges)
          {
            if (edge == firstEdge)
              continue;

            // Once both of the edge's vertices have been updated, the edge is done:
            if (updatedVertices.Contains(edge.StartVertex) && updatedVertices.Contains(edge.EndVertex))
              continue;

            double currentLength = edge.Length();
            double scale = firstLength / currentLength;

            // Make sure one or both of the edge's vertices is still in need of an update:
            // - Note: the ! makes the criterion slightly confusing at first glance, but it is needed!
            //         This ensures that the edge gets dealt with below in one of the below cases!!!
            if (!updatedVertices.Contains(edge.StartVertex) || !updatedVertices.Contains(edge.EndVertex))
            {
              IwVector3d newPos = new IwVector3d();
              if (updatedVertices.Contains(edge.StartVertex))
              {
                // - Start vertex was previously updated and other isn't
                IwVector3d start = edge.StartPoint;

                // The free end is projected onto the plane through the start's original point,
                // normal to the anchor. With an anchor along (1,0,0) and a start at (0,0,0), an
                // end at (3,4,0) goes to (0,4,0).
                IwGeometryUtilities.PointProjectToPlane(edge.EndPoint, start, lastStartVertex, out newPos);

                // An edge parallel to the anchor would project onto its own start. The 1e-12 check
                // leaves such an edge unmoved and its end unmarked, so a later edge can still
                // place that end.
                if (newPos.DistanceBetween(edge.StartPoint) > 0.000000000001)
                {
                  moveToOffsetMap.Add(edge.EndVertex, newPos - edge.EndVertex.Point);
                  updatedVertices.Add(edge.EndVertex);
                }
              }
              else if (updatedVertices.Contains(edge.EndVertex))
              {
                IwVector3d end = edge.EndPoint;

                IwGeometryUtilities.PointProjectToPlane(edge.StartPoint, end, lastStartVertex, out newPos);

                if (newPos.DistanceBetween(edge.EndPoint) > 0.000000000001)
                {
                  moveToOffsetMap.Add(edge.StartVertex, newPos - edge.StartVertex.Point);
                  updatedVertices.Add(edge.StartVertex);
                }
              }
              else
              {
                // With neither end placed, both ends project onto the plane through the midpoint.
                // An edge from (0,0,0) to (2,2,0) with the anchor along (1,0,0) becomes (1,0,0) to
                // (1,2,0).
                IwVector3d mid = edge.Evaluate(0.5);

                IwGeometryUtilities.PointProjectToPlane(edge.EndPoint, mid, lastStartVertex, out newPos); // newPos used for endpoint of CCW
                IwVector3d newPos2 = new IwVector3d();
                IwGeometryUtilities.PointProjectToPlane(edge.StartPoint, mid, lastStartVertex, out newPos2);

                // If both ends project to the same point, the edge would vanish, so nothing is
                // recorded and both vertices stay free for later edges.
                if (newPos.DistanceBetween(newPos2) > 0.000000000001)
                {
                  moveToOffsetMap.Add(edge.StartVertex, newPos2 - edge.StartVertex.Point);
                  moveToOffsetMap.Add(edge.EndVertex, newPos - edge.EndVertex.Point);

                  updatedVertices.Add(edge.StartVertex);
                  updatedVertices.Add(edge.EndVertex);
                }
              }
            }
          }
        }
      }

      PolyFaceSelection currentFaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;

      if (currentFaceSelection != null)
      {
        if (currentFaceSelection.FirstObjectSelected > 0)
        {
          IwPolyFace firstFace = SubDExec.ControlMesh.IDMappersGetPolyFace(currentFaceSelection.FirstObjectSelected);
          if (firstFace != null)
          {
            // In this branch the set holds only the reference face's vertices, which never move,
            // and it does not grow as faces are processed.
            HashSet<IwPolyVertex> updatedVertices = new HashSet<IwPolyVertex>();

            var faceNormal = firstFace.GetNormal();

            var selectedFaces = currentFaceSelection.GetSelectedFaces();

            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            firstFace.GetPolyVertices(verts);
            foreach (IwPolyVertex curVert in verts)
              updatedVertices.Add(curVert);

            IwVector3d newPos = new IwVector3d();

            foreach (IwPolyFace face in selectedFaces)
            {
              // Skip reference face if re-clicked by user
              if (face.UniqueId == currentFaceSelection.FirstObjectSelected)
                continue;

              var curNormal = face.GetNormal();
              // crossNormal is built from the reference normal and this face's normal, and serves
              // as the normal of this face's target plane.
              var crossNormal = faceNormal * curNormal * faceNormal;

              // Use first vertex of next face that also belongs to first face:
              var intersectionPoint = face.GetPoint();
              face.GetPolyVertices(verts);
              // The first vertex of this face that also belongs to the reference face becomes the
              // plane's fixed point; if none is shared, the face's GetPoint result is kept.
              foreach (IwPolyVertex curVert in verts)
              {
                if (updatedVertices.Contains(curVert))
                {
                  // This vertex is part of previous face & current face:
                  intersectionPoint = curVert.Point;
                  break;
                }
              }

              // Vertices of the reference face stay put. A vertex shared by several selected faces
              // keeps the offset from the first face that reaches it.
              foreach (IwPolyVertex curVert in verts)
              {
                if (!updatedVertices.Contains(curVert))
                {
                  IwGeometryUtilities.PointProjectToPlane(curVert.Point, intersectionPoint, crossNormal, out newPos);

                  if (!moveToOffsetMap.ContainsKey(curVert))
                    moveToOffsetMap.Add(curVert, newPos - curVert.Point);
                }
              }
            }
          }
        }
      }

      // Code end

      m_moveVerticesCMD = new IwMoveVerticesPMO(moveToOffsetMap);

      // Offsets apply in one move on the control mesh, and the same map then goes to the
      // reference-or-symmetry-plane snap.
      m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

      SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveToOffsetMap);

      return new GeomCommandExecutionResult(GeomOperationTypes.All);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Reverses the stored move on the control mesh; unlike the parallel command, the field is
      // left set.
      m_moveVerticesCMD.Undo(SubDExec.ControlMesh);

      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return ("Align Perpendicular");
    }
  }
}
