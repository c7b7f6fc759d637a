/*
 * Puts every selected vertex into one shared SameSurface multi-surface constraint. This requires a
 * constraint B-rep with at least one surface, and the vertices first lose their existing B-rep
 * constraints. An existing SameSurface constraint from the selection is reused, otherwise a new
 * one is made. It is applied through a PMO kept in a lazily created list that UndoInternal walks
 * and Dispose releases.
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
  public class TopoConstrainToOneFace : SubDCommand
  {
    /// <summary>
    /// Created on first access through SetVerticesAttributesPMO. It stays null if the command never
    /// ran, and both Undo and Dispose check for that.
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

    public TopoConstrainToOneFace(SubDExecutive executive) : base(executive)
    {
    }

    /// <summary>
    /// The disposed flag guards against a second call; the PMOs inside are disposed before the list
    /// itself.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing && m_setVerticesAttributesPMO != null)
        {
          m_setVerticesAttributesPMO.DisposeContents<IwSetVerticesAttributePMO>();
          m_setVerticesAttributesPMO.Dispose();
        }

        base.Dispose(disposing);
      }
    }

    public override AbstractSubObjectCommand Copy()
    {
      return new TopoConstrainToOneFace(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.Invalidate(ValidationTypes.Shading);
      SubDExec.Invalidate(ValidationTypes.Placement);
      IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
      var refMesh = SubDExec.ConstraintBrep;
      if (refMesh == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
      }

      IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
      refMesh.GetSurfaces(surfaces);
      // A B-rep with no surfaces cannot satisfy a same-surface rule: assert and return unchanged.
      if (surfaces.Size < 1)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
      }

      IwPlacementUpdater.RemoveVerticesWithBrepConstraint(selectedVertices);
      // Reusing the selection's SameSurface constraint lets the new vertices join the group
      // already bound together.
      MultiSurfacesConstraintAttribute multiSurfaceConstraint =
        MultiSurfacesConstraintAttribute.FindMultiSurfConstraintWithSameType(SubDExec.GetMultiSurfaceConstraintOfSelection(),
          MultiSurfacesConstraintType.SameSurface);
      if (multiSurfaceConstraint == null)
        multiSurfaceConstraint =
          new MultiSurfacesConstraintAttribute(MultiSurfacesConstraintType.SameSurface);
      IwSetVerticesAttributePMO SetVertAttribPMO = new IwSetVerticesAttributePMO(selectedVertices,
        multiSurfaceConstraint, false);
      SetVertAttribPMO.ExecuteCommand(SubDExec.ControlMesh);
      SetVerticesAttributesPMO.Add(SetVertAttribPMO);
      return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Reverts each applied PMO in the order it was added, then asks for a full update of all
      // geometry types.
      if (m_setVerticesAttributesPMO != null)
        foreach (IwSetVerticesAttributePMO setPVertAttribPMO in m_setVerticesAttributesPMO)
          setPVertAttribPMO.Undo(SubDExec.ControlMesh);
      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return CommandLabels.RetainOffset;
    }
  }
}
