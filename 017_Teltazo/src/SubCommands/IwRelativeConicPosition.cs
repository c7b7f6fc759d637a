/*
 * Persisted anchor point on a conic solid: the centre of its bottom, top, or middle.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.iwrelativeconicposition")]
    public enum IwRelativeConicPosition
    {
        CenterOfBottom,
        CenterOfTop,
        CenterOfMiddle,
    }
}
