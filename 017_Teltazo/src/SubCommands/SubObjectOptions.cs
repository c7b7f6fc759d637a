/*
 * Persisted list of sub-object selection modes: none, ring, loop, by angle, group, plane,
 * cylinder, cone, sphere, any analytic shape, element, line, or circular arc.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.subobjectoptions")]
    public enum SubObjectOptions
    {
        None,
        SelectRing,
        SelectLoop,
        SelectByAngle,
        SelectGroup,
        SelectPlane,
        SelectCylinder,
        SelectCone,
        SelectSphere,
        SelectAnyAnalytic,
        SelectElement,
        SelectLine,
        SelectCircularArc
    }
}
