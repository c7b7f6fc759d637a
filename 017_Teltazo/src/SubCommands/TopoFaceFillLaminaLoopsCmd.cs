/*
 * Fills the open boundary loops picked out by the current selection with new faces on the SubD
 * control mesh, and selects those faces. ExecuteInternal creates and runs the fill operation
 * object. UndoInternal, GetNewFaces and Dispose then use that object, so they have no effect
 * before ExecuteInternal has run.
 */
namespace Teltazo.SubCommands
{
    using System;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.SolidsSharp.Core.Persistence;

    [Serializable]
    [PersistedContract("psiw.subcommands.topofacefilllaminaloopscmd", 1)]
    public class TopoFaceFillLaminaLoopsCmd : SubDCommand
    {
        /// <summary>
        /// Field 1 of the persisted contract; stays null until ExecuteInternal runs.
        /// </summary>
        [PersistedField(1)]
        private IwFillLaminaLoopsPMO m_fillLaminaLoopsCMD;

        public TopoFaceFillLaminaLoopsCmd(SubDExecutive executive)
            : base(executive)
        {
        }
        protected override void Dispose(bool disposing)
        {
            // A second Dispose call does nothing, and base.Dispose runs only once, after the owned
            // fill object is released when disposing is true.
            if (IsDisposed == false)
            {
                if (disposing == true)
                {
                    // Dispose of command object.
                    if (m_fillLaminaLoopsCMD != null)
                    {
                        m_fillLaminaLoopsCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> selectedLaminaEdges = null;

            // Handle selection
            if (SubDExec.CurrentSelection is PolyEdgeSelection)
            {
                // An edge selection contributes the edges surrounding it; any other selection
                // contributes its own poly edges.
                selectedLaminaEdges = SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
            }
            else
            {
                selectedLaminaEdges = SubDExec.CurrentSelection.GetPolyEdges();
            }

            IwTArray< IwPolyEdge > laminaEdgesArray = new IwTArray<IwPolyEdge>(); // will contain the starting edges - the edges that are laminar
            int numLaminaEdges = 0;
            foreach (IwPolyEdge selectedEdge in selectedLaminaEdges)
            {
                // Only lamina edges become seeds for the fill; numLaminaEdges adds the size of the
                // lamina loop through each seed, so a loop holding two selected edges is counted
                // twice.
                if (selectedEdge.IsLamina()) // is it laminar?
                {
                    laminaEdgesArray.Add(selectedEdge);
                    IwTArray<IwPolyEdge> allLaminarEdges = new IwTArray<IwPolyEdge>();
                    SubDExec.ControlMesh.GetLaminaEdges(allLaminarEdges);
                    IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
                    IwPolyBrep.FindLaminaLoop(allLaminarEdges, selectedEdge, loopEdges, true);
                    numLaminaEdges += loopEdges.Size;
                }
            }

            // The fill runs on the live control mesh and stays in the field so undo can reverse
            // this same operation.
            m_fillLaminaLoopsCMD = new IwFillLaminaLoopsPMO(laminaEdgesArray, false);
            m_fillLaminaLoopsCMD.ExecuteCommand(SubDExec.ControlMesh);

            GeomCommandExecutionResult results = new GeomCommandExecutionResult(GeomOperationTypes.Topology);

            // Every face the fill created goes into a fresh face selection returned with a
            // Topology result; an empty fill gives an empty selection.
            var newFaceSelection = new PolyFaceSelection(SubDExec);
            foreach (IwPolyFace face in m_fillLaminaLoopsCMD.newFaces)
            {
                newFaceSelection.Add(face);
            }
            results.NewSelection = newFaceSelection;

            return results;
        }

        public IwTArray<IwPolyFace> GetNewFaces()
        {
            // Returns a new array built from the fill's faces, or null before ExecuteInternal has
            // run.
            if (m_fillLaminaLoopsCMD != null)
            {
                return new IwTArray<IwPolyFace>(m_fillLaminaLoopsCMD.newFaces);
            }

            return null;
        }

        /// <summary>
        /// Undo the command
        /// </summary>
        /// <param name="change">Type of Undo Redo Action</param>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_fillLaminaLoopsCMD != null)
            {
                // Reverses the fill on the control mesh; without a prior execute nothing changes
                // but the same flags are returned.
                m_fillLaminaLoopsCMD.Undo(SubDExec.ControlMesh);
            }
            return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
        }

        public override string GetName()
        {
            return "Face Fill";
        }
    }
}
