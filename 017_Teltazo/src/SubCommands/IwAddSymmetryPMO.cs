using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Sets up symmetry across a plane for the topological parent hierarchy.
  /// </summary>
  [Serializable(), PersistedContractAttribute("psiw.subcommands.iwaddsymmetrypmo", 1)]
  public class IwAddSymmetryPMO : IwPolyModelingOperation
  {
    /// <summary>
    /// Programs the command
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    /// <returns></returns>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // this is the only important information needed for the undo operation.
      WritePolyBrepToUndoStream(polyBrep);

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
      // Restores the brep exactly as saved when the command ran.
      return UpdatePolyBrepFromUndoStream(polyBrep);
    }
  }
}
