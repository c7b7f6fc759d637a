/*
 * Sews the faces around the current selection, using a tolerance derived from the SewStrength
 * parameter, and then selects the faces the sew operation reports. The stored sew operation is
 * what UndoInternal reverses and Dispose releases.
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
    public class TopoSewSelectedCmd : InteractiveCommand
    {
        private IwSewSubsetPMO m_sewCMD;
        /// <summary>
        /// The value is stored through GetValue/SetValue under the name SewStrength, with a default
        /// of 10 and a step of 1.
        /// </summary>
        [Param(Title = "SewStrength", Default = 10.0, Inc = 1.0),DialogDefaultable]
        public double SewStrength
        {
            get { return GetValue<double>("SewStrength"); }
            set { SetValue("SewStrength", value, true); }
        }
        public TopoSewSelectedCmd(SubDExecutive executive) : base(executive)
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

        public override AbstractSubObjectCommand Copy()
        {
            TopoSewSelectedCmd newCmd = new TopoSewSelectedCmd(SubDExec);
            return newCmd;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            //Makes sure we recompute the control mesh normals
            // Make sure to not to recompute the reference geometry when executing this. Setting it to ReferenceGeometrySimulation Status.Invalid and Real Status.
            SubDExec.Invalidate(ValidationTypes.GNodeTemporaryDataValid);
            SubDExec.Invalidate(ValidationTypes.GNodeControlMeshValid);

            IwTArray<IwPolyFace> selectedFaces = SubDExec.CurrentSelection.GetFacesAdjacentToSelection();
            // The weight scales the strength nonlinearly around 10. A strength of 14 gives a
            // weight of sqrt(5), so tol is about 31.3 and the sew tolerance about 0.0313. A
            // strength of 10 gives 0.01. A strength of 5 gives a weight of sqrt(1/6), so tol is
            // about 2.04 and the tolerance about 0.00204.
            double weight = 1;
            if (SewStrength > 10)
            {
                weight = Math.Sqrt(1 + (SewStrength - 10));
            }
            else if (SewStrength < 10)
            {
                weight = Math.Sqrt(1 / (11 - SewStrength));
            }
            double tol = (SewStrength * weight);
            m_sewCMD = new IwSewSubsetPMO(selectedFaces, tol / 1000);
            m_sewCMD.ExecuteCommand(SubDExec.ControlMesh);
            GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
            //Update the selection to be the resulting faces.
            PolyFaceSelection newSelection = new PolyFaceSelection(SubDExec);
            // The new selection lists the faces held by the sew operation after it runs, replacing
            // the original selection.
            foreach (IwPolyFace selF in m_sewCMD.m_selectedFaces)
            {
                newSelection.Add(selF);
            }
            ret.NewSelection = newSelection;
            return ret;
        }

        /// <summary>
        /// Reverses the stored sew on the control mesh, which requires ExecuteInternal to have
        /// created it.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_sewCMD.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.SewSelected;
        }
    }
}
