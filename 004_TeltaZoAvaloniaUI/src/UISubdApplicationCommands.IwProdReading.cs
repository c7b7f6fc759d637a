/*
 * Imports a part file on a BackgroundWorker thread and turns its contents into outputs of the
 * import command. IwBrepData.ReadPartFromFile fills separate arrays for breps, wire curves,
 * surfaces and assembly instances. If the file has assembly instances, the first one is traversed
 * and its breps are colored and built in parallel. Otherwise each brep is added directly, and all
 * wire curves are combined into one brep. The new objects are then matched against the command's
 * existing results, sorted, and given graphics in a second parallel pass. A shared
 * UIEditableGeometryContext carries the counters and cancellation state. Every cancel check
 * disposes whatever has been created so far.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Media;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.Global;
using Teltazo.AvaloniaUI;

namespace Teltazo.AvaloniaUI
{

    public partial class UISubdApplicationCommands
    {
        /// <summary>  Reads a part file on a BackgroundWorker thread, adds the resulting breps, assembly instances and
        /// wire curves as outputs of the import command and creates their graphics.
        /// </summary>
        private static void bw_DoReadIwProd(object sender, DoWorkEventArgs e)
        {
            // Avoid picking up thread wide cultures
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            // May be null; each error dialog below picks the MessageBox.Show overload with or
            // without an owner window accordingly.
            Window mainWindow = GlobalCore.UICallback.GetMainWindow() as Window;
            FileTransInfo readBrepsTrans = e.Argument as FileTransInfo;

            //Store the backgroundworker reference in the outer scope so we can 
            //report progress.      (sender is worker==Null for ImportTest path)
            BackgroundWorker worker = sender as BackgroundWorker;
            // Read once and handed to the geometry context; the exception filters below read
            // McpImportService.IsAutomated again instead of using this copy.
            bool automatedImport = McpImportService.IsAutomated;

            // The outer task spans 0 to 100, and file reading is mapped onto the 2 to 85 slice of
            // it.
            IwProgressPrinter testProgress = new IwProgressPrinter(worker);
            testProgress.SetCurrentOuterTask("Reading File", 0.0, 100.0);
            testProgress.SetCurrentTask("Reading File", 2.0, 85.0);

            // Report progress to observer. (observer is the background worker..null for ImportTest path)
            worker?.ReportProgress(2, "Reading File");
            // Pauses the worker thread for 10 ms after the report, as is done after each progress
            // report in this method.
            System.Threading.Thread.Sleep(10);

            //  Create a brep object data structure and read the data into it.
            //  Then create the solid.
            string filename = readBrepsTrans.inputFiles[0];
            // A non-null outputFile takes precedence over the first input file, so the file read
            // may differ from the one the user picked.
            if (readBrepsTrans.outputFile != null)
                filename = readBrepsTrans.outputFile;

            // Receives every output added below, so the command's existing results must be
            // readable through it.
            ImportObjectsCmd iCmd = readBrepsTrans.m_importCmd as ImportObjectsCmd;
            bool brepsNeedCleanup = readBrepsTrans.m_brepsNeedCleanup;

            // Any exception not handled further in is caught at the end, but only when the import
            // is not automated; in automated runs it leaves DoWork and is captured by the
            // BackgroundWorker as the completion error.
            try
            {
                GlobalCore.UICallback.SetBusyCursor();

                // The previous value is saved so the finally block can restore it even when a
                // cancel or error path returns early.
                bool tempUIActionsTurnedOff = Global.CommandModeController.UIActionsTurnedOff;
                Global.CommandModeController.UIActionsTurnedOff = true;
                try
                {
                    IwUnits unit = default;

                    IwTArray<IwBrep> BrepArray = new();
                    IwTArray<IwCurve> WireCurveArray = new();
                    IwTArray<IwSurface> srfArr = new();
                    IwTArray<int> SrfMaterialIds = new();
                    IwTArray<IwAssemblyInstance> instancePaths = new();

                    DisplayParameters pParams = new DisplayParameters();
                    // Good enough for visual representation
                    pParams.m_angleTolDeg = 15.0;
                    pParams.m_chordHeightPercent = 0.01;
                    pParams.m_curveChordHeight = 0.0;

                    // Seven identical entries, indexed with i % 7, so the ninth brep (i = 8) uses
                    // colors[1].
                    IwVector3d[] colors = new IwVector3d[] {
                            new IwVector3d(0.6274509803921569,0.803921568627451,0.8235294117647058) ,   // PS gray
                            new IwVector3d(0.6274509803921569,0.803921568627451,0.8235294117647058) ,   // PS gray
                            new IwVector3d(0.6274509803921569,0.803921568627451,0.8235294117647058) ,   // PS gray
                            new IwVector3d(0.6274509803921569,0.803921568627451,0.8235294117647058) ,   // PS gray
                            new IwVector3d(0.6274509803921569,0.803921568627451,0.8235294117647058) ,   // PS gray
                            new IwVector3d(0.6274509803921569,0.803921568627451,0.8235294117647058) ,   // PS gray
                            new IwVector3d(0.6274509803921569,0.803921568627451,0.8235294117647058) };  // PS gray

                    IwFileType IwFileKind = default;
                    // Only the .IwProd extension, in any letter case, selects the ASCII reader;
                    // every other name keeps the default file type.
                    if (filename.EndsWith(".IwProd", StringComparison.OrdinalIgnoreCase))
                    {
                        IwFileKind = IwFileType.ASCIIFileType;
                    }

                    IwTArray<VPGAReferenceObject> curveObjs;
                    IwTArray<IwFace> faceArr;
                    ObjectViewer objV;
                    bool OldUpdateSetting;

                    IwTArray<AbsGeometricObject>? cmdResults;
                    try
                    {

                        // Resets the culture right before parsing, so numbers in the file are read
                        // with a period as the decimal separator.
                        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                        IwBrepData.ReadPartFromFile(filename, WireCurveArray, srfArr, SrfMaterialIds, instancePaths, BrepArray, ref unit, IwFileKind);

                    }
                    catch (FileNotFoundException except)
                    {
                        // In automated mode the missing-file error is rethrown, so the caller sees
                        // the exception rather than a dialog.
                        if (McpImportService.IsAutomated)
                        {
                            throw;
                        }
                        StringBuilder s1 = new StringBuilder();
                        s1.AppendFormat("Unable to open file {0} Translation failed", except.FileName);
                        MessageBoxButton buttons = MessageBoxButton.OK;
                        MessageBoxImage icon = MessageBoxImage.Error;

                        if (mainWindow == null)
                        {
                            MessageBox.Show(s1.ToString(), "Error", buttons, icon, MessageBoxResult.None, 520);
                        }
                        else
                        {
                            MessageBox.Show(mainWindow, s1.ToString(), "Error", buttons, icon, MessageBoxResult.None, 520);
                        }

                        // Returning here still runs the outer finally, which restores the cursor
                        // and the UI-actions flag.
                        return;
                    }
                    catch when (!McpImportService.IsAutomated)
                    {
                        StringBuilder s1 = new StringBuilder();
                        s1.AppendFormat("Unknown Error {0} Translation failed", filename);
                        MessageBoxButton buttons = MessageBoxButton.OK;
                        MessageBoxImage icon = MessageBoxImage.Error;

                        if (mainWindow == null)
                        {
                            MessageBox.Show(s1.ToString(), "Error", buttons, icon, MessageBoxResult.None, 520);
                        }
                        else
                        {
                            MessageBox.Show(mainWindow, s1.ToString(), "Error", buttons, icon, MessageBoxResult.None, 520);
                        }
                        return;
                    }

                    var ebos = new IwTArray<VPGABrepObject>();
                    curveObjs = new IwTArray<VPGAReferenceObject>();
                    var ebosNumFaces = new IwTArray<int>();
                    faceArr = new IwTArray<IwFace>();
                    // The context receives the same ebos and ebosNumFaces lists that the
                    // non-assembly branch fills, plus the worker and the cleanup flag from the
                    // transfer info.
                    var cxt = new UIEditableGeometryContext(ebos, ebosNumFaces, worker, automatedImport, brepsNeedCleanup);

                    if (worker != null)
                    {
                        worker.ReportProgress(33, "[Validating Geometry]");
                        System.Threading.Thread.Sleep(10);
                    }

                    objV = GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer;
                    // Records the viewer's current setting, or false if there is no viewer, so the
                    // finally block can put it back after the bulk add.
                    OldUpdateSetting = objV?.UpdatingDisabled ?? false;
                    try
                    {
                        if (objV != null)
                        {
                            objV.UpdatingDisabled = true;
                        }

                        // Only instancePaths[0] is traversed; any further instances in the file
                        // are ignored.
                        if (instancePaths.Size > 0)
                        {  // take just the ONE for now
                            var newEbos = new IwTArray<VPGABrepObject>();
                            var refArray = new IwTArray<VPGAReferenceObject>();

                            AssemblyTraversal AsmTrav = new AssemblyTraversal(instancePaths[0], pParams);
                            // The traversal fills newEbos with brep objects and refArray with
                            // reference objects, using the display parameters given to its
                            // constructor.
                            AsmTrav.Traverse(ref newEbos, ref refArray, 1.0, true);
                            cxt.newEbos = newEbos;
                            cxt.totalProcessed = 0;

                            for (int i = 0; i < newEbos.Size; i++)
                            {
                                var curEbo = newEbos[i];
                                var curBrep = curEbo.Brep;
                                // Editing is switched off on each brep before its color is set up.
                                curBrep.EditingEnabled = false;

                                // Attribute 100 holds a color whose components run from 0 to 1.
                                // The byte casts truncate, so a component of 0.5 becomes 127 (0.5
                                // × 255 = 127.5).
                                var attrColor = curBrep.FindAttribute(100) as IwVector3dAttribute;
                                byte r = 255, g = 255, b = 255;
                                if (attrColor != null)
                                {
                                    var color = attrColor.GetValue();
                                    r = ((byte)(color.x * 255));
                                    g = ((byte)(color.y * 255));
                                    b = ((byte)(color.z * 255));
                                }
                                else
                                {
                                    // Breps without a color attribute get one from the palette and
                                    // keep it, so later reads of attribute 100 find it.
                                    IwVector3dAttribute newAttr = new IwVector3dAttribute(100, colors[i % 7]);
                                    curBrep.AddAttribute(newAttr);

                                    r = (byte)(255 * newAttr.GetValue().x);
                                    g = (byte)(255 * newAttr.GetValue().y);
                                    b = (byte)(255 * newAttr.GetValue().z);
                                }


                                curEbo.ObjectColor = ConvertColors.IwColorFromWMColor(Color.FromRgb(r, g, b));
                            }

                            if (refArray.Size > 0 || newEbos.Size > 0)
                            {
                                IwTArray<VPGABrepObject> wireBreps = new();
                                IwTArray<VPGABrepObject> manifoldSolids = new();
                                foreach (var x in newEbos)
                                {
                                    if (x.Brep.IsManifoldSolid())
                                    {
                                        manifoldSolids.Add(x);
                                    }
                                    else if (wireBreps.Size > 0)
                                    {
                                        newEbos.ReSet();
                                        newEbos.Append(manifoldSolids);
                                        newEbos.Add(wireBreps[0]);
                                        wireBreps.RemoveFirst();
                                        var cur = newEbos.LastElement.Brep;

                                        foreach (var s in wireBreps)
                                        {
                                            var otherBrep = new IwBrep(s.Brep);
                                            cur.MergeBrep(otherBrep, default(IwMergeOperationType), 0, true);
                                        }


                                        foreach (var arr in wireBreps)
                                        {
                                            OpenContext.GraphicObjContainer.RemoveChild(arr);
                                        }

                                        foreach (var ebo in wireBreps)
                                            ebo.Dispose();

                                        wireBreps.Dispose();
                                    }
                                }

                                cxt.numEbos = newEbos.Size;
                                cxt.cts = new CancellationTokenSource();

                                // With 16 processors divFactor is 4, and 100 ebos give ranges of
                                // 25, which means four chunks. With 2 processors divFactor clamps
                                // to 1, leaving a single range covering everything.
                                var divFactor = Math.Max(1, Environment.ProcessorCount / 4);
                                if (cxt.numEbos > 0)
                                {
                                    // A cancellation raised inside CreateEbo ends the parallel
                                    // loop quietly; the IsCanceled check below handles the
                                    // cleanup.
                                    try
                                    {
                                        System.Threading.Tasks.Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, cxt.numEbos, Math.Max(1, cxt.numEbos / divFactor)), cxt.CreateEbo);
                                    }
                                    catch (OperationCanceledException)
                                    {
                                    }
                                }

                                // Reference objects from the traversal are collected here so they
                                // become command outputs later.
                                for (int b = 0; b < refArray.Size; b++)
                                {
                                    var cur = refArray[b];
                                    curveObjs.Add(cur);
                                }

                                // On cancel, both the reference objects and every brep object from
                                // the traversal are disposed before the final "[Canceled]" report.
                                if (cxt.BUI.IsCanceled())
                                {
                                    for (int i = 0; i < refArray.Size; i++)
                                        refArray[i].Dispose();

                                    for (int i = 0; i < cxt.newEbos.Size; i++)
                                        cxt.newEbos[i].Dispose();

                                    cxt.BUI.worker.ReportProgress(100, "[Canceled]");
                                    System.Threading.Thread.Sleep(100);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Without assembly instances, each brep read from the file is added to
                            // the open context directly on this thread.
                            for (int f = 0; f < BrepArray.Size; f++)
                            {
                                var brep = BrepArray[f];

                                var brepFaceArray = brep.GetFaces();
                                var atts = new IwTArray<IwAttribute>();

                                foreach (var face in brepFaceArray)
                                {
                                    face.GetAttributes(atts);
                                    // Any nonzero face material ID is reset to zero before the
                                    // brep is added.
                                    if (face.MaterialID != 0)
                                    {
                                        face.MaterialID = 0;
                                    }
                                }

                                brep.EditingEnabled = false;
                                // The object returned by AddBrep keeps its default color unless
                                // the brep carries attribute 100.
                                var result = OpenContext.AddBrep(brep, pParams);
                                var attrColor = brep.FindAttribute(100) as IwVector3dAttribute;
                                byte r = 255, g = 255, b = 255;
                                if (attrColor != null)
                                {
                                    var color = attrColor.GetValue();
                                    r = ((byte)(color.x * 255));
                                    g = ((byte)(color.y * 255));
                                    b = ((byte)(color.z * 255));
                                    result.ObjectColor = ConvertColors.IwColorFromWMColor(Color.FromRgb(r, g, b));
                                }

                                ebos.Add(result);
                                // GetFaces refills faceArr, so ebosNumFaces holds one face count
                                // per entry in ebos, at matching indices.
                                brep.GetFaces(faceArr);
                                var faceSize = faceArr.Size;
                                ebosNumFaces.Add(faceSize);
                            }

                            // assemble the wire array into a brep for display
                            if (WireCurveArray.Size > 0)
                            {
                                // All wire curves become wire edges of a single brep, each over
                                // its curve's natural interval. This brep is added to the context
                                // but not to ebos, so the output loop below does not include it.
                                IwBrep wireBrep = new IwBrep();
                                for (int i = 0; i < WireCurveArray.Size; i++)
                                {
                                    var cur = WireCurveArray[i];
                                    wireBrep.CreateWireEdgeFromCurve(cur, cur.NaturalInterval, out var out1);
                                }
                                wireBrep.EditingEnabled = false;

                                var res = OpenContext.AddBrep(wireBrep, pParams);
                                res.Name = "WireBrep";
                            }

                        }
                    }
                    finally
                    {
                        // Restores the viewer's earlier update setting. Only when there is no
                        // worker is the viewer told directly that its container changed.
                        if (objV != null)
                        {
                            objV.UpdatingDisabled = OldUpdateSetting;
                            if (worker == null)
                            {
                                objV.ContainerChanged(true);
                            }
                        }
                    }

                    // This check also covers the non-assembly path; everything created so far is
                    // disposed before reporting cancellation.
                    if (cxt.BUI.IsCanceled())
                    {
                        for (int i = 0; i < curveObjs.Size; i++)
                            curveObjs[i].Dispose();

                        for (int i = 0; i < ebos.Size; i++)
                            ebos[i].Dispose();

                        worker.ReportProgress(100, "[Canceled]");
                        System.Threading.Thread.Sleep(100);
                        return;
                    }


                    // The command may already hold results; they are reconciled index by index
                    // with the newly read objects.
                    cmdResults = iCmd.GetResultingGeometryObjects();

                    // Example with three new objects and two old results (a brep object, then
                    // something else): index 0 copies its brep into the old object, index 1
                    // disposes the old result and adds the new one, and index 2 is simply added.
                    for (int i = 0; i < ebos.Size; i++)
                    {
                        var tmpEbo = ebos[i];
                        if (i >= cmdResults.Size)
                        {
                            iCmd.AddOutput(tmpEbo);
                            continue;
                        }

                        // Move the geometry
                        if (tmpEbo != null && cmdResults[i] is VPGABrepObject brep)
                        {
                            if (cmdResults[i] is VPGABrepObject todel)
                            {
                                var ebo = tmpEbo;
                                // The existing result keeps its identity and gets a copy of the
                                // new brep. The new object is disposed and its slot in ebos is
                                // replaced, so graphics are created for the reused object.
                                todel.Brep = new IwBrep(ebo.Brep);
                                tmpEbo.Dispose();
                                ebos[i] = todel;
                            }
                            continue;
                        }

                        // A non-brep result at this index is discarded and replaced by the new
                        // object as an output.
                        cmdResults[i].Dispose();
                        iCmd.AddOutput(tmpEbo);
                    }

                    // outputs
                    for (int i = 0; i < curveObjs.Size; i++)
                    {
                        var curve = curveObjs[i];
                        iCmd.AddOutput(curve);
                    }

                    // Reorders ebos, with the face counts that were recorded alongside it passed
                    // in as well.
                    SortEbosArray(ebos, ebosNumFaces);

                    // The context's counters are reset before the graphics pass, because the
                    // parallel callbacks share them.
                    cxt.lNumB = ebos.Size;
                    cxt.numProcessed = 0;

                    worker?.ReportProgress(85, "Creating Graphics");
                    System.Threading.Thread.Sleep(10);
                    if (cxt.lNumB > 0)
                    {
                        // Uses the same chunking rule as the brep creation pass above.
                        var divFactor = Math.Max(1, Environment.ProcessorCount / 4);
                        System.Threading.Tasks.Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, cxt.lNumB, Math.Max(1, cxt.lNumB / divFactor)), cxt.CreateGraphics);
                    }

                    // If the graphics pass was canceled, every object is disposed, including those
                    // already registered as command outputs.
                    if (cxt.BUI.IsCanceled())
                    {
                        for (int i = 0; i < curveObjs.Size; i++)
                            curveObjs[i].Dispose();

                        for (int i = 0; i < ebos.Size; i++)
                            ebos[i].Dispose();

                        worker.ReportProgress(100, "[Canceled]");
                        System.Threading.Thread.Sleep(100);
                        return;
                    }

                    // Curve graphics are updated one at a time after the parallel brep pass. A
                    // cancel partway through returns without disposing anything.
                    for (int i = 0; i < curveObjs.Size; i++)
                    {
                        if (cxt.BUI.IsCanceled())
                            return;
                        curveObjs[i].UpdateGraphicCache();
                    }

                }
                finally
                {
                    // Runs on every exit from the inner block, including the early returns for
                    // cancellation and read errors.
                    GlobalCore.UICallback.SetDefaultCursor();
                    Global.CommandModeController.UIActionsTurnedOff = tempUIActionsTurnedOff;
                }

            }
            catch when (!McpImportService.IsAutomated)
            {
                // Any failure that is not otherwise handled ends with this generic dialog in
                // interactive runs, and the worker then finishes normally.
                MessageBox.Show("Error opening file.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);
            }
        }
    }
}
