/*
 * Texture projection methods, from plain UV through planar, cylindrical, spherical, box and
 * triplanar to perspective, NURBS surface and two environment layouts.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.textureprojection")]
public enum TextureProjection
{
    UV,
    Planar,
    Cylindrical,
    Spherical,
    Box,
    Triplanar,
    Perspective,
    NurbsSurface,
    EnvironmentLatLong,
    EnvironmentCube
}
