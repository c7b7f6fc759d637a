/*
 * Persisted anchor point on a primitive: its centre, the centre of its mid plane, or its bottom
 * centre.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.iwrelativeprimitiveposition")]
    public enum IwRelativePrimitivePosition
    {
        CenterOfPrimitive,
        CenterOfPrimitiveMidPlane,
        CenterOfBottom,
    }
}
