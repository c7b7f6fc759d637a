using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Command to set the open mesh edge constraint flag on vertices
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwconstrainttoopenmeshedgepmo", 1)]
public class IwConstraintToOpenMeshEdgePMO : IwPolyModelingOperation
{
    /// <summary>
    /// Held by reference to the caller's array, not copied, and not persisted.
    /// </summary>
    [NonSerialized]
    private IwTArray<IwPolyVertex> m_verticesToRemove;
    /// <summary>
    /// Ids of the vertices flagged by the last execute, kept for Update after reload.
    /// </summary>
    [PersistedField(1)]
    private IwTArray<int> m_undoRemoveConstraintVertices;

    //needed for persistence
    public IwConstraintToOpenMeshEdgePMO() { }

    /// <summary>
    /// Creates a command for setting the IsConstraintToOpenMeshEdge flag on the specified vertices
    /// </summary>
    /// <param name="verticesToRemove">vertices whose IsConstraintToOpenMeshEdge flag will be set</param>
    public IwConstraintToOpenMeshEdgePMO(IwTArray<IwPolyVertex> verticesToRemove)
    {
        m_verticesToRemove = verticesToRemove;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        // A fresh list each execute, so redo does not collect duplicate ids.
        m_undoRemoveConstraintVertices = new IwTArray<int>();
        foreach (IwPolyVertex vertex in m_verticesToRemove)
        {
            m_undoRemoveConstraintVertices.Add(vertex.UniqueId);
            vertex.IsConstraintToOpenMeshEdge = true;
        }

        return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
        // A command restored from persistence has no vertex list, so the recorded ids
        // are used through the id mapper instead.
        if (m_verticesToRemove == null)
        {
            return Update(polyBrep);
        }
        foreach (IwPolyVertex vertex in m_verticesToRemove)
        {
            vertex.IsConstraintToOpenMeshEdge = false;
        }

        return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        // Clears the flag on each recorded vertex found through the id mapper.
        foreach (int vertex in m_undoRemoveConstraintVertices)
        {
            polyBrep.IDMappersGetPolyVertex(vertex).IsConstraintToOpenMeshEdge = false;
        }
        return IwModelerErrorCodes.Success;
    }
}
