/*
 * Deletes a caller-given set of faces, edges or vertices from a PolyBrep as one undoable modeling
 * operation. Each non-default constructor fills exactly one of the three target lists.
 * ExecuteCommandInternal acts on the first non-null list, checking faces, then edges, then
 * vertices. Before deleting, it writes the whole PolyBrep to the undo stream, and Undo restores
 * that snapshot, which is why Update has nothing to do.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.iwdeletetopologypmo", 1)]
    [Serializable]
    public class IwDeleteTopologyPMO : IwPolyModelingOperation
    {
        #region Protected Properties

        /// <summary>
        /// The three target lists are NonSerialized, so they are not part of the persisted form;
        /// each is set only by the constructor that receives it.
        /// </summary>
        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToDelete = null;

        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToDelete = null;

        [NonSerialized]
        protected IwTArray<IwPolyVertex> m_verticesToDelete = null;

        #endregion

        #region Public Constructors

        public IwDeleteTopologyPMO() : base()
        {
        }
        /// <summary>
        /// Deletes the specified sets of faces from polyBrep
        /// </summary>
        /// <param name="facesToDelete"></param>
        public IwDeleteTopologyPMO(IwTArray<IwPolyFace> facesToDelete)
        {
            m_facesToDelete = new IwTArray<IwPolyFace>(facesToDelete);
        }
        /// <summary>
        /// Deletes the specified sets of edges from polyBrep
        /// </summary>
        /// <param name="edgesToDelete"></param>
        public IwDeleteTopologyPMO(IwTArray<IwPolyEdge> edgesToDelete)
        {
            m_edgesToDelete = new IwTArray<IwPolyEdge>(edgesToDelete);
        }
        /// <summary>
        /// Deletes the specified sets of vertices from polyBrep
        /// </summary>
        /// <param name="verticesToDelete"></param>
        public IwDeleteTopologyPMO(IwTArray<IwPolyVertex> verticesToDelete)
        {
            m_verticesToDelete = new IwTArray<IwPolyVertex>(verticesToDelete);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Only one branch runs, so if a faces list was given, any edge or vertex list is ignored.
        /// Every branch returns Success, and a failure inside a deletion surfaces as an exception
        /// once the finally block has run.
        /// </summary>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToDelete != null)
            {
                // The previous undo flag is saved so it can be put back afterwards, whether the
                // operation was already running with undo off or not.
                bool wasUndoDisabled = UndoDisabled;
                WritePolyBrepToUndoStream(polyBrep);
                // Undo recording is switched off during the deletions because the snapshot just
                // written already covers them; Undo restores that whole state.
                UndoDisabled = true;
                try
                {
                    DeleteFaces(m_facesToDelete);
                    // Unique IDs are regenerated after the topology changes, so the ID mappers
                    // describe the PolyBrep left after the deletion.
                    polyBrep.IDMappersGenerateUniqueIDs();
                }
                finally
                {
                    // The finally block runs even when deletion throws, so on every exit the list
                    // is reset and the undo flag goes back to its saved value.
                    m_facesToDelete.ReSet();
                    UndoDisabled = wasUndoDisabled;
                }
            }
            else if (m_edgesToDelete != null)
            {
                bool wasUndoDisabled = UndoDisabled;
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;
                try
                {
                    DeleteEdges(m_edgesToDelete);
                    polyBrep.IDMappersGenerateUniqueIDs();
                }
                finally
                {
                    m_edgesToDelete.ReSet();
                    UndoDisabled = wasUndoDisabled;
                }
            }
            else if (m_verticesToDelete != null)
            {
                bool wasUndoDisabled = UndoDisabled;
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;
                try
                {
                    DeleteVertices(polyBrep, m_verticesToDelete);
                    polyBrep.IDMappersGenerateUniqueIDs();
                }
                finally
                {
                    m_verticesToDelete.ReSet();
                    UndoDisabled = wasUndoDisabled;
                }
            }
            else
            {
                // Reached when no list was set, as after the default constructor; the PolyBrep is
                // left untouched and Success is still returned.
                IwAssert.Fails();  // Unrecognized case
            }
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
        /// <summary>
        /// Reloads the PolyBrep from the snapshot written in ExecuteCommandInternal.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return UpdatePolyBrepFromUndoStream(polyBrep);
        }
        #endregion
    }
}
