/*
 * Lets sketch-creation commands track the GUIDs of the vertices and edges they create, as well as
 * the ones they refer to, and persists both sets. The helper that creates vertices records only
 * vertices that are actually new. Undo disposes exactly those recorded objects, so geometry that
 * existed before the command survives. When the selection changes, UpdateCommandIfInvalid keeps
 * the recorded command current in one of two ways: it updates in place, or it steps the
 * executive's command stack back and forward. The Finish helpers then turn created objects, GUIDs
 * or ids into the result's new selection.
 */
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable()]
    [PersistedContract("psiw.solidsharp.sketch.abstractpointcollectionsketchingcmd", version: 1)]
    public class AbstractPointCollectionSketchingCmd : AbstractSketchSubObjectCmd
    {
        /// <summary>
        /// NewEdgeIDs and NewVertexIDs list only the geometry this command created; UndoInternal
        /// disposes these entries and then clears both lists.
        /// </summary>
        [PersistedField(1)]
        private IwTArray<Guid> m_newEdgeIDs;
        [PersistedField(2)]
        private IwTArray<Guid> m_newVertIDs;
        /// <summary>
        /// EdgeIDs and VertIDs hold existing geometry the command refers to; within this class they
        /// are only created on demand and disposed.
        /// </summary>
        [PersistedField(3)]
        private IwTArray<Guid> m_edgeIDs;
        [PersistedField(4)]
        private IwTArray<Guid> m_vertIDs;

        public IwTArray<Guid> NewEdgeIDs
        {
            get
            {
                if (m_newEdgeIDs == null)
                {
                    m_newEdgeIDs = new IwTArray<Guid>();
                }
                return m_newEdgeIDs;
            }
        }

        /// <summary>
        /// Filled by GetOrCreateSketchVertex only when it has to create a vertex, never when it
        /// reuses one.
        /// </summary>
        protected IwTArray<Guid> NewVertexIDs
        {
            get
            {
                if (m_newVertIDs == null)
                {
                    m_newVertIDs = new IwTArray<Guid>();
                }
                return m_newVertIDs;
            }
        }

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
 

        public AbstractPointCollectionSketchingCmd(SketchExecutive executive) : base(executive)
        {
        }


        /// <summary>
        /// The four lists and the undo stream are disposed only on an explicit dispose; the base
        /// cleanup runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_edgeIDs?.Dispose();
                m_vertIDs?.Dispose();
                m_newEdgeIDs?.Dispose();
                m_newVertIDs?.Dispose();
                UndoMemStream?.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Commmon Sketching Code

        /// <summary>
        /// Called after n vertices are created.  A closed loop of vertices will have an equal amount of vertices and edges.  
        /// An open curve of vertices will have an amount of edges equal to the amount of vertices minus one
        /// </summary>
        public GeomCommandExecutionResult FinishCommandAndCreateVertexSelection(IwTArray<IwSketchVertex> newVertices)
        {
            // Empty input gives an All result without a selection. Otherwise the first vertex
            // seeds the selection and the rest are added by UniqueId; for example, [v0, v1, v2]
            // seeds with v0 and then adds v1 and v2.
            GeomCommandExecutionResult retVal = new GeomCommandExecutionResult(GeomOperationTypes.All);

            if (newVertices.Size > 0)
            {
                AbstractSketchSelection newSelection;
                newSelection = AbstractSketchSelection.CreateSelection(SketchExec, newVertices.FirstElement);

                for (int i = 1; i < newVertices.Size; i++)
                {
                    newSelection.Add(newVertices[i].UniqueId);
                }
                
                retVal.NewSelection = newSelection;
            }
            return retVal;
        }

        /// <summary>
        /// Edge counterpart of FinishCommandAndCreateVertexSelection, with the same empty-list and
        /// seeding rules.
        /// </summary>
        public GeomCommandExecutionResult FinishCommandAndCreateEdgeSelection(IwTArray<IwSketchEdge> newEdges)
        {
            GeomCommandExecutionResult retVal = new GeomCommandExecutionResult(GeomOperationTypes.All);

            if (newEdges.Size > 0)
            {
                AbstractSketchSelection newSelection;
                newSelection = AbstractSketchSelection.CreateSelection(SketchExec, newEdges.FirstElement);

                for (int i = 1; i < newEdges.Size; i++)
                {
                    newSelection.Add(newEdges[i].UniqueId);
                }
                
                retVal.NewSelection = newSelection;
            }

            return retVal;
        }

        /// <summary>
        /// Reached only when CanUpdateInPlace returns true, so a subclass that returns true there
        /// must override this.
        /// </summary>
        protected virtual GeomOperationTypes UpdateInPlace()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The newly-created primitive must be updated every time a selection changes.  We keep 
        /// the command current by updating it in place, or by backing the sketch action out of 
        /// the undo stream and re-applying it.
        /// </summary>


        public override void UpdateCommandIfInvalid()
        {
            // With no diagnostics hook installed, the update runs directly; otherwise the hook
            // receives this command and the update delegate to run.
            if (SketchCommandDiagnostics.BeginOperation == null)
            {
                UpdateRecordedSketchCommand();
                return;
            }

            SketchCommandDiagnostics.Update(this, UpdateRecordedSketchCommand);
        }

        private void UpdateRecordedSketchCommand()
        {
            // On the in-place path, the mesh is refreshed only when UpdateInPlace reports a change
            // other than None.
            if (CanUpdateInPlace())
            {
                if (UpdateInPlace() != GeomOperationTypes.None)
                {
                    SketchExec.OnMeshModified(GeomOperationTypes.All);
                }
            }
            else
            {
                // Stepping back and then forward re-runs the recorded command against the current
                // state; unlike the in-place path, the mesh is then always refreshed.
                SketchExec.Undo(CommandStack.StackChangeType.MoveBack);
                SketchExec.Redo(CommandStack.StackChangeType.MoveForward);
                SketchExec.OnMeshModified(GeomOperationTypes.All);
            }
        }

        /// <summary>
        /// Reuses the vertex that the creation info resolves to unless it is missing or already
        /// disposed. Only a newly created vertex has its GUID recorded, so undo never deletes a
        /// vertex the command found in place.
        /// </summary>
        public IwSketchVertex GetOrCreateSketchVertex(IwSketch sketch, IwSketchVertexCreationInfo info)
        {
            IwSketchVertex retVal = IwSketchingOperation.GetSketchVertex(sketch, info);
            
            if (retVal != null && retVal.IsDisposed)
            {
                retVal = null;
            }
            if (retVal != null)
                return retVal;

            bool isTemporarySketch = SketchExec.IsTemporarySketch;
            retVal = IwSketchingOperation.CreateSketchVertex(sketch, info, isTemporarySketch);


            NewVertexIDs.Add(retVal.UniqueGUID);

            return retVal;
        }

        /// <see cref="AbstractGeomCommand.UndoInternal"/>
        /// <see cref="CommandStack.MoveBack(bool, bool)"/>
        override protected GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Edges are disposed before the vertices they were built on, and each list is walked
            // from the newest entry to the oldest. ReverseArray changes the list itself, and ReSet
            // then empties it, so a second undo disposes nothing. GUIDs that no longer resolve are
            // skipped.
            if (NewEdgeIDs.Size > 0)
            {
                NewEdgeIDs.ReverseArray();
                for (int i = 0; i < NewEdgeIDs.Size; i++)
                {
                    SketchExec.Sketch.GetEdgeFromGuid(NewEdgeIDs[i])?.Dispose();
                }
                NewEdgeIDs.ReSet();
            }

            if (NewVertexIDs.Size > 0)
            {
                NewVertexIDs.ReverseArray();
                for (int i = 0; i < NewVertexIDs.Size; i++)
                {
                    SketchExec.Sketch.GetVertexFromGuid(NewVertexIDs[i])?.Dispose();
                }
                NewVertexIDs.ReSet();
            }

            SketchExec.Sketch.CleanupInvalidObjects();

            return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.Topology;
        }

        /// <summary>
        /// Creates a new AbstractSketchSelection from the list of geometry Guid's, and populates the result's NewSelection property with it.
        /// </summary>
        /// <param name="ids">Guid's of geometry in the given sketch</param>
        /// <param name="type">TopologyType (Constraint, Vertex, Edge, etc)</param>
        public GeomCommandExecutionResult FinishExecuteInternal(IwTArray<Guid> ids, TopologyType type)
        {
            GeomCommandExecutionResult retVal = new GeomCommandExecutionResult(GeomOperationTypes.All);

            // Updates nonDrivingConstraints, DOF of unconstrained primitives and does solve.
            SolverResultFlag sketchFlag = GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch);

            if (sketchFlag != SolverResultFlag.Ok)
            {
                retVal = new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.Topology);
                return retVal;
            }

            if (ids != null && ids.Size > 0)
            {
                AbstractSketchSelection newSelection = AbstractSketchSelection.CreateSelection(SketchExec, type);

                foreach (var id in ids)
                {
                    if (type == TopologyType.Constraint)
                    {
                         int constraintId = SketchExec.Sketch.GetConstraintFromGuid(id).UniqueId;
                        newSelection.Add(constraintId);
                    }

                    if (type == TopologyType.Edge)
                    {
                        int edgeId = SketchExec.Sketch.GetEdgeFromGuid(id).UniqueId;
                        newSelection.Add(edgeId);
                    }

                    if (type == TopologyType.Vertex)
                    {
                        int vertexId = SketchExec.Sketch.GetVertexFromGuid(id).UniqueId;
                        newSelection.Add(vertexId);
                    }

                    if (type == TopologyType.Dimension)
                    {
                        int dimId = SketchExec.Sketch.GetDimensionFromGuid(id).UniqueId;
                        newSelection.Add(dimId);
                    }

                    if (type == TopologyType.Primitive)
                    {
                        int primitiveId = SketchExec.Sketch.GetPrimitiveFromGuid(id).UniqueId;
                        newSelection.Add(primitiveId);
                    }
                }

                retVal.NewSelection = newSelection;
            }

            return retVal;
        }

        /// <summary>
        /// Creates a new AbstractSketchSelection from the given sketch object id, and populates the result's NewSelection property with it.
        /// </summary>
        /// <param name="id">Id of geometry in the given sketch</param>
        /// <param name="type">Topology Type (Constraint, Vertex, Edge, etc)</param>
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
            newSelection.Add(id);
            retVal.NewSelection = newSelection;

            return retVal;
        }

        /// <summary>
        /// The default asserts and reports an error; commands that accept typed input override it.
        /// </summary>
        virtual public IwStatus SendKeyboardString(string keyboardString)
        {
            IwAssert.Fails();
            return IwStatus.Error;
        }


        /// <see cref="AbstractGeomCommand.ExecuteInternal"/>
        /// 
        override protected GeomCommandExecutionResult ExecuteInternal()
        {
            IwAssert.Fails();
            return GeomCommandExecutionResult.NoChange;
        }

        /// <summary>
        /// Closes a loop whose last point repeats its first. The closing tolerance is 1e-5 times
        /// the first point's MaxDimension. In that case the last info is skipped and the first
        /// vertex is appended again, so four infos ending where they started give [v0, v1, v2, v0]
        /// from three vertices. With fewer than two infos, nothing is closed. Being static, this
        /// method records no GUIDs in NewVertexIDs.
        /// </summary>
        public static IwTArray<IwSketchVertex> ProcessClosedCurveVertices(IwSketch sketch, IwTArray<IwSketchVertexCreationInfo> vertexInfos)
        {

            IwTArray<IwSketchVertex> verts = new IwTArray<IwSketchVertex>();

            double closeDouble = 0;
            if (vertexInfos.Size > 1)
            {
                if (vertexInfos.FirstElement.Point.DistanceBetween(vertexInfos.LastElement.Point) < 1e-6 * vertexInfos.FirstElement.Point.MaxDimension * 10)
                    closeDouble = 1;
            }

            for (int i = 0; i < vertexInfos.Size - closeDouble; i++)
            {
                verts.Add(IwSketchingOperation.CreateOrGetSketchVertex(sketch, vertexInfos[i]));
            }

            if (closeDouble == 1)
            {
                verts.Add(verts.FirstElement);
            }

            return verts;
        }
        #endregion Commmon Sketching Code
    }
}
