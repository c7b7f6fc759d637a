/*
 * Result of LuxCoreBlenderMaterialMapping.Create: the Disney parameters keyed by name, plus
 * transmission, alpha, normal and emission values and the names of unsupported features. The
 * members are init-only and are all set together by Create.
 */
#nullable enable
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Linear parameters and compatibility warnings for one Blender material.</summary>
internal sealed class LuxCoreBlenderMaterialPlan
{
    public Dictionary<string, object> DisneyParameters { get; init; } = null!;
    public double Transmission { get; init; }
    public double Ior { get; init; }
    public bool IsThinGlass { get; init; }
    /// <summary>
    /// Already reduced by Create: 1 for Opaque and exactly 0 or 1 for Mask.
    /// </summary>
    public double Opacity { get; init; }
    public IwGltfAlphaMode AlphaMode { get; init; }
    public double AlphaCutoff { get; init; }
    public double NormalScale { get; init; }
    public bool IsUnlit { get; init; }
    public float[] EmissionColor { get; init; } = null!;
    public double EmissionStrength { get; init; }
    public IReadOnlyList<string> UnsupportedFeatures { get; init; } = null!;
}
