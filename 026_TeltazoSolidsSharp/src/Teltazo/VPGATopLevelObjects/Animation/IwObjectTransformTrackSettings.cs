/*
 * Holds the persisted settings for an object-transform track: which bounding box gives center and
 * orientation, per-axis gizmo placement, an optional pivot, the transform mode, and its mirror,
 * radial-explode and string-movement parameters. Property setters store values unchecked; Validate
 * enforces the rules, applying mode-specific checks only in the matching mode, and throws
 * InvalidDataException naming the failed group. GizmoPoint turns the three gizmo positions into a
 * point on a given extent.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using System.IO;

namespace Teltazo.VPGATopLevelObjects.Animation;

[Serializable]
[PersistedContract("psiw.object-transform-track-settings", 1)]
public sealed class IwObjectTransformTrackSettings : GraphNode
{
    public IwObjectTransformTrackSettings() : this(null) { }

    [PersistedField(1, "false")] private bool hasPivot;
    [PersistedField(2, "0")] private IwAnimationBoxSource centerSource;
    [PersistedField(3, "1")] private IwAnimationBoxSource orientationSource = IwAnimationBoxSource.FirstSelected;
    [PersistedField(4, "0")] private IwGizmoBoxPosition gizmoX;
    [PersistedField(5, "0")] private IwGizmoBoxPosition gizmoY;
    [PersistedField(6, "0")] private IwGizmoBoxPosition gizmoZ;
    [PersistedField(7, "[0,0,0]")] private IwVector3d pivot;
    [PersistedField(8, "0")] private IwObjectTransformMode transformMode;
    /// <summary>
    /// Validate rejects any bit outside All, so this field is treated as a set of axis flags.
    /// </summary>
    [PersistedField(9, "7")] private IwMirrorExplodeAxes mirrorAxes = IwMirrorExplodeAxes.All;
    /// <summary>
    /// Must stay Guid.Empty while transformMode has its default value, or Validate throws.
    /// </summary>
    [PersistedField(10, "\"00000000-0000-0000-0000-000000000000\"")] private Guid mirrorExplodeDriverId;
    [PersistedField(11, "0")] private IwStringSpacingMode stringSpacing;
    [PersistedField(12, "0")] private IwStringFollowMode stringFollowing;
    /// <summary>
    /// Checked only in StringMovement mode: the delay must be finite within 0 to 86,400, the
    /// distance finite and non-negative.
    /// </summary>
    [PersistedField(13, "0.2")] private double stringDelay = 0.2;
    [PersistedField(14, "5")] private double stringDistance = 5;
    /// <summary>
    /// Checked only in RadialExplode mode, where it must be finite, at least 0 and below 1.
    /// </summary>
    [PersistedField(15, "0")] private double explodeStagger;

    public IwObjectTransformTrackSettings(GraphNode? parent) : base(parent) {
        Name = "Object transform settings";
        IsCollapsedInTree = true;
    }
    public IwAnimationBoxSource CenterSource { get => centerSource; set => centerSource = value; }
    public IwAnimationBoxSource OrientationSource { get => orientationSource; set => orientationSource = value; }
    public IwGizmoBoxPosition GizmoX { get => gizmoX; set => gizmoX = value; }
    public IwGizmoBoxPosition GizmoY { get => gizmoY; set => gizmoY = value; }
    public IwGizmoBoxPosition GizmoZ { get => gizmoZ; set => gizmoZ = value; }
    /// <summary>
    /// Each axis takes the extent's min for Min, its max for Max and the center for anything else,
    /// undefined values included; e.g. bounds (0,0,0) to (10,4,2) with center (5,2,1) and positions
    /// Min, Max, other give (0,4,1).
    /// </summary>
    public IwVector3d GizmoPoint(IwExtent3d bounds) {
        static double Pick(IwGizmoBoxPosition position, double min, double mid, double max) =>
            position switch { IwGizmoBoxPosition.Min => min, IwGizmoBoxPosition.Max => max, _ => mid };
        var center = bounds.Center();
        return new(Pick(gizmoX, bounds.Min.x, center.x, bounds.Max.x),
            Pick(gizmoY, bounds.Min.y, center.y, bounds.Max.y),
            Pick(gizmoZ, bounds.Min.z, center.z, bounds.Max.z));
    }
    public bool HasPivot { get => hasPivot; set => hasPivot = value; }
    public IwVector3d Pivot { get => pivot; set => pivot = value; }
    public IwObjectTransformMode TransformMode { get => transformMode; set => transformMode = value; }
    public IwMirrorExplodeAxes MirrorAxes { get => mirrorAxes; set => mirrorAxes = value; }
    public Guid MirrorExplodeDriverId { get => mirrorExplodeDriverId; set => mirrorExplodeDriverId = value; }
    public double ExplodeStagger { get => explodeStagger; set => explodeStagger = value; }
    public IwStringSpacingMode StringSpacing { get => stringSpacing; set => stringSpacing = value; }
    public IwStringFollowMode StringFollowing { get => stringFollowing; set => stringFollowing = value; }
    public double StringDelay { get => stringDelay; set => stringDelay = value; }
    public double StringDistance { get => stringDistance; set => stringDistance = value; }
    /// <summary>
    /// Checks run in order and the first failing group throws; RadialExplode and StringMovement
    /// both need hasPivot, and an undefined transformMode is caught only by the last group, so it
    /// reports the pivot message.
    /// </summary>
    internal void Validate() {
        if (!Enum.IsDefined(centerSource) || !Enum.IsDefined(orientationSource))
            throw new InvalidDataException("Invalid animation reference bounding box.");
        if (!Enum.IsDefined(gizmoX) || !Enum.IsDefined(gizmoY) || !Enum.IsDefined(gizmoZ))
            throw new InvalidDataException("Invalid gizmo bounding-box position.");
        if (transformMode == IwObjectTransformMode.RadialExplode &&
            (!hasPivot || !double.IsFinite(explodeStagger) || explodeStagger < 0 || explodeStagger >= 1))
            throw new InvalidDataException("Invalid radial explosion settings.");
        if (transformMode == IwObjectTransformMode.StringMovement &&
            (!Enum.IsDefined(stringSpacing) || !Enum.IsDefined(stringFollowing) ||
             !double.IsFinite(stringDelay) || stringDelay < 0 || stringDelay > 86_400 ||
             !double.IsFinite(stringDistance) || stringDistance < 0 || !hasPivot))
            throw new InvalidDataException("Invalid String Object Movement settings.");
        // Always applied: the mode is defined, there are no stray mirror bits, the pivot is finite
        // when one is set, MirrorExplode has a pivot, and the default mode has no driver id.
        if (!Enum.IsDefined(transformMode) || (mirrorAxes & ~IwMirrorExplodeAxes.All) != 0 ||
            (hasPivot && (!double.IsFinite(pivot.x) || !double.IsFinite(pivot.y) || !double.IsFinite(pivot.z))) ||
            (transformMode == IwObjectTransformMode.MirrorExplode && !hasPivot) ||
            (transformMode == default && mirrorExplodeDriverId != Guid.Empty))
            throw new InvalidDataException("Invalid object transform pivot.");
    }
}
