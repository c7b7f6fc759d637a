/*
 * Option sets for the gizmo box anchor, object transform modes, string follow and spacing,
 * channel, path-point, track and box-source kinds, and mirror-explode axes, each tagged with a
 * PersistedEnum key. Apart from the axes flags, no member has an explicit value. Each therefore
 * takes its declaration index from 0, and inserting or reordering members shifts those integers.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation
{
    // ------------------------------------------------------------------
    // Animation workbench values.
    // ------------------------------------------------------------------
    [PersistedEnum("psiw.gizmo-box-position")]
    public enum IwGizmoBoxPosition
    {
        Center,
        Min,
        Max
    }

    /// <summary>
    /// Shared, at 0, is the default mode.
    /// </summary>
    [PersistedEnum("psiw.object-transform-mode")]
    public enum IwObjectTransformMode
    {
        Shared,
        MirrorExplode,
        StringMovement,
        RadialExplode
    }

    [PersistedEnum("psiw.string-follow-mode")]
    public enum IwStringFollowMode
    {
        KeepOffsets,
        FollowString
    }

    [PersistedEnum("psiw.string-spacing-mode")]
    public enum IwStringSpacingMode
    {
        TimeDelay,
        PathDistance
    }

    /// <summary>
    /// Implicit values run 0 to 9, putting Enum at 8 and Boolean at 9.
    /// </summary>
    [PersistedEnum("psiw.animation-channel-kind")]
    public enum IwAnimationChannelKind
    {
        Transform,
        CameraView,
        Transparency,
        FocalLength,
        FocusDistance,
        Aperture,
        Opacity,
        FieldOfView,
        /// <summary>Discrete channels: a value holds until the next key, plotted from 0 to 1.</summary>
        Enum,
        Boolean
    }

    [PersistedEnum("psiw.animation-path-point")]
    public enum IwAnimationPathPoint
    {
        Position,
        CameraTarget
    }

    [PersistedEnum("psiw.animation-track-kind")]
    public enum IwAnimationTrackKind
    {
        Objects,
        Camera
    }

    [PersistedEnum("psiw.animation-box-source")]
    public enum IwAnimationBoxSource
    {
        Combined,
        FirstSelected
    }

    /// <summary>
    /// Each axis is its own bit, so All is 7 and X | Z is 5, while None (0) is the default.
    /// </summary>
    [Flags]
    [PersistedEnum("psiw.mirror-explode-axes")]
    public enum IwMirrorExplodeAxes
    {
        None = 0,
        X = 1,
        Y = 2,
        Z = 4,
        All = X | Y | Z
    }
}
