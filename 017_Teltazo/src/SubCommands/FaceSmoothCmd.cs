/*
 * Applies brush-style smoothing to the SubD control mesh, limited to a stored set of faces when
 * one exists. SetFaceSelection captures the current face selection as unique IDs, which are
 * persisted with the command. ExecuteInternal maps those IDs back to faces and creates the
 * smoothing operator on first run. It then sets the radius and strength on the operator and runs
 * it on the control mesh. UndoInternal reverses the change through that same operator instance, so
 * the operator has to outlive the execution.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// An interactive command to perform a relaxation head to smooth subd faces and remove lumpiness
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.facesmoothcmd", 1)]
    public class FaceSmoothCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Smoothing operator, created lazily by ExecuteInternal and reused by UndoInternal;
        /// disposed with the command.
        /// </summary>
        [PersistedField(2)]
        protected IwSmoothFacesPMO m_smooth;

        /// <summary>
        /// Face selection stored as unique IDs rather than face references, so it can be persisted
        /// and resolved against the control mesh at execution time.
        /// </summary>
        [PersistedField(3)]
        private IwTArray<int> m_selectedFaceIds;

        [Param(Title = "Brush Radius", Default = 50.0d, Inc = 5.0d)]
        [DialogDefaultable]
        public double RadiusInPixels
        {
            get { return GetValue<double>("RadiusInPixels"); }
            set { SetValue("RadiusInPixels", value, true); }
        }

        [Param(Title = "Strength", Default = .30d, Inc = 0.10d)]
        [DialogDefaultable]
        public double Strength
        {
            get { return GetValue<double>("Strength"); }
            set { SetValue("Strength", value, true); }
        }

        /// <summary>
        /// Model-space length of one screen pixel, set from outside; it turns the pixel brush
        /// radius into a model distance and is persisted so replay uses the recorded scale.
        /// </summary>
        [field: PersistedField(1)]
        public double OnePixelSize { get; set; }

        public static string GetCommandName()
        {
            return "Paint Relax";
        }

        public static string GetToolTip()
        {
            return "Relaxes surface by smoothing faces interactively. [SubD command: works on selected faces]";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_RelaxPaint_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_RelaxPaint_24.png");
        }

        public override string GetTypeName()
        {
            return FaceSmoothCmd.GetCommandName();
        }

        public override Uri GetURI()
        {
            return FaceSmoothCmd.GetURI32Resource();
        }

        public FaceSmoothCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    if (m_smooth != null)
                    {
                        m_smooth.Dispose();
                    }
                    if (m_selectedFaceIds != null)
                    {
                        m_selectedFaceIds.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);

            // Stays null when no face IDs were stored; the operator then receives null as its face
            // list.
            IwTArray<IwPolyFace> facesToSmooth = null;
            // Convert selected face IDs back to IwPolyFace pointers for the PMO
            if (m_selectedFaceIds != null && m_selectedFaceIds.Size > 0)
            {
                facesToSmooth = new IwTArray<IwPolyFace>();
                for (int i = 0; i < m_selectedFaceIds.Size; i++)
                {
                    IwPolyFace face = SubDExec.ControlMesh.IDMappersGetPolyFace(m_selectedFaceIds[i]);
                    if (face != null)
                    {
                        facesToSmooth.Add(face);
                    }
                    else
                    {
                        // An ID that no longer resolves to a face aborts the execution instead of
                        // smoothing a partial set.
                        throw new IwException();
                    }
                }
            }

            IwReferenceGeometryContainer refGeom = SubDExec.ReferenceGeometry;
            // Built only on the first execution; reference geometry is passed only when the mesh
            // is constrained to reference geometry or has a constraint brep.
            if (m_smooth == null)
            {
                if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.ConstraintBrep != null)
                {
                    m_smooth = new IwSmoothFacesPMO(refGeom);
                }
                else
                {
                    m_smooth = new IwSmoothFacesPMO(null);
                }
            }
            m_smooth.facesToSmooth = facesToSmooth;
            // Brush radius in pixels times pixel size, for example 50 × 0.2 = 10 model units.
            m_smooth.radius = RadiusInPixels * OnePixelSize;
            m_smooth.strength = Strength;

            m_smooth.ExecuteCommand(SubDExec.ControlMesh);

            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.None | GeomOperationTypes.Geometry);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Requires a prior ExecuteInternal, since m_smooth is created there.
            m_smooth.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.GraphicalChangeOnly;
        }

        public override string GetName()
        {
            return "Thicken";
        }

        public void SetFaceSelection()
        {
            // Reuses the existing array by resetting it, so repeated calls replace the stored
            // selection rather than append to it.
            if (m_selectedFaceIds == null)
            {
                m_selectedFaceIds = new IwTArray<int>();
            }
            else
            {
                m_selectedFaceIds.ReSet();
            }
            // Requires the current selection to be a PolyFaceSelection; the `as` cast yields null
            // for any other selection type.
            IwTArray<IwPolyFace> selFaces = (SubDExec.CurrentSelection as PolyFaceSelection).GetSelectedFaces();
            for (int p = 0; p < selFaces.Size; p++)
            {
                m_selectedFaceIds.Add(selFaces[p].UniqueId);
            }
        }
    }
}
