#region

using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

#endregion

namespace Teltazo.SubCommands
{
    /// <summary>
    ///     Used to create a quad wrap of the reference mesh.
    ///     The reference mesh is quadized with curvature information, and the result becomes the control mesh.
    ///     Quad wrapping changes out the faces of a mesh to quads. This is especially useful when working with
    ///     meshes with concave polyfaces, or polyfaces with 3,6,7... sides. So any time a subsequent
    ///     subdivision cycle begins with an arbitrary mesh, and finalizes into subdivision surfaces, the end
    ///     result will be slightly different from the original starting point.
    /// </summary>
    [PersistedContract("psiw.subcommands.quadwrapsubdmeshcmd", 1)]
    [Serializable()]
    public class QuadWrapSubDMeshCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Persisted with the command so UndoInternal can reverse the vertex moves; UndoInternal
        /// undoes it before the quad wrap object.
        /// </summary>
        [PersistedField(1)]
        protected IwMoveVerticesPMO m_snapVerts;

        /// <summary>
        /// Persisted undo object for the quad wrap; UndoInternal only calls it when it is non-null,
        /// so a command that never set it undoes nothing here.
        /// </summary>
        [PersistedField(2)] protected IwQuadWrapPMO m_quadWrapPMO;

        /// <summary>
        ///     Constructs a QuadWrapSubDMeshCmd
        /// </summary>
        /// <param name="executive">The executive, which runs this command</param>
        public QuadWrapSubDMeshCmd(SubDExecutive executive) : base(executive)
        {
        }

        /// <summary>
        ///     Percent of Quad Wrapping
        /// </summary>
        [PercentParamAttribute(Title = "Quad Size", Default = 2.0, Min = 0.05, Max = 10.0, Inc = 0.25)]
        [DialogDefaultable]
        public Percent QuadWrapPercentage
        {
            // Stored through the parameter bag by name, so the string must match the property name
            // for dialog defaults and persistence to line up.
            get { return GetValue<Percent>("QuadWrapPercentage"); }
            set { SetValue("QuadWrapPercentage", value, true); }
        }

        /// <summary>
        ///     Value for determining feature edges.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Crease Angle", Default = 0.0, Min = 0.0, Max = 360.0, Inc = 5.0)]
        [DialogDefaultable]
        public Angle CreaseAngle
        {
            // Passed on as degrees through InDegrees when the quadize request is built, so the
            // range 0 to 360 is in degrees.
            get { return GetValue<Angle>("CreaseAngle"); }
            set { SetValue("CreaseAngle", value, true); }
        }

        /// <summary>
        ///     When set to true, the mesh the quad wrap is acting over is treated as open rather than as a closed solid.
        /// </summary>
        [Param(Title = "Mesh is Open", Default = false)]
        [DialogDefaultable]
        public bool NotASolid
        {
            get { return GetValue<bool>("NotASolid"); }
            set { SetValue("NotASolid", value, true); }
        }

        /// <summary>
        ///     Bool for if the conversion tweaks can be re-run without the need to re-run the actual conversion cycle.
        /// </summary>
        [Param(Title = "Show Preview", Default = false)]
        [DialogDefaultable]
        public override bool ShowPreview
        {
            get { return GetValue<bool>("ShowPreview"); }
            set { SetValue("ShowPreview", value, true); }
        }

        /// <summary>
        ///     Disposes of the objects in this class
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Guarding on IsDisposed makes a second Dispose call a no-op rather than disposing the
            // undo objects twice.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_quadWrapPMO != null)
                        m_quadWrapPMO.Dispose();
                }

                // Disposed after the quad wrap object; both are managed objects, so they are only
                // released on the disposing path.
                if (disposing)
                {
                    if (m_snapVerts != null)
                        m_snapVerts.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        ///     Returns a string of details pertaining the the type of command this is.
        /// </summary>
        /// <returns>The command name</returns>
        public override string GetTypeName()
        {
            return "Quad Wrap";
        }

        /// <summary>
        ///     Returns the uri for the resource image associated with this command
        /// </summary>
        /// <returns>The image associated with this command / button</returns>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_32.png");
        }

        /// <summary>
        ///     BackgroundWorker routine that reconstructs the mesh held in the ShrinkWrapArguments as a quad wrapped
        ///     poly brep, reporting its progress through the worker. The arguments are kept in the ShrinkWrapArguments
        ///     instance so the work does not touch the command's own fields off the main thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void bw_DoShrinkWrapFromMesh(object sender, DoWorkEventArgs e)
        {
            // The worker and its argument are cast with "as"; a caller that passes anything other
            // than a BackgroundWorker and a ShrinkWrapArguments gets a null reference here rather
            // than a cast error.
            var args = e.Argument as ShrinkWrapArguments;
            var w = sender as BackgroundWorker;

            // Progress is routed through the worker so the reconstruction can report back to the
            // UI thread while it runs.
            var progress = new IwProgressPrinter(w);
            progress.SetCurrentOuterTask("Shrink Wrap", 0.0, 100.0);

            // The inner task spans 2 to 85 of the 0 to 100 outer range, matching the 2 percent
            // reported just below.
            progress.SetCurrentTask("Initializing", 2.0, 85.0);
            w.ReportProgress(2, "Initializing");
            IwPolyBrep quaddedMesh;
            IwQuadWrapWithOccTree.ReconstructSWPolyBrep(args.inputBrep, args.dropPointsToMesh,
                args.shrinkWrapPercentage,
                args.quadWrapRefinements, args.concaveRepaving, progress, out quaddedMesh);

            // The result is handed back through the shared argument object, because the DoWork
            // handler has no other return path to the caller.
            args.resultQuadMesh = quaddedMesh;
        }

        /// <summary>
        ///     Executes this command, returning a result, which tells the executive what type commands to invalidate.
        /// </summary>
        /// <returns>The execution result</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Without a preview the mesh is left untouched and the executive is told there was
            // nothing to invalidate.
            if (ShowPreview)
            {
                SubDExec.Invalidate(ValidationTypes.None);
                SubDExec.Invalidate(ValidationTypes.None);

                try
                {
                    GlobalCore.UICallback.SetBusyCursor();
                    // All three tweakers are reset before the control mesh is replaced, since
                    // tweak tables built for the old mesh do not apply to the new one.
                    SubDExec.RefMeshConstraintTweakerReset();
                    SubDExec.LevelOfDetailTweakerReset();
                    SubDExec.BrepConstraintTweakerReset();

                    //lets do the quadize but with GPU panels
                    var refGeom = SubDExec.ReferenceGeometry as IwMeshClassReferenceGeometryContainer;
                    // The reference geometry is cast with "as"; if it is not a mesh container
                    // refGeom is null and no quadize is run.
                    IwMesh refMesh = refGeom != null ? refGeom.Mesh : null;

                    var quadDescriptor = new UICallbackClass.QuadizeWithCurvatureInfo();
                    quadDescriptor.m_meshToQuadize = refMesh;
                    quadDescriptor.m_quadizedResult = null;
                    // An absolute size of zero leaves the quad size to the percentage below; with
                    // the default of 2.0 the quads are sized at 2 percent.
                    quadDescriptor.m_quadSizeAbsolute = 0.0;
                    quadDescriptor.m_quadSizePercentage = QuadWrapPercentage.PercentValue;
                    quadDescriptor.m_useNewQuadWrap = false;
                    quadDescriptor.m_useExosideQuadwrap = true;
                    quadDescriptor.m_notASolid = NotASolid;
                    quadDescriptor.m_convertToFiveSided = true;
                    quadDescriptor.m_creaseAngle = CreaseAngle.InDegrees();
                    if (refGeom != null)
                        GlobalCore.UICallback.QuadizeWithCurvature(quadDescriptor);

                    // If quadizing produced nothing, the existing control mesh stays in place and
                    // is still constrained below.
                    if (quadDescriptor.m_quadizedResult != null)
                    {
                        //control mesh is now a quadized result
                        quadDescriptor.m_quadizedResult.IDMappersClear();
                        quadDescriptor.m_quadizedResult.IDMappersGenerateUniqueIDs();
                        SubDExec.ControlMesh = quadDescriptor.m_quadizedResult;
                        SubDExec.SubDConversionType = IwSSExec.SubDConversionType.OneToOneNurbs;
                    }

                    //constrain every vertex to the surface that you've generated
                    if (null != refGeom)
                    {
                        // Every vertex of the current control mesh is marked, whether or not the
                        // quadize step replaced it.
                        IwTArray<IwPolyVertex> verts = SubDExec.ControlMesh.GetPolyVertices();
                        if (verts.Size > 0)
                        {
                            for (int i = 0; i < verts.Size; i++)
                            {
                                verts[i].IsConstrainedToReference = true;
                            }
                        }
                    }
                }
                finally
                {
                    // Runs even if quadizing throws, so the busy cursor is never left on screen.
                    GlobalCore.UICallback.SetDefaultCursor();
                }

                return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        /// <summary>
        ///     Undoes the process of this command.
        /// </summary>
        /// <param name="change">The StackChangeType</param>
        /// <returns>The Control Mesh Undo</returns>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The vertex snap is undone before the quad wrap, reversing the order the mesh changes
            // were made in.
            if (m_snapVerts != null)
                m_snapVerts.Undo(SubDExec.ControlMesh);
            if (m_quadWrapPMO != null)
                m_quadWrapPMO.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry |
                   GeomOperationTypes.Geometry |
                   GeomOperationTypes.GraphicalChangeOnly;
        }


        /// <summary>
        ///     Returns a string of details pertaining the the individual command name.
        /// </summary>
        /// <returns>The command name</returns>
        public override string GetName()
        {
            return "Quad Wrap";
        }

        /// <summary>
        ///     This class is used for the BackgroundWorker to store argument data from class variables, because BackgroundWorker
        ///     runs off the main thread. Lacking this would prevent the command from working properly, as it was using class
        ///     instance variables locally accessible while the BackgroundWorker operated off thread.
        /// </summary>
        public class ShrinkWrapArguments : BackgroundWorker
        {
            /// <summary>
            /// Despite the name this holds an IwMesh, which is what ReconstructSWPolyBrep receives
            /// as its input.
            /// </summary>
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
    }
}
