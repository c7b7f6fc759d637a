using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    #pragma warning disable 1591

    /// <summary>
    /// Fills open boundary loops with new faces. Only the triangulate flag is persisted; the edge
    /// list exists only for the live command.
    /// </summary>
    [Serializable, PersistedContract( "psiw.subcommands.iwfilllaminaloopspmo", 1 )]
    public class IwFillLaminaLoopsPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_laminasToFill;

        /// <summary>
        /// Returns the new faces added to the brep as a result of this command.  These
        /// IwPolyFace references only good until a history entry is completed.
        /// </summary>
        [NonSerialized]
        public IwTArray<IwPolyFace> newFaces;

        [PersistedField( 1 )]
        bool m_triangulate;

        public IwFillLaminaLoopsPMO()
        {
        }

        public IwFillLaminaLoopsPMO
        ( 
            IwTArray<IwPolyEdge> laminasToFill,
            bool triangulate 
        )
        { 
            // Copies the caller's list so that later changes to it do not affect this command.
            m_laminasToFill = new IwTArray<IwPolyEdge>( laminasToFill );
            m_triangulate = triangulate;
        }
        
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if ( m_laminasToFill != null )
            {
                newFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> edgesUsedForFlowPaths = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> loop = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> laminaLoop = new IwTArray<IwPolyEdge>();
                int maxMatID;
                // Wire ids are recorded only while undo is enabled, so undo can recreate the wires
                // that filling deletes.
                if ( !UndoDisabled )
                {
                    IwTArray<IwPolyEdge> allLaminas = new IwTArray<IwPolyEdge>();
                    polyBrep.GetLaminaEdges(allLaminas);

                    //For implementing undo, we need to make a list of all the wires we'll be deleting, so we can
                    //  create NEW wires the same way when the command is undone. We'll include the wire's opposite
                    //  because we will want to delete in our undo function the lamina first.
                    HashSet<IwPolyEdge> filledEdges = new HashSet<IwPolyEdge>();
                    foreach(IwPolyEdge e in m_laminasToFill)
                    {
                        // Edges already collected from an earlier loop are skipped, so each loop
                        // is searched once.
                        if ( !filledEdges.Contains(e ) )
                        { 
                            if (
                                    IwPolyBrep.FindLaminaLoop
                                    (
                                      allLaminas,
                                      e,
                                      laminaLoop,
                                      true
                                    )
                                )
                            {
                                foreach(IwPolyEdge le in laminaLoop)
                                {
                                    if ( !filledEdges.Contains( le ) )  //all opposite edges will be caught in the outer foreach
                                    { 
                                        filledEdges.Add( le );
                                        if (le.Radial != null)
                                        { 
                                            //record both topoly edges by their "unique id" and their radial's
                                            RemoveWiresFromLaminasUndoGet().Add( new KeyValuePair<int, int>( le.UniqueId, le.Radial.UniqueId ) );
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                }

                // New faces take the highest material id found on the selected edges' faces, or 0
                // when none of them has a face.
                maxMatID = 0;
                foreach (IwPolyEdge le in m_laminasToFill)
                {
                    if (le.PolyFace != null)
                    {
                        maxMatID = Math.Max(maxMatID, le.PolyFace.MaterialID);
                    }
                }

                // 20000 is passed as the first argument of FillLaminaHoles and is used unchanged
                // here.
                polyBrep.FillLaminaHoles(20000, newFaces, m_laminasToFill, m_triangulate, true);

                foreach (IwPolyFace nf in newFaces)
                {
                    nf.MaterialID = maxMatID;
                    if (!UndoDisabled)
                    {
                        //Added lists for keeping track of faces and wires to adjust when using undo and redo
                        MakeFacesUndoGet().Add(nf.UniqueId);
                    }

                    foreach (IwPolyEdge e in nf.GetPolyEdges())
                    {
                        IwPolyEdge oEdge = e.Radial;
                        if (oEdge != null)
                        {
                            // Attribute 325 is copied from the neighbouring edge onto the new
                            // edge, so it carries across the fill.
                            if (oEdge.FindAttribute(325) is IwAttribute attr)
                            {
                                e.AddAttribute(attr);
                            }
                        }
                    }
                }
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
        #pragma warning restore 1591

    }
}
