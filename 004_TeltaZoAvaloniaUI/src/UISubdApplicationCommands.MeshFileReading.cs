/*
 * Background-worker handlers that import STL, PLY and DWG/DXF/SVG drawing files into the open
 * document, plus helpers that reorient imported geometry and set it on the floor. The STL, PLY and
 * drawing handlers take the file path and the ImportObjectsCmd from the FileTransInfo argument,
 * read only the first input file, and apply a FlipAndFloor helper using the command's Y-up, floor
 * and up-direction options. They then build scene objects and report progress through the worker.
 * The geometry helpers share one pattern: an optional 90-degree rotation about world X, then a
 * translation computed from the bounding box of the whole batch. When McpImportService.IsAutomated
 * is set, errors propagate as exceptions; otherwise they end in a message box.
 */
using System;
using System.IO;
using System.ComponentModel;

// SolidsSharp
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.BrepOperations;

using Teltazo.VPGATopLevelObjects;
using Teltazo.AvaloniaUI;

namespace Teltazo.AvaloniaUI {
    public partial class UISubdApplicationCommands {

        // static methods which are called by file readers in background threads
        private static void bw_DoReadSTL(object sender, DoWorkEventArgs e) {

            FileTransInfo transInfo = (e.Argument as FileTransInfo);
            BackgroundWorker worker = sender as BackgroundWorker;
            // The progress printer wraps the worker so the STL reader can report its own progress:
            // the outer task spans 0–100 and the reading task is mapped into the 2–85 band.
            IwProgressPrinter pprinter = new IwProgressPrinter(worker);

            pprinter.SetCurrentOuterTask("Reading STL File", 0, 100);
            pprinter.SetCurrentTask("Reading STL File", 2, 85);

            string fullFilePath = transInfo.inputFiles[0];
            IwPolyBrep resultBrep;

            ImportObjectsCmd iOCmd = transInfo.m_importCmd as ImportObjectsCmd;

            try {
                // There are two outcomes: a reference mesh held in a MeshContainerCmd, or a
                // subdivision object built from the poly-brep and registered as a command output.
                if (iOCmd.ImportAsRefMesh) {
                    worker.ReportProgress(2, "Reading STL File");
                    System.Threading.Thread.Sleep(10);

                    // A null resultBrep after this call is treated as a read failure by the branch
                    // below.
                    IwPolyBrep.ReadFromSTLFile(fullFilePath, out resultBrep, false, 1, pprinter);

                    if (resultBrep != null) {

                        // FlipAndFloorPolyBreps works on a batch, so the single brep is wrapped in
                        // a one-element array.
                        IwTArray<IwPolyBrep> breps = new IwTArray<IwPolyBrep>();
                        breps.Add(resultBrep);
                        FlipAndFloorPolyBreps(iOCmd.MakeYAxisUp, iOCmd.MoveToFloor, iOCmd.IgnoreTexturesAndNormals,
                                            iOCmd.EffectiveImportUpDirection,
                                            breps);

                        worker.ReportProgress(35, "Creating Mesh");
                        System.Threading.Thread.Sleep(10);
                        // The mesh is built from the already transformed brep, so rotation and
                        // floor offset carry over; the brep is disposed immediately after and must
                        // not be used again.
                        IwMesh mesh = resultBrep.CreateMeshStructureFromPolyBrep(false, false);
                        resultBrep.Dispose();
                        mesh.CreateOneToOneNormalPointMapping();

                        // The container is created under the active part, and the initializer puts
                        // the mesh into its existing MeshObject; curvatures are computed before
                        // the graphic cache is built.
                        MeshContainerCmd meshContainerCmd = new MeshContainerCmd(Global.OpenContext.ActivePart, null) { MeshObject = { Mesh = mesh } };
                        worker.ReportProgress(65, "Computing Mesh Curvature Values");
                        meshContainerCmd.MeshObject.Mesh.CalculateCurvaturesForMeshVertices();

                        // The printer switches to the 85–100 band for graphics creation.
                        pprinter.SetCurrentTask("Creating Graphics", 85, 100);
                        pprinter.UpdateCurrentTaskPercentage(10);
                        System.Threading.Thread.Sleep(10);
                        meshContainerCmd.MeshObject.UpdateGraphicCache();

                        worker.ReportProgress(100, "Graphics Created");
                        System.Threading.Thread.Sleep(10);

                    } else if (McpImportService.IsAutomated) {
                        throw new InvalidDataException(
                            $"Error opening or reading STL file: {fullFilePath}");
                    } else
                        MessageBox.Show("Error opening or reading STL file: " + fullFilePath, "Power Surfacing");
                } else {
                    worker.ReportProgress(2, "Reading STL File");

                    IwPolyBrep.ReadFromSTLFile(fullFilePath, out resultBrep, false, 1, pprinter);
                    if (resultBrep != null) {

                        IwTArray<IwPolyBrep> breps = new IwTArray<IwPolyBrep>();
                        breps.Add(resultBrep);
                        FlipAndFloorPolyBreps(iOCmd.MakeYAxisUp, iOCmd.MoveToFloor, iOCmd.IgnoreTexturesAndNormals,
                                            iOCmd.EffectiveImportUpDirection,
                                            breps);

                        // The transformed brep becomes a subdivision object in the open context;
                        // unlike the reference-mesh path, it is added as an output of the import
                        // command.
                        VPGASubDObject sdObj = Global.OpenContext.AddSubDObjectFromPolyBrep(resultBrep, null, false, false, null);
                        iOCmd.AddOutput(sdObj);
                        worker.ReportProgress(85, "Creating Graphics");
                        System.Threading.Thread.Sleep(10);
                        sdObj.UpdateGraphicCache();

                        worker.ReportProgress(100, "Graphics Created");
                        System.Threading.Thread.Sleep(10);

                    } else if (McpImportService.IsAutomated) {
                        throw new InvalidDataException(
                            $"Error opening or reading STL file: {fullFilePath}");
                    } else
                        MessageBox.Show("Error opening or reading STL file: " + fullFilePath, "Power Surfacing");
                }
            } catch (Exception) {
                // Any exception, including the InvalidDataException thrown above, is rethrown only
                // in automated mode; interactively, a generic message replaces it.
                if (McpImportService.IsAutomated) throw;
                MessageBox.Show("Error opening file.", "Power Surfacing");
            }



        }

        /// <summary>
        /// Steps run in a fixed order: rotate every brep 90 degrees about world X through the
        /// origin, then move the batch as one unit, then optionally strip auxiliary edge data. The
        /// scale stays (1,1,1) throughout.
        /// </summary>
        public static void FlipAndFloorPolyBreps(bool makeYUp, bool moveToFloor, bool ignoreTexturesAndNormals, WorldUpAxis upDirection, IwTArray<IwPolyBrep> polyBreps) {
            IwVector3d scale = new IwVector3d(1.0, 1.0, 1.0);
            if (makeYUp) {
                IwAxis2Placement placement = new IwAxis2Placement(false);
                placement.RotateAboutAxisAtPointDegrees(90.0, IwVector3d.Zero, IwVector3d.UnitX);
                foreach (IwPolyBrep polyBrep in polyBreps)
                    polyBrep.Transform(placement, scale);
            }
            if (moveToFloor) {
                // Init starts the extent empty so that the union covers exactly the breps in the
                // batch; one shared box keeps the breps' relative positions unchanged.
                IwExtent3d batchBbox = new IwExtent3d();
                batchBbox.Init();
                foreach (IwPolyBrep polyBrep in polyBreps) {
                    IwExtent3d polyBrepBbox = new IwExtent3d();
                    polyBrep.CalculateBoundingBox(ref polyBrepBbox);
                    batchBbox.Union(polyBrepBbox, ref batchBbox);
                }
                // The box is taken after any rotation, so the floor offset matches the final
                // orientation. Negating the bottom centre computed for upDirection moves that
                // point to the origin.
                IwVector3d translate = -WorldUpAxisUtility.GetBottomCenter(batchBbox, upDirection);
                IwAxis2Placement place = new IwAxis2Placement(false);
                // Canonical X and Y axes with this origin make the placement a pure translation.
                place.SetCanonical(translate, IwVector3d.UnitX, IwVector3d.UnitY);
                foreach (IwPolyBrep polyBrep in polyBreps)
                    polyBrep.Transform(place, scale);
            }
            if (ignoreTexturesAndNormals) {
                foreach (IwPolyBrep polyBrep in polyBreps) {
                    foreach (IwPolyEdge edge in polyBrep.GetPolyEdges()) {
                        // Only edges that carry auxiliary data are cleared.
                        if (edge.AuxillaryEdgeData != null)
                            edge.SetAuxData(null);
                    }
                }
            }
        }

        /// <summary>
        /// Same rotate-then-floor sequence as FlipAndFloorPolyBreps, for a single mesh and without
        /// the texture/normal option; the box comes from GetOrCalculateBoundingBox after any
        /// rotation.
        /// </summary>
        public static void FlipAndFloorMesh(bool makeYUp, bool moveToFloor, WorldUpAxis upDirection, IwMesh mesh) {
            IwVector3d scale = new IwVector3d(1.0, 1.0, 1.0);
            if (makeYUp) {
                IwAxis2Placement placement = new IwAxis2Placement(false);
                placement.RotateAboutAxisAtPointDegrees(90.0, IwVector3d.Zero, IwVector3d.UnitX);
                mesh.Transform(placement, scale);
            }
            if (moveToFloor) {
                IwExtent3d polyBrepBbox = mesh.GetOrCalculateBoundingBox(false, false);
                IwVector3d translate = -WorldUpAxisUtility.GetBottomCenter(polyBrepBbox, upDirection);
                IwAxis2Placement place = new IwAxis2Placement(false);
                place.SetCanonical(translate, IwVector3d.UnitX, IwVector3d.UnitY);
                mesh.Transform(place, scale);
            }
        }




        private static void bw_DoReadFBX(object sender, DoWorkEventArgs e) {
        }

        private static void bw_DoReadCadDrawing(object sender, DoWorkEventArgs e) {
            FileTransInfo transInfo = e.Argument as FileTransInfo;
            BackgroundWorker worker = sender as BackgroundWorker;
            string fullFilePath = transInfo.inputFiles[0];
            ImportObjectsCmd importCommand = transInfo.m_importCmd as ImportObjectsCmd;

            try {
                worker.ReportProgress(2, "Reading DWG/DXF/SVG drawing");
                // The result holds one sketch per layer, an optional meters-per-drawing-unit
                // value, and counts and type names of unsupported entities.
                CadDrawingImportResult importResult = CadDrawingImporter.Read(fullFilePath);

                // With no layers nothing is created; the log says "unsupported" only when entities
                // were skipped, otherwise "no visible", and the handler returns with progress at
                // 100.
                if (importResult.Layers.Count == 0) {
                    string message = importResult.UnsupportedEntityCount > 0
                        ? "No supported model-space geometry was found in the drawing."
                        : "No visible model-space geometry was found in the drawing.";
                    transInfo.TransLog.Add(message);
                    worker.ReportProgress(100, message);
                    return;
                }

                IwTArray<IwSketch> sketches = new IwTArray<IwSketch>();
                foreach (CadDrawingLayerGeometry layer in importResult.Layers)
                    sketches.Add(layer.Sketch);

                // The unit scale is the ratio of meters per unit. For example, 0.001 meters per
                // drawing unit in a 1.0 meter model unit gives unitScale 0.001. Non-finite or
                // non-positive ratios, and ratios within 1e-12 of 1, leave the geometry unscaled
                // and unlogged.
                if (importResult.MetersPerDrawingUnit is double metersPerDrawingUnit) {
                    double metersPerModelUnit = IwMath.LengthInMeters(Global.OpenContext.ModelUnits);
                    double unitScale = metersPerDrawingUnit / metersPerModelUnit;
                    if (double.IsFinite(unitScale) && unitScale > 0 && Math.Abs(unitScale - 1.0) > 1e-12) {
                        // An identity placement with a uniform scale vector scales the sketches
                        // about the origin.
                        IwVector3d scaleVector = new IwVector3d(unitScale, unitScale, unitScale);
                        IwAxis2Placement scalingPlacement = new IwAxis2Placement(false);
                        foreach (IwSketch sketch in sketches)
                            TransformSketchGeometry(sketch, scalingPlacement, scaleVector);

                        transInfo.TransLog.Add(
                            $"Converted {importResult.SourceUnitName} drawing units " +
                            $"to {Global.OpenContext.ModelUnits}.");
                    }
                }

                // Unit conversion happens first, so the rotation and floor offset apply in model
                // units.
                FlipAndFloorSketches(
                    importCommand.MakeYAxisUp,
                    importCommand.MoveToFloor,
                    importCommand.EffectiveImportUpDirection,
                    sketches);

                PartHistoryContainer activePart = Global.OpenContext.ActivePart;
                // A child construction plane named "Top XY Plane" is required; its absence throws
                // into the catch below.
                VPGAConstructionPlane topXYPlane = FindTopXYConstructionPlane(activePart);
                if (topXYPlane == null)
                    throw new InvalidOperationException("The active part does not contain its Top XY Plane.");

                IwAxis2Placement sketchPlacement = topXYPlane.NodePlacement;
                // Geometry is mapped through the inverse of the plane placement, and that
                // placement becomes the sketch plane, so each sketch is expressed relative to the
                // Top XY plane.
                IwAxis2Placement worldToPartPlacement = sketchPlacement.Invert();
                IwVector3d noScale = new IwVector3d(1.0, 1.0, 1.0);
                foreach (IwSketch sketch in sketches) {
                    TransformSketchGeometry(sketch, worldToPartPlacement, noScale);
                    sketch.SketchPlane = sketchPlacement;
                }

                worker.ReportProgress(75, "Creating drawing sketches");

                string baseName = Path.GetFileNameWithoutExtension(fullFilePath);
                // The layer suffix is dropped only for a single layer named "0" (any case).
                // Importing plan.dxf with only layer "0" gives "plan"; layers "0" and "Walls" give
                // "plan - 0" and "plan - Walls". Layers[0] is safe here because the empty case
                // returned earlier.
                bool useLayerSuffix = importResult.Layers.Count > 1 ||
                                      !string.Equals(importResult.Layers[0].Name, "0",
                                                     StringComparison.OrdinalIgnoreCase);
                foreach (CadDrawingLayerGeometry layer in importResult.Layers) {
                    string sketchName = useLayerSuffix ? $"{baseName} - {layer.Name}" : baseName;
                    // The name is passed through GetUniqueName before being used for both the
                    // container and the sketch object.
                    sketchName = Global.OpenContext.GetUniqueName(sketchName);

                    SketchContainerCmd sketchContainer =
                        new SketchContainerCmd(null); // SketchContainer (node parent)
                    VPGASketchObject sketchObject = new VPGASketchObject(
                        sketchContainer, // node parent
                        layer.Sketch, // sketch object
                        topXYPlane);

                    // Add to the active part since the sketch plane is owned by this part.
                    activePart.AddChild(sketchContainer);
                    sketchContainer.Name = sketchName;
                    sketchObject.Name = sketchName;
                    // Faces are hidden and edges and vertices are shown, so the drawing appears as
                    // linework; snapping starts with no constraints.
                    sketchObject.HideFaces = true;
                    sketchObject.HideEdges = false;
                    sketchObject.HideVertices = false;
                    sketchObject.ZBufferEnabled = true;
                    sketchObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
                    importCommand.AddOutput(sketchObject);
                }

                // Skipped entities are reported only in the log, listed by type name.
                if (importResult.UnsupportedEntityCount > 0) {
                    string typeSummary = string.Join(", ", importResult.UnsupportedEntityTypes);
                    transInfo.TransLog.Add(
                        $"Skipped {importResult.UnsupportedEntityCount} unsupported " +
                        $"drawing entities ({typeSummary}).");
                }

                worker.ReportProgress(100, $"Imported {importResult.Layers.Count} drawing layer(s)");
            } catch (Exception ex) {
                // Interactively, the error is logged, progress is completed to 100 with the
                // message, and an error dialog is shown; any sketches already added stay in place.
                if (McpImportService.IsAutomated) throw;

                string message = "Error importing drawing: " + ex.Message;
                transInfo.TransLog.Add(message);
                worker.ReportProgress(100, message);
                MessageBox.Show(message, "Drawing Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only direct children of the part are searched, matched by name ignoring case, and the
        /// first match's plane object is returned. A null part or no match returns null.
        /// </summary>
        private static VPGAConstructionPlane FindTopXYConstructionPlane(PartHistoryContainer owningPart) {
            if (owningPart == null)
                return null;

            foreach (GraphNode child in owningPart.GetChildren()) {
                if (child is ConstructionPlaneContainerCmd constructionPlaneCommand &&
                    string.Equals(constructionPlaneCommand.Name, "Top XY Plane", StringComparison.OrdinalIgnoreCase))
                    return constructionPlaneCommand.ConstructionPlaneObject;
            }

            return null;
        }

        /// <summary>
        /// This mirrors FlipAndFloorPolyBreps for sketches, but routes every transform through
        /// TransformSketchGeometry so arc radii stay consistent.
        /// </summary>
        private static void FlipAndFloorSketches(bool makeYUp, bool moveToFloor, WorldUpAxis upDirection, IwTArray<IwSketch> sketches) {
            IwVector3d scale = new IwVector3d(1.0, 1.0, 1.0);
            if (makeYUp) {
                IwAxis2Placement placement = new IwAxis2Placement(false);
                placement.RotateAboutAxisAtPointDegrees(90.0, IwVector3d.Zero, IwVector3d.UnitX);
                foreach (IwSketch sketch in sketches)
                    TransformSketchGeometry(sketch, placement, scale);
            }

            // Returning before the box is built means an empty batch never produces a floor offset
            // from an initialised but empty extent.
            if (!moveToFloor || sketches.Size == 0)
                return;

            IwExtent3d batchBoundingBox = new IwExtent3d();
            batchBoundingBox.Init();
            foreach (IwSketch sketch in sketches) {
                IwExtent3d sketchBoundingBox = new IwExtent3d();
                sketch.CalculateBoundingBox(ref sketchBoundingBox);
                batchBoundingBox.Union(sketchBoundingBox, ref batchBoundingBox);
            }

            IwVector3d translate = -WorldUpAxisUtility.GetBottomCenter(batchBoundingBox, upDirection);
            IwAxis2Placement floorPlacement = new IwAxis2Placement(false);
            floorPlacement.SetCanonical(translate, IwVector3d.UnitX, IwVector3d.UnitY);
            foreach (IwSketch sketch in sketches)
                TransformSketchGeometry(sketch, floorPlacement, scale);
        }

        /// <summary>
        /// The placement and scale are applied to the sketch geometry first; scalar radii are
        /// adjusted afterwards.
        /// </summary>
        private static void TransformSketchGeometry(IwSketch sketch, IwAxis2Placement placement, IwVector3d scale) {
            sketch.Transform(placement, scale);

            // Sketch circle/arc edges store radius as a scalar, so propagate
            // any uniform scale into that scalar.
            double averageScale = (Math.Abs(scale.x) + Math.Abs(scale.y) + Math.Abs(scale.z)) / 3.0;
            // With a uniform scale (s,s,s) the average is s, so a radius of 5 under scale 0.001
            // becomes 0.005. A scale within 1e-12 of 1 leaves radii untouched; UpdateCurves runs
            // in every case.
            if (Math.Abs(averageScale - 1.0) > 1e-12) {
                foreach (IwSketchEdge edge in sketch.GetEdges()) {
                    if (edge is IwSketchCircleEdge || edge is IwSketchArcEdge)
                        edge.Radius *= averageScale;
                }
            }
            sketch.UpdateCurves();
        }

        private static void bw_DoReadPLY(object sender, DoWorkEventArgs e) {

            FileTransInfo transInfo = (e.Argument as FileTransInfo);
            BackgroundWorker worker = sender as BackgroundWorker;
            // The printer bands mirror the STL handler, with reading mapped into 2–85.
            IwProgressPrinter pprinter = new IwProgressPrinter(worker);

            pprinter.SetCurrentOuterTask("Reading PLY File", 0, 100);
            pprinter.SetCurrentTask("Reading PLY File", 2, 85);

            string fullFilePath = transInfo.inputFiles[0];
            ImportObjectsCmd importCommand = transInfo.m_importCmd as ImportObjectsCmd;

            try {
                worker.ReportProgress(2, "Reading PLY File");
                IwMesh mesh;
                IwMesh.ReadFromStanfordPLYFile(fullFilePath, 1e-9, true, out mesh);
                // The mesh is rotated and floored before normals are checked, so any generated
                // flat normals match the final orientation.
                FlipAndFloorMesh(importCommand.MakeYAxisUp, importCommand.MoveToFloor, importCommand.EffectiveImportUpDirection, mesh);

                // Flat normals are created only when the file supplied none.
                if (mesh.NormalVectors.Size == 0)
                    mesh.CreateManyToOneFlatNormals();

                MeshContainerCmd meshContainerCmd = new MeshContainerCmd(Global.OpenContext.ActivePart, null);
                meshContainerCmd.MeshObject.Mesh = mesh;

                String meshObjName = Path.GetFileNameWithoutExtension(fullFilePath);
                // The container and mesh object get unique names derived from the file name, the
                // object's name prefixed with "MeshObj ". Colours come from the platform defaults.
                meshContainerCmd.Name = Global.OpenContext.GetUniqueName(meshObjName);
                meshContainerCmd.MeshObject.Name = Global.OpenContext.GetUniqueName("MeshObj " + meshObjName);
                meshContainerCmd.MeshObject.ObjectColor = Global.PlatformSettings.MeshDefaultColor;
                meshContainerCmd.MeshObject.ObjectColorBackFaces = Global.PlatformSettings.MeshDefaultBackFaceColor;
                meshContainerCmd.MeshObject.EdgeColor = Global.PlatformSettings.EdgeStandardColor;
                meshContainerCmd.MeshObject.VertexColor = Global.PlatformSettings.VertexStandardColor;
                importCommand.AddOutput(meshContainerCmd.MeshObject);

                worker.ReportProgress(85, "Creating Graphics");
                System.Threading.Thread.Sleep(10);
                meshContainerCmd.MeshObject.UpdateGraphicCache();

                worker.ReportProgress(100, "Graphics Created");
                System.Threading.Thread.Sleep(10);

            } catch (Exception) {
                // As in the STL handler, exceptions are rethrown only in automated mode; otherwise
                // a generic dialog is shown and nothing is registered beyond what was added before
                // the failure.
                if (McpImportService.IsAutomated) throw;
                MessageBox.Show("Error opening file.", "Power Surfacing");
            }
        }

    }
}
