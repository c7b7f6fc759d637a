/*
 * Applies a prepared set of vertex offsets to the SubD control mesh as one undoable move.
 * CurrentVertexMove maps vertex ids to offset vectors, and ExecuteInternal resolves each id to a
 * vertex of the current control mesh and runs one IwMoveVerticesPMO. Snapping is applied when a
 * reference, symmetry or brep constraint is active, then normals are refreshed and Invalidate is
 * called on the executive. UndoInternal reverses that operation, then disposes and clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [PersistedContract(("psiw.subcommands.curvedeformcmd"), 1), Serializable]
    public class CurveDeformCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Set by ExecuteInternal; UndoInternal reverses it and then disposes and clears it.
        /// </summary>
        [field: PersistedField(1)]
        protected IwMoveVerticesPMO MoveOperation { get; set; }
        
        /// <summary>
        /// Dialog parameter stored by name through GetValue and SetValue; Min 3 sets the smallest
        /// control point count.
        /// </summary>
        [Param(Title = "Control Points", Default = 4, Min = 3, Inc = 1), DialogDefaultable()]
        public int ControlPoints
        {
            get { return GetValue<int>("ControlPoints"); }
            set { SetValue("ControlPoints", value); }
        }

        [Param(Title = "Snap To Curve", Default = false), DialogDefaultable()]
        public bool SnapToCurve
        {
            get { return GetValue<bool>("SnapToCurve"); }
            set { SetValue("SnapToCurve", value); }
        }

        public static string GetCommandName()
        {
            return "Curve Deform";
        }

        public static string GetToolTip()
        {
            return "Deform the Sub-D Vertices using a NURBS Curve as the Guide.";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Curve_Deform_32.Dark.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Curve_Deform_32.Dark.png");
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }
        public override Uri GetURI()
        {
            return CurveDeformCmd.GetURI32Resource();
        }
        /// <summary>
        /// Maps mesh vertex ids to offset vectors; it must be set before ExecuteInternal, which
        /// iterates over it.
        /// </summary>
        [field: PersistedField(2)]
        public Dictionary<int, IwVector3d> CurrentVertexMove { get; set; }

        public CurveDeformCmd(AbstractExecutive executive) : base(executive)
        { }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (MoveOperation != null)
                        MoveOperation.Dispose();
                }
                base.Dispose(disposing);
            }
        }


        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            Dictionary<IwPolyVertex, IwVector3d> vertMovements = new Dictionary<IwPolyVertex, IwVector3d>();

            // Ids are resolved against the current control mesh at execute time, so the stored
            // ids, not vertex objects, define the move.
            foreach (KeyValuePair<int, IwVector3d> entry in CurrentVertexMove)
            {
                IwPolyVertex v = SubDExec.ControlMesh.IDMappersGetPolyVertex(entry.Key);
                IwVector3d p = entry.Value;
                // Dictionary.Add throws if two ids resolve to the same vertex.
                vertMovements.Add(v, p);
            }

            if (SubDExec != null)
            {
                MoveOperation = new IwMoveVerticesPMO(vertMovements, false);
                MoveOperation.ExecuteCommand(SubDExec.ControlMesh);
            }

            // Snapping is applied only when reference, symmetry or brep constraints are in effect.
            if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || SubDExec.ConstraintBrep != null)
            {
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertMovements);
            }
            SubDExec.ControlMesh.UpdateNormalInformation(null);

            AbsExec.Invalidate(ValidationTypes.None);
            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Topology); 
        }
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (MoveOperation != null)
            {
                MoveOperation.Undo(SubDExec.ControlMesh);
                SubDExec.ControlMesh.UpdateNormalInformation(null);

                // Clearing the operation after undo makes a second undo do nothing and lets
                // Dispose skip it.
                MoveOperation.Dispose();
                MoveOperation = null;
            }
            return GeomOperationTypes.Geometry | GeomOperationTypes.Topology; 
        }
        protected override bool CanUpdateInPlace()
        {
            // Returns true, reporting that this command supports in-place updates.
            return true;
        }
        public override string GetName()
        {
            return "Curve Deform";
        }
    }
}
