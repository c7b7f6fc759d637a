/*
 * Declares private immutable records that hold an animation channel's data in flat form: a channel
 * transfer holds lists of keyframe and segment transfers, and segments refer to their keyframes by
 * Guid ids. Keyframe transfers may also nest a camera-link transfer and path-handle transfers.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor
{
    /// <summary>
    /// Holds only two Guids, so the linked composition is referenced by id rather than by object.
    /// </summary>
    private sealed record CameraLinkTransfer(
        Guid Id,
        Guid CompositionId);

    /// <summary>
    /// Both handle vectors are nullable, so a point may carry one, both or neither handle.
    /// </summary>
    private sealed record PathHandlesTransfer(
        Guid Id,
        IwAnimationPathPoint Point,
        IwCameraVector? Incoming,
        IwCameraVector? Outgoing);

    /// <summary>
    /// Optional members default to null, true or false, so a keyframe built from only the six
    /// leading values carries no view, source, value, transform, handles or endpoint, and is
    /// visible.
    /// </summary>
    private sealed record KeyframeTransfer(
        Guid Id,
        string Name,
        double Time,
        double EaseIn,
        double EaseOut,
        string PathToNext,
        IwCameraPose? View = null,
        CameraLinkTransfer? Source = null,
        double? Value = null,
        IwObjectTransformPose? Transform = null,
        bool Visible = true,
        List<PathHandlesTransfer>? Handles = null,
        Guid? AutomaticEndpointId = null,
        bool DefaultCameraArrival = false,
        bool DefaultCameraDeparture = false);

    /// <summary>
    /// Start and end are stored as Guids rather than keyframe objects.
    /// </summary>
    private sealed record SegmentTransfer(
        Guid Id,
        string Name,
        Guid StartKeyframeId,
        Guid EndKeyframeId,
        bool Visible = true);

    private sealed partial record ChannelTransfer(
        Guid Id,
        string Name,
        IwAnimationChannelKind Kind,
        bool Enabled,
        List<KeyframeTransfer> Keyframes,
        List<SegmentTransfer> Segments,
        bool Visible = true);
}
