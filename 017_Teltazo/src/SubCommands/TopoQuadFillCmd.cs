/*
 * Fills lamina loops through a nested command, then re-records the face selection and may snap the
 * selected vertices to reference geometry. The fill and cleanup subcommands are created in the
 * constructor. The selection command and the snap operation are created only when their conditions
 * hold during execution. Flags from each executed step are OR-ed into the result, and undo
 * reverses the snap, cleanup, selection and fill in that order.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[PersistedContract("psiw.subcommands.topoquadfillcmd", version: 1)]
[Serializable]
public class TopoQuadFillCmd : SubDCommand
{
  [PersistedField(1)] private TopoQuadFillLaminaLoopsCmd m_fillLaminaCmd;
  [PersistedField(2)] private SelectionCmd m_selectionCmd;
  [PersistedField(3)] private TopoCleanupCmd m_reQuadizeCmd;
  [PersistedField(4)] private IwMoveVerticesPMO m_snapVerts;

  public TopoQuadFillCmd(SubDExecutive executive)
    : base(executive)
  {
    m_fillLaminaCmd = new TopoQuadFillLaminaLoopsCmd(executive);
    m_reQuadizeCmd = new TopoCleanupCmd(executive);
  }

  protected override void Dispose(bool disposing)
  {
    if (IsDisposed) return;

    if (disposing)
    {
      if (m_fillLaminaCmd != null) m_fillLaminaCmd.Dispose();
      if (m_selectionCmd != null) m_selectionCmd.Dispose();
      if (m_reQuadizeCmd != null) m_reQuadizeCmd.Dispose();
      if (m_snapVerts != null) m_snapVerts.Dispose();
    }
    base.Dispose(disposing);
  }

  protected override GeomCommandExecutionResult ExecuteInternal()
  {
    // Flags start at none and gather the bits reported by each subcommand.
    GeomOperationTypes opType = 0;

    opType |= m_fillLaminaCmd.Execute();

    // Starts true and turns false at the first vertex of a selected face that is not constrained
    // to reference. With no face selection it stays true.
    bool isConstrained = true;
    if (SubDExec.CurrentSelection is PolyFaceSelection faceSel)
    {
      IwTArray<IwPolyFace> faces = faceSel.GetSelectedFaces();
      for (int i = 0; i < faces.Size; i++)
      {
        IwTArray<IwPolyVertex> vertices = faces[i].GetPolyVertices();
        for (int j = 0; j < vertices.Size; j++)
        {
          if (!vertices[j].IsConstrainedToReference)
          {
            isConstrained = false;
            break;
          }
        }
        if (!isConstrained)
          break;
      }

      // The current face selection is wrapped in a SelectionCmd, so it is recorded and can be
      // undone with the rest.
      m_selectionCmd = new SelectionCmd(SubDExec, faceSel);
      opType |= m_selectionCmd.Execute();
    }

    // Snapping runs when the mesh is constrained and all checked vertices are constrained, or
    // whenever reference geometry exists.
    if ((SubDExec.IsConstrainedToReferenceGeometry && isConstrained) || SubDExec.ReferenceGeometry != null)
    {
      IwTArray<IwPolyVertex> selVerts = SubDExec.CurrentSelection.GetPolyVertices();

      if (selVerts.Size > 0)
      {
        Dictionary<IwPolyEdge, IwVector3d> verticesToMove = new Dictionary<IwPolyEdge, IwVector3d>();
        // Each selected vertex's EdgeList is added with a zero offset, and the vertex is marked
        // constrained. The move operation is then applied and the same map is passed to snapping.
        for (int i = 0; i < selVerts.Size; i++)
        {
          verticesToMove.Add(selVerts[i].EdgeList, new IwVector3d(0.0, 0.0, 0.0));
          selVerts[i].IsConstrainedToReference = true;
        }
        m_snapVerts = new IwMoveVerticesPMO(verticesToMove, false);
        m_snapVerts.ExecuteCommand(SubDExec.ControlMesh);

        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(verticesToMove);
      }
    }

    return new GeomCommandExecutionResult(opType);
  }

  protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
  {
    GeomOperationTypes opType = 0;

    // The snap operation exists only if the snapping branch ran, so it is undone first and only
    // when present.
    if (m_snapVerts != null)
      m_snapVerts.Undo(SubDExec.ControlMesh);

    opType |= m_reQuadizeCmd.Undo(CommandStack.StackChangeType.MoveBack);

    if (m_selectionCmd != null)
      opType |= m_selectionCmd.Undo(CommandStack.StackChangeType.MoveBack);

    opType |= m_fillLaminaCmd.Undo(CommandStack.StackChangeType.MoveBack);

    return opType;
  }

  public override string GetName()
  {
    return "Smart Fill";
  }
}
