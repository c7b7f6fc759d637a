/*
 * Persisted choice of what a symmetry plane is picked from: none, origin, Z axis, or XY plane.
 */
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Persistence.PersistedEnum("psiw.subcommands.symmetryplanepicktype")]
    public enum SymmetryPlanePickType
    {
        None,
        Origin,
        ZAxis,
        XYPlane
    }
}
