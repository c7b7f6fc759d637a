/*
 * Keyframe carrying one persisted double Value, default 0 and named "Value keyframe"; time and
 * path fields come from IwAnimationKeyframe.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation;

[Serializable]
[PersistedContract("psiw.animation-scalar-keyframe", 1)]
public sealed class IwAnimationScalarKeyframe : IwAnimationKeyframe
{
    public IwAnimationScalarKeyframe() : this(null) { }
    public IwAnimationScalarKeyframe(GraphNode? parent) : base(parent) => Name = "Value keyframe";
    [field: PersistedField(1, "0")] public double Value { get; set; }
}
