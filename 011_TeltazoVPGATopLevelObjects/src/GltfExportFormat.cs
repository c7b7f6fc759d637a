/*
 * glTF output packaging: a single binary GLB, a glTF package, or a zip.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.gltfexportformat")]
public enum GltfExportFormat {
   BinaryGlb,
   PortableGltfPackage,
   PortableGltfZip
}
