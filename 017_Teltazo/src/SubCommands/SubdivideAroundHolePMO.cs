using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Operation on the lamina edges around a hole. It stores the PolyBrep in the undo stream
  /// and assigns IDs to new topology.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.subdividearoundholepmo", 1)]
  public class SubdivideAroundHolePMO : IwPolyModelingOperation
  {
    /// <summary>
    /// Edges are not persisted, so a restored command has a null list and its execute skips saving
    /// and ID assignment.
    /// </summary>
    [NonSerialized]
    protected IwTArray<IwPolyEdge> m_laminaEdges;

    /// <summary>
    /// Parameterless constructor, used for restore.
    /// </summary>
    public SubdivideAroundHolePMO()
    {

    }

    /// <summary>
    /// Constructs the command for the given lamina edges.
    /// </summary>
    public SubdivideAroundHolePMO(IwTArray<IwPolyEdge> laminaEdges)
    {
      if (laminaEdges == null)
        throw new ArgumentNullException("loop");
      m_laminaEdges = laminaEdges;
    }

    /// <summary>
    /// Performs the operation.
    /// </summary>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // Cache the affected polybrep in the undo stream
      if (m_laminaEdges != null)
      {
        WritePolyBrepToUndoStream(polyBrep);
        // Undo is disabled once the brep is stored, and new topology gets IDs after the save.
        base.UndoDisabled = true;
        polyBrep.IDMappersAssignIDsToNewTopology();
      }

      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Undoes the operation by restoring the brep to its previous state.
    /// </summary>
    /// <param name="polyBrep">The brep that will have the undo operation performed on it.</param>
    /// <returns>Indicates the success / failure in restoring the brep's original values.</returns>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      // Undo copies back the brep stored by the execute.
      return UpdatePolyBrepFromUndoStream(polyBrep);
    }

    /// <summary>
    /// Updates are not supported by this command.
    /// </summary>
    /// <param name="polyBrep">The PolyBrep that would be modified by the command.</param>
    /// <returns>Always indicates that the update is not supported.</returns>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.UnknownError;
    }
  }
}
