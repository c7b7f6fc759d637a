/*
 * Constrains the selected control-mesh faces to a generated cone reference surface.
 * ExecuteInternal first collects the boundary edges of the selection. When those edges form
 * exactly two connected loops, it builds one cone through both loops, constrains all selected
 * faces, edges and vertices to it, and moves the vertices onto it. Otherwise each four-sided face
 * gets its own cone patch. Every undoable operation it runs is stored in the persisted arrays and
 * field, which UndoInternal reverts and Dispose releases.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands
{
  [PersistedContract("psiw.subcommands.setfacesstyleconicalcmd", 1)]
  [Serializable]
  public class SetFacesStyleConicalCmd : SubDCommand
  {
    /// <summary>
    /// The two-loop case adds one entry here; the per-face case adds one entry for each four-sided
    /// face. The edge and vertex arrays below grow the same way.
    /// </summary>
    [PersistedField(1)]
    IwTArray<IwUndoableOperation> m_setFaceShapeAttributes = new IwTArray<IwUndoableOperation>();
    [PersistedField(2)]
    IwTArray<IwUndoableOperation> m_setEdgeShapeAttributes = new IwTArray<IwUndoableOperation>();
    [PersistedField(3)]
    IwTArray<IwUndoableOperation> m_setVertexShapeAttributes = new IwTArray<IwUndoableOperation>();
    /// <summary>
    /// Only the two-loop case creates this, so it stays null after the per-face branch.
    /// </summary>
    [PersistedField(4)]
    IwMoveVerticesPMO m_moveVertices;

    public override bool IsGeometricOnly
    {
      get
      {
        return true;
      }
    }

    public SetFacesStyleConicalCmd(SubDExecutive executive)
      : base(executive)
    {
    }

    protected override void Dispose(bool disposing)
    {
      if (!this.IsDisposed)
      {
        if (disposing)
        {
          if (m_setFaceShapeAttributes != null)
          {
            m_setFaceShapeAttributes.DisposeContents<IwUndoableOperation>();
            m_setFaceShapeAttributes.Dispose();
          }
          if (m_setEdgeShapeAttributes != null)
          {
            m_setEdgeShapeAttributes.DisposeContents<IwUndoableOperation>();
            m_setEdgeShapeAttributes.Dispose();
          }
          if (m_setVertexShapeAttributes != null)
          {
            m_setVertexShapeAttributes.DisposeContents<IwUndoableOperation>();
            m_setVertexShapeAttributes.Dispose();
          }

          if (m_moveVertices != null)
            m_moveVertices.Dispose();
        }

        base.Dispose(disposing);
      }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();

      PolyFaceSelection pfs = this.SubDExec.CurrentSelection as PolyFaceSelection;
      IwAssert.NotNull(pfs);

      IwTArray<IwPolyFace> selectedFaces = pfs.GetSelectedFaces();

      // finalResult first gathers the boundary edges, then is reused for group contents and for
      // each face's edges. allSelectedEdges collects the edges that get the constraint in the
      // two-loop case.
      IwTArray<IwPolyEdge> facePolyEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> finalResult = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> allSelectedEdges = new IwTArray<IwPolyEdge>();

      foreach (IwPolyFace face in selectedFaces)
      {
        face.GetPolyEdges(facePolyEdges);

        allSelectedEdges.Append(facePolyEdges);
        // An edge is a boundary edge when it has no radial partner, when its partner has no face,
        // or when the partner's face is unselected. Edges shared by two selected faces are
        // skipped. For an unselected neighbour, the partner edge also joins allSelectedEdges, so
        // both sides of the boundary get the attribute.
        foreach (IwPolyEdge edge in facePolyEdges)
        {
          IwPolyEdge radial = edge.Radial;
          if (radial == null)
          {
            finalResult.Add(edge);
          }
          else
          {
            IwPolyFace radialFace = radial.PolyFace;
            if (radialFace == null)
            {
              finalResult.Add(edge);
            }
            else if (!selectedFaces.DoesContainElement(radialFace))
            {
              allSelectedEdges.Add(radial);
              finalResult.Add(edge);
            }
          }
        }
      }

      IwTGroups<IwPolyEdge> groups = new IwTGroups<IwPolyEdge>();
      // A band of faces around a tube, for example, yields two loops, one at each open end.
      IwPolyModelerFunctions.GroupEdgesIfConnected(finalResult, groups);

      // Any group count other than two, including zero or one, goes to the per-face branch.
      if (groups.Size == 2)
      {
        // Each loop's radius is the mean distance from its centroid to the edge start points,
        // scaled by widthFactor. For start points at (±1,±1,0), the centroid is the origin, each
        // distance is about 1.414, and the radius is 1.414 × 0.625 ≈ 0.884.
        double widthFactor = 0.625;

        groups.GetObjectsInGroup(0, finalResult);
        IwVector3d pointVector = new IwVector3d(0, 0, 0);

        foreach (IwPolyEdge edge in finalResult)
        {
          pointVector = pointVector + edge.StartPoint;
        }

        pointVector = pointVector / finalResult.Size;

        double topCornerRadius = 0;
        foreach (IwPolyEdge edge in finalResult)
        {
          topCornerRadius += pointVector.DistanceBetween(edge.StartPoint);
        }

        topCornerRadius = topCornerRadius / finalResult.Size;
        topCornerRadius *= widthFactor;

        groups.GetObjectsInGroup(1, finalResult);
        IwVector3d pointVector2 = new IwVector3d(0, 0, 0);

        foreach (IwPolyEdge edge in finalResult)
        {
          pointVector2 = pointVector2 + edge.StartPoint;
        }

        pointVector2 = pointVector2 / finalResult.Size;

        double bottomCornerRadius = 0;
        foreach (IwPolyEdge edge in finalResult)
        {
          bottomCornerRadius += pointVector2.DistanceBetween(edge.StartPoint);
        }

        bottomCornerRadius = bottomCornerRadius / finalResult.Size;
        bottomCornerRadius *= widthFactor;

        // The axis runs from the loop 0 centroid to the loop 1 centroid. The origin is pulled back
        // by 0.3 of that distance, and the height becomes 1.6 times it. For a distance of 10, the
        // origin moves 3 before loop 0 and height2 is 16, which is the 10 plus 3 at each end.
        IwVector3d yDirection = pointVector2 - pointVector;
        double height = yDirection.Length();
        yDirection.Unitize();
        pointVector = pointVector - (height * 0.3 * yDirection);
        double height2 = height * 1.6;


        // finalResult still holds loop 1 here, so xDirection points from the loop 1 centroid to
        // one of its start points. zDirection is built from it and the axis, then also becomes the
        // constraint's projection direction.
        IwVector3d xDirection = finalResult[0].StartPoint - pointVector2;
        IwVector3d zDirection = yDirection * xDirection * yDirection;
        zDirection.Unitize();
        zDirection = -zDirection;
        IwVector3d xDirection2 = yDirection * zDirection;
        xDirection2.Unitize();

        
        // Radii that differ by less than 10% of the bottom radius are replaced by their mean. Top
        // 0.9 and bottom 0.95 differ by 0.05, which is under 0.095, so both become 0.925. Radii of
        // 0.8 and 1.0 differ by 0.2 and stay apart.
        bool equalCorners = false;
        if (Math.Abs(bottomCornerRadius - topCornerRadius) < 0.1 * bottomCornerRadius)
        {
          topCornerRadius = (bottomCornerRadius + topCornerRadius) / 2.0;
          bottomCornerRadius = topCornerRadius;
          equalCorners = true;
        }

        IwAxis2Placement placement = new IwAxis2Placement(false);
        placement.SetCanonical(pointVector, zDirection, xDirection2);

        IwBSplineSurface coneSurface = null;
        if (equalCorners)
          IwBSplineSurface.CreateConePatch(placement, topCornerRadius, bottomCornerRadius, 0, 360, height2, 0, 0, out coneSurface);
        else
          IwBSplineSurface.CreateConePatch(placement, topCornerRadius, bottomCornerRadius, 0, 360, height2, 0, 0, out coneSurface);

        surfaces.Add(coneSurface);
        IwTArray<IwFace> facesFromSurfaces = new IwTArray<IwFace>();
        // Only the first merged face is used as the constraint target.
        SetEdgesStyleAbstract.MergeReferenceSurfaces(SubDExec, surfaces, facesFromSurfaces);

        // One attribute is registered with the executive and then shared by the face, edge and
        // vertex operations below.
        BrepConstraintAttribute brepAttribute = new BrepConstraintAttribute(ConstraintType.CFSystem, OneOffConstraintType.None);
        brepAttribute.SurfaceFaceID = facesFromSurfaces[0].UniqueId;
        brepAttribute.ConstraintTarget = facesFromSurfaces[0].Brep;
        SubDExec.AddConstraint(brepAttribute);
        brepAttribute.ProjectionDirection = zDirection;


        IwSetFacesAttributePMO pmo1 = new IwSetFacesAttributePMO(selectedFaces, brepAttribute);
        pmo1.ExecuteCommand(SubDExec.ControlMesh);
        m_setFaceShapeAttributes.Add(pmo1);

        IwSetEdgesAttributePMO pmo2 = new IwSetEdgesAttributePMO(allSelectedEdges, brepAttribute, false);
        pmo2.ExecuteCommand(SubDExec.ControlMesh);
        m_setEdgeShapeAttributes.Add(pmo2);
        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
        // AddUnique keeps a vertex shared by several edges only once, which also keeps
        // Dictionary.Add below from throwing on a repeated key.
        foreach (IwPolyEdge edge in allSelectedEdges)
        {
          vertices.AddUnique(edge.StartVertex);
          vertices.AddUnique(edge.EndVertex);
        }

        foreach (IwPolyVertex vertex in vertices)
        {
          vertex.IsConstrainedToReference = true;
        }
        IwSetVerticesAttributePMO pmo3 = new IwSetVerticesAttributePMO(vertices, brepAttribute, false);
        pmo3.ExecuteCommand(SubDExec.ControlMesh);
        m_setVertexShapeAttributes.Add(pmo3);

        Dictionary<IwPolyVertex, IwVector3d> vertexPositions = new Dictionary<IwPolyVertex, IwVector3d>();

        // Each entry stores the offset to the projection, not the target point. A vertex at
        // (1,0,0) projecting to (1.2,0,0) stores a move of (0.2,0,0).
        foreach (IwPolyVertex vertex in vertices)
        {
          IwVector3d projectedPoint = brepAttribute.ProjectPoint(vertex.Point, vertex);

          vertexPositions.Add(vertex, (projectedPoint - vertex.Point));
        }

        // The vertex move is executed here and is undone first by UndoInternal.
        m_moveVertices = new IwMoveVerticesPMO(vertexPositions, false);
        m_moveVertices.ExecuteCommand(SubDExec.ControlMesh);

      }
      else
      {
        // Faces without exactly four edges are skipped, so a selection that has none gets no
        // constraint.
        foreach (IwPolyFace face in selectedFaces)
        {
          face.GetPolyEdges(finalResult);
          if (finalResult.Size != 4)
          {

            continue;
          }


          // If edges 0 and 2 together are longer, rotating by one makes them the shorter pair.
          // Lengths 4,2,4,2 give 8 against 4, so after rotation edges 0 and 2 are the 2-long
          // edges. Equal sums are left unrotated.
          double length1 = finalResult[0].Length() + finalResult[2].Length();
          double length2 = finalResult[1].Length() + finalResult[3].Length();
          if (length1 > length2)
          {
            finalResult.RotateArray(1);
          }

          // The axis joins the midpoints of edges 0 and 2, with the same 0.3 pullback and 1.6
          // height as the two-loop case. The face normal orients the placement instead of a loop
          // point.
          IwVector3d zDirection = face.GetNormal();
          IwVector3d point = finalResult[0].Evaluate(0.5);
          IwVector3d point2 = finalResult[2].Evaluate(0.5);

          IwVector3d yDirection = point2 - point;
          double height = yDirection.Length();
          yDirection.Unitize();
          point = point - (height * 0.3 * yDirection);
          double height2 = height * 1.6;
          IwVector3d xDirection = yDirection * zDirection * yDirection;
          xDirection.Unitize();
          xDirection = -xDirection;
          IwVector3d xDirection2 = yDirection * xDirection;
          xDirection2.Unitize();

          // Each radius is half its edge and is enlarged by 1.2 in the cone call. The origin
          // shifts against the normal by 0.2 of the radius sum. Two 2-long edges give radii 1 and
          // 1, cone radii 1.2 and a shift of 0.4.
          double topCornerRadius = finalResult[0].Length() / 2.0;
          double bottomCornerRadius = finalResult[2].Length() / 2.0;
          point -= (zDirection * (topCornerRadius + bottomCornerRadius) * 0.2);
          IwAxis2Placement placement = new IwAxis2Placement(false);
          placement.SetCanonical(point, xDirection, xDirection2);

          IwBSplineSurface coneSurface = null;
          // This patch spans 90 to 270, where the two-loop cone spans 0 to 360.
          IwBSplineSurface.CreateConePatch(placement, topCornerRadius * 1.2, bottomCornerRadius * 1.2, 90, 270, height2, 0, 0, out coneSurface);

          surfaces = new IwTArray<IwSurface>();
          surfaces.Add(coneSurface);
          IwTArray<IwFace> facesFromSurfaces = new IwTArray<IwFace>();
          // surfaces is renewed for each face, so each call merges only this face's cone.
          SetEdgesStyleAbstract.MergeReferenceSurfaces(SubDExec, surfaces, facesFromSurfaces);

          BrepConstraintAttribute brepAttribute = new BrepConstraintAttribute(ConstraintType.CFSystem, OneOffConstraintType.None);
          brepAttribute.SurfaceFaceID = facesFromSurfaces[0].UniqueId;
          brepAttribute.ConstraintTarget = facesFromSurfaces[0].Brep;
          SubDExec.AddConstraint(brepAttribute);
          brepAttribute.ProjectionDirection = zDirection;


          IwSetFacesAttributePMO pmo1 = new IwSetFacesAttributePMO(new IwTArray<IwPolyFace>() { face }, brepAttribute);
          pmo1.ExecuteCommand(SubDExec.ControlMesh);
          m_setFaceShapeAttributes.Add(pmo1);

          // The face's edges plus their radial partners in neighbouring faces get the attribute.
          // The face's vertices get it directly and are not moved in this branch.
          IwTArray<IwPolyEdge> allEdgesinFace = face.GetPolyEdges();
          IwTArray<IwPolyEdge> oppositeEdges = new IwTArray<IwPolyEdge>();
          foreach (IwPolyEdge edge in allEdgesinFace)
          {
            if (edge.Radial != null)
            {
              oppositeEdges.Add(edge.Radial);
            }
          }

          allEdgesinFace.Append(oppositeEdges);
          IwSetEdgesAttributePMO pmo2 = new IwSetEdgesAttributePMO(allEdgesinFace, brepAttribute, false);
          pmo2.ExecuteCommand(SubDExec.ControlMesh);
          m_setEdgeShapeAttributes.Add(pmo2);

          IwSetVerticesAttributePMO pmo3 = new IwSetVerticesAttributePMO(face.GetPolyVertices(), brepAttribute, false);
          pmo3.ExecuteCommand(SubDExec.ControlMesh);
          m_setVertexShapeAttributes.Add(pmo3);
        }
      }

      GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Topology);
      return result;
    }

    /// <summary>
    /// Undoes the vertex move, then faces, then edges, then vertices; edges and vertices in reverse
    /// creation order.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      if (m_moveVertices != null)
        m_moveVertices.Undo(SubDExec.ControlMesh);

      if (m_setFaceShapeAttributes != null)
      {
        foreach (IwUndoableOperation pmo in m_setFaceShapeAttributes)
        {
          ((IwSetFacesAttributePMO)pmo).Undo(SubDExec.ControlMesh);
        }
      }


      if (m_setEdgeShapeAttributes != null)
      {
        for (int i = m_setEdgeShapeAttributes.Size - 1; i >= 0; i--)
        {
          ((IwSetEdgesAttributePMO)m_setEdgeShapeAttributes[i]).Undo(SubDExec.ControlMesh);
        }
      }

      if (m_setVertexShapeAttributes != null)
      {
        for (int i = m_setVertexShapeAttributes.Size - 1; i >= 0; i--)
        {
          ((IwSetVerticesAttributePMO)m_setVertexShapeAttributes[i]).Undo(SubDExec.ControlMesh);
        }
      }


      return GeomOperationTypes.Topology;
    }
  }
}
