/*
 * Sews the whole SubD control mesh in one operation that needs no selection. The operation is kept
 * in a field so UndoInternal can reverse it and Dispose can release it.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoSewCmd : SubDCommand
    {
        private IwSewTopologyPMO m_sewCMD;
        public TopoSewCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_sewCMD != null)
                    {
                        m_sewCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

		/// <summary>
		/// The copy has no sew operation until it executes.
		/// </summary>
		public override AbstractSubObjectCommand Copy()
		{
			TopoSewCmd newCmd = new TopoSewCmd(SubDExec);
			return newCmd;
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			//Makes sure we recompute the control mesh normals
			// Make sure to not to recompute the reference geometry when executing this. Setting it to ReferenceGeometrySimulation Status.Invalid and Real Status.
			SubDExec.Invalidate(ValidationTypes.GNodeTemporaryDataValid);
			SubDExec.Invalidate(ValidationTypes.GNodeControlMeshValid);

			IwTArray<IwPolyVertex> rest = new IwTArray<IwPolyVertex>();
			SubDExec.ControlMesh.GetPolyVertices(rest);
			// The sew operation is built with no arguments and works on the mesh passed to
			// ExecuteCommand.
			m_sewCMD = new IwSewTopologyPMO();
			m_sewCMD.ExecuteCommand(SubDExec.ControlMesh);

			GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
			return ret;
		}

		/// <summary>
		/// Uses the stored operation directly, so ExecuteInternal must have run first.
		/// </summary>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			m_sewCMD.Undo(SubDExec.ControlMesh);
			return GeomOperationTypes.All;
		}


		public override string GetName()
		{
			return Strings.CommandLabels.SewAll;
		}
    }
}
