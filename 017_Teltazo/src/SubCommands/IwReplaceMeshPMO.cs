using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Swaps the whole mesh for m_replacementMesh. The replacement is not persisted, so a reloaded
  /// step has nothing to copy from.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.iwreplacemeshpmo", 1)]
  public class IwReplaceMeshPMO : IwPolyModelingOperation
  {
    [NonSerialized]
    private IwPolyBrep m_replacementMesh;

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwReplaceMeshPMO() { }

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwReplaceMeshPMO(IwPolyBrep newMesh)
    {
      m_replacementMesh = newMesh;
    }

    /// <summary>
    /// Method called EVERY TIME the command hast to update the model.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // The snapshot is taken before the faces are cleared, so Undo brings the old mesh back.
      WritePolyBrepToUndoStream(polyBrep);
      UndoDisabled = true;

      // All faces are deleted first, then any wire edges still left, so none of the old geometry
      // remains when the replacement is copied in.
      foreach (var polyFace in polyBrep.GetPolyFaces())
      {
        polyBrep.DeletePolyFace(polyFace, false, true, true);
      }
      var edgesToDelete = new IwTArray<IwPolyEdge>();
      polyBrep.GetWirePolyEdges(edgesToDelete);
      foreach (var edge in edgesToDelete)
      {
        polyBrep.DeleteWireEdge(edge);
      }
      var listOfNewFaces = new IwTArray<IwPolyFace>();
      m_replacementMesh.GetPolyFaces(listOfNewFaces);

      var faceMap1 = new Dictionary<object, object>();
      polyBrep.CopyFacesFrom(m_replacementMesh, listOfNewFaces, false, false, faceMap1, null);

      int nDeleteFaces;
      int nDeleteEdges;
      // The copied faces are sewn at ten times the model tolerance, the same as the subdivision
      // steps.
      polyBrep.Sew(polyBrep.Tolerance * 10, true, true, true,
        out nDeleteFaces, out nDeleteEdges);


      try
      {
        UndoDisabled = true;
        polyBrep.GetPolyFaces(listOfNewFaces);
        CreateWiresOnLaminasOfFaces(polyBrep, listOfNewFaces);
      }
      finally
      {
        UndoDisabled = false;
      }

      // Fresh unique IDs are made so the copied faces do not carry IDs from the source mesh.
      polyBrep.IDMappersGenerateUniqueIDs();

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
