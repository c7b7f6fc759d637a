#nullable enable

using System;
using System.Collections.Generic;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Serializable representation of the subset of an OpenUSD scene
/// that VPGA can import: node hierarchy, triangle meshes, and
/// UsdPreviewSurface materials.
/// </summary>
public sealed class OpenUsdSceneData
{
    public int Version { get; set; } = 1;

    public string UpAxis { get; set; } = "Z";

    public double MetersPerUnit { get; set; } = 1.0;

    /// <summary>
    /// Lists start empty, so a scene with no nodes, materials or warnings still serializes as empty
    /// lists.
    /// </summary>
    public List<OpenUsdNodeData> Nodes { get; set; } = new();

    public List<OpenUsdMaterialData> Materials { get; set; } = new();

    public List<string> Warnings { get; set; } = new();
}

public sealed class OpenUsdNodeData
{
    public string? Id { get; set; }

    public string? ParentId { get; set; }

    public string? Name { get; set; }

    public bool Visible { get; set; } = true;

    public OpenUsdMeshData? Mesh { get; set; }
}

/// <summary>
/// One triangle mesh in the scene's own units and up axis: xyz triples, three point indices per
/// triangle, and per triangle an index into the scene's materials, -1 where none is bound.
/// </summary>
public sealed class OpenUsdMeshData
{
    public List<double> Points { get; set; } = new();

    public List<int> TriangleIndices { get; set; } = new();

    public List<int> FaceMaterials { get; set; } = new();
}

public sealed class OpenUsdMaterialData
{
    public string? Name { get; set; }

    /// <summary>
    /// Three components; a mid grey of 0.18 applies when the scene supplies no colour.
    /// </summary>
    public double[] BaseColor { get; set; } = { 0.18, 0.18, 0.18 };

    public double[] Emission { get; set; } = { 0.0, 0.0, 0.0 };

    public double Opacity { get; set; } = 1.0;

    public double Roughness { get; set; } = 0.5;

    public double Ior { get; set; } = 1.5;

    public double Metallic { get; set; } = 0.0;

    public double Clearcoat { get; set; } = 0.0;

    public double ClearcoatRoughness { get; set; } = 0.01;

    public double OpacityThreshold { get; set; } = 0.0;

    /// <summary>
    /// Starts empty rather than null, so a material without textures needs no null check.
    /// </summary>
    public Dictionary<string, OpenUsdTextureData> Textures { get; set; } = new();
}

public sealed class OpenUsdTextureData
{
    public string? File { get; set; }

    public string Channel { get; set; } = "rgb";

    public string ColorSpace { get; set; } = "auto";

    /// <summary>
    /// Four components, one per sampled channel; scale 1 with bias 0 leaves a sample unchanged.
    /// </summary>
    public double[] Scale { get; set; } = { 1.0, 1.0, 1.0, 1.0 };

    public double[] Bias { get; set; } = { 0.0, 0.0, 0.0, 0.0 };

    /// <summary>
    /// Two components; the defaults of scale 1, offset 0 and rotation 0 leave texture coordinates
    /// unchanged.
    /// </summary>
    public double[] UvScale { get; set; } = { 1.0, 1.0 };

    public double[] UvOffset { get; set; } = { 0.0, 0.0 };

    public double UvRotation { get; set; } = 0.0;

    public bool Clamp { get; set; } = false;
}
