/*
 * Rebuilds the SubD control mesh as a quad mesh wrapped around the reference mesh, as an
 * interactive command whose settings are dialog-bound properties kept through GetValue/SetValue.
 * ExecuteInternal changes anything only when ShowPreview is set. It first resets the executive's
 * tweakers. It then either asks the UI callback to quadize the reference mesh along curvature and
 * installs the result as the control mesh, or runs an IwQuadWrapPMO on the control mesh and snaps
 * its vertices to the reference. When the reference is a mesh container, the vertices are flagged
 * as constrained to reference for later tools. A nested BackgroundWorker subclass, together with a
 * static DoWork handler, carries the inputs and result of a background shrink-wrap reconstruction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsApplications;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class QuadWrapSubDMeshCmd : InteractiveCommand
    {
        /// <summary>
        /// UndoInternal undoes this before m_quadWrapPMO, and it is disposed with the command.
        /// </summary>
        protected IwMoveVerticesPMO m_snapVerts;
        /// <summary>
        /// Set only on the non-curvature route; its m_refinementLevels may be lowered to 0 on a
        /// retry.
        /// </summary>
        protected IwQuadWrapPMO m_quadWrapPMO;

        /// <summary>
        /// Refinement count for IwQuadWrapPMO, from 0 to 7 with a default of 2; only the
        /// non-curvature route reads it.
        /// </summary>
        [Param(Title = "Number of Levels", Default = 2, Min = 0, Max = 7, Inc = 1)]
        [DialogDefaultable]
        public int RefinementLevels
        {
            get { return GetValue<int>("RefinementLevels"); }
            set { SetValue("RefinementLevels", value,true); }
        }

        /// <summary>
        /// Quad size as a percentage, from 0.125 to 8; both routes pass it on.
        /// </summary>
        [Param(Title = "Quad Wrap Percent", Default =.5, Min = .125, Max = 8, Inc = .25)]
        [DialogDefaultable]
        public double QuadWrapPercent
        {
            get { return GetValue<double>("QuadWrapPercent"); }
            set { SetValue("QuadWrapPercent", value, true); }
        }

        /// <summary>
        /// Chooses the route in ExecuteInternal: quadize through the UI callback when true,
        /// IwQuadWrapPMO otherwise.
        /// </summary>
        [Param(Title = "FollowCurvature", Default = true)]
        [DialogDefaultable]
        public bool FollowCurvature
        {
            get { return GetValue<bool>("FollowCurvature"); }
            set { SetValue("FollowCurvature", value, true); }
        }

        /// <summary>
        /// Read only by the legacy cleanup pass in the curvature route.
        /// </summary>
        [Param(Title = "ConvertTo5Sided", Default = true)]
        [DialogDefaultable]
        public bool ConvertTo5Sided
        {
            get { return GetValue<bool>("ConvertTo5Sided"); }
            set { SetValue("ConvertTo5Sided", value, true); }
        }


        /// <summary>
        /// Converted to degrees and passed to the curvature quadize; ranges from 0 to 360 in steps
        /// of 5.
        /// </summary>
        [AngleParam(Title = "CreaseAngle", Default = 0, Min = 0, Max = 360, Inc = 5.0)]
        [DialogDefaultable]
        public Angle CreaseAngle
        {
            get { return GetValue<Angle>("CreaseAngle"); }
            set { SetValue("CreaseAngle", value, true); }
        }

        /// <summary>
        /// In the curvature route, true selects the older quad wrap and also enables its cleanup
        /// pass.
        /// </summary>
        [Param(Title = "LegacyQuadWrap", Default = false)]
        [DialogDefaultable]
        public bool LegacyQuadWrap
        {
            get { return GetValue<bool>("LegacyQuadWrap"); }
            set { SetValue("LegacyQuadWrap", value, true); }
        }

        /// <summary>
        /// Forwarded as m_bNotASolid to the curvature quadize.
        /// </summary>
        [Param(Title = "NotAClosedSolid", Default = false)]
        [DialogDefaultable]
        public bool NotAClosedSolid
        {
            get { return GetValue<bool>("NotAClosedSolid"); }
            set { SetValue("NotAClosedSolid", value, true); }
        }


        /// <summary>
        /// ExecuteInternal modifies the mesh only while this is true.
        /// </summary>
        [Param(Title = "ShowPreview", Default = false)]
        [DialogDefaultable]
        public override bool ShowPreview
        {
            get { return GetValue<bool>("ShowPreview"); }
            set { SetValue("ShowPreview", value, true); }
        }

        public QuadWrapSubDMeshCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        #region Destructor

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. The PMOs are released only on an
        /// explicit dispose, and base.Dispose runs on the first call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_quadWrapPMO != null)
                    {
                        m_quadWrapPMO.Dispose();
                    }
                    if (m_snapVerts != null)
                    {
                        m_snapVerts.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
        #endregion

        /// <summary>
        /// The copy is a new command on the same executive; no PMO or undo state carries over.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            QuadWrapSubDMeshCmd copyCmd = new QuadWrapSubDMeshCmd(SubDExec);

            return copyCmd;
        }

        /// <summary>
        /// Carries the inputs and the output of a background shrink-wrap run; the DoWork handler
        /// reads its fields and fills resultQuadMesh.
        /// </summary>
        public class ShrinkWrapArguments : BackgroundWorker
        {
            public IwMesh inputBrep;
            public double shrinkWrapPercentage;
            public bool dropPointsToMesh;
            public int quadWrapRefinements;
            public bool concaveRepaving;
            public bool followCurvature;
            public bool convertTo5Sided;
            public bool notClosedSolid;
            public double creaseAngle;
            public IwPolyBrep resultQuadMesh;

        }

        /// <summary>
        /// Expects e.Argument to be a ShrinkWrapArguments and the sender to be a BackgroundWorker.
        /// It reports progress 2 with the text "Initializing" and runs ReconstructSWPolyBrep. That
        /// call gets the input mesh, the drop, percentage, refinement and concave-repaving
        /// settings, and a progress printer tied to the worker. The output brep is stored back into
        /// args for whoever receives the completed work.
        /// </summary>
        private static void bw_DoShrinkWrapFromMesh(object sender, DoWorkEventArgs e)
        {
            ShrinkWrapArguments args = e.Argument as ShrinkWrapArguments;
            BackgroundWorker worker = sender as BackgroundWorker;

            IwProgressPrinter progress = new IwProgressPrinter(worker);
            progress.SetCurrentOuterTask("Shrink Wrap", 0, 100);
            progress.SetCurrentTask("Initializing", 2, 85);
            worker.ReportProgress(2, "Initializing");

            IwPolyBrep result;
            IwQuadWrapWithOccTree.ReconstructSWPolyBrep(args.inputBrep, args.dropPointsToMesh, args.shrinkWrapPercentage, args.quadWrapRefinements, args.concaveRepaving, progress, out result);
            args.resultQuadMesh = result;
        }


        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (ShowPreview)
            {
                // The model and update states are invalidated before the cage is rebuilt.
                SubDExec.Invalidate(ValidationTypes.Model);
                SubDExec.Invalidate(ValidationTypes.Update);
                
                try
                {
                    GlobalFramework.UICallback.SetBusyCursor();

                    // Clears the reference-mesh, level-of-detail and brep constraint tweakers, so
                    // that no tweak tables built for the previous cage are left.
                    SubDExec.RefMeshConstraintTweakerReset();
                    SubDExec.LevelOfDetailTweakerReset();
                    SubDExec.BrepConstraintTweakerReset();

                    // The cast yields null when the reference geometry is not a mesh container,
                    // and then refMesh is null too.
                    IwMeshClassReferenceGeometryContainer refGeomContainer = SubDExec.ReferenceGeometry as IwMeshClassReferenceGeometryContainer;
                    IwMesh refMesh = refGeomContainer != null ? refGeomContainer.Mesh : null;

                    if (FollowCurvature)
                    {
                        UICallbackClass.QuadizeWithCurvatureInfo args = new UICallbackClass.QuadizeWithCurvatureInfo();

                        args.m_meshToQuadize = refMesh;
                        args.m_quadizedResult = null;
                        // The quad size is given only as a percentage; the absolute size stays at
                        // zero.
                        args.m_quadSizeAbsolute = 0;
                        args.m_quadSizePercentage = QuadWrapPercent;
                        // The new quad wrap is used unless LegacyQuadWrap is set.
                        args.m_bUseNewQuadWrap = !LegacyQuadWrap;
                        args.m_bNotASolid = NotAClosedSolid;
                        args.m_creaseAngle = CreaseAngle.InDegrees();
                        GlobalFramework.UICallback.QuadizeWithCurvature(args);
                        // A null result leaves the control mesh as it was. The constraint flags
                        // below are still applied to whatever mesh is current.
                        if (args.m_quadizedResult != null)
                        {

                            // Only output from the legacy algorithm gets the cleanup pass, which
                            // also receives the reference mesh and ConvertTo5Sided.
                            if (LegacyQuadWrap)
                                IwQuadWrapCleanup.CleanUpAfterQuadWrapWithCurvature(args.m_quadizedResult, refMesh, ConvertTo5Sided, 60.0, 30, 0.0, 0.0);

                            // ID mappers are cleared and regenerated, so the new mesh has its own
                            // unique IDs before it becomes the control mesh.
                            args.m_quadizedResult.IDMappersClear();
                            args.m_quadizedResult.IDMappersGenerateUniqueIDs();

                            // Replaces the cage outright, then marks it as converted using
                            // contours and as a power body.
                            SubDExec.ControlMesh = args.m_quadizedResult;
                            SubDExec.SubDConversionType = SolidsSharp.Polygon.IwSSExec.SubDConversionType.ConvertedUsingContours;
                            SubDExec.FeatureType = SolidworksFeatureType.PowerBody;
                        }

                        // We need to setup the constraint for the mesh, because other operations like the paint brush use it.
                        // (but it's not used in the snap operation)
                        if (refGeomContainer != null)
                        {
                            IwTArray<IwPolyVertex> allVertexList = SubDExec.ControlMesh.GetPolyVertices();
                            if (allVertexList.Size > 0)
                            {
                                for (int i = 0; i < allVertexList.Size; i++)
                                {
                                    allVertexList[i].IsConstrainedToReference = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Runs the quad wrap with RefinementLevels and QuadWrapPercent directly on
                        // the control mesh; the PMO is kept for undo.
                        m_quadWrapPMO = new IwQuadWrapPMO(refMesh, RefinementLevels, QuadWrapPercent, false);
                        m_quadWrapPMO.ExecuteCommand(SubDExec.ControlMesh);
                        // If the wrap produced no faces, the same PMO runs again with its
                        // m_refinementLevels set to 0. For example, a run at 7 levels that gives 0
                        // faces is retried at 0 levels; the RefinementLevels property keeps its
                        // value.
                        if (SubDExec.ControlMesh.GetNumberPolyFaces() == 0)
                        {
                            // too many refinements are not allowed, just go with zero
                            m_quadWrapPMO.m_refinementLevels = 0;
                            m_quadWrapPMO.ExecuteCommand(SubDExec.ControlMesh);
                        }

                        // We need to setup the contraint for the mesh, because other operations like the paint brush use it.
                        if (refGeomContainer != null)
                        {
                            var allVertexesList = SubDExec.ControlMesh.GetPolyVertices();
                            if (allVertexesList.Size > 0)
                            {
                                Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyEdge, Teltazo.SolidsSharp.Core.IwVector3d> snapVerts =
                                    new Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyEdge, Teltazo.SolidsSharp.Core.IwVector3d>();

                                // Every vertex goes into the snap dictionary, keyed by its
                                // EdgeList with a zero vector, and is flagged as constrained.
                                // Unlike the curvature route, this route also snaps the vertices
                                // onto the reference right away.
                                for (int i = 0; i < allVertexesList.Size; i++)
                                {
                                    Teltazo.SolidsSharp.Core.IwVector3d tempVect = new IwVector3d(0);
                                    snapVerts.Add(allVertexesList[i].EdgeList, tempVect);
                                    allVertexesList[i].IsConstrainedToReference = true;
                                }

                                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(snapVerts);

                            }
                        }
                    }
                }
                finally
                {
                    // The cursor is restored on every exit from the try block, including an
                    // exception.
                    GlobalFramework.UICallback.SetDefaultCursor();
                }

                // After a preview run, the retopo window is refreshed and a full update is
                // requested; without a preview the method returns None and leaves the mesh
                // untouched.
                GlobalFramework.UICallback.UpdateRetopoWindow();
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        /// <summary>
        /// Undoes the held PMOs on the control mesh, snap first and then quad wrap, refreshes the
        /// retopo window, and reports All.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_snapVerts != null)
            {
                m_snapVerts.Undo(SubDExec.ControlMesh);
            }

            if (m_quadWrapPMO != null)
            {
                m_quadWrapPMO.Undo(SubDExec.ControlMesh);
            }

            GlobalFramework.UICallback.UpdateRetopoWindow();
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.ShrinkWrap;
        }

    }
}
