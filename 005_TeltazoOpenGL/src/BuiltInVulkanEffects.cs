/*
 * Enumerates the built-in Vulkan effects: shading variants, point and line drawing, picking
 * variants, and viewport helpers such as background, ground plane, text and gizmo.
 */
namespace Teltazo.OpenGL;

public enum BuiltInVulkanEffects
{
    OrenNayer, HDRI, Phong, Occlusion, FlatPoint, RoundedLine, Background, GroundPlane, Text, Zebra, DraftAngle, ColoredVertices,
    TextureShader, PickingTriangle, PickingFlatPoint, PickingRoundedLine, PickingCylindricalLine,
    CylindricalLine, RoundedLineOnMesh, Gizmo, OrenNayerTransparent, Normal, Cavity, SectionCap,
    OrenNayerMaterials, OrenNayerMaterialsTransparent, VertexNormalLines,
}
