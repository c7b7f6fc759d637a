/*
 * Persisted choice between the X and Y coordinate axes.
 */
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Persistence.PersistedEnum("psiw.subcommands.iwcoordinateaxis")]
    public enum IwCoordinateAxis
    {
        X_AXIS, Y_AXIS
    }
}
