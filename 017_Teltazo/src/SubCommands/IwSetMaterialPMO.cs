using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Sets a material ID on a set of faces.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.iwsetmaterialpmo", 1)]

  public class IwSetMaterialPMO : IwPolyModelingOperation
  {
    [NonSerialized]
    protected IwTArray<IwPolyFace> m_facesToSetMaterial;
    /// <summary>
    /// Only the material ID is persisted; the face list is not, so a restored command has no faces
    /// and its execute does nothing.
    /// </summary>
    [PersistedField(1)]
    private int m_materialID;

    /// <summary>
    /// Parameterless constructor, used for restore.
    /// </summary>
    public IwSetMaterialPMO()
    {

    }

    /// <summary>
    /// Constructs a command that sets the given material on the given faces.
    /// </summary>
    public IwSetMaterialPMO(IwTArray<IwPolyFace> faces, int materialID)
    {
      // A null list is rejected at once rather than ending in a command that silently does
      // nothing.
      if (faces == null)
        throw new ArgumentNullException("faces");
      // The list is copied so later changes to the caller's array do not change which faces are
      // set.
      m_facesToSetMaterial = new IwTArray<IwPolyFace>(faces);
      m_materialID = materialID;
    }

    /// <summary>
    /// Sets the material on the stored faces.
    /// </summary>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      if (m_facesToSetMaterial != null)
      {
        SetMatieralOnFaces(m_facesToSetMaterial,m_materialID);
      }

      return IwModelerErrorCodes.Success;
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
