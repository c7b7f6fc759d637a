/*
 * Persisted list of nine movement kinds, from extrude, inset and bevel through the extension modes
 * to transformation, normal push and thicken.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.iwmovementtype")]
    public enum IwMovementType
    {
        Extrude,
        Inset,
        ExtendOutward,
        Bevel,
        ExtendTangent,
        ExtendCurvature,
        Transformation,
        NormalPush,
        Thicken
    }
}
