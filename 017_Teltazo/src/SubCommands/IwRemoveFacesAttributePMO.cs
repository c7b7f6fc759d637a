using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Removes one attribute id from faces; the faces and id are non-serialized and are lost when the
/// command is persisted.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwremovefacesattributepmo", 1)]
public class IwRemoveFacesAttributePMO : IwPolyModelingOperation
{
    [NonSerialized]
    private IwTArray<IwPolyFace> m_faces;
    [NonSerialized]
    private int m_attributeId;

    //needed for persistence
    public IwRemoveFacesAttributePMO() {}

    /// <summary>
    /// Creates a command for removing an attribute from faces.
    /// </summary>
    /// <param name="faces">can belong to any poly faces in a mesh or brep that belong to the same attribute context</param>
    /// <param name="attributeId">attribute id to remove on the faces</param>
    public IwRemoveFacesAttributePMO(IwTArray<IwPolyFace> faces, int attributeId)
    {
        // Copied so the command keeps the faces given at construction even if the caller's array
        // changes.
        m_faces = new IwTArray<IwPolyFace>();
        m_faces.Append(faces);
        m_attributeId = attributeId;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        RemoveAttributeFromFaces(m_faces, m_attributeId);
        return IwModelerErrorCodes.Success;
    }


    /// <summary>
    /// Update does nothing; removal happens only in Execute.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
