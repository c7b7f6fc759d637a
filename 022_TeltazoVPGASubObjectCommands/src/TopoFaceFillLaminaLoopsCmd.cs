/*
 * Fills lamina (open boundary) loops of the control mesh with new faces. ExecuteInternal collects
 * candidate edges from the current selection, keeps the lamina ones and checks the loop through
 * each one. It then runs a single IwFillLaminaLoopsPMO on SubDExec.ControlMesh and selects the new
 * faces. The fill command is kept in m_fillLaminaLoopsCMD for UndoInternal and GetNewFaces.
 */
using System;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Tolerance;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Pmo.PolyModeler;
using Teltazo.SolidsSharp.Pmo.Base;


namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class TopoFaceFillLaminaLoopsCmd : SubDCommand
    {
        /// <summary>
        /// Set by ExecuteInternal and read afterwards by undo and GetNewFaces; it is null until the
        /// command has run.
        /// </summary>
        IwFillLaminaLoopsPMO m_fillLaminaLoopsCMD;
        public TopoFaceFillLaminaLoopsCmd(SubDExecutive executive) : base(executive)
        {
        }
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                #region code
                if (disposing) 
                {
                    if (m_fillLaminaLoopsCMD != null)
                        m_fillLaminaLoopsCMD.Dispose();
                }
                base.Dispose(disposing);
                #endregion
            }
        }
        public override AbstractSubObjectCommand Copy()
        {
            return new TopoFaceFillLaminaLoopsCmd(this.SubDExec);
        }
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> edgesToAddFaces;

            // An edge selection supplies the edges surrounding it; any other selection type
            // supplies its own edges.
            if (this.SubDExec.CurrentSelection is PolyEdgeSelection)
                edgesToAddFaces = this.SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
            else
                edgesToAddFaces = this.SubDExec.CurrentSelection.GetPolyEdges();

            IwTArray<IwPolyEdge> edgesFilled = new IwTArray<IwPolyEdge>();

            // For each edge, if we havent done it then 
            // Find Eseq, and find the size of the loop 
            int numEdgesToFill = 0;
            foreach (var edge in edgesToAddFaces)
            {
                if (!edge.IsLamina())
                    continue;
                
                edgesFilled.Add(edge);
                IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
                // The mesh's full lamina edge list is fetched again for every lamina edge and
                // searched for the loop containing that edge.
                this.SubDExec.ControlMesh.GetLaminaEdges(laminaEdges);
                IwTArray<IwPolyEdge> foundLaminaLoop = new IwTArray<IwPolyEdge>();
                IwPolyBrep.FindLaminaLoop(laminaEdges, edge, foundLaminaLoop, true);
                // Each loop's edge count must be a multiple of four: a 6-edge loop trips the
                // ASSERTION_FAILED check, while an 8-edge loop passes.
                THROW(foundLaminaLoop.Size % 4 != 0, IW_SP_ERROR.ASSERTION_FAILED);
                numEdgesToFill += foundLaminaLoop.Size;
            }

            m_fillLaminaLoopsCMD = new IwFillLaminaLoopsPMO(edgesFilled, false);
            m_fillLaminaLoopsCMD.ExecuteCommand(this.SubDExec.ControlMesh);

            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

            {
                // Every face created by the fill is selected; with no new faces the result carries
                // an empty selection.
                PolyFaceSelection selection = new PolyFaceSelection(this.SubDExec);

                foreach (IwPolyFace f in m_fillLaminaLoopsCMD.newFaces)
                {
                    selection.Add(f);
                }

                result.NewSelection = selection;
            }

            return result;
        }
        public IwTArray<IwPolyFace> GetNewFaces()
        {
            if (m_fillLaminaLoopsCMD != null)
            {
                // Returns null before the command has run; otherwise it returns a new array built
                // from the fill's faces.
                return new IwTArray<IwPolyFace>(m_fillLaminaLoopsCMD.newFaces);
            }

            return null;
        }
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo is skipped when ExecuteInternal never ran, and the All update type is reported
            // either way.
            if (m_fillLaminaLoopsCMD != null)
                m_fillLaminaLoopsCMD.Undo(this.SubDExec.ControlMesh);

            return GeomOperationTypes.All;
        }
        public override string GetName()
        {
            return VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceFill;
        }
    }
}
