/*
 * Imports CAD files into the open document, choosing a reader by file extension in
 * OnImportExecuteDoWork. Exchange formats go to an external translator window, and mesh and native
 * formats are read in place. IwProd parts go through bw_DoReadIwProd, which reads the part, builds
 * brep display objects, reconciles them with the ImportObjectsCmd outputs, and then builds
 * graphics caches in parallel. The steps share ImportCadTracker.CanceledTranslation as a cancel
 * flag, checked between and inside phases, and use Global.OpenContext as the lock for progress
 * counters. The cursor and UI-action state are switched off for the read and restored in a finally
 * block.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.WindowsAPICodePack.Dialogs;
using Teltazo.VPGASubObjectCommands.GlobalFramework;

using Teltazo.VPGAMeshCmdModes.MeshObjects;
using Teltazo.VPGASubDCmdModes.SubdObjects;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Controllers;
using Teltazo.VPGATopLevelObjects.Modes;
using Teltazo.WPFSubD;
using Teltazo.VPGAGraphics;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGASubObjectCommands;
using MR = Teltazo.VPGATopLevelObjects.MessageRouter;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Utility;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Api;
using Teltazo.SolidsSharp.Subdivision;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.NURBS;
using Teltazo.VPGATopLevelObjects.Fillets;
using Teltazo.SolidsSharp.MathUtils;

using System.ComponentModel.Design;
using Teltazo.VPGATopLevelObjects.CuttingPlanes;
using Teltazo.WPFBrep;
using System.IO;
using WindowsApplications;
using System.Diagnostics;
using CadTranslatorDialogs;
using IntegrityLicense;
using System.Threading;
using System.Security.Cryptography;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects.Global;
using System.Diagnostics.Eventing.Reader;
using Teltazo.SolidsSharp.BrepOperations;
using System.Web.UI.WebControls;
using System.Windows.Threading;
using System.Runtime.Remoting.Contexts;
using ActiproSoftware.Windows.Controls.Docking;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.WPFTopLevel
{
    public partial class UISubdApplicationCommands
    {

        /// <summary>
        /// Reads an IwProd part and reports progress through the worker passed as sender.
        /// e.Argument must be a FileTransInfo. OnImportExecuteDoWork calls it directly on the
        /// calling thread with fti.m_worker as sender, not through a BackgroundWorker event.
        /// Progress runs in two halves: validation from 0 to 50 and graphics from 50 to 100.
        /// </summary>
        static private void bw_DoReadIwProd (object sender, DoWorkEventArgs e)
        {
            // Fixes this thread's culture to en-US so culture-sensitive number parsing and
            // formatting here do not follow the user's locale.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

            Window mainWindow = UICallback.GetMainWindow() as Window;
            FileTransInfo m_fti = e.Argument as FileTransInfo;
            BackgroundWorker worker = sender as BackgroundWorker;

            // The outer task spans the full 0–100 range, and the reading task occupies 2 to 85 of
            // it.
            IwProgressPrinter iprog = new IwProgressPrinter(worker);
            iprog.SetCurrentOuterTask("Reading File", 0.0, 100.0);
            iprog.SetCurrentTask("Reading File",2.0, 85);
            worker.ReportProgress(2, "Reading File");
            System.Threading.Thread.Sleep(10);
            // When outputFile is set, it replaces inputFile as the file actually read, matching
            // the choice made in OnImportExecuteDoWork.
            string inputFileEffectual = m_fti.inputFile;
            if (m_fti.outputFile != null) { inputFileEffectual = m_fti.outputFile; }
            ImportObjectsCmd m_importCmd = m_fti.m_importCmd as ImportObjectsCmd;
            // OnImportExecuteDoWork sets this flag from the import command before calling here. It
            // decides whether each brep gets PostTranslationCleanup during validation.
            bool m_brepsNeedCleanup = m_fti.m_brepsNeedCleanup;
            try
            {
                UICallback.SetBusyCursor();
                // Turned back off in the inner finally block, so every return below restores it.
                Global.CommandModeController.UIActionsTurnedOff = true;
                IwUnits m_partUnits = IwUnits.none;

                IwTArray<IwBrep> breps = new IwTArray<IwBrep>();
                IwTArray<IwCurve> bCurves = new IwTArray<IwCurve>();
                IwTArray<IwSurface> bSurfaces = new IwTArray<IwSurface>();
                IwTArray<int> breps_index = new IwTArray<int>();
                IwTArray<IwAssemblyInstance> iwInstances = new IwTArray<IwAssemblyInstance>();
                DisplayParameters dispParams = new DisplayParameters();
                // Tessellation settings for this import: a 15 degree angle tolerance and a chord
                // height of .01 percent. These are tighter in chord height and looser in angle
                // than the single-brep path further down.
                dispParams.m_angleTolDeg = 15.0;
                dispParams.m_chordHeightPercent = .01;
                dispParams.m_curveChordHeight = 0.0;
                Color defaultColor = Color.FromRgb(160, 205, 210);
                // All seven entries are the same colour as defaultColor, so indexing with q % 7
                // gives every uncoloured brep (160, 205, 210). For example, q = 9 selects entry 2.
                IwVector3d[] defaultColors =
                {
                    new IwVector3d(160/255.0, 205/255.0, 210/255.0),
                    new IwVector3d(160/255.0, 205/255.0, 210/255.0),
                    new IwVector3d(160/255.0, 205/255.0, 210/255.0),
                    new IwVector3d(160/255.0, 205/255.0, 210/255.0),
                    new IwVector3d(160/255.0, 205/255.0, 210/255.0),
                    new IwVector3d(160/255.0, 205/255.0, 210/255.0),
                    new IwVector3d(160/255.0, 205/255.0, 210/255.0)
                };
                try
                {
                    // The binary format is chosen only when the name ends exactly with ".IwProd",
                    // and the comparison is case-sensitive. A ".IwProdASCII" file does not match,
                    // so it stays kASCII.
                    IwFileType fileFormat = IwFileType.kASCII;
                    if (inputFileEffectual.EndsWith(".IwProd"))
                        fileFormat = IwFileType.kBinary;
                    try
                    {
                        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

                        // Fills the curve, surface, index, assembly-instance and brep arrays, and
                        // writes the part units by reference.
                        IwBrepData.ReadPartFromFile(inputFileEffectual, bCurves, bSurfaces, breps_index, iwInstances, breps, ref m_partUnits, fileFormat);
                    }
                    catch (System.IO.FileNotFoundException except)
                    {
                        // On a missing file the user is told which file failed. The box is owned
                        // by the main window when one exists, and the return still runs the outer
                        // finally.
                        StringBuilder msgText = new StringBuilder();
                        msgText.AppendFormat("Unable to open file {0} Translation failed", except.FileName);

                        MessageBoxButton closebutton = MessageBoxButton.OK;
                        MessageBoxImage warningImage = MessageBoxImage.Error;
                        if (mainWindow == null)
                            MessageBox.Show(msgText.ToString(), "Error", closebutton, warningImage);
                        else
                            MessageBox.Show(mainWindow, msgText.ToString(), "Error", closebutton, warningImage);
                        return;
                    }
                    catch
                    {
                        // Any other failure inside the reader is reported with the effective path
                        // and ends the import the same way.
                        StringBuilder msgText = new StringBuilder();
                        msgText.AppendFormat("Unknown Error {0} Translation failed", inputFileEffectual);
                        MessageBoxButton closebutton = MessageBoxButton.OK;
                        MessageBoxImage warningImage = MessageBoxImage.Error;

                        if (mainWindow == null)
                            MessageBox.Show(msgText.ToString(), "Error", closebutton, warningImage);
                        else
                            MessageBox.Show(mainWindow, msgText.ToString(), "Error", closebutton, warningImage);
                        return;
                    }

                    // ebos and ebosNumFaces are kept index-aligned: every ebo is added together
                    // with its face count, and SortEbosArray receives both.
                    IwTArray<VPGABrepObject> ebos = new IwTArray<VPGABrepObject>();
                    IwTArray<VPGARefObject> refObjs = new IwTArray<VPGARefObject>();
                    IwTArray<int> ebosNumFaces = new IwTArray<int>();
                    IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
                    if (worker != null)
                    {
                        // Fixed progress point reported before validation begins.
                        worker.ReportProgress(33, "[Validating Geometry]");
                        System.Threading.Thread.Sleep(10);
                    }
                    try
                    {
                        (UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
                        // When the file contains assembly instances, only the first instance is
                        // traversed. The flat brep and curve arrays are used only when there are
                        // no instances.
                        if (iwInstances.Size > 0)
                        {
                            IwTArray<VPGABrepObject> newEbos = new IwTArray<VPGABrepObject>();
                            IwTArray<VPGARefObject> refs = new IwTArray<VPGARefObject>();
                            // Traversal builds one brep display object per part occurrence, plus
                            // reference objects, both returned through the ref arrays.
                            AssemblyTraversal asmb = new AssemblyTraversal(iwInstances[0] as IwAssemblyInstance, dispParams);
                            asmb.Traverse(ref newEbos, ref refs);
                            int totalProcessed = 0;

                            for (int q = 0; q < newEbos.Size; q++)
                            {
                                VPGABrepObject ebo = newEbos[q];
                                IwBrep brep = ebo.Brep;
                                brep.EditingEnabled = false;
                                // The colour attribute stores components from 0 to 1, which are
                                // scaled to bytes by truncation. For example, 0.5 becomes 127.
                                IwVector3dAttribute color = brep.FindAttribute(IwAttributeIDs.kColor) as IwVector3dAttribute;
                                byte r = 255, g = 255, b = 255;
                                if (color != null)
                                {
                                    IwVector3d clr = color.GetValue();
                                    r = (byte)(clr.x * 255);
                                    g = (byte)(clr.y * 255);
                                    b = (byte)(clr.z * 255);
                                }
                                else
                                {
                                    // A brep without a colour gets the default attached as a real
                                    // attribute, so the brep itself carries the colour used for
                                    // display.
                                    IwVector3dAttribute newColor = new IwVector3dAttribute(IwAttributeIDs.kColor,
                                                                                           defaultColors[q % 7],
                                                                                           IwAttributeBehaviorType.kNone);
                                    brep.AddAttribute(newColor);
                                    r = (byte)(255 * newColor.GetValue().x);
                                    g = (byte)(255 * newColor.GetValue().y);
                                    b = (byte)(255 * newColor.GetValue().z);

                                }
                                ebo.ObjectColor = Color.FromRgb(r, g, b);
                            }

                            if (refs.Size > 0 || newEbos.Size > 0)
                            {
                                {
                                    // Sort ebos to put solids first for reducing import times on huge assemblies. 
                                    IwTArray<VPGABrepObject> newSurfCont = new IwTArray<VPGABrepObject>();
                                    IwTArray<VPGABrepObject> newSolidCont = new IwTArray<VPGABrepObject>();

                                    // Manifold solids are gathered into newSolidCont. The else
                                    // branch acts only once newSurfCont already holds objects.
                                    foreach (VPGABrepObject ebo in newEbos)
                                    {
                                        if (ebo.Brep.IsManifoldSolid() == true)
                                        {
                                            newSolidCont.Add(ebo);
                                        }
                                        else
                                        {
                                            if (newSurfCont.Size > 0)
                                            {
                                                newEbos.ReSet();
                                                newEbos.Append(newSolidCont);
                                                newEbos.Add(newSurfCont[0]);
                                                newSurfCont.RemoveFirst();
                                                var solidBrep = newEbos.LastElement.Brep;
                                                foreach (VPGABrepObject surfs in newSurfCont)
                                                {
                                                    var copyBrep = new IwBrep(surfs.Brep);
                                                    solidBrep.MergeBrep(copyBrep, IwMergeOperationType.kMerge, 0, true);
                                                }
                                                foreach (VPGABrepObject surfs in newSurfCont)
                                                {
                                                    Global.OpenContext.GraphicObjContainer.RemoveChild(surfs);
                                                }
                                                foreach (VPGABrepObject surfs in newSurfCont)
                                                {
                                                    surfs.Dispose();
                                                }
                                                newSurfCont.Dispose();
                                            }
                                        }
                                    }
                                    // Validation runs in parallel over newEbos. Any iteration that
                                    // sees the cancel flag cancels the shared token, and the next
                                    // ThrowIfCancellationRequested stops the loop with
                                    // OperationCanceledException.
                                    int numEbos = newEbos.Size;
                                    var cts = new CancellationTokenSource();
                                    var po = new ParallelOptions();
                                    po.CancellationToken = cts.Token;
                                    try
                                    {
                                        Parallel.For(0, numEbos, po, (i) =>
                                        {
                                            if (ImportCadTracker.CanceledTranslation)
                                            {
                                                cts.Cancel();
                                            }
                                            var cancellationToken = po.CancellationToken;
                                            cancellationToken.ThrowIfCancellationRequested();
                                            var ebo = newEbos[i];
                                            int nums = ebo.Brep.GetFaces().Size;
                                            // The lock keeps each ebo and its face count adjacent
                                            // in their arrays. Because iterations finish in any
                                            // order, ebos does not keep the order of newEbos.
                                            lock (ebos)
                                            {
                                                ebos.Add(ebo);
                                                ebosNumFaces.Add(nums);
                                            }

                                            // Cleanup runs on each brep independently, inside the
                                            // parallel body.
                                            if (m_brepsNeedCleanup)
                                            {
                                                bool didModify;
                                                ebo.Brep.PostTranslationCleanup(false, out didModify);
                                            }
                                            if (worker != null)
                                            {
                                                int currProg;
                                                // Global.OpenContext serves only as a lock object
                                                // here, guarding the shared counter across parallel
                                                // iterations.
                                                lock (Global.OpenContext)
                                                {
                                                    totalProcessed++;
                                                }

                                                // Maps validation to 0–50 percent. For example, 10
                                                // of 40 objects gives 100*10/80 = 12.
                                                currProg = (int)(100.0 * totalProcessed / (2.0 * numEbos));
                                                worker.ReportProgress(currProg, "[Validating Geometry]");
                                                System.Threading.Thread.Sleep(10);
                                            }
                                        });
                                    }
                                    catch (OperationCanceledException ex)
                                    {
                                        // Cancellation is only logged here. The cancel flag is
                                        // acted on just below, once reference objects have been
                                        // collected.
                                        Console.WriteLine(ex.Message);
                                    }
                                }



                                for (int q = 0; q < refs.Size; q++)
                                {
                                    VPGARefObject refObj = refs[q];
                                    refObjs.Add(refObj);
                                }

                                // On cancel, every traversal object is disposed and the method
                                // returns, passing through both finally blocks so the viewer and
                                // UI state are restored.
                                if (ImportCadTracker.CanceledTranslation)
                                {
                                    for (int q = 0; q < refs.Size; q++)
                                    {
                                        refs[q].Dispose();
                                    }
                                    for (int q = 0; q < newEbos.Size; q++)
                                    {
                                        newEbos[q].Dispose();
                                    }
                                    worker.ReportProgress(100, "[Canceled]");
                                    Thread.Sleep(100);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Without assembly instances, each brep is added to the open context
                            // directly. Its colour is set only when the brep has a colour
                            // attribute, and otherwise whatever AddBrep assigned is left.
                            for (int q = 0; q < breps.Size; q++)
                            {
                                IwBrep brep = breps[q];
                                brep.EditingEnabled = false;
                                VPGABrepObject ebo = Global.OpenContext.AddBrep(brep, dispParams);
                                IwVector3dAttribute color = brep.FindAttribute(IwAttributeIDs.kColor) as IwVector3dAttribute;
                                byte r = 255, g = 255, b = 255;
                                if (color != null)
                                {
                                    IwVector3d clr = color.GetValue();
                                    r = (byte)(clr.x * 255);
                                    g = (byte)(clr.y * 255);
                                    b = (byte)(clr.z * 255);
                                    ebo.ObjectColor = Color.FromRgb(r, g, b);
                                }

                                ebos.Add(ebo);

                                // The face count is stored alongside the ebo so SortEbosArray can
                                // use it.
                                brep.GetFaces(faceArray);
                                int nums = faceArray.Size;
                                ebosNumFaces.Add(nums);
                            }
                            if (bCurves.Size > 0)
                            {
                                // All free curves are combined as wire edges into one brep named
                                // "WireBrep". That brep is not added to ebos, so it is neither a
                                // command output nor part of the graphics pass below.
                                IwBrep wireBrep = new IwBrep();
                                IwEdge spaceEdge = null;
                                for (int q = 0; q < bCurves.Size; q++)
                                {
                                    IwCurve bCurve = bCurves[q] as IwCurve;
                                    wireBrep.CreateWireEdgeFromCurve(bCurve, bCurve.NaturalInterval, ref spaceEdge);
                                }
                                wireBrep.EditingEnabled = false;
                                VPGABrepObject wireEbo = Global.OpenContext.AddBrep(wireBrep, dispParams);
                                wireEbo.Name = "WireBrep";

                            }
                        }
                    }
                    finally
                    {
                        (UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = false;
                        // Viewer updates are re-enabled even on error or cancel. When no worker is
                        // present, the viewer is also told its container changed.
                        if(worker == null) (UICallback.ObjectViewerWindow as ObjectViewer).ContainerChanged(true);
                    }
                    // Cancel check after validation. Here ebos still holds every object, so all of
                    // them are disposed.
                    if (ImportCadTracker.CanceledTranslation)
                    {
                        for (int q = 0; q < refObjs.Size; q++)
                        {
                            refObjs[q].Dispose();
                        }
                        for (int q = 0; q < ebos.Size; q++)
                        {
                            ebos[q].Dispose();
                        }
                        worker.ReportProgress(100, "[Canceled]");
                        Thread.Sleep(100);
                        return;
                    }
                    System.Diagnostics.Debug.Print("num from validate = " + ebos.Size);


                    // New objects are matched to the command's existing outputs by position. For
                    // example, with 3 outputs and 5 imported objects, slots 0–2 are reconciled and
                    // objects 3 and 4 are appended.
                    IwTArray<GraphicObject> cmdObjects = m_importCmd.GetOutputGraphicObjects();

                    for (int q = 0; q < ebos.Size; q++)
                    {
                        GraphicObject ebo = ebos[q];
                        if (q >= cmdObjects.Size)
                        {
                            m_importCmd.AddOutput(ebo);
                            continue;
                        }
                        if ((ebo is VPGABrepObject) && (cmdObjects[q] is VPGABrepObject))
                        {
                            // When both are brep objects, the command's object receives a new
                            // IwBrep built from the imported one. The imported object is disposed,
                            // and the slot is replaced so the graphics pass updates the command's
                            // own object.
                            VPGABrepObject cmdBrep = cmdObjects[q] as VPGABrepObject;
                            
                            if (cmdBrep != null)
                            {
                                VPGABrepObject vbrep = ebo as VPGABrepObject;
                                cmdBrep.Brep = new IwBrep(vbrep.Brep);
                                ebo.Dispose();
                                ebos[q] = cmdBrep;
                            }
                        }
                        else
                        {
                            // When the types do not match, the old output is disposed and the new
                            // object is added as an output.
                            cmdObjects[q].Dispose();
                            m_importCmd.AddOutput(ebo);
                        }
                    }
                    // Reference objects are always appended as command outputs, after the breps.
                    for (int q = 0; q < refObjs.Size; q++)
                    {
                        GraphicObject refObj = refObjs[q];
                        m_importCmd.AddOutput(refObj);
                    }
                    // Each ebo is sorted together with its face count. The graphics loop takes
                    // elements from the end, so it processes them in reverse of the sorted order.
                    SortEbosArray(ebos, ebosNumFaces);

                    int lNumB = ebos.Size;
                    int numProcessed = 0;
                    worker.ReportProgress(85, "Creating Graphics");
                    System.Threading.Thread.Sleep(10);
                    if (lNumB > 0)
                    {
                        // Ranges of size 1 give one step per range. The loop index is not used to
                        // pick an object: each step pops the last element under the lock, so ebos
                        // is drained and each object is processed once.
                        Parallel.ForEach(Partitioner.Create(0, lNumB, 1), (range, loopState) =>
                        {
                            for (int ebosInd = range.Item1; ebosInd < range.Item2; ebosInd++)
                            {
                                if (ImportCadTracker.CanceledTranslation)
                                {
                                    // This return leaves only the current range. The remaining
                                    // ranges check the flag themselves and stop the same way.
                                    return;
                                }
                                VPGABrepObject ebo = null;
                                lock (ebos)
                                {
                                    ebo = ebos.LastElement as VPGABrepObject;
                                    ebos.RemoveLast();
                                }
                                // Builds the display cache for this object outside the lock, so
                                // several caches are built concurrently.
                                ebo.UpdateGraphicCache();

                                if (worker != null)
                                {
                                    int currProg;
                                    lock (Global.OpenContext)
                                    {
                                        numProcessed++;
                                    }

                                    // Maps the graphics phase to 50–100 percent. For example, 30
                                    // of 60 objects gives 50 + 25 = 75.
                                    currProg = (int)(100.0 * numProcessed / (2.0 * lNumB));
                                    worker.ReportProgress(50 + currProg, "[Creating Graphics]");
                                    System.Threading.Thread.Sleep(10);
                                }
                            }
                        });
                    }
                    
                    // After the graphics loop, ebos holds only objects that were never popped.
                    // Objects already registered as command outputs are kept alive because the
                    // command still references them.
                    if (ImportCadTracker.CanceledTranslation)
                    {
                        for (int q = 0; q < refObjs.Size; q++)
                        {
                            if (!IsImportCmdOutput(m_importCmd, refObjs[q]))
                                refObjs[q].Dispose();
                        }
                        for (int q = 0; q < ebos.Size; q++)
                        {
                            if (!IsImportCmdOutput(m_importCmd, ebos[q]))
                                ebos[q].Dispose();
                        }
                        worker.ReportProgress(100, "[Canceled]");
                        Thread.Sleep(100);
                        return;
                    }
                    // Reference objects get their graphic caches built one at a time, after all
                    // brep caches, and the cancel flag is still honoured between them.
                    for (int q = 0; q < refObjs.Size; q++)
                    {
                        if (ImportCadTracker.CanceledTranslation)
                        {
                            return;
                        }
                        refObjs[q].UpdateGraphicCache();
                    }
                }
                finally
                {
                    // Always runs, including after early returns from the error and cancel paths
                    // above.
                    UICallback.SetDefaultCursor();
                    Global.CommandModeController.UIActionsTurnedOff = false;
                }
            }
            catch
            {
                // Any exception not handled inside the import ends here with a generic message.
                MessageBox.Show("Error opening file.");
            }
        }
    

        /// <summary>
        /// Linear search comparing each of the command's outputs with == against obj, so the cancel
        /// cleanup costs outputs times objects comparisons.
        /// </summary>
        static private bool IsImportCmdOutput(ImportObjectsCmd cmd, GraphicObject obj)
        {
            IwTArray<GraphicObject> outputs = cmd.GetOutputGraphicObjects();
            for (int i = 0; i < outputs.Size; i++)
            {
                if (outputs[i] == obj)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Dispatches an import by the effective file's extension. Exchange formats go to the
        /// translator window, STL, OBJ and FBX to their own readers, and native Iw formats are read
        /// here or sent on to bw_DoReadIwProd.
        /// </summary>
        static public void OnImportExecuteDoWork(FileTransInfo fti)
        {
            bool brepsNeedCleanup = false;

            string inputFileEffectual = fti.inputFile;
            if (fti.outputFile != null) { inputFileEffectual = fti.outputFile; }
            BackgroundWorker worker = null;
            Window mainWindow = UICallback.GetMainWindow() as Window;
            bool showWireframeOnly = false;
            ImportObjectsCmd m_importCmd = null;
            showWireframeOnly = fti.m_showWireframeOnly;
            // Cleanup defaults to true and is replaced by the command's BrepsNeedCleanup whenever
            // a command is supplied.
            brepsNeedCleanup = true;
            worker = fti.m_worker;
            // The main window fetched above is discarded, so the translator-missing dialog
            // receives a null owner.
            mainWindow = null;
            m_importCmd = fti.m_importCmd as ImportObjectsCmd;
            if (m_importCmd != null)
            {
                brepsNeedCleanup = m_importCmd.BrepsNeedCleanup;
                bool bimportAsRefMs = m_importCmd.ImportAsRefMesh;
            }
            // Exchange formats are matched case-insensitively through ToLower and handled by the
            // external translator window.
            if (inputFileEffectual.ToLower().EndsWith(".sat")  ||
                inputFileEffectual.ToLower().EndsWith(".stp")  ||
                inputFileEffectual.ToLower().EndsWith(".step") ||
                inputFileEffectual.ToLower().EndsWith(".igs")  ||
                inputFileEffectual.ToLower().EndsWith(".iges")  ||
                inputFileEffectual.ToLower().EndsWith(".3dm") ||
                inputFileEffectual.ToLower().EndsWith(".x_t") ||
                inputFileEffectual.ToLower().EndsWith(".x_b"))
            {
                try
                {
                    // A relative path, so the check resolves against the process's current working
                    // directory.
                    if (File.Exists("nPowerTranslator.exe") == false)
                    {
                        MessageBox.Show(mainWindow, "Please move the necessary files from the CADTranslator directory into your working executable directory.", "Error: Translator Not Found");
                        return;
                    }


                    // A tracker window is reused only if it is an ImportCadTracker that is still
                    // loaded. Otherwise a fresh one replaces it.
                    if(UICallback.TrackerWindow == null || !(UICallback.TrackerWindow is ImportCadTracker))
                    {
                        UICallback.TrackerWindow = new ImportCadTracker();    
                    }
                    else if(!(UICallback.TrackerWindow as ImportCadTracker).IsLoaded)
                    {
                        ImportCadTracker mywin = new ImportCadTracker();
                        UICallback.TrackerWindow = mywin;
                    }

                    
                    
                    (UICallback.TrackerWindow as ImportCadTracker).AddJob(fti);
                    (UICallback.TrackerWindow as ImportCadTracker).Show();
                    (UICallback.TrackerWindow as ImportCadTracker).BeginTranslation();
                    
                }
                catch
                {
                }
            }
            else if (inputFileEffectual.EndsWith(".stl", true, null))
            {
                // This and the next two branches match case-insensitively, since EndsWith is
                // called with ignoreCase true.
                ReadSTLWithProgress(fti);
            }
            else if (inputFileEffectual.EndsWith(".obj", true, null))
            {
                ReadOBJWithProgress(fti);
            }
            else if (inputFileEffectual.EndsWith(".fbx", true, null))
            {
                ReadFBXWithProgress(fti);
            }
            else if (inputFileEffectual.EndsWith(".IwBrep") || inputFileEffectual.EndsWith(".IwBrepASCII"))
            {
                // Single-brep files are binary unless the name ends with ".IwBrepASCII". This
                // whole branch runs synchronously, without progress reporting.
                IwBrep brep = new IwBrep();
                IwFileType fileFormat = IwFileType.kBinary;
                if (inputFileEffectual.EndsWith(".IwBrepASCII"))
                    fileFormat = IwFileType.kASCII;
                brep.ReadFromFile(inputFileEffectual, fileFormat, true);
                IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
                DisplayParameters dparams = new DisplayParameters();
                // Looser angle tolerance and finer chord height than the IwProd path uses.
                dparams.m_angleTolDeg = 25.0;
                dparams.m_chordHeightPercent = .005;
                dparams.m_curveChordHeight = 0.0;

                brep.IDMappersGenerateUniqueIDs(); // Remove id duplication that happens sometimes

                IwTimerCallback tCallback = new IwTimerCallback();
                VPGABrepObject gBrepObj = Global.OpenContext.AddBrep(brep, dparams);
                // Validation runs before editing is disabled, and the display cache is built only
                // after the object's visibility and colour are set.
                gBrepObj.Validate(ValidationTypes.kAll);
                brep.EditingEnabled = false;

                gBrepObj.HideEdges = false;
                gBrepObj.HideFaces = false;
                gBrepObj.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
                gBrepObj.UpdateGraphicCache();
                // Zooms the active viewport and repaints so the new object is visible.
                Global.ActiveViewport.Zoom(false, false);
                Global.RepaintAllViews();
            }
            else if (inputFileEffectual.EndsWith(".IwPoly") || inputFileEffectual.EndsWith(".IwPolyASCII"))
            {
                IwPolyBrep polyBrep = new IwPolyBrep(1e-12);
                IwFileType fileFormat = IwFileType.kBinary;
                if (inputFileEffectual.EndsWith(".IwPolyASCII"))
                    fileFormat = IwFileType.kASCII;
                polyBrep.ReadFromFile(inputFileEffectual, fileFormat,false);
                // The poly brep is added to the main graphic container as a SubD object.
                Global.OpenContext.AddSubDObjectFromPolyBrep(polyBrep, Global.OpenContext.GraphicObjContainer, false, false, null);
                Global.ActiveViewport.Zoom(false, false);
                Global.RepaintAllViews();
            }
            else if (inputFileEffectual.EndsWith(".IwMesh") || inputFileEffectual.EndsWith(".IwMeshASCII"))
            {
                IwFileType fileFormat = IwFileType.kBinary;
                if (inputFileEffectual.EndsWith(".IwMeshASCII"))
                    fileFormat = IwFileType.kASCII;
                IwMesh mesh = IwMesh.ReadFromFile(inputFileEffectual, fileFormat);
                // The bounding box is computed before the mesh is added to the container.
                mesh.GetOrCalculateBoundingBox(true, false);
                Global.OpenContext.AddMeshObjectToGraphicObjContainer(mesh);
                Global.ActiveViewport.Zoom(false, false);
                Global.RepaintAllViews();
            }
            else if (inputFileEffectual.EndsWith(".IwProdASCII") || inputFileEffectual.EndsWith(".IwProd"))
            {
                // The cleanup choice travels to bw_DoReadIwProd inside fti.
                fti.m_brepsNeedCleanup = brepsNeedCleanup;
                // Without a worker, ReadIwProdWithProgress handles the file. With one,
                // bw_DoReadIwProd runs immediately on the current thread, using the worker only
                // for progress reports.
                if (worker == null) ReadIwProdWithProgress(fti);
                else
                {
                    var args = new DoWorkEventArgs(fti);
                    bw_DoReadIwProd(worker, args);
                }
            }
            else
                MessageBox.Show("Unsupported File Format");
        }

        public static void ResetDorviriaImportIDS()
        {
            // Sets all three static import identifiers back to null.
            dorviriaImportDocumentID = null;
            dorviriaImportWorkspaceID = null;
            dorviriaImportElementID = null;
        }

        /// <summary>
        /// Routed-command handler that forwards its sender and arguments unchanged to
        /// OnImportFromDorviria.
        /// </summary>
        static void OnImportFromDorviria_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OnImportFromDorviria(sender, e);
        }
       
    }
}
