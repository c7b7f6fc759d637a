/*
 * Puts every selected vertex into one shared AllSurfaces multi-surface constraint. It requires a
 * constraint B-rep and removes the vertices' existing B-rep constraints. It then reuses an
 * AllSurfaces constraint already found on the selection or creates one, and applies it through a
 * PMO. That PMO is stored in a lazily built list that UndoInternal reverts and Dispose releases.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
  [Serializable]
  public class TopoConstrainToParallelPlanes : SubDCommand
  {
    /// <summary>
    /// Built on first use through SetVerticesAttributesPMO; null means nothing was applied, which
    /// Undo and Dispose both allow for.
    /// </summary>
    private IwTArray<IwSetVerticesAttributePMO> m_setVerticesAttributesPMO;

    protected IwTArray<IwSetVerticesAttributePMO> SetVerticesAttributesPMO
    {
      get
      {
        if (m_setVerticesAttributesPMO == null) m_setVerticesAttributesPMO = new IwTArray<IwSetVerticesAttributePMO>();
        return m_setVerticesAttributesPMO;
      }
    }

    public TopoConstrainToParallelPlanes(SubDExecutive executive) : base(executive)
    {
    }

    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing && m_setVerticesAttributesPMO != null)
        {
          m_setVerticesAttributesPMO.DisposeContents<IwSetVerticesAttributePMO>();
          // PMOs inside the list are disposed before the list, and only once thanks to the
          // disposed flag.
          m_setVerticesAttributesPMO.Dispose();
        }

        base.Dispose(disposing);
      }
    }

    public override AbstractSubObjectCommand Copy()
    {
      return new TopoConstrainToParallelPlanes(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.Invalidate(ValidationTypes.Shading);
      SubDExec.Invalidate(ValidationTypes.Placement);
      IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
      var refMesh = SubDExec.ConstraintBrep;
      // Without a constraint B-rep there is nothing to constrain to: assert and return unchanged.
      if (refMesh == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
      }

      IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
      refMesh.GetSurfaces(surfaces);
      IwPlacementUpdater.RemoveVerticesWithBrepConstraint(selectedVertices);
      // Reusing the selection's AllSurfaces constraint adds these vertices to the existing group
      // instead of starting a second one.
      var multiSurfaceConstraint =
        MultiSurfacesConstraintAttribute.FindMultiSurfConstraintWithSameType( 
          SubDExec.GetMultiSurfaceConstraintOfSelection(),
          MultiSurfacesConstraintType.AllSurfaces);
      if (multiSurfaceConstraint == null)
        multiSurfaceConstraint =
          new MultiSurfacesConstraintAttribute(MultiSurfacesConstraintType.AllSurfaces);

      IwSetVerticesAttributePMO SetVertAttribPMO = new IwSetVerticesAttributePMO(selectedVertices,
        multiSurfaceConstraint, false);
      SetVertAttribPMO.ExecuteCommand(SubDExec.ControlMesh);
      SetVerticesAttributesPMO.Add(SetVertAttribPMO);
      return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Undoes each stored PMO in insertion order and reports that all geometry types changed.
      if (m_setVerticesAttributesPMO != null)
        foreach (IwSetVerticesAttributePMO setPVertAttribPMO in m_setVerticesAttributesPMO)
          setPVertAttribPMO.Undo(SubDExec.ControlMesh);
      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return CommandLabels.SpacialConstraint;
    }
  }
}
