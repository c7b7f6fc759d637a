/*
 * Fits a cylinder to a set of mesh faces as an undoable command and keeps that cylinder and the
 * command's editable parameters in step. ExecuteInternal gathers the faces and runs a
 * cylindrical-region mesh operation. The faces come from the group an earlier run produced, or
 * else from the current selection. The operation stays stored in CreateCylindricalRegionCMD for
 * re-execution and undo, and its ImplicitCylinder is then copied into the properties. Edits flow
 * the other way: TopCenterModified, OriginModified and UpdateImplicitFromCommand write values into
 * the cylinder and end by rebuilding its explicit surface and the child face-group object's B-rep.
 * UpdateTopPointFromRelatedFG and UpdateFaceGroupGeometry can re-aim the axis at a vertex, edge or
 * surface of a face group supplied as a "Related FG" input.
 */
using Avalonia.Platform;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.createcylindricalfacegroupcmd", 1)]
    public class CreateCylindricalFaceGroupCmd : AbstractCylConeFaceGroupCmd
    {
        /// <summary>
        /// Handed to the cylindrical-region operation both when it is created and before each run,
        /// so a changed value also takes effect on re-execution.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Axis Snap Angle", Default = 1.0f, Min = 0, Max = 30, Inc = 1)]
        [DialogDefaultable]
        public Angle AxisSnapAngle
        {
            get
            {
                return (GetValue<Angle>("AxisSnapAngle"));
            }
            set
            {
                SetValue("AxisSnapAngle", value);
            }
        }

        [DistanceParam(DistanceUnits.Inches, Title = "Cylinder Radius", Default = 0.0, Min = 0, Inc = 0.1)]
        public Distance CylinderRadius
        {
            get
            {
                return (GetValue<Distance>("CylinderRadius"));
            }
            set
            {
                // Incoming radii pass through IwMath.SnapAndTruncate before being stored, so the
                // getter can return a value different from the one assigned; values copied in from
                // the fitted cylinder are snapped the same way.
                SetValue("CylinderRadius",
                    new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
            }
        }

        [DistanceParam(DistanceUnits.Inches, Title = "Cylinder Length", Default = 0.0, Min = 0, Inc = 0.1)]
        public Distance CylinderLength
        {
            get
            {
                return (GetValue<Distance>("CylinderLength"));
            }
            set
            {
                // Snapped like CylinderRadius; this stored length, not the origin-to-top-center
                // distance, is what UpdateImplicitFromCommand and UpdateFaceGroupGeometry write
                // into the cylinder.
                SetValue("CylinderLength",
                    new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
            }
        }

        /// <summary>
        /// Read-only in the dialog; this and AverageDeviation are filled from the cylinder's
        /// maximum and average distance to surface by UpdateCommandFromImplicit and
        /// UpdateFaceGroupGeometry.
        /// </summary>
        [DistanceParamAttribute(DistanceUnits.Inches, Title = "Max Deviation", ControlFlags = ParameterControlTypes.ReadOnly, Default = 0.0)]
        public override Distance MaxDeviation
        {
            get
            {
                return (GetValue<Distance>("MaxDeviation"));
            }
            set
            {
                SetValue("MaxDeviation", value);
            }
        }

        [DistanceParamAttribute(DistanceUnits.Inches, Title = "Average Deviation", ControlFlags = ParameterControlTypes.ReadOnly, Default = 0.0)]
        public override Distance AverageDeviation
        {
            get
            {
                return (GetValue<Distance>("AverageDeviation"));
            }
            set
            {
                SetValue("AverageDeviation", value);
            }
        }

        /// <summary>
        /// Typed view of the base class's CreateFaceGroupMO; the as-cast yields null when no
        /// operation exists or the stored one is another type, and ExecuteInternal treats null as a
        /// first execution.
        /// </summary>
        public IwCreateCylindricalRegionMO CreateCylindricalRegionCMD
        {
            get
            {
                return (CreateFaceGroupMO as IwCreateCylindricalRegionMO);
            }
            set
            {
                CreateFaceGroupMO = value;
            }
        }

        public static string GetToolTip()
        {
            return "Create a cylindrical face group using the current selection.";
        }

        public static string GetCommandName()
        {
            return ("Cylindrical");
        }

        public static string GetURI24Resource()
        {
            return (@"avares://PowerSurfacingStudio/Resources/Mesh/Cylindrical_Region_32.png");
        }

        public static string GetURI32Resource()
        {
            return (@"avares://PowerSurfacingStudio/Resources/Mesh/Cylindrical_Region_32.png");
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return (GetCommandName());
        }

        public CreateCylindricalFaceGroupCmd(GraphNode executive) : base(executive)
        {
            // Replaces the attribute default of 1 degree with 0, so new commands start with a
            // 0-degree snap angle unless the mesh is locked down for reverse engineering.
            if (!MeshObject.LockedDownForReverseEngineering)
                AxisSnapAngle = new Angle(AngleUnits.Degrees, 0);
        }

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed guard makes repeated calls do nothing; geometry invalidation and
            // disposal of the owned region operation happen only on an explicit dispose, while the
            // base implementation runs in both cases.
            if (IsDisposed == false)
            {
                if (disposing == true)
                {
                    MeshObject?.Invalidate(ValidationTypes.Geometry);
                    if (CreateCylindricalRegionCMD != null)
                        CreateCylindricalRegionCMD.Dispose();
                }

                // Call base class implementation.
                base.Dispose(disposing);
            }
        }

        public void TopCenterModified()
        {
            // Precondition: the command's face group exists and its implicit surface is an
            // ImplicitCylinder.
            MeshFaceGroup mfg = GetMeshFaceGroup();
            ImplicitCylinder ic = mfg.ImplicitSurface as ImplicitCylinder;

            // The edited top center sets both axis and length relative to the unchanged origin:
            // origin (0,0,0) and top center (0,0,5) give axis (0,0,1) and length 5; Length must be
            // read before Unitize.
            IwVector3d tc = new IwVector3d(TopCenterX.DistanceInUnits, TopCenterY.DistanceInUnits, TopCenterZ.DistanceInUnits);
            IwVector3d orig = tc - ic.Origin;
            double length = orig.Length();
            orig.Unitize();

            ic.Axis = orig;
            ic.Length = length;

            // Deviations are recomputed because the axis changed; UpdateCommandFromImplicit later
            // copies them into AverageDeviation and MaxDeviation.
            MeshObject.Mesh.ComputeImplicitSurfaceDeviations(ic, mfg.FacesInGroup);

            // Update the top point
            UpdateTopPointFromRelatedFG();

            // Runs after the related-face-group step, which may re-aim the axis again, so the
            // properties end up showing the final cylinder.
            UpdateCommandFromImplicit();
        }

        public void OriginModified()
        {
            using DiagnosticSessionRecorder.Mutation session = DiagnosticTopLevelJournal.Begin(this, "Invoke:OriginModified");
            MeshFaceGroup mfg = GetMeshFaceGroup();
            ImplicitCylinder ic = mfg.ImplicitSurface as ImplicitCylinder;
            IwVector3d origin = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            ic.Origin = origin;

            // Update origin from related FG
            UpdateOriginFromRelatedFG();

            // The origin written above is provisional: this call rebuilds origin, axis, length and
            // radius from the command properties, so the final origin is OriginX to OriginZ as
            // they stand after UpdateOriginFromRelatedFG. Unlike TopCenterModified, deviations are
            // not recomputed here.
            UpdateImplicitFromCommand();
            DiagnosticTopLevelJournal.CompleteExecution(this);
            session?.Complete(null);
        }

        public override void UpdateCommandFromImplicit()
        {
            ImplicitCylinder ic = ImplicitSurfaceOfMFG as ImplicitCylinder;
            // Radius and length go through the snapping setters, so the properties may hold
            // rounded values while the cylinder keeps its exact ones.
            CylinderRadius = new Distance(ic.Radius);
            CylinderLength = new Distance(ic.Length);
            IwVector3d origin = ic.Origin;
            // The top center is derived as origin + length * axis; origin (1,2,0), axis (0,0,1)
            // and length 4 give (1,2,4).
            IwVector3d topCenter = ic.Origin + ic.Length * ic.Axis;

            AverageDeviation = new Distance(ic.AverageDistanceToSurface);
            MaxDeviation = new Distance(ic.MaximumDistanceToSurface);

            SetDraftAndRotationFromAxis(ic.Axis);

            TopCenterX = new Distance(topCenter.x);
            TopCenterY = new Distance(topCenter.y);
            TopCenterZ = new Distance(topCenter.z);

            OriginX = new Distance(origin.x);
            OriginY = new Distance(origin.y);
            OriginZ = new Distance(origin.z);

            // When no single child of type VPGAMeshFaceGroupObject is returned, the explicit
            // surface is still rebuilt but the B-rep update is skipped.
            ic.CreateExplicitSurface();
            VPGAMeshFaceGroupObject solid = GetSingleChild<VPGAMeshFaceGroupObject>();
            solid?.UpdateBrepFromImplicitSurface();
        }

        public override void UpdateImplicitFromCommand()
        {
            using DiagnosticSessionRecorder.Mutation session = DiagnosticTopLevelJournal.Begin(this, "Invoke:UpdateImplicitFromCommand");

            ImplicitCylinder ic = ImplicitSurfaceOfMFG as ImplicitCylinder;

            IwVector3d origin = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            IwVector3d topCenter = new IwVector3d(TopCenterX.DistanceInUnits, TopCenterY.DistanceInUnits, TopCenterZ.DistanceInUnits);
            // Axis direction comes from the origin-to-top-center vector, but the length written
            // below comes from CylinderLength, so moving only the top center changes direction
            // without changing length.
            IwVector3d axis = topCenter - origin;
            double length = axis.Length();
            axis.Unitize();
            Distance l2 = CylinderLength;


            ic.Origin = origin;
            ic.Axis = axis;
            ic.Length = l2.DistanceInUnits;
            ic.Radius = CylinderRadius.DistanceInUnits;
            ic.CreateExplicitSurface();
            VPGAMeshFaceGroupObject solid = GetSingleChild<VPGAMeshFaceGroupObject>();
            solid?.UpdateBrepFromImplicitSurface();
            DiagnosticTopLevelJournal.CompleteExecution(this);
            session?.Complete(null);
        }


        public void UpdateTopPointFromRelatedFG()
        {
            ImplicitCylinder ic = ImplicitSurfaceOfMFG as ImplicitCylinder;
            ExternalSelectionsList esl = GetExternalSelection(0);
            // Only the first external selection list is consulted, and below only its first
            // selection group.
            int count = esl.SelectionGroups.Size;
            IwTArray<GraphNode> relatedFGs = GetNamedInputs("Related FG");
            // Nothing changes unless there is at least one selection group and the origin is
            // defined as ClosestPointTo; the related node is matched by its GUID against the
            // group's top-level object GUID.
            if (count > 0 && OriginDefinition == IwOriginDefinitionType.ClosestPointTo)
            {
                IwSelectionGroup selGroup = esl.SelectionGroups.FirstElement;
                IwSelectionTag id = selGroup.SelectionTags.FirstElement;

                foreach (GraphNode node in relatedFGs)
                {
                    if (node.UniqueGUID == selGroup.TopLevelObjectUniqueGUID)
                    {
                        if (node is VPGAMeshFaceGroupObject ts)
                        {
                            // Selecting the group's sub-objects on the related B-rep fills the
                            // selected vertex and edge lists read below; a vertex takes priority
                            // over an edge, and an edge over the related surface.
                            ts.SelectSubObjectsUsingSelectionGroup(selGroup);
                            IwTArray<IwVertex> verts = ts.BrepExec.GetSelectedVertices();
                            IwTArray<IwEdge> edges = ts.BrepExec.GetSelectedEdges();
                            ts.BrepExec.GetSelectedFaces();

                            if (verts != null && verts.Size > 0)
                            {
                                // The top center moves onto the first selected vertex: origin
                                // (0,0,0) and vertex (3,0,4) give axis (0.6,0,0.8) and length 5.
                                IwVector3d dSel0 = verts[0].Point;
                                IwVector3d dThisVec = ic.Origin + ic.Axis * ic.Length;
                                IwVector3d dVec = dSel0 - ic.Origin;
                                double dLen = dVec.Length();
                                dVec.Unitize();
                                ic.Axis = dVec;
                                ic.Length = dLen;
                                UpdateCommandFromImplicit();
                                return;
                            }
                            else if (edges != null && edges.Size > 0)
                            {
                                IwEdge edge = edges[0];
                                IwVector3d pt = ic.Origin;
                                // The target is the point on the first selected edge, limited to
                                // the edge's interval, that lies closest to the cylinder origin.
                                double param = edge.Curve.ClosestPointWithInterval(pt, edge.Interval);
                                IwVector3d dPoint = new IwVector3d();
                                edge.Curve.EvaluatePoint(param, out dPoint);
                                IwVector3d dThisVec = ic.Origin + (ic.Axis * ic.Length);
                                IwVector3d dVec = dPoint - ic.Origin;
                                double dLen = dVec.Length();
                                dVec.Unitize();
                                ic.Axis = dVec;
                                ic.Length = dLen;
                                UpdateCommandFromImplicit();
                                return;
                            }
                            else
                            {
                                // With no vertex or edge selected, the current top center (origin
                                // + axis * length) is dropped onto the related command's explicit
                                // surface and the projected point becomes the new top center.
                                // Precondition: the related node's parent is an
                                // AbstractDeviationFaceGroupCmd.
                                AbstractDeviationFaceGroupCmd related = ts.Parent as AbstractDeviationFaceGroupCmd;
                                ImplicitSurfaceDefinition relatedIS = related.ImplicitSurfaceOfMFG;
                                IwVector3d pt =  ic.Origin + ic.Axis * ic.Length;
                                
                                IwVector2d uv = new IwVector2d();
                                IwVector3d dPoint = new IwVector3d();

                                relatedIS.ExplicitSurface.DropPoint(pt, out uv);
                                relatedIS.ExplicitSurface.EvaluatePoint(uv, out dPoint);

                                IwVector3d dVec = dPoint - ic.Origin;
                                double dLen = dVec.Length();
                                dVec.Unitize();

                                ic.Axis = dVec;
                                ic.Length = dLen;

                                UpdateCommandFromImplicit();
                            }
                        }
                    }
                }
            }
        }

        public override void UpdateFaceGroupGeometry()
        {
            using DiagnosticSessionRecorder.Mutation session = DiagnosticTopLevelJournal.Begin(this, "Invoke:UpdateFaceGroupGeometry");
            MeshFaceGroup mfg = GetMeshFaceGroup();
            ImplicitCylinder c = mfg.ImplicitSurface as ImplicitCylinder;

            #region Set Cylinder Origin and Length
            // Update the top center point from the related Face Group
            UpdateTopPointFromRelatedFG();

            // Update origin
            UpdateOriginFromRelatedFG();

            // Update axis
            UpdateAxisFromRelatedFG();
            #endregion
            // After the related-face-group steps, origin, radius and length are reapplied from the
            // properties, while the cylinder's axis is not set here and keeps whatever those steps
            // left.
            IwVector3d dOrigin = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            c.Origin = dOrigin;
            c.Radius = CylinderRadius.DistanceInUnits;
            c.Length = CylinderLength.DistanceInUnits;

            // compute deviations for fit.
            MeshObject.Mesh.ComputeImplicitSurfaceDeviations(c, mfg.FacesInGroup);
            // Only the deviations are copied back here; the other properties are not refreshed
            // from the cylinder by this method.
            AverageDeviation = new Distance(c.AverageDistanceToSurface);
            MaxDeviation = new Distance(c.MaximumDistanceToSurface);

            c.CreateExplicitSurface();
            VPGAMeshFaceGroupObject solid = GetSingleChild<VPGAMeshFaceGroupObject>();
            solid?.UpdateBrepFromImplicitSurface();
            // The base update runs only after the cylinder and B-rep have been rebuilt.
            base.UpdateFaceGroupGeometry();
            DiagnosticTopLevelJournal.CompleteExecution(this);
            session?.Complete(null);
        }

        
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<int> tToProcess = null;
            // On re-execution the faces come from the face group this command already produced,
            // not from the live selection. If the group is not found by its GUID, the current selection is used.
            if (CreateCylindricalRegionCMD != null)
            {
                Guid fgGuid = CreateCylindricalRegionCMD.ResultingFaceGroupGuid;
                MeshFaceGroup mfg = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(fgGuid);
                if (mfg != null)
                    tToProcess = new IwTArray<int>(mfg.FacesInGroup);
            }

            if (tToProcess == null)
            {
                IwTArray<int> selections = MeshObject.MeshExec.CurrentSelection.GetSelectedIds();
                tToProcess = RemoveFacesFromOtherFaceGroups(selections);
            }

            // Fewer than 10 faces is rejected before any operation is created or the notification
            // flag is touched, so a failed first run leaves CreateCylindricalRegionCMD null.
            if (tToProcess.Size < 10)
                return (new GeomCommandExecutionResult(GeomOperationTypes.Error));

            if (CreateCylindricalRegionCMD == null)
            {
                // Suppression applies only on first execution; the finally block clears the flag
                // on every exit from the try, including the early error return.
                DisablePropertyChangeNotification = true;
            }

            try
            {
                if (CreateCylindricalRegionCMD == null)
                {
                    CreateCylindricalRegionCMD = new IwCreateCylindricalRegionMO(tToProcess, null, AxisSnapAngle.InDegrees());
                    // The new operation is given the command's existing FaceGroupGUID, and the
                    // GUID is read back after execution in case the operation assigns another.
                    CreateCylindricalRegionCMD.ResultingFaceGroupGuid = FaceGroupGUID;
                }

                CreateCylindricalRegionCMD.SnapAngle = AxisSnapAngle.InDegrees();
                CreateCylindricalRegionCMD.ExecuteCommand(MeshObject.MeshExec.Mesh);
                FaceGroupGUID = CreateCylindricalRegionCMD.ResultingFaceGroupGuid;
                MeshFaceGroup resultingFg = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(FaceGroupGUID);

                if (resultingFg != null)
                {
                    // A resulting group whose implicit surface is not a cylinder is an error; if
                    // no group is found, the properties are left unchanged and the run still
                    // reports success.
                    if (!(resultingFg.ImplicitSurface is ImplicitCylinder))
                        return (new GeomCommandExecutionResult(GeomOperationTypes.Error));
                    else
                        UpdateCommandFromImplicit();
                }
            }
            finally
            {
                DisablePropertyChangeNotification = false;
                // Re-assigning CylinderRadius once notifications are back on sends its current
                // value through the snapping setter again.
                CylinderRadius = new Distance(CylinderRadius.DistanceInUnits);
            }
            FaceGroupGUID = CreateCylindricalRegionCMD.ResultingFaceGroupGuid;

            return (new GeomCommandExecutionResult(GeomOperationTypes.None));
        }

        public override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            // Undo is delegated to the stored operation; when none was created there is nothing to
            // revert, and None is still returned.
            CreateCylindricalRegionCMD?.Undo(MeshObject.MeshExec.Mesh);
            
            return (GeomOperationTypes.None);
        }

    }
}
