using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Cleans up small holes or bumps on a copy of the chosen faces. No undo state is written and the
  /// model itself is never passed to the cleaner.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.iwmeshcleanuppmo", 1)]
  public class IwMeshCleanupPMO : IwPolyModelingOperation
  {
    [NonSerialized]
    protected IwTArray<IwPolyFace> m_facesToCleanup;

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwMeshCleanupPMO() { }

    /// <summary>
    /// Attempts to perform a vanishing detail edit.
    /// </summary>
    /// <param name="faces">The faces. It is expected faces will either bound a very small 
    /// hole in the mesh or be a component of a very small bump.</param>
    public IwMeshCleanupPMO(IwTArray<IwPolyFace> faces)
    {
      // A null list is rejected here, but a step created by the empty constructor has no list and
      // does nothing.
      if (faces == null) throw new ArgumentNullException("faces");
      m_facesToCleanup = new IwTArray<IwPolyFace>(faces);
    }

    /// <summary>
    /// Method called EVERY TIME the command hast to update the model.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      if (m_facesToCleanup != null)
      {
        // Clone an instance of the model and work on that...
        var clone = new IwPolyBrep(polyBrep.Tolerance);
        // The cleaner works on a new mesh that holds only the chosen faces, at the model's
        // tolerance.
        clone.CopyFacesFrom(polyBrep, m_facesToCleanup, false, false, null, null, false, false);
        IwSurface surface = null;
        // A null surface is passed, so the cleaner has no surface to work against.
        var meshCleaner = new IwQuadMeshTopoCleaner(clone, surface, null);
        // The cleaned mesh is smoothed afterwards.
        meshCleaner.CleanupMesh(true);
      }
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Method called when the command is created.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      // Unlike the other steps, Update returns NotSupported, and this class does not override
      // Undo.
      return IwModelerErrorCodes.UnknownError;
    }
  }
}
