/*
 * Persisted anchor point on a box: centre of the bottom or top face, centre of the box, or its
 * minimum or maximum corner.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.iwrelativeboxposition")]
    public enum IwRelativeBoxPosition
    {
        CenterOfBottomFace,
        CenterOfTopFace,
        CenterOfBox,
        MinimumCorner,
        MaximumCorner,
    }
}
