/*
 * Declares shared renderer vocabulary. It defines the interface a window host implements to give
 * Vulkan its surface, and enums that choose the graphics API, render engine, mesh primitive kind,
 * ambient occlusion mode, ground placement, font style and palette colour.
 */
using System;
using Silk.NET.Vulkan;
using System.Collections.Generic;

namespace Teltazo.OpenGL;

/// <summary>
/// The host reports the instance extensions to enable, its current pixel size and whether it is
/// still alive, and creates a surface for a given Vk api and instance.
/// </summary>
public interface IVulkanSurfaceProvider
{
    IReadOnlyList<string> RequiredInstanceExtensions { get; }
    (int Width, int Height) PixelSize { get; }
    bool IsAlive { get; }
    SurfaceKHR CreateSurface(Silk.NET.Vulkan.Vk api, Instance instance);
}

public enum GraphicsAPI
{
    OpenGL,
    Vulkan,
}

public enum RenderEngine
{
    OpenGL,
    Vulkan,
    VulkanRayTracing,
}

public enum MeshPrimitiveType
{
    MeshText,
    MeshVertex,
    MeshEdge,
    MeshTriangle,
    MeshTriangleFan,
    MeshAll,
}

public enum ViewportAmbientOcclusionMode
{
    Off,
    ScreenSpace,
    RayTraced,
}

public enum ViewportGroundPlacement
{
    WorldXY,
    SceneBottom,
}

/// <summary>
/// Each value is a distinct bit, so styles combine with bitwise OR; Regular is zero and means no
/// other bit is set.
/// </summary>
[Flags]
public enum ViewportFontStyle
{
    Regular = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strikeout = 8,
}

/// <summary>
/// Stored as a byte with implicit sequential values, so inserting or reordering members renumbers
/// every member after the change.
/// </summary>
public enum ColorPalatte : byte
{
    None,
    Green,
    Blue,
    Yellow,
    Cyan,
    Purple,
    White,
    LaminaEdge,
    PartialCreaseEdge,
    CreaseEdge,
    BoundaryEdge,
    ConstrainedToEdgeEdge,
    ConstrainedToFaceEdge,
    SingularityVertex,
    ConstrainedVertex,
    ConstrainedToVertexVertex,
    ConstrainedToFaceVertex,
    ConstrainedToEdgeVertex,
    GizmoColor,
    GizmoSelection,
    LowValenceVertex,
    StandardVertex,
    HighValenceVertex,
    SketchHover,
    SketchReferenceDimension,
    SketchDimension,
    SketchConstraint,
    SketchConstrainedVertex,
    SketchConstrainedEdge,
    SketchVertexDefault,
    SketchEdgeDefault,
    SketchFrozenVertex,
    SketchSectionVertex,
    SketchSectionEdge,
    SketchFrozenSectionEdge,
    Black,
    PowderBlue,
    LightPink,
    PaleGreen,
    Moccasin,
    LightBlue,
    MistyRose,
    LightGreen,
    Lavender,
    Red,
    ScalesHoverHighBoth,
    ScalesConstrainedBoundary,
    BoundaryVertex,
    Orange,
}
