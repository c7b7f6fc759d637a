/*
 * A sketch container command keeps a sketch in the top-level command graph and pulls geometry from
 * outside selections into it. When the command is invalid, UpdateCommandIfInvalid reimports
 * everything through UpdateExternalReferences. That method reads the two external selections and
 * passes their curves and points to ImportExternalSketchGeometry. The import moves the geometry
 * into the sketch plane, builds sketch entities from it and can mark the new edges as construction
 * geometry or pin their vertices in place. The three persisted flags set how each import behaves.
 */
using ACadSharp;
using Avalonia.Logging;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Sketch;
using System;

using ACadSharp.Entities;
using System.Drawing;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    //VPGA-SkgContainerCmd
    #region SketchContainerCmd

    [Serializable,PersistedContract("psiw.vpgatoplevelobjects.sketchcontainercmd",1)]
    public class SketchContainerCmd : AbstractTopLevelCommand
    {
        /// <summary>
        /// Each flag has its own persisted field number and defaults to true. This one makes
        /// imported edges construction curves, but only for the edges list and not for the NURBS
        /// lines.
        /// </summary>
        [field: PersistedField(1)]
        public bool MakeConstructionGeometry { get; set; } = true;
        [field: PersistedField(2)]
        public bool ProjectToSketchPlane { get; set; } = true;
        /// <summary>
        /// When true, unconstrained imported vertices are pinned at their positions, and the
        /// external selections are kept after an import instead of being disposed.
        /// </summary>
        [field: PersistedField(3)]
        public bool ImportAsFrozen { get; set; } = true;//import all geometry

        public SketchContainerCmd(GraphNode parent):base(parent)
        {
            IsCollapsedInTree = true;
        }

        public override System.Uri GetURI()
        {
            // The avares scheme points to an Avalonia resource bundled with the application, used
            // as this node's icon.
            return new System.Uri("avares://PowerSurfacingStudio/Resources/Sketch/SketchCenter_32.png");
        }

        public override string GetTypeName()
        {
            return "Sketch";
        }

        public override void Evaluate()
        {
            UpdateCommandIfInvalid();
        }

        public override void Invalidate(ValidationTypes flagsToInvalidate)
        {
            base.Invalidate(flagsToInvalidate);
        }

        /// <summary>
        /// Refuses testNode if it is this node, one of its children or one of its outputs, or if
        /// any child or output refuses it in turn, so the search covers everything below and after
        /// this command.
        /// </summary>
        public override bool CanAddAsInputDependancyCheck(GraphNode testNode)
        {
            if (this == testNode)
                return false;
            foreach (GraphNode child in GetChildren())
            {
                if (child == testNode)
                    return false;
                // A construction plane child is still compared with testNode above, but the search
                // does not go through it recursively.
                if (child is ConstructionPlaneContainerCmd)
                    continue;

                if (!child.CanAddAsInputDependancyCheck(testNode))
                    return false;
            }

            foreach (GraphNode output in GetOutputs())
            {
                if (output == testNode)
                    return false;
                if (!output.CanAddAsInputDependancyCheck(testNode))
                    return false;
            }

            return true;
        }


        public override bool ShouldEditOnSelection()
        {
            return true;
        }

        public override void Edit(EditOptionsFlags options = EditOptionsFlags.None)
        {
            var sketch = SketchObject;
            // The command stack is cleared before the sketch enters its own editing mode.
            Global.CommandModeController.ClearCommandStack();

            sketch.Edit();
        }

        public override bool IsSelfEditingCommand()
        {
            return true;
        }

        /// <summary>
        /// The tuple arrays are rewritten in place, so after the call the caller's arrays hold the
        /// transformed or projected curves and points. The originals of the rewritten curves have
        /// been disposed.
        /// </summary>
        public void ImportExternalSketchGeometry(IwTArray<Tuple<IwFace, IwSelectionAuxData, Guid>> faces,IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>> curves,IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>> points)
        {
            var oldPlane = SketchObject.Sketch.SketchPlane;
            var newPlane = SketchObject.NodePlacement;
            // The sketch plane is set to the node's current placement, so the inverse below maps
            // world coordinates into that plane's local frame.
            SketchObject.Sketch.SketchPlane = newPlane;

            var planeInverse = newPlane.Invert();

            for (int i = 0; i < curves.Size; i++)
            {
                var curve = curves[i];
                // A curve with no selection data is treated as world space. Otherwise its mode
                // comes from the selection's UserLong1 value.
                IwSketchImportOperation importOperation = IwSketchImportOperation.Projection;
                var selection = curve.Item2??null;
                if (selection is not null)
                    importOperation = (IwSketchImportOperation)selection.UserLong1;
                else
                    importOperation = IwSketchImportOperation.AsWorldSpace;


                if (importOperation == IwSketchImportOperation.Projection)
                {
                    // Projection flattens the curve onto the sketch plane. The original is
                    // disposed once the projected copy has replaced it in the array.
                    var proj=SketchObject.ProjectCurveToSketchPlane(curve.Item1);
                    curve.Item1.Dispose();
                    curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(proj, curve.Item2, curve.Item3);
                }
                else if (importOperation == IwSketchImportOperation.AsWorldSpace)
                {
                    // World-space import keeps the curve's shape, copies it and moves the copy
                    // into plane-local coordinates. For example, a plane placed at z = 5 maps a
                    // world point at z = 5 to local z = 0.
                    curve.Item1.Copy(out IwCurve crv);
                    crv.Transform(planeInverse);
                    curve.Item1.Dispose();
                    curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(crv, curve.Item2, curve.Item3);
                }
                else if (importOperation == IwSketchImportOperation.AsWorldSpace)
                {
                    IwAssert.Fails("Not Implemented");
                    var proj = SketchObject.ProjectCurveToSketchPlane(curve.Item1);
                    curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(proj, curve.Item2, curve.Item3);
                }
            }

            for (int i = 0; i < points.Size; i++)
            {
                var point = points[i];
                // Unlike curves, points have no null check on their selection data, so each point
                // tuple must carry selection data.
                var importOperation = (IwSketchImportOperation)point.Item2.UserLong1;

                if (importOperation == IwSketchImportOperation.Projection)
                {
                    var proj = SketchObject.ProjectPointToSketchPlane(point.Item1);
                    points[i] = new Tuple<IwVector3d, IwSelectionAuxData, Guid>(proj, point.Item2, point.Item3);
                }
                else if (importOperation == IwSketchImportOperation.AsWorldSpace)
                {
                    var proj = planeInverse.TransformPoint(point.Item1);
                    points[i] = new Tuple<IwVector3d, IwSelectionAuxData, Guid>(proj, point.Item2, point.Item3);
                }
                else if (importOperation == IwSketchImportOperation.AsWorldSpace)
                {

                    IwAssert.Fails("Not Implemented");
                    var proj = SketchObject.ProjectPointToSketchPlane(point.Item1);
                    points[i] = new Tuple<IwVector3d, IwSelectionAuxData, Guid>(proj, point.Item2, point.Item3);
                }
            }
            // Returns three lists: edges, standalone vertices and NURBS lines. The loops below
            // handle each list separately.
            SketchObject.Sketch.CreateDependentGeometryFromCurvesAndPoints(curves, points,
                out IwTArray<IwSketchEdge> importedEdges, out IwTArray<IwSketchVertex> importedVertices, out IwTArray<IwSketchEdge> importedNurbslines);

            for (int i = 0; i < importedEdges.Size; i++)
            {
                if (MakeConstructionGeometry)
                    importedEdges[i].Classification = IwSketchEdgeClassification.ConstructionCurve;
                if(ImportAsFrozen)
                {
                    var verts = importedEdges[i].Vertices;
                    for(int j=0; j<verts.Size; j++)
                    {
                        var v=verts[j];
                        // Only vertices that have no constraints yet get a new one, so vertices
                        // that are already constrained keep their existing constraints.
                        if (v.Constraints.Size == 0)
                        {
                            // The constraint is built from the sketch, the vertex and the vertex's
                            // current point, which fixes the vertex where it was imported.
                            var con = new IwSketchConstraint(SketchObject.Sketch, v, v.Point);
                        }
                    }
                }
            }

            // NURBS lines are never reclassified as construction curves. They are only frozen.
            for (int i = 0; i < importedNurbslines.Size; i++)
            {
                if (ImportAsFrozen)
                {
                    var verts = importedNurbslines[i].Vertices;
                    for (int j = 0; j < verts.Size; j++)
                    {
                        var v = verts[j];
                        if (v.Constraints.Size == 0)
                        {
                            var con = new IwSketchConstraint(SketchObject.Sketch, v, v.Point);
                        }
                    }
                }
            }

            for (int i = 0; i < importedVertices.Size; i++)
            {
                if (ImportAsFrozen && importedVertices[i].Constraints.Size == 0)
                {
                    var con = new IwSketchConstraint(SketchObject.Sketch, importedVertices[i], importedVertices[i].Point);
                }
            }
        }

        public void UpdateExternalReferences()
        {
            var regions= GetNamedInputs("ReferenceGeometry");

            // Clears the named inputs under "ReferencedObject" before the selections are read
            // again.
            RemoveNamedInputs("ReferencedObject");

            // Selection index 0 gives the region geometry and index 1 gives the other referenced
            // geometry. Each is imported only when it yields at least one curve or point.
            GetWorldSpaceCurvesAndPointsFromExternalsSelection(0, out var worldRegionFaces, out var worldRegionCurves, out var worldRegionPoints);
            if(worldRegionCurves.Size>0 || worldRegionPoints.Size>0)
            {
                ImportExternalSketchGeometry(worldRegionFaces, worldRegionCurves, worldRegionPoints);
            }

            GetWorldSpaceCurvesAndPointsFromExternalsSelection(1, out var worldGeometryFaces, out var worldGeometryCurves, out var worldGeometryPoints);
            if (worldGeometryCurves.Size > 0 || worldGeometryPoints.Size > 0)
            {
                ImportExternalSketchGeometry(worldGeometryFaces, worldGeometryCurves, worldGeometryPoints);
            }

            // When geometry is not frozen, both selections are disposed and cleared after the
            // import, so later updates find nothing more to import from them.
            if(!ImportAsFrozen)
            {
                ExternalSelection?.Dispose();
                ExternalSelection2?.Dispose();
                ExternalSelection=null;
                ExternalSelection2=null;
            }

        }

        public override void UpdateCommandIfInvalid()
        {
            // The early return for DisableCommandUpdateMethod comes before any validation, so the
            // command stays invalid until updates are allowed again.
            if (IsValid(ValidationTypes.Incremental) == false)
            {
                if (DisableCommandUpdateMethod == true)
                    return;

                UpdateExternalReferences(); //this will do a full reimport

                // The order matters. Invalidate downstream nodes first, then evaluate the sketch,
                // and mark this command valid last. Without the final Validate, every Evaluate
                // call would run the full reimport again.
                InvalidateForward(ValidationTypes.Incremental);
                SketchObject.Invalidate(ValidationTypes.Incremental);
                // Only the graphics of the sketch's executor are invalidated, so its drawing is
                // rebuilt from the newly imported geometry.
                SketchObject.SketchExec.Invalidate(ValidationTypes.AllGraphics|ValidationTypes.None);
                SketchObject.Evaluate();
                SketchObject.Validate(ValidationTypes.Incremental);
                Validate(ValidationTypes.Incremental);
            }
        }

        public VPGASketchObject SketchObject
        {
            get
            {
                // Null if the geometry object is not a VPGASketchObject. The methods above
                // dereference it without checking.
                return GeometryObject as VPGASketchObject;
            }
        }
    }

    #endregion
}
