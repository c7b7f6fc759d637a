/*
 * Stores one animation keyframe's object transform (translation, four-component rotation, scale
 * and transparency) in persisted fields and exposes it as an IwObjectTransformPose built fresh on
 * each read. Writing a pose validates it, removes any automatic-endpoint marker children so the
 * key becomes explicit, then copies the pose onto the track's last key if that key is still an
 * automatic endpoint.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation;

[Serializable]
[PersistedContract("psiw.object-transform-keyframe", 1)]
public sealed class IwObjectTransformKeyframe : IwAnimationKeyframe {
    public IwObjectTransformKeyframe() : this(null) { }

    [PersistedField(1, "[0,0,0]")] private IwVector3d translation;
    /// <summary>
    /// Defaults to (0,0,0,1), matching the rotation of an identity IwObjectTransformPose.
    /// </summary>
    [PersistedField(2, "[0,0,0,1]")] private IwVector4d rotation = new(0, 0, 0, 1);
    [PersistedField(3, "[1,1,1]")] private IwVector3d scale = new(1, 1, 1);
    [PersistedField(4, "0")] private double transparency;
    public IwObjectTransformKeyframe(GraphNode? parent) : base(parent) => Name = "Object transform keyframe";
    public IwObjectTransformPose Pose {
        get => new() {
            Translation = new IwCameraVector(translation.x, translation.y, translation.z),
            Rotation = new IwCameraRotation(rotation.x, rotation.y, rotation.z, rotation.w),
            Scale = new IwCameraVector(scale.x, scale.y, scale.z),
            Transparency = transparency
        };
        // SetPose validates before assigning, so an invalid pose throws with the fields, marker
        // children and last key all unchanged.
        set {
            SetPose(value);
            MakeExplicit();
            UpdateAutomaticEndpoint();
        }
    }
    public double Transparency {
        get => transparency;
        // Goes through Pose so a value outside 0 to 1 is rejected and the key turns explicit, as
        // with a full pose change.
        set => Pose = Pose with { Transparency = value };
    }
    public bool IsAutomaticEndpoint =>
        GetChildren().OfType<IwObjectTransformAutomaticEndpoint>().Any();
    internal void MakeAutomaticEndpoint() => new IwObjectTransformAutomaticEndpoint(this);
    internal void MakeExplicit() {
        // ToArray snapshots the children before disposal can alter the collection being
        // enumerated.
        foreach (var child in GetChildren().OfType<IwObjectTransformAutomaticEndpoint>().ToArray())
            child.Dispose();
    }
    internal void UpdateAutomaticEndpoint() {
        var last = Track?.ObjectTransformKeys.LastOrDefault();
        // The last key copies this pose only when it is another key still marked automatic;
        // SetPose leaves that key's marker in place.
        if (last is not null && !ReferenceEquals(last, this) && last.IsAutomaticEndpoint)
            last.SetPose(Pose);
    }
    private void SetPose(IwObjectTransformPose value) {
        ArgumentNullException.ThrowIfNull(value);
        value.Validate();
        translation = value.Translation.ToVector();
        rotation = new(value.Rotation.X, value.Rotation.Y, value.Rotation.Z, value.Rotation.W);
        scale = value.Scale.ToVector();
        transparency = value.Transparency;
    }
}
