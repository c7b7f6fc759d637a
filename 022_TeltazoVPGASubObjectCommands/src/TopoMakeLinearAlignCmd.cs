/*
 * Lines selected vertices up on one straight line and records the move for undo. For an edge
 * selection, the line direction is a sign-corrected sum of the edge vectors, anchored at the
 * selection center. When a first edge was picked, its direction and start point replace both.
 * Every edge end then moves to the LineClosestPoint result on that line. For a vertex selection,
 * the line runs from the first-picked vertex toward the second-picked one, and the command does
 * nothing unless both are set and distinct. Offsets go through one IwMoveVerticesPMO, then to the
 * executive's snap step.
 */
using System;
using System.Collections.Generic;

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
    public class TopoMakeLinearAlignCmd : SubDCommand
    {
        /// <summary>
        /// Stays null when ExecuteInternal returns early, which is why UndoInternal checks it.
        /// </summary>
        IwMoveVerticesPMO m_moveVerticesCMD;

        public TopoMakeLinearAlignCmd( SubDExecutive executive )
            : base(executive)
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
            return new TopoMakeLinearAlignCmd( SubDExec );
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
                IwVector3d refNormal = new IwVector3d( 0.0, 0.0, 0.0 );

                int i;
                IwVector3d param;
                IwAxis2Placement pl = new IwAxis2Placement( false );
                // Anchor for the line when no first edge was picked, or when the picked ID maps to
                // no edge.
                IwVector3d refPoint = edgeSel.GetSelectionCenter( pl, out i, out param );

                foreach ( IwPolyEdge edge in edges )
                {
                    // Example: edges along (1,0,0) and (-1,0,0) give a sum of (1,0,0) after the
                    // first and (2,0,0) after the second, because the opposed edge is subtracted.
                    // Edges facing opposite ways reinforce the sum rather than cancel it.
                    IwVector3d vecLine = edge.CCWVector;
                    // Comparing with 0 means an edge is subtracted only when it points against
                    // the running sum. For example, with a zero sum the first edge is always
                    // added.
                    if ( vecLine.Dot( refNormal ) < 0.0 )
                    {
                        refNormal -= vecLine;
                    }
                    else
                    {
                        refNormal += vecLine;
                    }
                }

                // A squared length at or below 1e-24, a length of about 1e-12 or less, gives no
                // usable direction, so the command returns None before any move object exists.
                if ( refNormal.LengthSquared() > 1e-24 )
                {
                    refNormal.Unitize();
                }
                else
                {
                    return new GeomCommandExecutionResult( GeomOperationTypes.None );
                }

                // A picked first edge overrides both the summed direction and the anchor; an ID
                // that maps to no edge keeps the summed values.
                if ( edgeSel.FirstObjectSelected > 0 )
                {
                    IwPolyEdge firstEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge( edgeSel.FirstObjectSelected );
                    if ( firstEdge != null )
                    {
                        refNormal = firstEdge.CCWVector;
                        refNormal.Unitize();
                        refPoint = firstEdge.StartPoint;
                    }
                }

                // A vertex shared by several edges keeps the offset from the first edge that
                // reaches it.
                foreach ( IwPolyEdge edge in edges )
                {
                    IwVector3d startVertexMove = IwGeometryUtilities.LineClosestPoint( refPoint, refNormal, edge.StartPoint );
                    IwVector3d endVertexMove = IwGeometryUtilities.LineClosestPoint( refPoint, refNormal, edge.EndPoint );

                    if ( !vertex_movements.ContainsKey( edge.StartVertex ) )
                    {
                        vertex_movements.Add( edge.StartVertex, startVertexMove - edge.StartPoint );
                    }

                    if ( !vertex_movements.ContainsKey( edge.EndVertex ) )
                    {
                        vertex_movements.Add( edge.EndVertex, endVertexMove - edge.EndPoint );
                    }
                }
            }

            PolyVertexSelection vertexSel = SubDExec.CurrentSelection as PolyVertexSelection;
            if ( vertexSel != null )
            {
                int i;
                IwVector3d param;
                IwVector3d edgeVector = new IwVector3d( 1.0, 1.0, 1.0 );
                IwAxis2Placement pl = new IwAxis2Placement( false );
                // On every path that goes on to move vertices, this center is replaced by the
                // first-picked vertex.
                IwVector3d refPoint = vertexSel.GetSelectionCenter( pl, out i, out param );

                var verts = vertexSel.GetSelectedVertices();

                // Both a first and a second picked vertex are needed, and they must not coincide
                // (squared distance under 1e-24). Otherwise the command returns None without
                // moving anything.
                if ( vertexSel.FirstObjectSelected > 0 )
                {
                    refPoint = SubDExec.ControlMesh.IDMappersGetPolyVertex( vertexSel.FirstObjectSelected ).Point;

                    if ( vertexSel.SecondObjectSelected > 0 )
                    {
                        edgeVector = SubDExec.ControlMesh.IDMappersGetPolyVertex( vertexSel.SecondObjectSelected ).Point - refPoint;
                        if ( edgeVector.LengthSquared() < 1e-24 )
                        {
                            return new GeomCommandExecutionResult( GeomOperationTypes.None );
                        }
                        else
                        {
                            edgeVector.Unitize();
                        }
                    }
                    else
                    {
                        return new GeomCommandExecutionResult( GeomOperationTypes.None );
                    }
                }
                else
                {
                    return new GeomCommandExecutionResult( GeomOperationTypes.None );
                }

                foreach ( IwPolyVertex vert in verts )
                {
                    // Each selected vertex moves to the LineClosestPoint result on the line from
                    // refPoint along the unit edgeVector.
                    IwVector3d move = IwGeometryUtilities.LineClosestPoint( refPoint, edgeVector, vert.Point );
                    if ( !vertex_movements.ContainsKey( vert ) )
                    {
                        vertex_movements.Add( vert, move - vert.Point );
                    }
                }
            }

            m_moveVerticesCMD = new IwMoveVerticesPMO( vertex_movements );

            m_moveVerticesCMD.ExecuteCommand( SubDExec.ControlMesh );

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane( vertex_movements );

            return new GeomCommandExecutionResult( GeomOperationTypes.ForceFullUpdate );
        }

        protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
        {
            // Covers the early-return paths of ExecuteInternal, which leave no move command to
            // undo.
            if ( m_moveVerticesCMD != null )
            {
                m_moveVerticesCMD.Undo( SubDExec.ControlMesh );
            }
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.AlignLinear;
        }
    }
}
