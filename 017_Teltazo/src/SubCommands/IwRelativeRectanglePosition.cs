/*
 * Persisted anchor point on a rectangle: either its centre or its minimum corner.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.iwrelativerectangleposition")]
    public enum IwRelativeRectanglePosition
    {
        CenterOfRectangle,
        MinimumCorner,
    }
}
