using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  [Serializable]
  [PersistedContract("psiw.subcommands.iwunsewsubsetpmo", 1)]
  public class IwUnSewSubsetPMO : IwPolyModelingOperation
  {
    /// <summary>
    /// The edge list is not persisted, so a reloaded step has nothing to split.
    /// </summary>
    [NonSerialized]
    protected IwTArray<IwPolyEdge> m_edgesToUnSew;

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwUnSewSubsetPMO() { }

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwUnSewSubsetPMO(IwTArray<IwPolyEdge> edgesToUnSew)
    {
      m_edgesToUnSew = new IwTArray<IwPolyEdge>(edgesToUnSew);
    }

    /// <summary>
    /// Method called EVERY TIME the command hast to update the model.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // With no edge list the step does nothing and records no undo state.
      if (m_edgesToUnSew != null)
      {
        WritePolyBrepToUndoStream(polyBrep);
        UndoDisabled = true;

        // This is detached when a command uses the SubCommandHandler mechanism
        var postReplayEdgesToAttachEvaluatorsTo = new IwTArray<IwPolyEdge>();

        // The mesh is cut apart along the given edges; the snapshot taken just before this is what
        // Undo restores.
        polyBrep.SplitMeshAtEdges(m_edgesToUnSew);
      }
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Method called when the command is created.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Call when the user wish to undo a command.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      return UpdatePolyBrepFromUndoStream(polyBrep);
    }
  }
}
