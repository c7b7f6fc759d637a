/*
 * Lets the user choose two folders (a material library and a render output folder) and the default
 * display colors, and applies those choices. The folder handlers open a folder dialog that starts
 * at the stored path. A chosen path is handed to its store, and the text box and reset button are
 * refreshed only when the store accepts it. Every color handler opens a ColorDialogExtension 30
 * units right and below the window's top-left corner, starting on the current
 * Global.PlatformSettings value. On OK it converts the choice back with ToIwColor and writes it to
 * that setting before calling UpdateDialogColors. Some handlers also recolor and invalidate the
 * mesh, SubD or Brep objects returned by GetAllEditingSelectedOrHoveredObjects, and for SubD and
 * Brep face colors the default changes only when no such object exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.VPGATopLevelObjects;

using Avalonia.Controls.Primitives;
using Avalonia.Layout;

using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfApplicationSettingsWindow : ApplicationWindow
    {

        /// <summary>
        /// Opens a folder picker starting at the current materials path and gives a non-blank
        /// choice to MaterialDirectoryStore. If the store rejects it, a warning is shown and the
        /// display is not refreshed; only accepted paths reach RefreshMaterialsDirectory.
        /// </summary>
        private void ChooseMaterialsDirectory_Click(object sender, RoutedEventArgs e)
        {
            // The using declaration disposes the dialog on every exit from this method, including
            // both early returns. A null stored path becomes an empty string, so SelectedPath is
            // never assigned null.
            using var folderDialog = new FolderBrowserDialog
            {
                Description = "Choose the library folder for created and reusable material files.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = MaterialDirectoryStore.DirectoryPath ?? string.Empty,
            };

            // Cancelling and a blank or whitespace-only selection such as "  " are handled the
            // same way: the method returns without calling the store.
            if (folderDialog.ShowDialog(this) != Teltazo.AvaloniaUI.DialogResult.OK
                || string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
            {
                return;
            }

            // SetDirectory's boolean result decides the outcome. When it is false, the method
            // shows the warning and returns before the refresh.
            if (!MaterialDirectoryStore.SetDirectory(folderDialog.SelectedPath))
            {
                MessageBox.Show(this,
                    "The selected Created Materials folder is not a valid directory.",
                    "Folders Used",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None,
                    520d);

                return;
            }

            // Runs only after SetDirectory returns true, so the text box shows the path the store
            // now reports.
            RefreshMaterialsDirectory();
        }

        /// <summary>
        /// Puts the store back on its default and then refreshes, so the text box shows the store's
        /// path and the reset button's state follows IsUsingDefault.
        /// </summary>
        private void UseDefaultMaterialsDirectory_Click(object sender, RoutedEventArgs e)
        {
            MaterialDirectoryStore.UseDefault();
            RefreshMaterialsDirectory();
        }

        /// <summary>
        /// Copies the store's current state into the materials text box and reset button. It
        /// returns silently when either control is null, so calling it while those named controls
        /// are unassigned does nothing.
        /// </summary>
        private void RefreshMaterialsDirectory()
        {
            if (MaterialsDirectoryTextBox == null || UseDefaultMaterialsDirectoryButton == null)
            {
                return;
            }

            MaterialsDirectoryTextBox.Text = MaterialDirectoryStore.DirectoryPath ?? string.Empty;
            // The reset button is enabled only while the store is not on its default. For example,
            // right after UseDefault sets IsUsingDefault to true, the button is disabled.
            UseDefaultMaterialsDirectoryButton.IsEnabled = MaterialDirectoryStore.IsUsingDefault == false;
        }

        /// <summary>
        /// Follows the same flow as the materials picker, but with RenderFilesDirectoryStore. A
        /// rejected path shows the render-files warning, and an accepted one refreshes the
        /// render-files controls.
        /// </summary>
        private void ChooseRenderFilesDirectory_Click(object sender, RoutedEventArgs e)
        {
            using var folderDialog = new FolderBrowserDialog
            {
                Description = "Choose the folder where rendered images will be saved.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = RenderFilesDirectoryStore.DirectoryPath ?? string.Empty,
            };

            // Cancel or a blank selection leaves RenderFilesDirectoryStore untouched.
            if (folderDialog.ShowDialog(this) != Teltazo.AvaloniaUI.DialogResult.OK
                || string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
            {
                return;
            }

            if (!RenderFilesDirectoryStore.SetDirectory(folderDialog.SelectedPath))
            {
                MessageBox.Show(this,
                    "The selected render-files folder is not a valid directory.",
                    "Folders Used",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None,
                    520d);

                return;
            }

            RefreshRenderFilesDirectory();
        }

        /// <summary>
        /// Clears the stored render folder instead of restoring a default, then refreshes so the
        /// empty state is shown.
        /// </summary>
        private void ClearRenderFilesDirectory_Click(object sender, RoutedEventArgs e)
        {
            RenderFilesDirectoryStore.Clear();
            RefreshRenderFilesDirectory();
        }

        /// <summary>
        /// Shows the stored render path, with null displayed as empty. It returns early when either
        /// control is null.
        /// </summary>
        private void RefreshRenderFilesDirectory()
        {
            if (RenderFilesDirectoryTextBox == null || ClearRenderFilesDirectoryButton == null)
            {
                return;
            }

            var storedDirectory = RenderFilesDirectoryStore.DirectoryPath;
            RenderFilesDirectoryTextBox.Text = storedDirectory ?? string.Empty;
            // The clear button is enabled only when the stored path has visible characters. A
            // null, "" or "  " path disables it, because there is nothing to clear.
            ClearRenderFilesDirectoryButton.IsEnabled = string.IsNullOrWhiteSpace(storedDirectory) == false;
        }

        /// <summary>
        /// Sets the sketch vertex default color, using the pattern shared by most handlers below.
        /// The (int) casts truncate the window position, so Left 100.7 gives an x of 130. Nothing
        /// is written unless the dialog returns OK.
        /// </summary>
        private void SketchVertColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Vertex Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            // The dialog works with a System.Drawing color, so the stored color is converted with
            // ToSystemDrawing here and converted back with ToIwColor after OK.
            dialog.Color = Global.PlatformSettings.SketchVertexDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            // A new 256-entry array is assigned on every opening, so custom colors picked in an
            // earlier opening are not passed back into the dialog by this code.
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK )
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchVertexDefaultColor = selectedColor;
                // Called after the setting is written, so UpdateDialogColors reads the new value.
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes only the sketch section edge default and then updates the dialog colors. No
        /// existing object is recolored here.
        /// </summary>
        private void SketchSectionEdgeColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Section Edge Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SketchSectionEdgeDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchSectionEdgeDefaultColor = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes only the sketch section vertex default after OK.
        /// </summary>
        private void SketchSectionVertColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Section Vertex Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SketchSectionVertexDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchSectionVertexDefaultColor = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes only the sketch constrained edge default after OK.
        /// </summary>
        private void SketchConstrainedLineColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Constrained Edge Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SketchConstrainedEdgeDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchConstrainedEdgeDefaultColor = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes only the sketch constrained vertex default after OK.
        /// </summary>
        private void SketchConstrainedVertColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Constrained Vertex Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SketchConstrainedVertexDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchConstrainedVertexDefaultColor = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Mesh color always updates the default first and then applies it to every editing,
        /// selected or hovered VPGAMeshObject. Unlike the SubD and Brep handlers, the default
        /// changes even when meshes are affected.
        /// </summary>
        private void MeshColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Mesh Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.MeshDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.MeshDefaultColor = selectedColor;

                // The loop variable is named label, but it holds each VPGAMeshObject returned for
                // this type.
                var meshes = Global.GetAllEditingSelectedOrHoveredObjects<VPGAMeshObject>();
                foreach (var label in meshes)
                {
                    // Reads back the setting just written, which equals selectedColor.
                    // Invalidating AllGraphics makes each mesh's graphics be rebuilt with the new
                    // color.
                    label.ObjectColor = Global.PlatformSettings.MeshDefaultColor;
                    label.Invalidate(ValidationTypes.AllGraphics);
                }

                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Uses the same flow as the mesh color, applied to the back faces through
        /// ObjectColorBackFaces.
        /// </summary>
        private void MeshBackFaceColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Mesh Back Face Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.MeshDefaultBackFaceColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.MeshDefaultBackFaceColor = selectedColor;

                var meshes = Global.GetAllEditingSelectedOrHoveredObjects<VPGAMeshObject>();
                foreach (var label in meshes)
                {
                    label.ObjectColorBackFaces = Global.PlatformSettings.MeshDefaultBackFaceColor;
                    label.Invalidate(ValidationTypes.AllGraphics);
                }

                UpdateDialogColors();
            }
        }

        /// <summary>
        /// The chosen color goes to the editing, selected or hovered SubD objects if any exist.
        /// Only when none exist does it become SubDDefaultColor. For example, with two SubD objects
        /// selected, both are recolored, while the default and UpdateDialogColors are left alone.
        /// </summary>
        private void SubDColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "SubD Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SubDDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();

                IwTArray<VPGASubDObject> subDObjects = Global.GetAllEditingSelectedOrHoveredObjects<VPGASubDObject>();
                // The flag is set inside the loop, so it records whether the collection yielded at
                // least one object.
                bool subDObjectsExist = false;
                foreach (var sub in subDObjects)
                {
                    sub.ObjectColor = selectedColor;
                    sub.Invalidate(ValidationTypes.AllGraphics);
                    subDObjectsExist = true;
                }
                // Reached with false only when the loop ran zero times. In that case the default
                // is changed and the dialog colors are updated.
                if(subDObjectsExist == false )
                {
                    Global.PlatformSettings.SubDDefaultColor = selectedColor;
                    UpdateDialogColors();
                }
            }
        }

        /// <summary>
        /// Uses the same rule for SubD back faces: it recolors the SubD objects it finds, or
        /// changes SubDDefaultBackFaceColor only when there are none.
        /// </summary>
        private void SubDBackFaceColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "SubD Back Face Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SubDDefaultBackFaceColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                var subDObjects = Global.GetAllEditingSelectedOrHoveredObjects<VPGASubDObject>();
                bool subDObjectsExist = false;
                foreach (var sub in subDObjects)
                {
                    sub.ObjectColorBackFaces = selectedColor;
                    sub.Invalidate(ValidationTypes.AllGraphics);
                    subDObjectsExist = true;
                }
                if( subDObjectsExist == false )
                {
                    Global.PlatformSettings.SubDDefaultBackFaceColor = selectedColor;
                    UpdateDialogColors();
                }
            }
        }

        /// <summary>
        /// Writes only the sketch dimension default after OK.
        /// </summary>
        private void SketchDimensionColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Dimension Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SketchDimensionDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchDimensionDefaultColor = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes only the sketch constraint default after OK.
        /// </summary>
        private void SketchConstraintColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Constraint Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SketchConstraintDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchConstraintDefaultColor = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes only the sketch reference dimension default after OK.
        /// </summary>
        private void SketchReferenceDimensionColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Reference Dimension Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SketchReferenceDimensionDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchReferenceDimensionDefaultColor = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes only the sketch face default after OK.
        /// </summary>
        private void SketchFaceColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Face Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SketchFaceDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SketchFaceDefaultColor = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Applies the same either-or rule to Brep objects: found Breps get the color and are
        /// invalidated, and BrepDefaultColor changes only when none are returned.
        /// </summary>
        private void BrepColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Brep Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.BrepDefaultColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                IwTArray < VPGABrepObject > breps = Global.GetAllEditingSelectedOrHoveredObjects<VPGABrepObject>();
                bool breperSelected = false;
                foreach (var brep in breps)
                {
                    brep.ObjectColor = selectedColor;
                    brep.Invalidate(ValidationTypes.AllGraphics);
                    breperSelected = true;
                }
                if(breperSelected == false )
                {
                    Global.PlatformSettings.BrepDefaultColor = selectedColor;
                    UpdateDialogColors();
                }
            }
        }

        /// <summary>
        /// Applies the Brep either-or rule to ObjectColorBackFaces and BrepDefaultBackFaceColor.
        /// </summary>
        private void BrepBackFaceColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Brep Back Face Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.BrepDefaultBackFaceColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                var breps = Global.GetAllEditingSelectedOrHoveredObjects<VPGABrepObject>();
                bool breperSelected = false;
                foreach (var brep in breps)
                {
                    brep.ObjectColorBackFaces = selectedColor;
                    brep.Invalidate(ValidationTypes.AllGraphics);
                    breperSelected = true;
                }
                if(breperSelected == false )
                {
                    Global.PlatformSettings.BrepDefaultBackFaceColor = selectedColor;
                    UpdateDialogColors();
                }
            }
        }

        /// <summary>
        /// Cross hatch color always becomes the new default and is also pushed to each returned
        /// Brep through ObjecColorCrossHatch. Either way, UpdateDialogColors runs afterward.
        /// </summary>
        private void BrepCrossHatchColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Brep Cross Hatch Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.BrepCrossHatchColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.BrepCrossHatchColor = selectedColor;
                var breps = Global.GetAllEditingSelectedOrHoveredObjects<VPGABrepObject>();
                foreach (var brep in breps)
                {
                    brep.ObjecColorCrossHatch = Global.PlatformSettings.BrepCrossHatchColor;
                    brep.Invalidate(ValidationTypes.AllGraphics);
                }
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes the bottom background gradient color to BackgroundColorBottom after OK.
        /// </summary>
        private void BackgroundBottomColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Bottom Background Gradient Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.BackgroundColorBottom.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.BackgroundColorBottom = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes the top background gradient color to BackgroundColorTop after OK.
        /// </summary>
        private void BackgroundTopColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Top Background Gradient Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.BackgroundColorTop.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.BackgroundColorTop = selectedColor;
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Edits the shadow color nested under ViewportEffects. Here the dialog is disposed by a
        /// using declaration, and SolidColorOnly and CustomColors are not set, so they keep the
        /// dialog's own values.
        /// </summary>
        private void ViewportShadowColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            using var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Viewport Shadow Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.FullOpen = true;
            dialog.Color = Global.PlatformSettings.ViewportEffects.ShadowColor.ToSystemDrawing();
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                // The color is converted and stored in one step, with no further object updates.
                Global.PlatformSettings.ViewportEffects.ShadowColor = dialog.Color.ToIwColor();
                UpdateDialogColors();
            }
        }

        /// <summary>
        /// Writes the section color, updates the dialog colors, then repaints all views.
        /// </summary>
        private void SectionColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Section Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.SectionColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.SectionColor = selectedColor;
                UpdateDialogColors();
                // No object is recolored for this setting, so this repaint is the only redraw the
                // handler requests.
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Writes only the hover highlight default after OK, with no repaint or object update.
        /// </summary>
        private void HoverColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Hover Color");
            dialog.AllowFullOpen = true;
            dialog.AnyColor = true;
            dialog.SolidColorOnly = false;
            dialog.Color = Global.PlatformSettings.HoverColor.ToSystemDrawing();
            dialog.FullOpen = true;
            dialog.CustomColors = new int[256];
            if (dialog.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                var selectedColor = dialog.Color.ToIwColor();
                Global.PlatformSettings.HoverColor = selectedColor;
                UpdateDialogColors();
            }
        }
    }
}
