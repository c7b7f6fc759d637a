using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// This PMO's main job is to create a bridge given a list of edges to bridge. The names of the edges passed
    /// in doesn't really matter. What really counts is their order. The edges must already satisfy the requirements
    /// of initiating a new bridge (e.g. only one unmatched edge can touch a boundary edge). The direction of
    /// the edges in relation to the bridge also doesn't matter. The only information we really need is the order
    /// of the edges, in order to detect whether on unmatched edge of ah uncompleted bridge touches a boundary or not.
    /// </summary>
    #pragma warning disable 1591

    [Serializable, PersistedContract( "psiw.subcommands.iwbridgeedgespmo", 1 )]
    public class IwBridgeEdgesPMO : IwPolyModelingOperation
    {

        [NonSerialized]
        protected IwTGroups<IwPolyEdge> m_edgesToBridge;

        [PersistedField( 1 )]
        protected int m_rotation1;

        [PersistedField( 2 )]
        protected int m_rotation2;

        [PersistedField( 3 )]
        protected int m_numSegments;

        [PersistedField( 4 )]
        protected double m_weight1;

        [PersistedField( 5 )]
        protected double m_weight2;

        [NonSerialized]
        public IwTArray<IwPolyFace> m_newFaces;

        public IwVector3d Normal1
        {
            get => m_normal1;
        }

        public IwVector3d Normal2
        {
            get => m_normal2;
        }

        [PersistedField( 6 )]
        public IwVector3d m_normal1;

        [PersistedField( 7 )]
        public IwVector3d m_normal2;



        public int Segments
        {
            get => m_numSegments;
        }

        [PersistedField( 8 )]
        IwTArray<int>? m_undoRemoveReferenceVertices;


        public IwBridgeEdgesPMO()
        {

        }

        public IwBridgeEdgesPMO
        (
            IwTGroups<IwPolyEdge> edgesToBridge,
            int rotation1,
            int rotation2,
            int numSegments,
            double weight1,
            double weight2,
            IwVector3d? faceGroup1Normal,
            IwVector3d? faceGroup2Normal
        )
        {
            m_rotation1 = rotation1;
            m_rotation2 = rotation2;
            m_numSegments = numSegments;
            m_weight1 = weight1;
            m_weight2 = weight2;
            m_edgesToBridge = new IwTGroups<IwPolyEdge>(edgesToBridge);
            m_newFaces = new IwTArray<IwPolyFace>();

            m_normal1 = m_normal2 = new IwVector3d(0, 0, 0);
            if (faceGroup1Normal != null)
                m_normal1 = (IwVector3d)faceGroup1Normal;
            if (faceGroup2Normal != null)
                m_normal2 = (IwVector3d)faceGroup2Normal;

        }
        
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // Exactly two edge groups are required; anything else does nothing and still returns
            // Success.
            if ( m_edgesToBridge != null && m_edgesToBridge.Size == 2 )
            {
                IwTArray<IwPolyEdge> edgesCarry = new IwTArray<IwPolyEdge>();
                m_edgesToBridge.GetObjectsInGroup(0, edgesCarry );
                
                IwTArray<IwPolyEdge> edgesIn = new IwTArray<IwPolyEdge>();
                m_edgesToBridge.GetObjectsInGroup(1, edgesIn);

                IwTArray<IwPolyEdge> allChoosenEdges = new IwTArray<IwPolyEdge>(edgesCarry);
                allChoosenEdges.Append(edgesIn);

                //used in Undo, because I am going to move all the constrained vertices to the "noConstrain" position
                // and then I can't move them back to "constraint" without the following:

                foreach ( IwPolyEdge edge in allChoosenEdges )
                {
                    // A lamina carrying a wire loses the wire, and the pair is logged so undo can
                    // restore it.
                    if ( edge.IsLamina() && edge.Radial != null )
                    {
                        RemoveWiresFromLaminasUndoGet().Add( new KeyValuePair<int, int>( edge.UniqueId, edge.Radial.UniqueId ) );  //cloned from FillLaminas
                        polyBrep.RemoveAnyWireFromLamina( edge );
                    }
                    // Constrained end vertices are freed so the bridge can move them. Their ids
                    // are saved so undo can constrain them again.
                    if ( edge.StartVertex.IsConstrainedToReference )
                    {
                        IwPolyVertex startVert = edge.StartVertex;
                        if ( m_undoRemoveReferenceVertices == null )
                            m_undoRemoveReferenceVertices = new IwTArray<int>();
                        // A vertex shared by two chosen edges is added twice; setting the flag
                        // again on undo does no harm.
                        m_undoRemoveReferenceVertices.Add( startVert.UniqueId );
                        startVert.IsConstrainedToReference = false;
                    }
                    if ( edge.EndVertex.IsConstrainedToReference )
                    {
                        IwPolyVertex endVert = edge.EndVertex;
                        if ( m_undoRemoveReferenceVertices == null )
                            m_undoRemoveReferenceVertices = new IwTArray<int>();
                        m_undoRemoveReferenceVertices.Add( endVert.UniqueId );
                        endVert.IsConstrainedToReference = false;
                    }  
                }


                // The first loop is reversed after sorting so both loops run in matching
                // directions for the bridge.
                SortEdgesIntoLoop(edgesCarry );
                edgesCarry.ReverseArray();
                SortEdgesIntoLoop(edgesIn );
                // Segment count and normals are passed by ref and may be rewritten. Those values
                // are persisted, so replays reuse them.
                BridgeNonSynchronizedEdges( polyBrep, 
                                            edgesCarry, 
                                            edgesIn, 
                                            m_rotation1, 
                                            m_rotation2, 
                                            ref m_numSegments, 
                                            m_weight1, 
                                            m_weight2, 
                                            m_newFaces,
                                            ref m_normal1, 
                                            ref m_normal2 );
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }


        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            // call the base undo first
            base.Undo( polyBrep );

            if ( m_undoRemoveReferenceVertices != null )
            {
                foreach ( var ptn in m_undoRemoveReferenceVertices )
                {
                    polyBrep.IDMappersGetPolyVertex( ptn ).IsConstrainedToReference = true;
                }

                // The list is cleared after use so a second undo does not constrain the vertices
                // again.
                m_undoRemoveReferenceVertices.Dispose();
                m_undoRemoveReferenceVertices = null;
            }

            return IwModelerErrorCodes.Success; 
        }



        #pragma warning restore 1591

    }
}
