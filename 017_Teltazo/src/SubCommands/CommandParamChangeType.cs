using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Indicates if a param change should result in a geometry invalidation or a topology change.
    /// </summary>
    [Persistence.PersistedEnum("psiw.subcommands.commandparamchangetype")]
    public enum CommandParamChangeType
    {
        /// <summary>
        /// Geometric changes only invalidate geometry; topological changes rebuild connectivity.
        /// </summary>
        Geometric,
        Topological,
    }
}
