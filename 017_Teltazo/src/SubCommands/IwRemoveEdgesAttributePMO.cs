using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Removes one attribute id from edges; the edges and id are non-serialized and are lost on
/// persistence.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwremoveedgesattributepmo", 1)]
public class IwRemoveEdgesAttributePMO : IwPolyModelingOperation
{
    [NonSerialized]
    private IwTArray<IwPolyEdge> m_edges;
    [NonSerialized]
    private int m_attributeId;

    //needed for persistence
    public IwRemoveEdgesAttributePMO() {}

    /// <summary>
    /// Creates a command for removing an attribute from edges.
    /// </summary>
    /// <param name="edges">can belong to any poly edges in a mesh or brep that belong to the same attribute context</param>
    /// <param name="attributeId">attribute id to be removed from the edges</param>
    public IwRemoveEdgesAttributePMO(IwTArray<IwPolyEdge> edges, int attributeId)
    {
        // The edge list is copied so the caller's array can change without affecting this command.
        m_edges = new IwTArray<IwPolyEdge>();
        m_edges.Append(edges);
        m_attributeId = attributeId;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        RemoveAttributeFromEdges(m_edges, m_attributeId);
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Update is a no-op; removal happens only on execute.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
