/*
 * Persisted choice of projecting onto either the construction plane or the viewport plane.
 */
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Persistence.PersistedEnum("psiw.subcommands.iwprojectionplanetype")]
    public enum IwProjectionPlaneType
    {
        ConstructionPlane,
        ViewportPlane
    }
}
