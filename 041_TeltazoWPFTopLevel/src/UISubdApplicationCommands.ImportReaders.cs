/*
 * Imports STL and OBJ geometry on a BackgroundWorker and turns each file into either a reference
 * mesh object or subdivision-surface objects, chosen by the ImportObjectsCmd's ImportAsRefMesh
 * flag. The public Read...WithProgress methods switch UI actions off, hand a new worker and the
 * FileTransInfo to RunJobWithProgress, then run a completion method and switch UI actions back on.
 * The DoWork handlers share state only through the FileTransInfo: they read its inputFile and pass
 * every object they build to its ImportObjectsCmd through AddOutput. The completion method then
 * takes those outputs from the command, adds them to the open context's graphic container, selects
 * them and zooms the active viewport. Before objects are built, FlipAndFloorPolyBreps or
 * FlipAndFloorMesh apply the optional Y-up rotation and floor placement.
 */
#region Using declarations

#region Using directives

// Data structures
using System.Linq;

// File I/O
using System.IO;

// Windows controls
using System.Windows;
using System.Windows.Shapes;
// Timer
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;
using Path = System.IO.Path;
using System;
// Licensing
using Teltazo.Licensing.Cyborg;
using System.ComponentModel;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Web;

using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFAppFramework;
#endregion
#endregion

namespace Teltazo.WPFTopLevel
{
    public partial class UISubdApplicationCommands
    {
        #region Import/Export Commands
        /// <summary>
        /// DoWork handler for STL. It reads the file into one IwPolyBrep, then either builds an
        /// IwMesh wrapped in a VPGAMeshObject or a SubD object through Global.OpenContext. A null
        /// read result or any exception only shows a message box, so the worker still ends normally
        /// and the completion method runs with whatever outputs exist.
        /// </summary>
        private static void bw_DoReadSTL(object sender, DoWorkEventArgs e)
        {
            // e.Argument is the FileTransInfo given to RunJobWithProgress; if it is of another
            // type, `as` yields null and fti.inputFile throws here, before the try block.
            FileTransInfo fti = e.Argument as FileTransInfo;
            System.ComponentModel.BackgroundWorker bw = sender as System.ComponentModel.BackgroundWorker;
            // The progress printer reports through the worker; the outer task spans 0 to 100 and
            // the current task takes the 2 to 85 band used while the reader runs.
            IwProgressPrinter progressPrinter = new IwProgressPrinter(bw);
            progressPrinter.SetCurrentOuterTask("Reading STL File", 0, 100);
            progressPrinter.SetCurrentTask("Reading STL File", 2, 85);
            String filename = fti.inputFile;
            bool importAsPolyBrep = false;
            IwPolyBrep pbrep;
            // The command receives every created object through AddOutput, and the completion
            // method reads them back from it.
            ImportObjectsCmd cmd = (fti.m_importCmd as ImportObjectsCmd);
            try
            {
                if (cmd.ImportAsRefMesh)
                {
                    bw.ReportProgress(2, "Reading STL File");
                    System.Threading.Thread.Sleep(10);

                    // With the given arguments the reader fills pbrep, leaving null when it fails;
                    // the null case is handled below.
                    IwPolyBrep.ReadFromSTLFile(filename, out pbrep, importAsPolyBrep, 1, progressPrinter);
                    if (pbrep != null)
                    {
                        // FlipAndFloorPolyBreps works on an array, so the single brep is wrapped
                        // in a one-element array and transformed in place.
                        IwTArray<IwPolyBrep> polyBreps = new IwTArray<IwPolyBrep>();
                        polyBreps.Add(pbrep);
                        FlipAndFloorPolyBreps(cmd.MakeYAxisUp, cmd.MoveToFloor, cmd.IgnoreTexturesAndNormals, polyBreps);
                        bw.ReportProgress(35, "Creating Mesh");
                        System.Threading.Thread.Sleep(10);

                        // fix triangulation
                        int polygonCount;
                        // Triangulation is fixed on the already flipped and floored brep, before
                        // it is converted into a mesh structure.
                        pbrep.FixTriangulation(out polygonCount);

                        IwMesh mesh = pbrep.CreateMeshStructureFromPolyBrep(false, false);
                        // The brep is disposed as soon as the mesh exists and is not touched again
                        // in this branch; any later use of pbrep would have to move above this
                        // line.
                        pbrep.Dispose();

                        VPGAMeshObject vpgaMesh = new VPGAMeshObject(mesh, true);
                        cmd.AddOutput(vpgaMesh);
                        // Progress moves to the 85 to 100 band for building graphics.
                        progressPrinter.SetCurrentTask("Creating Graphics", 85, 100);
                        progressPrinter.UpdateCurrentTaskPercentage(10);
                        System.Threading.Thread.Sleep(10);

                        // The graphic cache is built here on the worker; the completion method
                        // calls UpdateGraphicCache again after adding the object to the container.
                        vpgaMesh.UpdateGraphicCache();
                        bw.ReportProgress(100, "Graphics Created");
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {
                        // No output is added in this case, so the completion method has nothing to
                        // add or select.
                        MessageBox.Show("Error opening or reading STL file: " + filename);
                    }

                }
                else
                {
                    // SubD branch: the same read and flip/floor steps, but the brep is handed to
                    // the open context instead of becoming a mesh.
                    bw.ReportProgress(2, "Reading STL File");

                    IwPolyBrep pbrep1;
                    IwPolyBrep.ReadFromSTLFile(filename, out pbrep1, importAsPolyBrep, 1, progressPrinter);
                    if (pbrep1 != null)
                    {
                        IwTArray<IwPolyBrep> polyBreps = new IwTArray<IwPolyBrep>();
                        polyBreps.Add(pbrep1);
                        FlipAndFloorPolyBreps(cmd.MakeYAxisUp, cmd.MoveToFloor, cmd.IgnoreTexturesAndNormals, polyBreps);


                        // The object is created from the transformed brep, so the Y-up and floor
                        // settings carry into the SubD.
                        VPGASubDObject newSubD = Global.OpenContext.AddSubDObjectFromPolyBrep(pbrep1, null, false, false, null);
                        cmd.AddOutput(newSubD);
                        bw.ReportProgress(85, "Creating Graphics");
                        System.Threading.Thread.Sleep(10);
                        newSubD.UpdateGraphicCache();
                        bw.ReportProgress(100, "Graphics Created");
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {
                        MessageBox.Show("Error opening or reading STL file: " + filename);
                    }

                }
            }
            catch
            {
                // Any exception in either branch lands here with one generic message; objects
                // already passed to AddOutput stay on the command and are still added by the
                // completion method.
                MessageBox.Show("Error opening file.");
            }
        }
        /// <summary>
        /// Applies up to three steps in a fixed order: rotation, floor placement, then removal of
        /// edge normal data. The order matters because floor placement measures the bounding box
        /// after rotation. Every Transform gets a unit scale, so only position and orientation
        /// change.
        /// </summary>
        public static void FlipAndFloorPolyBreps(bool makeYUp, bool moveToFloor, bool ignoreTexturesAndNormals, IwTArray<IwPolyBrep> polyBreps)
        {
            IwVector3d scale = new IwVector3d(1, 1, 1);
            if (makeYUp == true)
            {
                // The placement rotates 90 degrees about the X axis through the origin and is
                // applied to each brep in turn.
                IwAxis2Placement flipper = new IwAxis2Placement(false);
                flipper.RotateAboutAxisAtPointDegrees(90, IwVector3d.Zero, IwVector3d.UnitX);
                foreach (IwPolyBrep brep in polyBreps)
                {
                    brep.Transform(flipper, scale);
                }
            }

            if (moveToFloor == true)
            {
                // One extent is grown over the boxes of all breps, so every brep is shifted by the
                // same vector and their positions relative to each other are kept.
                IwExtent3d allBBox = new IwExtent3d();
                allBBox.Init();
                foreach (IwPolyBrep brep in polyBreps)
                {
                    IwExtent3d bbox = new IwExtent3d();
                    brep.CalculateBoundingBox(ref bbox);
                    allBBox.Union(bbox, ref allBBox);
                }

                // The extent is evaluated at parameters (0.5, 0.5, 0.0), that is the middle in X
                // and Y and the lowest Z, and negated. For a box spanning x 2..6, y -1..3, z 4..10
                // the point is (4, 1, 4), so trans is (-4, -1, -4) and the box ends at x -2..2, y
                // -2..2, z 0..6.
                IwVector3d trans = -allBBox.Evaluate(0.5, 0.5, 0.0);
                IwAxis2Placement floorplacer = new IwAxis2Placement(false);
                // Canonical X and Y axes with an origin of trans give a pure translation with no
                // rotation.
                floorplacer.SetCanonical(trans, IwVector3d.UnitX, IwVector3d.UnitY);
                foreach (IwPolyBrep brep in polyBreps)
                {
                    brep.Transform(floorplacer, scale);
                }
            }

            // Only edges that carry auxiliary data are changed; setting it to a null
            // IwPolyVertNormal drops the per-vertex normals stored on the edge, and the cast
            // selects that SetAuxData overload.
            if (ignoreTexturesAndNormals == true)
            {
                // turn off any edge vertex normals
                foreach (IwPolyBrep brep in polyBreps)
                {
                    IwTArray<IwPolyEdge> polyEdges = brep.GetPolyEdges();
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        if (polyEdge.AuxillaryEdgeData != null)
                        {
                            polyEdge.SetAuxData((IwPolyVertNormal)null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Single-mesh counterpart of FlipAndFloorPolyBreps with the same rotation and floor
        /// placement but no normal removal; the floor step uses the mesh's own bounding box, taken
        /// after any rotation.
        /// </summary>
        public static void FlipAndFloorMesh(bool makeYUp, bool moveToFloor, IwMesh mesh)
        {
            IwVector3d scale = new IwVector3d(1, 1, 1);
            if (makeYUp == true)
            {
                IwAxis2Placement flipper = new IwAxis2Placement(false);
                flipper.RotateAboutAxisAtPointDegrees(90, IwVector3d.Zero, IwVector3d.UnitX);
                mesh.Transform(flipper, scale);
            }

            //this must come after the Y-up switch
            if (moveToFloor == true)
            {
                IwExtent3d bbox = mesh.GetOrCalculateBoundingBox(false, false);
                IwVector3d trans = -bbox.Evaluate(0.5, 0.5, 0.0);
                IwAxis2Placement floorplacer = new IwAxis2Placement(false);
                floorplacer.SetCanonical(trans, IwVector3d.UnitX, IwVector3d.UnitY);
                mesh.Transform(floorplacer, scale);
            }
        }
        private static void bw_DoReadFBX(object sender, DoWorkEventArgs e)
        {

        }


        /// <summary>
        /// DoWork handler for OBJ. The SubD branch reads many breps with names and material
        /// definitions and makes one SubD object per brep. The reference-mesh branch reads
        /// everything into one IwMesh and makes one VPGAMeshObject. Failures are caught the same
        /// way as for STL.
        /// </summary>
        private static void bw_DoReadOBJ(object sender, DoWorkEventArgs e)
        {
            FileTransInfo fti = e.Argument as FileTransInfo;
            System.ComponentModel.BackgroundWorker bw = sender as System.ComponentModel.BackgroundWorker;
            IwProgressPrinter progressPrinter = new IwProgressPrinter(bw);
            progressPrinter.SetCurrentOuterTask("Reading STL File", 0, 100);
            progressPrinter.SetCurrentTask("Reading STL File", 2, 85);
            String filename = fti.inputFile;
            IwMesh mesh;
            ImportObjectsCmd cmd = (fti.m_importCmd as ImportObjectsCmd);

            try
            {
                if (cmd.ImportAsRefMesh == false)
                {
                    {
                        // The vertex and edge weight callbacks are initialized before any SubD
                        // object is created in this branch.
                        VertexSubDAttr.InitVertexWeightCallback();
                        EdgeSubDAttr.InitEdgeWeightCallback();
                        bw.ReportProgress(2, "Reading OBJ File");
                        System.Threading.Thread.Sleep(10);

                        IwTArray<IwPolyBrep> pbreps = new IwTArray<IwPolyBrep>();
                        IwTArray<String> names = new IwTArray<String>();
                        IwTArray<IwMaterialDefinition> matDefs = new IwTArray<IwMaterialDefinition>();
                        // pbreps and names are filled in parallel, so names[i] belongs to
                        // pbreps[i]; matDefs is one list for the whole file and is applied to
                        // every object.
                        IwPolyBrep.ReadManyFromWavefrontObjFile(filename, 1E-7, pbreps, names, matDefs, null);

                        // One Material per definition is instantiated from the solid material
                        // template and built once, so every object created below gets instances of
                        // the same Material objects.
                        IwTArray<Material> newMaterials = null;
                        if (matDefs.Size > 0)
                        {
                            newMaterials = new IwTArray<Material>();
                            foreach (IwMaterialDefinition mdef in matDefs)
                            {
                                Material mat = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.eSolidMaterial].Instantiate();
                                mat.MaterialInformation = mdef;
                                newMaterials.Add(mat);
                            }
                        }

                        String filenameWithNoExtension = System.IO.Path.GetFileNameWithoutExtension(filename);
                        FlipAndFloorPolyBreps(cmd.MakeYAxisUp, cmd.MoveToFloor, cmd.IgnoreTexturesAndNormals, pbreps);
                        bw.ReportProgress(85, "Creating Graphics");
                        System.Threading.Thread.Sleep(10);
                        for (int i = 0; i < pbreps.Size; i++)
                        {
                            VPGASubDObject newSubD = Global.OpenContext.AddSubDObjectFromPolyBrep(pbreps[i], null, false, false, null);
                            // When the file brought materials, the object's existing material
                            // instances are disposed and the list cleared, then one instance per
                            // file material is added; if no definitions were read, the object
                            // keeps its default materials.
                            if (matDefs.Size > 0)
                            {
                                foreach (MaterialInstance mi in newSubD.Materials)
                                {
                                    mi.Dispose();
                                }
                                newSubD.Materials.ReSet();
                                foreach (Material newMat in newMaterials)
                                {
                                    MaterialInstance newMi = new MaterialInstance(newMat, 5);
                                    // Material display is turned on as soon as any of the file's
                                    // materials has a diffuse texture.
                                    if (newMi.BaseMaterial != null
                                        && newMi.BaseMaterial.MaterialInformation != null
                                        && newMi.BaseMaterial.MaterialInformation.DiffuseTexture != null)
                                    {
                                        newSubD.DisplayMaterials = true;
                                    }
                                    newSubD.Materials.Add(newMi);
                                    Global.OpenContext.MaterialContainer.AddChild(newMat);
                                }
                            }
                            newSubD.ObjectName = names[i];
                            newSubD.Name = names[i];
                            // A null name from the file falls back to the file name plus index;
                            // for "chair.obj" and i = 2 that gives "chair_2", while ObjectName
                            // stays null.
                            if (newSubD.Name == null)
                            {
                                newSubD.Name = filenameWithNoExtension + "_" + i.ToString();
                            }
                            cmd.AddOutput(newSubD);
                        }
                        bw.ReportProgress(100, "Graphics Created");
                        System.Threading.Thread.Sleep(10);
                    }

                }
                else
                {
                    bw.ReportProgress(2, "Reading OBJ File");
                    IwTArray<IwMaterialDefinition> matDefs = new IwTArray<IwMaterialDefinition>();
                    // The reference-mesh branch reads the file into one mesh, with a tighter
                    // tolerance than the 1E-7 used for breps above.
                    IwMesh.ReadFromWavefrontObjFile(filename, 0.000000001, true, out mesh, matDefs, null);

                    IwTArray<Material> newMaterials = null;
                    // Material handling mirrors the SubD branch but is applied to the single mesh
                    // object.
                    if (matDefs.Size > 0)
                    {
                        newMaterials = new IwTArray<Material>();
                        foreach (IwMaterialDefinition mdef in matDefs)
                        {
                            Material mat = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.eSolidMaterial].Instantiate();
                            mat.MaterialInformation = mdef;
                            newMaterials.Add(mat);
                        }
                    }

                    {

                        FlipAndFloorMesh(cmd.MakeYAxisUp, cmd.MoveToFloor, mesh);
                        // Flat normals are created when the file supplied none.
                        if (mesh.NormalVectors.Size == 0)
                        {
                            mesh.CreateManyToOneFlatNormals();
                        }

                        VPGAMeshObject vpgaMesh = new VPGAMeshObject(mesh, true);
                        if (matDefs.Size > 0)
                        {
                            foreach (MaterialInstance mi in vpgaMesh.Materials)
                            {
                                mi.Dispose();
                            }
                            vpgaMesh.Materials.ReSet();
                            foreach (Material newMat in newMaterials)
                            {
                                MaterialInstance newMi = new MaterialInstance(newMat, 5);
                                if (newMi.BaseMaterial != null
                                    && newMi.BaseMaterial.MaterialInformation != null
                                    && newMi.BaseMaterial.MaterialInformation.DiffuseTexture != null)
                                {
                                    vpgaMesh.DisplayMaterials = true;
                                }
                                vpgaMesh.Materials.Add(newMi);
                                Global.OpenContext.MaterialContainer.AddChild(newMat);
                            }
                        }
                        // The mesh object always gets a light gray object color, whether or not
                        // file materials were attached.
                        vpgaMesh.ObjectColor = System.Windows.Media.Colors.LightGray;
                        cmd.AddOutput(vpgaMesh);
                        bw.ReportProgress(85, "Creating Graphics");
                        System.Threading.Thread.Sleep(10);
                        vpgaMesh.UpdateGraphicCache();
                        bw.ReportProgress(100, "Graphics Created");
                        System.Threading.Thread.Sleep(10);
                    }

                }
            }
            catch
            {
                MessageBox.Show("Error opening file.");
            }
        }

        /// <summary>
        /// Runs after RunJobWithProgress returns for STL, OBJ and FBX imports. It deletes a
        /// leftover .IwProdASCII file named after ShortName, then adds and selects the command's
        /// outputs with selection UI updates held off until all are selected.
        /// </summary>
        private static void ReadObjSTLFBXCompleted(FileTransInfo jobInfo)
        {
            String foldername = GlobalFramework.UICallback.GetLocalUserAppDataPath();
            // The path is built by plain string concatenation with no separator inserted, so it
            // relies on GetLocalUserAppDataPath returning a folder path that ends with one.
            String filename = foldername + Path.ChangeExtension(jobInfo.ShortName, ".IwProdASCII").ToString();
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            // Per-object UI updates from selection are disabled for the bulk add and select, then
            // re-enabled, followed by one viewer refresh.
            Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled = true;

            Global.OpenContext.ObjectExec.ClearSelection();

            IwTArray<GraphicObject> newGraphics = (jobInfo.m_importCmd as ImportObjectsCmd).GetOutputGraphicObjects();
            // All outputs are added to the container and get their graphics rebuilt before any is
            // selected.
            foreach (GraphicObject newGraphic in newGraphics)
            {
                Global.OpenContext.GraphicObjContainer.AddChild(newGraphic);
                newGraphic.UpdateGraphicCache();
            }

            foreach (GraphicObject newGraphic in newGraphics)
            {
                Global.OpenContext.ObjectExec.Select(newGraphic, SelectAction.eAddToSelection);
            }

            Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled = false;
            GlobalFramework.UICallback.RefreshObjectAndHistoryViewer();
            // The edit object is cleared and the viewport zoom is updated to take in the new
            // objects.
            Global.ClearEditObject();
            Global.ActiveViewport.Zoom(false, false);
        }

        /// <summary>
        /// IwProd imports end with only a cleared selection and a viewport zoom; no outputs are
        /// added or selected here.
        /// </summary>
        private static void ReadIwProdCompleted(FileTransInfo jobInfo)
        {
            Global.OpenContext.ObjectExec.ClearSelection();
            Global.ActiveViewport.Zoom(false, false);
        }

        /// <summary>
        /// Entry point for FBX import, built like the STL and OBJ entry points: UI actions are
        /// gated off for the whole job, and object viewer updating is disabled when that window is
        /// an ObjectViewer.
        /// </summary>
        public static void ReadFBXWithProgress(FileTransInfo fti)
        {
            Global.CommandModeController.UIActionsTurnedOff = true; // this is a gate check
            if (GlobalFramework.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
            }

            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bool useWorkspace = false;
            // The job runs in the workspace when the main window is not a WPF Window.
            if (!(GlobalFramework.UICallback.GetMainWindow() is Window))
            {
                useWorkspace = true;
            }
            bw.DoWork += new DoWorkEventHandler(bw_DoReadFBX);

            GlobalFramework.UICallback.RunJobWithProgress(bw, fti, "FBX File Import Progress", useWorkspace);

            // Completion runs on the calling thread after RunJobWithProgress returns, and only
            // then are UI actions turned back on.
            ReadObjSTLFBXCompleted(fti);
            Global.CommandModeController.UIActionsTurnedOff = false;
        }
        /// <summary>
        /// Entry point for STL import; the worker runs bw_DoReadSTL and the shared completion
        /// method adds its outputs.
        /// </summary>
        public static void ReadSTLWithProgress(FileTransInfo fti)
        {
            Global.CommandModeController.UIActionsTurnedOff = true; // this is a gate check
            if (GlobalFramework.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
            }
            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bool useWorkspace = false;
            if (!(GlobalFramework.UICallback.GetMainWindow() is Window))
            {
                useWorkspace = true;
            }
            bw.DoWork += new DoWorkEventHandler(bw_DoReadSTL);

            GlobalFramework.UICallback.RunJobWithProgress(bw, fti, "STL File Import Progress", useWorkspace);

            ReadObjSTLFBXCompleted(fti);
            Global.CommandModeController.UIActionsTurnedOff = false;
        }
        /// <summary>
        /// Entry point for OBJ import; the worker runs bw_DoReadOBJ, which can hand several SubD
        /// objects to the command.
        /// </summary>
        public static void ReadOBJWithProgress(FileTransInfo fti)
        {
            Global.CommandModeController.UIActionsTurnedOff = true; // this is a gate check
            if (GlobalFramework.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
            }
            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bool useWorkspace = false;
            if (!(GlobalFramework.UICallback.GetMainWindow() is Window))
            {
                useWorkspace = true;
            }
            bw.DoWork += new DoWorkEventHandler(bw_DoReadOBJ);

            GlobalFramework.UICallback.RunJobWithProgress(bw, fti, "OBJ File Import Progress", useWorkspace);

            ReadObjSTLFBXCompleted(fti);
            Global.CommandModeController.UIActionsTurnedOff = false;
        }
        /// <summary>
        /// Entry point for IwProd import. It disables viewer updating before setting the gate and
        /// uses ReadIwProdCompleted, so no temporary file is deleted and no outputs are added or
        /// selected here.
        /// </summary>
        public static void ReadIwProdWithProgress(FileTransInfo fti)
        {
            if (GlobalFramework.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
            }
            Global.CommandModeController.UIActionsTurnedOff = true; // this is a gate check

            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bool useWorkspace = false;
            if (!(GlobalFramework.UICallback.GetMainWindow() is Window))
            {
                useWorkspace = true;
            }
            bw.DoWork += new DoWorkEventHandler(bw_DoReadIwProd);

            GlobalFramework.UICallback.RunJobWithProgress(bw, fti, "File Import Progress", useWorkspace);

            ReadIwProdCompleted(fti);

            Global.CommandModeController.UIActionsTurnedOff = false;
        }
        #endregion Import/Export Commands
    }


}
