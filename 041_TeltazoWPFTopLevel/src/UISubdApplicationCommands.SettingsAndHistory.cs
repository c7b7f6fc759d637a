/*
 * Provides the static ribbon and menu command handlers for the top-level window. They cover
 * importing a part studio from the Dorviria service as a STEP file, closing the current file,
 * editing and saving settings, toggling viewport overlays, and building or updating a constrained
 * SubD from the open scene's mesh and breps. Most handlers read or change shared state on Global
 * (the open context, active viewport, platform settings and command-mode controller) and end by
 * repainting all views so the change shows at once. The import stores its chosen document,
 * workspace and element IDs in class-level fields that are reset at the start of each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.IO;
using System.Diagnostics;


using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Point;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Topology;
using Teltazo.SolidsSharp.Composite;
using Teltazo.SolidsSharp.Imaging;
using Teltazo.WPFCommon;

using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAMeshCmdModes;
using Teltazo.VPGASubDCmdModes;

using ActiproSoftware.Windows.Controls.Docking;

using Teltazo.WPFSubD;
using Teltazo.WPFBrep;

using Teltazo.SolidsApplications;

//for import from ACAD
using Microsoft.WindowsAPICodePack.Shell;

namespace Teltazo.WPFTopLevel
{
    public partial class UISubdApplicationCommands
    {


        #region Dorviria Import

        /// <summary>
        /// Steps run in order: clear the command stack, obtain a token, fetch the document list,
        /// let the user pick in a modal dialog, resolve the IDs, translate to a temporary STEP
        /// file, then queue an import command for that file. Every path returns null, whether it
        /// fails early, is cancelled or succeeds.
        /// </summary>
        public static string OnImportFromDorviria(object sender, ExecutedRoutedEventArgs e)
        {
            // Ensure that an edit mode (such as point add) is
            // removed from the CommandModeController at this point
            Global.CommandModeController.ClearCommandStack();

            GlobalFramework.UICallback.GetMainWindow();
            // Clears the IDs stored by an earlier import so stale values are not reused if this
            // run stops partway.
            ResetDorviriaImportIDS();

            // import by document

            Teltazo.DorviriaAPI.IwDorviRiaAPICall callInstance = Teltazo.DorviriaAPI.IwDorviRiaAPICall.Instance;
            // Stops here when authorisation ends in the Error status, before any busy cursor is
            // set, so no cursor needs restoring on that path.
            callInstance.GetOrAuthorizeToken();
            if (callInstance.Status == Teltazo.DorviriaAPI.DorviriaOAuthStatus.Error)
            {
                return null;
            }

            // The busy cursor covers only the blocking document fetch and is restored before the
            // status check, so failure does not leave it set.
            GlobalFramework.UICallback.SetBusyCursor();

            callInstance.ResetURL();
            // Fills callInstance.DocumentNames and DocumentIDs; the loop and the later index
            // lookup depend on both being filled in the same order.
            IwStatus stat = callInstance.GetAndParseDocumentsStream(null);

            GlobalFramework.UICallback.SetDefaultCursor();
            if (stat != IwStatus.IW_SUCCESS)
            {
                return null;
            }

            List<string> documentNames = new List<string>();
            for (int ix = 0; ix < callInstance.DocumentNames.Size; ix++)
                documentNames.Add(callInstance.DocumentNames[ix]);

            // The dialog is modal, so the selection properties are read only after the user closes
            // it.
            WpfDorviriaImport ImportDialog = new WpfDorviriaImport(documentNames);
            ImportDialog.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            ImportDialog.ShowDialog();

            int modelIndex = ImportDialog.SelectedDocument;
            // A selection outside 0..Size-1, such as a negative index, skips the import and the
            // method returns null.
            if (modelIndex >= 0 && modelIndex < callInstance.DocumentNames.Size)
            {
                dorviriaImportDocumentID = callInstance.DocumentIDs[modelIndex];
                // The workspace is looked up from the chosen document, and the element from that
                // workspace, so these two calls must stay in this order.
                dorviriaImportWorkspaceID = callInstance.GetWorkspaceIDFromDocumentAndIndex(dorviriaImportDocumentID,
                    ImportDialog.SelectedWorkspace);
                dorviriaImportElementID = callInstance.GetElementIDFromWorkspaceWithTypeAndIndex(dorviriaImportWorkspaceID,
                    Teltazo.DorviriaAPI.DorviRiaElementType.PartStudio, ImportDialog.SelectedElement);


                // For Step Translation
                string fileName = GlobalFramework.UICallback.GetLocalUserAppDataPath() + "TempParasolid.STEP";
                // Deleting the old file first means any file found afterwards was written by this
                // translation.
                if (File.Exists(fileName))
                    File.Delete(fileName);

                IwTArray<String> idArray = new IwTArray<String>();

                callInstance.TranslatePartStudio(dorviriaImportDocumentID, dorviriaImportWorkspaceID,
                    dorviriaImportElementID, "STEP", fileName);

                // The translated file is passed to the same import command used for local files;
                // the flags are passed as they stand.
                new ImportObjectsCmd(fileName, false, true, false, false, false).Send();
            }

            return null;
        }
        #endregion


        /// <summary>
        /// Sorts ebos in ascending order of face count by swapping entries in numFaces and ebos
        /// together, so the two arrays keep matching index by index. numFaces must hold at least
        /// ebos.Size entries. Example: counts [5,2,3] become [2,5,3] after the first compare, then
        /// [2,3,5].
        /// </summary>
        private static void SortEbosArray(IwTArray<VPGABrepObject> ebos, IwTArray<int> numFaces)
        {
            for (int ix = 0; ix < ebos.Size - 1; ix++)
            {
                for (int jx = ix + 1; jx < ebos.Size; jx++)
                {
                    // Only a strictly smaller count swaps, so equal counts are never exchanged
                    // with each other directly.
                    if (numFaces[jx] < numFaces[ix])
                    {
                        int temp = numFaces[ix];
                        numFaces[ix] = numFaces[jx];
                        numFaces[jx] = temp;
                        VPGABrepObject tempEbo = ebos[ix];
                        ebos[ix] = ebos[jx];
                        ebos[jx] = tempEbo;
                    }
                }
            }
        }



        private static void closeFileRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
        }

        /// <summary>
        /// If the user chooses to save, the handler returns when the save completes; otherwise it
        /// clears command modes and the file name, resets the context, and rebinds the viewport.
        /// </summary>
        private static void closeFileRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (ShouldSaveBeforeExit())
            {
                bool isSaved;
                SaveAsCurrentContext(out isSaved);
                if (isSaved)
                    return;
            }

            // The try/finally restores repaints even if clearing the command modes throws, so
            // views cannot stay frozen.
            try
            {
                // disable repaints on close to speed up operations
                // that would normally repaint on these clear calls.
                Global.RepaintAllViewsDisabled = true;

                Global.CommandModeController.ClearCommandStack();
                Global.CommandModeController.ClearAuxillaryCommandModes();
                Global.SaveFileName = "";
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;
            }

            // Must come after the command stack is cleared so no active mode is still tied to the
            // old context.
            Global.ReSetContext();

            //reset active viewport in dock to properly ref new context
            DockSite ds = GlobalFramework.UICallback.GetDockSite() as DockSite;
            ((System.Windows.Controls.ContentControl)ds.PrimaryDockHost.Workspace).Content = Global.ActiveViewport.m_GfxControl;
            // Runs after the workspace content is swapped so the repaint targets the new
            // viewport's control.
            Global.RepaintAllViews();
        }


        /// <summary>
        /// Rewrites the whole settings file from Global.PlatformSettings with BinaryFormatter. Any
        /// exception from the delete, create or serialize step is caught and shown to the user as a
        /// message box; nothing is rethrown.
        /// </summary>
        public static void WritePlatformSettingsFile()
        {
            const int BufferSize = 1024;
            string fname = GlobalFramework.UICallback.GetLocalUserAppDataPath() + "ApplicationsSettings.bin";
            try
            {
                // The old file is deleted first so the new file is written from scratch.
                if (File.Exists(fname))
                    File.Delete(fname);

                Stream str = File.Create(fname,
                    BufferSize, FileOptions.SequentialScan);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binByteFormatter =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                binByteFormatter.Serialize(str, Global.PlatformSettings);

                // Disposal flushes the buffered stream to disk; it is only reached when Serialize
                // completes.
                str.Dispose();
            }
            catch
            {
                StringBuilder descBuilder = new StringBuilder();
                descBuilder.AppendFormat("Error saving application settings file {0}.  Check directory permissions.", fname);
                MessageBox.Show(descBuilder.ToString()); ;
            }
        }


        /// <summary>
        /// Handles the settings window's Closed event: saves the settings to disk, then repaints so
        /// the edited values show.
        /// </summary>
        public static void OnCloseSettingsWindow(object sender, System.EventArgs e)
        {
            WritePlatformSettingsFile();
            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }





        /// <summary>
        /// The window is modeless and bound straight to Global.PlatformSettings, so edits change
        /// the live settings object; they are saved to disk only when the window closes.
        /// </summary>
        private static void platformSettingsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            WpfApplicationSettingsWindow settingsWindow = new WpfApplicationSettingsWindow();
            settingsWindow.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;

            settingsWindow.DataContext = Global.PlatformSettings;

            settingsWindow.Closed += new EventHandler(OnCloseSettingsWindow);
            settingsWindow.Show();
        }

        /// <summary>
        /// Modal edit of the open document's context; the repaint below runs only after the window
        /// has closed.
        /// </summary>
        private static void documentSettingsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            WpfDocumentSettingsWindow settingsWindow = new WpfDocumentSettingsWindow();

            settingsWindow.DataContext = Global.OpenContext;
            settingsWindow.ShowDialog();

            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Collects the scene's children: the last mesh object found is the reference mesh and the
        /// last SubD object found is the target. Visible breps, except the wireframe brep, are
        /// copied into world space. With no mesh it does nothing. With no SubD it quad-wraps the
        /// mesh to build a new constrained SubD. With a SubD it reprocesses that SubD's control
        /// cage against the breps.
        /// </summary>
        private static void clearHistoryRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            IwMesh glMesh = null;
            IwTArray<IwBrep> brepArray = new IwTArray<IwBrep>();
            IwTArray<Node> nodeArray = new IwTArray<Node>();
            ((Node)Global.OpenContext.GraphicObjContainer).GetArrayOfChildren(nodeArray);
            VPGATopLevelObjects.VPGAMeshObject mesh = null;
            VPGATopLevelObjects.VPGASubDObject subDObj = null;
            IwBrep wireBrep = null;
            foreach (Node n in nodeArray)
            {
                VPGATopLevelObjects.VPGASubDObject subD = n as VPGATopLevelObjects.VPGASubDObject;
                // The SubD check is independent of the mesh/brep chain below, so a SubD node is
                // also tested as a mesh and as a brep.
                if (subD != null)
                {
                    subDObj = subD;
                }
                VPGATopLevelObjects.VPGAMeshObject meshObj = n as VPGATopLevelObjects.VPGAMeshObject;
                if (meshObj != null)
                {
                    mesh = meshObj;
                    glMesh = meshObj.Mesh;
                    // force refinement of iso lines
                    meshObj.Invalidate(ValidationTypes.VertexBuffer | ValidationTypes.GLMesh |
                        ValidationTypes.ArrayBuffers | ValidationTypes.IsoLines |
                        ValidationTypes.RenderMaterials | ValidationTypes.PickingGLMesh);
                }
                else
                {
                    VPGATopLevelObjects.VPGABrepObject brepObj = n as VPGATopLevelObjects.VPGABrepObject;
                    if ((brepObj != null) && brepObj.IsVisible && (brepObj.Brep != null))
                    {
                        // The wireframe brep is kept separately for the reprocessing branch and is
                        // never added to brepArray.
                        if (n.Name == VPGATopLevelObjects.Global.WireframeBrepName)
                        {
                            // first attempt to skip wireframe operations
                            wireBrep = brepObj.Brep;
                            continue;
                        }

                        // The brep is copied so the transform below does not move the stored
                        // object's own geometry.
                        IwBrep objBrep = new IwBrep(brepObj.Brep);
                        IwAxis2Placement cob = brepObj.NodePlacement;
                        IwVector3d s = cob.Scale;
                        // The scale is removed from the placement and passed to Transform as a
                        // separate argument. Example: a placement with scale (2,2,2) becomes a
                        // unit-scale placement plus s = (2,2,2).
                        cob.Scale = new IwVector3d(1, 1, 1);
                        if (objBrep != null)
                        {
                            objBrep.Transform(cob, s);
                            brepArray.Add(objBrep);
                            IwExtent3d extent = new IwExtent3d();
                            objBrep.CalculateBoundingBox(ref extent);
                            Console.WriteLine("Brep - {0} - ", extent);
                        }
                    }
                }
            }
            // Both branches below need the reference mesh, so without one the handler exits.
            if (glMesh == null)
                return;


            double brepTolerance = 0.25;
            double trimCrvTolerance = 0.001;
            // in meters
            double gapTolerance = 0.01;

            // for QuadWrap Only - half percentage
            double brepAngularTolerance = 0.5;

            // The wrap interface is built from the mesh and the world-space brep copies; both
            // branches use it.
            IwQuadWrapWithAnalyticsInterface qwi = new IwQuadWrapWithAnalyticsInterface(glMesh, brepArray);
            int mirroringPlaneAxis = 2;

            if (subDObj == null)
            {
                // Assigned before and after ExecuteWrap, so the mesh object shows the wrapper's
                // mesh throughout the wrap.
                mesh.Mesh = qwi.Mesh;

                bool orderIsCCW = false;
                if (qwi.ExecuteWrap(brepTolerance, gapTolerance, brepAngularTolerance, trimCrvTolerance, orderIsCCW,
                    mirroringPlaneAxis, 30) != IwStatus.IW_SUCCESS)
                {
                    IwAssert.Message("Error");
                    return;
                }

                mesh.Mesh = qwi.Mesh;

                // Setting the wrapper's references to null after taking the mesh and wrapped poly
                // means the wrapper no longer holds the objects now given to the scene.
                qwi.Mesh = null;
                IwPolyBrep newPoly = qwi.WrappedPoly;
                qwi.WrappedPoly = null;

                subDObj = new VPGATopLevelObjects.VPGASubDObject((Node)VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer,
                                                                        newPoly, null,
                                                                        false, true);
                subDObj.SubDExec.SubdivisionSurfaceType = IwSubdivisionSurfaceType.Catmull;
                subDObj.SubDExec.SubDConversionType = IwSSExec.SubDConversionType.Standard;

                if (qwi.WireBrep != null)
                {
                    // The wire result becomes a scene brep named with the wireframe name, which is
                    // the name the gathering loop looks for on a later run.
                    VPGATopLevelObjects.VPGABrepObject newWireObj = new VPGATopLevelObjects.VPGABrepObject((Node)VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer,
                        qwi.WireBrep, VPGATopLevelObjects.Global.WireframeBrepName);
                    newWireObj.CurveAngleToleranceDeg = 1.0;
                    // Scales the object's existing chord-height value down by a factor of 100.
                    newWireObj.CurveChordHeightPercent /= 100.0;

                    subDObj.ConstraintGeometry = newWireObj;
                    subDObj.SetConstraintBrep(qwi.WireBrep);
                    // Cleared once it is stored on the SubD so the wrapper no longer refers to it.
                    qwi.WireBrep = null;
                }

                // Each tweaker is reset before the wrapper's tweaker is assigned, so none carries
                // state from an earlier run.
                subDObj.SubDExec.RefMeshConstraintTweakerReset();
                subDObj.SubDExec.RefMeshConstraintTweaker = qwi.RefMeshTweaker;
                subDObj.SubDExec.BrepConstraintTweakerReset();
                subDObj.SubDExec.BrepConstraintTweaker = qwi.BrepTweaker;

                subDObj.ObjectColor = Global.PlatformSettings.SubDDefaultColor;
                // The SubD stays hidden while its bounding box and control brep are built, and is
                // shown only once display settings are in place.
                subDObj.IsVisible = false;
                subDObj.HideFaces = false;
                subDObj.HideEdges = true;
                subDObj.HideVertices = true;

                IwExtent3d bbox = new IwExtent3d();
                subDObj.SubDExec.ControlMesh.CalculateBoundingBox(ref bbox);
                subDObj.LocalBoundingBox = bbox;
                double diag = bbox.DiagonalVector.Length();


                subDObj.Invalidate(ValidationTypes.AllBrepTypes | ValidationTypes.VertexBuffer | ValidationTypes.GLMesh |
                    ValidationTypes.PickingGLMesh | ValidationTypes.ArrayBuffers);
                // The control brep is built right away because later display settings and the
                // constraint mode rely on it.
                subDObj.Validate(ValidationTypes.ControlBrep);

                subDObj.SubDExec.IsConstrainedToReferenceGeometry = true;
                subDObj.ZBufferEnabled = true;

                subDObj.DisplayMode = DisplayMode.Smooth;
                subDObj.HighlightSubDMesh = false;
                subDObj.HideEdges = false;
                subDObj.HideVertices = true;

                subDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.Unconstrained);
                subDObj.DrawOverReferenceMesh = true;
                subDObj.inRefMeshMode = true;
                // Linking the reference mesh lets the SubD draw over it and keep its refinement
                // constrained to it.
                subDObj.ReferenceGeometry = mesh;
                subDObj.HideReferenceGeometry = false;
                mesh.IsSuppressed = false;
                mesh.IsVisible = true;
                mesh.HideEdges = false;
                mesh.DisplayOpenEdge = true;
                mesh.Invalidate(ValidationTypes.AllBrepTypes | ValidationTypes.VertexBuffer | ValidationTypes.GLMesh |
    ValidationTypes.PickingGLMesh | ValidationTypes.ArrayBuffers);
                subDObj.IsVisible = true;
                // GL buffers are built once the SubD is visible, then invalidated again so the
                // next repaint rebuilds them with the final settings.
                subDObj.Validate(ValidationTypes.GLMesh | ValidationTypes.VertexBuffer | ValidationTypes.ArrayBuffers | 
                    ValidationTypes.RenderMaterials | ValidationTypes.PickingGLMesh);
                subDObj.Invalidate(ValidationTypes.AllBrepTypes | ValidationTypes.VertexBuffer | ValidationTypes.GLMesh |
                    ValidationTypes.PickingGLMesh | ValidationTypes.ArrayBuffers);


                // Debug display curves
                if (qwi.ResultingBrep != null)
                {
                    // The trimmed and sewn result is added to the scene as a separate brep named
                    // "TrimAndSew" for inspection.
                    VPGATopLevelObjects.VPGABrepObject result = new VPGATopLevelObjects.VPGABrepObject((Node)VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer,
                                                                        qwi.ResultingBrep, "TrimAndSew");
                    result.Invalidate(ValidationTypes.AllBrepTypes);
                    result.Edit(EditOptionsFlags.None);
                }
            }
            else
            {
                // Reprocessing uses the existing control cage and does not create a new SubD
                // object.
                IwPolyBrep polyBrep = subDObj.SubDExec.ControlMesh;

                double averageCageEdgeLength = 0.0;
                IwTArray<IwPolyEdge> edges = polyBrep.GetPolyEdges();
                foreach (IwPolyEdge edge in edges)
                {
                    averageCageEdgeLength += edge.Length();
                }
                // Mean cage edge length, used as the target SubD edge length. Example: edges of
                // length 2, 3 and 4 give 9 / 3 = 3.
                double averageLength = averageCageEdgeLength / edges.Size;


               // Passes along the wireframe brep found in the scene, which stays null when none
               // was found.
               qwi.WireBrep = wireBrep;

                IwQuadWrapWithAnalytics analytic = qwi.BuildQWA(brepTolerance, gapTolerance,
                    brepAngularTolerance, trimCrvTolerance);
                analytic.SubDEdgeLength = averageLength;

                IwBrep postBrep;
               qwi.ConvertWithAnalyticsProcessing(analytic, polyBrep, mirroringPlaneAxis, out postBrep);
                // Only the brep tweaker is replaced; the reference-mesh tweaker from the earlier
                // wrap is kept.
                subDObj.SubDExec.BrepConstraintTweaker = qwi.BrepTweaker;
                subDObj.Invalidate(ValidationTypes.AllBrepTypes);
            }

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Flips zebra display on the active viewport only, then repaints every view and the main
        /// window.
        /// </summary>
        private static void zebraToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.DisplayZebra = !Global.ActiveViewport.DisplayZebra;
            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        private static void axisDisplayToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.ShowXYZAxes = !Global.ActiveViewport.ShowXYZAxes;
            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        private static void originDisplayToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.ShowOrigin = !Global.ActiveViewport.ShowOrigin;
            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Also sets the ribbon toggle button to match, so the button stays in sync when the state
        /// changes from elsewhere.
        /// </summary>
        private static void buildVolumeDisplayToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.ShowBuildVolume = !Global.ActiveViewport.ShowBuildVolume;
            UIComponentTopLevel.OLATPTab.buildVolumeDisplayToggleButton.IsChecked =
                Global.ActiveViewport.ShowBuildVolume;
            // Zooms only when the build volume is turned on; turning it off leaves the view as it
            // is.
            if (Global.ActiveViewport.ShowBuildVolume)
            {
                // force to zoom on build volume
                Global.ActiveViewport.Zoom(false, false);
            }
            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// The window is modeless, so this repaint runs as soon as it opens, not after the build
        /// volume is edited.
        /// </summary>
        public static void setBuildVolumeRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            WpfBuildVolumeWindow buildVolumeWindow = new WpfBuildVolumeWindow();
            buildVolumeWindow.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            buildVolumeWindow.Show();

            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Opens the help page through the shell, which launches the default browser.
        /// </summary>
        public static void helpDisplay_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.product-help.example/Help.html");
        }



        /// <summary>
        /// Always enabled; marking the event handled stops further routing for this command.
        /// </summary>
        private static void zebraToggleRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Wraps each brep as a new top-level brep object in the open context's container with the
        /// default brep color; the objects are added to the scene and not returned.
        /// </summary>
        private static void GetBreps(IwBrep brep1, IwBrep brep2)
        {
            VPGATopLevelObjects.VPGABrepObject brep1n = new VPGATopLevelObjects.VPGABrepObject(
                (Node)VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer,
                brep1);
            brep1n.ObjectColor = VPGATopLevelObjects.Global.PlatformSettings.BrepDefaultColor;
            brep1n.Name = "Extrusion";
            VPGATopLevelObjects.VPGABrepObject brep2n = new VPGATopLevelObjects.VPGABrepObject(
                (Node)VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer,
                brep2);
            brep2n.ObjectColor = VPGATopLevelObjects.Global.PlatformSettings.BrepDefaultColor;
            brep2n.Name = "Revolution";
        }

        private static void runRegressionRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
        }
    }
}
