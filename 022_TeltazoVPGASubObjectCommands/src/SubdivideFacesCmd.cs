/*
 * Subdivides selected faces, or the faces adjacent to selected edges, on the executive's control
 * mesh, then selects the faces this produces. ExecuteInternal builds and runs an
 * IwSubdivideFacesPMO with the executive's subdivision surface type and symmetry description. It
 * keeps that object so UndoInternal can reverse the change on the same mesh. When
 * reference-geometry constraint, symmetry or a constraint brep is active, the new vertices also go
 * through the executive's snapping step.
 */
namespace Teltazo.VPGASubObjectCommands
{
  using System;
  using System.Collections.Generic;
  using Teltazo.SolidsSharp.Brep;
  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Polygon;
  using VPGAGraphManager;

  [Serializable]
  public class SubdivideFacesCmd : SubDCommand
  {
    /// <summary>
    /// Stays null when execution found neither a face nor an edge selection.
    /// </summary>
    private IwSubdivideFacesPMO m_subdivideFacesCmd;

    public SubdivideFacesCmd(SubDExecutive executive)
      : base(executive)
    {
      smartConstrain = true;
    }

    protected override void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          // Clean up the managed memory.
          if (m_subdivideFacesCmd != null)
          {
            m_subdivideFacesCmd.Dispose();
          }
        }

        base.Dispose(disposing);
      }
    }

    public override AbstractSubObjectCommand Copy()
    {
      return new SubdivideFacesCmd(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // ForceFullUpdate is returned in every case; NewSelection is attached only when targets were
      // found.
      GeomCommandExecutionResult cmdResult = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
      PolyFaceSelection pfSelection = SubDExec.CurrentSelection as PolyFaceSelection;
      IwTArray<IwPolyFace> aTarget = null;

      if (pfSelection != null)
      {
        aTarget = pfSelection.GetSelectedFaces();
      }
      else
      {
        PolyEdgeSelection peSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
        if (peSelection != null)
        {
          // Edge selections are turned into their adjacent faces, so both paths hand the
          // subdivision a face list.
          aTarget = peSelection.GetFacesAdjacentToSelection();
        }
      }

      if (aTarget != null)
      {
        m_subdivideFacesCmd = new IwSubdivideFacesPMO(
          aTarget,
          SubDExec.SubdivisionSurfaceType,
          SubDExec.GetSymmetryDescription());
        m_subdivideFacesCmd.ExecuteCommand(SubDExec.ControlMesh);

        IwTArray<IwPolyFace> results = m_subdivideFacesCmd.NewFaces;
        PolyFaceSelection pSelection = new PolyFaceSelection(SubDExec);

        // Null result lists and null entries are skipped, so the new selection may be empty or
        // partial.
        if (results != null)
        {
          foreach (IwPolyFace pFace in results)
          {
            if (pFace != null)
            {
              pSelection.Add(pFace.UniqueId);
            }
          }
        }

        if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || SubDExec.ConstraintBrep != null)
        {
          Dictionary<IwPolyEdge, IwVector3d> translation = new Dictionary<IwPolyEdge, IwVector3d>();
          IwTArray<IwPolyVertex> results2 = pSelection.GetPolyVertices();
          // Each vertex of the new faces gets a zero translation keyed by its edge list, so
          // snapping starts from the positions the subdivision produced.
          IwVector3d zeroVector = new IwVector3d(0,0,0);
          for (int pvInd = 0; pvInd < results2.Size; pvInd++)
          {
            translation.Add(results2[pvInd].EdgeList, zeroVector);
          }

          SubDExec.SnapVerticesToReferenceOrSymmetryPlane(translation);
        }

        cmdResult.NewSelection = pSelection;
      }

      // Both invalidations happen even when nothing was subdivided.
      SubDExec.Invalidate(ValidationTypes.ControlMesh);
      SubDExec.Invalidate(ValidationTypes.Evaluate);
      return cmdResult;
    }

    protected override GeomOperationTypes UndoInternal(
      CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Nothing to undo if Execute never created the subdivision, as with a non-face, non-edge selection.
      if (m_subdivideFacesCmd != null)
      {
        m_subdivideFacesCmd.Undo(SubDExec.ControlMesh);
      }
      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return Resources.Strings.CommandLabels.SubDSelected;
    }
  }
}
