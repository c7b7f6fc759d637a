/*
 * Records which sketch vertices or edges are selected when the command begins, storing them as
 * persisted GUID lists. After the subclass edits the sketch, one of the FinishExecuteInternal
 * overloads re-solves the sketch and builds the selection to show. If solving fails, that overload
 * returns without any selection. Undo rebuilds the sketch from the data held in the undo stream
 * rather than removing individual objects.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable(), PersistedContract("psiw.solidsharp.sketch.abstractnoninteractivesketchingcmd", version: 1)]
    public abstract class AbstractNonInteractiveSketchingCmd : AbstractSketchSubObjectCmd
    {
        /// <summary>
        /// Both GUID lists start out null and are created on first read through EdgeIDs or VertIDs,
        /// so those getters never return null.
        /// </summary>
        [PersistedField(1)]
        private IwTArray<Guid> m_edgeIDs;
        [PersistedField(2)]
        private IwTArray<Guid> m_vertIDs;

        public IwTArray<Guid> EdgeIDs
        {
            get
            {
                if (m_edgeIDs == null)
                {
                    m_edgeIDs = new IwTArray<Guid>();
                }
                return m_edgeIDs;
            }
        }

        /// <summary>
        /// Always returns true for this command family, whatever state the instance is in.
        /// </summary>
        public override bool HasBackPointerConstructor()
        {
            return true;
        }
        

        public IwTArray<Guid> VertIDs
        {
            get
            {
                if (m_vertIDs == null)
                {
                    m_vertIDs = new IwTArray<Guid>();
                }
                return m_vertIDs;
            }
        }

        public AbstractNonInteractiveSketchingCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        /// <summary>
        /// Begin state of this command.
        /// </summary>
        /// 
        public void BeginExecuteInternal()
        {
            // With no executive, nothing is recorded and both lists keep whatever they held
            // before.
            if (SketchExec == null)
            {
                return;
            }

            IwTArray<IwSketchVertex> selectedVertices = SketchExec.GetSelectedSketchVertices();
            IwTArray<IwSketchEdge> selectedEdges = SketchExec.GetSelectedSketchEdges();
            
            // Vertices take priority over edges: with 2 vertices and 3 edges selected, VertIDs
            // gains 2 GUIDs and EdgeIDs gains none. Entries are appended, so calling this twice
            // records each GUID twice.
            if (selectedVertices != null && selectedVertices.Size > 0)
            {
                foreach (IwSketchVertex v in selectedVertices)
                {
                    VertIDs.Add(v.UniqueGUID);
                }
            }
            else if (selectedEdges != null && selectedEdges.Size > 0)
            {
                foreach (IwSketchEdge e in selectedEdges)
                {
                    EdgeIDs.Add(e.UniqueGUID);
                }
            }
        }

        /// <summary>
        /// Expects the subclass to have already changed the sketch. It solves first and builds a
        /// selection of the given integer ids under the given topology type only if the solve
        /// succeeds. A null or empty ids list still yields a full result, just without
        /// NewSelection.
        /// </summary>
        public GeomCommandExecutionResult FinishExecuteInternal(IwTArray<int> ids, TopologyType type)
        {
            GeomCommandExecutionResult retVal = new GeomCommandExecutionResult(GeomOperationTypes.All);

            // Updates nonDrivingConstraints, DOF of unconstrained primitives and does solve.
            SolverResultFlag sketchFlag = GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch);

            // A failed solve reports only a graphical and topology change and skips building a
            // selection.
            if (sketchFlag != SolverResultFlag.Ok)
            {
                retVal = new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.Topology);
                return retVal;
            }
            if (ids != null && ids.Size > 0)
            {
                AbstractSketchSelection newSelection = AbstractSketchSelection.CreateSelection(SketchExec, type);

                foreach (int id in ids)
                {
                    newSelection.Add(id, null);
                }

                retVal.NewSelection = newSelection;
            }

            return retVal;
        }



        /// <summary>
        /// Single-id form of the overload above; once the solve succeeds, it always creates a
        /// one-item selection.
        /// </summary>
        public GeomCommandExecutionResult FinishExecuteInternal(int id, TopologyType type)
        {
            GeomCommandExecutionResult retVal = new GeomCommandExecutionResult(GeomOperationTypes.All);

            // Updates nonDrivingConstraints, DOF of unconstrained primitives and does solve.
            SolverResultFlag sketchFlag = GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch);

            if (sketchFlag != SolverResultFlag.Ok)
            {
                retVal = new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.Topology);
                return retVal;
            }

            AbstractSketchSelection newSelection = AbstractSketchSelection.CreateSelection(SketchExec, type);
            newSelection.Add(id, null);
            retVal.NewSelection = newSelection;

            return retVal;
        }

        /// <summary>
        /// Reports every operation type as changed, whatever the undo direction given in the change
        /// argument.
        /// </summary>
        override protected GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            UpdateSketchFromUndoStream(SketchExec.Sketch);

            return GeomOperationTypes.All;
        }


       
    }
}
