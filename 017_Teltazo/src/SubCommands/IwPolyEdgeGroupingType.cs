/*
 * Persisted choice of whether polygon edges are left ungrouped or grouped by vertex adjacency by
 * type.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.iwpolyedgegroupingtype")]
    public enum IwPolyEdgeGroupingType
    {
        NoGrouping,
        VertexAdjacencyByTypeGrouping,
    }
}
