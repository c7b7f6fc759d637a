/*
 * Tapers the selected SubD vertices with the deformer held in taperDeformer, which must be
 * assigned before ExecuteInternal runs. ExecuteInternal passes each selected vertex point through
 * the deformer and collects the offsets. It applies them with one IwMoveVerticesPMO, snaps to
 * reference or symmetry planes and refreshes normals. UndoInternal reverses that stored operation
 * and Dispose releases it. The taper parameters are stored by property name through GetValue and
 * SetValue.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands

{
    /// <summary>
    /// Applies the taper settings to the selected SubD vertices.
    /// </summary>
    [PersistedContract("psiw.subcommands.taperselectedcmd", 1), Serializable]
    public class TaperSelectedCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Holds the move operation from the last execute, for undo and disposal.
        /// </summary>
        [field: PersistedField(1)]
        protected IwMoveVerticesPMO taperOperation { get; set; }
        /// <summary>
        /// Not created by the constructor; ExecuteInternal calls DeformPoint on it, so it must be
        /// set before then.
        /// </summary>
        [PersistedField(2)]
        public IwTaperDeformer taperDeformer;
        /// <summary>
        /// Range -0.9 to 10 with steps of 0.01, as the attribute declares.
        /// </summary>
        [Param(Title = "Taper Amount", Default = 0.0, Min = -0.9, Max = 10, Inc = 0.01), DialogDefaultable()]
        public double TaperAmount
        {
            get { return GetValue<double>("TaperAmount"); }
            set { SetValue("TaperAmount", value); }
        }

        [Param(Title = "Taper Strength", Default = 0, Min = -0.8, Max = 3, Inc = 0.1), DialogDefaultable()]
        public double TaperCurveStrength
        {
            get { return GetValue<double>("TaperCurveStrength"); }
            set { SetValue("TaperCurveStrength", value); }
        }

        [Param(Title = "TaperCurveType", Default = IwTaperCurveType.Bezier), DialogDefaultable()]
        public IwTaperCurveType TaperCurveType
        {
            get { return GetValue<IwTaperCurveType>("TaperCurveType"); }
            set { SetValue("TaperCurveType", value); }
        }

        [Param(Title = "Taper Direction", Default = IwTaperAxisToggle.XAxisYTaper), DialogDefaultable()]
        public IwTaperAxisToggle TaperDirection
        {
            get { return GetValue<IwTaperAxisToggle>("TaperDirection"); }
            set { SetValue("TaperDirection", value); }
        }

        [Param(Title = "Switch Taper Direction", Default = false), DialogDefaultable()]
        public bool SwitchTaperDirection
        {
            get { return GetValue<bool>("SwitchTaperDirection"); }
            set { SetValue("SwitchTaperDirection", value); }
        }

        public TaperSelectedCmd(AbstractExecutive executive) : base(executive)
        {
        }

        public override string GetTypeName()
        {
            return "Taper";
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Taper_32.png");
        }



        /// <summary>
        /// Releases the stored move operation once, guarded by IsDisposed, and only on the
        /// disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (taperOperation != null)
                        taperOperation.Dispose();
                }
                base.Dispose(disposing);
            }
        }




        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (SubDExec != null)
            {
                Dictionary<IwPolyVertex, IwVector3d> vertMovements = new Dictionary<IwPolyVertex, IwVector3d>();

                foreach (IwPolyVertex pv in SubDExec.CurrentSelection.GetPolyVertices())
                {
                    // Each offset is the deformed point minus the current point, so applying it
                    // moves the vertex onto its tapered position.
                    var p = taperDeformer.DeformPoint(pv.Point) - pv.Point;
                    // Dictionary.Add throws if the selection lists the same vertex twice.
                    vertMovements.Add(pv, p);
                }

                // Kept so that UndoInternal can reverse exactly these moves.
                taperOperation = new IwMoveVerticesPMO(vertMovements, false);
                taperOperation.ExecuteCommand(SubDExec.ControlMesh);

                // Snapping runs after the move, on the same movement set, and normals are then
                // refreshed for the new shape.
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertMovements);

                SubDExec.ControlMesh.UpdateNormalInformation(null);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
        }
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // With no stored operation the mesh is left unchanged, yet geometry and topology
            // changes are still reported.
            if (taperOperation != null)
            {
                taperOperation.Undo(SubDExec.ControlMesh);
                SubDExec.ControlMesh.UpdateNormalInformation(null);
            }
            return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
        }

        protected override bool CanUpdateInPlace()
        {
            // Returns false, so this command offers no in-place update.
            return false;
        }
        public override string GetName() => "Taper";
    }
}
