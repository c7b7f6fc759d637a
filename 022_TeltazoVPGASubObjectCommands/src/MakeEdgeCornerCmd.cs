using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Turns the selected edges into full-strength creases. Where possible, it also shifts each
    /// edge's start vertex to lie along the line of the neighbouring edges.
    /// </summary>
    [Serializable]
    public class MakeEdgeCornerCmd : SubDCommand
    {
        private IwSetEdgesAttributePMO m_setEdgeAttributePMO;
        private IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;
        private IwMoveVerticesPMO m_moveVerticesPMO;

        public EdgeSubDAttr EdgeAttribute { get; set; }

        public MakeEdgeCornerCmd(SubDExecutive executive)
            : base(executive)
        {
            EdgeAttribute = new EdgeSubDAttr();
            EdgeAttribute.Style = EdgeSubDStyle.Crease;
            // A crease strength of 100 is used for every edge the command touches.
            EdgeAttribute.CreaseStrength = 100;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (EdgeAttribute != null)
                        EdgeAttribute.Dispose();

                    if (m_setEdgeAttributePMO != null) m_setEdgeAttributePMO.Dispose();
                }
                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Copy local attributes.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            MakeEdgeCornerCmd returnMe = new MakeEdgeCornerCmd(SubDExec);

            returnMe.m_setEdgeAttributePMO = new IwSetEdgesAttributePMO(this.m_setEdgeAttributePMO);
            return returnMe;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> polyEdges =
                (SubDExec.CurrentSelection as PolyEdgeSelection).GetSelectedEdges(false);
            Dictionary<IwPolyVertex, IwVector3d> vertsToOffsets =
                new Dictionary<IwPolyVertex, IwVector3d>();

            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();

            //handle first side
            foreach (IwPolyEdge edge in polyEdges)
            {
                IwPolyVertex vert = edge.StartVertex;



                //have we processed this vertex already
                if (vertsToOffsets.ContainsKey(vert))
                {
                    continue;
                }

                //find the edge on the current face that leads us into the next cycle
                IwPolyEdge nextEdge = edge.CWPolyEdge.CWPolyEdge.Radial;

                if (nextEdge != null)
                {
                    //attempt to move the current polypoint edge that crosses us into the next cycle to a location roughly
                    //along the line of the current edge (so that the final locations that we find below are
                    //on the same path.

                    //parameter to move nextEdge to
                    double beginParam = 0;

                    //paramter of the original vertex location on the nextEdge
                    double nextEdgeTargetParam = 0;


                    IwPolyEdge trailingEdge = nextEdge.CWPolyEdge;

                    //find location of edge we are shifting back
                    IwVector3d p1 = trailingEdge.StartPoint;

                    //vector representing the location we want to move nextEdges endpoint to
                    IwVector3d v1 = trailingEdge.CCWVector;

                    IwPolyEdge opposingEdge = edge.Radial;
                    // An edge with no radial partner lies on the boundary, and its vertex is left
                    // where it is.
                    if (opposingEdge == null)
                        continue;
                    IwPolyEdge cyclePreviousEdge = opposingEdge.CCWPolyEdge.CCWPolyEdge.Radial;
                    if (cyclePreviousEdge != null)
                    {
                        IwPolyEdge targetEdge = cyclePreviousEdge.CCWPolyEdge;
                        //other location points needed to find intersection
                        IwVector3d p2 = targetEdge.EndPoint;
                        IwVector3d v2 = targetEdge.CWVector;                        

                        //find the intersection
                        IwGeometryUtilities.LineLineClosestPoint(p1, v1, p2, v2, ref beginParam, ref nextEdgeTargetParam);

                        //if we have a figure eight quadrilateral in an extreme position we can see collinear vectors.
                        if (beginParam > 1.0 || nextEdgeTargetParam > 1.0)
                            continue;

                        IwVector3d changedOriginalStart = p1 + beginParam * v1;
                        IwVector3d nextEdgeTarget = p2 + nextEdgeTargetParam * v2;

                        //if the two lines are nearly parallel this can have large values for parameters instead of a nice midpoint needed for a valid connect
                        if (changedOriginalStart.DistanceBetween(nextEdgeTarget) > (edge.Length() * 5))
                            continue;

                        // The vertex moves to the midpoint of the two closest points. With closest
                        // points (0,0,0) and (2,0,0) and the vertex at (1,1,0), the offset is
                        // (0,-1,0).
                        IwVector3d nextEdgeOffset = ((changedOriginalStart + nextEdgeTarget) / 2) - vert.Point;

                        vertsToOffsets.Add(vert, nextEdgeOffset);
                        verts.Add(vert);                        
                    }
                }
            }

            // Vertices that are about to move are released from the reference mesh first, so the
            // constraint does not hold them in place.
            m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(verts);
            m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);

            m_setEdgeAttributePMO = new IwSetEdgesAttributePMO(polyEdges, EdgeAttribute);
            m_setEdgeAttributePMO.ExecuteCommand(SubDExec.ControlMesh);

            // Snapping may adjust the offsets, so it runs before the offsets are applied by the
            // move below.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertsToOffsets);

            m_moveVerticesPMO = new IwMoveVerticesPMO(vertsToOffsets, false);
            m_moveVerticesPMO.ExecuteCommand(SubDExec.ControlMesh);

            return (new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate));
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_setEdgeAttributePMO != null)
                m_setEdgeAttributePMO.Undo(SubDExec.ControlMesh);
            if (m_moveVerticesPMO != null) m_moveVerticesPMO.Undo(SubDExec.ControlMesh);
            if (m_removeReferenceConstraintCMD != null) m_removeReferenceConstraintCMD.Undo(SubDExec.ControlMesh);
            // This reports a geometry change to both the control mesh and the subdivision surface.
            return GeomOperationTypes.Geometry | GeomOperationTypes.ControlAndSubD;
        }

        public override bool IsGeometricOnly
        {
            get
            {
                return true;
            }
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.MakeEdgeCorner;
        }
    }
}
