/*
 * Persisted anchor point on a torus: the centre of its bottom, top, or middle, or the centre of
 * its start face.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.iwrelativetorusposition")]
    public enum IwRelativeTorusPosition
    {
        CenterOfBottom,
        CenterOfTop,
        CenterOfMiddle,
        CenterOfStartFace,
    }
}
