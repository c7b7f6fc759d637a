/*
 * Clones each group of faces into the same brep by copying them out to a scratch brep and then
 * back again, so the copies get fresh topology. Two maps link each original to its scratch copy
 * and each scratch copy to its final clone. The caller's per-edge moves are re-keyed onto the
 * cloned vertices and applied through the inherited MoveVertices. When bridging, the clones are
 * flipped and joined to the originals' open boundary. Results are left in m_newFaces and
 * m_forwardPointers, and after the run m_vertexMovements holds only the clones' moves.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    #pragma warning disable 1591

    [Serializable, PersistedContract( "psiw.subcommands.iwclonefacespmo", 1 )]
    public class IwCloneFacesPMO : IwMoveVerticesPMO
    {
        /// <summary>
        /// Persisted flag; when set, the clones are reversed and bridged to the open boundary of
        /// the faces they were copied from.
        /// </summary>
        [PersistedField( 1 )]
        protected bool m_makeBridge;

        [NonSerialized]
        protected IwTGroups<IwPolyFace> m_facesToClone;

        [NonSerialized]
        public IwTArray<IwPolyFace> m_newFaces = new IwTArray<IwPolyFace>();
        /// <summary>
        /// Maps each original vertex, edge or face straight to its final clone in the brep; the
        /// shown code only adds or overwrites entries, so keys from earlier groups and runs remain.
        /// </summary>
        [NonSerialized]
        public Dictionary<object, object> m_forwardPointers = new Dictionary<object, object>();
        // The caller's moves, keyed by the original edges; each group and each run re-keys them.
        [NonSerialized]
        protected Dictionary<IwPolyEdge, IwVector3d> m_sourceVertexMovements;

        public IwCloneFacesPMO()
        {
        }

        /// <summary>
        /// Constructor used to clone an existing set of polygon faces.
        /// </summary>
        /// <param name="faceGroups">Faces to be cloned.</param>
        /// <param name="makeBridge">Flag indicating that the new objects will be connected via
        /// a bridge to the old object.</param>
        /// <param name="vertexMovements">If cloning an object and then moving it, this dictionary
        /// of polygon edges and corresponding vectors (origins and destinations?) is used.
        /// </param>
        public IwCloneFacesPMO
        ( 
            IwTGroups<IwPolyFace> faceGroups,
            bool makeBridge,
            Dictionary< IwPolyEdge, IwVector3d > vertexMovements
        ) : base( vertexMovements, false )
        {
            m_facesToClone = new IwTGroups<IwPolyFace> ( faceGroups );
            m_makeBridge = makeBridge;
            // Keeps the caller's moves keyed by the original edges, because ExecuteCommandInternal
            // later replaces m_vertexMovements with moves keyed by the clones' edges.
            m_sourceVertexMovements = m_vertexMovements;
        }


        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if ( m_facesToClone != null )
            {
                // Clears the previous run's result so that a rerun reports only this run's clones.
                m_newFaces.ReSet();
                IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> cloneFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> nonUpdatedEdges = new IwTArray<IwPolyEdge>();
                IwPolyEdge dummy = null;
                Dictionary<IwPolyEdge, IwVector3d> clonedMovements = new Dictionary<IwPolyEdge, IwVector3d>();
                for ( int groupNum = 0; groupNum < m_facesToClone.Size; ++groupNum )
                {              
                    m_facesToClone.GetObjectsInGroup( groupNum, faces );
                    IwPolyModelerFunctions.GetEdgesSurroundingFaces( faces, nonUpdatedEdges );
                    //We'll essentially create a disconnected mini brep with the copied faces inside...
                    IwPolyBrep selectedPolyBrep = new IwPolyBrep( polyBrep.Tolerance );
                    Dictionary<object, object> dict = new Dictionary<object, object>();
                    Dictionary<object, object> reverseDict = new Dictionary<object, object>();
                    // dict maps every original face, edge and vertex of the group to its copy in
                    // the scratch brep.
                    selectedPolyBrep.CopyFacesFrom( polyBrep, faces, true, true, null, dict );

                    //... and then copy them over.
                    selectedPolyBrep.GetPolyFaces( cloneFaces );
                    // With a bridge, the scratch copies are flipped so they face opposite to the
                    // originals before the bridge joins the two.
                    if ( m_makeBridge )
                    {
                        foreach ( IwPolyFace face in cloneFaces )
                            face.ReverseOrientation();
                    }
                    // reverseDict maps each scratch copy to the element added to polyBrep;
                    // chaining dict and then reverseDict gives original to clone.
                    polyBrep.CopyFacesFrom( selectedPolyBrep, cloneFaces, true, true, null, reverseDict, true );
                    IwTArray<int> newFaces = new IwTArray<int>();
                    foreach ( IwPolyFace face in cloneFaces )
                    {
                        IwPolyFace newFace = reverseDict[ face ] as IwPolyFace;
                        newFaces.Add( newFace.UniqueId ); 
                    }

                    foreach ( KeyValuePair<object, object> pair in dict )
                    {
                        object key = pair.Key;
                        object val = pair.Value;
                        object newVal = reverseDict[ val ];
                        m_forwardPointers[ key ] = newVal;
                    }
                    MakeFacesUndoGet().Append( newFaces );

                    Dictionary<IwPolyEdge, IwVector3d> updatedMovement = new Dictionary<IwPolyEdge, IwVector3d>();
                    IwPolyEdge newEdge;
                    if ( m_sourceVertexMovements != null )
                    {
                        // Each move is traced through its edge's start vertex; if that vertex was
                        // cloned in this group, the move is re-keyed to the FirstPolyEdge of its
                        // clone, and otherwise it is skipped. Each move must start at a distinct
                        // vertex, since Add rejects a repeated key.
                        foreach ( KeyValuePair< IwPolyEdge, IwVector3d > pair in m_sourceVertexMovements ) 
                        {
                            IwPolyVertex keyVert = pair.Key.StartVertex;
                            if ( dict.ContainsKey( keyVert ) )
                            {
                                var newVert = reverseDict[ dict[ keyVert ] ] as IwPolyVertex;
                                newEdge = newVert.FirstPolyEdge;

                                updatedMovement.Add( newEdge, pair.Value );
                                clonedMovements.Add( newEdge, pair.Value );
                            }
                        }
                    }
                    //So now we can do the "moving" part of this, then create the bridge.
                    MoveVertices(updatedMovement);

                    //If we're going to create a bridge, then the laminas we care about were the boundary edges
                    //of the faces, which are all laminas.
                    if (m_makeBridge)
                    {
                        IwTArray<IwPolyEdge> edgesToMove = new IwTArray<IwPolyEdge>();
                        IwTArray<IwPolyEdge> edgesToBridge = new IwTArray<IwPolyEdge>();
                        Dictionary<IwPolyVertex, IwPolyVertex> edgesToBridgeVerts = new Dictionary<IwPolyVertex, IwPolyVertex>();
                        foreach ( IwPolyEdge edge in nonUpdatedEdges )
                        {
                            // Only boundary edges that are still open laminas are bridged, each
                            // original edge paired with its clone at the same index of the two
                            // arrays.
                            if ( edge.IsLamina() )
                            {
                                IwPolyEdge edgeToBridge = dict[edge] as IwPolyEdge;
                                IwPolyEdge duplicateEdge = reverseDict[edgeToBridge] as IwPolyEdge;
                                edgesToMove.Add(edge);
                                edgesToBridge.Add(duplicateEdge);
                                // Pairs each clone edge's start vertex with the end vertex of its
                                // original; a vertex shared by two clone edges keeps only the
                                // first pairing.
                                if ( !edgesToBridgeVerts.ContainsKey( duplicateEdge.StartVertex ) )
                                    edgesToBridgeVerts.Add( duplicateEdge.StartVertex, edge.EndVertex );
                            }
                        }
                        // Nothing is bridged when the group has no open boundary left.
                        if ( edgesToMove.Size > 0 )
                        {
                            IwTArray<IwPolyFace> createdFaces = new IwTArray<IwPolyFace>();
                            BridgeEdges(polyBrep, edgesToBridge, edgesToMove, false, edgesToBridgeVerts );
                        }
                    }

                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    foreach ( IwPolyFace face in cloneFaces )
                    {
                        IwPolyFace newFace = reverseDict[ face ] as IwPolyFace;
                        if ( newFace == null )
                            IwAssert.Message( "Failure in Clone" );
                        m_newFaces.Add( newFace );
                        newFace.GetPolyEdges( edges );
                        foreach ( IwPolyEdge edge in edges )
                        {
                            // Every open edge of a clone gets a wire edge on its lamina.
                            if ( edge.IsLamina() )
                            {
                                polyBrep.CreateWireEdgeOnLamina( edge, out dummy );
                            }
                        }
                    }
                }
                // The clones' moves of all groups replace the map, for the caller's snap and for Update.
                m_vertexMovements = clonedMovements;
            }
            return IwModelerErrorCodes.Success;
        }
        
        #pragma warning restore 1591
    }

}
