/*
 * A persisted graph node describes a box, sphere or mesh clipping volume that fades the preview
 * opacity of target objects, with child nodes recording each target's id. Property setters
 * validate input and go through Set, which calls Modified to drop the cached field and, outside
 * database operations, invalidate graphics and mark the context's clipper list.
 * TryGetWorldPlacement combines the local placement with the cutter object's placement and the
 * display's animation delta. CaptureField inverts that placement into a VolumeClipperField,
 * rebuilding a mesh grid only when the source meshes or their revisions change. TryCaptureField
 * turns argument and invalid-operation failures into a stored warning and a null result.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>A non-destructive visual clipper owned by an individual part.</summary>
	[PersistedContract("psiw.vpgatoplevelobjects.volumeclippernode", 1)]
	[Serializable]
	public sealed class VolumeClipperNode : GraphNode
	{
		/// <summary>
		/// Defaults apply to a newly constructed node; InitializeGraphRecursive repeats the setter
		/// checks on these stored values, which can be assigned without going through the setters.
		/// </summary>
		[PersistedField(1)] bool enabled = true;
		[PersistedField(2)] VolumeClipperShape shape = VolumeClipperShape.Box;
		[PersistedField(3)] VolumeClipperOperation operation;
		[PersistedField(4)] bool inverted;
		[PersistedField(5)] double startTransparencyPercent;
		[PersistedField(6)] double endTransparencyPercent = 100;
		[PersistedField(7)] double fadeDistance = 5;
		[PersistedField(8)] IwVector3d boxSize = new(10, 10, 10);
		[PersistedField(9)] double sphereRadius = 5;
		[PersistedField(10)] IwAxis2Placement placement = new(false);
		[PersistedField(11)] Guid cutterObjectId;
		/// <summary>
		/// These runtime caches are not serialized. runtimeField is cleared by Modified, while
		/// runtimeGrid is rebuilt only when gridSources, the pairs of mesh and geometry revision,
		/// differ.
		/// </summary>
		[NonSerialized] VolumeClipperField? runtimeField;
		[NonSerialized] VolumeClipperGrid? runtimeGrid;
		[NonSerialized] (ShaderIBMesh Mesh, ulong Revision)[]? gridSources;
		[NonSerialized] string? runtimeWarning;

		public VolumeClipperNode() : this(null) { }

		public VolumeClipperNode(GraphNode? parent) : base(parent)
		{
			Name = "Volume Clipper";
			IsCollapsedInTree = true;
		}

		/// <summary>
		/// Set throws once the node is disposed and does nothing when the value is unchanged.
		/// </summary>
		public bool Enabled { get => enabled; set => Set(ref enabled, value); }
		public VolumeClipperShape Shape
		{
			get => shape;
			set { CheckEnum(value); Set(ref shape, value); }
		}

		public VolumeClipperOperation Operation
		{
			get => operation;
			set { CheckEnum(value); Set(ref operation, value); }
		}
		public bool Inverted { get => inverted; set => Set(ref inverted, value); }
		public double StartTransparencyPercent
		{
			get => startTransparencyPercent;
			set { CheckRange(value, 0, 100, nameof(StartTransparencyPercent)); Set(ref startTransparencyPercent, value); }
		}
		public double EndTransparencyPercent
		{
			get => endTransparencyPercent;
			set { CheckRange(value, 0, 100, nameof(EndTransparencyPercent)); Set(ref endTransparencyPercent, value); }
		}
		public double FadeDistance
		{
			get => fadeDistance;
			// Zero is allowed and gives a hard edge in OpacityFromSignedDistance, while NaN and
			// infinity are rejected.
			set { CheckRange(value, 0, double.MaxValue, nameof(FadeDistance)); Set(ref fadeDistance, value); }
		}
		public IwVector3d BoxSize
		{
			get => boxSize;
			set { CheckPositiveVector(value, nameof(BoxSize)); Set(ref boxSize, value); }
		}
		public double SphereRadius
		{
			get => sphereRadius;
			// The double.Epsilon lower bound accepts any positive radius and rejects zero.
			set { CheckRange(value, double.Epsilon, double.MaxValue, nameof(SphereRadius)); Set(ref sphereRadius, value); }
		}
		public IwAxis2Placement Placement
		{
			// When the parent command has a display object, that object's local placement is used
			// instead of the persisted field. Writing through it skips Set, so Modified is not
			// raised here; GraphicsPlacementChanged is the internal way to raise it.
			get => (Parent as CreateVolumeClipperCmd)?.DisplayObject is { } display ? display.LocalPlacement : placement;
			set
			{
				ValidatePlacement(value);
				if ((Parent as CreateVolumeClipperCmd)?.DisplayObject is { } display)
					display.LocalPlacement = value;
				else
					Set(ref placement, value);
			}
		}
		public Guid CutterObjectId => cutterObjectId;
		public PlatformContext? Context
		{
			get
			{
				// Walks up the ancestors to the nearest PlatformContext and returns null when the
				// node is detached.
				for (GraphNode? n = Parent; n is not null; n = n.Parent)
					if (n is PlatformContext c) return c;
				return null;
			}
		}
		public AbsGeometricObject? CutterObject => Resolve(cutterObjectId);
		/// <summary>
		/// Returns a snapshot array, so callers can dispose children while iterating over it.
		/// </summary>
		public IReadOnlyList<VolumeClipperTargetReference> Targets => GetChildren<VolumeClipperTargetReference>().ToArray();

		public void SetCutterObject(AbsGeometricObject? cutter)
		{
			if (cutter is not null)
			{
				RequireModelObject(cutter);
				if (Targets.Any(target => target.ObjectId == cutter.UniqueGUID))
					throw new ArgumentException("The cutter cannot also be one of its target objects.", nameof(cutter));
			}
			// Passing null clears the cutter to Guid.Empty.
			Set(ref cutterObjectId, cutter?.UniqueGUID ?? Guid.Empty);
		}
		public void SetTargetObjects(IEnumerable<AbsGeometricObject> objects)
		{
			ArgumentNullException.ThrowIfNull(objects);
			// The input is materialized once so it is enumerated only a single time.
			var values = objects.ToArray();
			foreach (var item in values)
			{
				RequireModelObject(item);
				if (item.UniqueGUID == cutterObjectId)
					throw new ArgumentException("The cutter cannot also be one of its target objects.", nameof(objects));
			}
			// DistinctBy keeps the first object for each GUID, so ToDictionary never sees a
			// duplicate key.
			var byId = values.DistinctBy(member => member.UniqueGUID).ToDictionary(member => member.UniqueGUID);
			var current = Targets;
			// When the set is the same, the method returns without Modified. Example: current
			// {A,B} and input {B,A,A} give byId {A,B}, so nothing changes.
			if (current.Count == byId.Count && current.All(target => byId.ContainsKey(target.ObjectId)))
				return;
			// Targets no longer requested are disposed, and only ids not already present get a new
			// reference, so existing references keep their identity.
			foreach (var target in current.Where(target => !byId.ContainsKey(target.ObjectId)))
				target.Dispose();
			var preserved = current.Select(target => target.ObjectId).ToHashSet();
			foreach (var item in byId.Values)
				if (!preserved.Contains(item.UniqueGUID))
					AddChild(new VolumeClipperTargetReference(item));
			Modified();
		}
		internal AbsGeometricObject? Resolve(Guid id)
		{
			// Returns null for an empty id, a missing context, an unknown id or a disposed object.
			if (id == Guid.Empty) return null;
			var reference = Context?.GetChildByGuid(id);
			return reference is AbsGeometricObject item && !reference.IsDisposed ? item : null;
		}
		/// <summary>Gets the cutter's world transform, optionally sampled with explicit animation deltas.</summary>
		public bool TryGetWorldPlacement(out IwAxis2Placement world, IReadOnlyDictionary<Guid, IwAxis2Placement>? animationDeltas = null)
		{
			// Starts from the local placement. Without a cutter object, a Box or Sphere uses it as
			// is, but a Mesh shape cannot be placed and fails.
			world = Placement;
			if (cutterObjectId == Guid.Empty)
			{
				if (shape == VolumeClipperShape.Mesh) return false;
			}
			else
			{
				var cutter = CutterObject;
				if (cutter is null) return false;
				// With explicit deltas, the cutter's NodePlacement is combined with its delta from
				// the map, or with new(false) when there is none; otherwise EffectiveNodePlacement
				// is used.
				world = world.TransformAxis2PlacementWithScale(animationDeltas is null
					? cutter.EffectiveNodePlacement
					: cutter.NodePlacement.TransformAxis2PlacementWithScale(animationDeltas.TryGetValue(cutterObjectId, out var delta) ? delta : new(false)));
			}
			// The display object's animation delta is applied last, taken from the map when one is
			// given.
			if ((Parent as CreateVolumeClipperCmd)?.DisplayObject is { } display)
				world = world.TransformAxis2PlacementWithScale(animationDeltas is null ? display.AnimationPreviewDelta : animationDeltas.GetValueOrDefault(display.UniqueGUID, new(false)));
			ValidatePlacement(world); return true;
		}

		/// <summary>Returns the composited preview opacity (0 = hidden, 1 = opaque) for the supplied signed distance.
		/// A negative distance lies inside the cutter volume.</summary>
		public double OpacityFromSignedDistance(double signedDistance)
		{
			if (double.IsNaN(signedDistance))
				throw new ArgumentOutOfRangeException(nameof(signedDistance));
			if (!enabled)
				return 1;
			// keep is true when KeepInside and inverted differ.
			bool keep = operation == VolumeClipperOperation.KeepInside ^ inverted;
			double amount;
			// With no fade, a point on the surface counts as inside: amount is 1 when distance <=
			// 0 and 0 otherwise.
			if (fadeDistance == 0)
				amount = signedDistance <= 0 ? 1 : 0;
			else
			{
				// This smoothstep is centred on the surface. With fadeDistance 5, distance -2.5
				// gives t 1 and amount 1, distance 0 gives 0.5, and distance 2.5 gives 0.
				double t = Math.Clamp(0.5 - signedDistance / fadeDistance, 0, 1);
				amount = t * t * (3 - 2 * t);
			}
			if (keep)
				amount = 1 - amount;
			// Example: start 0, end 100, keep false and distance -10 give amount 1, transparency
			// 100 and opacity 0, so the point is hidden inside the volume.
			double transparency = startTransparencyPercent + (endTransparencyPercent - startTransparencyPercent) * amount;
			return 1 - transparency / 100;
		}

		public override void InitializeGraphRecursive()
		{
			base.InitializeGraphRecursive();
			CheckEnum(shape); CheckEnum(operation);
			CheckRange(startTransparencyPercent, 0, 100, nameof(StartTransparencyPercent));
			CheckRange(endTransparencyPercent, 0, 100, nameof(EndTransparencyPercent));
			CheckRange(fadeDistance, 0, double.MaxValue, nameof(FadeDistance));
			CheckRange(sphereRadius, double.Epsilon, double.MaxValue, nameof(SphereRadius));
			CheckPositiveVector(boxSize, nameof(BoxSize));
			ValidatePlacement(Placement);
			var target = Targets.Select(target => target.ObjectId).ToArray();
			// Rejects empty target ids, a target equal to the cutter, and duplicate targets.
			if (target.Any(id => id == Guid.Empty || id == cutterObjectId) || target.Distinct().Count() != target.Length)
				throw new InvalidDataException("Invalid volume clipper target references.");
		}
		void RequireModelObject(AbsGeometricObject? item)
		{
			// The object must be registered under its own GUID in this node's context, and clipper
			// graphic objects are excluded.
			if (item is null || item is VolumeClipperGraphicObject || item.IsDisposed || Context is null
				|| item.UniqueGUID == Guid.Empty || Context.GetChildByGuid(item.UniqueGUID) != item)
				throw new ArgumentException("Choose an object in the same model as the volume clipper.");
		}
		void Set<T>(ref T field, T value)
		{
			if (IsDisposed) throw new ObjectDisposedException(nameof(VolumeClipperNode));
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value; Modified();
		}
		internal void GraphicsPlacementChanged() => Modified();
		void Modified()
		{
			// The cached field is cleared even during a database operation; only the notifications
			// are skipped.
			runtimeField = null;
			if (GlobalCore.InsideDBOperation) return;
			Invalidate(ValidationTypes.AllGraphics);
			NotifyContainerChange();
			Context?.VolumeClippers.MarkModified();
		}
		static void CheckEnum<T>(T value) where T : struct, Enum
		{ if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value)); }
		static void CheckRange(double value, double min, double max, string name)
		{ if (!double.IsFinite(value) || value < min || value > max) throw new ArgumentOutOfRangeException(name); }
		static void CheckPositiveVector(IwVector3d value, string name)
		{ CheckRange(value.x, double.Epsilon, double.MaxValue, name); CheckRange(value.y, double.Epsilon, double.MaxValue, name); CheckRange(value.z, double.Epsilon, double.MaxValue, name); }
		static bool Finite(IwVector3d value) => double.IsFinite(value.x) && double.IsFinite(value.y) && double.IsFinite(value.z);
		static void ValidatePlacement(IwAxis2Placement value)
		{
			if (!Finite(value.Origin) || !Finite(value.XAxis) || !Finite(value.YAxis) || !Finite(value.ZAxis)
				|| !Finite(value.Scale) || value.Scale.x == 0 || value.Scale.y == 0 || value.Scale.z == 0)
				throw new ArgumentException("The cutter transform must be finite and invertible.");
			// The product of XAxis and YAxis is dotted with ZAxis, and a result near zero (below
			// 1e-12) rejects the placement.
			var normal = value.XAxis * value.YAxis;
			double determinantAxis = normal.x * value.ZAxis.x + normal.y * value.ZAxis.y + normal.z * value.ZAxis.z;
			if (!double.IsFinite(determinantAxis) || Math.Abs(determinantAxis) < 1e-12)
				throw new ArgumentException("The cutter transform must have independent axes.");
		}
		public string? RuntimeWarning => runtimeWarning;
		public VolumeClipperField? CaptureField()
		{
			// No field is produced when the command is hidden, its owning part is missing or
			// hidden, or the command is not among the part's ordered commands above the rollback.
			if (Parent is CreateVolumeClipperCmd command && (!command.IsNodeVisible
				|| command.OwningPart?.IsNodeVisible != true
				|| !command.OwningPart.GetOrderedCommandsAboveRollback().Contains(command)))
				return null;
			// A clipper whose start and end transparency are both zero has no visible effect and
			// is skipped.
			if (!Enabled || IsDisposed || (StartTransparencyPercent == 0 && EndTransparencyPercent == 0)
				|| !TryGetWorldPlacement(out var world)) return null;
			// The inverse of the world placement matrix becomes WorldToLocal; a singular matrix
			// throws InvalidOperationException.
			var matrix = world.GetIwMatrixWithScale().ToArray();
			if (!Matrix4x4.Invert(new(
				(float)matrix[0], (float)matrix[1], (float)matrix[2], (float)matrix[3],
				(float)matrix[4], (float)matrix[5], (float)matrix[6], (float)matrix[7],
				(float)matrix[8], (float)matrix[9], (float)matrix[10], (float)matrix[11],
				(float)matrix[12], (float)matrix[13], (float)matrix[14], (float)matrix[15]), out var localToWorld))
				throw new InvalidOperationException("The cutter transform is singular.");
			if (Shape == VolumeClipperShape.Mesh)
			{
				var cutter = CutterObject;
				// Builds the cutter's graphic cache on demand so its meshes can be read.
				if (cutter?.GraphicCache is null)
					cutter?.UpdateGraphicCache();
				var meshes = new List<ShaderIBMesh>();
				if (cutter?.GraphicCache is not null)
					foreach (var cache in cutter.GraphicCache.MeshCaches)
					{
						// Composite caches add every shaded sub-mesh that has a mesh.
						if (cache is CompositeShadedGraphicsCacheMesh composite)
						{ foreach (var mesh in composite.ShadedCaches) if (mesh.Mesh is not null) meshes.Add(mesh.Mesh); continue; }
						if (cache is ShadedGraphicsCacheMesh shaded && shaded.Mesh is not null)
							meshes.Add(shaded.Mesh);
					}
				// Distinct drops a mesh reached twice, and the revision number detects geometry
				// changes without comparing vertices.
				var sources = meshes.Distinct().Select(m => (m, m.ClipperGeometryRevision)).ToArray();
				if (gridSources is null || !gridSources.SequenceEqual(sources))
				{
					var vertices = new List<Vector3>(); var indices = new List<int>();
					foreach (var mesh in sources.Select(s => s.Item1))
					{
						if (mesh.VBMesh is null) continue;
						// baseIndex shifts each mesh's indices into the combined vertex list, and
						// checked throws on overflow.
						int baseIndex = vertices.Count;
						foreach (var v in mesh.VBMesh.Vertices)
							vertices.Add(new(v.x, v.y, v.z));
						foreach (int i in mesh.Indices) indices.Add(checked(baseIndex + i));
					}
					gridSources = sources; runtimeField = null; runtimeGrid = null;
					try { runtimeGrid = VolumeClipperGrid.Create(vertices.ToArray(), indices.ToArray()); }
					catch (ArgumentException ex) { runtimeWarning = ex.Message; throw; }
				}
				if (runtimeGrid is null) throw new ArgumentException(runtimeWarning ?? "Choose a closed mesh cutter.");
			}
			// The cached field is reused while the transform is unchanged; any Modified call
			// clears it.
			if (runtimeField is not null && runtimeField.WorldToLocal == localToWorld) return runtimeField;
			runtimeWarning = null;
			return runtimeField = new VolumeClipperField
			{
				WorldToLocal = localToWorld, Shape = (int)Shape,
				Size = Shape == VolumeClipperShape.Sphere ? new((float)SphereRadius) : new((float)BoxSize.x, (float)BoxSize.y, (float)BoxSize.z),
				StartTransparency = (float)(StartTransparencyPercent / 100),
				EndTransparency = (float)(EndTransparencyPercent / 100),
				FadeDistance = (float)FadeDistance, Invert = Operation == VolumeClipperOperation.KeepInside ^ Inverted,
				Grid = Shape == VolumeClipperShape.Mesh ? runtimeGrid : null
			};
		}
		internal VolumeClipperField? TryCaptureField()
		{
			try { return CaptureField(); }
			catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
			{
				// A message is traced only when it differs from the previous warning, so repeated
				// identical failures are logged once.
				if (runtimeWarning != ex.Message)
					Trace.TraceWarning($"Volume clipper '{Name}': {ex.Message}");
				runtimeWarning = ex.Message;
				return null;
			}
		}
	}

	/// <summary>
	/// A child node holding one target's GUID, resolved through the parent clipper so disposed or
	/// foreign objects yield null.
	/// </summary>
	[PersistedContract("psiw.vpgatoplevelobjects.volumeclippertargetreference", 1)]
	[Serializable]
	public sealed class VolumeClipperTargetReference : GraphNode
	{
		[PersistedField(1)] Guid objectId;
		public Guid ObjectId => objectId;
		public AbsGeometricObject? Object => (Parent as VolumeClipperNode)?.Resolve(objectId);
		public VolumeClipperTargetReference() : this(parent: null) { }
		public VolumeClipperTargetReference(GraphNode? parent) : base(parent)
		{ Name = "Clipper target"; IsNodeSelectable = false; IsNodeNameEditable = false; }
		/// <summary>
		/// Used by SetTargetObjects; it copies the object's GUID and uses its name as the node
		/// name.
		/// </summary>
		internal VolumeClipperTargetReference(AbsGeometricObject item) : this() { objectId = item.UniqueGUID; Name = item.Name; }
	}
}
