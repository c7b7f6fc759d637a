/*
 * Material compatibility target for glTF export: Standard (0) or BlenderVisible (1).
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.gltfmaterialcompatibility")]
public enum GltfMaterialCompatibility {
   Standard,
   BlenderVisible
}
