/*
 * Holds animation-track data as plain record values: a TrackTransfer keeps a track's settings, the
 * ids and names of its objects, a list of ChannelTransfer entries and an optional
 * RotationCycleTransfer, and each channel keeps its keyframe and segment lists. Nothing here reads
 * editor state or checks values. Collection members are stored as references, so every copy made
 * through these types shares its lists with its source.
 */
using System;
using System.Collections.Generic;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation
{
    public sealed partial class AnimationEditor
    {
        private sealed partial record ChannelTransfer
        {
            /// <summary>
            /// A `with` expression on a ChannelTransfer runs this copy constructor. Keyframes and
            /// Segments are copied as references, so the copy and the original share the same two
            /// lists, and adding a keyframe through one shows up in the other.
            /// </summary>
            ChannelTransfer(ChannelTransfer original)
            {
                Id = original.Id;
                Name = original.Name;
                Kind = original.Kind;
                Enabled = original.Enabled;
                Keyframes = original.Keyframes;
                Segments = original.Segments;
                Visible = original.Visible;
            }

            /// <summary>
            /// Supports positional deconstruction such as `var (id, name, kind, enabled, keys,
            /// segs, visible) = channel;`, and the out parameters come in that order. Reordering
            /// them silently reassigns values at every deconstructing call site.
            /// </summary>
            public void Deconstruct(out Guid Id, out string Name, out IwAnimationChannelKind Kind, out bool Enabled, out List<KeyframeTransfer> Keyframes, out List<SegmentTransfer> Segments, out bool Visible)
            {
                Id = this.Id;
                Name = this.Name;
                Kind = this.Kind;
                Enabled = this.Enabled;
                Keyframes = this.Keyframes;
                Segments = this.Segments;
                Visible = this.Visible;
            }
        }

        /// <summary>
        /// Positional record, so two instances are equal when all four components match.
        /// </summary>
        private sealed record RotationCycleTransfer(Guid Id, IwCameraVector Axis, double Degrees, bool IndividualCenters);

        private sealed partial record TrackTransfer
        {
            public Guid Id { get; init; }
            public string Name { get; init; }
            public IwAnimationTrackKind Kind { get; init; }
            public int ColorIndex { get; init; }
            public Guid? RelativeTo { get; init; }
            /// <summary>
            /// The record's generated equality compares ObjectIds, Channels and ObjectNames by
            /// reference, because List and Dictionary don't override Equals. Two tracks with
            /// identical contents in separate lists are therefore not equal.
            /// </summary>
            public List<Guid> ObjectIds { get; init; }
            public List<ChannelTransfer> Channels { get; init; }
            public IwCameraVector? TransformPivot { get; init; }
            public bool Visible { get; init; }
            public IwObjectTransformMode TransformMode { get; init; }
            public IwMirrorExplodeAxes MirrorAxes { get; init; }
            public Guid MirrorExplodeDriverId { get; init; }
            public bool MirrorPlayback { get; init; }
            public double MirrorOffset { get; init; }
            public bool Enabled { get; init; }
            /// <summary>
            /// A null MirrorDuration stays null; the constructor puts no fallback value in its
            /// place.
            /// </summary>
            public double? MirrorDuration { get; init; }
            public IwStringSpacingMode StringSpacing { get; init; }
            public IwStringFollowMode StringFollowing { get; init; }
            public double StringDelay { get; init; }
            public double StringDistance { get; init; }
            public double ExplodeStagger { get; init; }
            public bool RepeatPlayback { get; init; }
            public int RepeatCount { get; init; }
            public double RepeatDelay { get; init; }
            public IwGizmoBoxPosition GizmoX { get; init; }
            public IwGizmoBoxPosition GizmoY { get; init; }
            public IwGizmoBoxPosition GizmoZ { get; init; }
            /// <summary>
            /// Defaults to null when the caller omits it, so readers must allow for a missing map.
            /// </summary>
            public Dictionary<Guid, string> ObjectNames { get; init; }
            public IwAnimationBoxSource CenterSource { get; init; }
            public IwAnimationBoxSource OrientationSource { get; init; }
            public RotationCycleTransfer RotationCycle { get; init; }

            /// <summary>
            /// Only the first seven parameters are required. The rest take the defaults shown, so a
            /// call passing just those seven gets, for example, StringDelay 0.2, StringDistance
            /// 5.0, RepeatCount 1 and Visible and Enabled true. Callers that set later values by
            /// position depend on this order.
            /// </summary>
            public TrackTransfer(Guid Id, string Name, IwAnimationTrackKind Kind, int ColorIndex, Guid? RelativeTo, List<Guid> ObjectIds, List<ChannelTransfer> Channels, IwCameraVector? TransformPivot = null, bool Visible = true, IwObjectTransformMode TransformMode = IwObjectTransformMode.Shared, IwMirrorExplodeAxes MirrorAxes = IwMirrorExplodeAxes.All, Guid MirrorExplodeDriverId = default, bool MirrorPlayback = false, double MirrorOffset = 0.0, bool Enabled = true, double? MirrorDuration = null, IwStringSpacingMode StringSpacing = IwStringSpacingMode.TimeDelay, IwStringFollowMode StringFollowing = IwStringFollowMode.KeepOffsets, double StringDelay = 0.2, double StringDistance = 5.0, double ExplodeStagger = 0.0, bool RepeatPlayback = false, int RepeatCount = 1, double RepeatDelay = 0.0, IwGizmoBoxPosition GizmoX = default, IwGizmoBoxPosition GizmoY = default, IwGizmoBoxPosition GizmoZ = default, Dictionary<Guid, string> ObjectNames = null, IwAnimationBoxSource CenterSource = IwAnimationBoxSource.FirstSelected, IwAnimationBoxSource OrientationSource = IwAnimationBoxSource.Combined, RotationCycleTransfer RotationCycle = null)
            {
                // The parameters share the property names, so `this.` is required; without it each
                // line would assign the parameter to itself and the property would keep its
                // default.
                this.Id = Id;
                this.Name = Name;
                this.Kind = Kind;
                this.ColorIndex = ColorIndex;
                this.RelativeTo = RelativeTo;
                this.ObjectIds = ObjectIds;
                this.Channels = Channels;
                this.TransformPivot = TransformPivot;
                this.Visible = Visible;
                this.TransformMode = TransformMode;
                this.MirrorAxes = MirrorAxes;
                this.MirrorExplodeDriverId = MirrorExplodeDriverId;
                this.MirrorPlayback = MirrorPlayback;
                this.MirrorOffset = MirrorOffset;
                this.Enabled = Enabled;
                this.MirrorDuration = MirrorDuration;
                this.StringSpacing = StringSpacing;
                this.StringFollowing = StringFollowing;
                this.StringDelay = StringDelay;
                this.StringDistance = StringDistance;
                this.ExplodeStagger = ExplodeStagger;
                this.RepeatPlayback = RepeatPlayback;
                this.RepeatCount = RepeatCount;
                this.RepeatDelay = RepeatDelay;
                this.GizmoX = GizmoX;
                this.GizmoY = GizmoY;
                this.GizmoZ = GizmoZ;
                this.ObjectNames = ObjectNames;
                this.CenterSource = CenterSource;
                this.OrientationSource = OrientationSource;
                this.RotationCycle = RotationCycle;
            }
        }
    }
}
