using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using static System.Collections.Specialized.BitVector32;

namespace Teltazo.SubCommands
{
    /// <summary>A simplified command for making a corner along a sharp set of SubD edge selection</summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.makeedgecornercmd", 1)]
    public class MakeEdgeCornerCmd : SubDCommand
    {
        /// <summary>A contained operation to set a corner behavior so that a sharp vertex will be created at the ends of the crease</summary>
        [PersistedField(2)]
        IwSetEdgesAttributePMO m_setEdgeAttributePMO;

        /// <summary>Gets or sets the attribute of the edge (i.e. the type such as sharp crease, crease, corner, etc.).</summary>
        /// <value><see cref="EdgeSubDAttr"/></value>
        [field: PersistedField(1)]
        public EdgeSubDAttr EdgeAttribute { get; set; }

      
        /// <summary>The contained command to make a reference constraint to be revoked on a set of border edges prior to moving a 
        /// border vertex, such that it then snaps back to reference. </summary>
        [PersistedField(3)]
        IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;

        /// <summary>The contained command to continue to move the border points.</summary>
        [PersistedField(4)]
        IwMoveVerticesPMO m_moveVerticesPMO;

        /// <summary>Initializes a new instance of the <see cref="MakeEdgeCornerCmd" /> class.</summary>
        /// <param name="executive">The executive that created and executed this command.</param>
        public MakeEdgeCornerCmd(SubDExecutive executive) 
            :   base(executive)  
        {
            EdgeAttribute = new EdgeSubDAttr();
            EdgeAttribute.Style =  EdgeSubDStyle.Crease;
            EdgeAttribute.CreaseStrength = 100;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        ///   <see langword="true" /> to release both managed and unmanaged resources;
        ///   <see langword="false" /> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed == false)
            {
                if (disposing)
                {
                    if (EdgeAttribute != null) EdgeAttribute.Dispose();
                    if(m_setEdgeAttributePMO != null) m_setEdgeAttributePMO.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary><see cref="SubDCommand.ExecuteInternal"/></summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // This assumes the current selection is a PolyEdgeSelection; any other selection type
            // gives null here and the call fails.
            var selectedEdges = (SubDExec.CurrentSelection as PolyEdgeSelection).GetSelectedEdges(false);

            Dictionary<IwPolyVertex, IwVector3d> offsetVertices = new Dictionary<IwPolyVertex, IwVector3d>();
            IwTArray<IwPolyVertex> wantsConstraintsRemoved = new();
            // Only each edge's start vertex is considered. A vertex that is already in the
            // dictionary is skipped, so every vertex gets at most one offset.
            foreach (var  e in selectedEdges)
            {
                var v = e.StartVertex;
                if(!offsetVertices.ContainsKey(v))
                {
                    // the approach is to see if there is an edge on each side, and extend those edges until that edge is crossed

                    var nextEdgeCrossRadial = e.CWPolyEdge.CWPolyEdge.Radial;
                    
                    if (nextEdgeCrossRadial != null)
                    {
                        var nextEdge = nextEdgeCrossRadial.CWPolyEdge; 
                                        
                        var start = nextEdge.StartPoint;
                            var vector = nextEdge.CCWVector;

                        var otherEdgeRadial = e.Radial;
                        if (otherEdgeRadial != null)
                        {
                            var otherEdgeCrossRadial = otherEdgeRadial.CCWPolyEdge.CCWPolyEdge.Radial;
                            if (otherEdgeCrossRadial != null)
                            {
                                var otherCross = otherEdgeCrossRadial.CCWPolyEdge;
                                var otherCrossEnd = otherCross.EndPoint;
                                var vectorOtherCross = otherCross.CWVector;
                                IwGeometryUtilities.LineLineClosestPoint(start, vector, otherCrossEnd, vectorOtherCross,
                                                        out double lengthFromStartOfFirstLine, out double lengthFromOtherEnd);

                                // The closest-point parameters are measured in units of each edge
                                // vector. Values above 1.0 mean the lines meet beyond the end of
                                // the neighbouring edge, so this vertex is left where it is.
                                if (lengthFromStartOfFirstLine > 1.0 || lengthFromOtherEnd > 1.0)
                                {
                                    // too far away from line, bail out
                                    continue;
                                }
                                var  pOnLine = start + lengthFromStartOfFirstLine * vector;
                                var pOnLineOther = otherCrossEnd + lengthFromOtherEnd * vectorOtherCross;
                                // The lines may be skew. If their closest points are more than
                                // five times the edge length apart, for example 5 units for an
                                // edge of length 1, there is no usable corner.
                                if (pOnLine.DistanceBetween(pOnLineOther) > (e.Length() * 5.0))  // and the two projsctions are too far away, find another pair
                                {
                                    continue;
                                }

                                // The vertex is moved to the midpoint of the two closest points.
                                // The offset is relative, not an absolute position.
                                var vectorFromVertexToLine = (pOnLine + pOnLineOther) / 2.0 - v.Point;
                                offsetVertices.Add(v, vectorFromVertexToLine);
                                wantsConstraintsRemoved.Add(v);
                            }
                        }
                    }
                }
            }

           
            // Reference constraints are lifted from the moved vertices before anything else, so
            // the later move is not pulled back onto the reference.
            m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(wantsConstraintsRemoved);

             m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);

            // The crease attribute is set before the vertices move, so the move acts on creased
            // edges. The default attribute is a Crease with strength 100.
            m_setEdgeAttributePMO = new IwSetEdgesAttributePMO(selectedEdges, EdgeAttribute);
            m_setEdgeAttributePMO.ExecuteCommand(SubDExec.ControlMesh);

            //
            //  now offset the end points so that the center will cross through in the middle
            //
           
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane( offsetVertices);
            m_moveVerticesPMO = new IwMoveVerticesPMO(offsetVertices, false);
            m_moveVerticesPMO.ExecuteCommand(SubDExec.ControlMesh);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary><see cref="SubDCommand.UndoInternal(CommandStack.StackChangeType)"/>.</summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo reverses the attribute, the move and the constraint removal. The move is
            // undone after the attribute, not in reverse order of execution.
            if (m_setEdgeAttributePMO != null)
                m_setEdgeAttributePMO.Undo(SubDExec.ControlMesh);


            if (m_moveVerticesPMO != null)
                m_moveVerticesPMO.Undo(SubDExec.ControlMesh);

            if (m_removeReferenceConstraintCMD != null)
                m_removeReferenceConstraintCMD.Undo(SubDExec.ControlMesh);
            // Undo reports PointConnectivity, although execution reported Whole.
            return GeomOperationTypes.Topology;
        }

        public override bool IsGeometricOnly => true;

        public static string GetCommandName()
        {
            return "Make Edge Corner";
        }

        public static string GetToolTip()
        {
            return "Make a corner crease edge of the selected edges using the extension of adjacent edges. [SubD command: requires one or more selected edges.]";
        }

        public static Uri GetURI24Resource()
        {   
            return new Uri(@"avares://PowerSurfacingStudio/Resources/SubD/S_Chamfer_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri(@"avares://PowerSurfacingStudio/Resources/SubD/S_Chamfer_32.png");
        }


        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }
        public override string GetName()
        {
            return "Make Edge Corner";
        }
    }
}
