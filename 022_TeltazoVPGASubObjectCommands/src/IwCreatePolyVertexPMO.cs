/*
 * Turns a picked location into a vertex of a polygon brep. An existing vertex is passed through
 * unchanged. If there is none, a picked edge is split at the point dropped onto it, or a
 * single-vertex loop is made in a picked face at the point, or a standalone vertex is made. The
 * resulting vertex is exposed in newVertex.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreatePolyVertexPMO : IwPolyModelingOperation
    {

        [NonSerialized]
        protected IwVector3d point;

        [NonSerialized]
        public IwPolyVertex vertex;

        [NonSerialized]
        public IwPolyEdge edge;

        [NonSerialized]
        public IwPolyFace face;

        [NonSerialized]
        public IwPolyVertex newVertex;

        /// <summary>
        /// Any of the opt arguments may be null; vertex takes precedence over edge, and edge over
        /// face.
        /// </summary>
        public IwCreatePolyVertexPMO(IwVector3d vertexPoint, IwPolyVertex optVertex, IwPolyEdge optEdge, IwPolyFace optFace)
        {
            this.point = vertexPoint;
            this.vertex = optVertex;
            this.edge = optEdge;
            this.face = optFace;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (this.vertex == null)
            {
                if (this.edge == null)
                {
                    if (this.face == null)
                    {
                        MakeStandaloneVertex(polyBrep, this.point, out this.newVertex);
                    }
                    else
                    {
                        MakeSingleVertexLoopInFace(this.face, this.point, out this.newVertex);
                    }
                }
                else
                {
                    IwPolyEdge polyEdge;
                    double startParam, endParam;
                    edge.DropPoint(this.point, out startParam, out endParam);
                    MakeVertexSplitEdge(polyBrep, this.edge, startParam, out polyEdge, out this.newVertex, false);
                }
            }
            else
            {
                // Reuses the given vertex, so the brep is left unchanged.
                this.newVertex = this.vertex;
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }

    }
}
