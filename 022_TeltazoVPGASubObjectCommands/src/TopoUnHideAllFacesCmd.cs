/*
 * Shows every hidden face of the SubD control mesh through an IwUnHideAllFacesPMO that needs no
 * input. Execute creates and runs it and asks for a full update; undo calls Undo on that same
 * instance, which therefore has to exist from a prior execute.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoUnHideAllFacesCmd : SubDCommand
    {
        /// <summary>
        /// Set on each execute and used by undo and disposal.
        /// </summary>
        private IwUnHideAllFacesPMO m_unHideAllFacesCMD;

        public TopoUnHideAllFacesCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && this.m_unHideAllFacesCMD != null)
                {
                    //Dispose CMD here
                    this.m_unHideAllFacesCMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoUnHideAllFacesCmd(this.SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            this.m_unHideAllFacesCMD = new IwUnHideAllFacesPMO();
            //call execute on instance
            this.m_unHideAllFacesCMD.ExecuteCommand(this.SubDExec.ControlMesh);
            // A full update is requested, since any number of faces may have reappeared.
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reports All, wider than execute's ForceFullUpdate.
            this.m_unHideAllFacesCMD.Undo(this.SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Unhide;
        }
    }
}
