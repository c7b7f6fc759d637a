/*
 * Builds the collapsible Cryptomatte section of the render result window's post-process panel, and
 * wires number boxes to sliders for post-process adjustments. Expanding the section loads
 * Cryptomatte sources from the post-process cache, or from a per-frame JSON sidecar for
 * turntables, and catalogs them into groups. The user filters and checks names per group kind, or
 * picks a surface on the image; a mask is then decoded asynchronously, shown in RenderImage, and
 * can be saved as a PNG. The adjustment helpers keep a text box and slider in sync, clamp typed
 * values, store the slider value in postSettings and queue post-processing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI{

    public partial class WpfRenderResultWindow:ApplicationWindow{
        /// <summary>
        /// Holds the checkbox, slider and number box of one render-pass adjustment, as returned by
        /// RegisterAdjustment.
        /// </summary>
        sealed class RenderPassAdjustmentControls
        {
            internal CheckBox? Enabled{ get; init; }
            internal Slider? Strength { get; init; }
            internal WpfParsedPercentNumberBox? Value { get; init; }
        }
        void ConfigureCryptomatteTab(){
            // Captured once at setup. CryptomattePanelCanBeUsed compares it with the window's
            // current postCache, so every handler of this section does nothing once postCache is
            // replaced.
            BlenderPostProcessCache? cache = postCache;
            Expander section = new(){
                Header = "Cryptomatte",
                Margin = new Thickness(0, 0, 0, 8),
                IsExpanded = false
            };
            WrapPanel buttons = new(){
                Margin = new Thickness(12, 8, 12, 4)
            };
            // Each call appends the new button to the wrap panel, so the buttons appear in the
            // order of the calls below.
            Button Button(string text,string name) {
                Button button = new()
                {
                    Content = text,
                    Name = name,
                    Padding = new Thickness(6,3,6,3),
                    Margin = new Thickness(0,2,5,2),
                };
                buttons.Children.Add(button);
                return button;
            }
            TextBox search = new(){Margin = new Thickness(12, 0, 12, 4),Watermark = "Filter names..."};
            ComboBox groupPicker = new(){
                Margin = new Thickness(12, 0, 12, 4),
            };
            // Selected hashes are kept per group Kind, so switching groups keeps each kind's
            // checks separate. If no group is selected, a shared fallback entry is used.
            Dictionary<string, HashSet<string>> selections = new();
            ScrollViewer scroll = new(){
                Height = 220,
                Margin = new Thickness(12, 0, 12, 8),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            StackPanel names = new();
            scroll.Content = names;
            TextBlock status = new(){
                TextWrapping = TextWrapping.Wrap,
                Opacity = .75,
                Margin = new Thickness(12, 0, 12, 12)
            };
            // busy disables the controls during a load or decode, and loading stops
            // LoadCryptomatte from re-entering. loadedFrame is the turntable frame the sources
            // belong to, or -1 before any load. A null sources value means nothing has been loaded
            // yet.
            bool busy = false;
            bool loading = false;
            BitmapSource? mask = null;
            int loadedFrame = -1;
            List<CryptomatteSource>? sources = null;
            postRenderPassPanel.Children.Add(section);
            Button refresh = Button("Refresh", "RefreshCryptomatteButton");
            Button pick = Button("+ Object/material", "CryptomattePickIDButton");
            Button view = Button("View mask", "ViewCryptomatteMaskButton");
            Button clear = Button("Clear", "ClearCryptomatteNamesButton");
            Button save = Button("Save mask", "SaveCryptomatteMaskButton");
            // The section starts collapsed, so names are loaded lazily on the first expand; later
            // expands reuse them until Refresh is pressed.
            section.Expanded += async (_, _) =>
            {
                // Loads only on the first expand, or after an earlier load left sources null.
                if (sources == null)
                    await LoadCryptomatte();
            };
            section.Collapsed += (_, _) => CancelCryptomattePick();
            refresh.Click += async (_, _) => await LoadCryptomatte();
            view.Click += async (_, _) => await PickAt();
            pick.Click += (_, _) =>
            {
                // Picking is refused while busy, during post-processing, or while a render can
                // still be stopped.
                if (busy || postProcessing || stopRenderingAction != null)
                    return;
                HideMaskControls();
                // Shows the current frame's image from disk, so clicks land on the rendered
                // picture rather than on a previous mask. Playback was stopped just before, so the
                // frame index cannot change under the pick.
                string? framePath = turntableDisplayFrames != null
                    ? turntableDisplayFrames[turntableFrameIndex]
                    : sourceImageFilePath;
                if (File.Exists(framePath))
                    RenderImage.Source = LoadBitmap(framePath);
                // Stores a callback that receives the clicked point. It runs PickAt, which adds
                // the name under that point and then decodes the mask.
                cryptomattePick = async point => await PickAt(point);
                RenderImage.Cursor = VPGATopLevelObjects.Cursors.Cross;
                status.Text = "Click a visible surface to add its name. Escape cancels picking.";
            };
            clear.Click += (_, _) =>
            {
                // Clears only the current kind's selection, then restores the beauty image.
                SelectedNames().Clear();
                RebuildNames();
                ViewRendererBeauty();
            };
            save.Click += (_, _) =>
            {
                // Copied to a local so that a later reset of mask cannot affect the save in
                // progress.
                BitmapSource? image = mask;
                if (image == null)
                    return;
                SaveFileDialog dialog = new()
                {
                    Title = "Save Cryptomatte mask",
                    Filter = "PNG mask (*.png)|*.png",
                    DefaultExt = ".png",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = $"Cryptomatte_{Group()?.Kind}_Mask.png"
                };
                if (!dialog.ShowDialog(this).GetValueOrDefault())
                    return;
                try
                {
                    WriteFramePng(dialog.FileName, image);
                    status.Text = "Saved 16-bit mask: " + dialog.FileName;
                }
                catch (Exception ex)
                {
                    status.Text = "Unable to save mask: " + ex.Message;
                }
            };
            // The section is usable only while its captured cache is still current, it is still in
            // the panel, and post-processing has not been cancelled.
            bool CryptomattePanelCanBeUsed() =>
                cache == postCache
                && postRenderPassPanel.Children.Contains(section)
                && !postProcessCancellation.IsCancellationRequested;
            CryptomatteGroup? Group() => groupPicker.SelectedItem as CryptomatteGroup;
            void UpdateControls() {
                view.IsEnabled = !busy && Group()!=null && SelectedNames().Count > 0;
                // With no group, the lifted comparison null > 0 is false, so picking stays
                // disabled.
                pick.IsEnabled = !busy && Group()?.Items.Count > 0;
                clear.IsEnabled = !busy && SelectedNames().Count > 0;
                save.IsEnabled = !busy && mask != null;
                refresh.IsEnabled = !busy;
                search.IsEnabled = groupPicker.IsEnabled = !busy;
                scroll.IsEnabled = !busy;
            }
            // Cancels picking and drops the mask, because the group or filter may have changed.
            // The list then holds each item whose name contains the filter text, ignoring case. A
            // null filter counts as empty, so every item is shown.
            void RebuildNames(){
                CancelCryptomattePick();
                names.Children.Clear();
                mask = null;
                foreach(CryptomatteItem item in Group()?.Items??[])
                {
                    if (!item.Name.Contains(search.Text ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        continue;
                    CheckBox check = new()
                    {
                        Content = item.Name,
                        Tag = item.Hash,
                        IsChecked = SelectedNames().Contains(item.Hash),
                        Margin = new Thickness(0, 2, 0, 2),
                        [ToolTip.TipProperty] = item.Name
                    };
                    // Two handlers split on the new state: one adds the hash when checked, the
                    // other removes it when unchecked. An indeterminate (null) state triggers
                    // neither.
                    check.IsCheckedChanged += (sender,args) =>
                    {
                        if (((CheckBox)sender!).IsChecked.GetValueOrDefault())
                            new EventHandler<RoutedEventArgs>((_, _) =>
                            {
                                SelectedNames().Add(item.Hash);
                                RenameMaskButton();
                            })(sender, args);
                    };
                    check.IsCheckedChanged += (sender, args) =>
                    {
                        if (((CheckBox)sender!).IsChecked==false)
                            new EventHandler<RoutedEventArgs>((_, _) =>
                            {
                                SelectedNames().Remove(item.Hash);
                                RenameMaskButton();
                            })(sender, args);
                    };
                    names.Children.Add(check);
                }
                RenameMaskButton();
            }
            void RenameMaskButton()
            {
                // Any change to the selection discards the decoded mask, which disables Save until
                // View mask is run again.
                mask = null;
                UpdateControls();
                if (!busy && Group() != null)
                    status.Text = $"{Group()} — {SelectedNames().Count} selected. Use View mask to preview.";
            }
            HashSet<string> SelectedNames(){
                string kind = Group()?.Kind??"";
                // Creates an ordinal set on first access, so calling this also inserts an entry
                // for the current kind.
                if (!selections.TryGetValue(kind, out HashSet<string>? value)) selections[kind] = value=new(StringComparer.Ordinal);
                return value;
            }
            void HideMaskControls() {
                // Only stops turntable playback and resets the Play button label.
                turntablePlaybackTimer?.Stop();
                if (turntablePlayButton != null)
                    turntablePlayButton.Content = "Play";
            }
            async Task LoadCryptomatte(){
                if (loading||!CryptomattePanelCanBeUsed()) return;
                CancelCryptomattePick();
                HideMaskControls();
                // Both flags go up before the first await, so a second Refresh or expand during
                // the load returns at once.
                busy = loading = true;
                status.Text = "Reading Cryptomatte names and visible IDs...";
                UpdateControls();
                try{
                    BlenderPostProcessCache? frameCache = cache;
                    // Records which turntable frame these sources describe. PickAt compares it
                    // with the current index later.
                    loadedFrame = turntableFrameIndex;
                    if (turntableSourceFrames != null) {
                        // For turntables, the cache comes from a sidecar next to the source frame,
                        // for example frame_0003.png becomes frame_0003.postprocess.json. A
                        // missing sidecar gives a null cache, so Sources receives null passes.
                        string sidecar = Path.ChangeExtension(
                            turntableSourceFrames[loadedFrame],
                            ".postprocess.json");
                        frameCache = File.Exists(sidecar)
                            ? JsonSerializer.Deserialize<BlenderPostProcessCache>(
                                File.ReadAllText(sidecar)) : null;
                    }
                    sources = RenderCryptomatte.Sources(
                        frameCache?.RenderPasses,
                        frameCache?.CaptureComplete == true ? frameCache.CaptureFile : null);
                    // With no sources, cataloging is skipped and the group list is empty.
                    List<CryptomatteGroup> groups=sources.Count==0
                        ? []
                        : await RenderCryptomatte.CatalogAsync(sources,postProcessCancellation.Token);
                    // Rechecked after the await, because the window may have moved to another
                    // cache while cataloging ran.
                    if (!CryptomattePanelCanBeUsed()) return;
                    string? previousKind = Group()?.Kind;
                    groupPicker.ItemsSource = groups;
                    // Keeps the previously chosen kind if the new catalog still has it. Otherwise
                    // it selects the first group, or null when there are none.
                    groupPicker.SelectedItem = groups.FirstOrDefault(group => group.Kind == previousKind) ?? groups.FirstOrDefault();
                    // Prunes each remembered selection to hashes that exist in this catalog, so
                    // names not present in this frame are dropped.
                    foreach (CryptomatteGroup group in groups)
                        if (selections.TryGetValue(group.Kind, out HashSet<string>? kept))
                            kept.IntersectWith(group.Items.Select(item=>item.Hash));
                    RebuildNames();
                    status.Text = groups.Count == 0
                        ? "This frame has no captured, named Cryptomatte selections."
                        : string.Join(" · ", groups.Select(group => group.ToString()))
                          + " — names visible in this frame.";
                }catch(OperationCanceledException){
                }catch(Exception ex){
                    if(CryptomattePanelCanBeUsed())
                        status.Text="Unable to load Cryptomatte: "+ex.Message;
                }finally{
                    // Always clears both flags. Controls are refreshed only if the section is
                    // still usable.
                    busy = loading = false;
                    if (CryptomattePanelCanBeUsed())
                        UpdateControls();
                }
            }
            // With no point, it decodes a mask for the current selection (View mask). With a
            // point, it first resolves the name under that point and adds it.
            async Task PickAt(Avalonia.Point? point=null)
            {
                if(busy||!CryptomattePanelCanBeUsed()||Group()==null||postProcessing||stopRenderingAction!=null)
                    return;
                // If the turntable frame changed since the last load, it reloads the sources
                // instead of decoding stale ones, and the user must act again.
                if (turntableSourceFrames != null && loadedFrame != turntableFrameIndex) {
                    await LoadCryptomatte();
                    status.Text += " Select names or pick again for this frame.";
                    return;
                }
                CancelCryptomattePick();
                HideMaskControls();
                // Setting postProcessing blocks picking and other post-processing, and editing is
                // disabled until the finally block restores it.
                postProcessTimer.Stop(); busy=postProcessing=true; UpdateControls();
                UpdatePsdExportAvailability(); SetPostProcessEditingEnabled(false);
                string kind = Group()!.Kind;
                try{
                    status.Text = "Decoding selected coverage from all Cryptomatte ranks...";
                    if (point != null) {
                        string? picked = await RenderCryptomatte.PickAsync(sources!,kind,point.Value.X,point.Value.Y,postProcessCancellation.Token);
                        // After the await, the result is ignored if the section became unusable or
                        // the frame changed.
                        if (!CryptomattePanelCanBeUsed()||loadedFrame!=turntableFrameIndex) return;
                        // A null result means no name was found at the point. The method returns,
                        // and the finally block still restores the controls.
                        if (picked == null) {
                            status.Text = "No object or material at that point. Pick a visible surface.";
                            return;
                        }
                        // Adding a duplicate has no effect. Clearing the filter makes the picked
                        // name visible in the list, and the rebuild also ends pick mode.
                        SelectedNames().Add(picked);
                        search.Text = string.Empty;
                        RebuildNames();
                    }
                    BitmapSource image = await RenderCryptomatte.MaskAsync(
                        sources!,kind,SelectedNames().ToArray(),postProcessCancellation.Token);
                    if (!CryptomattePanelCanBeUsed() || loadedFrame!=turntableFrameIndex) return;
                    mask = image; RenderImage.Source = image;
                    status.Text = $"Mask: {SelectedNames().Count} selected {kind.ToLowerInvariant()} name(s).";
                    PostProcessStatus.Text = "Viewing Cryptomatte mask. View Beauty restores the rendered image.";
                }catch(OperationCanceledException){
                }catch(Exception ex){
                    if(CryptomattePanelCanBeUsed())
                        status.Text="Unable to decode mask: "+ex.Message;
                }finally{
                    busy=postProcessing=false;
                    if (CryptomattePanelCanBeUsed())
                        UpdateControls();
                    // Editing is re-enabled only if not cancelled, and only when a cache exists
                    // and no render is running.
                    if (!postProcessCancellation.IsCancellationRequested) {
                        UpdatePsdExportAvailability();
                        SetPostProcessEditingEnabled(
                        postCache != null && stopRenderingAction == null);
                    }
                }
            }
            // Every keystroke in the filter rebuilds the checkbox list.
            search.TextChanged += (_,_) => RebuildNames();
            section.Content = new StackPanel{Children ={
                new TextBlock{
                    TextWrapping = TextWrapping.Wrap,
                    Opacity=.75, Margin = new Thickness(12), Text =
                    "Select object, material, or asset coverage from a rendered frame.\nOriginal image color is preserved; unselected pixels are black."
                },
                buttons,
                search,
                groupPicker,
                scroll,
                status}};
            // A group change rebuilds the list, using that kind's own remembered selection.
            groupPicker.SelectionChanged += (_,_) => RebuildNames();
        }
        /// <summary>
        /// Wires one render-pass strength adjustment. The key indexes both
        /// RenderPassStrengthPercent and ChangeRendererPassEnabled, and strengths are limited to 0
        /// through maximum.
        /// </summary>
        RenderPassAdjustmentControls RegisterAdjustment(
            string key,
            CheckBox enabled,
            Slider slider,
            WpfParsedPercentNumberBox value,
            double maximum)
        {
            // A finite typed value is clamped into range, for example 250 with maximum 200 moves
            // the slider to 200. An unparsable or non-finite value leaves the slider unchanged.
            // The box is then rewritten with the slider value, so it always shows the accepted
            // number.
            void ApplyParsedStrength()
            {
                if (value.Value is double parsed && double.IsFinite(parsed))
                    slider.Value = Math.Clamp(parsed, 0, maximum);
                value.Value = slider.Value;
            }
            value.LostFocus += (_, _) => ApplyParsedStrength();
            value.KeyDown += (_, e) =>
            {
                // Enter commits the value immediately and marks the key handled.
                if (e.Key == Key.Enter)
                {
                    ApplyParsedStrength();
                    e.Handled = true;
                }
            };
            // Split handlers like the Cryptomatte checkboxes: checked enables the pass, unchecked
            // disables it, and indeterminate does neither.
            enabled.IsCheckedChanged += (sender, _) =>
            {
                if (((CheckBox)sender!).IsChecked.GetValueOrDefault())
                    ChangeRendererPassEnabled(key, true, slider);
            };
            enabled.IsCheckedChanged += (sender, _) =>
            {
                if (((CheckBox)sender!).IsChecked == false)
                    ChangeRendererPassEnabled(key, false, slider);
            };
            slider.ValueChanged += (_, _) =>
            {
                // Keeps the box in step with the slider before any early return.
                value.Value = slider.Value;
                // Nothing is stored while the controls are being loaded, or when there are no
                // settings.
                if (loadingPostControls || postSettings == null)
                    return;
                postSettings.RenderPassStrengthPercent[key] = slider.Value;
                // The second argument is true except while a thumb drag is in progress.
                QueuePostProcessing(true, !postSliderDragActive);
            };
            return new RenderPassAdjustmentControls
            {
                Enabled = enabled,
                Strength = slider,
                Value = value
            };
        }
        /// <summary>
        /// Like RegisterAdjustment, but it writes a named BlenderPostProcessSettings property. Key
        /// and focus events come from editor, while the value is read from and written to valueBox.
        /// </summary>
        void ConnectPostSlider(
            string property,
            IWpfParsedNumberBox valueBox,
            InputElement editor,
            Slider slider,
            double minimum,
            double maximum)
        {
            void ApplyParsedValue()
            {
                // Clamped to the given minimum and maximum. Non-finite or unparsable input keeps
                // the current slider value.
                if (valueBox.Value is double parsed && double.IsFinite(parsed))
                    slider.Value = Math.Clamp(parsed, minimum, maximum);
                valueBox.Value = slider.Value;
            }
            editor.LostFocus += (_, _) => ApplyParsedValue();
            editor.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    ApplyParsedValue();
                    e.Handled = true;
                }
            };
            // Tracks thumb drags. On completion it queues processing with true as the second
            // argument, so the final value is handled even though drag updates passed false.
            slider.AddHandler(Thumb.DragStartedEvent, (_, _) => postSliderDragActive = true);
            slider.AddHandler(Thumb.DragCompletedEvent, (_, _) =>
            {
                postSliderDragActive = false;
                if (!loadingPostControls && postSettings != null)
                    QueuePostProcessing(true, true);
            });
            slider.ValueChanged += (_, _) =>
            {
                valueBox.Value = slider.Value;
                if (loadingPostControls || postSettings == null)
                    return;
                // Looks up the property by name through reflection and assigns the slider's
                // double. The property must exist and accept a double, or the call throws.
                typeof(BlenderPostProcessSettings).GetProperty(property)!
                    .SetValue(postSettings, slider.Value);
                QueuePostProcessing(true, !postSliderDragActive);
            };
        }
	}
}
