/*
 * Imports materials into the library, either by converting MDL modules or by loading saved
 * material files, and starts drag-and-drop of material thumbnails. The import handler runs a chain
 * of modal steps: the MDL browser, then the options dialog when any MDL module is involved. It
 * then converts or loads each request, saves reusable files and previews for MDL results, and adds
 * every material under one parent node. It compares Context with a value captured at the start
 * after each dialog and await, and stops if the viewer's context has changed. The drag handler
 * reads materialDragSource, materialDragStartPoint and materialDragPress, clears the source, and
 * starts a copy drag once the pointer has moved past the system drag distance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using static Teltazo.SolidsSharp.Core.GlobalCore;

namespace Teltazo.AvaloniaUI
{
    public partial class MaterialViewer : ToolWindow
    {
        /// <summary>
        /// Resolves what to import from the browser's result, then runs the import loop inside a
        /// try/finally. The finally block restores UpdatingDisabled and IsEnabled and closes the
        /// progress window, whether the loop ends normally, is cancelled or fails.
        /// </summary>
        private async void ImportMdlMaterial_Click(object sender, RoutedEventArgs e)
        {
            // Captured before the first dialog so each later ReferenceEquals check can detect a
            // context swap during a modal dialog or an awaited import.
            PlatformContext capturedContext = Context;
            if (capturedContext?.MaterialContainer is not IwMaterialContainer libraryContainer)
                return;

            // Whatever path comes back is checked both for being blank and for existing, so either
            // problem stops here with a warning.
            string modulePath = MdlMaterialDirectoryStore.EnsureDirectoryExists();
            if (string.IsNullOrWhiteSpace(modulePath) || !Directory.Exists(modulePath))
            {
                MessageBox.Show(UICallback.GetMainWindow() as Avalonia.Controls.Window, "The configured MDL Materials folder is unavailable. Choose it in Application Settings > Folders Used > MDL Materials.", "Browse MDL Materials", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, width: 520);
                return;
            }

            var browser = new MdlMaterialBrowserWindow(modulePath)
            {
                Owner = UICallback.GetMainWindow() as Avalonia.Controls.Window
            };
            // A null dialog result counts as false, so closing the browser without confirming ends
            // the import.
            if (!browser.ShowDialog().GetValueOrDefault())
                return;

            // Preview thumbnails are keyed by module path and material name, ignoring case, and the
            // first entry wins when keys repeat. Entries without a thumbnail are dropped, so a
            // material with no preview simply finds no key later.
            var selectedMaterials = browser.SelectedMaterials
                .Where(entry => !string.IsNullOrWhiteSpace(entry.ThumbnailPath))
                .GroupBy(entry => GetMdlMaterialKey(entry.ModulePath, entry.MaterialName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().ThumbnailPath, StringComparer.OrdinalIgnoreCase);
            // With individual materials chosen, there is one request per module path, holding
            // distinct names. For example, A.mdl/Red, a.mdl/red and B.mdl/Blue give two requests:
            // A.mdl with [Red] and B.mdl with [Blue]. With only files chosen, each file becomes a
            // request with a null name list, which is passed on as the requestedMaterials
            // argument.
            var importRequests = browser.SelectedMaterials.Count > 0
                ? browser.SelectedMaterials
                    .GroupBy(entry => entry.ModulePath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => (
                        fileName: group.Key,
                        selectedMaterials: (IReadOnlyCollection<string>)group
                            .Select(entry => entry.MaterialName)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToArray()))
                    .ToList()
                : browser.SelectedFiles
                    .Select(fileName => (fileName, selectedMaterials: (IReadOnlyCollection<string>)null))
                    .ToList();
            if (importRequests.Count == 0)
                return;

            // A selected material sends imports to that material's parent. Any other selected node
            // is used as the parent itself. With no selection, the library container is the
            // parent.
            GraphNode selectedTreeNode = (myMaterialTree.SelectedItem as TreeViewItem)?.Tag as GraphNode;
            GraphNode parent = selectedTreeNode is IwMaterial selectedMaterial
                ? selectedMaterial.Parent
                : selectedTreeNode ?? libraryContainer;
            var importedMaterials = new List<IwMaterial>();
            var failures = new List<string>();
            var warnings = new List<string>();
            int savedMaterialCount = 0;
            int savedPreviewCount = 0;
            string importRoot = null;
            // Only requests ending in .mdl need the Created Materials folder, the options dialog
            // and the progress window. Any other file goes through MaterialFileSerializer.Load.
            bool modulePathWillBeImported = importRequests.Any(request => request.fileName.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase));
            string destinationDirectory = modulePathWillBeImported
                ? MaterialDirectoryStore.EnsureDirectoryExists()
                : null;
            if (modulePathWillBeImported && string.IsNullOrWhiteSpace(destinationDirectory))
            {
                MessageBox.Show(UICallback.GetMainWindow() as Avalonia.Controls.Window, "The Created Materials folder is unavailable. Choose it in Application Settings > Folders Used > Created Materials.", "Import MDL Materials", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, width: 520);
                return;
            }

            // This default applies only when no MDL module is imported. Otherwise the options
            // dialog always replaces it.
            int mdlTextureResolution = 512;
            if (modulePathWillBeImported)
            {
                string settingsPath = MdlImportSettingsStore.PersistencePath;
                var settingsWindow = new MdlImportOptionsWindow(MdlImportSettingsStore.LoadFromFile(settingsPath))
                {
                    Owner = UICallback.GetMainWindow() as Avalonia.Controls.Window
                };
                if (!settingsWindow.ShowDialog().GetValueOrDefault())
                    return;
                // Guards against the context changing while the options dialog was open.
                if (!ReferenceEquals(Context, capturedContext))
                    return;
                mdlTextureResolution = settingsWindow.Resolution;
                // A failed save is not fatal: the chosen resolution is still used and only a
                // warning is queued.
                if (!MdlImportSettingsStore.TrySaveToFile(settingsPath, mdlTextureResolution))
                    warnings.Add("The selected texture resolution is being used, but the preference could not be saved.");
            }

            // Cancelled by the Cancel button, by closing the progress window, or observed by the
            // importer through its token. It is disposed in the finally block after the window is
            // closed.
            var cancellation = new CancellationTokenSource();
            TextBlock progressText = null;
            ApplicationWindow progressWindow = null;
            bool wasInputEnabled = IsEnabled;
            // progressText is assigned only after this delegate exists, so the null check covers
            // any report that arrives before the text block is created.
            Action<string> updateProgress = message =>
            {
                if (progressText is not null)
                    progressText.Text = message;
            };
            var progress = new Progress<string>(updateProgress);
            bool cancelled = false;
            progressText = new TextBlock
            {
                Text = "Preparing MDL import...",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Plain file loads get no progress window and leave the viewer enabled.
            if (modulePathWillBeImported)
            {
                progressWindow = new ApplicationWindow
                {
                    Title = $"Import MDL Materials — {mdlTextureResolution} × {mdlTextureResolution}",
                    Content = new StackPanel
                    {
                        Margin = new Thickness(18),
                        Children =
                        {
                            progressText,
                            new ProgressBar { IsIndeterminate = true, Height = 16, Margin = new Thickness(0, 0, 0, 12) },
                            new Button
                            {
                                Content = "Cancel",
                                Width = 90,
                                HorizontalAlignment = HorizontalAlignment.Right
                            }
                        }
                    },
                    Width = 500,
                    SizeToContent = SizeToContent.Height,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = UICallback.GetMainWindow() as Avalonia.Controls.Window
                };
                // Finds the Cancel button again by matching the panel's children, since the button
                // is created inline without a variable.
                if (progressWindow.Content is StackPanel { Children: var children } &&
                    children.OfType<Button>().FirstOrDefault() is { } cancelButton)
                    cancelButton.Click += (_, _) => cancellation.Cancel();
                // The finally block calls Close before Dispose, so this handler runs while the
                // token source is still usable.
                progressWindow.Closing += (_, _) => cancellation.Cancel();
                progressWindow.Show();
                IsEnabled = false;
            }
            // The previous value is restored afterwards rather than forced to false, so an outer
            // caller that had already disabled updating keeps it disabled.
            bool wasUpdatingDisabled = UpdatingDisabled;
            try
            {
                UpdatingDisabled = true;
                foreach (var request in importRequests)
                {
                    // Cancellation is checked between requests here. During an MDL conversion the
                    // importer observes the token instead.
                    if (cancellation.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }
                    string fileName = request.fileName;
                    IReadOnlyCollection<string> requestedMaterials = request.selectedMaterials;
                    try
                    {
                        List<IwMaterialDefinition> definitions;
                        if (fileName.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
                        {
                            // Computed once, on the first MDL request, as an "MDL Imports"
                            // subfolder of the destination folder.
                            importRoot ??= Path.Combine(destinationDirectory, "MDL Imports");
                            var result = await MdlMaterialImporter.ImportAsync(
                                fileName,
                                importRoot,
                                progress,
                                cancellation.Token,
                                mdlTextureResolution,
                                filter: null,
                                requestedMaterials: requestedMaterials);
                            // If the context changed during the await, the converted definitions
                            // will never be added, so they are disposed and the loop stops as
                            // cancelled. The check after the finally block then skips the tree
                            // reload and all messages.
                            if (!ReferenceEquals(Context, capturedContext))
                            {
                                foreach (var orphanDefinition in result.Materials)
                                    orphanDefinition.Dispose();
                                cancelled = true;
                                break;
                            }
                            definitions = result.Materials;
                            // Each importer warning is prefixed with its module's file name so the
                            // summary shows where it came from.
                            warnings.AddRange(result.Warnings.Select(warning => $"{Path.GetFileName(fileName)}: {warning}"));
                        }
                        else
                        {
                            // A load failure here throws to the outer catch, which records it
                            // under failures and moves on to the next request.
                            definitions = new List<IwMaterialDefinition> { MaterialFileSerializer.Load(fileName) };
                        }

                        foreach (var materialDefinition in definitions)
                        {
                            // The key uses the request's module path and the name from the import,
                            // and it is built before MaterialName is renamed below. A renamed
                            // material would otherwise never match its thumbnail.
                            string materialKey = GetMdlMaterialKey(fileName, materialDefinition.MaterialName);
                            selectedMaterials.TryGetValue(materialKey, out string previewPath);

                            // A blank name falls back to the file name without its extension. The
                            // result is then made unique within the library container.
                            string materialName = GetUniqueMaterialName(libraryContainer, string.IsNullOrWhiteSpace(materialDefinition.MaterialName)
                                ? Path.GetFileNameWithoutExtension(fileName)
                                : materialDefinition.MaterialName);
                            materialDefinition.MaterialName = materialName;
                            // Only MDL results are written as reusable material files. Loaded
                            // files already exist on disk.
                            if (fileName.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
                            {
                                string savedMaterialPath = null;
                                try
                                {
                                    // A save failure adds a warning but the material is still
                                    // added to the library, just without a reusable file.
                                    savedMaterialPath = MaterialFileSerializer.GetAvailableFilePath(destinationDirectory, materialName);
                                    MaterialFileSerializer.Save(savedMaterialPath, materialDefinition);
                                    savedMaterialCount++;
                                }
                                catch (Exception ex)
                                {
                                    warnings.Add($"{materialName}: reusable material file could not be saved: {ex.Message}");
                                }

                                // A preview is saved only beside a material file that really
                                // exists, and only when the browser supplied a thumbnail.
                                if (savedMaterialPath is not null &&
                                    File.Exists(savedMaterialPath) &&
                                    !string.IsNullOrWhiteSpace(previewPath))
                                {
                                    try
                                    {
                                        MaterialFileSerializer.SavePreviewBitmap(savedMaterialPath, previewPath);
                                        savedPreviewCount++;
                                    }
                                    catch (Exception ex)
                                    {
                                        warnings.Add($"{materialName}: preview bitmap could not be saved: {ex.Message}");
                                    }
                                }
                            }
                            // Prefers an instance of the HighlightedTextured template and falls
                            // back to a plain material when the template is missing.
                            IwMaterial material = capturedContext.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured]?.Instantiate()
                                ?? new IwMaterial(materialName, null);
                            material.Name = materialName;
                            material.MaterialDef = materialDefinition;
                            // Loaded .psmat files use the preview bitmap stored beside them. MDL
                            // results use the browser thumbnail, which may be null.
                            string materialIconPath = fileName.EndsWith(".psmat", StringComparison.OrdinalIgnoreCase)
                                ? MaterialFileSerializer.GetPreviewBitmapPath(fileName)
                                : previewPath;
                            LoadMaterialIconFile(material, materialIconPath,
                                fileName.EndsWith(".psmat", StringComparison.OrdinalIgnoreCase) ? "saved material" : "MDL material");

                            // Added one by one as the loop runs, so materials added before a
                            // cancellation or failure stay in the document.
                            DiagnosticMaterialJournal.AddToDocument(parent, material);
                            importedMaterials.Add(material);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Stops the whole loop. The summary then reports the import as cancelled
                        // along with the count that was added.
                        cancelled = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error fails only the current request. Materials already added
                        // from that request are kept.
                        failures.Add($"{Path.GetFileName(fileName)}: {ex.Message}");
                    }
                }
            }
            finally
            {
                UpdatingDisabled = wasUpdatingDisabled;
                IsEnabled = wasInputEnabled;
                progressWindow?.Close();
                cancellation.Dispose();
            }

            // After a context swap, nothing is reloaded or reported for the old context.
            if (!ReferenceEquals(Context, capturedContext))
                return;

            // The tree is rebuilt even when nothing was imported.
            LoadTreeFromContainer();
            if (importedMaterials.Count > 0)
            {
                // The first imported material becomes both the selection and the anchor for range
                // selection.
                var material = importedMaterials[0];
                SelectLibraryMaterial(material);
                materialSelectionAnchorIndex = GetMaterialThumbnailIndex(material);
                UpdateMaterialSelectionVisuals();
                ShowMaterialParameters(material);
                Global.RepaintAllViews();
            }
            if (failures.Count > 0)
            {
                MessageBox.Show(UICallback.GetMainWindow() as Avalonia.Controls.Window, $"Some material files could not be loaded:{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine, failures)}", "Load MDL Material", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, width: 520);
            }
            if (modulePathWillBeImported)
            {
                // Shown only for MDL imports. At most 12 warnings are listed, and the rest are
                // counted; for example, 15 warnings show 12 lines plus "...and 3 more warnings."
                MessageBox.Show(
                    UICallback.GetMainWindow() as Avalonia.Controls.Window,
                    $"{(cancelled ? "Import cancelled. " : string.Empty)}Imported {importedMaterials.Count} material(s).{Environment.NewLine}{Environment.NewLine}Saved {savedMaterialCount} reusable material file(s) to Created Materials. Saved {savedPreviewCount} preview bitmap(s).{Environment.NewLine}{Environment.NewLine}Texture bake resolution: {mdlTextureResolution} × {mdlTextureResolution}.{Environment.NewLine}{Environment.NewLine}MDL is converted to a PBR approximation, not an exact copy of the original shader. Procedural maps are baked over UV 0-1. View-dependent flakes/iridescence, emission, displacement and volume scattering are not fully reproduced. Transmissive materials use solid glass; review Thin Glass if appropriate. Baked maps remain in the MDL Imports folder beside your saved materials. Source MDL files are not changed.{(warnings.Count == 0 ? string.Empty : $"{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine, warnings.Take(12))}{(warnings.Count > 12 ? $"\n...and {warnings.Count - 12} more warnings." : string.Empty)}")}",
                    "MDL Import Summary",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.None,
                    width: 520);
            }
        }

        /// <summary>
        /// Proceeds only when the sender is the control recorded as the drag source and its Tag
        /// holds a material or a library choice.
        /// </summary>
        private async void MaterialList_Thumbnails_PointerReleased(object sender, PointerEventArgs e)
        {
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                return;
            if (sender is not Control dragSource ||
                !ReferenceEquals(dragSource, materialDragSource) ||
                dragSource.Tag is not (IwMaterial or MaterialLibraryChoice))
                return;

            var libraryChoice = dragSource.Tag as MaterialLibraryChoice;
            // A library choice supplies its Source material. Otherwise the Tag itself is the
            // material.
            var material = libraryChoice?.Source ?? (IwMaterial)dragSource.Tag;
            var position = e.GetPosition(dragSource);
            // The drag is ignored only when the movement on both axes stays below the system drag
            // distances. Movement past either threshold starts a drag.
            if (Math.Abs(position.X - materialDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - materialDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // The source is cleared and pointer capture released before the drag begins, so this
            // handler does not start a second drag for the same press.
            materialDragSource = null;
            MaterialReferenceInteraction.ClearHover();
            e.Pointer.Capture(null);
            // DoDragDropAsync needs the original press event, so without it no drag can start.
            if (materialDragPress is null)
                return;

            var data = new DataTransfer();
            // The identifier flags a library drag whenever the source is not a Button, and carries
            // the choice's variant when there is one.
            data.Add(DataTransferItem.Create(MaterialDragFormat,
                CreateMaterialDragIdentifier(material, dragSource is not Button, libraryChoice?.Variant)));
            e.Handled = true;
            try
            {
                // Stays true for the whole drag. The finally block resets it, clears the source
                // again and removes any drop hover, even when the drag throws.
                IsMaterialDragActive = true;
                RecordMaterialDragDiagnostic($"drag started: source={dragSource.GetType().Name} library={dragSource is not Button} materialValid={ResolveDraggedMaterial(CreateMaterialDragIdentifier(material, dragSource is not Button, libraryChoice?.Variant)) is not null}");
                var effect = await DragDrop.DoDragDropAsync(materialDragPress, data, DragDropEffects.Copy);
                RecordMaterialDragDiagnostic($"drag completed: effect={effect}");
            }
            catch (Exception ex)
            {
                RecordMaterialDragDiagnostic("drag failed: " + ex.ToString());
                // The exception is rethrown after the diagnostic record, so logging does not
                // swallow the failure.
                throw;
            }
            finally
            {
                IsMaterialDragActive = false;
                materialDragSource = null;
                ClearMaterialDropHover();
            }
        }

        [PersistedEnum("psiw.avaloniaui.materialviewer.materialtopologyselection")]
        private enum MaterialTopologySelection
        {
            Edge,
            Vertex
        }

    }
}
