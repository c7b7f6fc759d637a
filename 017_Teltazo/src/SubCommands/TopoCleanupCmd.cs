/*
 * Rebuilds the selected faces against a reference surface made from the selection, then sews the
 * control mesh. Both operations are stored so undo can reverse them. If no reference surface is
 * produced, the rebuild is skipped and only sewing runs. Faces made by the rebuild become the new
 * face selection.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands;

[PersistedContract("psiw.subcommands.topocleanupcmd", version: 1)]
[Serializable]
public class TopoCleanupCmd : SubDCommand
{
  [PersistedField(1)] private IwRequadizePMO m_requadize;
  [PersistedField(2)] private IwSewTopologyPMO m_sew;

  public TopoCleanupCmd(SubDExecutive executive)
    : base(executive)
  {

  }

  protected override void Dispose(bool disposing)
  {
    if (IsDisposed) return;

    if (disposing)
    {
      if (m_requadize != null) m_requadize.Dispose();
      if (m_sew != null) m_sew.Dispose();
    }
    base.Dispose(disposing);
  }

  protected override GeomCommandExecutionResult ExecuteInternal()
  {
    PolyFaceSelection selectionManager = SubDExec.CurrentSelection as PolyFaceSelection;
    // The command requires a face selection, which the assert enforces.
    IwAssert.NotNull(selectionManager);

    // A null surface leaves m_requadize unset, which the later selection and undo steps check for.
    IwSurface referenceSurface = SubDExec.CreateReferenceSurfaceFromSelection(0);
      
    // Redo the quadizing without discrete boundaries
    if (referenceSurface != null)
    {
      IwTArray<IwPolyFace> selection = selectionManager.GetSelectedFaces();
      m_requadize = new IwRequadizePMO(selection, referenceSurface);
      m_requadize.ExecuteCommand(SubDExec.ControlMesh);
    }

    // If any new faces are made sew the topology
    m_sew = new IwSewTopologyPMO();
    // Sewing runs whether or not the rebuild happened.
    m_sew.ExecuteCommand(SubDExec.ControlMesh);

    GeomCommandExecutionResult commandExecutionResult = new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Geometry);

    // Add the results to the selection
    if (m_requadize != null && m_requadize.m_resultingFaces.Size > 0)
    {
      PolyFaceSelection faceSelection = new PolyFaceSelection(SubDExec);
      foreach (IwPolyFace face in m_requadize.m_resultingFaces)
      {
        faceSelection.Add(face);
      }

      commandExecutionResult.NewSelection = faceSelection;
    }

    return commandExecutionResult;
  }

  protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
  {
    // Undo runs in the reverse of execution order: sewing is undone before the rebuild, so each
    // undo sees the mesh its own step left.
    if (m_sew != null)
    {
      m_sew.Undo(SubDExec.ControlMesh);
    }
    if (m_requadize != null)
    {
      m_requadize.Undo(SubDExec.ControlMesh);
    }

    return GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
  }

  public override string GetName()
  {
    return "Topo Cleanup";
  }
}
