/*
 * Source of texture coordinates: two UV sets, object, world, or a mapping object's space.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.texturecoordinatespace")]
public enum TextureCoordinateSpace
{
    UV0,
    UV1,
    Object,
    World,
    MappingObject
}
