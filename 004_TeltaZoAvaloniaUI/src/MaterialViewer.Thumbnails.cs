/*
 * Builds and maintains the clickable tiles that show materials: each tile is a bordered button
 * holding a preview image and a name, with the material stored in Tag so every handler can recover
 * it from its sender. Preview images fall back in turn from a stored preview bitmap, to the
 * diffuse texture, to a one-pixel color swatch, and the tool tip follows the same order. Tiles
 * subscribe to their material definition's Changed event and are refreshed on the UI thread.
 * Clicks and right presses edit the shared selectedMaterials set and materialSelectionAnchorIndex,
 * which UpdateMaterialSelectionVisuals mirrors into tile borders and toolbar buttons. Left press,
 * move and release share drag fields that start a copy drag-drop once the pointer moves far
 * enough, and menu actions use the selection, falling back to the clicked tile when nothing is
 * selected.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Teltazo.SolidsSharp.Core;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using SolidWorks.Interop.sldworks;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Input;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PowerSurfacing.Automation;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Teltazo.AvaloniaUI;


public partial class MaterialViewer : ToolWindow
{


    /// <summary>
    /// Builds Border &gt; Button &gt; StackPanel(preview Border &gt; Image, TextBlock). Both the
    /// outer border and the button carry the material in Tag, because the hover handlers are
    /// attached to the border while the click, press and drag handlers are on the button. This
    /// method does not add the tile to materialThumbnails, which selection, index lookup and
    /// refresh all iterate.
    /// </summary>
    private MaterialThumbnail CreateMaterialThumbnail(IwMaterial material, double iconSize)
    {
        var border = new Border
        {
            Margin = new Thickness(4),
            Padding = new Thickness(4),
            BorderThickness = new Thickness(1),
            Tag = material
        };
        // Resource references are used instead of fixed brushes, so the background and border
        // follow changes to the named resources; UpdateMaterialSelectionVisuals later swaps the
        // border key to show selection.
        border.SetResourceReference(Border.BackgroundProperty, "ApplicationAlternateSurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "ApplicationBorderBrush");

        var button = new Button
        {
            Tag = material,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            [ToolTip.TipProperty] = $"{GetMaterialName(material)}\nDrag onto an object in the viewport or Scene panel to apply this material."
        };
        button.Click += MaterialThumbnail_Click;
        button.DoubleTapped += MaterialThumbnail_MouseDoubleClick;
        border.PointerEntered += MaterialThumbnail_MouseEnter;
        border.PointerExited += MaterialThumbnail_MouseLeave;
        // Two separate handlers route right presses to selection and left presses to drag
        // tracking. Both are bubble handlers; the left one also sees presses the button handled.
        button.AddHandler(InputElement.PointerPressedEvent, (s, e) =>
        {
            if (e.GetCurrentPoint(null).Properties.IsRightButtonPressed) MaterialThumbnail_PreviewMouseRightButtonDown(s, e);
        }, RoutingStrategies.Bubble, false);
        button.AddHandler(InputElement.PointerPressedEvent, (s, e) =>
        {
            if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) MaterialThumbnail_PreviewMouseLeftButtonDown(s, e);
        }, RoutingStrategies.Bubble, true);
        // Release only clears the drag source; materialDragPress stays set, so the move handler's
        // left-button check is what stops a drag after release.
        button.AddHandler(InputElement.PointerReleasedEvent, MaterialThumbnail_PreviewMouseLeftButtonUp, RoutingStrategies.Bubble, false);
        button.AddHandler(InputElement.PointerMovedEvent, MaterialThumbnail_PreviewMouseMove, RoutingStrategies.Bubble, false);
        // Each tile gets its own context menu whose items are tagged with this tile's material.
        button.ContextMenu = CreateMaterialContextMenu(material);

        var content = new StackPanel { Orientation = Orientation.Vertical };
        var preview = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Gray,
            Background = Brushes.DimGray,
            [ToolTip.TipProperty] = GetDiffusePreviewToolTip(material)
        };
        var image = new Image
        {
            Source = CreateDiffusePreviewSource(material),
            Stretch = Avalonia.Media.Stretch.Uniform
        };
        preview.Child = image;

        var label = new TextBlock
        {
            Text = GetMaterialName(material),
            Margin = new Thickness(0, 4, 0, 0),
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.Wrap
        };

        content.Children.Add(preview);
        content.Children.Add(label);
        button.Content = content;
        border.Child = button;

        // The definition is observed once per distinct instance, so tiles sharing a definition
        // share one Changed subscription.
        var thumbnail = new MaterialThumbnail(material, border, preview, image, label);
        ObserveMaterialDefinition(material?.MaterialDef);
        // Sizes are applied after the tree is built because ResizeMaterialThumbnail reaches into
        // the preview, label and outer border.
        ResizeMaterialThumbnail(thumbnail, iconSize);
        return thumbnail;
    }



    /// <summary>
    /// Every item except "Unhide All" carries the tile's material in Tag, so its handler knows
    /// which tile was right-clicked; "Unhide All" does not depend on a material. The order of
    /// Items.Add calls is the menu layout: edit, quick settings and UV mapping, then selection
    /// inversion, then the visibility group, then the four assignment targets.
    /// </summary>
    private Avalonia.Controls.ContextMenu CreateMaterialContextMenu(IwMaterial material)
    {
        var editMenuItem = new MenuItem
        {
            Header = "Edit Material...",
            Tag = material
        };
        editMenuItem.Click += MaterialThumbnail_EditMenuItem_Click;

        var quickSettingsMenu = new MenuItem
        {
            Header = "Quick Settings...",
            Tag = material
        };
        quickSettingsMenu.Click += MaterialThumbnail_QuickSettingsMenuItem_Click;

        var invertSelectionMenu = new MenuItem
        {
            Header = "Invert Material Selection",
            Tag = material
        };
        invertSelectionMenu.Click += MaterialThumbnail_InvertSelectionMenuItem_Click;

        var isolateSelectionMenu = new MenuItem
        {
            Header = "Isolate Selected Materials",
            Tag = material
        };
        isolateSelectionMenu.Click += MaterialThumbnail_IsolateSelectionMenuItem_Click;

        var hideReferencesMenu = new MenuItem
        {
            Header = "Hide Selected Materials",
            Tag = material
        };
        hideReferencesMenu.Click += MaterialThumbnail_HideReferencesMenuItem_Click;

        var showReferencesMenu = new MenuItem
        {
            Header = "Unhide Selected",
            Tag = material
        };
        showReferencesMenu.Click += MaterialThumbnail_ShowReferencesMenuItem_Click;

        var showAllReferencesMenu = new MenuItem
        {
            Header = "Unhide All"
        };
        showAllReferencesMenu.Click += MaterialThumbnail_ShowAllReferencesMenuItem_Click;

        var materialAllFacesMenuItem = new MenuItem
        {
            Header = "Assign to all faces of selected objects",
            Tag = material
        };
        materialAllFacesMenuItem.Click += MaterialThumbnail_AssignAllFacesMenuItem_Click;

        var materialSelectedFacesMenuItem = new MenuItem
        {
            Header = "Assign to selected faces",
            Tag = material
        };
        materialSelectedFacesMenuItem.Click += MaterialThumbnail_AssignSelectedFacesMenuItem_Click;

        var materialSelectedEdgesMenuItem = new MenuItem
        {
            Header = "Assign to selected edges",
            [ToolTip.TipProperty] = "Set this material on the selected edges.",
            Tag = material
        };
        materialSelectedEdgesMenuItem.Click += MaterialThumbnail_AssignSelectedEdgesMenuItem_Click;

        var materialSelectedVerticesMenuItem = new MenuItem
        {
            Header = "Assign to selected vertices",
            [ToolTip.TipProperty] = "Set this material on the selected vertices.",
            Tag = material
        };
        materialSelectedVerticesMenuItem.Click += MaterialThumbnail_AssignSelectedVerticesMenuItem_Click;

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(editMenuItem);
        contextMenu.Items.Add(quickSettingsMenu);
        var uvMapMenuItem = new MenuItem
        {
            Header = "UV Mapping",
            Tag = material
        };
        uvMapMenuItem.Click += UvMap_Click;
        contextMenu.Items.Add(uvMapMenuItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(invertSelectionMenu);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(isolateSelectionMenu);
        contextMenu.Items.Add(hideReferencesMenu);
        contextMenu.Items.Add(showReferencesMenu);
        contextMenu.Items.Add(showAllReferencesMenu);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(materialAllFacesMenuItem);
        contextMenu.Items.Add(materialSelectedFacesMenuItem);
        contextMenu.Items.Add(materialSelectedEdgesMenuItem);
        contextMenu.Items.Add(materialSelectedVerticesMenuItem);
        return contextMenu;
    }



    /// <summary>
    /// Keeps the press event itself, because DoDragDropAsync needs the triggering press; the cast
    /// yields null for any other event type, and the move handler then treats it as no press. The
    /// start point is taken relative to the pressed control so later positions can be compared in
    /// the same coordinates.
    /// </summary>
    private void MaterialThumbnail_PreviewMouseLeftButtonDown(object sender, PointerEventArgs e)
    {
        materialDragPress = e as PointerPressedEventArgs;
        materialDragSource = sender as Control;
        materialDragStartPoint = e.GetPosition(materialDragSource);
    }



    private void MaterialThumbnail_PreviewMouseLeftButtonUp(object sender, PointerEventArgs e)
    {
        materialDragSource = null;
    }


    /// <summary>
    /// Starts a drag only while a primary pointer recorded by a left press still holds the left
    /// button; otherwise it drops the drag source and returns.
    /// </summary>
    private async void MaterialThumbnail_PreviewMouseMove(object sender, PointerEventArgs e)
    {
        if (materialDragPress?.Pointer is not { } pointer ||
            !pointer.IsPrimary ||
            !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
        {
            materialDragSource = null;
            return;
        }

        // The sender is preferred and the recorded source is the fallback; the delta is measured
        // in that control's coordinates, matching how the start point was recorded.
        var source = sender as Control ?? materialDragSource;
        var position = e.GetPosition(source);
        var delta = position - materialDragStartPoint;
        if (source == null ||
            source.Tag is not IwMaterial material)
            return;

        const double dragThreshold = 8;
        // Either axis alone can trigger the drag: from a start of (10,10), a move to (17,18) gives
        // a Y delta of 8 and starts it, while (17,17) does not.
        if (Math.Abs(delta.X) >= dragThreshold ||
            Math.Abs(delta.Y) >= dragThreshold)
        {
            // The source is cleared and the event marked handled before the await, so further move
            // events during the drag do not start a second one.
            materialDragSource = null;
            e.Handled = true;

            // The tile carries the material the same way the library tiles do: the format the
            // viewport and the scene tree read on drop (MaterialDragFormat), holding the material's
            // GUID. A scene tile is not a library entry, so no variant travels with it.
            if (materialDragPress is null)
                return;
            var dataObject = new DataTransfer();
            dataObject.Add(DataTransferItem.Create(
                MaterialDragFormat,
                CreateMaterialDragIdentifier(material, fromLibrary: false)));
            // The handler is async void because it is an event handler; the awaited call returns
            // once the drag-drop operation ends.
            await DragDrop.DoDragDropAsync(materialDragPress, dataObject, DragDropEffects.Copy);
        }
    }


    /// <summary>
    /// Prefers the definition's MaterialName when it is not blank, then material.Name, then a fixed
    /// text; a MaterialName of "  " with a null Name gives "Unnamed material".
    /// </summary>
    internal static string GetMaterialName(IwMaterial material)
    {
        return string.IsNullOrWhiteSpace(material?.MaterialDef?.MaterialName) ?
            material?.Name ?? "Unnamed material" :
            material.MaterialDef.MaterialName;
    }


    /// <summary>
    /// A null bitmap or an ExternalException during conversion yields null, which lets
    /// CreateDiffusePreviewSource fall through to its next source.
    /// </summary>
    private static BitmapSource CreateBitmapSource(SkiaSharp.SKBitmap bitmap)
    {
        if (bitmap == null)
            return null;

        try
        {
            var source = BitmapSource.FromBitmap(bitmap);
            source.Freeze();
            return source;
        }
        catch (ExternalException)
        {
            return null;
        }
    }


    /// <summary>
    /// Follows the same order as CreateDiffusePreviewSource. A diffuse texture with neither a file
    /// name nor an in-memory stream is skipped, and the text then depends only on whether a
    /// definition exists.
    /// </summary>
    private static string GetDiffusePreviewToolTip(IwMaterial material)
    {
        if (MaterialPreviewImages.Get(material) != null)
            return "PBR material preview";

        var diffuseTexture = material?.MaterialDef?.GetTexture(IwMaterialTextureSlot.Diffuse);
        if (diffuseTexture != null)
        {
            if (!string.IsNullOrWhiteSpace(diffuseTexture.FileName))
                return $"Diffuse map: {diffuseTexture.FileName}";
            if (diffuseTexture.MemStreamOfFile != null)
                return "Diffuse map";
        }

        return material?.MaterialDef == null ? "No base-color map or color" : "Base color";
    }


    /// <summary>
    /// Fallback chain: stored preview image, then diffuse texture, then a solid color. The last
    /// step always returns a bitmap, so a tile always has some image.
    /// </summary>
    internal static BitmapSource CreateDiffusePreviewSource(IwMaterial material)
    {
        var definition = material?.MaterialDef;
        if (CreateBitmapSource(MaterialPreviewImages.Get(material)) is { } previewImage)
            return previewImage;

        if (CreateTextureBitmapSource(definition?.GetTexture(IwMaterialTextureSlot.Diffuse)) is { } diffuseImage)
            return diffuseImage;

        return CreateColorBitmap(GetPrimaryDisplayColor(definition));
    }


    /// <summary>
    /// Uses the same primary color as the color preview, converted to bytes with the same clamping
    /// and rounding.
    /// </summary>
    private static Avalonia.Media.IBrush CreateMaterialSwatchBrush(IwMaterial material)
    {
        var color = GetPrimaryDisplayColor(material?.MaterialDef);
        return new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.FromRgb(ToColorByte(color.x), ToColorByte(color.y), ToColorByte(color.z)));
    }


    /// <summary>
    /// BaseColorFactor, when present, is treated as linear and converted to sRGB; DiffuseColor is
    /// used as it stands; white is used when neither exists. A base factor of 0.5 becomes about
    /// 0.735, which ToColorByte turns into 188.
    /// </summary>
    private static IwVector3d GetPrimaryDisplayColor(IwMaterialDefinition? definition)
    {
        if (definition?.BaseColorFactor is { } baseColorFactor)
            return LinearToSrgb(new IwVector3d(baseColorFactor.x, baseColorFactor.y, baseColorFactor.z));

        return definition?.DiffuseColor ?? new IwVector3d(1, 1, 1);
    }


    private void ObserveMaterialDefinition(IwMaterialDefinition? definition)
    {
        // HashSet.Add returns false for a definition already observed, which prevents a second
        // subscription and a doubled refresh.
        if (definition != null && observedMaterialDefinitions.Add(definition))
            definition.Changed += MaterialDefinition_Changed;
    }


    /// <summary>
    /// Unsubscribes every observed definition and empties the set, so a later
    /// ObserveMaterialDefinition call can subscribe again.
    /// </summary>
    private void StopObservingMaterialDefinitions()
    {
        foreach (var definition in observedMaterialDefinitions)
            definition.Changed -= MaterialDefinition_Changed;
        observedMaterialDefinitions.Clear();
    }


    /// <summary>
    /// Changed may be raised off the UI thread; updates run directly when already on the dispatcher
    /// thread and are posted otherwise, since they touch controls. The sender is passed along so
    /// only matching tiles are refreshed.
    /// </summary>
    private void MaterialDefinition_Changed(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess())
            UpdateThumbnails(sender);
        else
            Dispatcher.Post(() => UpdateThumbnails(sender));
    }


    /// <summary>
    /// Refreshes the tiles that show the changed definition (all tiles when the sender is not a
    /// definition): preview image and its tool tip, and the label.
    /// </summary>
    private void UpdateThumbnails(object? sender)
    {
        var changedDefinition = sender as IwMaterialDefinition;
        foreach (var thumbnail in materialThumbnails)
        {
            var material = thumbnail.Material;
            // Tiles are matched to the changed definition by reference, not by equality; a sender
            // that is not a definition refreshes every tile with a material.
            if (material is null ||
                changedDefinition is not null && !ReferenceEquals(material.MaterialDef, changedDefinition))
                continue;
            thumbnail.Image.Source = CreateDiffusePreviewSource(material);
            ToolTip.SetTip(thumbnail.PreviewBorder, GetDiffusePreviewToolTip(material));
            thumbnail.Label.Text = GetMaterialName(material);
        }
    }


    /// <summary>
    /// An in-memory stream is preferred over the file path. Any exception, including a failing
    /// decode or a relative path rejected by the absolute Uri, yields null so the caller moves on
    /// to the color swatch.
    /// </summary>
    private static BitmapSource? CreateTextureBitmapSource(IwTextureMap? texture)
    {
        if (texture is null)
            return null;

        try
        {
            if (texture.MemStreamOfFile != null)
            {
                // The shared stream's position is restored in finally, so other readers see it
                // where they left it even if decoding throws.
                var originalPosition = texture.MemStreamOfFile.Position;
                try
                {
                    texture.MemStreamOfFile.Position = 0;
                    // The content is copied into a separate stream so the decoded image does not
                    // read from the texture's own stream; this copy is disposed on return.
                    using var memoryStream = new MemoryStream();
                    texture.MemStreamOfFile.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return CreateBitmapImage(memoryStream);
                }
                finally
                {
                    texture.MemStreamOfFile.Position = originalPosition;
                }
            }

            if (!string.IsNullOrWhiteSpace(texture.FileName) && File.Exists(texture.FileName))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the file is not kept open
                // after the image is built.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(texture.FileName, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
        catch (Exception)
        {
            return null;
        }

        return null;
    }


    private static BitmapImage CreateBitmapImage(Stream stream)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad is needed here because the caller disposes the stream right after this returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }


    /// <summary>
    /// Produces a 1×1 opaque bitmap that the Uniform-stretched Image scales up to fill the preview.
    /// Bgra32 stores bytes as blue, green, red, alpha, so z, y and x are written in reverse; a null
    /// color gives gray 0.4, that is 102 on each channel. The stride equals the four bytes of the
    /// single pixel.
    /// </summary>
    private static BitmapSource CreateColorBitmap(IwVector3d? color)
    {
        var values = color ?? new IwVector3d(0.4, 0.4, 0.4);
        var pixels = new byte[]
        {
            ToColorByte(values.z),
            ToColorByte(values.y),
            ToColorByte(values.x),
            255
        };
        var image = BitmapSource.Create(
            1,
            1,
            96,
            96,
            PixelFormat.Bgra32,
            null,
            pixels,
            pixels.Length);
        image.Freeze();
        return image;
    }


    private static IwVector3d LinearToSrgb(IwVector3d color)
    {
        return new IwVector3d(
            LinearToSrgb(color.x),
            LinearToSrgb(color.y),
            LinearToSrgb(color.z));
    }


    /// <summary>
    /// Standard sRGB transfer function on a value clamped to 0..1: 0.002 takes the linear branch
    /// and gives about 0.0258, while 0.5 takes the power branch and gives about 0.735.
    /// </summary>
    private static double LinearToSrgb(double value)
    {
        value = Math.Clamp(value, 0, 1);
        return value <= 0.0031308
            ? value * 12.92
            : 1.055 * Math.Pow(value, 1.0 / 2.4) - 0.055;
    }

    private static byte ToColorByte(double component)
    {
        // NaN and infinities map to 0, which Math.Clamp alone would not handle for NaN.
        if (double.IsNaN(component) || double.IsInfinity(component))
            return 0;

        // 0.4 becomes 102 and values above 1 saturate at 255.
        return (byte)Math.Round(Math.Clamp(component, 0, 1) * 255);
    }


    /// <summary>
    /// The label shares the preview width so long names wrap or end in an ellipsis inside the tile.
    /// The outer width adds 10: 4 padding and 1 border on each side.
    /// </summary>
    private static void ResizeMaterialThumbnail(MaterialThumbnail thumbnail, double iconSize)
    {
        thumbnail.PreviewBorder.Width = iconSize;
        thumbnail.PreviewBorder.Height = iconSize;
        thumbnail.Label.Width = iconSize;
        thumbnail.Border.Width = iconSize + 10;
    }


    /// <summary>
    /// Tiles not found in materialThumbnails are ignored, since the range logic indexes that list.
    /// </summary>
    private void MaterialThumbnail_Click(object sender, RoutedEventArgs e)
    {
        var material = (sender as Button)?.Tag as IwMaterial;
        var materialIndex = GetMaterialThumbnailIndex(material);
        if (material == null || materialIndex < 0)
            return;

        // Ordinary clicks select material exclusively. Ctrl preserves the set
        // and toggles this material; Shift extends from the last clicked tile.
        ClearLibrarySelection();
        var modifiers = Keyboard.Modifiers;
        var rangeModifier = modifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift);
        var toggleModifier = modifiers.HasFlag(Avalonia.Input.KeyModifiers.Control);

        // Shift without Ctrl replaces the selection with the range; Shift with Ctrl adds the range
        // to it. The anchor does not move here, so repeated Shift-clicks pivot on the same tile:
        // anchor 2 and a click on 5 select tiles 2 to 5.
        if (rangeModifier && materialSelectionAnchorIndex >= 0 &&
            materialSelectionAnchorIndex < materialThumbnails.Count)
        {
            if (!toggleModifier)
                selectedMaterials.Clear();

            var firstIndex = Math.Min(materialSelectionAnchorIndex, materialIndex);
            var lastIndex = Math.Max(materialSelectionAnchorIndex, materialIndex);
            for (var index = firstIndex; index <= lastIndex; index++)
                selectedMaterials.Add(materialThumbnails[index].Material);
        }
        else if (toggleModifier)
        {
            if (!selectedMaterials.Remove(material))
                selectedMaterials.Add(material);
            materialSelectionAnchorIndex = materialIndex;
        }
        else
        {
            selectedMaterials.Clear();
            selectedMaterials.Add(material);
            materialSelectionAnchorIndex = materialIndex;
        }

        UpdateMaterialSelectionVisuals();
        // The clicked material is shown when it is still selected; after a Ctrl-click that removed
        // it, the first remaining selected material is shown, or null when none remain.
        ShowMaterialParameters(GetSelectedMaterialForInspector(material));
    }

    /// <summary>
    /// Linear search by reference; -1 means the material has no tile.
    /// </summary>
    private int GetMaterialThumbnailIndex(IwMaterial material)
    {
        for (var index = 0; index < materialThumbnails.Count; index++)
        {
            if (ReferenceEquals(materialThumbnails[index].Material, material))
                return index;
        }

        return -1;
    }


    /// <summary>
    /// The toolbar buttons are enabled only when something is selected, and selected tiles get a
    /// 2-unit accent border.
    /// </summary>
    private void UpdateMaterialSelectionVisuals()
    {
        quickSettingsButton.IsEnabled = selectedMaterials.Count > 0;
        uvMapButton.IsEnabled = selectedMaterials.Count > 0;
        foreach (var thumbnail in materialThumbnails)
        {
            var selected = selectedMaterials.Contains(thumbnail.Material);
            thumbnail.Border.BorderThickness = new Thickness(selected ? 2 : 1);
            thumbnail.Border.SetResourceReference(
                Border.BorderBrushProperty,
                selected ? "ApplicationAccentBrush" : "ApplicationBorderBrush");
        }
    }


    private IwMaterial GetSelectedMaterialForInspector(IwMaterial preferredMaterial = null)
    {
        if (preferredMaterial != null && selectedMaterials.Contains(preferredMaterial))
            return preferredMaterial;

        return selectedMaterials.FirstOrDefault();
    }


    /// <summary>
    /// With an empty selection the clicked material becomes the selection, with visuals and
    /// inspector updated, so the action applies to it. With a non-empty selection the clicked
    /// material is ignored, even if it is not selected. A copy is returned so later selection
    /// changes do not alter the list the action holds.
    /// </summary>
    private List<IwMaterial> GetSelectedMaterialsForAction(IwMaterial fallbackMaterial)
    {
        if (selectedMaterials.Count == 0 && fallbackMaterial != null)
        {
            selectedMaterials.Add(fallbackMaterial);
            materialSelectionAnchorIndex = GetMaterialThumbnailIndex(fallbackMaterial);
            UpdateMaterialSelectionVisuals();
            ShowMaterialParameters(fallbackMaterial);
        }

        return [.. selectedMaterials];
    }


    /// <summary>
    /// Reads Tag from the outer border, the sender of the hover events.
    /// </summary>
    private void MaterialThumbnail_MouseEnter(object sender, PointerEventArgs e)
    {
        MaterialReferenceInteraction.SetHover((sender as Control)?.Tag as IwMaterial);
    }


    private void MaterialThumbnail_MouseLeave(object sender, PointerEventArgs e)
    {
        MaterialReferenceInteraction.ClearHover();
    }


    /// <summary>
    /// Right-pressing an unselected tile makes it the sole selection before the context menu opens;
    /// right-pressing a selected tile keeps a multi-selection intact.
    /// </summary>
    private void MaterialThumbnail_PreviewMouseRightButtonDown(object sender, PointerEventArgs e)
    {
        var material = (sender as Control)?.Tag as IwMaterial;
        if (material == null || selectedMaterials.Contains(material))
            return;

        ClearLibrarySelection();
        selectedMaterials.Clear();
        selectedMaterials.Add(material);
        materialSelectionAnchorIndex = GetMaterialThumbnailIndex(material);
        UpdateMaterialSelectionVisuals();
        ShowMaterialParameters(material);
    }


    private void MaterialThumbnail_MouseDoubleClick(object sender, TappedEventArgs e)
    {
        var material = (sender as Control)?.Tag as IwMaterial;
        OpenMaterialEditWindow(GetSelectedMaterialsForAction(material));
    }


    private void MaterialThumbnail_EditMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var material = (sender as MenuItem)?.Tag as IwMaterial;
        OpenMaterialEditWindow(GetSelectedMaterialsForAction(material));
    }


    /// <summary>
    /// Uses the selection without a fallback; UpdateMaterialSelectionVisuals enables this button
    /// only when the selection is non-empty.
    /// </summary>
    private void QuickMaterialSettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        OpenMaterialQuickSettings([.. selectedMaterials]);
    }


    private void MaterialThumbnail_QuickSettingsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var material = (sender as MenuItem)?.Tag as IwMaterial;
        OpenMaterialQuickSettings(GetSelectedMaterialsForAction(material));
    }
}
