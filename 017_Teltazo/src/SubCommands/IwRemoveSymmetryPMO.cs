using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Clears the symmetry plane markings on all the vertices.
  /// </summary>
  [Serializable(), PersistedContractAttribute("psiw.subcommands.iwremovesymmetrypmo", 1)]
  public class IwRemoveSymmetryPMO : IwPolyModelingOperation
  {
    /// <summary>
    /// Kept for persistence; the execute step below never reads it.
    /// </summary>
    [PersistedFieldAttribute(1)]
    private IwAxis2Placement symmetryPlane;

    /// <summary>
    /// Optimized for persistence support.
    /// </summary>
    public IwRemoveSymmetryPMO()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IwRemoveSymmetryPMO"/> class.
    /// </summary>
    /// <param name="currentSymmetryPlane">The current symmetry plane.</param>
    public IwRemoveSymmetryPMO(IwAxis2Placement currentSymmetryPlane)
    {
      symmetryPlane = currentSymmetryPlane;
    }

    /// <summary>
    /// Programs the command
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    /// <returns></returns>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // this is the only important information needed for the undo operation.
      WritePolyBrepToUndoStream(polyBrep);

      // All three axis flags are cleared on every vertex regardless of which plane was stored.
      foreach (IwPolyVertex v in polyBrep.GetPolyVertices())
      {
        v.IsOnSymmetryZPlane = false;
        v.IsOnSymmetryXPlane = false;
        v.IsOnSymmetryYPlane = false;
      }

      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Updates the specified poly brep.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    /// <returns></returns>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Undo operation of this command.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    /// <returns></returns>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      // Undo restores the brep snapshot rather than re-marking flags one by one.
      return UpdatePolyBrepFromUndoStream(polyBrep);
    }
  }
}
