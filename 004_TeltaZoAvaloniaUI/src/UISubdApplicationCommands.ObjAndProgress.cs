using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Avalonia.Threading;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
	public partial class UISubdApplicationCommands
	{
        /// <summary>
        /// Runs as the BackgroundWorker DoWork handler, and ReadImportForAutomation also calls it
        /// directly. It reads fileTransInfo.inputFiles[0] only. One branch builds one SubD object
        /// per OBJ group, the other builds a single reference mesh. Both hand their results to
        /// importCmd.AddOutput.
        /// </summary>
        private static void bw_DoReadOBJ(object sender, DoWorkEventArgs e)
        {
			FileTransInfo fileTransInfo = e.Argument as FileTransInfo;
			System.ComponentModel.BackgroundWorker backgroundWorker = sender as System.ComponentModel.BackgroundWorker;
			IwProgressPrinter printer = new IwProgressPrinter (backgroundWorker);
			printer.SetCurrentOuterTask ("Reading STL File", 0, 100);
			printer.SetCurrentTask ("Reading STL File", 2,85);
			string filename = fileTransInfo.inputFiles [0];
			IwMesh mesh;

			ImportObjectsCmd importCmd = fileTransInfo.m_importCmd as ImportObjectsCmd;
			try
				{
					if (!importCmd.ImportAsRefMesh)	// Polygon Mesh Import
					{
						// The vertex and edge weight callbacks are set up before any SubD object
						// is built from the poly breps below.
						VertexSubDAttr.InitVertexWeightCallback ();
						EdgeSubDAttr.InitEdgeWeightCallback ();
			
						backgroundWorker.ReportProgress (2, "Reading OBJ File");
						Thread.Sleep (10);
						IwTArray<IwPolyBrep> polyBreps = new IwTArray<IwPolyBrep>();
						IwTArray<string> objNames = new IwTArray<string>();
						IwTArray<IwMaterialDefinition> materialDefs = new IwTArray<IwMaterialDefinition>();


						// This read function fills in the texture indices for diffuse texture, environment map and every other texture.
						IwPolyBrep.ReadManyFromWavefrontObjFile (filename, 1e-7, polyBreps, objNames, materialDefs);

						// Clear materials if necessary.
						if (importCmd.IgnoreTexturesAndNormals)
						{
							// Emptying the definitions makes materialDefs.Size zero, so neither a
							// material node nor any material instances are created for this
							// import.
							materialDefs.ReSet ();
						}

						IwTArray<IwMaterial> materials = null;
					
						GraphNode matNode = null;
						if (materialDefs.Size > 0)
						{
						
							materials = new IwTArray<IwMaterial> ();
						
							foreach(IwMaterialDefinition mat in materialDefs)
							{
								// Each definition gets a fresh material instantiated from the
								// Concrete_Aggregate_Rough template, and the template's definition
								// is then replaced. The materials list keeps the same order as
								// materialDefs.
								IwMaterial mymaterial = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured].Instantiate();
								mymaterial.MaterialDef = mat;
								materials.Add (mymaterial);
							}
							// One material group per import, named after the file (for example
							// "chair.obj"). Inserting at index 0 puts it first in the material
							// container.
							matNode = new GraphNode ();
							matNode.Name = Path.GetFileName (filename);
							Global.OpenContext.MaterialContainer.InsertChild (matNode, 0);
						}

						string defaultFileName = Path.GetFileNameWithoutExtension (filename);
						// The flip and floor move happen before any SubD object exists, so every
						// object is built from the already transformed geometry.
						FlipAndFloorPolyBreps (importCmd.MakeYAxisUp, importCmd.MoveToFloor, importCmd.IgnoreTexturesAndNormals,
							importCmd.EffectiveImportUpDirection, polyBreps);

						backgroundWorker.ReportProgress (85, "Creating Graphics");
						Thread.Sleep (10);

						// polyBreps and objNames are filled by the same read call. Index i pairs
						// each poly brep with its name.
						for (int i = 0; i < polyBreps.Size; i++)
						{
							VPGASubDObject polyObj = Global.OpenContext.AddSubDObjectFromPolyBrep (polyBreps[i],  null, false,false, null);

							if (materialDefs.Size > 0)
							{
								// First delete any materials that may have been added when PolyBrep was added.
								foreach(IwMaterialInstance matInst in polyObj.MaterialInstances.GetChildren<IwMaterialInstance>())
								{
									matInst.Dispose ();
								}

								// Create new instances from the materials that were created from the materialDefs.
								foreach(IwMaterial newMaterial in materials)
								{
									// Every imported object receives an instance of every material
									// in the file, not only the ones its faces use.
									IwMaterialInstance newMatInst =  new IwMaterialInstance(polyObj.MaterialInstances, newMaterial);

									if (newMatInst.BaseMaterial != null && newMatInst.BaseMaterial.MaterialDef != null && newMatInst.BaseMaterial.MaterialDef.DiffuseTexture != null)
									{
										// Materials are shown only when at least one of them has a
										// diffuse texture.
										polyObj.DisplayMaterials = true;
									}

									// The same material objects are shared across all poly breps.
									// Only the first pass parents them under matNode, and later
									// objects find Parent already set.
									if (newMaterial.Parent == null)
									{
										matNode.AddChild (newMaterial);
									}
								}

							}

							// If we have names process them now. The names are necessary for exporting a mapped
							// OBJ file or ASTM file.

							polyObj.Name = objNames[i];
							
							// If the OBJ file had no object names, build a default name from the file name.
							if (polyObj.Name == null)
							{
								// A group without a name gets the file name plus its index, for
								// example "chair_0", "chair_1".
								polyObj.Name = defaultFileName + "_" + i.ToString();
							}


							importCmd.AddOutput (polyObj);
						}
						backgroundWorker.ReportProgress (100, "Graphics Created");
						Thread.Sleep (10);
				}
				else	// Import As Mesh has been clicked
				{
					backgroundWorker.ReportProgress (2, "Reading OBJ File");
					IwTArray<IwMaterialDefinition> materialDefs = new IwTArray<IwMaterialDefinition> ();
					
					// Parse the OBJ file and convert it into a mesh.
					IwMesh.ReadFromWavefrontObjFile (filename, 1e-9, true, out mesh, materialDefs);

					// Clear materials if necessary.
					if (importCmd.IgnoreTexturesAndNormals)
					{
						materialDefs.ReSet ();

						// Once materials are dropped, the mesh also gets flat normals, so any
						// imported normals are replaced.
						mesh.CreateManyToOneFlatNormals ();
					}

					IwTArray<IwMaterial> materials = null;
					
					GraphNode matNode = null;
					if (materialDefs.Size > 0)
					{
						
						materials = new IwTArray<IwMaterial> ();
						
						foreach(IwMaterialDefinition mat in materialDefs)
						{
							IwMaterial mymaterial = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured].Instantiate();
							mymaterial.MaterialDef = mat;
							materials.Add (mymaterial);
						}
						matNode = new GraphNode ();
						matNode.Name = Path.GetFileName (filename);
						Global.OpenContext.MaterialContainer.InsertChild (matNode, 0);
					}

					FlipAndFloorMesh (importCmd.MakeYAxisUp, importCmd.MoveToFloor, importCmd.EffectiveImportUpDirection, mesh);
					// Need this here since default is to create many to one normals in IwMesh reader which we may want
					// to disable when reading OBJ file.
					if (mesh.NormalVectors.Size == 0)
					{
						mesh.CreateManyToOneFlatNormals ();
					}
					MeshContainerCmd meshContainer = new MeshContainerCmd (Global.OpenContext.ActivePart, null);
					meshContainer.MeshObject.Mesh = mesh;
					
					// Create name
					string defaultFileName = Path.GetFileNameWithoutExtension (filename);
						// Both names go through GetUniqueName. For "chair.obj" the container is
						// based on "chair" and the mesh object on "MeshObj chair".
						meshContainer.Name =Global.OpenContext.GetUniqueName (defaultFileName); 
					meshContainer.MeshObject.Name = Global.OpenContext.GetUniqueName ("MeshObj "+defaultFileName);
					
					if (materialDefs.Size > 0)
					{
						// First delete any materials that may have been added when mesh was added.
						foreach(IwMaterialInstance matInst in meshContainer.MeshObject.MaterialInstances.GetChildren<IwMaterialInstance>())
						{
							matInst.Dispose ();
						}

						// Create new instances from the materials that were created from the materialDefs.
						foreach(IwMaterial newMaterial in materials)
						{
							IwMaterialInstance newMatInst =  new IwMaterialInstance(meshContainer.MeshObject.MaterialInstances, newMaterial);
							if (newMatInst.BaseMaterial != null && newMatInst.BaseMaterial.MaterialDef != null && newMatInst.BaseMaterial.MaterialDef.DiffuseTexture != null)
							{
								meshContainer.MeshObject.DisplayMaterials = true;
							}
							// This branch builds a single mesh, so each material is added to
							// matNode exactly once.
							matNode.AddChild (newMaterial);
						}

					}

					// Mesh display colours always come from the platform defaults, whatever the
					// file contains.
					meshContainer.MeshObject.ObjectColor = Global.PlatformSettings.MeshDefaultColor;
					meshContainer.MeshObject.ObjectColorBackFaces = Global.PlatformSettings.MeshDefaultBackFaceColor;
					meshContainer.MeshObject.EdgeColor = Global.PlatformSettings.EdgeStandardColor;
					meshContainer.MeshObject.VertexColor = Global.PlatformSettings.VertexStandardColor;
					importCmd.AddOutput (meshContainer.MeshObject);
					backgroundWorker.ReportProgress (85, "Creating Graphics");
					Thread.Sleep (10);
					// The graphic cache is built inside the worker so that the later refresh in
					// ReadObjSTLFBXCompleted has data to draw.
					meshContainer.MeshObject.UpdateGraphicCache ();
					backgroundWorker.ReportProgress (100, "Graphics Created");
					Thread.Sleep (10);
				}
				}
				catch when (!McpImportService.IsAutomated)
				{
					MessageBox.Show("Error opening file.","Power Surfacing",MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);
				}
		}

		/// <summary>
		/// Runs the reader synchronously on the caller's worker, with no progress window. The
		/// extension is lower-cased, so ".OBJ" and ".obj" are treated alike. The ASCII geometry
		/// formats do not use the worker at all.
		/// </summary>
		internal static void ReadImportForAutomation(FileTransInfo info, BackgroundWorker worker)
		{
			DoWorkEventArgs args = new DoWorkEventArgs(info);
			switch (Path.GetExtension(info.inputFiles[0]).ToLowerInvariant())
			{
				case ".obj":
					bw_DoReadOBJ(worker, args);
					break;
				case ".stl":
					bw_DoReadSTL(worker, args);
					break;
				case ".ply":
					bw_DoReadPLY(worker, args);
					break;
				case ".dwg":
				case ".svg":
				case ".dxf":
					bw_DoReadCadDrawing(worker, args);
					break;
				case ".iwprod":
				case ".iwprodascii":
					bw_DoReadIwProd(worker, args);
					break;
				case ".iwc":
				case ".iws":
				case ".iwcurveascii":
				case ".iwsurfaceascii":
					DiagnosticImportCommands.ImportAsciiGeometry(info.inputFiles[0]);
					break;
				default:
					// The generic path reads the worker from info rather than from the event
					// arguments, so it must be stored before the call.
					info.m_worker = worker;
					OnImportExecuteDoWork(info);
					break;
			}
		}

        /// <summary>
        /// Runs after the background job returns, on the calling thread. Selection UI updates stay
        /// off while the caches are rebuilt, and the finally block restores them even if a rebuild
        /// throws.
        /// </summary>
        private static void ReadObjSTLFBXCompleted(FileTransInfo jobInfo)
        {
			// Suppress selection UI updates while the imported objects are refreshed.
			Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled = true;
			try
			{

				Global.OpenContext.ObjectExec.ClearSelection();
				// Force update of bounds and cache and display list
				foreach(GraphNode node in (jobInfo.m_importCmd as ImportObjectsCmd).Outputs)
				{
					AbsGeometricObject gobj = node as AbsGeometricObject;
					if (gobj != null)
					{
						gobj.UpdateGraphicCache ();
					}
				}
			}
			finally
			{
				Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled = false;
			}

			GlobalCore.UICallback.RefreshObjectViewer();

			MaterialViewer matViewer = GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer;
			// Only ReadOBJWithProgress disables the material viewer. The tree is reloaded just
			// when it was disabled, and the flag is cleared before the reload.
			if (matViewer != null && matViewer.UpdatingDisabled == true)
			{
				matViewer.UpdatingDisabled = false;
				matViewer.LoadTreeFromContainer ();
			}

			Global.ClearEditObject ();

			// Zooming comes last, so the extents include the caches rebuilt above.
			Global.ActiveViewport.Zoom (false, false);
        }

        /// <summary>
        /// Product files only clear the selection and zoom. The output caches and the viewers are
        /// not touched here.
        /// </summary>
        private static void ReadIwProdCompleted(FileTransInfo jobInfo)
        {
			Global.OpenContext.ObjectExec.ClearSelection();
			Global.ActiveViewport.Zoom(false, false);
        }


    public static void ReadFBXWithProgress(FileTransInfo fti)
    {
        // Running a background import when there's no Avalonia main window (MCP/headless) would freeze the UI thread.
        Global.CommandModeController.UIActionsTurnedOff = true;

		if (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer != null)	// Don't want to update anything during progress indicator
		{
			(GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
		}

        System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
        bool noMainWindow = false;
        // With no main window, the progress job is told to run without one, as automation
        // requires.
        if (GlobalCore.UICallback.GetMainWindow() as Window == null)
        {
            noMainWindow = true;
        }

        worker.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_DoReadFBX);
        GlobalCore.UICallback.RunJobWithProgress(worker, fti, "FBX File Import Progress", noMainWindow);
        // RunJobWithProgress is expected to return only after the worker has finished, because the
        // outputs are consumed immediately afterwards.
        ReadObjSTLFBXCompleted(fti);
        // Turn actions back on.
        Global.CommandModeController.UIActionsTurnedOff = false;
    }

	public static void ReadCadDrawingWithProgress(FileTransInfo fti)
	{
		// Running a background import when there's no Avalonia main window (MCP/headless) would freeze the UI thread.
		Global.CommandModeController.UIActionsTurnedOff = true;
		
		ObjectViewer objViewer = GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer;
		if (objViewer != null)	// Don't want to update anything during progress indicator
		{
			objViewer.UpdatingDisabled = true;
		}
		// The finally block turns UI actions back on even if the job or the refresh throws.
		try
		{
			System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
			bool noMainWindow = GlobalCore.UICallback.GetMainWindow() as Window == null;
			worker.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_DoReadCadDrawing);
			GlobalCore.UICallback.RunJobWithProgress(worker, fti, "DWG/DXF/SVG File Import Progress", noMainWindow);
			ReadObjSTLFBXCompleted(fti);
		}
		finally
		{
			// Turn actions back on.
			Global.CommandModeController.UIActionsTurnedOff = false;
		}


	}

	public static void ReadSTLWithProgress(FileTransInfo fti)
	{
		// Running a background import when there's no Avalonia main window (MCP/headless) would freeze the UI thread.
		Global.CommandModeController.UIActionsTurnedOff = true;
		
		if (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer != null)	// Don't want to update anything during progress indicator
		{
			(GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
		}
		System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
		bool noMainWindow = false;
		if (GlobalCore.UICallback.GetMainWindow() as Window == null)
		{
			noMainWindow = true;
		}
		worker.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_DoReadSTL);
		GlobalCore.UICallback.RunJobWithProgress(worker, fti, "STL File Import Progress", noMainWindow);
		ReadObjSTLFBXCompleted(fti);
		// Turn actions back on.
		Global.CommandModeController.UIActionsTurnedOff = false;
	}

	public static void ReadPLYWithProgress(FileTransInfo fti)
	{
		// Running a background import when there's no Avalonia main window (MCP/headless) would freeze the UI thread.
		Global.CommandModeController.UIActionsTurnedOff = true;
		
		if (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer != null)	// Don't want to update anything during progress indicator
		{
			(GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
		}
		System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
		bool noMainWindow = false;
		if (GlobalCore.UICallback.GetMainWindow() as Window == null)
		{
			noMainWindow = true;
		}
		worker.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_DoReadPLY);
		GlobalCore.UICallback.RunJobWithProgress(worker, fti, "PLY File Import Progress", noMainWindow);
		ReadObjSTLFBXCompleted(fti);
		// Turn actions back on.
		Global.CommandModeController.UIActionsTurnedOff = false;
	}

	public static void ReadOBJWithProgress(FileTransInfo fti)
	{
		// Running a background import when there's no Avalonia main window (MCP/headless) would freeze the UI thread.
		Global.CommandModeController.UIActionsTurnedOff = true;
		
		ObjectViewer objViewer = GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer;
		if (objViewer != null)	// Don't want to update anything during progress indicator
		{
			objViewer.UpdatingDisabled = true;
		}
		// The OBJ reader adds material groups, so the material viewer is frozen as well and
		// reloaded in ReadObjSTLFBXCompleted.
		MaterialViewer matViewer = GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer;
		if (matViewer != null)	// Don't want to update anything during progress indicator
		{
			matViewer.UpdatingDisabled = true;
		}
		System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
		bool noMainWindow = false;
		if (GlobalCore.UICallback.GetMainWindow() as Window == null)
		{
			noMainWindow = true;
		}
		// The finally block turns UI actions back on even if the job or the refresh throws.
		try
		{
			worker.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_DoReadOBJ);
			GlobalCore.UICallback.RunJobWithProgress(worker, fti, "OBJ File Import Progress", noMainWindow);
			ReadObjSTLFBXCompleted(fti);
		}
		finally
		{
			// Turn actions back on.
			Global.CommandModeController.UIActionsTurnedOff = false;
		}

	}

	public static void ReadIwProdWithProgress(FileTransInfo fti)
	{
		if (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer != null)	// Don't want to update anything during progress indicator
		{
			(GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
		}

		Global.CommandModeController.UIActionsTurnedOff = true;
		System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
		bool noMainWindow = false;
		if (GlobalCore.UICallback.GetMainWindow() as Window == null)
		{
			noMainWindow = true;
		}
		worker.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_DoReadIwProd);
		GlobalCore.UICallback.RunJobWithProgress(worker, fti, "File Import Progress", noMainWindow);
		ReadIwProdCompleted(fti);
		Global.CommandModeController.UIActionsTurnedOff = false;
	}
}
}
