/*
 * Connects the add-in's subdivision data to SOLIDWORKS part files and runs its import and export
 * commands. On save, the part context is written to third-party storage. On load, that storage is
 * read back, falling back to two older storage names in turn. The import commands check licenses
 * and pick a file, then route it through ImportObjInternal, which clears old subdivision objects
 * when needed, runs a progress dialog with a loader callback and turns on editing. Shared flags
 * (ImportingFromFile, ImportToCurrentDocument, importToCurrentCommand) steer that path. The
 * mesh-edit methods move editing between a subdivision object and its reference mesh.
 */
using System;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using MessageBox = System.Windows.Forms.MessageBox;

namespace SolidWorksImporter
{
    public partial class SwAddin : ISwAddin, ISwComFeature
    {
        #region ISwComFeature Methods

        /// <summary>
        /// Returns 0 on every path. Writing happens only when a context document exists for the
        /// part, and any failure is shown to the user rather than thrown back to SOLIDWORKS.
        /// </summary>
        public int SaveContextToSWDocument(PartDoc saveDoc)
        {
            if (saveDoc == null)
                return 0;

            ModelDoc2 modDoc = saveDoc as ModelDoc2;
            PartContextDocument context = SubdivisionEditor.Addin.ContextDocMgr.GetPartContextDocFromPart(saveDoc);
            if (context == null)
                return 0;

            try
            {
                // Contexts without pid-bearing data are skipped, so the part file gets no storage
                // written for them.
                if (context.HasContextDataWithPid())
                {
                    WriteContextToStorage(modDoc, context, false);
                }
            }
            catch
            {
                // The exception is swallowed after the message, so the save itself continues.
                GlobalFramework.UICallback.DisplayMessage("Error writing 3rd party storage for Power Surfacing to part file.", "");
            }
            
            return 0;
        }

        /// <summary>
        /// Reads the add-in's data for the active part from SOLIDWORKS third-party storage into the
        /// active part context. It tries three storage names from newest to oldest and stops at the
        /// first one that exists. Every storage it opens is released before it leaves. It returns 0
        /// on all paths, and errors end in a message box.
        /// </summary>
        public int LoadContextFromSWDocument()
        {
            PartDoc partDoc = SwUtilities.GetPartModDoc() as PartDoc;
            if (partDoc != null)
            {
                PartContextDocument context = ContextDocMgr.GetPartContextDocument(partDoc);
                // An already open context is never reloaded, so data read earlier is not replaced
                // by the file copy.
                if (context != null && context.OpenContext != null) // if context is open don't load again
                    return 0;
            }

            try
            {
                ModelDoc2 modDoc = SwUtilities.GetPartModDoc();
                if (partDoc != null)
                {
                    IwTArray<object> v = new IwTArray<object>();
                    string streamName = GetStreamName();

                    IwTArray<string> chunkNames = new IwTArray<string>();
                    // The newest format is probed first. Passing false opens existing storage
                    // only, and a null result means none was saved under this name.
                    object stream = modDoc.IGet3rdPartyStorage(streamName, false);

                    // The base name is recorded before any read so that the finally block releases
                    // it even when the stream is empty or missing.
                    chunkNames.Add(streamName);


                    ComStream stream1 = null;                    

                    try
                    {
                        if (stream != null)
                        {
                            v.Add(stream);
                            IStream firstIStream = stream as IStream;
                            stream1 = new ComStream(ref firstIStream);
                           
                            // An empty stream means there is nothing to load. Returning here still
                            // runs the finally block, which releases the storage.
                            if (stream1.Length == 0)
                            {
                                stream1.Close();
                                return 0;
                            }

                            // The stream is rewound so the later copy starts at its first byte.
                            stream1.Position = 0;
                            IwTArray<ComStream> chunks = new IwTArray<ComStream>();
                            chunks.Add(stream1);

                            // Extra chunks are stored under the base name plus "_1", "_2" and so
                            // on. For example, with storages at the base name, _1 and _2, the loop
                            // probes up to _3, finds it null and stops, leaving three chunks and
                            // four names to release.
                            int chunkNum = 1;
                            while (true)
                            {
                                StringBuilder uniqueName = new StringBuilder();
                                uniqueName.AppendFormat("_{0}", chunkNum);
                                chunkNum++;
                                string newName = streamName + uniqueName.ToString();

                                object subsequentStreams = modDoc.IGet3rdPartyStorage(newName, false);

                                // Each storage is released in the finally block once the data has
                                // been read. The probe name is
                                // added to chunkNames even when no storage exists, so the list
                                // always ends with one name that has no data.
                                chunkNames.Add(newName);
                                // The first missing suffix ends the chain, so a gap in the
                                // numbering hides any later chunks.
                                if (subsequentStreams == null)
                                    break;
                                v.Add(subsequentStreams);

                                IStream subsequentIStream = subsequentStreams as IStream;
                                ComStream subsequentStrm = new ComStream(ref subsequentIStream);
                                chunks.Add(subsequentStrm);
                            }

                            // The chunks are joined in numbering order into one stream. The loader
                            // then reads them as a single continuous blob.
                            ChunkedMemoryStream chunkToStreamCat = new ChunkedMemoryStream();
                            chunkToStreamCat.Position = 0;

                            for (int i = 0; i < chunks.Size; i++)
                            {
                                // Each chunk is copied and then closed at once, so only the
                                // combined stream stays in memory.
                                chunks[i].CopyTo(chunkToStreamCat);
                                chunks[i].Close();
                                chunks[i].Dispose();
                            }

                            chunkToStreamCat.Position = 0;
                            // The combined stream is rewound so the loader reads from the start.
                            ContextDocMgr.ActivePartContext.LoadBodyGroupsFromExternalStream(chunkToStreamCat);
                            chunkToStreamCat.Dispose();

                            return 0;
                        }
                    }
                    finally
                    {
                        // Every name in chunkNames is released here, including the final probed
                        // name that had no storage. When the newest storage was missing, only the
                        // base name is in the list.
                        for (int i = 0; i < chunkNames.Size; i++)
                            modDoc.IRelease3rdPartyStorage(chunkNames[i]);

                        // force release unmanaged memory
                        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                        // CompactOnce takes effect for the next blocking full collection, which
                        // this call forces; the setting then reverts on its own.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }

                    // This is reached only when no storage exists under the newest name; an empty
                    // newest stream has already returned above.
                    if (stream == null) // try previous version
                    {
                        string oldStreamName = GetStreamNameV5();
                        stream = modDoc.IGet3rdPartyStorage(oldStreamName, false);

                        try
                        {
                            if (stream != null)
                            {
                                // The user is warned before loading, because this older format is
                                // loaded through its own conversion path.
                                GlobalFramework.UICallback.DisplayMessage("Upgrade Power Surfacing data to Version 6.1.  Undo history will be lost.  Please save old SOLIDWORKS file.", "Undo History will be Lost");
                                IStream istream = stream as IStream;
                                // The whole old-format storage is copied into memory before the
                                // loader sees it.
                                MemoryStream stream2 = new MemoryStream();
                                ComStream v5Stream = new ComStream(ref istream);
                                v5Stream.CopyTo(stream2);
                                stream2.Position = 0;
                                ContextDocMgr.ActivePartContext.LoadBodyGroupsFromV5ExternalStream(stream2);
                                return 0;

                            }
                        }
                        finally
                        {
                            // The COM object and the named storage are released whether loading
                            // succeeded, returned or threw.
                            if (stream != null)
                                Marshal.ReleaseComObject(stream);
                            modDoc.IRelease3rdPartyStorage(oldStreamName);
                        }
                    }

                    // The oldest format is tried only when the V4.0-named storage is also missing.
                    if (stream == null) // try previous version
                    {
                        string oldStreamName = GetOldStreamName();
                        stream = modDoc.IGet3rdPartyStorage(oldStreamName, false);

                        try
                        {
                            if (stream != null)
                            {
                                IStream istream = stream as IStream;
                                MemoryStream stream2 = new MemoryStream();
                                ComStream oldStream = new ComStream(ref istream);
                                oldStream.CopyTo(stream2);
                                stream2.Position = 0;
                                ContextDocMgr.ActivePartContext.LoadBodyGroupsFromOldExternalStream(stream2);
                                return 0;

                            }
                        }
                        finally
                        {
                            if (stream != null)
                                Marshal.ReleaseComObject(stream);
                            modDoc.IRelease3rdPartyStorage(oldStreamName);
                        }
                    }
                }
            }   
            catch 
            {
                // Any exception from the three loading paths lands here. The storage has already
                // been released by the inner finally blocks.
                MessageBox.Show("Error Loading quadaTro third party content.", "quadaTro");
            }

            return 0;
        }

        /// <summary>
        /// Fixed storage name of the oldest format, tried last by LoadContextFromSWDocument.
        /// </summary>
        private string GetOldStreamName()
        {
            string streamName = "streamPassword1234IW67892";
            return streamName;
        }

        /// <summary>
        /// Storage name tried second, after the current name.
        /// </summary>
        private string GetStreamNameV5()
        {
            string streamName = "streamPassword1234IW67892_V4.0";
            return streamName;
        }

        /// <summary>
        /// Current storage name. Extra chunks for it are stored under this name plus "_1", "_2",
        /// and so on.
        /// </summary>
        private string GetStreamName()
        {
            string streamName = "streamPassword1234IW67892_V6.0";
            return streamName;
        }
        #endregion

        #region "Import Commands"

        public void ImportOBJOptions()
        {
            // A request that comes within 200 ms of the options window last closing is ignored, so
            // the dialog does not open again right away.
            if ((DateTime.Now - OptionsLastClosedTime) > TimeSpan.FromMilliseconds(200))
                ObjImportOptions.ShowDialog();
        }

        public void ExportMesh1()
        {
            ExportMesh(1);
        }

        public void ExportMesh2()
        {
            ExportMesh(2);
        }

        public void ExportMesh3()
        {
            ExportMesh(3);
        }

        public void ExportMesh4()
        {
            ExportMesh(4);
        }

        /// <summary>
        /// Action 1 quadrangulates without welding, 2 quadrangulates and welds, and 3 does neither.
        /// Action 4 uses its own dialog and passes true as the last constructor argument. Any other
        /// value falls through with both flags false, just like 3.
        /// </summary>
        public void ExportMesh(int action)
        {
            try
            {
                // Editing mode is turned off while the dialog and export run. The finally block
                // sets it back to true whatever its value was before.
                Global.OpenContext.IsEditingMode = false;
                bool quadrangulate = false;
                bool weld = false;

                if (action == 1)
                {
                    quadrangulate = true;
                    weld = false;
                }
                else if (action == 2)
                {
                    quadrangulate = true;
                    weld = true;
                }
                else if (action == 3)
                {
                    quadrangulate = false;
                    weld = false;
                }
                else if (action == 4)
                {
                    var fileDialog = new System.Windows.Forms.SaveFileDialog();
                    fileDialog.Title = "Export Mesh";
                    fileDialog.AddExtension = true;
                    fileDialog.ValidateNames = true;
                    fileDialog.OverwritePrompt = true;
                    // Action 4 offers OBJ and STL targets and returns before the shared OBJ/FBX
                    // dialog below.
                    fileDialog.Filter = "Wavefront .Obj File |*.obj; | Stereolithography .stl File | *.stl";

                    if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The export units are set from the document before the progress window
                        // starts, so the writer uses the part's length unit.
                        SetGlobalExportUnits();
                        var progressWindow = new ExportMeshProgress(this, fileDialog.FileName, false, false, true);
                        progressWindow.ShowDialogAsSWChild();
                    }

                    return;
                }

                // Actions 1–3 and any unknown value share this dialog, which offers OBJ and FBX
                // targets.
                var fileDialog2 = new System.Windows.Forms.SaveFileDialog();
                fileDialog2.Title = "Export Mesh";
                fileDialog2.AddExtension = true;
                fileDialog2.ValidateNames = true;
                fileDialog2.OverwritePrompt = true;
                fileDialog2.Filter = "Wavefront .Obj File |*.obj; | Autodesk .Fbx File | *.fbx";

                if (fileDialog2.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SetGlobalExportUnits();

                    var progressWindow = new ExportMeshProgress(this, fileDialog2.FileName, quadrangulate, weld, false);
                    progressWindow.ShowDialogAsSWChild();
                }
            }
            catch (Exception)
            {
                // Export failures are swallowed without a message. The finally block still
                // restores editing mode.
                return;
            }
            finally
            {
                Global.OpenContext.IsEditingMode = true;
            }
        }

        /// <summary>
        /// Exports the scene through a progress window. Editing mode is off during the export and
        /// set back to true afterward, even on failure.
        /// </summary>
        public void ExportScene()
        {
            try
            {
                Global.OpenContext.IsEditingMode = false;

                var fileDialog = new System.Windows.Forms.SaveFileDialog();
                fileDialog.Title = "Export Scene";
                fileDialog.AddExtension = true;
                fileDialog.ValidateNames = true;
                fileDialog.OverwritePrompt = true;
                fileDialog.DefaultExt = "*.Cyborg3d";
                fileDialog.Filter = "Cyborg 3d (*.Cyborg3d) |*.Cyborg3d";

                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var progressWindow = new ExportCyborg3DProgress(this, fileDialog.FileName);
                    progressWindow.ShowDialogAsSWChild();
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                Global.OpenContext.IsEditingMode = true;
            }
        }

        /// <summary>
        /// Before loading the STL, it changes two SOLIDWORKS import preferences through
        /// DisableSWImportDiagnostics. The two toggle values read above are not written back in
        /// this method.
        /// </summary>
        public void ImportStl(string fileName)
        {
           
            #region Lower Bending SW Import Diagnostics Level;
            // Get User Preference Bend Diagonstics Status
            var diagnosticsState = iSwApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swBendInputDiagnostics);
            var enableDiagnostics = iSwApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swEnableIntermediateBodies);

            // Update
            DisableSWImportDiagnostics();
            #endregion

            // The STL loader goes through the shared import path with every flag left at its
            // default value.
            ImportObjInternal(fileName, new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadStlIntoSW));
        }

        private void DisableSWImportDiagnostics()
        {
            // Bend input diagnostics is switched off and intermediate bodies switched on. Both are
            // global user preferences, so the change outlasts this import.
            iSwApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swBendInputDiagnostics, false);

            // If both are off, intermediate bodies forms automatically. Same functionality, but no popup.
            iSwApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swEnableIntermediateBodies, true);
        }

        /// <summary>
        /// Copies the active document's length unit into both the FBX and the OBJ export settings.
        /// Nothing happens when no context is open, or when no model document can be found or
        /// created.
        /// </summary>
        private void SetGlobalExportUnits()
        {
            if (Global.OpenContext != null)
            {
                var modDoc = ActiveModDoc;
                if (modDoc == null)
                    modDoc = SwUtilities.CreateOrGetModDoc();
                if (modDoc != null)
                {
                    // The first entry of the GetUnits array is the length unit, so it is cast
                    // straight to swLengthUnit_e.
                    short[] units = modDoc.GetUnits();
                    if (units != null)
                    {
                        var lengthUnit = units[0];
                        GlobalOptionsWindow.FbxUnits = (swLengthUnit_e) lengthUnit;
                        GlobalOptionsWindow.ObjUnits = (swLengthUnit_e) lengthUnit;
                    }
                }
            }
        }

        public void ImportScannedMesh()
        {
            // Requires the scan license; passing true is its mode for this command, as in
            // ImportRefToCurrent.
            if(!CheckPSScanLicense(true)) { return; }
            // The active document is saved before the file dialog opens.
            SavedActiveDoc = iSwApp.ActiveDoc;

            try
            {
                string filename = "";

                Microsoft.Win32.OpenFileDialog dlg = null;
                dlg = new Microsoft.Win32.OpenFileDialog();

                dlg.Multiselect = false;
                dlg.ReadOnlyChecked = false;
                dlg.DefaultExt = "*.obj";
                dlg.Filter = "All Import Formats | *.obj; *.stl;" +
                             "|Wavefront obj|*.obj;" +
                             "|Stl|*.stl";

                var result = dlg.ShowDialog();
                // The flag is set to true before the result is checked and stays true afterward,
                // even when the dialog is cancelled.
                ImportToCurrentDocument = true;
                if (result == true)
                {
                    filename = dlg.FileName;
                    // The extension is found with Contains on the lower-cased path. ".obj" is
                    // checked first, so a path that contains both strings goes the OBJ route.
                    if (filename.ToLower().Contains(".obj"))
                    {
                        ImportOBJAsReference(filename, false, true);
                    }
                    else if (filename.ToLower().Contains(".stl"))
                    {
                        ImportObjInternal(filename, new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadSTLIntoSWAsReference), false, true);
                    }
                }
                
                // Zoom runs whether or not a file was chosen.
                SwUtilities.ZoomToFit();
            }
            catch 
            {
                GlobalFramework.UICallback.DisplayMessage("Import of Scanned Mesh Failed", "");
            }
        }

        /// <summary>
        /// Imports an OBJ with the quad-wrap loader. It then selects everything and applies a
        /// reference constraint, in that order, once the import has returned.
        /// </summary>
        public void ImportOBJQuadWrap(string fileName, bool attachToCurrentSubd = false)
        {
            if (!CheckLicense())
            {
                GlobalFramework.UICallback.DisplayError("Invalid License please contact vendor-support.example. Aborting Import.");
                return;
            }

            // These fixed values go straight into the quad-wrap progress window; nothing else here
            // uses them.
            double minEdgeLength = 2.0f;
            int maxLevel = 2;

            var quadProgress = new LoadQuadWrappedFileProgress(this, fileName, minEdgeLength, maxLevel);
            quadProgress.attachToCurrentSubd = attachToCurrentSubd;
            quadProgress.setEditObject = false;
            quadProgress.LoadQuadCallback = new LoadQuadWrappedFileProgress.LoadQuadFromFile(SubDObjectToSW.LoadMeshForQuadWrapIntoSW);

            // Because a ready-made progress window is passed, ImportObjInternal uses it as is. The
            // LoadObjIntoSW delegate and setEditObject are then not applied to it.
            ImportObjInternal(fileName, new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadObjIntoSW), attachToCurrentSubd, false, quadProgress);

            ExecuteCommand(CommandLabels.SelectAll);
            ExecuteCommand(CommandLabels.AddReferenceConstraint);

            SwUtilities.ZoomToFit();
        }

        public void ImportOBJ(string fileName, bool attachToCurrentSubd = false)
        {
            if (!CheckLicense())
            {
                GlobalFramework.UICallback.DisplayError("Invalid License please contact vendor-support.example. Aborting Import.");
                return;
            }

            // The license is checked here rather than inside ImportObjInternal, so other callers
            // of that method must check it themselves.
            ImportObjInternal(fileName, new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadObjIntoSW), attachToCurrentSubd);
            
            SwUtilities.ZoomToFit();
        }

        /// <summary>
        /// Loads an OBJ as reference geometry. A failed scan-license check shows an error, and the
        /// import call that follows still runs.
        /// </summary>
        public void ImportOBJAsReference(string fileName, bool attachToCurrentSubd = false, bool setEditObject = false)
        {
            if(!CheckPSScanLicense(true))
                GlobalFramework.UICallback.DisplayError("Invalid License please contact vendor-support.example. Aborting Import.");

            ImportObjInternal(fileName, new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadObjIntoSWAsReference), attachToCurrentSubd, setEditObject);
            SwUtilities.ZoomToFit();
        }

        /// <summary>
        /// The shared import path. It clears old subdivision objects when importing into the
        /// current document, runs the progress dialog with the given loader, then turns on editing
        /// and configures reference-mesh handling. ImportingFromFile is true while it runs and is
        /// cleared in finally. ZoomToFit runs at the end even after a failure.
        /// </summary>
        private void ImportObjInternal(string fileName, LoadFileProgress.LoadFromFile loadMethod, bool attachToCurrentSubd = false, bool setEditObject = false, LoadFileProgress optProgress = null)
        {
            ImportingFromFile = true;

            try
            {
                LoadFileProgress progressWindow;
                if (Global.OpenContext != null)
                {
                    // This branch only shows a warning. The import still continues below.
                    if (Global.OpenContext.IsEditingMode && ImportToCurrentDocument && !importToCurrentCommand)
                    {
                        SubdivisionEditor.Addin.iSwApp.SendMsgToUser2("Cannot import while editing a subdivision mesh. Please convert the current mesh to CAD before importing.", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                    }
                    else if (!importToCurrentCommand && !Global.OpenContext.IsPaused && ImportToCurrentDocument)
                    {// if we're importing into our current document, we need to delete any previous subDObjects
                        // The index moves forward only when a child is kept, because RemoveChild
                        // shifts later children down. For example, with children [subD with null
                        // pid, mesh, subD with pid], the first is removed, index 0 is then the
                        // mesh (kept), index 1 the pid subD (kept), and the loop ends at 2.
                        for (int j = 0; j < Global.OpenContext.GraphicObjContainer.Children.Count;)
                        {
                            if (Global.OpenContext.GraphicObjContainer.Children[j] is VPGASubDObject)
                            {
                                VPGASubDObject oldSubD = Global.OpenContext.GraphicObjContainer.Children[j] as VPGASubDObject;
                                var oldSubDRefObject = oldSubD.ReferenceGeometry;
                                // Only subdivision objects without a FeaturePid are deleted. Those
                                // tied to a feature stay in the container.
                                if (oldSubD.FeaturePid == null)
                                {
                                    // The edit object and the selection are cleared before
                                    // removal, so neither keeps pointing at the disposed node.
                                    Global.OpenContext.GraphicObjContainer.EditObject = null;
                                    Global.OpenContext.ObjectExec.ClearSelection();

                                    Global.OpenContext.GraphicObjContainer.RemoveChild(oldSubD);
                                    ((Node)oldSubD).Dispose();
                                }
                                else
                                {
                                    j++;
                                }
                            }
                            else
                            {
                                j++;
                            }

                        }
                    }
                }

                progressWindow = null;
                // A caller-supplied window is used unchanged. Only a newly created window gets the
                // loader and the flags set below.
                if (optProgress != null)
                    progressWindow = optProgress;
                else
                {
                    progressWindow = new LoadFileProgress(this, fileName);
                    progressWindow.attachToCurrentSubd = attachToCurrentSubd;
                    progressWindow.setEditObject = setEditObject;
                    // Attaching to the current subdivision object turns off the SOLIDWORKS loader
                    // path on the progress window.
                    if (attachToCurrentSubd)
                        progressWindow.usingSWLoader = false;
                    progressWindow.LoadCallback = loadMethod;
                }

                progressWindow.ShowDialogAsSWChild();
                // Nothing below runs unless the load both succeeded and was not cancelled.
                if (progressWindow.loadSuccess && !progressWindow.Canceled)
                {
                    // The flag is cleared before EnableEditing runs, rather than waiting for
                    // finally.
                    ImportingFromFile = false;

                    if (!importToCurrentCommand)
                    {
                        VPGASubDObject lastLoaded = null;

                        // The exact type is compared, so only the quad-wrap window passes its
                        // current editing object to EnableEditing; other windows pass null.
                        if (progressWindow.GetType() == typeof(LoadQuadWrappedFileProgress))
                            lastLoaded = Global.CurrentEditingObject as VPGASubDObject;

                        SubDEditor.EnableEditing(true, lastLoaded, true, false);
                    }

                    // The object now being edited is taken as the imported one. Its reference
                    // geometry decides the command tab and the constraint below.
                    VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
                    VPGAMeshObject reference = subD.ReferenceGeometry as VPGAMeshObject;

                    // The full update is forced whether or not a reference mesh is present.
                    subD.ForceFullUpdate(true);

                    // With a reference mesh, editing is constrained to it, its bounding box is
                    // computed up front, and a different command tab name is chosen than in the
                    // else branch.
                    if (reference != null)
                    {
                        SubdivisionEditor.Addin.ActiveModDoc.Extension.ActiveCommandTab = "Power Surfacing RE";
                        subD.SubDExec.IsConstrainedToReferenceGeometry = true;
                        var oMesh = reference.Mesh;
                        if (oMesh != null)
                        {
                            oMesh.GetOrCalculateBoundingBox(true);
                        }
                    }
                    else
                    {
                        SubdivisionEditor.Addin.ActiveModDoc.Extension.ActiveCommandTab = "Power Surfacing";
                    }
                }
            }
            catch (Exception)
            {
                // Any exception during import ends in this warning naming the file. The finally
                // block still clears ImportingFromFile.
                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2("Failed to open \"" + fileName + "\" \n", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
            finally
            {
                ImportingFromFile = false;
            }

            // Runs after both success and failure, since exceptions are caught above.
            SwUtilities.ZoomToFit();
        }

        /// <summary>
        /// Loads a Cyborg3D file through the progress dialog, then turns on editing, zooms and
        /// refreshes the edit page. A load that failed leads to a message box.
        /// </summary>
        public void ImportPModel(string fileName)
        {
            ImportingFromFile = true;

            try
            {
                var progressWindow = new LoadFileProgress(this, fileName);
                progressWindow.LoadCallback = new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadCyborg3DIntoSW);
                progressWindow.ShowDialogAsSWChild();

                if (progressWindow.loadSuccess)
                {
                    // A load that reports success but was cancelled returns here without turning
                    // on editing.
                    if (progressWindow.Canceled)
                    {
                        ImportingFromFile = false;
                        return;
                    }

                    SubDEditor.EnableEditing(true);
                    ActiveModDoc.ViewZoomtofit2();
                    // The edit page is created on first use so that the UpdateUI call that follows
                    // always has an object.
                    if (Global.OpenContext.UserPage == null)
                    {
                        Global.OpenContext.UserPage = new EditSubdPMPage();
                    }
                    (Global.OpenContext.UserPage as EditSubdPMPage).UpdateUI(false);
                }
                else
                {
                    // Reached when loadSuccess is false, whether from a failed load or from the
                    // window closing early.
                    MessageBox.Show("Issues found in mesh. Please contact support.", "quadaTro");
                }
            }
            catch (Exception)
            {
                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2("Failed to open \"" + fileName + "\"", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
            finally
            {
                ImportingFromFile = false;
            }
        }

        /// <summary>
        /// Loads an FBX after a scan-license check with false. EnableEditing is called once the
        /// dialog closes, without checking loadSuccess or Canceled.
        /// </summary>
        public void ImportFBX(string fileName)
        {
            if (!CheckPSScanLicense(false)) { return; }
            ImportingFromFile = true;

            try
            {
                var progressWindow = new LoadFileProgress(this, fileName);
                progressWindow.LoadCallback = new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadFbxIntoSW);

                progressWindow.ShowDialogAsSWChild();
                SubDEditor.EnableEditing(true, null, true, false, null, false);
            }
            catch (Exception)
            {
                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2("Failed to open \"" + fileName + "\" \n", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
            finally
            {
                ImportingFromFile = false;
            }

            SwUtilities.ZoomToFit();
        }

        /// <summary>
        /// Imports an OBJ or FBX into the current subdivision object. importToCurrentCommand is
        /// true throughout, so ImportObjInternal skips both the warning and the removal of old
        /// objects, as well as its EnableEditing call.
        /// </summary>
        public void ImportSubDToCurrent()
        {
            importToCurrentCommand = true;
            // The earlier value is saved so that each branch can set the flag to true for one
            // import and then put it back.
            bool currentCheck = ImportToCurrentDocument;
            string filename = "";

            Microsoft.Win32.OpenFileDialog dlg = null;
            dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Multiselect = false;
            dlg.ReadOnlyChecked = false;
            dlg.DefaultExt = "*.obj";
            dlg.Filter = "All Import Formats | *.obj; *.fbx" +
                         "|Wavefront obj|*.obj" +
                         "|Autodesk fbx|*.fbx";

            var result = dlg.ShowDialog();

            if (result == true)
            {
                filename = dlg.FileName;
                // OBJ files go through ImportOBJ, which checks the license itself. The FBX branch
                // below checks it here.
                if (filename.ToLower().Contains(".obj"))
                {
                    ImportToCurrentDocument = true;
                    ImportOBJ(filename, true);
                    ImportToCurrentDocument = currentCheck;
                }
                else if (filename.ToLower().Contains(".fbx"))
                {
                    if (CheckLicense())
                    {
                        ImportToCurrentDocument = true;
                        // attachToCurrentSubd is true, so the new window turns off the SOLIDWORKS
                        // loader path.
                        ImportObjInternal(filename, new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadFbxIntoSW), true);
                        ImportToCurrentDocument = currentCheck;
                    }
                    else
                    {
                        GlobalFramework.UICallback.DisplayError("Invalid License please contact vendor-support.example. Aborting Import.");
                    }
                }
            }

            // Cleared even when the dialog was cancelled, so later imports go back to the normal
            // path.
            importToCurrentCommand = false;
            SwUtilities.ZoomToFit();
        }

        /// <summary>
        /// Imports an OBJ or STL as reference geometry into the current document, with
        /// importToCurrentCommand set for the whole call. Once a file is chosen, it shows the
        /// retopology panel on the edit page, even if the extension matched neither branch.
        /// </summary>
        public void ImportRefToCurrent()
        {
            if (!CheckPSScanLicense(true)) { return; }
            importToCurrentCommand = true;
            bool currentCheck = ImportToCurrentDocument;
            string filename = "";

            Microsoft.Win32.OpenFileDialog dlg = null;
            dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Multiselect = false;
            dlg.ReadOnlyChecked = false;
            dlg.DefaultExt = "*.obj";
            dlg.Filter = "All Import Formats | *.obj; *.stl" +
                         "|Wavefront obj|*.obj" +
                         "|Stl|*.stl";

            var result = dlg.ShowDialog();

            if (result == true)
            {
                filename = dlg.FileName;
                if (filename.ToLower().Contains(".obj"))
                {
                    ImportToCurrentDocument = true;
                    // ImportOBJAsReference runs its own scan-license check, and the one at the top
                    // of this method has already passed.
                    ImportOBJAsReference(filename, false, false);
                    ImportToCurrentDocument = currentCheck;
                }
                else
                    if (filename.ToLower().Contains(".stl"))
                    {
                        ImportToCurrentDocument = true;
                        // The STL path calls ImportObjInternal directly with its default flags, so
                        // attachToCurrentSubd stays false.
                        ImportObjInternal(filename, new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadSTLIntoSWAsReference));
                        ImportToCurrentDocument = currentCheck;
                    }

                (Global.OpenContext.UserPage as EditSubdPMPage).SetRetopoGroupPanelVisibility(true);
            }

            importToCurrentCommand = false;
        }
        #endregion

        #region Mesh Edit

        /// <summary>
        /// Ends editing of a subdivision object and makes its mesh the edit object. Unlike
        /// CloseTopLevelSubdEditOpenMeshEdit, it removes and disposes the subdivision object. At
        /// the end it restores selection-mode values saved earlier with PushSelectionModeValues.
        /// </summary>
        public void CloseLowLevelSubdEditOpenMeshEdit(VPGASubDObject subd, VPGAMeshObject meshObj)
        {
            subd.ClearSubObjectsUnderCursor();
            GlobalFramework.UICallback.ClearContextMenu(true);
            var selcmdmode = Global.GetSelectionCmdMode() as VPGASubObjectSelectionCmdMode;
            if (selcmdmode != null)
            {
                if (selcmdmode.IsAnythingSelected())
                    selcmdmode.ClearSelection();
                selcmdmode.EndMode(false);
                Global.RepaintAllViews();
            }

            // This sets global view object = edit object 
            Global.OpenContext.GraphicObjContainer.EditObject = meshObj;
            // The edit object is switched before the subdivision object is removed and disposed,
            // so the container never points at a disposed object.
            Global.OpenContext.GraphicObjContainer.RemoveChild(subd);
            subd.Dispose();

            // The selection mode is fetched again after the edit object changes. When there is
            // none, a new one is pushed onto the mesh's command stack.
            var selCmdMode = Global.GetSelectionCmdMode() as VPGASubObjectSelectionCmdMode;
            if (selCmdMode != null)
            {
                selCmdMode.DeleteGizmos();
                selCmdMode.BeginMode();
            }
            else
            {
                meshObj.CommandModeManager.PushCommandMode<VPGASubObjectSelectionCmdMode>();
            }

            // PopSelectionModeValues pairs with a previous PushSelectionModeValues, such as the
            // one at the start of CloseTopLevelSubdEditOpenMeshEdit.
            var selCmdMode2 = Global.GetSelectionCmdMode();
            if (selCmdMode2 != null)
            {
                selCmdMode2.PopSelectionModeValues();
            }
         }

        /// <summary>
        /// Moves editing from a subdivision object to its reference mesh and keeps the subdivision
        /// object in the container. It saves the selection-mode values first and turns on paint
        /// selection at the end, on both the existing-mode and new-mode paths.
        /// </summary>
        public void CloseTopLevelSubdEditOpenMeshEdit(VPGASubDObject subd, VPGAMeshObject meshObj)
        {
            // The values are pushed before EndMode runs, so a later PopSelectionModeValues can
            // restore them.
            var selCmdMode = Global.GetSelectionCmdMode() as VPGASubObjectSelectionCmdMode;
            if (selCmdMode != null)
                selCmdMode.PushSelectionModeValues();

            subd.ClearSubObjectsUnderCursor();
            GlobalFramework.UICallback.ClearContextMenu(true);
            var selcmdmode = Global.GetSelectionCmdMode() as VPGASubObjectSelectionCmdMode;
            if (selcmdmode != null)
            {
                if (selcmdmode.IsAnythingSelected())
                    selcmdmode.ClearSelection();
                selcmdmode.EndMode(false);
                Global.RepaintAllViews();
            }

            // This sets global view object = edit object 
            Global.OpenContext.GraphicObjContainer.EditObject = meshObj;

            // After the edit object changes, the selection mode is looked up again instead of
            // reusing the earlier reference.
            selCmdMode = Global.GetSelectionCmdMode() as VPGASubObjectSelectionCmdMode;
            if (selCmdMode != null)
            {
                selCmdMode.DeleteGizmos();
                selCmdMode.BeginMode();
                (Global.OpenContext.UserPage as EditSubdPMPage).refMeshSelGroup.paintSelectionCheck.Checked = true;
                // The edit page checkbox and the mode flag are both set, so the UI matches the
                // mode.
                selCmdMode.UsePaintSelection = true;
            }
            else
            {
                // No selection mode exists for the mesh, so one is pushed and then fetched again
                // to turn on paint selection.
                meshObj.CommandModeManager.PushCommandMode<VPGASubObjectSelectionCmdMode>();
                var paintSel = Global.GetSelectionCmdMode();
                (Global.OpenContext.UserPage as EditSubdPMPage).refMeshSelGroup.paintSelectionCheck.Checked = true;
                paintSel.UsePaintSelection = true;
            }
        }

        /// <summary>
        /// Only makes the reference geometry visible on the subdivision object being edited;
        /// nothing else changes.
        /// </summary>
        public void OffsetReferenceMesh()
        {
            VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
            if (subD != null)
            {
                subD.HideReferenceGeometry = false;
                VPGAMeshObject reference = subD.ReferenceGeometry as VPGAMeshObject;
            }
        }

        /// <summary>
        /// Shows the reference mesh and hands editing over to it through
        /// CloseTopLevelSubdEditOpenMeshEdit. Nothing happens when no subdivision object is being
        /// edited or it has no mesh reference.
        /// </summary>
        public void EditReferenceMesh()
        {
            VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
            if (subD != null)
            {
                subD.HideReferenceGeometry = false;
                VPGAMeshObject meshObj = subD.ReferenceGeometry as VPGAMeshObject;

                if (meshObj != null)
                {
                    CloseTopLevelSubdEditOpenMeshEdit(subD, meshObj);
                }
            }
        }
        #endregion
    }
}
