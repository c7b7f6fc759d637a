/*
 * Marks a given set of polygon vertices as constrained to the reference mesh, and clears that mark
 * again. ExecuteCommandInternal sets IsConstrainedToReference on each vertex and records its
 * UniqueId in a persisted id list. Undo clears the flag on the live vertex objects, while Update
 * clears it by looking each recorded id up through the brep's id mapper. The vertex list itself is
 * not serialized, so only the id list survives persistence.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Command to set the reference mesh constraint on vertices
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwconstrainttoreferencemeshpmo", 1)]
public class IwConstraintToReferenceMeshPMO : IwPolyModelingOperation
{
    [NonSerialized]
    private IwTArray<IwPolyVertex> m_verticesToRemove;
    [PersistedField(1)]
    private IwTArray<int> m_undoRemoveReferenceVertices;

    //needed for persistence
    public IwConstraintToReferenceMeshPMO() { }

    /// <summary>
    /// Creates a command for setting the IsConstrainedToReference flag on the specified vertices
    /// </summary>
    /// <param name="verticesToRemove">vertices whose IsConstrainedToReference flag will be set</param>
    public IwConstraintToReferenceMeshPMO(IwTArray<IwPolyVertex> verticesToRemove)
    {
        m_verticesToRemove = verticesToRemove;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        // A fresh id list on every execution keeps ids from an earlier run from piling up when the
        // command is executed again.
        m_undoRemoveReferenceVertices = new IwTArray<int>();
        foreach (IwPolyVertex vertex in m_verticesToRemove)
        {
            m_undoRemoveReferenceVertices.Add(vertex.UniqueId);
            vertex.IsConstrainedToReference = true;
        }

        return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
        // When there is no live vertex list, as on a command built by the parameterless
        // constructor, Undo changes nothing and still reports success.
        if (m_verticesToRemove != null)
        {
            foreach (IwPolyVertex vertex in m_verticesToRemove)
            {
                vertex.IsConstrainedToReference = false;
            }
        }

        return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        foreach (int vertex in m_undoRemoveReferenceVertices)
        {
            polyBrep.IDMappersGetPolyVertex(vertex).IsConstrainedToReference = false;
        }
        return IwModelerErrorCodes.Success;
    }
}
