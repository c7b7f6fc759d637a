/*
 * Moves the selected control-mesh vertices into line with a direction held in axisToUse, and
 * records the move so it can be undone. ExecuteInternal builds one offset per vertex from either
 * an edge selection or a vertex selection. It hands the whole map to an IwMoveVerticesPMO that is
 * run on the control mesh, then passes the same map to SnapVerticesToReferenceOrSymmetryPlane.
 * UndoInternal reverses the change through that stored move object, so it depends on
 * ExecuteInternal having run first. Subclasses change only axisToUse, in their constructors.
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
    public class TopoMakeAxisAlignCmd : SubDCommand
    {
        /// <summary>
        /// Created by each ExecuteInternal call and kept for UndoInternal and Dispose; a later
        /// execution replaces it.
        /// </summary>
        IwMoveVerticesPMO m_moveVerticesCMD;


        /// <summary>
        /// Line direction shared with subclasses, which overwrite it in their constructors; Copy
        /// carries the current value over to the new command.
        /// </summary>
        protected IwVector3d axisToUse = new IwVector3d( 0.0, 0.0, 0.0 );

        public TopoMakeAxisAlignCmd( SubDExecutive executive )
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
            return new TopoMakeAxisAlignCmd( SubDExec ) { axisToUse = this.axisToUse };
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Shell and surface validation are invalidated first, before the selection is read or
            // any vertex is moved.
            SubDExec.Invalidate( ValidationTypes.Shell );
            SubDExec.Invalidate( ValidationTypes.Surface );


            PolyEdgeSelection edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
            Dictionary<IwPolyVertex, IwVector3d> vertex_movements = new Dictionary<IwPolyVertex, IwVector3d>();


            if ( edgeSel != null )
            {
                var edges = edgeSel.GetSelectedEdges( true );

                IwVector3d edgePoint = new IwVector3d();

                foreach ( IwPolyEdge edge in edges )
                {
                    // For edges, the edge midpoint anchors a line along axisToUse. Both end
                    // vertices get the offset from their current point to the LineClosestPoint
                    // result for that line. A vertex shared by two edges keeps the offset from the
                    // first edge that reaches it, so no key is added twice.
                    edge.EvaluatePoint( 0.5, ref edgePoint );

                    IwVector3d startVertexMove = IwGeometryUtilities.LineClosestPoint( edgePoint, axisToUse, edge.StartPoint );
                    IwVector3d endVertexMove = IwGeometryUtilities.LineClosestPoint( edgePoint, axisToUse, edge.EndPoint );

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
                IwAxis2Placement pl = new IwAxis2Placement( false );
                // For vertices, the line is anchored at the selection center, or at the
                // first-picked vertex when FirstObjectSelected is a positive ID.
                IwVector3d refPoint = vertexSel.GetSelectionCenter( pl, out i, out param );
                if ( vertexSel.FirstObjectSelected > 0 )
                {
                    refPoint = SubDExec.ControlMesh.IDMappersGetPolyVertex( vertexSel.FirstObjectSelected ).Point;
                }

                var verts = vertexSel.GetSelectedVertices();

                foreach ( IwPolyVertex vert in verts )
                {
                    IwVector3d move = IwGeometryUtilities.LineClosestPoint( refPoint, axisToUse, vert.Point );
                    if ( !vertex_movements.ContainsKey( vert ) )
                    {
                        vertex_movements.Add( vert, move - vert.Point );
                    }
                }
            }

            // All offsets are applied in one move; when the selection is neither edges nor
            // vertices, the map passed here is empty.
            m_moveVerticesCMD = new IwMoveVerticesPMO( vertex_movements );

            m_moveVerticesCMD.ExecuteCommand( SubDExec.ControlMesh );

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane( vertex_movements );

            return new GeomCommandExecutionResult( GeomOperationTypes.ForceFullUpdate );
        }

        protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
        {
            m_moveVerticesCMD.Undo( SubDExec.ControlMesh );
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.AxisAlign;
        }
    }
}
