/*
 * Connects the geometry core to the Avalonia desktop shell by implementing its UI callback
 * interface. Core code calls through GlobalCore.UICallback into this class to reach tool windows,
 * the ribbon, the edit panel, the Vulkan viewport, the settings file and background jobs. Most
 * members keep no state of their own and instead read or write the static slots in GlobalUI,
 * Global and Graphics, so an open tool window is simply a non-null GlobalUI field. Object viewer
 * refreshes can be held back by three static flags and replayed when the viewer is re-enabled.
 * Long work runs either on a BackgroundWorker under a modal wait or, for quad remeshing, in an
 * external process that exchanges temporary files. The nested UIGroups class picks which cached
 * selection panel the edit panel shows for a given command mode or object.
 */
namespace Teltazo.Cyborg3D
{
    using ActiproSoftware.UI.Avalonia.Controls.Bars;
    using ActiproSoftware.UI.Avalonia.Controls.Docking;
    using ActiproSoftware.UI.Avalonia.Themes;
    using ActiproSoftware.UI.Avalonia.Themes.Generation;
    using Avalonia.Controls;
    using Avalonia.Controls.ApplicationLifetimes;
    using Avalonia.Media;
    using Avalonia.Threading;
    using Teltazo.AvaloniaUI;
    using Teltazo.OpenGL;
    using Teltazo.SolidsSharp.Applications;
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.BrepOperations;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Mesh;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.SolidsSharp.Sketch;
    using Teltazo.SolidsSharp.Surface;
    using Teltazo.VPGATopLevelObjects;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    /// <summary>
    /// Concrete callback implementation for the desktop shell. The only instance field is one flag;
    /// the palette, the autobackup clock and the object viewer deferral flags are static, so every
    /// instance sees the same values.
    /// </summary>
    public class WPFUICallbackClass : UICallbackClass
    {
        private bool licenseChecked;

        /// <summary>
        /// Shared 128-entry colour table. It is built on the first GetColorPalatte call and then
        /// returned unchanged, so later edits to PlatformSettings colours do not reach it.
        /// </summary>
        private static IwColor[] palatte = null;
        /// <summary>
        /// Time of the last autobackup attempt. It starts when the type is initialised, so the
        /// first backup can happen only after AutobackupInterval minutes have passed since then.
        /// </summary>
        private static DateTime lastAutobackTime = DateTime.Now;
        /// <summary>
        /// Save name recorded on the previous autobackup attempt. A backup is written only when the
        /// current name matches it, so a newly opened or renamed document skips one interval before
        /// its first backup.
        /// </summary>
        private static string lastSaveFileName = null;
        /// <summary>
        /// Cleared just before a job starts in RunJobWithProgress and set by bw_RunJobCompleted
        /// after the progress window has closed. It is public, so code outside this class can read
        /// whether the last job has finished.
        /// </summary>
        public static bool RunJobCompleted = false;
        /// <summary>
        /// Curvature window most recently opened by LoadCurvatureDisplayWindow.
        /// CloseCurvatureDisplayWindow closes it but leaves the reference in place, and each new
        /// load replaces it.
        /// </summary>
        public static WpfDistanceFromMeshWindow s_distWin = null;
        /// <summary>
        /// While true, RefreshObjectViewer and RefreshObjectViewerSelections do no work and only
        /// record in the two flags below that work is pending; ObjectViewerDisable(false) replays
        /// it.
        /// </summary>
        private static bool ObjectViewerIsDisabled = false;
        /// <summary>
        /// Pending full container reset, recorded while the viewer is disabled.
        /// </summary>
        private static bool ObjectViewerReset = false;
        /// <summary>
        /// Pending selection sync, recorded while the viewer is disabled.
        /// </summary>
        private static bool ObjectViewerSelectconChange = false;

        public WPFUICallbackClass()
        {
            // Repainting starts enabled. RepaintMainWindow checks this base flag before it
            // repaints anything.
            base.WindowRepaintEnabled = true;
        }

        public override double GetApplicationRenderScale()
        {
            // DPI scale of the main ribbon window, or 1.0 before that window exists. For example,
            // a 150% display gives 1.5.
            return GlobalUI.RibbonWindowArtToPart?.RenderScaling ?? 1.0;
        }

        /// <summary>
        /// Searches the command's attached WpfGroup for the StackPanel whose Name equals
        /// parameterName. Children are scanned in order: for an Expander, the StackPanels inside it
        /// are checked first, and then the child itself is checked, so the first match in visual
        /// order wins. Returns null when the command has no WpfGroup or when nothing matches. The
        /// group's Content, and each Expander's Content, are cast to StackPanel before their
        /// children are read.
        /// </summary>
        public StackPanel FindCommandNamedParameterUI(CommandWithParameters command, string parameterName)
        {
            WpfGroup group = command.AttachedUIComponent as WpfGroup;
            if (group == null)
            {
                return null;
            }
            foreach (Control child in (group.Content as StackPanel).Children)
            {
                Expander expander = child as Expander;
                if (expander != null)
                {
                    // Parameters grouped under an Expander sit one level deeper, inside the
                    // expander's own StackPanel.
                    foreach (Control expanderChild in (expander.Content as StackPanel).Children)
                    {
                        StackPanel panel = expanderChild as StackPanel;
                        if (panel != null && panel.Name == parameterName)
                        {
                            return panel;
                        }
                    }
                }
                // Parameters placed directly in the group are themselves named StackPanels.
                StackPanel parameterPanel = child as StackPanel;
                if (parameterPanel != null && parameterPanel.Name == parameterName)
                {
                    return parameterPanel;
                }
            }
            return null;
        }

        public override void ShowNamedParameter(CommandWithParameters command, string parameterName)
        {
            // An unknown parameter name is ignored. Only IsVisible changes, so the parameter's
            // controls and bindings are left as they were.
            StackPanel panel = FindCommandNamedParameterUI(command, parameterName);
            if (panel != null)
            {
                panel.IsVisible = true;
            }
        }

        public override void HideNamedParameter(CommandWithParameters command, string parameterName)
        {
            // Counterpart of ShowNamedParameter. A panel that cannot be found is silently ignored.
            StackPanel panel = FindCommandNamedParameterUI(command, parameterName);
            if (panel != null)
            {
                panel.IsVisible = false;
            }
        }

        public override void ResizeViewport(int x, int y, int width, int height)
        {
            // Cached graphics of the active viewport are cleared before the renderer gets the new
            // rectangle. With no active viewport, only the renderer is resized.
            if (Global.ActiveViewport != null)
            {
                Global.ActiveViewport.ClearAllGraphics();
            }
            Graphics.ResizeViewport(x, y, width, height);
        }

        public override void SetAntialaisingSamples(int samples)
        {
            // Has no effect until the Vulkan renderer exists.
            if (Graphics.Vulkan != null)
            {
                Graphics.Vulkan.MsaaSamplesPerPixel = samples;
                // Resize is called with the current width and height, so the renderer rebuilds at
                // the new sample count without changing size.
                Graphics.Vulkan.Resize(Graphics.Vulkan._viewportWidth, Graphics.Vulkan._viewportHeight);
            }
        }

        public override void SetOcclusionDarknessScale(double scale)
        {
            // Occlusion darkness maps to the SSAO strength, with the double narrowed to float.
            // Nothing happens before Vulkan exists.
            if (Graphics.Vulkan != null)
            {
                Graphics.Vulkan.SsaoStrength = (float)scale;
            }
        }

        /// <summary>
        /// Returns the shared palette and builds it on first use. Slots 1 to 6 and 35 to 44, plus
        /// 48, hold named system colours. Slots 7 to 34 are copied from PlatformSettings edge,
        /// vertex, gizmo and sketch colours. Slots 49 to 127 are gray. Slots 0 and 45 to 47 are
        /// never assigned and keep the element type's default value.
        /// </summary>
        public override IwColor[] GetColorPalatte()
        {
            if (palatte != null)
            {
                return palatte;
            }
            palatte = new IwColor[128];
            palatte[44] = ConvertColors.IwColorFromWMColor(Colors.Red);
            palatte[48] = ConvertColors.IwColorFromWMColor(Colors.Orange);
            palatte[1] = ConvertColors.IwColorFromWMColor(Colors.Green);
            palatte[2] = ConvertColors.IwColorFromWMColor(Colors.Blue);
            palatte[3] = ConvertColors.IwColorFromWMColor(Colors.Yellow);
            palatte[4] = ConvertColors.IwColorFromWMColor(Colors.Cyan);
            palatte[5] = ConvertColors.IwColorFromWMColor(Colors.Purple);
            palatte[6] = ConvertColors.IwColorFromWMColor(Colors.White);
            palatte[35] = ConvertColors.IwColorFromWMColor(Colors.Black);
            palatte[36] = ConvertColors.IwColorFromWMColor(Colors.PowderBlue);
            palatte[37] = ConvertColors.IwColorFromWMColor(Colors.LightPink);
            palatte[38] = ConvertColors.IwColorFromWMColor(Colors.PaleGreen);
            palatte[39] = ConvertColors.IwColorFromWMColor(Colors.Moccasin);
            palatte[40] = ConvertColors.IwColorFromWMColor(Colors.LightBlue);
            palatte[41] = ConvertColors.IwColorFromWMColor(Colors.MistyRose);
            palatte[42] = ConvertColors.IwColorFromWMColor(Colors.LightGreen);
            palatte[43] = ConvertColors.IwColorFromWMColor(Colors.Lavender);
            // Settings colours are read only once, here; the cached array keeps these values for
            // the rest of the process.
            palatte[7] = Global.PlatformSettings.LaminaEdgeColor;
            palatte[8] = Global.PlatformSettings.PartialCreaseEdgeColor;
            palatte[9] = Global.PlatformSettings.CreaseEdgeColor;
            palatte[10] = Global.PlatformSettings.BoundaryEdgeColor;
            palatte[11] = Global.PlatformSettings.ConstrainedToEdgeColor;
            palatte[12] = Global.PlatformSettings.ConstrainedToFaceColor;
            palatte[13] = Global.PlatformSettings.SingularityVertexColor;
            palatte[14] = Global.PlatformSettings.ConstrainedVertexColor;
            palatte[15] = Global.PlatformSettings.ConstrainedToVertexColor;
            // Slots 16 and 17 hold the same two settings as slots 12 and 11.
            palatte[16] = Global.PlatformSettings.ConstrainedToFaceColor;
            palatte[17] = Global.PlatformSettings.ConstrainedToEdgeColor;
            palatte[18] = Global.PlatformSettings.GizmoColor;
            palatte[19] = Global.PlatformSettings.GizmoSelectionColor;
            palatte[20] = Global.PlatformSettings.LowValenceVertexColor;
            palatte[21] = Global.PlatformSettings.VertexStandardColor;
            palatte[22] = Global.PlatformSettings.HighValenceVertexColor;
            palatte[23] = Global.PlatformSettings.SketchHoverColor;
            palatte[24] = Global.PlatformSettings.SketchReferenceDimensionDefaultColor;
            palatte[25] = Global.PlatformSettings.SketchDimensionDefaultColor;
            palatte[26] = Global.PlatformSettings.SketchConstraintDefaultColor;
            palatte[27] = Global.PlatformSettings.SketchConstrainedVertexDefaultColor;
            palatte[28] = Global.PlatformSettings.SketchConstrainedEdgeDefaultColor;
            palatte[29] = Global.PlatformSettings.SketchVertexDefaultColor;
            palatte[30] = Global.PlatformSettings.SketchEdgeDefaultColor;
            palatte[31] = Global.PlatformSettings.SketchFrozenSectionVertexDefaultColor;
            palatte[32] = Global.PlatformSettings.SketchSectionVertexDefaultColor;
            palatte[33] = Global.PlatformSettings.SketchSectionEdgeDefaultColor;
            palatte[34] = Global.PlatformSettings.SketchFrozenSectionEdgeDefaultColor;
            // Every slot from 49 to the end of the 128-entry array is the same gray.
            for (int i = 49; i < 128; i++)
            {
                palatte[i] = ConvertColors.IwColorFromWMColor(Colors.Gray);
            }
            return palatte;
        }

        public override void GetHoverHilightColors(out IwColor hoverColor, out IwColor objectHighlightColor, out IwColor subObjectHilight, out IwColor hilightHoverColor)
        {
            // Unlike the cached palette, these four colours are read from the current
            // PlatformSettings on every call.
            hoverColor = Global.PlatformSettings.HoverColor;
            objectHighlightColor = Global.PlatformSettings.ObjectHighlightColor;
            subObjectHilight = Global.PlatformSettings.SubObjHighlightColor;
            hilightHoverColor = Global.PlatformSettings.HoverHighlightColor;
        }

        public override void SetOcclusionSizeScale(double scale)
        {
            // Occlusion size maps to the SSAO sampling radius, narrowed to float. It is ignored
            // before Vulkan exists.
            if (Graphics.Vulkan != null)
            {
                Graphics.Vulkan.SsaoRadius = (float)scale;
            }
        }

        public override void SetWorldUpAxis(int axis)
        {
            Graphics.SetWorldUpAxis(axis);
        }

        public override double GetOnePixelSizeInGetOnePixelSizeInWorldSpace(IwVector3d pointInSpace)
        {
            // With no active viewport the method returns 0.0 rather than throwing, so callers must
            // handle a zero size.
            if (Global.ActiveViewport == null)
            {
                return 0.0;
            }
            return Global.ActiveViewport.GetOnePixelSizeInWorldSpace(pointInSpace);
        }

        public override void EditSubObject(object subObject)
        {
            // The core passes the sub-object untyped; AbstractComponent decides how it is edited.
            AbstractComponent.EditObjectOrSubObject(subObject);
        }

        public override object GetSketchViewingGroup()
        {
            // Returns the edit panel's sketch viewing group. This requires the edit panel to
            // exist.
            return GlobalUI.EditPanel.SketchViewingGroup;
        }

        public override object GetUIGroup(object topLevel)
        {
            return UIGroups.GetUIGroup(topLevel);
        }

        /// <summary>
        /// Imports one edge of another brep or sketch object into the sketch currently being
        /// edited, as an external reference. The edge is wrapped in a selection group keyed by the
        /// source object's GUID, and the source is added as a named input of the editing sketch.
        /// The group is then appended to the external selections of the parent SketchContainerCmd,
        /// and the references are rebuilt. After that, the sketch edge for the first selection tag
        /// is looked up by that tag's GUID. A missing editing sketch, source object or edge asserts
        /// and returns early.
        /// </summary>
        public override void ImportEdgeIntoSketch(Guid brepOrSketchObjectGuid, int uniqueIDOfEdge, bool makeEdgeConstruction, bool freezeVertices, out IwSketchEdge newSketchEdge)
        {
            // Assigned first, so every early return leaves the out parameter null.
            newSketchEdge = null;
            VPGASketchObject editingSketch = Global.CurrentEditingObject as VPGASketchObject;
            if (editingSketch == null)
            {
                IwAssert.Fails();
                return;
            }
            // The same GUID is tried as both kinds of object; the cast to the other kind yields
            // null.
            VPGABrepObject brepObject = Global.OpenContext.GraphicObjContainer.GetChildByGuid(brepOrSketchObjectGuid) as VPGABrepObject;
            VPGASketchObject sketchObject = Global.OpenContext.GraphicObjContainer.GetChildByGuid(brepOrSketchObjectGuid) as VPGASketchObject;
            if (brepObject == null && sketchObject == null)
            {
                IwAssert.Fails();
                return;
            }
            IwSelectionGroup selectionGroup = null;
            if (brepObject != null)
            {
                IwEdge edge = brepObject.Brep.GetEdgeFromID(uniqueIDOfEdge);
                if (edge == null)
                {
                    IwAssert.Fails();
                    return;
                }
                selectionGroup = new IwSelectionGroup(brepOrSketchObjectGuid);
                IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
                edges.Add(edge);
                // The brep adds its own edge to the group; the sketch branch below does the same
                // through SketchExec.
                brepObject.Brep.AddEdgesToSelectionGroup(selectionGroup, edges, null);
                editingSketch.AddNamedInput(brepObject, "External Brep Reference");
                GlobalCore.UICallback.RefreshObjectViewer();
            }
            if (sketchObject != null)
            {
                IwSketchEdge sketchEdge = sketchObject.Sketch.GetEdgeFromID(uniqueIDOfEdge);
                if (sketchEdge == null)
                {
                    IwAssert.Fails();
                    return;
                }
                selectionGroup = new IwSelectionGroup(brepOrSketchObjectGuid);
                IwTArray<IwSketchEdge> sketchEdges = new IwTArray<IwSketchEdge>();
                sketchEdges.Add(sketchEdge);
                sketchObject.SketchExec.Sketch.AddEdgesToSelectionGroup(selectionGroup, sketchEdges);
                editingSketch.AddNamedInput(sketchObject, "External Sketch Reference");
                GlobalCore.UICallback.RefreshObjectViewer();
            }
            // The editing sketch's parent is cast to SketchContainerCmd. Its external selection
            // list is created on the first import and then gains one group per imported edge.
            SketchContainerCmd container = editingSketch.Parent as SketchContainerCmd;
            if (container.ExternalSelection2 == null)
            {
                container.ExternalSelection2 = new ExternalSelectionsList();
            }
            container.ExternalSelection2.SelectionGroups.Add(selectionGroup);
            // Runs before the lookup below, which searches the editing sketch for the edge by the
            // tag's GUID.
            container.UpdateExternalReferences();
            // Only the first tag is used because the loop returns on its first pass. A group with
            // no tags leaves newSketchEdge null.
            foreach (IwSelectionTag tag in selectionGroup.SelectionTags)
            {
                Guid tagGuid = tag.SelectionTagGuid;
                newSketchEdge = editingSketch.Sketch.GetEdgeFromGuid(tagGuid);
                return;
            }
        }

        /// <summary>
        /// Builds an offset shell of a mesh in two passes. IwShellingExec first builds an
        /// intermediate offset poly, and a point-cloud pass then rebuilds it, sampled at
        /// pointSpacing. On success, the mesh is stored in offsetInfo.m_offsetResult. If the
        /// point-cloud pass yields no poly, the result is left untouched and a console message is
        /// written.
        /// </summary>
        public override void OffsetMesh(UICallbackClass.OffsetMeshInfo offsetInfo)
        {
            IwMesh meshToOffset = offsetInfo.m_meshToOffset;
            double offsetDistance = offsetInfo.m_offsetDistanceAbsolute;
            // The distance given to the shelling is never negative; for example, -2.5 becomes 2.5.
            if (offsetInfo.m_offsetDistanceAbsolute < 0.0)
            {
                offsetDistance = -offsetDistance;
            }
            IwShellingExec shelling = new IwShellingExec(meshToOffset, offsetDistance, offsetInfo.m_clearenceDistanceAbsolute, offsetInfo.m_quadSizePercentage, false);
            shelling.BuildOffsetPoly();
            IwExtent3d extent = shelling.TessellatedMesh.GetOrCalculateBoundingBox(true, true);
            // Spacing is a thousandth of the bounding-box diagonal, multiplied by the quad size
            // percentage. If that exceeds the shell distance, it becomes a tenth of the distance.
            // Example: diagonal 500 and percentage 2 give 500/1000*2 = 1.0; with a shell distance
            // of 0.5, 1.0 exceeds 0.5, so the spacing becomes 0.05.
            double pointSpacing = extent.DiagonalVector.Length() / 1000.0 * offsetInfo.m_quadSizePercentage;
            if (pointSpacing > Math.Abs(shelling.ShellDistance))
            {
                pointSpacing = Math.Abs(shelling.ShellDistance) / 10.0;
            }
            Console.WriteLine("Done Building Imtermediate Offset Poly - #Faces= {0}", shelling.OffsetPoly.GetNumberPolyFaces());
            shelling.PointCloudOffsetCreation(true, false, true, offsetInfo.m_subdivisionsAndSmoothingLevels, pointSpacing);
            // The null-conditional keeps this log line from throwing when the point-cloud pass
            // produced no poly; the check below then returns.
            Console.WriteLine("Done Point Cloud Offset to create Offset Poly - #Faces = {0}", shelling.OffsetPoly?.GetNumberPolyFaces());
            IwPolyBrep offsetPoly = shelling.OffsetPoly;
            if (offsetPoly == null)
            {
                Console.WriteLine("Unable to create offset poly");
                return;
            }
            int fixedCount;
            // Triangulation is repaired in place before the poly is converted to a mesh structure.
            shelling.OffsetPoly.FixTriangulation(out fixedCount);
            IwMesh result = offsetPoly.CreateMeshStructureFromPolyBrep(true, true);
            offsetInfo.m_offsetResult = result;
        }

        public override string GetUniqueName(string baseName)
        {
            return Global.OpenContext.GetUniqueName(baseName);
        }

        /// <summary>
        /// Pixel size of the Vulkan viewport host. Returns 0,0 when there is no active viewport or
        /// no host. GetGraphicsWindow creates the docking window if it does not exist yet, so this
        /// call can create it.
        /// </summary>
        public override IwIntVector2d GetOpenGLWidthAndHeight()
        {
            if (Global.ActiveViewport != null && GlobalCore.UICallback.GetGraphicsWindow() != null)
            {
                GraphicsDockingWindow graphicsWindow = GlobalCore.UICallback.GetGraphicsWindow() as GraphicsDockingWindow;
                if (graphicsWindow != null)
                {
                    NativeGraphicsHost host = graphicsWindow.ViewportHost;
                    if (host != null)
                    {
                        return new IwIntVector2d(host.PixelWidth, host.PixelHeight);
                    }
                }
            }
            return new IwIntVector2d(0, 0);
        }

        /// <summary>
        /// Screen position of the viewport host's top-left corner, in physical pixels.
        /// PointToScreen needs the host to be attached to a TopLevel, which is why visibility and
        /// the TopLevel are checked; otherwise 0,0 is returned.
        /// </summary>
        public override IwIntVector2d GetOpenGLLeftAndTop()
        {
            if (Global.ActiveViewport != null && GlobalCore.UICallback.GetGraphicsWindow() != null)
            {
                GraphicsDockingWindow graphicsWindow = GlobalCore.UICallback.GetGraphicsWindow() as GraphicsDockingWindow;
                if (graphicsWindow != null && graphicsWindow.IsVisible && TopLevel.GetTopLevel(graphicsWindow.ViewportHost) != null)
                {
                    Avalonia.PixelPoint screenPoint = Avalonia.VisualExtensions.PointToScreen(graphicsWindow.ViewportHost, new Avalonia.Point(0.0, 0.0));
                    return new IwIntVector2d(screenPoint.X, screenPoint.Y);
                }
            }
            return new IwIntVector2d(0, 0);
        }

        public override void OpenImportOptionsWindow(IwVector3d dimensions, out double scale)
        {
            GlobalUI.OpenImportOptionsWindow(dimensions, out scale);
        }

        /// <summary>
        /// Serialises the current PlatformSettings to a fixed file name in the local user app-data
        /// folder. Any exception becomes a modal message that names the path; nothing is rethrown.
        /// </summary>
        public override void WritePlatformSettingsFile()
        {
            string settingsPath = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "ApplicationsSettingsPowerSurface.xml");
            try
            {
                XmlSettingsFile.Write<PlatformSettings>(settingsPath, Global.PlatformSettings, false);
            }
            catch
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat("Error saving application settings file {0}.  Check directory permissions.", settingsPath);
                MessageBox.Show(message.ToString(), "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520.0);
            }
        }

        /// <summary>
        /// Loads PlatformSettings from the file that WritePlatformSettingsFile writes. A missing
        /// file keeps the settings already in memory. If opening, deserialising or applying the
        /// file throws, the stream is closed, the file is deleted, the user is told, and the
        /// in-memory settings are written back. Repainting of all views stays suppressed until
        /// finally, which also logs the outcome and resets viewport effects.
        /// </summary>
        public override void ReadPlatformSettingsFile()
        {
            string settingsPath = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "ApplicationsSettingsPowerSurface.xml");
            Stream stream = null;
            bool loaded = false;
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                if (File.Exists(settingsPath))
                {
                    stream = File.OpenRead(settingsPath);
                    XmlSerializer serializer = new XmlSerializer(typeof(PlatformSettings));
                    Global.PlatformSettings = (PlatformSettings)serializer.Deserialize(stream);
                    // Settings are applied from the newly loaded object. If this throws, the catch
                    // below treats the file as corrupt as well, even though
                    // Global.PlatformSettings has already been replaced.
                    Global.PlatformSettings.ApplyRibbonPresentationSettings();
                    loaded = true;
                    // Disposed here only on the success path; when an exception skips this line,
                    // the catch closes the stream.
                    stream.Dispose();
                }
            }
            catch
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat("Error reading application settings file {0}.  Possible Corrupt File - Ignoring", settingsPath);
                if (stream != null)
                {
                    stream.Close();
                }
                // Deleting first means that if the rewrite below also fails, the unreadable file
                // is gone rather than read again on the next start.
                if (File.Exists(settingsPath))
                {
                    File.Delete(settingsPath);
                }
                MessageBox.Show(message.ToString(), "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520.0);
                WritePlatformSettingsFile();
            }
            finally
            {
                // Runs whether or not loading succeeded. The null-conditional covers a null
                // settings object.
                DocumentFileDiagnostics.Write("settings-restored", settingsPath, $"loaded={loaded} theme={Global.PlatformSettings?.ApplicationColorTheme}", null);
                Graphics.ResetViewportEffectsInteraction("settings-restored");
                GlobalCore.RepaintAllViewsDisabled = false;
            }
        }

        public override void CleanUILayout()
        {
            GlobalUI.RibbonWindowArtToPart.CleanUILayout();
        }

        public override string GetLastDirectory()
        {
            // Always null; SaveLastDirectory below also discards its argument, so no directory is
            // remembered.
            return null;
        }

        public override void SaveLastDirectory(string directoryName)
        {
        }

        /// <summary>
        /// Sends a path to the saved list or the imported list, depending on how
        /// RecentDocumentManager classifies it. Each target method checks the classification again.
        /// </summary>
        public override void AddRecentDocument(string doc)
        {
            if (RecentDocumentManager.IsSavedDocumentPath(doc))
            {
                AddRecentSavedDocument(doc);
                return;
            }
            AddRecentImportedDocument(doc);
        }

        public override void AddRecentSavedDocument(string doc)
        {
            // Paths that are not saved-document paths are ignored. new Uri requires an absolute
            // path or URI, and the recent list is persisted right after each addition.
            if (!RecentDocumentManager.IsSavedDocumentPath(doc))
            {
                return;
            }
            GlobalUI.RecentDocManager.NotifySavedDocumentOpened(new Uri(doc));
            GlobalUI.SaveRecentDocuments();
        }

        public override void AddRecentImportedDocument(string doc)
        {
            // Blank paths and saved-document paths are skipped, so a path that comes through
            // AddRecentDocument lands in only one of the two lists.
            if (string.IsNullOrWhiteSpace(doc) || RecentDocumentManager.IsSavedDocumentPath(doc))
            {
                return;
            }
            GlobalUI.RecentDocManager.NotifySourceImported(new Uri(doc));
            GlobalUI.SaveRecentDocuments();
        }

        /// <summary>
        /// The window properties below map the core's untyped slots onto typed GlobalUI fields.
        /// Setting a value of the wrong type stores null because of the as-cast.
        /// </summary>
        public override object ObjectViewerWindow
        {
            get { return GlobalUI.ObjectViewerWindow; }
            set { GlobalUI.ObjectViewerWindow = value as ObjectViewer; }
        }

        public override object EditPanelWindow
        {
            get { return GlobalUI.EditPanel; }
            set { GlobalUI.EditPanel = value as EditPanel; }
        }

        public override object SelectionFiltersWindow
        {
            get { return GlobalUI.SelectionFiltersWindow; }
            set { GlobalUI.SelectionFiltersWindow = value as WpfSelectionFiltersWindow; }
        }

        /// <summary>
        /// VertexEditorWindow, SubDCheckerWindow, SubDHistoryWindow, SelectionSetsWindow and
        /// ProgressBarWindow are plain auto-properties. They are separate from the GlobalUI fields
        /// of the same names, which the toggle and job methods use.
        /// </summary>
        public override object VertexEditorWindow { get; set; }

        public override object SubDCheckerWindow { get; set; }

        public override object SectionOptionsWindow
        {
            get { return GlobalUI.SectionOptionsWindow; }
            set { GlobalUI.SectionOptionsWindow = value as WpfSectionWindow; }
        }

        public override object HDRISettingsWindow
        {
            get { return GlobalUI.HDRISettingsWindow; }
            set { GlobalUI.HDRISettingsWindow = value as WpfHDRISettingsWindow; }
        }

        public override object AdvancedTriadWindow
        {
            get { return GlobalUI.AdvancedTriadWindow; }
            set { GlobalUI.AdvancedTriadWindow = value as WpfAdvancedTriadWindow; }
        }

        public override object SubDHistoryWindow { get; set; }

        public override object SelectionSetsWindow { get; set; }

        public override object MaterialViewerWindow
        {
            get { return GlobalUI.MaterialViewerWindow; }
            set { GlobalUI.MaterialViewerWindow = value as MaterialViewer; }
        }

        public override object QuadizeWithCurvatureWindow
        {
            get { return GlobalUI.QuadizeWithCurvatureWindow; }
            set { GlobalUI.QuadizeWithCurvatureWindow = value as WpfQuadizeWithCurvature; }
        }

        public override object TrackerWindow
        {
            get { return GlobalUI.TrackerWindow; }
            set { GlobalUI.TrackerWindow = value as ImportCadTracker; }
        }

        public override object ProgressBarWindow { get; set; }

        public override object ExportTrackerWindow
        {
            get { return GlobalUI.ExportTrackerWindow; }
            set { GlobalUI.ExportTrackerWindow = value as ExportTracker; }
        }

        /// <summary>
        /// Shows the message modally, then asks the classic desktop lifetime to shut down with exit
        /// code 0. Under any other lifetime type the shutdown call is skipped.
        /// </summary>
        public override void ShutDownWithMessage(string message)
        {
            MessageBox.Show(message, "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520.0);
            (Avalonia.Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
        }

        /// <summary>
        /// Runs the external quad remesher on the mesh and stores the result in
        /// info.m_quadizedResult. A random job number from 0 to 99999 tags four temporary files in
        /// app data: an input OBJ, an output OBJ, a settings text file and a progress file. The
        /// settings are written, the mesh is exported and the tool is started with -s and the
        /// settings path. This thread then polls every three seconds until the process exits and
        /// reads the output OBJ back. The finally block deletes the input, output and settings
        /// files.
        /// </summary>
        public override void ExosideQuadWrap(UICallbackClass.QuadizeWithCurvatureInfo info)
        {
            // Paths are built by plain concatenation, so the app-data path must already end with a
            // directory separator.
            string appDataPath = GlobalCore.GetLocalUserAppDataPath();
            ProcessStartInfo startInfo;
            int jobId = new Random().Next(100000);
            string inputPath = appDataPath + "QuadizeWithCurvatureInput" + jobId.ToString() + ".obj";
            string outputPath = appDataPath + "QuadizeWithCurvatureOutput" + jobId.ToString() + ".obj";
            // The quoted copies go into the settings file, so paths containing spaces stay single
            // values.
            string quotedInputPath = "\"" + inputPath + "\"";
            string quotedOutputPath = "\"" + outputPath + "\"";
            string settingsPath = appDataPath + "RetopooSettings" + jobId.ToString() + ".txt";
            string quotedSettingsPath = "\"" + settingsPath + "\"";
            string progressPath = appDataPath + "Progress" + jobId.ToString() + ".txt";
            string quotedProgressPath = "\"" + progressPath + "\"";
            try
            {
                // Files left from an earlier job with the same number are removed first, so a
                // stale output cannot be read as this run's result.
                if (File.Exists(settingsPath))
                {
                    File.Delete(settingsPath);
                }
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }
                if (File.Exists(progressPath))
                {
                    File.Delete(progressPath);
                }
                // The face area is treated as a square: sqrt(area) divided by the quad size gives
                // quads per side, which is divided by 1.5 and then squared. Example: area 10000
                // and quad size 2 give 100/2/1.5 ≈ 33.33 per side, and (int)1111.1 = 1111 target
                // quads.
                double quadsPerSide = Math.Sqrt(info.m_meshToQuadize.ComputeFacesArea()) / info.m_quadSizeAbsolute / 1.5;
                int targetQuadCount = (int)(quadsPerSide * quadsPerSide);
                double curvatureAdaptiveness = 0.0;
                FileStream settingsStream = File.OpenWrite(settingsPath);
                StringWriter settings = new StringWriter();
                settings.WriteLine("FileIn=" + quotedInputPath);
                settings.WriteLine("FileOut=" + quotedOutputPath);
                settings.WriteLine("ProgressFile=" + quotedProgressPath);
                settings.WriteLine("TargetQuadCount=" + targetQuadCount.ToString());
                settings.WriteLine("ExactQuadCount=0");
                settings.WriteLine("CurvatureAdaptiveness=" + curvatureAdaptiveness.ToString());
                settings.WriteLine("UseVertexColorMap=0");
                settings.WriteLine("UseMaterialIds=0");
                settings.WriteLine("UseHardEdgeFlags=0");
                settings.WriteLine("AutoDetectHardEdges=0");
                // The StreamWriter takes over settingsStream and disposes it when the using block
                // ends, so the Close that follows acts on an already closed stream.
                using (StreamWriter writer = new StreamWriter(settingsStream))
                {
                    writer.Write(settings.ToString());
                }
                settingsStream.Close();
                bool materialsWritten;
                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                // The mesh is written as an ASCII OBJ. A missing file afterwards is treated as an
                // export failure and stops the job.
                info.m_meshToQuadize.WriteToOBJFile(inputPath, IwFileType.ASCIIFileType, true, materials, out materialsWritten, null, null);
                if (!File.Exists(inputPath))
                {
                    MessageBox.Show("Unable to create file: " + inputPath + "  Please contact support.", "QuadWrap Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, 520.0);
                    return;
                }
                // The tool is looked up at a fixed relative path under the application base
                // directory. If it is missing, the user is told and nothing runs.
                string remesherPath = AppDomain.CurrentDomain.BaseDirectory + "PowerSurfaceExtraFiles\\QuadRemesher\\xremesh.exe";
                if (File.Exists(remesherPath))
                {
                    string arguments = "-s " + quotedSettingsPath;
                    startInfo = new ProcessStartInfo(remesherPath, arguments);
                }
                else
                {
                    MessageBox.Show("Unable to find file: " + remesherPath + "  Please contact support.", "QuadWrap Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, 520.0);
                    return;
                }
                Process process = new Process();
                // Output redirection requires UseShellExecute to be false. BeginOutputReadLine
                // keeps draining standard output so the child cannot stall on a full pipe, and no
                // console window is shown.
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.CreateNoWindow = true;
                startInfo.ErrorDialog = true;
                process.StartInfo = startInfo;
                process.Start();
                process.BeginOutputReadLine();
                // An exit immediately after Start is reported to the user as the tool not being
                // found.
                if (process.HasExited)
                {
                    MessageBox.Show("Error finding QuadizeWithCurvature.exe.  Please contact support.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520.0);
                    Thread.Sleep(3000);
                    return;
                }
                // Blocking wait on the calling thread, checked every three seconds, so a job that
                // finishes in one second is noticed about three seconds after it started.
                while (!process.HasExited)
                {
                    if (File.Exists(progressPath))
                    {
                        File.OpenRead(progressPath).Dispose();
                    }
                    Thread.Sleep(3000);
                }
                // No output file after exit means the tool failed or was cancelled; the result is
                // set to null.
                if (!File.Exists(outputPath))
                {
                    MessageBox.Show("Quad Creation Failed or was Canceled.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520.0);
                    info.m_quadizedResult = null;
                    return;
                }
                IwPolyBrep quadizedResult;
                IwPolyBrep.ReadFromWavefrontObjFile(outputPath, 1e-06, out quadizedResult, null);
                info.m_quadizedResult = quadizedResult;
            }
            finally
            {
                if (File.Exists(inputPath))
                {
                    File.Delete(inputPath);
                }
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }
                if (File.Exists(settingsPath))
                {
                    File.Delete(settingsPath);
                }
            }
        }

        /// <summary>
        /// Makes sure a live quadize window exists, replacing one that is not loaded, and converts
        /// the percentage into an absolute quad size. It then queues the job and starts processing.
        /// The size is diagonal * percentage / 150; for example, diagonal 300 and 5 percent give
        /// 300*5/150 = 10. The window is shown only when the main ribbon window exists, but
        /// BeginQuadize runs either way.
        /// </summary>
        public override void QuadizeWithCurvature(UICallbackClass.QuadizeWithCurvatureInfo quadSizeInfo)
        {
            if (GlobalUI.QuadizeWithCurvatureWindow == null)
            {
                GlobalUI.QuadizeWithCurvatureWindow = new WpfQuadizeWithCurvature();
            }
            else if (!GlobalUI.QuadizeWithCurvatureWindow.IsLoaded)
            {
                GlobalUI.QuadizeWithCurvatureWindow = new WpfQuadizeWithCurvature();
            }
            IwExtent3d extent = quadSizeInfo.m_meshToQuadize.GetOrCalculateBoundingBox(false, false);
            double quadSize = extent.DiagonalVector.Length() * quadSizeInfo.m_quadSizePercentage / 150.0;
            quadSizeInfo.m_quadSizeAbsolute = quadSize;
            GlobalUI.QuadizeWithCurvatureWindow.AddJob(quadSizeInfo);
            if (GlobalUI.RibbonWindowArtToPart != null)
            {
                GlobalUI.QuadizeWithCurvatureWindow.Show();
            }
            GlobalUI.QuadizeWithCurvatureWindow.BeginQuadize();
        }

        public override void ZoomToFit()
        {
            // Requires an active viewport, because it is dereferenced without a check.
            Global.ActiveViewport.Zoom(false, false);
        }

        public override bool IsSubDCheckingAfterCommandsEnabled()
        {
            return Global.PlatformSettings.EnableSubDCheckingAfterCommands;
        }

        public override void UpdateSurfaceConstraints(object subDObject, out bool identicalGeometry)
        {
            // Always reports that the geometry is not identical, without changing any constraint.
            identicalGeometry = false;
        }

        /// <summary>
        /// Acts only while a SubD object is being edited. A non-null brep becomes the new
        /// constraint; null disposes the existing constraint object and clears it.
        /// </summary>
        public override void SetConstraintBrepCB(IwBrep newConstraintBrep)
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null)
            {
                if (newConstraintBrep != null)
                {
                    subd.SetConstraintBrep(newConstraintBrep);
                    return;
                }
                if (subd.ConstraintBrepObject != null)
                {
                    subd.ConstraintBrepObject.Dispose();
                    subd.ConstraintBrepObject = null;
                }
            }
        }

        public override void SetApplicationName(string newName)
        {
            GlobalUI.ApplicationName = newName;
        }

        public override string GetApplicationName()
        {
            return GlobalUI.ApplicationName;
        }

        public override string GetApplicationBuildDate()
        {
            return GlobalUI.ApplicationBuildDate;
        }

        public override void AutobackClearAll()
        {
            // Unsaved documents have no save name, so there are no backups to clear.
            if (string.IsNullOrWhiteSpace(Global.SaveFileName))
            {
                return;
            }
            DocumentAutobackups.Clear(Global.SaveFileName);
        }

        /// <summary>
        /// Marks the document modified. When autobackup is on, the interval has elapsed and the
        /// same save name was seen on the previous attempt, it also writes a timed backup. The
        /// backup goes to a timestamped path from DocumentAutobackups. Old backups are pruned to
        /// the configured maximum only after a successful save. The status text shown before is
        /// restored in every case. Exceptions are swallowed; the inner ones are printed to the
        /// console.
        /// </summary>
        public override void AutobackSaveIfNeeded()
        {
            if (!Global.PlatformSettings.AutobackupIsOn)
            {
                return;
            }
            // The modified flag is set even when no backup is due.
            Global.OpenContext.IsContextModified = true;
            DateTime now = DateTime.Now;
            // Example: with an interval of 10 and 7.5 minutes since the last attempt, the method
            // returns here without touching the timestamp.
            if ((now - lastAutobackTime).TotalMinutes < Global.PlatformSettings.AutobackupInterval)
            {
                return;
            }
            string previousStatus = GlobalUI.RibbonWindowArtToPart.myStatusLabel.Content as string;
            try
            {
                // The timestamp is reset before the name checks, so an unsaved or just-renamed
                // document also restarts the interval.
                lastAutobackTime = now;
                if (Global.SaveFileName == null || Global.SaveFileName.Length < 1)
                {
                    return;
                }
                // The first attempt for a new save name only records it; backups start after the
                // next full interval.
                if (Global.SaveFileName != lastSaveFileName)
                {
                    lastSaveFileName = Global.SaveFileName;
                    return;
                }
                // Kept so finally can restore Global.SaveFileName in case the preparation and save
                // steps under the backup path change it.
                string saveFileName = Global.SaveFileName;
                string backupPath = DocumentAutobackups.CreateSavePath(saveFileName, now);
                try
                {
                    GlobalCore.UICallback.SetBusyCursor();
                    // A null path from the preparation step cancels this backup, and nothing is
                    // pruned.
                    backupPath = UISubdApplicationCommands.CleanupAndPrepareToSaveCyborgPart(backupPath, true);
                    if (backupPath == null)
                    {
                        return;
                    }
                    GlobalCore.UICallback.SetRibbonWindowStatus("Automatic backup to : " + backupPath);
                    GlobalCore.UICallback.RepaintMainWindow();
                    string backupDirectory = Path.GetDirectoryName(backupPath);
                    if (!Directory.Exists(backupDirectory))
                    {
                        Directory.CreateDirectory(backupDirectory);
                        Thread.Sleep(30);
                    }
                    // A failed save returns before the pruning step, so existing backups are kept.
                    if (!UISubdApplicationCommands.SaveCyborgPart(backupPath))
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    return;
                }
                finally
                {
                    Global.SaveFileName = saveFileName;
                    GlobalCore.UICallback.SetDefaultCursor();
                }
                // Pruning uses the remembered document name and runs only after the save
                // succeeded.
                DocumentAutobackups.Prune(saveFileName, Global.PlatformSettings.AutomackupMaxNumber);
            }
            catch
            {
            }
            finally
            {
                // Restores the status text that was shown before the backup message, including
                // when the backup was skipped or failed.
                GlobalCore.UICallback.SetRibbonWindowStatus(previousStatus);
            }
        }

        /// <summary>
        /// Sets the ribbon window title. A non-empty name gives the application name, two spaces,
        /// then the file name and the model units enum name in parentheses, separated by " - ".
        /// Units fall back to the millimetre value when there is no open context. A null or empty
        /// name gives the "not yet saved" suffix instead.
        /// </summary>
        public override void SetOpenFileName(string openFileName)
        {
            if (openFileName != null && openFileName.Length > 0)
            {
                PlatformContext context = Global.OpenContext;
                string units = context?.ModelUnits.ToString();
                if (units == null)
                {
                    units = IwUnits.Millimeters.ToString();
                }
                GlobalUI.RibbonWindowArtToPart.ApplicationName = string.Concat(new string[] { GlobalUI.ApplicationName, "  (", openFileName, " - ", units, ")" });
                return;
            }
            GlobalUI.RibbonWindowArtToPart.ApplicationName = string.Concat(GlobalUI.ApplicationName, "  (not yet saved to file)");
        }

        /// <summary>
        /// The debug-window hooks below are empty in this shell.
        /// </summary>
        public override void ErasePrimitiveListInDebugWindow()
        {
        }

        public override void ReadPrimitiveListIfDebugWindow()
        {
        }

        public override void ReadBrepIfDebugWindow()
        {
        }

        public override void ReadPolyBrepIfDebugWindow()
        {
        }

        public override void ReadMeshIfDebugWindow()
        {
        }

        /// <summary>
        /// Toggle pattern shared by most tool windows. A non-null GlobalUI slot counts as open, so
        /// toggling closes the window and nulls the slot. Otherwise a new window is created, owned
        /// by the main window, and shown.
        /// </summary>
        public override void ToggleSelectionWindow()
        {
            if (GlobalUI.SelectionFiltersWindow != null)
            {
                GlobalUI.SelectionFiltersWindow.Close();
                GlobalUI.SelectionFiltersWindow = null;
                return;
            }
            GlobalUI.SelectionFiltersWindow = new WpfSelectionFiltersWindow();
            GlobalUI.SelectionFiltersWindow.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            GlobalUI.SelectionFiltersWindow.Show();
        }

        public override bool IsSelectionWindowVisible()
        {
            // Visibility is judged by whether the slot is non-null, not by the window's IsVisible.
            return GlobalUI.SelectionFiltersWindow != null;
        }

        public override void ToggleSectionWindow()
        {
            if (GlobalUI.SectionOptionsWindow != null)
            {
                GlobalUI.SectionOptionsWindow.Close();
                GlobalUI.SectionOptionsWindow = null;
                return;
            }
            GlobalUI.SectionOptionsWindow = new WpfSectionWindow();
            GlobalUI.SectionOptionsWindow.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            GlobalUI.SectionOptionsWindow.Show();
        }

        public override void ToggleHDRISettingsWindow()
        {
            if (GlobalUI.HDRISettingsWindow != null)
            {
                GlobalUI.HDRISettingsWindow.Close();
                GlobalUI.HDRISettingsWindow = null;
                return;
            }
            GlobalUI.HDRISettingsWindow = new WpfHDRISettingsWindow();
            GlobalUI.HDRISettingsWindow.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            // Of the toggled tool windows, only the HDRI settings window is also made topmost.
            GlobalUI.HDRISettingsWindow.Topmost = true;
            GlobalUI.HDRISettingsWindow.Show();
        }

        public override bool IsSectionWindowVisible()
        {
            return GlobalUI.SectionOptionsWindow != null;
        }

        public override bool IsHDRISettingsWindowVisible()
        {
            return GlobalUI.HDRISettingsWindow != null;
        }

        /// <summary>
        /// Sets the toolbar's accept and cancel buttons to match the flags. Does nothing while the
        /// toolbar does not exist.
        /// </summary>
        public override void SetGraphicsToolbarWindowCommands(bool acceptButtonOn, bool cancelButtonOn)
        {
            if (GlobalUI.GraphicsToolbarWindow == null)
            {
                return;
            }
            if (acceptButtonOn)
            {
                GlobalUI.GraphicsToolbarWindow.EndEditingButton.IsVisible = true;
            }
            else
            {
                GlobalUI.GraphicsToolbarWindow.EndEditingButton.IsVisible = false;
            }
            if (cancelButtonOn)
            {
                GlobalUI.GraphicsToolbarWindow.CancelEditingButton.IsVisible = true;
                return;
            }
            GlobalUI.GraphicsToolbarWindow.CancelEditingButton.IsVisible = false;
        }

        public override void ToggleGraphicsToolbarWindow()
        {
            // Unlike the other toggles, this checks IsVisible, so a toolbar that exists but is
            // hidden is rebuilt rather than closed.
            if (GlobalUI.GraphicsToolbarWindow?.IsVisible ?? false)
            {
                GlobalUI.GraphicsToolbarWindow.Close();
                GlobalUI.GraphicsToolbarWindow = null;
                return;
            }
            ShowGraphicsToolbarWindow();
        }

        /// <summary>
        /// Any existing toolbar is closed before a new one is made, so only one exists at a time.
        /// The Closed handler clears the global slot only if the slot still points at this
        /// instance, so closing an old toolbar after a newer one has replaced it leaves the newer
        /// slot alone.
        /// </summary>
        private static void ShowGraphicsToolbarWindow()
        {
            WpfGraphicsToolbarWindow existingWindow = GlobalUI.GraphicsToolbarWindow;
            if (existingWindow != null)
            {
                existingWindow.Close();
                GlobalUI.GraphicsToolbarWindow = null;
            }
            WpfGraphicsToolbarWindow graphicsToolbarWindow = new WpfGraphicsToolbarWindow();
            graphicsToolbarWindow.Closed += (sender, e) =>
            {
                if (GlobalUI.GraphicsToolbarWindow == graphicsToolbarWindow)
                {
                    GlobalUI.GraphicsToolbarWindow = null;
                }
            };
            GlobalUI.GraphicsToolbarWindow = graphicsToolbarWindow;
            // Attached to the docked viewport host. The host is null when no graphics docking
            // window exists yet.
            graphicsToolbarWindow.AttachToViewport(GlobalUI.GraphicsDocking?.ViewportHost);
            graphicsToolbarWindow.ShowForViewport();
            // Accept starts hidden; SetGraphicsToolbarWindowCommands turns it on when an edit
            // object is set.
            graphicsToolbarWindow.EndEditingButton.IsVisible = false;
        }

        public override void ToggleVertexEditorWindow()
        {
            if (GlobalUI.VertexEditorWindow != null)
            {
                GlobalUI.VertexEditorWindow.Close();
                GlobalUI.VertexEditorWindow = null;
                return;
            }
            GlobalUI.VertexEditorWindow = new WpfVertexEditorWindow();
            GlobalUI.VertexEditorWindow.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            GlobalUI.VertexEditorWindow.Show();
        }

        public override void ToggleSubDCheckerWindow()
        {
            if (GlobalUI.SubDCheckerWindow != null)
            {
                GlobalUI.SubDCheckerWindow.Close();
                GlobalUI.SubDCheckerWindow = null;
                return;
            }
            GlobalUI.SubDCheckerWindow = new WpfSubDCheckerWindow();
            GlobalUI.SubDCheckerWindow.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            GlobalUI.SubDCheckerWindow.Show();
        }

        public override bool IsSubDCheckerWindowVisible()
        {
            return GlobalUI.SubDCheckerWindow != null;
        }

        public override bool IsVertexEditorWindowVisible()
        {
            return GlobalUI.VertexEditorWindow != null;
        }

        public override bool IsAdvancedTriadWindowVisible()
        {
            return GlobalUI.AdvancedTriadWindow != null;
        }

        public override void ToggleAdvancedTriadWindow()
        {
            if (GlobalUI.AdvancedTriadWindow != null)
            {
                GlobalUI.AdvancedTriadWindow.Close();
                GlobalUI.AdvancedTriadWindow = null;
                return;
            }
            GlobalUI.AdvancedTriadWindow = new WpfAdvancedTriadWindow();
            GlobalUI.AdvancedTriadWindow.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            GlobalUI.AdvancedTriadWindow.Show();
        }

        /// <summary>
        /// The history window is not supported here: it always reports hidden, and its toggle does
        /// nothing.
        /// </summary>
        public override bool IsSubDHistoryWindowVisible()
        {
            return false;
        }

        public override void ToggleSubDHistoryWindow()
        {
        }

        public override bool IsSelectionSetsWindowVisible()
        {
            return GlobalUI.SelectionSetsWindow != null;
        }

        public override void ToggleSelectionSetsWindow()
        {
            if (GlobalUI.SelectionSetsWindow != null)
            {
                GlobalUI.SelectionSetsWindow.Close();
                GlobalUI.SelectionSetsWindow = null;
                return;
            }
            // Unlike the other tool windows, the selection sets window gets no owner.
            GlobalUI.SelectionSetsWindow = new UISelectionSetManager();
            GlobalUI.SelectionSetsWindow.Show();
        }

        /// <summary>
        /// Switches the whole UI theme in a fixed order. First it logs, resets viewport effects,
        /// applies the palette and re-themes each registered ribbon command once. It then sets
        /// Avalonia's requested variant, which is Dark only for the dark theme type and Light for
        /// any other value. Finally it rebinds the dock site background by resource key and
        /// re-themes the edit panel, the object viewer, all open windows and the selection sets
        /// form.
        /// </summary>
        public override void SetColorTheme(UIColorThemeType colorTheme)
        {
            DocumentFileDiagnostics.Write("theme-changed", null, $"theme={colorTheme}", null);
            Graphics.ResetViewportEffectsInteraction("theme-changed-" + colorTheme.ToString());
            Teltazo.AvaloniaUI.ApplicationTheme.ApplyPalette(colorTheme);
            ApplyColorThemeToRegisteredCommands(colorTheme);
            if (Avalonia.Application.Current != null)
            {
                Avalonia.Application.Current.RequestedThemeVariant = colorTheme == UIColorThemeType.Dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
            }
            GlobalUI.RibbonTheme = colorTheme.ToString();
            DockSite dockSite = GlobalUI.Docksite;
            if (dockSite != null)
            {
                // Bound through a resource key rather than a fixed brush, so the background
                // follows the palette just applied.
                Teltazo.AvaloniaUI.ControlExtensions.SetResourceReference(dockSite, Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "ApplicationSurfaceBrush");
            }
            GlobalUI.EditPanel?.ApplyColorTheme(colorTheme);
            GlobalUI.ObjectViewerWindow?.ApplyColorTheme(colorTheme);
            Teltazo.AvaloniaUI.ApplicationTheme.ApplyToOpenWindows();
            Teltazo.AvaloniaUI.ApplicationTheme.ApplyToForm(GlobalUI.SelectionSetsWindow);
        }

        /// <summary>
        /// Bindings can repeat a command, so the HashSet makes sure each UiCommand receives
        /// ApplyColorTheme only once. Does nothing before the ribbon window exists.
        /// </summary>
        private static void ApplyColorThemeToRegisteredCommands(UIColorThemeType colorTheme)
        {
            CommandBindingCollection bindings = GlobalUI.RibbonWindowArtToPart?.CommandBindings;
            if (bindings == null)
            {
                return;
            }
            HashSet<UiCommand> themedCommands = new HashSet<UiCommand>();
            foreach (CommandBinding binding in bindings)
            {
                UiCommand command = binding.Command as UiCommand;
                if (command != null && themedCommands.Add(command))
                {
                    command.ApplyColorTheme(colorTheme);
                }
            }
        }

        /// <summary>
        /// Forwards worker progress to the progress window when one is open. UserState is converted
        /// with ToString, so ReportProgress must pass a non-null state.
        /// </summary>
        private static void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (GlobalUI.ProgressBarWindow != null)
            {
                GlobalUI.ProgressBarWindow.SetPercentage(e.ProgressPercentage, e.UserState.ToString());
                ExtensionMethodsUITopLevel.Refresh(GlobalUI.ProgressBarWindow);
            }
        }

        /// <summary>
        /// Completion handler for RunJobWithProgress. It re-enables the object viewer and refreshes
        /// it fully, unfreezes and resets the cursor, closes the progress window, and only then
        /// sets RunJobCompleted.
        /// </summary>
        private static void bw_RunJobCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (GlobalCore.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = false;
                (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).ContainerChanged(true);
            }
            GlobalUI.UnFreezeAppCursor();
            GlobalCore.UICallback.SetDefaultCursor();
            if (GlobalUI.ProgressBarWindow != null)
            {
                GlobalUI.ProgressBarWindow.Close();
                GlobalUI.ProgressBarWindow = null;
            }
            RunJobCompleted = true;
        }

        /// <summary>
        /// Runs a BackgroundWorker behind a progress window and blocks the caller until it
        /// finishes. Calls from other threads are marshalled synchronously onto the UI thread and
        /// run there. The worker is set to report progress and support cancellation, and the
        /// handlers are attached. AvaloniaDialogs.RunModal then waits on a task that the completion
        /// lambda finishes. With hideProgressBar set, the window is still created, just not shown.
        /// </summary>
        public override void RunJobWithProgress(BackgroundWorker backgroundWorker, object userData, string progressTitle, bool hideProgressBar = false)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Invoke(new Action(() =>
                {
                    RunJobWithProgress(backgroundWorker, userData, progressTitle, hideProgressBar);
                }));
                return;
            }
            GlobalCore.UICallback.SetBusyCursor();
            GlobalUI.FreezeAppCursor();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            GlobalUI.ProgressBarWindow = new WpfProgressBar(backgroundWorker) { Title = progressTitle };
            if (!hideProgressBar)
            {
                GlobalUI.ProgressBarWindow.Show();
            }
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            RunWorkerCompletedEventHandler done = null;
            // The lambda detaches itself and both shared handlers, so reusing the same worker
            // later does not stack duplicate handlers.
            done = (sender, args) =>
            {
                backgroundWorker.RunWorkerCompleted -= done;
                backgroundWorker.RunWorkerCompleted -= bw_RunJobCompleted;
                backgroundWorker.ProgressChanged -= bw_ProgressChanged;
                completion.TrySetResult(true);
            };
            // bw_RunJobCompleted is attached before done, and multicast handlers run in the order
            // they were attached, so UI cleanup finishes before the modal wait ends.
            backgroundWorker.RunWorkerCompleted += bw_RunJobCompleted;
            backgroundWorker.RunWorkerCompleted += done;
            backgroundWorker.ProgressChanged += bw_ProgressChanged;
            // Reset before RunWorkerAsync, so the flag cannot still be true from an earlier job
            // once this one has started.
            RunJobCompleted = false;
            backgroundWorker.RunWorkerAsync(userData);
            // The worker was started from the UI thread, so its progress and completion events are
            // raised there while the modal wait is running.
            AvaloniaDialogs.RunModal<bool>(() => completion.Task);
        }

        public override IDisposable AddTextureFromStream(MemoryStream memStream, out int width, out int height)
        {
            int textureWidth = 0;
            int textureHeight = 0;
            // The renderer's texture object is returned as IDisposable; releasing it is left to
            // the caller.
            VulkanTextureInfo texture = Graphics.AddTextureFromStream(memStream, out textureWidth, out textureHeight);
            width = textureWidth;
            height = textureHeight;
            return texture;
        }

        public override void AddTextureFromHDRI(object hdriImage, bool recomputeDiffuseMap, bool recomputeSpecularMap)
        {
            if (HDRIPipeline.Instance != null)
            {
                // The untyped image is cast to IwHDRIImage, so any other type throws. The call is
                // skipped when the HDRI pipeline has not been created.
                HDRIPipeline.Instance.AddTexturesFromHDRI((Teltazo.Imaging.IwHDRIImage)hdriImage, recomputeDiffuseMap, recomputeSpecularMap);
            }
        }

        /// <summary>
        /// Opens the curvature window for the edited object or, failing that, the first selected
        /// object. With neither, nothing opens. Each call creates a new window and replaces
        /// s_distWin.
        /// </summary>
        public override void LoadCurvatureDisplayWindow()
        {
            AbsGeometricObject displayObject = Global.CurrentEditingObject;
            if (displayObject == null)
            {
                IwTArray<AbsGeometricObject> selected = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
                if (selected.Size > 0)
                {
                    displayObject = selected[0];
                }
                else
                {
                    return;
                }
            }
            s_distWin = new WpfDistanceFromMeshWindow(displayObject, true);
            s_distWin.Show();
        }

        public override void CloseCurvatureDisplayWindow()
        {
            if (s_distWin != null)
            {
                s_distWin.Close();
            }
        }

        public override void LoadDistanceDisplayWindow()
        {
        }

        public override void CloseDistanceDisplayWindow()
        {
        }

        public override void UpdateCurvatureOrDistanceWindow()
        {
        }

        public override void CaptureMouse()
        {
            (GetGraphicsWindow() as GraphicsDockingWindow)?.ViewportHost.CapturePointer();
        }

        public override object FindCommandMode(Type commandModeType)
        {
            return AbstractComponent.FindCommandMode(commandModeType);
        }

        public override object CreateTLCommandMode(object command)
        {
            return AbstractComponent.CreateTopLevelCommandMode(command as AbstractTopLevelCommand);
        }

        /// <summary>
        /// The vector's components are used as byte channels, truncated by the cast; for example,
        /// (200.7, 64, 0) gives RGB 200, 64, 0.
        /// </summary>
        public override void SetStatusBarColor(IwVector3d color)
        {
            Color statusColor = Color.FromRgb((byte)color.x, (byte)color.y, (byte)color.z);
            GlobalUI.RibbonWindowArtToPart.myRibbonWindowStatusBar.Background = new SolidColorBrush(statusColor, 1.0);
        }

        public override void UpdateAdvancedAndTriad()
        {
        }

        public override void SetSelectionViewerStatus(string status)
        {
        }

        public override void LoadSelectionInformation()
        {
        }

        public override void RefreshSelectionInformation()
        {
        }

        public override void LoadObjectLevelSelection(object graphicObject, object action)
        {
        }

        public override void ConnectDuplicateUI(string commandName)
        {
        }

        public override void SetCurrentSubD(object subd)
        {
        }

        public override bool ShowRetopoWarning()
        {
            return false;
        }

        public override void UpdateRetopoVisibility(bool show)
        {
        }

        public override void AddBoundaryUpdateList()
        {
        }

        public override void DeleteBoundaryUpdateList(bool deleteAll)
        {
        }

        public override void UpdateSelectionSetList(bool switchTabToSubd = false, bool switchTabToRefMesh = false)
        {
        }

        public override void RefreshSoftSelection()
        {
        }

        /// <summary>
        /// The constraint queries below all report failure and return null outputs in this shell.
        /// </summary>
        public override void GetSurfacesForConstraint(IwBrep brep, out bool success, out IwTArray<object> surfacesOrWireBreps, out IwTArray<IwAxis2Placement> assemTransforms, out IwTArray<string> persistentIds)
        {
            success = false;
            persistentIds = null;
            surfacesOrWireBreps = null;
            assemTransforms = null;
        }

        public override void GetPlanesForConstraint(IwBrep brep, out bool success, out IwTArray<IwSurface> constraintSurfaces, out IwTArray<string> persistentIds)
        {
            success = false;
            constraintSurfaces = null;
            persistentIds = null;
        }

        public override void GetCurvesForConstraint(out bool success, out IwTArray<IwCurve> curves, out IwAxis2Placement plane)
        {
            success = false;
            curves = null;
            // The plane is a default placement rather than null.
            plane = new IwAxis2Placement();
        }

        public override void GetUpdatedSurfacesForConstraint(object subDObject, IwBrep brep, out bool success, out IwTArray<object> surfacesOrWireBreps, out IwTArray<string> persistentIds)
        {
            success = false;
            persistentIds = null;
            surfacesOrWireBreps = null;
        }

        /// <summary>
        /// The cursor helpers delegate to GlobalUI, which owns the application cursor and its
        /// freeze state.
        /// </summary>
        public override void SetBusyCursor()
        {
            GlobalUI.SetAppCursor(Cursors.Wait);
        }

        public override void SetDefaultCursor()
        {
            GlobalUI.ResetAppArrowCursor();
        }

        public override void FreezeAppCursor()
        {
            GlobalUI.FreezeAppCursor();
        }

        public override void UnFreezeAppCursor()
        {
            GlobalUI.UnFreezeAppCursor();
        }

        /// <summary>
        /// Converts device-independent units to physical pixels with rounding. For example, 10.3
        /// units at scale 1.5 give 15.45, which rounds to 15.
        /// </summary>
        public void TransformToPixels(double unitX, double unitY, out int pixelX, out int pixelY)
        {
            double renderScaling = GlobalUI.RibbonWindowArtToPart?.RenderScaling ?? 1.0;
            pixelX = (int)Math.Round(unitX * renderScaling);
            pixelY = (int)Math.Round(unitY * renderScaling);
        }

        public override double NewWindowLeft()
        {
            // New windows open 100 scaled units right of the viewport's screen corner and, in
            // NewWindowTop, 50 below it. At scale 2, the left edge is the viewport left plus 200.
            return GetOpenGLLeftAndTop().x + 100.0 * (GlobalUI.RibbonWindowArtToPart?.RenderScaling ?? 1.0);
        }

        public override double NewWindowTop()
        {
            return GetOpenGLLeftAndTop().y + 50.0 * (GlobalUI.RibbonWindowArtToPart?.RenderScaling ?? 1.0);
        }

        public override void ReleaseMouse()
        {
            // Mouse-move processing is turned off around the pointer release. finally turns it
            // back on, including after the early return.
            Global.MouseMoveDisabled = true;
            try
            {
                GraphicsDockingWindow graphicsWindow = GetGraphicsWindow() as GraphicsDockingWindow;
                if (graphicsWindow == null)
                {
                    return;
                }
                graphicsWindow.ViewportHost.ReleasePointer();
            }
            finally
            {
                Global.MouseMoveDisabled = false;
            }
        }

        /// <summary>
        /// Collects the Label of every UiCommand bound on the ribbon window, in binding order.
        /// Unlabelled commands are skipped, and a command bound twice appears twice.
        /// </summary>
        public override IwTArray<string> GetAllCommandUINames()
        {
            IwTArray<string> names = new IwTArray<string>();
            foreach (CommandBinding binding in GlobalUI.RibbonWindowArtToPart.CommandBindings)
            {
                UiCommand command = binding.Command as UiCommand;
                if (command != null)
                {
                    string label = command.Label;
                    if (label != null)
                    {
                        names.Add(label);
                    }
                }
            }
            return names;
        }

        public override void CanAcceptCommand(bool canAccept)
        {
        }

        /// <summary>
        /// Despite the parameter name, this matches on Name with the default string.Compare
        /// (culture-sensitive, case-sensitive) and returns the first match.
        /// </summary>
        public override object GetCommandByName(string commandLabel)
        {
            foreach (CommandBinding binding in GlobalUI.RibbonWindowArtToPart.CommandBindings)
            {
                UiCommand command = binding.Command as UiCommand;
                if (command != null && string.Compare(command.Name, commandLabel) == 0)
                {
                    return command;
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup by Name, using ordinal equality and a typed result.
        /// </summary>
        public virtual UiCommand GetCommand(string commandName)
        {
            foreach (CommandBinding binding in GlobalUI.RibbonWindowArtToPart.CommandBindings)
            {
                UiCommand command = binding.Command as UiCommand;
                if (command != null && command.Name == commandName)
                {
                    return command;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up by Label rather than Name; these are the names returned by
        /// GetAllCommandUINames.
        /// </summary>
        public override object GetUICommand(string commandName)
        {
            foreach (CommandBinding binding in GlobalUI.RibbonWindowArtToPart.CommandBindings)
            {
                UiCommand command = binding.Command as UiCommand;
                if (command != null)
                {
                    string label = command.Label;
                    if (label != null && label == commandName)
                    {
                        return command;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Label-keyed query. An unknown label asserts and reports false. Commands are checked with
        /// a null parameter and the ribbon window as target.
        /// </summary>
        public override bool CanExecuteUICommand(string commandName)
        {
            UiCommand command = GetUICommand(commandName) as UiCommand;
            if (command == null)
            {
                IwAssert.Fails();
                return false;
            }
            return command.CanExecute(null, GlobalUI.RibbonWindowArtToPart);
        }

        /// <summary>
        /// Label-keyed execution. An unknown label asserts and does nothing.
        /// </summary>
        public override void ExecuteUICommand(string commandName)
        {
            UiCommand command = GetUICommand(commandName) as UiCommand;
            if (command == null)
            {
                IwAssert.Fails();
                return;
            }
            command.Execute(null, GlobalUI.RibbonWindowArtToPart);
        }

        /// <summary>
        /// Same pair of methods, keyed by command Name instead of Label.
        /// </summary>
        public override bool CanExecuteCommand(string commandName)
        {
            UiCommand command = GetCommand(commandName);
            if (command == null)
            {
                IwAssert.Fails();
                return false;
            }
            return command.CanExecute(null, GlobalUI.RibbonWindowArtToPart);
        }

        public override void ExecuteCommand(string commandName)
        {
            UiCommand command = GetCommand(commandName);
            if (command == null)
            {
                IwAssert.Fails();
                return;
            }
            command.Execute(null, GlobalUI.RibbonWindowArtToPart);
        }

        /// <summary>
        /// Runs the import with repainting suppressed, then restores the previous suppression state
        /// rather than forcing it off, and repaints once. FileTransInfo carries the command's file
        /// names and the context's model units as an int.
        /// </summary>
        public override void ExecuteOnImportDoWork(object importCommand)
        {
            bool repaintWasDisabled = GlobalCore.RepaintAllViewsDisabled;
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                ImportObjectsCmd importCmd = importCommand as ImportObjectsCmd;
                UISubdApplicationCommands.OnImportExecuteDoWork(new FileTransInfo(importCmd.FileNames, false) { units = (int)Global.OpenContext.ModelUnits, m_importCmd = importCmd });
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = repaintWasDisabled;
                Global.RepaintAllViews();
            }
        }

        public override Stream GetResourceStream(string resourcePath)
        {
            // The name must be the full manifest resource name in this assembly; an unknown name
            // yields null.
            return GetType().Assembly.GetManifestResourceStream(resourcePath);
        }

        public override void ClearKey()
        {
        }

        public override void LoadIntegerWindow(int value, int x, int y, bool reposition = false)
        {
        }

        public override void LoadDoubleWindow(double value, int x, int y, UnitType unitType, bool reposition = false)
        {
        }

        /// <summary>
        /// Formats the value for the display near the cursor. The value is snapped and truncated,
        /// followed by a space and a unit suffix: "Deg." for angles, "%" for percentages, or the
        /// model unit abbreviation for lengths. Other unit types get no suffix. For example, an
        /// angle that snaps to 45 is shown as "45 Deg.".
        /// </summary>
        public override void ShowInInfoDisplayNearCursor(double value, UnitType unitType)
        {
            StringBuilder display = new StringBuilder();
            value = IwMath.SnapAndTruncate(value);
            display.AppendFormat("{0} ", value);
            if (unitType == UnitType.Angle)
            {
                display.Append("Deg.");
            }
            else if (unitType == UnitType.Percentage)
            {
                display.Append("%");
            }
            else if (unitType == UnitType.Length)
            {
                display.AppendFormat("{0}", Global.OpenContext.ModelUnitsAbreviation);
            }
            CommandWithParameters.InfoDisplayNearCursor = display.ToString();
        }

        public override void CloseNumberWindow()
        {
        }

        public override string GetCommandTooltip(string cmd)
        {
            return "";
        }

        public override void SetUpDownArrowCursor()
        {
            GlobalUI.SetAppCursor(Cursors.SizeNS);
        }

        public override void ResetOverrideCursor()
        {
        }

        /// <summary>
        /// Always succeeds and returns the active construction plane's placement; the calling
        /// command is not consulted.
        /// </summary>
        public override void GetConstructionPlane(out bool success, out IwAxis2Placement place, string optCallingCommand)
        {
            success = true;
            place = Global.OpenContext.ActiveConstructionPlane.NodePlacement;
        }

        /// <summary>
        /// Returns the edited SubD only when it is an edit of a reference mesh. Otherwise it
        /// returns null, including when there is no open context.
        /// </summary>
        public VPGASubDObject GetCurrentSubDEditOfRefMesh()
        {
            if (Global.OpenContext == null)
            {
                return null;
            }
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null && subd.IsEditOfReferenceMesh)
            {
                return subd;
            }
            return null;
        }

        /// <summary>
        /// Leaves a low-level SubD edit and switches editing to its mesh, in a fixed order. First,
        /// hover state and the context menu are cleared, and the SubD selection mode's selection is
        /// cleared before the mode ends. Next, the mesh becomes the edit object, and its selection
        /// mode is either restarted or pushed. Last, the saved selection mode values are popped.
        /// </summary>
        public void CloseLowLevelSubdEditOpenMeshEdit(VPGASubDObject subd, VPGAMeshObject meshObj)
        {
            subd.ClearSubObjectsUnderCursor(false, true);
            GlobalCore.UICallback.ClearContextMenu(true);
            VPGASubObjectSelectionCmdMode subdSelectionMode = Global.GetSelectionCmdMode();
            if (subdSelectionMode != null)
            {
                if (subdSelectionMode.IsAnythingSelected())
                {
                    subdSelectionMode.ClearSelection();
                }
                subdSelectionMode.EndMode(false);
                Global.RepaintAllViews();
            }
            // Assigned directly rather than through SetEditingObject, so the edit panel and
            // toolbar are not updated by this step.
            Global.OpenContext.GraphicObjContainer.EditObject = meshObj;
            // Queried again because the edit object has changed, so this returns the mesh's
            // selection mode if it already has one.
            VPGASubObjectSelectionCmdMode meshSelectionMode = Global.GetSelectionCmdMode();
            if (meshSelectionMode != null)
            {
                meshSelectionMode.DeleteGizmos();
                meshSelectionMode.BeginMode(null);
            }
            else
            {
                meshObj.CommandModeManager.PushCommandMode<VPGASubObjectSelectionCmdMode>();
            }
            // A third lookup picks up a mode that was pushed just above.
            VPGASubObjectSelectionCmdMode selectionMode = Global.GetSelectionCmdMode();
            if (selectionMode != null)
            {
                selectionMode.PopSelectionModeValues();
            }
        }

        /// <summary>
        /// Finishes or cancels the current edit. The object's EndEditing reports whether it was
        /// removed; a kept SubD whose container has a resulting part brep hands selection to that
        /// brep. Every command mode above the base is popped and editing is cleared. A removed
        /// object's parent is disposed; otherwise the object is selected when the filter is object
        /// level. A diagnostic recorder wraps all of this and is completed only if one was created.
        /// </summary>
        public override void EndEditing(bool cancelAndRemoveEdits)
        {
            AbsGeometricObject editObject = Global.CurrentEditingObject;
            if (editObject == null)
            {
                return;
            }
            using (Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticSessionRecorder.Mutation recorder = Teltazo.CommandModes.DiagnosticPrimitiveCommands.BeginEndEditing(editObject, cancelAndRemoveEdits))
            {
                bool removed;
                editObject.EndEditing(cancelAndRemoveEdits, out removed);
                AbsGeometricObject objectToSelect = editObject;
                if (!removed)
                {
                    VPGASubDObject subd = editObject as VPGASubDObject;
                    if (subd != null)
                    {
                        SubDContainerCmd container = subd.Parent as SubDContainerCmd;
                        if (container != null && container.ResultingPartBrep != null)
                        {
                            objectToSelect = container.ResultingPartBrep;
                        }
                    }
                }
                Trace.TraceInformation($"End editing: repaint disabled={GlobalCore.RepaintAllViewsDisabled}, viewport={Global.ActiveViewport?.Width}x{Global.ActiveViewport?.Height}, ready={GlobalUI.GraphicsDocking?.ViewportHost.IsReady}, device lost={Graphics.Vulkan?.IsDeviceLost}");
                // Pops until a single mode remains; with three stacked modes, two pops run.
                while (Global.CommandModeController.CommandStackCount > 1)
                {
                    Global.CommandModeController.PopCommandMode(true, true);
                }
                SetEditingObject(null, false);
                if (removed)
                {
                    editObject.Parent.Dispose();
                }
                else if (Global.OpenContext.ObjectExec.ActiveSelectionFilter == TopologyType.Object)
                {
                    Global.OpenContext.ObjectExec.Select(objectToSelect, SelectAction.AddToSelectionList);
                }
                GlobalCore.UICallback.RefreshObjectViewer();
                Global.RepaintAllViews();
                if (recorder == null)
                {
                    return;
                }
                recorder.Complete(null);
            }
        }

        public override void ShowKey(List<object> keys)
        {
        }

        public override object GetDockSite()
        {
            return GlobalUI.Docksite;
        }

        public override object GetMainWindow()
        {
            return GlobalUI.RibbonWindowArtToPart;
        }

        /// <summary>
        /// Passes the flag straight to the viewer when it is an ObjectViewer. Unlike
        /// ObjectViewerDisable, nothing is queued or replayed.
        /// </summary>
        public override void SetUpdatingDisabledObjectViewer(bool disabled)
        {
            if (GlobalCore.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = disabled;
            }
        }

        /// <summary>
        /// Re-enabling replays at most one full reset and one selection sync, however many requests
        /// arrived while disabled, and then clears both pending flags. Disabling only sets the
        /// flag.
        /// </summary>
        public override void ObjectViewerDisable(bool disable)
        {
            ObjectViewerIsDisabled = disable;
            if (!ObjectViewerIsDisabled)
            {
                if (ObjectViewerReset)
                {
                    RefreshObjectViewer();
                }
                if (ObjectViewerSelectconChange)
                {
                    RefreshObjectViewerSelections();
                }
                ObjectViewerReset = false;
                ObjectViewerSelectconChange = false;
            }
        }

        public override void RefreshObjectViewer()
        {
            // While disabled, a pending reset is recorded instead. Otherwise the viewer's
            // container is reset and the main window repainted.
            if (ObjectViewerIsDisabled)
            {
                ObjectViewerReset = true;
                return;
            }
            if (GlobalCore.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).ResetContainer();
                GlobalCore.UICallback.RepaintMainWindow();
            }
        }

        public override void RefreshObjectViewerSelections()
        {
            // Same deferral, applied to the selection sync.
            if (ObjectViewerIsDisabled)
            {
                ObjectViewerSelectconChange = true;
                return;
            }
            if (GlobalCore.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).SelectionChangeHandler();
                GlobalCore.UICallback.RepaintMainWindow();
            }
        }

        public override void UpdateCommandSelectionListColoring(object attachedUIComponent)
        {
            AbstractUIComponent.UpdateSelectionListColoring(attachedUIComponent);
        }

        public override void SetPropertyGridObject(object obj)
        {
            SetEditPanelObject(obj);
        }

        /// <summary>
        /// Makes sure the edit panel exists, docking a new one on the left of the dock site, and
        /// does nothing when there is no dock site yet. A hidden panel is docked again when obj is
        /// non-null. The command parameter expander gets the UI group for obj, falling back to the
        /// group for the current command mode. Sketch groups are bound to the editing sketch, and
        /// UpdateSelectionUI then refreshes the rest.
        /// </summary>
        private void SetEditPanelObject(object obj)
        {
            if (GlobalUI.EditPanel == null)
            {
                if (GlobalUI.Docksite != null)
                {
                    GlobalUI.EditPanel = new EditPanel(GlobalUI.Docksite, null, null);
                    GlobalUI.EditPanel.Dock(GlobalUI.Docksite, Avalonia.Controls.Dock.Left);
                }
                else
                {
                    return;
                }
            }
            if (obj != null && !GlobalUI.EditPanel.IsVisible)
            {
                GlobalUI.EditPanel.Dock(GlobalUI.Docksite, Avalonia.Controls.Dock.Left);
            }
            if (GlobalUI.EditPanel.AdvancedMeshGroup != null && Global.GetSelectionCmdMode() != null)
            {
                GlobalUI.EditPanel.AdvancedMeshGroup.DataContext = Global.GetSelectionCmdMode();
            }
            UserControl uiGroup = UIGroups.GetUIGroup(obj);
            GlobalUI.EditPanel.CommandParamExpander.Content = uiGroup;
            // Fillet groups need the active top-level command, which is passed only when obj is a
            // top-level command mode.
            if (uiGroup is WpfFilletGroup)
            {
                WpfFilletGroup filletGroup = uiGroup as WpfFilletGroup;
                if (obj is AbstractTopLevelCommandMode)
                {
                    AbstractTopLevelCommandMode commandMode = obj as AbstractTopLevelCommandMode;
                    filletGroup.SetCommand(commandMode.CurrentTopLevelCommand);
                }
            }
            // Falls back when obj had no group, for example when obj is null.
            if (GlobalUI.EditPanel.CommandParamExpander.Content == null)
            {
                GlobalUI.EditPanel.CommandParamExpander.Content = UIGroups.GetUIGroup(Global.CommandModeController.CurrentCommandMode);
            }
            GlobalUI.EditPanel.CommandParamExpander.IsExpanded = true;
            GlobalUI.EditPanel.CommandParamExpander.IsVisible = true;
            VPGASketchObject sketchObject = GlobalCore.UICallback.GetEditingObject() as VPGASketchObject;
            if (GlobalUI.EditPanel.SketchOptionsGroup != null && sketchObject != null)
            {
                GlobalUI.EditPanel.SketchOptionsGroup.DataContext = sketchObject;
                GlobalUI.EditPanel.SketchControlGroup.DataContext = sketchObject;
            }
            UpdateSelectionUI(obj);
        }

        /// <summary>
        /// Rebuilds the edit panel's viewing sections from the current selection and edit object.
        /// Later assignments override earlier ones: the viewing expander is shown first and then
        /// hidden again for mesh and sketch edits, and the mesh expander is hidden and then set by
        /// edit object type. Transparency controls appear when anything graphic is selected or an
        /// object is being edited. The object viewer's selection is refreshed even when no edit
        /// panel exists.
        /// </summary>
        public override void UpdateSelectionUI(object editPanelObj)
        {
            GlobalCore.UICallback.RefreshObjectViewerSelections();
            if (GlobalUI.EditPanel == null)
            {
                return;
            }
            GraphicObjectSelection graphicSelection = new GraphicObjectSelection();
            GlobalUI.EditPanel.ViewingGroup.DataContext = graphicSelection;
            GlobalUI.EditPanel.ViewingExpander.IsVisible = true;
            GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(false);
            IwTArray<AbsGeometricObject> selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            AbstractUIComponent.SetCurrentSelectedObjects(selectedObjects);
            if (graphicSelection.Size > 0)
            {
                GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(true);
            }
            // Status text is set only when the panel object is the object executive itself and
            // something is selected.
            if (editPanelObj == Global.OpenContext.ObjectExec && selectedObjects.Size > 0)
            {
                GlobalCore.UICallback.SetRibbonWindowStatus(Global.OpenContext.ObjectExec.GetStatusString());
            }
            SubDObjectSelection subdSelection = SubDObjectSelection.Create();
            object editingObject = Global.CurrentEditingObject;
            if (editingObject is AbsGeometricObject)
            {
                GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(true);
            }
            // SubD buttons and binding follow whether any SubD sub-objects are selected. With
            // none, the viewing group keeps the graphic selection as its context.
            GlobalUI.EditPanel.ViewingGroup.SetSubDButtonsVisibility(subdSelection.Count > 0);
            if (subdSelection.Count > 0)
            {
                GlobalUI.EditPanel.ViewingGroup.DataContext = subdSelection;
            }
            VPGASubDSubObjectSelectionCmdMode subdSelectionMode = Global.GetSelectionCmdMode() as VPGASubDSubObjectSelectionCmdMode;
            if (subdSelectionMode != null)
            {
                // Crease strength is reset to 0 with change notification suppressed, so the reset
                // itself fires no crease update; finally restores notification even if the setter
                // throws.
                subdSelectionMode.CreaseStrenthNotifyDisable = true;
                try
                {
                    subdSelectionMode.CreaseStrength = 0.0;
                }
                finally
                {
                    subdSelectionMode.CreaseStrenthNotifyDisable = false;
                }
            }
            BrepObjectSelection brepSelection = BrepObjectSelection.Create();
            GlobalUI.EditPanel.BrepViewingGroup.DataContext = brepSelection;
            GlobalUI.EditPanel.BrepViewingExpander.IsVisible = brepSelection.Size > 0;
            MeshObjectSelection meshSelection = MeshObjectSelection.Create();
            GlobalUI.EditPanel.MeshViewingGroup.DataContext = meshSelection;
            GlobalUI.EditPanel.MeshViewingExpander.IsVisible = false;
            GlobalUI.EditPanel.AdvancedMeshExpander.IsVisible = false;
            SketchObjectSelection sketchSelection = SketchObjectSelection.Create();
            GlobalUI.EditPanel.SketchViewingGroup.DataContext = sketchSelection;
            GlobalUI.EditPanel.SketchViewingExpander.IsVisible = editingObject is VPGASketchObject;
            GlobalUI.EditPanel.MeshViewingExpander.IsVisible = editingObject is VPGAMeshObject;
            if (editingObject is VPGAMeshObject)
            {
                GlobalUI.EditPanel.ViewingExpander.IsVisible = false;
            }
            if (editingObject is VPGASketchObject)
            {
                GlobalUI.EditPanel.ViewingExpander.IsVisible = false;
                GlobalUI.EditPanel.SketchOptionsExpander.IsVisible = true;
                GlobalUI.EditPanel.SketchOptionsExpander.IsExpanded = false;
                GlobalUI.EditPanel.SketchControlExpander.IsVisible = true;
                GlobalUI.EditPanel.SketchControlExpander.IsExpanded = true;
            }
            else
            {
                GlobalUI.EditPanel.SketchOptionsExpander.IsVisible = false;
                GlobalUI.EditPanel.SketchControlExpander.IsVisible = false;
            }
            Teltazo.ThirdPartySample.ThirdPartyUITakeover.UpdateSelectionUI(editPanelObj);
            GlobalUI.EditPanel.ApplyAnimationModePanelVisibility(true);
        }

        /// <summary>
        /// When no selection mode is active, falls back to the sub-object selection mode of the
        /// current distributor. Ribbon status is updated from whichever mode is found, and all
        /// views are repainted in every case.
        /// </summary>
        public override void UpdateSubObjectSelectionWindowStatus()
        {
            VPGASubObjectSelectionCmdMode selectionMode = Global.GetSelectionCmdMode();
            if (selectionMode == null)
            {
                VPGACommandModeDistributor distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (distributor != null)
                {
                    selectionMode = distributor.SubObjSelectionCmdMode;
                }
            }
            if (selectionMode != null)
            {
                selectionMode.UpdateRibbonStatusForSelection();
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Scales the ribbon host uniformly; 1.25 enlarges it by a quarter. Ignored before the
        /// ribbon exists.
        /// </summary>
        public override void SetRibbonScale(double ribbonScale)
        {
            if (GlobalUI.RibbonWindowArtToPart?.ribbon != null)
            {
                GlobalUI.RibbonWindowArtToPart.RibbonScaleHost.LayoutTransform = new ScaleTransform(ribbonScale, ribbonScale);
            }
        }

        public override void SetCommandPanelScale(double commandPanelScale)
        {
            if (GlobalUI.EditPanel != null)
            {
                GlobalUI.EditPanel.Scale = commandPanelScale;
            }
        }

        /// <summary>
        /// Locks the layout mode so it cannot be switched from the ribbon UI, then applies the
        /// requested mode.
        /// </summary>
        public override void SetRibbonLayout(bool useSimplifiedLayout)
        {
            Ribbon ribbon = GlobalUI.RibbonWindowArtToPart?.ribbon;
            if (ribbon == null)
            {
                return;
            }
            ribbon.CanChangeLayoutMode = false;
            ribbon.LayoutMode = useSimplifiedLayout ? RibbonLayoutMode.Simplified : RibbonLayoutMode.Classic;
        }

        /// <summary>
        /// Maps 1 to Compact, 2 to Spacious and any other value to Normal, applied to the first
        /// ModernTheme in the application styles. Nothing changes when there is no ribbon or no
        /// such theme.
        /// </summary>
        public override void SetRibbonUserInterfaceDensity(int density)
        {
            if (GlobalUI.RibbonWindowArtToPart?.ribbon == null)
            {
                return;
            }
            ModernTheme theme = Avalonia.Application.Current.Styles.OfType<ModernTheme>().FirstOrDefault();
            if (theme == null)
            {
                return;
            }
            ThemeDefinition definition = theme.Definition;
            UserInterfaceDensity interfaceDensity;
            switch (density)
            {
                case 1:
                    interfaceDensity = UserInterfaceDensity.Compact;
                    break;
                case 2:
                    interfaceDensity = UserInterfaceDensity.Spacious;
                    break;
                default:
                    interfaceDensity = UserInterfaceDensity.Normal;
                    break;
            }
            definition.UserInterfaceDensity = interfaceDensity;
        }

        public override void SetRibbonWindowStatus(string status)
        {
            // Any exception while the label is updated is swallowed, so a status update never
            // interrupts its caller.
            try
            {
                if (GlobalUI.RibbonWindowArtToPart != null)
                {
                    if (Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.Dark)
                    {
                        GlobalUI.RibbonWindowArtToPart.myStatusLabel.Foreground = Brushes.White;
                    }
                    else
                    {
                        GlobalUI.RibbonWindowArtToPart.myStatusLabel.Foreground = Brushes.White;
                    }
                    GlobalUI.RibbonWindowArtToPart.myStatusLabel.Content = status;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Defaults to 100 by 100 before the main window exists; otherwise the window's Width and
        /// Height properties are returned.
        /// </summary>
        public override void GetWindowSize(out double height, out double width)
        {
            height = width = 100.0;
            if (GlobalUI.RibbonWindowArtToPart != null)
            {
                height = GlobalUI.RibbonWindowArtToPart.Height;
                width = GlobalUI.RibbonWindowArtToPart.Width;
            }
        }

        /// <summary>
        /// Null-safe walk to the container's edit object; returns null when any step is missing.
        /// </summary>
        public override object GetEditingObject()
        {
            if (Global.OpenContext == null)
            {
                return null;
            }
            if (Global.OpenContext.GraphicObjContainer == null)
            {
                return null;
            }
            if (Global.OpenContext.GraphicObjContainer.EditObject == null)
            {
                return null;
            }
            return Global.OpenContext.GraphicObjContainer.EditObject;
        }

        public override Teltazo.SubCommands.AbstractExecutive GetEditingObjectExecutive()
        {
            if (Global.OpenContext == null)
            {
                return null;
            }
            if (Global.OpenContext.GraphicObjContainer == null)
            {
                return null;
            }
            if (Global.OpenContext.GraphicObjContainer.EditObject == null)
            {
                return null;
            }
            AbsGeometricObject editObject = Global.OpenContext.GraphicObjContainer.EditObject;
            if (editObject != null)
            {
                return editObject.AbsExecutive;
            }
            return null;
        }

        /// <summary>
        /// Central switch for the object being edited, where null means none. It sets the toolbar's
        /// accept and cancel buttons, passes the object to the UI components (inside the ribbon's
        /// wrapper when the ribbon exists) and refreshes the viewer selection. For a geometric
        /// object it hides the object gizmo and stores the object in the container; any other
        /// value, including a non-geometric object, sets the container's EditObject to null.
        /// Finally it adjusts edit panel buttons and expanders by object type.
        /// </summary>
        public override void SetEditingObject(object editObject, bool skipModeChange = false)
        {
            if (editObject != null)
            {
                GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
            }
            else
            {
                GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
            }
            WpfUIRibbonWindowArtToPart ribbonWindow = GlobalUI.RibbonWindowArtToPart;
            if (ribbonWindow != null)
            {
                ribbonWindow.KeepRibbonTabDuringAnimationEdit(new Action(() =>
                {
                    AbstractUIComponent.SetEditObject(editObject);
                }));
            }
            else
            {
                AbstractUIComponent.SetEditObject(editObject);
            }
            GlobalCore.UICallback.RefreshObjectViewerSelections();
            AbsGeometricObject geometricObject = editObject as AbsGeometricObject;
            if (geometricObject != null)
            {
                Gizmo objectGizmo = Global.OpenContext.ObjectExec.GetGizmo("ObjectGizmo");
                if (objectGizmo != null)
                {
                    objectGizmo.IsNodeVisible = false;
                }
            }
            if (geometricObject != null)
            {
                Global.OpenContext.GraphicObjContainer.EditObject = geometricObject;
            }
            else
            {
                Global.OpenContext.GraphicObjContainer.EditObject = null;
            }
            if (GlobalUI.EditPanel == null)
            {
                return;
            }
            // Transparency is reset off and then turned on for any non-null object. The RE and
            // SubD buttons start hidden; only a SubD turns them back on, and the RE buttons only
            // when it has reference geometry.
            GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(false);
            if (editObject != null)
            {
                GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(true);
            }
            GlobalUI.EditPanel.ViewingGroup.SetREButtonsVisibility(false);
            GlobalUI.EditPanel.ViewingGroup.SetSubDButtonsVisibility(false);
            if (editObject is VPGASubDObject)
            {
                VPGASubDObject subd = editObject as VPGASubDObject;
                GlobalUI.EditPanel.ViewingGroup.SetSubDButtonsVisibility(true);
                if (subd != null && subd.ReferenceGeometry != null)
                {
                    GlobalUI.EditPanel.ViewingGroup.SetREButtonsVisibility(true);
                }
                if (subd != null && subd.ReferenceGeometry == null)
                {
                    GlobalUI.EditPanel.ViewingGroup.SetREButtonsVisibility(false);
                }
            }
            if (editObject is VPGABrepObject)
            {
                GlobalUI.EditPanel.BrepViewingGroup.IsVisible = true;
                GlobalUI.EditPanel.BrepViewingExpander.IsVisible = true;
                GlobalUI.EditPanel.BrepViewingExpander.IsExpanded = true;
            }
            // Clearing the edit empties the command stack viewer tree if that window exists.
            if (editObject == null)
            {
                if (GlobalUI.CommandStackViewerWindow != null)
                {
                    GlobalUI.CommandStackViewerWindow.myTree.Items.Clear();
                }
            }
        }

        public override void SetActiveViewportCursor(object cursor)
        {
            GlobalUI.SetAppCursor(cursor as Avalonia.Input.Cursor);
        }

        public override bool ContextMenuIsOpen()
        {
            return ContextMenuOpenHelper.IsOpenOrPending(GlobalUI.Docksite);
        }

        public override void ClearContextMenu(bool forceNull = false)
        {
            ContextMenuOpenHelper.Close(GlobalUI.Docksite);
        }

        /// <summary>
        /// Opens the node context menu for the active customization context at the mouse, over the
        /// given placement control or, failing that, the dock site. x and y appear only in the
        /// assert message, because the menu follows the mouse.
        /// </summary>
        public override void LoadNodeContextMenu(object editObject, double x, double y, object placement)
        {
            CustomizationUIContextType context = CustomizeUI.ResolveActiveContext();
            Control target = placement as Control;
            if (target == null)
            {
                target = GlobalUI.Docksite;
            }
            BarMenuFlyout menu = AbstractUIComponent.LoadSpecificContextMenu(editObject as GraphNode, context, true);
            if (target == null || menu == null)
            {
                return;
            }
            ContextMenuOpenHelper.OpenAtMouse(target, menu);
            IwAssert.Message("Load Node Context menu - X,Y=" + x.ToString() + " " + y.ToString());
        }

        /// <summary>
        /// Enables the button and copies the variant size and screen tip texts from the command;
        /// the tip body goes through ToolTip.SetTip.
        /// </summary>
        public void InitButton(BarButton button, UiCommand command, VariantSize varSize)
        {
            button.IsEnabled = true;
            button.VariantSize = varSize;
            ToolTip.SetTip(button, command.ScreenTipDescription);
            button.ScreenTipHeader = command.ScreenTipHeader;
            button.ScreenTipFooter = command.ScreenTipFooter;
        }

        public override void LoadSubObjectContextMenu(object editObject, double x, double y)
        {
            if (GlobalUI.Docksite == null)
            {
                return;
            }
            BarMenuFlyout menu = AbstractUIComponent.GetContextMenu(editObject);
            if (menu != null)
            {
                ContextMenuOpenHelper.OpenAtMouse(GlobalUI.Docksite, menu);
            }
        }

        public override void FocusKeyboardOnRibbonWindow()
        {
            // Skipped while the object executive has select-callback UI updates disabled.
            if (!Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled)
            {
                GlobalUI.RibbonWindowArtToPart.Focus();
            }
        }

        /// <summary>
        /// Creates the single graphics docking window on first request and names it. It is only
        /// created here; SetGraphicsWindow docks it.
        /// </summary>
        public override object GetGraphicsWindow()
        {
            if (GlobalUI.GraphicsDocking != null)
            {
                return GlobalUI.GraphicsDocking;
            }
            GlobalUI.GraphicsDocking = new GraphicsDockingWindow();
            GlobalUI.GraphicsDocking.Name = "ViewportCtrl";
            return GlobalUI.GraphicsDocking;
        }

        /// <summary>
        /// Per-frame setup before rendering. When the document has an HDRI image, its quality,
        /// tilt, rotation and diffuse strength are copied to the pipeline. The camera orientation
        /// is also passed: the first and third rows of the view matrix serve as X and Z axes, are
        /// decomposed into angles in degrees, and are converted to radians. The background gradient
        /// is then set, and the host is told rendering has started. control must be a
        /// GraphicsDockingWindow.
        /// </summary>
        public override void StartRender(object control, double depthRange)
        {
            if (Global.OpenContext.HDRIImage != null)
            {
                HDRIPipeline.Instance.HdriImage.Quality = Global.OpenContext.HDRIImage.Quality;
                HDRIPipeline.Instance.HdriImage.MapTilt = (float)Global.OpenContext.HDRIImage.MapTilt;
                HDRIPipeline.Instance.HdriImage.MapRotation = (float)Global.OpenContext.HDRIImage.MapRotation;
                HDRIPipeline.Instance.HdriImage.DiffuseStrength = (float)Global.OpenContext.HDRIImage.DiffuseStrength;
                Matrix viewTransform = Global.ActiveViewport.Camera.GetViewTransform();
                IwVector3d xAxis = new IwVector3d(viewTransform.M11, viewTransform.M12, viewTransform.M13);
                IwVector3d zAxis = new IwVector3d(viewTransform.M31, viewTransform.M32, viewTransform.M33);
                IwAxis2Placement viewPlacement = new IwAxis2Placement(IwVector3d.Zero, xAxis, zAxis);
                double xAngle, yAngle, zAngle;
                viewPlacement.DecomposeToAngles(out xAngle, out yAngle, out zAngle);
                // Example: a decomposed X angle of 90 degrees is stored as about 1.5708 radians.
                HDRIPipeline.Instance.HdriImage.ViewXRotRad = (float)IwMath.DegreesToRadians(xAngle);
                HDRIPipeline.Instance.HdriImage.ViewYRotRad = (float)IwMath.DegreesToRadians(yAngle);
                HDRIPipeline.Instance.HdriImage.ViewZRotRad = (float)IwMath.DegreesToRadians(zAngle);
            }
            IwVector3d bottomColor = Global.PlatformSettings.BackgroundColorBottom.ToVector3d();
            IwVector3d topColor = Global.PlatformSettings.BackgroundColorTop.ToVector3d();
            Graphics.SetBackgroundColor((IwVector3f)bottomColor, (IwVector3f)topColor);
            NativeGraphicsHost host = (control as GraphicsDockingWindow).ViewportHost;
            host.OnStartRender();
        }

        public override void EndRender(object control)
        {
            // Unlike StartRender, this returns quietly when the control is not a
            // GraphicsDockingWindow or has no host.
            GraphicsDockingWindow graphicsWindow = control as GraphicsDockingWindow;
            if (graphicsWindow == null || graphicsWindow.ViewportHost == null)
            {
                return;
            }
            graphicsWindow.ViewportHost.OnEndRender();
        }

        /// <summary>
        /// Adds the window to the dock site's documents only if it is not already docked. It then
        /// makes the window a pinned, non-closable tab, opens it if it is closed, and activates it.
        /// Nothing happens without a dock site.
        /// </summary>
        public override void SetGraphicsWindow(object window)
        {
            GraphicsDockingWindow graphicsWindow = window as GraphicsDockingWindow;
            if (graphicsWindow == null || GlobalUI.Docksite == null)
            {
                return;
            }
            if (graphicsWindow.DockSite == null)
            {
                GlobalUI.Docksite.DocumentWindows.Add(graphicsWindow);
            }
            graphicsWindow.Title = "Graphics Display";
            graphicsWindow.CanClose = false;
            graphicsWindow.TabbedMdiLayoutKind = TabLayoutKind.Pinned;
            if (!graphicsWindow.IsOpen)
            {
                graphicsWindow.Open();
            }
            graphicsWindow.Activate(true);
        }

        /// <summary>
        /// Disposes only the native host; the docking window object and GlobalUI.GraphicsDocking
        /// are left as they are.
        /// </summary>
        public override void DeleteGraphicsWindow(object window)
        {
            GraphicsDockingWindow graphicsWindow = window as GraphicsDockingWindow;
            if (graphicsWindow != null)
            {
                NativeGraphicsHost host = graphicsWindow.ViewportHost;
                if (host != null)
                {
                    host.Dispose();
                }
            }
        }

        public override void ResetDevice(object control)
        {
        }

        public override object GetD3DImage(object control)
        {
            return null;
        }

        public override void LoadLastEditedModel()
        {
        }

        public override void OnRepaintAllViews()
        {
        }

        /// <summary>
        /// Does nothing until the edit panel exists, and repaints only while WindowRepaintEnabled
        /// is set; after repainting, keyboard focus returns to the ribbon window.
        /// </summary>
        public override void RepaintMainWindow()
        {
            if (!licenseChecked)
            {
                licenseChecked = true;
            }
            if (GlobalUI.EditPanel == null)
            {
                return;
            }
            if (base.WindowRepaintEnabled)
            {
                Global.RepaintAllViews();
                if (GlobalUI.RibbonWindowArtToPart != null)
                {
                    GlobalUI.RibbonWindowArtToPart.Focus();
                }
            }
        }

        public override void DisplayError(string aStartText)
        {
            GlobalUI.DisplayError(aStartText);
        }

        public override void DisplayMessage(string header, string aStartText)
        {
            GlobalUI.DisplayMessage(header, aStartText);
        }

        public override bool DisplayQuestionMessage(string header, string aStartText)
        {
            return GlobalUI.DisplayQuestionMessage(header, aStartText);
        }

        /// <summary>
        /// Finds the centre of the selected SubD cage vertices in world space. Each point is
        /// mirrored through the current selection and transformed by the object's placement. One
        /// point gives dimension 0 and that point. Two give dimension 1, their midpoint and the
        /// vector from the first to the second. More give dimension 3 and their average. Returns
        /// false unless the object is a SubD shown as its cage.
        /// </summary>
        public override bool GetSubDSelectionCenter(object graphicObject, out IwVector3d center, out int dimension, out IwVector3d dimensionVector)
        {
            VPGASubDObject subd = graphicObject as VPGASubDObject;
            center = default(IwVector3d);
            dimension = 0;
            dimensionVector = new IwVector3d(0.0, 0.0, 0.0);
            if (subd == null || subd.DisplayMode != SubDDisplayMode.SubDCage)
            {
                return false;
            }
            IwAxis2Placement placement = subd.NodePlacement;
            IwTArray<IwPolyVertex> vertices = subd.SubDExec.CurrentSelection.GetPolyVertices();
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            foreach (IwPolyVertex vertex in vertices)
            {
                points.Add(placement.TransformPoint(subd.SubDExec.CurrentSelection.GetMirroredPoint(subd.GetSubDVertexPoint(vertex.UniqueId))));
            }
            if (points.Size == 1)
            {
                dimension = 0;
                dimensionVector = new IwVector3d(0.0, 0.0, 0.0);
                center = points[0];
            }
            else if (points.Size == 2)
            {
                dimension = 1;
                dimensionVector = points[1] - points[0];
                // Example: (0,0,0) and (4,2,0) give centre (2,1,0) and vector (4,2,0).
                center = (points[0] + points[1]) / 2.0;
            }
            else
            {
                IwVector3d sum = IwVector3d.Zero;
                foreach (IwVector3d point in points)
                {
                    sum += point;
                }
                // Example: (0,0,0), (3,0,0) and (0,3,0) average to (1,1,0).
                center = sum / (double)points.Size;
                dimension = 3;
            }
            return true;
        }

        /// <summary>
        /// Holds one instance of each selection panel for the whole process, created when the type
        /// is initialised, and hands the same instances out again on every call.
        /// </summary>
        public static class UIGroups
        {
            private static UserControl subDselectionGroup = new WpfSubDSelectionGroup();
            private static UserControl meshSelectionGroup = new WpfMeshSelectionGroup();
            private static UserControl sketchSelectionGroup = new WpfSketchSelectionGroup();
            private static UserControl sketchInteractiveCreationGroup = new WpfInteractiveCreationGroup();
            private static UserControl brepSelectionGroup = new WpfBrepSelectionGroup();
            private static UserControl objectLevelSelectionGroup = new WpfTopLevelSelectionGroup();

            /// <summary>
            /// Tries the component's own UI group first. Otherwise a selection command mode picks
            /// by what it is selecting, in the order mesh, sketch (only for the two exact mode
            /// types named), SubD, brep. A plain object picks by its own type, and a top-level
            /// selection mode gets the object-level group bound to itself. Every other panel is
            /// bound to the current global selection mode, and the SubD panel resets its dialog
            /// values each time it is returned. Unmatched input returns null.
            /// </summary>
            public static UserControl GetUIGroup(object obj)
            {
                UserControl group = AbstractUIComponent.GetUIGroup(obj);
                if (group == null)
                {
                    SelectionCommandMode selectionMode = obj as SelectionCommandMode;
                    if (selectionMode != null)
                    {
                        if (selectionMode.MeshObject != null)
                        {
                            group = meshSelectionGroup;
                        }
                        else if (selectionMode.SketchObject != null && selectionMode.GetType() == typeof(VPGASketchSubObjectSelectionCmdMode))
                        {
                            group = sketchSelectionGroup;
                        }
                        else if (selectionMode.SketchObject != null && selectionMode.GetType() == typeof(CreateGeometryFromSectionCmdMode))
                        {
                            group = sketchInteractiveCreationGroup;
                        }
                        else if (selectionMode.SubDObject != null)
                        {
                            group = subDselectionGroup;
                            (subDselectionGroup as WpfSubDSelectionGroup).ResetDialogValuesOfSubdSelectionGroup();
                        }
                        else if (selectionMode.BrepObject != null)
                        {
                            group = brepSelectionGroup;
                        }
                        // group is still null here only when none of the selection branches
                        // matched.
                        if (group != null)
                        {
                            group.DataContext = Global.GetSelectionCmdMode();
                        }
                    }
                    else if (obj is VPGASubDObject)
                    {
                        group = subDselectionGroup;
                        (subDselectionGroup as WpfSubDSelectionGroup).ResetDialogValuesOfSubdSelectionGroup();
                        group.DataContext = Global.GetSelectionCmdMode();
                    }
                    else if (obj is VPGAMeshObject)
                    {
                        group = meshSelectionGroup;
                        group.DataContext = Global.GetSelectionCmdMode();
                    }
                    else if (obj is VPGASketchObject)
                    {
                        group = sketchSelectionGroup;
                        group.DataContext = Global.GetSelectionCmdMode();
                    }
                    else if (obj is VPGABrepObject)
                    {
                        group = brepSelectionGroup;
                        group.DataContext = Global.GetSelectionCmdMode();
                    }
                    else if (obj is VPGATopLevelSelectionCmdMode)
                    {
                        group = objectLevelSelectionGroup;
                        group.DataContext = obj;
                    }
                }
                return group;
            }
        }
    }
}
