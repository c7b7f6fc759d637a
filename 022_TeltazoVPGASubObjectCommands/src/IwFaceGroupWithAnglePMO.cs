/*
 * Wraps a SelectionCmd as a poly modeling operation. Execute builds a SelectionCmd from the stored
 * SubDExecutive and seed face selection and runs it, and Undo steps that command back. Update does
 * nothing, and none of the three methods reads its polyBrep argument.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Xml;
using System;
using Teltazo.SolidsSharp.Polygon;
using System.Windows;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwFaceGroupWithAnglePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Because this field is not serialized, it is null after deserialization until it is set
        /// again.
        /// </summary>
        [NonSerialized]
        private PolyFaceSelection m_faceSel; //Seed faces for group with angle selection
        private SubDExecutive m_subd = null;
        private SelectionCmd sel;

        public IwFaceGroupWithAnglePMO(SubDExecutive subd, PolyFaceSelection fSel)
        {
            m_subd = subd;
            m_faceSel = fSel;

        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            sel = new SelectionCmd(m_subd, m_faceSel);
            sel.Execute();

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            // Undo does nothing if Execute never ran, because sel is only assigned in
            // ExecuteCommandInternal.
            if(sel != null)
                sel.Undo(CommandStack.StackChangeType.MoveBack);

            return IwModelerErrorCodes.Success;
        }
    }
}
