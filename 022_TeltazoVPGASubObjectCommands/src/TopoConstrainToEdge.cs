/*
 * Binds selected control-mesh parts to edges of the constraint B-rep. The selection is split into
 * faces, edges and vertices. Faces get a tangency override attribute, and their boundary edges
 * join the edge list. Each edge is matched to the nearest reference edge, and a new point
 * constraint is applied to the edge, its radial twin and its end vertices. Vertices where two
 * differently constrained edges meet are pinned to a reference-edge endpoint. If only vertices
 * were picked, each copies a neighbour's constraint or binds to its nearest reference edge.
 * Finally the originally selected vertices are unconstrained from the reference mesh and snapped.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
  [Serializable]
  public class TopoConstrainToEdge : TopoConstrainToFace
  {
    /// <summary>
    /// PMO that applied the face tangency attribute, kept so UndoInternal can revert it; stays null
    /// when no faces were selected.
    /// </summary>
    protected IwSetFacesAttributePMO m_setFacesTengencyAttribute;
    protected IwSetEdgesAttributePMO m_setEdgesTangencyAttribute;

    public TopoConstrainToEdge(SubDExecutive executive) : base(executive)
    {
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // Reset and invalidate before any reads, so shading and placement are rebuilt after the new
      // constraints are attached.
      SubDExec.BrepConstraintTweakerReset();
      SubDExec.Invalidate(ValidationTypes.Shading);
      SubDExec.Invalidate(ValidationTypes.Placement);
      IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
      if (SubDExec.ConstraintBrep == null)
      {
        // Without a constraint B-rep there is nothing to bind to: assert and return with the mesh
        // untouched.
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
      }
      IwTArray<IwPolyFace> selectedFaces = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyEdge> selectedEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyVertex> selectedVertices2 = new IwTArray<IwPolyVertex>();
      if (GetFacesEdgesVerticesFromCurrentSelection(SubDExec.CurrentSelection, selectedFaces, selectedEdges,
        selectedVertices2))
      {
        // Adds the edges around the selected faces to selectedEdges, so the edge loop below
        // constrains the faces' boundary too.
        if (selectedFaces.Size > 0) IwPolyModelerFunctions.GetEdgesSurroundingFaces(selectedFaces, selectedEdges);
        // With only edges selected, checks whether they all border one common face; if so that
        // face is treated as selected and gets the tangency attribute. A single edge, or a pick
        // holding only an edge and its radial, never fixes a face.
        if (selectedFaces.Size == 0 && selectedEdges.Size > 0 && selectedEdges[0].IsManifold())
        {
          IwPolyEdge iwPEdge = selectedEdges[0];
          IwPolyFace face = null;
          var manifold = true;
          // Edges equal to the first edge or its radial, and non-manifold edges, are skipped. The
          // first remaining edge that shares a side with the first edge fixes the face; a later
          // edge touching neither side of that face clears manifold and stops the scan.
          foreach (IwPolyEdge edge in selectedEdges)
            if (edge.IsManifold() && edge != iwPEdge && edge.Radial != iwPEdge)
            {
              if (face == null)
              {
                if (iwPEdge.PolyFace == edge.PolyFace)
                {
                  face = iwPEdge.PolyFace;
                  continue;
                }

                if (iwPEdge.PolyFace == edge.Radial.PolyFace)
                {
                  face = iwPEdge.PolyFace;
                  continue;
                }

                if (iwPEdge.Radial.PolyFace == edge.PolyFace)
                {
                  face = iwPEdge.Radial.PolyFace;
                  continue;
                }

                if (iwPEdge.Radial.PolyFace == edge.Radial.PolyFace)
                {
                  face = iwPEdge.Radial.PolyFace;
                  continue;
                }

                // The first compared edge shares no face with the first edge, so the edges cannot
                // outline a single face.
                manifold = false;
                break;
              }

              if (edge.PolyFace == face)
                manifold = true;
              else if (edge.Radial.PolyFace == face)
                manifold = true;
              else
              {
                manifold = false;
                break;
              }
            }

          if (face != null && manifold) selectedFaces.Add(face);
        }

        if (selectedFaces.Size > 0)
        {
          // One shared attribute instance is applied to every selected face in a single PMO.
          var tangencyConstraintAttribute =
            new BrepTangencyOverrideAttribute(OneOffConstraintType.Edge, 0, 1, 0);
          m_setFacesTengencyAttribute = new IwSetFacesAttributePMO(selectedFaces, tangencyConstraintAttribute);
          m_setFacesTengencyAttribute.ExecuteCommand(SubDExec.ControlMesh);
        }

        // These sets make each edge pair and each vertex receive only one constraint: whichever
        // selected edge reaches it first wins.
        HashSet<IwPolyEdge> processedEdges = new HashSet<IwPolyEdge>();
        HashSet<IwPolyVertex> processedVertices = new HashSet<IwPolyVertex>();
        IwBrep constraintBREP = SubDExec.ConstraintBrep;
        IwTArray<IwEdge> refMeshEdges = new IwTArray<IwEdge>();
        constraintBREP.GetEdges(refMeshEdges);
        // Out values reused by every ClosestPoint call below.
        var bOnEdge = false;
        double fParam = 0, fDist = 0, fDist10 = 0;
        foreach (IwPolyEdge edge in selectedEdges)
          if (!processedEdges.Contains(edge))
          {
            IwEdge closestRefEdge = null;
            // Starts very large so the first reference edge always replaces it.
            var fAveDist = 1.7976931348623158e+307;
            // Three samples along the edge: both ends plus one interior point, so a reference edge
            // is judged on the whole span rather than one point.
            var p0 = edge.Evaluate(0);
            var p1 = edge.Evaluate(1);
            var p5 = edge.Evaluate(0.4567);
            foreach (IwEdge refEdge in refMeshEdges)
            {
              // The first call writes fDist directly, which resets the sum for each reference
              // edge; the two end distances are then added.
              refEdge.ClosestPoint(p5, ref bOnEdge, ref fParam, ref fDist);
              refEdge.ClosestPoint(p0, ref bOnEdge, ref fParam, ref fDist10);
              fDist += fDist10;
              refEdge.ClosestPoint(p1, ref bOnEdge, ref fParam, ref fDist10);
              fDist += fDist10;
              // Distances within about 1% of each other count as a tie, and the tie goes to the
              // shorter reference edge. Example: sums 10 and 10.05 differ by 0.05, below 20.05/100
              // = 0.2005, so the shorter edge is kept.
              if (Math.Abs(fDist - fAveDist) < (fDist + fAveDist) / 100)
              {
                if (!(refEdge.Curve.ApproximateLength(refEdge.Interval, 30) <
                      closestRefEdge.Curve.ApproximateLength(closestRefEdge.Interval, 30))) continue;

                fAveDist = fDist;
                closestRefEdge = refEdge;
              }
              else
              {
                if (!(fDist < fAveDist)) continue;

                fAveDist = fDist;
                closestRefEdge = refEdge;
              }
            }

            // Only happens when the B-rep has no edges.
            if (closestRefEdge == null) continue;

            BrepConstraintAttribute constraint = null;

            if (constraint == null)
            {
              // New zero-order point constraint registered with the executive and tied to the
              // chosen reference edge by its UniqueId.
              constraint = new BrepConstraintAttribute(ConstraintType.ZeroOrderOnly, OneOffConstraintType.Point);
              SubDExec.AddConstraint(constraint);
              constraint.CurveEdgeID = closestRefEdge.UniqueId;
              // A wire edge switches the constraint to edge type with face ID 0. If the edge does
              // report faces, the first face's ID is written below regardless.
              if (closestRefEdge.IsWire())
              {
                constraint.TypeOfOneOffConstraint = OneOffConstraintType.Edge;
                constraint.SurfaceFaceID = 0;
              }

              IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
              closestRefEdge.GetFaces(faceArray);
              if (faceArray.Size > 0) constraint.SurfaceFaceID = faceArray[0].UniqueId;
            }

            IwTArray<IwPolyEdge> segEdges = new IwTArray<IwPolyEdge>();
            segEdges.Add(edge);
            processedEdges.Add(edge);
            // The radial twin on the other side shares the same constraint; boundary edges have a
            // null Radial and are added alone.
            if (edge.Radial != null && !processedEdges.Contains(edge.Radial))
            {
              segEdges.Add(edge.Radial);
              processedEdges.Add(edge.Radial);
            }

            IwSetEdgesAttributePMO setEdgeAttribPMO =
              new IwSetEdgesAttributePMO(segEdges, constraint, false);
            setEdgeAttribPMO.ExecuteCommand(SubDExec.ControlMesh);
            // Each edge PMO is kept in the inherited list, so the command holds every change it
            // made.
            SetEdgesAttributesPMO.Add(setEdgeAttribPMO);
            IwTArray<IwPolyVertex> selVerts = new IwTArray<IwPolyVertex>();
            if (!processedVertices.Contains(edge.StartVertex))
            {
              selVerts.Add(edge.StartVertex);
              processedVertices.Add(edge.StartVertex);
            }

            if (!processedVertices.Contains(edge.EndVertex))
            {
              selVerts.Add(edge.EndVertex);
              processedVertices.Add(edge.EndVertex);
            }

            // Both end vertices were already constrained by an earlier edge, so no vertex PMO is
            // created.
            if (selVerts.Size <= 0) continue;

            IwSetVerticesAttributePMO setVertAttribPMO = new IwSetVerticesAttributePMO(selVerts, constraint, false);
            setVertAttribPMO.ExecuteCommand(SubDExec.ControlMesh);
            SetVerticesAttributesPMO.Add(setVertAttribPMO);
          }

        IwTArray<IwPolyEdge> vtxEdges = new IwTArray<IwPolyEdge>();
        var bVertOnEdge = false;
        double fVertParam = 0, fVertDist = 0;
        foreach (IwPolyVertex vert in selectedVertices2)
        {
          // Vertices already pinned to a B-rep vertex (PointVertexID set) keep that constraint and
          // are skipped.
          var pConstraint = vert.FindAttribute(325) as BrepConstraintAttribute;
          if (pConstraint != null && pConstraint.PointVertexID != 0) continue;
          vert.GetPolyEdges(vtxEdges);
          BrepConstraintAttribute tangencyConstraint = null;
          foreach (IwPolyEdge vtxEdge in vtxEdges)
          {
            var aConstraint =
              vtxEdge.FindAttribute(325) as BrepConstraintAttribute;
            if (aConstraint == null) continue;
            // The first constrained incident edge becomes the reference; each later one is
            // compared with it.
            if (tangencyConstraint == null) tangencyConstraint = aConstraint;
            else
            {
              // Edges with no curve edge, or bound to the same reference edge, are not a corner.
              if (tangencyConstraint.CurveEdgeID == 0 || aConstraint.CurveEdgeID == 0 ||
                  tangencyConstraint.CurveEdgeID == aConstraint.CurveEdgeID) continue;
              // Because && binds tighter than ||, a corner constraint is created unless the
              // vertex's own constraint already names one of the two reference edges.
              if (pConstraint == null || pConstraint.CurveEdgeID == 0 ||
                  tangencyConstraint.CurveEdgeID != pConstraint.CurveEdgeID &&
                  aConstraint.CurveEdgeID != pConstraint.CurveEdgeID)
              {
                var constraint =
                  new BrepConstraintAttribute(ConstraintType.ZeroOrderOnly, OneOffConstraintType.Point);
                SubDExec.AddConstraint(constraint);
                var edge = constraintBREP.GetEdgeFromID(aConstraint.CurveEdgeID);
                IwPolyVertex otherVertex = vtxEdge.GetOtherVertex(vert);
                var point0 = edge.StartVertex.Point;
                var point = edge.EndVertex.Point;
                IwVertex uniqueID = null;
                // Compares the two ways of laying the mesh edge onto the reference edge. Example:
                // vertex 1 from start and other end 1 from end gives 2, against 9 + 9 = 18 the
                // other way round, so the vertex is pinned to StartVertex.
                var fDistance = vert.Point.DistanceBetween(point0) + otherVertex.Point.DistanceBetween(point);
                var fAltDist = vert.Point.DistanceBetween(point) + otherVertex.Point.DistanceBetween(point0);
                if (fDistance < fAltDist)
                  uniqueID = edge.StartVertex;
                else
                  uniqueID = edge.EndVertex;

                constraint.PointVertexID = uniqueID.UniqueId;
                // A primary edgeuse with no face marks a wire reference edge: edge-type
                // constraint, face ID 0.
                if (edge.PrimaryEdgeuse.Face == null)
                {
                  constraint.TypeOfOneOffConstraint = OneOffConstraintType.Edge;
                  constraint.SurfaceFaceID = 0;
                }
                else
                {
                  constraint.SurfaceFaceID = edge.PrimaryEdgeuse.Face.UniqueId;
                }

                IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
                // Drops the constraint this vertex got in the edge loop so it does not carry two
                // constraints.
                if (processedVertices.Contains(vert)) vert.RemoveAttribute(pConstraint);
                verts.Add(vert);
                IwSetVerticesAttributePMO setVertAttribPMO =
                  new IwSetVerticesAttributePMO(verts, constraint, false);
                setVertAttribPMO.ExecuteCommand(SubDExec.ControlMesh);
                SetVerticesAttributesPMO.Add(setVertAttribPMO);
                // Only the first conflicting pair of edges produces a corner constraint.
                break;
              }
            }
          }

          // Vertex-only selection: a vertex either takes its neighbour edge's constraint or is
          // bound to its nearest reference edge.
          if (selectedFaces.Size == 0 && selectedEdges.Size == 0)
          {
            if (tangencyConstraint != null)
            {
              IwSetVerticesAttributePMO setAtttributeToVertPMO = new IwSetVerticesAttributePMO(
                new IwTArray<IwPolyVertex>
                {
                  vert
                }, tangencyConstraint, true);
              setAtttributeToVertPMO.ExecuteCommand(SubDExec.ControlMesh);
              SetVerticesAttributesPMO.Add(setAtttributeToVertPMO);
            }
            else
            {
              IwEdge uniqueID = null;
              // Same nearest-edge search as for edges, but with one sample point and the same 1%
              // tie rule favouring shorter reference edges.
              var fAveDist = 1.7976931348623158e+307;
              foreach (IwEdge closestEdge in refMeshEdges)
              {
                closestEdge.ClosestPoint(vert.Point, ref bVertOnEdge, ref fVertParam, ref fVertDist);
                if (Math.Abs(fVertDist - fAveDist) < (fVertDist + fAveDist) / 100)
                {
                  if (!(closestEdge.Curve.ApproximateLength(closestEdge.Interval, 30) <
                        uniqueID.Curve.ApproximateLength(uniqueID.Interval, 30))) continue;

                  fAveDist = fVertDist;
                  uniqueID = closestEdge;
                }
                else
                {
                  if (!(fVertDist < fAveDist)) continue;

                  fAveDist = fVertDist;
                  uniqueID = closestEdge;
                }
              }

              if (uniqueID != null)
              {
                var constraint =
                  new BrepConstraintAttribute(ConstraintType.ZeroOrderOnly, OneOffConstraintType.Point);
                SubDExec.AddConstraint(constraint);
                constraint.CurveEdgeID = uniqueID.UniqueId;
                if (uniqueID.IsWire())
                {
                  constraint.TypeOfOneOffConstraint = OneOffConstraintType.Edge;
                  constraint.SurfaceFaceID = 0;
                }

                IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
                uniqueID.GetFaces(faceArray);
                if (faceArray.Size > 0) constraint.SurfaceFaceID = faceArray[0].UniqueId;
                IwSetVerticesAttributePMO setAtttributeToVertPMO = new IwSetVerticesAttributePMO(
                  new IwTArray<IwPolyVertex>
                  {
                    vert
                  }, constraint, true);
                setAtttributeToVertPMO.ExecuteCommand(SubDExec.ControlMesh);
                SetVerticesAttributesPMO.Add(setAtttributeToVertPMO);
              }
            }
          }
        }

        // Uses the raw selection from the start. Reference-mesh constraints are removed before
        // snapping, and the move PMO is stored in the inherited field.
        m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(selectedVertices);
        m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);
        SnapVerticesToReference(selectedVertices, SubDExec, out IwMoveVerticesPMO movePMO);
        m_moveVertsPMO = movePMO;
      }

      return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
    }

    /// <summary>
    /// Reverts the face tangency attribute first, then lets the base command undo the rest.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      if (m_setFacesTengencyAttribute != null) m_setFacesTengencyAttribute.Undo(SubDExec.ControlMesh);
      return base.UndoInternal(change);
    }

    public override AbstractSubObjectCommand Copy()
    {
      // Returns a fresh command on the same executive; no state from this run is carried over.
      return new TopoConstrainToEdge(SubDExec);
    }

    public override string GetName()
    {
      return CommandLabels.ConstrainToEdge;
    }
  }
}
