/*
 * Re-applies post-processing adjustments from cached render layers, exports a scene-linear HDR
 * EXR, and composites and encodes a turntable frame sequence into MP4. Pending work is coalesced
 * through shared state: postDirty marks a request, postRevision and turntableCompositionRevision
 * count changes, and a result is shown or saved only when the revision captured at the start still
 * matches. Each job deep-copies postSettings through a JSON round trip, so edits made while it
 * awaits cannot alter it. The postProcessing flag and turntableSaveCancellation act as busy
 * guards, and each finally block restores buttons, cursor and editing state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfRenderResultWindow : ApplicationWindow
    {
        /// <summary>
        /// Drains postDirty in a loop, running one post-process pass per pending request and
        /// displaying its output only while that request is still the newest one.
        /// </summary>
        private async Task ApplyPostProcessingAsync()
        {
            // A call made while a pass is running returns here; the running loop sees postDirty
            // and picks the request up on its next iteration.
            if (isClosing || postProcessing || postCache == null || stopRenderingAction != null ||
                postProcessCancellation.IsCancellationRequested)
            {
                return;
            }

            // The guard above has already returned when postProcessing was true, so previousValue
            // is false and the finally block clears the flag again.
            bool previousValue = postProcessing;
            postProcessing = true;
            UpdatePsdExportAvailability();
            // The current cursor is kept so the finally block can put it back after the wait
            // cursor.
            Avalonia.Input.Cursor? displayedCursor = Cursor;
            Cursor = Teltazo.VPGATopLevelObjects.Cursors.Wait;
            try
            {
                try
                {
                    while (postDirty && postCache != null && stopRenderingAction == null &&
                           !postProcessCancellation.IsCancellationRequested)
                    {
                        // postDirty is cleared before the await, so a change that arrives while
                        // the pass runs sets it again and causes another iteration.
                        postDirty = false;
                        // postProcessingRevision lets the exception handler tell whether a failure
                        // still belongs to the newest request.
                        int snapshotRevision = postRevision;
                        postProcessingRevision = snapshotRevision;

                        // Interactive changes are transient: an ordinary request always clears the preview flags.
                        bool interactivePreview = postInteractivePreview;
                        // A half-resolution preview is refined only when it was flagged as needing
                        // a final full-resolution pass.
                        bool refineInteractiveSnapshot = interactivePreview && postInteractivePreviewNeedsFinal;
                        if (!interactivePreview)
                        {
                            postInteractivePreview = false;
                            postInteractivePreviewNeedsFinal = false;
                        }
                        // The JSON round trip gives this pass its own copy of the settings, and
                        // the next call runs on that copy.
                        BlenderPostProcessSettings requestedSettings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(
                            JsonSerializer.Serialize(postSettings))!;
                        ConstrainPostSettingsToCache(requestedSettings);
                        // When BackgroundMode is 1, the BackgroundImagePath must exist. Otherwise
                        // the loop stops with postDirty already cleared, so no pass runs until a
                        // new request arrives.
                        if (requestedSettings.BackgroundMode == 1 &&
                            !File.Exists(requestedSettings.BackgroundImagePath))
                        {
                            PostProcessStatus.Text = "Choose a background image.";
                            break;
                        }

                        PostProcessStatus.Text = interactivePreview
                            ? "Updating interactive preview..."
                            : postCache.FlattenedImage
                            ? postCache.FlattenedEffectLayers
                                ? "Updating display-image and cached effect layers..."
                                : "Updating display-image adjustments..."
                            : "Updating from cached HDR layers...";
                        // A live postProcessSession is reused when present, and otherwise a
                        // one-shot call is made with the manifest. Interactive previews render at
                        // scale 0.5 and final results at 1.0.
                        string output = postProcessSession == null
                            ? await BlenderHeadlessRenderer.PostProcessAsync(
                                postManifestPath, requestedSettings, cancellationToken: postProcessCancellation.Token,
                                scale: interactivePreview ? 0.5 : 1.0)
                            : await postProcessSession.PostProcessAsync(
                                requestedSettings, interactivePreview ? 0.5 : 1.0, postProcessCancellation.Token);

                        // If postRevision moved during the await, this output is stale and is
                        // discarded. The loop then runs again because the newer change has set
                        // postDirty.
                        if (snapshotRevision == postRevision && !postProcessCancellation.IsCancellationRequested)
                        {
                            if (interactivePreview)
                            {
                                ShowPostProcessPreview(output, requestedSettings.ShowClipping);
                                if (refineInteractiveSnapshot)
                                {
                                    // The control produced an immediate half-resolution result. Queue the same
                                    // snapshot again so the image converges to the full-resolution result.
                                    postDirty = true;
                                    postInteractivePreview = false;
                                    postInteractivePreviewNeedsFinal = false;
                                    // postDirty is now set and the loop breaks below. The finally
                                    // block therefore starts postProcessTimer, with this 750 ms
                                    // interval, to schedule the full-resolution pass.
                                    postProcessTimer.Interval = TimeSpan.FromMilliseconds(750);
                                }
                            }
                            else
                            {
                                ShowPostProcessResult(output, requestedSettings.ShowClipping);
                            }

                            if (!interactivePreview)
                            {
                                // The turntable is notified only for full-resolution results,
                                // never for half-resolution previews.
                                TurntablePostProcessApplied(requestedSettings);
                            }
                            PostProcessStatus.Text = interactivePreview
                                                     ? refineInteractiveSnapshot
                                                       ? "Preview updated—refining the full-resolution result..."
                                                       : "Live preview—release the control for full-resolution denoising."
                                                     : "Updated—no model retracing.";

                            // Only one interactive pass runs per call. Any further pending request
                            // waits for the timer instead of looping immediately.
                            if (interactivePreview)
                            {
                                break;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // The display keeps its last valid image.
                }
                catch (Exception ex)
                {
                    // The error is reported only if this pass still matches the newest revision
                    // and the window is not closing or cancelled.
                    if (!isClosing && !postProcessCancellation.IsCancellationRequested &&
                        postProcessingRevision == postRevision && postCache != null)
                    {
                        PostProcessStatus.Text = string.Concat("Unable to update: ", ex.Message);
                    }
                }
            }
            finally
            {
                postProcessing = previousValue;
                if (!isClosing)
                {
                    UpdatePsdExportAvailability();
                    Cursor = displayedCursor;
                    // Work queued while the last pass ran, or queued by the refine step, is
                    // resumed through the timer rather than by recursion.
                    if (postDirty && postCache != null && stopRenderingAction == null &&
                        !postProcessCancellation.IsCancellationRequested)
                    {
                        postProcessTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Finishes a background composition. Frames from a cancelled or superseded revision are
        /// deleted together with their temporary directory, and otherwise the frames become the
        /// displayed sequence.
        /// </summary>
        private async Task CompleteTurntableCompositionAsync(Task<string[]> task, int revision, CancellationToken token)
        {
            try
            {
                string[] frames = await task;
                if (token.IsCancellationRequested || revision != turntableCompositionRevision)
                {
                    // With zero frames, the path falls back to an empty string, which is passed on
                    // to TryDeleteDirectory.
                    TryDeleteDirectory(Path.GetDirectoryName(frames.FirstOrDefault() ?? string.Empty));
                    return;
                }
                ReplaceTurntableTemporarySequence(frames);
                turntablePreviewRevision = revision;
                turntableProgress.Value = 100;
                turntableProgressText.Text = "Animation preview updated. Save MP4 can be used more than once.";
                // Keeps the current frame index within the new sequence. For example, index 40
                // with 36 frames selects frame 35.
                SelectTurntableFrame(Math.Min(turntableFrameIndex, frames.Length - 1), true);
                // Playback that was paused for composition resumes only once, because the flag is
                // cleared here.
                if (turntableResumePlaybackAfterComposition)
                {
                    turntableResumePlaybackAfterComposition = false;
                    turntablePlaybackTimer.Start();
                    turntablePlayButton.Content = "Pause";
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                turntableProgressText.Text = "Unable to composite animation: " + ex.Message;
            }
            finally
            {
                // Only the current composition task updates the buttons, so a superseded task
                // cannot re-enable Save while a newer run is active.
                if (turntableCompositionTask == task)
                {
                    turntableStopButton.IsEnabled = turntableSaveCancellation != null;
                    turntableSaveButton.IsEnabled = turntableSaveCancellation == null;
                }
            }
        }

        /// <summary>
        /// Post-processes each source frame with the given settings and copies the result into a
        /// fresh temporary directory. A GUID formatted with "N" (32 hex digits, no hyphens) gives
        /// each run its own directory.
        /// </summary>
        private async Task<string[]> ComposeTurntableSequenceAsync(
            BlenderPostProcessSettings settings, int revision, CancellationToken token)
        {
            string directory = Path.Combine(
                Path.GetTempPath(), "PowerSurfacingStudio", "TurntableComposition", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                turntableStopButton.IsEnabled = true;
                turntableSaveButton.IsEnabled = false;
                var frames = new string[turntableSourceFrames.Length];
                for (int index = 0; index < turntableSourceFrames.Length; index++)
                {
                    token.ThrowIfCancellationRequested();
                    // The frame's adjustment file sits beside it. For example, "frame_0001.png"
                    // maps to "frame_0001.postprocess.json".
                    string adjustmentPath = Path.ChangeExtension(turntableSourceFrames[index], ".postprocess.json");
                    // Progress counts completed frames. With 36 frames, index 9 reports 25.
                    turntableProgress.Value = 100.0 * index / turntableSourceFrames.Length;
                    turntableProgressText.Text = $"Compositing frame {index + 1}/{turntableSourceFrames.Length}...";
                    string output = await RenderPostProcessor.PostProcessAsync(
                        adjustmentPath, settings, null, false, token, null, false);
                    // When ShowClipping is on and the clipping overlay exists, the overlay is used
                    // as the frame.
                    string source = settings.ShowClipping && File.Exists(output + ".clipping.png")
                        ? output + ".clipping.png"
                        : output;
                    // The source file name is kept, so the frames stay in the same order inside
                    // the new directory.
                    string target = Path.Combine(directory, Path.GetFileName(turntableSourceFrames[index]));
                    File.Copy(source, target, true);
                    frames[index] = target;
                    // The generated output is removed only after it has been copied into the
                    // sequence directory.
                    DeleteGeneratedAdjustment(output, adjustmentPath);
                }
                return frames;
            }
            catch
            {
                // Any failure, cancellation included, removes the partially filled directory
                // before the exception is rethrown to the caller.
                TryDeleteDirectory(directory);
                throw;
            }
        }

        private async Task SaveHdrExrAsync()
        {
            // Exporting is refused while a pass is running or when no cache exists.
            if (postProcessing || postCache == null)
            {
                PostProcessStatus.Text = "Wait for the current adjustment to finish, then save.";
                return;
            }
            var dialog = new SaveFileDialog
            {
                Filter = "OpenEXR HDR image (*.exr)|*.exr",
                DefaultExt = ".exr",
                AddExtension = true,
                FileName = "Render_HDR.exr",
                OverwritePrompt = true
            };
            dialog.InitialDirectory = Directory.Exists(RenderFilesDirectoryStore.DirectoryPath)
                ? RenderFilesDirectoryStore.DirectoryPath
                : Path.GetDirectoryName(postManifestPath);
            if (dialog.ShowDialog(this) != true) return;

            // The background file name is derived from the chosen name. For example,
            // "Render_HDR.exr" becomes "Render_HDR_background.exr".
            string backgroundPath = Path.Combine(
                Path.GetDirectoryName(dialog.FileName)!,
                Path.GetFileNameWithoutExtension(dialog.FileName) + "_background.exr");
            bool exportBackground = postExportBackground.IsChecked == true;
            // The dialog's OverwritePrompt covers only the main file, so replacing the background
            // EXR is confirmed separately.
            if (exportBackground && File.Exists(backgroundPath) &&
                MessageBox.Show(this, "Replace the existing background EXR?\n" + backgroundPath,
                    "Save HDR background", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.None, 520) != MessageBoxResult.Yes)
            {
                return;
            }

            // The timer is stopped and postProcessing is set, so ApplyPostProcessingAsync returns
            // early for the whole export.
            postProcessTimer.Stop();
            postProcessing = true;
            UpdatePsdExportAvailability();
            SetPostProcessEditingEnabled(false);
            try
            {
                PostProcessStatus.Text = "Saving scene-linear HDR image" + (exportBackground ? " and background..." : "...");
                BlenderPostProcessSettings settings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(
                    JsonSerializer.Serialize(postSettings))!;
                // The same post-processor writes to the chosen path and adds the background EXR
                // when exportBackground is true.
                await RenderPostProcessor.PostProcessAsync(
                    postManifestPath, settings, dialog.FileName, exportBackground,
                    postProcessCancellation.Token, null, false);
                PostProcessStatus.Text = "Saved: " + dialog.FileName +
                    (exportBackground ? "\nBackground: " + backgroundPath : "");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                PostProcessStatus.Text = "Unable to export: " + ex.Message;
            }
            finally
            {
                postProcessing = false;
                UpdatePsdExportAvailability();
                // Editing is re-enabled only while a cache exists, nothing is cancelled and no
                // render is active.
                bool enabled = postCache != null && !postProcessCancellation.IsCancellationRequested;
                PostProcessControls.IsEnabled = enabled;
                SetPostProcessEditingEnabled(enabled && stopRenderingAction == null);
            }

            // Edits made during the export only set postDirty, so they are applied here once the
            // export has finished.
            if (postDirty)
            {
                await ApplyPostProcessingAsync();
            }
        }

        private async void SaveTurntableMp4FromShortcut()
        {
            // The shortcut does nothing when no turntable sequence exists or the Save button is
            // disabled.
            if (turntableSourceDirectory == null || !turntableSaveButton.IsEnabled) return;
            await SaveTurntableMp4AsAsync();
        }

        /// <summary>
        /// Encodes the turntable frames to outputPath, recompositing first when the displayed
        /// frames are older than the current composition revision.
        /// </summary>
        private async Task SaveTurntableMp4Async(bool closeAfterSave, string outputPath)
        {
            // Only one save can run at a time. A second request returns here, although its close
            // request is ignored.
            if (turntableSaveCancellation != null) return;

            // The |= operator keeps an earlier request to close after saving, so a later plain
            // save cannot clear it.
            turntableCloseAfterSave |= closeAfterSave;
            turntablePlaybackTimer.Stop();
            turntablePlayButton.Content = "Play";
            // Linking to postProcessCancellation means cancelling that source also stops the
            // composition and the encoding.
            turntableSaveCancellation = CancellationTokenSource.CreateLinkedTokenSource(postProcessCancellation.Token);
            CancellationToken token = turntableSaveCancellation.Token;
            // This revision is compared after each await to detect changes made during the save.
            int snapshotRevision = turntableCompositionRevision;
            turntableSaveButton.IsEnabled = false;
            turntableStopButton.IsEnabled = true;
            SetPostProcessEditingEnabled(false);

            try
            {
                string[] framesToEncode = turntableDisplayFrames;
                if (postCache != null && turntablePreviewRevision != snapshotRevision)
                {
                    // Re-run the composition only when the preview is stale, or join a task already
                    // created for this same revision.
                    if (turntableCompositionTask == null ||
                        turntableCompositionTaskRevision != snapshotRevision ||
                        turntableCompositionTask.IsCanceled || turntableCompositionTask.IsFaulted)
                    {
                        BlenderPostProcessSettings capture = JsonSerializer.Deserialize<BlenderPostProcessSettings>(
                            JsonSerializer.Serialize(postSettings))!;
                        turntableCompositionTaskRevision = snapshotRevision;
                        turntableCompositionTask = ComposeTurntableSequenceAsync(
                            capture, snapshotRevision, token);
                    }
                    // The save either awaits a composition started here or joins a running one for
                    // the same revision, so a revision is never composited twice at once.
                    framesToEncode = await turntableCompositionTask;
                    token.ThrowIfCancellationRequested();
                    if (snapshotRevision != turntableCompositionRevision)
                    {
                        // A revision change is treated as a stop, so the catch below reports it
                        // and clears the close request.
                        throw new OperationCanceledException("The composition changed while preparing the video.", token);
                    }
                    ReplaceTurntableTemporarySequence(framesToEncode);
                    turntablePreviewRevision = snapshotRevision;
                }
                // The encoder receives the directory of the first frame rather than the frame
                // list. An empty sequence fails on the index and is reported by the general catch.
                string savedPath = await TurntableVideoEncoder.CreateMp4AtPathAsync(
                    Path.GetDirectoryName(framesToEncode[0])!,
                    outputPath, turntableFramesPerSecond,
                    (percent, text) => ReportTurntableEncodingProgress(percent, text),
                    token);
                // The saved revision is checked below before the window is allowed to close.
                turntableSavedRevision = snapshotRevision;
                turntableProgress.Value = 100;
                turntableProgressText.Text = "Saved: " + savedPath;
                StatusTextBlock.Text = "Saved MP4: " + savedPath;
            }
            catch (OperationCanceledException)
            {
                turntableProgressText.Text = "MP4 creation stopped; the source frames were kept.";
                // After a stop or failure, the window stays open even if closing was requested.
                turntableCloseAfterSave = false;
            }
            catch (Exception ex)
            {
                turntableProgressText.Text = "Unable to create MP4: " + ex.Message;
                turntableCloseAfterSave = false;
            }
            finally
            {
                turntableSaveCancellation.Dispose();
                turntableSaveCancellation = null;
                // Stop stays enabled while a composition task is still running after the save
                // ends.
                turntableStopButton.IsEnabled = turntableCompositionTask is { IsCompleted: false };
                turntableSaveButton.IsEnabled = true;
                SetPostProcessEditingEnabled(postCache != null && stopRenderingAction == null);
            }

            // The window closes only if the saved video matches the current composition. A change
            // during the save keeps it open.
            if (turntableCloseAfterSave && turntableSavedRevision == turntableCompositionRevision)
            {
                turntableAllowClose = true;
                Close();
            }
        }
    }
}
