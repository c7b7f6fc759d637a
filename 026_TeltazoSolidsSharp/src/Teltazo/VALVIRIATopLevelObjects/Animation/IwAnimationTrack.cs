/*
 * Models one persisted animation track, either an object track or a camera track. Its state lives
 * partly in persisted fields (repeat settings, colour, relative track, member ids) and partly in
 * child nodes: channels with keyframes, transform settings, mirror settings, a disabled marker,
 * saved object names and a rotation cycle. Most properties search the children on every read and
 * fall back to defaults when a child is absent. The timing members build one timeline from the
 * keyframes, then add the mirrored return, the string-movement tail and the repeats. Every setter
 * that can lengthen that timeline checks it against a limit of 86,400 seconds.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects.Animation
{
	[Serializable]
	[PersistedContract("psiw.animation-track", 1)]
	public sealed class IwAnimationTrack : GraphNode
	{
		/// <summary>
		/// Only the constructor assigns Kind here. Object tracks and camera tracks get different
		/// channels and settings, and many members throw for the wrong kind.
		/// </summary>
		[field: PersistedField(1, "0")] public IwAnimationTrackKind Kind { get; private set; }
		/// <summary>
		/// The three repeat fields change only through SetRepeat, which validates them first;
		/// Validate checks their ranges again.
		/// </summary>
		[PersistedField(2, "false")] private bool repeatPlayback;
		[PersistedField(3, "1")] private int repeatCount = 1;
		[PersistedField(4, "0")] private double repeatDelay;
		[field: PersistedField(5, "0")] public int ColorIndex { get; set; }
		/// <summary>
		/// Guid.Empty means no relative track; RelativeTo turns it into null and back.
		/// </summary>
		[PersistedField(6, "\"00000000-0000-0000-0000-000000000000\"")] private Guid relativeTrackId;
		/// <summary>
		/// ObjectIds hands out a copy of this array, so membership changes only by assigning the
		/// property.
		/// </summary>
		[PersistedField(7, "[]")] private IwTArray<Guid> objectIds = new IwTArray<Guid>();

		/// <summary>
		/// Creates an object track with no parent.
		/// </summary>
		public IwAnimationTrack()
			: this(null)
		{
		}

		public IwAnimationTrack(GraphNode parent)
			: this(parent, IwAnimationTrackKind.Objects)
		{
		}

		public IwAnimationTrack(GraphNode parent, IwAnimationTrackKind kind)
			: base(parent)
		{
			Kind = kind;
			Name = kind == IwAnimationTrackKind.Camera ? "Camera" : "Track";
			IsCollapsedInTree = true;
			// While this flag is set, no default children are created, so the track gets no
			// settings, channel or keyframes here.
			if (!GlobalCore.InsideDBOperation)
			{
				// Validate needs an object track to have exactly one transform settings node and a
				// primary channel, so both are created up front.
				if (kind == IwAnimationTrackKind.Objects) GetOrCreateObjectTransformSettings();
				IwAnimationChannel channel = GetOrCreateChannel(kind == IwAnimationTrackKind.Camera ? IwAnimationChannelKind.CameraView : IwAnimationChannelKind.Transform);
				if (kind == IwAnimationTrackKind.Objects)
				{
					// The two identity keys give a new object track Start 0, End 2 and Duration 2.
					// Validate requires at least two keys, and SetRange refuses to rescale fewer.
					// Camera tracks start with an empty CameraView channel.
					channel.AddKeyframe(new IwObjectTransformKeyframe { Time = 0, Pose = IwObjectTransformPose.Identity });
					IwObjectTransformKeyframe end = new IwObjectTransformKeyframe { Time = 2, Pose = IwObjectTransformPose.Identity };
					end.MakeAutomaticEndpoint();
					channel.AddKeyframe(end);
				}
			}
		}

		/// <summary>
		/// Id reads and writes the base node's UniqueGUID directly.
		/// </summary>
		public Guid Id { get => UniqueGUID; set => UniqueGUID = value; }
		/// <summary>
		/// A disabled-marker child stands for "disabled". Enabling disposes a snapshot of every
		/// marker. Disabling adds a marker only when none exists, which keeps the at-most-one rule
		/// in Validate.
		/// </summary>
		public bool Enabled { get => !GetChildren().OfType<IwAnimationTrackDisabled>().Any(); set { if (value) foreach (var disabled in GetChildren().OfType<IwAnimationTrackDisabled>().ToArray()) disabled.Dispose(); else if (Enabled) new IwAnimationTrackDisabled(this); } }
		/// <summary>
		/// Each read builds a new array from the current children.
		/// </summary>
		public IReadOnlyList<IwAnimationChannel> Channels => GetChildren().OfType<IwAnimationChannel>().ToArray();
		/// <summary>
		/// SingleOrDefault throws when a track holds more than one settings child.
		/// </summary>
		public IwObjectTransformTrackSettings ObjectTransformSettings => GetChildren().OfType<IwObjectTransformTrackSettings>().SingleOrDefault();
		public IwAnimationRotationCycle RotationCycle => GetChildren().OfType<IwAnimationRotationCycle>().SingleOrDefault();
		/// <summary>
		/// An object track without settings behaves as Shared mode.
		/// </summary>
		public IwObjectTransformMode TransformMode => ObjectTransformSettings?.TransformMode ?? IwObjectTransformMode.Shared;
		public IwMirrorExplodeAxes MirrorAxes
		{
			get => ObjectTransformSettings?.MirrorAxes ?? IwMirrorExplodeAxes.All;
			set
			{
				// Axes belong only to Mirror Explode object tracks; other modes would store a
				// value nothing reads.
				if (Kind != IwAnimationTrackKind.Objects || TransformMode != IwObjectTransformMode.MirrorExplode) throw new InvalidOperationException("Only a Mirror Explode object track has mirror axes.");
				// Masking with the complement of All rejects any bit outside the defined axes. A
				// value of All itself passes, because the masked result is 0.
				if ((value & ~IwMirrorExplodeAxes.All) != 0) throw new ArgumentOutOfRangeException(nameof(value));
				GetOrCreateObjectTransformSettings().MirrorAxes = value;
			}
		}
		public Guid MirrorExplodeDriverId => ObjectTransformSettings?.MirrorExplodeDriverId ?? Guid.Empty;
		/// <summary>
		/// The object transform settings as the track shows them; a track without settings reads
		/// the settings' defaults.
		/// </summary>
		public double ExplodeStagger => ObjectTransformSettings?.ExplodeStagger ?? 0;
		public IwGizmoBoxPosition GizmoX => ObjectTransformSettings?.GizmoX ?? IwGizmoBoxPosition.Center;
		public IwGizmoBoxPosition GizmoY => ObjectTransformSettings?.GizmoY ?? IwGizmoBoxPosition.Center;
		public IwGizmoBoxPosition GizmoZ => ObjectTransformSettings?.GizmoZ ?? IwGizmoBoxPosition.Center;
		public IwAnimationBoxSource CenterSource => ObjectTransformSettings?.CenterSource ?? IwAnimationBoxSource.Combined;
		public IwAnimationBoxSource OrientationSource => ObjectTransformSettings?.OrientationSource ?? IwAnimationBoxSource.FirstSelected;
		public IwStringSpacingMode StringSpacing => ObjectTransformSettings?.StringSpacing ?? IwStringSpacingMode.TimeDelay;
		public IwStringFollowMode StringFollowing => ObjectTransformSettings?.StringFollowing ?? IwStringFollowMode.KeepOffsets;
		public double StringDelay => ObjectTransformSettings?.StringDelay ?? 0.2;
		public double StringDistance => ObjectTransformSettings?.StringDistance ?? 5;

		/// <summary>
		/// Radial explode is set up by running the Mirror Explode setup, which stores the driver,
		/// the pivot and all axes. The mode is then overwritten and the stagger added. Stagger must
		/// lie in [0, 1). A driver is checked against membership only when the track has members.
		/// </summary>
		public void ConfigureRadialExplode(Guid driverId, IwVector3d center, double stagger)
		{
			if (!double.IsFinite(stagger) || stagger < 0 || stagger >= 1) throw new ArgumentOutOfRangeException(nameof(stagger));
			if (ObjectIds.Count > 0 && !ObjectIds.Contains(driverId)) throw new ArgumentException("The explosion driver must belong to the track.", nameof(driverId));
			ConfigureMirrorExplode(driverId, center, IwMirrorExplodeAxes.All);
			ObjectTransformSettings.TransformMode = IwObjectTransformMode.RadialExplode;
			ObjectTransformSettings.ExplodeStagger = stagger;
		}
		/// <summary>
		/// Turns the track into a leader-and-followers movement whose pivot is the leader centre.
		/// The driver id is cleared because this mode has no driver.
		/// </summary>
		public void ConfigureStringMovement(IwVector3d leaderCenter, IwStringSpacingMode spacing = IwStringSpacingMode.TimeDelay, IwStringFollowMode following = IwStringFollowMode.KeepOffsets, double delay = 0.2, double distance = 5)
		{
			if (Kind != IwAnimationTrackKind.Objects || !Enum.IsDefined(spacing) || !Enum.IsDefined(following) || !double.IsFinite(delay) || delay < 0 || delay > 86_400 || !double.IsFinite(distance) || distance < 0 || !double.IsFinite(leaderCenter.x) || !double.IsFinite(leaderCenter.y) || !double.IsFinite(leaderCenter.z))
				throw new InvalidDataException("Choose valid string movement spacing and a finite leader center.");
			// With time-delay spacing, each follower after the first starts one delay later. For
			// example, 4 members and a delay of 0.2 add 0.6 seconds.
			double extra = spacing == IwStringSpacingMode.TimeDelay ? delay * Math.Max(0, ObjectIds.Count - 1) : 0;
			// The end is projected the same way GetPlaybackEnd does it: End, or the mirror end
			// when mirroring, plus the tail, then the repeats. A string of 4 on a 0–2 track
			// without mirroring ends at 2.6 before repeats.
			if (RepeatedEnd(Start, (MirrorPlayback ? GetPlaybackEnd(Start, End, MirrorOffset) : End) + extra) > 86_400) throw new InvalidDataException("The last string follower would finish after the 24-hour animation limit.");
			var settings = GetOrCreateObjectTransformSettings();
			settings.TransformMode = IwObjectTransformMode.StringMovement;
			settings.MirrorExplodeDriverId = Guid.Empty;
			settings.HasPivot = true;
			settings.Pivot = leaderCenter;
			settings.StringSpacing = spacing;
			settings.StringFollowing = following;
			settings.StringDelay = delay;
			settings.StringDistance = distance;
		}
		/// <summary>
		/// This gives the same extra time as in ConfigureStringMovement. It reads the live
		/// settings, which must exist whenever the mode is StringMovement.
		/// </summary>
		public double StringPlaybackTail => TransformMode != IwObjectTransformMode.StringMovement || ObjectTransformSettings.StringSpacing != IwStringSpacingMode.TimeDelay ? 0 : ObjectTransformSettings.StringDelay * Math.Max(0, ObjectIds.Count - 1);
		/// <summary>
		/// The primary channel is the Transform channel on object tracks and the CameraView channel
		/// on camera tracks; the result is null when that channel is absent.
		/// </summary>
		public IwAnimationChannel PrimaryChannel => Channels.FirstOrDefault(c => c.Kind == (Kind == IwAnimationTrackKind.Camera ? IwAnimationChannelKind.CameraView : IwAnimationChannelKind.Transform));
		public IReadOnlyList<IwObjectTransformKeyframe> ObjectTransformKeys => Kind != IwAnimationTrackKind.Objects ? [] : PrimaryChannel?.Keyframes.Cast<IwObjectTransformKeyframe>().ToArray() ?? [];
		public bool HasTransformPivot { get => ObjectTransformSettings?.HasPivot == true; set { if (Kind != IwAnimationTrackKind.Objects) throw new InvalidOperationException("Only object tracks have a transform pivot."); GetOrCreateObjectTransformSettings().HasPivot = value; } }
		/// <summary>
		/// Setting a pivot also switches HasPivot on, so a pivot that has been set is always in
		/// use.
		/// </summary>
		public IwVector3d TransformPivot { get => ObjectTransformSettings?.Pivot ?? IwVector3d.Zero; set { if (Kind != IwAnimationTrackKind.Objects) throw new InvalidOperationException("Only object tracks have a transform pivot."); if (!double.IsFinite(value.x) || !double.IsFinite(value.y) || !double.IsFinite(value.z)) throw new InvalidDataException("The object transform pivot must be finite."); var settings = GetOrCreateObjectTransformSettings(); settings.Pivot = value; settings.HasPivot = true; } }
		/// <summary>
		/// Returns the existing settings, or creates a node with this track as parent so that later
		/// ObjectTransformSettings reads find it. Camera tracks are refused.
		/// </summary>
		private IwObjectTransformTrackSettings GetOrCreateObjectTransformSettings()
		{
			if (Kind != IwAnimationTrackKind.Objects) throw new InvalidOperationException("Only object tracks have transform settings.");
			return ObjectTransformSettings ?? new IwObjectTransformTrackSettings(this);
		}
		public void SetBoxSources(IwAnimationBoxSource center, IwAnimationBoxSource orientation)
		{
			// Both values are checked before either is stored, so a bad orientation leaves the
			// centre source unchanged too.
			if (!Enum.IsDefined(center) || !Enum.IsDefined(orientation)) throw new ArgumentOutOfRangeException(nameof(center));
			var settings = GetOrCreateObjectTransformSettings();
			settings.CenterSource = center;
			settings.OrientationSource = orientation;
		}
		public void SetGizmoPlacement(IwGizmoBoxPosition x, IwGizmoBoxPosition y, IwGizmoBoxPosition z) { if (!Enum.IsDefined(x) || !Enum.IsDefined(y) || !Enum.IsDefined(z)) throw new ArgumentOutOfRangeException(nameof(x)); var settings = GetOrCreateObjectTransformSettings(); settings.GizmoX = x; settings.GizmoY = y; settings.GizmoZ = z; }
		public void ConfigureMirrorExplode(Guid driverId, IwVector3d center, IwMirrorExplodeAxes axes)
		{
			if (Kind != IwAnimationTrackKind.Objects) throw new InvalidOperationException("Only an object track can be configured for Mirror Explode.");
			// An empty driver is allowed only while the track has no members, which matches the
			// Mirror Explode rule in Validate.
			if (driverId == Guid.Empty && ObjectIds.Count != 0) throw new ArgumentException("Choose a driver object.", nameof(driverId));
			if (!double.IsFinite(center.x) || !double.IsFinite(center.y) || !double.IsFinite(center.z)) throw new ArgumentException("The Mirror Explode center must be finite.", nameof(center));
			if ((axes & ~IwMirrorExplodeAxes.All) != 0) throw new ArgumentOutOfRangeException(nameof(axes));
			var settings = GetOrCreateObjectTransformSettings();
			settings.TransformMode = IwObjectTransformMode.MirrorExplode;
			settings.MirrorExplodeDriverId = driverId;
			settings.MirrorAxes = axes;
			settings.Pivot = center;
			settings.HasPivot = true;
		}
		public IwAnimationChannel GetOrCreateChannel(IwAnimationChannelKind kind)
		{
			// Object tracks accept only Transform, Transparency and Opacity. Camera tracks accept
			// any defined kind except those three.
			bool invalid = !Enum.IsDefined(kind) || Kind == IwAnimationTrackKind.Objects && kind is not IwAnimationChannelKind.Transform and not IwAnimationChannelKind.Transparency and not IwAnimationChannelKind.Opacity || Kind == IwAnimationTrackKind.Camera && kind is IwAnimationChannelKind.Transform or IwAnimationChannelKind.Transparency or IwAnimationChannelKind.Opacity;
			if (invalid) throw new InvalidDataException("This channel is not supported by the track type.");
			// An existing channel of the same kind is reused, which keeps the distinct-kind rule
			// in Validate.
			return Channels.FirstOrDefault(c => c.Kind == kind) ?? new IwAnimationChannel(this, kind);
		}
		/// <summary>
		/// Keyframes and Segments come from the primary channel only, while AllKeyframes merges
		/// every channel in time order.
		/// </summary>
		public IReadOnlyList<IwAnimationKeyframe> Keyframes => PrimaryChannel?.Keyframes ?? [];
		public IReadOnlyList<IwAnimationSegment> Segments => PrimaryChannel?.Segments ?? [];
		public IReadOnlyList<IwAnimationKeyframe> AllKeyframes => Channels.SelectMany(c => c.Keyframes).OrderBy(k => k.Time).ToArray();
		/// <summary>
		/// Start and End span all channels, so an opacity key at 3 on a 0–2 transform track makes
		/// End 3. Setting Start shifts the track and keeps its length: 0–2 set to 5 becomes 5–7.
		/// </summary>
		public double Start { get => AllKeyframes.FirstOrDefault()?.Time ?? 0; set => SetRange(value, value + Duration); }
		/// <summary>
		/// Setting End stretches or shrinks every key between the current Start and the new End.
		/// </summary>
		public double End { get => AllKeyframes.LastOrDefault()?.Time ?? 0; set => SetRange(Start, value); }
		public double Duration => End - Start;
		public bool MirrorPlayback
		{
			get => MirrorSettings?.Enabled ?? false;
			set
			{
				if (Kind != IwAnimationTrackKind.Objects) throw new InvalidOperationException("Only object tracks can mirror their playback.");
				// The small tolerance above 86,400 lets a timeline that lands exactly on the limit
				// pass despite rounding. Only enabling is checked.
				if (value && RepeatedEnd(Start, GetPlaybackEnd(Start, End, MirrorOffset) + StringPlaybackTail) > 86_400.000000001) throw new InvalidDataException("The mirrored return exceeds the 24-hour animation limit.");
				// Disabling a track that has no mirror settings creates nothing.
				if (value || MirrorSettings != null) GetOrCreateMirrorSettings().Enabled = value;
			}
		}
		public double MirrorOffset
		{
			get => MirrorSettings?.Offset ?? 0;
			set => SetMirrorTiming(value, CustomMirrorDuration);
		}
		/// <summary>
		/// A timing child under the mirror settings holds a custom return length; without one, the
		/// return takes as long as the forward motion.
		/// </summary>
		private double? CustomMirrorDuration => MirrorSettings?.GetChildren().OfType<IwAnimationMirrorReturnTiming>().SingleOrDefault()?.Duration;
		public bool HasCustomMirrorDuration => CustomMirrorDuration != null;
		public double MirrorDuration
		{
			get => CustomMirrorDuration ?? Duration;
			set => SetMirrorTiming(MirrorOffset, value);
		}
		public void SetMirrorTiming(double offset, double? duration)
		{
			if (Kind != IwAnimationTrackKind.Objects) throw new InvalidOperationException("Only object tracks can mirror their playback.");
			// A nonnegative hold and a positive, finite return length are required; a null
			// duration removes the custom length.
			if (!double.IsFinite(offset) || offset < 0 || offset > 86_400 || duration is double d && (!double.IsFinite(d) || d <= 0 || d > 86_400)) throw new InvalidDataException("Mirrored timing requires a nonnegative hold and a positive finite return duration.");
			// The limit is checked only while mirroring is on, using the candidate offset and
			// duration.
			if (MirrorPlayback && RepeatedEnd(Start, End + offset + (duration ?? Duration) + StringPlaybackTail) > 86_400.000000001) throw new InvalidDataException("The mirrored return exceeds the 24-hour animation limit.");
			// Default timing on a track without mirror settings leaves the children untouched.
			if (offset == 0 && duration == null && MirrorSettings == null) return;
			var settings = GetOrCreateMirrorSettings();
			settings.Offset = offset;
			var timing = settings.GetChildren().OfType<IwAnimationMirrorReturnTiming>().SingleOrDefault();
			if (duration != null) (timing ?? new IwAnimationMirrorReturnTiming(settings)).Duration = duration.Value;
			else timing?.Dispose();
		}
		/// <summary>
		/// Example: for Start 0, End 2, an offset of 0.5 and no custom length, MirrorStart is 2.5,
		/// MirrorEnd is 4.5, and CycleEnd is 4.5 plus any string tail.
		/// </summary>
		public double MirrorStart => End + MirrorOffset;
		public bool RepeatPlayback => repeatPlayback;
		public int RepeatCount => repeatCount;
		public double RepeatDelay => repeatDelay;
		public double MirrorEnd => MirrorStart + MirrorDuration;
		public double CycleEnd => (MirrorPlayback ? MirrorEnd : End) + StringPlaybackTail;

		/// <summary>
		/// All three values are validated before any is stored.
		/// </summary>
		public void SetRepeat(bool enabled, int count, double delay) { ValidateRepeatSettings(enabled, count, delay); repeatPlayback = enabled; repeatCount = count; repeatDelay = delay; }
		public void ValidateRepeatSettings(bool enabled, int count, double delay)
		{
			if (count is < 0 or > 100_000 || !double.IsFinite(delay) || delay < 0 || delay > 86_400) throw new InvalidDataException("Repeat count must be 0–100000 and the delay must be finite and nonnegative.");
			// Count means the extra cycles after the first, each spaced by the cycle length plus
			// the delay. For CycleEnd 4.5, Start 0, count 2 and delay 1, the result is 4.5 + 2 ×
			// 5.5 = 15.5.
			double possibleCycles = enabled && count > 0 ? CycleEnd + count * (CycleEnd - Start + delay) : CycleEnd;
			// A zero-length track cannot repeat, but settings with repeat off are still accepted.
			if (enabled && (Duration <= 0 || possibleCycles > 86_400.000000001)) throw new InvalidDataException("Repeated motion must have a positive duration and finish within 24 hours.");
		}
		/// <summary>
		/// This uses the stored repeat settings even when a caller is testing a candidate range or
		/// mirror timing.
		/// </summary>
		private double RepeatedEnd(double start, double cycleEnd) => repeatPlayback && repeatCount > 0 ? cycleEnd + repeatCount * (cycleEnd - start + repeatDelay) : cycleEnd;
		/// <summary>
		/// Folds a time after the first cycle back into it. With Start 0, CycleEnd 4.5 and delay 1,
		/// the spacing is 5.5, so time 7 maps to 1.5. Time 10.5 gives a local value of 5, which is
		/// clamped to 4.5 and holds the pose during the delay.
		/// </summary>
		public double MapRepeatTime(double time)
		{
			if (!repeatPlayback || !double.IsFinite(time) || time <= CycleEnd) return time;
			double cycle = CycleEnd - Start, spacing = cycle + repeatDelay;
			// A zero spacing would make the modulo below NaN.
			if (cycle <= 0 || spacing <= 0) return time;
			double end = PlaybackEnd;
			// With a finite count, any time past the last cycle holds the final pose.
			if (time >= end && repeatCount > 0) return CycleEnd;
			time = Math.Min(time, end);
			double local = (time - Start) % spacing;
			// When an unlimited repeat is cut off exactly on a cycle boundary, the track ends on
			// the final pose rather than jumping back to Start.
			if (time >= end && local < 1e-10 && time > Start) return CycleEnd;
			return Start + Math.Min(local, cycle);
		}
		/// <summary>
		/// A repeat count of 0 repeats until the parent sequence's length. When the parent is not a
		/// sequence, playback stops at CycleEnd.
		/// </summary>
		public double PlaybackEnd => repeatPlayback && repeatCount == 0 ? Math.Max(CycleEnd, (Parent as IwAnimationSequence)?.Length ?? CycleEnd) : GetPlaybackEnd(Start, End);
		/// <summary>
		/// The end is built in layers: End, or the mirror end when mirroring, plus the string tail,
		/// then the repeats.
		/// </summary>
		public double GetPlaybackEnd(double start, double end) => RepeatedEnd(start, (MirrorPlayback ? GetPlaybackEnd(start, end, MirrorOffset) : end) + StringPlaybackTail);
		public double MapPlaybackTime(double time, bool includeRepeat = true)
		{
			if (includeRepeat) time = MapRepeatTime(time);
			if (!MirrorPlayback || !double.IsFinite(time) || time <= End) return time;
			// Between End and MirrorStart the track holds End, and after MirrorEnd it rests at
			// Start. In between it runs backwards, scaled by Duration over MirrorDuration. For
			// Start 0, End 2, MirrorStart 2.5 and MirrorDuration 4, time 4.5 maps to 2 − 2 × 2 / 4
			// = 1.
			return time <= MirrorStart ? End : time >= MirrorEnd ? Start : Math.Clamp(End - (time - MirrorStart) * Duration / MirrorDuration, Start, End);
		}
		/// <summary>
		/// The track's ease-in is the ease leaving its first key and its ease-out is the ease
		/// entering its last key. Both read 20 on a track with no keys, and setting them there does
		/// nothing.
		/// </summary>
		public double EaseIn { get => Keyframes.FirstOrDefault()?.EaseOut ?? 20; set { if (Keyframes.Count > 0) Keyframes[0].EaseOut = value; } }
		public double EaseOut { get => Keyframes.LastOrDefault()?.EaseIn ?? 20; set { if (Keyframes.Count > 0) Keyframes[^1].EaseIn = value; } }
		/// <summary>
		/// The display names map to keyframe path values: "NURBS" to "3D spline" and "Straight" to
		/// "Linear". Only the first key is read, so any other value reads as Straight. Setting the
		/// path rewrites every primary key.
		/// </summary>
		public string PositionPath { get => Keyframes.FirstOrDefault()?.PathToNext == "3D spline" ? "NURBS" : "Straight"; set { if (value is not ("Straight" or "NURBS")) throw new ArgumentException("Unknown track path."); foreach (var key in Keyframes) key.PathToNext = value == "NURBS" ? "3D spline" : "Linear"; } }
		public Guid? RelativeTo { get => relativeTrackId == Guid.Empty ? null : relativeTrackId; set => relativeTrackId = value ?? Guid.Empty; }
		public List<Guid> ObjectIds
		{
			get => objectIds.ToList();
			set
			{
				// Duplicates are kept here; Validate rejects them only in the explode and string
				// modes.
				ArgumentNullException.ThrowIfNull(value);
				objectIds = new IwTArray<Guid>();
				foreach (Guid id in value) objectIds.Add(id);
				if (ObjectNameData is { } names)
				{
					// Saved names for removed members are dropped, and the names node is disposed
					// once none remain.
					var retained = names.Read().Where(pair => value.Contains(pair.Key)).ToArray();
					if (retained.Length == 0) names.Dispose(); else names.Write(retained);
				}
			}
		}
		private IwAnimationObjectNames ObjectNameData => GetChildren().OfType<IwAnimationObjectNames>().SingleOrDefault();
		public IReadOnlyDictionary<Guid, string> ObjectNames => ObjectNameData?.Read() ?? new Dictionary<Guid, string>();
		public void SetObjectNames(IReadOnlyDictionary<Guid, string> names)
		{
			ArgumentNullException.ThrowIfNull(names);
			var members = ObjectIds.ToHashSet();
			// Every key must be a current member and no name may be null; an empty dictionary
			// removes the stored names.
			if (names.Any(pair => !members.Contains(pair.Key) || pair.Value is null)) throw new ArgumentException("Object names must refer to current track members.", nameof(names));
			if (names.Count == 0) { ObjectNameData?.Dispose(); return; }
			(ObjectNameData ?? new IwAnimationObjectNames(this)).Write(names);
		}
		private IwAnimationTrackMirrorSettings MirrorSettings => GetChildren().OfType<IwAnimationTrackMirrorSettings>().SingleOrDefault();
		private IwAnimationTrackMirrorSettings GetOrCreateMirrorSettings()
		{
			if (Kind != IwAnimationTrackKind.Objects) throw new InvalidOperationException("Only object tracks can mirror their playback.");
			return MirrorSettings ?? new IwAnimationTrackMirrorSettings(this);
		}
		/// <summary>
		/// The return starts after the hold and lasts either the stored custom length or end −
		/// start. For example, 0, 2 and 0.5 give 4.5.
		/// </summary>
		private double GetPlaybackEnd(double start, double end, double offset) => end + offset + (CustomMirrorDuration ?? end - start);
		/// <summary>
		/// Adds the key to the primary channel only.
		/// </summary>
		public void AddKeyframe(IwAnimationKeyframe key) => PrimaryChannel.AddKeyframe(key);
		/// <summary>
		/// Null keys and keys from other tracks are ignored.
		/// </summary>
		public void RemoveKeyframe(IwAnimationKeyframe key) { if (key?.Track == this) key.Channel.RemoveKeyframe(key); }
		public void SetRange(double start, double end)
		{
			var keys = AllKeyframes;
			// At least two keys are needed, and the range must satisfy 0 ≤ start < end ≤ 86,400.
			if (keys.Count < 2 || !double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start || end > 86_400) throw new InvalidDataException("Invalid track range.");
			// Rejects a new range whose mirror return, string tail or repeats would run past the
			// limit.
			if (GetPlaybackEnd(start, end) > 86_400.000000001) throw new InvalidDataException("The mirrored return exceeds the 24-hour animation limit.");
			double oldStart = keys[0].Time, oldDuration = keys[^1].Time - oldStart;
			if (oldDuration <= 0) throw new InvalidDataException("Invalid track keyframe order.");
			// All new times come from the old positions before any key moves. Keys at 0, 1 and 2
			// mapped to 4–8 become 4, 6 and 8.
			var times = keys.Select(k => start + (k.Time - oldStart) * (end - start) / oldDuration).ToArray();
			for (int i = 0; i < keys.Count; i++) keys[i].Time = times[i];
		}
		public void RebuildSegments() { foreach (var channel in Channels) channel.RebuildSegments(); }
		/// <summary>
		/// Checks the whole track against the sequence length and frame rate; the first rule that
		/// fails throws InvalidDataException.
		/// </summary>
		internal void Validate(double length, int fps)
		{
			if (repeatCount is < 0 or > 100_000 || !double.IsFinite(repeatDelay) || repeatDelay < 0 || repeatDelay > 86_400 || (repeatPlayback && Duration <= 0)) throw new InvalidDataException("Invalid track repeat settings.");
			if ((Kind is not (IwAnimationTrackKind.Objects or IwAnimationTrackKind.Camera)) || Name == null || Name.Length > 500 || ColorIndex < 0 || ColorIndex > 7 || ObjectIds.Any(id => id == Guid.Empty) ||
				(Kind == IwAnimationTrackKind.Camera && (ObjectIds.Count != 0 || RelativeTo != null)))
				throw new InvalidDataException("Invalid animation track settings.");
			var transformSettings = GetChildren().OfType<IwObjectTransformTrackSettings>().ToArray();
			var mirrorSettings = GetChildren().OfType<IwAnimationTrackMirrorSettings>().ToArray();
			// A track may hold at most 32 channels, each of a distinct kind, and only the listed
			// child types, with at most one of each singleton. It needs a primary channel. Object
			// tracks need at least two primary keys and exactly one transform settings node.
			// Camera tracks may have neither transform nor mirror settings.
			if (Channels.Count > 32 || mirrorSettings.Length > 1 || GetChildren().Any(n => n is not (IwAnimationChannel or IwObjectTransformTrackSettings or IwAnimationTrackMirrorSettings or IwAnimationTrackDisabled or IwAnimationObjectNames or IwAnimationRotationCycle)) || GetChildren().OfType<IwAnimationRotationCycle>().Count() > 1 || GetChildren().OfType<IwAnimationObjectNames>().Count() > 1 || GetChildren().OfType<IwAnimationTrackDisabled>().Count() > 1 || Channels.Select(c => c.Kind).Distinct().Count() != Channels.Count ||
				PrimaryChannel == null || (Kind == IwAnimationTrackKind.Objects && (Keyframes.Count < 2 || transformSettings.Length != 1)) || (Kind == IwAnimationTrackKind.Camera && (transformSettings.Length != 0 || mirrorSettings.Length != 0)))
				throw new InvalidDataException("Invalid animation track channels.");
			if (ObjectNames.Any(pair => !ObjectIds.Contains(pair.Key))) throw new InvalidDataException("Saved object names do not match track membership.");
			// Radial explode needs unique members that include the driver, or no driver when there
			// are no members. String movement needs unique members. Mirror Explode needs the
			// driver plus at least one other member, or no driver when there are no members.
			if (transformSettings.Length == 1) { var settings = transformSettings[0]; settings.Validate(); if (TransformMode == IwObjectTransformMode.RadialExplode && (ObjectIds.Distinct().Count() != ObjectIds.Count || (ObjectIds.Count == 0 ? MirrorExplodeDriverId != Guid.Empty : !ObjectIds.Contains(MirrorExplodeDriverId)))) throw new InvalidDataException("An explosion needs unique members and its original driver."); if (TransformMode == IwObjectTransformMode.StringMovement && ObjectIds.Distinct().Count() != ObjectIds.Count) throw new InvalidDataException("String movement members must be unique and kept in pick order."); if (settings.TransformMode == IwObjectTransformMode.MirrorExplode && (ObjectIds.Count == 0 ? settings.MirrorExplodeDriverId != Guid.Empty : ObjectIds.Count < 2 || !ObjectIds.Contains(settings.MirrorExplodeDriverId))) throw new InvalidDataException("Mirror Explode requires its driver and at least one other member."); }
			if (mirrorSettings.Length == 1) mirrorSettings[0].Validate();
			RotationCycle?.Validate();
			// One frame at 30 fps is about 0.033 seconds; the small tolerance absorbs rounding.
			if (MirrorPlayback && MirrorDuration < 1d / fps - 1e-9) throw new InvalidDataException("A mirrored return must last at least one frame.");
			// The full playback, including repeats and the mirrored return, must fit within the
			// sequence length.
			if (PlaybackEnd > length + 1e-9 || PlaybackEnd > 86_400.000000001) throw new InvalidDataException("The animation duration does not include the complete mirrored return.");
			foreach (var channel in Channels)
			{
				// Repeats the kind rules of GetOrCreateChannel for channels that were loaded
				// rather than created.
				if (Kind == IwAnimationTrackKind.Objects && channel.Kind is not IwAnimationChannelKind.Transform and not IwAnimationChannelKind.Transparency and not IwAnimationChannelKind.Opacity || Kind == IwAnimationTrackKind.Camera && channel.Kind is IwAnimationChannelKind.Transform or IwAnimationChannelKind.Transparency or IwAnimationChannelKind.Opacity)
					throw new InvalidDataException("Channel type does not match its animation track.");
				channel.Validate(length, fps);
			}
		}

	}

}
