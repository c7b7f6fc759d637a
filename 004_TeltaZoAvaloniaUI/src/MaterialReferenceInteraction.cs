/*
 * Handles material-browser actions in the viewport. Hovering a material marks as hovered the
 * visible objects that really use it, and showing or isolating materials changes the visibility of
 * the objects they reach. Each material-bearing object becomes a MaterialObjectUsage, which pairs
 * the object holding the material slots with the topology object reached through reference chains
 * and records which slot indexes hold the material. UsesMaterial checks face, edge or vertex
 * material IDs against those slots. Visibility is set on the owning top-level command when there
 * is one; then faces are re-shown, objects invalidated and views refreshed.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.AvaloniaUI;

internal static class MaterialReferenceInteraction {
	/// <summary>
	/// Repaints only when the hovered set reports a change, so hovering the same material again
	/// causes no redraw.
	/// </summary>
	internal static void SetHover(IwMaterial material) {
		if (Global.SetMaterialBrowserHoveredObjects(GetHoverTargets(material)))
			Global.RepaintAllViews();
	}

	/// <summary>
	/// Lazily yields each visible, non-disposed object whose material slots include the material
	/// and whose geometry carries a matching ID. The slots come from the object itself or, if it
	/// has none, from objects along its reference chain. A null or disposed material, or no open
	/// context, yields nothing.
	/// </summary>
	private static IEnumerable<AbsGeometricObject> GetHoverTargets(IwMaterial material) {
		GraphicObjContainer container = Global.OpenContext?.GraphicObjContainer;
		if (material == null || material.IsDisposed || container == null) {
			yield break;
		}

		using IwTArray<AbsGeometricObject> objects = container.GetVisibleGeomObjectsInTree(false);
		foreach (AbsGeometricObject displayObject in objects) {
			if (displayObject.IsDisposed) {
				continue;
			}

			AbsGeometricObject instanceOwner = displayObject;
			// Stops the walk when an owner repeats; a chain that still ends on a reference after
			// that is skipped below.
			var visitedOwners = new HashSet<AbsGeometricObject>();
			IwTArray<IwMaterialInstance> instances = instanceOwner.MaterialInstances?.GetChildren<IwMaterialInstance>();
			while (instanceOwner is VPGAReferenceObject reference && visitedOwners.Add(instanceOwner)) {
				instanceOwner = reference.ObjectBeingReferenced;
				if (instanceOwner == null || instanceOwner.IsDisposed)
					break;
				// Slots on the referencing object take priority; a referenced object's slots are
				// used only while none have been found.
				if (instances == null || instances.Size == 0)
					instances = instanceOwner.MaterialInstances?.GetChildren<IwMaterialInstance>();
			}
			if (instanceOwner == null || instanceOwner.IsDisposed || instanceOwner is VPGAReferenceObject ||
				instances == null || instances.Size == 0) {
				continue;
			}

			// Ordinals are indexes into the slot list, so an object whose slots 0 and 2 both point
			// at the material records {0, 2}.
			var usage = new MaterialObjectUsage(displayObject, instanceOwner, instances.Size);
			for (int k = 0; k < instances.Size; k++)
				if (instances[k]?.BaseMaterial == material)
					usage.MaterialOrdinals.Add(k);
			if (usage.MaterialOrdinals.Count > 0 && UsesMaterial(usage))
				yield return displayObject;
		}
	}

	internal static bool ClearHover() => ClearHover(true);

	internal static int SetVisibility(IwMaterial material, bool visible)
		=> SetVisibility(new[] { material }, visible);

	/// <summary>
	/// Makes every object reached by any material visible; returns 0 when no material container is
	/// open.
	/// </summary>
	internal static int SetAllVisible() {
		IwTArray<IwMaterial> materials = Global.OpenContext?.MaterialContainer?.GetAllMaterials();
		return materials == null ? 0 : SetVisibility(materials, true);
	}

	/// <summary>
	/// Returns the number of distinct visibility owners changed, so several objects under one
	/// command count once. Hover is cleared without a repaint of its own, because this method
	/// repaints when any owner changed.
	/// </summary>
	internal static int SetVisibility(IEnumerable<IwMaterial> materials, bool visible) {
		ClearHover(false);
		HashSet<GraphNode> changedOwners = new();
		HashSet<AbsGeometricObject> invalidatedDisplayObjects = new();
		HashSet<AbsGeometricObject> faceVisibilityUpdated = new();
		foreach (MaterialObjectUsage usage in GetMaterialUsages(materials)) {
			// Visibility lives on the parent top-level command when there is one, otherwise on the
			// object itself.
			GraphNode owner = ResolveVisibilityOwner(usage.DisplayObject);
			if (owner == null || owner.IsDisposed)
				continue;

			owner.IsNodeVisible = visible;
			changedOwners.Add(owner);
			invalidatedDisplayObjects.Add(usage.DisplayObject);

			// Showing also resets every face of the topology to visible, once per topology even
			// when several usages share it; hiding leaves face flags alone.
			if (visible && faceVisibilityUpdated.Add(usage.TopologyObject))
				SetFaceVisibility(usage.TopologyObject, FindAllFaces(usage.TopologyObject), true);
		}
		// Invalidation runs after all visibility and face changes, and the sets ensure each object
		// is invalidated once.
		foreach (AbsGeometricObject topologyObject in faceVisibilityUpdated) {
			if (topologyObject != null && !topologyObject.IsDisposed)
				topologyObject.Invalidate(ValidationTypes.None);
		}
		foreach (AbsGeometricObject displayObject in invalidatedDisplayObjects)
			if (displayObject != null && !displayObject.IsDisposed)
				displayObject.Invalidate(ValidationTypes.None);
		if (changedOwners.Count > 0) {
			SolidsSharp.Core.GlobalCore.UICallback.RefreshObjectViewer();
			Global.RepaintAllViews();
			CommandManager.InvalidateRequerySuggested();
		}
		return changedOwners.Count;
	}

	/// <summary>
	/// Shows objects reached by the selected materials and hides those reached only by other
	/// materials. Returns the number of owners assigned, or 0 if no valid material was selected.
	/// </summary>
	internal static int Isolate(IEnumerable<IwMaterial> selectedMaterials) {
		ClearHover(false);
		HashSet<IwMaterial> materialsToShow = GetValidMaterials(selectedMaterials);
		if (materialsToShow.Count == 0)
			return 0;

		// Seeded with the selected materials and then filled with every valid material in the
		// container, so the pass below decides visibility for every object any material reaches.
		HashSet<IwMaterial> materialsToHide = new(materialsToShow);
		IwTArray<IwMaterial> allMaterials = Global.OpenContext?.MaterialContainer?.GetAllMaterials();
		if (allMaterials != null) {
			foreach (IwMaterial material in allMaterials) {
				if (material != null && !material.IsDisposed)
					materialsToHide.Add(material);
			}
		}

		HashSet<AbsGeometricObject> usedDisplayObjects = new();
		foreach (MaterialObjectUsage usage in GetMaterialUsages(materialsToShow))
			usedDisplayObjects.Add(usage.DisplayObject);

		// Preserve the existing semantics for shared objects: if a kept material
		// reaches an object, the object stays visible even if a hidden material
		// can also reach it.
		Dictionary<GraphNode, bool> ownerVisibility = new();
		HashSet<AbsGeometricObject> invalidatedDisplayObjects = new();
		// GetMaterialUsages returns a list, so both passes below walk the same usages.
		var usages = GetMaterialUsages(materialsToHide);
		foreach (MaterialObjectUsage usage in usages) {
			GraphNode owner = ResolveVisibilityOwner(usage.DisplayObject);
			if (owner == null || owner.IsDisposed)
				continue;

			bool visible = usedDisplayObjects.Contains(usage.DisplayObject);
			// Example: if owner C holds object A (kept) and object B (reached only by hidden
			// materials), C ends visible whichever usage comes first, because true overwrites
			// false but not the reverse.
			if (!ownerVisibility.TryGetValue(owner, out bool existingVisibility) || (visible && !existingVisibility))
				ownerVisibility[owner] = visible;
			invalidatedDisplayObjects.Add(usage.DisplayObject);
		}
		foreach (var item in ownerVisibility)
			item.Key.IsNodeVisible = item.Value;

		HashSet<AbsGeometricObject> faceVisibilityUpdated = new();
		// Faces are reset only for topologies whose owner ended visible.
		foreach (MaterialObjectUsage usage in usages) {
			GraphNode owner = ResolveVisibilityOwner(usage.DisplayObject);
			if (owner == null || !ownerVisibility.TryGetValue(owner, out bool visible) ||
				!visible || !faceVisibilityUpdated.Add(usage.TopologyObject))
				continue;

			SetFaceVisibility(usage.TopologyObject, FindAllFaces(usage.TopologyObject), true);
			usage.TopologyObject.Invalidate(ValidationTypes.None);
		}
		foreach (AbsGeometricObject displayObject in invalidatedDisplayObjects) {
			if (displayObject != null && !displayObject.IsDisposed)
				displayObject.Invalidate(ValidationTypes.None);
		}

		if (ownerVisibility.Count > 0) {
			SolidsSharp.Core.GlobalCore.UICallback.RefreshObjectViewer();
			Global.RepaintAllViews();
			CommandManager.InvalidateRequerySuggested();
		}
		return ownerVisibility.Count;
	}

	private static bool ClearHover(bool repaint) {
		bool changed = Global.SetMaterialBrowserHoveredObjects(Array.Empty<AbsGeometricObject>());
		if (changed && repaint)
			Global.RepaintAllViews();
		return changed;
	}

	/// <summary>
	/// Drops null, disposed and duplicate entries; a null sequence gives an empty set.
	/// </summary>
	private static HashSet<IwMaterial> GetValidMaterials(IEnumerable<IwMaterial> materials) {
		HashSet<IwMaterial> result = new();
		if (materials == null)
			return result;
		foreach (IwMaterial material in materials) {
			if (material != null && !material.IsDisposed)
				result.Add(material);
		}
		return result;
	}

	/// <summary>
	/// Builds one usage per object holding a slot that points at any of the materials, found
	/// through each material's graph outputs. Several materials on one object merge their ordinals
	/// into one usage. Here DisplayObject is the slot owner itself, not a referencing object.
	/// </summary>
	private static List<MaterialObjectUsage> GetMaterialUsages(IEnumerable<IwMaterial> materials) {
		Dictionary<AbsGeometricObject, MaterialObjectUsage> result = new();
		foreach (IwMaterial material in GetValidMaterials(materials)) {
			foreach (GraphNode output in material.GetOutputs()) {
				if (output is not IwMaterialInstance materialInstance
					|| materialInstance.Parent is not IwMaterialInstanceContainer container
					|| container.Parent is not AbsGeometricObject instanceOwner || instanceOwner.IsDisposed) {
					continue;
				}

				IwTArray<IwMaterialInstance> instances = container.GetChildren<IwMaterialInstance>();
				int materialOrdinal = FindMaterialOrdinal(instances, materialInstance);
				if (materialOrdinal < 0)
					continue;
				// MaterialCount is fixed from the slot list seen when the usage is first made. If
				// the topology can't be resolved nothing is cached, so a later output for the same
				// owner tries again.
				if (!result.TryGetValue(instanceOwner, out MaterialObjectUsage usage)) {
					AbsGeometricObject topologyObject = ResolveTopologyObject(instanceOwner);
					if (topologyObject == null || topologyObject.IsDisposed)
						continue;
					usage = new MaterialObjectUsage(instanceOwner, topologyObject, instances.Size);
					result.Add(instanceOwner, usage);
				}
				usage.MaterialOrdinals.Add(materialOrdinal);
			}
		}
		return new List<MaterialObjectUsage>(result.Values);
	}

	/// <summary>
	/// Matches by reference identity and returns -1 when the instance is absent.
	/// </summary>
	private static int FindMaterialOrdinal(IwTArray<IwMaterialInstance> instances, IwMaterialInstance materialInstance) {
		for (int i = 0; i < instances.Size; i++) {
			if (ReferenceEquals(instances[i], materialInstance))
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Follows references until it reaches a non-reference, a null target or a repeat. It may
	/// therefore return a reference object when the chain cycles or ends at a null target.
	/// </summary>
	private static AbsGeometricObject ResolveTopologyObject(AbsGeometricObject displayObject) {
		AbsGeometricObject current = displayObject;
		HashSet<AbsGeometricObject> visited = new();
		while (current is VPGAReferenceObject reference && reference.ObjectBeingReferenced != null && visited.Add(current))
			current = reference.ObjectBeingReferenced;
		return current;
	}

	private static GraphNode ResolveVisibilityOwner(AbsGeometricObject displayObject) {
		if (displayObject?.Parent is AbstractTopLevelCommand command)
			return command;
		return displayObject;
	}

	/// <summary>
	/// Checks faces, then edges, then vertices of a Brep or SubD control mesh. For a plain mesh it
	/// checks each face's ID, and a face past the end of FaceMaterialIDs, or any face when the
	/// array is missing, counts as ID 0. Example: 5 faces with 3 IDs make faces 3 and 4 match slot
	/// 0. Other object kinds never match.
	/// </summary>
	private static bool UsesMaterial(MaterialObjectUsage usage) {
		if (usage.TopologyObject is VPGABrepObject brepObject && brepObject.Brep != null) {
			return brepObject.Brep.GetFaces().Any(face => MaterialMatches(usage, face.MaterialID))
				|| brepObject.Brep.GetEdges().Any(edge => MaterialMatches(usage, edge.MaterialID))
				|| brepObject.Brep.GetVertices().Any(vertex => MaterialMatches(usage, vertex.MaterialID));
		}
		if (usage.TopologyObject is VPGASubDObject subDObject && subDObject.SubDExec?.ControlMesh is IwPolyBrep polyBrep) {
			return polyBrep.GetPolyFaces().Any(face => MaterialMatches(usage, face.MaterialID))
				|| polyBrep.GetPolyEdges().Any(edge => MaterialMatches(usage, edge.MaterialID))
				|| polyBrep.GetPolyVertices().Any(vertex => MaterialMatches(usage, vertex.MaterialID));
		}
		if (usage.TopologyObject is VPGAMeshObject meshObject && meshObject.Mesh is IwMesh mesh) {
			IwTArray<int> faceMaterialIDs = mesh.FaceMaterialIDs;
			for (int i = 0; i < mesh.NumberOfFaces; i++) {
				int materialId = faceMaterialIDs != null && i < faceMaterialIDs.Size ? faceMaterialIDs[i] : 0;
				if (MaterialMatches(usage, materialId))
					return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Brep and SubD faces are returned as stored, skipping nulls; mesh faces become new IwMeshFace
	/// wrappers, one per index. Other object kinds give an empty list.
	/// </summary>
	private static List<IIdentifiable> FindAllFaces(AbsGeometricObject topologyObject) {
		List<IIdentifiable> result = new();
		if (topologyObject is VPGABrepObject brepObject && brepObject.Brep != null) {
			foreach (IwFace face in brepObject.Brep.GetFaces()) {
				if (face != null)
					result.Add(face);
			}
		} else if (topologyObject is VPGAMeshObject meshObject && meshObject.Mesh != null) {
			for (int i = 0; i < meshObject.Mesh.NumberOfFaces; i++)
				result.Add(new IwMeshFace(meshObject.Mesh, i));
		} else if (topologyObject is VPGASubDObject subDObject && subDObject.SubDExec?.ControlMesh != null) {
			foreach (IwPolyFace face in subDObject.SubDExec.ControlMesh.GetPolyFaces()) {
				if (face != null)
					result.Add(face);
			}
		}
		return result;
	}

	/// <summary>
	/// Merges faces into the per-topology map keyed by UniqueId, so a face added twice is stored
	/// once and the later instance wins.
	/// </summary>
	private static void AddFaces(Dictionary<AbsGeometricObject, Dictionary<int, IIdentifiable>> facesByTopology,
		AbsGeometricObject topologyObject, IEnumerable<IIdentifiable> faces) {
		if (!facesByTopology.TryGetValue(topologyObject, out Dictionary<int, IIdentifiable> target)) {
			target = new();
			facesByTopology.Add(topologyObject, target);
		}
		foreach (IIdentifiable face in faces) {
			if (face != null)
				target[face.UniqueId] = face;
		}
	}

	/// <summary>
	/// An in-range ID that is not a recorded ordinal never matches; only out-of-range IDs wrap
	/// modulo the slot count. Example: with 3 slots, ID 4 wraps to 1, and ID -1 gives -1 % 3 = -1,
	/// then 2. With no slots nothing wraps.
	/// </summary>
	private static bool MaterialMatches(MaterialObjectUsage usage, int materialId) {
		if (usage.MaterialOrdinals.Contains(materialId))
			return true;
		if (usage.MaterialCount <= 0 || (materialId >= 0 && materialId < usage.MaterialCount))
			return false;
		int wrappedOrdinal = materialId % usage.MaterialCount;
		if (wrappedOrdinal < 0)
			wrappedOrdinal += usage.MaterialCount;
		return usage.MaterialOrdinals.Contains(wrappedOrdinal);
	}

	/// <summary>
	/// Mesh faces keep visibility as NotVisibleBitFlag in FaceBitFlags, so showing clears that bit
	/// and hiding sets it; indexes outside the flag array are skipped.
	/// </summary>
	private static void SetFaceVisibility(AbsGeometricObject topologyObject, IEnumerable<IIdentifiable> faces, bool visible) {
		IwMesh mesh = (topologyObject as VPGAMeshObject)?.Mesh;
		foreach (IIdentifiable face in faces) {
			if (face is IwFace brepFace)
				brepFace.IsVisible = visible;
			else if (face is IwPolyFace polyFace)
				polyFace.IsVisible = visible;
			else if (face is IwMeshFace meshFace && mesh != null && meshFace.Index >= 0 && meshFace.Index < mesh.FaceBitFlags.Size) {
				var bits = mesh.FaceBitFlags[meshFace.Index];
				mesh.FaceBitFlags[meshFace.Index] = visible
					? IwAObject.ClearFlagStatic(bits, ListNodeBitFlags.NotVisibleBitFlag)
					: IwAObject.SetFlagStatic(bits, ListNodeBitFlags.NotVisibleBitFlag);
			}
		}
		// The mesh's BVHTree is dropped whenever the object is a mesh, whether or not any flag
		// changed.
		if (mesh != null)
			mesh.BVHTree = null;
	}

	/// <summary>
	/// Links an object's material slots to the topology that carries the material IDs.
	/// MaterialOrdinals holds slot indexes for the tracked materials, and MaterialCount is the slot
	/// count used when wrapping IDs.
	/// </summary>
	private sealed class MaterialObjectUsage {
		internal MaterialObjectUsage(AbsGeometricObject displayObject, AbsGeometricObject topologyObject, int materialCount) {
			DisplayObject = displayObject;
			TopologyObject = topologyObject;
			MaterialCount = materialCount;
		}

		internal AbsGeometricObject DisplayObject { get; }
		internal AbsGeometricObject TopologyObject { get; }
		internal HashSet<int> MaterialOrdinals { get; } = new();
		internal int MaterialCount { get; }
	}
}
