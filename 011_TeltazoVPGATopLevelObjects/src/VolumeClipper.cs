/*
 * Defines persisted enums for a volume clipper's shape and whether it keeps the inside or outside.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.volumeclippershape")]
public enum VolumeClipperShape
{
    Plane,
    Box,
    Sphere,
    Mesh
}

[PersistedEnum("psiw.vpgatoplevelobjects.volumeclipperoperation")]
public enum VolumeClipperOperation
{
    KeepOutside,
    KeepInside
}
