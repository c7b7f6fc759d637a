/*
 * Pins each vertex of the decomposed selection to the nearest vertex of the constraint B-rep. It
 * finds that vertex by scanning every B-rep vertex for the shortest distance. A new zero-order
 * point constraint naming that vertex and its first adjacent face is applied through a per-vertex
 * PMO. The raw selection is then unconstrained from the reference mesh and snapped, with the move
 * stored for the inherited undo.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
  [Serializable]
  public class TopoConstrainToVertex : TopoConstrainToFace
  {
    public TopoConstrainToVertex(SubDExecutive executive) : base(executive)
    {
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.BrepConstraintTweakerReset();
      SubDExec.Invalidate(ValidationTypes.Shading);
      SubDExec.Invalidate(ValidationTypes.Placement);
      IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
      if (SubDExec.ConstraintBrep == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
      }
      IwTArray<IwPolyFace> selectedFaces = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyEdge> selectedEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyVertex> selectedVertices2 = new IwTArray<IwPolyVertex>();
      if (GetFacesEdgesVerticesFromCurrentSelection(SubDExec.CurrentSelection, selectedFaces, selectedEdges,
        selectedVertices2))
      {
        IwBrep constraintBREP = SubDExec.ConstraintBrep;
        IwTArray<IwVertex> refMeshVerticesInUse = new IwTArray<IwVertex>();
        constraintBREP.GetVertices(refMeshVerticesInUse);
        foreach (IwPolyVertex vert in selectedVertices2)
        {
          IwVertex closestPoint = null;
          // Starts very large so the first B-rep vertex always becomes the closest; on equal
          // distances the earlier vertex is kept.
          var fDist = 1.7976931348623158e+307;
          foreach (IwVertex refVert in refMeshVerticesInUse)
          {
            var dist = refVert.Point.DistanceBetween(vert.Point);
            if (!(dist < fDist)) continue;

            fDist = dist;
            closestPoint = refVert;
          }

          // Only null when the B-rep has no vertices.
          if (closestPoint == null) continue;
          var constraint =
            new BrepConstraintAttribute(ConstraintType.ZeroOrderOnly, OneOffConstraintType.Point);
          SubDExec.AddConstraint(constraint);
          constraint.PointVertexID = closestPoint.UniqueId;
          IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
          closestPoint.GetFaces(faceArray);
          // A B-rep vertex with no faces leaves SurfaceFaceID unset.
          if (faceArray.Size > 0) constraint.SurfaceFaceID = faceArray[0].UniqueId;
          IwSetVerticesAttributePMO setVertexAttribPMO = new IwSetVerticesAttributePMO(
            new IwTArray<IwPolyVertex>
            {
              vert
            }, constraint, false);
          setVertexAttribPMO.ExecuteCommand(SubDExec.ControlMesh);
          SetVerticesAttributesPMO.Add(setVertexAttribPMO);
        }

        // Reference-mesh constraints are removed before snapping, so the move follows the new
        // point constraints.
        m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(selectedVertices);
        m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);
        SnapVerticesToReference(selectedVertices, SubDExec, out IwMoveVerticesPMO movePMO);
        m_moveVertsPMO = movePMO;
      }

      return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
    }

    public override AbstractSubObjectCommand Copy()
    {
      return new TopoConstrainToVertex(SubDExec);
    }

    public override string GetName()
    {
      return CommandLabels.ConstrainToVertex;
    }
  }
}
