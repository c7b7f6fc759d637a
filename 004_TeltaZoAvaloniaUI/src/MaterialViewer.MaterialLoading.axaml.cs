/*
 * Builds and edits the material library behind the material viewer tool window. GetSceneMaterials
 * follows reference chains to find the materials that scene geometry actually uses, and
 * PopulateMaterialGrid turns that list into thumbnails. The button handlers create materials from
 * a template, from saved .psmat files, from .mdl modules or from PBR texture folders. Each handler
 * adds materials with UpdatingDisabled set, restores its previous value in a finally block, then
 * reloads the tree and updates the selection. GetUniqueMaterialName gives every created or loaded
 * material a name that no other library material uses, ignoring case.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Teltazo.AvaloniaUI
{
    public partial class MaterialViewer : ToolWindow
    {
        /// <summary>
        /// Returns the container's materials that scene geometry uses, sorted by name. It returns
        /// an empty array when either container is missing. Materials found on objects that are not
        /// in MaterialContainer are dropped by the final filter.
        /// </summary>
        internal static IReadOnlyList<IwMaterial> GetSceneMaterials(VPGATopLevelObjects.PlatformContext context)
        {
            HashSet<IwMaterial> used = new();
            if (context?.GraphicObjContainer == null || context.MaterialContainer == null)
            {
                return Array.Empty<IwMaterial>();
            }

            // Assembly objects are skipped. The objects inside them are still visited, because
            // GetChildrenRecursive yields them on their own.
            foreach (AbsGeometricObject record in context.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>())
            {
                if (record.IsDisposed || record is VPGAAssemblyObject)
                {
                    continue;
                }

                // Maps each material slot index to the material it resolves to, for the current
                // record only.
                Dictionary<int, IwMaterial> effectiveMaterials = new();
                Dictionary<int, IwMaterial> sourceMaterials = new();

                // The visited set ends the walk if references form a loop, for example A to B to
                // A. visited.Add fails on the second A.
                HashSet<AbsGeometricObject> visited = new();
                AbsGeometricObject current = record;

                while (current != null && !current.IsDisposed && visited.Add(current))
                {
                    sourceMaterials.Clear();

                    using IwTArray<IwMaterialInstance> instances = current.MaterialInstances?.GetChildren<IwMaterialInstance>();
                    for (int i = 0; i < instances?.Size; i++)
                    {
                        sourceMaterials[i] = instances[i]?.BaseMaterial;
                        // TryAdd keeps the first material seen for a slot, so the record's own
                        // instance overrides the one on the object it references. Slots that only
                        // the referenced object fills are inherited from it.
                        effectiveMaterials.TryAdd(i, instances[i]?.BaseMaterial);
                    }

                    // Only reference objects continue the chain. Any other object is the geometry
                    // whose elements supply the slot IDs.
                    if (current is not VPGAReferenceObject reference)
                    {
                        break;
                    }

                    current = reference.ObjectBeingReferenced;
                }

                // Skips records whose chain ended on nothing, on a disposed object, or in a loop.
                // After a loop, current is still a reference object.
                if (current == null || current.IsDisposed || current is VPGAReferenceObject)
                {
                    continue;
                }

                // Adds the material in the exact slot. If that slot is empty and fallback is
                // allowed, it adds every live material the record resolves, because the element's
                // ID cannot be matched.
                void AddMaterial(int materialID, bool allowFallback)
                {
                    // A slot that exists but holds null or a disposed material is still added. The
                    // container filter at the end removes anything not in the library.
                    if (effectiveMaterials.TryGetValue(materialID, out IwMaterial material))
                    {
                        used.Add(material);
                        return;
                    }

                    if (!allowFallback)
                    {
                        return;
                    }

                    foreach (IwMaterial candidate in effectiveMaterials.Values)
                    {
                        if (candidate != null && !candidate.IsDisposed)
                        {
                            used.Add(candidate);
                        }
                    }
                }

                switch (current)
                {
                    // Faces must match a slot exactly. Edges and vertices fall back to all of the
                    // record's materials when their ID has no slot.
                    case VPGABrepObject brepObject when brepObject.Brep != null:
                        foreach (IwFace face in brepObject.Brep.GetFaces())
                        {
                            AddMaterial(face.MaterialID, false);
                        }

                        foreach (IwEdge edge in brepObject.Brep.GetEdges())
                        {
                            AddMaterial(edge.MaterialID, true);
                        }

                        foreach (IwVertex vertex in brepObject.Brep.GetVertices())
                        {
                            AddMaterial(vertex.MaterialID, true);
                        }
                        break;
                    case VPGASubDObject subDObject when subDObject.SubDExec?.ControlMesh != null:
                        foreach (IwPolyFace polyFace in subDObject.SubDExec.ControlMesh.GetPolyFaces())
                        {
                            AddMaterial(polyFace.MaterialID, false);
                        }

                        foreach (IwPolyEdge polyEdge in subDObject.SubDExec.ControlMesh.GetPolyEdges())
                        {
                            AddMaterial(polyEdge.MaterialID, true);
                        }

                        foreach (IwPolyVertex polyVertex in subDObject.SubDExec.ControlMesh.GetPolyVertices())
                        {
                            AddMaterial(polyVertex.MaterialID, true);
                        }
                        break;
                    case VPGAMeshObject meshObject when meshObject.Mesh != null:
                        // A face with no entry in the ID array counts as slot 0. For example, 4
                        // faces and an array of size 2 means faces 2 and 3 look up slot 0.
                        IwTArray<int> faceMaterialIDs = meshObject.Mesh.FaceMaterialIDs;
                        for (int faceIndex = 0; faceIndex < meshObject.Mesh.NumberOfFaces; faceIndex++)
                        {
                            AddMaterial(faceMaterialIDs != null && faceIndex < faceMaterialIDs.Size ? faceMaterialIDs[faceIndex] : 0, false);
                        }
                        break;
                    default:
                        // Other object kinds have no per-element IDs, so every live material they
                        // resolve counts as used.
                        foreach (IwMaterial material in effectiveMaterials.Values)
                        {
                            if (material != null && !material.IsDisposed)
                            {
                                used.Add(material);
                            }
                        }
                        break;
                }
            }

            // Keeps the container's own enumeration order as the source, so only library materials
            // come out, each once. They are then sorted by name with the current culture, ignoring
            // case.
            return context.MaterialContainer.GetAllMaterials()
                .Where(used.Contains)
                .OrderBy(GetMaterialName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Handles the icon size slider. It returns early while iconSizeLabel is null, so nothing
        /// is resized then.
        /// </summary>
        private void OnIconSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (iconSizeLabel == null)
            {
                return;
            }

            // Rounds once so the label and every thumbnail use the same whole size. For example,
            // 63.6 shows as "64" and resizes to 64.
            double size = Math.Round(e.NewValue);
            iconSizeLabel.Text = size.ToString("0");
            foreach (MaterialThumbnail thumbnail in materialThumbnails)
            {
                ResizeMaterialThumbnail(thumbnail, size);
            }
        }

        /// <summary>
        /// Creates a material from the template, adds it to the library and selects it, then opens
        /// its quick settings and renames it automatically.
        /// </summary>
        private void NewMaterialButton_Click(object sender, RoutedEventArgs e)
        {
            VPGATopLevelObjects.PlatformContext context = Context;
            IwMaterialContainer materialContainer = context?.MaterialContainer;
            if (materialContainer == null)
            {
                return;
            }

            GraphNode selectedNode = (myMaterialTree.SelectedItem as TreeViewItem)?.Tag as GraphNode;
            // A selected material puts the new one beside it under the same parent. A selected
            // non-material node becomes the parent itself. With nothing selected, the container is
            // the parent.
            GraphNode parent = selectedNode is IwMaterial selectedMaterial ? selectedMaterial.Parent : selectedNode ?? materialContainer;
            string baseName = GetUniqueMaterialName(materialContainer, "Color", null);
            // The template instance is preferred. A plain material is created only if the template
            // is missing or Instantiate returns null.
            IwMaterial material = context.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured]?.Instantiate() ?? new IwMaterial(baseName, null);
            material.Name = baseName;
            material.MaterialDef ??= new IwMaterialDefinition(baseName);
            material.MaterialDef.MaterialName = baseName;
            // Remembers the caller's UpdatingDisabled value so nested use keeps the outer state
            // after the finally block.
            bool suppressReferenceRefresh = UpdatingDisabled;
            UpdatingDisabled = true;
            try
            {
                DiagnosticMaterialJournal.AddToDocument(parent, material);
            }
            finally
            {
                UpdatingDisabled = suppressReferenceRefresh;
            }
            LoadTreeFromContainer();
            SelectLibraryMaterial(material);
            // The anchor is recomputed after LoadTreeFromContainer so that it indexes the rebuilt
            // thumbnail list.
            materialSelectionAnchorIndex = GetMaterialThumbnailIndex(material);
            UpdateMaterialSelectionVisuals();
            ShowMaterialParameters(material);
            OpenMaterialQuickSettings(new[] { material });
            AssignAutomaticMaterialName(materialContainer, material);
            // Called a second time because AssignAutomaticMaterialName has just changed both names
            // that the first call displayed.
            ShowMaterialParameters(material);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Builds the multi-select open dialog for .mdl and .psmat files. It starts in the MDL
        /// folder only when EnsureDirectoryExists returns a path that exists.
        /// </summary>
        internal static OpenFileDialog CreateLoadMdlMaterialDialog()
        {
            string folderPath = MdlMaterialDirectoryStore.EnsureDirectoryExists();
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Load MDL Material",
                Filter = "NVIDIA MDL materials (*.mdl)|*.mdl|Power Surfacing Material (*.psmat)|*.psmat",
                DefaultExt = ".mdl",
                FilterIndex = 1,
                Multiselect = true,
                CheckFileExists = true,
                RestoreDirectory = true,
            };

            if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
            {
                dialog.InitialDirectory = folderPath;
            }

            return dialog;
        }

        /// <summary>
        /// Same as the MDL dialog, but it accepts .psmat files only and starts in the
        /// saved-materials folder.
        /// </summary>
        internal static OpenFileDialog CreateLoadSavedMaterialsDialog()
        {
            string folderPath = MaterialDirectoryStore.EnsureDirectoryExists();
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Load Saved Materials",
                Filter = "Power Surfacing Material (*.psmat)|*.psmat",
                DefaultExt = ".psmat",
                FilterIndex = 1,
                Multiselect = true,
                CheckFileExists = true,
                RestoreDirectory = true
            };

            if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
            {
                dialog.InitialDirectory = folderPath;
            }

            return dialog;
        }

        private void LoadSavedMaterialsButton_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = MaterialDirectoryStore.EnsureDirectoryExists();
            // A blank folder path means there is nothing to browse, so the user is told where to
            // set the folder and nothing is loaded.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                MessageBox.Show(
                    GlobalCore.UICallback.GetMainWindow() as Window,
                    "The Created Materials folder is unavailable. Choose it in Application Settings > Folders Used > Created Materials.",
                    "Load Saved Materials",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None,
                    520);
                return;
            }

            SavedMaterialBrowserWindow browser = new(folderPath)
            {
                Owner = GlobalCore.UICallback.GetMainWindow() as Window,
            };

            // A false or null dialog result both count as cancel.
            if (browser.ShowDialog() != true)
            {
                return;
            }

            LoadSavedMaterialFiles(browser.SelectedMaterialFiles);
        }

        /// <summary>
        /// Loads each saved material file and adds it under the parent chosen from the tree
        /// selection. Failures are collected per file rather than stopping the batch. A null
        /// sequence loads nothing.
        /// </summary>
        private void LoadSavedMaterialFiles(IEnumerable<string> fileNames)
        {
            VPGATopLevelObjects.PlatformContext context = Context;
            IwMaterialContainer materialContainer = context?.MaterialContainer;
            if (materialContainer == null)
            {
                return;
            }

            GraphNode selectedNode = (myMaterialTree.SelectedItem as TreeViewItem)?.Tag as GraphNode;
            GraphNode parent = selectedNode is IwMaterial selectedMaterial ? selectedMaterial.Parent : selectedNode ?? materialContainer;

            List<IwMaterial> loadedMaterials = new();
            List<string> failedMaterialNames = new();
            bool suppressReferenceRefresh = UpdatingDisabled;
            UpdatingDisabled = true;
            try
            {
                foreach (string fileName in fileNames ?? Array.Empty<string>())
                {
                    IwMaterialDefinition materialDefinition = null;
                    IwMaterial material = null;

                    try
                    {
                        materialDefinition = MaterialFileSerializer.Load(fileName);
                        // The stored name is used if present, otherwise the file name without its
                        // extension. Either is then made unique, so "Steel" becomes "Steel 2" when
                        // "Steel" is taken.
                        string materialName = GetUniqueMaterialName(
                            materialContainer,
                            string.IsNullOrWhiteSpace(materialDefinition.MaterialName)
                                ? Path.GetFileNameWithoutExtension(fileName)
                                : materialDefinition.MaterialName);
                        materialDefinition.MaterialName = materialName;
                        material = context.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured]?.Instantiate()
                                   ?? new IwMaterial(materialName, null);
                        material.Name = materialName;
                        material.MaterialDef = materialDefinition;
                        // Ownership moves to the material. Clearing the local stops the catch
                        // block from disposing a definition the material now holds.
                        materialDefinition = null;
                        LoadMaterialIconFile(material, MaterialFileSerializer.GetPreviewBitmapPath(fileName), "saved material");
                        DiagnosticMaterialJournal.AddToDocument(parent, material);
                        loadedMaterials.Add(material);
                        // Once added to the document, the material is no longer disposed on a
                        // later failure. The catch block only frees objects that were never
                        // attached.
                        material = null;
                    }
                    catch (Exception ex)
                    {
                        material?.Dispose();
                        materialDefinition?.Dispose();
                        // Each failure is reported as "file.psmat: message".
                        failedMaterialNames.Add(Path.GetFileName(fileName) + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                UpdatingDisabled = suppressReferenceRefresh;
            }

            // The tree is reloaded even when every file failed, so the view always matches the
            // container after the loop.
            LoadTreeFromContainer();
            if (loadedMaterials.Count > 0)
            {
                // The first loaded material gets the library selection and anchor. All loaded
                // materials are added to selectedMaterials.
                IwMaterial preferredMaterial = loadedMaterials[0];
                SelectLibraryMaterial(preferredMaterial);
                foreach (IwMaterial loadedMaterial in loadedMaterials)
                {
                    selectedMaterials.Add(loadedMaterial);
                }

                materialSelectionAnchorIndex = GetMaterialThumbnailIndex(preferredMaterial);
                UpdateMaterialSelectionVisuals();
                ShowMaterialParameters(preferredMaterial);
                Global.RepaintAllViews();
            }

            if (failedMaterialNames.Count > 0)
            {
                MessageBox.Show(
                    GlobalCore.UICallback.GetMainWindow() as Window,
                    "Some saved materials could not be loaded:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, failedMaterialNames),
                    "Load Saved Materials",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None,
                    520);
            }
        }

        /// <summary>
        /// Loads .psmat files and every material in each chosen .mdl module. It collects failures,
        /// reports them in one message, then selects what loaded.
        /// </summary>
        private async void LoadMaterialButton_Click(object sender, RoutedEventArgs e)
        {
            VPGATopLevelObjects.PlatformContext context = Context;
            IwMaterialContainer materialContainer = context?.MaterialContainer;
            if (materialContainer == null)
            {
                return;
            }

            OpenFileDialog fileDialog = CreateLoadMdlMaterialDialog();

            if (await fileDialog.ShowDialogAsync(GlobalCore.UICallback.GetMainWindow() as Window) != true ||
                fileDialog.FileNames is not string[] filenames || filenames.Length == 0)
            {
                return;
            }

            GraphNode selectedNode = (myMaterialTree.SelectedItem as TreeViewItem)?.Tag as GraphNode;
            GraphNode parent = selectedNode is IwMaterial selectedMaterial ? selectedMaterial.Parent : selectedNode ?? materialContainer;

            List<string> failedMaterialNames = new();
            List<IwMaterial> loadedMaterials = new();
            Dictionary<string, IwMaterial> moduleMaterialsByKey = new(StringComparer.OrdinalIgnoreCase);
            int loadedMaterialCount = 0;
            bool suppressReferenceRefresh = UpdatingDisabled;
            UpdatingDisabled = true;
            try
            {
                foreach (string filename in filenames)
                {
                    // .psmat files follow the same load and ownership steps as
                    // LoadSavedMaterialFiles. Here the failure message has no file name prefix.
                    if (Path.GetExtension(filename).Equals(".psmat", StringComparison.OrdinalIgnoreCase))
                    {
                        IwMaterialDefinition psmatDefinition = null;
                        IwMaterial psmatMaterial = null;
                        try
                        {
                            psmatDefinition = MaterialFileSerializer.Load(filename);
                            string psmatName = GetUniqueMaterialName(
                                materialContainer,
                                string.IsNullOrWhiteSpace(psmatDefinition.MaterialName)
                                    ? Path.GetFileNameWithoutExtension(filename)
                                    : psmatDefinition.MaterialName);
                            psmatDefinition.MaterialName = psmatName;

                            psmatMaterial = context.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured]?.Instantiate()
                                            ?? new IwMaterial(psmatName, null);
                            psmatMaterial.Name = psmatName;
                            psmatMaterial.MaterialDef = psmatDefinition;
                            psmatDefinition = null;
                            LoadMaterialIconFile(psmatMaterial, MaterialFileSerializer.GetPreviewBitmapPath(filename), "saved material");
                            DiagnosticMaterialJournal.AddToDocument(parent, psmatMaterial);
                            loadedMaterials.Add(psmatMaterial);
                            psmatMaterial = null;
                        }
                        catch (Exception ex)
                        {
                            psmatMaterial?.Dispose();
                            psmatDefinition?.Dispose();
                            failedMaterialNames.Add(ex.Message);
                        }

                        continue;
                    }

                    // If reading a module's info fails, that whole file is skipped and its error
                    // recorded. The next file is still tried.
                    MdlModuleDefinitions moduleDefinitions;
                    try
                    {
                        moduleDefinitions = MdlMaterialImporter.GetModuleInfo(filename);
                    }
                    catch (MdlException ex)
                    {
                        failedMaterialNames.Add(ex.Message);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        failedMaterialNames.Add(ex.Message);
                        continue;
                    }

                    foreach (MdlMaterialInfo moduleMaterial in moduleDefinitions.Materials)
                    {
                        IwMaterialDefinition createdDefinition = null;
                        try
                        {
                            string moduleMaterialKey = GetMdlMaterialKey(moduleDefinitions.ModulePath, moduleMaterial.Name);
                            // If the same module path and material name was already loaded in this
                            // batch, the earlier material is detached, disposed and dropped from
                            // the lists, so the later load replaces it.
                            if (moduleMaterialsByKey.TryGetValue(moduleMaterialKey, out IwMaterial existingMaterial))
                            {
                                existingMaterial.Parent?.RemoveChild(existingMaterial);
                                existingMaterial.Dispose();
                                moduleMaterialsByKey.Remove(moduleMaterialKey);
                                loadedMaterials.RemoveAll(material => ReferenceEquals(material, existingMaterial));
                            }

                            createdDefinition = MdlMaterialImporter.CreateMaterialDefinition(filename, moduleMaterial);
                            string materialName = GetUniqueMaterialName(
                                materialContainer,
                                string.IsNullOrWhiteSpace(createdDefinition.MaterialName)
                                    ? Path.GetFileNameWithoutExtension(filename)
                                    : createdDefinition.MaterialName);

                            createdDefinition.MaterialName = materialName;

                            IwMaterial createdMaterial = context.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured]?.Instantiate()
                                                        ?? new IwMaterial(materialName, null);
                            createdMaterial.Name = materialName;
                            createdMaterial.MaterialDef = createdDefinition;
                            // Clearing the local hands the definition to the material, so the
                            // catch block does not dispose it.
                            createdDefinition = null;
                            DiagnosticMaterialJournal.AddToDocument(parent, createdMaterial);
                            moduleMaterialsByKey.Add(moduleMaterialKey, createdMaterial);
                            loadedMaterials.Add(createdMaterial);
                            loadedMaterialCount++;
                        }
                        catch (Exception ex)
                        {
                            createdDefinition?.Dispose();
                            // Failures inside a module are reported as "file::material: message".
                            failedMaterialNames.Add($"{Path.GetFileNameWithoutExtension(filename)}::{moduleMaterial.Name}: {ex.Message}");
                        }
                    }
                }
            }
            finally
            {
                UpdatingDisabled = suppressReferenceRefresh;
            }

            // Failures are shown before the tree reload. The loaded materials are still selected
            // after the user closes the message.
            if (failedMaterialNames.Count > 0)
            {
                MessageBox.Show(
                    GlobalCore.UICallback.GetMainWindow() as Window,
                    $"Some materials could not be loaded:\n\n{string.Join(Environment.NewLine, failedMaterialNames)}",
                    "Load Material",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None,
                    520);
            }

            LoadTreeFromContainer();

            if (loadedMaterials.Count > 0)
            {
                // Prefers the last loaded material whose definition reports IsOneOf(0, 11). If
                // there is none, it uses the first loaded material.
                IwMaterial preferredMaterial = loadedMaterials.LastOrDefault(material => material?.MaterialDef?.IsOneOf(0, 11) == true) ?? loadedMaterials[0];
                SelectLibraryMaterial(preferredMaterial);
                foreach (IwMaterial loadedMaterial in loadedMaterials)
                {
                    selectedMaterials.Add(loadedMaterial);
                }

                materialSelectionAnchorIndex = GetMaterialThumbnailIndex(preferredMaterial);
                UpdateMaterialSelectionVisuals();
                ShowMaterialParameters(preferredMaterial);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Builds the duplicate key from the full module path and the material name, joined by a
        /// NUL character. Relative and absolute forms of one path give the same key, and a null
        /// part counts as empty.
        /// </summary>
        private static string GetMdlMaterialKey(string modulePath, string materialName)
        {
            return Path.GetFullPath(modulePath ?? string.Empty) + "\0" + (materialName ?? string.Empty);
        }

        /// <summary>
        /// Creates one material per PBR texture folder chosen in the browser. Folders without a
        /// recognized texture set are reported instead of added.
        /// </summary>
        private void LoadPbrTextureFolder_Click(object sender, RoutedEventArgs e)
        {
            VPGATopLevelObjects.PlatformContext context = Context;
            IwMaterialContainer materialContainer = context?.MaterialContainer;
            if (materialContainer == null)
            {
                return;
            }

            Window parentWindow = GlobalCore.UICallback.GetMainWindow() as Window;
            TextureBitmapBrowserWindow browser = new TextureBitmapBrowserWindow(TextureBitmapBrowserSelectionMode.PbrMaterial, true)
            {
                Owner = parentWindow
            };
            if (browser.ShowDialog() != true || browser.SelectedMaterialDirectories.Count == 0)
            {
                return;
            }

            GraphNode selectedNode = (myMaterialTree.SelectedItem as TreeViewItem)?.Tag as GraphNode;
            GraphNode parent = selectedNode is IwMaterial selectedMaterial ? selectedMaterial.Parent : selectedNode ?? materialContainer;

            List<string> missingTextureSets = new();
            int loadedMaterialCount = 0;
            bool suppressReferenceRefresh = UpdatingDisabled;
            UpdatingDisabled = true;
            try
            {
                foreach (string selectedDirectory in browser.SelectedMaterialDirectories)
                {
                    // The folder name, with its suffix removed, becomes the material name as it
                    // is, without the unique-name step used elsewhere.
                    string materialName = GetPbrMaterialName(selectedDirectory);
                    IwMaterial material = context.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured]?.Instantiate();
                    if (material == null)
                    {
                        material = new IwMaterial(materialName, null);
                    }
                    material.Name = materialName;

                    material.MaterialDef ??= new IwMaterialDefinition(materialName);
                    material.MaterialDef.MaterialName = materialName;
                    // LoadPbrTextureSet returning false means the folder had no usable maps. The
                    // unattached material is disposed and the folder is listed in the message.
                    if (!material.MaterialDef.LoadPbrTextureSet(selectedDirectory))
                    {
                        missingTextureSets.Add(materialName);
                        material.Dispose();
                        continue;
                    }

                    LoadMaterialIcon(material, selectedDirectory, materialName);
                    DiagnosticMaterialJournal.AddToDocument(parent, material);
                    loadedMaterialCount++;
                }
            }
            finally
            {
                UpdatingDisabled = suppressReferenceRefresh;
            }

            if (missingTextureSets.Count > 0)
            {
                MessageBox.Show(
                    "The following folders do not contain recognized PBR texture maps:\n\n" + string.Join("\n", missingTextureSets),
                    "Load PBR Material",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.None,
                    520);
            }

            // The tree and views refresh only when at least one material was added. This handler
            // does not change the selection.
            if (loadedMaterialCount > 0)
            {
                LoadTreeFromContainer();
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Lists the library materials that MaterialUsage reports as unused. After a yes/no
        /// confirmation that names each one, it removes them.
        /// </summary>
        private void RemoveUnusedMaterialsButton_Click(object sender, RoutedEventArgs e)
        {
            IwMaterialContainer materialContainer = Context?.MaterialContainer;
            if (materialContainer == null)
            {
                return;
            }

            Window parentWindow = GlobalCore.UICallback.GetMainWindow() as Window;
            IReadOnlyList<IwMaterial> unusedMaterials = MaterialUsage.FindUnusedMaterials(materialContainer.GetAllMaterials());
            if (unusedMaterials.Count == 0)
            {
                MessageBox.Show(parentWindow, "No unused materials were found.", "Remove Unused Materials", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, 520);
                return;
            }

            string materialNames = string.Join(Environment.NewLine, unusedMaterials.Select(GetMaterialName));
            if (MessageBox.Show(
                    parentWindow,
                    $"Remove {unusedMaterials.Count} unused material(s)?{Environment.NewLine}{Environment.NewLine}{materialNames}",
                    "Remove Unused Materials",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.None,
                    520) != MessageBoxResult.Yes)
            {
                return;
            }

            // The removal runs inside the delete mutation scope, so the journal records the whole
            // batch as one change.
            using (DiagnosticSessionRecorder.Mutation mutation = DiagnosticMaterialJournal.BeginDelete(unusedMaterials))
                MaterialUsage.RemoveUnusedMaterials(unusedMaterials);
            LoadTreeFromContainer();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Returns baseName if no other material uses it, ignoring case. Otherwise it returns the
        /// first free "baseName N" with N starting at 2.
        /// </summary>
        private static string GetUniqueMaterialName(
            IwMaterialContainer materialContainer,
            string baseName,
            IwMaterial excludedMaterial = null)
        {
            HashSet<string> takenNames = new(StringComparer.OrdinalIgnoreCase);
            foreach (IwMaterial material in materialContainer.GetAllMaterials())
            {
                // Skips the material being renamed so that its own current name does not block it.
                if (ReferenceEquals(material, excludedMaterial))
                {
                    continue;
                }

                string materialName = GetMaterialName(material);
                // Blank names are not counted, so they never cause a suffix.
                if (!string.IsNullOrWhiteSpace(materialName))
                {
                    takenNames.Add(materialName);
                }
            }

            // Because the comparison ignores case, existing "color" makes "Color" taken. With
            // "Color" and "Color 2" both taken, the result is "Color 3".
            if (!takenNames.Contains(baseName))
            {
                return baseName;
            }

            int suffix = 2;
            while (takenNames.Contains($"{baseName} {suffix}"))
            {
                suffix++;
            }

            return $"{baseName} {suffix}";
        }

        /// <summary>
        /// Renames a material after the display name of its type, or "Material" if the type has
        /// none. The name is made unique without counting the material itself.
        /// </summary>
        private static void AssignAutomaticMaterialName(IwMaterialContainer materialContainer, IwMaterial material)
        {
            if (materialContainer == null || material?.MaterialDef is not { } materialDefinition)
            {
                return;
            }

            string baseName = IwMaterialPresets.GetDisplayName(materialDefinition.MaterialType);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "Material";
            }

            string uniqueName = GetUniqueMaterialName(materialContainer, baseName, material);
            using DiagnosticSessionRecorder.Mutation mutation = DiagnosticMaterialJournal.Begin(
                new[] { materialDefinition },
                "Automatic material name");
            material.Name = uniqueName;
            materialDefinition.MaterialName = uniqueName;
            materialDefinition.NotifyChanged();
        }

        /// <summary>
        /// Uses the folder's last name segment and strips a trailing "_8K-PNG" in any case. For
        /// example, "Rock_8k-png" becomes "Rock".
        /// </summary>
        private static string GetPbrMaterialName(string directory)
        {
            const string displacementSetSuffix = "_8K-PNG";
            string materialName = new DirectoryInfo(directory).Name;
            return materialName.EndsWith(displacementSetSuffix, StringComparison.OrdinalIgnoreCase)
                ? materialName[..^displacementSetSuffix.Length]
                : materialName;
        }

        /// <summary>
        /// Uses the first top-level .png whose file name matches the material name, ignoring case,
        /// as the preview icon. If there is none, it does nothing.
        /// </summary>
        private static void LoadMaterialIcon(IwMaterial material, string directory, string materialName)
        {
            string iconPath = Directory.EnumerateFiles(directory, "*.png")
                .FirstOrDefault(path => string.Equals(
                    Path.GetFileNameWithoutExtension(path),
                    materialName,
                    StringComparison.OrdinalIgnoreCase));
            if (iconPath == null)
            {
                return;
            }

            try
            {
                LoadMaterialIconFile(material, iconPath, "PBR material");
            }
            catch (Exception)
            {
                // A valid texture set can exist without a usable preview icon.
            }
        }

        /// <summary>
        /// Decodes the image at iconPath and stores it as the material's preview. It returns true
        /// only when the file exists and both steps succeed. A null material, a blank path, a
        /// missing file or any exception returns false.
        /// </summary>
        internal static bool LoadMaterialIconFile(IwMaterial material, string iconPath, string iconDescription)
        {
            if (material == null || string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
            {
                return false;
            }

            try
            {
                SKBitmap preview = ViewportBitmapCodec.Decode(iconPath);
                MaterialPreviewImages.Set(material, preview);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the thumbnail panel from the given list, or from GetSceneMaterials when none is
        /// passed. Thumbnails use the slider's current size.
        /// </summary>
        private void PopulateMaterialGrid(IReadOnlyList<IwMaterial> materials = null)
        {
            if (materialWrapPanel == null)
            {
                return;
            }

            materials ??= GetSceneMaterials(Context);
            MaterialReferenceInteraction.ClearHover();
            // Captures the anchor as a material before the thumbnails are cleared, so the anchor
            // index can be found again in the new list.
            IwMaterial anchorMaterial = materialSelectionAnchorIndex >= 0 && materialSelectionAnchorIndex < materialThumbnails.Count
                ? materialThumbnails[materialSelectionAnchorIndex].Material
                : null;
            materialWrapPanel.Children.Clear();
            materialThumbnails.Clear();
            foreach (IwMaterial material in materials)
            {
                MaterialThumbnail thumbnail = CreateMaterialThumbnail(material, iconSizeSlider.Value);
                materialThumbnails.Add(thumbnail);
                materialWrapPanel.Children.Add(thumbnail.Border);
            }

            materialSelectionAnchorIndex = GetMaterialThumbnailIndex(anchorMaterial);
            // With no thumbnails, the panel shows a hint instead of staying empty.
            if (materialThumbnails.Count == 0)
            {
                materialWrapPanel.Children.Add(new TextBlock
                {
                    Text = "No materials are assigned to scene objects. Drag a material from All Materials onto an object to use it.",
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 280,
                    Margin = new Thickness(8),
                    Foreground = this.FindResource("ApplicationSecondaryForegroundBrush") as IBrush
                });
            }

            // Reapplies selection highlighting to the new thumbnails.
            UpdateMaterialSelectionVisuals();
        }
    }
}
