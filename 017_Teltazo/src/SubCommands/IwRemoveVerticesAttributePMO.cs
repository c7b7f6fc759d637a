using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Removes one attribute id from vertices; neither field is persisted, so a restored command has
/// nothing to remove.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwremoveverticesattributepmo", 1)]
public class IwRemoveVerticesAttributePMO : IwPolyModelingOperation
{
    [NonSerialized]
    private IwTArray<IwPolyVertex> m_vertices;
    [NonSerialized]
    private int m_attributeId;

    //needed for persistence
    public IwRemoveVerticesAttributePMO() {}

    /// <summary>
    /// command for removing an attribute from vertices. The vertices need
    /// not be from the same brep, but they must use the same attribute context.
    /// </summary>
    /// <param name="verts">vertices from which the attribute is to be removed</param>
    /// <param name="attributeId">attibute id to be removed</param>
    public IwRemoveVerticesAttributePMO(IwTArray<IwPolyVertex> verts, int attributeId)
    {
        // Copied into an array owned by the command, so later changes by the caller have no
        // effect.
        m_vertices = new IwTArray<IwPolyVertex>();
        m_vertices.Append(verts);
        m_attributeId = attributeId;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        RemoveAttributeFromVertices(m_vertices, m_attributeId);
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Update does nothing for this command.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
