/*
 * Implements the Export, Export Selected and send commands of the command set. Each Execute
 * handler stops in demo builds. Otherwise it goes through OnExportBoth, which asks for a file name
 * with a save dialog and passes it to ExportToFile. ExportToFile collects the visible geometry,
 * narrowed to visible selected objects when asked, and sets the busy cursor. It then picks a
 * writer from the file name: OpenUSD, glTF, native poly, mesh, brep or product files, OBJ/STL
 * polygon output, or a job queued in the shared export tracker window for external CAD formats.
 * The CanExecute handlers enable the commands only when an open context has visible or selected
 * geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.ObjectLevel;
using System.IO;
using Teltazo.SolidsSharp.Polygon;
using Microsoft.Win32.SafeHandles;
using System.Text;
using Teltazo.SolidsSharp.Mesh;
using System.Linq;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;

using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia;


namespace Teltazo.AvaloniaUI
{
	public partial class UISubdApplicationCommands
	{
		/// <summary>
		/// Returns null when the dialog is answered with anything but true; otherwise returns
		/// whatever ExportToFile returns for the chosen name.
		/// </summary>
		private static String OnExportBoth(object sender, ExecutedRoutedEventArgs e, bool selectedOnly)
		{
			String file_name = "";
			var dlg = new SaveFileDialog();
			bool? resault = false;
			try
			{
				dlg.AddExtension = true;
				dlg.ValidateNames = true;
				dlg.OverwritePrompt = true;
				dlg.DefaultExt = "*.stl";
				// Each entry is a description and its pattern separated by a bar. ExportToFile
				// later chooses its branch from the extension of the returned name, not from the
				// filter index.
				dlg.Filter = "Stereolighography |*.stl; " +
					"|Wavefront Obj |*.obj; " +
						"|glTF Binary |*.glb; " +
						"|glTF JSON Package |*.gltf; " +
						"|OpenUSD Scene|*.usd" +
						"|OpenUSD Text|*.usda" +
						"|OpenUSD Binary|*.usdc" +
						"|OpenUSD Package|*.usdz" +
						"|IW Poly File Binary |*.IwPoly; " +
						"|IW Mesh File Binary |*.IwMesh; " +
						
						"|IW Brep File |*.IwBrepASCII; " +
						"|IW Product File |*.IwProdASCII; " +
						"|Step |*.STEP";
				resault = dlg.ShowDialog(null);



				if (resault == true)
					file_name = dlg.FileName;
				else
					return null;
			}
			catch (Exception ) {}

			// Reached only after an exception in the try, because a non-true answer already
			// returned null there. In that case the default cursor is restored and the empty
			// file_name is returned instead of null.
			if (resault != true)
			{
				GlobalCore.UICallback.SetDefaultCursor();
				return file_name;
			}
			return ExportToFile(file_name, selectedOnly);
		}

		/// <summary>
		/// Exports the visible geometry, or only the selected geometry when selectedOnly is set, to
		/// file_name in the format its extension names: the Export commands' work once their save
		/// dialog is answered. Returns the file name, or null when a warning is cancelled or an
		/// export error is reported.
		/// </summary>
		internal static String ExportToFile(String file_name, bool selectedOnly)
		{
			Window mainWindow = GlobalCore.UICallback.GetMainWindow() as Window;
			{
				 // With selectedOnly false this is the list exported. With it true, the same array
				 // is emptied with ReSet and refilled from the selection, keeping only non-null
				 // visible objects. For example, two selected objects of which one is hidden give
				 // a one-object export, even if ten objects are visible.
				 IwTArray<AbsGeometricObject> visableGeom = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
				if (selectedOnly)
				{
					IwTArray<AbsGeometricObject> selectedObj = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
					visableGeom.ReSet();
					foreach (AbsGeometricObject obj in selectedObj)
					{
						if (obj != null && obj.IsNodeVisible)
							visableGeom.Add(obj);
					}
				}

				// The busy cursor is reset by the finally blocks of the USD and glTF branches and
				// by the call at the end of the method.
				GlobalCore.UICallback.SetBusyCursor();

				Global.RepaintAllViews();

				
				// OpenUSD is tested first. A cancelled progress run ends in
				// OperationCanceledException and returns null with no message. Any other exception
				// is shown to the user and also returns null.
				if (OpenUsdSceneFile.IsSupported(file_name))
				{
					try
					{
						ExportOpenUsdWithProgress(file_name, visableGeom);
						return file_name;
					}
					catch (OperationCanceledException)
					{
						return null;
					}
					catch (Exception error)
					{
						GlobalCore.UICallback.DisplayError("Unable to export OpenUSD: " + error.Message);
						return null;
					}
					finally
					{
						GlobalCore.UICallback.SetDefaultCursor();
					}
				}
				else if (file_name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) || file_name.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						// A .glb name selects the binary container, and any other name reaching
						// this line ends in .gltf and gets the package format. These extension
						// tests ignore case.
						GltfExportFormat format = file_name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) ? GltfExportFormat.BinaryGlb : GltfExportFormat.PortableGltfPackage;
						GlbExporter.ExportGeometry(file_name, visableGeom, format, GltfMaterialCompatibility.Standard);
						return file_name;
					}
					catch (Exception error)
					{
						GlobalCore.UICallback.DisplayError("Unable to export glTF: " + error.Message);
						return null;
					}
					finally
					{
						GlobalCore.UICallback.SetDefaultCursor();
					}
				}
				else if (file_name.Contains(".IwPoly"))
				{
					IwTArray<IwTArray<IwMaterialDefinition>> mats = new IwTArray<IwTArray<IwMaterialDefinition>>();
					IwTArray<object> objects = new IwTArray<object>();
					IwTArray<IwBrepGraphicsCacheContainer> containers = new IwTArray<IwBrepGraphicsCacheContainer>();
					IwTArray<string> names = new IwTArray<string>();
					IwTArray<IwAxis2Placement> placements = new IwTArray<IwAxis2Placement>();
					IwTArray<IwVector3d> scales = new IwTArray<IwVector3d>();

					// Only the first visible SubD, found directly or through a reference, is
					// written, and the method then returns. If there is none, nothing is written,
					// the user is told so and the file name is still returned.
					foreach (AbsGeometricObject obj in visableGeom)
					{
						if (obj != null && obj.IsNodeVisible)
						{
							IwTArray<IwMaterialInstance> children = obj.MaterialInstances?.GetChildren<IwMaterialInstance>();
							VPGAReferenceObject refObj = obj as VPGAReferenceObject;
							VPGASubDObject subd = obj as VPGASubDObject;
							if (refObj != null)
								subd = refObj.ObjectBeingReferenced as VPGASubDObject;

							if (subd != null)
							{
								subd.SubDExec.ControlMesh.WriteToFile(file_name, IwFileType.BinaryFileType, true, 50);
								return file_name;
							}
						}
					}
					GlobalCore.UICallback.DisplayError("No SubD/Polygonal Objects Found");
				}
				else if (file_name.Contains(".IwMesh"))
				{
					IwTArray<IwTArray<IwMaterialDefinition>> mats = new IwTArray<IwTArray<IwMaterialDefinition>>();
					IwTArray<object> objects = new IwTArray<object>();
					IwTArray<IwBrepGraphicsCacheContainer> containers = new IwTArray<IwBrepGraphicsCacheContainer>();
					IwTArray<string> names = new IwTArray<string>();
					IwTArray<IwAxis2Placement> placements = new IwTArray<IwAxis2Placement>();
					IwTArray<IwVector3d> scales = new IwTArray<IwVector3d>();

					// Only the first visible mesh, found directly or through a reference, is
					// written. If there is none, the user is told so and the file name is still
					// returned with no file written.
					foreach (AbsGeometricObject obj in visableGeom)
					{
						if (obj != null && obj.IsNodeVisible)
						{
							IwTArray<IwMaterialInstance> children = obj.MaterialInstances?.GetChildren<IwMaterialInstance>();
							VPGAReferenceObject refObj = obj as VPGAReferenceObject;
							VPGAMeshObject mesh = obj as VPGAMeshObject;
							if (refObj != null)
								mesh = refObj.ObjectBeingReferenced as VPGAMeshObject;

							if (mesh != null)
							{
								mesh.Mesh.WriteToFile(file_name, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
								return file_name;
							}
						}
					}
					GlobalCore.UICallback.DisplayError("No SubD/Polygonal Objects Found");
				}
				else if (file_name.Contains(".obj") || file_name.Contains(".stl"))
				{
					// These arrays are parallel. Each object accepted below adds exactly one entry
					// to objects, containers, names, placements, scales and mats, so index i in
					// every array describes the same object.
					IwTArray<IwTArray<IwMaterialDefinition>> mats = new IwTArray<IwTArray<IwMaterialDefinition>>();
					IwTArray<object> objects = new IwTArray<object>();
					IwTArray<IwBrepGraphicsCacheContainer> containers = new IwTArray<IwBrepGraphicsCacheContainer>();
					IwTArray<string> names = new IwTArray<string>();
					IwTArray<IwAxis2Placement> placements = new IwTArray<IwAxis2Placement>();
					IwTArray<IwVector3d> scales = new IwTArray<IwVector3d>();
					// Set once the user agrees to continue. A scene with several open breps
					// therefore asks only about the first, and answering No aborts the whole
					// export with null.
					bool warnAboutOpen = false;

					foreach (AbsGeometricObject obj in visableGeom)
					{
						if (obj != null && obj.IsNodeVisible)
						{

							IwTArray<IwMaterialInstance> children = null;
							if (obj.MaterialInstances != null)
								children = obj.MaterialInstances.GetChildren<IwMaterialInstance>();

							bool found = false;
							VPGABrepObject brepObj = obj as VPGABrepObject;
							VPGAReferenceObject refObj = obj as VPGAReferenceObject;
							VPGASubDObject subd = obj as VPGASubDObject;
							VPGAMeshObject mesh = obj as VPGAMeshObject;

							if (refObj != null)
							{
								brepObj = refObj.ObjectBeingReferenced as VPGABrepObject;
								subd = refObj.ObjectBeingReferenced as VPGASubDObject;
								mesh = refObj.ObjectBeingReferenced as VPGAMeshObject;

								// A reference exports the referenced object's geometry. It keeps
								// its own materials unless it has none, in which case the
								// referenced object's materials are used.
								if (children == null || children.Size == 0)
									children = refObj.ObjectBeingReferenced.MaterialInstances.GetChildren<IwMaterialInstance>();
							}
							// The type tests are tried in the order brep, mesh, SubD, and only the
							// first match is taken. Only a brep supplies its graphics cache
							// container; meshes and SubDs add null so the parallel arrays stay
							// aligned.
							if (brepObj != null)
							{
								// An open brep only triggers the warning for STL; OBJ export
								// continues with no question.
								if (!brepObj.Brep.IsManifoldSolid())
								{
									if (file_name.Contains(".stl") && !warnAboutOpen)
									{
										if (MessageBox.Show(mainWindow, "BrepObject " + brepObj.Name + " is not a closed solid. Are you sure you wish to continue stl export?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
											return null;
										warnAboutOpen = true;
									}
								}

								containers.Add(brepObj.BrepGraphicsCacheContainer);
								objects.Add(brepObj.Brep);
								found = true;
							}
							else
								if (mesh != null)
							{
								containers.Add(null);
								objects.Add(mesh.Mesh);
								found = true;
							}
							else
								if (subd != null)
							{
								containers.Add(null);
								objects.Add(subd.SubDExec.ControlMesh);
								found = true;
								// When the export list holds exactly one object and it is a SubD,
								// its control mesh is written directly. This skips the shared
								// polygon writers and the OBJ options dialog, and the method
								// returns at once.
								if (visableGeom.Size == 1)
								{
									IwPolyBrep cm = subd.SubDExec.ControlMesh;
									IwTArray<IwPolyEdge> edges = cm.GetPolyEdges();
									Dictionary<IwPolyEdge, double> lE_Weight = new Dictionary<IwPolyEdge, double>();
									Dictionary<IwPolyVertex, double> lV_Weight = new Dictionary<IwPolyVertex, double>();

									double weight = 0.0;
									// For a pair of radial edges only the first one met is
									// recorded. With edges A and B radial to each other, A is
									// added because B is not yet a key; B is then skipped because
									// A is. An edge whose Radial is null is always added.
									foreach (IwPolyEdge edge in edges)
										if (edge.IsSubDCrease(out weight))
											if (edge.Radial == null || !lE_Weight.ContainsKey(edge.Radial))
												lE_Weight.Add(edge, weight);

									double weightV = 0.0;
									IwTArray<IwPolyVertex> vertices = cm.GetPolyVertices();
									foreach (IwPolyVertex vert in vertices)
										if (vert.IsSubDCrease(out weightV))
											lV_Weight.Add(vert, weightV);

									// STL gets the control mesh alone. The collected edge and
									// vertex weights are used only by the OBJ write below.
									if(file_name.Contains(".stl"))
									{
										subd.SubDExec.ControlMesh.WriteToSTLFile(file_name, IwFileType.ASCIIFileType);
										return file_name;
									}
									bool ok = false;
									subd.SubDExec.ControlMesh.WriteToOBJFile(file_name, IwFileType.ASCIIFileType, true, ref ok, null, null, lE_Weight, lV_Weight);
									return file_name;
								}
							}

							if (found)
							{
								// The node's scale is set to unit on the placement and stored
								// separately in scales, so the writers receive
								// position/orientation and scale as two arrays.
								names.Add(obj.ToString());
								IwAxis2Placement nodePlacement = obj.NodePlacement;
								nodePlacement.Scale = new IwVector3d(1.0, 1.0, 1.0);
								placements.Add(nodePlacement);
								scales.Add(obj.NodeScale);
								IwTArray<IwMaterialDefinition> newMats = new IwTArray<IwMaterialDefinition>();
								if (children != null)
								{
									foreach (IwMaterialInstance inst in children)
									{
										// Instances without a base material are skipped, so an
										// object's material list can be shorter than its instance
										// list, or empty.
										IwMaterial baseMat = inst.BaseMaterial;
										if (baseMat == null)
											continue;
										newMats.Add(baseMat.MaterialDef);
									}
								}
								mats.Add(newMats);
							}
						}
					}

					if (objects.Size > 0)
					{
						if (file_name.Contains(".obj"))
						{
							// The options dialog is modal. Cancel aborts with null before any OBJ
							// file is created, and SewFaceGroups becomes the merge flag passed to
							// WriteObjects.
							WpfExportObjWindow exportDialog = new WpfExportObjWindow();
							exportDialog.ShowDialog();
							if (exportDialog.Cancel == true)
								return null;
							bool mergeFeatures = exportDialog.SewFaceGroups;

							bool completed = false;
							IwWavefrontOBJOutput objOut = new IwWavefrontOBJOutput(file_name, IwFileType.ASCIIFileType, true, out completed);

							// The material library sits next to the OBJ with a .mtl extension, and
							// the OBJ refers to it by bare name only. For example, models/part.obj
							// gives models/part.mtl, referenced as part.mtl.
							String nameMLT = file_name.Replace(".obj", ".mtl");

							String nameNoDir = Path.GetFileName(nameMLT);

							// The mtllib reference is added before objects are written, since OBJ
							// readers expect it ahead of the material names that use it.
							// CompletedPolygonOutput is the last call on the writer.
							objOut.AddMltLib(nameNoDir);

							

							objOut.WriteMaterialLib(nameMLT, mats);
							objOut.WriteObjects(objects, mats, containers, names, placements, scales, mergeFeatures);

							objOut.CompletedPolygonOutput();
						}
						else if (file_name.Contains(".stl"))
						{
							bool printProgress = false;
							IwPolygonSLAOutput objOut = new IwPolygonSLAOutput(file_name, IwFileType.ASCIIFileType, 0, out printProgress);
							// The chosen file name is passed to WriteStartOfSolid before the
							// objects are written, and CompletedPolygonOutput ends the output.
							objOut.WriteStartOfSolid(file_name);
							objOut.WriteObjects(objects, mats, containers, names, placements, scales);
							objOut.CompletedPolygonOutput();
						}
					}
					else
					{
						GlobalCore.UICallback.DisplayError("No SubD/Polygonal Objects Found");
					}
				}
				else if (file_name.Contains(".IwBrepASCII"))
				{
					// Only objects that are themselves breps are collected; references and other
					// types are ignored.
					IwTArray<IwBrep> brepCollection = new IwTArray<IwBrep>();

					foreach (AbsGeometricObject obj in visableGeom)
					{
						VPGABrepObject brepObj = obj as VPGABrepObject;
						if (brepObj != null)
						{
							IwBrep brep = brepObj.Brep;
							if (brep != null)
							{
								brepCollection.Add(brep);
							}
						}
					}

					

					// A single brep keeps the chosen name. With two or more, each gets an index
					// prefix in the same directory, for example 0_part.IwBrepASCII and
					// 1_part.IwBrepASCII, and the chosen name itself is not written. With none, no
					// file is written.
					if (brepCollection.Size == 1)
					{
						brepCollection[0].WriteToFile(file_name, IwFileType.ASCIIFileType, true);
					}
					else
					{
						for (int i = 0; i < brepCollection.Size; ++i)
						{
							string numberedName = Path.Combine(Path.GetDirectoryName(file_name) ?? "", i.ToString() + "_" + Path.GetFileName(file_name));
							brepCollection[i].WriteToFile(numberedName, IwFileType.ASCIIFileType, true);
						}
					}
				}
				else if (file_name.Contains(".IwProdASCII"))
				{
					IwTArray<IwBrep> brepCollection = new IwTArray<IwBrep>();

					foreach (AbsGeometricObject obj in visableGeom)
					{
						VPGABrepObject brepObj = obj as VPGABrepObject;
						if (brepObj != null)
						{
							IwBrep brep = brepObj.Brep;
							if (brep != null)
							{
								brepCollection.Add(brep);
							}
						}
					}

					// All collected breps go into one part file in millimetres. The curve,
					// surface, brep-index and instance arrays are passed empty.
					IwTArray<IwAssemblyInstance> instance = new IwTArray<IwAssemblyInstance>();
					IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
					IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
					IwTArray<int> breps = new IwTArray<int>();
					IwBrepData.WritePartToFile(file_name, curves, surfaces, breps, instance, brepCollection, IwUnits.Millimeters,IwFileType.ASCIIFileType, 0, IwBrepData.CurrentVersion);
				}
				else if (file_name.Contains(".pbp"))
				{
					// Writes the control mesh of the first SubD found, in ASCII. References are
					// not followed here, unlike the IwPoly branch.
					foreach (AbsGeometricObject obj in visableGeom)
					{
						VPGASubDObject subdObj = obj as VPGASubDObject;
						if (subdObj != null)
						{
							IwPolyBrep controlMesh = subdObj.SubDExec.ControlMesh;
							if (controlMesh != null)
							{
								controlMesh.WriteToFile(file_name, IwFileType.ASCIIFileType, true, 44);
								return file_name;
							}
						}
					}
					GlobalCore.UICallback.DisplayError("No SubD/Polygonal Objects Found");
					 
				}
				else if (file_name.ToLower().EndsWith(".sat") ||
					file_name.ToLower().EndsWith(".stp") || file_name.ToLower().EndsWith(".step") ||
					file_name.ToLower().EndsWith(".igs") || file_name.ToLower().EndsWith(".iges") ||
					file_name.ToLower().EndsWith("3dm") )
				{
					// These formats are handed to a translator executable that must sit in the
					// application directory. Without it, the export stops with null.
					if (!File.Exists(Path.Combine(GlobalCore.UICallback.GetApplicationDirectory(), "quadaTroTranslator.exe")))
					{
						MessageBox.Show(mainWindow, "Please move the necessary files from the CADTranslator directory into your working executable directory.", "Error: Translator Not Found", MessageBoxButton.OK);
						return null;
					}

					string expandedFileName = file_name;
					// Keeps the text after the last separator, so a name ending in
					// parts\bracket.step gives bracket.step.
					string lastDirectory = file_name.Split(new string[] { "\\", "//", "\\\\", "////" }, StringSplitOptions.None).Last();
				
					var convert = new FileTransInfo(expandedFileName, lastDirectory, true);
					convert.units = (int)IwUnits.Millimeters;

					if (file_name.ToLower().EndsWith(".sat"))
						convert.OutputType = ExportType.SAT;
					else if (file_name.ToLower().EndsWith(".stp") || file_name.ToLower().EndsWith(".step"))
						convert.OutputType = ExportType.STEP;
					else if (file_name.ToLower().EndsWith(".igs") || file_name.ToLower().EndsWith(".iges"))
						convert.OutputType = ExportType.IGES;
					else if (file_name.ToLower().EndsWith("3dm"))
						convert.OutputType = ExportType.RHINO;
					else
					{
						MessageBox.Show(mainWindow, "Unknown Export type, Please try again.", "Error", MessageBoxButton.OK);
						return null;
					}

					// For a full export every visible object is added to the current selection
					// before the job is queued. With selectedOnly, the existing selection is left
					// as it is.
					if (!selectedOnly)
					{
						foreach (AbsGeometricObject obj in visableGeom)
						{
							if (obj != null && obj.IsNodeVisible)
								Global.OpenContext.ObjectExec.Select(obj, SelectAction.AddToSelectionList);
						}
					}
					// One tracker window is shared through UICallback. A new one is created when
					// none exists or the previous one is no longer loaded, so the job is always
					// added to a loaded window that is then shown.
					if(GlobalCore.UICallback.ExportTrackerWindow == null)
					{
						GlobalCore.UICallback.ExportTrackerWindow = new ExportTracker();
					}
					else if(!(GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).IsLoaded)
					{
						ExportTracker newExport = new ExportTracker();
						GlobalCore.UICallback.ExportTrackerWindow = newExport;
					}

					(GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).AddJob(convert);

					(GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).Show();

				}
				else
				{
					// After this message, control falls through to reset the cursor and return the
					// name.
					MessageBox.Show(mainWindow, "Unknown Export ConstraintType", "Error", MessageBoxButton.OK);
				}
			}

			// Reached by every branch that does not return earlier, including the ones that only
			// report that nothing was found. The caller therefore gets the name back even when no
			// file was written.
			GlobalCore.UICallback.SetDefaultCursor();
			return file_name;
		}


		/// <summary>
		/// Off Windows it only shows a message. Otherwise it passes the visible commands, not
		/// geometry objects, to OpenAndSendToSW while the busy cursor is shown. The selectedOnly
		/// flag and mainWindow are not used by the steps shown.
		/// </summary>
		private static void OnSendToSW(object sender, ExecutedRoutedEventArgs e, bool selectedOnly)
		{
			if (!OperatingSystem.IsWindows())
			{
				MessageBox.Show("Sending geometry to SOLIDWORKS is supported only on Windows.", "Power Surfacing", MessageBoxButton.OK);
				return;
			}

			Window mainWindow = GlobalCore.UICallback.GetMainWindow() as Window;
			IwTArray<AbstractTopLevelCommand> visableCmds = Global.OpenContext.GraphicObjContainer.GetVisibleCommandsInTree(false);
			GlobalCore.UICallback.SetBusyCursor();
			Global.RepaintAllViews();

			SolidworksExporter.OpenAndSendToSW(visableCmds);

			GlobalCore.UICallback.SetDefaultCursor();
		}


		/// <summary>
		/// Demo builds stop here with a message. Otherwise the dialog-driven export runs on the
		/// visible selected objects only.
		/// </summary>
		private static void OnExportSelected_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if(Global.IsDemoVersion)
			{
				GlobalCore.UICallback.DisplayMessage("Unable to Export", "Cyborg3D Demo software has Export functionality disabled.  Please contact TeltaZo to purchase this software.");
				return;
			}
			OnExportBoth(sender, e, true);
		}

		/// <summary>
		/// Disables the command when no context is open or the context has no visible geometry.
		/// Handled is set to true only when the command is enabled.
		/// </summary>
		private static void OnExport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{

			if (Global.OpenContext == null)
			{
				e.Handled = false;
				e.CanExecute = false;
				return;
			}

			e.Handled = false;
			e.CanExecute = false;
			if (Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false).Size > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
				return;
			}

			return;
		}
		/// <summary>
		/// Same rule as OnExport_CanExecute, but enabled by a non-empty selection instead of
		/// visible geometry.
		/// </summary>
		private static void OnExportSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{

			if (Global.OpenContext == null)
			{
				e.Handled = false;
				e.CanExecute = false;
				return;
			}

			e.Handled = false;
			e.CanExecute = false;
			if (Global.OpenContext.ObjectExec.GetSelectedGeometryObjects().Size > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
				return;
			}

			return;
		}
		/// <summary>
		/// Demo builds stop here with a message. Otherwise the export covers all visible geometry.
		/// </summary>
		private static void OnExportExecute(object sender, ExecutedRoutedEventArgs e)
		{
			if (Global.IsDemoVersion)
			{
				GlobalCore.UICallback.DisplayMessage("Unable to Export", "Cyborg3D Demo software has Export functionality disabled.  Please contact TeltaZo to purchase this software.");
				return;
			}
			OnExportBoth(sender, e, false);
		}

		/// <summary>
		/// Adapts an event-handler signature to the import worker. The sender should be the
		/// FileTransInfo job; any other sender reaches the worker as null because of the as cast.
		/// </summary>
		public static void OpenWrapper(object sender, EventArgs e)
		{
			OnImportExecuteDoWork(sender as FileTransInfo);
		}

	}
}
