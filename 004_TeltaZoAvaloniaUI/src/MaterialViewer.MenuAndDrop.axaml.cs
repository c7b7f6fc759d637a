/*
 * Handles the material thumbnail context menu (hide, show, isolate, invert selection, UV mapping,
 * and assigning to faces, edges or vertices) and the dropping of dragged materials onto the
 * viewport. A drag identifier is either a bare GUID for a scene material, or the library prefix
 * plus a GUID plus an optional "|variant". TryAssignDroppedMaterial resolves that identifier to a
 * live material in the open document and finds a validated viewport target. It then hands an
 * assign callback to ApplyMaterialDrop, which checks the variant against the source material,
 * copies library materials into the document with the variant applied, and removes an unused copy
 * afterwards. Any successful assignment ends with CompleteMaterialDrop; a library drop also
 * reselects the new copy in the viewer.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Teltazo.Imaging;
using Avalonia.Interactivity;
using Teltazo.CommandModes;
using SkiaSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System.Runtime.InteropServices;

namespace Teltazo.AvaloniaUI
{
    public partial class MaterialViewer : ToolWindow
    {
        /// <summary>
        /// Null materials, disposed materials, materials without a definition and duplicates are
        /// dropped first. If nothing is left, no dialog opens. The dialog is owned by the main
        /// window only when that window is an Avalonia Window; it is shown without an owner
        /// otherwise.
        /// </summary>
        private static void OpenMaterialQuickSettings(IEnumerable<IwMaterial> materials)
        {
            // A null sequence becomes an empty list through the ?? [] fallback, so the count check
            // below also covers null input.
            var selectedMaterials = materials?
                .Where(material => material?.MaterialDef != null && !material.IsDisposed)
                .Distinct()
                .ToList() ?? [];
            if (selectedMaterials.Count == 0) return;
            var owner = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window;
            var quickSettings = new MaterialQuickSettingsWindow(selectedMaterials);
            if (owner != null) quickSettings.Owner = owner;
            quickSettings.ShowDialog();
        }

        /// <summary>
        /// The menu item's Tag carries the clicked material; GetSelectedMaterialsForAction turns it
        /// into the set of materials to act on.
        /// </summary>
        private void MaterialThumbnail_HideReferencesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MaterialReferenceInteraction.SetVisibility(
                GetSelectedMaterialsForAction((sender as MenuItem)?.Tag as IwMaterial), false);
        }

        private void UvMap_Click(object sender, RoutedEventArgs e)
        {
            // The texture mapping command is built on the active part, so without one the click
            // does nothing.
            if (Context?.ActivePart == null) return;
            var selectedMaterialsForAction = GetSelectedMaterialsForAction((sender as MenuItem)?.Tag as IwMaterial);
            // Collects every live material instance of the chosen materials whose container is an
            // IwMaterialInstanceContainer owned by a live AbsGeometricObject; Distinct removes
            // instances reached through more than one material.
            var materialInstances = selectedMaterialsForAction
                .Where(material => material != null && !material.IsDisposed)
                .SelectMany(material => material.GetOutputs().OfType<IwMaterialInstance>())
                .Where(instance =>
                {
                    if (instance.IsDisposed) return false;
                    var container = instance.Parent;
                    if (container is not IwMaterialInstanceContainer) return false;
                    var geometryObject = container.Parent;
                    return geometryObject is AbsGeometricObject && !geometryObject.IsDisposed;
                })
                .Distinct()
                .ToArray();
            // When no instance qualifies, the user sees a message and no command mode is pushed.
            if (materialInstances.Length == 0)
            {
                MessageBox.Show("The selected materials are not assigned to any objects.",
                    "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520d);
                return;
            }
            MaterialReferenceInteraction.ClearHover();
            // Instances on visible objects come first. The first instance seeds the command, so it
            // prefers visible geometry. (An instance keeps no list of the parts it covers, so
            // visibility is judged by the object that owns its container.)
            var visibleOwners = Context.GraphicObjContainer.GetVisibleGeomObjectsInTree().ToHashSet();
            // OrderByDescending on a bool puts true first, and LINQ ordering is stable, so [hidden
            // A, visible B, visible C] becomes [B, C, A] and B seeds the command.
            materialInstances = materialInstances
                .OrderByDescending(instance => visibleOwners.Contains(instance.Parent?.Parent as AbsGeometricObject))
                .ToArray();
            // Length is at least one here because of the early return above; the remaining
            // instances join as extra inputs.
            var edit = new TextureMappingCmd(Context.ActivePart, materialInstances[0]);
            foreach (var additionalInstance in materialInstances.Skip(1)) edit.AddInput(additionalInstance);
            Global.CommandModeController.PushCommandMode(new TextureMappingCmdMode(edit));
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }

        private void MaterialThumbnail_ShowReferencesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MaterialReferenceInteraction.SetVisibility(
                GetSelectedMaterialsForAction((sender as MenuItem)?.Tag as IwMaterial), true);
        }
        private void MaterialThumbnail_ShowAllReferencesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MaterialReferenceInteraction.SetAllVisible();
        }
        private void MaterialThumbnail_IsolateSelectionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MaterialReferenceInteraction.Isolate(
                GetSelectedMaterialsForAction((sender as MenuItem)?.Tag as IwMaterial));
        }
        /// <summary>
        /// Replaces the selection with every thumbnail material that was not selected. The anchor
        /// moves to the first selected thumbnail, or -1 when none are. Example: thumbnails A, B, C
        /// with {B} selected become {A, C} with the anchor at 0.
        /// </summary>
        private void MaterialThumbnail_InvertSelectionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var previous = new HashSet<IwMaterial>(selectedMaterials);
            selectedMaterials.Clear();
            foreach (var thumbnail in materialThumbnails)
                if (!previous.Contains(thumbnail.Material)) selectedMaterials.Add(thumbnail.Material);
            materialSelectionAnchorIndex = -1;
            for (int i = 0; i < materialThumbnails.Count; i++)
                if (selectedMaterials.Contains(materialThumbnails[i].Material)) { materialSelectionAnchorIndex = i; break; }
            UpdateMaterialSelectionVisuals();
            // The parameter panel is refreshed to match the new selection.
            ShowMaterialParameters(GetSelectedMaterialForInspector(null));
        }
        private void MaterialThumbnail_AssignAllFacesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // false assigns the material to every face of each selected object.
            AssignMaterialToSelectedObjects((sender as MenuItem)?.Tag as IwMaterial, false);
        }

        private void MaterialThumbnail_AssignSelectedFacesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // true limits the assignment to the faces currently selected.
            AssignMaterialToSelectedObjects((sender as MenuItem)?.Tag as IwMaterial, true);
        }

        private void MaterialThumbnail_AssignSelectedEdgesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AssignMaterialToSelectedTopology((sender as MenuItem)?.Tag as IwMaterial,
                MaterialTopologySelection.Edge);
        }

        private void MaterialThumbnail_AssignSelectedVerticesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AssignMaterialToSelectedTopology((sender as MenuItem)?.Tag as IwMaterial,
                MaterialTopologySelection.Vertex);
        }

        /// <summary>
        /// Runs over every selected geometry object and calls CompleteMaterialDrop once, and only
        /// if at least one object changed. Returns quietly when the material is null or there is no
        /// selection source.
        /// </summary>
        private static void AssignMaterialToSelectedObjects(IwMaterial material, bool selectedFacesOnly)
        {
            if (material == null) return;
            IwTArray<AbsGeometricObject> objects = Global.OpenContext?.ObjectExec?.GetSelectedGeometryObjects();
            if (objects == null) return;
            bool changed = false;
            foreach (AbsGeometricObject geometericObj in objects)
            {
                // |= always evaluates the call, so each object is processed even after an earlier
                // one reported a change.
                changed |= AssignMaterialToFaces(geometericObj, material, selectedFacesOnly);
            }
            if (changed) CompleteMaterialDrop();
        }

        /// <summary>
        /// Same flow as the face assignment, but limited to the selected edges or vertices named by
        /// selectionType.
        /// </summary>
        private static void AssignMaterialToSelectedTopology(
            IwMaterial material, MaterialTopologySelection selectionType)
        {
            if (material == null) return;
            IwTArray<AbsGeometricObject> objects = Global.OpenContext?.ObjectExec?.GetSelectedGeometryObjects();
            if (objects == null) return;
            bool changed = false;
            foreach (AbsGeometricObject geometricObject in objects) 
                changed |= AssignMaterialToSelectedTopology(geometricObject, material, selectionType);
            if (changed) CompleteMaterialDrop();
        }

        /// <summary>
        /// Returns false when the identifier resolves to no live material or no validated target is
        /// found. The finally block clears the drop hover on every path, including exceptions.
        /// </summary>
        public static bool TryAssignDroppedMaterial(string materialIdentifier,
            int viewportX, int viewportY)
        {
            try
            {
                var material = ResolveDraggedMaterial(materialIdentifier);
                // Read once so that validation and assignment use the same filter value.
                var selectionFilter = MaterialDropSelectionFilter;
                if (material == null)
                {
                    return false;
                }
                // A target from the hover preview is preferred; picking at the drop point is only
                // the fallback.
                var previewed = TryGetMaterialDropPreview(materialIdentifier, viewportX, viewportY,
                    out AbsGeometricObject targetObject,
                    out IIdentifiable targetFace);
                // && binds tighter than ||, so this reads as (no preview and no pick) or target
                // not assignable, and a previewed target is still validated.
                if (!previewed && !TryPickDroppedMaterialObject(viewportX, viewportY,
                        out targetObject, out targetFace) ||
                    !CanAssignMaterialToViewportTarget(targetObject, targetFace, selectionFilter))
                {
                    RecordMaterialDragDiagnostic("drop rejected: no validated target");
                    return false;
                }
                // ApplyMaterialDrop may substitute a library copy, so the callback assigns the
                // material it receives rather than the resolved one.
                var assigned = ApplyMaterialDrop(materialIdentifier, material,
                    assignedMaterial => AssignMaterialToViewportTarget(
                        targetObject, targetFace, assignedMaterial, selectionFilter));
                RecordMaterialDragDiagnostic(
                    $"drop assigned={assigned} preview={previewed} " +
                    $"filter={selectionFilter} target={targetObject.GetType().Name} " +
                    $"face={targetFace?.GetType().Name}");
                return assigned;
            }
            finally
            {
                ClearMaterialDropHover();
            }
        }

        /// <summary>
        /// Scene materials give the GUID in "D" form, 36 characters with hyphens. Library materials
        /// prepend the prefix and append "|variant" when a variant is given. A variant is ignored
        /// for scene materials.
        /// </summary>
        internal static string CreateMaterialDragIdentifier(
            IwMaterial material, bool fromLibrary, string variant = null)
        {
            return (fromLibrary ? LibraryMaterialDragPrefix : "") +
                material.UniqueGUID.ToString("D") +
                (fromLibrary && !string.IsNullOrEmpty(variant) ? "|" + variant : "");
        }

        /// <summary>
        /// Convenience overload for callers that only need the GUID; the variant is discarded.
        /// </summary>
        private static bool TryParseMaterialDragIdentifier(string identifier,
            out Guid materialGuid)
            => TryParseMaterialDragIdentifier(identifier, out materialGuid,
                out _);

        /// <summary>
        /// Identifiers without the library prefix, including null, go straight to Guid.TryParse.
        /// Prefixed identifiers need a GUID and at most one variant. The variant must be recognised
        /// by one of the presets, be one of the five wear names, be a bare roughness name, or be
        /// 14K, 18K or 24K optionally followed by "/roughness".
        /// </summary>
        private static bool TryParseMaterialDragIdentifier(string identifier,
            out Guid materialGuid, out string variant)
        {
            // Compares against exact enum member names, so numeric strings or names in the wrong
            // case are not accepted.
            static bool Finish(string value) => Enum.GetValues<IwMaterialRoughness>()
                .Any(finish => finish.ToString() == value);
            materialGuid = default;
            variant = null;
            if (identifier?.StartsWith(
                    LibraryMaterialDragPrefix, StringComparison.Ordinal) != true)
                return Guid.TryParse(identifier, out materialGuid);
            var identifierParts = identifier
                .Substring(LibraryMaterialDragPrefix.Length).Split('|');
            // Two or more '|' separators give more than two parts and are rejected.
            if (identifierParts.Length > 2 ||
                !Guid.TryParse(identifierParts[0], out materialGuid)) return false;
            if (identifierParts.Length == 1) return true;
            variant = identifierParts[1];
            if (PlasticMaterialPresets.VariantName(variant) != null) return true;
            if (PowderCoatingPresets.TryResolveVariant(variant, out _, out _)) return true;
            if (RubberMaterialPresets.SurfaceName(variant) != null) return true;
            if (variant is "AgedCopper" or "AgedBrass" or
                "BrushedAluminum" or "BrushedStainlessSteel" or "RustedSteel") return true;
            // Parses as (one part and a roughness name) or (a karat and either one part or two
            // with a roughness name). For example "24K" and "18K/<roughness>" pass, while
            // "24K/a/b" fails on its part count.
            var parts = variant.Split('/');
            return parts.Length == 1 && Finish(parts[0]) ||
                parts[0] is "14K" or "18K" or "24K" && (
                    parts.Length == 1 ||
                    parts.Length == 2 && Finish(parts[1]));
        }

        /// <summary>
        /// Mutates the definition for the variant and returns a display suffix. Returns null when
        /// the variant is null or unrecognised. Plastic, rubber and powder presets are tried first,
        /// then the slash-separated optical variants, then a bare roughness name.
        /// </summary>
        private static string ApplyLibraryVariant(IwMaterialDefinition definition,
            string variant, string sourceName, bool includeTexture = true)
        {
            if (variant == null) return null;
            if (PlasticMaterialPresets.VariantName(variant) != null)
                return PlasticMaterialPresets.ApplyVariant(definition, variant, sourceName);
            var rubberSurfaceName = RubberMaterialPresets.SurfaceName(variant);
            if (rubberSurfaceName != null)
            {
                RubberMaterialPresets.ApplySurface(definition, variant, includeTexture);
                return rubberSurfaceName;
            }
            if (PowderCoatingPresets.TryResolveVariant(variant, out var coating, out var gloss))
            {
                PowderCoatingPresets.Apply(definition, coating, includeTexture);
                if (gloss != null) PowderCoatingPresets.ApplyGloss(definition, gloss);
                // Gives "coating" or "coating - gloss" as the suffix, depending on whether a gloss
                // was resolved.
                return coating.Name + (gloss == null ? "" : " - " + gloss.Name);
            }
            var optical = variant.Split('/');
            switch (optical[0])
            {
                case "14K":
                case "18K":
                case "24K":
                    // The tint depends on the source name. For White Gold and Rose Gold, 18K and
                    // 24K share one colour; only the default branch separates them. For example,
                    // 18K on Rose Gold gives (0.98, 0.76, 0.65).
                    bool fourteen = optical[0] == "14K";
                    definition.DiffuseColor = sourceName switch
                    {
                        "White Gold" => fourteen
                            ? new IwVector3d(0.9, 0.9, 0.87) : new IwVector3d(0.95, 0.93, 0.84),
                        "Rose Gold" => fourteen
                            ? new IwVector3d(0.95, 0.7, 0.63) : new IwVector3d(0.98, 0.76, 0.65),
                        _ => fourteen ? new IwVector3d(0.94, 0.8, 0.56)
                            : optical[0] == "18K" ? new IwVector3d(0.98, 0.83, 0.56) : new IwVector3d(1d, 0.85, 0.57),
                    };
                    definition.BaseColorFactor = null;
                    // The back face gets the same tint as the front.
                    definition.BackFaceColor = definition.DiffuseColor;
                    // Enum.Parse relies on the identifier parser having accepted this name; an
                    // unknown name would throw here.
                    if (optical.Length == 2)
                        definition.RoughnessFactor = IwMaterialPresets.GetValue(
                            Enum.Parse<IwMaterialRoughness>(optical[1]));
                    // "18K/<roughness>" returns "18K - " followed by that roughness's display
                    // name; a bare "18K" returns "18K".
                    return optical[0] + (optical.Length == 2
                        ? " - " + IwMaterialPresets.GetDisplayName(
                            Enum.Parse<IwMaterialRoughness>(optical[1])) : "");
                // Both brushed variants set the same fixed roughness and anisotropy and clear the
                // anisotropy rotation; only the returned label differs.
                case "BrushedAluminum" or "BrushedStainlessSteel":
                    definition.RoughnessFactor = 0.35;
                    definition.AnisotropyStrength = 0.85;
                    definition.AnisotropyRotation = null;
                    return variant == "BrushedAluminum"
                        ? "Brushed Aluminum" : "Brushed Stainless Steel";
                case "RustedSteel":
                    // The aged and rusted variants each pass the same fixed amount of 0.65 to
                    // their preset.
                    IwMaterialPresets.ApplySteelRust(definition, 0.65);
                    return "Rusted Steel";
                case "AgedCopper":
                    IwMaterialPresets.ApplyCopperOxidation(definition, 0.65);
                    return "Aged Copper";
                case "AgedBrass":
                    IwMaterialPresets.ApplyBrassPatina(definition, 0.65);
                    return "Aged Brass";
            }
            // Reached for a bare roughness name or for a string no branch recognised; the latter
            // returns null and leaves the definition unchanged.
            if (!Enum.TryParse(variant, out IwMaterialRoughness roughness)) return null;
            definition.RoughnessFactor = IwMaterialPresets.GetValue(roughness);
            return IwMaterialPresets.GetDisplayName(roughness);
        }

        /// <summary>
        /// Validates the identifier against the source, makes a document copy for library drags,
        /// calls assign, and on success refreshes the viewer. A library copy that ends up
        /// unassigned and unused is removed in the finally block.
        /// </summary>
        internal static bool ApplyMaterialDrop(string identifier, IwMaterial source,
            Func<IwMaterial, bool> assign)
        {
            if (source?.MaterialDef == null || source.IsDisposed ||
                Global.OpenContext?.MaterialContainer == null) return false;
            // The GUID must match the source. Prefixed variants must match a preset family the
            // source belongs to, and each wear variant needs one exact source name. Any variant
            // containing 'K' needs a gold source, and 24K needs plain "Gold". A null variant
            // passes every clause.
            var variantValid = TryParseMaterialDragIdentifier(
                identifier, out var materialGuid, out var variant) &&
                materialGuid == source.UniqueGUID && (
                    variant?.StartsWith("Powder:", StringComparison.Ordinal) != true ||
                    PowderCoatingPresets.IsLibraryMaterial(source)) && (
                    variant?.StartsWith("Rubber:", StringComparison.Ordinal) != true ||
                    RubberMaterialPresets.Find(source) != null) && (
                    variant?.StartsWith("Plastic:", StringComparison.Ordinal) != true ||
                    PlasticMaterialPresets.FindOptical(source) != null) &&
                (variant != "AgedCopper" || source.Name == "Copper") &&
                (variant != "AgedBrass" || source.Name == "Brass") &&
                (variant != "BrushedStainlessSteel" || source.Name == "Stainless Steel") &&
                (variant != "BrushedAluminum" || source.Name == "Aluminum") &&
                (variant != "RustedSteel" || source.Name == "Steel") &&
                (variant?.Contains('K') != true || (source.Name is "Gold" or
                    "White Gold" or "Rose Gold" &&
                    (!variant.StartsWith("24K", StringComparison.Ordinal) || source.Name == "Gold")));
            if (!variantValid) return false;
            // Dragging a library material adds a copy of it to the document
            // and assigns that copy.
            var library = identifier?.StartsWith(
                LibraryMaterialDragPrefix, StringComparison.Ordinal) == true;
            // Scene drags assign the source itself; only library drags swap in a copy.
            var target = source;
            var assigned = false;
            try
            {
            if (library)
            {
                target = new IwMaterial(source);
                var rubberPreset = RubberMaterialPresets.Find(source);
                if (rubberPreset != null)
                    RubberMaterialPresets.AddSurfaceTextures(target.MaterialDef, rubberPreset);
                var sourceName = source.Name;
                var optical = ApplyLibraryVariant(
                    target.MaterialDef, variant, sourceName);
                // Wear variants are named by their label alone; others become the GetMaterialName
                // result plus " - suffix" when a suffix exists. " (Scene)" is then appended and
                // made unique within the container.
                var isWearOrPatina = variant is "AgedCopper" or "AgedBrass" or
                    "BrushedAluminum" or "BrushedStainlessSteel" or "RustedSteel";
                var namedMaterial = isWearOrPatina
                    ? optical : GetMaterialName(source) + (optical == null ? "" : " - " + optical);
                var materialName = GetUniqueMaterialName(
                    Global.OpenContext.MaterialContainer,
                    namedMaterial + " (Scene)");
                target.Name = materialName;
                target.MaterialDef.MaterialName = materialName;
                // For each slot where the copy shares the source's texture file name (ignoring
                // case), that file is missing on disk, and the source holds an in-memory stream,
                // the copy gets its own MemoryStream instead of sharing the source's stream
                // object.
                foreach (var textureSlot in (IwMaterialTextureSlot[])Enum.GetValues(typeof(IwMaterialTextureSlot)))
                {
                    var textureMap = source.MaterialDef.GetTexture(textureSlot);
                    var projectedTexture = target.MaterialDef.GetTexture(textureSlot);
                    if (projectedTexture != null && textureMap != null &&
                        string.Equals(projectedTexture.FileName, textureMap.FileName,
                            StringComparison.OrdinalIgnoreCase) &&
                        !File.Exists(textureMap.FileName) &&
                        textureMap.MemStreamOfFile != null)
                        projectedTexture.MemStreamOfFile =
                            new MemoryStream(textureMap.MemStreamOfFile.ToArray());
                }
                // Only a copy without a variant reuses the source's preview bitmap; variant copies
                // get no preview here.
                if (variant == null)
                {
                    var preview = MaterialPreviewImages.Get(source);
                    if (preview != null)
                        MaterialPreviewImages.Set(target,
                            ViewportBitmapCodec.CopyBgra(preview));
                }
                VPGATopLevelObjects.Diagnostics.DiagnosticMaterialJournal.AddToDocument(
                    Global.OpenContext.MaterialContainer, target);
            }
            // Runs the caller's assignment against the copy for library drags, or against the
            // source itself otherwise.
            assigned = assign(target);
            if (assigned)
            {
                CompleteMaterialDrop();
                // After a library drop, the viewer lists the new scene material and selects only
                // it. The anchor comes from its thumbnail index and its parameters are shown.
                if (library &&
                    GlobalCore.UICallback.MaterialViewerWindow is MaterialViewer viewer)
                {
                    viewer.RefreshSceneMaterials();
                    viewer.ClearLibrarySelection();
                    viewer.selectedMaterials.Clear();
                    viewer.selectedMaterials.Add(target);
                    viewer.materialSelectionAnchorIndex =
                        viewer.GetMaterialThumbnailIndex(target);
                    viewer.UpdateMaterialSelectionVisuals();
                    viewer.ShowMaterialParameters(target);
                }
            }
              }
              finally
              {
                  // Runs even after an exception. An unassigned library copy with no outputs is
                  // unlinked and disposed; a delete is journaled only when the copy had already
                  // been given a parent.
                  if (library && !ReferenceEquals(target, source) && !assigned &&
                      target.GetOutputs().Size == 0)
                  {
                      using var deleteRecord = target.Parent == null ? null :
                          VPGATopLevelObjects.Diagnostics.DiagnosticMaterialJournal.BeginDelete(new[] { target });
                      target.RemoveFromGraph();
                      target.Dispose();
                      deleteRecord?.Complete();
                  }
              }
            return assigned;
        }

        /// <summary>
        /// Both scene and library identifiers are matched by GUID against the open document's
        /// materials, ignoring any variant. The first live match with a definition wins. Returns
        /// null when parsing fails, no document container exists, or nothing matches.
        /// </summary>
        private static IwMaterial ResolveDraggedMaterial(string materialIdentifier)
        {
            if (!TryParseMaterialDragIdentifier(materialIdentifier, out var materialGuid))
            {
                return null;
            }
            var materials = Global.OpenContext?.MaterialContainer?.GetAllMaterials();
            if (materials == null)
            {
                return null;
            }
            foreach (var candidate in materials)
            {
                if (candidate != null &&
                    !candidate.IsDisposed &&
                    candidate.MaterialDef != null &&
                    candidate.UniqueGUID == materialGuid)
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
