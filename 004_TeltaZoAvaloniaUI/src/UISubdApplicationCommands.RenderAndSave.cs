using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SW = SolidWorks.Interop.sldworks;
using SWCONST = SolidWorks.Interop.swconst;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

using ActiproSoftware.UI.Avalonia.Controls.Docking;

#if USE_NATIVE_GEOMETRY
using Teltazo.Exchange.Internal;
#endif

namespace Teltazo.AvaloniaUI
{
    public partial class UISubdApplicationCommands
    {

        public static async void BlenderRender(object sender, ExecutedRoutedEventArgs e)
        {
            BlenderRenderSettings settings = BlenderRenderSettingsStore.Load();
            await RunRenderAsync(settings);
        }

        public static async void BlenderRenderSettings(object sender, ExecutedRoutedEventArgs e) =>
            await ShowRenderSettingsAsync();

        private static async Task ShowRenderSettingsAsync(bool preselectHeadless = false)
        {
            WpfBlenderRenderSettingsWindow settingsWindow = new WpfBlenderRenderSettingsWindow(
                BlenderRenderSettingsStore.Load(),
                preselectHeadless,
                true);

            Window? owner = AvaloniaDialogs.Owner;
            if (owner != null && owner.IsVisible)
                settingsWindow.Owner = owner;

            if (settingsWindow.ShowDialog() != true)
                return;

            try
            {
                BlenderRenderSettingsStore.Save(settingsWindow.Settings);
            }
            catch (Exception exception)
            {
                GlobalCore.UICallback.DisplayError("Unable to save the render settings: " + exception.Message);
                return;
            }

            if (settingsWindow.RenderRequested == false)
                return;

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            await RunRenderAsync(settingsWindow.Settings);
        }

        private static Task RunRenderAsync(BlenderRenderSettings settings)
        {
            if (RemoteRenderClient.SupportsEngine(settings.RenderEngineId) && RemoteRenderPreferences.Load().Enabled)
                return RemoteRenderClient.SubmitAsync(settings);

            return Teltazo.VPGATopLevelObjects.BlenderRenderSettings.IsLuxCoreHeadlessEngine(settings.RenderEngineId)
                ? RunLuxCoreRenderAsync(settings)
                : RunBlenderRenderAsync(settings);
        }

        private static async Task RunBlenderRenderAsync(BlenderRenderSettings settings)
        {
            bool useBundledCycles = settings.RenderEngineId == "CYCLES_DIRECT";
            string renderLabel = RenderEngineChoices.ResultLabel(settings.RenderEngineId);
            long renderSequence = Interlocked.Increment(ref nextBlenderRenderSequence);
            using CancellationTokenSource renderCancellation = new CancellationTokenSource();
            WpfProgressBar? progressWindow = null;
            WpfRenderProgressWindow? previewWindow = null;

            try
            {
                progressWindow = new WpfProgressBar(renderCancellation.Cancel)
                {
                    Title = "Render " + renderSequence + " Progress — " + renderLabel
                };
                progressWindow.EnableRenderDetails();
                progressWindow.Show();

                int lastProgress = -1;
                object progressLock = new object();
                BlenderRenderProgress? pendingRenderProgress = null;
                bool detailedUpdateQueued = false;
                bool progressFinished = false;

                // The renderer reports from its worker threads too; the window is updated on its own.
                void ReportProgress(int progress, string message)
                {
                    if (!progressWindow.Dispatcher.CheckAccess())
                    {
                        progressWindow.Dispatcher.Post(() => ReportProgress(progress, message));
                        return;
                    }
                    if (progress <= lastProgress)
                        return;

                    lastProgress = progress;
                    progressWindow.SetPercentage(progress, message);
                }

                async Task PublishRenderProgressAsync(BlenderRenderProgress renderProgress)
                {
                    while (true)
                    {
                        try
                        {
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                                () => progressWindow.SetRenderProgress(renderProgress),
                                Avalonia.Threading.DispatcherPriority.Background);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }

                        lock (progressLock)
                        {
                            if (progressFinished)
                            {
                                pendingRenderProgress = null;
                                detailedUpdateQueued = false;
                                return;
                            }

                            if (pendingRenderProgress == null || ReferenceEquals(pendingRenderProgress, renderProgress))
                            {
                                pendingRenderProgress = null;
                                detailedUpdateQueued = false;
                                return;
                            }

                            renderProgress = pendingRenderProgress;
                        }
                    }
                }

                async void ReportRenderProgress(BlenderRenderProgress renderProgress)
                {
                    lock (progressLock)
                    {
                        if (progressFinished)
                            return;
                        pendingRenderProgress = renderProgress;
                        if (detailedUpdateQueued)
                            return;
                        detailedUpdateQueued = true;
                    }

                    await PublishRenderProgressAsync(renderProgress);
                }
                // Each progressive preview opens the preview window, with Stop Rendering, or
                // shows in the one already open; the final image replaces it below.
                void ReportPreview(string previewPath, int samples)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        string previewLabel = renderLabel + " — " + samples + " samples";
                        if (previewWindow != null && previewWindow.IsVisible)
                        {
                            previewWindow.UpdateImage(previewPath, previewLabel);
                            return;
                        }
                        previewWindow = new WpfRenderProgressWindow(previewPath, previewLabel, renderCancellation.Cancel);
                        previewWindow.Show();
                    });
                }
                BlenderRenderResult renderResult = useBundledCycles
                    ? await CyclesHeadlessRenderer.RenderAsync(
                        settings,
                        ReportProgress,
                        ReportPreview,
                        renderCancellation.Token,
                        ReportRenderProgress)
                    : await BlenderHeadlessRenderer.RenderAsync(
                        settings,
                        ReportProgress,
                        ReportPreview,
                        renderCancellation.Token,
                        ReportRenderProgress);
                WpfRenderResultWindow? resultWindow;
                if (previewWindow != null && previewWindow.IsVisible)
                {
                    previewWindow.UpdateImage(renderResult.ImageFilePath, renderLabel);
                    resultWindow = previewWindow;
                }
                else
                {
                    resultWindow = ShowBlenderRenderResult(
                        renderResult.ImageFilePath,
                        settings.OpenEachRenderInNewWindow,
                        renderSequence,
                        renderLabel);
                }
                resultWindow?.SetRenderingComplete();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                GlobalCore.UICallback.DisplayError("Unable to render with " + renderLabel + ": " + exception.Message);
            }
            finally
            {
                previewWindow?.SetRenderingComplete();
                progressWindow?.CloseAfterOperation();
            }
        }

        private static WpfRenderResultWindow? ShowBlenderRenderResult(
            string imageFilePath,
            bool openInNewWindow,
            long renderSequence,
            string rendererName)
        {
            if (!openInNewWindow)
            {
                long lastSequence = Interlocked.Read(ref lastDisplayedBlenderRenderSequence);
                if (renderSequence < lastSequence)
                    return null;

                Interlocked.Exchange(ref lastDisplayedBlenderRenderSequence, renderSequence);
            }

            if (!openInNewWindow && blenderRenderResultWindow != null)
            {
                blenderRenderResultWindow.UpdateImage(imageFilePath, rendererName);
                if (blenderRenderResultWindow.WindowState == WindowState.Minimized)
                    blenderRenderResultWindow.WindowState = WindowState.Normal;
                blenderRenderResultWindow.Activate();
                return blenderRenderResultWindow;
            }

            WpfRenderResultWindow resultWindow = new WpfRenderResultWindow(imageFilePath, rendererName);
            if (!openInNewWindow)
            {
                resultWindow.Closed += delegate
                {
                    if (ReferenceEquals(blenderRenderResultWindow, resultWindow))
                        blenderRenderResultWindow = null;
                };
                blenderRenderResultWindow = resultWindow;
            }

            resultWindow.Show();
            return resultWindow;
        }

        private static void ShowRenderResult(string imageFilePath, string rendererName)
        {
            WpfRenderResultWindow resultWindow = new WpfRenderResultWindow(imageFilePath, rendererName);
            resultWindow.Show();
        }

        // Property getters for the commands.
        public static UiCommand DisplayMaterialsCommand => displayMaterialsCommand ??= new UiCommand(
                "UseMaterialsCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Use Materials",
                "avares://PowerSurfacingStudio/Resources/S_Material_32.png",
                "avares://PowerSurfacingStudio/Resources/S_Material_24.png",
                "Toggle Using Materials on Selected Objects");



        // Event Handlers
        public static void DisplayMaterials_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = true;
            e.CanExecute = true;

            // check for selected body i.e. makes sense to turn on material viewer dropdown list
            IwTArray<AbsGeometricObject>? aSelArr = null;
            aSelArr = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (aSelArr == null || aSelArr.Size == 0)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }
        }

        public static void DisplayMaterials(object sender, ExecutedRoutedEventArgs e)
        {

            IwTArray<AbsGeometricObject>? aSelArr = null;

            aSelArr = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();

            bool useMaterials = false;

            foreach (AbsGeometricObject aBody in aSelArr)
            {
                if (aBody.DisplayMaterials == true)
                    useMaterials = true;
            }

            bool useVal = true;
            if (useMaterials == true)
                useVal = false;

            foreach (AbsGeometricObject aBody in aSelArr)
            {
                aBody.DisplayMaterials = useVal;
            }
        }

        public static UiCommand OpenMaterialViewerCommand => openMaterialViewerCommand ??= new UiCommand(
                "OpenMaterialViewerCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Open Materials",
                "avares://PowerSurfacingStudio/Resources/S_Material_32.png",
                "avares://PowerSurfacingStudio/Resources/S_Material_24.png",
                "Open the Materials panel");

        // Event Handlers
        public static void EnsureMaterialViewerWindow()
        {
            if (GlobalCore.UICallback.MaterialViewerWindow == null)
            {
                GlobalCore.UICallback.MaterialViewerWindow = new MaterialViewer(GlobalCore.UICallback.GetDockSite() as DockSite, "materialViewer", "Materials");
                (GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer).ContainerDockedSize = new Avalonia.Size(442.5, 960);
                (GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer).TabbedMdiLayoutKind = TabLayoutKind.Stacked;
                (GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer).Open();
                (GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer).CanClose = false;
            }
        }

        public static void OpenMaterialViewer(object sender, ExecutedRoutedEventArgs e)
        {
            EnsureMaterialViewerWindow();

            MaterialViewer materialViewer = GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer;
            materialViewer.ResetContainer();

            if (materialViewer is not null)
                materialViewer.Open();

            if (materialViewer is not null)
                materialViewer.Activate(true);
        }

        // Property getters for the command
        public static UiCommand ViewportRedoCommand => viewportRedoCommand ??= new UiCommand(
            "ViewportRedoCommand",
            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
            "Redo Camera",
            "avares://PowerSurfacingStudio/Resources/S_RedoCamera_32.Dark.png",
            "avares://PowerSurfacingStudio/Resources/S_RedoCamera_24.Dark.png",
            "Redo to the next viewport camera");

        // Event Handlers
        public static void ViewportRedo(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RedoCamera();
        }

        public static void displayStandardExceptionInfo(ref Exception anExceptionObject, string aStartText)
        {
            string extraMsg;
            string msg = "Error: " + anExceptionObject.ToString() + "\n";
            string type = "\n" + "Message: " + anExceptionObject.Message + "\n";
            if (anExceptionObject.InnerException != null)
            {
                extraMsg = "Extra info: " + anExceptionObject.InnerException.Message + "\n";
            }
            else
            {
                extraMsg = "";
            }
            
            MessageBox.Show(aStartText + "\n\n" + msg + type + extraMsg, "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520.0D);

        }

        // Helper functions begin here...
        public static bool SaveCyborgPart(string saveFileName)
        {
            if (string.IsNullOrWhiteSpace(saveFileName))
                return false;

            if (saveFileName.EndsWith(".PwrSrf", StringComparison.OrdinalIgnoreCase) == false &&
                saveFileName.EndsWith(".PwrSrf_Root", StringComparison.OrdinalIgnoreCase) == false)
            {
                return false;
            }

            try
            {
                DocumentFiles.Save(new DocumentSaveRequest
                {
                    Path = saveFileName,
                    Document = Global.OpenContext,
                    Options = new DocumentSaveOptions
                    {
                        ProductName = Global.PlatformSettings.ProductName,
                        DebugOutput = PlatformContext.DebugStreamWrite
                    },
                    Operation = DocumentOperationContext.None
                });
                Global.SaveFileName = saveFileName;
                return true;
            }
            catch (Exception saveException)
            {
                GlobalCore.UICallback.DisplayError("Could not save the Power Surfacing document. " + saveException.Message);
                return false;
            }
        }

        private static bool TrySaveCurrentContext(String saveFileName, bool saveCommand)
        {
            try
            {
                GlobalCore.UICallback.SetBusyCursor();

                saveFileName = CleanupAndPrepareToSaveCyborgPart(saveFileName, saveCommand);
                if (saveFileName == null)
                    return false;

                DocumentKeyShotSceneStore.ClearSceneFilePathIfNotBesideDocument(Global.OpenContext, saveFileName);
                string? keyShotSceneSaveError;
                KeyShotDocumentScenePersistence.TrySaveSceneBesideDocument(saveFileName, out keyShotSceneSaveError);

                if (SaveCyborgPart(saveFileName) == false)
                    return false;

                Global.OpenContext.IsContextModified = false;
                // saveFileName is already the disk save path and should be added to RecentOpenFiles
                GlobalCore.UICallback.AddRecentSavedDocument(saveFileName);
                if (string.IsNullOrWhiteSpace(keyShotSceneSaveError) == false)
                {
                    GlobalCore.UICallback.DisplayError(
                        "Power Surfacing saved the document, but KeyShot could not save the associated .bip scene. " +
                        keyShotSceneSaveError);
                }
                return true;
            }
            catch (Exception saveException)
            {
                GlobalCore.UICallback.DisplayError("Could not save the Power Surfacing document. " + saveException.Message);
                return false;
            }
            finally
            {
                try
                {
                    PlatformContext.DebugStreamWrite?.Dispose();
                    PlatformContext.DebugStreamWrite = null;
                }
                finally
                {
                    GlobalCore.UICallback.SetDefaultCursor();
                }
            }
        }

        public static bool CanRemoveDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                StringBuilder msgBuilder = new StringBuilder();

                msgBuilder.AppendFormat("The Directory {0} already exists.  Should we overrite it?", directory);
                MessageBoxResult result = MessageBox.Show(msgBuilder.ToString(), "Warning File/Directory Exists", MessageBoxButton.OKCancel,
                                                MessageBoxImage.None, MessageBoxResult.None, 520.0D);
                if (result == MessageBoxResult.Cancel)
                    return false;

                Directory.Delete(directory, true);

                int cnt = 0;
                while (Directory.Exists(directory))
                {
                    System.Threading.Thread.Sleep(1000);
                    if (Directory.Exists(directory) == false)
                        break;

                    Directory.Delete(directory, true);
                    cnt++;

                    if (cnt > 3)
                        break;
                }
                if (Directory.Exists(directory))
                {
                    StringBuilder msgBuilder2 = new StringBuilder();

                    msgBuilder2.AppendFormat("The Directory {0} can not be removed.  Check permissions and try again or delete manually.", directory);
                    MessageBox.Show(msgBuilder2.ToString(), "Unable to Remove Directory", MessageBoxButton.OK,
                                                MessageBoxImage.None, MessageBoxResult.None, 520.0D);
                    return false;
                }
            }

            return true;
        }

        public static bool CanCreateDirectory(string directory)
        {
            DirectoryInfo dirInfo = Directory.CreateDirectory(directory);
            for (int index = 0; index != 10; ++index)
            {
                System.Threading.Thread.Sleep(100);
                dirInfo = Directory.CreateDirectory(directory);
                if (dirInfo.Exists)
                    break;
            }
            if (dirInfo.Exists == false)
            {
                StringBuilder msgBuilder2 = new StringBuilder();

                msgBuilder2.AppendFormat("The Directory {0} can not be created.  Check permissions and try again.", directory);
                MessageBox.Show(msgBuilder2.ToString(), "Unable to Create Directory", MessageBoxButton.OK,
                                            MessageBoxImage.None, MessageBoxResult.None, 520.0D);
                return false;
            }
            return true;
        }

        public static bool CanRemoveAndCreateDirectory(string directory)
        {
            if (CanRemoveDirectory(directory) == false)
            {
                return false;
            }
            if (CanCreateDirectory(directory) == false)
            {
                return false;
            }

            return true;
        }

        public static string? CleanupAndPrepareToSaveCyborgPart(String saveFileName, bool saveCommand)
        {
            if (string.IsNullOrWhiteSpace(saveFileName))
                return null;

            saveFileName = DocumentFiles.PrepareSavePath(saveFileName);

            if (!saveCommand && File.Exists(saveFileName) &&
                MessageBox.Show("The file " + saveFileName + " already exists. Should we overwrite it?", "Warning File Exists", MessageBoxButton.OKCancel,
                                        MessageBoxImage.None, MessageBoxResult.None, 520.0D) == MessageBoxResult.Cancel)
            {
                return null;
            }

            return saveFileName;
        }

        public static bool ShouldSaveBeforeExit()
        {
            if (Global.OpenContext?.IsContextModified != true)
                return false;

            MessageBoxResult queryResult = MessageBoxResult.Yes;

            Window? mainWindow = GlobalCore.UICallback.GetMainWindow() as Window;

            if (string.IsNullOrWhiteSpace(Global.SaveFileName))
            {
                queryResult = MessageBox.Show(mainWindow, "File has not been saved.  Do you wish save before close/exit?",
                                            "Warning", MessageBoxButton.YesNo,
                                            MessageBoxImage.Warning, MessageBoxResult.No, 520);
            }
            else
            {
                queryResult = MessageBox.Show(mainWindow, "File has been modified.  Do you wish save before close/exit?",
                                            "Warning", MessageBoxButton.YesNo,
                                            MessageBoxImage.Warning, MessageBoxResult.No, 520);
            }

            if (queryResult == MessageBoxResult.Yes)
                return true;

            return false;
        }

        // HERE IS A USER PROMPTING WAY
        public static void SaveAsCurrentContext(out bool canceled)
        {
            canceled = true;

            SaveFileDialog saveFile = new SaveFileDialog();

            saveFile.ValidateNames = true;
            saveFile.OverwritePrompt = false;

            saveFile.AddExtension = true;
            saveFile.DefaultExt = Global.PlatformSettings.EnableMultiFileDirectorySave ? ".PwrSrf_Doc" : ".PwrSrf";

            if (Global.PlatformSettings.EnableMultiFileDirectorySave)
            {
                saveFile.Filter = "Power Surfacing Studio Create Document Directory (*_PwrSrf_Doc/*.PwrSrf_Root) |*.PwrSrf_Doc" +
                    "|Power Surfacing Studio Project and Document Directory (*_PwrSrf_Proj/*_PwrSrf_Doc/*.PwrSrf_Root) |*.PwrSrf_Proj" +
                    "|Power Surfacing Studio Portable Document (single file) (*.PwrSrf) |*.PwrSrf";
            }
            else
            {
                saveFile.Filter = "Power Surfacing Studio Portable Document (single file) (*.PwrSrf) |*.PwrSrf";
            }

            if (!string.IsNullOrEmpty(Global.SaveFileName))
            {
                string directory = Path.GetDirectoryName(Global.SaveFileName);
                if (Directory.Exists(directory))
                    saveFile.InitialDirectory = directory;

                saveFile.FileName = Path.GetFileName(Global.SaveFileName);
            }

            if (saveFile.ShowDialog(null) != true)
                return;

            // Set busy/default cursors using our global;
            canceled = !TrySaveCurrentContext(saveFile.FileName, false);
        }

        // Event Handlers
        private static void saveAsFileRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == SaveAsFileRibbonCmd)
            {
                bool canceled;

                SaveAsCurrentContext(out canceled);
            }
        }

        private static void SaveSnapshotImageOfScreen(string fileName)
        {
            // this is no longer needed, since the thumbnail comes form the project data
            // we display in the "recent documents" area
        }

        private static void saveAndIncrementFileRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(Global.SaveFileName))
            {
                saveFileRibbonCmd_Execute(sender, e);
                return;
            }

            String directory = Path.GetDirectoryName(Global.SaveFileName);

            // get the file extension
            string fileExtension = System.IO.Path.GetExtension(Global.SaveFileName);

            string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(Global.SaveFileName);

            int idx = fileNameWithoutExtension.LastIndexOf("__", StringComparison.Ordinal);
            int num = 0;

            if (idx >= 0 && int.TryParse(fileNameWithoutExtension.Substring(idx + 2), out num))
                fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, idx + 2) + checked(num + 1);
            else
                fileNameWithoutExtension += "__1";

            string fileName;
            // create the new file name from the old.
            fileName = System.IO.Path.Combine(directory, fileNameWithoutExtension + fileExtension);

            // NOW CHECK FOR THE MULTI FILE SAVE STUFF and get the directory instead
            if (!fileExtension.Equals(".PwrSrf", StringComparison.OrdinalIgnoreCase))
                fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(directory), fileNameWithoutExtension + ".PwrSrf_Doc");

            TrySaveCurrentContext(fileName, false);
        }

        private static void saveFileRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command != SaveFileRibbonCmd && e.Command != SaveAndIncrementFileRibbonCmd)
                return;

            if (string.IsNullOrEmpty(Global.SaveFileName))
            {
                bool canceled;
                SaveAsCurrentContext(out canceled);
            }
            else
            {
                TrySaveCurrentContext(Global.SaveFileName, true);
            }
        }

    }
}
