/*
 * Evens out the spacing of selected edges on the control mesh. Edges are grouped by connectivity,
 * and each group is walked into an ordered vertex chain; a chain that closes on itself is respaced
 * evenly around a circle fitted to its vertices. If no group closes, open edges are resized to the
 * length of the first-picked edge, working outward from vertices already settled. The per-vertex
 * offsets are applied through one IwMoveVerticesPMO and then passed to the executive's snap step.
 * Undo goes through that same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Validation;
using Teltazo.SolidsSharp.Graphic;
using Teltazo.SolidsSharp.Solid;
using Teltazo.VPGASubObjectCommands.Resources;
using CommandStack;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoMakeEqualLengthAlignCmd : SubDCommand
    {
        /// <summary>
        /// Set by ExecuteInternal and used by UndoInternal and Dispose.
        /// </summary>
        IwMoveVerticesPMO m_moveVerticesCMD;

        public TopoMakeEqualLengthAlignCmd( SubDExecutive executive ) : base( executive )
        {
        }

        protected override void Dispose( bool disposing )
        {
            if ( !disposed )
            {
                if ( disposing )
                {
                    if ( m_moveVerticesCMD != null )
                    {
                        m_moveVerticesCMD.Dispose();
                    }
                }
                base.Dispose( disposing );
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            // The command holds no per-instance settings, so a copy needs only the executive.
            return new TopoMakeEqualLengthAlignCmd( SubDExec );
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate( ValidationTypes.Shell );
            SubDExec.Invalidate( ValidationTypes.Surface );

            PolyEdgeSelection edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
            Dictionary<IwPolyVertex, IwVector3d> vertex_movements = new Dictionary<IwPolyVertex, IwVector3d>();

            if ( edgeSel != null )
            {
                var edges = edgeSel.GetSelectedEdges(true);

                // Determine if the edges form a closed loop or multiple loops
                IwTArray<IwPolyEdge> workingEdges = new IwTArray<IwPolyEdge>();
                workingEdges.Append( edges );
                bool symmetricShape = false;

                IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();
                // GroupEdgesIfConnected splits the selection into groups. workingEdges is refilled
                // from each group in turn and used up while that group's chain is built.
                IwPolyModelerFunctions.GroupEdgesIfConnected( workingEdges, edgeGroups );
                int i;
                for ( i = 0; i < edgeGroups.Size; i++ )
                {
                    edgeGroups.GetObjectsInGroup( i, workingEdges );
                    IwTArray<IwPolyVertex> vertLoop = new IwTArray<IwPolyVertex>();

                    // The chain is seeded with the first edge's start vertex and then its end
                    // vertex, and that edge is removed from the working set.
                    IwPolyEdge edge = workingEdges[0];
                    IwPolyVertex startVert = edge.StartVertex;
                    vertLoop.Add( startVert );
                    IwPolyVertex currentVert = edge.EndVertex;
                    vertLoop.Add( currentVert );
                    workingEdges.RemoveFirst();

                    bool orderingBroke = false;

                    // Run along edges, finding connections
                    while ( workingEdges.Size > 0 && !orderingBroke )
                    {
                        // j stays -1 unless a remaining edge touches the chain's tail or, failing
                        // that, its head; the matching edge is removed and its far vertex is
                        // appended or prepended. Example: chain [a,b] with remaining edges c-b and
                        // a-d becomes [a,b,c], then [d,a,b,c].
                        int j = -1;

                        for ( int k = 0; k < workingEdges.Size; k++ )
                        {
                            var ref_edge = workingEdges[k];
                            if ( ref_edge.StartVertex == vertLoop.LastElement )
                            {
                                j = k;
                                workingEdges.RemoveAt( j );
                                vertLoop.Add( ref_edge.EndVertex );
                                break;
                            }
                            else if ( ref_edge.EndVertex == vertLoop.LastElement )
                            {
                                j = k;
                                workingEdges.RemoveAt( j );
                                vertLoop.Add( ref_edge.StartVertex );
                                break;
                            }
                        }

                        if ( j == -1 )
                        {
                            for ( int k = 0; k < workingEdges.Size; k++ )
                            {
                                var ref_edge = workingEdges[k];
                                if ( ref_edge.StartVertex == vertLoop.FirstElement )
                                {
                                    j = k;
                                    workingEdges.RemoveAt( j );
                                    vertLoop.InsertAt( 0, ref_edge.EndVertex );
                                    break;
                                }
                                else if ( ref_edge.EndVertex == vertLoop.FirstElement )
                                {
                                    j = k;
                                    workingEdges.RemoveAt( j );
                                    vertLoop.InsertAt( 0, ref_edge.StartVertex );
                                    break;
                                }
                            }

                        }

                        if ( j == -1 )
                        {
                            // An edge that touches neither end of the chain stops the walk, and
                            // the group is then treated as open.
                            orderingBroke = true;
                            break;
                        }
                    }

                    // Work out independent loops
                    if ( !orderingBroke && vertLoop.FirstElement == vertLoop.LastElement )
                    {
                        // We have a closed set of verts, without duplication.
                        symmetricShape = true;

                        // A closed walk ends on the vertex it began with, so that repeat is
                        // dropped before averaging. Example: a square walked as [a,b,c,d,a]
                        // becomes [a,b,c,d]; center is the mean of the four points and radius is
                        // the mean of their distances to it.
                        vertLoop.RemoveLast();
                        IwVector3d center = new IwVector3d( 0.0, 0.0, 0.0 );

                        foreach ( IwPolyVertex vert in vertLoop )
                        {
                            center = center + vert.Point;
                        }

                        center = center / vertLoop.Size;

                        double radius = 0.0;
                        foreach ( IwPolyVertex vert in vertLoop )
                        {
                            radius += center.DistanceBetween( vert.Point );
                        }
                        radius = radius / (double)vertLoop.Size;

                        // Spacing in circle parameter units. With four vertices divisionSize is
                        // 90, so the vertices land at parameters 0, 90, 180 and 270 on refCircle's
                        // 0 to 360 extent.
                        double divisionSize = 360.0 / vertLoop.Size;
                        // The first vertex is appended for a moment so the loop below also visits
                        // the closing pair, last to first; it is removed again afterwards.
                        vertLoop.Add( vertLoop.FirstElement );

                        IwVector3d refDelta = new IwVector3d( 0.0, 0.0, 0.0 );
                        for ( int l = 0; l < vertLoop.Size - 1; l++ )
                        {
                            IwVector3d startPoint = vertLoop[l].Point - center;
                            IwVector3d endPoint = vertLoop[l + 1].Point - center;

                            IwVector3d xa = new IwVector3d( 0.0, 0.0, 0.0 );
                            IwVector3d ya = new IwVector3d( 0.0, 0.0, 0.0 );
                            IwVector3d za = new IwVector3d( 0.0, 0.0, 0.0 );

                            // For each consecutive pair, taken relative to the center, the za
                            // output of MakeUnitOrthoVectors is summed into refDelta, so every
                            // pair of the loop adds to one direction.
                            startPoint.MakeUnitOrthoVectors( endPoint, ref xa, ref ya, ref za );
                            refDelta += za;
                        }
                        vertLoop.RemoveLast();

                        // The circle's frame starts from the first vertex's offset from the
                        // center, combined with refDelta by the vector * operator. The xaN and yaN
                        // outputs of MakeUnitOrthoVectors become the circle's axes.
                        IwVector3d normal = vertLoop[0].Point - center;
                        IwVector3d normalY = refDelta * normal;

                        IwVector3d xaN = new IwVector3d( 0.0, 0.0, 0.0 );
                        IwVector3d yaN = new IwVector3d( 0.0, 0.0, 0.0 );
                        IwVector3d zaN = new IwVector3d( 0.0, 0.0, 0.0 );

                        normal.MakeUnitOrthoVectors( normalY, ref xaN, ref yaN, ref zaN );

                        IwCircle refCircle = new IwCircle( center, xaN, yaN, new IwPeriodicExtent1d( 0, 360 ), radius, 3 );

                        // The first vertex of the walk gets parameter 0, and each following vertex
                        // gets divisionSize more; each offset is the circle point minus the
                        // vertex's current point.
                        double angleParam = 0.0;
                        foreach ( IwPolyVertex vert in vertLoop )
                        {
                            IwVector3d point = new IwVector3d();
                            refCircle.EvaluatePoint( angleParam, ref point );

                            vertex_movements.Add( vert, point - vert.Point );

                            angleParam += divisionSize;
                        }
                    }
                }

                // The open-chain resize runs only when no group closed. Once any group forms a
                // loop, no edge outside the closed loops gets an offset.
                if ( !symmetricShape )
                {
                    // The resize also needs a positive first-picked edge ID; without one, no
                    // offsets are made and an empty map still reaches the move command.
                    if ( edgeSel.FirstObjectSelected > 0 )
                    {
                        IwPolyEdge refEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge( edgeSel.FirstObjectSelected );
                        if ( refEdge == null )
                        {
                            // An ID that no longer maps to an edge ends the command with no change
                            // and no move command created.
                            return new GeomCommandExecutionResult( GeomOperationTypes.None );
                        }

                        // Every other edge in the selection is resized to this length.
                        double edgeLength = refEdge.Length();

                        // Holds the vertices whose positions are settled. The reference edge seeds
                        // it, and each processed edge adds its vertices. Edges are handled in
                        // selection order, so an edge can only build on vertices settled by
                        // earlier edges. An edge with both ends already settled is skipped.
                        HashSet<IwPolyVertex> fixedVertices = new HashSet<IwPolyVertex>();
                        fixedVertices.Add( refEdge.StartVertex );
                        fixedVertices.Add( refEdge.EndVertex );

                        foreach ( IwPolyEdge edge in edges )
                        {
                            if ( edge != refEdge )
                            {
                                if ( !fixedVertices.Contains( edge.StartVertex ) || !fixedVertices.Contains( edge.EndVertex ) )
                                {
                                    // The start vertex is fixed, so the end vertex is placed at the
                                    // reference length from it along the current edge direction.
                                    // The reference edge's own vertices have no offset, so they
                                    // stay where they are.
                                    if ( fixedVertices.Contains( edge.StartVertex ) )
                                    {
                                        // Example: reference length 2, fixed start at (0,0,0) and
                                        // end at (3,0,0). moveVec is (1,0,0), the end is placed at
                                        // (2,0,0), and its offset is (-1,0,0). A fixed vertex that
                                        // already has an offset is measured from its moved
                                        // position.
                                        IwVector3d knownCenter = vertex_movements.ContainsKey( edge.StartVertex ) ? vertex_movements[edge.StartVertex] + edge.StartPoint : edge.StartPoint;
                                        IwVector3d moveVec = edge.EndPoint - knownCenter;
                                        moveVec.Unitize();

                                        IwVector3d endPoint = knownCenter + (edgeLength * moveVec);

                                        vertex_movements.Add( edge.EndVertex, endPoint - edge.EndVertex.Point );
                                        fixedVertices.Add( edge.EndVertex );
                                    }
                                    else if ( fixedVertices.Contains( edge.EndVertex ) )
                                    {
                                        // Mirror of the branch above: the end vertex is fixed and
                                        // the start vertex is placed at the reference length from
                                        // it.
                                        IwVector3d knownCenter = vertex_movements.ContainsKey( edge.EndVertex ) ? vertex_movements[edge.EndVertex] + edge.EndPoint : edge.EndPoint;

                                        IwVector3d moveVec = edge.StartPoint - knownCenter;
                                        moveVec.Unitize();

                                        IwVector3d endPoint = knownCenter + (edgeLength * moveVec);

                                        vertex_movements.Add( edge.StartVertex, endPoint - edge.StartVertex.Point );
                                        fixedVertices.Add( edge.StartVertex );
                                    }
                                    else
                                    {
                                        // Move verts by half their distance from the edge center
                                        IwVector3d edgeCenter = edge.Evaluate( 0.5 );
                                        // Example: an edge from (0,0,0) to (4,0,0) with reference
                                        // length 2 has its center at (2,0,0). Its start goes to
                                        // (1,0,0) and its end to (3,0,0), each moving 1 toward the
                                        // middle.
                                        IwVector3d alignVec = edge.EndPoint - edge.StartPoint;
                                        alignVec.Unitize();

                                        IwVector3d endPoint = edgeCenter + (0.5 * edgeLength * alignVec);

                                        vertex_movements.Add( edge.EndVertex, endPoint - edge.EndVertex.Point );
                                        IwVector3d startPoint = edgeCenter - (0.5 * edgeLength * alignVec);
                                        vertex_movements.Add( edge.StartVertex, startPoint - edge.StartVertex.Point );

                                        fixedVertices.Add( edge.StartVertex );
                                        fixedVertices.Add( edge.EndVertex );
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Offsets from all groups go into one move, and the same map is then passed to
            // SnapVerticesToReferenceOrSymmetryPlane.
            m_moveVerticesCMD = new IwMoveVerticesPMO( vertex_movements );

            m_moveVerticesCMD.ExecuteCommand( SubDExec.ControlMesh );

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane( vertex_movements );

            return new GeomCommandExecutionResult( GeomOperationTypes.ForceFullUpdate );
        }

        protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
        {
            // Reverses the move recorded by the latest ExecuteInternal.
            m_moveVerticesCMD.Undo( SubDExec.ControlMesh );
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.AlignEqualLength;
        }
    }
}
