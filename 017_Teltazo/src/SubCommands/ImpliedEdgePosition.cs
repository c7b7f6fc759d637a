/*
 * Persisted choice of where an implied edge lies: after its start vertex, before its end vertex,
 * or on the opposite side.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.impliededgeposition")]
    public enum ImpliedEdgePosition
    {
        AfterStartVertex,
        BeforeEndVertex,
        OppositeSide
    }
}
